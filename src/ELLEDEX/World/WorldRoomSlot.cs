/*
 * This class is the base for one room's markers on the floor map and minimap. Subclasses implement
 * visiting, visibility, highlight animation, opacity and minimap updates, and this class holds the
 * renderers and minimap objects set in the Inspector that those methods work on. ToggleFloorMap
 * sends one bool through a static event to every current subscriber. GetSpriteRenderer builds the
 * grid-to-renderer list, which stays null until it is called.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace ELLEDEX.World
{
    public abstract class WorldRoomSlot : MonoBehaviour
    {
        public static event Action<bool> s_OnFloorMapToggledEvent;

        [SerializeField] protected MeshRenderer m_visitedMeshRenderer;
        [SerializeField] protected MeshRenderer m_highlightMeshRenderer;
        [SerializeField] protected int m_iTriggerLayer;

        [SerializeField] protected GameObject m_goRoomMinimap;
        [SerializeField] protected GameObject m_goRoomMinimapVisited;
        [SerializeField] protected GameObject m_goRoomMinimapHighlight;
        [SerializeField] protected DOTweenAnimation m_tweenHighlightAnimation;

        [Tooltip("Content grids of the minimap room, for one, two and more content icons.")]
        [SerializeField] protected List<GameObject> m_liGridLayouts = new List<GameObject>();

        protected Color m_visitedRegularColor;
        protected Color m_visitedReducedColor;
        protected bool m_bFloorMapToggled;
        protected float fCurrentRoomOpacity;
        /// <summary>
        /// Holds one entry per m_liGridLayouts entry, in the same order. Each grid is paired with
        /// every sprite renderer under it, inactive ones included.
        /// </summary>
        protected List<(GameObject, List<SpriteRenderer>)> m_liGridToSpriteRenderer;

        // For the map UI: opens or closes the floor map on every room slot.
        public static void ToggleFloorMap(bool _bToggled)
        {
            s_OnFloorMapToggledEvent?.Invoke(_bToggled);
        }

        public abstract void SetVisited(bool _bVisited);

        protected abstract void SetRoomVisibilityState(bool _bEnable);

        protected abstract void UpdateHighlightAnimationState();

        protected abstract void UpdateRoomOpacity(bool _bLowerRoomOpacity, bool _bLowerConnectionOpacity);

        protected abstract void UpdateMinimap();

        protected abstract void UpdateMiniMapRoomContent();

        protected void GetSpriteRenderer()
        {
            m_liGridToSpriteRenderer = new List<(GameObject, List<SpriteRenderer>)>();

            foreach (GameObject goGrid in m_liGridLayouts)
            {
                // An unassigned grid still gets an entry, with an empty list, so indexes stay
                // aligned with m_liGridLayouts. For example, three grids with the second
                // unassigned give three entries, and the middle one is empty.
                List<SpriteRenderer> liSpriteRenderers = goGrid != null
                    ? new List<SpriteRenderer>(goGrid.GetComponentsInChildren<SpriteRenderer>(true))
                    : new List<SpriteRenderer>();

                m_liGridToSpriteRenderer.Add((goGrid, liSpriteRenderers));
            }
        }

        protected void SetMinimapHighlight(bool _bEnable)
        {
            if (m_goRoomMinimapHighlight != null)
            {
                m_goRoomMinimapHighlight.SetActive(_bEnable);
            }
        }
    }
}
