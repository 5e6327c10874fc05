/*
 * Serializable map from stat name to integer value. Missing names read as zero, and the copy
 * constructor duplicates the map so that copies change independently.
 */
using System;
using System.Collections.Generic;

namespace ELLEDEX.StatTrackingSystem
{
    [Serializable]
    public class StatTrackingData
    {
        public Dictionary<string, int> m_dictStatValues = new Dictionary<string, int>();

        public StatTrackingData()
        {
        }

        public StatTrackingData(StatTrackingData _source)
        {
            m_dictStatValues = new Dictionary<string, int>(_source.m_dictStatValues);
        }

        public int iGetStatValue(string _strStatName)
        {
            return m_dictStatValues.TryGetValue(_strStatName, out int iValue) ? iValue : 0;
        }

        public void ModifyStat(string _strStatName, int _iAmount)
        {
            // Each change adds to the current value; for example 0, then +3, then -1 gives 2.
            m_dictStatValues[_strStatName] = iGetStatValue(_strStatName) + _iAmount;
        }
    }
}
