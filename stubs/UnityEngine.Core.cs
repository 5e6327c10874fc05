// Stand-in for Unity's UnityEngine core (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// Transform) and the host-only EngineHost: a small synchronous, deterministic engine, not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int s_iNextInstanceId;
        private int m_iInstanceId = ++s_iNextInstanceId;
        private string m_strName = string.Empty;
        internal bool m_bDestroyed;
        internal bool m_bDestroying;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_strName;
        internal virtual void SetName(string _strName) => m_strName = _strName ?? string.Empty;
        internal void NewInstanceId() => m_iInstanceId = ++s_iNextInstanceId;

        internal static bool bIsNull(Object _obj) => (object)_obj == null || _obj.m_bDestroyed;

        public static bool operator ==(Object _a, Object _b)
        {
            bool bANull = bIsNull(_a), bBNull = bIsNull(_b);
            return bANull || bBNull ? bANull && bBNull : ReferenceEquals(_a, _b);
        }

        public static bool operator !=(Object _a, Object _b) => !(_a == _b);
        public static implicit operator bool(Object _obj) => !bIsNull(_obj);
        public override bool Equals(object _other) => _other is Object obj ? this == obj : _other == null && m_bDestroyed;
        public override int GetHashCode() => m_iInstanceId;
        public override string ToString() => m_bDestroyed ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>
        /// Here only the object itself is cloned. A GameObject clone shares the original's
        /// component list and Transform and is neither registered nor woken, and a cloned component
        /// still points at the original GameObject. Unity instead copies the whole hierarchy into
        /// the scene, calls Awake and OnEnable on the active copies, and for a component returns
        /// the matching component of the new copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original);
        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null right after
        /// this call. Unity defers the actual destruction until after the current Update loop,
        /// though still before rendering.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjectsOfType<T>();
        public static T FindObjectOfType<T>() where T : Object => Engine.FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_liComponents = new List<Component>();
        internal readonly Transform m_transform;
        internal bool m_bActiveSelf = true;
        internal int m_iSceneHandle;

        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform { m_gameObject = this };
            m_liComponents.Add(m_transform);
            Engine.RegisterGameObject(this);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_bActiveSelf;
        public bool activeInHierarchy => !m_bDestroyed && m_bActiveSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        public Scene scene => new Scene(m_transform.root.m_gameObject.m_iSceneHandle);

        public void SetActive(bool value) => Engine.SetActive(this, value);
        public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>()
        {
            foreach (Component c in m_liComponents)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => m_liComponents.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Engine.Hierarchy(this, includeInactive).SelectMany(_go => _go.m_liComponents.OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                {
                    T component = t.m_gameObject.GetComponent<T>();
                    if (component != null)
                    {
                        return component;
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// A message that no component handles is dropped silently here. Unity's SendMessage, whose
        /// default option requires a receiver, logs an error in that case.
        /// </summary>
        public void SendMessage(string methodName) => Engine.SendMessage(this, methodName, null);
        public void SendMessage(string methodName, object value) => Engine.SendMessage(this, methodName, value);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_bPending, m_bAwoken, m_bEnableActive, m_bStarted;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;

        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();

        internal override void SetName(string _strName)
        {
            if (m_gameObject != null)
            {
                m_gameObject.name = _strName;
            }
            else
            {
                base.SetName(_strName);
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool m_bEnabled = true;

        public bool enabled
        {
            get => m_bEnabled;
            set => Engine.SetEnabled(this, value);
        }

        public bool isActiveAndEnabled => !m_bDestroyed && m_bEnabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => Engine.CreateScriptableObject(type);
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_liChildren = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }

        public Vector3 position
        {
            // Parent scale plays no part here, because this Transform keeps no scale. In Unity,
            // world position also applies each parent's scale.
            get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
            set => m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount => m_liChildren.Count;
        public Transform GetChild(int index) => m_liChildren[index];

        public int GetSiblingIndex()
            => m_parent != null ? m_parent.m_liChildren.IndexOf(this) : (Engine.RootList(m_gameObject)?.IndexOf(m_gameObject) ?? 0);

        public void SetSiblingIndex(int index)
        {
            if (m_parent != null)
            {
                Engine.MoveInList(m_parent.m_liChildren, this, index);
            }
            else if (Engine.RootList(m_gameObject) is List<GameObject> liRoots)
            {
                Engine.MoveInList(liRoots, m_gameObject, index);
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays) => Engine.SetParent(this, parent, worldPositionStays);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }
    }

    // The stand-in's runtime: object registry, message dispatch, lifecycle, serializer defaults and cloning.
    internal static class Engine
    {
        internal static readonly List<GameObject> s_liObjects = new List<GameObject>();
        internal static readonly List<Component> s_liComponents = new List<Component>();
        internal static readonly Stack<int> s_stackBuildScenes = new Stack<int>();
        private static List<Component> s_liHeld;
        private static readonly Dictionary<(Type, string), MethodInfo> s_dictMessages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MethodInfo s_miMemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly HashSet<Type> s_hashEngineBases = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(GameObject), typeof(Transform)
        };

        internal static void Clear()
        {
            s_liObjects.Clear();
            s_liComponents.Clear();
            s_stackBuildScenes.Clear();
            s_liHeld = null;
        }

        internal static void Compact()
        {
            s_liObjects.RemoveAll(_go => _go.m_bDestroyed);
            s_liComponents.RemoveAll(_c => _c.m_bDestroyed);
        }

        internal static void RegisterGameObject(GameObject _go)
        {
            s_liObjects.Add(_go);
            s_liComponents.Add(_go.m_transform);
            _go.m_iSceneHandle = s_stackBuildScenes.Count > 0 ? s_stackBuildScenes.Peek() : SceneRegistry.s_iActiveHandle;
            SceneRegistry.Get(_go.m_iSceneHandle)?.m_liRoots.Add(_go);
        }

        internal static List<GameObject> RootList(GameObject _go) => SceneRegistry.Get(_go.m_transform.root.m_gameObject.m_iSceneHandle)?.m_liRoots;

        internal static void MoveInList<T>(List<T> _list, T _item, int _iIndex)
        {
            _list.Remove(_item);
            _list.Insert(Math.Clamp(_iIndex, 0, _list.Count), _item);
        }

        internal static IEnumerable<GameObject> Hierarchy(GameObject _go, bool _bIncludeInactive)
        {
            if (!_bIncludeInactive && !_go.activeInHierarchy)
            {
                yield break;
            }
            yield return _go;
            foreach (Transform child in _go.m_transform.m_liChildren.ToList())
            {
                foreach (GameObject go in Hierarchy(child.m_gameObject, _bIncludeInactive))
                {
                    yield return go;
                }
            }
        }

        private static bool bIsEnabled(Component _c) => !(_c is Behaviour b) || b.m_bEnabled;

        // ---- messages ----
        private static MethodInfo FindMessage(Type _type, string _strName)
        {
            if (s_dictMessages.TryGetValue((_type, _strName), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = _type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(_m => _m.Name == _strName && !_m.IsGenericMethodDefinition && _m.GetParameters().Length <= 1)
                    .OrderBy(_m => _m.GetParameters().Length).FirstOrDefault();
            }
            s_dictMessages[(_type, _strName)] = found;
            return found;
        }

        internal static bool Send(Object _target, string _strName, object _arg = null)
        {
            MethodInfo mi = FindMessage(_target.GetType(), _strName);
            if (mi == null)
            {
                return false;
            }
            ParameterInfo[] arParams = mi.GetParameters();
            if (arParams.Length == 1 && _arg != null && !arParams[0].ParameterType.IsInstanceOfType(_arg))
            {
                return false;
            }
            try
            {
                mi.Invoke(_target, arParams.Length == 0 ? null : new[] { _arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        internal static void SendMessage(GameObject _go, string _strName, object _arg)
        {
            if (!_go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in _go.m_liComponents.ToList())
            {
                if (!c.m_bDestroyed)
                {
                    Send(c, _strName, _arg);
                }
            }
        }

        // ---- lifecycle ----
        internal static void Wake(Component _c)
        {
            if (_c.m_bDestroyed || _c.m_bPending || !_c.m_gameObject.activeInHierarchy)
            {
                return;
            }
            if (!_c.m_bAwoken)
            {
                _c.m_bAwoken = true;
                Send(_c, "Awake");
            }
            if (!_c.m_bDestroyed && !_c.m_bEnableActive && bIsEnabled(_c) && _c.m_gameObject.activeInHierarchy)
            {
                _c.m_bEnableActive = true;
                Send(_c, "OnEnable");
            }
        }

        internal static void Sleep(Component _c)
        {
            if (_c.m_bEnableActive)
            {
                _c.m_bEnableActive = false;
                Send(_c, "OnDisable");
            }
        }

        internal static void TryStart(Component _c)
        {
            if (!_c.m_bDestroyed && _c.m_bAwoken && !_c.m_bStarted && !_c.m_bPending && bIsEnabled(_c) && _c.m_gameObject.activeInHierarchy)
            {
                _c.m_bStarted = true;
                Send(_c, "Start");
            }
        }

        internal static void RunUpdate(Component _c)
        {
            if (!_c.m_bDestroyed && _c.m_bStarted && bIsEnabled(_c) && _c.m_gameObject.activeInHierarchy)
            {
                Send(_c, "Update");
            }
        }

        internal static List<Component> BuildHeld(Action _build, int _iSceneHandle = 0)
        {
            List<Component> liOuter = s_liHeld;
            List<Component> liHeld = new List<Component>();
            s_liHeld = liHeld;
            if (_iSceneHandle != 0)
            {
                s_stackBuildScenes.Push(_iSceneHandle);
            }
            try
            {
                _build?.Invoke();
            }
            finally
            {
                s_liHeld = liOuter;
                if (_iSceneHandle != 0)
                {
                    s_stackBuildScenes.Pop();
                }
                foreach (Component c in liHeld)
                {
                    c.m_bPending = false;
                }
            }
            foreach (Component c in liHeld)
            {
                Wake(c);
            }
            return liHeld;
        }

        private static void Attach(GameObject _go, Component _c)
        {
            _c.m_gameObject = _go;
            _go.m_liComponents.Add(_c);
            s_liComponents.Add(_c);
            if (s_liHeld != null)
            {
                _c.m_bPending = true;
                s_liHeld.Add(_c);
            }
        }

        internal static Component AddComponent(GameObject _go, Type _type)
        {
            if (Object.bIsNull(_go))
            {
                throw new InvalidOperationException("AddComponent on a destroyed GameObject.");
            }
            if (_type == null || !typeof(Component).IsAssignableFrom(_type) || _type.IsAbstract || _type == typeof(Transform))
            {
                Debug.LogError($"AddComponent: '{_type}' is not a component type that can be added.");
                return null;
            }
            Component c = (Component)Activator.CreateInstance(_type, true);
            Serializer.FillDefaults(c, c is Sirenix.OdinInspector.SerializedMonoBehaviour, 0, new HashSet<Type>());
            Attach(_go, c);
            Wake(c);
            return c;
        }

        internal static ScriptableObject CreateScriptableObject(Type _type)
        {
            if (_type == null || !typeof(ScriptableObject).IsAssignableFrom(_type) || _type.IsAbstract)
            {
                Debug.LogError($"CreateInstance: '{_type}' is not a ScriptableObject type that can be created.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(_type, true);
            Serializer.FillDefaults(so, false, 0, new HashSet<Type>());
            Send(so, "Awake");
            Send(so, "OnEnable");
            return so;
        }

        internal static void SetActive(GameObject _go, bool _bValue)
        {
            if (Object.bIsNull(_go) || _go.m_bActiveSelf == _bValue)
            {
                return;
            }
            bool bWasActive = _go.activeInHierarchy;
            _go.m_bActiveSelf = _bValue;
            ApplyActivation(_go, bWasActive);
        }

        private static void ApplyActivation(GameObject _go, bool _bWasActive)
        {
            bool bNowActive = _go.activeInHierarchy;
            if (bNowActive == _bWasActive)
            {
                return;
            }
            foreach (GameObject go in Hierarchy(_go, true).ToList())
            {
                foreach (Component c in go.m_liComponents.ToList())
                {
                    if (bNowActive)
                    {
                        Wake(c);
                    }
                    else
                    {
                        Sleep(c);
                    }
                }
            }
        }

        internal static void SetEnabled(Behaviour _b, bool _bValue)
        {
            if (_b.m_bEnabled == _bValue)
            {
                return;
            }
            _b.m_bEnabled = _bValue;
            if (_bValue)
            {
                Wake(_b);
            }
            else
            {
                Sleep(_b);
            }
        }

        internal static void SetParent(Transform _t, Transform _parent, bool _bWorldPositionStays)
        {
            if (_parent == _t.m_parent || _t.m_bDestroyed)
            {
                return;
            }
            for (Transform p = _parent; p != null; p = p.m_parent)
            {
                if (p == _t)
                {
                    Debug.LogError($"SetParent: '{_t.name}' cannot become a child of itself or of its own child.");
                    return;
                }
            }
            GameObject go = _t.m_gameObject;
            Vector3 vPosition = _t.position;
            Quaternion qRotation = _t.rotation;
            bool bWasActive = go.activeInHierarchy;
            int iSceneHandle = _t.root.m_gameObject.m_iSceneHandle;
            if (_t.m_parent != null)
            {
                _t.m_parent.m_liChildren.Remove(_t);
            }
            else
            {
                RootList(go)?.Remove(go);
            }
            _t.m_parent = _parent;
            if (_parent != null)
            {
                _parent.m_liChildren.Add(_t);
            }
            else
            {
                go.m_iSceneHandle = iSceneHandle;
                SceneRegistry.Get(iSceneHandle)?.m_liRoots.Add(go);
            }
            if (_bWorldPositionStays)
            {
                _t.rotation = qRotation;
                _t.position = vPosition;
            }
            ApplyActivation(go, bWasActive);
        }

        internal static void Destroy(Object _obj)
        {
            if (Object.bIsNull(_obj) || _obj.m_bDestroying)
            {
                return;
            }
            switch (_obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Can't destroy Transform component of '{t.name}'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.m_bDestroying = true;
                    Sleep(c);
                    if (c.m_bAwoken)
                    {
                        Send(c, "OnDestroy");
                    }
                    c.m_gameObject.m_liComponents.Remove(c);
                    c.m_bDestroyed = true;
                    break;
                case ScriptableObject so:
                    so.m_bDestroying = true;
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.m_bDestroyed = true;
                    break;
                default:
                    _obj.m_bDestroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject _go)
        {
            List<GameObject> liObjects = Hierarchy(_go, true).ToList();
            liObjects.ForEach(_g => _g.m_bDestroying = true);
            foreach (GameObject go in liObjects)
            {
                go.m_liComponents.ToList().ForEach(Sleep);
            }
            foreach (GameObject go in liObjects)
            {
                foreach (Component c in go.m_liComponents.ToList())
                {
                    if (c.m_bAwoken && !c.m_bDestroying)
                    {
                        c.m_bDestroying = true;
                        Send(c, "OnDestroy");
                    }
                }
            }
            Transform t = _go.m_transform;
            if (t.m_parent != null)
            {
                t.m_parent.m_liChildren.Remove(t);
                t.m_parent = null;
            }
            else
            {
                RootList(_go)?.Remove(_go);
            }
            foreach (GameObject go in liObjects)
            {
                go.m_liComponents.ForEach(_c => _c.m_bDestroyed = true);
                go.m_bDestroyed = true;
            }
        }

        internal static void DontDestroyOnLoad(Object _target)
        {
            GameObject go = _target as GameObject ?? (_target as Component)?.m_gameObject;
            if (Object.bIsNull(go))
            {
                return;
            }
            GameObject goRoot = go.m_transform.root.m_gameObject;
            RootList(goRoot)?.Remove(goRoot);
            goRoot.m_iSceneHandle = SceneRegistry.s_iDontDestroyHandle;
            SceneRegistry.Get(goRoot.m_iSceneHandle).m_liRoots.Add(goRoot);
        }

        internal static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                return s_liObjects.Where(_go => _go.activeInHierarchy && _go.scene.isLoaded).Cast<T>().ToArray();
            }
            return s_liComponents.Where(_c => !_c.m_bDestroyed && _c is T && _c.m_gameObject.activeInHierarchy && _c.m_gameObject.scene.isLoaded)
                .Cast<T>().ToArray();
        }

        // ---- cloning (Instantiate) ----
        internal static Object Instantiate(Object _original)
        {
            if (Object.bIsNull(_original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            Object clone = (Object)s_miMemberwiseClone.Invoke(_original, null);
            clone.NewInstanceId();
            CopyFields(clone, 0);
            clone.name = _original.name + "(Clone)";
            if (clone is ScriptableObject)
            {
                Send(clone, "Awake");
                Send(clone, "OnEnable");
            }
            return clone;
        }

        private static void CopyFields(object _target, int _iDepth)
        {
            for (Type t = _target.GetType(); t != null && !s_hashEngineBases.Contains(t); t = t.BaseType)
            {
                // Every instance field of the game's own types is copied, serialized or not.
                // Unity's Instantiate carries over only serialized fields, so non-serialized ones
                // start from their initializers.
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    fi.SetValue(_target, CopyValue(fi.GetValue(_target), _iDepth));
                }
            }
        }

        private static object CopyValue(object _value, int _iDepth)
        {
            switch (_value)
            {
                case null:
                    return null;
                case Object obj:
                    return obj;
                case Delegate _:
                    return null;
                case string _:
                    return _value;
            }
            Type t = _value.GetType();
            if (t.IsValueType || _iDepth > 10)
            {
                return _value;
            }
            if (_value is Array ar)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), ar.Length);
                for (int i = 0; i < ar.Length; i++)
                {
                    copy.SetValue(CopyValue(ar.GetValue(i), _iDepth + 1), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)_value)
                {
                    if (!(item is Delegate))
                    {
                        copy.Add(CopyValue(item, _iDepth + 1));
                    }
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry entry in (IDictionary)_value)
                {
                    copy[CopyValue(entry.Key, _iDepth + 1)] = CopyValue(entry.Value, _iDepth + 1);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                return Activator.CreateInstance(t, _value);
            }
            if (Serializer.bIsSerializableClass(t))
            {
                object copy = s_miMemberwiseClone.Invoke(_value, null);
                CopyFields(copy, _iDepth + 1);
                return copy;
            }
            return _value;
        }
    }

    // What Unity's serializer guarantees: serialized arrays, lists, strings and [Serializable] class fields are never null.
    internal static class Serializer
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_dictFields = new Dictionary<Type, FieldInfo[]>();

        internal static bool bIsSerializableClass(Type _type)
            => _type.IsClass && !_type.IsAbstract && _type.IsDefined(typeof(SerializableAttribute), false)
               && !typeof(Object).IsAssignableFrom(_type) && !typeof(Delegate).IsAssignableFrom(_type)
               && !(_type.Namespace ?? string.Empty).StartsWith("System");

        private static FieldInfo[] GetFields(Type _type)
        {
            if (!s_dictFields.TryGetValue(_type, out FieldInfo[] arFields))
            {
                List<FieldInfo> liFields = new List<FieldInfo>();
                for (Type t = _type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    liFields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(_f => !_f.IsInitOnly && !_f.IsDefined(typeof(NonSerializedAttribute), false)));
                }
                arFields = liFields.ToArray();
                s_dictFields[_type] = arFields;
            }
            return arFields;
        }

        internal static void FillDefaults(object _target, bool _bOdin, int _iDepth, HashSet<Type> _hashStack)
        {
            if (_iDepth > 7 || !_hashStack.Add(_target.GetType()))
            {
                return;
            }
            foreach (FieldInfo fi in GetFields(_target.GetType()))
            {
                bool bReference = fi.IsDefined(typeof(SerializeReference), false);
                bool bOdinField = fi.IsDefined(typeof(Sirenix.Serialization.OdinSerializeAttribute), false);
                if ((!fi.IsPublic && !bReference && !bOdinField && !fi.IsDefined(typeof(SerializeField), false)) || fi.GetValue(_target) != null)
                {
                    continue;
                }
                Type t = fi.FieldType;
                object value = null;
                if (t == typeof(string))
                {
                    value = string.Empty;
                }
                else if (t.IsArray && t.GetArrayRank() == 1)
                {
                    value = Array.CreateInstance(t.GetElementType(), 0);
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    value = Activator.CreateInstance(t);
                }
                else if ((_bOdin || bOdinField) && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    value = Activator.CreateInstance(t);
                }
                else if (!bReference && bIsSerializableClass(t) && !_hashStack.Contains(t))
                {
                    try
                    {
                        value = Activator.CreateInstance(t, true);
                        FillDefaults(value, false, _iDepth + 1, _hashStack);
                    }
                    catch (MissingMethodException)
                    {
                        value = null;
                    }
                }
                if (value != null)
                {
                    fi.SetValue(_target, value);
                }
            }
            _hashStack.Remove(_target.GetType());
        }
    }

    // Host-only API of the stand-in engine: start-up, frame steps, reset between runs, held builds.
    public static class EngineHost
    {
        /// <summary>
        /// Each StepFrame advances Time.time by exactly this fixed amount. In Unity the frame time
        /// follows the real frame rate and varies from frame to frame.
        /// </summary>
        public const float FrameStep = 1f / 60f;
        private static readonly HashSet<MethodInfo> s_hashInitializedMethods = new HashSet<MethodInfo>();
        private static readonly List<Action> s_liResetActions = new List<Action>();

        public static void Initialize(params Assembly[] assemblies)
        {
            if (assemblies == null || assemblies.Length == 0)
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            foreach (Assembly assembly in assemblies)
            {
                Type[] arTypes;
                try
                {
                    arTypes = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    arTypes = e.Types.Where(_t => _t != null).ToArray();
                }
                foreach (Type type in arTypes.Where(_t => !_t.ContainsGenericParameters))
                {
                    foreach (MethodInfo mi in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Each method marked with RuntimeInitializeOnLoadMethod runs as soon as
                        // reflection reaches it, and the attribute's load type is not looked at.
                        // Unity runs such methods in phases by RuntimeInitializeLoadType, for
                        // example before or after the first scene loads.
                        if (mi.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && mi.GetParameters().Length == 0
                            && s_hashInitializedMethods.Add(mi))
                        {
                            try
                            {
                                mi.Invoke(null, null);
                            }
                            catch (TargetInvocationException e)
                            {
                                Debug.LogException(e.InnerException ?? e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only Start and Update run in each frame step here. Unity's player loop also runs
        /// FixedUpdate, LateUpdate, coroutines and other callbacks.
        /// </summary>
        public static void StepFrame()
        {
            Time.deltaTime = FrameStep;
            Time.time += FrameStep;
            Engine.Compact();
            Component[] arComponents = Engine.s_liComponents.ToArray();
            foreach (Component c in arComponents)
            {
                Engine.TryStart(c);
            }
            foreach (Component c in arComponents)
            {
                Engine.RunUpdate(c);
            }
        }

        public static void BuildHeld(Action build) => Engine.BuildHeld(build);

        public static void Reset()
        {
            Engine.Compact();
            foreach (GameObject go in Engine.s_liObjects.Where(_go => _go.m_transform.m_parent == null).Reverse().ToList())
            {
                Object.Destroy(go);
            }
            Engine.Clear();
            SceneRegistry.Reset();
            AddressablesCatalog.Clear();
            s_liResetActions.ForEach(_reset => _reset());
            LB_Utility.Unity.DebugWriter.ClearDebugLines();
            TNRD.Utilities.IconManager.Clear();
            DynamicGI.s_iUpdateEnvironmentCount = 0;
            Audio.AudioMixerSnapshot.s_transitionTarget = null;
            Audio.AudioMixerSnapshot.s_fTransitionTime = 0f;
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        internal static void RegisterReset(Action _reset) => s_liResetActions.Add(_reset);
    }
}
