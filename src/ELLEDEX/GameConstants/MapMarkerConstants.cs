/*
 * Serializable settings for map markers: a default map material and an inspector list linking
 * marker types to an icon and render priority. The two delegates are static, so they are shared by
 * every instance and not tied to any scene.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.World;
using UnityEngine;

namespace ELLEDEX.GameConstants
{
    [Serializable]
    public class MapMarkerConstants
    {
        [Serializable]
        public class MapMarkerData
        {
            [SerializeField] private MapMarkerType m_eMapMarkerType;
            [SerializeField] private Sprite m_mapIcon;
            [SerializeField] private int m_iRenderPriority;

            public MapMarkerType eMapMarkerType => m_eMapMarkerType;
            public Sprite MapIcon => m_mapIcon;
            public int iRenderPriority => m_iRenderPriority;
        }

        // Map markers announce themselves (bool: discovered) and their changes; the rooms in generation listen.
        public static Action<IMapMarker, bool> s_MapMarkerObjectInitialized;
        public static Action<IMapMarker> s_MapMarkerObjectUpdated;

        [SerializeField] private Material m_defaultMapMaterial;
        [SerializeField] private List<MapMarkerData> m_liMapMarkerData = new List<MapMarkerData>();

        public Material DefaultMapMaterial => m_defaultMapMaterial;

        /// <summary>
        /// List.Find returns the first entry whose type matches, so with duplicate types later
        /// entries are never reached, and a type missing from the list gives null, which callers
        /// must handle.
        /// </summary>
        public MapMarkerData GetMapMarkerData(MapMarkerType _eMapMarkerType)
        {
            return m_liMapMarkerData.Find(x => x.eMapMarkerType == _eMapMarkerType);
        }
    }
}
