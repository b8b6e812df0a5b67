/*
 * Exposes an MCP tool that edits one KKPE DynamicBone on a Studio object, selected by root name
 * and by an index among bones that share that name. Execute parses arguments into Params, runs
 * Apply via KKMCPPlugin.RunOnMainThreadSync, and returns the result as one compact text content
 * item. Apply resolves the object's PoseController and DynamicBonesEditor, locates the bone with
 * FindDynamicBone, then calls one editor setter per supplied value in a fixed order through
 * Invoke. FindDynamicBone and Invoke both work by reflection, using members cached in
 * KkpeReflection or looked up by name. Both carry on past missing members: FindDynamicBone falls
 * back to other lookups, and Invoke logs a warning.
 */
using System;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    internal class StudioKkpeSetDynamicBoneTool : ITool
    {
        /// <summary>
        /// Construction throws unless KKPE is loaded and its DynamicBonesEditor type resolves.
        /// </summary>
        public StudioKkpeSetDynamicBoneTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_set_dynamic_bone unavailable.");
            if (KkpeReflection.DynamicBonesEditorType is null)
                throw new Exception("KKPE DynamicBonesEditor not resolvable on this build.");
        }

        public string Name => "studio_kkpe_set_dynamic_bone";

        public string Description => "Update DynamicBone physics for one root via KKPE: any of enabled, gravity (Vec3), force (Vec3), weight, damping, elasticity, stiffness, inert, radius. Scalar params clamp to 0..1. Each is optional; only supplied values are applied. dynamicBoneRoot identifies the target (see studio_kkpe_state.dynamicBoneRoots). When several DynamicBones share the same root name, rootIndex selects which one (0-based, in the same order studio_kkpe_get_dynamic_bones lists them; defaults to 0). Requires Studio mode and KKPE mod.";

        /// <summary>
        /// Only objectId and dynamicBoneRoot are required; scalars are declared with bounds 0..1
        /// through Scalar01, and vectors as exactly three numbers through Vec3Schema.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCI." },
                ["dynamicBoneRoot"] = new JObject { ["type"] = "string", ["description"] = "DynamicBone root name to target (exact match)." },
                ["rootIndex"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "0-based selector among DynamicBones sharing the same root name (order matches studio_kkpe_get_dynamic_bones). Defaults to 0." },
                ["enabled"] = new JObject { ["type"] = "boolean", ["description"] = "Enable / disable the DynamicBone." },
                ["gravity"] = Vec3Schema("Gravity vector (3 floats)."),
                ["force"] = Vec3Schema("Force vector (3 floats)."),
                ["weight"] = Scalar01("Weight (0..1)."),
                ["damping"] = Scalar01("Damping (0..1)."),
                ["elasticity"] = Scalar01("Elasticity (0..1)."),
                ["stiffness"] = Scalar01("Stiffness (0..1)."),
                ["inert"] = Scalar01("Inertia (0..1)."),
                ["radius"] = Scalar01("Radius (0..1)."),
            },
            ["required"] = new JArray { "objectId", "dynamicBoneRoot" },
        };

        /// <summary>
        /// Shared schema fragment for a three-number array, used by both gravity and force.
        /// </summary>
        private static JObject Vec3Schema(string desc) => new JObject
        {
            ["type"] = "array",
            ["items"] = new JObject { ["type"] = "number" },
            ["minItems"] = 3, ["maxItems"] = 3,
            ["description"] = desc,
        };
        private static JObject Scalar01(string desc) => new JObject
        {
            ["type"] = "number", ["minimum"] = 0, ["maximum"] = 1,
            ["description"] = desc,
        };

        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);

            // All parsed fields are passed to Apply positionally, so their order must match
            // Apply's parameter list exactly.
            var result = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(p.ObjectId, p.DynamicBoneRoot, p.RootIndex, p.Enabled, p.Gravity, p.Force,
                      p.Weight, p.Damping, p.Elasticity, p.Stiffness, p.Inert, p.Radius), 5000);

            return new JObject
            {
                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = result.ToString(Formatting.None) } }
            };
        }

        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("dynamicBoneRoot", Required = Required.Always)] public string DynamicBoneRoot { get; set; }
            /// <summary>
            /// RootIndex is a plain int, so an omitted rootIndex deserializes as 0 and selects the
            /// first bone with the given root name.
            /// </summary>
            [JsonProperty("rootIndex")] public int RootIndex { get; set; }
            [JsonProperty("enabled")] public bool? Enabled { get; set; }
            [JsonProperty("gravity")] public float[] Gravity { get; set; }
            [JsonProperty("force")] public float[] Force { get; set; }
            [JsonProperty("weight")] public float? Weight { get; set; }
            [JsonProperty("damping")] public float? Damping { get; set; }
            [JsonProperty("elasticity")] public float? Elasticity { get; set; }
            [JsonProperty("stiffness")] public float? Stiffness { get; set; }
            [JsonProperty("inert")] public float? Inert { get; set; }
            [JsonProperty("radius")] public float? Radius { get; set; }

            /// <summary>
            /// Any of the nine optional values counts, including enabled false or a scalar of 0,
            /// since only presence is tested.
            /// </summary>
            public bool HasAnyUpdate =>
                Enabled.HasValue || Gravity != null || Force != null
                || Weight.HasValue || Damping.HasValue || Elasticity.HasValue
                || Stiffness.HasValue || Inert.HasValue || Radius.HasValue;

            /// <summary>
            /// Scalars are range-checked here against 0..1 and are also clamped in Apply, so any
            /// value outside the range that reached Apply would be pulled to the nearest bound.
            /// </summary>
            public void Validate(string tool)
            {
                Check.NonEmpty(tool, "dynamicBoneRoot", DynamicBoneRoot);
                Check.Min(tool, "rootIndex", RootIndex, 0);
                Check.Vector(tool, "gravity", Gravity, 3);
                Check.Vector(tool, "force", Force, 3);
                Check.InRange(tool, "weight", Weight, 0f, 1f);
                Check.InRange(tool, "damping", Damping, 0f, 1f);
                Check.InRange(tool, "elasticity", Elasticity, 0f, 1f);
                Check.InRange(tool, "stiffness", Stiffness, 0f, 1f);
                Check.InRange(tool, "inert", Inert, 0f, 1f);
                Check.InRange(tool, "radius", Radius, 0f, 1f);
                if (!HasAnyUpdate) throw new Exception(tool + ": provide at least one parameter to update.");
            }
        }

        private static JObject Apply(int objectId, string rootName, int rootIndex,
            bool? enabled, float[] gravity, float[] force,
            float? weight, float? damping, float? elasticity, float? stiffness, float? inert, float? radius)
        {
            var studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl is null)
                throw new Exception("Studio is not active.");
            // Unlike StudioKkpeSetBoobsTool, no OCIChar check is made; any object carrying a KKPE
            // PoseController is accepted.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out var oci))
                throw new Exception($"studio_kkpe_set_dynamic_bone: objectId {objectId} not found.");

            var pose = KkpeReflection.GetPoseController(oci);
            if (pose == null)
                throw new Exception($"studio_kkpe_set_dynamic_bone: KKPE PoseController not on objectId {objectId}.");
            var dbEditor = KkpeReflection.GetEditor(pose, "_dynamicBonesEditor");
            if (dbEditor == null)
                throw new Exception($"studio_kkpe_set_dynamic_bone: KKPE DynamicBonesEditor not available for objectId {objectId}.");

            // rootIndex picks among bones whose root name matches exactly; FindDynamicBone decides
            // how names are obtained and which fallback applies when rootIndex is 0.
            var db = FindDynamicBone(dbEditor, rootName, rootIndex);
            if (db == null)
                throw new Exception($"studio_kkpe_set_dynamic_bone: DynamicBone with root '{rootName}' (rootIndex {rootIndex}) not found.");

            // Setters run in the order enabled, gravity, force, weight, damping, elasticity,
            // stiffness, inertia, radius, and n counts each call made; for example, weight plus
            // damping returns updatedFields 2. A setter that Invoke cannot find is logged and
            // still counted.
            int n = 0;
            if (enabled.HasValue)
            {
                Invoke(dbEditor, "SetDynamicBoneEnabled", new object[] { db, enabled.Value }); n++;
            }
            if (gravity != null)
            {
                var g = new Vector3(gravity[0], gravity[1], gravity[2]);
                Invoke(dbEditor, "SetDynamicBoneGravity", new object[] { db, g }); n++;
            }
            if (force != null)
            {
                var f = new Vector3(force[0], force[1], force[2]);
                Invoke(dbEditor, "SetDynamicBoneForce", new object[] { db, f }); n++;
            }
            if (weight.HasValue)
            {
                // Each scalar is clamped with Mathf.Clamp01 before the call, e.g. 1.3 becomes 1
                // and -0.2 becomes 0.
                Invoke(dbEditor, "SetDynamicBoneWeight", new object[] { db, Mathf.Clamp01(weight.Value) }); n++;
            }
            if (damping.HasValue)
            {
                // The damping, elasticity, stiffness, inertia and radius setters are called with a
                // trailing false argument; the weight setter is called without one.
                Invoke(dbEditor, "SetDynamicBoneDamping", new object[] { db, Mathf.Clamp01(damping.Value), false }); n++;
            }
            if (elasticity.HasValue)
            {
                Invoke(dbEditor, "SetDynamicBoneElasticity", new object[] { db, Mathf.Clamp01(elasticity.Value), false }); n++;
            }
            if (stiffness.HasValue)
            {
                Invoke(dbEditor, "SetDynamicBoneStiffness", new object[] { db, Mathf.Clamp01(stiffness.Value), false }); n++;
            }
            if (inert.HasValue)
            {
                Invoke(dbEditor, "SetDynamicBoneInertia", new object[] { db, Mathf.Clamp01(inert.Value), false }); n++;
            }
            if (radius.HasValue)
            {
                Invoke(dbEditor, "SetDynamicBoneRadius", new object[] { db, Mathf.Clamp01(radius.Value), false }); n++;
            }

            // n is 0 here only when none of the nine values was supplied.
            if (n == 0) throw new Exception("studio_kkpe_set_dynamic_bone: provide at least one parameter.");

            return new JObject
            {
                ["objectId"] = objectId,
                ["dynamicBoneRoot"] = rootName,
                ["rootIndex"] = rootIndex,
                ["updatedFields"] = n,
            };
        }

        /// <summary>
        /// Returns the rootIndex-th bone, counting from 0, among entries of the editor's
        /// DynamicBones list whose root name equals rootName with case-sensitive string equality.
        /// For list roots [Hips, Tail, Hips] and rootName Hips, rootIndex 1 returns the third
        /// entry. When the list gives no match or cannot be read, and rootIndex is 0, it falls back
        /// to the editor's SearchDynamicBone; otherwise it returns null.
        /// </summary>
        private static object FindDynamicBone(object dbEditor, string rootName, int rootIndex)
        {
            var listField = KkpeReflection.DynamicBonesEditor_DynamicBones;
            if (listField != null && listField.GetValue(dbEditor) is System.Collections.IList list)
            {
                int seen = 0;
                var calculateRootMethod = KkpeReflection.DynamicBonesEditor_CalculateRoot;
                foreach (var db in list)
                {
                    if (db == null) continue;
                    string name = null;
                    if (calculateRootMethod != null)
                    {
                        // The root name comes first from the editor's CalculateRoot method; any
                        // exception it throws is swallowed and treated as no name.
                        try { name = calculateRootMethod.Invoke(dbEditor, new object[] { db }) as string; }
                        catch { }
                    }
                    // When CalculateRoot is missing, throws, or gives an empty name, the name of
                    // the Transform in the bone's public m_Root field is used instead; an entry
                    // left with no name cannot equal a non-empty rootName.
                    if (string.IsNullOrEmpty(name))
                    {
                        var rootField = db.GetType().GetField("m_Root",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (rootField != null)
                        {
                            var root = rootField.GetValue(db) as Transform;
                            if (root != null) name = root.name;
                        }
                    }
                    if (name == rootName)
                    {
                        // seen counts only matching entries, so bones with other root names
                        // earlier in the list don't shift the index.
                        if (seen == rootIndex) return db;
                        seen++;
                    }
                }
            }

            // The search method takes no index, so it is tried only for rootIndex 0; its result,
            // possibly null, is returned as is, and an exception yields null.
            if (rootIndex == 0)
            {
                var search = KkpeReflection.DynamicBonesEditor_SearchDynamicBone;
                if (search != null)
                {
                    try { return search.Invoke(dbEditor, new object[] { rootName, false }); }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Does the same by-name reflective call as in StudioKkpeSetBoobsTool: a name-only lookup,
        /// then a lookup by the runtime types of args. When neither finds the method, a warning
        /// naming the method and target type is logged and nothing is invoked. Exceptions thrown by
        /// the invoked setter itself still propagate.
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
                KKMCPPlugin.Logger.LogWarning($"KKPE.{methodName} not found on {t.Name}");
                return;
            }
            m.Invoke(target, args);
        }
    }
}
