/*
 * Each spawner takes its configured artifact once, on Start. It skips the artifact if it is
 * already in the static list that all spawners share, so an artifact spawns at most once until
 * ClearSpawnedArtifacts empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.Artifacts
{
    public class ArtifactSpawner : MonoBehaviour
    {
        public enum ArtifactSpawnerType
        {
            Pedestal,
            Chest,
            Shop
        }

        // Artifacts spawned during the run; they are blocked from spawning again.
        public static List<ArtifactContainer> s_liSpawnedArtifacts = new List<ArtifactContainer>();

        [SerializeField]
        private ArtifactSpawnerType m_eArtifactSpawnerType;
        [SerializeField]
        private ArtifactContainer m_artifactContainer;

        public ArtifactSpawnerType eArtifactSpawnerType => m_eArtifactSpawnerType;
        public ArtifactContainer SpawnedArtifact { get; private set; }

        private void Start()
        {
            SpawnArtifact();
        }

        public void SpawnArtifact()
        {
            // Returns early on a repeat call, an empty slot, or an artifact another spawner
            // already took; in those cases SpawnedArtifact keeps its previous value.
            if (SpawnedArtifact != null || m_artifactContainer == null || s_liSpawnedArtifacts.Contains(m_artifactContainer))
            {
                return;
            }

            SpawnedArtifact = m_artifactContainer;
            s_liSpawnedArtifacts.Add(m_artifactContainer);
        }

        public static void ClearSpawnedArtifacts()
        {
            s_liSpawnedArtifacts.Clear();
        }
    }
}
