/*
 * Tests dungeon travel against a hosted world. Each test enters a generated floor from the same
 * seed string, then moves the players by portals, teleports or direct manager calls. It then
 * checks room runtime data, loaded scenes, minimap objects, connection lines and slot icons.
 * Private members are read through the Field helper, and room changes are checked by
 * AssertRoomChanged against a listener list registered before the travel. Each test except the
 * severed-slot test ends by requiring that the base class captured no error, exception or assert
 * log.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using ELLEDEX.DungeonHost;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.GameConstants;
using ELLEDEX.LoadingScreenSystem;
using ELLEDEX.SceneManagement;
using ELLEDEX.World;
using LB_Utility.Unity.EventManager;
using TNRD.Utilities;
using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;
using Xunit;
using static ELLEDEX.DungeonSystem.DungeonGeneration.DungeonRoom;

namespace ELLEDEX.Tests
{
    // Issue 8: travel between rooms, teleporting, the floor map slots and their connection lines.
    public class TravelTests : WorldTest
    {
        /// <summary>
        /// Evaluated on every access rather than stored, so each use reads whichever singleton
        /// instance is current in this test's engine.
        /// </summary>
        private static DungeonGenerationManager Manager => DungeonGenerationManager.Instance;

        #region Jobs

        [Fact]
        public void WalkingThroughAPortalEntersTheConnectedRoomAndWalkingBackReturns()
        {
            m_world.EnterDungeon("1234");
            // Registered after EnterDungeon, so the floor's first entry is not in the list and the
            // counts asserted below start from zero.
            List<DungeonRoomChangedEvent> liEvents = ListenToRoomChanges();
            DungeonRoom entry = Room("Slot_Entry"), east = Room("Slot_A1");
            // A second player built by hand from an Entity, a Collider and a
            // PlayerEntityController, so the portal's trigger sees a second player collider.
            var goPlayer2 = new GameObject("Player2");
            goPlayer2.AddComponent<Entity>();
            Collider player2 = goPlayer2.AddComponent<Collider>();
            goPlayer2.AddComponent<PlayerEntityController>();

            // Both players walk in together: one room change.
            entry.PortalEast.gameObject.SendMessage("OnTriggerEnter", player2);
            // The second player's trigger message arrives first and the world's own entry follows;
            // the event count checked later shows the pair yields a single change.
            m_world.PlayerEnters(entry.PortalEast);

            AssertRoomChanged(entry, east, liEvents);
            // Leaving the entry room eastwards lands on the target room's west side, so player one
            // must stand on the West slot's spawn.
            Assert.Equal(east.GetSpawnsFromSlot(SlotOrientation.West).tPlayer1Spawn.position, m_world.Player.transform.position);

            m_world.PlayerEnters(east.PortalWest);

            AssertRoomChanged(east, entry, liEvents);
            // One event per direction; an extra event from the second player's trigger would make
            // this three.
            Assert.Equal(2, liEvents.Count);
            Assert.Empty(m_liErrors);
        }

        [Fact]
        public void TeleportingToARoomMovesThePlayersToItsTeleportSpawnAndChangesTheRoom()
        {
            m_world.EnterDungeon("1234");
            List<DungeonRoomChangedEvent> liEvents = ListenToRoomChanges();
            DungeonRoom entry = Room("Slot_Entry"), exit = Room("Slot_Exit");

            // Asked for when another teleport finishes, as chained transitions do.
            EntityPossessionManager.Instance.TeleportPlayers(null, TransitionType.BLACK, true, null, null, exit.TeleportPlayerToRoom, false);
            // Advances the hosted engine so the black transition can finish and run the
            // TeleportPlayerToRoom callback before the checks.
            DungeonHostWorld.StepFrames(3);

            // A teleport uses the room's teleport spawn data, not a slot-orientation spawn as
            // walking does.
            Assert.Equal(exit.SpawnDataTeleport.tPlayer1Spawn.position, m_world.Player.transform.position);
            AssertRoomChanged(entry, exit, liEvents);
            Assert.Single(liEvents);
            Assert.Empty(m_liErrors);
        }

        // Also the rule: with the map closed, lines to unvisited neighbours fade and those to visited ones do not.
        [Fact]
        public void TheFloorMapShowsVisitedSlotsDimsOtherRoomsAndHighlightsTheCurrentOneWhenOpened()
        {
            m_world.EnterDungeon("1234");
            DungeonRoomSlot entry = m_world.dictSlots["Slot_Entry"], east = m_world.dictSlots["Slot_A1"];
            // Before any visit the east slot's minimap object is hidden.
            Assert.False(Field<GameObject>(east, "m_goRoomMinimap").activeInHierarchy);

            m_world.PlayerEnters(entry.DungeonRoom.PortalEast);

            Assert.True(Field<GameObject>(east, "m_goRoomMinimap").activeInHierarchy);
            Assert.True(Field<GameObject>(east, "m_goRoomMinimapVisited").activeInHierarchy);
            Assert.True(Line(east, SlotOrientation.West).enabled);
            // With the map closed, the entry slot (visited but no longer current) is drawn at
            // alpha 0.75 and the current east slot at 1.
            Assert.Equal((0.75f, 1f), (fOpacity(entry), fOpacity(east)));
            Assert.Equal((1f, 0f), (Line(entry, SlotOrientation.East).endColor.a, Line(entry, SlotOrientation.North).endColor.a));
            Assert.Equal((1f, 0f), (Line(east, SlotOrientation.West).endColor.a, Line(east, SlotOrientation.East).endColor.a));

            // Opening the map highlights only the current slot and lifts the entry slot to full
            // opacity; closing it undoes both.
            WorldRoomSlot.ToggleFloorMap(true);

            Assert.True(Field<GameObject>(east, "m_goRoomMinimapHighlight").activeInHierarchy);
            Assert.True(Field<DOTweenAnimation>(east, "m_tweenHighlightAnimation").isPlaying);
            Assert.False(Field<GameObject>(entry, "m_goRoomMinimapHighlight").activeInHierarchy);
            Assert.Equal(1f, fOpacity(entry));

            WorldRoomSlot.ToggleFloorMap(false);

            Assert.False(Field<GameObject>(east, "m_goRoomMinimapHighlight").activeInHierarchy);
            Assert.Equal(0.75f, fOpacity(entry));
            Assert.Empty(m_liErrors);
        }

        // The cycled designs hold an enemy section: it selects from the room's pools, registers with the room and spawns.
        [Fact]
        public void LoadNextEncounterSceneSwapsTheNormalRoomsEncounterSceneForTheNextWrappingRound()
        {
            m_world.EnterDungeon("1234");
            m_world.PlayerEnters(Room("Slot_Entry").PortalEast);
            DungeonRoomRuntimeData room = Manager.CurrentRoomRuntimeData;
            List<EncounterSceneData> liScenes = room.m_roomData.liGenericEncounterDesignScenes;
            // Adds a second generic design, so the room's generic pool holds two scenes and the
            // index arithmetic below works modulo two.
            m_world.EncounterDesign(room.m_roomData, "Second", "Generic", true, DungeonRoomSpawnSection.SpawnSectionType.GenericEnemySpawn, null);
            // Index of the design chosen at generation; the loop expects each call to advance from
            // it.
            int iFirst = liScenes.IndexOf(room.m_encounterSceneData);

            for (int i = 1; i <= 2; i++)
            {
                Manager.LoadNextEncounterScene();

                // Worked example: with iFirst 0, the first call selects index 1 and the second
                // wraps to index 0; the other index must be unloaded each time.
                Assert.Same(liScenes[(iFirst + i) % 2], room.m_encounterSceneData);
                Assert.True(bLoaded(liScenes[(iFirst + i) % 2].EncounterDesignScene));
                Assert.False(bLoaded(liScenes[(iFirst + i + 1) % 2].EncounterDesignScene));
                // Entering each newly loaded design must spawn entities, showing its spawn
                // sections registered with the room.
                Assert.NotEmpty(EnterCurrentEncounter());
            }

            Assert.Empty(m_liErrors);
        }

        // Also: only a normal room swaps its encounter scene (B2 is an event room).
        [Fact]
        public void ClearCurrentDungeonRoomClearsItsEntitiesHostileOnlyWhenAsked()
        {
            m_world.EnterDungeon("1234");
            m_world.PlayerEnters(Room("Slot_Entry").PortalEast);
            List<Entity> liEnemies = EnterCurrentEncounter();
            Assert.NotEmpty(liEnemies);

            Manager.ClearCurrentDungeonRoom(true);

            // Compared with == because Unity's overloaded equality reports destroyed objects as
            // null.
            Assert.All(liEnemies, x => Assert.True(x == null));

            // Walking on through A1's east portal reaches the event room.
            m_world.PlayerEnters(Room("Slot_A1").PortalEast);
            EncounterSceneData eventEncounter = Manager.CurrentRoomRuntimeData.m_encounterSceneData;
            Manager.LoadNextEncounterScene();
            // For the event room the call leaves the encounter data as it was.
            Assert.Same(eventEncounter, Manager.CurrentRoomRuntimeData.m_encounterSceneData);
            Entity fortuneteller = Assert.Single(EnterCurrentEncounter());

            Manager.ClearCurrentDungeonRoom(true);
            // The hostile-only clear leaves the non-hostile spawn alive; the call without argument
            // below destroys it.
            Assert.True(fortuneteller != null);

            Manager.ClearCurrentDungeonRoom();
            Assert.True(fortuneteller == null);
            Assert.Empty(m_liErrors);
        }

        #endregion

        #region Rules

        // No encounter or props scenes at generation: no scene-dependant object registers until a design loads later.
        [Fact]
        public void AFloorGeneratedWithoutSceneDependantObjectsStillTravelsRegistersLaterSectionsAndEnds()
        {
            // Both static flags are set before generation; only the encounter flag is cleared
            // afterwards, so later encounter designs load while props stay unloaded.
            DungeonGenerationManager.s_bDontLoadEncounterScene = DungeonGenerationManager.s_bDontLoadRoomProps = true;
            m_world.EnterDungeon("1234");
            DungeonGenerationManager.s_bDontLoadEncounterScene = false;
            m_world.PlayerEnters(Room("Slot_Entry").PortalEast);
            // Travel still reaches the east room without any scene-dependant object registered at
            // generation.
            Assert.Same(Room("Slot_A1"), Manager.CurrentRoomRuntimeData.m_dungeonRoom);

            Manager.LoadNextEncounterScene();
            // A design loaded after generation must still register its sections and spawn.
            Assert.NotEmpty(EnterCurrentEncounter());

            // Destroying the manager ends the floor; any error logged during that teardown fails
            // the final check.
            Object.Destroy(Manager.gameObject);
            Assert.Empty(m_liErrors);
        }

        // The Exit room holds the lost schoolmate (undiscovered); its audio scene adds four discovered markers, one of a
        // type the map marker constants do not know (priority 1000).
        [Fact]
        public void RoomContentIconsShowTheUndiscoveredIconFirstThenByRenderPriorityAtMostFour()
        {
            // Marker data with the chest sprite and render priority 3 for the cast type, appended
            // to the constants' list by reflection so that type gets an icon.
            var chestData = new MapMarkerConstants.MapMarkerData();
            DungeonHostWorld.Set(chestData, "m_eMapMarkerType", (MapMarkerType)9);
            DungeonHostWorld.Set(chestData, "m_mapIcon", new Sprite { name = "Icon_Chest" });
            DungeonHostWorld.Set(chestData, "m_iRenderPriority", 3);
            Field<List<MapMarkerConstants.MapMarkerData>>(GameConstants.GameConstants.Instance.MapMarkerConstants, "m_liMapMarkerData").Add(chestData);
            // When the scene loads, this builder creates four markers, each of which reports
            // itself as discovered in its Start.
            AddressablesCatalog.RegisterScene("Room_Exit_Markers", "Room_Exit_Markers", () =>
            {
                foreach (MapMarkerType eType in new[] { (MapMarkerType)10, (MapMarkerType)9, MapMarkerType.LostSchoolmate, MapMarkerType.LostSchoolmate_Final })
                {
                    new GameObject("Marker").AddComponent<DiscoveredMarker>().m_eType = eType;
                }
            });
            // Pointing the Exit room's environment audio scene at the registered scene makes
            // entering Exit load the markers.
            DungeonHostWorld.Set(m_world.dictRooms["Exit"], "m_environmentAudioScene", new AssetReferenceSceneAsset("Room_Exit_Markers"));
            m_world.EnterDungeon("1234");

            Room("Slot_Exit").TeleportPlayerToRoom();
            DungeonHostWorld.StepFrames(3);

            List<GameObject> liGrids = Field<List<GameObject>>(m_world.dictSlots["Slot_Exit"], "m_liGridLayouts");
            // Of the slot's three grid layouts only the third is expected to be active.
            Assert.Equal(new[] { false, false, true }, liGrids.Select(x => x.activeSelf));
            // Five candidates (the undiscovered icon plus four markers) compete for four places;
            // the priority-1000 type sorts last and is the one dropped. Inactive children are
            // included, and a renderer without a sprite yields null.
            Assert.Equal(new[] { "Icon_eUndiscoveredContent", "Icon_LostSchoolmate_Final", "Icon_LostSchoolmate", "Icon_Chest" },
                liGrids[2].GetComponentsInChildren<SpriteRenderer>(true).Select(x => x.sprite?.name));
            Assert.Empty(m_liErrors);
        }

        // With one event encounter the special slot C2 stays unassigned; the entry slot's west has no target in the layout.
        // Also the connection slots' modes and their icons (inactive by severing, manual and automatic as the editor sets).
        [Fact]
        public void UnassignedSlotsAreHiddenAndSeveredBothWaysAndPortalsWithoutATargetAreDeactivated()
        {
            // Set on the floor data before generation, so the layout is built with a single event
            // encounter.
            DungeonHostWorld.Set(m_world.FloorData, "m_iEventEncounterAmount", 1);
            m_world.EnterDungeon("1234");
            DungeonRoomSlot unassigned = m_world.dictSlots["Slot_C2"];

            Assert.Null(unassigned.DungeonRoom);
            Assert.False(unassigned.gameObject.activeSelf);

            // Each tuple names a neighbour, the unassigned slot's side facing it, and the
            // neighbour's side facing back, e.g. C2's north meets C1's south.
            foreach ((string strNeighbour, SlotOrientation eOwn, SlotOrientation eTheirs) in new[] { ("Slot_C1", SlotOrientation.North, SlotOrientation.South), ("Slot_B2", SlotOrientation.West, SlotOrientation.East) })
            {
                DungeonRoomSlot neighbour = m_world.dictSlots[strNeighbour];

                // Both ends of each link are checked, so the severing must happen on both slots.
                foreach (DungeonRoomConnectionSlot connection in new[] { Connection(unassigned, eOwn), Connection(neighbour, eTheirs) })
                {
                    Assert.Null(connection.TargetSlot);
                    Assert.False(connection.LineRenderer.enabled);
                    AssertMode(connection, DungeonRoomConnectionSlot.RoomConnectionMode.Inactive, IconManager.ShapeIcon.DiamondGray);
                }

                // The field name is built from the orientation's name, e.g. "m_portalSouth" for
                // C1.
                Assert.False(Field<PlayerTeleportationTrigger>(neighbour.DungeonRoom, "m_portal" + eTheirs).gameObject.activeSelf);
            }

            DungeonRoom entry = Room("Slot_Entry");
            Assert.False(entry.PortalWest.gameObject.activeSelf);
            Assert.True(entry.PortalEast.gameObject.activeSelf);
            Assert.Empty(m_liErrors);

            DungeonRoomConnectionSlot entryEast = Connection(m_world.dictSlots["Slot_Entry"], SlotOrientation.East);
            // Switching the mode must also swap the icon set on the connection's object.
            entryEast.SetManual();
            AssertMode(entryEast, DungeonRoomConnectionSlot.RoomConnectionMode.Manual, IconManager.ShapeIcon.DiamondOrange);
            entryEast.SetAutomatic();
            AssertMode(entryEast, DungeonRoomConnectionSlot.RoomConnectionMode.Automatic, IconManager.ShapeIcon.DiamondGreen);
        }

        #endregion

        #region Helpers

        // A map marker placed in a room's scene, announcing itself as discovered (as the lost schoolmate's spawner does).
        private class DiscoveredMarker : MonoBehaviour, IMapMarker
        {
            public MapMarkerType m_eType;

            public GameObject goOwner => gameObject;
            public MapMarkerType eMapMarkerType => m_eType;

            private void Start()
            {
                // Reports the marker as discovered; the null-conditional call does nothing when no
                // listener is attached.
                MapMarkerConstants.s_MapMarkerObjectInitialized?.Invoke(this, true);
            }
        }

        // The room changed as the manager does it: current and visited flags, the slot, the environment scenes with
        // their scene-dependant spawn sections, the log line and the event.
        private void AssertRoomChanged(DungeonRoom _previous, DungeonRoom _room, List<DungeonRoomChangedEvent> _liEvents)
        {
            // Uses the manager's runtime data, so the check also confirms the manager and the room
            // flags agree.
            Assert.Same(_room, Manager.CurrentRoomRuntimeData.m_dungeonRoom);
            Assert.True(_room.bVisited && _room.bIsCurrentRoom);
            Assert.False(_previous.bIsCurrentRoom);
            Assert.True(Field<GameObject>(Runtime(_room).m_slot, "m_goRoomMinimapVisited").activeInHierarchy);

            // Pairs each room with its expected state: the room left must have its static scene
            // unloaded and its sections marked unloaded, the room entered the opposite.
            foreach ((DungeonRoom room, bool bLoadedState) in new[] { (_previous, false), (_room, true) })
            {
                Assert.Equal(bLoadedState, bLoaded(Runtime(room).m_roomData.StaticEnvironmentScene));
                // Required non-empty so the following All check cannot pass vacuously.
                Assert.NotEmpty(Runtime(room).m_liSpawnSections);
                Assert.All(Runtime(room).m_liSpawnSections, x => Assert.Equal(bLoadedState, Field<bool>(x, "m_bDependantSceneLoaded")));
            }

            // EndsWith tolerates any prefix the logger adds before the message.
            Assert.Contains(m_liLogs, x => x.EndsWith($"Player exited {_previous.strDungeonRoomName} and entered {_room.strDungeonRoomName}."));
            // Only the latest event is compared, so earlier transitions in the same test do not
            // matter.
            Assert.Equal((_previous, _room), (_liEvents.Last().m_previousRoom, _liEvents.Last().m_newRoom));
        }

        private static void AssertMode(DungeonRoomConnectionSlot _connection, DungeonRoomConnectionSlot.RoomConnectionMode _eMode, IconManager.ShapeIcon _eIcon)
        {
            Assert.Equal(_eMode, _connection.eRoomConnectionMode);
            // The connection's object must carry an icon; TryGetIcon failing fails the test before
            // the icon comparison.
            Assert.True(IconManager.TryGetIcon(_connection.gameObject, out IconManager.ShapeIcon eIcon));
            Assert.Equal(_eIcon, eIcon);
        }

        private static List<DungeonRoomChangedEvent> ListenToRoomChanges()
        {
            var liEvents = new List<DungeonRoomChangedEvent>();
            // Every DungeonRoomChangedEvent raised on the dungeon event manager is appended to the
            // returned list.
            UnityEventManager<DungeonEvent>.Instance.AddListener<DungeonRoomChangedEvent>(liEvents.Add);
            return liEvents;
        }

        // The player walks into the current room's encounter; returns what its spawn sections spawned.
        private List<Entity> EnterCurrentEncounter()
        {
            DungeonRoomRuntimeData runtime = Manager.CurrentRoomRuntimeData;
            SceneInstance scene = default;
            // The current encounter's design scene must already be loaded; its instance is written
            // into scene.
            Assert.True(UnitySceneManager.bTryGetLoadedSceneInstance(runtime.m_encounterSceneData.EncounterDesignScene, ref scene));
            // Single throws unless exactly one root object of the scene carries an Encounter
            // component.
            m_world.PlayerEnters(scene.Scene.GetRootGameObjects().Select(x => x.GetComponent<Encounter.Encounter>()).Single(x => x != null));
            // A section with a null spawned list counts as having spawned nothing.
            return runtime.m_liSpawnSections.SelectMany(x => x.liSpawnedEntities ?? new List<Entity>()).ToList();
        }

        private DungeonRoom Room(string _strSlot) => m_world.dictSlots[_strSlot].DungeonRoom;

        /// <summary>
        /// Throws unless exactly one runtime entry belongs to the room.
        /// </summary>
        private static DungeonRoomRuntimeData Runtime(DungeonRoom _room) => Manager.RuntimeCollection.m_liRuntimeData.Single(x => x.m_dungeonRoom == _room);

        private static DungeonRoomConnectionSlot Connection(DungeonRoomSlot _slot, SlotOrientation _eOrientation) => _slot.ConnectionData.GetSlotByOrientation(_eOrientation);

        private static LineRenderer Line(DungeonRoomSlot _slot, SlotOrientation _eOrientation) => Connection(_slot, _eOrientation).LineRenderer;

        /// <summary>
        /// Opacity is the alpha of the slot's visited mesh material colour.
        /// </summary>
        private static float fOpacity(DungeonRoomSlot _slot) => Field<MeshRenderer>(_slot, "m_visitedMeshRenderer").material.color.a;

        private static bool bLoaded(AssetReferenceSceneAsset _scene)
        {
            SceneInstance scene = default;
            return UnitySceneManager.bTryGetLoadedSceneInstance(_scene, ref scene);
        }

        /// <summary>
        /// The cast throws if the field's value is not of type T.
        /// </summary>
        private static T Field<T>(object _target, string _strField) => (T)DungeonHostWorld.Get(_target, _strField);

        #endregion
    }
}
