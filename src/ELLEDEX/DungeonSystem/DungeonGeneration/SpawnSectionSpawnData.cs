/*
 * Describes one spawn: the section, the entity data sheet, the spawn point and optional seed data.
 * SpawnSectionRegistrationHub creates these with null seed data, and OnDispose drops every
 * reference.
 */
using ELLEDEX.Entities;
using System;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [Serializable]
    public class SpawnSectionSpawnData
    {
        public DungeonRoomSpawnSection m_spawnSection;
        public EntityDataSheet m_dataSheet;

        public Transform m_tSpawnPoint;

        public GameConstants.RandomSeedData m_seedData;

        public SpawnSectionSpawnData(
            DungeonRoomSpawnSection spawnSection,
            EntityDataSheet dataSheet,
            Transform tSpawnPoint,
            GameConstants.RandomSeedData _seedData)
        {
            m_spawnSection = spawnSection;
            m_dataSheet = dataSheet;
            m_tSpawnPoint = tSpawnPoint;
            m_seedData = _seedData;
        }

        internal void OnDispose()
        {
            m_spawnSection = null;
            m_dataSheet = null;
            m_tSpawnPoint = null;
            m_seedData = null;
        }
    }
}
