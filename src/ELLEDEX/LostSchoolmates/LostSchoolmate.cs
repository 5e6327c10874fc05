/*
 * Component for a schoolmate that a player rescues by entering its trigger. Callers load its asset
 * with LoadSchoolmate and assign seeded drop data with AssignDropData. A rescue happens at most
 * once per load: it records the asset GUID in the save data, rolls drops and spawns them at this
 * object's position in its scene, then raises OnSchoolmateRescued. LoadSchoolmate resets the
 * rescued flag, so a reused object can be rescued again.
 */
using System;
using ELLEDEX.DropFramework;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using ELLEDEX.PlayerProgression;
using UnityEngine;

namespace ELLEDEX.LostSchoolmates
{
    public class LostSchoolmate : MonoBehaviour
    {
        private LostSchoolmate_SO m_schoolmateSO;
        private RandomSeedData m_seedData;
        private DropTable m_dropTable;
        private bool m_bRescued;

        public event Action OnSchoolmateRescued;

        public LostSchoolmate_SO SchoolmateSO => m_schoolmateSO;
        // No schoolmate loaded is the final schoolmate: generation leaves the GUID empty when none is left to rescue.
        public bool bIsFinalSchoolmate => m_schoolmateSO == null || m_schoolmateSO.bIsFinalSchoolmate;
        public RandomSeedData SeedData => m_seedData;
        public DropTable DropTable => m_dropTable;

        public void LoadSchoolmate(LostSchoolmate_SO _schoolmate)
        {
            m_schoolmateSO = _schoolmate;
            m_bRescued = false;
        }

        public void AssignDropData(RandomSeedData _seedData, DropTable _dropTable)
        {
            m_seedData = _seedData;
            m_dropTable = _dropTable;
        }

        public void Rescue()
        {
            // Guards against repeated trigger entries or calls, which would otherwise spawn drops
            // again and raise the event twice.
            if (m_bRescued)
            {
                return;
            }

            m_bRescued = true;

            if (m_schoolmateSO != null && !string.IsNullOrEmpty(m_schoolmateSO.strGuid))
            {
                ProgressionSaveData.s_hashRescuedSchoolmates.Add(m_schoolmateSO.strGuid);
            }

            // Drops need both the table and the seed data; if either is missing no drops spawn,
            // but the event still fires.
            if (m_dropTable != null && m_seedData != null)
            {
                foreach (string strDrop in m_dropTable.RollDrops(m_seedData.RandomInstance))
                {
                    DropManager.Instance.SpawnDropObject(strDrop, transform.position, gameObject.scene);
                }
            }

            OnSchoolmateRescued?.Invoke();
        }

        private void OnTriggerEnter(Collider _other)
        {
            if (Entity.bIsPlayerCollider(_other))
            {
                Rescue();
            }
        }
    }
}
