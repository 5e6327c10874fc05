/*
 * Serializable list of required milestone references; the check passes only when every one of them
 * is unlocked in ProgressionSaveData.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.Database;
using UnityEngine;

namespace ELLEDEX.PlayerProgression.Conditions
{
    [Serializable]
    public class ProgressionMilestoneDataConditionList
    {
        [SerializeField]
        private List<ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>> m_liRequiredMilestones =
            new List<ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>>();

        public bool bUpdateConditionStates(PlayerProgressionConditionMockClass _target)
        {
            // TrueForAll gives true for an empty list, so no requirements means the condition is
            // always met; a null or GUID-less reference counts as locked.
            return m_liRequiredMilestones.TrueForAll(ProgressionSaveData.bIsProgressionMilestoneUnlocked);
        }
    }
}
