/*
 * Applies a partial update to the Studio bloom effect on the main thread and reports which values
 * it set. Each of the four arguments is written to the live BloomAndFlares component, so the
 * change shows at once. It is also written to the scene's SceneInfo when one exists. An argument
 * that is absent or explicitly JSON null is skipped, and the returned text lists only the fields
 * actually applied.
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
    /// Tune Studio's BloomAndFlares post-processing. All fields optional.
    /// Mirrors the four Studio UI sliders (enable / Intensity / Threshold / Blur).
    /// </summary>
    internal class StudioSetBloomTool : ITool
    {
        public string Name { get { return "studio_set_bloom"; } }
        public string Description
        {
            get { return "Tune Studio's built-in Bloom. All fields optional — omitted ones stay at their current value. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["enable"]    = new JObject { { "type", "boolean" }, { "description", "Enable / disable bloom. Mirrors SceneInfo.enableBloom." } };
                props["intensity"] = new JObject { { "type", "number" }, { "minimum", 0d }, { "description", "Bloom intensity. Studio UI default 0.6." } };
                props["threshold"] = new JObject { { "type", "number" }, { "minimum", 0d }, { "description", "Brightness threshold above which bloom kicks in. Studio UI default 0.7." } };
                props["blur"]      = new JObject { { "type", "number" }, { "minimum", 0d }, { "description", "Bloom blur spread (BloomAndFlares.sepBlurSpread / SceneInfo.bloomBlur). Studio UI default 2.5." } };

                return new JObject
                {
                    { "type", "object" },
                    { "properties", props },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object becomes an empty one, so a call with no arguments still
            // reaches Apply and returns the no-fields-changed message.
            string text = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(arguments ?? new JObject()); }, 10000);
            return MakerContextLike.SuccessResult(text);
        }

        private static string Apply(JObject args)
        {
            BloomAndFlares bloom = SceneEffectsContext.ResolveBloom("studio_set_bloom");
            // sceneInfo may be null; in that case only the live component changes and every info
            // write below is skipped.
            SSceneInfo info = SStudio.Instance.sceneInfo;
            List<string> changed = new List<string>();

            // Both checks are needed: a missing key gives a null token, while an explicit JSON
            // null gives a token of type Null. Either one leaves the field untouched.
            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool enable = args["enable"].Value<bool>();
                bloom.enabled = enable;
                if (info != null) info.enableBloom = enable;
                changed.Add("enable=" + enable);
            }
            if (args["intensity"] != null && args["intensity"].Type != JTokenType.Null)
            {
                float v = args["intensity"].Value<float>();
                bloom.bloomIntensity = v;
                if (info != null) info.bloomIntensity = v;
                changed.Add("intensity=" + v);
            }
            if (args["threshold"] != null && args["threshold"].Type != JTokenType.Null)
            {
                float v = args["threshold"].Value<float>();
                bloom.bloomThreshold = v;
                if (info != null) info.bloomThreshold = v;
                changed.Add("threshold=" + v);
            }
            if (args["blur"] != null && args["blur"].Type != JTokenType.Null)
            {
                float v = args["blur"].Value<float>();
                // The blur argument maps to sepBlurSpread on the component but to bloomBlur on
                // SceneInfo.
                bloom.sepBlurSpread = v;
                if (info != null) info.bloomBlur = v;
                changed.Add("blur=" + v);
            }

            // For example, {"blur":2.5,"intensity":0.6} returns "Bloom updated: intensity=0.6,
            // blur=2.5.". Entries follow the fixed order of the checks above, not the order of the
            // JSON keys.
            if (changed.Count == 0) return "studio_set_bloom: no fields changed.";
            return "Bloom updated: " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
