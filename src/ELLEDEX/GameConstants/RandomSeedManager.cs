using System;
using System.Text;
using LB_Utility.Singletons;

namespace ELLEDEX.GameConstants
{
    public class RandomSeedManager : MonoBehaviourSingleton<RandomSeedManager>
    {
        private const string c_strSeedAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int c_iSeedLength = 8;

        // Set while a seed is forced from outside (debug tools, the host): the dungeon then keeps the current seed.
        public static bool s_bForcingSeed;

        public string strCurrentSeed { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            RandomizeSeed();
        }

        public void RandomizeSeed()
        {
            char[] arSeed = new char[c_iSeedLength];

            for (int i = 0; i < arSeed.Length; i++)
            {
                arSeed[i] = c_strSeedAlphabet[Random.Shared.Next(c_strSeedAlphabet.Length)];
            }

            strCurrentSeed = new string(arSeed);
        }

        public void SetCurrentSeed(string _strSeed)
        {
            strCurrentSeed = _strSeed;
        }

        public RandomSeedData RequestRandomInstance(string _strKey, int _iIndex)
        {
            return new RandomSeedData(iGetStableHash($"{strCurrentSeed}/{_strKey}/{_iIndex}"), strCurrentSeed);
        }

        // FNV-1a over UTF-8: the same seed gives the same numbers in every process.
        private static int iGetStableHash(string _strValue)
        {
            uint iHash = 2166136261;

            foreach (byte b in Encoding.UTF8.GetBytes(_strValue))
            {
                iHash = (iHash ^ b) * 16777619;
            }

            return (int)iHash;
        }
    }
}
