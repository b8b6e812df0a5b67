/*
 * Reports the KKPE state of one Studio object: whether a KKPE pose controller is attached, which
 * editor modules it exposes, the names of its DynamicBone roots and the identifiers of its
 * blendshape renderers. Execute reads objectId, runs Apply synchronously on the main thread and
 * wraps the compact JSON as the text of a single content entry. Apply finds the object in Studio's
 * dicObjectCtrl and reads the editors through KkpeReflection. The two list helpers then turn the
 * editors' reflected data into string arrays.
 */
using System;
using System.Collections;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    internal class StudioKkpeStateTool : ITool
    {
        /// <summary>
        /// The constructor throws when KkpeReflection reports KKPE as unavailable, so no instance
        /// of the tool can exist without the mod.
        /// </summary>
        public StudioKkpeStateTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_state unavailable.");
        }

        public string Name => "studio_kkpe_state";

        public string Description =>
            "Inspect KKPE state for one OCI. Returns whether KKPE is attached, "
            + "which editor modules are available (bones / blendshapes / dynamicbones / boobs / colliders / ik), "
            + "the list of DynamicBone roots, and the list of blendshape renderer paths. "
            + "Use the returned names as inputs to studio_kkpe_set_bone, studio_kkpe_set_blend_shape, "
            + "studio_kkpe_set_dynamic_bone, and studio_kkpe_set_boobs. Requires Studio mode and KKPE mod.";

        /// <summary>
        /// Declares a single required non-negative integer, objectId; a new schema object is built
        /// on every read.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer", ["minimum"] = 0,
                            ["description"] = "dicKey of the OCI to inspect.",
                        },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// The payload from Apply is serialized without indentation and becomes the text of one
        /// content item of type "text".
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("studio_kkpe_state: arguments required.");
            int objectId = arguments["objectId"].Value<int>();

            // Apply reads Studio objects and Unity components, so it runs on the main thread; this
            // call blocks the caller for up to 5000 ms.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() => Apply(objectId), timeoutMs: 5000);
            var wrapper = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None),
            };
            var content = new JArray { wrapper };
            return new JObject { ["content"] = content };
        }

        /// <summary>
        /// A missing Studio instance or dictionary and an unknown objectId each throw, while an
        /// object with no pose controller is reported as a normal result.
        /// </summary>
        private static JObject Apply(int objectId)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out ObjectCtrlInfo oci))
                throw new Exception("studio_kkpe_state: objectId " + objectId + " not found.");

            var result = new JObject { ["objectId"] = objectId };

            Component poseCtrl = KkpeReflection.GetPoseController(oci);
            // The no-KKPE branch still sets all four keys, with false and empty arrays, so callers
            // see the same shape in both cases.
            if (poseCtrl == null)
            {
                result["kkpeAvailable"] = false;
                result["availableModules"] = new JArray();
                result["dynamicBoneRoots"] = new JArray();
                result["blendShapeRenderers"] = new JArray();
                return result;
            }

            result["kkpeAvailable"] = true;
            var modules = new JArray();

            // Each editor is fetched by its private field name on the pose controller, and a null
            // result means that module is absent.
            object bonesEd      = KkpeReflection.GetEditor(poseCtrl, "_bonesEditor");
            object blendShapeEd = KkpeReflection.GetEditor(poseCtrl, "_blendShapesEditor");
            object dbEd         = KkpeReflection.GetEditor(poseCtrl, "_dynamicBonesEditor");
            object boobsEd      = KkpeReflection.GetEditor(poseCtrl, "_boobsEditor");
            object collidersEd  = KkpeReflection.GetEditor(poseCtrl, "_collidersEditor");
            object ikEd         = KkpeReflection.GetEditor(poseCtrl, "_ikEditor");

            // Module names are added in a fixed order and only for editors that resolved; if only
            // the bones and IK editors exist, availableModules is ["bones","ik"].
            if (bonesEd != null)      modules.Add("bones");
            if (blendShapeEd != null) modules.Add("blendshapes");
            if (dbEd != null)         modules.Add("dynamicbones");
            if (boobsEd != null)      modules.Add("boobs");
            if (collidersEd != null)  modules.Add("colliders");
            if (ikEd != null)         modules.Add("ik");
            result["availableModules"] = modules;

            // The editors are passed even when null, because both helpers return an empty array in
            // that case.
            result["dynamicBoneRoots"]    = ListDynamicBoneRoots(dbEd);
            result["blendShapeRenderers"] = ListBlendShapeRenderers(blendShapeEd, oci);

            return result;
        }

        /// <summary>
        /// Each non-null entry of the editor's dynamic bone list is named first by the reflected
        /// CalculateRoot and then by the name of its m_Root transform. Entries that yield no name
        /// are dropped, so the result can be shorter than the list, and duplicate names are kept.
        /// </summary>
        private static JArray ListDynamicBoneRoots(object dbEditor)
        {
            var arr = new JArray();
            // An absent editor or an unresolved list field gives an empty array rather than an
            // error.
            if (dbEditor == null || KkpeReflection.DynamicBonesEditor_DynamicBones == null) return arr;

            var list = KkpeReflection.DynamicBonesEditor_DynamicBones.GetValue(dbEditor) as IList;
            if (list == null) return arr;

            MethodInfo calcRoot = KkpeReflection.DynamicBonesEditor_CalculateRoot;
            foreach (object entry in list)
            {
                if (entry == null) continue;
                string rootName = null;
                if (calcRoot != null)
                {
                    // An exception from the reflected call is discarded and treated as "no name",
                    // so one bad entry does not stop the listing.
                    try { rootName = calcRoot.Invoke(dbEditor, new object[] { entry }) as string; }
                    catch { }
                }
                if (string.IsNullOrEmpty(rootName))
                {
                    // Fall back to entry.m_Root.name.
                    FieldInfo rootField = entry.GetType().GetField("m_Root", BindingFlags.Public | BindingFlags.Instance);
                    if (rootField != null)
                    {
                        UnityEngine.Transform t = rootField.GetValue(entry) as UnityEngine.Transform;
                        if (t != null) rootName = t.name;
                    }
                }
                if (!string.IsNullOrEmpty(rootName))
                    arr.Add(rootName);
            }
            return arr;
        }

        /// <summary>
        /// The keys of the editor's renderer dictionary are used when it has any entries. Otherwise
        /// the object's hierarchy is scanned for renderers that carry blendshapes.
        /// </summary>
        private static JArray ListBlendShapeRenderers(object bsEditor, ObjectCtrlInfo oci)
        {
            var arr = new JArray();
            if (bsEditor == null) return arr;

            IDictionary dict = KkpeReflection.GetBlendRenderers(bsEditor);
            if (dict != null && dict.Count > 0)
            {
                foreach (object k in dict.Keys)
                {
                    // Each non-null key is emitted through ToString.
                    if (k != null) arr.Add(k.ToString());
                }
                return arr;
            }

            // Editor not yet populated — scan the OCI hierarchy directly.
            UnityEngine.Transform tg = (oci != null && oci.guideObject != null) ? oci.guideObject.transformTarget : null;
            if (tg == null) return arr;

            // Passing true includes inactive children, so hidden meshes are listed too.
            SkinnedMeshRenderer[] skinnedList = tg.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer smr in skinnedList)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                // Meshes with zero blendshapes are skipped, because they have nothing to edit.
                if (smr.sharedMesh.blendShapeCount <= 0) continue;
                // Paths are relative to the guide object's target transform, and an empty path is
                // not added.
                string path = KkpeReflection.GetRelativePath(tg, smr.transform);
                if (!string.IsNullOrEmpty(path)) arr.Add(path);
            }
            return arr;
        }
    }
}
