/*
 * Checks how an entered floor fills its rooms: seeds handed out by the room seed initializer,
 * per-room spawn sections picking entities by power value, hubs sharing counted pool entries,
 * encounters spawning once and completing on defeat, a boss fight, and the errors logged for bad
 * setups. The helpers read the generation manager's runtime room list, where room 0 is the entry
 * room and its connections lead to the rooms tested by direction. Private fields are read and
 * written by name through the host world's Get and Set. ExtendEntryScene only registers a scene
 * factory, so it has to run before EnterDungeon loads the entry room.
 */
using System.Collections.Generic;
using System.Linq;
using ELLEDEX.AbilityArea;
using ELLEDEX.DataConditions;
using ELLEDEX.DropFramework;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.Entities.Effects.EffectGroup;
using ELLEDEX.Entities.SubComponents;
using ELLEDEX.GameConstants;
using ELLEDEX.Interactables;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SceneManagement;
using LB_Utility.Unity.EventManager;
using LB_Utility.Unity.ScriptableObjectVariables;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static ELLEDEX.DungeonHost.DungeonHostWorld;
using Dir = ELLEDEX.DungeonSystem.DungeonGeneration.DungeonRoom.SlotOrientation;
using Enc = ELLEDEX.Encounter.Encounter;
using Gen = ELLEDEX.DungeonSystem.DungeonGeneration.DungeonGenerationManager;
using Spawn = ELLEDEX.DungeonSystem.DungeonGeneration.DungeonRoomSpawnSection;
using SType = ELLEDEX.DungeonSystem.DungeonGeneration.DungeonRoomSpawnSection.SpawnSectionType;

namespace ELLEDEX.Tests
{
    // Issue 7: spawn sections, registration hubs, the seed initializer, encounters spawning and being completed.
    public class SpawningTests : WorldTest
    {
        /// <summary>
        /// Serves both as the scene's address and as the scene name InScene filters by.
        /// </summary>
        private const string c_strScene = "T7_Entry";
        private static readonly EntityDestroyData s_destroyData = new EntityDestroyData(EntityDestroyData.DestroyReason.Default);

        /// <summary>
        /// Runtime data of every generated room, with the entry room at index 0.
        /// </summary>
        private static List<DungeonRoomRuntimeData> liRooms => Gen.Instance.RuntimeCollection.m_liRuntimeData;

        /// <summary>
        /// Flattens all rooms' spawn sections and keeps those of the given types.
        /// </summary>
        private static IEnumerable<Spawn> Sections(params SType[] _arTypes) => liRooms.SelectMany(x => x.m_liSpawnSections).Where(x => _arTypes.Contains(x.eSpawnSectionType));

        /// <summary>
        /// Without a direction this is the entry room; with one, it is the room the entry room
        /// connects to on that side.
        /// </summary>
        private static DungeonRoom Room(Dir? _eDir = null) => _eDir == null ? liRooms[0].m_dungeonRoom : liRooms[0].m_connectionRuntimeData.GetTargetRoom(_eDir.Value);

        private static List<SpawnSectionSpawnData> Datas(Spawn _section) => (List<SpawnSectionSpawnData>)Get(_section, "m_liSpawnDatas");

        private static Enc EncounterOf(Spawn _section) => (Enc)Get(_section, "m_encounter");

        /// <summary>
        /// Sorting by name makes the indices stable: "Spawner" + !bOnStart names the start-up
        /// spawner SpawnerFalse, so it comes before SpawnerTrue at index 0.
        /// </summary>
        private static List<T> InScene<T>() where T : MonoBehaviour => Object.FindObjectsOfType<T>().Where(x => x.gameObject.scene.name == c_strScene).OrderBy(x => x.name).ToList();

        private static void Defeat(Entity _entity)
        {
            _entity.DefeatEntity(s_destroyData);
            // One frame is stepped so defeat handling has run before the caller asserts.
            StepFrames(1);
        }

        /// <summary>
        /// Spawns the sheet at the section's second child, SpawnPoint1, into the section's scene
        /// with the summoning cause.
        /// </summary>
        private Entity Summon(Spawn _section, string _strSheet) => EntityManager.Instance.SpawnEntity(m_world.dictSheets[_strSheet], _section.transform.GetChild(1),
            Vector3.zero, _section.gameObject.scene, EntityManager.EntitySpawnCause.Summoning);

