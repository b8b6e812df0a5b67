// Stand-in for UnityEngine.SceneManagement and UnityEngine.Events: scenes, LoadScene (destroys non-DontDestroyOnLoad roots), sceneLoaded on the next Tick; UnityAction<T0,T1>.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public partial struct Scene
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name { get { return SceneManager.NameOf(m_Handle); } }
        public bool IsValid() { return m_Handle != 0; }
        public override bool Equals(object other) { return other is Scene && ((Scene)other).m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static partial class SceneManager
    {
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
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
            lock (s_Names) { int h = s_NextHandle++; s_Names[h] = name; return new Scene(h); }
        }
        internal static string NameOf(int handle) { string n; lock (s_Names) return s_Names.TryGetValue(handle, out n) ? n : ""; }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return new Scene(s_Active); }

        /// <summary>
        /// Unlike Unity, which finishes the load on the next frame and fails for names not in the
        /// build settings, this stub accepts any name, destroys the root objects at once and
        /// switches the active scene immediately; only sceneLoaded waits for RaisePending.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var o in Object.LiveSnapshot())
            {
                var go = o as GameObject;
                if ((object)go == null || go.m_Destroyed || (object)go.transform.parent != null) continue;
                if (go.m_Scene.m_Handle == -1) continue;
                Object.DestroyImmediate(go);
            }
            var scene = NewScene(sceneName);
            s_Active = scene.m_Handle;
            lock (s_Pending) s_Pending.Add(new KeyValuePair<Scene, LoadSceneMode>(scene, LoadSceneMode.Single));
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
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
