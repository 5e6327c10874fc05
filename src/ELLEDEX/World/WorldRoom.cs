/*
 * Tracks the map markers that belong to a room and keeps the room's content counts in step with
 * them. While the room is in generation state, it takes every marker announced through the static
 * initialization event as its own. It records each marker's type and discovered flag and adds them
 * to its RoomContent. Later updates from the static update event adjust those counts for markers
 * the room already holds. Each change raises OnRoomContentChanged with the room and its live
 * RoomContent object.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.GameConstants;
using UnityEngine;

namespace ELLEDEX.World
{
    public class WorldRoom : MonoBehaviour
    {
        public event Action<WorldRoom, RoomContent> OnRoomContentChanged;

        private readonly RoomContent m_roomContent = new RoomContent();
        /// <summary>
        /// Stores the type and discovered flag each marker was counted with. An update can then
        /// subtract exactly what was added, even after the marker now reports a different type.
        /// </summary>
        private readonly Dictionary<IMapMarker, (MapMarkerType eType, bool bDiscovered)> m_dictMapMarkers = new Dictionary<IMapMarker, (MapMarkerType, bool)>();
        private bool m_bInGenerationState;

        public bool bVisited { get; private set; }
        public bool bIsCurrentRoom { get; private set; }

        public void SetVisited(bool _bVisited)
        {
            bVisited = _bVisited;
        }

        public void SetCurrentRoom(bool _bIsCurrentRoom)
        {
            bIsCurrentRoom = _bIsCurrentRoom;
        }

        // While in generation state, the map markers announced by the room's scenes belong to this room.
        public void SetInGenerationState(bool _bInGeneration)
        {
            // Repeated calls with the same value return here, so the handlers are never subscribed
            // twice.
            if (m_bInGenerationState == _bInGeneration)
            {
                return;
            }

            m_bInGenerationState = _bInGeneration;

            if (_bInGeneration)
            {
                // Only the initialization handler is tied to generation state. The update handler
                // stays subscribed after generation ends, so markers already counted keep being
                // tracked. Removing it first keeps a single subscription, because removing a
                // handler that is not subscribed does nothing in C#.
                MapMarkerConstants.s_MapMarkerObjectInitialized += OnMapMarkerInitialized;
                MapMarkerConstants.s_MapMarkerObjectUpdated -= OnMapMarkerUpdated;
                MapMarkerConstants.s_MapMarkerObjectUpdated += OnMapMarkerUpdated;
            }
            else
            {
                MapMarkerConstants.s_MapMarkerObjectInitialized -= OnMapMarkerInitialized;
            }
        }

        private void OnMapMarkerInitialized(IMapMarker _mapMarker, bool _bDiscovered)
        {
            // Markers of type None are never counted, and a marker announced twice is counted
            // once.
            if (_mapMarker.eMapMarkerType == MapMarkerType.None || m_dictMapMarkers.ContainsKey(_mapMarker))
            {
                return;
            }

            m_dictMapMarkers.Add(_mapMarker, (_mapMarker.eMapMarkerType, _bDiscovered));
            m_roomContent.AddContent(_mapMarker.eMapMarkerType, _bDiscovered);
            OnRoomContentChanged?.Invoke(this, m_roomContent);
        }

        private void OnMapMarkerUpdated(IMapMarker _mapMarker)
        {
            // Every subscribed room receives every update, so a marker this room never counted is
            // ignored here.
            if (!m_dictMapMarkers.TryGetValue(_mapMarker, out (MapMarkerType eType, bool bDiscovered) marker))
            {
                return;
            }

            // Subtracts the marker's old counted values before re-adding its new ones. For
            // example, a marker counted as (type A, undiscovered) that changes to type B ends as
            // (type B, undiscovered), because the discovered flag is kept from the stored entry
            // rather than re-read. A change to None drops the marker for good.
            m_roomContent.RemoveContent(marker.eType, marker.bDiscovered);

            if (_mapMarker.eMapMarkerType == MapMarkerType.None)
            {
                m_dictMapMarkers.Remove(_mapMarker);
            }
            else
            {
                m_dictMapMarkers[_mapMarker] = (_mapMarker.eMapMarkerType, marker.bDiscovered);
                m_roomContent.AddContent(_mapMarker.eMapMarkerType, marker.bDiscovered);
            }

            OnRoomContentChanged?.Invoke(this, m_roomContent);
        }

        /// <summary>
        /// The events are static and would otherwise keep calling into this destroyed room.
        /// </summary>
        private void OnDestroy()
        {
            MapMarkerConstants.s_MapMarkerObjectInitialized -= OnMapMarkerInitialized;
            MapMarkerConstants.s_MapMarkerObjectUpdated -= OnMapMarkerUpdated;
        }
    }
}
