using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>
    /// Result summary for a Timeline write pass: counts of bones and
    /// keyframes written, plus skip/failure diagnostics.
    /// </summary>
    internal class WriteReport
    {
        public int WrittenBones;
        public int WrittenKeyframes;
        public int WrittenPositionBones;
        public int WrittenPositionKeyframes;
        public float MaxTimeSec;
        public float? NewDurationSec;
        public List<string> SkippedBones = new List<string>();
        public List<string> FailedKeyframes = new List<string>();
    }

    /// <summary>
    /// Bridges from <see cref="VmdRetargeter"/> output into the live
    /// Timeline → KKPE keyframe stores. High-level flow:
    /// <list type="number">
    ///   <item>Resolve KKPE's registered boneRot / bonePos
    ///         <c>InterpolableModel</c>s by (Owner, Id).</item>
    ///   <item>For each KK bone in the input series:
    ///         <list type="bullet">
    ///           <item>Resolve its <c>Transform</c> on the chara OCI and
    ///                 make it KKPE's bone target.</item>
    ///           <item>Find or create the bone-targeted Interpolables
    ///                 (reused on repeat writes).</item>
    ///           <item>Append keyframes — each sample is first written to
    ///                 the bone and KKPE's dirty-bone data, then captured
    ///                 as a keyframe.</item>
    ///         </list></item>
    ///   <item>Optionally extend <c>Timeline.duration</c> to fit the new
    ///         content. We only ever extend; we don't shorten an existing
    ///         timeline that already extends beyond the VMD's end.</item>
    /// </list>
    /// </summary>
    internal static class TimelineWriter
    {
        /// <summary>
        /// How many keyframes to append before yielding back to the Unity
        /// coroutine runner.
        /// </summary>
        private const int KeyframeYieldChunk = 500;

        /// <summary>
        /// Blocking writer: drains <see cref="WriteCoroutine"/> synchronously.
        /// </summary>
        public static WriteReport Write(IList<KkBoneSeries> seriesList, global::Studio.ObjectCtrlInfo oci, float frameOffsetSec, bool extendDuration)
        {
            // result is set only by the callback on the coroutine's last step. Any exception
            // inside it surfaces from MoveNext below, so a normal return always carries a report.
            WriteReport result = null;
            IEnumerator it = WriteCoroutine(seriesList, oci, frameOffsetSec, extendDuration, delegate(WriteReport r) { result = r; });
            // Each yield return null just makes MoveNext return true. This loop therefore runs
            // every chunk in one call, and the work is not split across frames.
            while (it.MoveNext()) { /* drain synchronously, no Unity loop */ }
            return result;
        }

        /// <summary>
        /// Coroutine-style writer. Yields back to Unity every
        /// <see cref="KeyframeYieldChunk"/> keyframe appends so the work is
        /// split across multiple frames.
        ///
        /// <para>
        /// On completion, the routine calls <paramref name="setResult"/> with
        /// the populated <see cref="WriteReport"/>. Exceptions inside the
        /// routine propagate to whoever drives the enumerator.
        /// </para>
        /// </summary>
        public static IEnumerator WriteCoroutine(IList<KkBoneSeries> seriesList, global::Studio.ObjectCtrlInfo oci, float frameOffsetSec, bool extendDuration, Action<WriteReport> setResult)
        {
            if (seriesList == null) throw new ArgumentNullException("seriesList");
            if (oci == null) throw new ArgumentNullException("oci");

            WriteReport report = new WriteReport();

            object tw = TimelineReflection.TimelineInstance;
            if (tw == null) throw new Exception("Timeline singleton instance not available.");
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null) throw new Exception("Studio is not active.");

            Component controller = KkpeReflection.GetPoseController(oci);
            if (controller == null) throw new Exception("KKPE PoseController not on this OCI — load a chara with KKPE active first.");
            object bonesEditor = KkpeReflection.GetEditor(controller, "_bonesEditor");
            if (bonesEditor == null) throw new Exception("KKPE BonesEditor not available on this OCI.");
            if (KkpeReflection.BonesEditor_DirtyBones == null) throw new Exception("KKPE BonesEditor._dirtyBones field not resolvable.");
            IDictionary dirtyBones = KkpeReflection.BonesEditor_DirtyBones.GetValue(bonesEditor) as IDictionary;
            if (dirtyBones == null) throw new Exception("KKPE BonesEditor._dirtyBones is null.");

            object boneRotModel = FindInterpolableModel(tw, "KKPE", "boneRot");
            if (boneRotModel == null)
                throw new Exception("Timeline has no registered InterpolableModel for KKPE.boneRot. Load Timeline + KKPE and ensure both initialised before calling vmd_to_timeline.");
            // bonePos is optional: when missing, rotations still bake and
            // position series are reported as skipped.
            object bonePosModel = FindInterpolableModel(tw, "KKPE", "bonePos");

            // Select the OCI inside Timeline and in the Studio tree so new
            // interpolables resolve against this chara.
            if (TimelineReflection.SelectedOciField != null)
            {
                TimelineReflection.SelectedOciField.SetValue(tw, oci);
            }
            if (studio.treeNodeCtrl != null && oci.treeNodeObject != null)
            {
                studio.treeNodeCtrl.SelectSingle(oci.treeNodeObject, true);
            }

            float maxTime = 0f;
            int chunkCounter = 0;
            // The fast path needs all three reflected members. If any is missing, every keyframe
            // goes through Timeline's keyframe-capture method instead.
            bool fastPath = TimelineReflection.KeyframeCtor != null
                && TimelineReflection.InterpGetValue != null
                && TimelineReflection.InterpKeyframes != null;
            foreach (KkBoneSeries series in seriesList)
            {
                if (series.Samples == null || series.Samples.Count == 0)
                {
                    report.SkippedBones.Add(series.KkTransformName + " (empty samples)");
                    continue;
                }

                Transform bone = KkpeReflection.FindBone(oci, series.KkTransformName);
                if (bone == null)
                {
                    report.SkippedBones.Add(series.KkTransformName + " (transform not found on OCI)");
                    continue;
                }
                string err;
                // This runs before FindOrAddKkpeBoneInterpolable, whose lookup only accepts an
                // entry whose parameter names this bone.
                if (!KkpeReflection.SetBoneTarget(oci, series.KkTransformName, out err))
                {
                    report.SkippedBones.Add(series.KkTransformName + " (KKPE SetBoneTarget: " + err + ")");
                    continue;
                }

                // Rotation interpolable only when the series carries rotation.
                object rotInterp = null;
                if (series.WriteRotation)
                {
                    rotInterp = FindOrAddKkpeBoneInterpolable(tw, oci, series.KkTransformName, boneRotModel, "boneRot");
                    if (rotInterp == null)
                    {
                        report.SkippedBones.Add(series.KkTransformName + " (boneRot AddInterpolable did not produce an entry)");
                        // A failed rotation interpolable skips the whole bone, position included.
                        // A failed position interpolable below only drops position.
                        continue;
                    }
                }

                // Position interpolable only when the series carries position
                // and KKPE exposes the `bonePos` model; rotation alone still
                // bakes otherwise.
                object posInterp = null;
                if (series.WritePosition)
                {
                    if (bonePosModel == null)
                    {
                        report.SkippedBones.Add(series.KkTransformName + " (KKPE.bonePos model not available — position skipped)");
                    }
                    else
                    {
                        posInterp = FindOrAddKkpeBoneInterpolable(tw, oci, series.KkTransformName, bonePosModel, "bonePos");
                        if (posInterp == null)
                        {
                            report.SkippedBones.Add(series.KkTransformName + " (bonePos AddInterpolable did not produce an entry)");
                        }
                    }
                }

                // The signed VMD position offset is added on top of the
                // bone's rest localPosition (the originalPosition of KKPE's
                // dirty-bone entry). KKPE's dirty-bone entry is
                // updated per sample with the values written to the bone.
                object transformData = GetOrCreateTransformData(dirtyBones, bone);
                object originalPosition = CharaDetailReflection.GetFieldOrProp(transformData, "originalPosition");
                // The bone's current localPosition becomes the base when there is no dirty-bone
                // entry or the entry has no Vector3 originalPosition. Example: base (0, 0.5, 0)
                // plus offset (0.1, 0, 0) gives (0.1, 0.5, 0).
                Vector3 restLocalPosition = originalPosition is Vector3 ? (Vector3)originalPosition : bone.localPosition;

                // Fast-path keyframe write: append directly to the concrete
                // interpolable's Keyframes dictionary instead of going
                // through Timeline's keyframe-capture method.
                IDictionary rotKeyframes = (rotInterp != null && fastPath)
                    ? TimelineReflection.InterpKeyframes.GetValue(rotInterp) as IDictionary
                    : null;
                IDictionary posKeyframes = (posInterp != null && fastPath)
                    ? TimelineReflection.InterpKeyframes.GetValue(posInterp) as IDictionary
                    : null;

                int writtenFrames = 0;
                int writtenPosFrames = 0;
                foreach (KkSample sample in series.Samples)
                {
                    // Drive the bone's localRotation when the series carries
                    // rotation, and its localPosition when it carries position.
                    if (rotInterp != null)
                    {
                        // Both keyframe paths read the interpolable's current value, so the bone
                        // and its dirty-bone entry must be updated before the append below.
                        // Reordering would key the previous sample's pose.
                        bone.localRotation = sample.Rotation;
                        if (transformData != null)
                        {
                            KkpeReflection.SetFieldOrProperty(transformData, "rotation", sample.Rotation);
                        }
                    }

                    Vector3 posValue = restLocalPosition + sample.PositionOffset;
                    if (posInterp != null)
                    {
                        bone.localPosition = posValue;
                        if (transformData != null)
                        {
                            KkpeReflection.SetFieldOrProperty(transformData, "position", posValue);
                        }
                    }

                    // Negative results clamp to 0, so samples pushed before the start by a
                    // negative offset all share time 0. In the fast path each one overwrites the
                    // same key, and the last one stays.
                    float t = sample.TimeSec + frameOffsetSec;
                    if (t < 0f) t = 0f;
                    try
                    {
                        if (rotInterp != null)
                        {
                            if (fastPath && rotKeyframes != null)
                            {
                                AppendKeyframeFast(rotInterp, rotKeyframes, t);
                            }
                            else
                            {
                                TimelineReflection.AddKeyframeCapture.Invoke(tw, new object[] { rotInterp, t });
                            }
                            // Counted only after the append returns. If position throws after
                            // rotation succeeded, the rotation key stays counted, the sample is
                            // listed as failed and maxTime is not raised.
                            writtenFrames++;
                        }
                        if (posInterp != null)
                        {
                            if (fastPath && posKeyframes != null)
                            {
                                AppendKeyframeFast(posInterp, posKeyframes, t);
                            }
                            else
                            {
                                TimelineReflection.AddKeyframeCapture.Invoke(tw, new object[] { posInterp, t });
                            }
                            writtenPosFrames++;
                        }
                        if (t > maxTime) maxTime = t;
                    }
                    catch (Exception ex)
                    {
                        // Reflection Invoke wraps the callee's exception, so the inner message is
                        // the one worth reporting.
                        string detail = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        report.FailedKeyframes.Add(series.KkTransformName + "@" + t.ToString("F3") + "s: " + detail);
                    }

                    // Yield every chunk so a long bake doesn't blow a single
                    // frame's budget.
                    if (++chunkCounter >= KeyframeYieldChunk)
                    {
                        chunkCounter = 0;
                        // `yield return null` resumes on the next Update.
                        yield return null;
                    }
                }
                // WrittenBones counts only bones given a rotation interpolable. Position-only
                // bones appear in WrittenPositionBones alone.
                if (rotInterp != null) report.WrittenBones++;
                report.WrittenKeyframes += writtenFrames;
                if (posInterp != null)
                {
                    report.WrittenPositionBones++;
                    report.WrittenPositionKeyframes += writtenPosFrames;
                }

                rotInterp = null;
                posInterp = null;
            }

            // Optionally extend timeline duration. Reflection-driven; when
            // the duration field isn't resolved we silently no-op.
            if (extendDuration && TimelineReflection.DurationField != null)
            {
                float currentDur = TimelineReflection.GetDuration();
                // The duration only ever grows. Example: a 10 s timeline with maxTime 12.5 becomes
                // 12.5 s; with maxTime 8 nothing changes and NewDurationSec stays null.
                if (maxTime > currentDur)
                {
                    TimelineReflection.DurationField.SetValue(tw, maxTime);
                    if (TimelineReflection.UpdateDurationInstance != null)
                    {
                        try { TimelineReflection.UpdateDurationInstance.Invoke(tw, null); }
                        catch { /* best-effort */ }
                    }
                    report.NewDurationSec = maxTime;
                }
            }

            // Refresh interpolables list and timeline grid so the new bone
            // shows up in the Studio timeline UI. Both are best-effort.
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(tw, null); }
                catch { /* visual refresh only */ }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(tw, null); }
                catch { /* visual refresh only */ }
            }

            report.MaxTimeSec = maxTime;
            // Not reached when an exception is thrown earlier, so the callback never receives a
            // partial report.
            setResult(report);
        }

        /// <summary>
        /// Append a keyframe to a concrete interpolable's Keyframes
        /// dictionary. Reads the interpolable's current value, so the
        /// keyframe captures what was just written to the bone, and builds
        /// the keyframe with a linear curve through
        /// <c>TimelineReflection.KeyframeCtor</c>.
        /// </summary>
        private static void AppendKeyframeFast(object interp, IDictionary keyframes, float time)
        {
            object val = TimelineReflection.InterpGetValue.Invoke(interp, null);
            AnimationCurve curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            object kf = TimelineReflection.KeyframeCtor.Invoke(new object[] { val, interp, curve });
            // Keyed by time, so a second keyframe at the same time replaces the first instead of
            // adding a duplicate.
            keyframes[(object)time] = kf;
        }

        /// <summary>Locate a registered <c>InterpolableModel</c> by its
        /// (OwnerName, Id) pair. Returns null if the model list is missing
        /// or the model isn't registered (e.g. KKPE absent).</summary>
        private static object FindInterpolableModel(object instance, string owner, string id)
        {
            IList list = TimelineReflection.InterpolableModelsListField.GetValue(instance) as IList;
            if (list == null) return null;
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                object m = list[i];
                if (m == null) continue;
                string o = TimelineReflection.ModelOwnerField != null
                    ? TimelineReflection.ModelOwnerField.GetValue(m) as string : null;
                string idStr = TimelineReflection.ModelIdField != null
                    ? TimelineReflection.ModelIdField.GetValue(m) as string : null;
                // Ordinal string equality; the first match in list order is returned. A missing
                // owner or id accessor means nothing ever matches.
                if (o == owner && idStr == id) return m;
            }
            return null;
        }

        /// <summary>Find an existing KKPE bone-targeted interpolable on the OCI
        /// by bone name, or create a new one through
        /// <c>Timeline.AddInterpolable</c> and look it up again.</summary>
        /// <param name="interpId">"boneRot" or "bonePos" — KKPE's per-bone
        /// interpolable Id, matching the model the caller resolved.</param>
        private static object FindOrAddKkpeBoneInterpolable(object instance, global::Studio.ObjectCtrlInfo oci, string boneName, object model, string interpId)
        {
            object existing = FindExistingKkpeBoneInterp(instance, oci, boneName, interpId);
            if (existing != null) return existing;

            // Clear Timeline's playbackTime around AddInterpolable and
            // restore the previous value immediately afterwards.
            object savedPlayback = null;
            bool hadPlaybackSwap = false;
            if (TimelineReflection.PlaybackTimeField != null)
            {
                try
                {
                    savedPlayback = TimelineReflection.PlaybackTimeField.GetValue(instance);
                    TimelineReflection.PlaybackTimeField.SetValue(instance, null);
                    hadPlaybackSwap = true;
                }
                catch { hadPlaybackSwap = false; }
            }
            try
            {
                TimelineReflection.AddInterpolableInstance.Invoke(instance, new object[] { model });
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogWarning("vmd_to_timeline: AddInterpolable threw for '" + boneName + "': "
                    + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                // Null makes the caller record the bone as skipped.
                return null;
            }
            finally
            {
                if (hadPlaybackSwap)
                {
                    try { TimelineReflection.PlaybackTimeField.SetValue(instance, savedPlayback); }
                    catch { /* restoring is best-effort */ }
                }
            }

            // The Invoke result isn't used, so the new entry is found by scanning again. This
            // returns null if no entry's parameter names this bone.
            return FindExistingKkpeBoneInterp(instance, oci, boneName, interpId);
        }

        /// <summary>Walk <c>Timeline.interpolables</c> looking for an
        /// existing bone-targeted KKPE interpolable matching the OCI,
        /// owner ("KKPE"), interpolable id ("boneRot" / "bonePos"), and
        /// bone name. The (OCI, Owner, Id) triplet is read from each
        /// entry's value; its parameter confirms which bone it binds to so
        /// the same OCI's multiple bone-targeted entries don't collide.</summary>
        private static object FindExistingKkpeBoneInterp(object instance, global::Studio.ObjectCtrlInfo oci, string boneName, string interpId)
        {
            IDictionary bag = TimelineReflection.InterpolablesField.GetValue(instance) as IDictionary;
            if (bag == null) return null;
            foreach (DictionaryEntry de in bag)
            {
                object entry = de.Value;
                if (entry == null) continue;

                global::Studio.ObjectCtrlInfo ociBond = TimelineReflection.InterpOci != null
                    ? TimelineReflection.InterpOci.GetValue(entry) as global::Studio.ObjectCtrlInfo : null;
                string ownerStr = TimelineReflection.InterpOwner != null
                    ? TimelineReflection.InterpOwner.GetValue(entry) as string : null;
                string idStr = TimelineReflection.InterpId != null
                    ? TimelineReflection.InterpId.GetValue(entry) as string : null;
                // Unresolved accessors yield null and so never match. oci itself is non-null,
                // because WriteCoroutine checks it.
                if (ociBond != oci) continue;
                if (ownerStr != "KKPE") continue;
                if (idStr != interpId) continue;

                // Without the parameter accessor no entry can be confirmed, so this always returns
                // null.
                if (TimelineReflection.InterpParameter == null) continue;
                object param = TimelineReflection.InterpParameter.GetValue(entry);
                if (ParameterTargetsBone(param, boneName)) return entry;
            }
            return null;
        }

        /// <summary>Return true if the parameter object is, or has a field
        /// holding, a <c>GameObject</c> or <c>Transform</c> named
        /// <c>boneName</c> (a <c>(work)</c> suffix on Transform fields is
        /// ignored). This guards against handing back a sibling bone's
        /// existing interpolable when the same OCI has many entries.</summary>
        private static bool ParameterTargetsBone(object param, string boneName)
        {
            if (param == null) return false;
            GameObject go = param as GameObject;
            // Exact name match here; the "(work)" suffix is stripped only for Transform fields
            // below.
            if (go != null) return go.name == boneName;
            Transform t = param as Transform;
            if (t != null) return t.name == boneName;

            const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Walks base types because GetFields with Instance doesn't return private fields
            // declared on base classes.
            for (Type ty = param.GetType(); ty != null; ty = ty.BaseType)
            {
                FieldInfo[] flds = ty.GetFields(FLAGS);
                foreach (FieldInfo fd in flds)
                {
                    if (typeof(GameObject).IsAssignableFrom(fd.FieldType))
                    {
                        GameObject fgo = fd.GetValue(param) as GameObject;
                        if (fgo != null && fgo.name == boneName) return true;
                    }
                    else if (typeof(Transform).IsAssignableFrom(fd.FieldType))
                    {
                        Transform ft = fd.GetValue(param) as Transform;
                        if (ft != null)
                        {
                            string nm = ft.name;
                            // 6 is the length of "(work)". Example: "neck(work)" compares as
                            // "neck".
                            if (nm != null && nm.EndsWith("(work)")) nm = nm.Substring(0, nm.Length - 6);
                            if (nm == boneName) return true;
                        }
                    }
                }
            }
            return false;
        }

        private static object GetOrCreateTransformData(IDictionary dirtyBones, Transform bone)
        {
            // Keyed by the bone's GameObject, not its Transform.
            if (dirtyBones.Contains(bone.gameObject))
            {
                return dirtyBones[bone.gameObject];
            }
            Type tdt = KkpeReflection.ResolveTransformDataType();
            // Null when the type can't be resolved or built. The caller then skips dirty-bone
            // updates and uses the bone's current localPosition as rest.
            if (tdt == null) return null;
            object td;
            try { td = Activator.CreateInstance(tdt); }
            catch { return null; }
            // Seeded from the pose before any sample is written, so originalPosition holds the
            // rest localPosition that position offsets are added to. Creating the entry after
            // writing would record a moved pose as rest.
            KkpeReflection.SetFieldOrProperty(td, "originalPosition", bone.localPosition);
            KkpeReflection.SetFieldOrProperty(td, "originalRotation", bone.localRotation);
            KkpeReflection.SetFieldOrProperty(td, "originalScale", bone.localScale);
            KkpeReflection.SetFieldOrProperty(td, "position", bone.localPosition);
            KkpeReflection.SetFieldOrProperty(td, "rotation", bone.localRotation);
            KkpeReflection.SetFieldOrProperty(td, "scale", bone.localScale);
            dirtyBones[bone.gameObject] = td;
            return td;
        }
    }
}
