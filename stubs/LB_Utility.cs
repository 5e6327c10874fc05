// Replacement for the maker's utility library LB_Utility (singletons, event manager, debug writer, seeded list
// extensions, clock, maths, ScriptableObject variables), written from how the game calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LB_Utility.Singletons
{
    public class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviourSingleton<T>
    {
        private static T s_instance;

        public static event Action OnInstanceCreated;

        public static T Instance => s_instance != null ? s_instance : null;

        static MonoBehaviourSingleton()
        {
            EngineHost.RegisterReset(() =>
            {
                s_instance = null;
                OnInstanceCreated = null;
            });
        }

        protected virtual void Awake()
        {
            if (s_instance != null && s_instance != this)
            {
                Debug.LogWarning($"A second {typeof(T).Name} woke up on '{name}'; the first one stays the instance.");
                return;
            }
            s_instance = (T)this;
            OnInstanceCreated?.Invoke();
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(s_instance, this))
            {
                s_instance = null;
            }
        }
    }
}

namespace LB_Utility.Unity.EventManager
{
    public class UnityEventManager<T> : LB_Utility.Singletons.MonoBehaviourSingleton<UnityEventManager<T>> where T : class
    {
        private readonly Dictionary<Type, List<(Delegate original, Action<T> invoke)>> m_dictListeners = new Dictionary<Type, List<(Delegate, Action<T>)>>();

        public void AddListener<E>(Action<E> listener) where E : T
        {
            if (listener == null)
            {
                return;
            }
            if (!m_dictListeners.TryGetValue(typeof(E), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                liListeners = new List<(Delegate, Action<T>)>();
                m_dictListeners[typeof(E)] = liListeners;
            }
            if (!liListeners.Any(_entry => _entry.original.Equals(listener)))
            {
                liListeners.Add((listener, _event => listener((E)_event)));
            }
        }

        public void RemoveListener<E>(Action<E> listener) where E : T
        {
            if (listener != null && m_dictListeners.TryGetValue(typeof(E), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                liListeners.RemoveAll(_entry => _entry.original.Equals(listener));
            }
        }

        public void TriggerEvent(T gameEvent)
        {
            if (gameEvent != null && m_dictListeners.TryGetValue(gameEvent.GetType(), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                foreach ((Delegate _, Action<T> invoke) in liListeners.ToList())
                {
                    invoke(gameEvent);
                }
            }
        }
    }
}

namespace LB_Utility.Unity
{
    public enum LogPrefix
    {
        Dungeon
    }

    public static class DebugHelper
    {
        public static void Log(string message) => Debug.Log(message);
        public static void Log(string message, LogPrefix prefix) => Debug.Log($"[{prefix}] {message}");
    }

    public static class DebugWriter
    {
        private static readonly List<string> s_liLines = new List<string>();

        public static void AddDebugLine(string line) => s_liLines.Add(line);

        public static void AddDebugList(List<string> lines, string header, string footer) => s_liLines.AddRange(Block(lines, header, footer));

        public static void ReplaceByDebugList(string placeholderLine, List<string> lines, string header, string footer)
        {
            int iIndex = s_liLines.IndexOf(placeholderLine);
            if (iIndex < 0)
            {
                AddDebugList(lines, header, footer);
                return;
            }
            s_liLines.RemoveAt(iIndex);
            s_liLines.InsertRange(iIndex, Block(lines, header, footer));
        }

        public static void ClearDebugLines() => s_liLines.Clear();

        public static void WriteToFile(string folderPath, string fileName, bool append)
        {
            Directory.CreateDirectory(folderPath);
            string strPath = Path.Combine(folderPath, fileName);
            if (append)
            {
                File.AppendAllLines(strPath, s_liLines);
            }
            else
            {
                File.WriteAllLines(strPath, s_liLines);
            }
        }

        public static void DeleteOldestFilesInPathOfExtensionAboveCount(string folderPath, string searchPattern, int count)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }
            List<FileInfo> liFiles = new DirectoryInfo(folderPath).GetFiles(searchPattern)
                .OrderBy(_file => _file.LastWriteTimeUtc).ThenBy(_file => _file.Name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < liFiles.Count - Math.Max(count, 0); i++)
            {
                liFiles[i].Delete();
            }
        }

        private static IEnumerable<string> Block(List<string> _liLines, string _strHeader, string _strFooter)
            => new[] { _strHeader }.Concat(_liLines ?? new List<string>()).Append(_strFooter);
    }
}

namespace LB_Utility.Unity.OdinInspector
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class DebugWatchAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class VCSInlineEditorAttribute : Attribute { }
}

