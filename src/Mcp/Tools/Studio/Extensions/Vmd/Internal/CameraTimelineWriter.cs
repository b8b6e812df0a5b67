/*
 * Writes camera samples into the Timeline mod as keyframes by driving the live Studio camera and
 * asking Timeline to capture its state. Write checks that Timeline and Studio are available, finds
 * the four camera models by owner and id, and then finds or registers one global interpolable per
 * model. Each sample is pushed into the camera data and field of view, then captured once for each
 * interpolable at the sample time plus offset. Afterwards the duration may grow, the Timeline
 * views are refreshed, and the counts come back in a CameraWriteReport. The Studio camera is left
 * at the state of the last sample.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Write 4 parallel camera interpolables + paired keyframes via
    // Timeline.AddKeyframeCapture (which reads current Studio camera state).
    //
    // Strategy: look up or register all 4 interpolables UPFRONT. Then loop
    // frames: set camera fields once per frame, call AddKeyframeCapture for
    // each of the 4 paired interpolables. 4 AddKeyframeCapture calls per
    // camera frame; every sample is written (dense camera keys preserve
    // VMD pose/height detail).
    internal static class CameraTimelineWriter
    {
        public static CameraWriteReport Write(IList<CameraSample> samples, float frameOffsetSec, bool extendDuration)
        {
            // A null list throws, but an empty list returns an all-zero report before Timeline or
            // Studio are checked, so no later exception can fire for empty input.
            if (samples == null) throw new ArgumentNullException("samples");
            CameraWriteReport report = new CameraWriteReport();
            if (samples.Count == 0) return report;

            object instance = TimelineReflection.TimelineInstance;
            if (instance == null) throw new Exception("Timeline singleton instance not available.");

            global::Studio.Studio s = Singleton<global::Studio.Studio>.Instance;
            if (s == null) throw new Exception("Studio is not active.");
            if (s.cameraCtrl == null) throw new Exception("Studio.cameraCtrl not available — camera writes need an active Studio camera.");

            // Find the 4 camera interpolable models (registered by Timeline mod).
            object posModel  = FindModel(instance, "Timeline", "cameraOPos");
            object rotModel  = FindModel(instance, "Timeline", "cameraORot");
            object zoomModel = FindModel(instance, "Timeline", "cameraOZoom");
            object fovModel  = FindModel(instance, "Timeline", "cameraFOV");

            // All four models must exist, so this check runs before any interpolable is registered
            // and leaves nothing half-registered when one is missing.
            if (posModel == null || rotModel == null || zoomModel == null || fovModel == null)
                throw new Exception("Timeline.cameraO* models not registered. Update Timeline mod to a build that includes Camera Origin / FOV interpolables.");

            // Idempotent register: AddInterpolable on an already-registered model
            // may throw or may add a duplicate. Look up first; only call
            // AddInterpolable when truly missing.
            //
            // Defensive: also pause Timeline's playback for the duration of the
            // register call.
            object posInterp  = FindOrAddGlobalInterpolable(instance, "Timeline", "cameraOPos",  posModel);
            object rotInterp  = FindOrAddGlobalInterpolable(instance, "Timeline", "cameraORot",  rotModel);
            object zoomInterp = FindOrAddGlobalInterpolable(instance, "Timeline", "cameraOZoom", zoomModel);
            object fovInterp  = FindOrAddGlobalInterpolable(instance, "Timeline", "cameraFOV",  fovModel);

            // A null here means AddInterpolable threw or the lookup after it missed, and
            // interpolables registered for earlier models stay in Timeline.
            if (posInterp == null || rotInterp == null || zoomInterp == null || fovInterp == null)
                throw new Exception("Timeline.AddInterpolable returned no entry for one of the cameraO* models.");

            // This is set to 4 whether the interpolables were found or newly added.
            report.RegisteredInterpolables = 4;

            // Latch the bounds — Timeline.AddKeyframeCapture may write past
            // the initial duration; we update it at the end (one Duration setter call).
            float maxTimeSec = 0f;

            // Loop frames: set camera fields, capture (one call per of 4 interpolables).
            global::Studio.CameraControl.CameraData cd = s.cameraCtrl.cameraData;

            foreach (CameraSample sample in samples)
            {
                cd.pos = sample.OriginPosition;
                cd.rotate = sample.OriginRotationEuler;
                // Vector3 is a value type, so distance is copied, only z is replaced by the zoom,
                // and the copy is written back, which keeps x and y.
                Vector3 dist = cd.distance;
                dist.z = sample.Zoom;
                cd.distance = dist;

                s.cameraCtrl.fieldOfView = sample.Fov;

                // A negative offset can push early samples before zero, and they are clamped, so
                // several samples may all be captured at 0s.
                float timeSec = sample.TimeSec + frameOffsetSec;
                if (timeSec < 0f) timeSec = 0f;

                try
                {
                    TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { posInterp,  timeSec });
                    TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { rotInterp,  timeSec });
                    TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { zoomInterp, timeSec });
                    TimelineReflection.AddKeyframeCapture.Invoke(instance, new object[] { fovInterp,  timeSec });
                    // The count and maxTimeSec update only after all four captures succeed. If the
                    // third call throws, the first two keys stay in Timeline but the frame is
                    // listed as a failure.
                    report.WrittenKeyframes += 4;

                    if (timeSec > maxTimeSec) maxTimeSec = timeSec;
                }
                catch (Exception e)
                {
                    // Reflection wraps the callee's exception, so the inner message is preferred
                    // when it exists.
                    string innerMsg = e.InnerException != null ? e.InnerException.Message : e.Message;
                    report.FailedKeyframes.Add("camera@" + timeSec.ToString("F3") + "s: " + innerMsg);
                }
            }

            // Extend Timeline.Duration if our samples exceed current bounds.
            if (extendDuration && TimelineReflection.DurationField != null)
            {
                // The duration only grows. Because maxTimeSec starts at 0, it stays unchanged when
                // every capture failed.
                float currentDuration = TimelineReflection.GetDuration();
                if (maxTimeSec > currentDuration)
                {
                    // NewDurationSec is recorded even if the follow-up update call below throws,
                    // since that exception is swallowed.
                    TimelineReflection.DurationField.SetValue(instance, maxTimeSec);
                    if (TimelineReflection.UpdateDurationInstance != null)
                    {
                        try { TimelineReflection.UpdateDurationInstance.Invoke(instance, null); }
                        catch { }
                    }
                    report.NewDurationSec = maxTimeSec;
                }
            }

            // Notify Timeline UI to refresh.
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                // Both refreshes are best-effort, and their exceptions do not affect the returned
                // report.
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(instance, null); }
                catch { }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(instance, null); }
                catch { }
            }

            // MaxTimeSec is 0 when every capture failed or every sample landed at 0s.
            report.MaxTimeSec = maxTimeSec;
            return report;
        }

        private static object FindModel(object instance, string owner, string id)
        {
            // Linear scan for the first model whose owner and id match by ordinal equality; if
            // either field accessor is missing, nothing can match and null is returned.
            IList models = TimelineReflection.InterpolableModelsListField.GetValue(instance) as IList;
            if (models == null) return null;
            for (int i = 0; i < models.Count; i++)
            {
                object m = models[i];
                if (m == null) continue;
                string mOwner = TimelineReflection.ModelOwnerField != null ? TimelineReflection.ModelOwnerField.GetValue(m) as string : null;
                string mId    = TimelineReflection.ModelIdField    != null ? TimelineReflection.ModelIdField.GetValue(m)    as string : null;
                if (mOwner == owner && mId == id) return m;
            }
            return null;
        }

        // AddInterpolable on an already-registered model can throw or
        // misbehave. Always look up first. Pause Timeline's playback during
        // the AddInterpolable call and restore it afterwards.
        private static object FindOrAddGlobalInterpolable(object instance, string owner, string id, object model)
        {
            // An existing entry is reused, so repeated imports add keys to the same interpolable
            // instead of registering another.
            object existing = FindGlobalInterpolable(instance, owner, id);
            if (existing != null) return existing;

            object savedPlaybackTime = null;
            bool playbackSaved = false;
            // Playback time is saved and set to null around the add. If reading or writing it
            // throws, the add still runs without that pause and nothing is restored.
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
            catch (Exception e)
            {
                KKMCPPlugin.Logger.LogWarning("vmd_camera: AddInterpolable threw for '" + owner + "." + id + "': "
                    + (e.InnerException != null ? e.InnerException.Message : e.Message));
                // Returning from the catch still runs the finally block, so the saved playback
                // time is restored on failure too.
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

            // The entry is looked up again rather than taken from AddInterpolable, so the object
            // returned is the one stored in Timeline's dictionary.
            return FindGlobalInterpolable(instance, owner, id);
        }

        private static object FindGlobalInterpolable(object instance, string owner, string id)
        {
            // Only the dictionary values are inspected, and the keys are ignored. The first value
            // whose owner and id both match is returned.
            IDictionary dict = TimelineReflection.InterpolablesField.GetValue(instance) as IDictionary;
            if (dict == null) return null;
            foreach (DictionaryEntry entry in dict)
            {
                object v = entry.Value;
                if (v == null) continue;
                string vOwner = TimelineReflection.InterpOwner != null ? TimelineReflection.InterpOwner.GetValue(v) as string : null;
                string vId    = TimelineReflection.InterpId    != null ? TimelineReflection.InterpId.GetValue(v)    as string : null;
                if (vOwner == owner && vId == id) return v;
            }
            return null;
        }
    }

    /// <summary>
    /// Filled by Write and returned to the caller; FailedKeyframes holds one message per sample
    /// whose captures did not all succeed.
    /// </summary>
    internal sealed class CameraWriteReport
    {
        public int RegisteredInterpolables;
        public int WrittenKeyframes;
        public float MaxTimeSec;
        /// <summary>
        /// Null unless Write raised Timeline's duration to MaxTimeSec.
        /// </summary>
        public float? NewDurationSec;
        public List<string> FailedKeyframes = new List<string>();
    }
}
