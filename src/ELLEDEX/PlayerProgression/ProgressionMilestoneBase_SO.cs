/*
 * Milestone asset identified only by its serialized GUID string, which ProgressionSaveData stores
 * when the milestone unlocks.
 */
using ELLEDEX.Database;
using UnityEngine;

namespace ELLEDEX.PlayerProgression
{
    [CreateAssetMenu(fileName = "ProgressionMilestone_", menuName = "Progression/Milestone")]
    public class ProgressionMilestoneBase_SO : ScriptableObject, IAssetGuidProvider
    {
        [SerializeField]
        private string m_strGUID;

        public string strGuid
        {
            get => m_strGUID;
            set => m_strGUID = value;
        }
    }
}
