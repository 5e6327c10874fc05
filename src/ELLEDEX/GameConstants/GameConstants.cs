/*
 * Scene singleton exposing two serialized constant groups read-only; other code reaches them
 * through GameConstants.Instance, as GameStateManager does for the tutorial milestone.
 */
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.GameConstants
{
    public class GameConstants : MonoBehaviourSingleton<GameConstants>
    {
        [SerializeField] private MapMarkerConstants m_mapMarkerConstants;
        [SerializeField] private DungeonGenerationConstants m_dungeonGenerationConstants;

        public MapMarkerConstants MapMarkerConstants => m_mapMarkerConstants;
        public DungeonGenerationConstants DungeonGenerationConstants => m_dungeonGenerationConstants;
    }
}
