// Stand-in for Unity Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): loads from an
// in-memory catalog the host fills (UnityEngine.AddressablesCatalog); every operation completes at once.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Host-only: what the game's Addressables catalog would hold, keyed by GUID string.
    public static class AddressablesCatalog
    {
        internal sealed class Entry
        {
            internal Object m_asset;
            internal Func<GameObject> m_buildPrefab;
            internal string m_strSceneName;
            internal Action m_buildScene;
        }

        private static readonly Dictionary<string, Entry> s_dictEntries = new Dictionary<string, Entry>();

        public static void RegisterAsset(string key, Object asset) => s_dictEntries[key] = new Entry { m_asset = asset };
        public static void RegisterPrefab(string key, Func<GameObject> build) => s_dictEntries[key] = new Entry { m_buildPrefab = build };
        public static void RegisterScene(string key, string sceneName, Action build) => s_dictEntries[key] = new Entry { m_strSceneName = sceneName, m_buildScene = build };
        public static bool Contains(string key) => key != null && s_dictEntries.ContainsKey(key);

        internal static Entry Get(string _strKey) => _strKey != null && s_dictEntries.TryGetValue(_strKey, out Entry entry) ? entry : null;
        internal static void Clear() => s_dictEntries.Clear();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    internal sealed class AsyncOperation<T>
    {
        internal AsyncOperationStatus m_eStatus;
        internal T m_result;
        internal bool m_bReleased;
    }

    public struct AsyncOperationHandle<T>
    {
        internal readonly AsyncOperation<T> m_operation;

        internal AsyncOperationHandle(AsyncOperationStatus _eStatus, T _result)
        {
            m_operation = new AsyncOperation<T> { m_eStatus = _eStatus, m_result = _result };
        }

        // Operations complete before the handle is returned, so a handler always runs at once.
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add
            {
                if (m_operation == null || value == null)
                {
                    return;
                }
                try
                {
                    value(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            // Removing a handler does nothing in this stub, while Addressables takes it off the
            // operation's callback list.
            remove { }
        }

        public AsyncOperationStatus Status => m_operation?.m_eStatus ?? AsyncOperationStatus.None;
        public T Result => m_operation != null ? m_operation.m_result : default;
        public bool IsValid() => m_operation != null && !m_operation.m_bReleased;
        public T WaitForCompletion() => Result;

        internal void MarkReleased()
        {
            if (m_operation != null)
            {
                m_operation.m_bReleased = true;
            }
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        public Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField]
        protected string m_AssetGUID = string.Empty;

        public AssetReference() { }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? string.Empty;
        }

        public virtual string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => m_AssetGUID;
        /// <summary>
        /// In this stub a key is valid only when the host catalog holds the GUID. The real check
        /// looks at the form of the key, not at catalog contents.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => AddressablesCatalog.Contains(m_AssetGUID);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject() { }
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        private static string KeyOf(object _key) => _key is AssetReference reference ? reference.AssetGUID : _key?.ToString();

        private static AsyncOperationHandle<T> Succeeded<T>(T _result) => new AsyncOperationHandle<T>(AsyncOperationStatus.Succeeded, _result);

        private static AsyncOperationHandle<T> Failed<T>(string _strMessage)
        {
            Debug.LogError(_strMessage);
            return new AsyncOperationHandle<T>(AsyncOperationStatus.Failed, default);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string strKey = KeyOf(key);
            return AddressablesCatalog.Get(strKey)?.m_asset is T asset
                ? Succeeded(asset)
                : Failed<T>($"InvalidKeyException: No asset of type {typeof(T).Name} found for key '{strKey}'.");
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key)
        {
            string strKey = KeyOf(key);
            AddressablesCatalog.Entry entry = AddressablesCatalog.Get(strKey);
            GameObject goInstance = null;
            if (entry?.m_buildPrefab != null)
            {
                Engine.BuildHeld(() => goInstance = entry.m_buildPrefab());
            }
            return goInstance != null ? Succeeded(goInstance) : Failed<GameObject>($"InvalidKeyException: No prefab found for key '{strKey}'.");
        }

        /// <summary>
        /// loadMode and activateOnLoad are ignored here, so every load adds a scene beside the
        /// loaded ones. In Addressables, Single mode closes the other scenes, and activateOnLoad
        /// false holds the scene until it is activated.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Additive, bool activateOnLoad = true)
        {
            string strKey = KeyOf(key);
            AddressablesCatalog.Entry entry = AddressablesCatalog.Get(strKey);
            if (entry?.m_strSceneName == null)
            {
                return Failed<SceneInstance>($"InvalidKeyException: No scene found for key '{strKey}'.");
            }
            Scene scene = new Scene(SceneRegistry.Create(entry.m_strSceneName).m_iHandle);
            List<Component> liBuilt = Engine.BuildHeld(entry.m_buildScene, scene.handle);
            liBuilt.ForEach(Engine.TryStart);
            return Succeeded(new SceneInstance { Scene = scene });
        }

        /// <summary>
        /// autoReleaseHandle is ignored in this stub, while Addressables releases the handle after
        /// the unload when it is true.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            return SceneRegistry.Unload(scene.Scene.handle)
                ? Succeeded(scene)
                : Failed<SceneInstance>($"UnloadSceneAsync: scene '{scene.Scene.name}' is not loaded or cannot be unloaded.");
        }

        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            if (!handle.IsValid())
            {
                Debug.LogWarning("Addressables.Release was called on an invalid handle.");
                return;
            }
            handle.MarkReleased();
        }

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle)
        {
            if (!handle.IsValid())
            {
                return false;
            }
            Object.Destroy(handle.Result);
            handle.MarkReleased();
            return true;
        }
    }
}
