using System;
using System.Collections.Generic;
using System.Globalization;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>
    /// One KK bone's sample series after VMD → KKPE retargeting.
    /// </summary>
    internal class KkBoneSeries
    {
        public string KkTransformName;
        public string SourceVmdName;
        public string MmddId;
        public List<KkSample> Samples;
        /// <summary>True if this series carries meaningful rotation keys.
        /// Position-only (Bbs position) entries leave this false.</summary>
        public bool WriteRotation;
        /// <summary>True if this series carries meaningful position keys.</summary>
        public bool WritePosition;
    }

    internal class RetargetReport
    {
        public int UniqueVmdBoneCount;
        public int WrittenKkBones;
        public int WrittenSamples;
        public int WrittenPositionBones;
        public int DedupedSamples;
        public List<string> UnmappedVmdBones = new List<string>();
        public List<string> SkippedIkBones = new List<string>();
        public List<string> SkippedTrackBones = new List<string>();
        public List<string> SkippedDuplicateKkBones = new List<string>();
        public bool RestPoseCorrectionApplied;
        /// <summary>Distinct per-bone "+x,+y,+z" correction entries that
        /// fired in this bake. Empty when no mapped bone has a non-zero
        /// correction.</summary>
        public List<string> AppliedCorrections = new List<string>();
        /// <summary>Number of (previous, current) sample pairs whose
        /// quaternion dot product was negative. The current sample is
        /// flipped to -q (same rotation) so component-wise interpolation
        /// takes the short arc.</summary>
        public int SignFlippedKeyframes;
        /// <summary>Number of slerped intermediate keys inserted between
        /// adjacent samples whose quaternion dot product was below 0.97.</summary>
        public int SubdividedKeyframes;
    }

    /// <summary>
    /// Maps and sign-flips VMD bone motions onto KK transform local rotations,
    /// producing one <see cref="KkBoneSeries"/> per KK bone — ready to be
    /// written into <c>Studio.Timeline.interpolables</c> as KKPE boneRot.
    /// </summary>
    internal static class VmdRetargeter
    {
        /// <summary>VMD's standard authoring rate (frames per second).</summary>
        public const float VmdFps = 30f;

        /// <summary>Build one series per touched KK transform.</summary>
        /// <param name="applyRestPoseCorrection">When true, adjust each
        /// captured rotation by the mapping entry's sign and rest-pose
        /// adjustments.</param>
        /// <param name="boneCorrections">Optional per-bone Euler corrections
        /// keyed by VMD bone name — pass null for none.</param>
        public static List<KkBoneSeries> Build(VmdData vmd, BoneMapping mapping, bool applyRestPoseCorrection, IDictionary<string, UnityEngine.Vector3> boneCorrections, out RetargetReport report)
        {
            if (vmd == null) throw new ArgumentNullException("vmd");
            if (mapping == null) throw new ArgumentNullException("mapping");

            report = new RetargetReport();
            report.RestPoseCorrectionApplied = applyRestPoseCorrection;

            // Group BONE frames by exact VMD bone name.
            Dictionary<string, List<BoneFrame>> byName = new Dictionary<string, List<BoneFrame>>(StringComparer.Ordinal);
            int i;
            for (i = 0; (i < vmd.BoneFrames.Count); i++)
            {
                BoneFrame f = vmd.BoneFrames[i];
                List<BoneFrame> list;
                if (!byName.TryGetValue(f.Name, out list))
                {
                    list = new List<BoneFrame>();
                    byName[f.Name] = list;
                }
                list.Add(f);
            }
            report.UniqueVmdBoneCount = byName.Count;

            // Track unmapped names for diagnostics.
            foreach (KeyValuePair<string, List<BoneFrame>> kv in byName)
            {
                if (!mapping.VmdToKk.ContainsKey(kv.Key))
                {
                    report.UnmappedVmdBones.Add(kv.Key);
                }
            }

            // Iterate VmdToKk. For each KK transform we emit at most one
            // series, flagged for rotation (when the source has rotation
            // data) and/or position (when the source has position data).
            List<KkBoneSeries> seriesList = new List<KkBoneSeries>();
            HashSet<string> rotationWrittenBones = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> positionWrittenBones = new HashSet<string>(StringComparer.Ordinal);
            foreach (BoneMapEntry entry in mapping.VmdToKk.Values)
            {
                bool writeRotation = entry.HasRotation && !entry.IsBbsPosition;
                bool writePosition = entry.HasPosition;
                if (!writeRotation && !writePosition) continue;

                if (entry.HasIk)
                {
                    report.SkippedIkBones.Add(entry.VmdBoneName + " → " + entry.KkTransformName);
                    continue;
                }
                if (entry.HasTrack)
                {
                    report.SkippedTrackBones.Add(entry.VmdBoneName + " → " + entry.KkTransformName);
                    continue;
                }

                List<BoneFrame> frames;
                if (!byName.TryGetValue(entry.VmdBoneName, out frames)) continue;

                // Each KK transform may end up with at most one rotation
                // series and at most one position series. If a second VMD
                // spelling collides with an existing entry for the same
                // axis, we drop it and surface the name in the report.
                if (writeRotation && !String.IsNullOrEmpty(entry.KkTransformName) && !rotationWrittenBones.Add(entry.KkTransformName))
                {
                    report.SkippedDuplicateKkBones.Add(entry.VmdBoneName + " → " + entry.KkTransformName + " (rotation)");
                    writeRotation = false;
                }
                if (writePosition && !String.IsNullOrEmpty(entry.KkTransformName) && !positionWrittenBones.Add(entry.KkTransformName))
                {
                    report.SkippedDuplicateKkBones.Add(entry.VmdBoneName + " → " + entry.KkTransformName + " (position)");
                    writePosition = false;
                }
                if (!writeRotation && !writePosition) continue;

                // Ensure ascending-by-frame order.
                frames.Sort(CompareByFrame);

                // Resolve the caller-supplied per-bone rotation correction.
                UnityEngine.Vector3 boneCorrection = UnityEngine.Vector3.zero;
                bool hasBoneCorrection = false;
                if (boneCorrections != null && boneCorrections.TryGetValue(entry.VmdBoneName, out boneCorrection))
                {
                    hasBoneCorrection = boneCorrection != UnityEngine.Vector3.zero;
                }

                UnityEngine.Quaternion boneCorrectionQuat =
                    hasBoneCorrection
                        ? UnityEngine.Quaternion.Euler(boneCorrection)
                        : UnityEngine.Quaternion.identity;

                KkBoneSeries series = new KkBoneSeries();
                series.KkTransformName = entry.KkTransformName;
                series.SourceVmdName = entry.VmdBoneName;
                series.MmddId = entry.MmddId;
                series.WriteRotation = writeRotation;
                series.WritePosition = writePosition;
                series.Samples = new List<KkSample>(frames.Count);

                // VMD files sometimes contain multiple BONE rows on the same
                // integer frame for the same bone. When adjacent frames share
                // a frame number we keep the LAST sample.
                int lastFrame = -1;
                int dedupCount = 0;
                for (int j = 0; j < frames.Count; j++)
                {
                    BoneFrame f = frames[j];
                    UnityEngine.Quaternion q = applyRestPoseCorrection ? AdjustRotation(f.Rotation, entry) : f.Rotation;
                    if (hasBoneCorrection) q = q * boneCorrectionQuat;
                    UnityEngine.Vector3 posOffset = writePosition
                        ? AdjustPositionOffset(f.Position, entry, mapping.AxisScale)
                        : UnityEngine.Vector3.zero;

                    if (f.Frame == lastFrame)
                    {
                        // Overwrite the previously appended sample.
                        KkSample prev = series.Samples[series.Samples.Count - 1];
                        prev.Rotation = q;
                        prev.PositionOffset = posOffset;
                        series.Samples[series.Samples.Count - 1] = prev;
                        dedupCount++;
                        continue;
                    }
                    lastFrame = f.Frame;
                    KkSample s = new KkSample();
                    s.TimeSec = f.Frame / VmdFps;
                    s.Rotation = q;
                    s.PositionOffset = posOffset;
                    series.Samples.Add(s);
                }
                if (dedupCount > 0) report.DedupedSamples += dedupCount;

                if (hasBoneCorrection)
                {
                    report.AppliedCorrections.Add(
                        entry.VmdBoneName + " += " +
                        boneCorrection.x.ToString("F1", CultureInfo.InvariantCulture) + "," +
                        boneCorrection.y.ToString("F1", CultureInfo.InvariantCulture) + "," +
                        boneCorrection.z.ToString("F1", CultureInfo.InvariantCulture) +
                        " (" + series.Samples.Count + " frames)");
                }

                // Sign-consistency pass: q and -q encode the same orientation,
                // but component-wise interpolation between samples of opposite
                // sign takes the long way round. Flip the current sample to
                // the previous sample's hemisphere whenever
                // dot(q_prev, q_current) < 0.
                int signFlips = 0;
                for (int fi = 1; fi < series.Samples.Count; fi++)
                {
                    UnityEngine.Quaternion qPrev = series.Samples[fi - 1].Rotation;
                    UnityEngine.Quaternion qCur = series.Samples[fi].Rotation;
                    float dot = qPrev.x * qCur.x + qPrev.y * qCur.y + qPrev.z * qCur.z + qPrev.w * qCur.w;
                    if (dot < 0f)
                    {
                        KkSample cur = series.Samples[fi];
                        cur.Rotation = new UnityEngine.Quaternion(-qCur.x, -qCur.y, -qCur.z, -qCur.w);
                        series.Samples[fi] = cur;
                        signFlips++;
                    }
                }
                if (signFlips > 0) report.SignFlippedKeyframes += signFlips;

                // Adaptive slerp subdivision: for each adjacent pair whose
                // quaternion dot product is below 0.97, insert slerped
                // intermediate keys (2 to 16 segments) so consecutive keys
                // stay close together on the great circle.
                int subdivisions = 0;
                if (series.Samples.Count >= 2)
                {
                    List<KkSample> subdivided = new List<KkSample>(series.Samples.Count);
                    subdivided.Add(series.Samples[0]);
                    float maxAngleRad = (float)Math.Acos(0.97f);
                    for (int si = 1; si < series.Samples.Count; si++)
                    {
                        KkSample prev = series.Samples[si - 1];
                        KkSample curr = series.Samples[si];
                        float dot = prev.Rotation.x * curr.Rotation.x
                                  + prev.Rotation.y * curr.Rotation.y
                                  + prev.Rotation.z * curr.Rotation.z
                                  + prev.Rotation.w * curr.Rotation.w;
                        if (dot < 0.97f)
                        {
                            float angleRad = UnityEngine.Mathf.Acos(dot < -1f ? -1f : (dot > 1f ? 1f : dot));
                            int subCount = (int)UnityEngine.Mathf.Ceil(angleRad / maxAngleRad);
                            if (subCount > 16) subCount = 16;
                            if (subCount < 2) subCount = 2;
                            for (int k = 1; k < subCount; k++)
                            {
                                float t = (float)k / (float)subCount;
                                KkSample mid = default(KkSample);
                                mid.TimeSec = UnityEngine.Mathf.Lerp(prev.TimeSec, curr.TimeSec, t);
                                mid.Rotation = UnityEngine.Quaternion.Slerp(prev.Rotation, curr.Rotation, t);
                                mid.PositionOffset = UnityEngine.Vector3.Lerp(prev.PositionOffset, curr.PositionOffset, t);
                                subdivided.Add(mid);
                                subdivisions++;
                            }
                        }
                        subdivided.Add(curr);
                    }
                    if (subdivisions > 0)
                    {
                        series.Samples = subdivided;
                        report.SubdividedKeyframes += subdivisions;
                    }
                }

                seriesList.Add(series);
                report.WrittenKkBones++;
                report.WrittenSamples += series.Samples.Count;
                if (writePosition) report.WrittenPositionBones++;
            }

            return seriesList;
        }

        /// <summary>
        /// Position offset after per-axis sign flip and multiplication by the
        /// mapping's MMD→KK axis scale.
        /// </summary>
        private static UnityEngine.Vector3 AdjustPositionOffset(UnityEngine.Vector3 vmdPos, BoneMapEntry entry, float axisScale)
        {
            return new UnityEngine.Vector3(
                entry.Sign.x * vmdPos.x,
                entry.Sign.y * vmdPos.y,
                entry.Sign.z * vmdPos.z) * axisScale;
        }

        /// <summary>Rotation adjustment. <c>s = signed(q)</c> flips VMD's
        /// coordinate handedness to KK. When <c>HasRotAxisAdjust</c> the
        /// signed rotation is conjugated by the axis adjustment <c>A</c>
        /// (<c>A * s * A^-1</c>) before the residual adjustment <c>r</c> is
        /// applied; otherwise the result is <c>s * r</c>. A non-unit
        /// <c>RotationScale</c> then scales the rotation away from identity.</summary>
        private static UnityEngine.Quaternion AdjustRotation(UnityEngine.Quaternion q, BoneMapEntry entry)
        {
            UnityEngine.Quaternion signed = new UnityEngine.Quaternion(
                entry.Sign.x * q.x,
                entry.Sign.y * q.y,
                entry.Sign.z * q.z,
                q.w);

            UnityEngine.Quaternion composed;
            if (entry.HasRotAxisAdjust)
            {
                UnityEngine.Quaternion axisAdjust =
                    UnityEngine.Quaternion.Euler(entry.RotAxisAdjustEuler);
                UnityEngine.Quaternion residual =
                    entry.HasRotAdjust ? UnityEngine.Quaternion.Euler(entry.RotAdjustEuler) : UnityEngine.Quaternion.identity;
                // A * s * A^-1 * r — signed rotation expressed in the
                // adjusted axis frame, then the residual on the outside.
                composed = axisAdjust * signed * UnityEngine.Quaternion.Inverse(axisAdjust) * residual;
            }
            else
            {
                UnityEngine.Quaternion residual =
                    entry.HasRotAdjust ? UnityEngine.Quaternion.Euler(entry.RotAdjustEuler) : UnityEngine.Quaternion.identity;
                composed = signed * residual;
            }

            // Slerp from identity scales the rotation amount.
            // RotationScale = 1.0 is the no-op identity.
            if (entry.RotationScale != 1.0f)
            {
                composed = UnityEngine.Quaternion.SlerpUnclamped(
                    UnityEngine.Quaternion.identity, composed, entry.RotationScale);
            }
            return composed;
        }

        private static int CompareByFrame(BoneFrame a, BoneFrame b)
        {
            if (a.Frame < b.Frame) return -1;
            if (a.Frame > b.Frame) return 1;
            return 0;
        }
    }
}
