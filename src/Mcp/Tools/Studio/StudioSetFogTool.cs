/*
 * Applies a partial update to Studio's fog on the main thread and reports which values it set.
 * Enable, height and start distance go to the live GlobalFog component and, when present, to
 * SceneInfo. The colour instead goes to Unity's RenderSettings.fogColor and to SceneInfo.
 * Arguments that are absent or JSON null are skipped, and the returned text lists only what was
 * applied.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using SSceneInfo = global::Studio.SceneInfo;
using SStudio = global::Studio.Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Tune Studio's GlobalFog (the full-screen depth fog). All fields optional.
    /// Mirrors the 4 Studio UI sliders (enable / R,G,B,A / Height / Start Distance).
    /// </summary>
    internal class StudioSetFogTool : ITool
    {
        public string Name { get { return "studio_set_fog"; } }
        public string Description
        {
            get { return "Tune Studio's built-in Fog. All fields optional — omitted ones stay at their current value. color is [r,g,b,a] 0..1 and writes to Unity RenderSettings.fogColor. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                // minItems 3 and maxItems 4 match Apply, which needs three channels and treats a
                // fourth as alpha.
                JObject colorSchema = new JObject
                {
                    { "type", "array" }, { "minItems", 3 }, { "maxItems", 4 },
                    { "items", new JObject { { "type", "number" } } },
                    { "description", "Fog color [r,g,b,a] 0..1. Writes RenderSettings.fogColor and SceneInfo.fogColor." },
                };
                JObject props = new JObject();
                props["enable"]        = new JObject { { "type", "boolean" }, { "description", "Enable / disable fog. Mirrors SceneInfo.enableFog." } };
                props["color"]         = colorSchema;
                props["height"]        = new JObject { { "type", "number" }, { "description", "Fog height (world units). Studio UI default 0." } };
                props["startDistance"] = new JObject { { "type", "number" }, { "minimum", 0d }, { "description", "Distance from camera at which fog begins. Studio UI default 0." } };

                return new JObject
                {
                    { "type", "object" },
                    { "properties", props },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Missing arguments are replaced by an empty object, so Apply always has something to
            // index.
            string text = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(arguments ?? new JObject()); }, 10000);
            return MakerContextLike.SuccessResult(text);
        }

        private static string Apply(JObject args)
        {
            GlobalFog fog = SceneEffectsContext.ResolveFog("studio_set_fog");
            SSceneInfo info = SStudio.Instance.sceneInfo;
            List<string> changed = new List<string>();

            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool enable = args["enable"].Value<bool>();
                fog.enabled = enable;
                if (info != null) info.enableFog = enable;
                changed.Add("enable=" + enable);
            }
            // Unlike the other fields, there is no explicit null check here. The as-cast yields
            // null for a missing key, a JSON null or any non-array value, and the block is then
            // skipped.
            JArray colorArr = args["color"] as JArray;
            // A one- or two-element array is ignored silently, and elements past the fourth are
            // never read.
            if (colorArr != null && colorArr.Count >= 3)
            {
                float r = colorArr[0].Value<float>();
                float g = colorArr[1].Value<float>();
                float b = colorArr[2].Value<float>();
                // Alpha defaults to fully opaque, so [1,0,0] becomes Color(1,0,0,1).
                float a = colorArr.Count >= 4 ? colorArr[3].Value<float>() : 1f;
                Color c = new Color(r, g, b, a);
                RenderSettings.fogColor = c;
                if (info != null) info.fogColor = c;
                // The report shows only r, g and b to two decimals. For example, [0.5,0.25,1,0.3]
                // is listed as color=[0.50,0.25,1.00]; alpha is applied but not echoed.
                changed.Add("color=[" + r.ToString("F2") + "," + g.ToString("F2") + "," + b.ToString("F2") + "]");
            }
            if (args["height"] != null && args["height"].Type != JTokenType.Null)
            {
                float v = args["height"].Value<float>();
                fog.height = v;
                // Height maps to fogHeight on SceneInfo, and startDistance below maps to
                // fogStartDistance.
                if (info != null) info.fogHeight = v;
                changed.Add("height=" + v);
            }
            if (args["startDistance"] != null && args["startDistance"].Type != JTokenType.Null)
            {
                float v = args["startDistance"].Value<float>();
                fog.startDistance = v;
                if (info != null) info.fogStartDistance = v;
                changed.Add("startDistance=" + v);
            }

            // With no usable field, including a too-short color array, the reply is the
            // no-fields-changed message rather than an error.
            if (changed.Count == 0) return "studio_set_fog: no fields changed.";
            return "Fog updated: " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
