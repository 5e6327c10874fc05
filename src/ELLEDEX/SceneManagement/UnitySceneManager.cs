/*
 * Loads and unloads Addressable scenes additively and keeps static registries of the loaded scenes
 * and of the loads still in progress, both keyed by the asset GUID. A second load request for a
 * scene that is loaded or already loading does not start another load; its callback simply runs
 * when that scene is ready. Scenes marked persistent survive a full unload unless the caller or
 * the release mode allows them to go. Every operation reports through its callback, even when
 * there is nothing to do.
 */
using System.Collections.Generic;
using System.Linq;
using LB_Utility.Singletons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace ELLEDEX.SceneManagement
{
    public class UnitySceneManager : MonoBehaviourSingleton<UnitySceneManager>
    {
        public delegate void SceneOperationFinishedEvent();

        /// <summary>
        /// eAssetReleaseMode is consulted only when UnloadAllScenes is called with
        /// _bApplyAssetReleaseMode set to true.
        /// </summary>
        public enum AssetReleaseMode { OnlyUnloadedScenesInProcess, AlsoUnloadPersistentScenes }

        public static AssetReleaseMode eAssetReleaseMode { get; set; }

        /// <summary>
        /// A scene is entered here only after its load has succeeded.
        /// </summary>
        private static readonly Dictionary<string, SceneInstance> s_dictLoadedScenes = new Dictionary<string, SceneInstance>();
        /// <summary>
        /// A scene stays here from the start of its load until completion, whether the load
        /// succeeds or fails.
        /// </summary>
        private static readonly Dictionary<string, AsyncOperationHandle<SceneInstance>> s_dictLoadingScenes = new Dictionary<string, AsyncOperationHandle<SceneInstance>>();
        private static readonly List<Scene> s_liPersistentScenes = new List<Scene>();

        public static void LoadScene(AssetReferenceSceneAsset _scene, SceneOperationFinishedEvent _onFinished = null)
        {
            // The callback still runs, so callers that chain on it go on with their work.
            if (_scene == null || !_scene.RuntimeKeyIsValid())
            {
                Debug.LogWarning($"UnitySceneManager: no scene to load for key '{_scene?.AssetGUID}'.");
                _onFinished?.Invoke();
                return;
            }

            // An already loaded scene gets no second additive copy.
            if (s_dictLoadedScenes.ContainsKey(_scene.AssetGUID))
            {
                _onFinished?.Invoke();
                return;
            }

            // A load still in progress for the same scene finishes this call as well.
            if (s_dictLoadingScenes.TryGetValue(_scene.AssetGUID, out AsyncOperationHandle<SceneInstance> loadingHandle))
            {
                // This caller joins the pending load, and its callback runs on completion even if
                // the load fails.
                loadingHandle.Completed += _ => _onFinished?.Invoke();
                return;
            }

            string strGuid = _scene.AssetGUID;
            AsyncOperationHandle<SceneInstance> handle = Addressables.LoadSceneAsync(_scene.RuntimeKey, LoadSceneMode.Additive);
            // The load is registered before its completion handler, so a call made while loading
            // finds it above.
            s_dictLoadingScenes[strGuid] = handle;
            handle.Completed += _handle =>
            {
                // A failed load is removed here and is never recorded as loaded, so the next
                // LoadScene tries again.
                s_dictLoadingScenes.Remove(strGuid);

                if (_handle.Status == AsyncOperationStatus.Succeeded)
                {
                    s_dictLoadedScenes[strGuid] = _handle.Result;
                }
                else
                {
                    Debug.LogError($"UnitySceneManager: scene '{strGuid}' failed to load.");
                }

                _onFinished?.Invoke();
            };
        }

        public static void UnloadScene(AssetReferenceSceneAsset _scene, SceneOperationFinishedEvent _onFinished = null)
        {
            if (_scene == null || !s_dictLoadedScenes.TryGetValue(_scene.AssetGUID, out SceneInstance sceneInstance))
            {
                _onFinished?.Invoke();
                return;
            }

            // The registry forgets the scene before the unload finishes, so
            // bTryGetLoadedSceneInstance stops finding it at once.
            s_dictLoadedScenes.Remove(_scene.AssetGUID);
            UnloadSceneInstance(sceneInstance, _onFinished);
        }

        // Persistent scenes stay unless the caller lets the release mode unload them as well.
        public void UnloadAllScenes(bool _bKeepPersistentScenes, SceneOperationFinishedEvent _onFinished, bool _bApplyAssetReleaseMode = false)
        {
            // Persistent scenes are unloaded when _bKeepPersistentScenes is false, or when both
            // the flag and the mode allow it. For example, keep = true, apply = true and mode
            // AlsoUnloadPersistentScenes unloads them.
            bool bUnloadPersistentScenes = !_bKeepPersistentScenes
                || (_bApplyAssetReleaseMode && eAssetReleaseMode == AssetReleaseMode.AlsoUnloadPersistentScenes);

            // The scene holding this manager's own GameObject is never unloaded. The keys are
            // copied to a list because the loop below removes entries from the dictionary.
            List<string> liScenesToUnload = s_dictLoadedScenes
                .Where(x => x.Value.Scene != gameObject.scene && (bUnloadPersistentScenes || !bIsPersistentScene(x.Value.Scene)))
                .Select(x => x.Key).ToList();

            // The extra count is for the call after the loop, so _onFinished cannot fire while
            // unloads are still being started. With two scenes the count is 3, and the two
            // completions plus that call bring it to 0.
            int iPendingOperations = liScenesToUnload.Count + 1;

            foreach (string strGuid in liScenesToUnload)
            {
                SceneInstance sceneInstance = s_dictLoadedScenes[strGuid];
                s_dictLoadedScenes.Remove(strGuid);
                // A scene that is unloaded also loses its persistent mark.
                RemovePersistentScene(sceneInstance.Scene);
                UnloadSceneInstance(sceneInstance, OnSceneUnloaded);
            }

            // With nothing to unload, this call takes the count from 1 to 0 and finishes at once.
            OnSceneUnloaded();

            void OnSceneUnloaded()
            {
                if (--iPendingOperations == 0)
                {
                    _onFinished?.Invoke();
                }
            }
        }

        public void UnloadAllThenLoadScene(bool _bKeepPersistentScenes, AssetReferenceSceneAsset _scene, SceneOperationFinishedEvent _onFinished, bool _bApplyAssetReleaseMode)
        {
            // The load starts only after every unload has reported back.
            UnloadAllScenes(_bKeepPersistentScenes, () => LoadScene(_scene, _onFinished), _bApplyAssetReleaseMode);
        }

        public static bool bTryGetLoadedSceneInstance(AssetReferenceSceneAsset _scene, ref SceneInstance _sceneInstance)
        {
            // On false the ref argument is left untouched.
            if (_scene == null || !s_dictLoadedScenes.TryGetValue(_scene.AssetGUID, out SceneInstance sceneInstance))
            {
                return false;
            }

            _sceneInstance = sceneInstance;
            return true;
        }

        public static void AddPersistentScene(Scene _scene)
        {
            // A scene is listed at most once.
            if (!bIsPersistentScene(_scene))
            {
                s_liPersistentScenes.Add(_scene);
            }
        }

        public static void RemovePersistentScene(Scene _scene)
        {
            s_liPersistentScenes.RemoveAll(x => x == _scene);
        }

        private static bool bIsPersistentScene(Scene _scene)
        {
            return s_liPersistentScenes.Exists(x => x == _scene);
        }

        private static void UnloadSceneInstance(SceneInstance _sceneInstance, SceneOperationFinishedEvent _onFinished)
        {
            AsyncOperationHandle<SceneInstance> handle = Addressables.UnloadSceneAsync(_sceneInstance);
            handle.Completed += _ => _onFinished?.Invoke();
        }

        protected override void OnDestroy()
        {
            // Only the object that is the current Instance clears the static registries, so
            // destroying any other copy leaves them intact.
            if (Instance == this)
            {
                s_dictLoadedScenes.Clear();
                s_dictLoadingScenes.Clear();
                s_liPersistentScenes.Clear();
            }

            base.OnDestroy();
        }
    }
}
