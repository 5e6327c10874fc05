// The start's world: plays Unity's part for the dungeon system (DESIGN.md "The start"). It runs the stand-in start-up,
// builds a persistent scene with the game's managers and one player, and puts a small floor into the Addressables
// catalog, built in code (engine scenes are not written). The tests build their floor with this same code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using DG.Tweening;
using ELLEDEX.Audio;
using ELLEDEX.AbilityArea;
using ELLEDEX.Challenges;
using ELLEDEX.Database;
using ELLEDEX.DataConditions;
using ELLEDEX.DropFramework;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Encounter;
using ELLEDEX.Encounter.DataConditions;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.Environment;
using ELLEDEX.GameConstants;
using ELLEDEX.GameState;
using ELLEDEX.LineOfSight;
using ELLEDEX.Loca;
using ELLEDEX.LostSchoolmates;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SaveLoad;
using ELLEDEX.SceneManagement;
using ELLEDEX.Shop;
using ELLEDEX.StatTrackingSystem;
using ELLEDEX.TaskSystem;
using ELLEDEX.World;
using LB_Utility.Unity.EventManager;
using LB_Utility.Unity.ScriptableObjectVariables;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace ELLEDEX.DungeonHost
{
    /// <summary>
    /// Create is the only way to get an instance: it resets the engine and the game's statics, then
    /// runs BuildFloor before BuildPersistentScene. The public dictionaries and lists below fill up
    /// as assets are made, keyed by the short names this class uses, such as "Slime", "Cave" or
    /// "Slot_A1".
    /// </summary>
    public class DungeonHostWorld
    {
        /// <summary>
        /// FloorData is registered in the catalog under this key, and the generation constants
        /// point both the intro floor and the default floor at it, so every run loads this one
        /// floor.
        /// </summary>
        public const string c_strFloorGuid = "floor-crypt";
        /// <summary>
        /// The reference in the generation constants and the milestone asset registered in
        /// BuildGenerationConstants share this key, so the reference resolves to that asset.
        /// </summary>
        public const string c_strTutorialMilestoneGuid = "milestone-tutorial-completed";
        /// <summary>
        /// BuildFloorCoreScene reads indices 0 to 3 for the four unlocked-faction references, so
        /// the array needs at least four entries.
        /// </summary>
        public static readonly string[] s_arFactionMilestoneGuids = { "milestone-faction-1", "milestone-faction-2", "milestone-faction-3", "milestone-faction-4" };

        /// <summary>
        /// Null until the first Create in the process takes the snapshot; every later Create
        /// restores the statics from it.
        /// </summary>
        private static Dictionary<FieldInfo, object> s_dictStaticSnapshot;

        public Scene PersistentScene { get; private set; }
        public Entity Player { get; private set; }
        public Collider PlayerCollider { get; private set; }
        public DungeonFloorData FloorData { get; private set; }
        public AssetReferenceSceneAsset FloorCoreScene { get; private set; }
        /// <summary>
        /// Sheet replaces any entry with the same name. Pool and BuildEncounterScene throw
        /// KeyNotFoundException for a name that is not here yet.
        /// </summary>
        public Dictionary<string, EntityDataSheet> dictSheets { get; } = new Dictionary<string, EntityDataSheet>();
        /// <summary>
        /// Room fills this while BuildFloor runs; ForceRoom reads it when the forced layout scene
        /// is built.
        /// </summary>
        public Dictionary<string, DungeonRoomData> dictRooms { get; } = new Dictionary<string, DungeonRoomData>();
        /// <summary>
        /// Filled only when a layout scene is actually built. Layouts reuse slot names such as
        /// "Slot_Entry", so the layout built last owns those entries.
        /// </summary>
        public Dictionary<string, DungeonRoomSlot> dictSlots { get; } = new Dictionary<string, DungeonRoomSlot>();
        public List<LostSchoolmate_SO> liSchoolmates { get; } = new List<LostSchoolmate_SO>();
        public string strLayoutGuid { get; private set; }
        public string strForcedRoomsLayoutGuid { get; private set; }
        public string strLightingSceneGuid { get; private set; }
        /// <summary>
        /// strLatestGenerationDataFile looks for its files under this path.
        /// </summary>
        public string strPersistentDataPath { get; private set; }

        #region Start-up

        // A fresh engine (as Unity's domain reload on entering play mode), the catalog and the persistent scene.
        public static DungeonHostWorld Create(string _strPersistentDataPath)
        {
            // The engine is reset before the statics pass. On the first call, RestoreStatics also
            // initializes the engine with the game assembly.
            EngineHost.Reset();
            RestoreStatics();

            // Set before any manager exists. CreateDirectory does nothing if the folder is already
            // there.
            Application.persistentDataPath = _strPersistentDataPath;
            Directory.CreateDirectory(_strPersistentDataPath);

            var world = new DungeonHostWorld { strPersistentDataPath = _strPersistentDataPath };
            // BuildFloor only registers assets and scene builders. Slot reads
            // GameConstants.Instance, which BuildPersistentScene creates after this, so no layout
            // builder may run before that call.
            world.BuildFloor();
            world.BuildPersistentScene();
            return world;
        }

        // The game's statics start as the assembly declares them, in each world.
        private static void RestoreStatics()
        {
            // Every static field to snapshot is found through the assembly that holds
            // DungeonGenerationManager.
            Assembly gameAssembly = typeof(DungeonGenerationManager).Assembly;

            // On the first call the values are only recorded, and nothing is written back. On
            // later calls the snapshot is written back.
            if (s_dictStaticSnapshot == null)
            {
                EngineHost.Initialize(gameAssembly);
                s_dictStaticSnapshot = new Dictionary<FieldInfo, object>();

                // Open generic types are skipped because their static fields cannot be read
                // without type arguments.
                foreach (Type type in gameAssembly.GetTypes().Where(x => !x.ContainsGenericParameters))
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Constants are skipped because reflection cannot set a literal field.
                        if (!field.IsLiteral)
                        {
                            // Plain objects are copied when recorded as well, so the running game
                            // never mutates the instance kept in the snapshot.
                            s_dictStaticSnapshot[field] = CopyIfPlain(field.GetValue(null), field);
                        }
                    }
                }

                return;
            }

            foreach (KeyValuePair<FieldInfo, object> entry in s_dictStaticSnapshot)
            {
                object value = entry.Value;

                // For a collection, the instance now in the field is kept and emptied through a
                // public parameterless Clear, if it has one. The snapshot's contents are not put
                // back. Only when the field is null does the snapshot's own collection go back in.
                if (value is IEnumerable && !(value is string) && !(value is Delegate))
                {
                    object current = entry.Key.GetValue(null);
                    current?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(current, null);
                    value = current ?? value;
                }

                // Readonly fields are never written back. A readonly collection was still emptied
                // in place above, but a readonly plain object keeps whatever state the last run
                // left in it.
                if (!entry.Key.IsInitOnly)
                {
                    // A plain object gets a new member-wise copy on every restore, so the snapshot
                    // instance stays as it was first read.
                    entry.Key.SetValue(null, CopyIfPlain(value, entry.Key));
                }
            }
        }

        // A plain object held in a static (a clock, teleport data) starts fresh in each world: a member-wise copy.
        private static object CopyIfPlain(object _value, FieldInfo _field)
        {
            // Null, value types, strings, delegates, collections, engine objects and anything in a
            // readonly field pass through unchanged. Only the remaining reference objects are
            // copied.
            bool bPlain = _value != null && !_field.IsInitOnly && !_value.GetType().IsValueType && !(_value is string)
                && !(_value is Delegate) && !(_value is IEnumerable) && !(_value is UnityEngine.Object);
            // The copy is shallow: any objects the copy refers to are shared with the snapshot.
            return bPlain ? s_memberwiseClone.Invoke(_value, null) : _value;
        }

        /// <summary>
        /// MemberwiseClone is protected on object, so it is fetched through reflection with
        /// NonPublic.
        /// </summary>
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private void BuildPersistentScene()
        {
            // The day lighting scene is registered with DaytimeManager and added to the persistent
            // list before the persistent scene is created.
            Scene lightingScene = SceneManager.CreateScene("Lighting_Day");
            DaytimeManager.RegisterLightingScene(lightingScene);
            UnitySceneManager.AddPersistentScene(lightingScene);

            PersistentScene = SceneManager.CreateScene("Persistent");
            // The persistent scene is made active so the GameObjects created in the block below
            // are placed in it.
            SceneManager.SetActiveScene(PersistentScene);

            EngineHost.BuildHeld(() =>
            {
                // One event manager is created for each event type, each on its own GameObject.
                Manager<UnityEventManager<DungeonEvent>>();
                Manager<UnityEventManager<EncounterEvent>>();
                Manager<UnityEventManager<EntityEvent>>();
                Manager<UnityEventManager<PlayerEvent>>();
                Manager<UnityEventManager<GeneralGameEvent>>();

                // Both constant blocks are filled right after GameConstants is added. Slot later
                // takes the shared map material from GameConstants.Instance.MapMarkerConstants.
                GameConstants.GameConstants constants = Manager<GameConstants.GameConstants>();
                Set(constants, "m_mapMarkerConstants", BuildMapMarkerConstants());
                Set(constants, "m_dungeonGenerationConstants", BuildGenerationConstants());

                Manager<RandomSeedManager>();
                Manager<UnitySceneManager>();
                Manager<SaveLoadManager>();
                Manager<EntityManager>();
                Manager<EntityPossessionManager>();
                Manager<DropManager>();
                Manager<ShopManager>();
                Manager<StatTracker>();
                Manager<ChallengeManager>();
                Manager<DungeonDifficultyHandler>();
                Manager<LineOfSightManager>();
                Manager<AbilityAreaManager>();
                // The audio manager's serialized default snapshot is set to a new named snapshot.
                Set(Manager<AudioManager>(), "m_defaultAudioSnapshot", Named(new UnityEngine.Audio.AudioMixerSnapshot(), "Snapshot"));

                var goPlayer = new GameObject("Player");
                Player = goPlayer.AddComponent<Entity>();
                // Sheet also adds "Player" to dictSheets, with power 0 and the Player affiliation.
                Set(Player, "m_dataSheet", Sheet("Player", 0, EntityDataEnums.Affiliation.Player));
                // This collider is kept in PlayerCollider so PlayerEnters can hand it to triggers.
                PlayerCollider = goPlayer.AddComponent<Collider>();
                goPlayer.AddComponent<PlayerEntityController>();
            });

            // The persistent scene is added to the persistent list only after everything inside it
            // is built.
            UnitySceneManager.AddPersistentScene(PersistentScene);
        }

        /// <summary>
        /// Each manager gets its own GameObject named after its type, for example
        /// "SaveLoadManager".
        /// </summary>
        private static T Manager<T>() where T : MonoBehaviour
        {
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }

        private MapMarkerConstants BuildMapMarkerConstants()
        {
            var constants = new MapMarkerConstants();
            // Every slot's connection LineRenderer later shares this material.
            Set(constants, "m_defaultMapMaterial", new Material(Shader.Find("Map/Default")));

            // The marker list's element type is read from the list's own generic argument. The
            // field must already hold a generic list, and Activator needs a parameterless
            // constructor on that type.
            var liMarkers = (IList)Get(constants, "m_liMapMarkerData");
            Type markerType = liMarkers.GetType().GetGenericArguments()[0];

            // Three markers get render priorities 2, 1 and 0, each with a sprite named "Icon_"
            // plus its type, for example "Icon_LostSchoolmate".
            foreach ((MapMarkerType eType, int iPriority) in new[] { (MapMarkerType.LostSchoolmate, 2), (MapMarkerType.LostSchoolmate_Final, 1), (MapMarkerType.eUndiscoveredContent, 0) })
            {
                object marker = Activator.CreateInstance(markerType);
                Set(marker, "m_eMapMarkerType", eType);
                Set(marker, "m_mapIcon", Named(new Sprite(), "Icon_" + eType));
                Set(marker, "m_iRenderPriority", iPriority);
                liMarkers.Add(marker);
            }

            return constants;
        }

        private DungeonGenerationConstants BuildGenerationConstants()
        {
            var constants = new DungeonGenerationConstants();
            Set(constants, "m_tutorialCompletedMilestone", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(c_strTutorialMilestoneGuid));
            ProgressionMilestoneBase_SO tutorialCompleted = Named(ScriptableObject.CreateInstance<ProgressionMilestoneBase_SO>(), "TutorialCompleted");
            tutorialCompleted.strGuid = c_strTutorialMilestoneGuid;
            // The asset's strGuid, the catalog key and the reference above all use
            // c_strTutorialMilestoneGuid.
            AddressablesCatalog.RegisterAsset(c_strTutorialMilestoneGuid, tutorialCompleted);
            // Both floor references use c_strFloorGuid, which BuildFloor registered earlier in
            // Create.
            Set(constants, "m_introDungeonFloorData", new AssetReference(c_strFloorGuid));
            Set(constants, "m_defaultDungeonFloorData", new AssetReference(c_strFloorGuid));
            Set(constants, "m_dungeonRunsStartedStatSO", Named(ScriptableObject.CreateInstance<GameplayStat_SO>(), "DungeonRunsStarted"));
            return constants;
        }

        #endregion

        #region Running it

        // Enters the dungeon as the game does (the enter-dungeon game event) and steps frames until the floor has started.
        public void EnterDungeon(string _strSeed, bool _bDungeonModifierActive = false)
        {
            // The forcing flag and the seed are both set before the event fires. The flag stays
            // true after this method returns.
            RandomSeedManager.s_bForcingSeed = true;
            RandomSeedManager.Instance.SetCurrentSeed(_strSeed);

            var enterEvent = new EnterDungeonGameEvent();
            Set(enterEvent, "m_bDungeonModifierActive", _bDungeonModifierActive);
            // The event is activated with the player's GameObject and null as the second argument.
            enterEvent.OnActivation(Player.gameObject, null);

            // StepUntil stops after at most its default of 600 frames and does not throw if
            // generation never finishes. Three more frames are then stepped either way.
            StepUntil(() => !DungeonGenerationManager.s_bGeneratingDungeon);
            StepFrames(3);
        }

        public static void StepFrames(int _iFrames)
        {
            // A count of zero or less steps no frames.
            for (int i = 0; i < _iFrames; i++)
            {
                EngineHost.StepFrame();
            }
        }

        public static void StepUntil(Func<bool> _condition, int _iMaxFrames = 600)
        {
            // The condition is tested before each frame, so a condition that is already true steps
            // nothing. When the limit is reached, the loop just ends, and the caller has to check
            // the state itself.
            for (int i = 0; i < _iMaxFrames && !_condition(); i++)
            {
                EngineHost.StepFrame();
            }
        }

        // A player walks into a trigger (portal, end portal, encounter), as the engine's physics would report it.
        public void PlayerEnters(Component _trigger)
        {
            // SendMessage calls OnTriggerEnter, with the player's collider as the argument, on
            // every component of the trigger's GameObject that defines it. Three frames follow so
            // the reaction can run.
            _trigger.gameObject.SendMessage("OnTriggerEnter", PlayerCollider);
            StepFrames(3);
        }

        public string strLatestGenerationDataFile()
        {
            // Returns the full path of the newest "DungeonGenerationData-*" file in the
            // GenerationData folder, or null when the folder is missing or holds no match. Files
            // with equal write times are ordered by name, so the last name wins.
            string strFolder = Path.Combine(strPersistentDataPath, "GenerationData");
            return Directory.Exists(strFolder)
                ? new DirectoryInfo(strFolder).GetFiles("DungeonGenerationData-*").OrderBy(x => x.LastWriteTimeUtc).ThenBy(x => x.Name).LastOrDefault()?.FullName
                : null;
        }

        #endregion

        #region The floor

        /// <summary>
        /// These entries form the slot grid: x grows eastward and y southward, and Slot places each
        /// slot at (x*10, 0, -y*10). For example, Slot_A2 at (1,1) sits at (10,0,-10).
        /// </summary>
        private static readonly (string strSlot, DungeonRoom.DungeonRoomType eRoomType, DungeonRoom.DungeonEncounterType eEncounter, int x, int y)[] s_arSlots =
        {
            ("Slot_Entry", DungeonRoom.DungeonRoomType.Entry, DungeonRoom.DungeonEncounterType.Normal, 0, 2),
            ("Slot_A1", DungeonRoom.DungeonRoomType.A, DungeonRoom.DungeonEncounterType.Normal, 1, 2),
            ("Slot_A2", DungeonRoom.DungeonRoomType.A, DungeonRoom.DungeonEncounterType.Normal, 1, 1),
            ("Slot_A3", DungeonRoom.DungeonRoomType.A, DungeonRoom.DungeonEncounterType.DeadEnd, 0, 1),
            ("Slot_B1", DungeonRoom.DungeonRoomType.B, DungeonRoom.DungeonEncounterType.Shop, 2, 1),
            ("Slot_B2", DungeonRoom.DungeonRoomType.B, DungeonRoom.DungeonEncounterType.Event, 2, 2),
            ("Slot_B3", DungeonRoom.DungeonRoomType.B, DungeonRoom.DungeonEncounterType.Normal, 1, 3),
            ("Slot_C1", DungeonRoom.DungeonRoomType.C, DungeonRoom.DungeonEncounterType.Challenge, 3, 1),
            ("Slot_C2", DungeonRoom.DungeonRoomType.C, DungeonRoom.DungeonEncounterType.Special, 3, 2),
            ("Slot_C3", DungeonRoom.DungeonRoomType.C, DungeonRoom.DungeonEncounterType.Normal, 2, 3),
            ("Slot_Exit", DungeonRoom.DungeonRoomType.Exit, DungeonRoom.DungeonEncounterType.Normal, 2, 0),
        };

        private void BuildFloor()
        {
            // Sheets are built first because every Pool call below looks its names up in
            // dictSheets.
            BuildSheets();

            FloorData = ScriptableObject.CreateInstance<DungeonFloorData>();
            FloorData.name = "FloorData_Crypt";
            FloorData.strGuid = c_strFloorGuid;
            // FloorData is registered under c_strFloorGuid so the references in the generation
            // constants resolve to this asset.
            AddressablesCatalog.RegisterAsset(c_strFloorGuid, FloorData);

            Set(FloorData, "m_name", new CustomLocalizedString("The Crypt"));
            Set(FloorData, "m_eLostSchoolmatesDatabaseType", ScriptableObjectDatabaseType.LostSchoolmates);
            Set(FloorData, "m_goldHoarderMilestone", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>("milestone-gold-hoarder"));

            // Each int field is set by name; a misspelt name throws MissingFieldException from
            // Field.
            foreach ((string strField, int iValue) in new[] { ("m_iRoomPowerValue", 6), ("m_iChallengeRoomPowerValue", 8), ("m_iVolumeModifierRoomPowerValue", 9),
                ("m_iVolumeModifierChallengeRoomPowerValue", 12), ("m_iCoopRoomPowerValue", 8), ("m_iCoopChallengeRoomPowerValue", 10),
                ("m_iCoopVolumeModifierRoomPowerValue", 12), ("m_iCoopVolumeModifierChallengeRoomPowerValue", 15), ("m_iBossPowerValue", 10),
                ("m_iBossModifierPowerValue", 20), ("m_iTierModifier", 1), ("m_iChallengeRoomTierModifier", 2), ("m_iChampionTierModifier", 4),
                ("m_iGoalEncounterAmount", 1), ("m_iShopEncounterAmount", 1), ("m_iEventEncounterAmount", 2), ("m_iChallengeEncounterAmount", 1) })
            {
                Set(FloorData, strField, iValue);
            }

            Set(FloorData, "m_fBossBaseHealthModifier", 50f);
            Set(FloorData, "m_fBossBaseHealthVolumeModifier", 25f);

            // Every name here must be a sheet that BuildSheets made. For example, Pool("Slime",
            // "Bat") gives two entries, each spawning 1 to 2.
            Set(FloorData, "m_roomTypeABaseEnemies", Pool("Slime", "Bat"));
            Set(FloorData, "m_roomTypeAVarietyEnemies", Pool("Wisp"));
            Set(FloorData, "m_roomTypeAChampionEnemies", Pool("KingSlime"));
            Set(FloorData, "m_roomTypeBBaseEnemies", Pool("Goblin", "Archer"));
            Set(FloorData, "m_roomTypeBVarietyEnemies", Pool("Shaman"));
            Set(FloorData, "m_roomTypeBChampionEnemies", Pool("Warlord"));
            Set(FloorData, "m_roomTypeCBaseEnemies", Pool("Golem", "Mage"));
            Set(FloorData, "m_roomTypeCVarietyEnemies", Pool("Gargoyle"));
            Set(FloorData, "m_roomTypeCChampionEnemies", Pool("Titan"));
            Set(FloorData, "m_challengeBaseEnemies", Pool("Elite"));
            Set(FloorData, "m_challengeVarietyEnemies", Pool("Assassin"));
            Set(FloorData, "m_challengeChampionEnemies", Pool("Juggernaut"));
            Set(FloorData, "m_bossEnemies", Pool("Dragon", "Lich"));
            Set(FloorData, "m_varietyBossEnemies", Pool("Hydra"));
            Set(FloorData, "m_explorationRewards", Pool("Chest"));
            Set(FloorData, "m_goldHoarderPool", Pool("GoldHoarder"));
            Set(FloorData, "m_gameplayProps", Pool("Barrel"));
            Set(FloorData, "m_secretRewards", Pool("SecretChest"));

            // Each challenge entry gets its own pool of two bare tasks plus an empty drop table.
            Set(FloorData, "m_combatChallenges", ChallengeEntry("Combat", "SlayTheElites", "Untouchable"));
            Set(FloorData, "m_explorationChallenges", ChallengeEntry("Exploration", "OpenAllChests", "FindTheSecret"));
            Set(FloorData, "m_lostSchoolmatesDropTable", new DropTable());
            Set(FloorData, "m_finalSchoolmateDropTable", new DropTable());
            Set(FloorData, "m_bonusChallengeReward", new DropTable());

            // The lambda reads NextFloorScene when the scene is built, not now. A call to
            // AddNextFloor after Create still takes effect, as long as it comes before the core
            // scene loads.
            FloorCoreScene = SceneAsset("FloorCore", () => BuildFloorCoreScene(NextFloorScene));
            Set(FloorData, "m_floorCoreScene", FloorCoreScene);

            strLayoutGuid = "Layout_Crypt";
            // One builder serves both layouts; its flag chooses between all slots and only the
            // forced ones.
            AddressablesCatalog.RegisterScene(strLayoutGuid, strLayoutGuid, () => BuildLayoutScene(false));
            strForcedRoomsLayoutGuid = "Layout_CryptForced";
            AddressablesCatalog.RegisterScene(strForcedRoomsLayoutGuid, strForcedRoomsLayoutGuid, () => BuildLayoutScene(true));
            strLightingSceneGuid = "Lighting_Night";
            // The night lighting scene holds a single empty object.
            AddressablesCatalog.RegisterScene(strLightingSceneGuid, strLightingSceneGuid, () => new GameObject("Night Light"));

            Set(FloorData, "m_arRandomLayoutScenes", new[] { new AssetReferenceSceneAsset(strLayoutGuid) });
            Set(FloorData, "m_arForcableLayoutScenes", new[] { new AssetReferenceSceneAsset(strForcedRoomsLayoutGuid) });
            Set(FloorData, "m_bossOnlyLayout", SceneAsset("Layout_BossOnly", BuildBossOnlyLayoutScene));
            Set(FloorData, "m_arFloorLightingScenes", new[] { new AssetReferenceSceneAsset(strLightingSceneGuid) });

            // Rooms are created in argument order, which fixes their blockout indices: Entry 0,
            // Exit 1, Cave 2, Crypt 3, and so on up to Vault 11.
            RoomList("m_entryRoomsList", Room("Entry", _bCalm: true));
            RoomList("m_exitRoomsList", Room("Exit", _bCalm: true, _bSchoolmate: true));
            RoomList("m_roomsListA", Room("Cave"), Room("Crypt", _bGoal: true), Room("Grotto"), Room("Hall", _bEvent: true));
            RoomList("m_roomsListB", Room("Bridge", _bShop: true), Room("Garden", _bEvent: true), Room("Tower"));
            RoomList("m_roomsListC", Room("Forge", _bChallenge: true), Room("Library", _bEvent: true), Room("Vault"));

            // Three schoolmates go into the database whose type was set in
            // m_eLostSchoolmatesDatabaseType above.
            BuildSchoolmates();
        }

        private void BuildSheets()
        {
            // The eighteen enemy sheets, named exactly as the pools above use them, each with its
            // power value.
            foreach ((string strName, int iPower) in new[] { ("Slime", 2), ("Bat", 3), ("Wisp", 2), ("KingSlime", 5), ("Goblin", 3), ("Archer", 4),
                ("Shaman", 3), ("Warlord", 6), ("Golem", 5), ("Mage", 4), ("Gargoyle", 4), ("Titan", 6), ("Elite", 4), ("Assassin", 4),
                ("Juggernaut", 8), ("Dragon", 10), ("Lich", 10), ("Hydra", 10) })
            {
                Sheet(strName, iPower, EntityDataEnums.Affiliation.Enemy);
            }

            // Neutral sheets at power 0: the pool entries, plus Merchant and Fortuneteller, which
            // the shop and event encounters spawn.
            foreach (string strName in new[] { "Chest", "GoldHoarder", "Barrel", "SecretChest", "Merchant", "Fortuneteller" })
            {
                Sheet(strName, 0, EntityDataEnums.Affiliation.Neutral);
            }
        }

        public EntityDataSheet Sheet(string _strName, int _iPowerValue, EntityDataEnums.Affiliation _eAffiliation)
        {
            EntityDataSheet sheet = Named(ScriptableObject.CreateInstance<EntityDataSheet>(), "Sheet_" + _strName);
            Set(sheet, "m_strDebugName", _strName);
            // The guid is built from the lower-cased name; "KingSlime" gives "sheet-kingslime".
            Set(sheet, "m_strGuid", "sheet-" + _strName.ToLowerInvariant());
            Set(sheet, "m_iPowerValue", _iPowerValue);
            Set(sheet, "m_eAffiliation", _eAffiliation);
            // Reusing a name replaces the dictionary entry, but the earlier asset is not
            // destroyed.
            dictSheets[_strName] = sheet;
            return sheet;
        }

        private EntityDataSheetPool Pool(params string[] _arSheets)
        {
            var pool = new EntityDataSheetPool();
            // The cast requires the pool's constructor to have created the entry list.
            var liEntries = (List<CountedDataSheetPoolEntry>)Get(pool, "m_liDataSheetPoolEntries");

            foreach (string strSheet in _arSheets)
            {
                var entry = new CountedDataSheetPoolEntry();
                // An unknown sheet name throws KeyNotFoundException here.
                Set(entry, "m_entityDataSheet", dictSheets[strSheet]);
                Set(entry, "m_iMinAmount", 1);
                Set(entry, "m_iMaxAmount", 2);
                liEntries.Add(entry);
            }

            return pool;
        }

        private void RoomList(string _strField, params DungeonRoomData[] _arRooms)
        {
            // The floor's RoomDataLists object must already be in that field; only its inner list
            // is set here.
            var roomList = (RoomDataLists)Get(FloorData, _strField);
            // The list is replaced, not appended to, so a second call for the same field drops the
            // earlier rooms.
            Set(roomList, "m_liRoomsList", _arRooms.ToList());
        }

        private void BuildSchoolmates()
        {
            ScriptableObjectDatabase database = Named(ScriptableObject.CreateInstance<ScriptableObjectDatabase>(), "LostSchoolmatesDatabase");

            // One schoolmate per faction, F1 to F3.
            foreach ((string strName, LostSchoolmate_SO.Factions eFaction) in new[] { ("Ada", LostSchoolmate_SO.Factions.F1), ("Bo", LostSchoolmate_SO.Factions.F2), ("Cyd", LostSchoolmate_SO.Factions.F3) })
            {
                LostSchoolmate_SO schoolmate = Named(ScriptableObject.CreateInstance<LostSchoolmate_SO>(), "LostSchoolmate_" + strName);
                schoolmate.strGuid = "schoolmate-" + strName.ToLowerInvariant();
                Set(schoolmate, "m_eFaction", eFaction);
                database.AddScriptableObject(schoolmate);
                // Each schoolmate can be reached both through the database and by its own guid in
                // the catalog, for example "schoolmate-ada".
                AddressablesCatalog.RegisterAsset(schoolmate.strGuid, schoolmate);
                liSchoolmates.Add(schoolmate);
            }

            // The catalog key is built from the enum's name: "Database_" followed by
            // LostSchoolmates.
            AddressablesCatalog.RegisterAsset("Database_" + ScriptableObjectDatabaseType.LostSchoolmates, database);
        }

        /// <summary>
        /// Builds a core scene holding one DungeonGenerationManager wired to FloorData and to the
        /// given next floor scene. A null next scene means no further floor.
        /// </summary>
        private void BuildFloorCoreScene(AssetReferenceSceneAsset _nextFloorScene)
        {
            var goManager = new GameObject("DungeonGenerationManager");
            DungeonGenerationManager manager = goManager.AddComponent<DungeonGenerationManager>();
            Set(manager, "m_floorData", FloorData);
            Set(manager, "m_finalSchoolmateActive", Named(ScriptableObject.CreateInstance<BoolVariable_SO>(), "FinalSchoolmateActive"));
            Set(manager, "m_safetyNetMilestone", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>("milestone-safety-net"));
            // The four faction references take s_arFactionMilestoneGuids in order.
            Set(manager, "m_unlockedFactionOne", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(s_arFactionMilestoneGuids[0]));
            Set(manager, "m_unlockedFactionTwo", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(s_arFactionMilestoneGuids[1]));
            Set(manager, "m_unlockedFactionThree", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(s_arFactionMilestoneGuids[2]));
            Set(manager, "m_unlockedFactionFour", new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(s_arFactionMilestoneGuids[3]));
            Set(manager, "m_nextDungeonFloorScene", _nextFloorScene);
        }

        // Where a job needs a next floor: the core scene of this floor leads to a second core scene of the same floor.
        public AssetReferenceSceneAsset NextFloorScene { get; private set; }

        public void AddNextFloor()
        {
            // The second core scene passes null, so the chain ends after two floors. Calling this
            // again registers another builder under the same name.
            NextFloorScene = SceneAsset("FloorCore_Next", () => BuildFloorCoreScene(null));
        }

        private DungeonFloorChallengeEntry ChallengeEntry(string _strKind, params string[] _arTasks)
        {
            // The pool is named after its kind, for example "CombatChallengePool". Its
            // liFloorChallenges list must already exist.
            DungeonFloorChallengePool pool = Named(ScriptableObject.CreateInstance<DungeonFloorChallengePool>(), _strKind + "ChallengePool");

            foreach (string strTask in _arTasks)
            {
                var entry = new ChallengePoolEntryBase();
                // Each task is a bare TaskBase_SO named "Task_" plus the task, for example
                // "Task_Untouchable".
                Set(entry, "m_task", Named(ScriptableObject.CreateInstance<TaskBase_SO>(), "Task_" + strTask));
                pool.liFloorChallenges.Add(entry);
            }

            var challengeEntry = new DungeonFloorChallengeEntry();
            Set(challengeEntry, "m_ChallengePool", pool);
            Set(challengeEntry, "m_dropTable", new DropTable());
            return challengeEntry;
        }

        #endregion

        #region Layouts

        // The forced-rooms layout holds only the slots it forces, each with its room and encounter scene.
        private static readonly string[] s_arForcedSlots = { "Slot_Entry", "Slot_A1", "Slot_A2", "Slot_A3", "Slot_B1", "Slot_Exit" };

        private void BuildLayoutScene(bool _bForcedRooms)
        {
            var dictSlotObjects = new Dictionary<string, DungeonRoomSlot>();
            // With _bForcedRooms set, only the six slots of s_arForcedSlots are kept, in their
            // s_arSlots order.
            var liSlotInfos = s_arSlots.Where(x => !_bForcedRooms || s_arForcedSlots.Contains(x.strSlot)).ToList();

            foreach (var slotInfo in liSlotInfos)
            {
                // All slot objects are created first so the connecting pass can find neighbours in
                // any direction.
                dictSlotObjects[slotInfo.strSlot] = Slot(slotInfo.strSlot, slotInfo.eRoomType, slotInfo.eEncounter, slotInfo.x, slotInfo.y);
            }

            foreach (var slotInfo in liSlotInfos)
            {
                // Only the east and south neighbours are looked up, so each adjacent pair is
                // joined exactly once. For example, Slot_Entry (0,2) joins Slot_A1 (1,2) East to
                // West, and Slot_A2 (1,1) joins Slot_A1 (1,2) South to North.
                foreach (var neighbourInfo in liSlotInfos.Where(x => (x.x == slotInfo.x + 1 && x.y == slotInfo.y) || (x.x == slotInfo.x && x.y == slotInfo.y + 1)))
                {
                    bool bHorizontal = neighbourInfo.x == slotInfo.x + 1;
                    Connect(dictSlotObjects[slotInfo.strSlot], bHorizontal ? DungeonRoom.SlotOrientation.East : DungeonRoom.SlotOrientation.South,
                        dictSlotObjects[neighbourInfo.strSlot], bHorizontal ? DungeonRoom.SlotOrientation.West : DungeonRoom.SlotOrientation.North);
                }
            }

            // Each forced slot gets its room and that room's first encounter scene of the matching
            // kind. Index 0 only exists because Crypt is made with a goal encounter and Bridge
            // with a shop encounter.
            if (_bForcedRooms)
            {
                ForceRoom(dictSlotObjects["Slot_Entry"], "Entry", dictRooms["Entry"].liGenericEncounterDesignScenes[0]);
                ForceRoom(dictSlotObjects["Slot_A1"], "Cave", dictRooms["Cave"].liGenericEncounterDesignScenes[0]);
                ForceRoom(dictSlotObjects["Slot_A2"], "Grotto", dictRooms["Grotto"].liGenericEncounterDesignScenes[0]);
                ForceRoom(dictSlotObjects["Slot_A3"], "Crypt", dictRooms["Crypt"].liGoalEncounterDesignScenes[0]);
                ForceRoom(dictSlotObjects["Slot_B1"], "Bridge", dictRooms["Bridge"].liShopEncounterDesignScenes[0]);
                ForceRoom(dictSlotObjects["Slot_Exit"], "Exit", dictRooms["Exit"].liGenericEncounterDesignScenes[0]);
            }

            // All connections are made before Layout groups the slots.
            Layout(dictSlotObjects.Values, _bForcedRooms);

            // Slot names are shared across layouts, so whichever layout was built last owns these
            // entries.
            foreach (KeyValuePair<string, DungeonRoomSlot> slot in dictSlotObjects)
            {
                dictSlots[slot.Key] = slot.Value;
            }
        }

        // The floor's boss-only layout: the entry room joined to one goal room.
        private void BuildBossOnlyLayoutScene()
        {
            // The two slots sit at (0,0) and (1,0), so the entry slot's east side faces the boss
            // slot's west side.
            DungeonRoomSlot entry = Slot("Slot_Entry", DungeonRoom.DungeonRoomType.Entry, DungeonRoom.DungeonEncounterType.Normal, 0, 0);
            // The boss slot is typed as room A with a dead-end encounter.
            DungeonRoomSlot goal = Slot("Slot_Boss", DungeonRoom.DungeonRoomType.A, DungeonRoom.DungeonEncounterType.DeadEnd, 1, 0);
            Connect(entry, DungeonRoom.SlotOrientation.East, goal, DungeonRoom.SlotOrientation.West);
            Layout(new[] { entry, goal }, false);
            // This overwrites any Slot_Entry that a full layout left in dictSlots.
            dictSlots["Slot_Entry"] = entry;
            dictSlots["Slot_Boss"] = goal;
        }

        /// <summary>
        /// Groups the slots by room type, one DungeonFloorLayoutRoomData per type. The full layout
        /// gives Entry 1, A 3, B 3, C 3 and Exit 1; the forced layout gives Entry 1, A 3, B 1 and
        /// Exit 1.
        /// </summary>
        private static void Layout(IEnumerable<DungeonRoomSlot> _slots, bool _bForcedRooms)
        {
            var goLayout = new GameObject("FloorLayout");
            DungeonFloorLayout layout = goLayout.AddComponent<DungeonFloorLayout>();
            Set(layout, "m_bUsesForcedDungeonRooms", _bForcedRooms);
            var dictRoomTypeSlots = new Dictionary<DungeonRoom.DungeonRoomType, DungeonFloorLayoutRoomData>();

            foreach (DungeonRoomSlot slot in _slots)
            {
                // The first slot of a type creates its entry; later slots of that type are
                // appended in the order given.
                if (!dictRoomTypeSlots.TryGetValue(slot.eRoomType, out DungeonFloorLayoutRoomData roomData))
                {
                    roomData = new DungeonFloorLayoutRoomData();
                    dictRoomTypeSlots[slot.eRoomType] = roomData;
                }

                // liRoomSlots must be created by the DungeonFloorLayoutRoomData constructor.
                roomData.liRoomSlots.Add(slot);
            }

            Set(layout, "m_dictRoomTypeSlots", dictRoomTypeSlots);
        }

        private void ForceRoom(DungeonRoomSlot _slot, string _strRoom, EncounterSceneData _encounterScene)
        {
            // Both lookups happen when the layout scene is built, by which point BuildFloor has
            // filled dictRooms; an unknown name throws.
            Set(_slot, "m_forceRoomData", dictRooms[_strRoom]);
            Set(_slot, "m_forcedEncounterSceneData", _encounterScene);
        }

        private static DungeonRoomSlot Slot(string _strName, DungeonRoom.DungeonRoomType _eRoomType, DungeonRoom.DungeonEncounterType _eEncounterType, int _x, int _y)
        {
            var goSlot = new GameObject(_strName);
            // For example, Slot_Exit at (2,0) is placed at (20,0,0).
            goSlot.transform.position = new Vector3(_x * 10, 0, -_y * 10);
            goSlot.AddComponent<Collider>();

            GameObject goMinimap = Child(goSlot, "Minimap");
            GameObject goVisited = Child(goSlot, "MinimapVisited");
            GameObject goHighlight = Child(goSlot, "MinimapHighlight");
            MeshRenderer visitedRenderer = goVisited.AddComponent<MeshRenderer>();
            visitedRenderer.material = new Material(Shader.Find("Map/Room"));
            MeshRenderer highlightRenderer = goHighlight.AddComponent<MeshRenderer>();
            highlightRenderer.material = new Material(Shader.Find("Map/Highlight"));
            // All three minimap children start inactive.
            goMinimap.SetActive(false);
            goVisited.SetActive(false);
            goHighlight.SetActive(false);

            var liGridLayouts = new List<GameObject>();

            // Three grid children hold 1, 2 and 4 icon objects. The third grid takes 4 instead of
            // iLayout + 1, which would be 3.
            for (int iLayout = 0; iLayout < 3; iLayout++)
            {
                GameObject goGrid = Child(goSlot, "Grid" + (iLayout + 1));
                liGridLayouts.Add(goGrid);

                for (int iCell = 0; iCell < (iLayout == 2 ? 4 : iLayout + 1); iCell++)
                {
                    Child(goGrid, "Icon" + iCell).AddComponent<SpriteRenderer>();
                }
            }

            var connectionData = new DungeonRoomConnectionData();

            // One connection child is made per SlotOrientation value, each with a disabled
            // LineRenderer. Reading the shared material requires GameConstants.Instance to exist
            // already.
            foreach (DungeonRoom.SlotOrientation eOrientation in Enum.GetValues(typeof(DungeonRoom.SlotOrientation)))
            {
                GameObject goConnection = Child(goSlot, "Connection" + eOrientation);
                DungeonRoomConnectionSlot connectionSlot = goConnection.AddComponent<DungeonRoomConnectionSlot>();
                LineRenderer lineRenderer = goConnection.AddComponent<LineRenderer>();
                lineRenderer.enabled = false;
                lineRenderer.sharedMaterial = GameConstants.GameConstants.Instance.MapMarkerConstants.DefaultMapMaterial;
                Set(connectionSlot, "m_eSlotOrientation", eOrientation);
                Set(connectionSlot, "m_lineRenderer", lineRenderer);
                // The field name comes from the lower-cased orientation; East fills
                // "m_eastConnectionSlot". Every orientation value needs a matching field.
                Set(connectionData, "m_" + eOrientation.ToString().ToLowerInvariant() + "ConnectionSlot", connectionSlot);
            }

            // The slot component is added only after its children and connection data exist, and
            // then all its fields are set.
            DungeonRoomSlot slot = goSlot.AddComponent<DungeonRoomSlot>();
            Set(slot, "m_connectionData", connectionData);
            Set(slot, "m_eRoomType", _eRoomType);
            Set(slot, "m_eEncounterType", _eEncounterType);
            // Every slot uses its south side as the spawn point.
            Set(slot, "m_eSpawnPoint", DungeonRoom.SlotOrientation.South);
            Set(slot, "m_visitedMeshRenderer", visitedRenderer);
            Set(slot, "m_highlightMeshRenderer", highlightRenderer);
            Set(slot, "m_goRoomMinimap", goMinimap);
            Set(slot, "m_goRoomMinimapVisited", goVisited);
            Set(slot, "m_goRoomMinimapHighlight", goHighlight);
            Set(slot, "m_tweenHighlightAnimation", goHighlight.AddComponent<DOTweenAnimation>());
            Set(slot, "m_liGridLayouts", liGridLayouts);
            return slot;
        }

        private static void Connect(DungeonRoomSlot _a, DungeonRoom.SlotOrientation _eA, DungeonRoomSlot _b, DungeonRoom.SlotOrientation _eB)
        {
            DungeonRoomConnectionSlot slotA = _a.ConnectionData.GetSlotByOrientation(_eA);
            DungeonRoomConnectionSlot slotB = _b.ConnectionData.GetSlotByOrientation(_eB);
            // Each side's target is set to the other side, so the link holds in both directions.
            Set(slotA, "m_targetSlot", slotB);
            Set(slotB, "m_targetSlot", slotA);
        }

        #endregion

        #region Rooms

        // Every room has a generic encounter; entry and exit rooms (calm) hold no fight in it.
        private DungeonRoomData Room(string _strName, bool _bGoal = false, bool _bEvent = false, bool _bChallenge = false, bool _bShop = false, bool _bCalm = false, bool _bSchoolmate = false)
        {
            DungeonRoomData room = Named(ScriptableObject.CreateInstance<DungeonRoomData>(), "RoomData_" + _strName);
            // The index is read before the room is inserted, so the first room gets 0. A repeated
            // name would replace the dictionary entry but still take a new index.
            int iRoomIndex = dictRooms.Count;
            dictRooms[_strName] = room;

            // Scene names come from the room name, for example "Room_Cave_Blockout". The index is
            // captured now and used when the catalog builds the scene.
            Set(room, "m_levelBlockoutScene", SceneAsset($"Room_{_strName}_Blockout", () => BuildBlockoutScene(_strName, iRoomIndex)));
            Set(room, "m_staticEncounterScene", SceneAsset($"Room_{_strName}_StaticEncounter", () => BuildStaticEncounterScene(_bSchoolmate)));
            Set(room, "m_environmentAudioScene", SceneAsset($"Room_{_strName}_Audio", () => new GameObject("Ambience").AddComponent<AudioSource>()));
            Set(room, "m_staticEnvironmentScene", SceneAsset($"Room_{_strName}_Environment", () => new GameObject("Environment")));

            // Every room has a generic encounter. For calm rooms its section type is null, which
            // BuildEncounterScene turns into a scene with only the seed initializer.
            EncounterDesign(room, _strName, "Generic", true, _bCalm ? (DungeonRoomSpawnSection.SpawnSectionType?)null : DungeonRoomSpawnSection.SpawnSectionType.GenericEnemySpawn, null);
            // All five kinds are called so each m_bHas…Encounter flag is written, set to false
            // where the room lacks that kind.
            EncounterDesign(room, _strName, "Goal", _bGoal, DungeonRoomSpawnSection.SpawnSectionType.BossEntitySpawn, null);
            // Event and shop encounters spawn a room entity, the Fortuneteller or the Merchant
            // sheet, instead of enemies.
            EncounterDesign(room, _strName, "Event", _bEvent, DungeonRoomSpawnSection.SpawnSectionType.RoomEntitySpawn, "Fortuneteller");
            EncounterDesign(room, _strName, "Challenge", _bChallenge, DungeonRoomSpawnSection.SpawnSectionType.ChallengeEnemySpawn, null);
            EncounterDesign(room, _strName, "Shop", _bShop, DungeonRoomSpawnSection.SpawnSectionType.RoomEntitySpawn, "Merchant");
            return room;
        }

        /// <summary>
        /// The kind must match both "m_bHas{kind}Encounter" and "m_li{kind}EncounterDesignScenes";
        /// "Goal" gives m_bHasGoalEncounter and m_liGoalEncounterDesignScenes.
        /// </summary>
        public void EncounterDesign(DungeonRoomData _room, string _strRoom, string _strKind, bool _bHas, DungeonRoomSpawnSection.SpawnSectionType? _eSection, string _strRoomEntity)
        {
            Set(_room, $"m_bHas{_strKind}Encounter", _bHas);

            // When the room lacks the kind, only the flag is written and nothing is added to the
            // list.
            if (!_bHas)
            {
                return;
            }

            var encounterScene = new EncounterSceneData();
            // Two scenes are registered per encounter, for example "Room_Crypt_GoalEncounter" and
            // "Room_Crypt_GoalProps". The entry is appended, so repeated calls add more entries.
            Set(encounterScene, "m_encounterDesignScene", SceneAsset($"Room_{_strRoom}_{_strKind}Encounter", () => BuildEncounterScene(_eSection, _strRoomEntity)));
            Set(encounterScene, "m_environmentPropsScene", SceneAsset($"Room_{_strRoom}_{_strKind}Props", BuildPropsScene));
            ((List<EncounterSceneData>)Get(_room, $"m_li{_strKind}EncounterDesignScenes")).Add(encounterScene);
        }

        private static void BuildBlockoutScene(string _strRoom, int _iRoomIndex)
        {
            var goRoom = new GameObject("DungeonRoom_" + _strRoom);
            // Rooms are spaced 100 apart on x by index; Cave, index 2, sits at (200,0,0).
            goRoom.transform.position = new Vector3(_iRoomIndex * 100, 0, 0);
            DungeonRoom room = goRoom.AddComponent<DungeonRoom>();
            Set(room, "m_strDungeonRoomName", _strRoom);

            // For each orientation: a trigger-collider portal linked back to the room, plus spawn
            // data offset by 1 plus the orientation's integer value.
            foreach (DungeonRoom.SlotOrientation eOrientation in Enum.GetValues(typeof(DungeonRoom.SlotOrientation)))
            {
                GameObject goPortal = Child(goRoom, "Portal" + eOrientation);
                goPortal.AddComponent<Collider>().isTrigger = true;
                PlayerTeleportationTrigger portal = goPortal.AddComponent<PlayerTeleportationTrigger>();
                Set(portal, "m_dungeonRoom", room);
                Set(portal, "m_eOrientation", eOrientation);
                Set(room, "m_portal" + eOrientation, portal);
                Set(room, "m_spawnData" + eOrientation, SpawnData(goRoom, eOrientation.ToString(), 1 + (int)eOrientation));
            }

            // The teleport spawn data uses an offset of 5.
            Set(room, "m_spawnDataTeleport", SpawnData(goRoom, "Teleport", 5));
        }

        private static WorldRoomSpawnData SpawnData(GameObject _goRoom, string _strName, int _iOffset)
        {
            var spawnData = new WorldRoomSpawnData();
            // Four points share the x offset and take z from 0 to 3, in order: player 1, player
            // 1's companion, player 2, player 2's companion.
            spawnData.tPlayer1Spawn = SpawnPoint(_goRoom, _strName + "_P1", _iOffset, 0);
            spawnData.tPlayer1CompanionSpawn = SpawnPoint(_goRoom, _strName + "_P1Companion", _iOffset, 1);
            spawnData.tPlayer2Spawn = SpawnPoint(_goRoom, _strName + "_P2", _iOffset, 2);
            spawnData.tPlayer2CompanionSpawn = SpawnPoint(_goRoom, _strName + "_P2Companion", _iOffset, 3);
            return spawnData;
        }

        private static Transform SpawnPoint(GameObject _goParent, string _strName, int _x, int _z)
        {
            GameObject goPoint = Child(_goParent, _strName);
            // The position is the parent's position plus the offset. Cave's teleport P2 point, for
            // example, is (200,0,0) + (5,0,2) = (205,0,2).
            goPoint.transform.position = _goParent.transform.position + new Vector3(_x, 0, _z);
            return goPoint.transform;
        }

        private void BuildStaticEncounterScene(bool _bSchoolmate)
        {
            // Only the exit room is built with _bSchoolmate; every other room gets one empty
            // object.
            if (!_bSchoolmate)
            {
                new GameObject("StaticEncounter");
                return;
            }

            var goSchoolmate = new GameObject("LostSchoolmate");
            LostSchoolmate lostSchoolmate = goSchoolmate.AddComponent<LostSchoolmate>();
            // The spawner holds the schoolmate on the same object, and a milestone asset that is
            // created anew each time this scene is built.
            LostSchoolmateDungeonSpawner spawner = goSchoolmate.AddComponent<LostSchoolmateDungeonSpawner>();
            Set(spawner, "m_lostSchoolmate", lostSchoolmate);
            ProgressionMilestoneBase_SO rescued = Named(ScriptableObject.CreateInstance<ProgressionMilestoneBase_SO>(), "SchoolmateRescued");
            rescued.strGuid = "milestone-schoolmate-rescued";
            Set(spawner, "m_lostSchoolmateRescued", rescued);
        }

        // An encounter design scene: the encounter, its spawn section with spawn points, and the seed initializer
        // (entry and exit rooms have no fight: the initializer alone).
        private void BuildEncounterScene(DungeonRoomSpawnSection.SpawnSectionType? _eSection, string _strRoomEntity)
        {
            // A null section type means a calm room: the scene holds only a seed initializer.
            if (_eSection == null)
            {
                new GameObject("SeedInitializer").AddComponent<DungeonRoomSeedInitializer>();
                return;
            }

            var goEncounter = new GameObject("Encounter");
            goEncounter.AddComponent<Collider>().isTrigger = true;
            Encounter.Encounter encounter = goEncounter.AddComponent<Encounter.Encounter>();

            // The section gets four spawn points and is linked to this encounter.
            DungeonRoomSpawnSection section = Section("Section_" + _eSection, _eSection.Value, 4, encounter);

            // When the encounter spawns a room entity, the section's list is replaced by one entry
            // of that sheet, and no completion condition is added.
            if (_strRoomEntity != null)
            {
                var entry = new RoomEntitySpawnEntry();
                Set(entry, "m_dataSheet", dictSheets[_strRoomEntity]);
                Set(entry, "m_iAmount", 1);
                Set(section, "m_liRoomEntities", new List<RoomEntitySpawnEntry> { entry });
            }
            else
            {
                // In a fighting room, the encounter gets a condition that all entities of this
                // section are defeated, counting bosses only in a boss section.
                var condition = new AllEntitiesDefeatedCondition();
                Set(condition, "m_eTComparer", GenericDataConditionComparers.IsComparer.True);
                Set(condition, "m_eTCompareValue", section);
                Set(condition, "m_bBossesOnly", _eSection == DungeonRoomSpawnSection.SpawnSectionType.BossEntitySpawn);
                ((IList)Get(encounter, "m_liConditions")).Add(condition);
            }

            // Fighting encounter scenes also get a seed initializer, placed after the encounter
            // and its section.
            new GameObject("SeedInitializer").AddComponent<DungeonRoomSeedInitializer>();
        }

        // A props scene: sections shared across rooms (props, exploration rewards, a secret reward on completion).
        private void BuildPropsScene()
        {
            // The props sections have no encounter and get 3 prop points, 2 reward points and 1
            // secret point.
            Section("Section_Props", DungeonRoomSpawnSection.SpawnSectionType.GameplayPropSpawn, 3, null);
            Section("Section_Rewards", DungeonRoomSpawnSection.SpawnSectionType.ExplorationRewardSpawn, 2, null);
            DungeonRoomSpawnSection secret = Section("Section_Secret", DungeonRoomSpawnSection.SpawnSectionType.SecretRewardSpawn, 1, null);
            // The secret section spawns one reward.
            Set(secret, "m_iSecretRewardAmount", 1);
            new GameObject("SeedInitializer").AddComponent<DungeonRoomSeedInitializer>();
        }

        /// <summary>
        /// Each section gets its own new BoolVariable asset and a power value of 100 percent.
        /// </summary>
        private static DungeonRoomSpawnSection Section(string _strName, DungeonRoomSpawnSection.SpawnSectionType _eType, int _iSpawnPoints, Encounter.Encounter _encounter)
        {
            var goSection = new GameObject(_strName);

            for (int i = 0; i < _iSpawnPoints; i++)
            {
                // Spawn points are 2 apart on x; three points sit at x = 0, 2 and 4.
                Child(goSection, "SpawnPoint" + i).transform.position = new Vector3(i * 2, 0, 0);
            }

            DungeonRoomSpawnSection section = goSection.AddComponent<DungeonRoomSpawnSection>();
            Set(section, "m_eSpawnSectionType", _eType);
            Set(section, "m_iPowerValueInPercentage", 100);
            Set(section, "m_encounter", _encounter);
            Set(section, "m_bothBossesAlive", Named(ScriptableObject.CreateInstance<BoolVariable_SO>(), "BothBossesAlive"));
            return section;
        }

        #endregion

        #region Helpers

        private static AssetReferenceSceneAsset SceneAsset(string _strName, Action _build)
        {
            // The same string is both the catalog key and the scene name, and the returned
            // reference uses that key.
            AddressablesCatalog.RegisterScene(_strName, _strName, _build);
            return new AssetReferenceSceneAsset(_strName);
        }

        private static GameObject Child(GameObject _goParent, string _strName)
        {
            var goChild = new GameObject(_strName);
            // With worldPositionStays false, the new child keeps a zero local position, so it
            // starts at the parent's position.
            goChild.transform.SetParent(_goParent.transform, false);
            return goChild;
        }

        private static T Named<T>(T _object, string _strName) where T : UnityEngine.Object
        {
            // Returns the same object so calls can be nested inside field assignments.
            _object.name = _strName;
            return _object;
        }

        // Sets a serialized field as the editor would (private fields included, up the class chain).
        public static void Set(object _target, string _strField, object _value)
        {
            // Goes through Field, so private and base-class fields work. A value whose type does
            // not fit the field makes SetValue throw.
            Field(_target, _strField).SetValue(_target, _value);
        }

        public static object Get(object _target, string _strField)
        {
            // The value comes back as object, so callers cast it to the list types they expect.
            return Field(_target, _strField).GetValue(_target);
        }

        private static FieldInfo Field(object _target, string _strField)
        {
            // Each level is searched with DeclaredOnly while walking up the base types. The
            // most-derived match wins, so a derived field hides a base field with the same name.
            for (Type type = _target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(_strField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

                if (field != null)
                {
                    return field;
                }
            }

            // The exception names the target's runtime type and the field that was not found.
            throw new MissingFieldException(_target.GetType().Name, _strField);
        }

        #endregion
    }
}
