// Stand-in for UnityEngine's object model: Object registry, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly object s_Lock = new object();
        static readonly List<Object> s_Live = new List<Object>();
        static int s_NextId;
        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name;

        public Object() { Register(); }
        void Register() { lock (s_Lock) { m_InstanceID = ++s_NextId; s_Live.Add(this); } }
        internal static Object[] LiveSnapshot() { lock (s_Lock) return s_Live.ToArray(); }
        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_Destroyed; }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_Name ?? string.Empty; }
        internal virtual void SetName(string value) { m_Name = value; }
        public int GetInstanceID() { return m_InstanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return m_InstanceID; }
        public override bool Equals(object other) { if (other == null) return !IsAlive(this); return ReferenceEquals(this, other); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Destroys the object at once, exactly as DestroyImmediate does. Unity's Destroy defers
        /// the destruction to the end of the current frame, so code that checks the object right
        /// after this call sees it already destroyed here.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.OnDestroyInternal();
        }
        internal virtual void OnDestroyInternal() { MarkDestroyed(); }
        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            lock (s_Lock) s_Live.Remove(this);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null) { var c = target as Component; if ((object)c != null) go = c.gameObject; }
            if (!IsAlive(go)) return;
            go.transform.root.gameObject.m_Scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static Object FindObjectOfType(Type type) { var all = FindObjectsOfType(type); return all.Length > 0 ? all[0] : null; }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object[] FindObjectsOfType(Type type) { return FindAll(type, false); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Convert<T>(FindObjectsOfType(typeof(T))); }
        internal static T[] Convert<T>(Object[] src) where T : Object { var r = new T[src.Length]; for (int i = 0; i < src.Length; i++) r[i] = (T)src[i]; return r; }
        internal static Object[] FindAll(Type type, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (var o in LiveSnapshot())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    var go = o as GameObject; var c = o as Component;
                    if ((object)c != null) go = c.gameObject;
                    if ((object)go != null && !go.activeInHierarchy) continue;
                }
                res.Add(o);
            }
            return res.ToArray();
        }
        internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); c.m_Destroyed = false; c.Register(); return c; }
    }

    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Pending;
        internal GameObject m_GameObject;
        public Component() { m_GameObject = s_Pending; s_Pending = null; }
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return (object)m_GameObject != null ? m_GameObject.transform : null; } }
        internal override string GetName() { return (object)m_GameObject != null ? m_GameObject.name : base.GetName(); }
        internal override void SetName(string value) { if ((object)m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentInChildren(t, includeInactive); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        internal virtual void OnCreatedInternal() { }
        internal virtual void OnActiveChanged(bool nowActive) { }
        internal override void OnDestroyInternal()
        {
            if (this is Transform && (object)m_GameObject != null && !m_GameObject.m_Destroyed) { Debug.LogError("Can't destroy Transform component."); return; }
            BeforeDestroy();
            if ((object)m_GameObject != null) m_GameObject.m_Components.Remove(this);
            MarkDestroyed();
        }
        internal virtual void BeforeDestroy() { }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy) OnEnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy; } }
        internal virtual void OnEnabledChanged(bool value) { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal sealed class Callbacks
        {
            public MethodInfo Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy;
            public int Order;
        }
        static readonly Dictionary<Type, Callbacks> s_Callbacks = new Dictionary<Type, Callbacks>();
        internal static Callbacks GetCallbacks(Type type)
        {
            lock (s_Callbacks)
            {
                Callbacks cb;
                if (s_Callbacks.TryGetValue(type, out cb)) return cb;
                cb = new Callbacks
                {
                    Awake = Find(type, "Awake"), Start = Find(type, "Start"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                    OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                };
                for (Type t = type; t != null; t = t.BaseType)
                {
                    var a = (DefaultExecutionOrderAttribute[])t.GetCustomAttributes(typeof(DefaultExecutionOrderAttribute), false);
                    if (a.Length > 0) { cb.Order = a[0].order; break; }
                }
                s_Callbacks[type] = cb;
                return cb;
            }
        }
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        static long s_Serial;
        internal long m_Serial;
        internal bool m_Awoken, m_Started;
        internal Callbacks m_Cb;

        public MonoBehaviour()
        {
            m_Cb = GetCallbacks(GetType());
            lock (s_Lock) { m_Serial = ++s_Serial; s_All.Add(this); }
        }

        internal object Call(MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        internal void CallStart()
        {
            if (m_Started) return;
            m_Started = true;
            var r = Call(m_Cb.Start);
            var en = r as IEnumerator;
            if (en != null) StartCoroutine(en);
        }

        internal override void OnCreatedInternal()
        {
            if (m_GameObject.activeInHierarchy) DoAwakeAndEnable();
        }
        internal void DoAwakeAndEnable()
        {
            if (!m_Awoken) { m_Awoken = true; Call(m_Cb.Awake); }
            if (m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy) Call(m_Cb.OnEnable);
        }
        internal override void OnActiveChanged(bool nowActive)
        {
            if (nowActive) DoAwakeAndEnable();
            else { if (m_Enabled && m_Awoken) Call(m_Cb.OnDisable); StopAllCoroutines(); }
        }
        internal override void OnEnabledChanged(bool value)
        {
            if (!m_Awoken) { if (value) DoAwakeAndEnable(); return; }
            Call(value ? m_Cb.OnEnable : m_Cb.OnDisable);
        }
        internal override void BeforeDestroy()
        {
            if (m_Awoken)
            {
                if (m_Enabled && m_GameObject.activeInHierarchy) Call(m_Cb.OnDisable);
                Call(m_Cb.OnDestroy);
            }
            StopAllCoroutines();
            lock (s_Lock) s_All.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return EngineLoop.StartCoroutine(this, routine);
        }
        public void StopAllCoroutines() { EngineLoop.StopAll(this); }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        string m_Tag = "Untagged";
        public GameObject(string name)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            m_Transform = (Transform)CreateComponentRaw(typeof(Transform));
        }

        public Transform transform { get { return m_Transform; } }
        /// <summary>
        /// Always returns 0 and has no setter. Unity lets layer be assigned to any of its 32
        /// layers.
        /// </summary>
        public int layer { get; }
        /// <summary>
        /// Any string is accepted, and null becomes "Untagged". Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }
        /// <summary>
        /// Plain string comparison: an undefined tag just gives false here, while Unity reports an
        /// error for it.
        /// </summary>
        public bool CompareTag(string t) { return m_Tag == t; }
        public Scene scene { get { return m_Transform.root.gameObject.m_Scene; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                var p = m_Transform.m_Parent;
                return (object)p == null || p.gameObject.activeInHierarchy;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            var all = new List<Component>(); var before = new List<bool>();
            Collect(this, all, before);
            m_ActiveSelf = value;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i]; if (c.m_Destroyed) continue;
                bool now = c.m_GameObject.activeInHierarchy;
                if (now != before[i]) c.OnActiveChanged(now);
            }
        }
        static void Collect(GameObject go, List<Component> all, List<bool> before)
        {
            bool act = go.activeInHierarchy;
            foreach (var c in go.m_Components) { all.Add(c); before.Add(act); }
            foreach (var ch in go.m_Transform.m_Children) Collect(ch.gameObject, all, before);
        }

        internal Component CreateComponentRaw(Type type)
        {
            Component.s_Pending = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.s_Pending = null; }
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent asking for invalid type " + componentType);
            if (componentType == typeof(Transform)) return m_Transform;
            var c = CreateComponentRaw(componentType);
            c.OnCreatedInternal();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() { foreach (var c in m_Components) if (!c.m_Destroyed && c is T) return (T)(object)c; return default(T); }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (!c.m_Destroyed && c is T) results.Add((T)(object)c); }

        void Walk(Type type, bool includeInactive, List<Component> res, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) { res.Add(c); if (firstOnly) return; }
            foreach (var ch in m_Transform.m_Children.ToArray()) { ch.gameObject.Walk(type, includeInactive, res, firstOnly); if (firstOnly && res.Count > 0) return; }
        }
        public Component GetComponentInChildren(Type type, bool includeInactive) { var r = new List<Component>(); Walk(type, includeInactive, r, true); return r.Count > 0 ? r[0] : null; }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { var r = new List<Component>(); Walk(type, includeInactive, r, false); return r.ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear(); var r = new List<Component>(); Walk(typeof(T), includeInactive, r, false);
            foreach (var c in r) results.Add((T)(object)c);
        }

        internal override void OnDestroyInternal()
        {
            if (m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var c in m_Components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if ((object)mb != null && !mb.m_Destroyed)
                {
                    if (mb.m_Awoken)
                    {
                        if (wasActive && mb.m_Enabled) mb.Call(mb.m_Cb.OnDisable);
                        mb.Call(mb.m_Cb.OnDestroy);
                    }
                    mb.m_Awoken = false;
                    EngineLoop.StopAll(mb);
                    lock (s_Lock) MonoBehaviour.s_All.Remove(mb);
                }
            }
            foreach (var ch in m_Transform.m_Children.ToArray()) DestroyImmediate(ch.gameObject);
            var p = m_Transform.m_Parent;
            if ((object)p != null) p.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            foreach (var c in m_Components.ToArray()) { if (!(c is MonoBehaviour)) c.BeforeDestroy(); c.MarkDestroyed(); }
            MarkDestroyed();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public static partial class Resources
    {
        /// <summary>
        /// Returns only live objects in this registry, inactive ones included. Unity's
        /// FindObjectsOfTypeAll also returns loaded assets, prefabs and hidden objects.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.FindAll(type, true); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Convert<T>(FindObjectsOfTypeAll(typeof(T))); }
    }
}
