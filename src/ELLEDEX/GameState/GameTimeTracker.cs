/*
 * Shared, replaceable dungeon clock that starts at zero.
 */
using System;
using LB_Utility.Unity.Clock;

namespace ELLEDEX.GameState
{
    public static class GameTimeTracker
    {
        public static IngameClock DungeonClock { get; set; } = new IngameClock(TimeSpan.Zero);
    }
}
