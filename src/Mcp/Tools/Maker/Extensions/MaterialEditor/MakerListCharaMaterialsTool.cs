/*
 * Lists the materials on the current Maker character so the setter tools can be given a valid
 * material name and origin. Execute lowercases the optional filters, then runs Build on the main
 * thread and wraps the resulting JObject with MakerContext.TextResult. Build scans every Renderer
 * below the character and gets each renderer's origin label from MakerRendererResolver. It strips
 * Unity instance suffixes from material names, drops repeated rows and probes a fixed list of
 * shader properties on each material. ResolveOrigin and HairSlotName in this class hold their own
 * labelling: the nearest accessory or hair ancestor first, then known body mesh prefixes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Walks every Renderer under the active Maker character's gameObject and reports
    /// the unique sharedMaterials it finds, so the bridge surface shows clients what
    /// `maker_set_chara_material*` expect for materialName.
    /// </summary>
    internal class MakerListCharaMaterialsTool : ITool
    {
        /// <summary>
        /// Each material is probed for these names with HasProperty, and only the names it has are
        /// reported under commonProps, in this array's order. Adding a name here widens the probe
        /// but writes nothing.
        /// </summary>
        private static readonly string[] _commonProps =
        {
            "_Color", "_MainColor", "_MainColor2", "_MainColor3", "_SpecColor", "_EmissionColor", "_Cutoff",
            "_overcolor1", "_overcolor2", "_overcolor3", "_Color2", "_Color3", "_ShadowColor", "_LineColor",
            "_RimColor", "_RimPower", "_BumpScale", "_NormalMapScale", "_DetailPower", "_DetailNormalMapScale",
            "_specular", "_smoothness", "_Metallic", "_Glossiness"
        };

        public string Name { get { return "maker_list_chara_materials"; } }

        public string Description
        {
            get { return "Enumerate Renderers + materials under the active Maker character so callers of maker_set_chara_material* have valid (materialName) strings to pass. Returns an 'origin' hint (body / hair:<slot> / accessory:<slot>) per renderer to disambiguate same-named entries across mods. Optional nameFilter narrows by material name substring (case-insensitive). Requires Maker mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                        {
                            { "nameFilter", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Optional substring filter on material name (case-insensitive)." }
                                }
                            },
                            { "originFilter", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Optional origin filter: 'body', 'hair', 'accessory', or empty for all." }
                                }
                            }
                        }
                    },
                    { "required", new JArray() }
                };
            }
        }

        /// <summary>
        /// An absent, JSON-null or empty filter stays null, which means no filtering. A non-empty
        /// filter is lowercased here so Build can compare it with lowercased names; for example,
        /// nameFilter "Body" becomes "body" and matches material "cf_m_body".
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            string nameFilter = null;
            string originFilter = null;
            if (arguments != null)
            {
                if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
                {
                    string nf = arguments["nameFilter"].Value<string>();
                    if (!string.IsNullOrEmpty(nf)) nameFilter = nf.ToLowerInvariant();
                }
                if (arguments["originFilter"] != null && arguments["originFilter"].Type != JTokenType.Null)
                {
                    string of = arguments["originFilter"].Value<string>();
                    if (!string.IsNullOrEmpty(of)) originFilter = of.ToLowerInvariant();
                }
            }

            // Build reads Unity objects, so it runs through RunOnMainThreadSync with a 15000 ms
            // timeout, and the lambda captures the two filters.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(
                () => Build(nameFilter, originFilter),
                timeoutMs: 15000);
            return MakerContext.TextResult(result);
        }

        private static JObject Build(string nameFilter, string originFilter)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new System.Exception("maker_list_chara_materials: ChaControl.gameObject is null.");

            // HashSet keyed on materialName + "@" + renderer so identical materials
            // on different meshes still surface as separate rows (with their own
            // origin tag).
            var seen = new HashSet<string>();
            JArray renderers = new JArray();
            int totalMaterials = 0;
            int returnedMaterials = 0;

            // With includeInactive true, renderers on disabled objects are also returned. The full
            // array length later becomes totalRenderers, including renderers that are skipped.
            Renderer[] rendArr = cc.gameObject.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer r in rendArr)
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                string origin = MakerRendererResolver.ResolveOrigin(cc, r);
                // The origin filter is a substring test, so "hair" matches "hair:front" and
                // "accessory" matches every accessory slot. Renderers rejected here add nothing to
                // totalMaterials.
                if (originFilter != null && origin.IndexOf(originFilter) < 0) continue;

                JArray arr = new JArray();
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // This count is taken before the name filter and the duplicate check, so
                    // totalMaterials can exceed returnedMaterials.
                    totalMaterials++;
                    // Unity can append " (Instance)" to a material name more than once. The loop
                    // below strips every trailing copy, so "cf_m_hair (Instance) (Instance)" is
                    // reported as "cf_m_hair".
                    string name = m.name ?? "";
                    while (name.EndsWith(" (Instance)")) name = name.Substring(0, name.Length - " (Instance)".Length);

                    if (nameFilter != null && name.ToLowerInvariant().IndexOf(nameFilter) < 0) continue;

                    // The key also includes the origin, so the same material and renderer name in
                    // two accessory slots still gives two rows. A row is dropped only when all
                    // three parts repeat, for example when one renderer holds the same material in
                    // two slots.
                    string key = name + "@" + r.name + "@" + origin;
                    if (!seen.Add(key)) continue;

                    JObject entry = new JObject();
                    entry["material"] = name;
                    entry["shader"]   = m.shader != null ? m.shader.name : null;

                    // Cheap probe of common Unity Standard / KK properties.
                    JArray probedProps = new JArray();
                    foreach (string p in _commonProps)
                    {
                        if (m.HasProperty(p)) probedProps.Add(p);
                    }
                    if (probedProps.Count > 0) entry["commonProps"] = probedProps;

                    arr.Add(entry);
                    returnedMaterials++;
                }
                // A renderer whose materials were all filtered out or already seen adds no row, so
                // no entry carries an empty materials list.
                if (arr.Count == 0) continue;

                JObject node = new JObject();
                node["renderer"] = r.name ?? "";
                node["origin"]   = origin;
                node["materials"]= arr;
                renderers.Add(node);
            }

            JObject result = new JObject();
            result["totalRenderers"]   = rendArr.Length;
            result["totalMaterials"]   = totalMaterials;
            result["returnedMaterials"]= returnedMaterials;
            if (nameFilter != null)   result["nameFilter"]   = nameFilter;
            if (originFilter != null) result["originFilter"] = originFilter;
            result["renderers"] = renderers;
            return result;
        }

        /// <summary>
        /// Walk up the renderer's ancestor chain until we hit ChaInfo.objAccessory[i] or
        /// objHair[j]; otherwise report "body" for the known body mesh names and
        /// "unknown" for everything else. This disambiguates same-named materials
        /// across mods.
        /// </summary>
        private static string ResolveOrigin(ChaControl cc, Renderer r)
        {
            // The walk starts at the renderer's own transform, and at each level accessories are
            // checked before hair. The closest matching ancestor therefore wins; for example, a
            // renderer below objAccessory[3] yields "accessory:3".
            if (r == null || r.transform == null) return "unknown";
            GameObject[] hairs = cc.objHair;
            GameObject[] accs = cc.objAccessory;

            Transform t = r.transform;
            while (t != null)
            {
                GameObject go = t.gameObject;
                if (accs != null)
                    for (int i = 0; i < accs.Length; i++)
                        if (go == accs[i]) return "accessory:" + i;
                if (hairs != null)
                    for (int i = 0; i < hairs.Length; i++)
                        if (go == hairs[i]) return "hair:" + HairSlotName(i);
                t = t.parent;
            }

            // This is a prefix test, so a renderer named "o_body_a" counts as body. Any other
            // renderer outside the hair and accessory trees falls through to "unknown".
            string rn = r.name ?? "";
            if (rn.StartsWith("o_body") || rn.StartsWith("o_head") || rn.StartsWith("o_eye") ||
                rn.StartsWith("o_tang") || rn.StartsWith("o_eyelash") || rn.StartsWith("o_eyebrow"))
                return "body";

            return "unknown";
        }

        private static string HairSlotName(int idx)
        {
            // Indices 0 to 3 get fixed labels, and any other index falls back to its number, so
            // slot 5 gives "hair:5".
            switch (idx)
            {
                case 0: return "back";
                case 1: return "front";
                case 2: return "side";
                case 3: return "extension";
                default: return idx.ToString();
            }
        }
    }
}
