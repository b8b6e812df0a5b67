/*
 * Lists every renderer under a Studio character with its materials so the set tools can be given
 * exact names, using plain Unity calls. Execute reads and lowercases the two optional filters,
 * then runs Build on the main thread and wraps its JSON as a single MCP text item. Build walks all
 * renderers, including inactive ones, tags each with a body, hair or accessory origin through the
 * Maker resolver, and drops renderers and materials that miss a filter or repeat a seen key.
 * DescribeMaterial reports only those names from two fixed property lists that the material's
 * shader actually has.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Walks every Renderer under an OCIChar and reports its materials (name, shader,
    /// renderQueue, probed properties), so callers of studio_set_chara_material* have valid
    /// materialName / propertyName strings. Plain Unity: works without MaterialEditor.
    /// </summary>
    internal class StudioListCharaMaterialsTool : ITool
    {
        /// <summary>
        /// Colour and float property names probed with HasProperty; only their presence is
        /// reported, never their values.
        /// </summary>
        private static readonly string[] _commonProps =
        {
            "_Color", "_MainColor", "_MainColor2", "_MainColor3", "_SpecColor", "_EmissionColor", "_Cutoff",
            "_overcolor1", "_overcolor2", "_overcolor3", "_Color2", "_Color3", "_ShadowColor", "_LineColor",
            "_RimColor", "_RimPower", "_BumpScale", "_NormalMapScale", "_DetailPower", "_DetailNormalMapScale",
            "_specular", "_smoothness", "_Metallic", "_Glossiness"
        };

        /// <summary>
        /// Texture property names probed the same way; for these the bound texture's name and size
        /// are reported too.
        /// </summary>
        private static readonly string[] _textureProps =
        {
            "_MainTex", "_BumpMap", "_NormalMap", "_DetailMask", "_LineMask", "_AlphaMask", "_ColorMask",
            "_EmissionMap", "_OcclusionMap", "_overtex1", "_overtex2", "_overtex3"
        };

        public string Name => "studio_list_chara_materials";

        public string Description =>
            "Enumerate Renderers + materials under an OCIChar so callers of studio_set_chara_material* " +
            "have valid materialName / propertyName strings. Per material: material, shader, renderQueue, " +
            "commonProps (colour / float properties the material has) and textureProps (texture properties " +
            "with the bound texture's name and size). Each renderer has an 'origin' hint (body / " +
            "hair:<slot> / accessory:<slot> / unknown). Optional nameFilter (material name substring) and " +
            "originFilter, both case-insensitive. Requires Studio mode; does NOT require MaterialEditor.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["nameFilter"] = new JObject { ["type"] = "string", ["description"] = "Optional substring filter on material name (case-insensitive)." },
                ["originFilter"] = new JObject { ["type"] = "string", ["description"] = "Optional origin filter: 'body', 'hair', 'accessory', or empty for all." }
            },
            ["required"] = new JArray { "objectId" }
        };

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null both count as absent; any other token goes
            // to Value<int>, which throws if it cannot convert.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_list_chara_materials: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            // Both filters come back lowercased or null, so Build can compare with a plain IndexOf
            // against lowercased names.
            string nameFilter = ReadFilter(arguments, "nameFilter");
            string originFilter = ReadFilter(arguments, "originFilter");

            // Scene objects are read on the main thread; this call blocks until Build returns its
            // payload.
            var payload = KKMCPPlugin.RunOnMainThreadSync(
                () => Build(objectId, nameFilter, originFilter),
                15000);
            // The payload is serialised compactly and sent as the only entry of the content array.
            var content = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            var arr = new JArray();
            arr.Add(content);
            return new JObject { ["content"] = arr };
        }

        private static string ReadFilter(JObject arguments, string key)
        {
            if (arguments[key] == null || arguments[key].Type == JTokenType.Null) return null;
            string value = arguments[key].Value<string>();
            // An empty string is treated like an absent key, so "" means no filter rather than a
            // filter that matches everything.
            return string.IsNullOrEmpty(value) ? null : value.ToLowerInvariant();
        }

        private static JObject Build(int objectId, string nameFilter, string originFilter)
        {
            GameObject go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_list_chara_materials");
            // cc can be null here; the origin step below then tags every renderer "unknown".
            ChaControl cc = go.GetComponent<ChaControl>();

            // Keyed on material + renderer + origin so one material on several meshes still
            // shows up once per renderer.
            var seen = new HashSet<string>();
            var renderers = new JArray();
            int totalMaterials = 0;
            int returnedMaterials = 0;

            // Passing true includes inactive children, so hidden accessories and hair are listed
            // as well.
            Renderer[] rendArr = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rendArr)
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                // Without a ChaControl no origin can be resolved, so any originFilter other than a
                // substring of "unknown" drops every renderer.
                string origin = cc != null ? MakerRendererResolver.ResolveOrigin(cc, r) : "unknown";
                // Substring match, so "hair" keeps "hair:front" and "accessory" keeps
                // "accessory:3".
                if (originFilter != null && origin.ToLowerInvariant().IndexOf(originFilter) < 0) continue;

                var list = new JArray();
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // Counted before the name filter and the duplicate check but after the origin
                    // filter, so totalMaterials is the number of non-null slots on renderers that
                    // passed the origin filter.
                    totalMaterials++;
                    string name = MaterialEditorReflection.FormatName(m.name);
                    if (nameFilter != null && name.ToLowerInvariant().IndexOf(nameFilter) < 0) continue;
                    // Skips a second slot holding the same material name on a renderer with the
                    // same name and origin, for example one material bound twice in
                    // sharedMaterials.
                    if (!seen.Add(name + "@" + r.name + "@" + origin)) continue;

                    list.Add(DescribeMaterial(name, m));
                    returnedMaterials++;
                }
                // Renderers left with no matching material are left out of the output rather than
                // shown with an empty list.
                if (list.Count == 0) continue;

                renderers.Add(new JObject
                {
                    ["renderer"] = r.name ?? "",
                    ["origin"] = origin,
                    ["enabled"] = r.enabled,
                    ["materials"] = list
                });
            }

            var payload = new JObject
            {
                ["objectId"] = objectId,
                ["totalRenderers"] = rendArr.Length,
                ["totalMaterials"] = totalMaterials,
                ["returnedMaterials"] = returnedMaterials
            };
            if (nameFilter != null) payload["nameFilter"] = nameFilter;
            if (originFilter != null) payload["originFilter"] = originFilter;
            payload["renderers"] = renderers;
            return payload;
        }

        private static JObject DescribeMaterial(string name, Material m)
        {
            var entry = new JObject
            {
                ["material"] = name,
                ["shader"] = m.shader != null ? m.shader.name : null,
                ["renderQueue"] = m.renderQueue
            };

            var common = new JArray();
            foreach (string p in _commonProps)
            {
                if (m.HasProperty(p)) common.Add(p);
            }
            // The key is omitted rather than set to an empty array when no probed property
            // matches.
            if (common.Count > 0) entry["commonProps"] = common;

            var textures = new JArray();
            foreach (string p in _textureProps)
            {
                if (!m.HasProperty(p)) continue;
                Texture tex = m.GetTexture(p);
                var t = new JObject { ["property"] = p };
                // A property that exists but has no texture bound is still listed, with only its
                // property name.
                if (tex != null)
                {
                    t["texture"] = tex.name;
                    t["width"] = tex.width;
                    t["height"] = tex.height;
                }
                textures.Add(t);
            }
            if (textures.Count > 0) entry["textureProps"] = textures;
            return entry;
        }
    }
}
