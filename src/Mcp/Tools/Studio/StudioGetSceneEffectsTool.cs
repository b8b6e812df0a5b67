/*
 * Reads the current post-processing state of the Studio camera rig and returns it as one JSON
 * object wrapped in a single text content block. Execute hands Run to the plugin's main-thread
 * runner, so every Unity read happens inside Run. Run resolves the depth of field, bloom and fog
 * components through SceneEffectsContext and copies their settings. It takes the fog colour from
 * RenderSettings rather than from the fog component. Vignette, sun shafts and ambient occlusion
 * are then added by separate helpers that each swallow any exception, so a failure in one of them
 * drops only that section.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Snapshot of the most-used Studio post-processing settings. Mirrors the values
    /// the Studio UI's slider for that effect would show; useful for the agent to
    /// know the current baseline before tuning. Optional components that can't be
    /// resolved are simply omitted from the result rather than failing the call.
    /// </summary>
    internal class StudioGetSceneEffectsTool : ITool
    {
        /// <summary>
        /// Reflection lookups see only public instance fields, so a private or static field of the
        /// same name is treated as missing.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

        public string Name { get { return "studio_get_scene_effects"; } }
        public string Description
        {
            get { return "Snapshot the current Studio post-processing settings (DOF / bloom / fog / vignette / sun shafts / SSAO) from the live MonoBehaviours on Camera.main, plus RenderSettings.fogColor. Components that aren't present on this build are simply omitted from the result. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            // The schema declares no properties: the tool takes no arguments, and Execute ignores
            // whatever it is given.
            get { return new JObject { { "type", "object" }, { "properties", new JObject() } }; }
        }

        public JObject Execute(JObject arguments)
        {
            // All Unity objects are touched inside Run through the main-thread runner; Execute
            // itself only packages the object that comes back.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync<JObject>(delegate { return Run(); }, 10000);
            JObject textBlock = new JObject();
            textBlock["type"] = "text";
            // The payload is serialized compactly into one string, giving a result shaped like
            // {"content":[{"type":"text","text":"{\"ok\":true,\"dof\":{...},...}"}]}.
            textBlock["text"] = payload.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(textBlock);
            JObject result = new JObject();
            result["content"] = contentArray;
            return result;
        }

        private static JObject Run()
        {
            // DOF, bloom and fog are required; failing to resolve any of them fails the call.
            DepthOfField dof = SceneEffectsContext.ResolveDof("studio_get_scene_effects");
            BloomAndFlares bloom = SceneEffectsContext.ResolveBloom("studio_get_scene_effects");
            GlobalFog fog = SceneEffectsContext.ResolveFog("studio_get_scene_effects");

            JObject payload = new JObject();
            // ok is set to true unconditionally, because a resolve failure above never reaches
            // this line.
            payload["ok"] = true;

            JObject dofData = new JObject();
            dofData["enabled"] = dof.enabled;
            dofData["aperture"] = dof.aperture;
            dofData["focalSize"] = dof.focalSize;
            payload["dof"] = dofData;

            JObject bloomData = new JObject();
            bloomData["enabled"] = bloom.enabled;
            bloomData["intensity"] = bloom.bloomIntensity;
            bloomData["threshold"] = bloom.bloomThreshold;
            bloomData["blur"] = bloom.sepBlurSpread;
            payload["bloom"] = bloomData;

            JObject fogData = new JObject();
            fogData["enabled"] = fog.enabled;
            fogData["height"] = fog.height;
            fogData["startDistance"] = fog.startDistance;
            // The fog colour comes from Unity's global RenderSettings, not from GlobalFog, which
            // matches where studio_set_fog writes it.
            Color fogCol = RenderSettings.fogColor;
            JArray colArr = new JArray();
            // Colours are emitted as four-element arrays in r,g,b,a order, e.g. [0.5,0.5,0.5,1.0].
            colArr.Add(fogCol.r);
            colArr.Add(fogCol.g);
            colArr.Add(fogCol.b);
            colArr.Add(fogCol.a);
            fogData["color"] = colArr;
            payload["fog"] = fogData;

            // Optional effects: skip on miss so a partial rig still returns the parts it has.
            TryAddVignette(payload);
            TryAddSunShafts(payload);
            TryAddSsao(payload);

            return payload;
        }

        private static void TryAddVignette(JObject payload)
        {
            try
            {
                // Any exception here, whether from resolving or from reading a field, is swallowed
                // below and the vignette key is left out. The payload is assigned only after every
                // field has been read, so it never holds a partial vignette section.
                VignetteAndChromaticAberration ve = SceneEffectsContext.ResolveVignette("studio_get_scene_effects");
                JObject d = new JObject();
                d["enabled"] = ve.enabled;
                d["intensity"] = ve.intensity;
                d["chromaticAberration"] = ve.chromaticAberration;
                d["blur"] = ve.blur;
                payload["vignette"] = d;
            }
            catch { /* not present on this build */ }
        }

        private static void TryAddSunShafts(JObject payload)
        {
            try
            {
                // Same pattern as the vignette: the sunShafts key is written last, so a throw
                // part-way leaves no partial section.
                SunShafts ss = SceneEffectsContext.ResolveSunShafts("studio_get_scene_effects");
                JObject d = new JObject();
                d["enabled"] = ss.enabled;
                d["intensity"] = ss.sunShaftIntensity;
                d["blurRadius"] = ss.sunShaftBlurRadius;
                d["maxRadius"] = ss.maxRadius;
                // sunColor and sunThreshold are both Colors and use the same r,g,b,a array layout
                // as the fog colour.
                Color sc = ss.sunColor;
                JArray scArr = new JArray();
                scArr.Add(sc.r); scArr.Add(sc.g); scArr.Add(sc.b); scArr.Add(sc.a);
                d["sunColor"] = scArr;
                Color th = ss.sunThreshold;
                JArray thArr = new JArray();
                thArr.Add(th.r); thArr.Add(th.g); thArr.Add(th.b); thArr.Add(th.a);
                d["sunThreshold"] = thArr;
                payload["sunShafts"] = d;
            }
            catch { /* not present */ }
        }

        private static void TryAddSsao(JObject payload)
        {
            try
            {
                // The component comes back only as a Component, so its settings can't be read
                // through a typed reference and are pulled out by field name below.
                Component ao = SceneEffectsContext.ResolveAmplifyOcclusion("studio_get_scene_effects");
                // Fields are read by reflection; a component that isn't a Behaviour counts as enabled.
                System.Type t = ao.GetType();
                JObject d = new JObject();
                Behaviour asBehaviour = ao as Behaviour;
                d["enabled"] = asBehaviour != null ? asBehaviour.enabled : true;

                // Each helper adds its key only when the named public field exists with exactly
                // that type. For example, if BlurRadius were a float, blurRadius would simply be
                // absent while the other keys still appear.
                AddFieldFloat(d, ao, t, "Intensity", "intensity");
                AddFieldFloat(d, ao, t, "PowerExponent", "powerExponent");
                AddFieldFloat(d, ao, t, "Bias", "bias");
                AddFieldBool(d, ao, t, "BlurEnabled", "blurEnabled");
                AddFieldInt(d, ao, t, "BlurRadius", "blurRadius");
                AddFieldInt(d, ao, t, "BlurPasses", "blurPasses");

                payload["ssao"] = d;
            }
            catch { /* not present */ }
        }

        private static void AddFieldFloat(JObject o, object obj, System.Type t, string field, string key)
        {
            // The lookup is exact and case-sensitive, and it returns null when no public instance
            // field matches.
            FieldInfo fi = t.GetField(field, PublicInstance);
            // The exact type check guards the unboxing cast below, which would throw
            // InvalidCastException for a boxed value of any other type, such as a double.
            if (fi != null && fi.FieldType == typeof(float))
            {
                o[key] = (float)fi.GetValue(obj);
            }
        }

        private static void AddFieldInt(JObject o, object obj, System.Type t, string field, string key)
        {
            FieldInfo fi = t.GetField(field, PublicInstance);
            // Same rule as AddFieldFloat: only an exact int field is read, so the (int) unboxing
            // cannot fail.
            if (fi != null && fi.FieldType == typeof(int))
            {
                o[key] = (int)fi.GetValue(obj);
            }
        }

        private static void AddFieldBool(JObject o, object obj, System.Type t, string field, string key)
        {
            FieldInfo fi = t.GetField(field, PublicInstance);
            // Same rule again for bool, so a field of another type named BlurEnabled is skipped
            // rather than throwing.
            if (fi != null && fi.FieldType == typeof(bool))
            {
                o[key] = (bool)fi.GetValue(obj);
            }
        }
    }
}
