/*
 * Finds the live post-process components that Studio renders with, and lets a tool tune depth of
 * field through them. SceneEffectsContext hands out each effect by type through one generic
 * lookup. AmplifyOcclusion is handled separately because its type is found by name at runtime
 * through reflection. StudioSetDofTool.Execute hands Apply to KKMCPPlugin.RunOnMainThreadSync.
 * Apply resolves the DepthOfField component, writes each supplied field to both that component and
 * Studio's sceneInfo, and returns the summary string that becomes the tool result. The only state
 * kept between calls is the cached AmplifyOcclusion type.
 */
using System;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace KKMCP.Mcp.Tools.Studio
{
    // Shared runtime resolution for Studio post-process effects (DOF, Bloom, Fog, Vignette,
    // SunShafts, AmplifyOcclusion). The component is looked up on the main camera first; if it
    // is not there we fall back to searching every component of the target type via
    // Resources.FindObjectsOfTypeAll.
    internal static class SceneEffectsContext
    {
        /// <summary>
        /// Null until a lookup succeeds; after that it is reused by every later read of
        /// AmplifyOcclusionType.
        /// </summary>
        private static Type _amplifyOcclusionType;

        /// <summary>
        /// Each typed wrapper forwards toolName so that a failure message names the calling tool,
        /// and each follows Resolve's order: main camera first, then the object-wide search.
        /// </summary>
        public static DepthOfField ResolveDof(string toolName)
        {
            return Resolve<DepthOfField>(toolName);
        }

        public static BloomAndFlares ResolveBloom(string toolName)
        {
            return Resolve<BloomAndFlares>(toolName);
        }

        public static GlobalFog ResolveFog(string toolName)
        {
            return Resolve<GlobalFog>(toolName);
        }

        public static VignetteAndChromaticAberration ResolveVignette(string toolName)
        {
            return Resolve<VignetteAndChromaticAberration>(toolName);
        }

        public static SunShafts ResolveSunShafts(string toolName)
        {
            return Resolve<SunShafts>(toolName);
        }

        public static Type AmplifyOcclusionType
        {
            get
            {
                // Only a hit is cached: the AmplifyOcclusion assembly may not be loaded yet on
                // an early call, and caching that null would mask the component once it shows up.
                if (_amplifyOcclusionType != null) return _amplifyOcclusionType;
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                // Each assembly is asked for AmplifyOcclusionEffect first and AmplifyOcclusionBase
                // second, and the first assembly in the returned order that has either name wins.
                // GetType is called with throwOnError false, and the empty catch lets the loop
                // move on to the next assembly if one still throws.
                foreach (var asm in asms)
                {
                    try
                    {
                        var t = asm.GetType("AmplifyOcclusionEffect", false)
                                ?? asm.GetType("AmplifyOcclusionBase", false);
                        if (t != null)
                        {
                            _amplifyOcclusionType = t;
                            return t;
                        }
                    }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Unlike Resolve, this does not check Studio.Instance. It uses the non-generic
        /// GetComponent and FindObjectsOfTypeAll with the reflected Type, so it can only return a
        /// plain Component.
        /// </summary>
        public static Component ResolveAmplifyOcclusion(string toolName)
        {
            var ty = AmplifyOcclusionType;
            if (ty == null)
                throw new Exception(toolName + ": AmplifyOcclusion assembly not loaded — SSAO unsupported on this build.");

            var cam = Camera.main;
            if (cam != null)
            {
                var c = cam.GetComponent(ty);
                if (c != null) return c;
            }

            // Fallback: prefer an instance in a valid scene; otherwise fall back to any hit.
            var all = Resources.FindObjectsOfTypeAll(ty);
            Component first = null;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i] as Component;
                if (c == null) continue;
                if (first == null) first = c;
                // FindObjectsOfTypeAll also returns objects outside any loaded scene, such as
                // prefab assets, whose scene is not valid. Those are kept only as the fallback in
                // first.
                if (c.gameObject != null && c.gameObject.scene.IsValid()) return c;
            }
            if (first != null) return first;
            throw new Exception(toolName + ": AmplifyOcclusion component not found on Camera.main.");
        }

        private static T Resolve<T>(string toolName) where T : Behaviour
        {
            // Checked before any lookup, so calling a Studio tool outside Studio fails here even
            // if the main camera carries a matching component.
            if (global::Studio.Studio.Instance == null)
                throw new Exception(toolName + ": Studio is not active.");

            var cam = Camera.main;
            if (cam != null)
            {
                var c = cam.GetComponent<T>();
                if (c != null) return c;
            }

            // This uses the same choice as ResolveAmplifyOcclusion. With results [asset,
            // sceneInstance], the loop remembers the asset in first but returns the scene
            // instance; with only [asset], it returns the asset after the loop.
            var all = Resources.FindObjectsOfTypeAll<T>();
            T first = null;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null) continue;
                if (first == null) first = c;
                if (c.gameObject != null && c.gameObject.scene.IsValid()) return c;
            }
            if (first != null) return first;
            // Reached only when Camera.main has no T and the search returned no non-null
            // component.
            throw new Exception(toolName + ": " + typeof(T).Name + " component not found (checked Camera.main + Resources.FindObjectsOfTypeAll). Studio's post-process components may not be wired up yet.");
        }
    }

    /// <summary>
    /// Description placeholder.
    /// </summary>
    internal class StudioSetDofTool : ITool
    {
        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Name { get { return "studio_set_dof"; } }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Description
        {
            get { return "Tune Studio's built-in Depth of Field. All fields optional — omitted ones stay at their current value. Requires Studio mode."; }
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["enable"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Enable / disable DOF. Mirrors SceneInfo.enableDepth."
                };
                props["aperture"] = new JObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0.0,
                    ["description"] = "DOF aperture (blur strength). Studio UI default 11.5."
                };
                props["focalSize"] = new JObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0.0,
                    ["description"] = "DOF focal size (depth of the in-focus band). Studio UI default 0.05."
                };
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            // Arguments default to an empty object, so a call with no arguments still resolves the
            // component and reports that nothing changed. Apply is passed as a delegate to
            // RunOnMainThreadSync, with 10000 as the second argument, and the string it returns
            // becomes the success message.
            string message = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(arguments ?? new JObject()),
                10000
            );
            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(JObject args)
        {
            // ResolveDof throws when Studio is not active, so Studio.Instance is non-null on the
            // next line.
            var dof = SceneEffectsContext.ResolveDof("studio_set_dof");
            var info = global::Studio.Studio.Instance.sceneInfo;
            var applied = new System.Collections.Generic.List<string>();

            // A field that is absent or JSON null keeps its current value. A supplied value goes
            // to the live component and, when sceneInfo exists, also to the matching sceneInfo
            // field, so both hold the same value afterwards.
            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool enable = args["enable"].Value<bool>();
                dof.enabled = enable;
                if (info != null) info.enableDepth = enable;
                applied.Add("enable=" + enable);
            }
            if (args["aperture"] != null && args["aperture"].Type != JTokenType.Null)
            {
                float ap = args["aperture"].Value<float>();
                dof.aperture = ap;
                if (info != null) info.depthAperture = ap;
                applied.Add("aperture=" + ap);
            }
            if (args["focalSize"] != null && args["focalSize"].Type != JTokenType.Null)
            {
                float fs = args["focalSize"].Value<float>();
                dof.focalSize = fs;
                if (info != null) info.depthFocalSize = fs;
                applied.Add("focalSize=" + fs);
            }

            // Entries appear in the order enable, aperture, focalSize. For example, {aperture: 8}
            // yields "DOF updated: aperture=8.".
            if (applied.Count == 0) return "studio_set_dof: no fields changed.";
            return "DOF updated: " + string.Join(", ", applied.ToArray()) + ".";
        }
    }
}
