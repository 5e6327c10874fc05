/*
 * Payload classes for dungeon events. Each one keeps the sending GameObject plus the data of its
 * event in public fields that the constructor fills.
 */
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    /// <summary>
    /// Abstract, so only the concrete event types can be created.
    /// </summary>
    public abstract class DungeonEvent
    {
        /// <summary>
        /// A public field, so code that receives the event can read it, and also reassign it.
        /// </summary>
        public GameObject m_goSender;

        protected DungeonEvent(GameObject _goSender)
        {
            m_goSender = _goSender;
        }
    }

    public class DungeonRoomChangedEvent : DungeonEvent
    {
        public DungeonRoom m_previousRoom;
        public DungeonRoom m_newRoom;

        /// <summary>
        /// Stores both rooms as given, without checks; either one may be null.
        /// </summary>
        public DungeonRoomChangedEvent(GameObject _goSender, DungeonRoom _previousRoom, DungeonRoom _newRoom) : base(_goSender)
        {
            m_previousRoom = _previousRoom;
            m_newRoom = _newRoom;
        }
    }

    public class DungeonFloorBossPickedEvent : DungeonEvent
    {
        public EntityDataSheet m_bossDataSheet;

        public DungeonFloorBossPickedEvent(GameObject _goSender, EntityDataSheet _bossDataSheet) : base(_goSender)
        {
            m_bossDataSheet = _bossDataSheet;
        }
    }

    public class LostSchoolmateRescuedEvent : DungeonEvent
    {
        public LostSchoolmateRescuedEvent(GameObject _goSender) : base(_goSender)
        {
        }
    }

    public class DungeonFloorEnteredEvent : DungeonEvent
    {
        public string m_strFloorName;
        public bool m_bSuccessiveFloor;
        public bool m_bShowFloorEnteredPopup;

        /// <summary>
        /// The sender is the last argument here, unlike in the other event constructors.
        /// </summary>
        public DungeonFloorEnteredEvent(string _strFloorName, bool _bSuccessiveFloor, bool _bShowFloorEnteredPopup, GameObject _goSender) : base(_goSender)
        {
            m_strFloorName = _strFloorName;
            m_bSuccessiveFloor = _bSuccessiveFloor;
            m_bShowFloorEnteredPopup = _bShowFloorEnteredPopup;
        }
    }

    public class DungeonStartedEvent : DungeonEvent
    {
        public DungeonStartedEvent(GameObject _goSender) : base(_goSender)
        {
        }
    }

    public class DungeonFinishedEvent : DungeonEvent
    {
        public DungeonFinishedEvent(GameObject _goSender) : base(_goSender)
        {
        }
    }
}
