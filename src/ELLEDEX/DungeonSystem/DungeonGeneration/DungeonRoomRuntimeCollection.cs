/*
 * Holds the state of one generated dungeon run: the chosen floor and layout names, one runtime
 * record per placed room, and one counter per encounter type. Counts are kept per
 * DungeonEncounterType through IncrementRoomCount and read back through iGetEncounterCount, with
 * DeadEnd rooms counted as goal rooms. Each room record ties a slot to its room data and chosen
 * encounter scenes. It also has fields for the room object, its neighbours by orientation and its
 * spawn sections.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [System.Serializable]
    public class DungeonRoomRuntimeCollection
    {
        public List<DungeonRoomRuntimeData> m_liRuntimeData = new List<DungeonRoomRuntimeData>();

        public string m_strChosenFloor;
        public string m_strChosenLayout;
        public int m_iGoalRoomCount;
        public int m_iShopRoomCount;
        public int m_iEventRoomCount;
        public int m_iChallengeRoomCount;
        public int m_iGenericRoomCount;
        /// <summary>
        /// Starts as null. Reset below does not touch it, so its value survives a Reset.
        /// </summary>
        public string strLostSchoolmateGUID = null;

        /// <summary>
        /// True as soon as one room record exists; the counters and names play no part.
        /// </summary>
        public bool bContainsData => m_liRuntimeData.Count > 0; 

        /// <summary>
        /// Empties both names, the room list and all five counters.
        /// </summary>
        public void Reset()
        {
            m_strChosenFloor = string.Empty;
            m_strChosenLayout = string.Empty;
            m_liRuntimeData.Clear();
            m_iGoalRoomCount = m_iShopRoomCount = m_iEventRoomCount = m_iChallengeRoomCount = m_iGenericRoomCount = 0;
        }

        /// <summary>
        /// Example: after IncrementRoomCount(Shop) is called twice, this returns 2 for Shop. Any
        /// type not listed returns 0.
        /// </summary>
        public int iGetEncounterCount(DungeonRoom.DungeonEncounterType _eType)
        {
            switch(_eType)
            {
                case DungeonRoom.DungeonEncounterType.Normal:
                    return m_iGenericRoomCount;
                case DungeonRoom.DungeonEncounterType.DeadEnd:
                    return m_iGoalRoomCount;
                case DungeonRoom.DungeonEncounterType.Event:
                    return m_iEventRoomCount;
                case DungeonRoom.DungeonEncounterType.Challenge:
                    return m_iChallengeRoomCount;
                case DungeonRoom.DungeonEncounterType.Shop:
                    return m_iShopRoomCount;
                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Uses the same type-to-counter mapping as iGetEncounterCount. Any other type changes
        /// nothing.
        /// </summary>
        public void IncrementRoomCount(DungeonRoom.DungeonEncounterType _eType)
        {
            switch (_eType)
            {
                case DungeonRoom.DungeonEncounterType.Normal:
                    ++m_iGenericRoomCount;
                    break;
                case DungeonRoom.DungeonEncounterType.DeadEnd:
                    ++m_iGoalRoomCount;
                    break;
                case DungeonRoom.DungeonEncounterType.Event:
                    ++m_iEventRoomCount;
                    break;
                case DungeonRoom.DungeonEncounterType.Challenge:
                    ++m_iChallengeRoomCount;
                    break;
                case DungeonRoom.DungeonEncounterType.Shop:
                    ++m_iShopRoomCount;
                    break;
            }
        }
    }

    [System.Serializable]
    public class DungeonRoomRuntimeData
    {
        public DungeonRoom m_dungeonRoom;
        public DungeonRoomSlot m_slot;
        public DungeonRoomData m_roomData;
        public EncounterSceneData m_encounterSceneData;
        public ConnectionRuntimeData m_connectionRuntimeData;
        public List<DungeonRoomSpawnSection> m_liSpawnSections = new List<DungeonRoomSpawnSection>();

        /// <summary>
        /// Only the slot, room data and encounter scenes are set here. The room and connection data
        /// stay null, and the spawn section list starts empty.
        /// </summary>
        public DungeonRoomRuntimeData(DungeonRoomSlot _slot, DungeonRoomData _roomData, EncounterSceneData _encounterSceneData)
        {
            m_slot = _slot;
            m_roomData = _roomData;
            m_encounterSceneData = _encounterSceneData;
        }
    }

    [System.Serializable]
    public class ConnectionRuntimeData
    {
        public DungeonRoom m_targetRoomNorth;
        public DungeonRoom m_targetRoomEast;
        public DungeonRoom m_targetRoomSouth;
        public DungeonRoom m_targetRoomWest;

        /// <summary>
        /// Returns null for an orientation that has no room on that side, and also for any
        /// orientation outside the four named ones.
        /// </summary>
        public DungeonRoom GetTargetRoom(DungeonRoom.SlotOrientation _eOrientation)
        {
            return _eOrientation switch
            {
                DungeonRoom.SlotOrientation.North => m_targetRoomNorth,
                DungeonRoom.SlotOrientation.East => m_targetRoomEast,
                DungeonRoom.SlotOrientation.South => m_targetRoomSouth,
                DungeonRoom.SlotOrientation.West => m_targetRoomWest,
                _ => null,
            };
        }
    }
}
