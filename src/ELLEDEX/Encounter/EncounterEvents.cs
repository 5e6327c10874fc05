/*
 * Event payloads for encounter notifications. Each one carries the encounter it concerns, and the
 * section-spawn variant also carries the entity that was spawned. They only hold data, and their
 * constructors fill it once.
 */
using ELLEDEX.Entities;

namespace ELLEDEX.Encounter
{
    public class EncounterEvent
    {
        public Encounter m_encounter;

        public EncounterEvent(Encounter _encounter)
        {
            m_encounter = _encounter;
        }
    }

    public class EncounterStartedEvent : EncounterEvent
    {
        public EncounterStartedEvent(Encounter _encounter) : base(_encounter)
        {
        }
    }

    public class EncounterCompletedEvent : EncounterEvent
    {
        public EncounterCompletedEvent(Encounter _encounter) : base(_encounter)
        {
        }
    }

    public class EncounterSectionSpawnEvent : EncounterEvent
    {
        public Entity m_spawnedEntity;

        public EncounterSectionSpawnEvent(Encounter _encounter, Entity _spawnedEntity) : base(_encounter)
        {
            m_spawnedEntity = _spawnedEntity;
        }
    }
}
