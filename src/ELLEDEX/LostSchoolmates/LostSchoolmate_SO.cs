/*
 * Asset describing a lost schoolmate: its faction, whether it is the final one, and a GUID that
 * can be set through IAssetGuidProvider. LostSchoolmate adds that GUID to the rescued set and
 * skips assets whose GUID is empty.
 */
using ELLEDEX.Database;
using UnityEngine;

namespace ELLEDEX.LostSchoolmates
{
    [CreateAssetMenu(fileName = "LostSchoolmate_", menuName = "LostSchoolmates/Lost Schoolmate")]
    public class LostSchoolmate_SO : ScriptableObject, IAssetGuidProvider
    {
        public enum Factions
        {
            F1,
            F2,
            F3,
            F4
        }

        [SerializeField]
        private Factions m_eFaction;
        [SerializeField]
        private bool m_bIsFinalSchoolmate;
        [SerializeField]
        private string m_strGUID;

        public Factions eFaction => m_eFaction;
        public bool bIsFinalSchoolmate => m_bIsFinalSchoolmate;

        public string strGuid
        {
            get => m_strGUID;
            set => m_strGUID = value;
        }
    }
}
