/*
 * Creates one NodesConstraints constraint between two Studio objects and reports what was bound.
 * Execute reads the arguments and fills in defaults on the calling thread. It then runs Apply
 * through KKMCPPlugin.RunOnMainThreadSync, so that all Studio and Unity access happens there.
 * Apply looks up both objects by dicKey and turns each into a Transform, calls the plugin's
 * AddConstraint through NodesConstraintsReflection, and then writes lookAt and enabled directly
 * onto the returned constraint. The reported index is the new constraint's position in the
 * plugin's list.
 */
using System;
using System.Collections.Generic;
using KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints
{
    /// <summary>
    ///     Tool: studio_add_constraint
    ///     Creates a parent→child constraint between two Studio OCIs via NodesConstraints.
    ///
    ///     Input:  {
    ///               parentId:       int (dicKey of the parent OCI — typically a bone holder
    ///                                     created by studio_load_accessory, a chara root, or
    ///                                     any mapItem),
    ///               childId:        int (dicKey of the child OCI),
    ///               parentBone:     string? (optional bone name on the parent; resolved via
    ///                                     OCIChar.listBones / listIKTarget. When omitted the
    ///                                     OCI's guideObject.transformTarget is used — works for
    ///                                     any accessory holder, map item root, or chara root),
    ///               childBone:      string? (same, for the child),
    ///               position:       bool = true (link position),
    ///               rotation:       bool = true (link rotation),
    ///               scale:          bool = false,
    ///               lookAt:         bool = false (orient child to face parent),
    ///               enabled:        bool = true,
    ///               positionOffset: float[3] = [0,0,0],
    ///               rotationOffset: float[3] = [0,0,0] (Euler degrees),
    ///               scaleOffset:    float[3] = [0,0,0],
    ///               alias:          string? (optional user-facing name)
    ///             }
    ///
    ///     Output: {
    ///               index:           int — position of the new constraint in _constraints,
    ///               parentId:        int,
    ///               childId:         int,
    ///               parentTransform: string — actual Unity Transform name bound as parent,
    ///               childTransform:  string — actual Unity Transform name bound as child,
    ///               position, rotation, scale, lookAt, enabled: bool,
    ///               alias:           string? (only when non-empty)
    ///             }
    ///
    ///     NodesConstraints is an optional Studio plugin. If the mod isn't
    ///     installed, this tool throws at construction time.
    /// </summary>
    internal class StudioAddConstraintTool : ITool
    {
        /// <summary>
        /// The availability check runs only here, so Execute never checks Available again. Apply
        /// still checks PluginInstance, because the instance can be null even when the type was
        /// found.
        /// </summary>
        public StudioAddConstraintTool()
        {
            if (!NodesConstraintsReflection.Available)
                throw new Exception(
                    "NodesConstraints not loaded — studio_add_constraint unavailable.");
        }

        public string Name => "studio_add_constraint";

        public string Description =>
            "Create a parent→child constraint between two Studio OCIs via the NodesConstraints mod. " +
            "Defaults link position + rotation, scale off, lookAt off, enabled on, no mirroring. " +
            "parentBone / childBone optionally target a specific bone on a character (matches OCIChar.listBones / listIKTarget by name, e.g. 'cf_j_neck' or 'cf_t_hand_R', with a recursive hierarchy-search fallback for deep skin bones). " +
            "Pass enabled=false to create it in a disabled state. Requires Studio mode and NodesConstraints.";

        /// <summary>
        /// A new JObject is built on every access. Only parentId and childId are required; all
        /// other properties fall back to the defaults applied in Execute.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["parentId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the parent OCI."
                },
                ["childId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the child OCI."
                },
                ["parentBone"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional bone name on the parent (for OCIChar)."
                },
                ["childBone"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional bone name on the child (for OCIChar)."
                },
                ["position"] = Flag("Link position. Default true."),
                ["rotation"] = Flag("Link rotation. Default true."),
                ["scale"] = Flag("Link scale. Default false."),
                ["lookAt"] = Flag("Orient the child to face the parent. Default false."),
                ["enabled"] = Flag("Whether the constraint is active. Default true."),
                ["positionOffset"] = Vec3("Position offset [x,y,z]. Default [0,0,0]."),
                ["rotationOffset"] = Vec3("Rotation offset as Euler degrees [x,y,z]. Default [0,0,0]."),
                ["scaleOffset"] = Vec3("Scale offset [x,y,z]. Default [0,0,0]."),
                ["alias"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional display name for this constraint."
                }
            },
            ["required"] = new JArray { "parentId", "childId" }
        };

        /// <summary>
        /// Defaults for these boolean properties appear only in the description text. The defaults
        /// that actually apply come from the Bool calls in Execute.
        /// </summary>
        private static JObject Flag(string desc)
        {
            return new JObject { ["type"] = "boolean", ["description"] = desc };
        }

        /// <summary>
        /// The schema asks for exactly three numbers, but Vec itself ignores extra items and
        /// replaces shorter arrays with the default.
        /// </summary>
        private static JObject Vec3(string desc)
        {
            return new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = "number" },
                ["minItems"] = 3,
                ["maxItems"] = 3,
                ["description"] = desc
            };
        }

        /// <summary>
        /// All parsing finishes before the main-thread hop, so a bad argument fails without
        /// touching Studio state.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("studio_add_constraint: arguments required.");

            // Ids are not checked against the scene here. An unknown id is reported later by
            // ResolveOci, inside Apply.
            var parentId = arguments["parentId"].Value<int>();
            var childId = arguments["childId"].Value<int>();
            string parentBone = Str(arguments, "parentBone");
            string childBone = Str(arguments, "childBone");
            bool position = Bool(arguments, "position", true);
            bool rotation = Bool(arguments, "rotation", true);
            bool scale = Bool(arguments, "scale", false);
            bool lookAt = Bool(arguments, "lookAt", false);
            bool enabled = Bool(arguments, "enabled", true);

            Vector3 positionOffset = Vec(arguments, "positionOffset", Vector3.zero);
            Vector3 rotationEuler = Vec(arguments, "rotationOffset", Vector3.zero);
            Vector3 scaleOffset = Vec(arguments, "scaleOffset", Vector3.zero);
            // A missing alias becomes an empty string so the reflected call always gets a string.
            // The empty value is also why the output leaves alias out.
            string alias = Str(arguments, "alias") ?? "";

            // This blocks until Apply finishes on the main thread, with 10000 passed as the wait
            // limit. Exceptions raised in Apply are what the caller sees as tool errors.
            var result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(parentId, childId, parentBone, childBone,
                position, rotation, scale, lookAt, enabled,
                positionOffset, rotationEuler, scaleOffset, alias), 10000);

            // The result is serialised as compact JSON inside a single text content item.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };
        }

        // ----------------------------------------------------------------------
        // Main-thread body — all reflection and Unity API work lives here
        // ----------------------------------------------------------------------

        private static JObject Apply(int parentId, int childId,
                                     string parentBone, string childBone,
                                     bool position, bool rotation, bool scale, bool lookAt, bool enabled,
                                     Vector3 positionOffset, Vector3 rotationEuler, Vector3 scaleOffset,
                                     string alias)
        {
            // A missing Studio instance or object dictionary means no Studio scene is loaded, so
            // nothing can be resolved.
            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            var parentOci = ResolveOci(studio, parentId, "parentId");
            var childOci = ResolveOci(studio, childId, "childId");

            // Both transforms are resolved before the plugin is touched, so a bad bone name leaves
            // the constraint list unchanged.
            var parentTf = ResolveTransform(parentOci, parentBone, "parentBone");
            var childTf = ResolveTransform(childOci, childBone, "childBone");

            // Example: parentId=5 and childId=5 with no bone names both resolve to the same
            // guideObject.transformTarget, and are rejected here.
            if (parentTf == childTf)
                throw new Exception("studio_add_constraint: parent and child resolve to the same Transform.");

            // The plugin instance is fetched only now, after all scene lookups have succeeded.
            var plugin = NodesConstraintsReflection.PluginInstance;
            if (plugin == null) throw new Exception("NodesConstraints plugin instance not available yet.");

            // The overload takes the rotation offset as a Quaternion, so the Euler degrees from
            // the input are converted here. The list tool turns it back with eulerAngles.
            var rotationOffset = Quaternion.Euler(rotationEuler);

            // Use the 10-arg AddConstraint overload (enabled is the 1st param).
            var args = new object[]
            {
                enabled, parentTf, childTf,
                position, positionOffset,
                rotation, rotationOffset,
                scale, scaleOffset,
                alias
            };
            // The array's order and types must match the overload's parameters exactly, because
            // Invoke binds them by position.
            var constraint = NodesConstraintsReflection.AddConstraint10Arg.Invoke(plugin, args);
            if (constraint == null)
                throw new Exception("studio_add_constraint: AddConstraint returned null " +
                                    "(a constraint between this parent/child pair already exists, " +
                                    "or swapped direction).");

            // Resolve the index of the newly-added element in _constraints.
            var list = NodesConstraintsReflection.ConstraintsField.GetValue(plugin) as System.Collections.IList;
            // This assumes AddConstraint appended the constraint to the end of the list. Example:
            // if the list holds 4 entries after the call, the index reported is 3. It is -1 when
            // the field value is not an IList.
            int createdIndex = list != null ? list.Count - 1 : -1;

            // Apply LookAt (not part of the AddConstraint call).
            if (lookAt && NodesConstraintsReflection.C_LookAt != null)
                NodesConstraintsReflection.C_LookAt.SetValue(constraint, true);

            // Enabled is written again after creation, independently of the value already passed
            // as the first AddConstraint argument.
            if (NodesConstraintsReflection.C_Enabled != null)
                NodesConstraintsReflection.C_Enabled.SetValue(constraint, enabled);

            // These flags echo the request rather than being read back from the constraint.
            var result = new JObject
            {
                ["index"] = createdIndex,
                ["parentId"] = parentId,
                ["childId"] = childId,
                ["parentTransform"] = parentTf.name,
                ["childTransform"] = childTf.name,
                ["position"] = position,
                ["rotation"] = rotation,
                ["scale"] = scale,
                ["lookAt"] = lookAt,
                ["enabled"] = enabled
            };
            if (!string.IsNullOrEmpty(alias))
                result["alias"] = alias;
            return result;
        }

        /// <summary>
        /// The label names the failing argument in the error, e.g. "childId=12 not found".
        /// </summary>
        private static global::Studio.ObjectCtrlInfo ResolveOci(
            global::Studio.Studio studio, int id, string label)
        {
            global::Studio.ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(id, out oci))
                throw new Exception($"studio_add_constraint: {label}={id} not found.");
            return oci;
        }

        /// <summary>
        ///     Returns the Unity Transform on which the constraint should be applied.
        ///     When <paramref name="boneName"/> is non-null, tries OCIChar.listBones /
        ///     listIKTarget first, then falls back to a recursive hierarchy search
        ///     from the OCI root (handles vertex-weight skin bones that live deep
        ///     under the root rather than in the IK→FK skeleton).
        /// </summary>
        private static Transform ResolveTransform(
            global::Studio.ObjectCtrlInfo oci, string boneName, string label)
        {
            // Without a bone name, any object type works: its guideObject's target is used.
            // Replacing "Bone" with "Id" makes the error name the id argument, e.g. parentBone
            // becomes parentId.
            if (string.IsNullOrEmpty(boneName))
            {
                if (oci.guideObject == null || oci.guideObject.transformTarget == null)
                    throw new Exception($"studio_add_constraint: {label.Replace("Bone", "Id")} has no guideObject.transformTarget.");
                return oci.guideObject.transformTarget;
            }

            // Bone lookup is only defined for characters. A bone name on an item or folder is
            // rejected rather than ignored.
            var chara = oci as global::Studio.OCIChar;
            if (chara == null)
                throw new Exception($"studio_add_constraint: {label} requires an OCIChar.");

            // Search order is listBones, then listIKTarget, then the hierarchy, and the first
            // exact match wins. A name present in both lists therefore binds to the listBones
            // entry.
            if (chara.listBones != null)
            {
                foreach (var bone in chara.listBones)
                {
                    if (bone == null || bone.guideObject == null || bone.guideObject.transformTarget == null)
                        continue;
                    var n = bone.guideObject.transformTarget.name;
                    // The suffix "(work)" is six characters long; removing it lets
                    // "cf_j_neck(work)" match the input "cf_j_neck". The comparison is exact and
                    // case-sensitive.
                    if (n != null && n.EndsWith("(work)")) n = n.Substring(0, n.Length - 6);
                    if (n == boneName)
                        return bone.guideObject.transformTarget;
                }
            }
            if (chara.listIKTarget != null)
            {
                foreach (var ik in chara.listIKTarget)
                {
                    if (ik == null || ik.guideObject == null || ik.guideObject.transformTarget == null)
                        continue;
                    var n = ik.guideObject.transformTarget.name;
                    if (n != null && n.EndsWith("(work)")) n = n.Substring(0, n.Length - 6);
                    if (n == boneName)
                        return ik.guideObject.transformTarget;
                }
            }

            // Fallback: recursive hierarchy search from the OCI root.
            var root = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            // The fallback starts from the character's own guideObject target. It is skipped when
            // that target is missing, and the lookup then ends in the error below.
            if (root != null)
            {
                var found = FindDescendantByName(root, boneName);
                if (found != null)
                    return found;
            }

            throw new Exception($"studio_add_constraint: {label}='{boneName}' not found on OCIChar " +
                                $"(listBones / listIKTarget / hierarchy search exhausted).");
        }

        /// <summary>
        /// All direct children are compared before any recursion, so a direct child wins over a
        /// deeper namesake. Deeper levels are searched depth-first in child order. The root itself
        /// is never compared, and null means no descendant matched.
        /// </summary>
        private static Transform FindDescendantByName(Transform root, string name)
        {
            int n = root.childCount;
            for (int i = 0; i < n; i++)
            {
                var child = root.GetChild(i);
                if (child.name == name) return child;
            }
            for (int i = 0; i < n; i++)
            {
                var found = FindDescendantByName(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // ----------------------------------------------------------------------
        // Argument parsing helpers
        // ----------------------------------------------------------------------

        private static bool Bool(JObject args, string name, bool def)
        {
            // Both an absent property and an explicit JSON null fall back to the default. Any
            // other token is converted by Value<bool>.
            if (args[name] == null || args[name].Type == JTokenType.Null) return def;
            return args[name].Value<bool>();
        }

        /// <summary>
        /// Returns null for an absent property or a JSON null, so callers can tell "not given"
        /// apart from an empty string.
        /// </summary>
        private static string Str(JObject args, string name)
        {
            if (args[name] == null || args[name].Type == JTokenType.Null) return null;
            return args[name].Value<string>();
        }

        /// <summary>
        /// Anything that is not an array of at least three items yields the default. Example: [1,2]
        /// gives Vector3.zero, and [1,2,3,4] gives (1,2,3).
        /// </summary>
        private static Vector3 Vec(JObject args, string name, Vector3 def)
        {
            var arr = args[name] as JArray;
            if (arr == null || arr.Count < 3) return def;
            return new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
        }
    }
}
