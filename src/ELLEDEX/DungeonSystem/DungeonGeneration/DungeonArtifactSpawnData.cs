/*
 * Serializable, read-only pairing of an artifact container with an ArtifactSpawner type, kept
 * together as one spawn setting that can come from inspector data or from the constructor.
 */
using ELLEDEX.Artifacts;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [System.Serializable]
    public class DungeonArtifactSpawnData
    {
        [SerializeField] private ArtifactContainer m_artifactContainer;
        [SerializeField] private ArtifactSpawner.ArtifactSpawnerType m_eArtifactSpawnerType;

        public ArtifactContainer ArtifactContainer => m_artifactContainer;
        public ArtifactSpawner.ArtifactSpawnerType eArtifactSpawnerType => m_eArtifactSpawnerType;

        public DungeonArtifactSpawnData(ArtifactContainer artifactContainer, ArtifactSpawner.ArtifactSpawnerType eArtifactSpawnerType)
        {
            m_artifactContainer = artifactContainer;
            m_eArtifactSpawnerType = eArtifactSpawnerType;
        }
    }
}