        /// <summary>
        /// Enters the portal component stored in the room's field m_portal plus the direction.
        /// </summary>
        private void Walk(DungeonRoom _room, Dir _eDir) => m_world.PlayerEnters((Component)Get(_room, "m_portal" + _eDir));

        /// <summary>
        /// Walks from the entry room through the given portal, takes the first spawn section of the
        /// room reached and enters its encounter to start the fight.
        /// </summary>
        private Spawn Fight(Dir _eDir)
        {
            Walk(Room(), _eDir);
            Spawn section = liRooms.First(x => x.m_dungeonRoom == Room(_eDir)).m_liSpawnSections[0];
            m_world.PlayerEnters(EncounterOf(section));
            return section;
        }

        /// <summary>
        /// Edits the range of the first counted entry in the named pool on the floor data; it must
        /// run before entering the dungeon.
        /// </summary>
        private void Amounts(string _strPool, int _iMin, int _iMax)
        {
            CountedDataSheetPoolEntry entry = ((EntityDataSheetPool)Get(m_world.FloorData, _strPool)).liDataSheetPoolEntries[0];
            Set(entry, "m_iMinAmount", _iMin);
            Set(entry, "m_iMaxAmount", _iMax);
        }

        // The entry room's encounter scene, extended with what the example floor lacks (sibling != creation order).
        private static void ExtendEntryScene(DungeonHost.DungeonHostWorld _world)
        {
            // The factory runs when the scene is loaded and builds the encounter content there.
            AddressablesCatalog.RegisterScene(c_strScene, c_strScene, () =>
            {
                Enc encounter = new GameObject("Encounter").AddComponent<Enc>();
                // Sorted by name, Boss comes before Secret, which later tests use as indices 0 and
                // 1.
                Spawn boss = NewSection("Boss", SType.BossEntitySpawn, encounter);
                Set(NewSection("Secret", SType.SecretRewardSpawn, encounter), "m_bEnableSecretRewardOnEncounterCompletion", true);
                // The condition completes the encounter once every boss of the boss section is
                // defeated.
                var condition = new AllEntitiesDefeatedCondition();
                Set(condition, "m_eTComparer", GenericDataConditionComparers.IsComparer.True);
                Set(condition, "m_eTCompareValue", boss);
                Set(condition, "m_bBossesOnly", true);
                encounter.liConditions.Add(condition);

                foreach (bool bOnStart in new[] { true, false })
                {
                    SingleEntitySpawner spawner = new GameObject("Spawner" + !bOnStart).AddComponent<SingleEntitySpawner>();
                    Set(spawner, "m_dataSheet", _world.dictSheets["Barrel"]);
                    Set(spawner, "m_bSpawnOnStart", bOnStart);
                    // The copier made with true follows the start-up spawner, the one made with
                    // false follows the boss section.
                    Set(new GameObject("Copy" + bOnStart).AddComponent<CopyBossEntityPosition>(), bOnStart ? "m_entitySpawner" : "m_spawnSection", bOnStart ? spawner : (Object)boss);
                }

                new GameObject("Interactable2").AddComponent<Interactable>();
                new GameObject("Interactable1").AddComponent<Interactable>().transform.SetSiblingIndex(0);
                // Its encounter list, set by hand, holds an emptied entry.
                Set(new GameObject("SeedInitializer").AddComponent<DungeonRoomSeedInitializer>(), "m_arEncounter", new[] { null, encounter });
            });
            // Points the entry room's first design scene at the registered scene, so entering the
            // dungeon loads it.
            Set(_world.dictRooms["Entry"].liGenericEncounterDesignScenes[0], "m_encounterDesignScene", new AssetReferenceSceneAsset(c_strScene));
        }

        private static Spawn NewSection(string _strName, SType _eType, Enc _encounter)
        {
            var goSection = new GameObject(_strName);
            // Two spawn points become children 0 and 1; Summon uses child 1.
            new GameObject("SpawnPoint0").transform.SetParent(goSection.transform, false);
            new GameObject("SpawnPoint1").transform.SetParent(goSection.transform, false);
            Spawn section = goSection.AddComponent<Spawn>();
            Set(section, "m_eSpawnSectionType", _eType);
            Set(section, "m_encounter", _encounter);
            // Gives the section a bool variable to report whether both bosses are alive.
            Set(section, "m_bothBossesAlive", ScriptableObject.CreateInstance<BoolVariable_SO>());
            return section;
        }

