/*
 * Serializable bundle of inspector-set references: the tutorial-completed milestone, two
 * addressable floor data assets and a gameplay stat. Fields are private with read-only accessors,
 * so values come only from serialized data. GameStateManager loads the milestone through its GUID
 * once the tutorial finishes.
 */
using System;
using ELLEDEX.Database;
using ELLEDEX.PlayerProgression;
using ELLEDEX.StatTrackingSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ELLEDEX.GameConstants
{
    [Serializable]
    public class DungeonGenerationConstants
    {
        [SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_tutorialCompletedMilestone;
        [SerializeField] private AssetReference m_introDungeonFloorData;
        [SerializeField] private AssetReference m_defaultDungeonFloorData;
        [SerializeField] private GameplayStat_SO m_dungeonRunsStartedStatSO;

        public ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> TutorialCompletedMilestone => m_tutorialCompletedMilestone;
        public AssetReference IntroDungeonFloorData => m_introDungeonFloorData;
        public AssetReference DefaultDungeonFloorData => m_defaultDungeonFloorData;
        public GameplayStat_SO DungeonRunsStartedStatSO => m_dungeonRunsStartedStatSO;
    }
}
