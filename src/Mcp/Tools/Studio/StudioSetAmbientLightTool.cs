/*
 * Exposes a tool that sets Unity's ambient light colour and intensity while Studio is running.
 * Execute passes Apply as a delegate to KKMCPPlugin.RunOnMainThreadSync and wraps the resulting
 * string with MakerContextLike.SuccessResult. Each field is applied on its own, and the summary
 * lists only the fields that were written.
 */
using System;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Set Unity RenderSettings.ambientLight (color) and RenderSettings.ambientIntensity (multiplier).
    /// Both fields optional — omitted ones are left as-is.
    /// </summary>
    internal class StudioSetAmbientLightTool : ITool
    {
        public string Name { get { return "studio_set_ambient_light"; } }
        public string Description
        {
            get
            {
                return "Set Unity RenderSettings.ambientLight and ambientIntensity. Both fields optional — " +
                       "omitted ones stay at their current value. color is [r,g,b] 0..1. Requires Studio mode.";
            }
        }

        /// <summary>
        /// The schema allows three or four colour numbers, and Apply reads at most four, treating
        /// the fourth as alpha.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    {
                        "properties", new JObject
                        {
                            { "color", new JObject
                                {
                                    { "type", "array" },
                                    { "minItems", 3 },
                                    { "maxItems", 4 },
                                    { "items", new JObject { { "type", "number" } } },
                                    { "description", "Ambient light color [r,g,b] (alpha optional, defaults 1)." }
                                }
                            },
                            { "intensity", new JObject
                                {
                                    { "type", "number" },
                                    { "minimum", 0.0 },
                                    { "description", "Ambient intensity multiplier (RenderSettings.ambientIntensity)." }
                                }
                            }
                        }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object becomes an empty one, so with Studio active the call
            // succeeds with the no-fields-changed message instead of failing.
            var args = arguments ?? new JObject();
            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(args), 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(JObject args)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
                throw new Exception("studio_set_ambient_light: Studio is not active.");

            var changed = new System.Collections.Generic.List<string>();

            // A colour that is not an array, or one shorter than three items, is ignored silently
            // rather than rejected. Alpha defaults to 1 when only r, g and b are given.
            var color = args["color"] as JArray;
            if (color != null && color.Count >= 3)
            {
                float r = color[0].Value<float>();
                float g = color[1].Value<float>();
                float b = color[2].Value<float>();
                float a = color.Count >= 4 ? color[3].Value<float>() : 1f;
                RenderSettings.ambientLight = new Color(r, g, b, a);
                // The summary rounds to two decimals and leaves out alpha: [0.5, 0.25, 1] is
                // reported as color=[0.50,0.25,1.00].
                changed.Add("color=[" + r.ToString("F2") + "," + g.ToString("F2") + "," + b.ToString("F2") + "]");
            }

            // An explicit JSON null is treated the same as an omitted intensity and leaves the
            // current value alone.
            if (args["intensity"] != null && args["intensity"].Type != JTokenType.Null)
            {
                float intensity = args["intensity"].Value<float>();
                // No range check happens here; the parsed value is written as is.
                RenderSettings.ambientIntensity = intensity;
                changed.Add("intensity=" + intensity.ToString());
            }

            // changed is empty only when neither field was usable; that returns a distinct message
            // but still goes out as a success result.
            if (changed.Count == 0) return "studio_set_ambient_light: no fields changed.";
            return "Ambient light updated: " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
