using System;
using System.Collections.Generic;
using ELLEDEX.DataConditions;
using ELLEDEX.Keywords;
using UnityEngine;

namespace ELLEDEX.Entities.DataConditions
{
    [Serializable]
    public class EntityDataConditionList
    {
        [SerializeField] private List<EntityDataCondition> m_liConditions = new List<EntityDataCondition>();

        private bool m_bConditionsMet;

        public List<EntityDataCondition> liConditions => m_liConditions;
        public bool bConditionsMet => m_bConditionsMet;

        public EntityDataConditionList()
        {
        }

        public bool bUpdateConditionStates(Entity _target)
        {
            m_bConditionsMet = m_liConditions.TrueForAll(x => x == null || x.bIsMet(_target));
            return m_bConditionsMet;
        }
    }

    [Serializable]
    public class EntityDataCondition
    {
        public enum ConditionType
        {
            HasAffiliation,
            TierAtLeast,
            IsCompanion,
            IsDefeated
        }

        [SerializeField] private ConditionType m_eConditionType;
        [SerializeField] private GenericDataConditionComparers.IsComparer m_eComparer;
        [SerializeField] private EntityDataEnums.Affiliation m_eAffiliation;
        [SerializeField] private int m_iTier;

        public EntityDataCondition()
        {
        }

        public EntityDataCondition(ConditionType _eConditionType, GenericDataConditionComparers.IsComparer _eComparer,
            EntityDataEnums.Affiliation _eAffiliation = EntityDataEnums.Affiliation.Player, int _iTier = 0)
        {
            m_eConditionType = _eConditionType;
            m_eComparer = _eComparer;
            m_eAffiliation = _eAffiliation;
            m_iTier = _iTier;
        }

        public bool bIsMet(Entity _target)
        {
            if (_target == null)
            {
                return false;
            }

            bool bValue = m_eConditionType switch
            {
                ConditionType.HasAffiliation => _target.eGetAffiliation() == m_eAffiliation,
                ConditionType.TierAtLeast => _target.DataSheetInstance != null && _target.DataSheetInstance.iTier >= m_iTier,
                ConditionType.IsCompanion => _target.bHasKeyword<CompanionKeyword>(),
                _ => _target.bDefeated
            };

            return GenericDataConditionComparers.bCompare(bValue, m_eComparer);
        }
    }
}
