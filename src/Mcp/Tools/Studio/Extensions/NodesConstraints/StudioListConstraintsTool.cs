using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints
{
    /// <summary>
    ///     Tool: studio_list_constraints
    ///     Returns every constraint currently in the scene.
    ///
    ///     Output: {
    ///               total: int,
    ///               constraints: [
    ///                 {
    ///                   index:            int,
    ///                   enabled:          bool,
    ///                   lookAt:           bool,
    ///                   mirrorPosition:   bool,
    ///                   mirrorRotation:   bool,
    ///                   mirrorScale:      bool,
    ///                   scale:            bool,
    ///                   rotation:         bool,
    ///                   position:         bool,
    ///                   alias:            string?,
    ///                   parentObjectId:   int?     — dicKey of the parent OCI, when resolvable,
    ///                   childObjectId:    int?     — dicKey of the child OCI, when resolvable,
    ///                   parentTransform:  string,  — Unity Transform name at constraint time,
    ///                   childTransform:   string,
    ///                   positionOffset:   [x,y,z],
    ///                   rotationOffset:   [x,y,z],  — Euler degrees of the quaternion,
    ///                   scaleOffset:      [x,y,z]
    ///                 }, ...
    ///               ]
    ///             }
    /// </summary>
    internal class StudioListConstraintsTool : ITool
    {
        /// <summary>
        /// Throwing here keeps the tool from being constructed at all when the NodesConstraints
        /// reflection targets were not found.
        /// </summary>
        public StudioListConstraintsTool()
        {
            if (!NodesConstraintsReflection.Available)
                throw new Exception(
                    "NodesConstraints not loaded — studio_list_constraints unavailable.");
        }

        public string Name => "studio_list_constraints";

        public string Description =>
            "List every NodesConstraints constraint currently in the scene with " +
            "{index, enabled, parentObjectId?, childObjectId?, parentTransform, childTransform, " +
            "position/rotation/scale/lookAt, mirror flags, offsets, alias}. " +
            "Requires Studio mode and NodesConstraints.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject()
        };

        public JObject Execute(JObject arguments)
        {
            // Build reads Unity objects and Studio scene state, so it runs on the main thread;
            // this call waits up to 10000 ms for it.
            var result = KKMCPPlugin.RunOnMainThreadSync(() => Build(), 10000);

            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };
        }

        private static JObject Build()
        {
            var plugin = NodesConstraintsReflection.PluginInstance;
            if (plugin == null) throw new Exception("NodesConstraints plugin instance not available yet.");

            // The raw list is read by reflection, so each entry is handled as an untyped object.
            var list = NodesConstraintsReflection.ConstraintsField.GetValue(plugin) as IList;
            if (list == null) throw new Exception("NodesConstraints._constraints is null.");

            // Build a reverse map from GuideObject → ObjectCtrlInfo.dicKey, so we
            // can surface parentObjectId / childObjectId on each constraint.
            var guideToOci = BuildGuideObjectMap();
            var rootToOci = BuildRootTransformMap();

            var arr = new JArray();
            // Null entries are skipped but still counted, so "index" stays the position in
            // _constraints and "total" can exceed the length of "constraints".
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (c == null) continue;

                var obj = new JObject { ["index"] = i };

                // Basic booleans
                SetBool(obj, "enabled", NodesConstraintsReflection.C_Enabled, c);

                // Transforms (direct reads off _parent and _child fields)
                var parentGo = NodesConstraintsReflection.C_Parent != null
                    ? NodesConstraintsReflection.C_Parent.GetValue(c)
                    : null;
                var childGo = NodesConstraintsReflection.C_Child != null
                    ? NodesConstraintsReflection.C_Child.GetValue(c)
                    : null;
                var parentTf = NodesConstraintsReflection.C_ParentTransform != null
                    ? NodesConstraintsReflection.C_ParentTransform.GetValue(c) as Transform
                    : null;
                var childTf = NodesConstraintsReflection.C_ChildTransform != null
                    ? NodesConstraintsReflection.C_ChildTransform.GetValue(c) as Transform
                    : null;

                // Keys are left out rather than written as null when a transform is missing, so
                // consumers must treat both names as optional.
                if (parentTf != null) obj["parentTransform"] = parentTf.name;
                if (childTf != null) obj["childTransform"] = childTf.name;

                // Resolve GuideObject → owning OCI dicKey if possible.
                // Fast path: direct reference match (works for OCI-root and
                // OCI-as-bone cases). Fallback: hierarchy walk from the
                // transforms to the nearest root instance transform, covering
                // accessory bones whose GOTarget is a skin transform per-level.
                if (parentGo != null && guideToOci.TryGetValue(parentGo, out var pId))
                    obj["parentObjectId"] = pId;
                else if (ResolveOwnerByHierarchy(parentTf, rootToOci, out pId))
                    obj["parentObjectId"] = pId;

                // The child is resolved the same way as the parent: exact GuideObject match first,
                // then the hierarchy walk.
                if (childGo != null && guideToOci.TryGetValue(childGo, out var cId))
                    obj["childObjectId"] = cId;
                else if (ResolveOwnerByHierarchy(childTf, rootToOci, out cId))
                    obj["childObjectId"] = cId;

                // Link/mirror booleans
                SetBool(obj, "position", NodesConstraintsReflection.C_Position, c);
                SetBool(obj, "rotation", NodesConstraintsReflection.C_Rotation, c);
                SetBool(obj, "scale", NodesConstraintsReflection.C_Scale, c);
                SetBool(obj, "lookAt", NodesConstraintsReflection.C_LookAt, c);
                SetBool(obj, "mirrorPosition", NodesConstraintsReflection.C_MirrorPosition, c);
                SetBool(obj, "mirrorRotation", NodesConstraintsReflection.C_MirrorRotation, c);
                SetBool(obj, "mirrorScale", NodesConstraintsReflection.C_MirrorScale, c);

                // Offsets
                if (NodesConstraintsReflection.C_PositionOffset != null)
                    obj["positionOffset"] = Vec((Vector3)NodesConstraintsReflection.C_PositionOffset.GetValue(c));
                if (NodesConstraintsReflection.C_RotationOffset != null)
                {
                    // Unity reports eulerAngles in the 0 to 360 range, so an offset of -90 degrees
                    // about Y is listed as 270.
                    var q = (Quaternion)NodesConstraintsReflection.C_RotationOffset.GetValue(c);
                    obj["rotationOffset"] = Vec(q.eulerAngles);
                }
                if (NodesConstraintsReflection.C_ScaleOffset != null)
                    obj["scaleOffset"] = Vec((Vector3)NodesConstraintsReflection.C_ScaleOffset.GetValue(c));

                var alias = NodesConstraintsReflection.C_Alias != null
                    ? NodesConstraintsReflection.C_Alias.GetValue(c) as string
                    : null;
                // An empty alias is treated like no alias and the key is left out.
                if (!string.IsNullOrEmpty(alias))
                    obj["alias"] = alias;

                arr.Add(obj);
            }

            return new JObject
            {
                ["total"] = list.Count,
                ["constraints"] = arr
            };
        }

        /// <summary>
        /// A missing field or a value that fails to read or cast as bool leaves the key out without
        /// any error.
        /// </summary>
        private static void SetBool(JObject obj, string name, FieldInfo fi, object instance)
        {
            if (fi == null) return;
            try { obj[name] = (bool)fi.GetValue(instance); }
            catch { }
        }

        private static JArray Vec(Vector3 v)
        {
            return new JArray { v.x, v.y, v.z };
        }

        /// <summary>
        ///     Builds a map of GuideObject → dicKey for every guide object
        ///     in the current scene — both OCIs' own guideObjects and any
        ///     OCIChar.listBones GuideObjects. This lets us surface
        ///     parentObjectId/childObjectId on constraints whose _parent /
        ///     _child GuideObjects are one of those references.
        /// </summary>
        private static Dictionary<object, int> BuildGuideObjectMap()
        {
            // Later entries overwrite earlier ones, so a GuideObject reachable from two dicKeys
            // maps to the last one enumerated.
            var map = new Dictionary<object, int>();

            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null) return map;

            foreach (var kv in studio.dicObjectCtrl)
            {
                var oci = kv.Value;
                if (oci == null) continue;

                if (oci.guideObject != null)
                    map[oci.guideObject] = kv.Key;

                // Bone GuideObjects map to the character's own dicKey, so a constraint on a bone
                // reports the character as its owner.
                if (oci is global::Studio.OCIChar chara && chara.listBones != null)
                {
                    foreach (var bone in chara.listBones)
                    {
                        if (bone != null && bone.guideObject != null)
                            map[bone.guideObject] = kv.Key;
                    }
                }
            }

            return map;
        }

        /// <summary>
        ///     Builds an inverse map from instance-root Transform → dicKey.
        ///     Used by the hierarchy walk to resolve bone-to-owner relationships.
        /// </summary>
        private static Dictionary<Transform, int> BuildRootTransformMap()
        {
            var map = new Dictionary<Transform, int>();

            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null) return map;

            foreach (var kv in studio.dicObjectCtrl)
            {
                var oci = kv.Value;
                if (oci == null || oci.guideObject == null || oci.guideObject.transformTarget == null)
                    continue;
                map[oci.guideObject.transformTarget] = kv.Key;
            }

            return map;
        }

        /// <summary>
        ///     Walks up from the transform's parent chain until it hits a known
        ///     instance-root Transform. The root for KK/KKS/EC instances is the
        ///     GuideObject.transformTarget captured when the OCI was added to the
        ///     scene, so an exact match identifies the owning OCI. Returns false
        ///     if no root is reached (e.g., bone not belonging to a tracked OCI).
        /// </summary>
        private static bool ResolveOwnerByHierarchy(
            Transform tf, Dictionary<Transform, int> rootToOci, out int ociId)
        {
            // Read ociId only when this returns true. A missed TryGetValue leaves it at 0, so -1
            // remains only for a null tf.
            ociId = -1;
            // The walk starts at tf itself, so a transform that is already an instance root
            // resolves to its own dicKey.
            for (var cursor = tf; cursor != null; cursor = cursor.parent)
            {
                if (rootToOci.TryGetValue(cursor, out ociId))
                    return true;
            }
            return false;
        }
    }
}
