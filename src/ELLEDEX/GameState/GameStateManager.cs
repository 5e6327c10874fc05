/*
 * Static global game state: the current run phase plus coop, menu and tutorial flags. SetGameState
 * stores a new phase and raises OnGameStateChanged only when the phase actually changes. A
 * listener added at startup clears the tutorial flag and unlocks the tutorial-completed milestone,
 * loaded through Addressables.
 */
using System;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.PlayerProgression;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ELLEDEX.GameState
{
    public static class GameStateManager
    {
        public enum GameState { InDungeon, DungeonRunStart, DungeonRunEnd, DungeonRunAbort, DungeonRunAwaitStart, DungeonRunPreparation }

        public static event Action<GameState> OnGameStateChanged;

        public static GameState eGameState { get; private set; } = GameState.DungeonRunAwaitStart;

        /// <summary>
        /// Coop means more than one active player entity; with no EntityManager this is false.
        /// </summary>
        public static bool bPlayingCoop => EntityManager.Instance != null && EntityManager.Instance.liActivePlayerEntities.Count > 1;

        public static bool bBackToMenuState { get; set; }

        public static bool bInTutorial { get; set; }

        // The tutorial's last floor raises the finish event, which drops its listeners: listen from start-up.
        [RuntimeInitializeOnLoadMethod]
        private static void AddFinishTutorialListener()
        {
            FinishTutorialDungeonGameEvent.OnFinishTutorialDungeon += OnTutorialDungeonFinished;
        }

        private static void OnTutorialDungeonFinished()
        {
            bInTutorial = false;
            // WaitForCompletion blocks until the asset has loaded; releasing the handle afterwards
            // is possible because the save data keeps only the GUID string.
            AsyncOperationHandle<ProgressionMilestoneBase_SO> milestoneHandle = Addressables.LoadAssetAsync<ProgressionMilestoneBase_SO>(
                GameConstants.GameConstants.Instance.DungeonGenerationConstants.TutorialCompletedMilestone.strGuid);
            ProgressionSaveData.bUnlockProgressionMilestone(milestoneHandle.WaitForCompletion());
            Addressables.Release(milestoneHandle);
        }

        public static void SetGameState(GameState _eGameState)
        {
            // Returning early keeps listeners from receiving a repeat of the current state.
            if (eGameState == _eGameState)
            {
                return;
            }

            eGameState = _eGameState;
            OnGameStateChanged?.Invoke(_eGameState);
        }
    }
}
