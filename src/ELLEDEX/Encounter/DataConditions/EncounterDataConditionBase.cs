/*
 * Base for encounter conditions that are evaluated against the encounter they listen to and that
 * report changes back to it. StartListening records the encounter and starts the subclass listener
 * once; StopListening stops it once. Subclasses call UpdateEventBasedConditionMetState when their
 * event fires, which evaluates the condition again and notifies the encounter.
 */
using System;
using UnityEngine;

namespace ELLEDEX.Encounter.DataConditions
{
    [Serializable]
    public abstract class EncounterDataConditionBase
    {
        /// <summary>
        /// Not serialized, so it stays null until StartListening sets it at runtime.
        /// </summary>
        [NonSerialized] private Encounter m_encounter;
        [NonSerialized] private bool m_bListening;

        /// <summary>
        /// Evaluates against the encounter recorded by StartListening, which is null before the
        /// first StartListening.
        /// </summary>
        public bool bUpdateConditionMetState(Encounter _checkSource = null)
        {
            return bGetConditionMetStateInternal(m_encounter, _checkSource);
        }

        internal void StartListening(Encounter _encounter)
        {
            m_encounter = _encounter;

            // The flag stops a repeated StartListening from starting the listener twice, while the
            // encounter reference is still updated.
            if (!m_bListening)
            {
                m_bListening = true;
                StartEventListener();
            }
        }

        internal void StopListening()
        {
            if (m_bListening)
            {
                m_bListening = false;
                StopEventListener();
            }
        }

        protected void UpdateEventBasedConditionMetState()
        {
            // Events that arrive before the first StartListening are ignored.
            if (m_encounter == null)
            {
                return;
            }

            // The result is discarded here, because the encounter checks every condition itself in
            // OnConditionStateChanged.
            bUpdateConditionMetState();
            m_encounter.OnConditionStateChanged(this);
        }

        protected abstract bool bGetConditionMetStateInternal(Encounter _checkTarget, Encounter _checkSource = null);

        protected abstract void StartEventListener();

        protected abstract void StopEventListener();
    }

    [Serializable]
    public abstract class EncounterDataConditionBase<TComparer, TCompareValue> : EncounterDataConditionBase
    {
        [SerializeField] protected TComparer m_eTComparer;
        [SerializeField] protected TCompareValue m_eTCompareValue;
    }
}
