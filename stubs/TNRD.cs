// Stand-in for TNRD.Utilities.IconManager (editor scene-view icons): remembers the icon set per GameObject.
using System.Collections.Generic;
using UnityEngine;

namespace TNRD.Utilities
{
    public static class IconManager
    {
        public enum ShapeIcon
        {
            DiamondGray, DiamondGreen, DiamondOrange
        }

        private static readonly Dictionary<GameObject, ShapeIcon> s_dictIcons = new Dictionary<GameObject, ShapeIcon>();

        /// <summary>
        /// Only recorded here; the real method sets the object's scene-view icon.
        /// </summary>
        public static void SetIcon(GameObject gObj, ShapeIcon icon) => s_dictIcons[gObj] = icon;
        public static bool TryGetIcon(GameObject gObj, out ShapeIcon icon) => s_dictIcons.TryGetValue(gObj, out icon);

        internal static void Clear() => s_dictIcons.Clear();
    }
}
