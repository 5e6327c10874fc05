/*
 * Tracks every live entity and the subset registered as players, spawns entities from data sheets,
 * and switches AI agents on or off together. Entities add themselves in Awake and remove
 * themselves in OnDestroy, and player controllers promote their entity to the player list. The
 * agents flag is stored, so entities spawned later match the current state.
 */
using System.Collections.Generic;
using ELLEDEX.Entities.SubComponents;
using LB_Utility.Extensions;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ELLEDEX.Entities
{
    public class EntityManager : MonoBehaviourSingleton<EntityManager>
    {
        public enum EntitySpawnCause
        {
            Default,
            Summoning
        }

        /// <summary>
        /// Holds any entity whose Awake ran while the manager existed, not only the entities
        /// spawned here.
        /// </summary>
        private List<Entity> m_liActiveEntities = new List<Entity>();
        private List<Entity> m_liActivePlayerEntities = new List<Entity>();
        private bool m_bAgentsEnabled = true;

        public List<Entity> liActiveEntities => m_liActiveEntities;
        public List<Entity> liActivePlayerEntities => m_liActivePlayerEntities;

        public Entity SpawnEntity(EntityDataSheet _dataSheet, Transform _tSpawnPoint, Vector3 _v3Offset, Scene _scene)
        {
            return SpawnEntity(_dataSheet, _tSpawnPoint, _v3Offset, _scene, EntitySpawnCause.Default);
        }

        public Entity SpawnEntity(EntityDataSheet _dataSheet, Transform _tSpawnPoint, Vector3 _v3Offset, Scene _scene, EntitySpawnCause _eSpawnCause)
        {
            GameObject goEntity = CreateGameObjectInScene(_dataSheet.strDebugName, _scene);
            // The object stays inactive during setup. Unity defers Awake on components added to an
            // inactive object, so Entity's Awake sees the data sheet and copies it, and the
            // agent's enabled state is set before activation.
            goEntity.SetActive(false);
            goEntity.transform.SetPositionAndRotation(_tSpawnPoint.position + _v3Offset, _tSpawnPoint.rotation);

            Entity entity = goEntity.AddComponent<Entity>();
            entity.SetDataSheet(_dataSheet);

            // Uses the asset's affiliation, so player-affiliated sheets get no AI agent.
            if (_dataSheet.eAffiliation != EntityDataEnums.Affiliation.Player)
            {
                goEntity.AddComponent<EntityAIAgent>().enabled = m_bAgentsEnabled;
            }

            goEntity.SetActive(true);

            MonoBehaviourSingleton<UnityEventManager<EntityEvent>>.Instance?.TriggerEvent(new EntitySpawnedEvent(entity, _eSpawnCause));

            return entity;
        }

        internal static GameObject CreateGameObjectInScene(string _strName, Scene _scene)
        {
            Scene activeScene = SceneManager.GetActiveScene();
            // New GameObjects go to the active scene. A different, valid target scene is therefore
            // made active briefly and the old one restored afterwards. An invalid scene leaves the
            // object in the current active scene.
            bool bSwitchScene = _scene.IsValid() && _scene != activeScene;

            if (bSwitchScene)
            {
                SceneManager.SetActiveScene(_scene);
            }

            GameObject goCreated = new GameObject(_strName);

            if (bSwitchScene)
            {
                SceneManager.SetActiveScene(activeScene);
            }

            return goCreated;
        }

        internal void RegisterEntity(Entity _entity)
        {
            m_liActiveEntities.bAddIfNotContains(_entity);
        }

        internal void UnregisterEntity(Entity _entity)
        {
            m_liActiveEntities.Remove(_entity);
            // Removing from both lists lets OnDestroy clean up player entities too.
            m_liActivePlayerEntities.Remove(_entity);
        }

        internal void RegisterPlayerEntity(Entity _entity)
        {
            RegisterEntity(_entity);
            m_liActivePlayerEntities.bAddIfNotContains(_entity);
        }

        internal void UnregisterPlayerEntity(Entity _entity)
        {
            // Only demotes the entity; it stays in the active list as a normal entity.
            m_liActivePlayerEntities.Remove(_entity);
        }

        public void DisableAgents()
        {
            SetAgentsEnabled(false);
        }

        public void EnableAgents()
        {
            SetAgentsEnabled(true);
        }

        private void SetAgentsEnabled(bool _bEnabled)
        {
            m_bAgentsEnabled = _bEnabled;

            foreach (Entity entity in m_liActiveEntities)
            {
                // The null check covers entities that were destroyed but are still listed. The
                // agent is searched for in children, including inactive ones.
                if (entity != null && entity.bTryGetSubComponent(out EntityAIAgent agent))
                {
                    agent.enabled = _bEnabled;
                }
            }
        }

        public void DespawnAllActiveNonPlayerEntities(EntityDestroyData _destroyData)
        {
            // Iterates a copy, so changes to the list during destruction don't break the loop.
            // Owned effects are left in place.
            foreach (Entity entity in m_liActiveEntities.ToArray())
            {
                if (entity != null && !m_liActivePlayerEntities.Contains(entity))
                {
                    entity.DestroyEntity(_destroyData, false);
                }
            }
        }
    }
}
