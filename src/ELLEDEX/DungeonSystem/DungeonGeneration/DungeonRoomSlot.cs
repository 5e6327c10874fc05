/*
 * Represents one placed room position on a dungeon floor layout and drives its minimap marker. It
 * binds a runtime DungeonRoom, passes the slot's encounter type on to it, and updates visibility,
 * highlight, opacity and content icons when the floor map is toggled, the current room changes or
 * the room's content changes. Map toggles arrive through the static floor-map event, room changes
 * through the dungeon event manager, and content updates through a direct call. The editor-facing
 * fields let a designer force specific room data and pick an encounter type from what that data
 * supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using LB_Utility.Unity.OdinInspector;
using LB_Utility.Unity.Extensions;
using UnityEngine;
using ELLEDEX.GameConstants;
using ELLEDEX.World;
using Sirenix.OdinInspector;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{   
    public class DungeonRoomSlot : WorldRoomSlot, IWorldRoomProvider
    {
        /// <summary>
        /// Holds the connection line renderers; their visibility follows the visited state and
        /// their opacity follows the neighbours' visited state.
        /// </summary>
        [SerializeField] private DungeonRoomConnectionData m_connectionData = new DungeonRoomConnectionData();
        public DungeonRoom.DungeonRoomType eRoomType { get { return m_eRoomType; } }
        public DungeonRoom.DungeonEncounterType  eEncounterType { get { return m_eEncounterType; } }

        public DungeonRoom.SlotOrientation eSpawnPoint { get { return m_eSpawnPoint; } }

        /// <summary>
        /// True only for an entry room with no forced room data.
        /// </summary>
        bool bShowSpawnPoint => m_eRoomType == DungeonRoom.DungeonRoomType.Entry && m_forceRoomData == null;

        public WorldRoom Room => DungeonRoom;
        public DungeonRoom DungeonRoom { get; private set; }

        public DungeonRoomConnectionData ConnectionData { get { return m_connectionData; } }

        [SerializeField] private DungeonRoom.DungeonRoomType m_eRoomType;
        [SerializeField] private DungeonRoom.DungeonEncounterType m_eEncounterType;
        [SerializeField] [Tooltip("Only entry room. Defines which starting spawn point the players will be set to.")]
        private DungeonRoom.SlotOrientation m_eSpawnPoint;

        [SerializeField] private DungeonRoomData m_forceRoomData;

        public DungeonRoomData ForceRoomData => m_forceRoomData;

        [HideInInspector]
        public string m_strEditorInfo = string.Empty;
        private const string c_strPendingDuplication = "Pending duplication check! View Floor Layout to update!";

        [DebugWatch]
        private List<RoomContent> m_liContentData = new List<RoomContent>();
        private RoomContent m_roomContent = new RoomContent();
        [HideInInspector] public bool m_bRequiresForcedRoomData;

        /// <summary>
        /// Returns true unless forced data is required and none is assigned.
        /// </summary>
        bool bForceRoomDataValid()
        {
            if (!m_bRequiresForcedRoomData) return true;

            return !m_bRequiresForcedRoomData || m_forceRoomData != null;
        }

        [SerializeField] private DungeonRoom.DungeonEncounterType m_eForcedEncounterType;
        [SerializeField] private EncounterSceneData m_forcedEncounterSceneData;
        public EncounterSceneData ForcedEncounterSceneData => m_forcedEncounterSceneData;

        public static event Action EditorOnRoomDataChanged;

        private MapMarkerConstants m_mapMarkerConstants;
        private Sprite m_undiscoveredSprite;

        /// <summary>
        /// Caches the visited marker colour and a copy with alpha 0.75 for UpdateRoomOpacity. The
        /// trigger collider starts off and is turned on only when the slot is marked visited.
        /// </summary>
        private void Awake()
        {
            m_visitedRegularColor = m_visitedMeshRenderer.material.color;
            m_visitedReducedColor = m_visitedRegularColor;
            m_visitedReducedColor.a = 0.75f;

            m_mapMarkerConstants = MonoBehaviourSingleton<GameConstants.GameConstants>.Instance.MapMarkerConstants;
            gameObject.CustomEnableCollider(false, ref m_iTriggerLayer);
        }
        void Start()
        {
            // The entry room counts as visited from the start, so it appears on the minimap
            // straight away. Its minimap refresh does nothing until a DungeonRoom is assigned.
            WorldRoomSlot.s_OnFloorMapToggledEvent += OnMapStateChangedEvent;

            if (m_eRoomType == DungeonRoom.DungeonRoomType.Entry)
                SetVisited(true);

            GetSpriteRenderer();

            m_undiscoveredSprite = MonoBehaviourSingleton<GameConstants.GameConstants>.Instance.MapMarkerConstants.GetMapMarkerData(MapMarkerType.eUndiscoveredContent).MapIcon;
            MonoBehaviourSingleton<UnityEventManager<DungeonEvent>>.Instance.AddListener<DungeonRoomChangedEvent>(OnDungeonRoomChanged);
        }

        private void OnDestroy()
        {
            m_liGridToSpriteRenderer = null;
            // The null-conditional call lets teardown continue if the event manager singleton no
            // longer exists.
            MonoBehaviourSingleton<UnityEventManager<DungeonEvent>>.Instance?.RemoveListener<DungeonRoomChangedEvent>(OnDungeonRoomChanged);

            SetMinimapHighlight(false);

            WorldRoomSlot.s_OnFloorMapToggledEvent -= OnMapStateChangedEvent;
        }

        /// <summary>
        /// Only stores the value. It reaches the DungeonRoom only when SetDungeonRoom is called
        /// afterwards, so this call must come first.
        /// </summary>
        public void SetEncounterType(DungeonRoom.DungeonEncounterType _eType)
        {
            m_eEncounterType = _eType;
        }

        /// <summary>
        /// Passing null unbinds the room. The highlight check then returns early because there is
        /// no room.
        /// </summary>
        public void SetDungeonRoom(DungeonRoom _dungeonRoom)
        {   
            DungeonRoom = _dungeonRoom;
            if (DungeonRoom != null)
                DungeonRoom.SetEncounterType(m_eEncounterType);

            UpdateHighlightAnimationState();
        }

        /// <summary>
        /// Toggles the visited marker, the connection lines and the trigger collider together. Only
        /// the true case refreshes the minimap.
        /// </summary>
        public override void SetVisited(bool _bVisited)
        {
            m_goRoomMinimapVisited.SetActive(_bVisited);
            ConnectionData.SetLineRendererState(_bVisited);
            gameObject.CustomEnableCollider(_bVisited, ref m_iTriggerLayer);

            if (_bVisited) {
                UpdateMinimap();
            }
        }

        private void OnMapStateChangedEvent(bool _bState)
        {
            m_bFloorMapToggled = _bState;

            UpdateMinimap();
            UpdateHighlightAnimationState();
        }
        /// <summary>
        /// Enabling dereferences DungeonRoom, so a room must be bound. The visited overlay appears
        /// only for visited rooms, while disabling hides every minimap layer, including the
        /// highlight.
        /// </summary>
        protected override void SetRoomVisibilityState(bool _bEnable)
        {
            if (_bEnable)
            {
                m_goRoomMinimap.SetActive(true);

                if (DungeonRoom.bVisited)
                {
                    m_goRoomMinimapVisited.SetActive(true);
                }

                ConnectionData.SetLineRendererState(true);
            }
            else
            {
                m_goRoomMinimap.SetActive(false);
                m_goRoomMinimapVisited.SetActive(false);
                m_goRoomMinimapHighlight.SetActive(false);

                ConnectionData.SetLineRendererState(false);
            }   
        }

        /// <summary>
        /// The highlight is turned on and its tween played only for the current room while the
        /// floor map is open. In every other case the method returns before changing anything.
        /// </summary>
        protected override void UpdateHighlightAnimationState()
        {
            if (DungeonRoom == null || !DungeonRoom.bIsCurrentRoom || !m_bFloorMapToggled)
                return;

            if (m_goRoomMinimapHighlight.activeInHierarchy == false)
                m_goRoomMinimapHighlight.SetActive(true);

            if (m_bFloorMapToggled)
                m_tweenHighlightAnimation.DOPlay();
            else
            {
                m_highlightMeshRenderer.material.color = new Color(m_highlightMeshRenderer.material.color.r, m_highlightMeshRenderer.material.color.g, m_highlightMeshRenderer.material.color.b, 1f);
                m_tweenHighlightAnimation.DOPause();
            }
        }

        /// <summary>
        /// Visited rooms are drawn at full alpha while the floor map is open or when no lowering is
        /// requested. Otherwise they use the 0.75 alpha colour, and the resulting alpha is stored
        /// in fCurrentRoomOpacity.
        /// </summary>
        protected override void UpdateRoomOpacity(bool _bLowerRoomOpacity, bool _bLowerConnectionOpacity)
        {
            if (DungeonRoom == null)
                return;

            if (m_bFloorMapToggled == true || !_bLowerRoomOpacity)
            {
                m_visitedMeshRenderer.material.color = m_visitedRegularColor;
            }
            else if (_bLowerRoomOpacity) {
                m_visitedMeshRenderer.material.color = m_visitedReducedColor;
            }
            fCurrentRoomOpacity = m_visitedMeshRenderer.material.color.a;

            if (_bLowerConnectionOpacity)
            {
                // Each adjacent room's connection gets 1 as its last argument when that neighbour
                // was visited and 0 otherwise.
                for (int i = 0; i < DungeonRoom.liAdjacentRooms.Count; ++i)
                {
                    ConnectionData.SetLineRendererOpacity(DungeonRoom.liAdjacentRooms[i].Item2, 1f, DungeonRoom.liAdjacentRooms[i].Item1.bVisited ? 1 : 0);
                }
            }
            else
            {
                ConnectionData.SetAllLineRendererOpacities(1f, 1f);
            }
        }

        private void OnDungeonRoomChanged(DungeonRoomChangedEvent _event)
        {
            UpdateHighlightAnimationState();
            UpdateMinimap();
        }

        /// <summary>
        /// Every slot may receive this call, so it ignores content that belongs to another room.
        /// </summary>
        public void OnDungeonRoomContentChanged(WorldRoom _dungeonRoom, RoomContent _roomContent)
        {
            if (DungeonRoom != _dungeonRoom)
                return;

            m_roomContent = _roomContent;
            UpdateMinimap();
        }
        
        /// <summary>
        /// Works only for a bound, visited room. It hides all grid layouts first, and a null entry
        /// in m_liGridLayouts ends the whole update at that point.
        /// </summary>
        protected override void UpdateMinimap()
        {
            if (DungeonRoom == null || !DungeonRoom.bVisited)
                return;


            for (int i = 0; i < m_liGridLayouts.Count; ++i) 
            {
                if (m_liGridLayouts[i] == null) return;
                m_liGridLayouts[i].SetActive(false);
            }

            if (!m_goRoomMinimap.activeInHierarchy)
                SetRoomVisibilityState(true);

            if (DungeonRoom != null)
            {
                if (DungeonRoom.bIsCurrentRoom)
                    SetMinimapHighlight(m_bFloorMapToggled);

                else
                    SetMinimapHighlight(false);
            }

            // With the map closed, a room that is not the current one is dimmed. If it has
            // content, only the first grid layout is shown, not individual icons. The method stops
            // early while no current room runtime data exists.
            if (!DungeonRoom.bIsCurrentRoom && !m_bFloorMapToggled)
            {
                if (DungeonGenerationManager.Instance.CurrentRoomRuntimeData == null) return;

                UpdateRoomOpacity(true, true);

                if (m_roomContent.iContentCount == 0 || DungeonRoom.bVisited == false)
                    return;

                m_liGridToSpriteRenderer[0].Item1.SetActive(true);
                return;
            }

            // The current room, or any room while the map is open, keeps full opacity and gets its
            // content icons laid out.
            UpdateRoomOpacity(false, true);
            if (m_roomContent.iContentCount == 0)
                return;
       
            UpdateMiniMapRoomContent();
        }

        protected override void UpdateMiniMapRoomContent()
        {   
            // Picks a layout by how many items there are: a count of 1 uses layout 0, 2 uses
            // layout 1, and 3 or more (or a negative count) uses layout 2.
            int iLayoutIndex = m_roomContent.iContentCount == 1 ? 0 :
                                m_roomContent.iContentCount == 2 ? 1 : 2;   

            for (int i = 0; i < m_liGridToSpriteRenderer[iLayoutIndex].Item2.Count; i++)
                m_liGridToSpriteRenderer[iLayoutIndex].Item2[i].sprite = null;

            m_liGridToSpriteRenderer[iLayoutIndex].Item1.SetActive(true);
            int iIterator = 0;
            // Lower render priority sorts first. The ordering is lazy and is evaluated by the
            // foreach below.
            var orderedContent = m_roomContent.m_dictDiscoveredContent.OrderBy(entry => iGetPriority(entry.Key));
            // Any undiscovered content takes the first cell as a single generic icon, however many
            // undiscovered entries exist.
            if (m_roomContent.m_dictUndiscoveredContent.Count > 0)
            {
                m_liGridToSpriteRenderer[iLayoutIndex].Item2[iIterator].sprite = m_undiscoveredSprite;
                iIterator++;
            }
            foreach (var dictionaryEntry in orderedContent)
            {
                // At most four cells are filled. For example, with undiscovered content and five
                // discovered types, cell 0 gets the undiscovered icon and cells 1 to 3 get the
                // three lowest-priority types. The fifth and sixth types are dropped.
                if (iIterator == 4) return;

                m_liGridToSpriteRenderer[iLayoutIndex].Item2[iIterator].sprite = GetMapMarkerIcon(dictionaryEntry.Key);
                iIterator++;
            }
                
        }

        /// <summary>
        /// Returns null when a marker type has no data, which leaves that cell without a sprite.
        /// </summary>
        private Sprite GetMapMarkerIcon(MapMarkerType _eType)
        {   
            var data = m_mapMarkerConstants.GetMapMarkerData(_eType);
            if (data != null)
                return data.MapIcon;

            return null;
        }

        private int iGetPriority(MapMarkerType _eType)
        {
            var data = m_mapMarkerConstants.GetMapMarkerData(_eType);
            if (data != null)
                return data.iRenderPriority;

            // Marker types without data get 1000, which places them after any type with a lower
            // priority.
            return 1000;
        }

        /// <summary>
        /// Clearing the forced data clears the editor note. Setting it marks the slot as pending a
        /// duplication check, picks the first supported encounter type and resets the forced scene
        /// data. It then notifies editor listeners through the static event.
        /// </summary>
        private void OnForcedRoomDataChanged()
        {
            if (m_forceRoomData == null)
            {
                m_strEditorInfo = string.Empty;
                return;
            }

            m_strEditorInfo = c_strPendingDuplication;
            var encounterTypes = GetEncounterTypes();
            // If the forced data supports no encounter type, the previous forced encounter type is
            // kept.
            if (encounterTypes.Count > 0) m_eForcedEncounterType = encounterTypes[0].Value;
            OnForcedEncounterTypeChanged();

            EditorOnRoomDataChanged?.Invoke();
        }

        private void OnForcedEncounterTypeChanged()
        {
            m_forcedEncounterSceneData = null;
        }

        /// <summary>
        /// Types are added in a fixed order: Normal, Event, DeadEnd, Challenge, Shop. For example,
        /// data with only event and shop encounters yields Event first, so OnForcedRoomDataChanged
        /// picks Event.
        /// </summary>
        private ValueDropdownList<DungeonRoom.DungeonEncounterType> GetEncounterTypes()
        {
            var encounterTypes = new ValueDropdownList<DungeonRoom.DungeonEncounterType>();
            if (m_forceRoomData == null)
            {
                return encounterTypes;
            }
            
            if(m_forceRoomData.bHasGenericEncounter)
                encounterTypes.Add(DungeonRoom.DungeonEncounterType.Normal);

            if(m_forceRoomData.bHasEventEncounter)
                encounterTypes.Add(DungeonRoom.DungeonEncounterType.Event);

            if(m_forceRoomData.bHasGoalEncounter) 
                encounterTypes.Add(DungeonRoom.DungeonEncounterType.DeadEnd);
            
            if(m_forceRoomData.bHasChallengeEncounter)
                encounterTypes.Add(DungeonRoom.DungeonEncounterType.Challenge);

            if (m_forceRoomData.bHasShopEncounter)
                encounterTypes.Add(DungeonRoom.DungeonEncounterType.Shop);

            return encounterTypes;
        }
    }

    [Serializable]
    public class DungeonRoomSlotUIInfo
    {
        public RoomContent m_contentData;
        public int m_iAmount;

        public DungeonRoomSlotUIInfo(RoomContent contentData, int iAmount)
        {
            m_contentData = contentData;
            m_iAmount = iAmount;
        }
    }

}
