/*
 * Picks which entities a dungeon room section will spawn, places them at its child transforms,
 * spawns them later and tracks them while they live. InitializeSpawnSection must run first. It
 * stores the room, floor data and seed, then fills the spawn data list. Enemy and boss sections
 * draw random picks against a power budget, and room entity sections copy a fixed list. A spawn
 * point is then assigned to each entry. Spawning happens at most once: when the linked encounter
 * starts or completes, or through SpawnEntitiesExternal. Global entity events and dependant scene
 * callbacks keep the list of spawned entities and their frozen, hidden or active state in sync.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using LB_Utility.Unity.OdinInspector;
using ELLEDEX.SceneManagement;
using Sirenix.OdinInspector;
using ELLEDEX.GameState;
using ELLEDEX.DropFramework;
using LB_Utility.Unity.ScriptableObjectVariables;
using LB_Utility.Singletons;
using LB_Utility.Extensions;
using ELLEDEX.Encounter;
using ELLEDEX.Keywords;
using LB_Utility.Unity;
using LB_Utility.Unity.EventManager;
using ELLEDEX.AbilityArea;
using ELLEDEX.Entities.Effects.EffectGroup;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    /// <summary>
    /// Implements ISceneDependantBehaviour and registers itself during initialization, so dependant
    /// scene load and unload can freeze or wake the entities it spawned.
    /// </summary>
    public class DungeonRoomSpawnSection : MonoBehaviour, ISceneDependantBehaviour
    {
        #region Enum declarations

        /// <summary>
        /// During initialization only GenericEnemySpawn, ChallengeEnemySpawn, RoomEntitySpawn and
        /// BossEntitySpawn select entities. Any other type gets spawn data only through
        /// AssignSpawnData.
        /// </summary>
        public enum SpawnSectionType
        {
            GenericEnemySpawn,
            ChallengeEnemySpawn,
            ExplorationRewardSpawn,
            GameplayPropSpawn,
            SecretRewardSpawn,
            RoomEntitySpawn,
            BossEntitySpawn
        }

        #endregion



        #region Unity inspector variables and underlying properties

        [SerializeField]
        private SpawnSectionType m_eSpawnSectionType;

        public SpawnSectionType eSpawnSectionType
        {
            get
            {
                return m_eSpawnSectionType;
            }
        }

        /// <summary>
        /// Share of the floor's room power value used as this section's budget. With a room value
        /// of 40 and 25 here, the budget is (int)(40 * 0.25) = 10. Room entity and boss sections
        /// ignore it.
        /// </summary>
        [SerializeField]
        private int m_iPowerValueInPercentage;

        /// <summary>
        /// Only read for SecretRewardSpawn sections. It moves spawning from the encounter start to
        /// the encounter completion.
        /// </summary>
        [SerializeField]
        private bool m_bEnableSecretRewardOnEncounterCompletion;

        /// <summary>
        /// Each reward needs its own child transform as a spawn point, which is why the inspector
        /// check compares it with the child count.
        /// </summary>
        [ShowIf("m_eSpawnSectionType", SpawnSectionType.SecretRewardSpawn),ValidateInput("ValidateRewardAmount", "The reward amount cannot be bigger than the child count"), SerializeField]
        private int m_iSecretRewardAmount;

        /// <summary>
        /// Set after spawning and after each destroy event. It is true only while more than one
        /// cached boss is still in the spawned list.
        /// </summary>
        [ShowIf("m_eSpawnSectionType", SpawnSectionType.BossEntitySpawn), SerializeField, Required]
        private BoolVariable_SO m_bothBossesAlive;

        /// <summary>
        /// Spawning for this section is tied to this encounter's events. Without one, no encounter
        /// listener is added, and a boss section selects nothing.
        /// </summary>
        [ShowIf("bIsEncounterRequired")]
        [SerializeField]
        private Encounter.Encounter m_encounter;

        /// <summary>
        /// Each entry is spawned iAmount times, with no power budget involved.
        /// </summary>
        [ShowIf("m_eSpawnSectionType", SpawnSectionType.RoomEntitySpawn),SerializeField]
        private List<RoomEntitySpawnEntry> m_liRoomEntities;

        // Accessors

        private bool ValidateRewardAmount()
        {
            // Odin validation callback. With 3 children, amounts 0 to 3 pass.
            return m_iSecretRewardAmount <= transform.childCount;
        }

        public bool bIsSpawnSectionHandledPerRoom
        {
            get
            {
                return bIsEnemySpawnType || bIsRoomEntitySpawnType || bIsBossEntitySpawnType;
            }
        }

        private bool bIsEncounterRequired
        {
            get
            {
                return bIsEnemySpawnType || bIsBossEntitySpawnType || bIsSecretSpawnRewardType;
            }
        }

        private bool bIsSecretSpawnRewardType
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.SecretRewardSpawn;
            }
        }

        private bool bIsEnemySpawnType
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.GenericEnemySpawn || m_eSpawnSectionType == SpawnSectionType.ChallengeEnemySpawn;
            }
        }

        private bool bIsRoomEntitySpawnType
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.RoomEntitySpawn;
            }
        }

        private bool bIsBossEntitySpawnType
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.BossEntitySpawn;
            }
        }

        private bool bIsGenericEnemySpawn
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.GenericEnemySpawn;
            }
        }

        private bool bIsChallengeEntitySpawnType
        {
            get
            {
                return m_eSpawnSectionType == SpawnSectionType.ChallengeEnemySpawn;
            }
        }

        /// <summary>
        /// Builds a new list on each call from the selected spawn data, so it is valid after
        /// initialization and before anything has spawned.
        /// </summary>
        public List<ELLEDEX.Entities.EntityDataSheet> liSelectedEntities
        {
            get
            {
                return m_liSpawnDatas.Select(x => x.m_dataSheet).ToList();
            }
        }

        public List<Entity> liSpawnedEntities
        {
            get
            {
                return m_liSpawnedEntities;
            }
        }

        public List<Entity> liSpawnedBossEntities
        {
            get
            {
                return m_liBossEntityCache;
            }
        }

        #endregion


        #region Internal Variables

        /// <summary>
        /// One entry per entity to spawn. It is filled during selection or by AssignSpawnData, gets
        /// its spawn point in SelectSpawnPoints, and is read by TrySpawnEntities.
        /// </summary>
        private List<SpawnSectionSpawnData> m_liSpawnDatas = new List<SpawnSectionSpawnData>();
        private DungeonRoom m_dungeonRoom;
        private DungeonFloorData m_floorData;
        private RandomSeedData m_randomSeedData;
        /// <summary>
        /// Only exists between GetSpawnPoints and the end of SelectSpawnPoints. Each assigned point
        /// is removed, so no two entries share a point.
        /// </summary>
        private List<Transform> m_liAvailableSpawnPoints;
        /// <summary>
        /// Budget left for selection. Each pick subtracts its power value, and selection stops when
        /// no candidate fits.
        /// </summary>
        private int m_iRemainingPowerValue;
        /// <summary>
        /// Applied to the tier of every entity this section spawns. It is set while the pool is
        /// read during selection.
        /// </summary>
        private int m_iTierModifier;
        /// <summary>
        /// Set on the first real spawn pass so the encounter events and the external call cannot
        /// spawn a second time.
        /// </summary>
        private bool m_bSpawnedEntities;
        private int m_iDebugPowerValueSum;

        [DebugWatch]
        private List<Entity> m_liSpawnedEntities;
        [DebugWatch]
        private List<Entity> m_liBossEntityCache;

        #endregion



        #region Events and delegates

        public delegate void AfterEntitiesSpawnedEvent();
        /// <summary>
        /// Plain delegate field, invoked once after the first spawn pass and then cleared, so later
        /// subscribers are never called.
        /// </summary>
        public AfterEntitiesSpawnedEvent OnAfterEntitiesSpawnEvent;

        public delegate void EntityEvent(Entity _entity);
        public event EntityEvent OnSpawnedEntityDefeated;

        #endregion



        #region Unity functions

        /// <summary>
        /// Every listener is removed through a null-conditional Instance so teardown tolerates a
        /// missing event manager. Removing the encounter listener that was never added is harmless.
        /// </summary>
        private void OnDestroy()
        {
            if(m_encounter != null)
            {
                MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.RemoveListener<EncounterStartedEvent>(SpawnEntitiesOnEncounterStarted);
                MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.RemoveListener<EncounterCompletedEvent>(SpawnEntitiesOnEncounterCompleted);
            }

            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance?.RemoveListener<EntitySpawnedEvent>(OnEntitySpawned);
            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance?.RemoveListener<EntityBecameCompanionEvent>(OnEntityCompanionChanged);
            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance?.RemoveListener<EntityDestroyedEvent>(OnEntityDestroyed);

            // Must run before DisposeRuntimeData, which nulls the spawned list this call walks.
            DisposeAllEntities();
            DisposeRuntimeData();

            OnSpawnedEntityDefeated = null;
        }

        /// <summary>
        /// Releases every reference held by the section and lets each spawn data entry dispose
        /// itself. After this the section cannot select or spawn again.
        /// </summary>
        private void DisposeRuntimeData()
        {
            m_liBossEntityCache?.Clear();
            m_liRoomEntities?.Clear();
            m_liSpawnedEntities?.Clear();

            m_liBossEntityCache = null;
            m_liRoomEntities = null;
            m_liSpawnedEntities = null;

            m_liSpawnDatas.ForEach(x => x.OnDispose());
            m_liSpawnDatas.Clear();
            m_liSpawnDatas = null;

            m_dungeonRoom = null;
            m_floorData = null;
            m_randomSeedData = null;
            m_encounter = null;
        }

        #endregion



        #region Spawn section initialization functions

        /// <summary>
        /// The floor data, seed and room must be stored before selection, because selection reads
        /// all three. SubscribeToEncounter only needs m_encounter, so it can run earlier.
        /// </summary>
        public void InitializeSpawnSection(DungeonRoom _dungeonRoom, RandomSeedData _randomSeedData)
        {
            ISceneDependantBehaviour.s_registerSceneDependantObjectEvent?.Invoke(this);

            DebugWriter.AddDebugLine($"SEED-SPAWN-SECTION: Init. spawn section {gameObject.name} with seed : {_randomSeedData.iSeed}/{_randomSeedData.strSeedVisual}");

            SubscribeToEncounter();

            m_floorData = DungeonGenerationManager.Instance.FloorData;
            m_randomSeedData = _randomSeedData;
            m_dungeonRoom = _dungeonRoom;

            // Selection draws from the shared random instance. The same seed therefore gives the
            // same picks and spawn points only if the sections initialize in the same order.
            SelectEntitiesToSpawnByType();

            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance?.AddListener<EntitySpawnedEvent>(OnEntitySpawned);
            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance.AddListener<EntityDestroyedEvent>(OnEntityDestroyed);
            MonoBehaviourSingleton<UnityEventManager<Entities.EntityEvent>>.Instance.AddListener<EntityBecameCompanionEvent>(OnEntityCompanionChanged);
        }

        /// <summary>
        /// Reacts only in the current room and only to enemies. In boss sections, summoned enemies
        /// join the spawned list so they are disposed and culled with the section and report
        /// defeats. They never enter the boss cache, so they do not count toward the two-boss flag.
        /// </summary>
        private void OnEntitySpawned(EntitySpawnedEvent _event)
        {
            if (!m_dungeonRoom.bIsCurrentRoom || _event.m_entitySender.eGetAffiliation() != EntityDataEnums.Affiliation.Enemy)
            {
                return;
            }

            if(m_eSpawnSectionType == SpawnSectionType.BossEntitySpawn && _event.m_eSpawnCause == EntityManager.EntitySpawnCause.Summoning)
            {
                if(m_liSpawnedEntities == null)
                {
                    m_liSpawnedEntities = new List<Entity>();
                }

                _event.m_entitySender.OnEntityDefeated += InvokeEntityDefeatEvent;
                m_liSpawnedEntities.Add(_event.m_entitySender);
            }
        }

        /// <summary>
        /// Fires for any destroyed entity in the current room. DisposeEntity does nothing for
        /// entities this section does not track, and then the boss flag is recomputed.
        /// </summary>
        private void OnEntityDestroyed(EntityDestroyedEvent _event)
        {
            if (!m_dungeonRoom.bIsCurrentRoom || m_liSpawnedEntities == null)
            {
                return;
            }

            DisposeEntity(_event.m_entitySender);
            TryUpdateBothBossesAlive();
        }

        /// <summary>
        /// Counts cached bosses that are still in the spawned list. With two bosses spawned and one
        /// destroyed, the count is 1 and the flag becomes false. A cleared or null cache also gives
        /// false.
        /// </summary>
        private void TryUpdateBothBossesAlive()
        {
            if (!bIsBossEntitySpawnType)
            {
                return;
            }

            int iAliveBossCounter = 0;

            if (m_liBossEntityCache != null)
            {
                for (int i = 0; i < m_liSpawnedEntities.Count; i++)
                {
                    Entity spawnedEntity = m_liSpawnedEntities[i];

                    if (m_liBossEntityCache.Contains(spawnedEntity))
                    {
                        iAliveBossCounter++;
                    }
                }
            }

            m_bothBossesAlive.RuntimeValue = iAliveBossCounter > 1;
        }

        private void DisposeAllEntities()
        {
            if(m_liSpawnedEntities == null)
            {
                return;
            }

            // Walks backwards because DisposeEntity removes the current element from this list.
            for (int i = m_liSpawnedEntities.Count - 1; i >= 0; i--)
            {
                DisposeEntity(m_liSpawnedEntities[i]);
            }
        }

        /// <summary>
        /// Releases the Y-position freeze only while the dependant scene is unloaded, since that is
        /// the only time OnDependantSceneUnloaded has applied it.
        /// </summary>
        private void DisposeEntity(Entity _entity)
        {
            if(m_liSpawnedEntities.Remove(_entity) && !m_bDependantSceneLoaded)
            {
                _entity.RemoveRigidbodyConstraints(RigidbodyConstraints.FreezePositionY);
            }
        }

        private bool m_bDependantSceneLoaded = false;

        /// <summary>
        /// Reverses the unload steps for each tracked entity: releases the Y freeze, shows the
        /// renderers, turns local AI back on and marks its scene as loaded.
        /// </summary>
        public void OnDependantSceneLoaded()
        {
            m_bDependantSceneLoaded = true;

            if (m_liSpawnedEntities == null)
            {
                return;
            }

            for (int i = 0; i < m_liSpawnedEntities.Count; i++)
            {
                Entity entity = m_liSpawnedEntities[i];
                entity.RemoveRigidbodyConstraints(RigidbodyConstraints.FreezePositionY);
                entity.EnableRenderers(true);

                if (entity.bTryGetSubComponent(out Entities.SubComponents.EntityAIAgent entityAI))
                {
                    entityAI.m_bLocalAIEnabled = true;
                }

                entity.SetSceneOfEntityLoadedState(true);
            }
        }

        public void OnSceneDependantBehaviourRegistered()
        {
            
        }

        /// <summary>
        /// Parks each tracked entity while its scene is gone. It strips effect groups with the
        /// Dispose reason, freezes Y, hides the renderers and turns local AI off.
        /// </summary>
        public void OnDependantSceneUnloaded()
        {
            m_bDependantSceneLoaded = false;

            if (m_liSpawnedEntities == null)
            {
                return;
            }

            for (int i = 0; i < m_liSpawnedEntities.Count; i++)
            {
                Entity entity = m_liSpawnedEntities[i];
                entity.RemoveAllEffectGroups(new EntityEffectRemovalData(EntityEffectRemovalData.RemovalReason.Dispose));
                entity.AddRigidbodyConstraints(RigidbodyConstraints.FreezePositionY);
                entity.EnableRenderers(false);

                if (entity.bTryGetSubComponent(out Entities.SubComponents.EntityAIAgent entityAI))
                {
                    entityAI.m_bLocalAIEnabled = false;
                }

                entity.SetSceneOfEntityLoadedState(false);
            }
        }

        /// <summary>
        /// Acts only while the linked encounter is active in the current room. The converted entity
        /// leaves the spawned list so culling and disposal skip it, and then the encounter and room
        /// are told.
        /// </summary>
        private void OnEntityCompanionChanged(EntityBecameCompanionEvent _event)
        {
            if (!m_dungeonRoom.bIsCurrentRoom)
            {
                return;
            }

            if (m_encounter == null || m_encounter.eEncounterState != Encounter.Encounter.EncounterState.Active)
            {
                return;
            }

            if(m_liSpawnedEntities != null)
            {
                m_liSpawnedEntities.Remove(_event.m_entitySender);
            }

            m_encounter.OnEntityBecameCompanion(_event.m_entitySender);
            m_dungeonRoom.OnEntityBecameCompanion(_event.m_entitySender);
        }

        /// <summary>
        /// Adds exactly one encounter listener. Secret sections with the completion flag wait for
        /// completion, and every other section waits for the start.
        /// </summary>
        private void SubscribeToEncounter()
        {
            if (m_encounter == null)
            {
                return;
            }

            if (bIsSecretSpawnRewardType && m_bEnableSecretRewardOnEncounterCompletion)
            {
                MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance.AddListener<EncounterCompletedEvent>(SpawnEntitiesOnEncounterCompleted);
                return;
            }

            MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance.AddListener<EncounterStartedEvent>(SpawnEntitiesOnEncounterStarted);
        }

        /// <summary>
        /// Encounter events are broadcast for all encounters, so only the one linked to this
        /// section is accepted by reference.
        /// </summary>
        private void SpawnEntitiesOnEncounterStarted(EncounterStartedEvent _event)
        {
            if (m_encounter != _event.m_encounter)
            {
                return;
            }

            TrySpawnEntities();
        }

        private void SpawnEntitiesOnEncounterCompleted(EncounterCompletedEvent _event)
        {
            if (m_encounter != _event.m_encounter)
            {
                return;
            }

            TrySpawnEntities();
        }

        #endregion



        #region Selection

        /// <summary>
        /// Child transforms are gathered first, then the spawn data is filled by section type, then
        /// spawn points are handed out. SelectSpawnPoints only covers entries that exist at that
        /// moment.
        /// </summary>
        private void SelectEntitiesToSpawnByType()
        {
            GetSpawnPoints();
            bool bCoopActive = GameStateManager.bPlayingCoop;

            if (bIsGenericEnemySpawn)
            {
                int iRoomPowerValue = iGetGenericRoomPowerValue(bCoopActive);
                // The float product is truncated. For example, 30 at 33% gives 9.9, which becomes
                // 9.
                m_iRemainingPowerValue = (int)(iRoomPowerValue * (m_iPowerValueInPercentage / 100f));

                GetSpawnableEntities();

            }
            else if (bIsChallengeEntitySpawnType)
            {
                int iChallengePowerValue = iGetChallengeRoomPowerValue(bCoopActive);
                m_iRemainingPowerValue = (int)(iChallengePowerValue * (m_iPowerValueInPercentage / 100f));

                GetSpawnableEntities();

            }
            else if (bIsRoomEntitySpawnType)
            {
                SelectRoomEntitiesToSpawn();
            }
            else if (bIsBossEntitySpawnType && m_encounter != null)
            {
                m_iRemainingPowerValue = iGetBossRoomPowerValue();

                GetSpawnableBosses();
            }

            SelectSpawnPoints();

            // LOGGING:
            DungeonGenerationDebugWriter.WriteEncounterData(m_dungeonRoom, this, m_liSpawnDatas);
        }

        /// <summary>
        /// The volume variant is used only when both the dungeon and the volume modifiers are
        /// active. Otherwise the plain value is used, with separate values for coop.
        /// </summary>
        private int iGetGenericRoomPowerValue(bool _bPlayingCoop)
        {
            if (_bPlayingCoop)
            {
                return !DungeonGenerationManager.s_bDungeonModifierActive || !DungeonGenerationManager.s_bVolumeModifierActive ?
                m_floorData.iCoopRoomPowerValue : m_floorData.iCoopVolumeModifierRoomPowerValue;
            }

            return !DungeonGenerationManager.s_bDungeonModifierActive || !DungeonGenerationManager.s_bVolumeModifierActive ?
                m_floorData.iRoomPowerValue : m_floorData.iVolumeModifierRoomPowerValue;
        }

        private int iGetChallengeRoomPowerValue(bool _bPlayingCoop)
        {
            if (_bPlayingCoop)
            {
                return !DungeonGenerationManager.s_bDungeonModifierActive || !DungeonGenerationManager.s_bVolumeModifierActive ?
                    m_floorData.iCoopChallengeRoomPowerValue : m_floorData.iCoopVolumeModifierChallengeRoomPowerValue;
            }

            return !DungeonGenerationManager.s_bDungeonModifierActive || !DungeonGenerationManager.s_bVolumeModifierActive ?
                m_floorData.iChallengeRoomPowerValue : m_floorData.iVolumeModifierChallengeRoomPowerValue;
        }

        private int iGetBossRoomPowerValue()
        {
            return !DungeonGenerationManager.s_bDungeonModifierActive || !DungeonGenerationManager.s_bVolumeModifierActive ?
                m_floorData.iBossPowerValue : m_floorData.iBossModifierPowerValue;
        }

        /// <summary>
        /// Each call consumes one number from the section's random instance, so every entity gets
        /// its own seed while keeping the section's visual seed string.
        /// </summary>
        private RandomSeedData GetNewSeedData()
        {
            return new RandomSeedData(m_randomSeedData.RandomInstance.Next(),
                m_randomSeedData.strSeedVisual);
        }

        /// <summary>
        /// Drops are fixed when the entity is selected, using the seed that SpawnEntity later gives
        /// to the spawned entity.
        /// </summary>
        private RandomSeedData CreateSeedDataAndPredetermineDrops(EntityDataSheet _entityDataSheet)
        {
            RandomSeedData seedData = GetNewSeedData();

            DebugWriter.AddDebugLine($"SEED-SPAWN-SECTION: Invoking TryPretermineDrops() of DropManager for {_entityDataSheet.strDebugName} and seed {seedData.iSeed}/{seedData.strSeedVisual}");

            MonoBehaviourSingleton<DropManager>.Instance.TryPredetermineDrops(_entityDataSheet, seedData);

            return seedData;
        }

        /// <summary>
        /// Room entity sections take every configured entry with no budget or randomness, but each
        /// copy still draws its own seed.
        /// </summary>
        private void SelectRoomEntitiesToSpawn()
        {
            List<EntityDataSheet> liAvailableEntities = new List<EntityDataSheet>();

            AddRoomEntities(ref liAvailableEntities);

            for (int i = 0; i < liAvailableEntities.Count; i++)
            {
                RandomSeedData seedData = CreateSeedDataAndPredetermineDrops(liAvailableEntities[i]);
                m_liSpawnDatas.Add(new SpawnSectionSpawnData(this, liAvailableEntities[i], null, seedData));
            }
        }

        /// <summary>
        /// Entries {A with amount 2, B with amount 1} give [A, A, B].
        /// </summary>
        private void AddRoomEntities(ref List<EntityDataSheet> _liAvailableEntities)
        {
            for (int i = 0; i < m_liRoomEntities.Count; i++)
            {
                for (int j = 0; j < m_liRoomEntities[i].iAmount; j++)
                {
                    _liAvailableEntities.Add(m_liRoomEntities[i].DataSheet);
                }
            }
        }

        /// <summary>
        /// Starts from the full boss pool minus blocked bosses. Each pick is blocked and announced
        /// through the callback. The recursion callback restarts from a fresh pool, which already
        /// excludes the bosses blocked earlier.
        /// </summary>
        private void GetSpawnableBosses()
        {
            List<EntityDataSheet> liAvailableBosses = new List<EntityDataSheet>(GetBossEntities());

            RemoveBlockedBosses(ref liAvailableBosses);

            SelectEntitiesToSpawn(liAvailableBosses, () => GetSpawnableBosses(), (_dataSheet) =>
            {
                AddBlockedBoss(_dataSheet);
            });
        }

        /// <summary>
        /// Compares by strGuid against the manager's static blocked list. Exceptions are logged and
        /// rethrown.
        /// </summary>
        internal static void RemoveBlockedBosses(ref List<EntityDataSheet> _liAvailableBosses)
        {
            try
            {
                if (DungeonGenerationManager.s_liBlockedBosses == null || DungeonGenerationManager.s_liBlockedBosses.Count == 0)
                {
                    return;
                }

                _liAvailableBosses.RemoveAll(x => DungeonGenerationManager.s_liBlockedBosses.Contains(x.strGuid));
            }
            catch (Exception exception)
            {
                Debug.Log($"Exception occured when removing blocked bosses {exception}");
                throw;
            }
        }

        /// <summary>
        /// Records the boss as blocked so later picks and later sections cannot choose it again,
        /// and raises DungeonFloorBossPickedEvent.
        /// </summary>
        private void AddBlockedBoss(EntityDataSheet _dataSheet)
        {
            DungeonGenerationManager.s_liBlockedBosses.Add(_dataSheet.strGuid);
            MonoBehaviourSingleton<UnityEventManager<DungeonEvent>>.Instance.TriggerEvent(new DungeonFloorBossPickedEvent(gameObject, _dataSheet));
        }

        /// <summary>
        /// Besides returning the pool, this sets m_iTierModifier from the champion modifier. The
        /// variety modifier chooses which pool is used.
        /// </summary>
        private List<EntityDataSheet> GetBossEntities()
        {
            EntityDataSheetPool dataSheetPool = m_floorData.GetBossDataSheetPool(DungeonGenerationManager.s_bVarietyModifierActive);

            m_iTierModifier = DungeonGenerationManager.s_bChampionModifierActive ?
                m_floorData.iChampionTierModifier : m_floorData.iTierModifier;

            return dataSheetPool.PoolToList();
        }

        private void GetSpawnableEntities()
        {
            List<EntityDataSheet> liAvailableEntities = new List<EntityDataSheet>();
            GetSpawnableEntities(ref liAvailableEntities);

            SelectEntitiesToSpawn(liAvailableEntities, () => GetSpawnableEntities());
        }

        /// <summary>
        /// While any candidate fits the budget, candidates that are too expensive are dropped, one
        /// is picked at random, recorded and charged, and then removed from the working list. When
        /// the working list is used up but the original pool still has something that fits, the
        /// callback rebuilds the list so repeats become possible. For example, with a budget of 10
        /// and pool {A:4, B:3}, A leaves 6, B leaves 3, and a rebuilt pass picks B, leaving 0.
        /// </summary>
        private void SelectEntitiesToSpawn(List<EntityDataSheet> _liAvailableEntities, Action _recursionCallback, Action<EntityDataSheet> _onEntityAdded = null)
        {
            while (bCanSpawnAnyEntityFromModifiedPool(_liAvailableEntities))
            {
                RemoveEntitiesThatExceedPowerValue(ref _liAvailableEntities);

                // An index of -1 is treated as no selection.
                _liAvailableEntities.GetRandomElementWithSystemSeed(-1, out int iRandomIndex, m_randomSeedData.RandomInstance);

                if (iRandomIndex == -1)
                {
                    Debug.LogError("Could not find any entities to select to spawn for " + gameObject.name + ". Make sure there are enough entities in the pool that fit the power value assigned to the spawn section. Aborting!");
                    return;
                }

                EntityDataSheet dataSheet = _liAvailableEntities[iRandomIndex];
                RandomSeedData seedData = CreateSeedDataAndPredetermineDrops(dataSheet);

                m_liSpawnDatas.Add(new SpawnSectionSpawnData(this, dataSheet, null, seedData));

                _onEntityAdded?.Invoke(dataSheet);

                m_iDebugPowerValueSum += dataSheet.iPowerValue;
                m_iRemainingPowerValue -= dataSheet.iPowerValue;
                _liAvailableEntities.RemoveAt(iRandomIndex);
            }

            // Checks the full pool rather than the working list, because the working list loses
            // each picked entry.
            if (bCanSpawnAnyEntityFromOriginalPool())
            {
                _recursionCallback?.Invoke();
            }
        }

        private bool bCanSpawnAnyEntityFromModifiedPool(List<EntityDataSheet> _liAvailableEntities)
        {
            for (int i = 0; i < _liAvailableEntities.Count; i++)
            {
                if (_liAvailableEntities[i].iPowerValue <= m_iRemainingPowerValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only enemy and boss sections can answer true. Room entity and other types always give
        /// false, so they never recurse. The boss case also reruns GetBossEntities, which sets the
        /// tier modifier again.
        /// </summary>
        private bool bCanSpawnAnyEntityFromOriginalPool()
        {
            bool bCanSpawnAnything = false;

            switch (m_eSpawnSectionType)
            {
                case SpawnSectionType.GenericEnemySpawn:

                    bCanSpawnAnything = GetDataSheetPoolByRoomType().Any(x => x.iPowerValue <= m_iRemainingPowerValue);
                    break;

                case SpawnSectionType.ChallengeEnemySpawn:

                    bCanSpawnAnything = DungeonGenerationManager.s_liChallengeEnemiesPool.Any(x => x.iPowerValue <= m_iRemainingPowerValue);
                    break;

                case SpawnSectionType.BossEntitySpawn:

                    List<EntityDataSheet> liBosses = GetBossEntities();
                    RemoveBlockedBosses(ref liBosses);
                    bCanSpawnAnything = liBosses.Any(x => x.iPowerValue <= m_iRemainingPowerValue);
                    break;
            }

            return bCanSpawnAnything;
        }

        /// <summary>
        /// Enemy types replace the caller's list with a copy of their pool and set the matching
        /// tier modifier. RoomEntitySpawn appends to the list instead.
        /// </summary>
        private void GetSpawnableEntities(ref List<EntityDataSheet> _liAvailableEntities)
        {
            switch (m_eSpawnSectionType)
            {
                case SpawnSectionType.GenericEnemySpawn:

                    _liAvailableEntities = new List<EntityDataSheet>(GetDataSheetPoolByRoomType());
                    m_iTierModifier = m_floorData.iTierModifier;
                    break;

                case SpawnSectionType.ChallengeEnemySpawn:

                    _liAvailableEntities = new List<EntityDataSheet>(DungeonGenerationManager.s_liChallengeEnemiesPool);
                    m_iTierModifier = m_floorData.iChallengeRoomTierModifier;
                    break;

                case SpawnSectionType.RoomEntitySpawn:

                    AddRoomEntities(ref _liAvailableEntities);
                    break;
            }
        }

        /// <summary>
        /// Room types other than A, B and C return null.
        /// </summary>
        private List<EntityDataSheet> GetDataSheetPoolByRoomType()
        {
            switch (m_dungeonRoom.eDungeonRoomType)
            {
                case DungeonRoom.DungeonRoomType.A:

                    return DungeonGenerationManager.s_liRoomTypeAEnemiesPool;

                case DungeonRoom.DungeonRoomType.B:

                    return DungeonGenerationManager.s_liRoomTypeBEnemiesPool;

                case DungeonRoom.DungeonRoomType.C:

                    return DungeonGenerationManager.s_liRoomTypeCEnemiesPool;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Appends every entry of each additional pool once. Null or empty input leaves the list
        /// unchanged.
        /// </summary>
        private void SelectEntitiesFromPool(ref List<EntityDataSheet> _liAvailableEntities, ref List<EntityDataSheetPool> _liAdditionalDataSheetPools)
        {
            if (_liAdditionalDataSheetPools != null && _liAdditionalDataSheetPools.Count > 0)
            {
                foreach (EntityDataSheetPool additionalDataSheetPool in _liAdditionalDataSheetPools)
                {
                    foreach (CountedDataSheetPoolEntry countedDataSheetPoolEntry in additionalDataSheetPool.liDataSheetPoolEntries)
                    {
                        _liAvailableEntities.Add(countedDataSheetPoolEntry.EntityDataSheet);
                    }
                }
            }
        }

        private void RemoveEntitiesThatExceedPowerValue(ref List<EntityDataSheet> liAvailableEntities)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = liAvailableEntities.Count - 1; i >= 0; i--)
            {
                if (liAvailableEntities[i].iPowerValue > m_iRemainingPowerValue)
                {
                    liAvailableEntities.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Makes m_iSecretRewardAmount separate weighted draws from the floor's secret reward pool,
        /// each with its own seed and predetermined drops.
        /// </summary>
        private void SelectSecretEntities()
        {
            for (int i = 0; i < m_iSecretRewardAmount; i++)
            {
                EntityDataSheet dataSheet = m_floorData.SecretRewards.SelectFromWeightedPool(m_randomSeedData.RandomInstance);
                RandomSeedData seedData = CreateSeedDataAndPredetermineDrops(dataSheet);

                m_liSpawnDatas.Add(new SpawnSectionSpawnData(this, dataSheet, null, seedData));
            }
        }

        private void GetSpawnPoints()
        {
            m_liAvailableSpawnPoints = new List<Transform>();

            // Get child count in distinction to the other spawn section types because childs might have been destroyed in the editor
            for (int i = 0; i < transform.childCount; i++)
            {
                m_liAvailableSpawnPoints.Add(transform.GetChild(i));
            }
        }

        /// <summary>
        /// Gives each spawn data entry its own child transform. Bosses take the first remaining
        /// child, so boss n gets child n, and other types pick at random. If points run out, the
        /// rest keep a null point, and SpawnEntity logs those and skips them.
        /// </summary>
        private void SelectSpawnPoints()
        {
            bool bIsBossEntitySpawnType = m_eSpawnSectionType == SpawnSectionType.BossEntitySpawn;

            for (int i = 0; i < m_liSpawnDatas.Count; i++)
            {
                int iRandomIndex;

                if (bIsBossEntitySpawnType)
                {
                    // A boss section that has no children still logs here when the list is empty,
                    // because RemoveAt leaves nothing at index 0 and the assignment that follows
                    // depends on it.
                    iRandomIndex = 0;
                }
                else
                {
                    m_liAvailableSpawnPoints.GetRandomElementWithSystemSeed(-1, out iRandomIndex, m_randomSeedData.RandomInstance);
                }

                if (iRandomIndex == -1)
                {
                    Debug.LogError($"Could not find any spawn points to assign {m_liSpawnDatas[i].m_dataSheet} to! Aborting spawn point selection");
                    return;
                }

                m_liSpawnDatas[i].m_tSpawnPoint = m_liAvailableSpawnPoints[iRandomIndex];

                DebugWriter.AddDebugLine($"SEED-SPAWN-SECTION: Assigned spawn point {m_liSpawnDatas[i].m_tSpawnPoint.name} at location {m_liSpawnDatas[i].m_tSpawnPoint.position} to entity {m_liSpawnDatas[i].m_dataSheet.strDebugName}");

                m_liAvailableSpawnPoints.RemoveAt(iRandomIndex);
            }

            m_liAvailableSpawnPoints = null;
        }

        /// <summary>
        /// Replaces whatever seed the entry carried with a fresh one derived from this section and
        /// fixes its drops before storing it.
        /// </summary>
        public void AssignSpawnData(SpawnSectionSpawnData _spawnData)
        {
            _spawnData.m_seedData = CreateSeedDataAndPredetermineDrops(_spawnData.m_dataSheet);
            m_liSpawnDatas.Add(_spawnData);
        }

        public void SpawnEntitiesExternal()
        {
            TrySpawnEntities();
        }

        #endregion

        #region Spawn Entities

        /// <summary>
        /// An empty selection or the global enemy suppression flag returns before
        /// m_bSpawnedEntities is set, so a later trigger can still spawn. Entries without a data
        /// sheet are skipped. After the pass, the boss flag is computed and the one-shot callback
        /// fires.
        /// </summary>
        private void TrySpawnEntities()
        {
            if (m_bSpawnedEntities || (bIsEnemySpawnType && DungeonGenerationManager.s_bDontSpawnEnemies))
            {
                return;
            }

            if(m_liSpawnDatas == null || m_liSpawnDatas.Count == 0)
            {
                return;
            }

            m_bSpawnedEntities = true;

            if(m_liSpawnedEntities == null)
            {
                m_liSpawnedEntities = new List<Entity>();
            }

            for (int i = 0; i < m_liSpawnDatas.Count; i++)
            {
                if (m_liSpawnDatas[i].m_dataSheet == null)
                {
                    continue;
                }

                SpawnEntity(i);
            }

            TryUpdateBothBossesAlive();

            OnAfterEntitiesSpawnEvent?.Invoke();
            OnAfterEntitiesSpawnEvent = null;
        }

        /// <summary>
        /// The entity is spawned into this section's scene at its assigned point. Tier, health,
        /// seed and the defeat hook are applied before the entity is registered with the encounter
        /// and the room.
        /// </summary>
        private void SpawnEntity(int _iIndex)
        {
            if (m_liSpawnDatas[_iIndex].m_tSpawnPoint == null)
            {
                Debug.LogError($"SpawnSections {gameObject.name} was not able to spawn entity {m_liSpawnDatas[_iIndex].m_dataSheet} as it there was no spawn point assigned.");
                return;
            }

            Entity spawnedEntity = MonoBehaviourSingleton<EntityManager>.Instance.SpawnEntity
                (
                    m_liSpawnDatas[_iIndex].m_dataSheet,
                    m_liSpawnDatas[_iIndex].m_tSpawnPoint,
                    Vector3.zero, gameObject.scene
                );

            spawnedEntity.DataSheetInstance.ModifyEntityTier(m_iTierModifier);
            TryModifyMaxHealth(spawnedEntity);

            // This is set to true so that e.g. resources are granted if you hit a boss with a lower tier than the boss tier
            spawnedEntity.DataSheetInstance.bAllowExperienceDrop = true;

            DebugWriter.AddDebugLine($"SEED-SPAWN-SECTION: Spawn Sections in scene {gameObject.scene.name} is setting the seed of entity {spawnedEntity.name} from scene {spawnedEntity.gameObject.scene.name} to {m_liSpawnDatas[_iIndex].m_seedData.iSeed}/{m_liSpawnDatas[_iIndex].m_seedData.strSeedVisual}");

            spawnedEntity.SetSeedData(m_liSpawnDatas[_iIndex].m_seedData);
            spawnedEntity.OnEntityDefeated += InvokeEntityDefeatEvent;
            m_liSpawnedEntities.Add(spawnedEntity);

            if(bIsBossEntitySpawnType)
            {
                if(m_liBossEntityCache == null)
                {
                    m_liBossEntityCache = new List<Entity>();
                }

                m_liBossEntityCache.Add(spawnedEntity);
            }

            if (m_encounter != null)
            {
                MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance.TriggerEvent(new EncounterSectionSpawnEvent(m_encounter, spawnedEntity));
            }

            m_dungeonRoom.AddRoomEntity(spawnedEntity);
        }

        /// <summary>
        /// Bosses only. Base health from the sheet (coop aware), plus the floor's boss modifier,
        /// plus the volume modifier when both the dungeon and volume modifiers are active. For
        /// example, 1000 + 200 + 300 gives 1500. Relative health is then set to 100 so the boss
        /// starts full.
        /// </summary>
        private void TryModifyMaxHealth(Entity _spawnedEntity)
        {
            if (m_eSpawnSectionType != SpawnSectionType.BossEntitySpawn)
            {
                return;
            }

            float fModifierByGameMode = DungeonGenerationManager.s_bDungeonModifierActive && DungeonGenerationManager.s_bVolumeModifierActive ? m_floorData.fBossBaseHealthVolumeModifier : 0f;
            bool bCoopActive = GameStateManager.bPlayingCoop;
            _spawnedEntity.DataSheetInstance.SetMaxHealth(_spawnedEntity.DataSheet.fGetMaxHealth(bCoopActive) + m_floorData.fBossBaseHealthModifier + fModifierByGameMode);
            _spawnedEntity.DataSheetInstance.SetRelativeHealth(100f);
        }

        private void InvokeEntityDefeatEvent(Entity _entity)
        {
            OnSpawnedEntityDefeated?.Invoke(_entity);
        }

        #endregion

        #region Post Event Methods

        /// <summary>
        /// For each cached boss, removes the effect groups it owns from every active, undefeated
        /// entity and stops its ability areas. Then it destroys every tracked entity that is
        /// neither defeated nor a companion.
        /// </summary>
        public void CullSpawnedEntities()
        {
            EntityEffectRemovalData removalData = new EntityEffectRemovalData(EntityEffectRemovalData.RemovalReason.Dispose);

            for (int i = 0; i < m_liBossEntityCache.Count; i++)
            {
                for (int j = 0; j < MonoBehaviourSingleton<EntityManager>.Instance.liActiveEntities.Count; j++)
                {
                    Entity checkEntity = MonoBehaviourSingleton<EntityManager>.Instance.liActiveEntities[j];

                    if (!checkEntity.bDefeated)
                    {
                        checkEntity.RemoveAllEffectGroupsOfOwner(removalData, m_liBossEntityCache[i]);
                    }
                }

                // This removes all ability areas permaently
                MonoBehaviourSingleton<AbilityAreaManager>.Instance.StopAbilityAreasOfOwner(m_liBossEntityCache[i]);
            }

            // Dispose alive entities
            for (int i = m_liSpawnedEntities.Count - 1; i >= 0 ; i--)
            {
                Entity entity = m_liSpawnedEntities[i];

                if (entity.bDefeated || entity.bHasKeyword<CompanionKeyword>())
                {
                    continue;
                }

                entity.DestroyEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Default), true);
            }

            // Clearing the cache makes later boss checks count zero living bosses.
            m_liBossEntityCache = null;
        }

        #endregion
    }
}
