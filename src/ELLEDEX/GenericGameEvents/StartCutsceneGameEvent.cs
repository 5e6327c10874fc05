/*
 * Activation sets the shared static cutscene flag and ignores both arguments;
 * StopCutsceneGameEvent clears it through the internal setter.
 */
using System;
using UnityEngine;

namespace ELLEDEX.GenericGameEvents
{
    [Serializable]
    public class StartCutsceneGameEvent : GenericGameEventBase
    {
        public static bool bCutsceneActive { get; internal set; }

        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            StartCutscene();
        }

        public static void StartCutscene()
        {
            bCutsceneActive = true;
        }
    }
}
