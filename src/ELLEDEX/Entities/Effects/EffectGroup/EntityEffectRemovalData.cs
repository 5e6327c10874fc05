/*
 * Carries the reason given when effect groups are removed; Dispose is the only defined reason.
 */
namespace ELLEDEX.Entities.Effects.EffectGroup
{
    public class EntityEffectRemovalData
    {
        public enum RemovalReason
        {
            Dispose
        }

        private RemovalReason m_eRemovalReason;

        public EntityEffectRemovalData(RemovalReason _eRemovalReason)
        {
            m_eRemovalReason = _eRemovalReason;
        }
    }
}
