namespace ELLEDEX.Entities.Effects.EffectGroup
{
    public class EntityEffectGroup
    {
        private string m_strName;
        private Entity m_owner;
        private EntityEffectRemovalData m_removalData;

        public string strName => m_strName;
        public Entity Owner => m_owner;
        public EntityEffectRemovalData RemovalData => m_removalData;
        public bool bRemoved => m_removalData != null;

        public EntityEffectGroup(string _strName, Entity _owner)
        {
            m_strName = _strName;
            m_owner = _owner;
        }

        public void OnRemoved(EntityEffectRemovalData _removalData)
        {
            m_removalData = _removalData;
        }
    }
}
