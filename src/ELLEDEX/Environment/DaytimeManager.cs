/*
 * Holds the current daytime as shared static state and advances it around the Daytime values in a
 * cycle, optionally making a registered lighting scene Unity's active scene. RegisterLightingScene
 * must run first for SetLightingSceneActive to do anything, since a default Scene fails the
 * validity check.
 */
using System;
using UnityEngine.SceneManagement;

namespace ELLEDEX.Environment
{
    public static class DaytimeManager
    {
        private static readonly int s_iDaytimeCount = Enum.GetValues(typeof(Daytime)).Length;
        private static Scene s_lightingScene;

        public static Daytime s_eActiveDaytime = Daytime.Morning;

        public static void RegisterLightingScene(Scene _lightingScene)
        {
            s_lightingScene = _lightingScene;
        }

        public static void LoadNextDaytime(int _iSteps, Action _onDaytimeLoaded, bool _bSetLightingSceneActive)
        {
            // C# % keeps the left operand's sign, so Night (3) with -5 steps gives -2, which the
            // next line turns into 2, Evening; Morning (0) with 5 steps gives 1, Noon.
            int iNextDaytime = ((int)s_eActiveDaytime + _iSteps) % s_iDaytimeCount;
            s_eActiveDaytime = (Daytime)(iNextDaytime < 0 ? iNextDaytime + s_iDaytimeCount : iNextDaytime);

            if (_bSetLightingSceneActive)
            {
                SetLightingSceneActive();
            }

            _onDaytimeLoaded?.Invoke();
        }

        public static void SetLightingSceneActive()
        {
            if (s_lightingScene.IsValid() && s_lightingScene.isLoaded)
            {
                SceneManager.SetActiveScene(s_lightingScene);
            }
        }
    }
}
