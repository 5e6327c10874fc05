/*
 * Raises a static event when a player collider enters the trigger, passing whether this portal
 * plays the teleportation effect.
 */
using System;
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    public class DungeonEndPortal : MonoBehaviour
    {
        [SerializeField] private bool m_bPlayTeleportationFx = true;

        public static event Action<bool> OnDungeonEndPortalEntered;

        private void OnTriggerEnter(Collider _other)
        {
            if (Entity.bIsPlayerCollider(_other))
            {
                OnDungeonEndPortalEntered?.Invoke(m_bPlayTeleportationFx);
            }
        }
    }
}
