/*
 * Raises s_OnBeforeAllPlayersDefeatedEvent once every registered player entity is defeated.
 */
using System;
using System.Collections.Generic;

namespace ELLEDEX.Entities.PossessionSystem
{
    public static class PlayerEntitySpawner
    {
        public static event Action s_OnBeforeAllPlayersDefeatedEvent;

        internal static void OnPlayerEntityDefeated(Entity _entity)
        {
            List<Entity> liPlayers = EntityManager.Instance != null ? EntityManager.Instance.liActivePlayerEntities : null;

            // With two players, the first defeat returns here and the second fires the event. Null
            // entries count as defeated, and entities that aren't registered players are ignored.
            if (liPlayers == null || !liPlayers.Contains(_entity) || !liPlayers.TrueForAll(x => x == null || x.bDefeated))
            {
                return;
            }

            s_OnBeforeAllPlayersDefeatedEvent?.Invoke();
        }
    }
}
