/*
 * Writes morph series onto the Timeline as keyframes, reaching Timeline and KKPE internals through
 * reflection. Write first checks the Timeline, Studio and KKPE state, finds the
 * KKPE.lastBlendShape model and selects the target object. For each series it resolves the
 * renderer and blendshape index, points KKPE at that target, reuses or adds the matching
 * interpolable, then sets the live weight and calls the capture method for each sample. It can
 * then grow the Timeline duration and refresh its views, and it returns a report.
 */
using System;
using System.Collections.Generic;
using Studio;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    internal static class MorphTimelineWriter
    {
        /// <summary>
        /// Null arguments and a missing Timeline, Studio, KKPE controller or KKPE model throw. Any
        /// problem inside one series is recorded in the report instead, and the loop moves on to
        /// the next series.
        /// </summary>
        public static MorphWriteReport Write(
            IList<MorphSeries> seriesList,
            ObjectCtrlInfo oci,
            float frameOffsetSec,
            bool extendDuration)
        {
            if (seriesList == null) throw new ArgumentNullException("seriesList");
            if (oci == null) throw new ArgumentNullException("oci");

            var report = new MorphWriteReport();

            object timeline = TimelineReflection.TimelineInstance;
            if (timeline == null) throw new Exception("Timeline singleton instance not available.");
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null) throw new Exception("Studio is not active.");

            if (KkpeReflection.GetPoseController(oci) == null)
            {
                throw new Exception("KKPE PoseController not on this OCI — load a chara with KKPE active first.");
            }

            // The model is looked up by owner "KKPE" and id "lastBlendShape".
            // FindExistingBlendShape accepts interpolables only with these same two strings.
            object kkpeModel = FindInterpolableModel(timeline, "KKPE", "lastBlendShape");
            if (kkpeModel == null)
            {
                throw new Exception("Timeline has no registered InterpolableModel for KKPE.lastBlendShape. Load Timeline + KKPE and ensure both initialised before calling vmd_morph_to_timeline.");
            }

            // The object is selected in the Timeline field and in the Studio tree before any
            // interpolable is added. AddInterpolable gets only the model, and its new entry is
            // then looked up by this same object.
            if (TimelineReflection.SelectedOciField != null)
            {
                TimelineReflection.SelectedOciField.SetValue(timeline, oci);
            }

            if (studio.treeNodeCtrl != null && oci.treeNodeObject != null)
            {
                studio.treeNodeCtrl.SelectSingle(oci.treeNodeObject, true);
            }

            // The cache ignores case and also stores null when a lookup fails. A missing renderer
            // is therefore searched only once, and each later series naming it is skipped.
            var rendererCache = new Dictionary<string, SkinnedMeshRenderer>(StringComparer.OrdinalIgnoreCase);
            float maxSeriesTime = 0f;

            foreach (MorphSeries series in seriesList)
            {
                // Series with no samples are skipped without a report entry.
                if (series.Samples == null || series.Samples.Count == 0) continue;

                SkinnedMeshRenderer smr = ResolveRenderer(oci, series.RendererName, rendererCache);
                if (smr == null || smr.sharedMesh == null)
                {
                    report.SkippedSeries.Add(series.RendererName + "/" + series.BlendShapeName + " (renderer not found)");
                    continue;
                }
                int idx = ResolveBlendShapeIndex(smr.sharedMesh, series.BlendShapeName);
                if (idx < 0)
                {
                    report.SkippedSeries.Add(series.RendererName + "/" + series.BlendShapeName + " (blendshape not found)");
                    continue;
                }

                string err;
                // KKPE is pointed at this renderer and index before the lookup or add. A newly
                // added interpolable must then match on the same renderer and index.
                if (!KkpeReflection.SetBlendShapeTarget(oci, series.RendererName, idx, out err))
                {
                    report.SkippedSeries.Add(series.RendererName + "/" + series.BlendShapeName + " (SetBlendShapeTarget: " + err + ")");
                    continue;
                }

                object interp = FindOrAddBlendShapeInterpolable(timeline, oci, series.RendererName, idx, kkpeModel);
                if (interp == null)
                {
                    report.SkippedSeries.Add(series.RendererName + "/" + series.BlendShapeName + " (AddInterpolable did not produce an entry)");
                    continue;
                }

                // Only successful capture calls are counted here. A series still adds one to
                // WrittenSeries even if every capture failed.
                int writtenForSeries = 0;
                foreach (MorphSample sample in series.Samples)
                {
                    // The live weight is set to the sample value just before the capture call for
                    // that time.
                    smr.SetBlendShapeWeight(idx, sample.Weight);
                    float t = sample.TimeSec + frameOffsetSec;
                    // Times below zero are clamped to zero. With an offset of -2 s, samples at 0.5
                    // s and 1.5 s both land at 0 s.
                    if (t < 0f) t = 0f;

                    try
                    {
                        TimelineReflection.AddKeyframeCapture.Invoke(timeline, new object[] { interp, t });
                        writtenForSeries++;
                        if (t > maxSeriesTime) maxSeriesTime = t;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps thrown errors, so the inner exception's message is the
                        // useful one when it exists.
                        string msg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        report.FailedKeyframes.Add(series.RendererName + "/" + series.BlendShapeName + "@" + t.ToString("F3") + "s: " + msg);
                    }
                }

                report.WrittenSeries++;
                report.WrittenKeyframes += writtenForSeries;
            }

            // The duration only grows. With a current duration of 10 s and a latest key at 12.4 s,
            // it becomes 12.4 s. Otherwise NewDurationSec stays null.
            if (extendDuration && TimelineReflection.DurationField != null)
            {
                float curDur = TimelineReflection.GetDuration();
                if (maxSeriesTime > curDur)
                {
                    TimelineReflection.DurationField.SetValue(timeline, maxSeriesTime);
                    if (TimelineReflection.UpdateDurationInstance != null)
                    {
                        try { TimelineReflection.UpdateDurationInstance.Invoke(timeline, null); }
                        catch { }
                    }
                    report.NewDurationSec = maxSeriesTime;
                }
            }

            // The view and grid refreshes are optional reflected methods, and any error they throw
            // is ignored.
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(timeline, null); } catch { }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(timeline, null); } catch { }
            }

            // This holds the latest successfully written time, after offset and clamping, or 0 if
            // nothing was written.
            report.MaxTimeSec = maxSeriesTime;
            return report;
        }

        /// <summary>
        /// An exact name match is tried first. Otherwise the first blendshape whose name ends in
        /// "." plus the given name wins, ignoring case, so "smile" matches "Body.smile". Returns -1
        /// when nothing matches.
        /// </summary>
        private static int ResolveBlendShapeIndex(Mesh mesh, string iniName)
        {
            int idx = mesh.GetBlendShapeIndex(iniName);
            if (idx >= 0) return idx;

            int count = mesh.blendShapeCount;
            string suffix = "." + iniName;
            for (int i = 0; i < count; i++)
            {
                string raw = mesh.GetBlendShapeName(i);
                if (raw == null) continue;
                if (raw.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The search covers the target transform and all its children, inactive ones included. An
        /// exact name match ignoring case is tried first. After that, either name may end with "/"
        /// followed by the other.
        /// </summary>
        private static SkinnedMeshRenderer ResolveRenderer(ObjectCtrlInfo oci, string rendererName, Dictionary<string, SkinnedMeshRenderer> cache)
        {
            SkinnedMeshRenderer cached;
            if (cache != null && cache.TryGetValue(rendererName, out cached)) return cached;

            // With no guide object or target transform the result is null, and that result is not
            // cached.
            Transform root = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            if (root == null) return null;

            SkinnedMeshRenderer[] all = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer match = null;
            for (int i = 0; i < all.Length; i++)
            {
                SkinnedMeshRenderer smr = all[i];
                if (string.Equals(smr.name, rendererName, StringComparison.OrdinalIgnoreCase))
                {
                    match = smr;
                    break;
                }
            }
            if (match == null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    SkinnedMeshRenderer smr = all[i];
                    if (smr.name.EndsWith("/" + rendererName, StringComparison.OrdinalIgnoreCase) ||
                        rendererName.EndsWith("/" + smr.name, StringComparison.OrdinalIgnoreCase))
                    {
                        match = smr;
                        break;
                    }
                }
            }

            if (cache != null) cache[rendererName] = match;
            return match;
        }

        /// <summary>
        /// Scans the model list and returns the first model whose owner and id strings equal the
        /// ones given. If the reflected owner or id field is absent, nothing matches and null is
        /// returned.
        /// </summary>
        private static object FindInterpolableModel(object instance, string owner, string id)
        {
            var list = TimelineReflection.InterpolableModelsListField.GetValue(instance) as System.Collections.IList;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                object model = list[i];
                if (model == null) continue;
                string mo = TimelineReflection.ModelOwnerField != null ? TimelineReflection.ModelOwnerField.GetValue(model) as string : null;
                string mi = TimelineReflection.ModelIdField != null ? TimelineReflection.ModelIdField.GetValue(model) as string : null;
                if (mo == owner && mi == id) return model;
            }
            return null;
        }

        private static object FindOrAddBlendShapeInterpolable(object instance, ObjectCtrlInfo oci, string rendererName, int blendShapeIndex, object model)
        {
            // Scan for an existing per-blendshape interpolable bound to this
            // OCI + KKPE + lastBlendShape and matching renderer + index.
            // If found, no AddInterpolable side effects.
            object cached = FindExistingBlendShape(instance, oci, rendererName, blendShapeIndex);
            if (cached != null) return cached;

            // Not yet registered — add one. Temporarily clear playbackTime while
            // AddInterpolable runs and restore it afterwards.
            object savedPlayback = null;
            bool clearedPlayback = false;
            // If the field is absent or reading or clearing it throws, AddInterpolable runs with
            // playback left as it is, and the restore below is skipped.
            if (TimelineReflection.PlaybackTimeField != null)
            {
                try
                {
                    savedPlayback = TimelineReflection.PlaybackTimeField.GetValue(instance);
                    TimelineReflection.PlaybackTimeField.SetValue(instance, null);
                    clearedPlayback = true;
                }
                catch
                {
                    clearedPlayback = false;
                }
            }

            try
            {
                TimelineReflection.AddInterpolableInstance.Invoke(instance, new object[] { model });
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogWarning("vmd_morph: AddInterpolable threw for '" + rendererName + "[" + blendShapeIndex + "]': " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                // A null return makes Write skip the series. The finally block still restores the
                // saved playback value first.
                return null;
            }
            finally
            {
                if (clearedPlayback)
                {
                    try { TimelineReflection.PlaybackTimeField.SetValue(instance, savedPlayback); }
                    catch { }
                }
            }

            // The dictionary is scanned again after the add. If the new entry does not match this
            // renderer and index, the result is still null.
            return FindExistingBlendShape(instance, oci, rendererName, blendShapeIndex);
        }

        /// <summary>
        /// Walks the Timeline's interpolable dictionary values. The object must be this exact
        /// instance, and the owner and id must equal KKPE's strings. The stored parameter must
        /// match the renderer and index according to KKPE's own comparison. If any reflected field
        /// is missing, the entry is rejected.
        /// </summary>
        private static object FindExistingBlendShape(object instance, ObjectCtrlInfo oci, string rendererName, int blendShapeIndex)
        {
            var dict = TimelineReflection.InterpolablesField.GetValue(instance) as System.Collections.IDictionary;
            if (dict == null) return null;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                object interp = entry.Value;
                if (interp == null) continue;
                var o = TimelineReflection.InterpOci != null ? TimelineReflection.InterpOci.GetValue(interp) as ObjectCtrlInfo : null;
                var owner = TimelineReflection.InterpOwner != null ? TimelineReflection.InterpOwner.GetValue(interp) as string : null;
                var id = TimelineReflection.InterpId != null ? TimelineReflection.InterpId.GetValue(interp) as string : null;
                if (o != oci || owner != "KKPE" || id != "lastBlendShape") continue;
                if (TimelineReflection.InterpParameter == null) continue;
                if (!KkpeReflection.MatchBlendShapeParameter(TimelineReflection.InterpParameter.GetValue(interp), rendererName, blendShapeIndex))
                    continue;
                return interp;
            }
            return null;
        }
    }

    /// <summary>
    /// Counts cover successful writes only. Skipped series and failed keyframes are kept as
    /// readable text: "renderer/blendshape" plus a reason, or a time and an error message.
    /// </summary>
    internal class MorphWriteReport
    {
        public int WrittenSeries;
        public int WrittenKeyframes;
        public float MaxTimeSec;
        /// <summary>
        /// Stays null unless Write actually extended the Timeline duration.
        /// </summary>
        public float? NewDurationSec;
        public List<string> SkippedSeries = new List<string>();
        public List<string> FailedKeyframes = new List<string>();
    }
}
