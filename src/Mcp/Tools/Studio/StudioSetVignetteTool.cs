/*
 * Applies a partial update to the Studio vignette effect on the main thread and reports which
 * values it set. Values go to the live VignetteAndChromaticAberration component. Of the four, only
 * enable is also copied to SceneInfo, so intensity, chromaticAberration and blur exist only on the
 * component. Arguments that are absent or JSON null are skipped.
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
    /// Tune the Studio's Vignette effect (周辺減光 / VignetteAndChromaticAberration).
    /// All fields optional.
    /// </summary>
    internal class StudioSetVignetteTool : ITool
    {
        public string Name { get { return "studio_set_vignette"; } }
        public string Description
        {
            get { return "Tune Studio's built-in Vignette (周辺減光). intensity is the darkness at the corners (0..1+); chromaticAberration shifts color channels for a retro-film feel; blur softens the edges. All fields optional. enable mirrors SceneInfo.enableVignette. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["enable"] = new JObject { { "type", "boolean" }, { "description", "Enable / disable vignette. Mirrors SceneInfo.enableVignette." } };
                AddFloat(props, "intensity", "Corner-darkening intensity (UI default ~0.3). 0..1+.");
                AddFloat(props, "chromaticAberration", "Color-fringing strength (RGB channel split). UI default 0.");
                AddFloat(props, "blur", "Edge blur amount. UI default 0.");

                return new JObject
                {
                    { "type", "object" },
                    { "properties", props },
                };
            }
        }

        /// <summary>
        /// Builds a plain number schema with no declared bounds, unlike the bloom tool's fields,
        /// which carry a minimum of 0.
        /// </summary>
        private static void AddFloat(JObject props, string name, string desc)
        {
            props[name] = new JObject { { "type", "number" }, { "description", desc } };
        }

        public JObject Execute(JObject arguments)
        {
            // Null arguments become an empty object, which yields the no-fields-changed reply.
            string text = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(arguments ?? new JObject()); }, 10000);
            return MakerContextLike.SuccessResult(text);
        }

        private static string Apply(JObject args)
        {
            VignetteAndChromaticAberration ve = SceneEffectsContext.ResolveVignette("studio_set_vignette");
            // Used only for enableVignette below; when it is null, enable still changes the
            // component.
            SSceneInfo info = SStudio.Instance.sceneInfo;
            List<string> changed = new List<string>();

            // Same omission rule as the other setters: a missing key or an explicit JSON null
            // leaves the value as it is.
            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool enable = args["enable"].Value<bool>();
                ve.enabled = enable;
                if (info != null) info.enableVignette = enable;
                changed.Add("enable=" + enable);
            }
            if (args["intensity"] != null && args["intensity"].Type != JTokenType.Null)
            {
                float v = args["intensity"].Value<float>();
                ve.intensity = v;
                changed.Add("intensity=" + v);
            }
            if (args["chromaticAberration"] != null && args["chromaticAberration"].Type != JTokenType.Null)
            {
                float v = args["chromaticAberration"].Value<float>();
                ve.chromaticAberration = v;
                changed.Add("chromaticAberration=" + v);
            }
            if (args["blur"] != null && args["blur"].Type != JTokenType.Null)
            {
                float v = args["blur"].Value<float>();
                ve.blur = v;
                changed.Add("blur=" + v);
            }

            // For example, {"enable":false,"blur":0.5} gives "Vignette updated: enable=False,
            // blur=0.5.", since a bool concatenates as True or False.
            if (changed.Count == 0) return "studio_set_vignette: no fields changed.";
            return "Vignette updated: " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
