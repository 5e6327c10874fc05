/*
 * Generates and runs one dungeon floor. A static entry path fades the screen, unloads all scenes
 * and loads a floor core scene. The manager in that scene seeds its generators, picks a lost
 * schoolmate, enemy pools, lighting and a layout, and assigns room data and encounter designs to
 * the layout's slots. Rooms then load one at a time through a callback chain indexed by
 * m_iSceneLoadingCounter, and rooms, spawn sections and scene-dependant objects register back
 * against that index. When the last room loads, connections, challenges and the entry room are set
 * up and s_bGeneratingDungeon is cleared, which lets the waiting player teleport call StartFloor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ELLEDEX.DropFramework;
using ELLEDEX.Environment;
using ELLEDEX.LoadingScreenSystem;
using ELLEDEX.SceneManagement;
using ELLEDEX.SaveLoad;
using ELLEDEX.GameState;
using ELLEDEX.GameConstants;
using ELLEDEX.Database;
using ELLEDEX.Encounter.DataConditions;
using ELLEDEX.PlayerProgression;
using ELLEDEX.Shop;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.TaskSystem;
using ELLEDEX.World;
using ELLEDEX.World.Story;
using ELLEDEX.Entities.SubComponents.EntityHealth;
using ELLEDEX.StatTrackingSystem;

using LB_Utility.Unity;
using LB_Utility.Unity.OdinInspector;
using LB_Utility.Unity.Clock;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using LB_Utility.Extensions;
using LB_Utility.Unity.ScriptableObjectVariables;
using LB_Utility.Maths;


using Sirenix.OdinInspector;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;



namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	/// <summary>
	/// Run-wide state lives in static members, which outlive this instance when the floor core
	/// scene is replaced between floors. Per-floor generation state lives in instance fields and is
	/// lost with the scene.
	/// </summary>
	public class DungeonGenerationManager : SerializedMonoBehaviour
	{

		#region Singleton

			/// <summary>
			/// Always points at the most recently awakened instance.
			/// </summary>
			public static DungeonGenerationManager Instance;

			private void Awake()
			{
				// A second instance replaces the first: the older object is destroyed and the
				// newcomer takes over. Unity defers Destroy until after the current update, so
				// when the older object's OnDestroy runs, Instance already points at the new one
				// and is left as it is.
				if(Instance != null)
				{
					Destroy(Instance.gameObject);
				}
				Instance = this;

				// Room spawning, portal exits and direct room teleports are routed back into this
				// manager. Each subscription made here is removed again in OnDestroy.
				DungeonRoom.OnDungeonRoomSpawned += RegisterDungeonRoom;
				DungeonRoom.TeleportationTriggerEntered += OnPlayerExitedByPortal;
				DungeonRoom.OnPlayerTeleportToRoom += OnPlayerTeleportToRoom;
				
				// OnGameStateChanged is subscribed only further down, after this call. If the
				// change is raised during SetGameState, this handler does not receive it, so a
				// freshly loaded s_bDungeonRunSaveDataLoaded flag is not reset before Start reads
				// it.
				GameStateManager.SetGameState(GameStateManager.GameState.DungeonRunStart);

				DungeonEndPortal.OnDungeonEndPortalEntered += FinishDungeonFloorAndContinueRun;

				// The defeat and pause handlers only stop or start DungeonClock.
				PlayerEntitySpawner.s_OnBeforeAllPlayersDefeatedEvent += OnAllPlayersDefeated;
				UnityEventManager<PlayerEvent>.Instance.AddListener<PlayerTogglePauseMenuEvent>(OnPauseMenuToggled);

				GameStateManager.OnGameStateChanged += OnGameStateChanged;
				ISceneDependantBehaviour.s_registerSceneDependantObjectEvent += RegisterSceneDependantObject;
				ISceneDependantBehaviour.s_unregisterSceneDependantObjectEvent += UnregisterSceneDependantObject;
			}

			private void OnDestroy()
			{
				// The static reference is cleared only if it still points here, so an older
				// instance destroyed by a newer Awake does not null out its replacement.
				if (Instance == this)
				{
					Instance = null;
					Debug.Log("DungeonGenerationManager Instance set to null!");
				}

				ClearEnemyPools();
				CleanUp();
				
				// DungeonClock forwards to GameTimeTracker, and the null-conditional covers the
				// case where no clock was ever assigned.
				DungeonClock?.Stop();

				TryClearChallenges();

				DungeonEndPortal.OnDungeonEndPortalEntered -= FinishDungeonFloorAndContinueRun;

				DungeonRoom.OnDungeonRoomSpawned -= RegisterDungeonRoom;
				DungeonRoom.TeleportationTriggerEntered -= OnPlayerExitedByPortal;
				DungeonRoom.OnPlayerTeleportToRoom -= OnPlayerTeleportToRoom;

				PlayerEntitySpawner.s_OnBeforeAllPlayersDefeatedEvent -= OnAllPlayersDefeated;
				UnityEventManager<PlayerEvent>.Instance?.RemoveListener<PlayerTogglePauseMenuEvent>(OnPauseMenuToggled);

				GameStateManager.OnGameStateChanged -= OnGameStateChanged;
				ISceneDependantBehaviour.s_registerSceneDependantObjectEvent -= RegisterSceneDependantObject;
				ISceneDependantBehaviour.s_unregisterSceneDependantObjectEvent -= UnregisterSceneDependantObject;

				// Dependant registrations are keyed to this floor's scene GUIDs and are dropped
				// with it. UnregisterSceneDependantObject checks for the null dictionary when it
				// is called after this point.
				m_dictSceneDependantBehaviours.Clear();
				m_dictSceneDependantBehaviours = null;

				DungeonParentSeedData = null;
				DungeonSeedData = null;
				LostSchoolmateSeedData = null;

				// The static floor data handle is released only here, and only when it actually
				// holds a load.
				if (s_floorDataHandle.IsValid())
				{
					Addressables.Release(s_floorDataHandle);
				}
				
				EncounterRuntimeEntityConditionList.DisposeStatics();

				if (DropManager.Instance != null)
				{
					DropManager.DespawnAllDropObjects();
					DropManager.Instance.ResetPredeterminedDrops();
				}

				// Non-player entities are despawned with a LevelEnd reason, except when the game
				// is returning to the menu.
				if (!GameStateManager.bBackToMenuState)
				{
					EntityManager.Instance.DespawnAllActiveNonPlayerEntities(new EntityDestroyData(EntityDestroyData.DestroyReason.LevelEnd));
				}
			}

			/// <summary>
			/// The pools are needed only while scenes spawn enemies. CreateEnemyPools builds them,
			/// and they are emptied after generation or after an encounter reload. The
			/// null-conditionals cover calls made before the first CreateEnemyPools.
			/// </summary>
			private void ClearEnemyPools()
			{
				s_liRoomTypeAEnemiesPool?.Clear();
				s_liRoomTypeBEnemiesPool?.Clear();
				s_liRoomTypeCEnemiesPool?.Clear();
				s_liChallengeEnemiesPool?.Clear();
			}

			/// <summary>
			/// Started fires at the beginning of StartGenerationProcess. Finished fires near the
			/// end of FinishDungeonGeneration, before the floor-entered event.
			/// </summary>
			public static event Action s_dungeonGenerationStarted;
			public static event Action s_dungeonGenerationFinished;
			
			/// <summary>
			/// Nulls every slot list. ResetVariables recreates them, so any generation after
			/// CleanUp has to go through ResetVariables before the slot lists are used again.
			/// </summary>
			private void CleanUp()
			{
				m_liEntryRoomSlots = null;
				m_liExitRoomSlots = null;
				m_liFloorARoomSlots = null;
				m_liFloorBRoomSlots = null;
				m_liFloorCRoomSlots = null;
				m_liShopEncounterSlots = null;
				m_liGoalEncounterSlots = null;
				m_liEventEncounterSlots = null;
				m_liChallengeEncounterSlots = null;
				m_liGenericEncounterSlots = null;
				m_liSpecialSlots = null;
			}
			
			/// <summary>
			/// Both end and abort drop the blocked bosses and dispose the in-memory run save. Only
			/// abort also deletes the stored DungeonRunSaveData key.
			/// </summary>
			private void OnGameStateChanged(GameStateManager.GameState _eGameState)
			{
				if (_eGameState == GameStateManager.GameState.DungeonRunEnd)
				{
					ClearBlockedBosses();
					if (s_dungeonRunSaveData != null) {s_dungeonRunSaveData.Dispose();s_dungeonRunSaveData = null;}
				}
				else if (_eGameState == GameStateManager.GameState.DungeonRunAbort)
				{
					ClearBlockedBosses();
					if (s_dungeonRunSaveData != null) {s_dungeonRunSaveData.Dispose();s_dungeonRunSaveData = null; SaveLoadManager.Instance.DeleteProgressionKey("DungeonRunSaveData");}
				}
				
				// Every state change clears the loaded flag, not only the two states handled
				// above.
				s_bDungeonRunSaveDataLoaded = false;
			}
		#endregion
		
		/// <summary>
		/// When false, Start does nothing, and generation has to be started through
		/// GenerationTestEnterDungeon or StartSuccessiveGenerationProcess.
		/// </summary>
		[SerializeField] private bool m_bGenerateOnStart = true;
		
		/// <summary>
		/// StartGenerationProcess replaces this with s_forcedDungeonFloorData when one is set.
		/// </summary>
		[SerializeField] private DungeonFloorData			 m_floorData;
		/// <summary>
		/// When this reference is valid, finishing the floor continues the run into this scene
		/// instead of ending it.
		/// </summary>
		[SerializeField] private AssetReferenceSceneAsset	 m_nextDungeonFloorScene;
		
		/// <summary>
		/// The order of entries in this collection is the order in which rooms are loaded, and the
		/// first entry becomes the entry room.
		/// </summary>
		[NonSerialized, DebugWatchAttribute]
		private DungeonRoomRuntimeCollection m_runtimeCollection = new DungeonRoomRuntimeCollection();
		
		/// <summary>
		/// Replaced from save data in AssignLoadedDungeonRunSaveData, copied into the save when
		/// moving to the next floor, and cleared on run end or abort.
		/// </summary>
		[DebugWatch]
		public static List<string> s_liBlockedBosses { get; private set; } = new List<string>();
		
		public DungeonFloorData FloorData => m_floorData;
		
		/// <summary>
		/// Null until SetEntryRoom runs. After that it is switched by
		/// PlayerChangeCurrentDungeonRoom.
		/// </summary>
		public DungeonRoomRuntimeData CurrentRoomRuntimeData { get; private set; }
		
		public DungeonRoomRuntimeCollection RuntimeCollection => m_runtimeCollection;
		
		
		/// <summary>
		/// Reads and writes GameTimeTracker's clock, so the same clock is seen outside this class.
		/// StartSuccessiveFloor replaces it when a run is resumed from save.
		/// </summary>
		public static IngameClock DungeonClock
		{
			get { return GameTimeTracker.DungeonClock; }
			private set { GameTimeTracker.DungeonClock = value; }
		}
		
		/// <summary>
		/// Debug switches that skip steps of the room loading chain. s_bOnlyLoadBlockoutEnvironment
		/// also makes room environment swaps load blockout scenes.
		/// </summary>
		public static bool s_bOnlyLoadBlockoutEnvironment = false;
		public static bool s_bDontLoadEncounterScene 	= false;
		public static bool s_bDontSpawnEnemies 			= false;
		public static bool s_bDontLoadRoomProps 		= false;

		/// <summary>
		/// Makes StartGenerationProcess use the floor's boss-only layout, overriding and discarding
		/// any forced layout scene.
		/// </summary>
		public static bool s_bEnableBossRush            = false;

		/// <summary>
		/// While this milestone is locked, StartGenerationProcess makes players drop currency on
		/// defeat.
		/// </summary>
		[SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_safetyNetMilestone;
		
		/// <summary>
		/// Each milestone gates lost schoolmates of one faction, F1 to F4. Schoolmates of any other
		/// faction are never filtered out.
		/// </summary>
		[SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_unlockedFactionOne;
		[SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_unlockedFactionTwo;
		[SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_unlockedFactionThree;
		[SerializeField] private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_unlockedFactionFour;

		/// <summary>
		/// Set false before each schoolmate pick and true when no unrescued, unlocked schoolmate
		/// remains.
		/// </summary>
		[SerializeField] private BoolVariable_SO m_finalSchoolmateActive;

		/// <summary>
		/// One-shot layout override, set from boss rush, s_forcedLayoutScene or SetForcedLayout.
		/// LoadLayout uses it ahead of any random choice.
		/// </summary>
		private AssetReferenceSceneAsset m_forcedLayout;

		/// <summary>
		/// Assigned only when a forced lighting scene is loaded, so OnLightingSceneLoaded can find
		/// its scene instance.
		/// </summary>
		private AssetReferenceSceneAsset m_loadedLightingScene;
		
		/// <summary>
		/// Layout instance handed to RegisterLayout. The slot lookups and the challenge flag are
		/// read from it.
		/// </summary>
		private DungeonFloorLayout m_layoutCache;

		/// <summary>
		/// One hub per spawn section type, for sections not handled per room. Hubs are created
		/// lazily in TryRegisterSpawnSection, then processed and disposed in
		/// FinishDungeonGeneration.
		/// </summary>
		[DebugWatch] private Dictionary<DungeonRoomSpawnSection.SpawnSectionType, SpawnSectionRegistrationHub> m_dictRegistrationHubs = new Dictionary<DungeonRoomSpawnSection.SpawnSectionType, SpawnSectionRegistrationHub>();
		/// <summary>
		/// Maps each spawned DungeonRoom to its runtime entry, so portal exits and teleports can
		/// resolve a room instance back to its slot and scenes.
		/// </summary>
		[DebugWatch] private Dictionary<DungeonRoom, DungeonRoomRuntimeData> m_dictRoomToRuntimeData = new Dictionary<DungeonRoom, DungeonRoomRuntimeData>();

		/// <summary>
		/// Shared teleport target buffer. SetPlayerTeleportValues overwrites it before each
		/// teleport.
		/// </summary>
		private static WorldTeleportationData s_teleportationData = new WorldTeleportationData();

		private DungeonRoomRuntimeData m_entryRoomRuntime;

		/// <summary>
		/// Index into m_runtimeCollection.m_liRuntimeData of the room currently loading.
		/// RegisterDungeonRoom, TryRegisterSpawnSection and RegisterSceneDependantObject attach
		/// what they receive to this entry, so it may only change between room loads.
		/// </summary>
		private int m_iSceneLoadingCounter = 0;

		/// <summary>
		/// Scene-dependant objects grouped by the asset GUID of the room environment scene they
		/// belong to. They are notified when that scene loads or unloads.
		/// </summary>
		[DebugWatch]
		private Dictionary<string, List<ISceneDependantBehaviour>> m_dictSceneDependantBehaviours = new Dictionary<string, List<ISceneDependantBehaviour>>();
		
		/// <summary>
		/// Run state persisted across floors and sessions. It is null between runs and stays null
		/// during generation tests.
		/// </summary>
		public static DungeonRunSaveData s_dungeonRunSaveData;

		/// <summary>
		/// Slot lists per room type and per encounter type. The encounter lists are cleared and
		/// rebuilt on every AssignRoomsToSlots call.
		/// </summary>
		private List<DungeonRoomSlot> m_liEntryRoomSlots = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liExitRoomSlots  = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liFloorARoomSlots= new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liFloorBRoomSlots= new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liFloorCRoomSlots= new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liShopEncounterSlots   = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liGoalEncounterSlots   = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liEventEncounterSlots  = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liChallengeEncounterSlots  = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liGenericEncounterSlots  = new List<DungeonRoomSlot>();
		private List<DungeonRoomSlot> m_liSpecialSlots = new List<DungeonRoomSlot>();

		#region "Forced Generation"
		/// <summary>
		/// One-shot overrides. StartGenerationProcess and LoadLightingScene consume each one and
		/// set it back to null.
		/// </summary>
		public static DungeonFloorData				s_forcedDungeonFloorData;
		public static AssetReferenceSceneAsset	    s_forcedLayoutScene;
		public static AssetReferenceSceneAsset 	    s_forcedLightingScene;
		#endregion

		/// <summary>
		/// True from the second floor of a run on. It selects the successive paths for lighting,
		/// clock, health and StartFloor.
		/// </summary>
		private static bool s_bSuccessiveFloor         = false;
		
		/// <summary>
		/// True from entering a floor until the end of FinishDungeonGeneration. The player teleport
		/// waits for it to clear, and room registration and encounter reloads check it.
		/// </summary>
		public static bool s_bGeneratingDungeon        = false;
		public static bool s_bGenerationTestActive     = false;
		
		public static bool s_bRunAbandoned             = false;
		
		/// <summary>
		/// Set when a run is resumed from storage. It makes generation skip the progression save
		/// and makes StartFloor restore tracking and the clock from the save. It is cleared when
		/// the floor starts and on any game state change.
		/// </summary>
		private static bool s_bDungeonRunSaveDataLoaded = false;
		/// <summary>
		/// Static handle for loaded floor data. It is shared by PickDungeonFloorCoreScene and
		/// LoadDungeonFloorData and released in OnDestroy.
		/// </summary>
		private static AsyncOperationHandle<DungeonFloorData> s_floorDataHandle;
		
		public static event DungeonFloorFinishedEvent OnDungeonFloorFinished;
		public static event Action OnDungeonFloorStarted;
		public delegate void DungeonFloorFinishedEvent(bool _bHasNextFloor);

		/// <summary>
		/// DungeonParentSeedData feeds the two child seeds. DungeonSeedData drives every generation
		/// draw, and LostSchoolmateSeedData drives only the schoolmate pick, so that pick does not
		/// shift the layout draws.
		/// </summary>
		public static RandomSeedData DungeonParentSeedData { get; private set; }
		public static RandomSeedData DungeonSeedData { get; private set; }
		public RandomSeedData LostSchoolmateSeedData { get; private set; }
		
		//modifier

		public static bool s_bDungeonModifierActive { get; private set; }
		
		/// <summary>
		/// Filled by GetDungeonModifier. Variety and champion change the enemy pools only while
		/// s_bDungeonModifierActive is also true, and s_bAllModifiersActive turns off challenge
		/// generation.
		/// </summary>
		public static bool s_bVolumeModifierActive { get; private set; }
		
		public static bool s_bVarietyModifierActive { get; private set; }

		public static bool s_bChampionModifierActive { get; private set; }
		
		public static bool s_bAllModifiersActive { get; private set; }
		
        private int m_iFloorLightingScene;
		
		/// <summary>
		/// -1 until LoadLayout picks a layout from the floor's list. It stays -1 when a forced
		/// layout is used.
		/// </summary>
		private int m_iLayoutIndex = -1;

		/// <summary>
		/// Created only when TryGenerateChallenges decides to generate challenges; null otherwise
		/// and after TryClearChallenges.
		/// </summary>
		private DungeonChallengeSelector m_floorChallengeSelector;

		/// <summary>
		/// Enemy data sheet pools per room type. They are published statically for the duration of
		/// room spawning.
		/// </summary>
		public static List<EntityDataSheet> s_liRoomTypeAEnemiesPool { get; private set; }

		public static List<EntityDataSheet> s_liRoomTypeBEnemiesPool { get; private set; }
		
		public static List<EntityDataSheet> s_liRoomTypeCEnemiesPool { get; private set; }

		public static List<EntityDataSheet> s_liChallengeEnemiesPool { get; private set; }


		#region Event Listener
			// Listen to OnEnterDungeon Game Event
			[RuntimeInitializeOnLoadMethod]
			private static void AddDungeonEntranceEventListener()
			{
				// Unity runs this once at load, so the entrance event reaches OnPlayerEnterDungeon
				// even before any manager instance exists.
				EnterDungeonGameEvent.s_enterDungeonEvent += OnEnterDungeonInvoked;
			}

			private static void OnEnterDungeonInvoked(GameObject _goInteractor, GameObject _goEventOwner)
			{
				OnPlayerEnterDungeon(false);
			}

			// Player Entered Dungeon
			public static void OnPlayerEnterDungeon(bool _bSuccessiveFloor = false)
			{
				// Only moves from awaiting start to preparation. Any other state, such as during a
				// successive floor, is kept.
				if (GameStateManager.eGameState == GameStateManager.GameState.DungeonRunAwaitStart)
				{
					GameStateManager.SetGameState(GameStateManager.GameState.DungeonRunPreparation);
				}
				
				s_bSuccessiveFloor = _bSuccessiveFloor;
				
				// Set before the teleport starts. The validator below keeps the teleport waiting
				// until FinishDungeonGeneration clears it, and then StartFloor runs as the
				// teleport's completion step.
				s_bGeneratingDungeon = true;

				EntityManager.Instance.DisableAgents();

				EntityPossessionManager.Instance.TeleportPlayers(
					default,
					TransitionType.BLACK,
					false,
					OnEnterDungeonLoadingScreenFadedIn,
					() => { return !s_bGeneratingDungeon; },
					StartFloor,
					false);
			}

			/// <summary>
			/// Runs once the screen is covered. Drops are removed, the seed is re-rolled unless it
			/// is forced or a saved run is being resumed, and every scene is unloaded before the
			/// core scene loads.
			/// </summary>
			private static void OnEnterDungeonLoadingScreenFadedIn()
			{
				DropManager.DespawnAllDropObjects();

				if (!RandomSeedManager.s_bForcingSeed && s_dungeonRunSaveData == null)
				{
					RandomSeedManager.Instance.RandomizeSeed();
				}
				
				UnitySceneManager.Instance.UnloadAllScenes(
					true, OnEnterDungeonAllScenesUnloaded, true);
			}

			private static void OnEnterDungeonAllScenesUnloaded()
			{
				UnitySceneManager.LoadScene(PickDungeonFloorCoreScene());
			}

			/// <summary>
			/// Priority order: forced floor data, then the saved run's core scene, then the intro
			/// floor while the tutorial milestone is locked, then the default floor.
			/// </summary>
			private static AssetReferenceSceneAsset PickDungeonFloorCoreScene()
			{
				if (s_forcedDungeonFloorData != null)
				{
					return s_forcedDungeonFloorData.FloorCoreScene;
				}

				if (s_dungeonRunSaveData != null)
				{
					return s_dungeonRunSaveData.m_floorCoreSceneAsset;
				}

				var constants = GameConstants.GameConstants.Instance.DungeonGenerationConstants;

				if (!ProgressionSaveData.bIsProgressionMilestoneUnlocked(constants.TutorialCompletedMilestone))
				{
                    return GetSceneAssetRef(constants.IntroDungeonFloorData);
				}
				
				return GetSceneAssetRef(constants.DefaultDungeonFloorData);

				// Blocks until the floor data is loaded. If s_floorDataHandle already holds a
				// load, its result is reused whatever _floorData names, so the first floor data
				// loaded through the handle stays in use until OnDestroy releases it.
				AssetReferenceSceneAsset GetSceneAssetRef(AssetReference _floorData)
				{
					if (s_floorDataHandle.IsValid())
					{
						return s_floorDataHandle.Result.FloorCoreScene;
					}
					
					s_floorDataHandle = Addressables.LoadAssetAsync<DungeonFloorData>(_floorData);
					return s_floorDataHandle.WaitForCompletion().FloorCoreScene;
				}
			}
		#endregion

		public void SetFloorData(DungeonFloorData _floorData)
		{
			m_floorData = _floorData;
		}

		public void SetForcedLayout(AssetReferenceSceneAsset _forcedLayout)
		{
			m_forcedLayout = _forcedLayout;
		}

		/// <summary>
		/// Entry point for generation tests. It follows the same path as Start, but with fresh slot
		/// lists and regardless of m_bGenerateOnStart.
		/// </summary>
		public void GenerationTestEnterDungeon()
		{
			ResetVariables();
			
			DebugHelper.Log("Player entered Dungeon Floor " + m_floorData.name + ".", LogPrefix.Dungeon);

			if (s_bSuccessiveFloor)
			{
				StartSuccessiveGenerationProcess();
				return;
			}

			Artifacts.ArtifactSpawner.ClearSpawnedArtifacts();
			
			StartGenerationProcess();
		}
		
		/// <summary>
		/// Blocks until the load completes. A null or empty GUID returns null without touching the
		/// handle; otherwise the handle is overwritten by the new load.
		/// </summary>
		public static DungeonFloorData LoadDungeonFloorData(string _strGuid)
		{
			if (string.IsNullOrEmpty(_strGuid))
			{
				return null;
			}
			
			s_floorDataHandle = Addressables.LoadAssetAsync<DungeonFloorData>(_strGuid);
			return s_floorDataHandle.WaitForCompletion();
		}
		
		/// <summary>
		/// Restores run state read from storage. It has to run before generation starts, so that
		/// Start takes the saved successive-floor path and skips the progression save.
		/// </summary>
		public static void AssignLoadedDungeonRunSaveData(DungeonRunSaveData _dungeonRunSaveData)
		{
			s_dungeonRunSaveData = _dungeonRunSaveData;
			s_bDungeonRunSaveDataLoaded = true;
			
			s_bSuccessiveFloor = s_dungeonRunSaveData.bSuccessiveFloor;

			s_liBlockedBosses = _dungeonRunSaveData.GetBlockedBosses();
		}

		public static void ClearBlockedBosses()
		{
			s_liBlockedBosses.Clear();
		}
		
		/// <summary>
		/// Gives each slot list a fresh instance, which the lists need after CleanUp has nulled
		/// them.
		/// </summary>
		private void ResetVariables()
		{
			m_liEntryRoomSlots = new List<DungeonRoomSlot>();
			m_liExitRoomSlots  = new List<DungeonRoomSlot>();
			m_liFloorARoomSlots= new List<DungeonRoomSlot>();
			m_liFloorBRoomSlots= new List<DungeonRoomSlot>();
			m_liFloorCRoomSlots= new List<DungeonRoomSlot>();
			m_liShopEncounterSlots   = new List<DungeonRoomSlot>();
			m_liGoalEncounterSlots   = new List<DungeonRoomSlot>();
			m_liEventEncounterSlots  = new List<DungeonRoomSlot>();
			m_liChallengeEncounterSlots  = new List<DungeonRoomSlot>();
			m_liGenericEncounterSlots  = new List<DungeonRoomSlot>();
			m_liSpecialSlots = new List<DungeonRoomSlot>();
		}

		private void Start()
		{
			if (!m_bGenerateOnStart)
			{
				return;
			}
			
			DebugHelper.Log("Player entered Dungeon Floor " + m_floorData.name + ".", LogPrefix.Dungeon);

			// A successive floor keeps spawned artifacts; only a first floor clears them.
			if (s_bSuccessiveFloor)
			{
				StartSuccessiveGenerationProcess();
				return;
			}

			Artifacts.ArtifactSpawner.ClearSpawnedArtifacts();
			
			StartGenerationProcess();
		}

		public void StartSuccessiveGenerationProcess()
		{
			DropManager.DespawnAllDropObjects();
			
			StartGenerationProcess();
		}
		
		/// <summary>
		/// The order of steps matters. Forced overrides are applied before floor data is used, and
		/// seeds and modifiers are computed before TryCreateDungeonRunSaveData, which stores both.
		/// </summary>
		private void StartGenerationProcess()
		{
			ShopManager.Instance.DestroyEmptyShopInstances();

			SaveLoadManager.Instance.DisableOnApplicationQuitAutoSave();
			
			s_bRunAbandoned = false;

			s_dungeonGenerationStarted?.Invoke();

			if (s_forcedDungeonFloorData != null)
			{
				m_floorData = s_forcedDungeonFloorData;
				s_forcedDungeonFloorData = null;
			}

            // Boss rush wins over a forced layout scene and discards it. Each forced source is
            // copied into m_forcedLayout and cleared, so it applies to one generation only.
            if (s_bEnableBossRush) {
                m_forcedLayout = new AssetReferenceSceneAsset(m_floorData.BossOnlyLayout.AssetGUID);
                s_forcedLayoutScene = null;
            }
            else if (s_forcedLayoutScene != null && s_forcedLayoutScene.RuntimeKeyIsValid())
            {
                m_forcedLayout = new AssetReferenceSceneAsset(s_forcedLayoutScene.AssetGUID);
                s_forcedLayoutScene = null;
            }            

			if (m_floorData == null)
			{
				Debug.LogError("FloorData was not assigned, aborting, check in engine!");
				return;
			}

			PlayerEntityController.s_bDropCurrencyUponDefeat = !ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_safetyNetMilestone);
			
			UpdateDebugWriter();
			
			GetSeeds();
			
			GetDungeonModifier();
			
			TryCreateDungeonRunSaveData();
			
			// A resumed run starts generating at once. Otherwise progression is saved to storage
			// first, and generation begins in the save callback.
			if (s_bDungeonRunSaveDataLoaded)
			{
				StartDungeonGeneration();
				return;
			}
			
			SaveLoadManager.Instance.SaveProgressionToStorage(StartDungeonGeneration, false);
		}

		/// <summary>
		/// A resumed run restores modifiers from the save. A new run reads them from the entrance
		/// event and the difficulty handler.
		/// </summary>
		private void GetDungeonModifier()
		{
			if (s_dungeonRunSaveData != null)
			{
				s_bDungeonModifierActive 	= s_dungeonRunSaveData.bDungeonModifierActive;
				s_bVarietyModifierActive 	= s_dungeonRunSaveData.bVarietyModifierActive;
				s_bVolumeModifierActive 	= s_dungeonRunSaveData.bVolumeModifierActive;
				s_bChampionModifierActive 	= s_dungeonRunSaveData.bChampionModifierActive;
				s_bAllModifiersActive 		= s_dungeonRunSaveData.bFinalModifierActive;
				return;
			}

			s_bDungeonModifierActive    = EnterDungeonGameEvent.s_bDungeonModifierActive;
			s_bVarietyModifierActive    = DungeonDifficultyHandler.Instance.bVarietyModifierActive;
			s_bVolumeModifierActive     = DungeonDifficultyHandler.Instance.bVolumeModifierActive;
			s_bChampionModifierActive   = DungeonDifficultyHandler.Instance.bChampionModifierActive;
			s_bAllModifiersActive       = DungeonDifficultyHandler.Instance.bAllModifiersActive;
		}

		/// <summary>
		/// Adds the floor GUID to the stored CompletedDungeonFloors list if it is not already
		/// there. TryGenerateChallenges later generates challenges only for floors found in this
		/// list.
		/// </summary>
		private void SaveFloorCompletion(string _strFloorGuid)
		{
			List<string> loadedProgressionFloors
				= SaveLoadManager.Instance.LoadProgressionDataWithKey <
					List<string >>("CompletedDungeonFloors", new List<string >());
			loadedProgressionFloors.bAddIfNotContains(_strFloorGuid);
			SaveLoadManager.Instance.SaveProgressionData<List<string>>("CompletedDungeonFloors", loadedProgressionFloors);
		}

		/// <summary>
		/// The draw order is fixed: DungeonSeedData takes the parent's first Next(), and
		/// LostSchoolmateSeedData takes the second. Swapping them changes both results for the same
		/// seed.
		/// </summary>
		private void GetSeeds()
		{
			// When enabled and non-empty, a rune tray seed replaces the current seed before the
			// parent instance is requested.
			if (EnterDungeonGameEvent.s_bUseRuneTraySeed && !string.IsNullOrEmpty(ProgressionSaveData.GetRuneTraySeed()))
			{
				RandomSeedManager.Instance.SetCurrentSeed(ProgressionSaveData.GetRuneTraySeed());
			}
			
			DungeonParentSeedData = RandomSeedManager.Instance.RequestRandomInstance("DungeonGeneration", 0);

			DungeonSeedData = new RandomSeedData
			(
				DungeonParentSeedData.RandomInstance.Next(),
				DungeonParentSeedData.strSeedVisual
			);


			LostSchoolmateSeedData = new RandomSeedData
			(
				DungeonParentSeedData.RandomInstance.Next(),
				DungeonParentSeedData.strSeedVisual
			);

			UnityEventManager<GeneralGameEvent>.Instance
				.TriggerEvent(new OnDungeonGenerationSeedChanged(gameObject, DungeonSeedData.iSeed, DungeonSeedData.strSeedVisual));

			DebugHelper.Log("Dungeon Seed is " + DungeonSeedData.strSeedVisual, LogPrefix.Dungeon);
		}
		
		/// <summary>
		/// Clears the debug writer and starts it with a marker line, followed by the blocked
		/// artifact list between a header and a footer line.
		/// </summary>
		private void UpdateDebugWriter()
		{
			DebugWriter.ClearDebugLines();

			DebugWriter.AddDebugLine("DUNGEONSTART_REPLACE");
            DebugWriter.AddDebugList(DungeonGenerationDebugWriter.GetBlockedArtifacts(),
                                     "---------------BLOCKED ARTIFACTS AT GENERATION START--------------------",
                                     "---------------BLOCKED ARTIFACTS END--------------------");
        }

		
		// Create Dungeon
		#region New Dungeon Generation

			private void TryCreateDungeonRunSaveData()
			{
				// Generation tests never create or update run save data.
				if (s_bGenerationTestActive)
				{
					return;
				}
				
				if (s_dungeonRunSaveData == null)
				{
					s_dungeonRunSaveData = new DungeonRunSaveData();
				}

				// Refreshed on every floor. For a resumed run, the existing object is updated in
				// place.
				s_dungeonRunSaveData.iDungeonParentSeed     = DungeonParentSeedData.iSeed;
				s_dungeonRunSaveData.strSeedVisual          = DungeonParentSeedData.strSeedVisual;
				s_dungeonRunSaveData.strDungeonFloorGUID    = m_floorData.strGuid;
				s_dungeonRunSaveData.UpdateDaytime(DaytimeManager.s_eActiveDaytime);
				s_dungeonRunSaveData.SaveDungeonModifier(
					s_bDungeonModifierActive, 
					s_bVarietyModifierActive, 
					s_bVolumeModifierActive, 
					s_bChampionModifierActive, 
					s_bAllModifiersActive);
			}

		#endregion

		public void SetSuccessiveRun(bool _bSuccessiveRun)
		{
			s_bSuccessiveFloor = _bSuccessiveRun;
		}

		/// <summary>
		/// Swaps the current Normal room's encounter design for the next one in its generic list.
		/// Ignored during generation and for other encounter types.
		/// </summary>
		public void LoadNextEncounterScene()
		{
			if (s_bGeneratingDungeon)
			{
				return;
			}

			if (CurrentRoomRuntimeData.m_slot.eEncounterType != DungeonRoom.DungeonEncounterType.Normal)
			{
				return;
			}

			EncounterSceneData currentEncounter = CurrentRoomRuntimeData.m_encounterSceneData;
			int iSceneCount = CurrentRoomRuntimeData.m_roomData.liGenericEncounterDesignScenes.Count;
			// IndexOf yields -1 when the current design is not in the list. ModifyZeroBasedIndex
			// then shifts the index by one relative to iSceneCount.
			int iNextIndex = CurrentRoomRuntimeData.m_roomData.liGenericEncounterDesignScenes.IndexOf(currentEncounter);
			MathHelper.ModifyZeroBasedIndex(ref iNextIndex, 1, iSceneCount);

			UnitySceneManager.UnloadScene(CurrentRoomRuntimeData.m_encounterSceneData.EncounterDesignScene,
				() =>
				{
					EncounterSceneData nextEncounter = CurrentRoomRuntimeData.m_roomData.liGenericEncounterDesignScenes[iNextIndex];
					// Points the loading index at the current room, so registrations from the new
					// encounter scene attach to it, and rebuilds the pools the scene's spawners
					// read. Both are reset when the load completes.
					m_iSceneLoadingCounter = m_runtimeCollection.m_liRuntimeData.IndexOf(CurrentRoomRuntimeData);
					CreateEnemyPools();
					UnitySceneManager.LoadScene(nextEncounter.EncounterDesignScene,
						() =>
						{
							ClearEnemyPools();
							m_iSceneLoadingCounter = 0;
						});
					// Assigned right after the load is requested, before the load callback runs.
					CurrentRoomRuntimeData.m_encounterSceneData = nextEncounter;
				});
		}


		private static void OnAllPlayersDefeated()
		{
			DungeonClock.Stop();
		}

		private void OnPauseMenuToggled(PlayerTogglePauseMenuEvent _event)
		{
			if (_event.m_bPaused)
			{
				DungeonClock.Stop();
				return;
			}
			
			DungeonClock.Start();
		}
		
		/// <summary>
		/// During generation, asset release is limited to scenes unloaded in the process.
		/// OnRoomLoaded widens it again after the last room.
		/// </summary>
		private void StartDungeonGeneration()
		{
			UnitySceneManager.eAssetReleaseMode = UnitySceneManager.AssetReleaseMode.OnlyUnloadedScenesInProcess;
			
			SelectLostSchoolmate();
		}

		
		/// <summary>
		/// Floors without schoolmates skip the database load. Otherwise SpawnRooms continues from
		/// the database load callback.
		/// </summary>
		private void SelectLostSchoolmate()
		{
			if (m_floorData.bHasNoSchoolmates)
			{
				m_runtimeCollection.strLostSchoolmateGUID = string.Empty;
				SpawnRooms();
				return;
			}
			
			GameDatabaseLoader.LoadDatabase(m_floorData.eLostSchoolmatesDatabaseType, OnLostSchoolmatesDatabaseLoaded);
		}
		
		/// <summary>
		/// Candidates are the database GUIDs minus rescued ones, then minus those of locked
		/// factions. Example: 5 in the database with 2 rescued leaves 3; if 1 of those is in a
		/// locked faction, 2 candidates remain and one is picked with LostSchoolmateSeedData.
		/// </summary>
		private void OnLostSchoolmatesDatabaseLoaded(ScriptableObjectDatabase _databaseSO)
		{
			if (m_finalSchoolmateActive != null)
			{
				m_finalSchoolmateActive.RuntimeValue = false;
			}

			// Get all lost schoolmates that havent been rescued yet
			
			List<string> liNotRescuedLostSchoolmatesGUIDs = _databaseSO.GetGuidDictionary().Keys.ToList()
			                                             .Except(ProgressionSaveData.s_hashRescuedSchoolmates).ToList();

			// Must run before UnloadDatabase, because the faction check reads schoolmate objects
			// from the loaded database.
			RemoveLostSchoolmatesOfLockedFactions();

			GameDatabaseLoader.UnloadDatabase(m_floorData.eLostSchoolmatesDatabaseType);

			// If all schoolmates are rescued, then the final schoolmate appears
			
			if (liNotRescuedLostSchoolmatesGUIDs.Count == 0)
			{
				// The count is also zero when every unrescued schoolmate belongs to a locked
				// faction, so that case also activates the final schoolmate.
				m_runtimeCollection.strLostSchoolmateGUID = string.Empty;
				
				if (m_finalSchoolmateActive != null)
				{
					m_finalSchoolmateActive.RuntimeValue = true;
				}
			}
			else
			{
                // Otherwise chose one lost schoolmate that isn't rescued yet

                int iLostSchoolmateIndex;
                liNotRescuedLostSchoolmatesGUIDs.GetRandomElementWithSystemSeed(-1, out iLostSchoolmateIndex, LostSchoolmateSeedData.RandomInstance);

                m_runtimeCollection.strLostSchoolmateGUID = liNotRescuedLostSchoolmatesGUIDs[iLostSchoolmateIndex];
			}
			
			
			SpawnRooms();

			
			
			void RemoveLostSchoolmatesOfLockedFactions()
			{
				// Iterates backwards so that RemoveAt does not skip the element that slides into
				// the removed index.
				for (var i = liNotRescuedLostSchoolmatesGUIDs.Count - 1; i >= 0; i--)
				{
					var schoolmateSO        = _databaseSO.GetScriptableObject <LostSchoolmates.LostSchoolmate_SO>(
						liNotRescuedLostSchoolmatesGUIDs[i]);
					if (!bSpawnableSchoolmate(schoolmateSO.eFaction))
					{
						liNotRescuedLostSchoolmatesGUIDs.RemoveAt(i);
					}
				}
			}

			bool bSpawnableSchoolmate(LostSchoolmates.LostSchoolmate_SO.Factions _eFaction)
			{
				return _eFaction switch
				       {
					       LostSchoolmates.LostSchoolmate_SO.Factions.F1		   => ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_unlockedFactionOne),
					       LostSchoolmates.LostSchoolmate_SO.Factions.F2		   => ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_unlockedFactionTwo),
					       LostSchoolmates.LostSchoolmate_SO.Factions.F3		   => ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_unlockedFactionThree),
					       LostSchoolmates.LostSchoolmate_SO.Factions.F4		   => ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_unlockedFactionFour),
					       _ => true
				       };
			}
		}

		/// <summary>
		/// Hands the chosen GUID to a spawner. The GUID is empty when none was chosen.
		/// </summary>
		public void RegisterLostSchoolmateSpawner(LostSchoolmateDungeonSpawner _lostSchoolmateSpawner)
		{
			_lostSchoolmateSpawner.SetLostSchoolmateGUID(m_runtimeCollection.strLostSchoolmateGUID);
		}
		
		public void InvokeLostSchoolmateRescuedEvent()
		{
			UnityEventManager<DungeonEvent>.Instance
				.TriggerEvent(new LostSchoolmateRescuedEvent(gameObject));
		}

		/// <summary>
		/// Records the floor name, then builds the enemy pools and continues the chain through
		/// lighting and layout.
		/// </summary>
		private void SpawnRooms()
		{
			m_runtimeCollection.m_strChosenFloor = m_floorData.strUnlocalizedName;
				
			CreateEnemyPools();
            LoadLightingScene();		
		}

		/// <summary>
		/// Variety and champion count only while the dungeon modifier is active. Example: with
		/// variety on and the dungeon modifier off, every pool is built with variety false.
		/// </summary>
		private void CreateEnemyPools()
		{
			var variety = s_bDungeonModifierActive && s_bVarietyModifierActive;
			var champion = s_bDungeonModifierActive && s_bChampionModifierActive;
			
			s_liRoomTypeAEnemiesPool = 
				m_floorData.GetCombinedDataSheetPoolsByRoomType(
					DungeonRoom.DungeonRoomType.A, 
					variety, 
					champion);
			
			s_liRoomTypeBEnemiesPool = 
				m_floorData.GetCombinedDataSheetPoolsByRoomType(
					DungeonRoom.DungeonRoomType.B, 
					variety, 
					champion);
			
			s_liRoomTypeCEnemiesPool = 
				m_floorData.GetCombinedDataSheetPoolsByRoomType(
					DungeonRoom.DungeonRoomType.C, 
					variety, 
					champion);
			
			s_liChallengeEnemiesPool =
				m_floorData.GetCombinedChallengeDataSheetPools(
					variety, 
					champion);

			
			// Also sets the combined pool on the encounter condition list's static field.
			EncounterRuntimeEntityConditionList.m_liRuntimePool = 
				m_floorData.GetCombinedDataSheetPools(
					variety, 
					champion);
		}
		
		/// <summary>
		/// A forced lighting scene is loaded and made active. Successive floors advance daytime by
		/// one before loading the layout. Otherwise the current daytime's lighting is activated.
		/// </summary>
		private void LoadLightingScene()
		{
			if (s_forcedLightingScene != null && s_forcedLightingScene.RuntimeKeyIsValid())
			{
				m_loadedLightingScene = new AssetReferenceSceneAsset(s_forcedLightingScene.AssetGUID);
				s_forcedLightingScene = null;
				UnitySceneManager.LoadScene(m_loadedLightingScene, OnLightingSceneLoaded);
				return;
			}

			if (s_bSuccessiveFloor)
			{
				DaytimeManager.LoadNextDaytime(1, LoadLayout, false);
				return;
			}

			DaytimeManager.SetLightingSceneActive();
           
            LoadLayout();
		}

		private void OnLightingSceneLoaded()
		{
			// Makes the loaded lighting scene the active scene so its lighting settings apply,
			// then refreshes environment lighting.
			SceneInstance sceneInstance = default;
			if (UnitySceneManager.bTryGetLoadedSceneInstance(m_loadedLightingScene, ref sceneInstance))
			{
				SceneManager.SetActiveScene(sceneInstance.Scene);
				DynamicGI.UpdateEnvironment();
			}
			
			LoadLayout();
		}

		/// <summary>
		/// A forced layout loads directly and its GUID is recorded; m_iLayoutIndex is left
		/// untouched.
		/// </summary>
		private void LoadLayout()
		{
			if (m_forcedLayout != null && m_forcedLayout.RuntimeKeyIsValid())
			{
				UnitySceneManager.LoadScene(m_forcedLayout);
				m_runtimeCollection.m_strChosenLayout = m_forcedLayout.AssetGUID;
				return;
			}
			
			// With one layout, index 0 is used without a draw, so a single-layout floor takes no
			// number from DungeonSeedData here. At least one layout is required.
			m_iLayoutIndex = m_floorData.arRandomLayoutScenes.Length > 1
				? GetRandomRoomLayout(m_floorData.arRandomLayoutScenes)
				: 0;

			m_runtimeCollection.m_strChosenLayout = m_floorData.arRandomLayoutScenes[m_iLayoutIndex].AssetGUID;

			UnitySceneManager.LoadScene(m_floorData.arRandomLayoutScenes[m_iLayoutIndex]);
		}

		private int GetRandomRoomLayout(AssetReferenceSceneAsset[] _arLayouts)
		{
			return DungeonSeedData.RandomInstance.Next(0, _arLayouts.Length);
		}

		/// <summary>
		/// Continues the chain once the layout instance is handed in. Layouts with forced rooms
		/// skip random assignment entirely.
		/// </summary>
		public void RegisterLayout(DungeonFloorLayout _layoutInstance)
		{
			m_layoutCache = _layoutInstance;
			
			// Debug.Break pauses the editor at this step when the floor data asks for it.
			if(m_floorData.bPauseAfterLayout)
				Debug.Break();

			if (m_layoutCache.bUsesForcedDungeonRooms)
			{
				LoadForcedDungeonRooms();
				return;
			}
			
			CreateDungeonRoomStructure();
		}

		/// <summary>
		/// Builds one runtime entry per slot, using the slot's forced room and forced encounter,
		/// with no random draws. Entries follow the dictionary's value order, and the first one
		/// becomes the entry room.
		/// </summary>
		private void LoadForcedDungeonRooms()
		{
			foreach (DungeonFloorLayoutRoomData roomTypeSlotCollection in m_layoutCache.dictRoomTypeSlots.Values)
			{
				foreach (DungeonRoomSlot roomSlot in roomTypeSlotCollection.liRoomSlots)
				{
					var runtimeData = new DungeonRoomRuntimeData(
						roomSlot,
						roomSlot.ForceRoomData,
						roomSlot.ForcedEncounterSceneData);
					m_runtimeCollection.m_liRuntimeData.Add(runtimeData);
				}
			}
			
			LoadBlockOutScene();
		}
	

		/// <summary>
		/// Entry rooms are assigned first, so they sit at the start of the runtime list. A, B and C
		/// slots then share a single pass, followed by exit rooms. Encounter designs are drawn only
		/// after all rooms are placed.
		/// </summary>
		private void CreateDungeonRoomStructure()
		{
			FillSlotsOfDungeonRoomType(m_liEntryRoomSlots, DungeonRoom.DungeonRoomType.Entry);
			
			GetSlotsOfDungeonRoomType(m_liFloorARoomSlots, DungeonRoom.DungeonRoomType.A);
			GetSlotsOfDungeonRoomType(m_liFloorBRoomSlots, DungeonRoom.DungeonRoomType.B);
			GetSlotsOfDungeonRoomType(m_liFloorCRoomSlots, DungeonRoom.DungeonRoomType.C);

			var allCombatRooms
				= m_liFloorARoomSlots
				.Concat(m_liFloorBRoomSlots)
				.Concat(m_liFloorCRoomSlots).ToList();
			
			AssignRoomsToSlots(allCombatRooms, DungeonRoom.DungeonRoomType.A, DungeonRoom.DungeonRoomType.B, DungeonRoom.DungeonRoomType.C);
			
			FillSlotsOfDungeonRoomType(m_liExitRoomSlots, DungeonRoom.DungeonRoomType.Exit);
			
			RandomizeEncounter();
			
			LoadBlockOutScene();
		}
		
		/// <summary>
		/// Assignment is skipped when the layout has no slots of this type.
		/// </summary>
		private void FillSlotsOfDungeonRoomType(List<DungeonRoomSlot> _liRoomSlots, DungeonRoom.DungeonRoomType _eRoomType)
		{
			_liRoomSlots.Clear();
			FillSlotRoomDataList(_liRoomSlots, _eRoomType);

			if (_liRoomSlots.Count > 0)
			{
				AssignRoomsToSlots(_liRoomSlots, _eRoomType);
			}
		}
		
		/// <summary>
		/// Only collects slots. The caller assigns A, B and C slots together in one pass.
		/// </summary>
		private void GetSlotsOfDungeonRoomType(List<DungeonRoomSlot> _liRoomSlots, DungeonRoom.DungeonRoomType _eRoomType)
		{
			_liRoomSlots.Clear();
			FillSlotRoomDataList(_liRoomSlots, _eRoomType);
		}
		
		/// <summary>
		/// A room type missing from the layout leaves the list empty.
		/// </summary>
		private void FillSlotRoomDataList(List<DungeonRoomSlot> _liSlots, DungeonRoom.DungeonRoomType _eRoomType)
		{
			if (!m_layoutCache.dictRoomTypeSlots.TryGetValue(_eRoomType, out var slotData))
			{
				return;
			}

			for (int i = 0; i < slotData.liRoomSlots.Count; i++)
			{
				_liSlots.Add(slotData.liRoomSlots[i]);
			}
		}

		/// <summary>
		/// Places room data into the given slots. Slots are split by encounter type and shuffled,
		/// and room data is gathered for the given room types and tagged with the type it came
		/// from. Each encounter type is then filled in order of fewest candidate rooms, so scarce
		/// types get rooms before plentiful ones take them.
		/// </summary>
		private void AssignRoomsToSlots(List<DungeonRoomSlot> _liRoomSlots, params DungeonRoom.DungeonRoomType[] _eRoomType)
		{
			ClearSlots();
			GetAllEncounterSlots(_liRoomSlots);
			
			ShuffleSlots(_liRoomSlots);
			
			// Special slots carry no encounter of their own. FindAndAssignSpecialSlot moves combat
			// encounters that ran out of their own slots into them.
			m_liSpecialSlots = _liRoomSlots.Where(x => x.eEncounterType == DungeonRoom.DungeonEncounterType.Special).ToList();

			List<DungeonRoomData> liRoomDatas = new List<DungeonRoomData>();

			// With one room type, the floor's own list is used and tagged in place, with no
			// shuffle draw. Several types are concatenated, tagged and shuffled.
			if (_eRoomType.Length == 1)
			{
				liRoomDatas = GetRoomsByRoomType(_eRoomType[0]);
				liRoomDatas.ForEach(x => x.eRuntimeRoomType = _eRoomType[0]);
			}
			else
			{
				for (int i = 0; i < _eRoomType.Length; i++)
				{
					List<DungeonRoomData> liRoomDatasPart = GetRoomsByRoomType(_eRoomType[i]);

					for (int j = 0; j < liRoomDatasPart.Count; j++)
					{
						liRoomDatasPart[j].eRuntimeRoomType = _eRoomType[i];
					}
					
					liRoomDatas = liRoomDatas.Concat(liRoomDatasPart).ToList();
				}

				liRoomDatas.ShuffleWithSystemSeed(liRoomDatas.Count, DungeonSeedData.RandomInstance);
			}

			var deadEndRoomDatas		= m_floorData.GetRoomsByEncounterType(liRoomDatas, DungeonRoom.DungeonEncounterType.DeadEnd);
			var shopRoomDatas			= m_floorData.GetRoomsByEncounterType(liRoomDatas, DungeonRoom.DungeonEncounterType.Shop);
			var eventRoomDatas			= m_floorData.GetRoomsByEncounterType(liRoomDatas, DungeonRoom.DungeonEncounterType.Event);
			var challengeRoomDatas		= m_floorData.GetRoomsByEncounterType(liRoomDatas, DungeonRoom.DungeonEncounterType.Challenge);
			
			var genericRoomDatas		= m_floorData.GetRoomsByEncounterType(liRoomDatas, DungeonRoom.DungeonEncounterType.Normal);

			// Required amounts come from the floor data. Normal has 0, and the loop check never
			// stops Normal early, so it fills every Normal slot it can.
			var listSlotData = new List<EncounterTypeSlotRoomData>
			{
				new EncounterTypeSlotRoomData(
					deadEndRoomDatas,
					m_liGoalEncounterSlots,
					DungeonRoom.DungeonEncounterType.DeadEnd,
					m_floorData.iGoalEncounterAmount),
				new EncounterTypeSlotRoomData(
					shopRoomDatas,
					m_liShopEncounterSlots,
					DungeonRoom.DungeonEncounterType.Shop,
					m_floorData.iShopEncounterAmount),
				new EncounterTypeSlotRoomData(
					eventRoomDatas,
					m_liEventEncounterSlots,
					DungeonRoom.DungeonEncounterType.Event,
					m_floorData.iEventEncounterAmount),
				new EncounterTypeSlotRoomData(
					challengeRoomDatas,
					m_liChallengeEncounterSlots,
					DungeonRoom.DungeonEncounterType.Challenge,
					m_floorData.iChallengeEncounterAmount),
				new EncounterTypeSlotRoomData(
					genericRoomDatas,
					m_liGenericEncounterSlots,
					DungeonRoom.DungeonEncounterType.Normal,
					0)
			};
			
			// OrderBy is stable, so types with equal candidate counts keep the order listed above.
			listSlotData = listSlotData.OrderBy(x => x.m_liRoomDataList.Count).ToList();

			// Only the first room type is checked. The combined A, B and C pass counts as combat;
			// Entry and Exit passes do not.
			var bCombatRoom = _eRoomType[0] == DungeonRoom.DungeonRoomType.A
			                  || _eRoomType[0] == DungeonRoom.DungeonRoomType.B
			                  || _eRoomType[0] == DungeonRoom.DungeonRoomType.C;


			foreach (var data in listSlotData)
			{
				// The remainder is the floor-wide requirement minus rooms of this type already
				// placed, including those placed by earlier passes. Example: a requirement of 3
				// with 1 already placed gives 2.
				var iDungeonEncounterTypeCounter = data.m_iRequiredAmount - m_runtimeCollection.iGetEncounterCount(data.m_eEncounterType);
				
				// A combat pass with no slots of this type sends the whole remainder to special
				// slots.
				if (bCombatRoom && data.m_liSlots.Count == 0)
				{
					FindAndAssignSpecialSlot(data, listSlotData, iDungeonEncounterTypeCounter);
					continue;
				}
				
				for (int iSlotIndex = 0; iSlotIndex < data.m_liSlots.Count; iSlotIndex++)
				{
					if (data.m_eEncounterType != DungeonRoom.DungeonEncounterType.Normal
						&& data.m_iRequiredAmount - m_runtimeCollection.iGetEncounterCount(data.m_eEncounterType) <= 0)
					{
						break;
					}

					var bIsLastIndex = iSlotIndex == data.m_liSlots.Count - 1;
					
					// Candidates must match the slot's room type. The random pick comes from a
					// filtered copy, so the Remove below takes it out of the real list. A null
					// pick means nothing fits, and the slot stays empty.
					var suitableRoomData = data.m_liRoomDataList
						.Where(x => x.eRuntimeRoomType == data.m_liSlots[iSlotIndex].eRoomType).ToList()
						.RemoveRandomWithSystemSeed(DungeonSeedData.RandomInstance);

					if (suitableRoomData == null)
					{
						continue;
					}
				
					data.m_liRoomDataList.Remove(suitableRoomData);
					// Removes the chosen room from every type's list, so it cannot be placed again
					// for another encounter type in this pass.
					RemoveRoomsInAllDatas(listSlotData, suitableRoomData);
					
					m_runtimeCollection.m_liRuntimeData
						.Add(new DungeonRoomRuntimeData(
							data.m_liSlots[iSlotIndex], 
							suitableRoomData, 
							null));
				
					m_runtimeCollection.IncrementRoomCount(data.m_eEncounterType);

					// only for combat rooms, if there are no more free slots, but required encounters remain, give them a special slot
					if (bCombatRoom && bIsLastIndex)
					{
						iDungeonEncounterTypeCounter = data.m_iRequiredAmount - m_runtimeCollection.iGetEncounterCount(data.m_eEncounterType);
						FindAndAssignSpecialSlot(data, listSlotData, iDungeonEncounterTypeCounter);
					}
				}
			}
		}

		/// <summary>
		/// Empties the per-encounter lists so each AssignRoomsToSlots pass starts from the slots it
		/// is given.
		/// </summary>
		private void ClearSlots()
		{
			m_liGoalEncounterSlots.Clear();
			m_liShopEncounterSlots.Clear();
			m_liEventEncounterSlots.Clear();
			m_liChallengeEncounterSlots.Clear();
			m_liGenericEncounterSlots.Clear();
			m_liSpecialSlots.Clear();

		}

		/// <summary>
		/// Every list is shuffled with the same generator in a fixed order, and each call passes
		/// the input list's size as the count argument.
		/// </summary>
		private void ShuffleSlots(List<DungeonRoomSlot> _liRoomSlots)
		{
			m_liGoalEncounterSlots		.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			m_liShopEncounterSlots		.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			m_liEventEncounterSlots		.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			m_liChallengeEncounterSlots	.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			m_liGenericEncounterSlots	.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			m_liSpecialSlots			.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
			
			_liRoomSlots				.ShuffleWithSystemSeed(_liRoomSlots.Count, DungeonSeedData.RandomInstance);
		}
		
		/// <summary>
		/// Places up to _iRemaining rooms of a non-Normal encounter type into special slots whose
		/// room type matches the room, converting each used slot to that encounter type. Stops
		/// early when the special slots run out.
		/// </summary>
		private void FindAndAssignSpecialSlot(
			EncounterTypeSlotRoomData _data, 
			List<EncounterTypeSlotRoomData> _liAllAssignableRooms,
			int _iRemaining)
		{
			if (_data.m_eEncounterType == DungeonRoom.DungeonEncounterType.Normal)
			{
				return;
			}
			
			if (_iRemaining <= 0)
			{
				return;
			}
			
			for (int i = 0; i < _iRemaining; i++)
			{
				if (m_liSpecialSlots.Count == 0)
				{
					break;
				}
				
				// Only rooms with at least one matching special slot are considered, so the slot
				// lookup below finds a match.
				var fitRooms = liGetRoomsWithAvailableSlots(_data);

				if (fitRooms.Count == 0)
				{
					continue;
				}
				
				var room     = fitRooms.RemoveRandomWithSystemSeed(DungeonSeedData.RandomInstance);
				_data.m_liRoomDataList.Remove(room);
				
				if (room == null)
				{
					continue;
				}
				
				var slot     = m_liSpecialSlots.Where(x => x.eRoomType == room.eRuntimeRoomType).ToList()
					.RemoveRandomWithSystemSeed(DungeonSeedData.RandomInstance);
				if (slot == null)
				{
					continue;
				}
				m_liSpecialSlots.Remove(slot);
				
				slot.SetEncounterType(_data.m_eEncounterType);
			
				RemoveRoomsInAllDatas(_liAllAssignableRooms, room);
				m_runtimeCollection.m_liRuntimeData
					.Add(new DungeonRoomRuntimeData(slot, room, null));
				
				m_runtimeCollection.IncrementRoomCount(_data.m_eEncounterType);
			}
		}

		/// <summary>
		/// Collects the rooms of _data whose runtime room type appears on at least one remaining
		/// special slot.
		/// </summary>
		private List<DungeonRoomData> liGetRoomsWithAvailableSlots(EncounterTypeSlotRoomData _data)
		{
			List<DungeonRoomData> liRoomsWithAvailableSlots = new List<DungeonRoomData>();
			
			for (int i = 0; i < _data.m_liRoomDataList.Count; i++)
			{
				var liSlots = m_liSpecialSlots.Where(x => x.eRoomType == _data.m_liRoomDataList[i].eRuntimeRoomType).ToList();
				
				if(liSlots.Count > 0)
				{
					liRoomsWithAvailableSlots.Add(_data.m_liRoomDataList[i]);
				}
			}

			return liRoomsWithAvailableSlots;
		}

		/// <summary>
		/// Applies RemoveRooms to every encounter type's candidate list.
		/// </summary>
		private void RemoveRoomsInAllDatas(List<EncounterTypeSlotRoomData> _liAllAssignableRooms, DungeonRoomData _room)
		{
			for (int i = 0; i < _liAllAssignableRooms.Count; i++)
			{
				RemoveRooms(_liAllAssignableRooms[i].m_liRoomDataList, _room);
			}
		}
		
		/// <summary>
		/// Calls Remove repeatedly; once the room is gone, further calls change nothing.
		/// </summary>
		private void RemoveRooms(List<DungeonRoomData> _liDungeonRooms, DungeonRoomData _room)
		{
			for (int i = 0; i < _liDungeonRooms.Count; i++)
			{
				_liDungeonRooms.Remove(_room);
			}
		}

		/// <summary>
		/// Special slots, and any encounter type not listed here, are not collected.
		/// </summary>
		private void GetAllEncounterSlots(List<DungeonRoomSlot> _liRoomSlots)
		{
			for (int i = 0; i < _liRoomSlots.Count; i++)
			{
				switch (_liRoomSlots[i].eEncounterType)
				{
					case DungeonRoom.DungeonEncounterType.DeadEnd :
						m_liGoalEncounterSlots.Add(_liRoomSlots[i]);
						break;
					case DungeonRoom.DungeonEncounterType.Shop :
						m_liShopEncounterSlots.Add(_liRoomSlots[i]);
						break;
					case DungeonRoom.DungeonEncounterType.Event :
						m_liEventEncounterSlots.Add(_liRoomSlots[i]);
						break;
					case DungeonRoom.DungeonEncounterType.Challenge :
						m_liChallengeEncounterSlots.Add(_liRoomSlots[i]);
						break;
					case DungeonRoom.DungeonEncounterType.Normal :
						m_liGenericEncounterSlots.Add(_liRoomSlots[i]);
						break;
				}	
			}
		}
		
		/// <summary>
		/// Returns the floor data's own lists, so callers that tag entries change them on the floor
		/// data. Returns null for any other type.
		/// </summary>
		private List<DungeonRoomData> GetRoomsByRoomType(DungeonRoom.DungeonRoomType _eRoomType)
		{
			switch (_eRoomType)
			{
				case DungeonRoom.DungeonRoomType.Entry:
					return m_floorData.EntryRoomsList.liRoomsList;
				case DungeonRoom.DungeonRoomType.Exit:
					return m_floorData.ExitRoomsList.liRoomsList;
				case DungeonRoom.DungeonRoomType.A:
					return m_floorData.RoomsListA.liRoomsList;
				case DungeonRoom.DungeonRoomType.B:
					return m_floorData.RoomsListB.liRoomsList;
				case DungeonRoom.DungeonRoomType.C:
					return m_floorData.RoomsListC.liRoomsList;
				default:
					return null;
			}
		}

		/// <summary>
		/// First step of the per-room chain: blockout, static encounter, environment audio,
		/// encounter design and props, then OnRoomLoaded moves to the next index. Rooms flagged to
		/// skip the blockout go straight to the next step.
		/// </summary>
		private void LoadBlockOutScene()
		{
			if (m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_roomData.bSkipBlockoutScene)
			{
				OnBlockOutSceneLoaded();
				return;
			}

	        UnitySceneManager.LoadScene(
		        m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_roomData.LevelBlockoutScene,
		        OnBlockOutSceneLoaded);
		}
		
		/// <summary>
		/// Optional editor pause, then the chain continues with the room's static encounter scene.
		/// </summary>
		private void OnBlockOutSceneLoaded()
		{
			if (m_floorData.bPauseAfterBlockOutLoaded)
			{
				Debug.Break();
			}
			
			OnStaticEnvironmentLoaded();
		}

		/// <summary>
		/// Loads the room's static encounter scene; the audio scene follows in
		/// OnStaticEncounterLoaded.
		/// </summary>
		private void OnStaticEnvironmentLoaded()
        {
	        
	        
	        if (m_floorData.bPauseAfterStaticEnvironmentLoaded)
	        {
		        Debug.Break();
	        }
        
	        UnitySceneManager.LoadScene(
		        m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_roomData.StaticEncounterScene,
		        OnStaticEncounterLoaded);
        }
        
        private void OnStaticEncounterLoaded()
        {
	        if (m_floorData.bPauseAfterStaticEncounterLoaded)
	        {
		        Debug.Break();
	        }
	        
	        UnitySceneManager.LoadScene(
		        m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_roomData.EnvironmentAudioScene,
		        OnAudioLoaded);
        }
        
        private void OnAudioLoaded()
        {
	        if (m_floorData.bPauseAfterAudioScenesLoaded)
	        {
		        Debug.Break();
	        }
	        
	        LoadRoomEncounter();
        }

		
		/// <summary>
		/// Draw order: special encounter types first, in list order, then Normal rooms in a second
		/// loop, so the draws come from DungeonSeedData in a fixed sequence. A list with one scene
		/// uses index 0 without a draw. The lists are expected to be non-empty.
		/// </summary>
		private void RandomizeEncounter()
		{
			int iEncounterDesignChoice = -1;
			
			List<DungeonRoomRuntimeData> runtimeData = m_runtimeCollection.m_liRuntimeData;
			
			for (int i = 0; i < runtimeData.Count; i++)
			{
				switch (runtimeData[i].m_slot.eEncounterType)
				{
					case DungeonRoom.DungeonEncounterType.DeadEnd:

						iEncounterDesignChoice = runtimeData[i].m_roomData.liGoalEncounterDesignScenes.Count > 1
							? DungeonSeedData.RandomInstance.Next(0, runtimeData[i].m_roomData.liGoalEncounterDesignScenes.Count)
							: 0;
						
						runtimeData[i].m_encounterSceneData =
							runtimeData[i].m_roomData.liGoalEncounterDesignScenes[iEncounterDesignChoice];
						
						break;

					case DungeonRoom.DungeonEncounterType.Event:
						
						iEncounterDesignChoice = runtimeData[i].m_roomData.liEventEncounterDesignScenes.Count > 1
							? DungeonSeedData.RandomInstance.Next(0, runtimeData[i].m_roomData.liEventEncounterDesignScenes.Count)
							: 0;
						
						runtimeData[i].m_encounterSceneData =
							runtimeData[i].m_roomData.liEventEncounterDesignScenes[iEncounterDesignChoice];

						break;

					case DungeonRoom.DungeonEncounterType.Challenge: 

						iEncounterDesignChoice = runtimeData[i].m_roomData.liChallengeEncounterDesignScenes.Count > 1
                            ? DungeonSeedData.RandomInstance.Next(0, runtimeData[i].m_roomData.liChallengeEncounterDesignScenes.Count)
                            : 0;
						
						runtimeData[i].m_encounterSceneData =
							runtimeData[i].m_roomData.liChallengeEncounterDesignScenes[iEncounterDesignChoice];
						
						break;

					case DungeonRoom.DungeonEncounterType.Shop:
						
						iEncounterDesignChoice = runtimeData[i].m_roomData.liShopEncounterDesignScenes.Count > 1
							? DungeonSeedData.RandomInstance.Next(0, runtimeData[i].m_roomData.liShopEncounterDesignScenes.Count)
							: 0;
						
						runtimeData[i].m_encounterSceneData =
							runtimeData[i].m_roomData.liShopEncounterDesignScenes[iEncounterDesignChoice];
						
						break;
				}
				
			}

			// Normal rooms are handled after all special ones, so adding or removing a special
			// room changes the draws that the Normal rooms receive.
			for (int i = 0; i < runtimeData.Count; i++)
			{
				if (runtimeData[i].m_slot.eEncounterType == DungeonRoom.DungeonEncounterType.Normal)
				{
					iEncounterDesignChoice = runtimeData[i].m_roomData.liGenericEncounterDesignScenes.Count > 1
						? DungeonSeedData.RandomInstance.Next(0, runtimeData[i].m_roomData.liGenericEncounterDesignScenes.Count)
						: 0;
						
					runtimeData[i].m_encounterSceneData =
						runtimeData[i].m_roomData.liGenericEncounterDesignScenes[iEncounterDesignChoice];
				}
			}
		}
		
        /// <summary>
        /// Can be skipped by a debug flag, and invalid encounter designs are skipped. Exceptions
        /// are logged with the room and rethrown, which stops the chain.
        /// </summary>
        private void LoadRoomEncounter()
        {
	        if (s_bDontLoadEncounterScene)
	        {
		        OnRoomEncounterLoaded();
		        return;
	        }

            try
            {
	            if (m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_encounterSceneData
		                .bIsEncounterSceneValidToLoad())
	            {
	                UnitySceneManager.LoadScene(
		                m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_encounterSceneData
			                .EncounterDesignScene,
		                OnRoomEncounterLoaded);
	            }
	            else
	            {
		            OnRoomEncounterLoaded();		            
	            }
            }
            catch (Exception e)
            {
	            Debug.Log(
		            $"An exception {e} occured loading the EncounterDesignSceneObject of room {m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_dungeonRoom}");
                throw;
            }
           
        }

       
		
        /// <summary>
        /// Same pattern as LoadRoomEncounter, applied to the environment props scene.
        /// </summary>
        private void OnRoomEncounterLoaded()
        {
	        if (s_bDontLoadRoomProps)
	        {
		        OnRoomLoaded();
		        return;
	        }
	        
            try
            {
            if (m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_encounterSceneData
	                .bIsRoomPropSceneValidToLoad())
            {
                UnitySceneManager.LoadScene(
	                m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_encounterSceneData.EnvironmentProps,
	                OnRoomPropsLoaded);
            }
            else
            {
	            OnRoomPropsLoaded();
            }
            }
            catch (Exception e)
            {
	            Debug.Log($"An exception {e} occured loading the EnvironmentPropsObject of room {m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_dungeonRoom}");
	            throw;
            }
        }

        private void OnRoomPropsLoaded()
        {
	        OnRoomLoaded();
        }
		
		/// <summary>
		/// Repeats the chain until the last index, then allows persistent scenes to be released
		/// again and finishes generation.
		/// </summary>
		private void OnRoomLoaded()
		{
			if (m_iSceneLoadingCounter != m_runtimeCollection.m_liRuntimeData.Count - 1)
			{
				m_iSceneLoadingCounter++;
				LoadBlockOutScene();
				return;
			}
			
			UnitySceneManager.eAssetReleaseMode = UnitySceneManager.AssetReleaseMode.AlsoUnloadPersistentScenes;
			
			FinishDungeonGeneration();
		}

		private void FinishDungeonGeneration()
		{
			// Resetting the index to 0 makes SetEntryRoom pick the first runtime entry.
			m_iSceneLoadingCounter = 0;

			// Spawn sections gathered across all rooms are processed once, before the hubs are
			// disposed further down.
			foreach (var registrationHub in m_dictRegistrationHubs)
			{
				registrationHub.Value.ProcessRegisteredSpawnSections();
			}
			
			// RegisterDungeonRoom switches off a room's generation state only when the next room
			// registers, so the last room is switched off here.
			m_runtimeCollection.m_liRuntimeData[m_runtimeCollection.m_liRuntimeData.Count - 1].m_dungeonRoom
				.SetInGenerationState(false);

			// Unassigned A, B and C slots lose their connections and are hidden before the portals
			// are wired. CreateSingleConnection disables a portal whose connection slot is
			// inactive in the hierarchy or has no target.
			DeactivateUnassignedSlots(m_liFloorARoomSlots);
			DeactivateUnassignedSlots(m_liFloorBRoomSlots);
			DeactivateUnassignedSlots(m_liFloorCRoomSlots);
			
			CreateDungeonConnections();
			
			foreach (var registrationHub in m_dictRegistrationHubs)
			{
				registrationHub.Value.Dispose();
			}

			// Needs m_connectionRuntimeData, which CreateDungeonConnections creates for every
			// entry.
			InformDungeonRoomsAboutAdjacentRooms();

			// Old challenges are disposed before new ones may be generated.
			TryClearChallenges();
			
			TryGenerateChallenges();

			ClearEnemyPools();
			
			SetEntryRoom();
			
			// The entry room's spawn points for its slot become the target of the pending entrance
			// teleport.
			SetPlayerTeleportValues(m_entryRoomRuntime.m_dungeonRoom.GetSpawnsFromSlot(m_entryRoomRuntime.m_slot.eSpawnPoint));
			EntityPossessionManager.Instance.SetPlayerTeleportTargetValues(s_teleportationData);
			
			// The clock and player health restart only on the first floor. Companion health resets
			// on every floor.
			if (!s_bSuccessiveFloor)
			{
				DungeonClock.Reset();
				
				ResetPlayerHealth();
			}
			
			ResetPlayerCompanionHealth();
			
			DungeonGenerationDebugWriter.DebugCollectGenerationData(m_runtimeCollection, DungeonParentSeedData, s_bSuccessiveFloor);
			SaveDebugRunInformation();
			s_dungeonGenerationFinished?.Invoke();
			
			// Inform all objects that listen to the DungeonEvent --> DungeonFloorEntered.
			UnityEventManager<DungeonEvent>.Instance
				.TriggerEvent(new DungeonFloorEnteredEvent(m_floorData.strFloorName, s_bSuccessiveFloor, m_floorData.bShowFloorEnteredPopup, gameObject));
			
			// Clearing this releases the teleport validator, which then calls StartFloor. Agents
			// are re-enabled last.
			s_bGeneratingDungeon = false;

			EntityManager.Instance.EnableAgents();
		}
		
		/// <summary>
		/// Completion step of the entry teleport, chosen by whether this is a successive floor.
		/// </summary>
		private static void StartFloor()
		{
			if (s_bSuccessiveFloor)
			{
				StartSuccessiveFloor();
				return;
			}
			
			StartFirstFloor();
		}
		
		/// <summary>
		/// Begins a run: starts the clock and stat tracking, restoring tracking from the save copy
		/// when resumed, and counts a run start outside the tutorial.
		/// </summary>
		private static void StartFirstFloor()
		{
			DungeonClock.Start();

			StatTracker.Instance.StartTracking(s_bDungeonRunSaveDataLoaded ? s_dungeonRunSaveData.StatTrackingCopy : null);

			var constants = GameConstants.GameConstants.Instance.DungeonGenerationConstants;
			
			if (!GameStateManager.bInTutorial
				&& ProgressionSaveData.bIsProgressionMilestoneUnlocked(constants.TutorialCompletedMilestone))
			{
				StatTracker.Instance.ModifyStat(GameConstants.GameConstants.Instance.DungeonGenerationConstants.DungeonRunsStartedStatSO, 1);
			}

			// Requires s_dungeonRunSaveData, which TryCreateDungeonRunSaveData creates except in
			// generation tests.
			s_dungeonRunSaveData.CreateDataCopies();
			s_bDungeonRunSaveDataLoaded = false;
			
			// Inform all objects that listen to the DungeonEvent --> DungeonStarted.
			UnityEventManager<DungeonEvent>.Instance
				.TriggerEvent(new DungeonStartedEvent(Instance.gameObject));

			OnDungeonFloorStarted?.Invoke();
		}
		
		/// <summary>
		/// A resumed run rebuilds the clock from the saved elapsed time. Otherwise the clock that
		/// was paused at the end of the previous floor continues.
		/// </summary>
		private static void StartSuccessiveFloor()
		{
			s_dungeonRunSaveData?.UpdateDaytime(DaytimeManager.s_eActiveDaytime);
			
			if (s_bDungeonRunSaveDataLoaded)
			{
				DungeonClock = new IngameClock(s_dungeonRunSaveData.ElapsedDungeonTimeSpan);
			}
			
			DungeonClock.Start();
			
			StatTracker.Instance.StartTracking(s_bDungeonRunSaveDataLoaded ? s_dungeonRunSaveData.StatTrackingCopy : null);
			
			s_bDungeonRunSaveDataLoaded = false;

			OnDungeonFloorStarted?.Invoke();
		}
		
		// Debug Utility
		private void SaveDebugRunInformation()
		{
			// Colons in the timestamp become dashes so the timestamp can be part of a file name.
			// Before writing, files in GenerationData are trimmed with a count limit of 79.
			string strFileName = DateTime.Now.ToString("yyyy:MM:dd:H:m:ss").Replace(':', '-');
			string strFilePath = Path.Combine(Application.persistentDataPath, "GenerationData");
   
			DebugWriter.DeleteOldestFilesInPathOfExtensionAboveCount(strFilePath, "*.*", 79);
			DebugWriter.WriteToFile(strFilePath, $"DungeonGenerationData-Seed-{DungeonSeedData.iSeed}-{DungeonSeedData.strSeedVisual}-{RuntimeCollection.m_strChosenFloor}-{strFileName}.txt", false);
		}

		
		/// <summary>
		/// Challenges appear only on floors completed at least once, when the layout allows them
		/// and not all modifiers are active.
		/// </summary>
		private void TryGenerateChallenges()
		{
			if (m_layoutCache.bGenerateChallenges && !s_bAllModifiersActive && SaveLoadManager.Instance.LoadProgressionDataWithKey
				    <List<string>>("CompletedDungeonFloors", new List<string>()).Contains(m_floorData.strGuid))
			{
				m_floorChallengeSelector = new DungeonChallengeSelector(m_floorData, DungeonSeedData);
				m_floorChallengeSelector.StartChallengeSelection();
			}
		}

		/// <summary>
		/// Valid only after TryGenerateChallenges has created the selector.
		/// </summary>
		public TaskBase_SO GetCurrentCombatChallengeInstance()
		{
			return m_floorChallengeSelector.SelectedCombatChallenge;
		}

		public TaskBase_SO GetCurrentExplorationChallengeInstance()
		{
			return m_floorChallengeSelector.SelectedExplorationChallenge;
		}
		
		/// <summary>
		/// The checks here mirror TryGenerateChallenges except for the completed-floor check, so
		/// the selector still has to exist.
		/// </summary>
		public void SetCombatChallenge(TaskBase_SO _combatTask)
		{
			if (m_layoutCache.bGenerateChallenges && !s_bAllModifiersActive)
			{
				m_floorChallengeSelector.SetCombatChallenge(_combatTask);
			}
		}
		
		public void SetExplorationChallenge(TaskBase_SO _explorationTask)
		{
			if (m_layoutCache.bGenerateChallenges && !s_bAllModifiersActive)
			{
				m_floorChallengeSelector.SetExplorationChallenge(_explorationTask);
			}
		}

		private void TryClearChallenges()
		{
			if (m_floorChallengeSelector != null)
			{
				m_floorChallengeSelector.ClearChallengesAndDispose();
				m_floorChallengeSelector = null;
			}
		}

		/// <summary>
		/// A slot with no room assigned loses its connections and its object is deactivated.
		/// </summary>
		private void DeactivateUnassignedSlots(List<DungeonRoomSlot> _liSlots)
		{
			for (int i = 0; i < _liSlots.Count; i++)
			{
				if (_liSlots[i].DungeonRoom == null)
				{
					_liSlots[i].ConnectionData.SeverConnections();
					_liSlots[i].gameObject.SetActive(false);
				}
			}
		}
		
		/// <summary>
		/// Wires each room's four portals from its slot's connection data, creating the connection
		/// record on first use.
		/// </summary>
		private void CreateDungeonConnections()
		{
			for (int i = 0; i < m_runtimeCollection.m_liRuntimeData.Count; i++)
			{
				DungeonRoomRuntimeData runtimeData = m_runtimeCollection.m_liRuntimeData[i];
				
				runtimeData.m_connectionRuntimeData ??=  new ConnectionRuntimeData();
				
				CreateSingleConnection(runtimeData, runtimeData.m_slot.ConnectionData.NorthConnectionSlot, runtimeData.m_dungeonRoom.PortalNorth);
				CreateSingleConnection(runtimeData, runtimeData.m_slot.ConnectionData.EastConnectionSlot, runtimeData.m_dungeonRoom.PortalEast);
				CreateSingleConnection(runtimeData, runtimeData.m_slot.ConnectionData.SouthConnectionSlot, runtimeData.m_dungeonRoom.PortalSouth);
				CreateSingleConnection(runtimeData, runtimeData.m_slot.ConnectionData.WestConnectionSlot, runtimeData.m_dungeonRoom.PortalWest);
			}
		}
		
		/// <summary>
		/// Example: a room's East connection slot targets a neighbour's West slot. The neighbour is
		/// stored as the east target, and the portal sends players to the neighbour's West spawns.
		/// A target slot that belongs to no placed room is logged and leaves the portal unchanged.
		/// </summary>
		private void CreateSingleConnection(DungeonRoomRuntimeData _runtimeData, DungeonRoomConnectionSlot _connectionSlot, PlayerTeleportationTrigger _teleportationTrigger)
		{
			if (_connectionSlot.TargetSlot == null || !_connectionSlot.gameObject.activeInHierarchy)
			{
				_teleportationTrigger.gameObject.SetActive(false);
				return;
			}

			var targetRoom = m_runtimeCollection.m_liRuntimeData.FirstOrDefault(x => x.m_slot.ConnectionData.bContainsConnectionSlot(_connectionSlot.TargetSlot));

			if (targetRoom == null)
			{
				Debug.LogError($"Room connection {_connectionSlot} with TargetSlot: " +
				               $"{_connectionSlot.TargetSlot} couldnt find a dungeon room where {_connectionSlot.TargetSlot} was part of.");
				return;
			}

			AssignTargetRoom(_runtimeData, targetRoom.m_dungeonRoom, _connectionSlot.eSlotOrientation);
			
			var targetSpawnData = targetRoom.m_dungeonRoom.GetSpawnsFromSlot(_connectionSlot.TargetSlot.eSlotOrientation);
			
			_teleportationTrigger.SetConnection(targetSpawnData);
		}
		
		// Set the room on the Teleport Triggers
		private DungeonRoom AssignTargetRoom(DungeonRoomRuntimeData _runtimeData, DungeonRoom _targetRoom, DungeonRoom.SlotOrientation _eSlotOrientation)
		{
			// Stores the target under the orientation of the connection slot; any other
			// orientation stores nothing.
			return _eSlotOrientation switch
			{
				DungeonRoom.SlotOrientation.North => _runtimeData.m_connectionRuntimeData.m_targetRoomNorth = _targetRoom,
				DungeonRoom.SlotOrientation.East  => _runtimeData.m_connectionRuntimeData.m_targetRoomEast  = _targetRoom,
				DungeonRoom.SlotOrientation.South => _runtimeData.m_connectionRuntimeData.m_targetRoomSouth = _targetRoom,
				DungeonRoom.SlotOrientation.West  => _runtimeData.m_connectionRuntimeData.m_targetRoomWest  = _targetRoom,
				_ => null
			};
		}

		/// <summary>
		/// During generation, objects attach to the room currently loading; afterwards, to the
		/// current room. The key is that room's environment scene GUID.
		/// </summary>
		private void RegisterSceneDependantObject(ISceneDependantBehaviour _iSceneDependantBehaviour)
		{
			if (!s_bGeneratingDungeon)
			{
				AddSceneDependency(strGetEnvironmentAssetGUID(CurrentRoomRuntimeData), _iSceneDependantBehaviour);
				return;
			}
			
			AddSceneDependency(strGetEnvironmentAssetGUID(m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter]), _iSceneDependantBehaviour);


			void AddSceneDependency(string _strSceneAssetGUID, ISceneDependantBehaviour _iSceneDependant)
			{
				if (!m_dictSceneDependantBehaviours.ContainsKey(_strSceneAssetGUID))
				{
					m_dictSceneDependantBehaviours.Add(_strSceneAssetGUID, new List<ISceneDependantBehaviour>());
				}
				
				m_dictSceneDependantBehaviours[_strSceneAssetGUID].Add(_iSceneDependant);

				_iSceneDependant.OnSceneDependantBehaviourRegistered();
			}
		}

		/// <summary>
		/// Removes the object from every scene list. Does nothing once OnDestroy has nulled the
		/// dictionary.
		/// </summary>
		private void UnregisterSceneDependantObject(ISceneDependantBehaviour _iSceneDependantBehaviour)
		{
			if (m_dictSceneDependantBehaviours == null)
			{
				return;
			}
			
			foreach (List<ISceneDependantBehaviour> liSceneDependants in m_dictSceneDependantBehaviours.Values)
			{
				liSceneDependants.Remove(_iSceneDependantBehaviour);
			}
		}

        
		/// <summary>
		/// Called as each room spawns. Binds the room instance to the runtime entry at
		/// m_iSceneLoadingCounter. Dictionary.Add throws if the same room registers twice.
		/// </summary>
		public void RegisterDungeonRoom(DungeonRoom _dungeonRoom)
		{
			m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_dungeonRoom = _dungeonRoom;
			m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_slot.SetDungeonRoom(_dungeonRoom);
			_dungeonRoom.SetDungeonRoomType(m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_slot.eRoomType);
			
			m_dictRoomToRuntimeData.Add(_dungeonRoom, m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter]);
			
			_dungeonRoom.SetInGenerationState(true);

			// Only the room being loaded stays in generation state.
			if (m_iSceneLoadingCounter != 0)
			{
				m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter - 1].m_dungeonRoom.SetInGenerationState(false);
            }

            m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_dungeonRoom.OnRoomContentChanged
				+= m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter].m_slot.OnDungeonRoomContentChanged;
		}
		
		/// <summary>
		/// Sections handled per room return at once. The rest go to a hub for their type, created
		/// on first use with the floor data and DungeonSeedData.
		/// </summary>
		public DungeonRoom TryRegisterSpawnSection(DungeonRoomSpawnSection _spawnSection)
		{
			
			DungeonRoomRuntimeData runtimeData = m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter];
			DungeonGenerationDebugWriter.s_liSpawnSectionOrder.Add(_spawnSection.name + " of room " + runtimeData.m_dungeonRoom.strDungeonRoomName);
			runtimeData.m_liSpawnSections.Add(_spawnSection);

			if (_spawnSection.bIsSpawnSectionHandledPerRoom)
			{
				return runtimeData.m_dungeonRoom;
			}
			
			if (!m_dictRegistrationHubs.ContainsKey(_spawnSection.eSpawnSectionType))
			{
					
				m_dictRegistrationHubs.Add(
					_spawnSection.eSpawnSectionType, new SpawnSectionRegistrationHub(m_floorData, DungeonSeedData));
				m_dictRegistrationHubs[_spawnSection.eSpawnSectionType].RegisterSpawnSection(_spawnSection);
			}
			else
			{
				m_dictRegistrationHubs[_spawnSection.eSpawnSectionType].RegisterSpawnSection(_spawnSection);
			}

			return runtimeData.m_dungeonRoom;
		}
		
		
		/// <summary>
		/// Relies on the index being 0, as FinishDungeonGeneration sets it. The environment load is
		/// requested and the visit flags are set right after the request; scene dependants are
		/// notified in the load callback.
		/// </summary>
		private void SetEntryRoom()
		{
			CurrentRoomRuntimeData = m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter];
			
			UnitySceneManager.LoadScene(GetRoomEnvironmentScene(CurrentRoomRuntimeData), OnRoomEnvironmentLoaded);
			
			void OnRoomEnvironmentLoaded()
			{
				string strGuid = strGetEnvironmentAssetGUID(CurrentRoomRuntimeData);
				
				if (m_dictSceneDependantBehaviours.TryGetValue(strGuid, out List<ISceneDependantBehaviour> iSceneDependants))
				{
					iSceneDependants.ForEach(x => 
					{
						x.OnDependantSceneLoaded();
					});
				}
			}
			
			m_entryRoomRuntime = m_runtimeCollection.m_liRuntimeData[m_iSceneLoadingCounter];
			
			m_entryRoomRuntime.m_slot.SetVisited(true);
			m_entryRoomRuntime.m_dungeonRoom.SetVisited(true);
			m_entryRoomRuntime.m_dungeonRoom.SetCurrentRoom(true);

			UnityEventManager<DungeonEvent>.Instance
				.TriggerEvent(new DungeonRoomChangedEvent(
					m_entryRoomRuntime.m_slot.gameObject,
					null,
					m_entryRoomRuntime.m_dungeonRoom));
		}

		/// <summary>
		/// Copies the positions and rotations of both players and their companions into the shared
		/// teleport buffer.
		/// </summary>
		private void SetPlayerTeleportValues(WorldRoomSpawnData _spawnData)
		{
			s_teleportationData.m_v3TeleportPosP1       = _spawnData.tPlayer1Spawn.position;
			s_teleportationData.m_v3TeleportPosP1Companion  = _spawnData.tPlayer1CompanionSpawn.position;
			s_teleportationData.m_v3TeleportPosP2       = _spawnData.tPlayer2Spawn.position;
			s_teleportationData.m_v3TeleportPosP2Companion  = _spawnData.tPlayer2CompanionSpawn.position;
			
			s_teleportationData.m_qTeleportRotationP1      = _spawnData.tPlayer1Spawn.rotation;
			s_teleportationData.m_qTeleportRotationP1Companion = _spawnData.tPlayer1CompanionSpawn.rotation;
			s_teleportationData.m_qTeleportRotationP2      = _spawnData.tPlayer2Spawn.rotation;
			s_teleportationData.m_qTeleportRotationP2Companion = _spawnData.tPlayer2CompanionSpawn.rotation;
		}
		
		/// <summary>
		/// Direct room teleport. Players move to the room's teleport spawns, and the room swap
		/// happens while the screen is black.
		/// </summary>
		private void OnPlayerTeleportToRoom(DungeonRoom _targetRoom)
		{
			var spawnData = _targetRoom.SpawnDataTeleport;
			SetPlayerTeleportValues(spawnData);
			EntityPossessionManager.Instance.TeleportPlayers(s_teleportationData, TransitionType.BLACK, true, 
				() => OnPlayerTeleportBlackScreen(_targetRoom), null, null, true);
		}
		
		private void OnPlayerTeleportBlackScreen(DungeonRoom _targetRoom)
		{
			PlayerChangeCurrentDungeonRoom(CurrentRoomRuntimeData, _targetRoom);
		}
		
		/// <summary>
		/// Before any room is current, the portal's own room is looked up in the map instead.
		/// </summary>
		private void OnPlayerExitedByPortal(DungeonRoom _room, DungeonRoom.SlotOrientation _eOrientationOfPortal)
		{
			DungeonRoomRuntimeData exitRoomRuntimeData = CurrentRoomRuntimeData == null
				? m_dictRoomToRuntimeData[_room]
				: CurrentRoomRuntimeData;

			DungeonRoom targetRoom = exitRoomRuntimeData.m_connectionRuntimeData
				.GetTargetRoom(_eOrientationOfPortal);
			
			PlayerChangeCurrentDungeonRoom(exitRoomRuntimeData, targetRoom);
		}

		/// <summary>
		/// Unload notifications go out while CurrentRoomRuntimeData still points at the old room,
		/// because the local helper reads it; switching first would notify the new room's
		/// dependants. The old environment then unloads, the current room switches, and the new one
		/// loads. Exceptions are logged, not rethrown.
		/// </summary>
		private void PlayerChangeCurrentDungeonRoom(DungeonRoomRuntimeData _exitRoomRuntimeData, DungeonRoom _targetRoom)
		{
			try
			{
				CallOnSceneDependantBehaviours(true);
				UnitySceneManager.UnloadScene(GetRoomEnvironmentScene(_exitRoomRuntimeData));
				
				_exitRoomRuntimeData.m_dungeonRoom.SetCurrentRoom(false);

				// Throws into the catch below if the target room was never registered.
				DungeonRoomRuntimeData runtimeData = m_dictRoomToRuntimeData[_targetRoom];

				CurrentRoomRuntimeData = runtimeData;

				UnitySceneManager.LoadScene(GetRoomEnvironmentScene(CurrentRoomRuntimeData),
					() => 
					{ 
						CallOnSceneDependantBehaviours();
						CurrentRoomRuntimeData.m_dungeonRoom.SetVisited(true);
						CurrentRoomRuntimeData.m_dungeonRoom.SetCurrentRoom(true);
						
						CurrentRoomRuntimeData.m_slot.SetVisited(true);

						DebugHelper.Log("Player exited " + _exitRoomRuntimeData.m_dungeonRoom.strDungeonRoomName + 
						          " and entered " + CurrentRoomRuntimeData.m_dungeonRoom.strDungeonRoomName + ".", LogPrefix.Dungeon);
	
						UnityEventManager<DungeonEvent>.Instance
							.TriggerEvent(new DungeonRoomChangedEvent(
								CurrentRoomRuntimeData.m_slot.gameObject,
								_exitRoomRuntimeData.m_dungeonRoom,
								CurrentRoomRuntimeData.m_dungeonRoom));
					});
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		

			// Each dependant is called inside its own try, so one failure does not stop the rest.
			// Null entries are skipped.
			void CallOnSceneDependantBehaviours(bool _bUnloaded = false)
			{
				if (!m_dictSceneDependantBehaviours.ContainsKey(strGetEnvironmentAssetGUID(CurrentRoomRuntimeData)))
				{
					return;
				}
				
				foreach (ISceneDependantBehaviour dependantBehaviour in 
				         m_dictSceneDependantBehaviours[strGetEnvironmentAssetGUID(CurrentRoomRuntimeData)])
				{
					try
					{
						if (dependantBehaviour == null)
						{
							continue;
						}

						if (_bUnloaded)
						{
							dependantBehaviour.OnDependantSceneUnloaded();
						}
						else
						{
							dependantBehaviour.OnDependantSceneLoaded();
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
					}
				}
			}
		}

		private void InformDungeonRoomsAboutAdjacentRooms()
		{
			for (int i = 0; i < m_runtimeCollection.m_liRuntimeData.Count; i++)
			{
				var north = m_runtimeCollection.m_liRuntimeData[i].m_connectionRuntimeData.GetTargetRoom(DungeonRoom.SlotOrientation.North);
				var south = m_runtimeCollection.m_liRuntimeData[i].m_connectionRuntimeData.GetTargetRoom(DungeonRoom.SlotOrientation.South);
				var east  = m_runtimeCollection.m_liRuntimeData[i].m_connectionRuntimeData.GetTargetRoom(DungeonRoom.SlotOrientation.East);
				var west  = m_runtimeCollection.m_liRuntimeData[i].m_connectionRuntimeData.GetTargetRoom(DungeonRoom.SlotOrientation.West);
				
				
				m_runtimeCollection.m_liRuntimeData[i].m_dungeonRoom.AddAdjacentRoom(north, DungeonRoom.SlotOrientation.North);
				m_runtimeCollection.m_liRuntimeData[i].m_dungeonRoom.AddAdjacentRoom(south, DungeonRoom.SlotOrientation.South);
				m_runtimeCollection.m_liRuntimeData[i].m_dungeonRoom.AddAdjacentRoom(east, DungeonRoom.SlotOrientation.East);
				m_runtimeCollection.m_liRuntimeData[i].m_dungeonRoom.AddAdjacentRoom(west, DungeonRoom.SlotOrientation.West);
			}
		}
		
		/// <summary>
		/// Player 0 is always reset. Player 1 is reset only when present.
		/// </summary>
		private void ResetPlayerHealth()
		{
			if (s_bSuccessiveFloor)
				return;
			
			PlayerEntityController playerController = EntityPossessionManager.Instance.GetPlayerController(0);
			playerController.ResetEntityHealth();

			playerController = EntityPossessionManager.Instance.GetPlayerController(1);
			
			if (playerController != null)
			{
				playerController.ResetEntityHealth();
			}
		}
		
		/// <summary>
		/// Companions are optional on both players; player 1 itself may be absent.
		/// </summary>
		private void ResetPlayerCompanionHealth()
		{
			var playerController = EntityPossessionManager.Instance.GetPlayerController(0);
			playerController.CompanionEntity?.ResetEntityHealth(HealthType.Companion);

			playerController = EntityPossessionManager.Instance.GetPlayerController(1);
			
			if (playerController != null)
			{
				playerController.CompanionEntity?.ResetEntityHealth(HealthType.Companion);
			}
		}

		private void FinishDungeonFloorAndContinueRun(bool _bPlayTeleportationFx)
		{
			FinishDungeonFloor(true, _bPlayTeleportationFx);
		}

		/// <summary>
		/// Raises the finished event with whether a next floor exists, records completion, and
		/// optionally continues or ends the run.
		/// </summary>
		public void FinishDungeonFloor(bool _bContinueOrFinishRun = true, bool _bPlayTeleportationFx = false)
		{
			bool bDungeonHasNextLevel = m_nextDungeonFloorScene != null && 
			                             m_nextDungeonFloorScene.RuntimeKeyIsValid();
			
			OnDungeonFloorFinished?.Invoke(bDungeonHasNextLevel);
			SaveFloorCompletion(m_floorData.strGuid);

			if (_bContinueOrFinishRun)
			{
				ContinueOrFinishRunAfterFloorCompletion(bDungeonHasNextLevel, _bPlayTeleportationFx);
			}
		}

		public void ContinueOrFinishRunAfterFloorCompletion(bool _bHasNextFloor, bool _bPlayTeleportationFx = false)
		{
			if (_bHasNextFloor)
			{
				PauseDungeonTracking();
            
				// The fade-in callback loads the next floor scene, and the teleport waits until
				// that floor's generation clears s_bGeneratingDungeon.
				EnterNextDungeonFloor(TransitionType.OLD_TV, false, OnEndPortalNextDungeon, () => { return !s_bGeneratingDungeon; }, _bPlayTeleportationFx);
				
				return;
			}

			// Ending the run resets the successive flag, so the next entry starts a first floor.
			s_bSuccessiveFloor = false;
			StopDungeonTracking(true);
			
			UnityEventManager<DungeonEvent>.Instance
				.TriggerEvent(new DungeonFinishedEvent(gameObject));
		}
		
		
		/// <summary>
		/// Marks generation and successive floor before teleporting, then snapshots run state into
		/// the save: the successive flag, data copies, blocked artifacts and bosses, and elapsed
		/// clock time. StartFloor runs after the teleport and takes the successive path.
		/// </summary>
		public void EnterNextDungeonFloor(TransitionType _eTransitionType, bool _bBlackScreenTransition, 
			Action _onLoadingScreenFadeIn, 
			EntityPossessionManager.ValidatePlayerTeleportReadyDelegate _playerTeleportReadyValidator,
			bool _bPlayTeleportationFx = false)
		{
			s_bGeneratingDungeon = true;
			s_bSuccessiveFloor = true;
			EntityManager.Instance.DisableAgents();

			s_dungeonRunSaveData.SetSuccessiveFloor(s_bSuccessiveFloor);
			s_dungeonRunSaveData.CreateDataCopies();
			s_dungeonRunSaveData.CopyBlockedArtifacts();
			s_dungeonRunSaveData.CopyBlockedBosses(s_liBlockedBosses);
			s_dungeonRunSaveData.SaveElapsedTimeSpan(DungeonClock.Elapsed);
			EntityPossessionManager.Instance.TeleportPlayers(default, _eTransitionType, _bBlackScreenTransition, _onLoadingScreenFadeIn, 
				_playerTeleportReadyValidator, StartFloor, _bPlayTeleportationFx);
		}

		/// <summary>
		/// Stops the clock and pauses stat tracking between floors; StartSuccessiveFloor restarts
		/// the clock.
		/// </summary>
		public static void PauseDungeonTracking()
		{
			DungeonClock.Stop();
			StatTracker.Instance.PauseTracking();
		}

		public static void StopDungeonTracking(bool _bRunSuccessful)
		{
			DungeonClock.Stop();
			StatTracker.Instance.StopTracking(_bRunSuccessful, false);
		}
		
		/// <summary>
		/// Unloads all scenes and loads the next floor core scene, whose own manager generates the
		/// next floor.
		/// </summary>
		private void OnEndPortalNextDungeon()
		{
			UnitySceneManager.Instance.UnloadAllThenLoadScene(true, m_nextDungeonFloorScene, null, true);
		}

		/// <summary>
		/// Moves the first player, and the second if present, to fixed positions before the dungeon
		/// scenes are unloaded.
		/// </summary>
		public void DestroyDungeon(UnitySceneManager.SceneOperationFinishedEvent _callback = null)
		{
			EntityManager.Instance.liActivePlayerEntities[0].transform.position = new Vector3(1, 0, 0);
			if(EntityManager.Instance.liActivePlayerEntities.Count > 1)
				EntityManager.Instance.liActivePlayerEntities[1].transform.position = new Vector3(0, 0, 1);

			TryUnloadPreviousDungeon(_callback);
		}

		/// <summary>
		/// Does nothing when no runtime data exists. This manager's scene is marked persistent for
		/// the unload call so it is kept, and the mark is removed afterwards.
		/// </summary>
		private void TryUnloadPreviousDungeon(UnitySceneManager.SceneOperationFinishedEvent _callback = null)
		{
			if (m_runtimeCollection.bContainsData)
			{
				ResetRuntimeData();
				UnitySceneManager.AddPersistentScene(gameObject.scene);
				UnitySceneManager.Instance.UnloadAllScenes(true, _callback, false);
				UnitySceneManager.RemovePersistentScene(gameObject.scene);
			}
		}

		/// <summary>
		/// Blockout debug mode swaps a room's environment for its blockout scene.
		/// strGetEnvironmentAssetGUID follows the same rule, so dependants stay keyed to the scene
		/// that is actually loaded.
		/// </summary>
		private AssetReferenceSceneAsset GetRoomEnvironmentScene(DungeonRoomRuntimeData _runtimeData)
		{
			return s_bOnlyLoadBlockoutEnvironment
				? _runtimeData.m_roomData.LevelBlockoutScene
				: _runtimeData.m_roomData.StaticEnvironmentScene;
		}

		private string strGetEnvironmentAssetGUID(DungeonRoomRuntimeData _runtimeData)
		{
			return s_bOnlyLoadBlockoutEnvironment
				? _runtimeData.m_roomData.LevelBlockoutScene.AssetGUID
				: _runtimeData.m_roomData.StaticEnvironmentScene.AssetGUID;
		}
		
		/// <summary>
		/// Clears the runtime collection, the room map and the spawn hubs, so bContainsData
		/// reflects only a newly generated floor.
		/// </summary>
		private void ResetRuntimeData()
		{
			m_runtimeCollection.Reset();

			m_dictRoomToRuntimeData.Clear();
			m_dictRegistrationHubs.Clear();
		}

		public void ClearCurrentDungeonRoom(bool _bOnlyHostile = false)
		{
			CurrentRoomRuntimeData?.m_dungeonRoom.ClearRoom(_bOnlyHostile);
		}
		
		/// <summary>
		/// Defeats every active player with a RunAbandoned reason and clears the active story
		/// sequence. s_bRunAbandoned is reset at the next generation start.
		/// </summary>
		public static void AbandonRun()
		{
			s_bRunAbandoned = true;
            
			// Cause dungeon fail, move to two separate scenarios where one is can lead to the fading screen instead
			for (int i = 0; i < EntityManager.Instance.liActivePlayerEntities.Count; i++)
			{
				EntityManager.Instance.liActivePlayerEntities[i]
					.DefeatEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.RunAbandoned));
			}

			StoryStateHandler.SetActiveStorySequence(null);
			UnitySceneManager.eAssetReleaseMode = UnitySceneManager.AssetReleaseMode.AlsoUnloadPersistentScenes;
		}
	}
}
