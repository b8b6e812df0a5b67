// Stand-in for UnityEngine's object model: Object registry, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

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
        public HideFlags hideFlags { get; set; }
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
        public static implicit operator bool(Object o) { return IsAlive(o); }

        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        public static void Destroy(Object obj, float t) { if (t <= 0f) DestroyImmediate(obj); else EngineLoop.Schedule(t, () => DestroyImmediate(obj)); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }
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

        public static Object Instantiate(Object original) { return CloneAny(original, null, false); }
        public static Object Instantiate(Object original, Transform parent) { return CloneAny(original, parent, false); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return CloneAny(original, parent, instantiateInWorldSpace); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            var o = CloneAny(original, null, false); var t = TransformOf(o);
            if ((object)t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var o = CloneAny(original, parent, false); var t = TransformOf(o);
            if ((object)t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }
        public static T Instantiate<T>(T original) where T : Object { return (T)CloneAny(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)CloneAny(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)CloneAny(original, parent, worldPositionStays); }
        static Transform TransformOf(Object o) { var go = o as GameObject; if ((object)go != null) return go.transform; var c = o as Component; return (object)c != null ? c.transform : null; }

        static Object CloneAny(Object original, Transform parent, bool worldStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject; var comp = original as Component;
            if ((object)comp != null) go = comp.gameObject;
            if ((object)go == null)
            {
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneHierarchy(go, map, pairs);
            clone.name = go.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if ((object)parent != null) clone.transform.SetParent(parent, worldStays);
            foreach (var p in pairs) p.Value.OnCreatedInternal();
            if ((object)comp != null) { Object mapped; return map.TryGetValue(comp, out mapped) ? mapped : clone; }
            return clone;
        }
        internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); c.m_Destroyed = false; c.Register(); return c; }

        static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.name);
            dst.m_ActiveSelf = src.m_ActiveSelf; dst.layer = src.layer; dst.tag = src.tag;
            map[src] = dst; map[src.transform] = dst.transform;
            var st = src.transform; var dt = dst.transform;
            dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            foreach (var c in src.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = dst.CreateComponentRaw(c.GetType());
                map[c] = nc; pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (var child in st.m_Children.ToArray())
            {
                var cc = CloneHierarchy(child.gameObject, map, pairs);
                cc.transform.SetParent(dt, false);
            }
            return dst;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(src);
                    if (v == null) { f.SetValue(dst, null); continue; }
                    var ft = v.GetType();
                    if (v is Object) { Object m; f.SetValue(dst, map.TryGetValue((Object)v, out m) ? m : v); }
                    else if (ft.IsArray)
                    {
                        var arr = (Array)v; var na = Array.CreateInstance(ft.GetElementType(), arr.Length);
                        for (int i = 0; i < arr.Length; i++) na.SetValue(Remap(arr.GetValue(i), map), i);
                        f.SetValue(dst, na);
                    }
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(ft);
                        foreach (var e in (IList)v) nl.Add(Remap(e, map));
                        f.SetValue(dst, nl);
                    }
                    else if (ft.IsValueType || v is string || !(v is IDictionary || v is Delegate || ft.IsGenericType)) f.SetValue(dst, v);
                }
            }
            var sb = src as Behaviour; if ((object)sb != null) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
        }
        static object Remap(object v, Dictionary<Object, Object> map) { var o = v as Object; Object m; return (object)o != null && map.TryGetValue(o, out m) ? m : v; }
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
        public string tag { get { return m_GameObject.tag; } set { m_GameObject.tag = value; } }
        public bool CompareTag(string t) { return m_GameObject.CompareTag(t); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_GameObject.GetComponents<T>(results); }
        public Component GetComponentInChildren(Type t) { return m_GameObject.GetComponentInChildren(t); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t) { return m_GameObject.GetComponentsInChildren(t); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { m_GameObject.GetComponentsInChildren<T>(includeInactive, result); }
        public Component GetComponentInParent(Type t) { return m_GameObject.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>() { return m_GameObject.GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }
        public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }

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
            public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy;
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
                    FixedUpdate = Find(type, "FixedUpdate"), OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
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
        internal bool m_Awoken, m_Started, m_Enabling;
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
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (m != null) return StartCoroutine((IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }));
            }
            Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
            return null;
        }
        public void StopCoroutine(IEnumerator routine) { EngineLoop.StopCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { EngineLoop.StopAll(this); }
        public void Invoke(string methodName, float time)
        {
            var m = Find(GetType(), methodName);
            if (m != null) EngineLoop.Schedule(time, () => { if (IsAlive(this)) Call(m); }, this);
        }
        public void CancelInvoke() { EngineLoop.CancelScheduled(this); }
        public bool useGUILayout { get; set; }
        public static void print(object message) { Debug.Log(message); }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            m_Transform = (Transform)CreateComponentRaw(typeof(Transform));
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }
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
        public Component GetComponent(string type) { foreach (var c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c; return null; }
        public Component[] GetComponents(Type type) { var r = new List<Component>(); foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) r.Add(c); return r.ToArray(); }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (!c.m_Destroyed && c is T) results.Add((T)(object)c); }

        void Walk(Type type, bool includeInactive, List<Component> res, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) { res.Add(c); if (firstOnly) return; }
            foreach (var ch in m_Transform.m_Children.ToArray()) { ch.gameObject.Walk(type, includeInactive, res, firstOnly); if (firstOnly && res.Count > 0) return; }
        }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { var r = new List<Component>(); Walk(type, includeInactive, r, true); return r.Count > 0 ? r[0] : null; }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { var c = GetComponentInChildren(typeof(T), includeInactive); return (object)c == null ? default(T) : (T)(object)c; }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { var r = new List<Component>(); Walk(type, includeInactive, r, false); return r.ToArray(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear(); var r = new List<Component>(); Walk(typeof(T), includeInactive, r, false);
            foreach (var c in r) results.Add((T)(object)c);
        }
        public Component GetComponentInParent(Type type)
        {
            for (var t = m_Transform; (object)t != null; t = t.m_Parent) { var c = t.gameObject.GetComponent(type); if ((object)c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>() { var c = GetComponentInParent(typeof(T)); return (object)c == null ? default(T) : (T)(object)c; }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var r = new List<T>();
            for (var t = m_Transform; (object)t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }
        public void SendMessage(string methodName) { SendMessage(methodName, null); }
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in m_Components.ToArray())
            {
                var mb = c as MonoBehaviour; if ((object)mb == null) continue;
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    try { m.Invoke(mb, ps.Length == 0 ? null : new[] { value }); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
            }
        }

        public static GameObject Find(string name)
        {
            foreach (var o in LiveSnapshot())
            {
                var go = o as GameObject;
                if ((object)go == null || go.m_Destroyed || !go.activeInHierarchy) continue;
                if (name.IndexOf('/') >= 0)
                {
                    string path = name.TrimStart('/'); int i = path.IndexOf('/');
                    if ((object)go.transform.parent == null && go.name == path.Substring(0, i)) { var t = go.transform.Find(path.Substring(i + 1)); if ((object)t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                }
                else if (go.name == name) return go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        public static GameObject FindGameObjectWithTag(string tag) { var a = FindGameObjectsWithTag(tag); return a.Length > 0 ? a[0] : null; }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var r = new List<GameObject>();
            foreach (var o in LiveSnapshot()) { var go = o as GameObject; if ((object)go != null && !go.m_Destroyed && go.activeInHierarchy && go.m_Tag == tag) r.Add(go); }
            return r.ToArray();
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
        public int order { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { componentMenu = menuName; } public string componentMenu { get; private set; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }

    public static partial class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.FindAll(type, true); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Convert<T>(FindObjectsOfTypeAll(typeof(T))); }
        public static Object Load(string path) { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }
        public static T Load<T>(string path) where T : Object { return null; }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get { return true; } }
        public float progress { get { return 1f; } }
        public bool allowSceneActivation { get; set; }
        public int priority { get; set; }
    }
}