        // Each kind's child seeds, in sibling order, are drawn from the kind's own parent seed.
        private static List<int> EntrySceneSeeds(DungeonHost.DungeonHostWorld _world)
        {
            ExtendEntryScene(_world);
            _world.EnterDungeon("1234");
            var liSeeds = new List<int>();

            void AssertChildSeeds(string _strKind, IEnumerable<RandomSeedData> _seeds)
            {
                // Rebuilds a generator from the kind's parent seed; each child must equal the next
                // draw in name order, which matches sibling order here.
                var random = new System.Random(((RandomSeedData)Get(InScene<DungeonRoomSeedInitializer>()[0], "m_" + _strKind + "SeedParent")).iSeed);
                liSeeds.AddRange(_seeds.Select(x => x.iSeed));
                Assert.All(_seeds, x => Assert.Equal(random.Next(), x.iSeed));
            }

            // All four kinds' seeds go into one list in a fixed order, so two entries can be
            // compared as a whole.
            AssertChildSeeds("spawnSection", InScene<Spawn>().Select(x => (RandomSeedData)Get(x, "m_randomSeedData")));
            AssertChildSeeds("singleEntitySpawner", InScene<SingleEntitySpawner>().Select(x => x.SeedData));
            AssertChildSeeds("interactable", InScene<Interactable>().Select(x => x.SeedData));
            AssertChildSeeds("encounter", InScene<Enc>().Select(x => x.SeedData));
            return liSeeds;
        }

        // Job 1: the spawner's own start-up is disabled, it spawns once, seeded; the pure one keeps its seed only.
        [Fact]
        public void SeedInitializerSeedsItsScenesObjectsInSiblingOrderAndTheSameSeedRepeatsThem()
        {
            // The lists are compared later to show that the same seed repeats every child seed in
            // a fresh world.
            List<int> liSeeds = EntrySceneSeeds(m_world);
            List<SingleEntitySpawner> liSpawners = InScene<SingleEntitySpawner>();

            // The start-up spawner's entity shares its seed data object; the other spawner spawns
            // nothing.
            Assert.Same(liSpawners[0].SeedData, liSpawners[0].SpawnedEntity.SeedData);
            Assert.Single(EntityManager.Instance.liActiveEntities, x => x.DataSheet == m_world.dictSheets["Barrel"]);
            Assert.Null(liSpawners[1].SpawnedEntity);
            Assert.Equal(liSeeds, EntrySceneSeeds(Create(m_world.strPersistentDataPath)));
            Assert.Empty(m_liErrors);
        }

        // Job 2 with the power-value rule under each modifier and, without one, the blocked-boss rule.
        [Theory]
        [InlineData(null)]
        [InlineData(DungeonModifier.Variety)]
        [InlineData(DungeonModifier.Volume)]
        public void PerRoomSectionsSelectFromTheirPoolsUntilTheirPowerValueIsSpent(DungeonModifier? _eModifier)
        {
            var liPicked = new List<EntityDataSheet>();
            UnityEventManager<DungeonEvent>.Instance.AddListener<DungeonFloorBossPickedEvent>(x => liPicked.Add(x.m_bossDataSheet));
            // Without a modifier, the dragon sheet is blocked in advance, so the blocked-boss rule
            // is tested.
            string[] arBlocked = _eModifier == null ? new[] { "sheet-dragon" } : new string[0];
            Gen.s_liBlockedBosses.AddRange(arBlocked);
            bool bVariety = _eModifier == DungeonModifier.Variety;

            if (_eModifier != null)
            {
                DungeonDifficultyHandler.Instance.bToggleModifier(_eModifier.Value);
            }

            m_world.EnterDungeon("1234", _eModifier != null);

            foreach (Spawn section in Sections(SType.GenericEnemySpawn, SType.ChallengeEnemySpawn, SType.BossEntitySpawn))
            {
                SType eType = section.eSpawnSectionType;
                List<EntityDataSheet> liPool = eType == SType.BossEntitySpawn ? m_world.FloorData.GetBossDataSheetPool(bVariety).PoolToList()
                    : eType == SType.ChallengeEnemySpawn ? m_world.FloorData.GetCombinedChallengeDataSheetPools(bVariety, false)
                    : m_world.FloorData.GetCombinedDataSheetPoolsByRoomType(((DungeonRoom)Get(section, "m_dungeonRoom")).eDungeonRoomType, bVariety, false);
                // Budgets are indexed by the section type's value capped at 2; a section of type
                // value 1 that picks power 3 and 4 without a modifier leaves 8 - 7 = 1.
                int iLeft = (_eModifier == DungeonModifier.Volume ? new[] { 9, 12, 20 } : new[] { 6, 8, 10 })[System.Math.Min((int)eType, 2)] - section.liSelectedEntities.Sum(x => x.iPowerValue);

                Assert.True(section.liSelectedEntities.Count > 0 && iLeft >= 0 && section.liSelectedEntities.All(liPool.Contains));
                // Picking stopped only when nothing fit: every pool entry either costs more than
                // what is left or is blocked.
                Assert.All(liPool, x => Assert.True(x.iPowerValue > iLeft || Gen.s_liBlockedBosses.Contains(x.strGuid)));
            }

            // Boss-picked events match the boss sections' selections in order.
            Assert.Equal(Sections(SType.BossEntitySpawn).SelectMany(x => x.liSelectedEntities), liPicked);
            // Pre-blocked guids stay first, followed by newly picked guids that were not already
            // blocked.
            Assert.Equal(arBlocked.Concat(liPicked.Select(x => x.strGuid).Except(arBlocked)), Gen.s_liBlockedBosses);
            // Room entity sections take their fixed list of sheets as their selection unchanged.
            Assert.All(Sections(SType.RoomEntitySpawn), x => Assert.Equal(((List<RoomEntitySpawnEntry>)Get(x, "m_liRoomEntities")).Select(y => y.DataSheet), x.liSelectedEntities));
            Assert.Empty(m_liErrors);
        }

