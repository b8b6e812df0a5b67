// Stand-in for Unity's player loop: EngineLoop.Tick runs one frame (Start, Update, coroutines, LateUpdate, Camera.onPreCull); also Time, Debug, Application.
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

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        internal Coroutine m_WaitChild;
        internal double m_ResumeAt;
        internal int m_Pass;
        internal Coroutine() { }
    }

    public static partial class EngineLoop
    {
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static double s_LastTick = -1;
        static int s_Pass;

        internal static double Now { get { return Time.s_Clock.Elapsed.TotalSeconds; } }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            lock (s_Coroutines) s_Coroutines.Add(co);
            Step(co);
            return co;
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
            co.m_WaitChild = null; co.m_ResumeAt = 0;
            bool moved;
            try { moved = co.m_Routine.MoveNext(); }
            catch (Exception e) { co.m_Done = true; Debug.LogException(e); ResumeWaiters(co); return; }
            if (!moved) { co.m_Done = true; ResumeWaiters(co); return; }
            object y = co.m_Routine.Current;
            // The wait is timed on the real-time stopwatch behind Now, not on scaled game time as
            // Unity's WaitForSeconds is.
            if (y is WaitForSeconds) co.m_ResumeAt = Now + ((WaitForSeconds)y).m_Seconds;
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

        static void StepCoroutines()
        {
            Coroutine[] list;
            lock (s_Coroutines) list = s_Coroutines.ToArray();
            double now = Now;
            int pass = ++s_Pass;
            foreach (var co in list)
            {
                if (co.m_Done || co.m_Pass == pass) continue;
                if (!OwnerAlive(co)) { co.m_Done = true; continue; }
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
            SceneManager.RaisePending();

            var list = Behaviours();
            foreach (var b in list) if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) b.CallStart();
            foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled && b.m_Cb.Update != null) b.Call(b.m_Cb.Update);

            StepCoroutines();
            foreach (var a in Object.FindObjectsOfType<Animator>()) if (a.isActiveAndEnabled) a.Update(Time.deltaTime);
            foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled && b.m_Cb.LateUpdate != null) b.Call(b.m_Cb.LateUpdate);

            foreach (var cam in Camera.allCameras)
            {
                var cb = Camera.onPreCull;
                if (cb != null) { try { cb(cam); } catch (Exception e) { Debug.LogException(e); } }
            }

            double n = Now;
            float dt = s_LastTick < 0 ? 0.02f : (float)(n - s_LastTick);
            if (dt > Time.s_MaxDelta) dt = Time.s_MaxDelta;
            s_LastTick = n;
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }
    }

    public static partial class Time
    {
        internal static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        internal static float s_MaxDelta = 0.3333333f;
    }

    public static partial class Debug
    {
        static readonly object s_Lock = new object();
        static void Write(string type, string msg)
        {
            lock (s_Lock) Console.Error.WriteLine("[Unity] [" + type + "] " + msg);
        }
        public static void LogWarning(object message) { Write("Warning", message == null ? "Null" : message.ToString()); }
        public static void LogError(object message) { Write("Error", message == null ? "Null" : message.ToString()); }
        /// <summary>
        /// Only the exception's type name and message are written, to standard error; Unity's log
        /// also carries the stack trace.
        /// </summary>
        public static void LogException(Exception exception) { Write("Exception", exception == null ? "Null" : exception.GetType().Name + ": " + exception.Message); }
    }

    public static partial class Application
    {
        static string s_DataFolderName = "CharaStudio_Data";
        public static string dataFolderName { get { return s_DataFolderName; } set { s_DataFolderName = value; } }
        /// <summary>
        /// Built from the process working directory, so the path follows that directory, unlike
        /// Unity, where dataPath is the player's own data folder whatever the working directory is.
        /// </summary>
        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), s_DataFolderName).Replace('\\', '/'); } }
    }
}
