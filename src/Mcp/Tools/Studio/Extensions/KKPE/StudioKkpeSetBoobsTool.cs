/*
 * Exposes an MCP tool that changes KKPE breast physics settings on one Studio character, working
 * through reflection with KKPE types and members obtained via KkpeReflection and
 * System.Reflection. Execute parses the arguments into Params, runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync, and wraps the resulting JObject as a single compact text
 * content item. Apply resolves the character, its PoseController and its BoobsEditor, then maps
 * side to one or two editor fields. For each field it resolves, it calls SetEnabled, SetGravity
 * and SetForce for whichever values were supplied. Invoke makes each call by name and logs a
 * warning instead of throwing when the method cannot be found.
 */
using System;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    internal class StudioKkpeSetBoobsTool : ITool
    {
        /// <summary>
        /// Construction throws when KKPE is not loaded or its BoobsEditor type cannot be resolved,
        /// so an instance only exists when both are available for Apply to use.
        /// </summary>
        public StudioKkpeSetBoobsTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_set_boobs unavailable.");
            if (KkpeReflection.BoobsEditorType is null)
                throw new Exception("KKPE BoobsEditor not resolvable on this build.");
        }

        public string Name => "studio_kkpe_set_boobs";

        public string Description => "Tweak chara boobs physics via KKPE BoobsEditor: enabled, gravity (Vec3), and force (Vec3). side selects 'left', 'right', or 'both'. Each physics field is independent and optional. Chara-only — fails on non-chara OCIs. Requires Studio mode and KKPE mod.";

        /// <summary>
        /// Only objectId and side are required here; Params.Validate adds the rule that at least
        /// one of enabled, gravity and force must be present.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the chara OCI." },
                ["side"] = new JObject { ["type"] = "string", ["enum"] = new JArray { "left", "right", "both" }, ["description"] = "Which side to update: 'left', 'right', or 'both'." },
                ["enabled"] = new JObject { ["type"] = "boolean", ["description"] = "Enable / disable physics on the selected side." },
                ["gravity"] = new JObject
                {
                    ["type"] = "array", ["items"] = new JObject { ["type"] = "number" }, ["minItems"] = 3, ["maxItems"] = 3,
                    ["description"] = "Gravity vector (3 floats).",
                },
                ["force"] = new JObject
                {
                    ["type"] = "array", ["items"] = new JObject { ["type"] = "number" }, ["minItems"] = 3, ["maxItems"] = 3,
                    ["description"] = "Force vector (3 floats).",
                },
            },
            ["required"] = new JArray { "objectId", "side" },
        };

        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);

            // Apply runs through KKMCPPlugin.RunOnMainThreadSync; its JObject is then serialized
            // without indentation into the one text content entry of the response.
            var result = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(p.ObjectId, p.Side, p.Enabled, p.Gravity, p.Force), 5000);

            return new JObject
            {
                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = result.ToString(Formatting.None) } }
            };
        }

        /// <summary>
        /// Deserialization target for the tool arguments; the nullable bool and the array fields
        /// let an absent value be told apart from false or an empty vector.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("side", Required = Required.Always)] public string Side { get; set; }
            [JsonProperty("enabled")] public bool? Enabled { get; set; }
            [JsonProperty("gravity")] public float[] Gravity { get; set; }
            [JsonProperty("force")] public float[] Force { get; set; }

            /// <summary>
            /// An explicit enabled of false still counts as an update, because only HasValue is
            /// tested.
            /// </summary>
            public bool HasAnyUpdate => Enabled.HasValue || Gravity != null || Force != null;

            public void Validate(string tool)
            {
                Check.OneOf(tool, "side", Side, "left", "right", "both");
                Check.Vector(tool, "gravity", Gravity, 3);
                Check.Vector(tool, "force", Force, 3);
                if (!HasAnyUpdate) throw new Exception(tool + ": provide at least one of enabled, gravity, force.");
            }
        }

        private static JObject Apply(int objectId, string side, bool? enabled, float[] gravity, float[] force)
        {
            var studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl is null)
                throw new Exception("Studio is not active.");
            // objectId is a key of dicObjectCtrl; anything that is not an OCIChar is rejected
            // before any KKPE lookup.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out var oci))
                throw new Exception($"studio_kkpe_set_boobs: objectId {objectId} not found.");
            if (!(oci is OCIChar))
                throw new Exception($"studio_kkpe_set_boobs: objectId {objectId} is not a character.");

            var component = KkpeReflection.GetPoseController(oci);
            if (component == null)
                throw new Exception($"studio_kkpe_set_boobs: KKPE PoseController not on chara {objectId}.");
            var editor = KkpeReflection.GetEditor(component, "_boobsEditor");
            if (editor == null)
                throw new Exception($"studio_kkpe_set_boobs: KKPE BoobsEditor not available for chara {objectId}.");

            var fields = new System.Collections.Generic.List<string>();
            // side is lower-cased here, so 'LEFT' maps like 'left', and null becomes an empty
            // string that falls to the default throw; the response still echoes side exactly as
            // passed.
            switch ((side ?? "").ToLower())
            {
                case "left": fields.Add("_leftBoob"); break;
                case "right": fields.Add("_rightBoob"); break;
                case "both":
                    fields.Add("_leftBoob");
                    fields.Add("_rightBoob");
                    break;
                default: throw new Exception("studio_kkpe_set_boobs: side must be 'left', 'right', or 'both'.");
            }

            int n = 0;
            var sidesAffected = new JArray();
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var editorType = KkpeReflection.BoobsEditorType;

            // Each side is an instance field on the editor, public or not; a missing field or a
            // null value skips that side without error and leaves it out of sidesAffected.
            foreach (var fieldName in fields)
            {
                var fld = editorType.GetField(fieldName, flags);
                if (fld == null) continue;
                var info = fld.GetValue(editor);
                if (info == null) continue;

                // n counts setter calls, not sides: side 'both' with gravity and force gives 2 × 2
                // = 4. Invoke returns without throwing when a setter is missing, so such a call is
                // still counted.
                if (enabled.HasValue)
                {
                    Invoke(editor, "SetEnabled", new object[] { info, enabled.Value });
                    n++;
                }
                if (gravity != null)
                {
                    // Indexes 0 to 2 are read directly; the schema declares exactly three numbers
                    // for this array.
                    var g = new Vector3(gravity[0], gravity[1], gravity[2]);
                    Invoke(editor, "SetGravity", new object[] { info, g });
                    n++;
                }
                if (force != null)
                {
                    var f = new Vector3(force[0], force[1], force[2]);
                    Invoke(editor, "SetForce", new object[] { info, f });
                    n++;
                }
                sidesAffected.Add(fieldName == "_leftBoob" ? "left" : "right");
            }

            // n is 0 here when no side field resolved to a non-null value, or when none of the
            // three values was supplied.
            if (n == 0) throw new Exception("studio_kkpe_set_boobs: provide at least one of enabled, gravity, force.");

            return new JObject
            {
                ["objectId"] = objectId,
                ["side"] = side,
                ["sidesAffected"] = sidesAffected,
                ["fieldsApplied"] = n,
            };
        }

        /// <summary>
        /// Calls a method on the editor by name across public and non-public instance members. When
        /// the name-only lookup returns null, a second lookup matches on the runtime types of args,
        /// with null entries typed as object. If both lookups fail, only a warning is logged and
        /// nothing is invoked.
        /// </summary>
        private static void Invoke(object target, string methodName, object[] args)
        {
            var t = target.GetType();
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var m = t.GetMethod(methodName, flags);
            if (m == null)
            {
                var types = new Type[args.Length];
                for (int i = 0; i < args.Length; i++) types[i] = args[i]?.GetType() ?? typeof(object);
                m = t.GetMethod(methodName, flags, null, types, null);
            }
            if (m == null)
            {
                KKMCPPlugin.Logger.LogWarning($"KKPE.BoobsEditor.{methodName} not found");
                return;
            }
            m.Invoke(target, args);
        }
    }
}
