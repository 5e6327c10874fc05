/*
 * Per-category floor challenge settings read by DungeonChallengeSelector: a switch that disables
 * the category, the pool to draw a task from, and the drop table registered with the chosen task.
 */
using LB_Utility.Unity.OdinInspector;
using ELLEDEX.DropFramework;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [System.Serializable]
    public class DungeonFloorChallengeEntry
    {
        [SerializeField] private bool m_bDisableChallenge;
        [SerializeField] private DungeonFloorChallengePool m_ChallengePool;
        [VCSInlineEditor] [SerializeField] private DropTable m_dropTable;
        public bool bDisableChallenge => m_bDisableChallenge;
        public DungeonFloorChallengePool ChallengePool => m_ChallengePool;
        public DropTable DropTable => m_dropTable;
    }
}
