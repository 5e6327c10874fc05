/*
 * A MonoBehaviour marking one side of a room where a link to another room's slot can exist. It
 * holds the target slot, a connection mode, its orientation and the LineRenderer that draws the
 * link. Line state and opacity calls only act while a target is set, so clearing the target
 * through DeactivateConnection makes later line calls do nothing. The three mode setters also
 * change the GameObject's icon.
 */
using System.Linq;
using ELLEDEX;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class DungeonRoomConnectionSlot : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("ONLY EDITOR. If true, slots will be assigned circular. This means, that when a connection from a connection slot in this room is defined, the target connection slot also connects back to this connection slot.")]
        private bool m_bAssignCircular;
        [SerializeField]
        private DungeonRoomConnectionSlot m_targetSlot;
        [SerializeField]
        private RoomConnectionMode m_eRoomConnectionMode;
        [SerializeField]
        private DungeonRoom.SlotOrientation m_eSlotOrientation;
        [SerializeField]
        private LineRenderer m_lineRenderer;

        /// <summary>
        /// Each mode has a setter below that also gives the object a matching diamond icon: green
        /// for Automatic, orange for Manual, gray for Inactive.
        /// </summary>
        public enum RoomConnectionMode { Automatic, Manual, Inactive }

        public DungeonRoomConnectionSlot TargetSlot => this.m_targetSlot;
        public RoomConnectionMode eRoomConnectionMode => this.m_eRoomConnectionMode;
        public DungeonRoom.SlotOrientation eSlotOrientation => this.m_eSlotOrientation;
        public LineRenderer LineRenderer => this.m_lineRenderer;

        public void SetLineRendererState(bool _bEnabled)
        {
            if(m_targetSlot != null)
            {
                m_lineRenderer.enabled = _bEnabled; 
            }
        }

        /// <summary>
        /// Start and end colors always end up sharing one RGB. The start-only branch copies RGB
        /// from the end color, and the end-only branch copies it from the start color. The combined
        /// branch copies end RGB into start, then that same RGB back into end. _bIsSlotColored only
        /// matters in the combined branch, where it forces end alpha to 0. Example: a combined call
        /// with 1 and 0.5 on an uncolored slot gives alpha 1 at the start and 0.5 at the end.
        /// </summary>
        public void SetLineRendererOpacity(float _fStartOpacity, float _fEndOpacity, bool _bOnlyStartOpacity, bool _bOnlyEndOpacity, bool _bIsSlotColored)
        {
            if(m_targetSlot == null)
            {
                return;
            }

            // If both flags are true, only the start alpha changes.
            if (_bOnlyStartOpacity)
            {
                m_lineRenderer.startColor = new Color(m_lineRenderer.endColor.r, m_lineRenderer.endColor.g, m_lineRenderer.endColor.b, _fStartOpacity);
            }
            else if (_bOnlyEndOpacity)
            {
                m_lineRenderer.endColor = new Color(m_lineRenderer.startColor.r, m_lineRenderer.startColor.g, m_lineRenderer.startColor.b, _fEndOpacity);
            }
            else
            {
                m_lineRenderer.startColor = new Color(m_lineRenderer.endColor.r, m_lineRenderer.endColor.g, m_lineRenderer.endColor.b, _fStartOpacity);
                m_lineRenderer.endColor = new Color(m_lineRenderer.startColor.r, m_lineRenderer.startColor.g, m_lineRenderer.startColor.b, _bIsSlotColored ? 0 : _fEndOpacity);
            }
        }

        /// <summary>
        /// A slot that starts without a target hides its line. SetLineRendererState cannot turn the
        /// line back on while the target stays null.
        /// </summary>
        private void Awake()
        {
            if (m_targetSlot == null)
            {
                m_lineRenderer.enabled = false;
            }
        }

        /// <summary>
        /// This only clears this side of the link. The slot that was targeted keeps its own
        /// reference unless it is cleared as well, which DungeonRoomConnectionData does.
        /// </summary>
        public void DeactivateConnection()
        {
            this.m_targetSlot = null;
        }

        public void SetAutomatic()
        {
            m_eRoomConnectionMode = RoomConnectionMode.Automatic;
            this.gameObject.SetIcon(TNRD.Utilities.IconManager.ShapeIcon.DiamondGreen);
        }

        public void SetManual()
        {
            m_eRoomConnectionMode = RoomConnectionMode.Manual;
            this.gameObject.SetIcon(TNRD.Utilities.IconManager.ShapeIcon.DiamondOrange);
        }

        public void SetInactive()
        {
            m_eRoomConnectionMode = RoomConnectionMode.Inactive;
            this.gameObject.SetIcon(TNRD.Utilities.IconManager.ShapeIcon.DiamondGray);
        }
    }
}
