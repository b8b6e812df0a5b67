using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Converts a parsed VmdData's eye/mouth legacy morphs into two in-memory
    // timelines per channel:
    //
    //   Group A: a single timeline of (timeSec, pattern) samples for the
    //            channel's pattern.
    //   Group B: a timeline of (timeSec, open float) samples for the channel.
    //            Skipped entirely for the Eyebrow channel.
    //
    // Per VMD frame we pick the highest-weight legacy morph as the winner.
    // If the winning weight is zero we set the channel to rest:
    // pattern = 0, open = restOpen.
    //
    // Timeline prepend: group A gets (0, 0); group B gets (0, restOpen).
    //
    // Time: srcFrame / 30 (VMD fps), same convention as the bone-morph retargeter.

    internal static class VmdLegacyMorphRetargeter
    {
        /// <summary>
        /// This follows the same frame-to-seconds rule as the bone-morph retargeter, e.g. frame 15
        /// is 0.5 s.
        /// </summary>
        public const float VmdFps = 30f;

        /// <summary>
        /// Only mapping entries of the given channel count. Both lists start with a rest keyframe
        /// at 0, except that OpenKeyframes stays empty for Eyebrow.
        /// </summary>
        public static EyeMorphTimeline Build(VmdData vmd, BoneMapping mapping, LegacyMorphChannel channel, out EyeMorphRetargetReport report)
        {
            if (vmd == null) throw new ArgumentNullException("vmd");
            if (mapping == null) throw new ArgumentNullException("mapping");

            report = new EyeMorphRetargetReport();
            report.SourceFrameCount = vmd.MorphFrames.Count;

            // Gather per-srcFrame candidates, keeping only mapping entries that
            // belong to the requested channel.

            var perFrame = new Dictionary<int, List<LegacyFrameVote>>();
            int matchedFrames = 0;

            for (int i = 0; i < vmd.MorphFrames.Count; i++)
            {
                MorphFrame frame = vmd.MorphFrames[i];
                LegacyMorphMapEntry entry;
                if (!mapping.VmdLegacyMorphToMmdd.TryGetValue(frame.Name, out entry)) continue;
                if (entry.Channel != channel) continue;
                matchedFrames++;

                List<LegacyFrameVote> bucket;
                // Keys are integer source frames, so morphs sharing a frame vote against each
                // other.
                if (!perFrame.TryGetValue(frame.Frame, out bucket))
                {
                    bucket = new List<LegacyFrameVote>();
                    perFrame[frame.Frame] = bucket;
                }
                bucket.Add(new LegacyFrameVote { Entry = entry, Weight = frame.Weight });
            }

            // Sorted list of src frames so both timelines are monotonic.
            var sortedFrames = new List<int>(perFrame.Keys);
            sortedFrames.Sort();

            var patternKfs = new List<EyeKeyframe>();
            var openKfs = new List<EyeKeyframe>();

            // Prepend rest to both timelines so the chara starts from rest.
            patternKfs.Add(new EyeKeyframe { TimeSec = 0f, Value = 0 });
            // Mouth rests closed at 0, and other channels rest open at 1.
            float restOpen = channel == LegacyMorphChannel.Mouth ? 0f : 1f;
            if (channel != LegacyMorphChannel.Eyebrow)
            {
                openKfs.Add(new EyeKeyframe { TimeSec = 0f, Value = restOpen });
            }

            int lastPattern = 0;

            for (int k = 0; k < sortedFrames.Count; k++)
            {
                int srcFrame = sortedFrames[k];
                List<LegacyFrameVote> votes = perFrame[srcFrame];

                // Pick the highest-weight vote registered for this srcFrame.
                LegacyFrameVote winner = votes[0];
                // The comparison is strict, so on a tie the earliest vote in MorphFrames order
                // wins.
                for (int j = 1; j < votes.Count; j++)
                {
                    if (votes[j].Weight > winner.Weight) winner = votes[j];
                }

                // A winner at zero or negative weight sends the pattern back to rest.
                int pattern = winner.Weight > 0f ? winner.Entry.Pattern : 0;

                float time = srcFrame / VmdFps;

                // Patterns are keyed only on change. lastPattern starts at 0 to match the
                // prepended rest.
                if (pattern != lastPattern)
                {
                    patternKfs.Add(new EyeKeyframe { TimeSec = time, Value = pattern });
                    lastPattern = pattern;
                }

                // Open is keyed on every source frame, even when unchanged.
                if (channel != LegacyMorphChannel.Eyebrow)
                {
                    float open = ComputeOpen(winner, restOpen);
                    openKfs.Add(new EyeKeyframe { TimeSec = time, Value = open });
                }
            }

            DedupSameTime(patternKfs);
            DedupSameTime(openKfs);

            var timeline = new EyeMorphTimeline();
            timeline.PatternKeyframes = patternKfs;
            timeline.OpenKeyframes = openKfs;

            report.MatchedSourceFrames = matchedFrames;
            // If a frame-0 keyframe replaced the rest entry during dedup, that keyframe is the one
            // left out.
            report.PatternTransitions = patternKfs.Count - 1; // exclude prepended rest
            report.OpenSamples = openKfs.Count;

            return timeline;
        }

        /// <summary>
        /// The weight is not clamped: range 0.2..1.0 with weight 0.5 gives 0.6, and weight 1.5
        /// gives 1.4. Without a range, any positive weight gives RangeMax.
        /// </summary>
        private static float ComputeOpen(LegacyFrameVote vote, float restOpen)
        {
            LegacyMorphMapEntry entry = vote.Entry;
            if (vote.Weight <= 0f) return restOpen;

            if (!entry.HasRange)
            {
                // Single-value morph: fire fully when weight > 0.
                return entry.RangeMax;
            }
            return entry.RangeMin + (entry.RangeMax - entry.RangeMin) * vote.Weight;
        }

        // Last-wins elimination of keyframes sharing a time, e.g. a source
        // frame at time 0 next to the prepended rest keyframe.
        private static void DedupSameTime(List<EyeKeyframe> kfs)
        {
            // Walks backwards so RemoveAt never shifts an unvisited index. A run of equal times
            // collapses to its last keyframe.
            for (int i = kfs.Count - 1; i > 0; i--)
            {
                if (kfs[i].TimeSec == kfs[i - 1].TimeSec)
                {
                    kfs[i - 1] = kfs[i];
                    kfs.RemoveAt(i);
                }
            }
        }

        private struct LegacyFrameVote
        {
            public LegacyMorphMapEntry Entry;
            public float Weight;
        }
    }

    internal class EyeMorphTimeline
    {
        public List<EyeKeyframe> PatternKeyframes;
        public List<EyeKeyframe> OpenKeyframes;
    }

    internal class EyeMorphRetargetReport
    {
        public int SourceFrameCount;
        public int MatchedSourceFrames;
        public int PatternTransitions;
        public int OpenSamples;
    }
}
