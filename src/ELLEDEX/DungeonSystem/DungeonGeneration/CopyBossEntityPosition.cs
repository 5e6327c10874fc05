/*
 * Moves this GameObject's transform onto an entity: either the one a single spawner produced, or
 * the most recently defeated entity of a spawn section. CopyPosition picks the source by which
 * serialized reference is empty, then copies world position and rotation in one
 * SetPositionAndRotation call.
 */
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class CopyBossEntityPosition : MonoBehaviour
    {
        [SerializeField] private SingleEntitySpawner m_entitySpawner;
        [SerializeField] private DungeonRoomSpawnSection m_spawnSection;

        /// <summary>
        /// The mode comes from which reference is null, not from a flag. With both null,
        /// single-spawner mode is chosen and stops at its null check. With both assigned, neither
        /// mode applies and CopyPosition does nothing.
        /// </summary>
        private bool bUseSingleEntitySpawner => m_spawnSection == null;
        private bool bUseSpawnSection => m_entitySpawner == null;
        
        public void CopyPosition()
        {
            if (bUseSingleEntitySpawner)
            {
                CopySingleEntitySpawnerPosition();
                return;
            }
            
            if (bUseSpawnSection)
            {
                CopySpawnSectionEntityPosition();
            }
        }

        private void CopySingleEntitySpawnerPosition()
        {
            if (m_entitySpawner == null || m_entitySpawner.SpawnedEntity == null)
            {
                return;
            }
            
            CopyEntityPosition(m_entitySpawner.SpawnedEntity);
        }
        
        private void CopySpawnSectionEntityPosition()
        {
            if (m_spawnSection == null || m_spawnSection.liSpawnedEntities == null)
            {
                return;
            }

            var lastDefeatedEntity = GetLastDefeatedEntityFromSpawnSection();
            if (lastDefeatedEntity == null)
            {
                return;
            }
            
            CopyEntityPosition(lastDefeatedEntity);
        }
        
        private void CopyEntityPosition(Entity _entity)
        {
            transform.SetPositionAndRotation(_entity.transform.position, _entity.transform.rotation);
        }

        /// <summary>
        /// Picks the defeated entity with the greatest fLastTimeDefeated. Starting from negative
        /// infinity lets any defeat time win the first comparison. The strict comparison keeps the
        /// earlier entry on ties, so times 3, 5, 5 return the second entry. Null and undefeated
        /// entries are skipped, and null is returned if none qualify.
        /// </summary>
        private Entity GetLastDefeatedEntityFromSpawnSection()
        {
            if (m_spawnSection == null || m_spawnSection.liSpawnedEntities == null)
            {
                return null;
            }

            Entity lastDefeatedEntity = null;
            var iListCount = m_spawnSection.liSpawnedEntities.Count;
            var fLastTimeDefeated = float.NegativeInfinity;

            for (int i = 0; i < iListCount; i++)
            {
                var currentEntity = m_spawnSection.liSpawnedEntities[i];
                if (currentEntity == null || !currentEntity.bDefeated || currentEntity.fLastTimeDefeated <= fLastTimeDefeated)
                {
                    continue;
                }
                
                fLastTimeDefeated = currentEntity.fLastTimeDefeated;
                lastDefeatedEntity = currentEntity;
            }

            return lastDefeatedEntity;
        }
    }
}