        // Job 3 and the hub counts (a max below the min counts the min, excess dropped); a hub whose pool is missing.
        [Fact]
        public void HubsHandOutTheirPoolsCountedEntriesOverAllRegisteredSections()
        {
            var goldHoarder = ScriptableObject.CreateInstance<ProgressionMilestoneBase_SO>();
            goldHoarder.strGuid = "milestone-gold-hoarder";
            // Unlocking this milestone lets its reward entry appear, and it must be selected
            // exactly once.
            ProgressionSaveData.bUnlockProgressionMilestone(goldHoarder);
            Amounts("m_explorationRewards", 21, 1);
            Amounts("m_secretRewards", 20, 20);
            // Removing the prop pool makes that hub fail to get a pool and log the expected error.
            Set(m_world.FloorData, "m_gameplayProps", null);
            m_world.EnterDungeon("1234");

            // Each exploration section spreads its spawn datas over both of its own spawn points.
            Assert.All(Sections(SType.ExplorationRewardSpawn), x => Assert.Equal(2, Datas(x).Select(y => y.m_tSpawnPoint).Distinct().Count(y => y.parent == x.transform)));
            Assert.Single(Sections(SType.ExplorationRewardSpawn).SelectMany(x => x.liSelectedEntities), x => x.strDebugName == "GoldHoarder");
            // Although the secret pool asks for 20, each secret section receives a single entity.
            Assert.All(Sections(SType.SecretRewardSpawn), x => Assert.Single(x.liSelectedEntities));
            Assert.Empty(Sections(SType.GameplayPropSpawn).SelectMany(x => x.liSelectedEntities));
            Assert.Equal("Retrieving datasheet pool for HubSpawnSectionType GameplayPropSpawn failed.", m_liErrors.Single().Split('\n')[0]);

            // The top of a counted range is drawn too: seed 777 draws 2 of the example floor's 1..2 barrels.
            Create(m_world.strPersistentDataPath).EnterDungeon("777");
            Assert.Equal(2, Sections(SType.GameplayPropSpawn).SelectMany(x => x.liSelectedEntities).Count());
        }

