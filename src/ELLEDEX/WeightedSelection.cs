using System;
using System.Collections.Generic;
using System.Linq;

namespace ELLEDEX
{
    // One weighted draw from the System.Random passed in: used by the entity pools and the drop tables.
    internal static class WeightedSelection
    {
        internal static T Pick<T>(List<T> _liCandidates, Func<T, int> _weight, Random _random) where T : class
        {
            int iWeightSum = _liCandidates.Sum(_weight);

            if (iWeightSum <= 0)
            {
                return null;
            }

            int iRoll = _random.Next(iWeightSum);

            foreach (T candidate in _liCandidates)
            {
                if (iRoll < _weight(candidate))
                {
                    return candidate;
                }

                iRoll -= _weight(candidate);
            }

            return null;
        }
    }
}
