/*
 * Writes or resets the local transform of one bone on a Studio object through KKPE's bone editor.
 * Execute parses the arguments into Params and runs Apply on the main thread. Apply resolves the
 * object, its PoseController and BonesEditor, then takes exactly one branch: resetAll, resetBone,
 * or a write. A write sets the Transform directly and mirrors each value into the bone's entry in
 * the editor's _dirtyBones dictionary, first creating that entry with the current transform as its
 * baseline if it is missing. Resets go through the editor's SetBoneNotDirtyIf method, called by
 * reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    /// <summary>
    /// studio_kkpe_set_bone — writes the named bone's local transform on the
    /// supplied OCI and registers the change in BonesEditor._dirtyBones.
    /// Without registering the change there, KKPE re-applies its stored
    /// values every LateUpdate and reverts the change.
    /// </summary>
    /// <remarks>
    /// Two extra capabilities worth noting:
    ///   1. The optional <c>resetBone</c> / <c>resetAll</c> flags revert
    ///      one or every bone to its original transform. Pass only
    ///      <c>resetAll: true</c> to wipe a PoseController's history without
    ///      having to enumerate bones.
    ///   2. <c>bonePos</c> / <c>boneRot</c> / <c>boneScale</c> are all
    ///      optional - pass only the components you want to change. <c>boneRot</c>
    ///      takes Euler degrees (normalised to ±180).
    /// </remarks>
    internal class StudioKkpeSetBoneTool : ITool
    {
        public StudioKkpeSetBoneTool()
        {
            // Only _dirtyBones is required here; SetBoneNotDirtyIf may still be unresolved, in
            // which case the reset helpers skip the per-bone call.
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_set_bone unavailable.");
            if (KkpeReflection.BonesEditor_DirtyBones == null)
                throw new Exception("KKPE BonesEditor._dirtyBones not resolvable on this build.");
        }

        /// <summary>
        /// Binding target for Execute: only objectId is mandatory, and a vector left null means
        /// that component is not changed.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)]
            public int ObjectId { get; set; }
            [JsonProperty("boneName")]
            public string BoneName { get; set; }
            [JsonProperty("bonePos")]
            public float[] BonePos { get; set; }
            [JsonProperty("boneRot")]
            public float[] BoneRot { get; set; }
            [JsonProperty("boneScale")]
            public float[] BoneScale { get; set; }
            [JsonProperty("resetBone")]
            public bool ResetBone { get; set; }
            [JsonProperty("resetAll")]
            public bool ResetAll { get; set; }
            /// <summary>
            /// Apply indexes elements [0], [1] and [2] of each non-null vector, which relies on
            /// these checks against length 3.
            /// </summary>
            public void Validate(string tool)
            {
                Check.Vector(tool, "bonePos", BonePos, 3);
                Check.Vector(tool, "boneRot", BoneRot, 3);
                Check.Vector(tool, "boneScale", BoneScale, 3);
            }
        }

        public string Name { get { return "studio_kkpe_set_bone"; } }

        public string Description
        {
            get
            {
                return "Set or reset a KKPE-tracked bone on an OCI. KKPE re-applies " +
                       "stored values every LateUpdate, so this both writes the transform " +
                       "and registers the change in KKPE's _dirtyBones dict so the value " +
                       "persists. Pass any of bonePos / boneRot / boneScale (Euler degrees, " +
                       "normalised to ±180) to update; pass resetBone=true with boneName to " +
                       "revert one bone; pass resetAll=true to revert every KKPE-modified " +
                       "bone on this OCI. Requires Studio mode and KKPE mod.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();

                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCI whose bone you want to modify."
                };
                props["boneName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Bone name (any descendant transform of the OCI). Required unless resetAll=true."
                };
                props["bonePos"] = Vec3Schema("Local position (3 floats). Optional.");
                props["boneRot"] = Vec3Schema("Local rotation as Euler XYZ in degrees (3 floats). Optional.");
                props["boneScale"] = Vec3Schema("Local scale (3 floats). Optional.");
                props["resetBone"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "When true, revert this bone to its original transform."
                };
                props["resetAll"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "When true, revert every KKPE-modified bone on this OCI. boneName is ignored."
                };

                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        /// <summary>
        /// Shared schema for the three vector inputs: exactly three numbers, set by minItems and
        /// maxItems.
        /// </summary>
        private static JObject Vec3Schema(string desc)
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

        public JObject Execute(JObject arguments)
        {
            // Parsing happens on the calling thread; only Apply is moved to the main thread.
            var p = Args.Parse<Params>(arguments, Name);

            // Apply touches Transforms and KKPE components, so it runs through the main-thread
            // runner, and its result is used directly below.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(p.ObjectId, p.BoneName, p.BonePos, p.BoneRot, p.BoneScale, p.ResetBone, p.ResetAll), 5000);

            JObject textBlock = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { textBlock } };
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        private static JObject Apply(int objectId, string boneName,
            float[] bonePos, float[] boneRot, float[] boneScale,
            bool resetBone, bool resetAll)
        {
            var studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out global::Studio.ObjectCtrlInfo oci))
            {
                throw new Exception("studio_kkpe_set_bone: objectId " + objectId + " not found.");
            }

            var poseComp = KkpeReflection.GetPoseController(oci);
            if (poseComp == null)
            {
                throw new Exception("studio_kkpe_set_bone: KKPE PoseController not on objectId " + objectId + ".");
            }
            var bonesEditor = KkpeReflection.GetEditor(poseComp, "_bonesEditor");
            if (bonesEditor == null)
            {
                throw new Exception("studio_kkpe_set_bone: KKPE BonesEditor not available for objectId " + objectId + ".");
            }

            // resetAll takes precedence over every other argument, including boneName and
            // resetBone, and is checked before boneName is required. resetCount comes from
            // ResetAllBones.
            if (resetAll)
            {
                int resetCount = ResetAllBones(bonesEditor);
                return new JObject
                {
                    ["objectId"] = objectId,
                    ["resetAll"] = true,
                    ["resetCount"] = resetCount
                };
            }

            if (string.IsNullOrEmpty(boneName))
            {
                throw new Exception("studio_kkpe_set_bone: boneName is required (unless resetAll=true).");
            }

            // A bone name that can't be resolved fails the call before anything is changed.
            var bone = KkpeReflection.FindBone(oci, boneName);
            if (bone == null)
            {
                throw new Exception("studio_kkpe_set_bone: bone '" + boneName +
                                    "' not found on objectId " + objectId + ".");
            }

            // resetBone takes precedence over bonePos, boneRot and boneScale, which are ignored in
            // this branch. The response reports resetBone true even when ResetOneBone could not
            // invoke the KKPE method.
            if (resetBone)
            {
                ResetOneBone(bonesEditor, bone);
                return new JObject
                {
                    ["objectId"] = objectId,
                    ["boneName"] = boneName,
                    ["resetBone"] = true
                };
            }

            // _dirtyBones is keyed by the bone's GameObject, not by its Transform.
            object dictKey = bone.gameObject;
            object dirtyData = null;
            // The entry is found or created before the transform is written below, so that a newly
            // created entry's original* fields hold the values as they were before this call.
            var bonesDict = KkpeReflection.BonesEditor_DirtyBones.GetValue(bonesEditor) as IDictionary;
            if (bonesDict != null)
            {
                if (bonesDict.Contains(dictKey))
                {
                    // An existing entry keeps its earlier baseline; only its current position,
                    // rotation or scale is overwritten below.
                    dirtyData = bonesDict[dictKey];
                }
                else
                {
                    // Create a new TransformData entry capturing the *current*
                    // (pre-modification) transform as the original baseline.
                    dirtyData = CreateTransformData(bone);
                    if (dirtyData != null)
                    {
                        bonesDict[dictKey] = dirtyData;
                    }
                }
            }

            bool anyComponent = false;
            JObject result = new JObject
            {
                ["objectId"] = objectId,
                ["boneName"] = boneName
            };

            // Each component goes both to the live Transform and to the matching field of the
            // dirty entry, because KKPE re-applies stored values every LateUpdate (per the class
            // summary) and would otherwise undo the Transform write.
            if (bonePos != null)
            {
                Vector3 v = new Vector3(bonePos[0], bonePos[1], bonePos[2]);
                bone.localPosition = v;
                KkpeReflection.SetFieldOrProperty(dirtyData, "position", v);
                result["bonePos"] = new JArray { v.x, v.y, v.z };
                anyComponent = true;
            }
            if (boneRot != null)
            {
                // The rotation is validated, normalised and turned into a quaternion for both the
                // Transform and the dirty entry. The response echoes the normalised Euler angles,
                // not the raw input.
                string rotErr;
                if (!RotationHelper.ValidateRotationInput(boneRot, out rotErr))
                    throw new Exception("studio_kkpe_set_bone: " + rotErr);
                Vector3 v = RotationHelper.NormalizeEuler(new Vector3(boneRot[0], boneRot[1], boneRot[2]));
                Quaternion q = Quaternion.Euler(v);
                bone.localRotation = q;
                KkpeReflection.SetFieldOrProperty(dirtyData, "rotation", q);
                result["boneRot"] = new JArray { v.x, v.y, v.z };
                anyComponent = true;
            }
            if (boneScale != null)
            {
                Vector3 v = new Vector3(boneScale[0], boneScale[1], boneScale[2]);
                bone.localScale = v;
                KkpeReflection.SetFieldOrProperty(dirtyData, "scale", v);
                result["boneScale"] = new JArray { v.x, v.y, v.z };
                anyComponent = true;
            }

            // A call with neither a reset flag nor any vector is rejected here.
            if (!anyComponent)
            {
                throw new Exception("studio_kkpe_set_bone: provide at least one of bonePos, boneRot, boneScale (or resetBone / resetAll).");
            }

            // dirtyBonesTracked is false when no dirty entry was found or created; in that case
            // the Transform was still written.
            result["dirtyBonesTracked"] = (dirtyData != null);
            return result;
        }

        /// <summary>
        /// Returns how many GameObject keys were passed to SetBoneNotDirtyIf without an exception.
        /// Keys of other types are skipped and not counted, and so is every key when the method is
        /// unresolved. A dictionary that can't be read returns 0.
        /// </summary>
        private static int ResetAllBones(object bonesEditor)
        {
            var dictField = KkpeReflection.BonesEditor_DirtyBones;
            var dict = dictField.GetValue(bonesEditor) as IDictionary;
            if (dict == null) return 0;

            // Snapshot keys to avoid mutating during enumeration.
            var keys = new List<object>();
            // SetBoneNotDirtyIf may remove entries from this dictionary, and changing a dictionary
            // while enumerating its Keys throws, so the keys are copied first.
            foreach (object k in dict.Keys) keys.Add(k);

            // Use the private SetBoneNotDirtyIf(GameObject) method via reflection.
            int count = 0;
            var method = KkpeReflection.BonesEditor_SetBoneNotDirtyIf;
            foreach (var key in keys)
            {
                var go = key as GameObject;
                if (go == null) continue;
                if (method == null) continue;
                // A failure on one bone is swallowed so that the remaining bones are still reset.
                try { method.Invoke(bonesEditor, new object[] { go }); count++; }
                catch { /* skip individual failures */ }
            }

            // In case the SetBoneNotDirtyIf path didn't empty the dict,
            // clear it directly so a "resetAll=true" call always finishes.
            try { dict.Clear(); } catch { }

            // The count reflects method calls only, not entries removed by Clear, so it can be 0
            // while the dictionary was still emptied.
            return count;
        }

        /// <summary>
        /// Resets one bone through SetBoneNotDirtyIf; if the method is unresolved or throws, it
        /// returns with no change and no error.
        /// </summary>
        private static void ResetOneBone(object bonesEditor, Transform bone)
        {
            var method = KkpeReflection.BonesEditor_SetBoneNotDirtyIf;
            if (method == null) return;
            try { method.Invoke(bonesEditor, new object[] { bone.gameObject }); }
            catch { }
        }

        /// <summary>
        /// Builds a KKPE TransformData by reflection, with its original* fields set to the bone's
        /// current local transform. It returns null if the type can't be resolved or can't be
        /// created through its parameterless constructor, which leaves the bone without an entry in
        /// _dirtyBones.
        /// </summary>
        private static object CreateTransformData(Transform bone)
        {
            var t = KkpeReflection.ResolveTransformDataType();
            if (t == null) return null;
            object inst;
            try { inst = Activator.CreateInstance(t); }
            catch { return null; }
            KkpeReflection.SetFieldOrProperty(inst, "originalPosition", bone.localPosition);
            KkpeReflection.SetFieldOrProperty(inst, "originalRotation", bone.localRotation);
            KkpeReflection.SetFieldOrProperty(inst, "originalScale", bone.localScale);
            return inst;
        }
    }
}
