// Stand-in for Unity's player loop: EngineLoop.Tick runs one frame (Start, Update, coroutines, LateUpdate, Camera.onPreCull, end of frame); also Time, Debug, Application, Screen, Random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < m_Until; } }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        internal Coroutine m_WaitChild;
        internal double m_ResumeAt;
        internal bool m_EndOfFrame;
        internal int m_Pass;
        internal Coroutine() { }
        internal void Stop() { m_Done = true; }
    }

    public static partial class EngineLoop
    {
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        sealed class Timer { public double At; public Action Action; public object Owner; }
        static readonly List<Timer> s_Timers = new List<Timer>();
        static double s_LastTick = -1;
        static int s_Pass;

        internal static double Now { get { return Time.s_Clock.Elapsed.TotalSeconds; } }

        internal static void Schedule(float delay, Action action) { Schedule(delay, action, null); }
        internal static void Schedule(float delay, Action action, object owner) { lock (s_Timers) s_Timers.Add(new Timer { At = Now + delay, Action = action, Owner = owner }); }
        internal static void CancelScheduled(object owner) { lock (s_Timers) s_Timers.RemoveAll(t => t.Owner == owner); }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            lock (s_Coroutines) s_Coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            lock (s_Coroutines) foreach (var c in s_Coroutines) if (c.m_Owner == (object)owner && c.m_Routine == routine) c.m_Done = true;
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            lock (s_Coroutines) foreach (var c in s_Coroutines) if ((object)c.m_Owner == owner) c.m_Done = true;
        }

        // Advances the coroutine until its next yield and records what it waits on.
        static void Step(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Pass = s_Pass;
            co.m_WaitChild = null; co.m_EndOfFrame = false; co.m_ResumeAt = 0;
            bool moved;
            try { moved = co.m_Routine.MoveNext(); }
            catch (Exception e) { co.m_Done = true; Debug.LogException(e); ResumeWaiters(co); return; }
            if (!moved) { co.m_Done = true; ResumeWaiters(co); return; }
            object y = co.m_Routine.Current;
            if (y is WaitForSeconds) co.m_ResumeAt = Now + ((WaitForSeconds)y).m_Seconds;
            else if (y is WaitForEndOfFrame) co.m_EndOfFrame = true;
            else if (y is Coroutine) co.m_WaitChild = (Coroutine)y;
            else if (y is IEnumerator) co.m_WaitChild = StartCoroutine(co.m_Owner, (IEnumerator)y);
        }

        // A coroutine waiting on a finished one resumes at once, in the same frame.
        static void ResumeWaiters(Coroutine done)
        {
            Coroutine[] list;
            lock (s_Coroutines) list = s_Coroutines.ToArray();
            foreach (var c in list) if (!c.m_Done && c.m_WaitChild == done && OwnerAlive(c)) Step(c);
        }

        static bool OwnerAlive(Coroutine co)
        {
            var o = co.m_Owner;
            return Object.IsAlive(o) && (object)o.gameObject != null && o.gameObject.activeInHierarchy;
        }

        static void StepCoroutines(bool endOfFrame)
        {
            Coroutine[] list;
            lock (s_Coroutines) list = s_Coroutines.ToArray();
            double now = Now;
            int pass = ++s_Pass;
            foreach (var co in list)
            {
                if (co.m_Done || co.m_Pass == pass) continue;
                if (!OwnerAlive(co)) { co.m_Done = true; continue; }
                if (co.m_EndOfFrame != endOfFrame) continue;
                if (co.m_WaitChild != null && !co.m_WaitChild.m_Done) continue;
                if (co.m_ResumeAt > 0 && now < co.m_ResumeAt) continue;
                Step(co);
            }
            lock (s_Coroutines) s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static MonoBehaviour[] Behaviours()
        {
            MonoBehaviour[] arr;
            lock (Object.s_Lock) arr = MonoBehaviour.s_All.ToArray();
            var idx = new List<MonoBehaviour>(arr);
            idx.Sort((a, b) => a.m_Cb.Order != b.m_Cb.Order ? a.m_Cb.Order.CompareTo(b.m_Cb.Order) : a.m_Serial.CompareTo(b.m_Serial));
            return idx.ToArray();
        }

        public static void Tick()
        {
            Time.s_MainThread = System.Threading.Thread.CurrentThread;
            SceneManager.RaisePending();

            var list = Behaviours();
            foreach (var b in list) if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) b.CallStart();
            foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled && b.m_Cb.Update != null) b.Call(b.m_Cb.Update);

            Timer[] due;
            lock (s_Timers) { double now = Now; due = s_Timers.FindAll(t => t.At <= now).ToArray(); s_Timers.RemoveAll(t => t.At <= now); }
            foreach (var t in due) { try { t.Action(); } catch (Exception e) { Debug.LogException(e); } }

            StepCoroutines(false);
            foreach (var a in Object.FindObjectsOfType<Animator>()) if (a.isActiveAndEnabled) a.Update(Time.deltaTime);
            foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled && b.m_Cb.LateUpdate != null) b.Call(b.m_Cb.LateUpdate);

            foreach (var cam in Camera.allCameras)
            {
                var cb = Camera.onPreCull;
                if (cb != null) { try { cb(cam); } catch (Exception e) { Debug.LogException(e); } }
            }
            StepCoroutines(true);

            double n = Now;
            float dt = s_LastTick < 0 ? 0.02f : (float)(n - s_LastTick);
            if (dt > Time.maximumDeltaTime) dt = Time.maximumDeltaTime;
            s_LastTick = n;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.timeSinceLevelLoad += Time.deltaTime;
            Time.frameCount++;
        }
    }

    public static partial class Time
    {
        internal static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static System.Threading.Thread s_MainThread;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static int frameCount { get; internal set; }
        public static int renderedFrameCount { get { return frameCount; } }
        public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
        static float s_TimeScale = 1f, s_Fixed = 0.02f, s_MaxDelta = 0.3333333f;
        public static float timeScale { get { return s_TimeScale; } set { s_TimeScale = value; } }
        public static float fixedDeltaTime { get { return s_Fixed; } set { s_Fixed = value; } }
        public static float maximumDeltaTime { get { return s_MaxDelta; } set { s_MaxDelta = value; } }
        public static float fixedTime { get { return time; } }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        static readonly object s_Lock = new object();
        public static bool isDebugBuild { get { return true; } }
        static void Write(LogType type, string msg, string stack)
        {
            lock (s_Lock)
            {
                var w = type == LogType.Log ? Console.Out : Console.Error;
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                w.WriteLine("[Unity] " + prefix + msg);
            }
            Application.Raise(msg, stack ?? "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message == null ? "Null" : message.ToString(), null); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message == null ? "Null" : message.ToString(), null); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message == null ? "Null" : message.ToString(), null); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception == null ? "Null" : exception.GetType().Name + ": " + exception.Message, exception == null ? "" : exception.StackTrace); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message == null ? "Assertion failed" : message.ToString(), null); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string c, string s, LogType t) { var h = logMessageReceived; if (h != null) h(c, s, t); }
        static string s_DataFolderName = "CharaStudio_Data";
        public static string dataFolderName { get { return s_DataFolderName; } set { s_DataFolderName = value; } }
        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), s_DataFolderName).Replace('\\', '/'); } }
        public static string persistentDataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "PersistentData").Replace('\\', '/'); } }
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets").Replace('\\', '/'); } }
        public static string temporaryCachePath { get { return Path.GetTempPath(); } }
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isFocused { get { return true; } }
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
        public static string productName { get { return Path.GetFileNameWithoutExtension(s_DataFolderName.EndsWith("_Data") ? s_DataFolderName.Substring(0, s_DataFolderName.Length - 5) : s_DataFolderName); } }
        public static string version { get { return "1.0"; } }
        public static string unityVersion { get { return "5.6.2f1"; } }
        public static int targetFrameRate { get; set; }
        public static bool runInBackground { get; set; }
        public static bool isQuitting { get; private set; }
        public static void Quit() { isQuitting = true; }
        public static void OpenURL(string url) { }
    }

    public static partial class Screen
    {
        static int s_Width = 1920, s_Height = 1080;
        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }
        public static bool fullScreen { get; set; }
        public static float dpi { get { return 96f; } }
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = width; s_Height = height; fullScreen = fullscreen; }
    }

    public static partial class Random
    {
        static System.Random s_Rng = new System.Random();
        public static void InitState(int seed) { s_Rng = new System.Random(seed); }
        public static float value { get { return (float)s_Rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (float)s_Rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_Rng.Next(min, max); }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Quaternion rotation { get { return Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)); } }
    }
}
