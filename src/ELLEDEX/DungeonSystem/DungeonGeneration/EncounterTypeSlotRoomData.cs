/*
 * Bundles, for one encounter type, the room data to choose from, the slots those rooms can go
 * into, and how many are required.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class EncounterTypeSlotRoomData
    {
        public List<DungeonRoomData> m_liRoomDataList;
        public List<DungeonRoomSlot> m_liSlots;
        public DungeonRoom.DungeonEncounterType m_eEncounterType;
        public int m_iRequiredAmount;

        /// <summary>
        /// Stores the given list references rather than copies, so later changes to those lists
        /// show through here.
        /// </summary>
        public EncounterTypeSlotRoomData(List<DungeonRoomData> roomDataList, List<DungeonRoomSlot> slots, DungeonRoom.DungeonEncounterType _eType, int _iRequiredAmount)
        {
            m_liRoomDataList = roomDataList;
            m_liSlots = slots;
            m_iRequiredAmount = _iRequiredAmount;
            m_eEncounterType = _eType;
        }
    }
}
