// Stand-in for Unity's UnityEngine value types, Time, Debug, Application, attributes and built-in components
// (renderers, colliders, camera, audio, video, UnityEvent): plain holders of the members the game uses, not Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static bool operator ==(Vector3 lhs, Vector3 rhs)
        {
            Vector3 v = lhs - rhs;
            return v.x * v.x + v.y * v.y + v.z * v.z < 9.99999944E-11f;
        }

        public static bool operator !=(Vector3 lhs, Vector3 rhs) => !(lhs == rhs);

        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Quaternion q = rotation * new Quaternion(point.x, point.y, point.z, 0f) * Inverse(rotation);
            return new Vector3(q.x, q.y, q.z);
        }

        public static bool operator ==(Quaternion lhs, Quaternion rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z + lhs.w * rhs.w > 0.999999f;
        public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);

        public bool Equals(Quaternion other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => FormattableString.Invariant($"({x:F5}, {y:F5}, {z:F5}, {w:F5})");
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static bool operator ==(Color lhs, Color rhs)
        {
            float fR = lhs.r - rhs.r, fG = lhs.g - rhs.g, fB = lhs.b - rhs.b, fA = lhs.a - rhs.a;
            return fR * fR + fG * fG + fB * fB + fA * fA < 9.99999944E-11f;
        }

        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    /// <summary>
    /// Nothing in this stub advances time or deltaTime, so they stay at zero unless code in this
    /// assembly sets them; Unity updates both every frame and gives outside code no setter.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? string.Empty);

        // Pauses the editor in Unity; there is no editor here.
        public static void Break() { }

        /// <summary>
        /// Each message is written to the standard console and then passed to
        /// Application.logMessageReceived subscribers, whereas Unity sends it to its editor console
        /// and player log. Exception entries append the stack trace, which is empty when the
        /// exception was never thrown.
        /// </summary>
        private static void Write(LogType _eType, object _message, string _strStackTrace = "")
        {
            string strMessage = _message?.ToString() ?? "Null";
            string strPrefix = _eType switch
            {
                LogType.Warning => "[Warning] ",
                LogType.Error => "[Error] ",
                LogType.Assert => "[Assert] ",
                LogType.Exception => "[Exception] ",
                _ => string.Empty
            };
            Console.WriteLine(strPrefix + strMessage + (_eType == LogType.Exception ? Environment.NewLine + _strStackTrace : string.Empty));
            Application.RaiseLogMessage(strMessage, _strStackTrace, _eType);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static string s_strPersistentDataPath;

        /// <summary>
        /// Unity's persistentDataPath is read-only, but this stub has a public setter. The default
        /// is built on the first read, under the local application data folder or the temp folder
        /// when that is empty, and is then kept.
        /// </summary>
        public static string persistentDataPath
        {
            get => s_strPersistentDataPath ??= DefaultPersistentDataPath();
            set => s_strPersistentDataPath = value;
        }

        private static string DefaultPersistentDataPath()
        {
            string strBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(string.IsNullOrEmpty(strBase) ? Path.GetTempPath() : strBase, "ELLEDEX", "DungeonSystem");
        }

        internal static void RaiseLogMessage(string _strCondition, string _strStackTrace, LogType _eType)
            => logMessageReceived?.Invoke(_strCondition, _strStackTrace, _eType);
    }

    public static class DynamicGI
    {
        internal static int s_iUpdateEnvironmentCount;

        // Unity recomputes ambient lighting here; the stand-in renders nothing, it only counts the requests.
        public static void UpdateEnvironment() => s_iUpdateEnvironmentCount++;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_dictShaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name yields a shader here: the first request creates one and caches it per name,
        /// with null stored under an empty key. Unity instead returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_dictShaders.TryGetValue(name ?? string.Empty, out Shader shader))
            {
                shader = new Shader { name = name };
                s_dictShaders[name ?? string.Empty] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        private Material m_sharedMaterial;
        private bool m_bOwnsMaterial;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_sharedMaterial;
            set
            {
                m_sharedMaterial = value;
                m_bOwnsMaterial = false;
            }
        }

        // As in Unity: reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!m_bOwnsMaterial || m_sharedMaterial == null)
                {
                    Material instance = m_sharedMaterial != null ? new Material(m_sharedMaterial) : new Material(Shader.Find("Standard"));
                    instance.name += " (Instance)";
                    m_sharedMaterial = instance;
                    m_bOwnsMaterial = true;
                }
                return m_sharedMaterial;
            }
            set
            {
                m_sharedMaterial = value;
                m_bOwnsMaterial = value != null;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class Sprite : Object { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The stub returns the first enabled camera it finds and ignores tags, while Unity's
        /// Camera.main only considers a camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(_camera => _camera.enabled);
    }

    public class AudioSource : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        // Unity's mixer is not rebuilt: a transition only records the snapshot the mixer goes to and the time given.
        public static AudioMixerSnapshot s_transitionTarget { get; internal set; }
        public static float s_fTransitionTime { get; internal set; }

        public void TransitionTo(float timeToReach)
        {
            s_transitionTarget = this;
            s_fTransitionTime = timeToReach;
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
        Direct,
        APIOnly
    }

    // No video is decoded: Prepare completes at once and Play runs straight to the end of the clip.
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        private readonly Dictionary<ushort, bool> m_dictEnabledTracks = new Dictionary<ushort, bool>();
        private readonly Dictionary<ushort, AudioSource> m_dictTargetSources = new Dictionary<ushort, AudioSource>();

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;

        public ushort controlledAudioTrackCount { get; set; }
        public Camera targetCamera { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) => m_dictEnabledTracks[trackIndex] = enabled;
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => m_dictTargetSources[trackIndex] = source;

        public void Prepare()
        {
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            isPrepared = true;
            isPlaying = true;
            loopPointReached?.Invoke(this);
            isPlaying = false;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> m_liListeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_liListeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_liListeners.ToList())
            {
                call?.Invoke();
            }
        }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public string oldName { get; }
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}
