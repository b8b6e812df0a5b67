/*
 * Exposes a tool that adjusts the SunShafts image effect used by Studio, from optional JSON
 * arguments. Execute runs Apply on the main thread and wraps its text in a success result. Apply
 * resolves the SunShafts component and writes each scalar it was given straight to its typed
 * field. It builds sunColor and sunThreshold from arrays of 3 or 4 numbers and copies enable into
 * the scene info. Each write adds an entry to a log, and the joined log is the reply.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Toggles + tunes the Sun Shafts post effect. Requires Studio mode.
    /// </summary>
    internal class StudioSetSunShaftsTool : ITool
    {
        public string Name { get { return "studio_set_sunshafts"; } }
        public string Description
        {
            get
            {
                return "Tune Studio's built-in Sun Shafts (god-rays). " +
                       "intensity is the shaft brightness; sunColor tints the rays; " +
                       "sunThreshold controls the brightness above which pixels emit shafts; " +
                       "blurRadius / maxRadius control spread. All fields optional. " +
                       "enable mirrors SceneInfo.enableSunShafts. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                var enableProp = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Enable / disable sun shafts. Mirrors SceneInfo.enableSunShafts.",
                };
                props["enable"] = enableProp;
                AddFloat(props, "intensity", "Shaft intensity (SunShafts.sunShaftIntensity). UI default ~1.0.");
                AddFloat(props, "blurRadius", "Per-iteration blur radius. UI default ~2.5.");
                AddFloat(props, "maxRadius", "Max sampling radius. UI default ~0.75.");
                // The schema limits the colour arrays to 3 or 4 numbers. Apply reads the first
                // three plus an optional fourth and ignores any further items.
                AddColor(props, "sunColor", "Shaft tint [r,g,b] (alpha optional, 0..1).");
                AddColor(props, "sunThreshold", "Brightness threshold [r,g,b] above which pixels emit shafts.");
                schema["properties"] = props;
                return schema;
            }
        }

        private static void AddFloat(JObject props, string name, string desc)
        {
            var prop = new JObject
            {
                ["type"] = "number",
                ["description"] = desc,
            };
            props[name] = prop;
        }

        private static void AddColor(JObject props, string name, string desc)
        {
            var prop = new JObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 4,
                ["items"] = new JObject { ["type"] = "number" },
                ["description"] = desc,
            };
            props[name] = prop;
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object becomes an empty one, so nothing is written and Apply
            // returns its "no fields changed" message.
            var result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(arguments ?? new JObject()), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(JObject args)
        {
            SunShafts sun = SceneEffectsContext.ResolveSunShafts("studio_set_sunshafts");

            // sceneInfo may be null; it is only used for the enable mirror, which checks for null
            // first.
            var studioInfo = Singleton<global::Studio.Studio>.Instance.sceneInfo;
            var log = new System.Collections.Generic.List<string>();

            // enable is the only argument that updates both the live component and the scene info;
            // the other arguments touch only the component.
            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool en = args["enable"].Value<bool>();
                sun.enabled = en;
                if (studioInfo != null) studioInfo.enableSunShafts = en;
                log.Add("enable=" + en);
            }
            // Scalars are assigned without range checks, so negative or very large values reach
            // the effect unchanged.
            if (args["intensity"] != null && args["intensity"].Type != JTokenType.Null)
            {
                float v = args["intensity"].Value<float>();
                sun.sunShaftIntensity = v;
                log.Add("intensity=" + v);
            }
            if (args["blurRadius"] != null && args["blurRadius"].Type != JTokenType.Null)
            {
                float v = args["blurRadius"].Value<float>();
                sun.sunShaftBlurRadius = v;
                log.Add("blurRadius=" + v);
            }
            if (args["maxRadius"] != null && args["maxRadius"].Type != JTokenType.Null)
            {
                float v = args["maxRadius"].Value<float>();
                sun.maxRadius = v;
                log.Add("maxRadius=" + v);
            }

            // The "as JArray" cast gives null for an absent key, a JSON null or a non-array value,
            // so those are skipped without error. Arrays with fewer than three items are skipped
            // too.
            JArray colArr = args["sunColor"] as JArray;
            if (colArr != null && colArr.Count >= 3)
            {
                float r = colArr[0].Value<float>();
                float g = colArr[1].Value<float>();
                float b = colArr[2].Value<float>();
                // For example, [1, 0.8, 0.5] gives Color(1, 0.8, 0.5, 1) and logs
                // "sunColor=[1.00,0.80,0.50]". The alpha is set but never logged.
                float a = colArr.Count >= 4 ? colArr[3].Value<float>() : 1f;
                sun.sunColor = new Color(r, g, b, a);
                log.Add("sunColor=[" + r.ToString("F2") + "," + g.ToString("F2") + "," + b.ToString("F2") + "]");
            }
            // The threshold is parsed the same way as the colour, with alpha defaulting to 1 when
            // only three numbers are given.
            JArray thArr = args["sunThreshold"] as JArray;
            if (thArr != null && thArr.Count >= 3)
            {
                float r = thArr[0].Value<float>();
                float g = thArr[1].Value<float>();
                float b = thArr[2].Value<float>();
                float a = thArr.Count >= 4 ? thArr[3].Value<float>() : 1f;
                sun.sunThreshold = new Color(r, g, b, a);
                log.Add("sunThreshold=[" + r.ToString("F2") + "," + g.ToString("F2") + "," + b.ToString("F2") + "]");
            }

            // This message also covers calls whose only arguments were colour arrays that were
            // malformed or too short.
            if (log.Count == 0) return "studio_set_sunshafts: no fields changed.";
            return "SunShafts updated: " + string.Join(", ", log.ToArray()) + ".";
        }
    }
}
