/*
 * Static in-memory progression state: sets of unlocked milestone GUIDs and rescued schoolmate
 * GUIDs, plus a rune tray seed string. Milestones are keyed by GUID, so an asset and a database
 * reference that carry the same GUID match.
 */
using System.Collections.Generic;
using ELLEDEX.Database;
using UnityEngine;

namespace ELLEDEX.PlayerProgression
{
    public static class ProgressionSaveData
    {
        private static string s_strRuneTraySeed = string.Empty;

        public static HashSet<string> s_hashUnlockedMilestones = new HashSet<string>();
        public static HashSet<string> s_hashRescuedSchoolmates = new HashSet<string>();

        public static bool bUnlockProgressionMilestone(ProgressionMilestoneBase_SO _milestone)
        {
            if (_milestone == null || string.IsNullOrEmpty(_milestone.strGuid))
            {
                Debug.LogWarning($"Cannot unlock milestone {(_milestone == null ? "null" : _milestone.name)}: it has no GUID.");
                return false;
            }

            // HashSet.Add returns false for a duplicate, so the result tells whether this call
            // newly unlocked the milestone.
            return s_hashUnlockedMilestones.Add(_milestone.strGuid);
        }

        public static bool bIsProgressionMilestoneUnlocked(ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> _milestone)
        {
            return _milestone != null
                && !string.IsNullOrEmpty(_milestone.strGuid)
                && s_hashUnlockedMilestones.Contains(_milestone.strGuid);
        }

        public static string GetRuneTraySeed()
        {
            return s_strRuneTraySeed;
        }

        public static void SetRuneTraySeed(string _strSeed)
        {
            // Null is stored as empty, so GetRuneTraySeed never returns null.
            s_strRuneTraySeed = _strSeed ?? string.Empty;
        }
    }
}
