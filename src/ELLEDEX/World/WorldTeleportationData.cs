/*
 * Holds the positions and rotations for placing two players and their companions. The values can
 * be filled by hand or copied from a room's spawn points.
 */
using UnityEngine;

namespace ELLEDEX.World
{
    public class WorldTeleportationData
    {
        public Vector3 m_v3TeleportPosP1;
        public Vector3 m_v3TeleportPosP1Companion;
        public Vector3 m_v3TeleportPosP2;
        public Vector3 m_v3TeleportPosP2Companion;

        public Quaternion m_qTeleportRotationP1;
        public Quaternion m_qTeleportRotationP1Companion;
        public Quaternion m_qTeleportRotationP2;
        public Quaternion m_qTeleportRotationP2Companion;

        /// <summary>
        /// Leaves every position at zero and every rotation at default(Quaternion), which is all
        /// zeros rather than identity.
        /// </summary>
        public WorldTeleportationData()
        {
        }

        /// <summary>
        /// Copies the world position and rotation of each transform at construction, so later moves
        /// of the spawn points do not change this data. All four transforms must be assigned, since
        /// each one is read.
        /// </summary>
        public WorldTeleportationData(WorldRoomSpawnData _spawnData)
        {
            m_v3TeleportPosP1 = _spawnData.tPlayer1Spawn.position;
            m_v3TeleportPosP1Companion = _spawnData.tPlayer1CompanionSpawn.position;
            m_v3TeleportPosP2 = _spawnData.tPlayer2Spawn.position;
            m_v3TeleportPosP2Companion = _spawnData.tPlayer2CompanionSpawn.position;

            m_qTeleportRotationP1 = _spawnData.tPlayer1Spawn.rotation;
            m_qTeleportRotationP1Companion = _spawnData.tPlayer1CompanionSpawn.rotation;
            m_qTeleportRotationP2 = _spawnData.tPlayer2Spawn.rotation;
            m_qTeleportRotationP2Companion = _spawnData.tPlayer2CompanionSpawn.rotation;
        }
    }
}
