/*
 * Inspector-serializable set of four spawn transforms: each of two players and that player's
 * companion.
 */
using System;
using UnityEngine;

namespace ELLEDEX.World
{
    [Serializable]
    public class WorldRoomSpawnData
    {
        public Transform tPlayer1Spawn;
        public Transform tPlayer1CompanionSpawn;
        public Transform tPlayer2Spawn;
        public Transform tPlayer2CompanionSpawn;
    }
}
