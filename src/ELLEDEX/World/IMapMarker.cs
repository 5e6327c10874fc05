/*
 * Marker type enum and the interface markers use to expose their owner and type.
 */
using UnityEngine;

namespace ELLEDEX.World
{
    public enum MapMarkerType { None, LostSchoolmate, LostSchoolmate_Final, eUndiscoveredContent }

    public interface IMapMarker
    {
        GameObject goOwner { get; }
        MapMarkerType eMapMarkerType { get; }
    }
}
