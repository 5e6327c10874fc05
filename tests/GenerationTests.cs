/*
 * Tests for dungeon generation through the hosted world: a seed string is entered, then the
 * assertions read DungeonGenerationManager's runtime room collection, the chosen layout and the
 * written generation data file. The tests cover slot and encounter assignment, determinism by
 * seed, room-type enemy pools, the forced layout and lighting statics, boss rush, floors without
 * schoolmates, and a manager built without generating on Start. The static overrides are set
 * before entering, and the tests check that the forced layout and lighting statics are reset to
 * null once used. Most tests end by asserting that no error was logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELLEDEX.DungeonHost;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.GameState;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SceneManagement;
using LB_Utility.Unity.EventManager;
using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Xunit;

namespace ELLEDEX.Tests
{
    public class GenerationTests : WorldTest
    {
        /// <summary>
        /// Both shortcuts read the current manager instance on each access, so they follow any
        /// newly created world.
        /// </summary>
        private static List<DungeonRoomRuntimeData> liRooms => DungeonGenerationManager.Instance.RuntimeCollection.m_liRuntimeData;

        private static string strChosenLayout => DungeonGenerationManager.Instance.RuntimeCollection.m_strChosenLayout;

        [Fact]
        public void EnteringTheDungeonGeneratesTheFloorAndWritesItsData()
        {
            var liEvents = new List<string>();
            // The events are recorded in order. The started listener also records whether the
            // dungeon clock was already running when the event fired.
            UnityEventManager<DungeonEvent>.Instance.AddListener<DungeonFloorEnteredEvent>(_ => liEvents.Add("FloorEntered"));
            UnityEventManager<DungeonEvent>.Instance.AddListener<DungeonStartedEvent>(_ => liEvents.Add("Started, clock running " + GameTimeTracker.DungeonClock.bRunning));

            var factionTwo = ScriptableObject.CreateInstance<ProgressionMilestoneBase_SO>();
            // Unlocks the milestone at index 1 of the faction array before entering; the
            // schoolmate picked with this setup is bo.
            factionTwo.strGuid = DungeonHostWorld.s_arFactionMilestoneGuids[1];
            ProgressionSaveData.bUnlockProgressionMilestone(factionTwo);

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.False(DungeonGenerationManager.s_bGeneratingDungeon);
            Assert.True(bLoaded(m_world.FloorCoreScene));
            Assert.Equal("FloorCore", DungeonGenerationManager.Instance.gameObject.scene.name);
            Assert.Equal(m_world.strLayoutGuid, strChosenLayout);
            // Each layout slot gets exactly one runtime entry. Both sides are sorted because
            // generation order differs from the dictionary order.
            Assert.Equal(m_world.dictSlots.Keys.OrderBy(x => x), liRooms.Select(x => x.m_slot.name).OrderBy(x => x));
            Assert.All(liRooms, x => Assert.Same(x.m_dungeonRoom, x.m_slot.DungeonRoom));

            DungeonRoomRuntimeData entry = Room("Slot_Entry");
            Assert.Equal("schoolmate-bo", DungeonGenerationManager.Instance.RuntimeCollection.strLostSchoolmateGUID);
            Assert.Same(m_world.dictRooms["Entry"], entry.m_roomData);
            Assert.True(bLoaded(entry.m_roomData.StaticEnvironmentScene));
            // The player is placed at the player-1 spawn of the entry room, for the spawn point of
            // the entry slot.
            Assert.Equal(entry.m_dungeonRoom.GetSpawnsFromSlot(entry.m_slot.eSpawnPoint).tPlayer1Spawn.position, m_world.Player.transform.position);

            // The floor-entered event comes before the started event, and the clock is already
            // running when the started event fires.
            Assert.Equal(new[] { "FloorEntered", "Started, clock running True" }, liEvents);
            Assert.True(GameTimeTracker.DungeonClock.bRunning);

            string strData = File.ReadAllText(m_world.strLatestGenerationDataFile());
            Assert.Contains("Generated floor is The Crypt", strData);
            Assert.Contains("Dungeon was generated with Seed 1234", strData);
            // Each room writes a block of slot, room data and encounter scene GUID on consecutive
            // lines.
            Assert.All(liRooms, x => Assert.Contains($"SLOT: {x.m_slot.name}\nROOM: {x.m_roomData.name}\nENCOUNTER: {x.m_encounterSceneData.EncounterDesignScene.AssetGUID}", strData));
        }

        // The floor requires goal 1, shop 1, event 2, challenge 1; the layout has one Event slot (B) and one Special slot (C);
        // event rooms are Hall (A), Garden (B), Library (C). A Special slot takes a still required encounter only from a room
        // of its own type: with Library it becomes an Event slot, without it stays unassigned and is deactivated (Hall never fits).
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SpecialSlotTakesARequiredEncounterOnlyFromARoomOfItsType(bool _bLibraryHasEvent)
        {
            // Only the Library's event-encounter flag differs between the two cases.
            DungeonHostWorld.Set(m_world.dictRooms["Library"], "m_bHasEventEncounter", _bLibraryHasEvent);

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            // The argument order is goal, shop, event, challenge; only the event count depends on
            // the Library.
            AssertEncounterCounts(1, 1, _bLibraryHasEvent ? 2 : 1, 1);
            var liEventSlots = liRooms.Where(x => x.m_slot.eEncounterType == DungeonRoom.DungeonEncounterType.Event)
                .Select(x => x.m_slot.name + "=" + x.m_roomData.name).OrderBy(x => x);
            // Sorted by slot name, so the comparison does not depend on generation order.
            Assert.Equal(_bLibraryHasEvent ? new[] { "Slot_B2=RoomData_Garden", "Slot_C2=RoomData_Library" } : new[] { "Slot_B2=RoomData_Garden" }, liEventSlots);

            if (_bLibraryHasEvent)
            {
                Assert.Same(m_world.dictRooms["Library"].liEventEncounterDesignScenes[0], Room("Slot_C2").m_encounterSceneData);
            }
            else
            {
                // An unassigned slot gets no runtime data, and its GameObject is deactivated.
                Assert.DoesNotContain(liRooms, x => x.m_slot.name == "Slot_C2");
                Assert.False(m_world.dictSlots["Slot_C2"].gameObject.activeSelf);
            }
        }

        [Fact]
        public void SameSeedGivesTheSameFloorAndAnotherSeedAnotherAssignment()
        {
            // Each call builds a fresh world, so no state from an earlier generation carries over.
            List<string> liFirst = Generate("1234");

            // The same seed must reproduce every slot, room, encounter and selected entity in the
            // same order.
            Assert.Equal(liFirst, Generate("1234"));
            // Only the sorted slot=room parts are compared, so seed "2" must change which rooms go
            // to which slots, not just their order.
            Assert.NotEqual(liFirst.Select(x => x.Split('|')[0]).OrderBy(x => x), Generate("2").Select(x => x.Split('|')[0]).OrderBy(x => x));
        }

        [Fact]
        public void RoomsOfTypeCSelectOnlyFromTheCPools()
        {
            // Both modifiers are turned on before entering; the C pools checked below include the
            // pools they add.
            DungeonDifficultyHandler.Instance.bToggleModifier(DungeonModifier.Variety);
            DungeonDifficultyHandler.Instance.bToggleModifier(DungeonModifier.Champion);
            string[] arCPools = { "Golem", "Mage", "Gargoyle", "Titan" };

            m_world.EnterDungeon("1234", true);

            Assert.Empty(m_liErrors);
            // The combined C pools, with both flags set to true, are exactly these four pools in
            // this order.
            Assert.Equal(arCPools, m_world.FloorData.GetCombinedDataSheetPoolsByRoomType(DungeonRoom.DungeonRoomType.C, true, true).Select(x => x.strDebugName));
            List<string> liSelected = liRooms.Where(x => x.m_dungeonRoom.eDungeonRoomType == DungeonRoom.DungeonRoomType.C)
                .SelectMany(x => x.m_liSpawnSections).Where(x => x.eSpawnSectionType == DungeonRoomSpawnSection.SpawnSectionType.GenericEnemySpawn)
                .SelectMany(x => x.liSelectedEntities).Select(x => x.strDebugName).ToList();
            // Guards the next assert, which would pass on an empty list.
            Assert.NotEmpty(liSelected);
            Assert.All(liSelected, x => Assert.Contains(x, arCPools));
        }

        // Slots of the forced-rooms layout get exactly their forced room and encounter scene.
        [Fact]
        public void ForcedRoomsLayoutGivesEachSlotExactlyItsForcedRoomAndEncounter()
        {
            DungeonGenerationManager.s_forcedLayoutScene = new AssetReferenceSceneAsset(m_world.strForcedRoomsLayoutGuid);

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.Equal(m_world.strForcedRoomsLayoutGuid, strChosenLayout);
            // The forced layout static is reset to null once it has been used.
            Assert.Null(DungeonGenerationManager.s_forcedLayoutScene);
            // Only slots that have a forced room get runtime data, and each one uses its forced
            // room, its forced encounter and its own DungeonRoom.
            Assert.Equal(m_world.dictSlots.Values.Where(x => x.ForceRoomData != null).OrderBy(x => x.name), liRooms.Select(x => x.m_slot).OrderBy(x => x.name));
            Assert.Contains(liRooms, x => x.m_slot.name == "Slot_A3" && x.m_roomData == m_world.dictRooms["Crypt"]);
            Assert.All(liRooms, x =>
            {
                Assert.Same(x.m_slot.ForceRoomData, x.m_roomData);
                Assert.Same(x.m_slot.ForcedEncounterSceneData, x.m_encounterSceneData);
                Assert.Same(x.m_dungeonRoom, x.m_slot.DungeonRoom);
            });
        }

        // The generation test tool: a manager that does not generate on Start, given floor data and a layout. Like
        // OnPlayerEnterDungeon, the caller sets s_bGeneratingDungeon (spawn sections register against it).
        [Fact]
        public void GenerationTestPathGeneratesTheSetFloorWithTheSetLayoutAndNoRunSaveData()
        {
            DungeonGenerationManager manager = ManagerWithoutGenerateOnStart();
            // One frame lets Start run, and since generation on Start is off, no rooms exist yet.
            DungeonHostWorld.StepFrames(1);
            Assert.Empty(manager.RuntimeCollection.m_liRuntimeData);

            manager.SetFloorData(m_world.FloorData);
            manager.SetForcedLayout(m_world.FloorData.BossOnlyLayout);
            DungeonGenerationManager.s_bGenerationTestActive = true;
            // Set by the caller because spawn sections register against this flag while
            // generating.
            DungeonGenerationManager.s_bGeneratingDungeon = true;
            int iStarted = 0;
            DungeonGenerationManager.s_dungeonGenerationStarted += () => iStarted++;
            manager.GenerationTestEnterDungeon();
            // Three frames let the generation finish; the started event fires once, and the
            // generating flag is cleared at the end.
            DungeonHostWorld.StepFrames(3);

            Assert.Empty(m_liErrors);
            Assert.Equal(1, iStarted);
            Assert.False(DungeonGenerationManager.s_bGeneratingDungeon);
            Assert.Equal(m_world.FloorData.BossOnlyLayout.AssetGUID, strChosenLayout);
            // The boss-only layout holds the entry slot and one boss slot.
            Assert.Equal(2, liRooms.Count);
            // The test path writes no run save data, but it still writes a generation data file.
            Assert.Null(DungeonGenerationManager.s_dungeonRunSaveData);
            Assert.NotNull(m_world.strLatestGenerationDataFile());
        }

        [Fact]
        public void ForcedLightingSceneIsLoadedAndMadeActive()
        {
            var lighting = new AssetReferenceSceneAsset(m_world.strLightingSceneGuid);
            // The lighting static is consumed by generation and is null afterwards.
            DungeonGenerationManager.s_forcedLightingScene = lighting;

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.True(bLoaded(lighting));
            // The active scene's name equals the GUID given to the scene reference.
            Assert.Equal(m_world.strLightingSceneGuid, SceneManager.GetActiveScene().name);
            Assert.Null(DungeonGenerationManager.s_forcedLightingScene);
        }

        // Boss rush takes the floor's boss-only layout (entry + one DeadEnd room), over a forced layout.
        [Fact]
        public void BossRushGeneratesTheFloorsBossOnlyLayout()
        {
            DungeonGenerationManager.s_bEnableBossRush = true;
            // Both overrides are set, and boss rush takes precedence over the forced layout.
            DungeonGenerationManager.s_forcedLayoutScene = new AssetReferenceSceneAsset(m_world.strForcedRoomsLayoutGuid);

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.Equal(m_world.FloorData.BossOnlyLayout.AssetGUID, strChosenLayout);
            Assert.Equal(new[] { "Slot_Boss=RoomData_Crypt", "Slot_Entry=RoomData_Entry" }, liRooms.Select(x => x.m_slot.name + "=" + x.m_roomData.name).OrderBy(x => x));
            // The boss slot takes the Crypt's first goal encounter scene.
            Assert.Same(m_world.dictRooms["Crypt"].liGoalEncounterDesignScenes[0], Room("Slot_Boss").m_encounterSceneData);
        }

        [Fact]
        public void FloorWithNoSchoolmatesPicksNoneWithoutTheDatabase()
        {
            DungeonHostWorld.Set(m_world.FloorData, "m_bHasNoSchoolmates", true);
            // Registers a null database asset; since the floor has no schoolmates, generation must
            // finish without errors, and the picked guid is empty.
            AddressablesCatalog.RegisterAsset("Database_LostSchoolmates", null);

            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.False(DungeonGenerationManager.s_bGeneratingDungeon);
            Assert.Equal(string.Empty, DungeonGenerationManager.Instance.RuntimeCollection.strLostSchoolmateGUID);
        }

        // Start reads m_floorData.name before the check; the successive-floor entry reaches it.
        [Fact]
        public void ManagerWithNoFloorDataLogsAndGeneratesNothing()
        {
            DungeonGenerationManager manager = ManagerWithoutGenerateOnStart();

            // The successive-floor entry starts generation without floor data assigned.
            manager.StartSuccessiveGenerationProcess();
            DungeonHostWorld.StepFrames(3);

            // Exactly one error is logged; only its first line is compared.
            Assert.Equal("FloorData was not assigned, aborting, check in engine!", Assert.Single(m_liErrors).Split('\n')[0]);
            Assert.Empty(manager.RuntimeCollection.m_liRuntimeData);
            // No layout is loaded and no data file is written.
            Assert.Null(DungeonFloorLayout.Instance);
            Assert.Null(m_world.strLatestGenerationDataFile());

            Object.Destroy(manager.gameObject); // no enemy pools were made: the teardown still runs
            // Destroying the manager adds no further error.
            Assert.Single(m_liErrors);
        }

        private static void AssertEncounterCounts(int _iGoal, int _iShop, int _iEvent, int _iChallenge)
        {
            DungeonRoomRuntimeCollection collection = DungeonGenerationManager.Instance.RuntimeCollection;
            // The counts are compared in the order goal, shop, event, challenge.
            Assert.Equal(new[] { _iGoal, _iShop, _iEvent, _iChallenge }, new[] { collection.m_iGoalRoomCount, collection.m_iShopRoomCount, collection.m_iEventRoomCount, collection.m_iChallengeRoomCount });
        }

        // A fresh world entered with the seed: per room "slot=room|encounter scene|selected entities", in generation order.
        private List<string> Generate(string _strSeed)
        {
            DungeonHostWorld.Create(m_world.strPersistentDataPath).EnterDungeon(_strSeed);
            Assert.Empty(m_liErrors);
            return liRooms.Select(x => $"{x.m_slot.name}={x.m_roomData.name}|{x.m_encounterSceneData.EncounterDesignScene.AssetGUID}|"
                + string.Join(",", x.m_liSpawnSections.SelectMany(s => s.liSelectedEntities).Select(s => s.strDebugName))).ToList();
        }

        private static DungeonGenerationManager ManagerWithoutGenerateOnStart()
        {
            DungeonGenerationManager manager = null;
            EngineHost.BuildHeld(() =>
            {
                manager = new GameObject("DungeonGenerationManager").AddComponent<DungeonGenerationManager>();
                // The flag is set inside the same build callback that adds the component, so it is
                // already in place when Start runs.
                DungeonHostWorld.Set(manager, "m_bGenerateOnStart", false);
            });
            return manager;
        }

        private static DungeonRoomRuntimeData Room(string _strSlot)
        {
            // Single throws if the slot has no runtime entry or more than one.
            return liRooms.Single(x => x.m_slot.name == _strSlot);
        }

        private static bool bLoaded(AssetReferenceSceneAsset _scene)
        {
            // Only the found flag is used; the scene instance is discarded.
            SceneInstance sceneInstance = default;
            return UnitySceneManager.bTryGetLoadedSceneInstance(_scene, ref sceneInstance);
        }
    }
}
