/*
 * Two values; Default is zero, so it is what an unset field of this type holds.
 */
namespace ELLEDEX.Entities.SubComponents.EntityHealth
{
    public enum HealthType
    {
        Default,
        Companion
    }
}
