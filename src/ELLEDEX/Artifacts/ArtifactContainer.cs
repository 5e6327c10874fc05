/*
 * Empty asset type for artifacts, created from the asset menu.
 */
using UnityEngine;

namespace ELLEDEX.Artifacts
{
    [CreateAssetMenu(fileName = "ArtifactContainer_", menuName = "Artifacts/Artifact Container")]
    public class ArtifactContainer : ScriptableObject
    {
    }
}
