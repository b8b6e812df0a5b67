/*
 * Lists the Renderer components under a Studio character object as JSON, with optional filters on
 * name, origin and enabled state. Execute reads and lowercases the optional arguments on the
 * calling thread. It then hands Build to KKMCPPlugin.RunOnMainThreadSync and wraps the returned
 * payload as compact JSON text. Build finds the object in the Studio object dictionary, collects
 * renderers including those on inactive children, and asks ResolveOrigin for each one's label.
 * ResolveOrigin climbs the transform parents and compares each one with the character's accessory
 * and hair objects, and HairSlotName turns hair indexes into labels.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Enumerate the Renderers found under an OCIChar's chaControl.gameObject —
    /// body, hair sets, accessory sets, clothing pieces. Returned <c>rendererName</c>
    /// is the Unity object name of each renderer, which is the value
    /// <c>studio_set_chara_renderer_enabled</c> expects. recursive-enumerates so nested
    /// attach-points are picked up.
    /// </summary>
    internal class StudioListCharaRenderersTool : ITool
    {
        public string Name => "studio_list_chara_renderers";

        public string Description =>
            "Enumerate Renderers under an OCIChar (body / hair / accessory). Returns " +
            "rendererName, enabled, materialCount, and an 'origin' hint (body / " +
            "hair:<slot> / accessory:<slot> / unknown) to disambiguate same-named " +
            "renderers across mods. Optional rendererFilter narrows by substring " +
            "(case-insensitive). Use this to pick which renderer to toggle with " +
            "studio_set_chara_renderer_enabled. Requires Studio mode.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target."
                },
                ["rendererFilter"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional substring filter on renderer name (case-insensitive)."
                },
                ["originFilter"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional origin filter: 'body', 'hair', 'accessory', or empty for all."
                },
                ["includeDisabled"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true, include renderers whose enabled=false. Default true."
                }
            },
            ["required"] = new JArray { "objectId" }
        };

        public JObject Execute(JObject arguments)
        {
            // objectId is the only required key; a missing or JSON-null value fails here, before
            // Build is handed to RunOnMainThreadSync.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_list_chara_renderers: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            // Filters are lowercased once here so Build can compare them with lowercased names. An
            // empty string leaves the filter null, which means no filtering and no echo of the
            // filter in the payload.
            string rendererFilter = null;
            if (arguments["rendererFilter"] != null && arguments["rendererFilter"].Type != JTokenType.Null)
            {
                string rf = arguments["rendererFilter"].Value<string>();
                if (!string.IsNullOrEmpty(rf)) rendererFilter = rf.ToLowerInvariant();
            }
            string originFilter = null;
            if (arguments["originFilter"] != null && arguments["originFilter"].Type != JTokenType.Null)
            {
                string of = arguments["originFilter"].Value<string>();
                // Origin labels from ResolveOrigin are already lowercase, so lowercasing the
                // filter lets 'Hair' match 'hair:back'.
                if (!string.IsNullOrEmpty(of)) originFilter = of.ToLowerInvariant();
            }
            // An absent or null includeDisabled keeps the default true, so disabled renderers are
            // listed unless the caller excludes them.
            bool includeDisabled = true;
            if (arguments["includeDisabled"] != null && arguments["includeDisabled"].Type != JTokenType.Null)
                includeDisabled = arguments["includeDisabled"].Value<bool>();

            // Build runs through RunOnMainThreadSync, with 15000 as the second argument, and its
            // returned payload is what Execute serialises.
            var payload = KKMCPPlugin.RunOnMainThreadSync(
                () => Build(objectId, rendererFilter, originFilter, includeDisabled),
                15000);
            // The payload is serialised without indentation into a single text item inside a
            // one-element content array.
            var content = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            var arr = new JArray();
            arr.Add(content);
            return new JObject { ["content"] = arr };
        }

        private static JObject Build(int objectId, string rendererFilter, string originFilter, bool includeDisabled)
        {
            var studio = Singleton<global::Studio.Studio>.Instance;
            // A missing Studio singleton or object dictionary is reported as Studio not being
            // active.
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            global::Studio.ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
                throw new Exception($"studio_list_chara_renderers: objectId {objectId} not found.");

            // Entries that are not OCIChar are rejected, because only a character supplies the
            // ChaControl whose hair and accessory arrays ResolveOrigin reads.
            var ociChar = oci as global::Studio.OCIChar;
            if (ociChar == null)
                throw new Exception($"studio_list_chara_renderers: objectId {objectId} is not an OCIChar.");
            if (ociChar.charInfo == null || ociChar.charInfo.gameObject == null)
                throw new Exception($"studio_list_chara_renderers: charInfo.gameObject is null.");

            var cc = ociChar.charInfo;
            // The true argument includes renderers on inactive GameObjects, and the search covers
            // the root object itself as well as every nested child.
            var renderers = cc.gameObject.GetComponentsInChildren<Renderer>(true);
            var arr = new JArray();
            int total = 0;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // total counts every non-null renderer before any filter. For example, 40
                // renderers with a name filter matching 6 give totalRenderers 40 and returnedCount
                // 6.
                total++;
                // This reads only the Renderer component's enabled flag, so a renderer on an
                // inactive GameObject can still pass as enabled.
                if (!includeDisabled && !r.enabled) continue;
                string name = r.gameObject.name ?? "";
                // This is a substring match, not a prefix match: filter 'body' keeps 'o_body_a'
                // and any other name containing 'body'.
                if (rendererFilter != null && name.ToLowerInvariant().IndexOf(rendererFilter) < 0) continue;

                string origin = ResolveOrigin(cc, r);
                // Origin filtering is also a substring test, so 'hair' matches every hair:<slot>
                // label, and 'accessory:1' also matches 'accessory:12'.
                if (originFilter != null && origin.IndexOf(originFilter) < 0) continue;

                var item = new JObject
                {
                    ["rendererName"] = name,
                    ["enabled"] = r.enabled,
                    ["origin"] = origin,
                    ["materialCount"] = r.sharedMaterials != null ? r.sharedMaterials.Length : 0
                };
                arr.Add(item);
            }

            var payload = new JObject
            {
                ["objectId"] = objectId,
                ["totalRenderers"] = total,
                ["returnedCount"] = arr.Count
            };
            if (rendererFilter != null) payload["rendererFilter"] = rendererFilter;
            if (originFilter != null) payload["originFilter"] = originFilter;
            // renderers is added last, so the summary fields come first in the serialised JSON;
            // JObject keeps insertion order.
            payload["renderers"] = arr;
            return payload;
        }

        /// <summary>
        /// Walk up the parent chain from the renderer to figure out where it
        /// lives in the ChaControl hierarchy: body, hair-set, or accessory.
        /// Returns one of: "body", "hair:&lt;slot&gt;", "accessory:&lt;slot&gt;", "unknown".
        /// </summary>
        private static string ResolveOrigin(ChaControl cc, Renderer r)
        {
            if (r == null || r.transform == null) return "unknown";
            // Either array may be null, and a null array is simply skipped at every level of the
            // walk.
            var hairs = cc.objHair;
            var accs = cc.objAccessory;

            // The walk starts at the renderer's own transform, so the nearest matching ancestor
            // wins. At each level, accessory objects are checked before hair objects; for example,
            // a match at objAccessory[5] returns 'accessory:5'.
            for (var t = r.transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (accs != null)
                {
                    for (int i = 0; i < accs.Length; i++)
                    {
                        if (go == accs[i]) return $"accessory:{i}";
                    }
                }
                if (hairs != null)
                {
                    for (int i = 0; i < hairs.Length; i++)
                    {
                        if (go == hairs[i]) return $"hair:{HairSlotName(i)}";
                    }
                }
            }
            // No attach-point ancestor — best guess is body.
            string n = r.gameObject.name ?? "";
            // A renderer outside every hair and accessory subtree is labelled body only by its
            // name prefix; any other name falls through to unknown.
            if (n.StartsWith("o_body") || n.StartsWith("o_head") || n.StartsWith("o_eye") ||
                n.StartsWith("o_tang") || n.StartsWith("o_eyelash") || n.StartsWith("o_eyebrow"))
                return "body";
            return "unknown";
        }

        private static string HairSlotName(int idx)
        {
            // Indexes 0 to 3 get fixed labels, and any other index is returned as its number, so 4
            // gives 'hair:4'.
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
