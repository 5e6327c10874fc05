using System;
using ELLEDEX.World;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    public class DungeonEndPortal : MonoBehaviour
    {
        [SerializeField] private bool m_bPlayTeleportationFx = true;

        public static event Action<bool> OnDungeonEndPortalEntered;

        private void OnTriggerEnter(Collider _other)
        {
            if (PlayerTeleportationTrigger.bIsPlayer(_other))
            {
                OnDungeonEndPortalEntered?.Invoke(m_bPlayTeleportationFx);
            }
        }
    }
}
