/*
 * Trigger that, once SetConnection has given it a target, teleports players who enter it to that
 * spawn behind a black transition and tells its room which side's portal was used. Entries before
 * a connection is set, by non-player colliders, or while a teleport is in progress are ignored.
 */
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.LoadingScreenSystem;
using UnityEngine;

namespace ELLEDEX.World
{
    public class PlayerTeleportationTrigger : MonoBehaviour
    {
        [SerializeField] private DungeonRoom m_dungeonRoom;
        [SerializeField] private DungeonRoom.SlotOrientation m_eOrientation;

        private WorldRoomSpawnData m_targetSpawnData;

        public void SetConnection(WorldRoomSpawnData _targetSpawnData)
        {
            m_targetSpawnData = _targetSpawnData;
        }

        private void OnTriggerEnter(Collider _other)
        {
            // Checking bTeleporting keeps repeated entries from starting another teleport in the
            // middle of a transition.
            if (m_targetSpawnData == null || !Entity.bIsPlayerCollider(_other) || EntityPossessionManager.Instance.bTeleporting)
            {
                return;
            }

            // As the floor map's teleport: the room changes once the loading screen is black.
            EntityPossessionManager.Instance.TeleportPlayers(new WorldTeleportationData(m_targetSpawnData), TransitionType.BLACK, true,
                () => m_dungeonRoom.OnPortalEntered(m_eOrientation), null, null, true);
        }
    }
}
