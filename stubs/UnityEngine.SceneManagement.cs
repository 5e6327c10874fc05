// Stand-in for Unity's UnityEngine.SceneManagement: handle-based scenes kept in memory (an initial scene, the
// DontDestroyOnLoad scene, scenes made by CreateScene or Addressables loads), not Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_iHandle;

        internal Scene(int _iHandle)
        {
            m_iHandle = _iHandle;
        }

        private SceneData Data => SceneRegistry.Get(m_iHandle);

        public int handle => m_iHandle;
        public string name => Data?.m_strName;
        public bool isLoaded => Data != null;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects() => Data?.m_liRoots.Where(_go => !_go.m_bDestroyed).ToArray() ?? Array.Empty<GameObject>();

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_iHandle == rhs.m_iHandle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_iHandle != rhs.m_iHandle;
        public bool Equals(Scene other) => m_iHandle == other.m_iHandle;
        public override bool Equals(object other) => other is Scene scene && Equals(scene);
        public override int GetHashCode() => m_iHandle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    internal sealed class SceneData
    {
        internal int m_iHandle;
        internal string m_strName;
        internal readonly List<GameObject> m_liRoots = new List<GameObject>();
    }

    internal static class SceneRegistry
    {
        private static readonly Dictionary<int, SceneData> s_dictScenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_liLoadOrder = new List<SceneData>();
        private static int s_iNextHandle;
        internal static int s_iActiveHandle;
        internal static int s_iDontDestroyHandle;

        static SceneRegistry()
        {
            Reset();
        }

        internal static void Reset()
        {
            s_dictScenes.Clear();
            s_liLoadOrder.Clear();
            s_iDontDestroyHandle = Create("DontDestroyOnLoad", false).m_iHandle;
            // The starting scene here is always named "Main", whereas Unity starts with the first
            // scene of the build.
            s_iActiveHandle = Create("Main").m_iHandle;
        }

        internal static SceneData Create(string _strName, bool _bListed = true)
        {
            SceneData data = new SceneData { m_iHandle = ++s_iNextHandle, m_strName = _strName };
            s_dictScenes[data.m_iHandle] = data;
            if (_bListed)
            {
                s_liLoadOrder.Add(data);
            }
            return data;
        }

        internal static SceneData Get(int _iHandle) => s_dictScenes.TryGetValue(_iHandle, out SceneData data) ? data : null;

        internal static bool Unload(int _iHandle)
        {
            SceneData data = Get(_iHandle);
            if (data == null || _iHandle == s_iDontDestroyHandle)
            {
                return false;
            }
            if (s_liLoadOrder.Count <= 1)
            {
                Debug.LogWarning($"Unloading the last loaded scene '{data.m_strName}' is not supported.");
                return false;
            }
            foreach (GameObject go in data.m_liRoots.ToList())
            {
                Object.Destroy(go);
            }
            s_dictScenes.Remove(_iHandle);
            s_liLoadOrder.Remove(data);
            if (s_iActiveHandle == _iHandle)
            {
                s_iActiveHandle = s_liLoadOrder[0].m_iHandle;
            }
            return true;
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(SceneRegistry.s_iActiveHandle);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.handle == SceneRegistry.s_iDontDestroyHandle)
            {
                return false;
            }
            SceneRegistry.s_iActiveHandle = scene.handle;
            return true;
        }

        /// <summary>
        /// This stub accepts a name that is already in use. Unity's CreateScene throws an
        /// ArgumentException when a scene with that name exists.
        /// </summary>
        public static Scene CreateScene(string sceneName) => new Scene(SceneRegistry.Create(sceneName).m_iHandle);
    }
}
