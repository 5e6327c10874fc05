/*
 * Carries why an entity was destroyed or defeated. It is passed to destroy listeners and stored as
 * defeat data.
 */
namespace ELLEDEX.Entities
{
    public class EntityDestroyData
    {
        public enum DestroyReason
        {
            Default,
            LevelEnd,
            RunAbandoned
        }

        private DestroyReason m_eDestroyReason;

        public DestroyReason eDestroyReason => m_eDestroyReason;

        public EntityDestroyData(DestroyReason _eDestroyReason)
        {
            m_eDestroyReason = _eDestroyReason;
        }
    }
}
