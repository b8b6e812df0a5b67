/*
 * Reads the DynamicBone settings of one Studio object through KKPE, using reflection, and returns
 * them as JSON text. The constructor throws unless KKPE and its DynamicBonesEditor type can be
 * resolved. Execute reads objectId and an optional root filter, then runs Apply on the main
 * thread. Apply goes from the object to its PoseController, then to the dynamic bones editor and
 * the editor's bone list, works out a root name for each bone, and filters on it.
 * ReadDynamicBoneState turns each bone's fields into an entry, putting 0 for a float it can't read
 * and leaving out a vector it can't read.
 */
using System;
using System.Collections;
using System.Reflection;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    internal class StudioKkpeGetDynamicBonesTool : ITool
    {
        /// <summary>
        /// Throwing here means no instance of the tool exists when KKPE or its DynamicBonesEditor
        /// type is missing.
        /// </summary>
        public StudioKkpeGetDynamicBonesTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_get_dynamic_bones unavailable.");
            if (KkpeReflection.DynamicBonesEditorType == null)
                throw new Exception("KKPE DynamicBonesEditor not resolvable on this build.");
        }

        public string Name => "studio_kkpe_get_dynamic_bones";
        public string Description =>
            "List DynamicBone state for an OCI: gravity, force, weight, damping, elasticity, stiffness, " +
            "inert, radius, and the enabled flag, one entry per tracked root. Pass dynamicBoneRoot to " +
            "filter to a single root by name (use studio_kkpe_state.dynamicBoneRoots to discover names). Requires Studio mode and KKPE mod.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCI." },
                ["dynamicBoneRoot"] = new JObject { ["type"] = "string", ["description"] = "Optional DynamicBone root name to filter by." },
            },
            ["required"] = new JArray { "objectId" },
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("studio_kkpe_get_dynamic_bones: arguments required.");
            int objectId = arguments["objectId"].Value<int>();
            // An explicit JSON null is treated the same as leaving the key out, so filter stays
            // null and every root is listed.
            string filter = arguments["dynamicBoneRoot"] != null && arguments["dynamicBoneRoot"].Type != JTokenType.Null
                ? arguments["dynamicBoneRoot"].Value<string>() : null;

            // Apply reads Unity and Studio objects, so it is handed to RunOnMainThreadSync, and
            // the JObject it builds comes back here.
            var result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, filter),
                5000
            );

            // The JSON is serialised without indentation into a single text content item.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = result.ToString(Formatting.None),
                    },
                },
            };
        }

        private static JObject Apply(int objectId, string filter)
        {
            var studioInstance = global::Studio.Studio.Instance;
            if (studioInstance == null || studioInstance.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            if (!studioInstance.dicObjectCtrl.TryGetValue(objectId, out var oci))
                throw new Exception($"studio_kkpe_get_dynamic_bones: objectId {objectId} not found.");

            var poseController = KkpeReflection.GetPoseController(oci);
            if (poseController == null)
                throw new Exception($"studio_kkpe_get_dynamic_bones: KKPE PoseController not on objectId {objectId}.");

            var editor = KkpeReflection.GetEditor(poseController, "_dynamicBonesEditor");
            if (editor == null)
                throw new Exception($"studio_kkpe_get_dynamic_bones: KKPE DynamicBonesEditor not available for objectId {objectId}.");

            var dynField = KkpeReflection.DynamicBonesEditor_DynamicBones;
            if (dynField == null)
                throw new Exception("studio_kkpe_get_dynamic_bones: _dynamicBones field not resolvable.");

            // If the field is null or is not an IList, the loop is skipped and the reply still
            // holds an empty dynamicBones array.
            var list = dynField.GetValue(editor) as IList;
            var result = new JObject { ["objectId"] = objectId };
            var arr = new JArray();
            if (list != null)
            {
                var calcRoot = KkpeReflection.DynamicBonesEditor_CalculateRoot;
                foreach (var db in list)
                {
                    if (db == null) continue;
                    string root = null;
                    // The root name is tried three ways in order: the editor's CalculateRoot
                    // method (any exception is ignored), then the name of the bone's public m_Root
                    // Transform, then the literal "unknown".
                    if (calcRoot != null)
                    {
                        try { root = calcRoot.Invoke(editor, new[] { db }) as string; }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(root))
                    {
                        var rootField = db.GetType().GetField("m_Root", BindingFlags.Public | BindingFlags.Instance);
                        if (rootField != null)
                        {
                            var t = rootField.GetValue(db) as Transform;
                            if (t != null) root = t.name;
                        }
                    }
                    if (string.IsNullOrEmpty(root)) root = "unknown";
                    // The comparison is exact and case-sensitive, and an empty filter counts as no
                    // filter. A bone whose root can't be resolved matches only the filter
                    // "unknown". Several bones that share a root each produce their own entry.
                    if (!string.IsNullOrEmpty(filter) && root != filter) continue;
                    arr.Add(ReadDynamicBoneState(db, root));
                }
            }
            result["dynamicBones"] = arr;
            return result;
        }

        /// <summary>
        /// All reads share one try block, so an exception partway through, such as a failed bool
        /// cast on enabled, stops the later fields. The entry is still returned with rootName and
        /// whatever fields were set before the failure.
        /// </summary>
        private static JObject ReadDynamicBoneState(object db, string rootName)
        {
            var entry = new JObject { ["rootName"] = rootName };
            try
            {
                var enabledProp = db.GetType().GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
                if (enabledProp != null) entry["enabled"] = (bool)enabledProp.GetValue(db, null);
                entry["damping"] = TryFloat(db, "m_Damping");
                entry["elasticity"] = TryFloat(db, "m_Elasticity");
                entry["stiffness"] = TryFloat(db, "m_Stiffness");
                entry["inert"] = TryFloat(db, "m_Inert");
                entry["radius"] = TryFloat(db, "m_Radius");
                entry["weight"] = TryFloat(db, "m_Weight");
                var gravity = TryVec3(db, "m_Gravity");
                // Gravity is written as an [x, y, z] array. The key is left out when m_Gravity is
                // missing or is not a Vector3.
                if (gravity != null) entry["gravity"] = new JArray(gravity.Value.x, gravity.Value.y, gravity.Value.z);
                var force = TryVec3(db, "m_Force");
                if (force != null) entry["force"] = new JArray(force.Value.x, force.Value.y, force.Value.z);
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// Returns 0 when the field is missing or can't be converted, so a missing field can't be
        /// told apart from a real zero. Convert.ToSingle accepts other numeric types, for example a
        /// double 0.5 becomes 0.5f.
        /// </summary>
        private static float TryFloat(object obj, string field)
        {
            try
            {
                var f = obj.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (f == null) return 0f;
                var value = f.GetValue(obj);
                return value is float v ? v : Convert.ToSingle(value);
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Returns null when the field is missing, holds something other than a Vector3, or throws
        /// while being read.
        /// </summary>
        private static Vector3? TryVec3(object obj, string field)
        {
            try
            {
                var f = obj.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (f == null) return null;
                var value = f.GetValue(obj);
                if (value is Vector3 v) return v;
            }
            catch { }
            return null;
        }
    }
}
