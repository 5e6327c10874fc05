/*
 * Dungeon room component that announces itself through a static event on Awake, exposes its four
 * portals and per-side spawn data, and tracks adjacent rooms and the entities inside it. Room type
 * and encounter type are set through setters after Awake. OnPortalEntered and TeleportPlayerToRoom
 * each forward to a static event. ClearRoom destroys tracked entities, either all of them or only
 * enemies. Entities that become companions are removed from tracking, so clearing leaves them
 * alive.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.Entities;
using ELLEDEX.World;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class DungeonRoom : WorldRoom
    {
        public enum DungeonRoomType { Entry, Exit, A, B, C }

        public enum DungeonEncounterType { Normal, DeadEnd, Event, Challenge, Shop, Special }

        public enum SlotOrientation { North, East, South, West }

        /// <summary>
        /// Static events, so every subscriber hears about every room and has to tell rooms apart by
        /// the room argument.
        /// </summary>
        public static event Action<DungeonRoom> OnDungeonRoomSpawned;
        public static event Action<DungeonRoom, SlotOrientation> TeleportationTriggerEntered;
        public static event Action<DungeonRoom> OnPlayerTeleportToRoom;

        [SerializeField] private string m_strDungeonRoomName;

        [SerializeField] private PlayerTeleportationTrigger m_portalNorth;
        [SerializeField] private PlayerTeleportationTrigger m_portalEast;
        [SerializeField] private PlayerTeleportationTrigger m_portalSouth;
        [SerializeField] private PlayerTeleportationTrigger m_portalWest;

        [SerializeField] private WorldRoomSpawnData m_spawnDataNorth;
        [SerializeField] private WorldRoomSpawnData m_spawnDataEast;
        [SerializeField] private WorldRoomSpawnData m_spawnDataSouth;
        [SerializeField] private WorldRoomSpawnData m_spawnDataWest;
        [SerializeField] private WorldRoomSpawnData m_spawnDataTeleport;

        /// <summary>
        /// Each entry is a neighbouring room and the side it was added under.
        /// </summary>
        private readonly List<(DungeonRoom, SlotOrientation)> m_liAdjacentRooms = new List<(DungeonRoom, SlotOrientation)>();
        private readonly List<Entity> m_liRoomEntities = new List<Entity>();

        public DungeonRoomType eDungeonRoomType { get; private set; }
        public DungeonEncounterType eEncounterType { get; private set; }

        /// <summary>
        /// Falls back to the scene name when no name is set, so a room with an empty name in scene
        /// "Room_A" reports "Room_A".
        /// </summary>
        public string strDungeonRoomName => string.IsNullOrEmpty(m_strDungeonRoomName) ? gameObject.scene.name : m_strDungeonRoomName;

        public PlayerTeleportationTrigger PortalNorth => m_portalNorth;
        public PlayerTeleportationTrigger PortalEast => m_portalEast;
        public PlayerTeleportationTrigger PortalSouth => m_portalSouth;
        public PlayerTeleportationTrigger PortalWest => m_portalWest;

        public WorldRoomSpawnData SpawnDataTeleport => m_spawnDataTeleport;

        public List<(DungeonRoom, SlotOrientation)> liAdjacentRooms => m_liAdjacentRooms;

        /// <summary>
        /// Raised from Awake, so only handlers subscribed before then hear about this room, and its
        /// room type and encounter type are still at their defaults.
        /// </summary>
        private void Awake()
        {
            OnDungeonRoomSpawned?.Invoke(this);
        }

        public void SetDungeonRoomType(DungeonRoomType _eRoomType)
        {
            eDungeonRoomType = _eRoomType;
        }

        public void SetEncounterType(DungeonEncounterType _eEncounterType)
        {
            eEncounterType = _eEncounterType;
        }

        /// <summary>
        /// Values outside the four sides return null. The teleport spawn data is reached only
        /// through SpawnDataTeleport.
        /// </summary>
        public WorldRoomSpawnData GetSpawnsFromSlot(SlotOrientation _eOrientation)
        {
            return _eOrientation switch
            {
                SlotOrientation.North => m_spawnDataNorth,
                SlotOrientation.East => m_spawnDataEast,
                SlotOrientation.South => m_spawnDataSouth,
                SlotOrientation.West => m_spawnDataWest,
                _ => null
            };
        }

        /// <summary>
        /// Null rooms are ignored. Duplicates are not checked, so a neighbour added twice is listed
        /// twice.
        /// </summary>
        public void AddAdjacentRoom(DungeonRoom _room, SlotOrientation _eOrientation)
        {
            if (_room != null)
            {
                m_liAdjacentRooms.Add((_room, _eOrientation));
            }
        }

        public void AddRoomEntity(Entity _entity)
        {
            // Keeps each entity at most once.
            if (!m_liRoomEntities.Contains(_entity))
            {
                m_liRoomEntities.Add(_entity);
            }
        }

        public void OnEntityBecameCompanion(Entity _entity)
        {
            m_liRoomEntities.Remove(_entity);
        }

        public void ClearRoom(bool _bOnlyHostile)
        {
            // Drops destroyed and defeated entities first, so they are neither destroyed again nor
            // checked for affiliation.
            m_liRoomEntities.RemoveAll(x => x == null || x.bDefeated);

            EntityDestroyData destroyData = new EntityDestroyData(EntityDestroyData.DestroyReason.Default);

            // Loops over a copy because the loop removes from the list.
            foreach (Entity entity in m_liRoomEntities.ToArray())
            {
                // With _bOnlyHostile set, non-enemy entities stay both alive and tracked.
                if (_bOnlyHostile && entity.eGetAffiliation() != EntityDataEnums.Affiliation.Enemy)
                {
                    continue;
                }

                m_liRoomEntities.Remove(entity);
                entity.DestroyEntity(destroyData, true);
            }
        }

        // For the floor map: teleports the players into this room.
        public void TeleportPlayerToRoom()
        {
            OnPlayerTeleportToRoom?.Invoke(this);
        }

        /// <summary>
        /// Passes this room and the side that was entered to TeleportationTriggerEntered
        /// subscribers.
        /// </summary>
        internal void OnPortalEntered(SlotOrientation _eOrientation)
        {
            TeleportationTriggerEntered?.Invoke(this, _eOrientation);
        }
    }
}
