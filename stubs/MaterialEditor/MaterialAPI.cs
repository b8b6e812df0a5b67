// Stand-in for MaterialEditorAPI.MaterialAPI (KK_MaterialEditor.dll): sets properties of the named materials and renderers under a GameObject.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MaterialEditorAPI
{
    public static partial class MaterialAPI
    {
        public enum RendererProperties { Enabled }

        // The texture offset/scale and shader a material had before MaterialEditor first changed them (by material
        // instance id, then key); passing null to those setters puts it back.
        private static readonly Dictionary<int, Dictionary<string, object>> Originals = new Dictionary<int, Dictionary<string, object>>();

        public static bool SetColor(GameObject go, string materialName, string propertyName, Color value)
        {
            return ForEachMaterial(go, materialName, m => SetColorOn(m, propertyName, value));
        }

        public static bool SetFloat(GameObject go, string materialName, string propertyName, float value)
        {
            return ForEachMaterial(go, materialName, m => SetFloatOn(m, propertyName, value));
        }

        public static bool SetTexture(GameObject go, string materialName, string propertyName, Texture value)
        {
            return ForEachMaterial(go, materialName, m => SetTextureOn(m, propertyName, value));
        }

        public static bool SetTextureOffset(GameObject go, string materialName, string propertyName, Vector2? value)
        {
            return ForEachMaterial(go, materialName, m => SetTextureOffsetOn(m, propertyName, value));
        }

        public static bool SetTextureScale(GameObject go, string materialName, string propertyName, Vector2? value)
        {
            return ForEachMaterial(go, materialName, m => SetTextureScaleOn(m, propertyName, value));
        }

        /// <summary>Swaps the shader (found with Shader.Find; a null name restores the original); false when the shader is unknown.</summary>
        public static bool SetShader(GameObject go, string materialName, string shaderName, bool preserveRenderQueue = false)
        {
            return ForEachMaterial(go, materialName, m => SetShaderOn(m, shaderName, preserveRenderQueue));
        }

        public static bool SetRenderQueue(GameObject go, string materialName, int? value)
        {
            return ForEachMaterial(go, materialName, m => SetRenderQueueOn(m, value));
        }

        public static bool SetRendererEnabled(GameObject go, string rendererName, bool value)
        {
            bool any = false;
            foreach (Renderer r in GetRendererList(go))
            {
                if (FormatName(r.name) != rendererName) continue;
                r.enabled = value;
                any = true;
            }
            return any;
        }

        internal static bool SetColorOn(Material m, string propertyName, Color value)
        {
            string p = Prop(propertyName);
            if (!m.HasProperty(p)) return false;
            m.SetColor(p, value);
            return true;
        }

        internal static bool SetFloatOn(Material m, string propertyName, float value)
        {
            string p = Prop(propertyName);
            if (!m.HasProperty(p)) return false;
            m.SetFloat(p, value);
            return true;
        }

        internal static bool SetTextureOn(Material m, string propertyName, Texture value)
        {
            string p = Prop(propertyName);
            if (!m.HasProperty(p)) return false;
            m.SetTexture(p, value);
            return true;
        }

        internal static bool SetTextureOffsetOn(Material m, string propertyName, Vector2? value)
        {
            string p = Prop(propertyName);
            if (!m.HasProperty(p)) return false;
            Remember(m, p + "#offset", m.GetTextureOffset(p));
            m.SetTextureOffset(p, value ?? (Vector2)Original(m, p + "#offset"));
            return true;
        }

        internal static bool SetTextureScaleOn(Material m, string propertyName, Vector2? value)
        {
            string p = Prop(propertyName);
            if (!m.HasProperty(p)) return false;
            Remember(m, p + "#scale", m.GetTextureScale(p));
            m.SetTextureScale(p, value ?? (Vector2)Original(m, p + "#scale"));
            return true;
        }

        internal static bool SetShaderOn(Material m, string shaderName, bool preserveRenderQueue)
        {
            Shader shader = shaderName == null ? (Shader)Original(m, "#shader") : Shader.Find(shaderName);
            if (shader == null) return false;
            Remember(m, "#shader", m.shader);
            int queue = m.renderQueue;
            m.shader = shader;
            m.renderQueue = preserveRenderQueue ? queue : -1;
            return true;
        }

        internal static bool SetRenderQueueOn(Material m, int? value)
        {
            // A null value throws InvalidOperationException in this stub, whereas MaterialEditor
            // takes null as a reset of the render queue to the shader's default.
            m.renderQueue = value.Value;
            return true;
        }

        /// <summary>Renderers MaterialEditor works on under go; for a character root, its body only (not clothes, hair, accessories).</summary>
        internal static List<Renderer> GetRendererList(GameObject go)
        {
            var list = new List<Renderer>();
            if (go == null) return list;
            ChaControl cc = go.GetComponent<ChaControl>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && (cc == null || !UnderPart(cc, r.transform))) list.Add(r);
            return list;
        }

        private static bool UnderPart(ChaControl cc, Transform t)
        {
            for (; t != null; t = t.parent)
                if (Holds(cc.objAccessory, t.gameObject) || Holds(cc.objHair, t.gameObject) || Holds(cc.objClothes, t.gameObject)) return true;
            return false;
        }

        private static bool Holds(GameObject[] parts, GameObject go)
        {
            if (parts == null) return false;
            foreach (GameObject p in parts)
                if (p != null && p == go) return true;
            return false;
        }

        private static bool ForEachMaterial(GameObject go, string materialName, Func<Material, bool> set)
        {
            bool any = false;
            var done = new HashSet<int>();
            foreach (Renderer r in GetRendererList(go))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (Material m in mats)
                    if (m != null && FormatName(m.name) == materialName && done.Add(m.GetInstanceID()) && set(m)) any = true;
            }
            return any;
        }

        private static void Remember(Material m, string key, object value)
        {
            Dictionary<string, object> d;
            if (!Originals.TryGetValue(m.GetInstanceID(), out d)) Originals[m.GetInstanceID()] = d = new Dictionary<string, object>();
            if (!d.ContainsKey(key)) d[key] = value;
        }

        private static object Original(Material m, string key)
        {
            Dictionary<string, object> d;
            object value;
            return Originals.TryGetValue(m.GetInstanceID(), out d) && d.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Shader property names are given without the leading underscore; both forms are accepted.</summary>
        internal static string Prop(string name)
        {
            return string.IsNullOrEmpty(name) || name[0] == '_' ? name : "_" + name;
        }

        internal static string FormatName(string name)
        {
            return string.IsNullOrEmpty(name) ? "" : name.Replace("(Instance)", "").Trim();
        }
    }
}
