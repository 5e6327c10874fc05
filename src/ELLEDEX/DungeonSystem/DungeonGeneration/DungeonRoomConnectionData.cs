/*
 * Groups a room's four directional connection slots and applies operations to all of them
 * together: lookup by orientation, turning their connection lines on or off, setting line opacity,
 * and severing links. The first opacity call fetches the map marker constants from the
 * GameConstants singleton. Those constants are then used to tell whether a line uses a material
 * other than the default map material. Severing clears both ends of each link, so neither slot
 * keeps pointing at the other.
 */
using ELLEDEX.GameConstants;
using LB_Utility.Singletons;
using System;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [Serializable]
    public class DungeonRoomConnectionData
    {
        [SerializeField]
        private DungeonRoomConnectionSlot m_northConnectionSlot;
        [SerializeField]
        private DungeonRoomConnectionSlot m_eastConnectionSlot;
        [SerializeField]
        private DungeonRoomConnectionSlot m_southConnectionSlot;
        [SerializeField]
        private DungeonRoomConnectionSlot m_westConnectionSlot;

        /// <summary>
        /// Not serialized, so it stays null until SetLineRendererOpacity first runs. bIsSlotColored
        /// reads it and so depends on that fetch having happened.
        /// </summary>
        private MapMarkerConstants m_mapMarkerConstants;

        public DungeonRoomConnectionSlot NorthConnectionSlot => this.m_northConnectionSlot;
        public DungeonRoomConnectionSlot EastConnectionSlot => this.m_eastConnectionSlot;
        public DungeonRoomConnectionSlot SouthConnectionSlot => this.m_southConnectionSlot;
        public DungeonRoomConnectionSlot WestConnectionSlot => this.m_westConnectionSlot;

        /// <summary>
        /// This is a reference comparison only. A null argument returns true if any of the four
        /// slots is unassigned.
        /// </summary>
        public bool bContainsConnectionSlot(DungeonRoomConnectionSlot _slot)
        {
            return _slot == m_northConnectionSlot ||
                   _slot == m_eastConnectionSlot ||
                   _slot == m_southConnectionSlot ||
                   _slot == m_westConnectionSlot;
        }

        /// <summary>
        /// The switch has no default arm, so an orientation outside the four named ones throws a
        /// SwitchExpressionException instead of returning a slot.
        /// </summary>
        public DungeonRoomConnectionSlot GetSlotByOrientation(DungeonRoom.SlotOrientation _eOrientation)
        {
            return _eOrientation switch
            {
                DungeonRoom.SlotOrientation.North => NorthConnectionSlot,
                DungeonRoom.SlotOrientation.East => EastConnectionSlot,
                DungeonRoom.SlotOrientation.South => SouthConnectionSlot,
                DungeonRoom.SlotOrientation.West => WestConnectionSlot,
            };
        }

        /// <summary>
        /// Each slot ignores the call when it has no target slot, so unconnected slots keep their
        /// lines off.
        /// </summary>
        public void SetLineRendererState(bool _bEnabled)
        {
            NorthConnectionSlot.SetLineRendererState(_bEnabled);
            EastConnectionSlot.SetLineRendererState(_bEnabled);
            SouthConnectionSlot.SetLineRendererState(_bEnabled);
            WestConnectionSlot.SetLineRendererState(_bEnabled);
        }

        /// <summary>
        /// Applies the same values to all four orientations. See SetLineRendererOpacity for how the
        /// flags and the colored check change the end alpha.
        /// </summary>
        public void SetAllLineRendererOpacities(float _fStartOpacity, float _fEndOpacity, bool _bOnlyStartOpacity = false, bool _bOnlyEndOpacity = false)
        {
            SetLineRendererOpacity(DungeonRoom.SlotOrientation.North, _fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity);
            SetLineRendererOpacity(DungeonRoom.SlotOrientation.East, _fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity);
            SetLineRendererOpacity(DungeonRoom.SlotOrientation.South, _fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity);
            SetLineRendererOpacity(DungeonRoom.SlotOrientation.West, _fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity);
        }

        public void SetLineRendererOpacity(DungeonRoom.SlotOrientation _eSlotOrientation, float _fStartOpacity, float _fEndOpacity, bool _bOnlyStartOpacity = false, bool _bOnlyEndOpacity = false)
        {
            // This fetch must happen before bIsSlotColored below, which reads DefaultMapMaterial
            // from these constants.
            if (m_mapMarkerConstants == null)
            {
                this.m_mapMarkerConstants = MonoBehaviourSingleton<GameConstants.GameConstants>.Instance.MapMarkerConstants;
            }

            bool bIsSlotColored = false;

            // A line counts as colored if this slot's renderer or its target slot's renderer uses
            // a non-default material. A colored line gets end alpha 0 in the slot's combined
            // start-and-end case. Example: the north slot uses the default material and its target
            // uses another one, so bIsSlotColored is true and the north line ends fully
            // transparent.
            switch (_eSlotOrientation)
            {
                case DungeonRoom.SlotOrientation.North:
                    bIsSlotColored = this.bIsSlotColored(this.NorthConnectionSlot) || this.bIsSlotColored(this.NorthConnectionSlot.TargetSlot);
                    this.NorthConnectionSlot.SetLineRendererOpacity(_fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity, bIsSlotColored);
                    return;
                case DungeonRoom.SlotOrientation.East:
                    bIsSlotColored = this.bIsSlotColored(this.EastConnectionSlot) || this.bIsSlotColored(this.EastConnectionSlot.TargetSlot);
                    this.EastConnectionSlot.SetLineRendererOpacity(_fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity, bIsSlotColored);
                    return;
                case DungeonRoom.SlotOrientation.South:
                    bIsSlotColored = this.bIsSlotColored(this.SouthConnectionSlot) || this.bIsSlotColored(this.SouthConnectionSlot.TargetSlot);
                    this.SouthConnectionSlot.SetLineRendererOpacity(_fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity, bIsSlotColored);
                    return;
                case DungeonRoom.SlotOrientation.West:
                    bIsSlotColored = this.bIsSlotColored(this.WestConnectionSlot) || this.bIsSlotColored(this.WestConnectionSlot.TargetSlot);
                    this.WestConnectionSlot.SetLineRendererOpacity(_fStartOpacity, _fEndOpacity, _bOnlyStartOpacity, _bOnlyEndOpacity, bIsSlotColored);
                    return;
            }
        }

        /// <summary>
        /// A null slot, such as a TargetSlot that was never set, counts as not colored. Otherwise
        /// the check compares the renderer's sharedMaterial by reference against the default map
        /// material.
        /// </summary>
        private bool bIsSlotColored(DungeonRoomConnectionSlot _targetConnectionSlot)
        {
            if (_targetConnectionSlot == null)
            {
                return false;
            }

            if(_targetConnectionSlot.LineRenderer.sharedMaterial != m_mapMarkerConstants.DefaultMapMaterial)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every orientation is visited. Slots without a target are skipped inside
        /// DeactivateConnection.
        /// </summary>
        public void SeverConnections()
        {
            DeactivateConnection(NorthConnectionSlot);
            DeactivateConnection(EastConnectionSlot);
            DeactivateConnection(SouthConnectionSlot);
            DeactivateConnection(WestConnectionSlot);
        }

        /// <summary>
        /// Order matters here. A slot's SetLineRendererState only acts while the slot still has a
        /// target, so each line is turned off before DeactivateConnection clears that target. The
        /// target slot is handled first, while _slot.TargetSlot can still reach it. The target's
        /// own line is only turned off if the target itself still points at some slot.
        /// </summary>
        private void DeactivateConnection(DungeonRoomConnectionSlot _slot)
        {
            if(_slot.TargetSlot == null)
            {
                return;
            }

            _slot.TargetSlot.SetLineRendererState(false);
            _slot.TargetSlot.SetInactive();
            _slot.TargetSlot.DeactivateConnection();

            _slot.SetLineRendererState(false);
            _slot.SetInactive();
            _slot.DeactivateConnection();
        }
    }
}
