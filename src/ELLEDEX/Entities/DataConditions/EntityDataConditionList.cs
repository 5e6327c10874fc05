/*
 * A serializable list of entity conditions that is checked against a target entity as a whole. The
 * list passes only when every non-null condition is met. Each condition computes a boolean from
 * its type, then passes it with its comparer to GenericDataConditionComparers.bCompare.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.DataConditions;
using UnityEngine;

namespace ELLEDEX.Entities.DataConditions
{
    [Serializable]
    public class EntityDataConditionList
    {
        [SerializeField] private List<EntityDataCondition> m_liConditions = new List<EntityDataCondition>();

        public List<EntityDataCondition> liConditions => m_liConditions;

        public EntityDataConditionList()
        {
        }

        public bool bUpdateConditionStates(Entity _target)
        {
            // Null entries count as met, so an empty list returns true.
            return m_liConditions.TrueForAll(x => x == null || x.bIsMet(_target));
        }
    }

    [Serializable]
    public class EntityDataCondition
    {
        public enum ConditionType
        {
            HasAffiliation
        }

        [SerializeField] private ConditionType m_eConditionType;
        [SerializeField] private GenericDataConditionComparers.IsComparer m_eComparer;
        [SerializeField] private EntityDataEnums.Affiliation m_eAffiliation;

        public EntityDataCondition()
        {
        }

        public EntityDataCondition(ConditionType _eConditionType, GenericDataConditionComparers.IsComparer _eComparer,
            EntityDataEnums.Affiliation _eAffiliation = EntityDataEnums.Affiliation.Player)
        {
            m_eConditionType = _eConditionType;
            m_eComparer = _eComparer;
            m_eAffiliation = _eAffiliation;
        }

        public bool bIsMet(Entity _target)
        {
            // A null target fails whatever the comparer is.
            if (_target == null)
            {
                return false;
            }

            // HasAffiliation is the only defined type. The affiliation comes from eGetAffiliation,
            // so a target with the companion keyword reports Companion rather than its sheet's
            // value.
            bool bValue = m_eConditionType == ConditionType.HasAffiliation && _target.eGetAffiliation() == m_eAffiliation;

            return GenericDataConditionComparers.bCompare(bValue, m_eComparer);
        }
    }
}
