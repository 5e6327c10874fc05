/*
 * Collects spawn sections registered during dungeon generation and spreads entities over their
 * child spawn points using the floor's seeded random generator. ProcessRegisteredSpawnSections
 * runs a fixed pipeline. It gathers spawn points, rolls an amount for each data sheet from the
 * floor's pools for the hub's section type (plus the gold hoarder and additional pools), assigns
 * each rolled entity to a random point in a random section, and hands every assignment to its
 * section. Sections move from the available list to the processed list as they are picked, and
 * return only after all have been picked once, which spreads spawns evenly. Every roll draws from
 * m_seedData.RandomInstance in a fixed order.
 */
using LB_Utility.Unity;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [Serializable]
    public class SpawnSectionRegistrationHub
    {
        private DungeonFloorData m_floorData;

        private RandomSeedData m_seedData;

        /// <summary>
        /// Taken from the first registered section; every section in this hub is treated as that
        /// type.
        /// </summary>
        private DungeonRoomSpawnSection.SpawnSectionType m_eHubSpawnSectionType;

        private bool m_bProcessedAllOnce;

        /// <summary>
        /// Filled at notify time with one entry per assigned spawn.
        /// </summary>
        private List<SpawnSectionSpawnData> m_liSpawnData = new List<SpawnSectionSpawnData>();

        /// <summary>
        /// Each data sheet with its rolled count, in pool order.
        /// </summary>
        private List<(EntityDataSheet, int)> m_liDataSheetAmountPairs = new List<(EntityDataSheet, int)>();

        /// <summary>
        /// A section sits in exactly one of these two lists. Available sections are candidates for
        /// the next pick; processed ones were already picked in this round.
        /// </summary>
        private List<SpawnSectionData> m_liAvailableSpawnSections = new List<SpawnSectionData>();
        private List<SpawnSectionData> m_liProcessedSpawnSections = new List<SpawnSectionData>();

        public SpawnSectionRegistrationHub(DungeonFloorData floorData, RandomSeedData seedData)
        {
            m_floorData = floorData;
            m_seedData = seedData;
        }

        public void RegisterSpawnSection(DungeonRoomSpawnSection _spawnSection)
        {
            // Registrations made outside dungeon generation are ignored.
            if (DungeonGenerationManager.s_bGeneratingDungeon == false)
            {
                return;
            }

            m_liAvailableSpawnSections.Add(new SpawnSectionData(_spawnSection));
        }

        /// <summary>
        /// Does nothing when no section is registered. With no pool for the type, it logs an error
        /// after the spawn points are gathered but before anything is assigned, so no section
        /// receives data.
        /// </summary>
        public void ProcessRegisteredSpawnSections()
        {
            if (m_liAvailableSpawnSections.Count == 0)
            {
                return;
            }

            DebugWriter.AddDebugLine(string.Format("SEED-REGISTRATION-HUB: Starting to process registered spawn sections with Seed {0} / {1}", m_seedData.iSeed, m_seedData.strSeedVisual));

            m_eHubSpawnSectionType = m_liAvailableSpawnSections[0].m_spawnSection.eSpawnSectionType;

            AssignAvailableSpawnpoints();

            EntityDataSheetPool dataSheetPool = m_floorData.GetDataSheetPool(m_eHubSpawnSectionType);

            if (dataSheetPool == null)
            {
                Debug.LogError(string.Format("Retrieving datasheet pool for HubSpawnSectionType {0} failed.", m_eHubSpawnSectionType));
                return;
            }

            GetDataSheetAmountPairs(dataSheetPool.liDataSheetPoolEntries);

            TryGetGoldHoarderDataSheetAmountPairs();

            GetAdditionalDataSheetAmountPairs();

            AssignSpawns();
            NotifySpawnSections();

            DebugWriter.AddDebugLine(string.Format("SEED-REGISTRATION-HUB: Finished processing registered spawn sections with Seed {0} / {1}", m_seedData.iSeed, m_seedData.strSeedVisual));
        }

        /// <summary>
        /// Tries Item2 spawns per pair and stops a data sheet early once no section has a free
        /// point. For example, (sheet, 3) with two free points assigns two, and the third attempt
        /// breaks the loop.
        /// </summary>
        private void AssignSpawns()
        {
            foreach ((EntityDataSheet, int) dataSheetAmountPair in m_liDataSheetAmountPairs)
            {
                for (int i = 0; i < dataSheetAmountPair.Item2; i++)
                {
                    if (bTryAssignSpawn(dataSheetAmountPair.Item1) == false)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each direct child transform of a section counts as one spawn point; grandchildren do
        /// not.
        /// </summary>
        private void AssignAvailableSpawnpoints()
        {
            for (int i = 0; i < m_liAvailableSpawnSections.Count; i++)
            {
                DungeonRoomSpawnSection spawnSection = m_liAvailableSpawnSections[i].m_spawnSection;

                for (int iChild = 0; iChild < spawnSection.transform.childCount; iChild++)
                {
                    m_liAvailableSpawnSections[i].m_liAvailableSpawnpoints.Add(spawnSection.transform.GetChild(iChild));
                }
            }
        }

        /// <summary>
        /// The count is uniform in [min, max] inclusive, since Next's upper bound is exclusive. A
        /// max below min is raised to min. For example, min 2 and max 4 call Next(2, 5), giving 2,
        /// 3 or 4; min 3 and max 1 call Next(3, 4), giving 3.
        /// </summary>
        private void GetDataSheetAmountPairs(List<CountedDataSheetPoolEntry> _liDataSheetPoolEntries)
        {
            int iDataSheetSpawnCount;
            int iMaxDataSheetSpawnCount;

            foreach (CountedDataSheetPoolEntry dataSheetPoolEntry in _liDataSheetPoolEntries)
            {
                iMaxDataSheetSpawnCount = dataSheetPoolEntry.iMaxAmount;

                if (iMaxDataSheetSpawnCount < dataSheetPoolEntry.iMinAmount)
                {
                    iMaxDataSheetSpawnCount = dataSheetPoolEntry.iMinAmount;
                }

                iDataSheetSpawnCount = m_seedData.RandomInstance.Next(dataSheetPoolEntry.iMinAmount, iMaxDataSheetSpawnCount + 1);

                m_liDataSheetAmountPairs.Add((dataSheetPoolEntry.EntityDataSheet, iDataSheetSpawnCount));

                DebugWriter.AddDebugLine(string.Format("SEED-REGISTRATION-HUB: Added {0} of {1} to datasheet amout pairs for type {2} with Seed {3} / {4}", iDataSheetSpawnCount, dataSheetPoolEntry.EntityDataSheet, m_eHubSpawnSectionType, m_seedData.iSeed, m_seedData.strSeedVisual));
            }
        }

        private void TryGetGoldHoarderDataSheetAmountPairs()
        {
            // Only do this for explorationReward spawnsections
            if(m_eHubSpawnSectionType != DungeonRoomSpawnSection.SpawnSectionType.ExplorationRewardSpawn)
            {
                return;
            }

            // A floor with no gold hoarder pool adds nothing.
            EntityDataSheetPool dataSheetPool = m_floorData.GetGoldHoarderDataSheetPool();

            if (dataSheetPool == null)
            {
                return;
            }

            GetDataSheetAmountPairs(dataSheetPool.liDataSheetPoolEntries);
        }

        private void GetAdditionalDataSheetAmountPairs()
        {
            List<EntityDataSheetPool> liDataSheetPools = m_floorData.liGetAdditionalDataSheetPools(m_eHubSpawnSectionType);

            if (liDataSheetPools == null)
            {
                return;
            }

            if (liDataSheetPools.Count > 0)
            {
                for (int i = 0; i < liDataSheetPools.Count; i++)
                {
                    // Null pools in the list are skipped.
                    if (liDataSheetPools[i] == null)
                    {
                        continue;
                    }

                    GetDataSheetAmountPairs(liDataSheetPools[i].liDataSheetPoolEntries);
                }
            }
        }

        /// <summary>
        /// Picks a section, then a random free point in it. It records the point and the sheet at
        /// matching indexes of the two parallel lists and removes the point, so it can't be used
        /// twice.
        /// </summary>
        private bool bTryAssignSpawn(EntityDataSheet _dataSheet)
        {
            SpawnSectionData spawnSectionData = SelectRandomSpawnSectionData();

            if (spawnSectionData == null)
            {
                return false;
            }

            int iSpawnpointIndex = m_seedData.RandomInstance.Next(0, spawnSectionData.m_liAvailableSpawnpoints.Count);

            spawnSectionData.m_liAssignedSpawns.Item1.Add(spawnSectionData.m_liAvailableSpawnpoints[iSpawnpointIndex]);
            spawnSectionData.m_liAssignedSpawns.Item2.Add(_dataSheet);

            spawnSectionData.m_liAvailableSpawnpoints.RemoveAt(iSpawnpointIndex);

            return true;
        }

        /// <summary>
        /// When the available list is empty, it refills that list from processed sections that
        /// still have points. If none remain it returns null, which ends assignment. For example,
        /// with sections A and B, the third pick refills both if each still has a free point.
        /// </summary>
        private SpawnSectionData SelectRandomSpawnSectionData()
        {
            if (m_liAvailableSpawnSections.Count == 0)
            {
                SetSpawnSectionsAvailable();
            }

            if (m_liAvailableSpawnSections.Count == 0)
            {
                return null;
            }

            int iSpawnSectionIndex = m_seedData.RandomInstance.Next(0, m_liAvailableSpawnSections.Count);
            SpawnSectionData returnData = m_liAvailableSpawnSections[iSpawnSectionIndex];
            m_liAvailableSpawnSections.Remove(returnData);

            m_liProcessedSpawnSections.Add(returnData);

            return returnData;
        }

        private void SetSpawnSectionsAvailable()
        {
            m_bProcessedAllOnce = true;

            // Iterates backwards so that RemoveAt does not shift entries not yet visited.
            for(int i = m_liProcessedSpawnSections.Count - 1; i >= 0; i--)
            {
                if(m_liProcessedSpawnSections[i].m_liAvailableSpawnpoints.Count != 0)
                {
                    m_liAvailableSpawnSections.Add(m_liProcessedSpawnSections[i]);
                    m_liProcessedSpawnSections.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reads both lists because, at the end, a section can sit in either one.
        /// </summary>
        private void NotifySpawnSections()
        {
            AddToSpawnData(m_liAvailableSpawnSections);
            AddToSpawnData(m_liProcessedSpawnSections);

            AssignSpawnDataToSections();
        }

        private void AssignSpawnDataToSections()
        {
            for(int i = 0; i < m_liSpawnData.Count; i++)
            {
                // Entries whose data sheet came out null are not sent to a section.
                if(m_liSpawnData[i].m_dataSheet != null)
                {
                    m_liSpawnData[i].m_spawnSection.AssignSpawnData(m_liSpawnData[i]);
                }
            }
        }

        private void AddToSpawnData(List<SpawnSectionData> _liSpawnSectionData)
        {
            foreach (SpawnSectionData spawnSectionData in _liSpawnSectionData)
            {
                for (int i = 0; i < spawnSectionData.m_liAssignedSpawns.Item2.Count; i++)
                {
                    // Index i of Item2 pairs with index i of Item1. Seed data is passed as null.
                    m_liSpawnData.Add(new SpawnSectionSpawnData(spawnSectionData.m_spawnSection, spawnSectionData.m_liAssignedSpawns.Item2[i], spawnSectionData.m_liAssignedSpawns.Item1[i], null));
                }
            }
        }

        /// <summary>
        /// Sets the lists to null, so any later Register or Process call on this hub would throw.
        /// </summary>
        public void Dispose()
        {
            m_liAvailableSpawnSections.Clear();
            m_liAvailableSpawnSections = null;

            m_liProcessedSpawnSections.Clear();
            m_liProcessedSpawnSections = null;

            m_liDataSheetAmountPairs.Clear();
            m_liDataSheetAmountPairs = null;

            m_liSpawnData.Clear();
            m_liSpawnData = null;

            m_floorData = null;
            m_seedData = null;
        }
    }

    /// <summary>
    /// Working state for one section: its remaining free points and its assignments, kept in two
    /// parallel lists that bTryAssignSpawn keeps the same length.
    /// </summary>
    public class SpawnSectionData
    {
        public DungeonRoomSpawnSection m_spawnSection;
        public List<Transform> m_liAvailableSpawnpoints;
        public (List<Transform>, List<EntityDataSheet>) m_liAssignedSpawns;

        public SpawnSectionData(DungeonRoomSpawnSection _spawnSection) 
        {
            m_spawnSection = _spawnSection;
            m_liAvailableSpawnpoints = new List<Transform>();
            m_liAssignedSpawns.Item1 = new List<Transform>();
            m_liAssignedSpawns.Item2 = new List<EntityDataSheet>();
        }
    }
}
