/*
 * Scene singleton keeping a read-only-exposed registry of line-of-sight objects. Registration
 * ignores null and duplicates, and reports initial visibility through the object's own callback
 * only when the object is newly added, so a repeat registration cannot change the reported
 * visibility.
 */
using System.Collections.Generic;
using LB_Utility.Singletons;

namespace ELLEDEX.LineOfSight
{
    public class LineOfSightManager : MonoBehaviourSingleton<LineOfSightManager>
    {
        private readonly List<ILineOfSightObject> m_liLineOfSightObjects = new List<ILineOfSightObject>();

        public IReadOnlyList<ILineOfSightObject> liLineOfSightObjects => m_liLineOfSightObjects;

        public void RegisterLineOfSightObject(ILineOfSightObject _lineOfSightObject, bool _bVisible)
        {
            if (_lineOfSightObject == null || m_liLineOfSightObjects.Contains(_lineOfSightObject))
            {
                return;
            }

            m_liLineOfSightObjects.Add(_lineOfSightObject);
            _lineOfSightObject.OnLineOfSightVisibilityChanged?.Invoke(_lineOfSightObject, _bVisible);
        }

        public void UnregisterLineOfSightObject(ILineOfSightObject _lineOfSightObject)
        {
            // Removing an object that was never registered does nothing, since List.Remove just
            // returns false.
            m_liLineOfSightObjects.Remove(_lineOfSightObject);
        }
    }
}
