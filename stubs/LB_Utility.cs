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

        public void AddListener<E>(Action<E> _listener) where E : T
        {
            if (_listener == null)
            {
                return;
            }
            if (!m_dictListeners.TryGetValue(typeof(E), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                liListeners = new List<(Delegate, Action<T>)>();
                m_dictListeners[typeof(E)] = liListeners;
            }
            if (!liListeners.Any(_entry => _entry.original.Equals(_listener)))
            {
                liListeners.Add((_listener, _event => _listener((E)_event)));
            }
        }

        public void RemoveListener<E>(Action<E> _listener) where E : T
        {
            if (_listener != null && m_dictListeners.TryGetValue(typeof(E), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                liListeners.RemoveAll(_entry => _entry.original.Equals(_listener));
            }
        }

        public void TriggerEvent(T _gameEvent)
        {
            if (_gameEvent != null && m_dictListeners.TryGetValue(_gameEvent.GetType(), out List<(Delegate original, Action<T> invoke)> liListeners))
            {
                foreach ((Delegate _, Action<T> invoke) in liListeners.ToList())
                {
                    invoke(_gameEvent);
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
        public static void Log(string _strMessage) => Debug.Log(_strMessage);
        public static void Log(string _strMessage, LogPrefix _ePrefix) => Debug.Log($"[{_ePrefix}] {_strMessage}");
    }

    public static class DebugWriter
    {
        private static readonly List<string> s_liLines = new List<string>();

        public static void AddDebugLine(string _strLine) => s_liLines.Add(_strLine);

        public static void AddDebugList(List<string> _liLines, string _strHeader, string _strFooter) => s_liLines.AddRange(Block(_liLines, _strHeader, _strFooter));

        public static void ReplaceByDebugList(string _strPlaceholderLine, List<string> _liLines, string _strHeader, string _strFooter)
        {
            int iIndex = s_liLines.IndexOf(_strPlaceholderLine);
            if (iIndex < 0)
            {
                AddDebugList(_liLines, _strHeader, _strFooter);
                return;
            }
            s_liLines.RemoveAt(iIndex);
            s_liLines.InsertRange(iIndex, Block(_liLines, _strHeader, _strFooter));
        }

        public static void ClearDebugLines() => s_liLines.Clear();

        public static void WriteToFile(string _strFolderPath, string _strFileName, bool _bAppend)
        {
            Directory.CreateDirectory(_strFolderPath);
            string strPath = Path.Combine(_strFolderPath, _strFileName);
            if (_bAppend)
            {
                File.AppendAllLines(strPath, s_liLines);
            }
            else
            {
                File.WriteAllLines(strPath, s_liLines);
            }
        }

        public static void DeleteOldestFilesInPathOfExtensionAboveCount(string _strFolderPath, string _strSearchPattern, int _iCount)
        {
            if (!Directory.Exists(_strFolderPath))
            {
                return;
            }
            List<FileInfo> liFiles = new DirectoryInfo(_strFolderPath).GetFiles(_strSearchPattern)
                .OrderBy(_file => _file.LastWriteTimeUtc).ThenBy(_file => _file.Name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < liFiles.Count - Math.Max(_iCount, 0); i++)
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

        // Turns the object's colliders off (parking it on the Ignore Raycast layer, its own layer kept in _iLayer) or back on.
        public static void CustomEnableCollider(this GameObject _goTarget, bool _bEnable, ref int _iLayer)
        {
            foreach (Collider collider in _goTarget.GetComponents<Collider>())
            {
                collider.enabled = _bEnable;
            }
            if (_bEnable)
            {
                _goTarget.layer = _iLayer;
            }
            else if (_goTarget.layer != c_iIgnoreRaycastLayer)
            {
                _iLayer = _goTarget.layer;
                _goTarget.layer = c_iIgnoreRaycastLayer;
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

        public IngameClock(TimeSpan _elapsed)
        {
            m_elapsedBase = _elapsed;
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
        // A random element drawn with _random only; _iExcludedIndex (-1 = none) is never picked. Index -1 and default when nothing can be picked.
        public static T GetRandomElementWithSystemSeed<T>(this List<T> _list, int _iExcludedIndex, out int _iIndex, System.Random _random)
        {
            bool bExclude = _iExcludedIndex >= 0 && _iExcludedIndex < _list.Count;
            int iChoices = _list.Count - (bExclude ? 1 : 0);
            if (iChoices <= 0)
            {
                _iIndex = -1;
                return default;
            }
            _iIndex = _random.Next(iChoices);
            if (bExclude && _iIndex >= _iExcludedIndex)
            {
                _iIndex++;
            }
            return _list[_iIndex];
        }

        public static bool bAddIfNotContains<T>(this List<T> _list, T _item)
        {
            if (_list.Contains(_item))
            {
                return false;
            }
            _list.Add(_item);
            return true;
        }

        // Fisher-Yates shuffle, repeated _iCount times (callers pass a pass count that may exceed the list's length).
        public static void ShuffleWithSystemSeed<T>(this List<T> _list, int _iCount, System.Random _random)
        {
            for (int iPass = 0; iPass < _iCount; iPass++)
            {
                for (int i = _list.Count - 1; i > 0; i--)
                {
                    int j = _random.Next(i + 1);
                    (_list[i], _list[j]) = (_list[j], _list[i]);
                }
            }
        }

        public static T RemoveRandomWithSystemSeed<T>(this List<T> _list, System.Random _random)
        {
            if (_list.Count == 0)
            {
                return default;
            }
            int iIndex = _random.Next(_list.Count);
            T item = _list[iIndex];
            _list.RemoveAt(iIndex);
            return item;
        }
    }
}

namespace LB_Utility.Maths
{
    public static class MathHelper
    {
        // Moves a zero-based _iIndex by _iDelta, wrapping round within [0, _iCount); -1 when there is nothing to index.
        public static void ModifyZeroBasedIndex(ref int _iIndex, int _iDelta, int _iCount)
        {
            _iIndex = _iCount <= 0 ? -1 : ((_iIndex + _iDelta) % _iCount + _iCount) % _iCount;
        }
    }
}
