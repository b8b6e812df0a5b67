using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Convert VMD morph frames into per-MMD-blendshape keyframe
    // sequences for Timeline registration.
    //
    // VMD morph semantics: a single named morph drives weight 0..1 over time.
    // The .morphmap.json entries describe how one VMD morph name blends across
    // one or more MMD blendshape channels — each blend carries its own target
    // RangeMin/RangeMax.
    //
    // Mapping math, per blendshape target B with contributing VMD morphs V:
    //
    //     value(V)   = V.RangeMin + (V.RangeMax - V.RangeMin) * V.weight
    //     sample(B)  = average of value(V) over contributors with weight > 0
    //                  (or the smallest RangeMin when none is active)
    //
    // Output is a list of MorphSeries, one per unique (rendererName,
    // shapeName) target. The emitter consumes it and writes via the unified
    // Timeline namespaced API.

    internal sealed class MorphSeries
    {
        /// <summary>
        /// One output track per renderer/blendshape pair. Samples are in ascending time order, and
        /// the first one is at 0 s whenever the earliest event is later than that.
        /// </summary>
        public string RendererName;
        public string BlendShapeName;
        public List<MorphSample> Samples;
    }

    /// <summary>
    /// Counters filled by Build. UnmappedSourceFrames counts every unmatched frame, while
    /// UnmappedMorphNames keeps at most 50 distinct names.
    /// </summary>
    internal sealed class MorphRetargetReport
    {
        public int SourceFrameCount;
        public int UnmappedSourceFrames;
        public int SkippedZeroTargetChannels;
        public int WrittenSeries;
        public int WrittenSamples;
        public int DedupedSamples;
        public List<string> UnmappedMorphNames = new List<string>();
    }

    internal static class VmdMorphRetargeter
    {
        /// <summary>
        /// VMD frame numbers run at 30 fps, so frame 45 becomes 1.5 s.
        /// </summary>
        public const float VmdFps = 30f;

        /// <summary>
        /// Throws on a null vmd or mapping. Targets that never receive an event produce no series,
        /// so every returned series has at least one sample.
        /// </summary>
        public static List<MorphSeries> Build(VmdData vmd, BoneMapping mapping, out MorphRetargetReport report)
        {
            if (vmd == null) throw new ArgumentNullException("vmd");
            if (mapping == null) throw new ArgumentNullException("mapping");
            report = new MorphRetargetReport();
            report.SourceFrameCount = vmd.MorphFrames.Count;

            // Step 1: per blendshape target, collect the VMD morphs that
            // contribute to it together with their target ranges.
            var targetInfo = new Dictionary<string, MorphTarget>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, MorphMapEntry> kvp in mapping.VmdMorphToMmdd)
            {
                MorphMapEntry entry = kvp.Value;
                for (int b = 0; b < entry.Blends.Count; b++)
                {
                    MorphBlendChannel ch = entry.Blends[b];
                    // The tab joins renderer and shape into one key. Step 2 rebuilds the same key
                    // form, so the two constructions must stay identical.
                    string key = ch.RendererName + "\t" + ch.BlendShapeName;
                    MorphTarget existing;
                    if (!targetInfo.TryGetValue(key, out existing))
                    {
                        existing = new MorphTarget {
                            RendererName = ch.RendererName,
                            BlendShapeName = ch.BlendShapeName,
                            Contributors = new List<TargetContributor>()
                        };
                        targetInfo[key] = existing;
                    }
                    // A target gets one contributor per blend entry that names it, so several VMD
                    // morphs can drive one blendshape.
                    existing.Contributors.Add(new TargetContributor {
                        VmdMorphName = entry.VmdName,
                        RangeMin = ch.RangeMin,
                        RangeMax = ch.RangeMax
                    });
                }
            }

            // Step 2: walk VMD morph frames and record, per MMD target, an
            // event holding the VMD weight and the contributor index.
            int unmapped = 0;
            int written = 0;

            foreach (MorphTarget t0 in targetInfo.Values)
            {
                t0.Events = new List<TargetEvent>();
            }
            Dictionary<string, int> contribByVmdMorph = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, MorphTarget> pair in targetInfo)
            {
                for (int k = 0; k < pair.Value.Contributors.Count; k++)
                {
                    // The key is the VMD morph name plus the target key. If one VMD morph lists
                    // the same target twice, the later index overwrites the earlier one, so only
                    // that contributor receives its events.
                    string ckey = pair.Value.Contributors[k].VmdMorphName + "\t" + pair.Key;
                    contribByVmdMorph[ckey] = k;
                }
            }
            for (int i = 0; i < vmd.MorphFrames.Count; i++)
            {
                MorphFrame f = vmd.MorphFrames[i];

                MorphMapEntry entry;
                if (!mapping.VmdMorphToMmdd.TryGetValue(f.Name, out entry))
                {
                    // Names found in the bone-morph or legacy maps are skipped without counting as
                    // unmapped.
                    if (!mapping.VmdBoneMorphToMmdd.ContainsKey(f.Name)
                        && !mapping.VmdLegacyMorphToMmdd.ContainsKey(f.Name))
                    {
                        unmapped++;
                        // The cap keeps the report small and keeps the linear Contains cheap.
                        if (report.UnmappedMorphNames.Count < 50
                            && !report.UnmappedMorphNames.Contains(f.Name))
                        {
                            report.UnmappedMorphNames.Add(f.Name);
                        }
                    }
                    continue;
                }

                float time = f.Frame / VmdFps;

                for (int b = 0; b < entry.Blends.Count; b++)
                {
                    MorphBlendChannel ch = entry.Blends[b];

                    string key = ch.RendererName + "\t" + ch.BlendShapeName;
                    MorphTarget targ;
                    int contribIdx;
                    if (targetInfo.TryGetValue(key, out targ)
                        && contribByVmdMorph.TryGetValue(f.Name + "\t" + key, out contribIdx))
                    {
                        targ.Events.Add(new TargetEvent
                        {
                            TimeSec = time,
                            ContribIndex = contribIdx,
                            Weight = f.Weight
                        });
                    }
                }
                written++;
            }

            // Step 2b: finalise events into per-blend series with weight
            // converted to MMD blend target. Sort by time; at equal timestamps
            // the last write wins per contribution state.
            var outSeries = new List<MorphSeries>();
            int dedupedSamples = 0;
            foreach (MorphTarget t in targetInfo.Values)
            {
                if (t.Events.Count == 0) continue;
                t.Events.Sort(CompareEventByTime);

                // Convert VMD events into target-index samples. Walk forward,
                // collapsing consecutive same-timestamp events.
                int contribCount = t.Contributors.Count;
                // weightsAt persists across timestamps. A contributor keeps its last weight until
                // a later event for it replaces it, so each sample reflects the held state of
                // every contributor, not only the events at that time.
                float[] weightsAt = new float[contribCount];
                List<MorphSample> samples = new List<MorphSample>(t.Events.Count);

                float emptyModelValue = float.MaxValue;
                for (int c = 0; c < contribCount; c++)
                {
                    if (t.Contributors[c].RangeMin < emptyModelValue) emptyModelValue = t.Contributors[c].RangeMin;
                }
                if (emptyModelValue == float.MaxValue) emptyModelValue = 0f;

                int j = 0;
                while (j < t.Events.Count)
                {
                    // Gather all events at the same timestamp — later writes
                    // overwrite earlier ones (last-write-wins per channel).
                    float eventTime = t.Events[j].TimeSec;
                    // Exact float equality works here because equal frame numbers give identical
                    // times.
                    while (j < t.Events.Count && t.Events[j].TimeSec == eventTime)
                    {
                        TargetEvent e = t.Events[j];
                        weightsAt[e.ContribIndex] = e.Weight;
                        j++;
                    }

                    // Average the mapped values of all active contributors.
                    // When every mapped component is inactive, fall back to
                    // the lowest RangeMin.
                    float rawTarget = 0f;
                    int activeContributions = 0;
                    for (int c = 0; c < contribCount; c++)
                    {
                        float w0 = weightsAt[c];
                        // Zero and negative weights count as inactive and are left out of the
                        // average. Example: A with range 0..1 at weight 0.5 gives 0.5, and B with
                        // range 0.2..0.6 at weight 1 gives 0.6, so the sample is 0.55. If both
                        // weights are 0, the sample is the lower RangeMin, 0.
                        if (w0 <= 0f) continue;
                        TargetContributor cf = t.Contributors[c];
                        rawTarget += cf.RangeMin + (cf.RangeMax - cf.RangeMin) * w0;
                        activeContributions++;
                    }

                    float target = activeContributions > 0 ? rawTarget / activeContributions : emptyModelValue;
                    samples.Add(new MorphSample { TimeSec = eventTime, Weight = target });
                }

                if (samples.Count == 0) continue;

                // Emit a baseline at t=0 only when samples[0].TimeSec > 0.
                // Otherwise Studio holds the first weight backward to 0 — wrong
                // when the animation starts later than frame 0.
                if (samples[0].TimeSec > 0f)
                {
                    // This baseline sample counts toward WrittenSamples.
                    samples.Insert(0, new MorphSample { TimeSec = 0f, Weight = emptyModelValue });
                }

                outSeries.Add(new MorphSeries
                {
                    RendererName = t.RendererName,
                    BlendShapeName = t.BlendShapeName,
                    Samples = samples
                });
                report.WrittenSamples += samples.Count;
            }

            report.UnmappedSourceFrames = unmapped;
            report.SkippedZeroTargetChannels = 0;
            report.WrittenSeries = outSeries.Count;
            report.DedupedSamples = dedupedSamples;
            return outSeries;
        }

        private static int CompareEventByTime(TargetEvent a, TargetEvent b)
        {
            if (a.TimeSec < b.TimeSec) return -1;
            if (a.TimeSec > b.TimeSec) return 1;
            return 0;
        }

        private sealed class MorphTarget
        {
            public string RendererName;
            public string BlendShapeName;
            public List<TargetContributor> Contributors;
            public List<TargetEvent> Events;
        }

        private struct TargetContributor
        {
            public string VmdMorphName;
            public float RangeMin;
            public float RangeMax;
        }

        private struct TargetEvent
        {
            public float TimeSec;
            public int ContribIndex;
            public float Weight;
        }
    }
}
