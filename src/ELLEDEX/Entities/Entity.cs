/*
 * Runtime component for a game entity. It keeps a per-instance copy of its data sheet, registers
 * itself with EntityManager, and manages defeat, destruction, rigidbody constraints, effect groups
 * and keywords. Defeat and destruction are separate one-way steps. DefeatEntity zeroes health, may
 * spawn drops and raises OnEntityDefeated. DestroyEntity can strip the effects this entity owns
 * from all active entities, then broadcasts an EntityDestroyedEvent and destroys the GameObject.
 * ResetEntityHealth reverses defeat but not destruction.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.AbilityArea;
using ELLEDEX.DropFramework;
using ELLEDEX.Entities.Effects.EffectGroup;
using ELLEDEX.Entities.SubComponents.EntityHealth;
using ELLEDEX.GameConstants;
using ELLEDEX.Keywords;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;

namespace ELLEDEX.Entities
{
    public class Entity : MonoBehaviour
    {
        [SerializeField] private EntityDataSheet m_dataSheet;

        /// <summary>
        /// Runtime clone made in Awake, so health changes don't alter the shared asset.
        /// </summary>
        private EntityDataSheet m_dataSheetInstance;
        private RandomSeedData m_seedData;
        /// <summary>
        /// Used only when the object has no Rigidbody; otherwise the Rigidbody's own value is read.
        /// </summary>
        private RigidbodyConstraints m_eRigidbodyConstraints;
        private bool m_bDefeated;
        /// <summary>
        /// Negative infinity before any defeat, so the time since defeat reads as infinite.
        /// </summary>
        private float m_fLastTimeDefeated = float.NegativeInfinity;
        private EntityDestroyData m_defeatData;
        private bool m_bDestroyed;
        private bool m_bSceneOfEntityLoaded = true;
        private List<EntityEffectGroup> m_liEffectGroups = new List<EntityEffectGroup>();
        private List<EntityKeyword> m_liKeywords = new List<EntityKeyword>();

        public event Action<Entity> OnEntityDefeated;

        public EntityDataSheet DataSheet => m_dataSheet;
        public EntityDataSheet DataSheetInstance => m_dataSheetInstance;
        public RandomSeedData SeedData => m_seedData;
        public bool bDefeated => m_bDefeated;
        public float fLastTimeDefeated => m_fLastTimeDefeated;
        public EntityDestroyData DefeatData => m_defeatData;
        public bool bSceneOfEntityLoaded => m_bSceneOfEntityLoaded;
        public List<EntityEffectGroup> liEffectGroups => m_liEffectGroups;
        /// <summary>
        /// Player status means membership in the manager's player list, not affiliation.
        /// </summary>
        public bool bIsPlayer => EntityManager.Instance != null && EntityManager.Instance.liActivePlayerEntities.Contains(this);
        public RigidbodyConstraints eRigidbodyConstraints => TryGetComponent(out Rigidbody rigidbody) ? rigidbody.constraints : m_eRigidbodyConstraints;

        // Whether a collider the engine reports in OnTriggerEnter belongs to a player entity.
        public static bool bIsPlayerCollider(Collider _other)
        {
            // Searches the collider's object and its ancestors, so colliders on child objects
            // count.
            Entity entity = _other.GetComponentInParent<Entity>();
            return entity != null && entity.bIsPlayer;
        }

        private void Awake()
        {
            if (m_dataSheet != null && m_dataSheetInstance == null)
            {
                // The sheet must be set before Awake runs. EntityManager.SpawnEntity ensures this
                // by adding the component to an inactive object.
                m_dataSheetInstance = Instantiate(m_dataSheet);
                m_dataSheetInstance.SetRelativeHealth(100f);
            }

            MonoBehaviourSingleton<EntityManager>.Instance?.RegisterEntity(this);
        }

        private void OnDestroy()
        {
            MonoBehaviourSingleton<EntityManager>.Instance?.UnregisterEntity(this);
            // Clearing the event drops the subscriber references held by this destroyed entity.
            OnEntityDefeated = null;
        }

        internal void SetDataSheet(EntityDataSheet _dataSheet)
        {
            m_dataSheet = _dataSheet;
        }

        public EntityDataEnums.Affiliation eGetAffiliation()
        {
            // The companion keyword overrides the sheet. Without a sheet copy the result is
            // Neutral.
            if (bHasKeyword<CompanionKeyword>())
            {
                return EntityDataEnums.Affiliation.Companion;
            }

            return m_dataSheetInstance != null ? m_dataSheetInstance.eAffiliation : EntityDataEnums.Affiliation.Neutral;
        }

        public void SetSeedData(RandomSeedData _seedData)
        {
            m_seedData = _seedData;
        }

        public void SetSceneOfEntityLoadedState(bool _bLoaded)
        {
            m_bSceneOfEntityLoaded = _bLoaded;
        }

        #region Health, defeat and destruction

        public void ResetEntityHealth(HealthType _eHealthType)
        {
            // Companion resets apply only to companions; other types reset any entity that has a
            // sheet copy.
            if ((_eHealthType == HealthType.Companion && !bHasKeyword<CompanionKeyword>()) || m_dataSheetInstance == null)
            {
                return;
            }

            m_dataSheetInstance.SetRelativeHealth(100f);
            m_bDefeated = false;
            m_defeatData = null;
        }

        public void DefeatEntity(EntityDestroyData _destroyData)
        {
            // Repeat calls and calls after destruction do nothing, so the event fires once per
            // defeat.
            if (m_bDefeated || m_bDestroyed)
            {
                return;
            }

            m_bDefeated = true;
            m_fLastTimeDefeated = Time.time;
            m_defeatData = _destroyData;

            if (m_dataSheetInstance != null)
            {
                m_dataSheetInstance.SetRelativeHealth(0f);
            }

            // Entities in the manager's player list skip predetermined drops.
            if (!bIsPlayer)
            {
                MonoBehaviourSingleton<DropManager>.Instance?.SpawnPredeterminedDrops(this);
            }

            // Raised after the defeated flag is set, so PlayerEntitySpawner's all-defeated check
            // already counts this entity.
            OnEntityDefeated?.Invoke(this);
        }

        public void DestroyEntity(EntityDestroyData _destroyData, bool _bDisposeOwnedEffects)
        {
            if (m_bDestroyed)
            {
                return;
            }

            // Set first, so re-entrant calls return and any later DefeatEntity call is ignored.
            m_bDestroyed = true;

            if (_bDisposeOwnedEffects)
            {
                DisposeOwnedEffects();
            }

            // Unity defers Destroy to the end of the frame, so listeners still see a live object.
            MonoBehaviourSingleton<UnityEventManager<EntityEvent>>.Instance?.TriggerEvent(new EntityDestroyedEvent(this, _destroyData));
            Destroy(gameObject);
        }

        private void DisposeOwnedEffects()
        {
            EntityEffectRemovalData removalData = new EntityEffectRemovalData(EntityEffectRemovalData.RemovalReason.Dispose);
            RemoveAllEffectGroups(removalData);

            if (EntityManager.Instance != null)
            {
                // Iterates a copy of the registry and removes the groups this entity owns from
                // every active entity. It then stops this entity's ability areas.
                foreach (Entity entity in EntityManager.Instance.liActiveEntities.ToArray())
                {
                    entity.RemoveAllEffectGroupsOfOwner(removalData, this);
                }
            }

            MonoBehaviourSingleton<AbilityAreaManager>.Instance?.StopAbilityAreasOfOwner(this);
        }

        #endregion

        #region Physics and visuals

        public void AddRigidbodyConstraints(RigidbodyConstraints _eConstraints)
        {
            // Example: FreezePositionY plus FreezeRotation gives both; removing FreezeRotation
            // afterwards leaves FreezePositionY.
            SetRigidbodyConstraints(eRigidbodyConstraints | _eConstraints);
        }

        public void RemoveRigidbodyConstraints(RigidbodyConstraints _eConstraints)
        {
            SetRigidbodyConstraints(eRigidbodyConstraints & ~_eConstraints);
        }

        private void SetRigidbodyConstraints(RigidbodyConstraints _eConstraints)
        {
            // Also cached, so the value survives and stays readable without a Rigidbody.
            m_eRigidbodyConstraints = _eConstraints;

            if (TryGetComponent(out Rigidbody rigidbody))
            {
                rigidbody.constraints = _eConstraints;
            }
        }

        public void EnableRenderers(bool _bEnable)
        {
            // Includes inactive children, so renderers under disabled objects are switched as
            // well.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = _bEnable;
            }
        }

        public bool bTryGetSubComponent<T>(out T _component) where T : Component
        {
            // Also checks this object itself and its inactive children.
            _component = GetComponentInChildren<T>(true);
            return _component != null;
        }

        #endregion

        #region Effect groups

        public void AddEffectGroup(EntityEffectGroup _effectGroup)
        {
            m_liEffectGroups.Add(_effectGroup);
        }

        public void RemoveAllEffectGroups(EntityEffectRemovalData _removalData)
        {
            m_liEffectGroups.Clear();
        }

        public void RemoveAllEffectGroupsOfOwner(EntityEffectRemovalData _removalData, Entity _owner)
        {
            m_liEffectGroups.RemoveAll(_effectGroup => _effectGroup.Owner == _owner);
        }

        #endregion

        #region Keywords

        public bool bHasKeyword<T>() where T : EntityKeyword
        {
            // Matches subclasses of T as well.
            return m_liKeywords.Exists(x => x is T);
        }

        public void BecomeCompanion()
        {
            // Repeat calls return here, so the event is raised only on the first call.
            if (bHasKeyword<CompanionKeyword>())
            {
                return;
            }

            m_liKeywords.Add(new CompanionKeyword());
            MonoBehaviourSingleton<UnityEventManager<EntityEvent>>.Instance?.TriggerEvent(new EntityBecameCompanionEvent(this));
        }

        #endregion
    }
}
