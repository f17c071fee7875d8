// Stand-in for the Unity engine (time, input, logging, application, resources, layers, JSON,
// assertions, attributes and enums). It draws nothing: time moves by Host.frameLength per frame
// and input comes from the Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        static float frameDelta, frameUnscaled;
        static bool inFixedStep;
        static double fixedAccumulator;

        public static float timeScale { get; set; } = 1;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDelta; } }
        public static float unscaledDeltaTime { get { return frameUnscaled; } }
        internal static double timeAsDouble { get; private set; }
        internal static double realtimeAsDouble { get; private set; }

        internal static void BeginFrame()
        {
            frameUnscaled = Host.frameLength;
            frameDelta = Host.frameLength * timeScale;
            realtimeAsDouble += frameUnscaled;
            timeAsDouble += frameDelta;
            fixedAccumulator += frameDelta;
        }

        internal static bool NextFixedStep()
        {
            inFixedStep = fixedAccumulator >= fixedDeltaTime - 1e-6;
            if (inFixedStep)
                fixedAccumulator -= fixedDeltaTime;
            return inFixedStep;
        }

        internal static void Reset()
        {
            frameDelta = frameUnscaled = 0;
            fixedAccumulator = timeAsDouble = realtimeAsDouble = 0;
            timeScale = 1;
            inFixedStep = false;
        }
    }

    public static class Input
    {
        internal static HashSet<string> pressed = new HashSet<string>();
        internal static Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetButtonDown(string buttonName) { return pressed.Contains(buttonName); }
        /// <summary>
        /// Both calls return true only in the frame the Host pressed the button, because EndFrame
        /// clears the set. Unity's GetButton stays true for every frame the button is held.
        /// </summary>
        public static bool GetButton(string buttonName) { return pressed.Contains(buttonName); }
        public static float GetAxisRaw(string axisName) { return axes.TryGetValue(axisName, out var value) ? value : 0; }

        internal static void EndFrame() { pressed.Clear(); }

        internal static void Reset()
        {
            pressed.Clear();
            axes.Clear();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        /// <summary>
        /// The context object is dropped. Unity uses it to link the message to that object in the
        /// Editor.
        /// </summary>
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string mark = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : "Error: ";
            Console.WriteLine(mark + text);
            Application.RaiseLog(text, type);
        }
    }

    public static class Application
    {
        internal static string dataFolder;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static string persistentDataPath
        {
            get
            {
                var path = dataFolder ?? Path.Combine(Path.GetTempPath(), "UnityStandIn");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            quitting?.Invoke();
        }

        internal static void RaiseLog(string text, LogType type)
        {
            // The stack trace passed to listeners is always empty here. Unity passes the stack
            // trace of the logged message.
            logMessageReceived?.Invoke(text, "", type);
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            quitting = null;
        }
    }

    public static class Resources
    {
        internal static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static T Load<T>(string path) where T : Object
        {
            if (!prefabs.TryGetValue(path, out var prefab))
                return null;
            return prefab as T ?? prefab.GetComponent<T>();
        }
    }

    public struct LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Entity", "Entity Trigger" };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(builtIn, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
                if (NameToLayer(name) >= 0)
                    mask |= 1 << NameToLayer(name);
            return mask;
        }
    }

    /// <summary>The engine's JSON rules on top of Newtonsoft.Json: serialized fields only, no
    /// properties, engine object references left out.</summary>
    public static class JsonUtility
    {
        class FieldsOnly : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    if (t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t))
                        continue;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!Engine.Serialized(f) || typeof(Object).IsAssignableFrom(f.FieldType))
                            continue;
                        var property = CreateProperty(f, memberSerialization);
                        property.Readable = property.Writable = true;
                        properties.Add(property);
                    }
                }
                return properties;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsNull<T>(T value, string message = null) where T : class
        {
            bool isNull = value is Object o ? !o : value == null;
            if (!isNull)
                Fail("Value was not Null", message);
        }

        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition)
                Fail("Value was False", message);
        }

        public static void IsFalse(bool condition, string message = null)
        {
            if (condition)
                Fail("Value was True", message);
        }

        static void Fail(string what, string message)
        {
            // A failed assertion is logged with LogType.Error here. Unity logs assertion failures
            // with LogType.Assert.
            Debug.LogError("Assertion failed. " + what + (message == null ? "" : "\n" + message));
        }
    }
}
