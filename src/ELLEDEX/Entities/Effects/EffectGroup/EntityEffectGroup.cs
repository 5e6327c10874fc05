/*
 * A named group of effects, tied to its owner entity so that removal by owner can find it.
 */
namespace ELLEDEX.Entities.Effects.EffectGroup
{
    public class EntityEffectGroup
    {
        private string m_strName;
        private Entity m_owner;

        public Entity Owner => m_owner;

        public EntityEffectGroup(string _strName, Entity _owner)
        {
            m_strName = _strName;
            m_owner = _owner;
        }
    }
}
