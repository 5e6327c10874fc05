/*
 * Asset holding the candidate challenges for one floor category, each entry pairing a task with
 * optional unlock conditions. DungeonChallengeSelector reads bForceChallenge, ForcedTask and
 * liFloorChallenges, and calls bIsChallengeUnlocked on each entry to build its random pool.
 */
using System.Collections.Generic;
using LB_Utility.Unity.OdinInspector;
using ELLEDEX.Entities;
using ELLEDEX.PlayerProgression.Conditions;
using ELLEDEX.Entities.DataConditions;
using ELLEDEX.TaskSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [CreateAssetMenu(fileName = "FloorChallengePool_", menuName = "Dungeon/Challenges/Floor Challenge Pool")]
    public class DungeonFloorChallengePool : ScriptableObject
    {
        [SerializeField] private bool m_bForceChallenge;
        [SerializeField] private TaskBase_SO m_forcedTask;
        [Tooltip("Shows the result of the 'Get Index of Task' button. If the int is -1, the task is not included.")]
        private int m_iPageOfTask;

        public bool bForceChallenge => m_bForceChallenge;
        public TaskBase_SO ForcedTask => m_forcedTask;


        /// <summary>
        /// Stores the 1-based position of the task in the list, or -1 when it is absent. Every
        /// match overwrites the field, so the last one wins: a task at indices 0 and 3 gives 4.
        /// </summary>
        private void GetPageOfTask(TaskBase_SO _task)
        {
            var bHasPage = false;
            for (int i = 0; i < m_liFloorChallenges.Count; i++)
            {
                if (m_liFloorChallenges[i].Task == _task)
                {
                    m_iPageOfTask = i + 1;
                    bHasPage = true;
                }
            }

            if (!bHasPage)
            {
                m_iPageOfTask = -1;
            }
        }

        [SerializeField] private List<ChallengePoolEntryBase> m_liFloorChallenges = new List<ChallengePoolEntryBase>();
        public List<ChallengePoolEntryBase> liFloorChallenges => m_liFloorChallenges;
    }

    [System.Serializable]
    public class ChallengePoolEntryBase
    {
        [SerializeField] private bool m_bUseEntityConditions;
        [SerializeField] private bool m_bUseProgressionConditions;

        [SerializeField] private EntityDataConditionList m_unlockEntityConditions = new EntityDataConditionList();

        [SerializeField] private ProgressionMilestoneDataConditionList m_progressionConditions = new ProgressionMilestoneDataConditionList();
        
        [SerializeField] private TaskBase_SO m_task;
        public TaskBase_SO Task => m_task;
        
        /// <summary>
        /// Each condition list is evaluated only when its flag is set. A disabled check counts as
        /// passed, so an entry with both flags off is always unlocked. Entity conditions are
        /// checked against the first active player entity.
        /// </summary>
        public bool bIsChallengeUnlocked()
        {
            var entityResult = m_bUseEntityConditions ? m_unlockEntityConditions.bUpdateConditionStates(EntityManager.Instance.liActivePlayerEntities[0]) : true;
            var progressionResult = m_bUseProgressionConditions ? m_progressionConditions.bUpdateConditionStates(new PlayerProgressionConditionMockClass()) : true;
            
            return entityResult && progressionResult;
        }
    }
}
