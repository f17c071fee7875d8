// Stand-in for the Unity engine (UnityEngine.SceneManagement). It draws nothing: a scene is the
// content a host registered under its path (Host.RegisterScene), built anew on each load.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal class Data
        {
            public string name, path;
            public bool isLoaded;
        }

        internal Data data;

        public string name { get { return data?.name; } }
        public string path { get { return data?.path; } }
        public bool isLoaded { get { return data != null && data.isLoaded; } }
        public bool IsValid() { return data != null; }

        /// <summary>
        /// This stub returns the roots of any scene, including an invalid or unloaded one, where
        /// Unity throws an ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var go in Engine.objects)
                if (go.transform.parent == null && go.ownScene == this)
                    roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.data == b.data; }
        public static bool operator !=(Scene a, Scene b) { return a.data != b.data; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return data == null ? 0 : data.GetHashCode(); }
    }

    public static class SceneManager
    {
        internal static Dictionary<string, Action> registered = new Dictionary<string, Action>();
        static List<Scene> scenes = new List<Scene>();
        static List<(Scene, LoadSceneMode)> pending = new List<(Scene, LoadSceneMode)>();
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount { get { return scenes.Count; } }
        public static Scene GetSceneAt(int index) { return scenes[index]; }
        public static Scene GetActiveScene() { return active; }

        public static Scene GetSceneByName(string name)
        {
            return scenes.Find(s => s.name == name);
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        /// <summary>The scene is listed at once and loads at the start of the next frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            string path = null;
            foreach (var key in registered.Keys)
                if (key == sceneName || NameOf(key) == sceneName)
                    path = key;
            if (path == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            var scene = new Scene { data = new Scene.Data { name = NameOf(path), path = path } };
            scenes.Add(scene);
            pending.Add((scene, mode));
        }

        static string NameOf(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        internal static void ProcessLoads()
        {
            var loads = pending.ToArray();
            pending.Clear();
            foreach (var (scene, mode) in loads)
            {
                if (!scenes.Contains(scene))
                    continue;
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var go in Engine.objects.ToArray())
                        if (go.transform.parent == null && go.ownScene != scene && scenes.Contains(go.ownScene) && (go.hideFlags & HideFlags.DontSave) == 0)
                            Engine.DestroyNow(go);
                    scenes.RemoveAll(s => s != scene);
                    active = scene;
                }
                Engine.target = scene;
                Engine.suspend++;
                try
                {
                    registered[scene.path]();
                }
                finally
                {
                    Engine.suspend--;
                    Engine.target = default(Scene);
                }
                scene.data.isLoaded = true;
                foreach (var root in scene.GetRootGameObjects())
                    Engine.WakeTree(root);
                try
                {
                    sceneLoaded?.Invoke(scene, mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Reset()
        {
            registered.Clear();
            scenes.Clear();
            pending.Clear();
            active = default(Scene);
            sceneLoaded = null;
        }
    }
}
