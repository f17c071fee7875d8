// Stand-in for the Unity engine (its player loop). It draws nothing: Host is the stand-in's own
// entry point, through which a start or a test registers scenes and prefabs, runs the startup
// methods and frames and feeds input; Engine keeps the objects and calls their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Seconds of game time per frame; time never follows the wall clock.</summary>
        public const float frameLength = 1f / 60f;

        /// <summary>Registers a scene's content under its path; build runs each time it loads.</summary>
        public static void RegisterScene(string path, Action build)
        {
            SceneManager.registered[path] = build;
        }

        /// <summary>Builds a prefab (in no scene, never woken) and registers it for Resources.Load.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build)
        {
            Engine.prefabMode++;
            try
            {
                var root = new GameObject(name);
                build(root);
                Resources.prefabs[name] = root;
                return root;
            }
            finally
            {
                Engine.prefabMode--;
            }
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods, as the player does at launch.</summary>
        public static void Start()
        {
            // Every attributed static method in Assembly-CSharp runs here at once, in reflection
            // order, and the attribute's load type is ignored. Unity instead runs each method at
            // the stage its RuntimeInitializeLoadType names, for example before or after the first
            // scene loads.
            foreach (var type in Assembly.Load("Assembly-CSharp").GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                        Engine.Invoke(method, null, new object[0]);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; ++i)
                Engine.Frame();
        }

        /// <summary>The button is down (and held) in the next frame only.</summary>
        public static void Press(string button) { Input.pressed.Add(button); }
        public static void SetAxis(string axis, float value) { Input.axes[axis] = value; }

        public static string dataPath
        {
            set { Application.dataFolder = value; }
        }

        /// <summary>Destroys every object but DontSave ones and forgets scenes, prefabs, time, input and handlers.</summary>
        public static void Reset()
        {
            foreach (var go in Engine.objects.ToArray())
                if (go.transform.parent == null && (go.hideFlags & HideFlags.DontSave) == 0)
                    Engine.DestroyNow(go);
            Engine.Reset();
            SceneManager.Reset();
            Resources.prefabs.Clear();
            Input.Reset();
            Time.Reset();
            Application.Reset();
        }
    }

    internal static class Engine
    {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static int suspend, prefabMode;
        internal static Scene target;
        internal static int frameCount;
        static List<Object> destroyQueue = new List<Object>();
        static List<Coroutine> coroutines = new List<Coroutine>();
        static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly object skip = new object();

        internal static void Reset()
        {
            destroyQueue.Clear();
            coroutines.Clear();
            suspend = prefabMode = 0;
        }

        internal static void Register(GameObject go)
        {
            go.prefab = prefabMode > 0;
            if (go.prefab)
                return;
            objects.Add(go);
            go.ownScene = target.IsValid() ? target : SceneManager.GetActiveScene();
        }

        static bool Sleeping(GameObject go)
        {
            return suspend > 0 || go.prefab || go.destroyed || !go.activeInHierarchy;
        }

        internal static void Attach(GameObject go, Component component)
        {
            component.gameObject = go;
            if (component is UI.Graphic && !(go.transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = go };
                go.transform.MoveTo(rect);
                go.components[0] = rect;
                go.transform = rect;
            }
            go.components.Add(component);
            if (component is Behaviour b)
                Wake(b);
        }

        // Awake once (disabled ones too), then OnEnable if enabled.
        internal static void Wake(Behaviour b)
        {
            if (b.destroyed || Sleeping(b.gameObject))
                return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.onEnabled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.onEnabled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.onEnabled)
                return;
            b.onEnabled = false;
            Call(b, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            if (was == go.activeInHierarchy)
                return;
            if (was)
                DisableTree(go);
            else
                WakeTree(go);
        }

        internal static void WakeTree(GameObject go)
        {
            if (Sleeping(go))
                return;
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b)
                    Wake(b);
            foreach (var child in go.transform.children.ToArray())
                WakeTree(child.gameObject);
        }

        static void DisableTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is Behaviour b)
                    Disable(b);
                coroutines.RemoveAll(co => co.owner == c);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf)
                    DisableTree(child.gameObject);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj && !destroyQueue.Contains(obj))
                destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
                return;
            var go = obj as GameObject;
            if (go != null)
            {
                if (go.activeInHierarchy)
                    DisableTree(go);
                DestroyTree(go);
                go.transform.parent?.children.Remove(go.transform);
                return;
            }
            var component = (Component)obj;
            if (component is Behaviour b)
                Disable(b);
            DestroyComponent(component);
            component.gameObject.components.Remove(component);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                DestroyComponent(c);
            foreach (var child in go.transform.children.ToArray())
                DestroyTree(child.gameObject);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            coroutines.RemoveAll(co => co.owner == c);
            if (c is Behaviour b && b.awoken && !c.destroyed)
                Call(b, "OnDestroy");
            c.destroyed = true;
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found))
                return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
            methods[(type, name)] = found;
            return found;
        }

        internal static void Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static bool Call(Component c, string name, object value = null)
        {
            var m = Method(c.GetType(), name);
            if (m == null)
                return false;
            Invoke(m, c, m.GetParameters().Length == 1 ? new[] { value } : new object[0]);
            return true;
        }

        // SendMessage and the physics messages reach every script on the object, enabled or not.
        internal static bool Send(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour && !c.destroyed)
                    received |= Call(c, name, value);
            return received;
        }

        static IEnumerable<MonoBehaviour> Running()
        {
            foreach (var go in objects.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && IsRunning(mb))
                        yield return mb;
        }

        static bool IsRunning(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;
        }

        static void Starts()
        {
            foreach (var mb in Running())
                EnsureStarted(mb);
        }

        static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.started)
                return;
            mb.started = true;
            Call(mb, "Start");
        }

        static void CallAll(string name)
        {
            foreach (var mb in Running())
            {
                if (Method(mb.GetType(), name) == null)
                    continue;
                EnsureStarted(mb);
                if (IsRunning(mb))
                    Call(mb, name);
            }
        }

        internal static void Frame()
        {
            frameCount++;
            SceneManager.ProcessLoads();
            Time.BeginFrame();
            Starts();
            while (Time.NextFixedStep())
            {
                CallAll("FixedUpdate");
                Physics.Step();
            }
            Starts();
            CallAll("Update");
            RunCoroutines();
            Starts();
            CallAll("LateUpdate");
            while (destroyQueue.Count > 0)
            {
                var obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
            Input.EndFrame();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.lastFrame = frameCount;
            bool more;
            try
            {
                more = co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                coroutines.Remove(co);
                return;
            }
            // Only WaitForSeconds and WaitForSecondsRealtime delay a coroutine in this stub.
            // Anything else it yields (null, WaitForEndOfFrame, WaitForFixedUpdate, a Coroutine or
            // an IEnumerator) resumes it in the next frame's coroutine pass after Update, and a
            // yielded IEnumerator is never run. Unity waits for a yielded Coroutine or IEnumerator
            // to finish, and resumes WaitForFixedUpdate after physics and WaitForEndOfFrame after
            // rendering.
            co.waiting = co.routine.Current;
            if (co.waiting is WaitForSeconds w)
                co.resumeAt = Time.timeAsDouble + w.seconds;
            else if (co.waiting is WaitForSecondsRealtime r)
                co.resumeAt = Time.realtimeAsDouble + r.seconds;
        }

        static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (!coroutines.Contains(co) || co.lastFrame == frameCount)
                    continue;
                if (co.waiting is WaitForSeconds && Time.timeAsDouble < co.resumeAt - 1e-9)
                    continue;
                if (co.waiting is WaitForSecondsRealtime && Time.realtimeAsDouble < co.resumeAt - 1e-9)
                    continue;
                Step(co);
            }
        }

        internal static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<Component>();
            GameObject copy;
            suspend++;
            try
            {
                copy = CloneTree(source, map, pairs);
                foreach (var from in pairs)
                    CopyFields(from, map[from], map);
                if (parent != null)
                    copy.transform.SetParent(parent, false);
                if (place)
                    copy.transform.SetPositionAndRotation(position, rotation);
            }
            finally
            {
                suspend--;
            }
            WakeTree(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> pairs)
        {
            // The copied root keeps the source's name unchanged, unlike Unity's Instantiate, which
            // appends "(Clone)".
            var go = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            go.layer = source.layer;
            go.tag = source.tag;
            go.SetActive(source.activeSelf);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, copy);
                map[c] = copy;
                pairs.Add(c);
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        // The fields the engine serializes: public or [SerializeField], not static, readonly,
        // [NonSerialized] or delegates.
        internal static bool Serialized(FieldInfo f)
        {
            return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute))
                && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                && !typeof(Delegate).IsAssignableFrom(f.FieldType);
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f))
                        continue;
                    var value = DeepCopy(f.GetValue(from), map);
                    if (value != skip)
                        f.SetValue(to, value);
                }
        }

        static object DeepCopy(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; ++i)
                    copy.SetValue(DeepCopy(array.GetValue(i), map), i);
                return copy;
            }
            // Dictionaries and any IList are deep-copied here. Unity's serializer keeps only
            // arrays and List<T> and skips Dictionary fields, so a Unity copy leaves such fields
            // at the value its constructor and initializers give.
            if (value is IDictionary dictionary)
            {
                var copy = (IDictionary)Activator.CreateInstance(type, true);
                foreach (DictionaryEntry e in dictionary)
                    copy[DeepCopy(e.Key, map)] = DeepCopy(e.Value, map);
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(type, true);
                foreach (var item in list)
                    copy.Add(DeepCopy(item, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return skip;
        }
    }
}
