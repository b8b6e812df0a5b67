/*
 * Exposes a tool that writes per-axis scale, length, position and rotation vectors onto one bone's
 * modifier data on a Studio character. Arguments are bound to Params by Args.Parse on the calling
 * thread. Apply then runs on the main thread: it finds or creates the bone's modifier, picks its
 * data object, writes each supplied vector with SetVector3, and asks the controller to refresh.
 * Vectors left out are not written, so they keep their previous values and are not reset to the
 * defaults named in the description.
 */
using System;
using KKMCP.Mcp.Tools.Studio.Extensions.ABMX.Internal;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.ABMX
{
    /// <summary>
    /// Set ABMX bone-modifier deltas on an OCIChar.
    /// Writes scale/length/position/rotation modifiers on the bone modifier's
    /// current data, creating a new BoneModifier if the bone has none yet.
    /// </summary>
    internal class StudioAbmxSetTool : ITool
    {
        /// <summary>
        /// Throws when the mod is not loaded; this is also where the one-time type scan first runs
        /// for this tool.
        /// </summary>
        public StudioAbmxSetTool()
        {
            AbmxReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_abmx_set";

        public string Description =>
            "Set ABMX bone-modifier deltas on an OCIChar. boneName is required. " +
            "scaleModifier / lengthModifier are [x,y,z] multipliers (default 1,1,1); " +
            "positionModifier / rotationModifier are [x,y,z] offsets (default 0,0,0). Each vector is optional. " +
            "Requires Studio mode and ABMX mod.";

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of the OCIChar target."
                        },
                        ["boneName"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Bone name to edit (created if not yet present)."
                        },
                    },
                    ["required"] = new JArray("objectId", "boneName")
                };
                // The four vector properties are added after the object literal so their shared
                // array shape, exactly three numbers, is defined once in AddVec3.
                AddVec3(schema["properties"], "scaleModifier", "Per-axis scale multiplier [x,y,z], default [1,1,1].");
                AddVec3(schema["properties"], "lengthModifier", "Per-axis length multiplier [x,y,z], default [1,1,1].");
                AddVec3(schema["properties"], "positionModifier", "Per-axis position offset [x,y,z], default [0,0,0].");
                AddVec3(schema["properties"], "rotationModifier", "Per-axis rotation offset [x,y,z] in degrees, default [0,0,0].");
                return schema;
            }
        }

        /// <summary>
        /// Expects properties to be a JObject; the cast throws otherwise.
        /// </summary>
        private static void AddVec3(JToken properties, string name, string desc)
        {
            ((JObject)properties)[name] = new JObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 3,
                ["items"] = new JObject { ["type"] = "number" },
                ["description"] = desc
            };
        }

        /// <summary>
        /// Binding target for the arguments. objectId and boneName use Required.Always, so
        /// Newtonsoft rejects input that lacks them; the four vectors stay null when omitted.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [Newtonsoft.Json.JsonProperty("objectId", Required = Newtonsoft.Json.Required.Always)]
            public int ObjectId { get; set; }

            [Newtonsoft.Json.JsonProperty("boneName", Required = Newtonsoft.Json.Required.Always)]
            public string BoneName { get; set; }

            [Newtonsoft.Json.JsonProperty("scaleModifier")]
            public float[] ScaleModifier { get; set; }

            [Newtonsoft.Json.JsonProperty("lengthModifier")]
            public float[] LengthModifier { get; set; }

            [Newtonsoft.Json.JsonProperty("positionModifier")]
            public float[] PositionModifier { get; set; }

            [Newtonsoft.Json.JsonProperty("rotationModifier")]
            public float[] RotationModifier { get; set; }

            public void Validate(string tool)
            {
                Check.NonEmpty(tool, "boneName", BoneName);
                Check.Vector(tool, "scaleModifier", ScaleModifier, 3);
                Check.Vector(tool, "lengthModifier", LengthModifier, 3);
                Check.Vector(tool, "positionModifier", PositionModifier, 3);
                Check.Vector(tool, "rotationModifier", RotationModifier, 3);
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Parsing happens here, before the work moves to the main thread.
            Params p = Args.Parse<Params>(arguments, Name);
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync(() => Apply(p), 10000));
        }
        private static string Apply(Params p)
        {
            OCIChar ociChar = AbmxReflection.FindCharacter(p.ObjectId, "studio_abmx_set");
            Component controller = AbmxReflection.GetBoneController(ociChar);
            if (controller == null)
            {
                throw new Exception($"studio_abmx_set: ABMX BoneController not found on objectId={p.ObjectId}.");
            }

            // Returns the existing modifier for this bone, matched ignoring case, or tries to
            // create one; null here means every creation route failed.
            object modifier = AbmxReflection.GetOrAddModifier(controller, p.BoneName);
            if (modifier == null)
            {
                throw new Exception($"studio_abmx_set: failed to get/create modifier for bone '{p.BoneName}'.");
            }

            // Fetch the modifier's current data object and write the vectors to it.
            object data = AbmxReflection.GetCurrentModifierData(modifier);
            // A null here covers both a missing data member and an exception during lookup. The
            // object used is the first entry the helper settles on, for example the result of
            // GetModifier(0).
            if (data == null)
            {
                throw new Exception($"studio_abmx_set: failed to access current modifier data for '{p.BoneName}'.");
            }

            // Holds one summary entry for each vector that was actually written; these entries
            // build the returned message.
            System.Collections.Generic.List<string> appliedVectors = new System.Collections.Generic.List<string>();

            // Each call is independent, so one vector failing to write does not stop the others;
            // the order only sets the order of the summary.
            ApplyVec(p.ScaleModifier, "scaleModifier", data, appliedVectors);
            ApplyVec(p.LengthModifier, "lengthModifier", data, appliedVectors);
            ApplyVec(p.PositionModifier, "positionModifier", data, appliedVectors);
            ApplyVec(p.RotationModifier, "rotationModifier", data, appliedVectors);

            // Tell the controller the modifier set changed.
            AbmxReflection.TryInvoke(controller, "NeedsBaselineUpdate");

            // Apply the change in the same frame.
            AbmxReflection.TryInvoke(controller, "LateUpdate");

            // The controller refresh above still runs when nothing was written, and this case
            // returns a message instead of throwing.
            if (appliedVectors.Count == 0)
            {
                return $"studio_abmx_set: no modifier vectors changed for bone '{p.BoneName}'.";
            }

            return $"ABMX bone '{p.BoneName}' updated on objectId={p.ObjectId}: " + string.Join(", ", appliedVectors.ToArray()) + ".";
        }

        /// <summary>
        /// Skips an omitted vector. The three indexes assume at least three elements, which the
        /// schema's minItems and maxItems require. Example: scaleModifier [2,1,1] writes (2,1,1) to
        /// ScaleModifier and logs scaleModifier=[2,1,1].
        /// </summary>
        private static void ApplyVec(float[] vec, string name, object data, System.Collections.Generic.List<string> log)
        {
            if (vec == null)
            {
                return;
            }
            Vector3 v = new Vector3(vec[0], vec[1], vec[2]);
            if (AbmxReflection.SetVector3(data, ToFieldName(name), v))
            {
                log.Add($"{name}=[{v.x},{v.y},{v.z}]");
            }
        }

        /// <summary>
        /// Maps the JSON argument names to the member names on the data object. Any other name
        /// gives null, which makes SetVector3 return false through its catch instead of writing.
        /// </summary>
        private static string ToFieldName(string jsonName)
        {
            switch (jsonName)
            {
                case "scaleModifier": return "ScaleModifier";
                case "lengthModifier": return "LengthModifier";
                case "positionModifier": return "PositionModifier";
                case "rotationModifier": return "RotationModifier";
                default: return null;
            }
        }
    }
}
