/*
 * Contract for behaviours notified when their scene loads and unloads; the static delegates carry
 * register and unregister requests and are shared by all implementers.
 */
using System;

namespace ELLEDEX.SceneManagement
{
    public interface ISceneDependantBehaviour
    {
        public static Action<ISceneDependantBehaviour> s_registerSceneDependantObjectEvent;
        public static Action<ISceneDependantBehaviour> s_unregisterSceneDependantObjectEvent;

        void OnDependantSceneLoaded();

        void OnDependantSceneUnloaded();

        void OnSceneDependantBehaviourRegistered();
    }
}
