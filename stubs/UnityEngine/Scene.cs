// Stand-in for UnityEngine.SceneManagement and UnityEngine.Events: scenes, LoadScene (destroys non-DontDestroyOnLoad roots), sceneLoaded on the next Tick; UnityAction/UnityEvent.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle { get { return m_Handle; } }
        public string name { get { return SceneManager.NameOf(m_Handle); } }
        public string path { get { var n = name; return n.Length == 0 ? "" : "Assets/Scenes/" + n + ".unity"; } }
        public int buildIndex { get { return m_Handle > 0 ? m_Handle - 1 : -1; } }
        public bool isLoaded { get { return SceneManager.IsLoaded(m_Handle); } }
        public bool IsValid() { return m_Handle != 0; }
        public int rootCount { get { return GetRootGameObjects().Length; } }
        public GameObject[] GetRootGameObjects()
        {
            var r = new List<GameObject>();
            foreach (var o in Object.LiveSnapshot())
            {
                var go = o as GameObject;
                if ((object)go != null && !go.m_Destroyed && (object)go.transform.parent == null && go.m_Scene.m_Handle == m_Handle) r.Add(go);
            }
            return r.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object other) { return other is Scene && ((Scene)other).m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static partial class SceneManager
    {
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        static readonly List<int> s_Loaded = new List<int>();
        static readonly List<KeyValuePair<Scene, LoadSceneMode>> s_Pending = new List<KeyValuePair<Scene, LoadSceneMode>>();
        static int s_NextHandle = 1, s_Active;
        internal static readonly Scene DontDestroyOnLoadScene;

        static SceneManager()
        {
            DontDestroyOnLoadScene = new Scene(-1); s_Names[-1] = "DontDestroyOnLoad";
            s_Active = NewScene("Init").m_Handle;
        }
        static Scene NewScene(string name)
        {
            lock (s_Names) { int h = s_NextHandle++; s_Names[h] = name; s_Loaded.Add(h); return new Scene(h); }
        }
        internal static string NameOf(int handle) { string n; lock (s_Names) return s_Names.TryGetValue(handle, out n) ? n : ""; }
        internal static bool IsLoaded(int handle) { lock (s_Names) return handle == -1 || s_Loaded.Contains(handle); }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount { get { lock (s_Names) return s_Loaded.Count; } }
        public static Scene GetActiveScene() { return new Scene(s_Active); }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene.m_Handle == -1) return false;
            var old = GetActiveScene(); s_Active = scene.m_Handle;
            var h = activeSceneChanged; if (h != null && old != scene) h(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) { lock (s_Names) return new Scene(s_Loaded[index]); }
        public static Scene GetSceneByName(string name)
        {
            lock (s_Names) foreach (var h in s_Loaded) if (s_Names[h] == name) return new Scene(h);
            return new Scene(0);
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            List<int> unloaded = new List<int>();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var o in Object.LiveSnapshot())
                {
                    var go = o as GameObject;
                    if ((object)go == null || go.m_Destroyed || (object)go.transform.parent != null) continue;
                    if (go.m_Scene.m_Handle == -1) continue;
                    Object.DestroyImmediate(go);
                }
                lock (s_Names) { unloaded.AddRange(s_Loaded); s_Loaded.Clear(); }
            }
            var scene = NewScene(sceneName);
            if (mode == LoadSceneMode.Single) s_Active = scene.m_Handle;
            Time.timeSinceLevelLoad = 0f;
            var hu = sceneUnloaded; if (hu != null) foreach (var h in unloaded) hu(new Scene(h));
            if (mode == LoadSceneMode.Single) { var ha = activeSceneChanged; if (ha != null) ha(old, scene); }
            lock (s_Pending) s_Pending.Add(new KeyValuePair<Scene, LoadSceneMode>(scene, mode));
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var s = GetSceneByName(sceneName);
            if (s.IsValid())
            {
                foreach (var go in s.GetRootGameObjects()) Object.DestroyImmediate(go);
                lock (s_Names) s_Loaded.Remove(s.m_Handle);
                var hu = sceneUnloaded; if (hu != null) hu(s);
            }
            return new AsyncOperation();
        }

        internal static void RaisePending()
        {
            KeyValuePair<Scene, LoadSceneMode>[] p;
            lock (s_Pending) { p = s_Pending.ToArray(); s_Pending.Clear(); }
            foreach (var kv in p)
            {
                var h = sceneLoaded;
                if (h == null) continue;
                foreach (UnityAction<Scene, LoadSceneMode> d in h.GetInvocationList())
                {
                    try { d(kv.Key, kv.Value); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public abstract partial class UnityEventBase
    {
        protected readonly List<Delegate> m_Calls = new List<Delegate>();
        public void RemoveAllListeners() { m_Calls.Clear(); }
        public int GetPersistentEventCount() { return 0; }
        protected void InvokeAll(params object[] args)
        {
            foreach (var d in m_Calls.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { m_Calls.Add(call); }
        public void RemoveListener(UnityAction call) { m_Calls.Remove(call); }
        public void Invoke() { InvokeAll(); }
    }
    [Serializable]
    public abstract partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { m_Calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_Calls.Remove(call); }
        public void Invoke(T0 arg0) { InvokeAll(arg0); }
    }
    [Serializable]
    public abstract partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { m_Calls.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { m_Calls.Remove(call); }
        public void Invoke(T0 arg0, T1 arg1) { InvokeAll(arg0, arg1); }
    }
}
