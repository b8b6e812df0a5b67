using System;
using System.Collections.Generic;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Converts a parsed VmdData's bone-morph frames into per-bone KK keyframe
    // series, driven by a BoneMapping.
    //
    // VMD bone-morph format:
    //   * frameNumber  (absolute frame index at VmdFps)
    //   * morphName
    //   * weight       (float, applied to both rotation delta and offset)
    //
    // For each frame with a VMD name in the mapping, for each target in the
    // mapping's Targets list, we accumulate a KkBoneSeries over the target's
    // KK bone and append weighted Slerp / scaled offset keyframes.

    internal static class VmdBoneMorphRetargeter
    {
        /// <summary>
        /// Frames become seconds by dividing by this, e.g. frame 45 is 1.5 s.
        /// </summary>
        public const float VmdFps = 30f;

        /// <summary>
        /// Frames whose name is not in the mapping are ignored. Returns one series per KK bone,
        /// each sorted by time with one sample per time.
        /// </summary>
        public static List<KkBoneSeries> Build(VmdData vmd, BoneMapping mapping, out BoneMorphRetargetReport report)
        {
            if (vmd == null) throw new ArgumentNullException("vmd");
            if (mapping == null) throw new ArgumentNullException("mapping");

            report = new BoneMorphRetargetReport();
            report.SourceFrameCount = vmd.MorphFrames.Count;

            // Keys are ordinal, so bone names differing only in case get separate series.
            var perKkBone = new Dictionary<string, KkBoneSeries>(StringComparer.Ordinal);

            int matchedFrames = 0;
            int skippedScaleOnly = 0;
            var warnedScaleOnlyMorphs = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < vmd.MorphFrames.Count; i++)
            {
                MorphFrame frame = vmd.MorphFrames[i];
                BoneMorphMapEntry entry;
                if (!mapping.VmdBoneMorphToMmdd.TryGetValue(frame.Name, out entry))
                {
                    continue;
                }
                matchedFrames++;

                float t = frame.Frame / VmdFps;
                float weight = frame.Weight;

                for (int j = 0; j < entry.Targets.Count; j++)
                {
                    BoneMorphTarget target = entry.Targets[j];
                    if (string.IsNullOrEmpty(target.KkBoneName)) continue;

                    bool hasRot = target.HasRotation;
                    bool hasPos = target.HasPosition;

                    // Scale-only targets: count once per morph+target so the caller knows
                    // a bone was dropped. Partial targets (scale + rotation, etc.) fall
                    // through to the normal branch below — the unsupported component is
                    // silently dropped.
                    if (target.HasScale && !hasRot && !hasPos)
                    {
                        // The key is per morph and bone, so the count is of distinct pairs, not of
                        // frames.
                        string key = entry.MmddId + "/" + target.MmddBoneId;
                        if (warnedScaleOnlyMorphs.Add(key)) skippedScaleOnly++;
                        continue;
                    }

                    if (!hasRot && !hasPos) continue;

                    KkBoneSeries series;
                    if (!perKkBone.TryGetValue(target.KkBoneName, out series))
                    {
                        series = new KkBoneSeries();
                        series.KkTransformName = target.KkBoneName;
                        // These are set by the first frame that creates the series. Later morphs
                        // aiming at the same bone add samples without changing them.
                        series.SourceVmdName = frame.Name;
                        series.MmddId = entry.MmddId;
                        series.Samples = new List<KkSample>();
                        perKkBone[target.KkBoneName] = series;
                    }

                    // Flags only turn on. If rotation-only and position-only targets share a bone,
                    // both channels are written and samples lacking one carry identity or zero.
                    if (hasRot) series.WriteRotation = true;
                    if (hasPos) series.WritePosition = true;

                    var sample = new KkSample();
                    sample.TimeSec = t;
                    // Unset channels remain at identity / zero.
                    sample.Rotation = hasRot
                        ? Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(target.RotationEuler), weight)
                        : Quaternion.identity;
                    // Quaternion.Slerp clamps the weight to 0..1, so weight 0.5 on Euler (0,90,0)
                    // gives 45° about Y while 1.5 stays at 90°. The offset here scales unclamped.
                    sample.PositionOffset = hasPos ? target.PositionOffset * weight : Vector3.zero;
                    series.Samples.Add(sample);
                }
            }

            // Sort each series by time and collapse duplicate-time samples.
            // Duplicate times mean we wrote the same frame twice (e.g. two mmdd
            // bones share a KK target). Keep the last and count it in the report.
            var result = new List<KkBoneSeries>(perKkBone.Count);
            int dedupedSamples = 0;

            foreach (var kv in perKkBone)
            {
                KkBoneSeries s = kv.Value;
                s.Samples.Sort(CompareByTime);

                var dedup = new List<KkSample>(s.Samples.Count);
                for (int i = 0; i < s.Samples.Count; i++)
                {
                    // Exact float equality holds because equal integer frames divided by 30 give
                    // identical floats.
                    if (dedup.Count > 0 && dedup[dedup.Count - 1].TimeSec == s.Samples[i].TimeSec)
                    {
                        dedup[dedup.Count - 1] = s.Samples[i]; // last-wins
                        dedupedSamples++;
                        continue;
                    }
                    dedup.Add(s.Samples[i]);
                }
                s.Samples = dedup;

                result.Add(s);
                report.WrittenSamples += dedup.Count;
            }

            report.MatchedSourceFrames = matchedFrames;
            report.WrittenSeries = result.Count;
            report.DedupedSamples = dedupedSamples;
            report.ScaleOnlyTargetsSkipped = skippedScaleOnly;

            return result;
        }

        private static int CompareByTime(KkSample a, KkSample b)
        {
            if (a.TimeSec < b.TimeSec) return -1;
            if (a.TimeSec > b.TimeSec) return 1;
            return 0;
        }
    }

    internal class BoneMorphRetargetReport
    {
        public int SourceFrameCount;
        public int MatchedSourceFrames;
        public int WrittenSeries;
        public int WrittenSamples;
        public int DedupedSamples;
        public int ScaleOnlyTargetsSkipped;
    }
}