        // Jobs 4 and 6: spawn once (enemies not at all with s_bDontSpawnEnemies), hubs on demand; defeat to complete.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartingTheEncounterSpawnsTheSelectionsOnceAndDefeatingThemCompletesIt(bool _bDontSpawnEnemies)
        {
            m_world.EnterDungeon("1234");
            // The flag is set after generation but before the fight, so only spawning is affected,
            // not selection.
            Gen.s_bDontSpawnEnemies = _bDontSpawnEnemies;
            Spawn rewards = Sections(SType.ExplorationRewardSpawn).First(x => x.liSelectedEntities.Count > 0);
            Spawn section = Fight(Dir.East);
            Enc encounter = EncounterOf(section);
            // Spawning before entering the encounter and spawning the rewards twice must not
            // create duplicates.
            section.SpawnEntitiesExternal();
            m_world.PlayerEnters(encounter);
            rewards.SpawnEntitiesExternal();
            rewards.SpawnEntitiesExternal();

            // With enemies suppressed the encounter gets nothing; otherwise one entity per spawn
            // data.
            Assert.Equal(_bDontSpawnEnemies ? 0 : Datas(section).Count, encounter.liEntities.Count);
            // Each entity pairs with its spawn data: same sheet and seed, predetermined drops,
            // spawn-point position, the section's scene and a tier raised by the floor's modifier.
            Assert.All(encounter.liEntities.Zip(Datas(section)), x => Assert.True(x.First.DataSheet == x.Second.m_dataSheet && x.First.SeedData == x.Second.m_seedData
                && DropManager.Instance.bTryGetPredeterminedDrops(x.First.DataSheet, x.First.SeedData, out _) && x.First.transform.position == x.Second.m_tSpawnPoint.position
                && x.First.gameObject.scene == section.gameObject.scene && x.First.DataSheetInstance.iTier == x.First.DataSheet.iTier + m_world.FloorData.iTierModifier));
            // The spawned list may be null when nothing spawned, so it is compared as empty.
            Assert.Equal(section.liSpawnedEntities ?? new List<Entity>(), encounter.liEntities);
            Assert.Equal(encounter.liEntities, (List<Entity>)Get(Room(Dir.East), "m_liRoomEntities"));
            Assert.Equal(Datas(rewards).Select(x => x.m_dataSheet), rewards.liSpawnedEntities.Select(x => x.DataSheet));
            // Besides the encounter's entities, two more active entities are expected.
            Assert.Equal(2 + encounter.liEntities.Count, EntityManager.Instance.liActiveEntities.Count);

            var liDefeated = new List<Entity>();
            section.OnSpawnedEntityDefeated += liDefeated.Add;

            foreach (Entity entity in encounter.liEntities)
            {
                // The encounter must stay active until the last entity falls.
                Assert.Equal(Enc.EncounterState.Active, encounter.eEncounterState);
                Defeat(entity);
            }

            Assert.Equal(encounter.liEntities, liDefeated);
            // With nothing spawned there is nothing to defeat, so the encounter stays active.
            Assert.Equal(_bDontSpawnEnemies ? Enc.EncounterState.Active : Enc.EncounterState.Completed, encounter.eEncounterState);
            Assert.Empty(m_liErrors);
        }

        // Job 5 in the boss room (two bosses with the volume modifier), with the boss health and its volume offset.
        [Fact]
        public void DuringTheBossFightTheSectionFollowsItsEntities()
        {
            DungeonDifficultyHandler.Instance.bToggleModifier(DungeonModifier.Volume);
            m_world.EnterDungeon("1234", true);
            Spawn section = Fight(Dir.North);
            // The section's variable reports whether both bosses are alive.
            var bothAlive = (BoolVariable_SO)Get(section, "m_bothBossesAlive");
            List<Entity> liBosses = section.liSpawnedBossEntities.ToList();
            Entity minion = Summon(section, "Bat");

            // Each boss's maximum health is the sum of the three terms this test expects.
            Assert.All(liBosses, x => Assert.Equal(100f + 50f + 25f, x.DataSheetInstance.fMaxHealth));
            Assert.True(bothAlive.RuntimeValue);
            Assert.Equal(liBosses.Append(minion), section.liSpawnedEntities);

            // Leaving the room's environment scene freezes and hides the section's entities, entering restores them.
            foreach (bool bLoaded in new[] { false, true })
            {
                // First the player walks south out of the north room, then back north from the
                // entry room.
                Walk(Room(bLoaded ? null : Dir.North), bLoaded ? Dir.North : Dir.South);
                Assert.All(section.liSpawnedEntities, x => Assert.True(x.bSceneOfEntityLoaded == bLoaded && x.eRigidbodyConstraints.HasFlag(RigidbodyConstraints.FreezePositionY) != bLoaded
                    && x.bTryGetSubComponent(out EntityAIAgent agent) && agent.m_bLocalAIEnabled == bLoaded));
            }

            minion.DestroyEntity(s_destroyData, false);
            // Destroying a summon leaves the flag set; destroying a boss clears it, and the
            // destroyed ones leave the section's list.
            Assert.True(bothAlive.RuntimeValue);
            liBosses[0].DestroyEntity(s_destroyData, false);
            Assert.False(bothAlive.RuntimeValue);
            Assert.Equal(new[] { liBosses[1] }, section.liSpawnedEntities);

            // A boss turned companion leaves the section's, the encounter's and the room's entity
            // lists.
            liBosses[1].BecomeCompanion();
            Assert.True(section.liSpawnedEntities.Count == 0 && !EncounterOf(section).liEntities.Contains(liBosses[1])
                && !((List<Entity>)Get(Room(Dir.North), "m_liRoomEntities")).Contains(liBosses[1]));

            // Counting all the section's entities, a summon defeated last completes the fight.
            Set(EncounterOf(section).liConditions[0], "m_bBossesOnly", false);
            Defeat(Summon(section, "Bat"));
            Assert.Equal(Enc.EncounterState.Completed, EncounterOf(section).eEncounterState);
            Assert.Empty(m_liErrors);
        }

