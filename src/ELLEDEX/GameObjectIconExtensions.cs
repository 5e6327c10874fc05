/*
 * Extension method letting callers write go.SetIcon(icon); it forwards directly to
 * IconManager.SetIcon.
 */
using TNRD.Utilities;
using UnityEngine;

namespace ELLEDEX
{
    public static class GameObjectIconExtensions
    {
        public static void SetIcon(this GameObject _go, IconManager.ShapeIcon _eIcon)
        {
            IconManager.SetIcon(_go, _eIcon);
        }
    }
}
