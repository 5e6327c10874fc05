/*
 * When activated, copies this event's two settings into static fields and then raises a static
 * event with the interactor and the owner. Listeners read the settings from those statics, which
 * always hold the values of the most recent activation.
 */
using System;
using ELLEDEX.GenericGameEvents;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    [Serializable]
    public class EnterDungeonGameEvent : GenericGameEventBase
    {
        [SerializeField] private bool m_bDungeonModifierActive;
        [SerializeField] private bool m_bUseRuneTraySeed;

        public static event Action<GameObject, GameObject> s_enterDungeonEvent;

        public static bool s_bDungeonModifierActive;
        public static bool s_bUseRuneTraySeed;

        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            s_bDungeonModifierActive = m_bDungeonModifierActive;
            s_bUseRuneTraySeed = m_bUseRuneTraySeed;

            s_enterDungeonEvent?.Invoke(_goInteractor, _goEventOwner);
        }
    }
}
