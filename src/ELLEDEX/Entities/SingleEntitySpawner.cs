/*
 * Spawns one entity from a configured sheet at the spawner's transform and scene. This happens in
 * Start, or when seed data arrives without pure initialization. A guard flag limits it to one
 * spawn. When seed data is present, DropManager predetermines drops before the entity exists.
 */
using ELLEDEX.DropFramework;
using ELLEDEX.GameConstants;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.Entities
{
    public class SingleEntitySpawner : MonoBehaviour
    {
        [SerializeField] private EntityDataSheet m_dataSheet;
        [SerializeField] private bool m_bSpawnOnStart = true;

        private RandomSeedData m_seedData;
        private Entity m_spawnedEntity;
        private bool m_bSpawned;

        public bool bSpawnOnStart => m_bSpawnOnStart;
        public Entity SpawnedEntity => m_spawnedEntity;
        public RandomSeedData SeedData => m_seedData;

        private void Start()
        {
            if (m_bSpawnOnStart)
            {
                SpawnEntity();
            }
        }

        /// <summary>
        /// Only takes effect if called before Start runs.
        /// </summary>
        public void DisableSpawnOnStart()
        {
            m_bSpawnOnStart = false;
        }

        public void SetSeedData(RandomSeedData _seedData, bool _bPureInitialization)
        {
            m_seedData = _seedData;

            if (!_bPureInitialization && !m_bSpawned)
            {
                SpawnEntity();
            }
        }

        public Entity SpawnEntity()
        {
            // The flag is set only after these checks pass, so a call made before EntityManager
            // exists can be repeated later.
            if (m_bSpawned || m_dataSheet == null || EntityManager.Instance == null)
            {
                return m_spawnedEntity;
            }

            m_bSpawned = true;

            if (m_seedData != null)
            {
                MonoBehaviourSingleton<DropManager>.Instance?.TryPredetermineDrops(m_dataSheet, m_seedData);
            }

            m_spawnedEntity = EntityManager.Instance.SpawnEntity(m_dataSheet, transform, Vector3.zero, gameObject.scene);
            // Seed data is attached after spawning, so the entity's Awake has already run without
            // it.
            m_spawnedEntity.SetSeedData(m_seedData);
            return m_spawnedEntity;
        }
    }
}
