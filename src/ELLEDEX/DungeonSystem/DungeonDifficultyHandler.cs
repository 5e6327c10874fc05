/*
 * Holds the set of active dungeon modifiers. bToggleModifier switches each one on or off, and one
 * flag per modifier reads it.
 */
using System.Collections.Generic;
using LB_Utility.Singletons;

namespace ELLEDEX.DungeonSystem
{
    public enum DungeonModifier { Variety, Volume, Champion, Final }

    public class DungeonDifficultyHandler : MonoBehaviourSingleton<DungeonDifficultyHandler>
    {
        private readonly HashSet<DungeonModifier> m_hashActiveModifiers = new HashSet<DungeonModifier>();

        public bool bVarietyModifierActive => m_hashActiveModifiers.Contains(DungeonModifier.Variety);
        public bool bVolumeModifierActive => m_hashActiveModifiers.Contains(DungeonModifier.Volume);
        public bool bChampionModifierActive => m_hashActiveModifiers.Contains(DungeonModifier.Champion);
        /// <summary>
        /// Reads only the Final entry; it does not check the other three.
        /// </summary>
        public bool bAllModifiersActive => m_hashActiveModifiers.Contains(DungeonModifier.Final);

        /// <summary>
        /// Returns the new state: true when the modifier was just turned on, false when it was
        /// turned off.
        /// </summary>
        public bool bToggleModifier(DungeonModifier _eModifier)
        {
            if (m_hashActiveModifiers.Remove(_eModifier))
            {
                return false;
            }

            m_hashActiveModifiers.Add(_eModifier);
            return true;
        }
    }
}
