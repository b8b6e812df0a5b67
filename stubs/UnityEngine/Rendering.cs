// Stand-in for UnityEngine rendering components and state: Renderer family, Material, Shader, MaterialPropertyBlock, Camera, Light, RenderSettings, Graphics.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }

    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal readonly List<string> m_Properties = new List<string>();
        Shader() { }

        static Shader()
        {
            Register("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_OcclusionMap");
        }
        /// <summary>
        /// Only shaders made through Register, including Standard registered at startup, are found
        /// in this stub; Unity finds any shader included in the build.
        /// </summary>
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

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue { get { return m_RenderQueue >= 0 ? m_RenderQueue : ((object)m_Shader != null && m_Shader.renderQueue > 0 ? m_Shader.renderQueue : 2000); } set { m_RenderQueue = value; } }

        /// <summary>
        /// Here a name also counts once any value has been set on the material, even when the
        /// shader lacks it, whereas Unity checks only the shader's properties.
        /// </summary>
        public bool HasProperty(string name)
        {
            if (name == null) return false;
            return m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name) || m_Textures.ContainsKey(name) || m_Offsets.ContainsKey(name) || m_Scales.ContainsKey(name)
                || ((object)m_Shader != null && m_Shader.m_Properties.Contains(name));
        }
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name) { float v; return m_Floats.TryGetValue(name, out v) ? v : 0f; }
        public void SetColor(string name, Color value) { m_Vectors[name] = value; }
        public Color GetColor(string name) { Vector4 v; return m_Vectors.TryGetValue(name, out v) ? (Color)v : new Color(0f, 0f, 0f, 0f); }
        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }
        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) { Texture t; return m_Textures.TryGetValue(name, out t) && IsAlive(t) ? t : null; }
        public void SetTextureOffset(string name, Vector2 value) { m_Offsets[name] = value; }
        public Vector2 GetTextureOffset(string name) { Vector2 v; return m_Offsets.TryGetValue(name, out v) ? v : Vector2.zero; }
        public void SetTextureScale(string name, Vector2 value) { m_Scales[name] = value; }
        public Vector2 GetTextureScale(string name) { Vector2 v; return m_Scales.TryGetValue(name, out v) ? v : Vector2.one; }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public string[] shaderKeywords { get { return m_Keywords.ToArray(); } }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty { get { return m_Values.Count == 0; } }
        public void Clear() { m_Values.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock o) { m_Values.Clear(); foreach (var kv in o.m_Values) m_Values[kv.Key] = kv.Value; }
        public void SetFloat(string name, float value) { m_Values[name] = value; }
    }

    public partial class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Enabled = true;
        MaterialPropertyBlock m_Block;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        /// <summary>
        /// In this stub, visible means enabled, not destroyed and active in the hierarchy; Unity
        /// reports whether some camera actually sees the renderer, which is never tested here.
        /// </summary>
        public bool isVisible { get { return m_Enabled && !m_Destroyed && (object)gameObject != null && gameObject.activeInHierarchy; } }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        protected Renderer() { shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; }

        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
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
        Mesh m_Mesh;
        public Mesh sharedMesh { get { return IsAlive(m_Mesh) ? m_Mesh : null; } set { m_Mesh = value; } }
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public RenderTexture targetTexture { get; set; }

        protected Camera()
        {
            fieldOfView = 60f;
            backgroundColor = new Color(0f, 0f, 0f, 1f);
            clearFlags = CameraClearFlags.Skybox;
        }

        public static Camera main
        {
            get
            {
                foreach (var c in allCameras) if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras
        {
            get
            {
                var l = new List<Camera>();
                foreach (var o in FindObjectsOfType(typeof(Camera))) { var c = (Camera)o; if (c.isActiveAndEnabled) l.Add(c); }
                return l.ToArray();
            }
        }

        /// <summary>
        /// Only fills the target texture with backgroundColor, whatever clearFlags holds, and draws
        /// nothing, and without a target it does nothing at all; Unity renders the scene.
        /// </summary>
        public void Render()
        {
            var rt = targetTexture;
            if (IsAlive(rt)) rt.Fill(backgroundColor);
        }
    }

    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public LightShadows shadows { get; set; }
        Light() { type = LightType.Point; color = Color.white; intensity = 1f; range = 10f; spotAngle = 30f; }
    }

    public sealed partial class RenderSettings : Object
    {
        static Color s_Ambient = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientLight { get { return s_Ambient; } set { s_Ambient = value; } }
        static float s_AmbInt = 1f;
        public static float ambientIntensity { get { return s_AmbInt; } set { s_AmbInt = value; } }
        static Color s_FogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color fogColor { get { return s_FogColor; } set { s_FogColor = value; } }
    }

    public partial class Graphics
    {
        /// <summary>
        /// Copies with nearest-pixel scaling and no shader pass, unlike Unity, which draws the
        /// source through a material on the GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!Object.IsAlive(dest)) dest = RenderTexture.active;
            if (!Object.IsAlive(dest) || !Object.IsAlive(source)) return;
            dest.CopyScaledFrom(source);
        }
    }
}
