/*
 * Affiliation values that data sheets and conditions compare against.
 */
namespace ELLEDEX.Entities
{
    public class EntityDataEnums
    {
        public enum Affiliation
        {
            Enemy,
            Player,
            Neutral,
            Companion
        }
    }
}