        // Job 6 with a boss: bosses-only completion spawns the waiting secret reward; both copiers; culling.
        [Fact]
        public void DefeatingTheBossCompletesTheEncounterAndTheSectionCopiesAndCulls()
        {
            ExtendEntryScene(m_world);
            Amounts("m_secretRewards", 20, 20);
            m_world.EnterDungeon("1234");
            List<Spawn> liSections = InScene<Spawn>();
            // Index 0 is the Boss section, index 1 the Secret section, given the name order.
            m_world.PlayerEnters(EncounterOf(liSections[0]));
            Entity boss = liSections[0].liSpawnedBossEntities.Single();
            Entity minion = Summon(liSections[0], "Bat"), companion = Summon(liSections[0], "Slime"), living = Summon(liSections[0], "Wisp");
            minion.transform.position = new Vector3(7, 0, 7);
            InScene<SingleEntitySpawner>()[0].SpawnedEntity.transform.position = new Vector3(3, 0, 3);

            Defeat(boss);
            Assert.Equal(Enc.EncounterState.Completed, EncounterOf(liSections[0]).eEncounterState);
            // Completing the boss encounter spawns the waiting secret reward from its selection.
            Assert.Equal(liSections[1].liSelectedEntities, liSections[1].liSpawnedEntities.Select(x => x.DataSheet));
            Defeat(minion);
            // Each copier takes the position of its target: the summoned minion for the section,
            // the spawned barrel for the spawner.
            InScene<CopyBossEntityPosition>().ForEach(x => x.CopyPosition());
            Assert.Equal(new[] { new Vector3(7, 0, 7), new Vector3(3, 0, 3) }, InScene<CopyBossEntityPosition>().Select(x => x.transform.position));

            companion.BecomeCompanion();
            m_world.Player.AddEffectGroup(new EntityEffectGroup("Curse", boss));
            AbilityAreaManager.Instance.RegisterAbilityArea(boss, new GameObject("BossArea"));
            // Culling removes the boss's effect groups on the player and its ability areas; of the
            // summons only the living one is destroyed.
            liSections[0].CullSpawnedEntities();
            Assert.True(m_world.Player.liEffectGroups.Count + AbilityAreaManager.Instance.liAbilityAreas.Count == 0);
            Assert.True(boss != null && minion != null && companion != null && living == null);
            Assert.Empty(m_liErrors);
        }

        // Harmless mistakes: a section whose pool fits no entity; more entities than spawn points.
        [Fact]
        public void HarmlessMistakesLogTheirErrorAndSpawnNothingMore()
        {
            // A challenge budget of 3 fits no pool entry, while 100 selects more room entities
            // than there are spawn points.
            Set(m_world.FloorData, "m_iChallengeRoomPowerValue", 3);
            Set(m_world.FloorData, "m_iRoomPowerValue", 100);
            m_world.EnterDungeon("1234");

            // The east room still spawns four entities; the rest are logged as failures.
            Assert.Equal(4, Fight(Dir.East).liSpawnedEntities.Count);
            Assert.Empty(Sections(SType.ChallengeEnemySpawn).SelectMany(x => x.liSelectedEntities));
            Assert.Contains(m_liErrors, x => x.StartsWith("Could not find any spawn points"));
            Assert.Contains(m_liErrors, x => x.Contains("was not able to spawn entity"));
        }
    }
}
