/*
 * Event payloads broadcast through the EntityEvent event manager. Entity raises the destroyed and
 * became-companion events, and EntityManager raises the spawned event once the new entity is
 * active. Each payload names the sending entity, and subclasses add the spawn cause or the destroy
 * data.
 */
namespace ELLEDEX.Entities
{
    public class EntityEvent
    {
        public Entity m_entitySender;

        public EntityEvent(Entity _entitySender)
        {
            m_entitySender = _entitySender;
        }
    }

    public class EntitySpawnedEvent : EntityEvent
    {
        public EntityManager.EntitySpawnCause m_eSpawnCause;

        public EntitySpawnedEvent(Entity _entitySender, EntityManager.EntitySpawnCause _eSpawnCause) : base(_entitySender)
        {
            m_eSpawnCause = _eSpawnCause;
        }
    }

    public class EntityDestroyedEvent : EntityEvent
    {
        public EntityDestroyData m_destroyData;

        public EntityDestroyedEvent(Entity _entitySender, EntityDestroyData _destroyData) : base(_entitySender)
        {
            m_destroyData = _destroyData;
        }
    }

    public class EntityBecameCompanionEvent : EntityEvent
    {
        public EntityBecameCompanionEvent(Entity _entitySender) : base(_entitySender)
        {
        }
    }
}
