/*
 * Rolls a fixed number of weighted picks from a list of named entries. The candidate list never
 * shrinks, so one item can appear several times in a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ELLEDEX.DropFramework
{
    [Serializable]
    public class DropTable
    {
        [SerializeField] private int m_iRolls = 1;
        [SerializeField] private List<DropTableEntry> m_liEntries = new List<DropTableEntry>();

        public List<DropTableEntry> liEntries => m_liEntries;

        public DropTable()
        {
        }

        public DropTable(int _iRolls, params DropTableEntry[] _arEntries)
        {
            m_iRolls = _iRolls;
            m_liEntries.AddRange(_arEntries);
        }

        public List<string> RollDrops(System.Random _random)
        {
            List<string> liDrops = new List<string>();
            // Null entries and entries with a weight of zero or less are never picked.
            List<DropTableEntry> liCandidates = m_liEntries.Where(x => x != null && x.iWeight > 0).ToList();

            // A roll count of zero or less, or no candidates left, gives an empty list.
            for (int iRoll = 0; iRoll < m_iRolls && liCandidates.Count > 0; iRoll++)
            {
                liDrops.Add(WeightedSelection.Pick(liCandidates, x => x.iWeight, _random).strItemName);
            }

            return liDrops;
        }
    }

    [Serializable]
    public class DropTableEntry
    {
        [SerializeField] private string m_strItemName;
        /// <summary>
        /// Defaults to weight 1, so a newly serialized entry takes part in rolls unless its weight
        /// is changed.
        /// </summary>
        [SerializeField] private int m_iWeight = 1;

        public string strItemName => m_strItemName;
        public int iWeight => m_iWeight;

        public DropTableEntry()
        {
        }

        public DropTableEntry(string _strItemName, int _iWeight)
        {
            m_strItemName = _strItemName;
            m_iWeight = _iWeight;
        }
    }
}
