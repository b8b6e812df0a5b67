/*
 * Exposes a tool that sets the Studio background colour in two places: the scene's SceneInfo
 * through EnvironmentReflection.SetBackgroundColor, and the main camera's backgroundColor. Execute
 * parses and checks the colour on the calling thread, then passes only the built Color into Apply
 * through KKMCPPlugin.RunOnMainThreadSync. The summary string is wrapped with
 * MakerContextLike.SuccessResult.
 */
using System;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Set Studio's background color via SceneInfo.bgColor. Mirrors to
    /// Camera.main.backgroundColor.
    /// </summary>
    internal class StudioSetBackgroundTool : ITool
    {
        public string Name { get { return "studio_set_background"; } }
        public string Description
        {
            get
            {
                return "Set Studio's background color. color is [r,g,b] 0..1. Mirrors SceneInfo and " +
                       "applies to Camera.main.backgroundColor. Requires Studio mode.";
            }
        }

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
                                    { "description", "Background color [r,g,b] (alpha optional, defaults 1)." }
                                }
                            }
                        }
                    },
                    { "required", new JArray { "color" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // The input is checked before anything is dispatched: a missing, non-array or
            // too-short color throws here, and items past the fourth are ignored.
            var ja = arguments == null ? null : arguments["color"] as JArray;
            if (ja == null || ja.Count < 3)
                throw new Exception("studio_set_background: color [r,g,b] is required.");

            float r = ja[0].Value<float>();
            float g = ja[1].Value<float>();
            float b = ja[2].Value<float>();
            // Alpha defaults to 1 when only three numbers are given, so [0,0,0] gives opaque
            // black.
            float a = ja.Count >= 4 ? ja[3].Value<float>() : 1f;

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(new Color(r, g, b, a)), 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(Color c)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
                throw new Exception("studio_set_background: Studio is not active.");

            SceneInfo info = Singleton<global::Studio.Studio>.Instance.sceneInfo;
            EnvironmentReflection.SetBackgroundColor(info, c);

            // With no Camera.main the camera step is skipped, but the scene info is still written
            // and the call still reports success.
            Camera cam = Camera.main;
            if (cam != null) cam.backgroundColor = c;

            // Reports r, g and b to two decimals and leaves out alpha.
            return "Background color set to [" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," +
                   c.b.ToString("F2") + "].";
        }
    }
}
