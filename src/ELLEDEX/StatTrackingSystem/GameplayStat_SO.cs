/*
 * Empty asset type; StatTracker keys stats by the asset's name.
 */
using UnityEngine;

namespace ELLEDEX.StatTrackingSystem
{
    [CreateAssetMenu(fileName = "GameplayStat_", menuName = "StatTracking/Gameplay Stat")]
    public class GameplayStat_SO : ScriptableObject
    {
    }
}
