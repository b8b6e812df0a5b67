/*
 * Lists every Renderer under the active Maker character as JSON, so the caller can choose a target
 * to toggle. Execute reads three optional arguments and lowercases the two text filters once. It
 * then runs Build through KKMCPPlugin.RunOnMainThreadSync, so all Unity object access happens
 * inside that delegate, and wraps the returned JObject with MakerContext.TextResult. Build gathers
 * renderers from the character's GameObject and drops any that fail the enabled, name and origin
 * checks, in that order. It reports the unfiltered count together with the kept entries, and tags
 * each entry with an origin string from MakerRendererResolver.ResolveOrigin.
 */
using System;
using KKMCP.Mcp;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Lists Renderers under the active Maker character, tagged with their origin (body, hair slot, accessory slot).
    /// Useful for picking which sub-mesh to toggle with maker_set_renderer_enabled.
    /// </summary>
    internal class MakerListRenderersTool : ITool
    {
        public string Name { get { return "maker_list_renderers"; } }

        public string Description
        {
            get
            {
                return "Enumerate Renderers under the active Maker character (body / hair / accessory slots). " +
                    "Returns rendererName, enabled, materialCount, and an 'origin' hint (body / hair:<slot> / accessory:<slot> / unknown) to disambiguate same-named renderers across mods. " +
                    "Optional rendererFilter narrows by substring (case-insensitive). " +
                    "Use this to pick which renderer to toggle with maker_set_renderer_enabled. " +
                    "Requires Maker mode.";
            }
        }

        /// <summary>
        /// Every property is optional, so the required array is left empty; Execute supplies a
        /// default for each missing key.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["rendererFilter"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional substring filter on renderer name (case-insensitive).",
                };
                props["originFilter"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional origin filter: 'body', 'hair', 'accessory', or empty for all.",
                };
                props["includeDisabled"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true, include renderers whose enabled=false. Default true.",
                };
                schema["properties"] = props;
                schema["required"] = new JArray();
                return schema;
            }
        }

        /// <summary>
        /// A null arguments object, an absent key and an explicit JSON null all mean the default:
        /// no name filter, no origin filter, and disabled renderers included.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            string filter = null;
            string originFilter = null;
            var includeDisabled = true;
            if (arguments != null)
            {
                // An empty string counts as no filter, so rendererFilter "" returns the same list
                // as omitting it.
                if (arguments["rendererFilter"] != null && arguments["rendererFilter"].Type != JTokenType.Null)
                {
                    var f = arguments["rendererFilter"].Value<string>();
                    // The filter is lowercased once here, and Build lowercases each renderer name
                    // before its IndexOf test, so "HAIR" matches a renderer named "Sample_Hair01".
                    if (!string.IsNullOrEmpty(f)) filter = f.ToLowerInvariant();
                }
                if (arguments["originFilter"] != null && arguments["originFilter"].Type != JTokenType.Null)
                {
                    var of = arguments["originFilter"].Value<string>();
                    // The origin filter is lowercased, but Build compares it against the
                    // resolver's string unchanged. It therefore matches only where that string
                    // holds the same lowercase text.
                    if (!string.IsNullOrEmpty(of)) originFilter = of.ToLowerInvariant();
                }
                if (arguments["includeDisabled"] != null && arguments["includeDisabled"].Type != JTokenType.Null)
                    includeDisabled = arguments["includeDisabled"].Value<bool>();
            }

            // Build reads Unity objects, so it runs inside the delegate given to
            // RunOnMainThreadSync, with 15000 passed alongside, and not directly on the thread
            // that called Execute.
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync<JObject>(() => Build(filter, originFilter, includeDisabled), 15000));
        }

        /// <summary>
        /// Throws if RequireChaCtrl fails or the character's GameObject is null. Otherwise it
        /// returns totalRenderers, returnedCount, whichever filters were set, and the renderers
        /// array.
        /// </summary>
        private static JObject Build(string rendererFilter, string originFilter, bool includeDisabled)
        {
            var cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new Exception("maker_list_renderers: ChaControl.gameObject is null.");

            // includeInactive: true also collects renderers on inactive child GameObjects. In
            // Unity a renderer's enabled flag is independent of its object being active, so such a
            // renderer can still report enabled=true.
            var renderers = cc.gameObject.GetComponentsInChildren<Renderer>(includeInactive: true);

            var arr = new JArray();
            var total = 0;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // total counts every non-null renderer before any filter, so totalRenderers minus
                // returnedCount is how many the filters removed. For example, 40 found with 12
                // disabled and includeDisabled=false gives totalRenderers 40 and returnedCount 28.
                total++;
                if (!includeDisabled && !r.enabled) continue;
                var name = r.name ?? "";
                // ResolveOrigin is only called for renderers that have already passed the enabled
                // and name checks.
                if (rendererFilter != null && name.ToLowerInvariant().IndexOf(rendererFilter) < 0) continue;
                var origin = MakerRendererResolver.ResolveOrigin(cc, r);
                // This is a substring test, so originFilter "hair" keeps any origin containing
                // that text, such as a hair:<slot> value, and not just an exact "hair".
                if (originFilter != null && origin.IndexOf(originFilter) < 0) continue;

                var entry = new JObject();
                entry["rendererName"] = name;
                entry["enabled"] = r.enabled;
                entry["origin"] = origin;
                // sharedMaterials is read rather than materials, which in Unity would create
                // per-renderer material copies. A null array reports 0.
                entry["materialCount"] = r.sharedMaterials != null ? r.sharedMaterials.Length : 0;
                arr.Add(entry);
            }

            var result = new JObject();
            result["totalRenderers"] = total;
            result["returnedCount"] = arr.Count;
            // Filters are echoed in their lowercased form, and only when they were set.
            if (rendererFilter != null) result["rendererFilter"] = rendererFilter;
            if (originFilter != null) result["originFilter"] = originFilter;
            result["renderers"] = arr;
            return result;
        }

        private static string ResolveOrigin(ChaControl cc, Renderer r)
        {
            if (r == null || r.transform == null) return "unknown";
            var hairs = cc.objHair;
            var accs = cc.objAccessory;
            for (var t = r.transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (accs != null)
                    for (var i = 0; i < accs.Length; i++)
                        if (go == accs[i]) return "accessory:" + i;
                if (hairs != null)
                    for (var i = 0; i < hairs.Length; i++)
                        if (go == hairs[i]) return "hair:" + HairSlotName(i);
            }
            // Body / head subtree typically named "o_*" in the chara prefab. Falling back to name match only when no transform
            // root matched, so we don't accidentally tag e.g. an accessory child also called "o_body" by another mod.
            var rname = r.name ?? "";
            if (rname.StartsWith("o_body") || rname.StartsWith("o_head") || rname.StartsWith("o_eye") ||
                rname.StartsWith("o_tang") || rname.StartsWith("o_eyelash") || rname.StartsWith("o_eyebrow"))
                return "body";
            return "unknown";
        }

        private static string HairSlotName(int idx)
        {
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
