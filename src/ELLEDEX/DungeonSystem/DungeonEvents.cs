using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    public abstract class DungeonEvent
    {
    }

    public class DungeonRoomChangedEvent : DungeonEvent
    {
        public GameObject m_goSender;
        public DungeonRoom m_previousRoom;
        public DungeonRoom m_newRoom;

        public DungeonRoomChangedEvent(GameObject _goSender, DungeonRoom _previousRoom, DungeonRoom _newRoom)
        {
            m_goSender = _goSender;
            m_previousRoom = _previousRoom;
            m_newRoom = _newRoom;
        }
    }

    public class DungeonFloorBossPickedEvent : DungeonEvent
    {
        public GameObject m_goSender;
        public EntityDataSheet m_bossDataSheet;

        public DungeonFloorBossPickedEvent(GameObject _goSender, EntityDataSheet _bossDataSheet)
        {
            m_goSender = _goSender;
            m_bossDataSheet = _bossDataSheet;
        }
    }

    public class LostSchoolmateRescuedEvent : DungeonEvent
    {
        public GameObject m_goSender;

        public LostSchoolmateRescuedEvent(GameObject _goSender)
        {
            m_goSender = _goSender;
        }
    }

    public class DungeonFloorEnteredEvent : DungeonEvent
    {
        public string m_strFloorName;
        public bool m_bSuccessiveFloor;
        public bool m_bShowFloorEnteredPopup;
        public GameObject m_goSender;

        public DungeonFloorEnteredEvent(string _strFloorName, bool _bSuccessiveFloor, bool _bShowFloorEnteredPopup, GameObject _goSender)
        {
            m_strFloorName = _strFloorName;
            m_bSuccessiveFloor = _bSuccessiveFloor;
            m_bShowFloorEnteredPopup = _bShowFloorEnteredPopup;
            m_goSender = _goSender;
        }
    }

    public class DungeonStartedEvent : DungeonEvent
    {
        public GameObject m_goSender;

        public DungeonStartedEvent(GameObject _goSender)
        {
            m_goSender = _goSender;
        }
    }

    public class DungeonFinishedEvent : DungeonEvent
    {
        public GameObject m_goSender;

        public DungeonFinishedEvent(GameObject _goSender)
        {
            m_goSender = _goSender;
        }
    }
}
