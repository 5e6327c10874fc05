/*
 * Component holding a RandomSeedData assigned after creation; SeedData stays null until
 * SetSeedData runs.
 */
using ELLEDEX.GameConstants;
using UnityEngine;

namespace ELLEDEX.Interactables
{
    public class Interactable : MonoBehaviour
    {
        private RandomSeedData m_seedData;

        public RandomSeedData SeedData => m_seedData;

        public void SetSeedData(RandomSeedData _seedData)
        {
            m_seedData = _seedData;
        }
    }
}
