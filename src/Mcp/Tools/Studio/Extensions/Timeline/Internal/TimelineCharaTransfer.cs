using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Capture and restore Timeline interpolables across a destructive OCIChar
    /// swap (MPCharCtrl's gender toggle calls ChangeChara, which removes the
    /// old chara and its tree nodes — orphaning any interpolable that targeted
    /// it). Capture reads the bound interpolables' identity plus their
    /// keyframe curves before the teardown runs; Restore re-registers them
    /// afterward and writes their keyframes back.
    ///
    /// Curve capture: we clone the AnimationCurve via its `keys` array so the
    /// captured curve is independent of the (now-destroyed) interp instance. On
    /// restore, a fresh TimelineInterpolable.Keyframe is constructed bound to
    /// the newly-registered interp and inserted at the captured time with the
    /// captured value + curve.
    ///
    /// Scope: an interpolable is "bound" if its OCI reference points at the OCI
    /// being removed. This is exactly the case OCIChar.RemoveChara hits.
    /// </summary>
    internal static class TimelineCharaTransfer
    {
        internal class CapturedInterpolable
        {
            public string Owner;
            public string Id;
            public string Alias;
            /// <summary>
            /// Stays default(Color) when unreadable, and Restore writes it whenever InterpColor
            /// resolves.
            /// </summary>
            public Color Color;
            public string BoneName;
            public string RendererName;
            public int? BlendShapeIndex;
            public bool Enabled = true;
            public List<CapturedKeyframe> Keyframes = new List<CapturedKeyframe>();
        }

        internal class CapturedKeyframe
        {
            public float Time;
            public object Value;            // unchanged-type value (Vector3, Color, float, etc.)
            public AnimationCurve Curve;    // clone; linear if source had no curve
        }

        /// <summary>
        /// Walk interpolablesField and capture every interpolable whose OCI == oci.
        /// Returns an empty list when none match or reflection is unavailable.
        /// </summary>
        public static List<CapturedInterpolable> Capture(global::Studio.ObjectCtrlInfo oci)
        {
            var result = new List<CapturedInterpolable>();
            if (oci == null || !TimelineReflection.Available) return result;
            if (TimelineReflection.InterpolablesField == null) return result;
            object timelineInstance = TimelineReflection.TimelineInstance;
            if (timelineInstance == null) return result;

            var dict = TimelineReflection.InterpolablesField.GetValue(timelineInstance) as IDictionary;
            if (dict == null) return result;

            foreach (DictionaryEntry entry in dict)
            {
                object interp = entry.Value;
                if (interp == null) continue;

                var ociField = TimelineReflection.InterpOci;
                var ociVal = ociField != null ? ociField.GetValue(interp) as global::Studio.ObjectCtrlInfo : null;
                // Reference equality: only interpolables bound to this exact OCI instance are
                // captured.
                if (ociVal != oci) continue;

                var c = new CapturedInterpolable();
                // All identity reads share one try, so a throw stops the remaining reads. An entry
                // left without owner or id is then dropped below.
                try
                {
                    c.Owner  = TimelineReflection.InterpOwner != null ? TimelineReflection.InterpOwner.GetValue(interp) as string : null;
                    c.Id     = TimelineReflection.InterpId    != null ? TimelineReflection.InterpId.GetValue(interp)    as string : null;
                    if (TimelineReflection.InterpAlias != null)
                        c.Alias = TimelineReflection.InterpAlias.GetValue(interp) as string;
                    if (TimelineReflection.InterpColor != null)
                    {
                        var cv = TimelineReflection.InterpColor.GetValue(interp);
                        if (cv is Color cc) c.Color = cc;
                    }
                    if (TimelineReflection.InterpEnabled != null)
                    {
                        var ev = TimelineReflection.InterpEnabled.GetValue(interp);
                        if (ev is bool eb) c.Enabled = eb;
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(c.Owner) || string.IsNullOrEmpty(c.Id)) continue;

                // Bone or BlendShape parameter depending on owner.
                if (KkpeReflection.IsBlendShapeModel(c.Owner, c.Id))
                {
                    if (TimelineReflection.InterpParameter != null)
                    {
                        string rendererName;
                        int shapeIndex;
                        if (KkpeReflection.TryReadBlendShapeParameter(
                                TimelineReflection.InterpParameter.GetValue(interp),
                                out rendererName, out shapeIndex))
                        {
                            c.RendererName = rendererName;
                            // -1 from TryReadBlendShapeParameter means the index was unknown,
                            // stored here as null.
                            c.BlendShapeIndex = shapeIndex < 0 ? (int?)null : shapeIndex;
                        }
                    }
                }
                else
                {
                    c.BoneName = InterpolableRegistrar.GetInterpolableParameterBoneName(interp);
                }

                // Keyframes — enumerate the keyframes dict (key = time, value = Keyframe with value + curve).
                if (TimelineReflection.InterpKeyframes != null)
                {
                    var kfDict = TimelineReflection.InterpKeyframes.GetValue(interp) as IDictionary;
                    if (kfDict != null)
                    {
                        foreach (DictionaryEntry kfEntry in kfDict)
                        {
                            object keyObj = kfEntry.Key;
                            // Only float time keys are captured; any other key type is skipped.
                            if (!(keyObj is float)) continue;
                            float t = (float)keyObj;
                            object kfObj = kfEntry.Value;
                            if (kfObj == null) continue;

                            // The value is null when KfValue is unresolved, and such keyframes are
                            // skipped on restore.
                            object value = TimelineReflection.KfValue != null
                                ? TimelineReflection.KfValue.GetValue(kfObj)
                                : null;
                            AnimationCurve curve = null;
                            if (TimelineReflection.KfCurve != null)
                                curve = TimelineReflection.KfCurve.GetValue(kfObj) as AnimationCurve;
                            c.Keyframes.Add(new CapturedKeyframe
                            {
                                Time  = t,
                                Value = value,
                                Curve = curve != null ? CloneCurve(curve) : AnimationCurve.Linear(0f, 0f, 1f, 1f)
                            });
                        }
                    }
                }

                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Remove every interpolable whose target OCI is no longer present in
        /// Studio.dicObjectCtrl. Idempotent — safe to call after an operation
        /// that may or may not have orphaned anything. Returns the count removed.
        /// Refreshes the Timeline UI grid once if any were removed.
        /// </summary>
        public static int RemoveOrphans()
        {
            if (!TimelineReflection.Available) return 0;
            if (TimelineReflection.InterpolablesField == null) return 0;
            object timelineInstance = TimelineReflection.TimelineInstance;
            if (timelineInstance == null) return 0;
            var dict = TimelineReflection.InterpolablesField.GetValue(timelineInstance) as IDictionary;
            if (dict == null) return 0;

            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null) return 0;

            // Keys are collected first and removed after the loop, because removing from a
            // dictionary during enumeration throws InvalidOperationException.
            var trash = new List<object>();
            foreach (DictionaryEntry entry in dict)
            {
                object interp = entry.Value;
                // A null interpolable is removed. One with no OCI is kept, as is everything when
                // InterpOci is unresolved.
                if (interp == null) { trash.Add(entry.Key); continue; }
                var ociField = TimelineReflection.InterpOci;
                if (ociField == null) continue;
                global::Studio.ObjectCtrlInfo ownerOci = ociField.GetValue(interp) as global::Studio.ObjectCtrlInfo;
                if (ownerOci == null) continue;
                if (ownerOci.objectInfo == null) { trash.Add(entry.Key); continue; }
                global::Studio.ObjectCtrlInfo live;
                // An orphan is an OCI whose dicKey is gone or now maps to a different instance, as
                // after a chara swap that reuses the key.
                if (!studio.dicObjectCtrl.TryGetValue(ownerOci.objectInfo.dicKey, out live) || live != ownerOci)
                    trash.Add(entry.Key);
            }

            foreach (var key in trash) dict.Remove(key);

            if (trash.Count > 0)
            {
                if (TimelineReflection.UpdateInterpolablesViewInstance != null)
                {
                    try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(timelineInstance, null); }
                    catch { }
                }
                if (TimelineReflection.UpdateGridInstance != null)
                {
                    try { TimelineReflection.UpdateGridInstance.Invoke(timelineInstance, null); }
                    catch { }
                }
            }
            return trash.Count;
        }

        /// <summary>
        /// Restore every captured interpolable against newOci. On any individual
        /// failure, add a warning and continue — partial transfer is preferable
        /// to all-or-nothing for a script-only best-effort operation.
        /// </summary>
        public static int Restore(
            global::Studio.ObjectCtrlInfo newOci,
            List<CapturedInterpolable> captured,
            List<string> warnings)
        {
            // The count covers successful registrations, including ones whose keyframe restore
            // partly failed.
            if (newOci == null || captured == null || captured.Count == 0) return 0;
            if (!TimelineReflection.Available)
            {
                if (warnings != null) warnings.Add("Timeline not loaded — " + captured.Count + " interpolables not restored.");
                return 0;
            }

            int restored = 0;
            foreach (var c in captured)
            {
                try
                {
                    string message;
                    var r = InterpolableRegistrar.Register(
                        newOci, c.Owner, c.Id,
                        c.BoneName, c.RendererName, c.BlendShapeIndex,
                        out message);
                    // Warning format example: "timeline.KKPE.boneRot[Spine]: register failed".
                    if (r == null || r.Interpolable == null)
                    {
                        if (warnings != null) warnings.Add(
                            "timeline." + c.Owner + "." + c.Id +
                            (c.BoneName != null ? "[" + c.BoneName + "]" : "") +
                            ": " + (message ?? "register failed"));
                        continue;
                    }

                    // Restore alias/color/enabled.
                    if (!string.IsNullOrEmpty(c.Alias) && TimelineReflection.InterpAlias != null)
                    {
                        try { TimelineReflection.InterpAlias.SetValue(r.Interpolable, c.Alias); }
                        catch { }
                    }
                    if (TimelineReflection.InterpColor != null)
                    {
                        try { TimelineReflection.InterpColor.SetValue(r.Interpolable, c.Color); }
                        catch { }
                    }
                    if (TimelineReflection.InterpEnabled != null)
                    {
                        try { TimelineReflection.InterpEnabled.SetValue(r.Interpolable, c.Enabled); }
                        catch { }
                    }

                    // Re-create keyframes directly in the interpolable's keyframes dict.
                    // Keyframe ctor is (object value, TimelineInterpolable interp, AnimationCurve curve).
                    if (c.Keyframes.Count > 0)
                    {
                        RestoreKeyframes(r.Interpolable, c.Keyframes, warnings);
                    }
                    restored++;
                }
                catch (Exception ex)
                {
                    if (warnings != null) warnings.Add(
                        "timeline." + c.Owner + "." + c.Id + ": " + ex.Message);
                }
            }

            // Final UI refresh — one call covers all the register + keyframe mutations.
            object timelineInstance = TimelineReflection.TimelineInstance;
            if (timelineInstance != null)
            {
                if (TimelineReflection.UpdateInterpolablesViewInstance != null)
                {
                    try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(timelineInstance, null); }
                    catch { }
                }
                if (TimelineReflection.UpdateGridInstance != null)
                {
                    try { TimelineReflection.UpdateGridInstance.Invoke(timelineInstance, null); }
                    catch { }
                }
            }
            return restored;
        }

        // ---- helpers ----

        private static void RestoreKeyframes(object interp, List<CapturedKeyframe> keyframes, List<string> warnings)
        {
            if (TimelineReflection.InterpKeyframes == null) return;
            var dict = TimelineReflection.InterpKeyframes.GetValue(interp) as IDictionary;
            if (dict == null)
            {
                if (warnings != null) warnings.Add("interpolable has no keyframes dict — keyframes not restored.");
                return;
            }

            // Determine the Keyframe struct type from the dict value type
            // (SortedDictionary<float, Keyframe>). Fall back to TimelineReflection.KeyframeType.
            Type dictType = dict.GetType();
            Type kfType = null;
            var genArgs = dictType.GetGenericArguments();
            // The generic arguments come from the runtime dictionary type. A non-generic
            // dictionary falls back to KeyframeType.
            if (genArgs != null && genArgs.Length >= 2) kfType = genArgs[1];
            if (kfType == null) kfType = TimelineReflection.KeyframeType;
            if (kfType == null)
            {
                if (warnings != null) warnings.Add("Keyframe type not resolvable — keyframes not restored.");
                return;
            }

            // Keyframe ctor: (object value, TimelineInterpolable interp, AnimationCurve curve)
            ConstructorInfo ctor = null;
            // The first three-parameter constructor whose last parameter is AnimationCurve is
            // chosen; the first two parameter types are not checked.
            foreach (var c in kfType.GetConstructors())
            {
                var pp = c.GetParameters();
                if (pp.Length == 3 && pp[2].ParameterType == typeof(AnimationCurve))
                {
                    ctor = c;
                    break;
                }
            }
            // fallback: Keyframe(object value)
            ConstructorInfo valueOnlyCtor = kfType.GetConstructor(new Type[] { typeof(object) });

            // The indexer replaces an existing keyframe at the same time instead of throwing the
            // way Add would.
            var item = dictType.GetProperty("Item");
            if (item == null) return;

            foreach (var c in keyframes)
            {
                if (c.Value == null) continue;
                object kf = null;
                try
                {
                    // A constructor failure skips only that keyframe.
                    if (ctor != null)
                        kf = ctor.Invoke(new object[] { c.Value, interp, c.Curve ?? AnimationCurve.Linear(0f, 0f, 1f, 1f) });
                    else if (valueOnlyCtor != null)
                        kf = valueOnlyCtor.Invoke(new object[] { c.Value });
                }
                catch { }
                if (kf == null) continue;

                // Insert directly into the keyframes dict at the captured time.
                try { item.SetValue(dict, kf, new object[] { c.Time }); }
                catch { }
            }
        }

        private static AnimationCurve CloneCurve(AnimationCurve src)
        {
            if (src == null) return null;
            // The AnimationCurve constructor does not carry wrap modes, so they are copied
            // separately.
            var dst = new AnimationCurve(src.keys);
            try
            {
                dst.preWrapMode = src.preWrapMode;
                dst.postWrapMode = src.postWrapMode;
            }
            catch { }
            return dst;
        }
    }
}
