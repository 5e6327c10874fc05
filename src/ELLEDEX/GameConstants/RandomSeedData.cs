/*
 * Immutable pairing of an integer seed, its display string and a System.Random built from that
 * seed, so equal seeds yield equal sequences.
 */
using System;

namespace ELLEDEX.GameConstants
{
    public class RandomSeedData
    {
        public int iSeed { get; }
        public string strSeedVisual { get; }
        public Random RandomInstance { get; }

        public RandomSeedData(int _iSeed, string _strSeedVisual)
        {
            iSeed = _iSeed;
            strSeedVisual = _strSeedVisual;
            RandomInstance = new Random(_iSeed);
        }
    }
}
