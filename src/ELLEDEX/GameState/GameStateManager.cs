using System;
using ELLEDEX.Entities;

namespace ELLEDEX.GameState
{
    public static class GameStateManager
    {
        public enum GameState { InDungeon, DungeonRunStart, DungeonRunEnd, DungeonRunAbort, DungeonRunAwaitStart, DungeonRunPreparation }

        public static event Action<GameState> OnGameStateChanged;

        public static GameState eGameState { get; private set; } = GameState.DungeonRunAwaitStart;

        public static bool bPlayingCoop => EntityManager.Instance != null && EntityManager.Instance.liActivePlayerEntities.Count > 1;

        public static bool bBackToMenuState { get; set; }

        public static bool bInTutorial { get; set; }

        public static void SetGameState(GameState _eGameState)
        {
            if (eGameState == _eGameState)
            {
                return;
            }

            eGameState = _eGameState;
            OnGameStateChanged?.Invoke(_eGameState);
        }
    }
}
