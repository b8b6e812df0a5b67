/*
 * Exposes an MCP tool that stores a character bone's current rotation or position as a Timeline
 * keyframe at a given time on that bone's KKPE interpolable. Execute parses and validates the
 * arguments, then does all Studio, KKPE and Timeline work in one main-thread callback. That
 * callback resolves the character and bone, and optionally poses the bone first on both the
 * transform and KKPE's dirty-bone record. It selects the character in Timeline and Studio, points
 * KKPE at the bone, and finds or adds the matching interpolable. It reads the interpolable's
 * current value into a linear-curve keyframe, and the lookup helpers match interpolables by model
 * owner and id, character instance and bone parameter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// `studio_timeline_capture_keyframe`: write the bone's CURRENT rotation (or
    /// position) into a Timeline keyframe at the specified [timeSec], on the
    /// KKPE.boneRot (or KKPE.bonePos) interpolable for the named bone.
    ///
    /// Used for manual / AI-driven correction of imperfect animation curves:
    /// you pause Timeline at the bad frame, call studio_set_bone
    /// to nudge or rotate the bone, then capture the keyframe at that time.
    /// Timeline's existing keyframes elsewhere are preserved.
    ///
    /// The keyframe's <c>value</c> is read through the interpolable's own getter.
    /// </summary>
    internal class StudioTimelineCaptureKeyframeTool : ITool
    {
        /// <summary>
        /// Fails construction when Timeline or KKPE reflection is unavailable, or when the
        /// add-interpolable, Keyframe constructor, GetValue or keyframes handles are unresolved.
        /// Execute therefore calls those handles without null checks; the other Timeline handles it
        /// uses are optional and checked where they are used.
        /// </summary>
        public StudioTimelineCaptureKeyframeTool()
        {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_timeline_capture_keyframe unavailable.");
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_timeline_capture_keyframe unavailable.");
            if (TimelineReflection.AddInterpolableInstance == null)
                throw new Exception("Timeline.AddInterpolable(InterpolableModel) not resolvable.");
            if (TimelineReflection.KeyframeCtor == null
                || TimelineReflection.InterpGetValue == null
                || TimelineReflection.InterpKeyframes == null)
                throw new Exception("Timeline reflection cache missing Keyframe ctor / GetValue / keyframes — studio_timeline_capture_keyframe unavailable.");
        }

        /// <summary>
        /// Stable tool identifier; Execute also passes it to argument parsing and Validate receives
        /// it as the tool label for error messages.
        /// </summary>
        public string Name => "studio_timeline_capture_keyframe";

        public string Description =>
            "Capture the current bone rotation (or position) into a Timeline keyframe "
            + "at the specified time, on the KKPE.boneRot (or KKPE.bonePos) interpolable "
            + "for the named bone. Used for manual / AI-driven correction of imperfect "
            + "VMD retargeting: pause Timeline at the bad frame, run studio_set_bone "
            + "to adjust the rotation, then capture. Replaces any existing keyframe "
            + "at the same time on the same interpolable. Requires Studio + Timeline + KKPE.";

        /// <summary>
        /// Describes the arguments Params binds. objectId, boneName and timeSec are required, and
        /// the enum and three-element limits match the checks in Params.Validate.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar that owns the bone."
                },
                ["boneName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "KK bone Transform name, e.g. 'cf_j_arm00_L', 'cf_j_forearm01_R', 'cf_j_hand_R'."
                },
                ["timeSec"] = new JObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0,
                    ["description"] = "Timeline time in seconds at which to bake the keyframe."
                },
                ["interpolable"] = new JObject
                {
                    ["type"] = "string",
                    ["enum"] = new JArray { "boneRot", "bonePos" },
                    ["description"] = "Which KKPE interpolable to write to. 'boneRot' (default) captures the current localRotation; 'bonePos' captures the current localPosition."
                },
                ["rotation"] = new JObject
                {
                    ["type"] = "array",
                    ["minItems"] = 3,
                    ["maxItems"] = 3,
                    ["items"] = new JObject { ["type"] = "number" },
                    ["description"] = "Optional Euler degrees [x,y,z]. When provided, sets the bone's localRotation AND KKPE's stored value (so the next KKPE LateUpdate won't revert it) before capturing the keyframe. Without this, the tool captures whatever value the bone currently has."
                },
                ["position"] = new JObject
                {
                    ["type"] = "array",
                    ["minItems"] = 3,
                    ["maxItems"] = 3,
                    ["items"] = new JObject { ["type"] = "number" },
                    ["description"] = "Optional position [x,y,z] in bone-local space. Same set-then-capture semantics as rotation, but writes localPosition / KKPE position."
                }
            },
            ["required"] = new JArray { "objectId", "boneName", "timeSec" }
        };

        public JObject Execute(JObject arguments)
        {
            // Binds the JSON into Params, whose Validate enforces a non-empty boneName, timeSec of
            // at least 0, the interpolable choice and three-element vectors.
            var p = Args.Parse<Params>(arguments, Name);
            int objectId = p.ObjectId;
            string boneName = p.BoneName;
            float timeSec = p.TimeSec;
            // A missing or empty interpolable falls back to boneRot, so the default captures
            // localRotation.
            string interpId = string.IsNullOrEmpty(p.Interpolable) ? "boneRot" : p.Interpolable;
            // Only elements 0 to 2 are read, which Validate's length check of 3 makes valid. Both
            // vectors may be given, in which case both rotation and position are applied before
            // capture.
            Vector3? rot = p.Rotation != null ? new Vector3(p.Rotation[0], p.Rotation[1], p.Rotation[2]) : (Vector3?)null;
            Vector3? pos = p.Position != null ? new Vector3(p.Position[0], p.Position[1], p.Position[2]) : (Vector3?)null;

            // The main-thread lambda reads these copies; objectId and timeSec are read directly
            // from their locals.
            string  capturedInterpId = interpId;
            string  capturedBoneName = boneName;
            Vector3? capturedRot = rot;
            Vector3? capturedPos = pos;

            // Unity and Studio objects may only be touched on the main thread, so every lookup,
            // pose change and keyframe write happens inside this callback. Its JObject result is
            // merged into the reply below.
            var result = KKMCPPlugin.RunOnMainThreadSync(() =>
            {
                global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
                if (studio == null || studio.dicObjectCtrl == null)
                    throw new Exception("Studio is not active.");

                ObjectCtrlInfo oci;
                // dicObjectCtrl is keyed by the Studio dicKey, which is what objectId carries.
                if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
                    throw new Exception("studio_timeline_capture_keyframe: objectId " + objectId + " not found.");
                // Only characters are accepted, because bones and the KKPE pose controller are
                // looked up on an OCIChar.
                if (!(oci is OCIChar))
                    throw new Exception("studio_timeline_capture_keyframe: objectId " + objectId
                        + " is not an OCIChar (type=" + oci.GetType().Name + ").");

                // Resolves the bone Transform by name on the character; a null result ends the
                // call before anything is modified.
                Transform bone = KkpeReflection.FindBone(oci, capturedBoneName);
                if (bone == null)
                    throw new Exception("studio_timeline_capture_keyframe: bone '" + capturedBoneName + "' not found on OCI.");

                // Optional: set the bone's rotation / position before capturing.
                // We have to write to BOTH the transform AND KKPE's stored
                // TransformData — KKPE overwrites the transform on every LateUpdate
                // while it's active for this bone, so transform-only sets revert
                // immediately.
                if (capturedRot.HasValue || capturedPos.HasValue)
                {
                    // Each step of the pose controller, _bonesEditor, dirty-bones chain may come
                    // back null. When it does, td stays null and only the transform is written, so
                    // a later KKPE update may undo that write.
                    var pose = KkpeReflection.GetPoseController(oci);
                    object editor = pose != null ? KkpeReflection.GetEditor(pose, "_bonesEditor") : null;
                    System.Collections.IDictionary dirty = null;
                    if (editor != null && KkpeReflection.BonesEditor_DirtyBones != null)
                        dirty = KkpeReflection.BonesEditor_DirtyBones.GetValue(editor) as System.Collections.IDictionary;

                    object td = null;
                    if (dirty != null)
                    {
                        // An existing TransformData is reused so its original values, which KKPE
                        // restores from, are kept intact.
                        if (dirty.Contains(bone.gameObject))
                        {
                            td = dirty[bone.gameObject];
                        }
                        else
                        {
                            // Creates a record only when the bone has none; if the type cannot be
                            // resolved or instantiated, td stays null and the transform-only path
                            // applies.
                            Type td_type = KkpeReflection.ResolveTransformDataType();
                            if (td_type != null)
                            {
                                try { td = Activator.CreateInstance(td_type); }
                                catch { td = null; }
                                if (td != null)
                                {
                                    // Seed TD from the CURRENT transform, NOT hardcoded identity,
                                    // so KKPE's LateUpdate doesn't "restore" a bone with a
                                    // non-trivial rest pose to identity.
                                    KkpeReflection.SetFieldOrProperty(td, "originalPosition", bone.localPosition);
                                    KkpeReflection.SetFieldOrProperty(td, "originalRotation", bone.localRotation);
                                    KkpeReflection.SetFieldOrProperty(td, "originalScale",    bone.localScale);
                                    KkpeReflection.SetFieldOrProperty(td, "position", bone.localPosition);
                                    KkpeReflection.SetFieldOrProperty(td, "rotation", bone.localRotation);
                                    KkpeReflection.SetFieldOrProperty(td, "scale",    bone.localScale);
                                    // Registering the record in the dirty-bones dictionary makes
                                    // KKPE treat the bone as edited and apply the stored values.
                                    dirty[bone.gameObject] = td;
                                }
                            }
                        }
                    }

                    if (capturedRot.HasValue)
                    {
                        // Euler takes degrees in [x,y,z]; for example [0,90,0] turns the bone 90
                        // degrees about its local Y. The same quaternion goes to the transform and
                        // to TransformData so both agree.
                        Quaternion q = Quaternion.Euler(capturedRot.Value);
                        bone.localRotation = q;
                        if (td != null) KkpeReflection.SetFieldOrProperty(td, "rotation", q);
                    }
                    if (capturedPos.HasValue)
                    {
                        // The position is bone-local, matching the localPosition that bonePos
                        // captures.
                        bone.localPosition = capturedPos.Value;
                        if (td != null) KkpeReflection.SetFieldOrProperty(td, "position", capturedPos.Value);
                    }
                }

                // The Timeline singleton is fetched only after any posing, so a missing instance
                // fails after the bone may already have moved.
                object instance = TimelineReflection.TimelineInstance;
                if (instance == null)
                    throw new Exception("Timeline singleton instance not available.");

                // The Timeline UI must be showing this OCI or AddInterpolable's
                // internals bail with a null ref.
                if (TimelineReflection.SelectedOciField != null)
                    TimelineReflection.SelectedOciField.SetValue(instance, oci);
                // Also selects the character in Studio's tree so the workspace selection matches
                // the Timeline target.
                if (studio.treeNodeCtrl != null && oci.treeNodeObject != null)
                    studio.treeNodeCtrl.SelectSingle(oci.treeNodeObject, true);

                // Make sure KKPE is targeting the right bone.
                string enableErr;
                // SetBoneTarget fills enableErr with the failure reason, which is included in the
                // thrown message.
                if (!KkpeReflection.SetBoneTarget(oci, capturedBoneName, out enableErr))
                    throw new Exception("studio_timeline_capture_keyframe: KKPE SetBoneTarget failed: " + enableErr);

                // Find the InterpolableModel for this interpId.
                object modelObj = FindInterpolableModel(instance, "KKPE", capturedInterpId);
                // The interpolable model is looked up by owner KKPE and the requested id; without
                // it there is nothing for AddInterpolable to instantiate.
                if (modelObj == null)
                    throw new Exception("Timeline has no registered InterpolableModel for KKPE." + capturedInterpId
                        + ". Make sure KKPE is initialised before calling this tool.");

                // Reuses an interpolable already bound to this character, owner, id and bone, so
                // repeated captures add keyframes to one track instead of creating duplicates.
                object interpolable = FindExistingKkpeBoneInterp(instance, oci, capturedBoneName, capturedInterpId);
                bool interpolableCreated = false;
                if (interpolable == null)
                {
                    // Add the interpolable for the new (oci, bone) pair.  Clear the
                    // playback marker for the duration of the add and restore it
                    // afterwards.
                    object savedMarker = null;
                    bool markerOverridden = false;
                    // If reading or clearing the marker throws, markerOverridden stays false and
                    // no restore is attempted, leaving the marker as it was.
                    if (TimelineReflection.PlaybackTimeField != null)
                    {
                        try
                        {
                            savedMarker = TimelineReflection.PlaybackTimeField.GetValue(instance);
                            TimelineReflection.PlaybackTimeField.SetValue(instance, null);
                            markerOverridden = true;
                        }
                        catch { markerOverridden = false; }
                    }
                    try
                    {
                        // The finally block restores the marker even if AddInterpolable throws,
                        // and that exception still propagates.
                        TimelineReflection.AddInterpolableInstance.Invoke(instance, new object[] { modelObj });
                    }
                    finally
                    {
                        if (markerOverridden)
                        {
                            // Best-effort restore.
                            try { TimelineReflection.PlaybackTimeField.SetValue(instance, savedMarker); }
                            catch { /* ignore */ }
                        }
                    }
                    // The result of the add call is not used; the interpolable is found again by
                    // lookup, which also confirms it targets the requested bone.
                    interpolable = FindExistingKkpeBoneInterp(instance, oci, capturedBoneName, capturedInterpId);
                    if (interpolable == null)
                        throw new Exception("studio_timeline_capture_keyframe: AddInterpolable did not produce an entry.");
                    interpolableCreated = true;
                }

                // Read the bone's current value via the Interpolable's own getter.
                var keyframesDict = TimelineReflection.InterpKeyframes.GetValue(interpolable) as System.Collections.IDictionary;
                // keyframes is treated as a dictionary from time to Keyframe, which the indexer
                // write below relies on.
                if (keyframesDict == null)
                    throw new Exception("studio_timeline_capture_keyframe: interpolable.keyframes is null.");

                // Checked before the write so keyframeReplaced reports whether a keyframe already
                // existed. Only an equal key matches, so a time that differs by a tiny fraction
                // adds a second keyframe.
                bool existed = keyframesDict.Contains(timeSec);
                // GetValue is called after any posing above, so the captured value includes the
                // requested rotation or position.
                object currentValue = TimelineReflection.InterpGetValue.Invoke(interpolable, null);

                // Build a fresh linear curve.  Replaces whatever curve the existing
                // keyframe had.
                AnimationCurve curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
                // Keyframe is built reflectively from the value, the owning interpolable and a
                // linear 0 to 1 curve. Any curve the old keyframe at this time had is discarded.
                object keyframe = TimelineReflection.KeyframeCtor.Invoke(new object[] { currentValue, interpolable, curve });
                // The indexer adds a new key or overwrites the existing one; keyframes at other
                // times are untouched.
                keyframesDict[timeSec] = keyframe;

                // UI refresh.
                if (TimelineReflection.UpdateGridInstance != null)
                {
                    // Refresh failures are swallowed so a UI problem does not undo or hide a
                    // keyframe that is already stored.
                    try { TimelineReflection.UpdateGridInstance.Invoke(instance, null); }
                    catch { /* ignore */ }
                }
                if (TimelineReflection.UpdateInterpolablesViewInstance != null)
                {
                    try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(instance, null); }
                    catch { /* ignore */ }
                }

                // Returns only what is known inside the callback; the request fields are added
                // outside it.
                return new JObject
                {
                    ["interpolableCreated"] = interpolableCreated,
                    ["keyframeReplaced"] = existed,
                    ["capturedValue"] = SerialiseValue(currentValue)
                };
            }, 30000);

            // The reply echoes the inputs with interpId after defaulting, so an omitted
            // interpolable is reported as boneRot.
            var payload = new JObject
            {
                ["objectId"] = objectId,
                ["boneName"] = boneName,
                ["interpolable"] = interpId,
                ["timeSec"] = timeSec,
                ["interpolableCreated"] = result["interpolableCreated"],
                ["keyframeReplaced"] = result["keyframeReplaced"],
                ["capturedValue"] = result["capturedValue"]
            };
            // MCP tool results wrap output in a content array; here it holds one text item
            // containing the payload as compact JSON.
            var content = new JArray();
            content.Add(new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            });
            // The response has the content array as its only field.
            return new JObject { ["content"] = content };
        }

        /// <summary>
        /// Converts a captured value to JSON: a Quaternion becomes [x,y,z,w], a Vector3 becomes
        /// [x,y,z], null stays null, and any other type falls back to its ToString text.
        /// </summary>
        private static JToken SerialiseValue(object value)
        {
            if (value == null) return null;
            // The as cast to a nullable struct unboxes a boxed Quaternion and yields no value for
            // any other type, so the checks run in order without exceptions.
            var q = value as Quaternion?;
            if (q.HasValue)
            {
                return new JArray { q.Value.x, q.Value.y, q.Value.z, q.Value.w };
            }
            var v = value as Vector3?;
            if (v.HasValue)
            {
                return new JArray { v.Value.x, v.Value.y, v.Value.z };
            }
            return value.ToString();
        }

        // -------- Lookup helpers --------

        private static object FindInterpolableModel(object instance, string owner, string id)
        {
            // Scans the registered models in list order and returns the first one whose owner and
            // id both match. Null entries are skipped, and an unresolved owner or id field makes
            // that side null, so nothing matches.
            var list = TimelineReflection.InterpolableModelsListField.GetValue(instance) as System.Collections.IList;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                object m = list[i];
                if (m == null) continue;
                string o = TimelineReflection.ModelOwnerField != null ? TimelineReflection.ModelOwnerField.GetValue(m) as string : null;
                string mid = TimelineReflection.ModelIdField != null ? TimelineReflection.ModelIdField.GetValue(m) as string : null;
                if (o == owner && mid == id) return m;
            }
            return null;
        }

        private static object FindExistingKkpeBoneInterp(object instance, ObjectCtrlInfo oci, string boneName, string interpId)
        {
            // Walks the Timeline's interpolables and returns the first entry owned by KKPE with
            // the requested id, bound to the same character instance and aimed at the named bone.
            // It returns null if the dictionary or any match is missing.
            var dict = TimelineReflection.InterpolablesField.GetValue(instance) as System.Collections.IDictionary;
            if (dict == null) return null;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                object interp = entry.Value;
                if (interp == null) continue;
                ObjectCtrlInfo  otherOci = TimelineReflection.InterpOci != null ? TimelineReflection.InterpOci.GetValue(interp) as ObjectCtrlInfo : null;
                string          owner    = TimelineReflection.InterpOwner != null ? TimelineReflection.InterpOwner.GetValue(interp) as string : null;
                string          id       = TimelineReflection.InterpId != null ? TimelineReflection.InterpId.GetValue(interp) as string : null;
                // Compares references, so only the exact character instance matches, not another
                // character with equal data.
                if (!ReferenceEquals(otherOci, oci)) continue;
                if (owner != "KKPE") continue;
                if (id != interpId) continue;

                // Verify the parameter is for the right bone.
                var param = TimelineReflection.InterpParameter != null ? TimelineReflection.InterpParameter.GetValue(interp) : null;
                // Several bones on one character share owner and id, so the parameter decides
                // which track belongs to boneName.
                if (!ParameterTargetsBone(param, boneName)) continue;

                return interp;
            }
            return null;
        }

        /// <summary>
        /// Decides whether an interpolable parameter points at boneName. A GameObject or Transform
        /// parameter is compared by name directly; any other object has its GameObject and
        /// Transform fields searched for a matching name. A null parameter never matches.
        /// </summary>
        private static bool ParameterTargetsBone(object param, string boneName)
        {
            if (param == null) return false;

            GameObject go = param as GameObject;
            if (go != null) return go.name == boneName;
            Transform t = param as Transform;
            if (t != null) return t.name == boneName;

            // Walking BaseType reaches private fields declared on base classes, which GetFields on
            // the derived type alone does not return.
            var bf = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            for (Type cur = param.GetType(); cur != null; cur = cur.BaseType)
            {
                foreach (var f in cur.GetFields(bf))
                {
                    if (typeof(GameObject).IsAssignableFrom(f.FieldType))
                    {
                        GameObject g = f.GetValue(param) as GameObject;
                        if (g != null && g.name == boneName) return true;
                    }
                    else if (typeof(Transform).IsAssignableFrom(f.FieldType))
                    {
                        Transform tr = f.GetValue(param) as Transform;
                        if (tr != null)
                        {
                            string n = tr.name;
                            // The six characters removed are the "(work)" suffix, so a Transform
                            // named cf_j_hand_R(work) matches cf_j_hand_R. GameObject fields and
                            // direct parameters are compared without this trimming.
                            if (n != null && n.EndsWith("(work)")) n = n.Substring(0, n.Length - 6);
                            if (n == boneName) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Argument binding for Execute; the three Always-required properties make parsing fail
        /// when they are absent, and Validate checks value rules after binding.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)]      public int    ObjectId    { get; set; }
            [JsonProperty("boneName", Required = Required.Always)]      public string BoneName    { get; set; }
            [JsonProperty("timeSec",  Required = Required.Always)]      public float  TimeSec     { get; set; }
            [JsonProperty("interpolable")]                              public string Interpolable { get; set; }
            [JsonProperty("rotation")]                                  public float[] Rotation   { get; set; }
            [JsonProperty("position")]                                  public float[] Position   { get; set; }

            /// <summary>
            /// Validation rules mirror the input schema so direct callers get the same limits the
            /// schema advertises.
            /// </summary>
            public void Validate(string tool)
            {
                Check.NonEmpty(tool, "boneName", BoneName);
                Check.AtLeast(tool, "timeSec", TimeSec, 0f);
                Check.OneOf(tool, "interpolable", Interpolable, "boneRot", "bonePos");
                Check.Vector(tool, "rotation", Rotation, 3);
                Check.Vector(tool, "position", Position, 3);
            }
        }
    }
}
