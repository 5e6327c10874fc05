/*
 * Per-room counts of map marker types, split into discovered and undiscovered. Each AddContent
 * raises a count by one and each RemoveContent lowers it, removing the type's entry at zero, so
 * each dictionary's size is the number of distinct types present.
 */
using System.Collections.Generic;

namespace ELLEDEX.World
{
    public class RoomContent
    {
        public Dictionary<MapMarkerType, int> m_dictDiscoveredContent = new Dictionary<MapMarkerType, int>();
        public Dictionary<MapMarkerType, int> m_dictUndiscoveredContent = new Dictionary<MapMarkerType, int>();

        /// <summary>
        /// All undiscovered content counts as one entry; for example, two discovered types plus any
        /// undiscovered ones give 3.
        /// </summary>
        public int iContentCount => m_dictDiscoveredContent.Count + (m_dictUndiscoveredContent.Count > 0 ? 1 : 0);

        public void AddContent(MapMarkerType _eType, bool _bDiscovered)
        {
            Dictionary<MapMarkerType, int> dictContent = _bDiscovered ? m_dictDiscoveredContent : m_dictUndiscoveredContent;
            dictContent[_eType] = dictContent.GetValueOrDefault(_eType) + 1;
        }

        public void RemoveContent(MapMarkerType _eType, bool _bDiscovered)
        {
            Dictionary<MapMarkerType, int> dictContent = _bDiscovered ? m_dictDiscoveredContent : m_dictUndiscoveredContent;

            if (!dictContent.TryGetValue(_eType, out int iCount))
            {
                return;
            }

            if (iCount <= 1)
            {
                dictContent.Remove(_eType);
                return;
            }

            dictContent[_eType] = iCount - 1;
        }
    }
}
