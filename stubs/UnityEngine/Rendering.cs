// Stand-in for UnityEngine rendering components and state: Renderer family, Material, Shader, MaterialPropertyBlock, Camera, Light, RenderSettings, Graphics.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        internal readonly List<string> m_Properties = new List<string>();
        Shader() { }

        static Shader()
        {
            Register("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_OcclusionMap");
            Register("Legacy Shaders/Diffuse", "_Color", "_MainTex");
            Register("Unlit/Texture", "_MainTex");
            Register("Unlit/Color", "_Color");
            Register("Unlit/Transparent", "_MainTex");
            Register("Sprites/Default", "_MainTex", "_Color");
            Register("Hidden/Internal-Colored", "_Color");
        }
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Shaders) { Shader s; return s_Shaders.TryGetValue(name, out s) && IsAlive(s) ? s : null; }
        }
        public static Shader Register(string name, params string[] propertyNames)
        {
            lock (s_Shaders)
            {
                Shader s;
                if (!s_Shaders.TryGetValue(name, out s) || !IsAlive(s)) { s = new Shader(); s.name = name; s_Shaders[name] = s; }
                foreach (var p in propertyNames) if (!s.m_Properties.Contains(p)) s.m_Properties.Add(p);
                return s;
            }
        }
        internal override void OnDestroyInternal() { }
        public int renderQueue { get; set; }
        public bool isSupported { get { return true; } }
        public int maximumLOD { get; set; }
        public int GetPropertyCount() { return m_Properties.Count; }
        public string GetPropertyName(int index) { return m_Properties[index]; }
        public int FindPropertyIndex(string propertyName) { return m_Properties.IndexOf(propertyName); }
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                int id;
                if (!s_Ids.TryGetValue(name, out id)) { id = s_Ids.Count + 1; s_Ids[name] = id; s_Names[id] = name; }
                return id;
            }
        }
        internal static string IdToName(int id) { lock (s_Ids) { string n; return s_Names.TryGetValue(id, out n) ? n : "id" + id; } }
        static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        public static void SetGlobalFloat(string name, float value) { s_Globals[name] = value; }
        public static float GetGlobalFloat(string name) { object v; return s_Globals.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
        public static void SetGlobalColor(string name, Color value) { s_Globals[name] = value; }
        public static Color GetGlobalColor(string name) { object v; return s_Globals.TryGetValue(name, out v) && v is Color ? (Color)v : Color.clear; }
        public static void SetGlobalVector(string name, Vector4 value) { s_Globals[name] = (Color)value; }
        public static void SetGlobalTexture(string name, Texture value) { s_Globals[name] = value; }
    }

    public partial class Material : Object
    {
        Shader m_Shader;
        internal Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        internal Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        internal Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        internal Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        internal Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        internal List<string> m_Keywords = new List<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source) { name = source.name; CopyFrom(source, true); }
        void CopyFrom(Material s, bool withShader)
        {
            if (withShader) { m_Shader = s.m_Shader; m_RenderQueue = s.m_RenderQueue; }
            m_Floats = new Dictionary<string, float>(s.m_Floats); m_Vectors = new Dictionary<string, Vector4>(s.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(s.m_Textures); m_Offsets = new Dictionary<string, Vector2>(s.m_Offsets);
            m_Scales = new Dictionary<string, Vector2>(s.m_Scales); m_Keywords = new List<string>(s.m_Keywords);
        }
        internal override Object CloneObject() { var m = new Material(this); return m; }
        public void CopyPropertiesFromMaterial(Material mat) { if ((object)mat != null) CopyFrom(mat, false); }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue { get { return m_RenderQueue >= 0 ? m_RenderQueue : ((object)m_Shader != null && m_Shader.renderQueue > 0 ? m_Shader.renderQueue : 2000); } set { m_RenderQueue = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public int passCount { get { return 1; } }
        public bool enableInstancing { get; set; }

        public bool HasProperty(string name)
        {
            if (name == null) return false;
            return m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name) || m_Textures.ContainsKey(name) || m_Offsets.ContainsKey(name) || m_Scales.ContainsKey(name)
                || ((object)m_Shader != null && m_Shader.m_Properties.Contains(name));
        }
        public bool HasProperty(int nameID) { return HasProperty(Shader.IdToName(nameID)); }
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IdToName(nameID), value); }
        public float GetFloat(string name) { float v; return m_Floats.TryGetValue(name, out v) ? v : 0f; }
        public float GetFloat(int nameID) { return GetFloat(Shader.IdToName(nameID)); }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }
        public void SetColor(string name, Color value) { m_Vectors[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IdToName(nameID), value); }
        public Color GetColor(string name) { Vector4 v; return m_Vectors.TryGetValue(name, out v) ? (Color)v : new Color(0f, 0f, 0f, 0f); }
        public Color GetColor(int nameID) { return GetColor(Shader.IdToName(nameID)); }
        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IdToName(nameID), value); }
        public Vector4 GetVector(string name) { Vector4 v; return m_Vectors.TryGetValue(name, out v) ? v : Vector4.zero; }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.IdToName(nameID)); }
        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IdToName(nameID), value); }
        public Texture GetTexture(string name) { Texture t; return m_Textures.TryGetValue(name, out t) && IsAlive(t) ? t : null; }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.IdToName(nameID)); }
        public void SetTextureOffset(string name, Vector2 value) { m_Offsets[name] = value; }
        public Vector2 GetTextureOffset(string name) { Vector2 v; return m_Offsets.TryGetValue(name, out v) ? v : Vector2.zero; }
        public void SetTextureScale(string name, Vector2 value) { m_Scales[name] = value; }
        public Vector2 GetTextureScale(string name) { Vector2 v; return m_Scales.TryGetValue(name, out v) ? v : Vector2.one; }
        public string[] GetTexturePropertyNames() { var l = new List<string>(m_Textures.Keys); if ((object)m_Shader != null) foreach (var p in m_Shader.m_Properties) if (!l.Contains(p) && (p.EndsWith("Tex") || p.EndsWith("Map") || p.EndsWith("Mask"))) l.Add(p); return l.ToArray(); }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
        public string[] shaderKeywords { get { return m_Keywords.ToArray(); } set { m_Keywords = new List<string>(value ?? new string[0]); } }
        public string GetTag(string tag, bool searchFallbacks) { return ""; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) { return defaultValue; }
        public void SetOverrideTag(string tag, string val) { }
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var k in new List<string>(end.m_Floats.Keys)) SetFloat(k, Mathf.Lerp(start.GetFloat(k), end.GetFloat(k), t));
            foreach (var k in new List<string>(end.m_Vectors.Keys)) SetColor(k, Color.Lerp(start.GetColor(k), end.GetColor(k), t));
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty { get { return m_Values.Count == 0; } }
        public void Clear() { m_Values.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock o) { m_Values.Clear(); foreach (var kv in o.m_Values) m_Values[kv.Key] = kv.Value; }
        public void SetFloat(string name, float value) { m_Values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IdToName(nameID), value); }
        public void SetColor(string name, Color value) { m_Values[name] = (Vector4)value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IdToName(nameID), value); }
        public void SetVector(string name, Vector4 value) { m_Values[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IdToName(nameID), value); }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IdToName(nameID), value); }
        public float GetFloat(string name) { object v; return m_Values.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
        public float GetFloat(int nameID) { return GetFloat(Shader.IdToName(nameID)); }
        public Vector4 GetVector(string name) { object v; return m_Values.TryGetValue(name, out v) && v is Vector4 ? (Vector4)v : Vector4.zero; }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.IdToName(nameID)); }
        public Color GetColor(string name) { return GetVector(name); }
        public Color GetColor(int nameID) { return GetVector(nameID); }
        public Texture GetTexture(string name) { object v; return m_Values.TryGetValue(name, out v) ? v as Texture : null; }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.IdToName(nameID)); }
    }

    public partial class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Instanced;
        bool m_Enabled = true;
        MaterialPropertyBlock m_Block;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isVisible { get { return m_Enabled && !m_Destroyed && (object)gameObject != null && gameObject.activeInHierarchy; } }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; }
        public int sortingLayerID { get; set; }
        public int lightmapIndex { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        protected Renderer() { shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; }

        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); m_Instanced = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_Instanced = true; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; m_Instanced = true; } }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            var arr = new Material[m_Materials.Length];
            for (int i = 0; i < arr.Length; i++)
                if (IsAlive(m_Materials[i])) { arr[i] = new Material(m_Materials[i]); arr[i].name = m_Materials[i].name + " (Instance)"; }
            m_Materials = arr;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_Block == null) dest.Clear(); else dest.CopyFrom(m_Block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock(); m_Block.CopyFrom(properties);
        }
        internal virtual Mesh BoundsMesh() { return null; }
        public Bounds bounds
        {
            get
            {
                var t = transform; var mesh = BoundsMesh();
                if ((object)mesh == null || t == null) return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
                var lb = mesh.bounds; var m = t.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? -e.x : e.x, (i & 2) != 0 ? -e.y : e.y, (i & 4) != 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh() { var mf = GetComponent<MeshFilter>(); return (object)mf != null ? mf.sharedMesh : null; }
    }

    public sealed partial class MeshFilter : Component
    {
        Mesh m_Mesh; bool m_Instanced;
        public Mesh sharedMesh { get { return IsAlive(m_Mesh) ? m_Mesh : null; } set { m_Mesh = value; m_Instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (!m_Instanced && IsAlive(m_Mesh)) { var n = (Mesh)m_Mesh.CloneObject(); n.name = m_Mesh.name + " Instance"; m_Mesh = n; }
                m_Instanced = true;
                if (!IsAlive(m_Mesh)) m_Mesh = new Mesh();
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public Rect rect { get; set; }
        public int pixelWidth { get { return IsAlive(targetTexture) ? targetTexture.width : (int)(Screen.width * rect.width); } }
        public int pixelHeight { get { return IsAlive(targetTexture) ? targetTexture.height : (int)(Screen.height * rect.height); } }
        public Rect pixelRect { get { return new Rect(0f, 0f, pixelWidth, pixelHeight); } }
        float m_Aspect = -1f;
        public float aspect { get { return m_Aspect > 0f ? m_Aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); } set { m_Aspect = value; } }
        public void ResetAspect() { m_Aspect = -1f; }

        protected Camera()
        {
            fieldOfView = 60f; nearClipPlane = 0.3f; farClipPlane = 1000f; orthographicSize = 5f;
            backgroundColor = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0.0196078438f);
            clearFlags = CameraClearFlags.Skybox; cullingMask = -1; rect = new Rect(0f, 0f, 1f, 1f); useOcclusionCulling = true;
        }

        public static Camera main
        {
            get
            {
                foreach (var c in allCameras) if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras
        {
            get
            {
                var l = new List<Camera>();
                foreach (var o in FindObjectsOfType(typeof(Camera))) { var c = (Camera)o; if (c.isActiveAndEnabled) l.Add(c); }
                l.Sort((a, b) => a.depth.CompareTo(b.depth));
                return l.ToArray();
            }
        }
        public static int allCamerasCount { get { return allCameras.Length; } }

        public void Render()
        {
            var rt = targetTexture;
            current = this;
            var pre = onPreRender; if (pre != null) pre(this);
            if (IsAlive(rt) && clearFlags != CameraClearFlags.Nothing && clearFlags != CameraClearFlags.Depth) rt.Fill(backgroundColor);
            var post = onPostRender; if (post != null) post(this);
            current = null;
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get { var t = transform; var m = Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse; m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23; return m; }
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform; Vector3 l = Quaternion.Inverse(t.rotation) * (p - t.position);
            if (orthographic) return new Vector3(l.x / (orthographicSize * aspect * 2f) + 0.5f, l.y / (orthographicSize * 2f) + 0.5f, l.z);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); float z = l.z == 0f ? 1E-06f : l.z;
            return new Vector3(l.x / (z * th * aspect) * 0.5f + 0.5f, l.y / (z * th) * 0.5f + 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var t = transform; Vector3 l;
            if (orthographic) l = new Vector3((v.x - 0.5f) * orthographicSize * aspect * 2f, (v.y - 0.5f) * orthographicSize * 2f, v.z);
            else { float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); l = new Vector3((v.x - 0.5f) * 2f * v.z * th * aspect, (v.y - 0.5f) * 2f * v.z * th, v.z); }
            return t.position + t.rotation * l;
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) { return ViewportToWorldPoint(new Vector3(p.x / Mathf.Max(1, pixelWidth), p.y / Mathf.Max(1, pixelHeight), p.z)); }
    }

    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; }
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
        public int cullingMask { get; set; }
        public float bounceIntensity { get; set; }
        public LightRenderMode renderMode { get; set; }
        Light() { type = LightType.Point; color = Color.white; intensity = 1f; range = 10f; spotAngle = 30f; shadowStrength = 1f; shadowBias = 0.05f; shadowNormalBias = 0.4f; cullingMask = -1; bounceIntensity = 1f; }
    }

    public sealed partial class RenderSettings : Object
    {
        static Color s_Ambient = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientLight { get { return s_Ambient; } set { s_Ambient = value; } }
        public static Color ambientSkyColor { get { return s_Ambient; } set { s_Ambient = value; } }
        static Color s_Eq = new Color(0.114f, 0.125f, 0.133f, 1f), s_Gr = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientEquatorColor { get { return s_Eq; } set { s_Eq = value; } }
        public static Color ambientGroundColor { get { return s_Gr; } set { s_Gr = value; } }
        static float s_AmbInt = 1f, s_Refl = 1f, s_FogDensity = 0.01f, s_FogStart = 0f, s_FogEnd = 300f;
        public static float ambientIntensity { get { return s_AmbInt; } set { s_AmbInt = value; } }
        public static AmbientMode ambientMode { get; set; }
        public static float reflectionIntensity { get { return s_Refl; } set { s_Refl = value; } }
        public static bool fog { get; set; }
        static Color s_FogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color fogColor { get { return s_FogColor; } set { s_FogColor = value; } }
        static FogMode s_FogMode = FogMode.ExponentialSquared;
        public static FogMode fogMode { get { return s_FogMode; } set { s_FogMode = value; } }
        public static float fogDensity { get { return s_FogDensity; } set { s_FogDensity = value; } }
        public static float fogStartDistance { get { return s_FogStart; } set { s_FogStart = value; } }
        public static float fogEndDistance { get { return s_FogEnd; } set { s_FogEnd = value; } }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!Object.IsAlive(dest)) dest = RenderTexture.active;
            if (!Object.IsAlive(dest) || !Object.IsAlive(source)) return;
            dest.CopyScaledFrom(source);
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { Blit(source, dest); }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { Blit(source, dest); }
    }
}
