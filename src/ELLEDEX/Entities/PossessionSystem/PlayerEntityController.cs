/*
 * Binds the player entity on the same GameObject to EntityManager's player list and to
 * EntityPossessionManager while the component is enabled, and reacts to that entity's defeat. When
 * a manager does not exist yet, registration waits on its OnInstanceCreated event. OnDisable
 * undoes every subscription and registration. Unlocked abilities and the currency-drop flag are
 * static, so every controller shares them.
 */
using System.Collections.Generic;
using ELLEDEX.DropFramework;
using ELLEDEX.Entities.SubComponents.EntityHealth;
using ELLEDEX.EntityAbilities;
using LB_Utility.Extensions;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;

namespace ELLEDEX.Entities.PossessionSystem
{
    public class PlayerEntityController : MonoBehaviour
    {
        public static bool s_bDropCurrencyUponDefeat;

        /// <summary>
        /// Static, so the list outlives any controller instance.
        /// </summary>
        private static List<EntityAbility_SO> s_liUnlockedAbilities = new List<EntityAbility_SO>();

        [SerializeField] private Entity m_companionEntity;

        /// <summary>
        /// Set in Awake, which runs before OnEnable, so the registration calls can use it.
        /// </summary>
        private Entity m_playerEntity;
        private bool m_bActive;
        private bool m_bPauseMenuOpen;

        public Entity CompanionEntity => m_companionEntity;

        public static IEnumerable<EntityAbility_SO> GetUnlockedAbilities()
        {
            return s_liUnlockedAbilities;
        }

        public static void UnlockAbility(EntityAbility_SO _ability)
        {
            s_liUnlockedAbilities.bAddIfNotContains(_ability);
        }

        private void Awake()
        {
            m_playerEntity = GetComponent<Entity>();

            if (m_playerEntity == null)
            {
                Debug.LogError($"PlayerEntityController on {name} requires an Entity on the same GameObject.");
            }
        }

        private void OnEnable()
        {
            m_bActive = true;

            if (m_playerEntity != null)
            {
                m_playerEntity.OnEntityDefeated += OnPlayerEntityDefeated;
            }

            RegisterWithEntityManager();
            RegisterWithPossessionManager();
        }

        private void OnDisable()
        {
            m_bActive = false;
            MonoBehaviourSingleton<EntityManager>.OnInstanceCreated -= RegisterWithEntityManager;
            MonoBehaviourSingleton<EntityPossessionManager>.OnInstanceCreated -= RegisterWithPossessionManager;

            if (m_playerEntity != null)
            {
                m_playerEntity.OnEntityDefeated -= OnPlayerEntityDefeated;
                EntityManager.Instance?.UnregisterPlayerEntity(m_playerEntity);
            }

            EntityPossessionManager.Instance?.UnregisterPlayerController(this);
        }

        private void RegisterWithEntityManager()
        {
            // Unsubscribing first means the callback is held at most once and runs once per
            // manager creation.
            MonoBehaviourSingleton<EntityManager>.OnInstanceCreated -= RegisterWithEntityManager;

            // A controller that was disabled while waiting does nothing when the manager finally
            // appears.
            if (!m_bActive || m_playerEntity == null)
            {
                return;
            }

            if (EntityManager.Instance == null)
            {
                MonoBehaviourSingleton<EntityManager>.OnInstanceCreated += RegisterWithEntityManager;
                return;
            }

            // This promotes the entity to a player, which is what bIsPlayer reads. Until then, a
            // defeat still spawns the entity's predetermined drops.
            EntityManager.Instance.RegisterPlayerEntity(m_playerEntity);
        }

        private void RegisterWithPossessionManager()
        {
            MonoBehaviourSingleton<EntityPossessionManager>.OnInstanceCreated -= RegisterWithPossessionManager;

            if (!m_bActive)
            {
                return;
            }

            if (EntityPossessionManager.Instance == null)
            {
                MonoBehaviourSingleton<EntityPossessionManager>.OnInstanceCreated += RegisterWithPossessionManager;
                return;
            }

            EntityPossessionManager.Instance.RegisterPlayerController(this);
        }

        private void OnPlayerEntityDefeated(Entity _entity)
        {
            // Currency spawns at the controller's position in its scene, before the defeat is
            // forwarded.
            if (s_bDropCurrencyUponDefeat)
            {
                MonoBehaviourSingleton<DropManager>.Instance?.SpawnDropObject(DropManager.c_strCurrencyDropName, transform.position, gameObject.scene);
            }

            PlayerEntitySpawner.OnPlayerEntityDefeated(_entity);
        }

        public void ResetEntityHealth()
        {
            // Uses the default health type, so the companion check in Entity.ResetEntityHealth
            // does not apply.
            m_playerEntity.ResetEntityHealth(HealthType.Default);
        }

        public void TogglePauseMenu()
        {
            // Each controller keeps its own flag, and listeners receive the new state.
            m_bPauseMenuOpen = !m_bPauseMenuOpen;
            MonoBehaviourSingleton<UnityEventManager<PlayerEvent>>.Instance?.TriggerEvent(new PlayerTogglePauseMenuEvent(this, m_bPauseMenuOpen));
        }
    }
}