namespace LB_Utility.Unity.Extensions
{
    public static class GameObjectExtensions
    {
        private const int c_iIgnoreRaycastLayer = 2;

        // Turns the object's colliders off (parking it on the Ignore Raycast layer, its own layer kept in layer) or back on.
        public static void CustomEnableCollider(this GameObject gameObject, bool enable, ref int layer)
        {
            foreach (Collider collider in gameObject.GetComponents<Collider>())
            {
                collider.enabled = enable;
            }
            if (enable)
            {
                gameObject.layer = layer;
            }
            else if (gameObject.layer != c_iIgnoreRaycastLayer)
            {
                layer = gameObject.layer;
                gameObject.layer = c_iIgnoreRaycastLayer;
            }
        }
    }
}

namespace LB_Utility.Unity.ScriptableObjectVariables
{
    public class BoolVariable_SO : ScriptableObject
    {
        [SerializeField]
        private bool m_bInitialValue;

        public bool RuntimeValue { get; set; }

        private void OnEnable() => RuntimeValue = m_bInitialValue;
    }
}

namespace LB_Utility.Unity.Clock
{
    // Game-time stopwatch measured with Time.time, so it advances with the engine's frame steps.
    public class IngameClock
    {
        private TimeSpan m_elapsedBase;
        private float m_fStartTime;

        public IngameClock(TimeSpan elapsed)
        {
            m_elapsedBase = elapsed;
        }

        public bool bRunning { get; private set; }

        public TimeSpan Elapsed => m_elapsedBase + (bRunning ? TimeSpan.FromSeconds(Time.time - m_fStartTime) : TimeSpan.Zero);

        public void Start()
        {
            if (!bRunning)
            {
                m_fStartTime = Time.time;
                bRunning = true;
            }
        }

        public void Stop()
        {
            if (bRunning)
            {
                m_elapsedBase += TimeSpan.FromSeconds(Time.time - m_fStartTime);
                bRunning = false;
            }
        }

        public void Reset()
        {
            m_elapsedBase = TimeSpan.Zero;
            bRunning = false;
        }
    }
}

namespace LB_Utility.Extensions
{
    public static class ListExtensions
    {
        // A random element drawn with random only; iExcludedIndex (-1 = none) is never picked. Index -1 and default when nothing can be picked.
        public static T GetRandomElementWithSystemSeed<T>(this List<T> list, int iExcludedIndex, out int index, System.Random random)
        {
            bool bExclude = iExcludedIndex >= 0 && iExcludedIndex < list.Count;
            int iChoices = list.Count - (bExclude ? 1 : 0);
            if (iChoices <= 0)
            {
                index = -1;
                return default;
            }
            index = random.Next(iChoices);
            if (bExclude && index >= iExcludedIndex)
            {
                index++;
            }
            return list[index];
        }

        public static bool bAddIfNotContains<T>(this List<T> list, T item)
        {
            if (list.Contains(item))
            {
                return false;
            }
            list.Add(item);
            return true;
        }

        // Fisher-Yates shuffle, repeated count times (callers pass a pass count that may exceed the list's length).
        public static void ShuffleWithSystemSeed<T>(this List<T> list, int count, System.Random random)
        {
            for (int iPass = 0; iPass < count; iPass++)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    (list[i], list[j]) = (list[j], list[i]);
                }
            }
        }

        public static T RemoveRandomWithSystemSeed<T>(this List<T> list, System.Random random)
        {
            if (list.Count == 0)
            {
                return default;
            }
            int iIndex = random.Next(list.Count);
            T item = list[iIndex];
            list.RemoveAt(iIndex);
            return item;
        }
    }
}

namespace LB_Utility.Maths
{
    public static class MathHelper
    {
        // Moves a zero-based index by delta, wrapping round within [0, count); -1 when there is nothing to index.
        public static void ModifyZeroBasedIndex(ref int index, int delta, int count)
        {
            index = count <= 0 ? -1 : ((index + delta) % count + count) % count;
        }
    }
}
