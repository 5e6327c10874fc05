/*
 * A serializable pool of data-sheet entries with amount bounds and weights. It offers either a
 * flat list of all sheets or a single weighted pick. Both paths skip null entries and entries
 * without a sheet. The weighted path also drops entries whose weight is zero or negative, then
 * passes the rest to WeightedSelection.Pick with the caller's random source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ELLEDEX.Entities
{
    [Serializable]
    public class EntityDataSheetPool
    {
        [SerializeField] private bool m_bIsWeightedPool;
        [SerializeField] private List<CountedDataSheetPoolEntry> m_liDataSheetPoolEntries = new List<CountedDataSheetPoolEntry>();

        public bool bIsWeightedPool => m_bIsWeightedPool;
        public List<CountedDataSheetPoolEntry> liDataSheetPoolEntries => m_liDataSheetPoolEntries;

        public EntityDataSheetPool()
        {
        }

        public EntityDataSheetPool(bool _bIsWeightedPool, params CountedDataSheetPoolEntry[] _arEntries)
        {
            m_bIsWeightedPool = _bIsWeightedPool;
            m_liDataSheetPoolEntries.AddRange(_arEntries);
        }

        public List<EntityDataSheet> PoolToList()
        {
            // Keeps duplicates and order and ignores weights and amounts, so a sheet listed twice
            // appears twice.
            return m_liDataSheetPoolEntries.Where(x => x != null && x.EntityDataSheet != null).Select(x => x.EntityDataSheet).ToList();
        }

        public EntityDataSheet SelectFromWeightedPool(System.Random _random)
        {
            List<CountedDataSheetPoolEntry> liCandidates = m_liDataSheetPoolEntries.Where(x => x != null && x.EntityDataSheet != null && x.iWeight > 0).ToList();
            // The null-conditional yields null, instead of throwing, when Pick returns no entry.
            return WeightedSelection.Pick(liCandidates, x => x.iWeight, _random)?.EntityDataSheet;
        }
    }

    [Serializable]
    public class CountedDataSheetPoolEntry
    {
        [SerializeField] private EntityDataSheet m_entityDataSheet;
        /// <summary>
        /// Amounts and weight default to 1, so a new entry means one sheet at equal weight.
        /// </summary>
        [SerializeField] private int m_iMinAmount = 1;
        [SerializeField] private int m_iMaxAmount = 1;
        [SerializeField] private int m_iWeight = 1;

        public EntityDataSheet EntityDataSheet => m_entityDataSheet;
        public int iMinAmount => m_iMinAmount;
        public int iMaxAmount => m_iMaxAmount;
        public int iWeight => m_iWeight;

        public CountedDataSheetPoolEntry()
        {
        }

        public CountedDataSheetPoolEntry(EntityDataSheet _entityDataSheet, int _iMinAmount, int _iMaxAmount, int _iWeight = 1)
        {
            m_entityDataSheet = _entityDataSheet;
            m_iMinAmount = _iMinAmount;
            m_iMaxAmount = _iMaxAmount;
            m_iWeight = _iWeight;
        }
    }
}
