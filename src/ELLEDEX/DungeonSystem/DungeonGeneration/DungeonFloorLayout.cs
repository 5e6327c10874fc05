/*
 * A dungeon floor layout component maps each room type to a list of room slots and registers
 * itself with the generation manager on Awake, keeping only the newest layout as the static
 * Instance. Alongside it is a condition that checks whether every entity, or every boss, spawned
 * by a room spawn section is defeated, and re-checks whenever that section reports a defeat. The
 * rest are small game events that, on activation, finish the floor, toggle a difficulty modifier,
 * stop run tracking, or raise a one-shot tutorial-finished event.
 */
using System.Collections.Generic;

using Sirenix.OdinInspector;
using Sirenix.Serialization;

using UnityEngine;

using ELLEDEX.Encounter;
using ELLEDEX.DataConditions;
using ELLEDEX.GenericGameEvents;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	public class DungeonFloorLayout : SerializedMonoBehaviour
	{
        /// <summary>
        /// Each room type owns one entry, and each entry holds that type's ordered slot list.
        /// </summary>
        [SerializeField, OdinSerialize]
        private Dictionary<DungeonRoom.DungeonRoomType, DungeonFloorLayoutRoomData> m_dictRoomTypeSlots = new Dictionary<DungeonRoom.DungeonRoomType, DungeonFloorLayoutRoomData>();

        [SerializeField]
        private bool m_bGenerateChallenges = true;

        [SerializeField]
        private bool m_bUsesForcedDungeonRooms;

        public static DungeonFloorLayout Instance { get; private set; }

        public Dictionary<DungeonRoom.DungeonRoomType, DungeonFloorLayoutRoomData> dictRoomTypeSlots { get { return m_dictRoomTypeSlots; } }

        public bool bUsesForcedDungeonRooms { get { return m_bUsesForcedDungeonRooms; } }
        public bool bGenerateChallenges { get { return m_bGenerateChallenges; } }


        /// <summary>
        /// Destroying the previous instance's GameObject means a newly loaded layout replaces an
        /// older one. Instance is set before registering, so the manager already sees this layout
        /// as current.
        /// </summary>
        private void Awake()
        {
            if(DungeonFloorLayout.Instance != null)
                GameObject.Destroy(DungeonFloorLayout.Instance.gameObject);

            DungeonFloorLayout.Instance = this;

            DungeonGenerationManager.Instance.RegisterLayout(this);
        }

        private void OnDestroy()
        {
            // The old layout destroyed from a newer one's Awake runs OnDestroy after Instance
            // already points at the newer one; this check keeps that late call from clearing the
            // newer Instance.
            if(DungeonFloorLayout.Instance == this)
                DungeonFloorLayout.Instance = null;
        }

        /// <summary>
        /// Copies the layout-wide flag onto every slot of every room type, so no slot disagrees
        /// with the layout setting.
        /// </summary>
        private void OnUsesForcedDungeonRoomsChanged()
        {
            foreach(KeyValuePair<DungeonRoom.DungeonRoomType, DungeonFloorLayoutRoomData> dungeonRoomTypeSlotData in m_dictRoomTypeSlots)
            {
                foreach(DungeonRoomSlot roomSlot in dungeonRoomTypeSlotData.Value.liRoomSlots)
                {
                    roomSlot.m_bRequiresForcedRoomData = m_bUsesForcedDungeonRooms;
                }
            }
        }
    }

    [System.Serializable]
    public class DungeonFloorLayoutRoomData
    {
        [SerializeField]
        private List<DungeonRoomSlot> m_liRoomSlots = new List<DungeonRoomSlot>();

        public List<DungeonRoomSlot> liRoomSlots { get { return m_liRoomSlots; } }
    }
}

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	using ELLEDEX.DataConditions;
	using ELLEDEX.Encounter.DataConditions;
	using ELLEDEX.Entities;

	using UnityEngine;
	using System.Collections.Generic;
	using ELLEDEX.Environment;

	public class AllEntitiesDefeatedCondition : EncounterDataConditionBase<GenericDataConditionComparers.IsComparer, DungeonRoomSpawnSection>
    {
        [SerializeField]
        private bool m_bBossesOnly;

        /// <summary>
        /// With the True comparer the condition is met when all entities are defeated; with False
        /// it is met while at least one is still alive.
        /// </summary>
        protected override bool bGetConditionMetStateInternal(Encounter.Encounter _checkTarget, Encounter.Encounter _checkSource = null)
        {
            return this.bAllEntitiesDefeated() == (this.m_eTComparer == GenericDataConditionComparers.IsComparer.True);
        }
        
        protected override void StartEventListener()
        {
            this.m_eTCompareValue.OnSpawnedEntityDefeated += OnEntityDefeated;
        }

        private void OnEntityDefeated(Entity _entity)
        {
            this.UpdateEventBasedConditionMetState();
        }

        private bool bAllEntitiesDefeated()
        {
            // A missing section or list yields false, so True reads as unmet and False as met.
            if(this.m_eTCompareValue == null)
                return false;
            
            List<Entity> entityList = m_bBossesOnly ? m_eTCompareValue.liSpawnedBossEntities : m_eTCompareValue.liSpawnedEntities;

            if(entityList == null)
                return false;

            int spawnedEntitiesCount = entityList.Count;

            for (int iSpawnedEntityIndex = 0; iSpawnedEntityIndex < spawnedEntitiesCount; ++iSpawnedEntityIndex)
            {
                Entity entity = entityList[iSpawnedEntityIndex];

                // Null entries count as defeated, so an empty list, or one holding only nulls,
                // returns true.
                if(entity == null || entity.bDefeated)
                    continue;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Must mirror StartEventListener on the same section so the handler is detached and stops
        /// updating this condition.
        /// </summary>
        protected override void StopEventListener()
        {
            this.m_eTCompareValue.OnSpawnedEntityDefeated -= OnEntityDefeated;
        }
    }
}

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    using ELLEDEX.DungeonSystem;
    using ELLEDEX.GenericGameEvents;

    using UnityEngine;

    public class FinishDungeonFloorGameEvent : GenericGameEventBase
    {
        [SerializeField]
        private bool m_bContinueOrFinishRun = true;

        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            // The serialized flag chooses continue or finish, and the second argument is always
            // false here.
            DungeonGenerationManager.Instance.FinishDungeonFloor(m_bContinueOrFinishRun, false);
        }
    }
}

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    using ELLEDEX.DungeonSystem;
    using ELLEDEX.GenericGameEvents;

    using UnityEngine;
    
    public class ToggleDungeonModifierGameEvent : GenericGameEventBase
    {
        [SerializeField]
        private DungeonModifier m_eModifier;
        
        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            // The bool returned by the toggle is ignored.
            DungeonDifficultyHandler.Instance.bToggleModifier(m_eModifier);
        }
    }
}

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    using ELLEDEX.DungeonSystem;
    using ELLEDEX.GenericGameEvents;

    using UnityEngine;
    
    public class StopDungeonTrackingGameEvent : GenericGameEventBase
    {
        [SerializeField]
        private bool m_bSuccessfulRun;
        
        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            // Called statically, so it does not go through the manager's Instance.
            DungeonGenerationManager.StopDungeonTracking(m_bSuccessfulRun);
        }
    }
}

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	using System;

	using ELLEDEX.DungeonSystem;
	using ELLEDEX.GenericGameEvents;

	using UnityEngine;

	public class FinishTutorialDungeonGameEvent : GenericGameEventBase
    {
        public static event Action OnFinishTutorialDungeon;

        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            OnFinishTutorialDungeon?.Invoke();
            // Clearing after the invoke makes each subscription fire at most once; listeners must
            // subscribe again to hear a later finish.
            OnFinishTutorialDungeon = null;
        }
    }
}
