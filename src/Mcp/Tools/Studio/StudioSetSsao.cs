/*
 * Exposes a tool that changes Studio's ambient-occlusion component and its scene flag from
 * optional JSON arguments. Execute runs Apply on the main thread and waits for its text. Apply
 * resolves the occlusion component, then writes the matching public field by reflection for each
 * argument it was given. A typed helper writes only when its argument is present and not null and
 * the field exists with exactly the expected type, and then it adds "name=value" to a log. The
 * joined log becomes the reply, or a "no fields changed" message when nothing was written.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Toggles + tunes Amplify Occlusion (AO). Requires Studio mode.
    /// Its fields are set via reflection.
    /// </summary>
    internal class StudioSetSsaoTool : ITool
    {
        /// <summary>
        /// Only public instance fields are found, so private or static fields with these names are
        /// never written.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

        public string Name { get { return "studio_set_ssao"; } }
        public string Description
        {
            get
            {
                return "Tune Studio's screen-space ambient occlusion (Amplify Occlusion). " +
                       "intensity = AO strength; blurRadius / blurPasses = how soft the shadow falloff is; " +
                       "powerExponent = contrast curve. enable mirrors SceneInfo.enableAOE on KK. " +
                       "All fields optional. Requires Studio mode and AmplifyOcclusion (shipped with KK / KKS).";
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
                    ["description"] = "Enable / disable AO. Mirrors SceneInfo.enableAOE.",
                };
                props["enable"] = enableProp;
                // No property is marked required, which matches Apply: it skips any argument that
                // is absent.
                AddFloat(props, "intensity", "Occlusion intensity (UI default ~1.0).");
                AddFloat(props, "powerExponent", "Contrast curve (UI default ~1.8).");
                AddFloat(props, "bias", "Per-sample bias to fight self-occlusion artefacts.");
                // blurEnabled is a bool
                var blurProp = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether the AO buffer is blurred (smoother but more expensive).",
                };
                props["blurEnabled"] = blurProp;
                // The minimum of 0 from AddInt exists only in the schema; TryIntField writes
                // whatever integer it receives.
                AddInt(props, "blurRadius", "Blur kernel radius (typical 1..4).");
                AddInt(props, "blurPasses", "Number of blur passes (typical 1..3).");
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

        private static void AddInt(JObject props, string name, string desc)
        {
            var prop = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 0,
                ["description"] = desc,
            };
            props[name] = prop;
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object becomes an empty one, so every lookup in Apply finds nothing
            // and the reply is "no fields changed".
            var result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(arguments ?? new JObject()), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(JObject args)
        {
            Component amplify = SceneEffectsContext.ResolveAmplifyOcclusion("studio_set_ssao");
            // sceneInfo is used only through TrySet, which returns early when it is null.
            var studioInfo = Singleton<global::Studio.Studio>.Instance.sceneInfo;
            var log = new System.Collections.Generic.List<string>();

            // The type is looked up once and shared by all the field helpers below.
            System.Type t = amplify.GetType();

            if (args["enable"] != null && args["enable"].Type != JTokenType.Null)
            {
                bool en = args["enable"].Value<bool>();
                // The component is toggled only when it is a Behaviour. enableAOE on the scene
                // info is written separately, so "enable" is logged even if either write has no
                // effect.
                var b = amplify as UnityEngine.Behaviour;
                if (b != null) b.enabled = en;
                // Any exception from SetValue is swallowed inside TrySet, so a type mismatch
                // leaves the flag unchanged without failing the call.
                TrySet(studioInfo, "enableAOE", en);
                log.Add("enable=" + en);
            }
            // Argument names map to case-sensitive component fields, for example argument
            // intensity writes field Intensity. The log uses the argument name.
            TryFloatField(args, "intensity", amplify, t, "Intensity", log);
            TryFloatField(args, "powerExponent", amplify, t, "PowerExponent", log);
            TryFloatField(args, "bias", amplify, t, "Bias", log);
            TryBoolField(args, "blurEnabled", amplify, t, "BlurEnabled", log);
            TryIntField(args, "blurRadius", amplify, t, "BlurRadius", log);
            TryIntField(args, "blurPasses", amplify, t, "BlurPasses", log);

            // For example, {intensity:1.5, blurRadius:2}, where both fields exist with the right
            // types, gives "SSAO updated: intensity=1.5, blurRadius=2.".
            if (log.Count == 0) return "studio_set_ssao: no fields changed.";
            return "SSAO updated: " + string.Join(", ", log.ToArray()) + ".";
        }

        private static void TryFloatField(JObject args, string name, object target, System.Type t, string field,
                                          System.Collections.Generic.List<string> log)
        {
            if (args[name] == null || args[name].Type == JTokenType.Null) return;
            float v = args[name].Value<float>();
            FieldInfo fi = t.GetField(field, PublicInstance);
            // A field with this name but another type, such as double, is skipped and kept out of
            // the log, so the reply lists only the writes that happened.
            if (fi != null && fi.FieldType == typeof(float))
            {
                fi.SetValue(target, v);
                log.Add(name + "=" + v);
            }
        }

        private static void TryIntField(JObject args, string name, object target, System.Type t, string field,
                                        System.Collections.Generic.List<string> log)
        {
            if (args[name] == null || args[name].Type == JTokenType.Null) return;
            int v = args[name].Value<int>();
            FieldInfo fi = t.GetField(field, PublicInstance);
            // These are the same presence and type checks as in TryFloatField, with int as the
            // required field type.
            if (fi != null && fi.FieldType == typeof(int))
            {
                fi.SetValue(target, v);
                log.Add(name + "=" + v);
            }
        }

        private static void TryBoolField(JObject args, string name, object target, System.Type t, string field,
                                         System.Collections.Generic.List<string> log)
        {
            if (args[name] == null || args[name].Type == JTokenType.Null) return;
            bool v = args[name].Value<bool>();
            FieldInfo fi = t.GetField(field, PublicInstance);
            // Here the field must be exactly bool; the flag is not converted to any other type.
            if (fi != null && fi.FieldType == typeof(bool))
            {
                fi.SetValue(target, v);
                log.Add(name + "=" + v);
            }
        }

        private static void TrySet(object obj, string name, object value)
        {
            if (obj == null) return;
            // Unlike the typed helpers, TrySet does not check the field type; the cast happens in
            // SetValue.
            FieldInfo fi = obj.GetType().GetField(name, PublicInstance);
            if (fi != null)
            {
                try { fi.SetValue(obj, value); } catch { }
            }
        }
    }
}
