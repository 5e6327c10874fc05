/*
 * Counterpart of StartCutsceneGameEvent: activation clears that class's single static flag, so
 * starts and stops are not counted.
 */
using System;
using UnityEngine;

namespace ELLEDEX.GenericGameEvents
{
    [Serializable]
    public class StopCutsceneGameEvent : GenericGameEventBase
    {
        public override void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null)
        {
            StopCutscene();
        }

        public static void StopCutscene()
        {
            StartCutsceneGameEvent.bCutsceneActive = false;
        }
    }
}
