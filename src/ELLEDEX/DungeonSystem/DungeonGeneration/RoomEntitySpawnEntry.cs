/*
 * Serializable, inspector-set pair of an entity data sheet and an amount, exposed read-only.
 */
using ELLEDEX.Entities;
using System;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [Serializable]
    public class RoomEntitySpawnEntry
    {
        [SerializeField] private EntityDataSheet m_dataSheet;

        [SerializeField] private int m_iAmount;

        public EntityDataSheet DataSheet => m_dataSheet;
        public int iAmount => m_iAmount;
    }
}
