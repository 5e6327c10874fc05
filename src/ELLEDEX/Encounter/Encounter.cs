/*
 * Runs an encounter through three states. It stays Inactive until a player enters its trigger or
 * StartEncounter is called, is Active while its conditions listen, and becomes Completed once
 * every non-null condition is met. It listens for section spawn events to collect the entities
 * spawned for it, and each condition report triggers a check of all conditions. Initialization
 * runs on Start unless DisableInitialization was called first, in which case SetSeedData runs it;
 * either way it runs only once.
 */
using System.Collections.Generic;
using ELLEDEX.Encounter.DataConditions;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;

namespace ELLEDEX.Encounter
{
    public class Encounter : MonoBehaviour
    {
        public enum EncounterState
        {
            Inactive,
            Active,
            Completed
        }

        [SerializeReference] private List<EncounterDataConditionBase> m_liConditions = new List<EncounterDataConditionBase>();

        private EncounterState m_eEncounterState = EncounterState.Inactive;
        /// <summary>
        /// Set through DisableInitialization so that SetSeedData, not Start, initializes the
        /// encounter.
        /// </summary>
        private bool m_bInitializationDisabled;
        private bool m_bInitialized;
        private RandomSeedData m_seedData;
        private List<Entity> m_liEntities = new List<Entity>();

        public EncounterState eEncounterState => m_eEncounterState;
        public RandomSeedData SeedData => m_seedData;
        public List<EncounterDataConditionBase> liConditions => m_liConditions;
        public List<Entity> liEntities => m_liEntities;

        private void Start()
        {
            // When initialization is disabled, Start does nothing and SetSeedData performs the
            // initialization instead.
            if (!m_bInitializationDisabled)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Removes the spawn listener and stops the conditions, so they no longer report to this
        /// destroyed encounter.
        /// </summary>
        private void OnDestroy()
        {
            MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.RemoveListener<EncounterSectionSpawnEvent>(OnSectionSpawn);
            StopConditionListeners();
        }

        public void DisableInitialization()
        {
            m_bInitializationDisabled = true;
        }

        public void SetSeedData(RandomSeedData _seedData)
        {
            m_seedData = _seedData;
            // If Start already initialized the encounter, this call only stores the seed.
            Initialize();
        }

        private void Initialize()
        {
            if (m_bInitialized)
            {
                return;
            }

            // The flag is set before the listener is added, so a repeat call can never add the
            // listener twice.
            m_bInitialized = true;
            m_eEncounterState = EncounterState.Inactive;
            MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.AddListener<EncounterSectionSpawnEvent>(OnSectionSpawn);
        }

        private void OnTriggerEnter(Collider _other)
        {
            // Requires initialization, so an encounter with initialization disabled ignores the
            // player until SetSeedData runs; StartEncounter itself has no such check.
            if (m_bInitialized && m_eEncounterState == EncounterState.Inactive && Entity.bIsPlayerCollider(_other))
            {
                StartEncounter();
            }
        }

        public void StartEncounter()
        {
            // Prevents a restart of an active or completed encounter.
            if (m_eEncounterState != EncounterState.Inactive)
            {
                return;
            }

            m_eEncounterState = EncounterState.Active;

            foreach (EncounterDataConditionBase condition in m_liConditions)
            {
                condition?.StartListening(this);
            }

            MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.TriggerEvent(new EncounterStartedEvent(this));
            // Checks at once, so an encounter whose conditions already hold completes in the same
            // call, right after the started event.
            TryCompleteEncounter();
        }

        internal void OnConditionStateChanged(EncounterDataConditionBase _condition)
        {
            TryCompleteEncounter();
        }

        private void TryCompleteEncounter()
        {
            // Only an Active encounter can complete, so the completed event fires at most once.
            if (m_eEncounterState != EncounterState.Active)
            {
                return;
            }

            foreach (EncounterDataConditionBase condition in m_liConditions)
            {
                // Null conditions count as met, so an encounter with no conditions completes as
                // soon as it starts.
                if (condition != null && !condition.bUpdateConditionMetState())
                {
                    return;
                }
            }

            // The state is set before the listeners stop, so any report raised while they stop
            // returns early.
            m_eEncounterState = EncounterState.Completed;
            StopConditionListeners();
            MonoBehaviourSingleton<UnityEventManager<EncounterEvent>>.Instance?.TriggerEvent(new EncounterCompletedEvent(this));
        }

        private void StopConditionListeners()
        {
            foreach (EncounterDataConditionBase condition in m_liConditions)
            {
                condition?.StopListening();
            }
        }

        private void OnSectionSpawn(EncounterSectionSpawnEvent _event)
        {
            // Ignores spawns for other encounters and null entities; duplicates are not checked.
            if (_event.m_encounter == this && _event.m_spawnedEntity != null)
            {
                m_liEntities.Add(_event.m_spawnedEntity);
            }
        }

        public void OnEntityBecameCompanion(Entity _entity)
        {
            // The entity list has changed, so every condition is checked again right away.
            m_liEntities.Remove(_entity);
            TryCompleteEncounter();
        }
    }
}
