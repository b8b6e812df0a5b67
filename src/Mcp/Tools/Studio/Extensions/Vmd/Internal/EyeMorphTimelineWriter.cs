/*
 * Writes eye, mouth or eyebrow keyframes into Timeline by setting each value on the character and
 * then asking Timeline to capture it. Write validates its inputs and looks up the channel's
 * Timeline models. It then selects the character and runs a pattern pass and, where the channel
 * has an open-side model, an open pass. FindOrAddOciInterpolable creates the per-character
 * interpolable when none exists. All Timeline access goes through members cached on
 * TimelineReflection. Per-keyframe problems are collected in the returned EyeMorphWriteReport
 * rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Studio;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>
    /// Writes eye-morph keyframes into Timeline: the pattern side (discrete integers) and,
    /// where the channel has one, the open side (0-1 floats).
    ///
    /// Reuses the timeline plumbing in <see cref="TimelineReflection"/>.
    /// </summary>
    internal static class EyeMorphTimelineWriter
    {
        /// <summary>
        /// Applies each keyframe's value to the character and captures it as a Timeline keyframe
        /// at the keyframe's time plus the given offset.
        /// </summary>
        public static EyeMorphWriteReport Write(
            EyeMorphTimeline timeline,
            ObjectCtrlInfo oci,
            LegacyMorphChannel channel,
            float frameOffsetSec,
            bool extendDuration)
        {
            // All checks up to the model lookup throw before the character or Timeline is changed,
            // so an unusable input, character, Timeline or Studio leaves everything untouched.
            if (timeline == null) throw new ArgumentNullException("timeline");
            if (oci == null) throw new ArgumentNullException("oci");

            EyeMorphWriteReport report = new EyeMorphWriteReport();
            report.Channel = channel;

            OCIChar ociChar = oci as OCIChar;
            if (ociChar == null)
                throw new Exception("EyeMorphTimelineWriter: OCI is not an OCIChar.");

            ChaControl cc = ociChar.charInfo;
            if (cc == null)
                throw new Exception("EyeMorphTimelineWriter: OCIChar.charInfo is null.");

            object instance = TimelineReflection.TimelineInstance;
            if (instance == null)
                throw new Exception("Timeline singleton instance not available.");

            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null)
                throw new Exception("Studio is not active.");

            // Resolve interpolable models — pattern is required, open is optional.
            string patternId = PatternInterpolableId(channel);
            string openId = OpenInterpolableId(channel);
            object patternModel = FindInterpolableModel(instance, "Timeline", patternId);
            object openModel = openId != null
                ? FindInterpolableModel(instance, "Timeline", openId)
                : null;
            // Only one of the two models needs to exist. For Eyebrow, openId is null, so the
            // message shows "(no open)" and only the pattern model can satisfy this check.
            if (patternModel == null && openModel == null)
                throw new Exception(
                    "Timeline has no " + patternId + " / " + (openId ?? "(no open)")
                    + " InterpolableModels — verify Timeline is loaded and "
                    + "BuiltInInterpolables.CharacterEyesMouthHands ran.");

            // Select the target so AddKeyframe captures this OCI's current values.
            if (TimelineReflection.SelectedOciField != null)
                TimelineReflection.SelectedOciField.SetValue(instance, oci);
            // The character is also selected in Studio's tree, and that selection persists after
            // Write returns.
            if (studio.treeNodeCtrl != null && oci.treeNodeObject != null)
                studio.treeNodeCtrl.SelectSingle(oci.treeNodeObject, true);

            // Tracks the latest time that was actually captured across both passes. It stays 0
            // when nothing is written and drives the duration extension below.
            float maxTimeSec = 0f;

            // Pattern pass.
            if (patternModel != null && timeline.PatternKeyframes != null
                && timeline.PatternKeyframes.Count > 0)
            {
                // An existing interpolable for this character and id is reused. A null means
                // neither the lookup nor AddInterpolable produced one, so the whole pass is
                // recorded as skipped.
                object patternInterp = FindOrAddOciInterpolable(
                    instance, oci, patternId, patternModel);
                if (patternInterp == null)
                {
                    report.Skipped.Add(patternId
                        + " (AddInterpolable did not produce an entry)");
                }
                else
                {
                    foreach (EyeKeyframe kf in timeline.PatternKeyframes)
                    {
                        // The cast truncates toward zero, so a stored 2.9 becomes pattern 2 and
                        // -0.5 becomes 0.
                        int ptn = (int)kf.Value;

                        // Apply the new pattern via the native ChaControl call.
                        try
                        {
                            // The value must be applied before capture, because the capture
                            // records the character's current state. With the two steps swapped,
                            // each keyframe would record the previous pattern.
                            ApplyPattern(cc, channel, ptn);
                        }
                        catch (Exception ex)
                        {
                            report.Failed.Add(patternId + "(" + ptn + "): " + ex.Message);
                            // A failed apply skips the capture, so no keyframe is recorded with a
                            // stale value.
                            continue;
                        }

                        // Offset and clamp at 0.
                        float tSec = kf.TimeSec + frameOffsetSec;
                        // Times are shifted and then clamped. For example, TimeSec 0.4 with an
                        // offset of -1 gives -0.6, which is stored at 0, so several early
                        // keyframes can land on time 0.
                        if (tSec < 0f) tSec = 0f;

                        try
                        {
                            TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { patternInterp, tSec });
                            report.PatternKeyframesWritten++;
                            if (tSec > maxTimeSec) maxTimeSec = tSec;
                        }
                        catch (Exception ex)
                        {
                            // Invoke wraps exceptions from the called method in a
                            // TargetInvocationException, so the inner exception carries the
                            // meaningful message.
                            Exception inner = ex.InnerException ?? ex;
                            report.Failed.Add(
                                patternId + "@" + tSec.ToString("F3") + "s: " + inner.Message);
                        }
                    }
                }
            }

            // Open pass. Writes the open amounts as floats.
            if (openModel != null && timeline.OpenKeyframes != null
                && timeline.OpenKeyframes.Count > 0)
            {
                object openInterp = FindOrAddOciInterpolable(
                    instance, oci, openId, openModel);
                if (openInterp == null)
                {
                    report.Skipped.Add(openId
                        + " (AddInterpolable did not produce an entry)");
                }
                else
                {
                    foreach (EyeKeyframe kf in timeline.OpenKeyframes)
                    {
                        // Open values are not clamped or converted in this method; the float goes
                        // straight to ApplyOpen.
                        float val = kf.Value;

                        try
                        {
                            // Eyebrow never reaches this pass, because its openModel is null.
                            ApplyOpen(ociChar, channel, val);
                        }
                        catch (Exception ex)
                        {
                            report.Failed.Add(openId + "(" + val + "): " + ex.Message);
                            continue;
                        }

                        float tSec2 = kf.TimeSec + frameOffsetSec;
                        if (tSec2 < 0f) tSec2 = 0f;

                        try
                        {
                            TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { openInterp, tSec2 });
                            report.OpenKeyframesWritten++;
                            if (tSec2 > maxTimeSec) maxTimeSec = tSec2;
                        }
                        catch (Exception ex)
                        {
                            Exception inner = ex.InnerException ?? ex;
                            report.Failed.Add(
                                openId + "@" + tSec2.ToString("F3") + "s: "
                                + inner.Message);
                        }
                    }
                }
            }

            // Optional duration extension.
            if (extendDuration && TimelineReflection.DurationField != null)
            {
                float currentDuration = TimelineReflection.GetDuration();
                // The duration only ever grows. With maxTimeSec 12.5 and a current duration of 10,
                // it becomes 12.5; a max of 8 leaves it at 10 and NewDurationSec stays null.
                if (maxTimeSec > currentDuration)
                {
                    TimelineReflection.DurationField.SetValue(instance, maxTimeSec);
                    if (TimelineReflection.UpdateDurationInstance != null)
                    {
                        // Errors from the refresh call are swallowed; the duration field keeps its
                        // new value either way.
                        try { TimelineReflection.UpdateDurationInstance.Invoke(instance, null); }
                        catch { }
                    }
                    report.NewDurationSec = maxTimeSec;
                }
            }

            // Refresh views.
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                // View refreshes are best-effort, and any failure is ignored so the report is
                // still returned.
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(instance, null); }
                catch { }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(instance, null); }
                catch { }
            }

            // The character keeps the last applied pattern and open values, since nothing restores
            // its earlier state.
            report.MaxTimeSec = maxTimeSec;
            return report;
        }

        // -------------------------------------------------------------------
        // Per-channel pattern / open dispatch.
        // -------------------------------------------------------------------

        private static string PatternInterpolableId(LegacyMorphChannel channel)
        {
            // Unknown channels throw here, before any keyframe is applied, which is why
            // ApplyPattern and ApplyOpen have no default case.
            switch (channel)
            {
                case LegacyMorphChannel.Eye: return "characterEyes";
                case LegacyMorphChannel.Mouth: return "characterMouth";
                case LegacyMorphChannel.Eyebrow: return "characterEyebrows";
                default: throw new ArgumentOutOfRangeException("channel");
            }
        }

        /// <summary>
        /// A null id marks a channel with no open-side interpolable, which makes Write skip the
        /// open model lookup and the open pass.
        /// </summary>
        private static string OpenInterpolableId(LegacyMorphChannel channel)
        {
            switch (channel)
            {
                case LegacyMorphChannel.Eye: return "characterEyesOpen";
                case LegacyMorphChannel.Mouth: return "characterMouthOpen";
                case LegacyMorphChannel.Eyebrow: return null; // no brow open value
                default: throw new ArgumentOutOfRangeException("channel");
            }
        }

        private static void ApplyPattern(ChaControl cc, LegacyMorphChannel channel, int ptn)
        {
            switch (channel)
            {
                case LegacyMorphChannel.Eye: cc.ChangeEyesPtn(ptn, false); break;
                case LegacyMorphChannel.Mouth: cc.ChangeMouthPtn(ptn, false); break;
                case LegacyMorphChannel.Eyebrow: cc.ChangeEyebrowPtn(ptn, false); break;
            }
        }

        private static void ApplyOpen(OCIChar ociChar, LegacyMorphChannel channel, float val)
        {
            switch (channel)
            {
                case LegacyMorphChannel.Eye: ociChar.ChangeEyesOpen(val); break;
                case LegacyMorphChannel.Mouth: ociChar.ChangeMouthOpen(val); break;
                // Eyebrow has no open-side value.
            }
        }

        // -------------------------------------------------------------------
        // Interpolable model + OciInterpolable discovery.
        // -------------------------------------------------------------------

        private static object FindInterpolableModel(object instance, string owner, string id)
        {
            // Linear scan of Timeline's model list. A model matches only when both its owner and
            // its id equal the requested strings, so if the owner or id field was not resolved,
            // nothing matches and null is returned.
            IList models = TimelineReflection.InterpolableModelsListField.GetValue(instance) as IList;
            if (models == null) return null;
            for (int i = 0; i < models.Count; i++)
            {
                object model = models[i];
                if (model == null) continue;
                string mOwner = TimelineReflection.ModelOwnerField != null
                    ? TimelineReflection.ModelOwnerField.GetValue(model) as string : null;
                string mId = TimelineReflection.ModelIdField != null
                    ? TimelineReflection.ModelIdField.GetValue(model) as string : null;
                if (mOwner == owner && mId == id) return model;
            }
            return null;
        }

        /// <summary>
        /// Returns a matching existing interpolable. Otherwise it asks Timeline to add one from the
        /// model and searches again, because the return value of AddInterpolable is not used.
        /// </summary>
        private static object FindOrAddOciInterpolable(
            object instance,
            ObjectCtrlInfo oci,
            string id,
            object model)
        {
            object existing = FindOciInterpolable(instance, oci, id);
            if (existing != null) return existing;

            object savedPlaybackTime = null;
            bool playbackSaved = false;
            // The playback time is set to null around AddInterpolable and restored in the finally
            // block, even when AddInterpolable throws. If reading or clearing it fails, it is left
            // alone and not restored.
            if (TimelineReflection.PlaybackTimeField != null)
            {
                try
                {
                    savedPlaybackTime = TimelineReflection.PlaybackTimeField.GetValue(instance);
                    TimelineReflection.PlaybackTimeField.SetValue(instance, null);
                    playbackSaved = true;
                }
                catch { playbackSaved = false; }
            }

            try
            {
                TimelineReflection.AddInterpolableInstance.Invoke(instance, new object[] { model });
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogWarning(
                    "vmd_eye_morph: AddInterpolable threw for '" + id + "': "
                    + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                // An exception from AddInterpolable is logged and reported as null, which Write
                // turns into a Skipped entry; the finally block still restores the playback time.
                return null;
            }
            finally
            {
                if (playbackSaved)
                {
                    try { TimelineReflection.PlaybackTimeField.SetValue(instance, savedPlaybackTime); }
                    catch { }
                }
            }

            // A null result here means AddInterpolable ran without producing an entry that matches
            // this character, owner and id.
            return FindOciInterpolable(instance, oci, id);
        }

        private static object FindOciInterpolable(object instance, ObjectCtrlInfo oci, string id)
        {
            IDictionary interps = TimelineReflection.InterpolablesField.GetValue(instance) as IDictionary;
            if (interps == null) return null;
            foreach (DictionaryEntry entry in interps)
            {
                object interp = entry.Value;
                if (interp == null) continue;
                ObjectCtrlInfo info = TimelineReflection.InterpOci != null
                    ? TimelineReflection.InterpOci.GetValue(interp) as ObjectCtrlInfo : null;
                string owner = TimelineReflection.InterpOwner != null
                    ? TimelineReflection.InterpOwner.GetValue(interp) as string : null;
                string sid = TimelineReflection.InterpId != null
                    ? TimelineReflection.InterpId.GetValue(interp) as string : null;
                // The character is matched by reference identity, and the first match in the
                // dictionary's enumeration order wins.
                if (ReferenceEquals(info, oci) && owner == "Timeline" && sid == id)
                    return interp;
            }
            return null;
        }
    }

    /// <summary>
    /// Summary report returned by <see cref="EyeMorphTimelineWriter.Write"/>.
    /// </summary>
    internal class EyeMorphWriteReport
    {
        /// <summary>
        /// Echoes the channel that was passed to Write.
        /// </summary>
        public LegacyMorphChannel Channel;
        public int PatternKeyframesWritten;
        public int OpenKeyframesWritten;
        public float MaxTimeSec;
        /// <summary>
        /// Null unless the duration was extended. MaxTimeSec is 0 when nothing was captured.
        /// </summary>
        public float? NewDurationSec;
        /// <summary>
        /// Skipped gets one entry per pass that could not obtain an interpolable. Failed gets one
        /// entry per keyframe whose apply or capture threw, formatted as id(value) or id@time s.
        /// </summary>
        public List<string> Skipped = new List<string>();
        public List<string> Failed = new List<string>();
    }
}
