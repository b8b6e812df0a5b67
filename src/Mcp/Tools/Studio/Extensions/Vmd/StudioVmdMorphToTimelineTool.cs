/*
 * Implements a tool that reads a VMD file's morph frames and writes them as Timeline keyframes on
 * one Studio character. Execute reads its arguments, parses the VMD and the mapping ini, and
 * builds blend, bone and eye/mouth/eyebrow samples on the calling thread. Only then, and only if
 * some channel has data, does a single main-thread delegate look up the character and run the
 * matching writers. The five write reports come back together and are merged with the retarget
 * reports into one compact JSON text result. The constructor throws when Timeline, KKPE or the two
 * needed Timeline methods are missing, so an instance cannot be built without them.
 */
using System;
using Newtonsoft.Json.Linq;
using Studio;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd
{
    // Converts an MMD VMD's morph (face shape) stream into Timeline keyframes
    // on a target character. For each VMD morph frame we look up the mapped
    // morph in the loaded MMDD ini. The retargeters bucket the samples into
    // blend, bone and legacy eye / mouth / eyebrow channels; the writers then
    // target:
    //   - KKPE lastBlendShape (per-renderer blendshape weights)
    //   - KKPE boneRot / bonePos (per-bone offsets)
    //   - Timeline's native character eyes / mouth / eyebrows interpolables
    internal class StudioVmdMorphToTimelineTool : ITool
    {
        /// <summary>
        /// The checks run once, at construction. Each failure throws a message naming the missing
        /// piece, so any instance that exists was built with both mods loaded and both Timeline
        /// methods resolved.
        /// </summary>
        public StudioVmdMorphToTimelineTool()
        {
            if (!TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_vmd_morph_to_timeline unavailable.");
            }
            if (!KkpeReflection.Available)
            {
                throw new Exception("KKPE not loaded — studio_vmd_morph_to_timeline unavailable.");
            }
            if (TimelineReflection.AddInterpolableInstance == null)
            {
                throw new Exception("Timeline.AddInterpolable(InterpolableModel) not resolvable.");
            }
            if (TimelineReflection.AddKeyframeCapture == null)
            {
                throw new Exception("Timeline.AddKeyframe(Interpolable, float) not resolvable.");
            }
        }

        public string Name { get { return "studio_vmd_morph_to_timeline"; } }

        public string Description
        {
            get
            {
                return "Convert an MMD .vmd morph (face shape) stream into Timeline keyframes on a KK character. " +
                    "For each VMD morph frame, looks up the [MorphDefine] entry in the bone-mapping ini and emits " +
                    "keyframes for five morph types: type=blend → KKPE.lastBlendShape (per-renderer blendshape " +
                    "weights with RangeMin..RangeMax linear ramp + multi-morph averaging), type=bone → KKPE.boneRot/bonePos " +
                    "(per-bone rotation/position offsets lerped from rest by morph weight), type=eye/mouth/eyebrow → " +
                    "Timeline's native characterEyes / characterMouth / characterEyebrows (KK preset face-pattern + open ratio). " +
                    "type=func is recognised but skipped (no Timeline analogue for KK Python getter/setter pairs). " +
                    "Requires Studio mode + Timeline mod + KKPE.";
            }
        }

        /// <summary>
        /// A new schema object is built on every get. Only objectId and vmdPath are required;
        /// Execute supplies the defaults for the rest: mapping auto-discovery, a 0 offset and
        /// extendDuration true.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject objectId = new JObject();
                objectId["type"] = "integer"; objectId["minimum"] = 0;
                objectId["description"] = "dicKey of the OCIChar to apply the morphs to.";
                props["objectId"] = objectId;
                JObject vmdPath = new JObject();
                vmdPath["type"] = "string";
                vmdPath["description"] = "Absolute path to the .vmd file (morph frames optional).";
                props["vmdPath"] = vmdPath;
                JObject mapping = new JObject();
                mapping["type"] = "string";
                mapping["description"] = "Absolute path to an MMDD bone-mapping ini whose [MorphDefine] / [Morph_*] sections " +
                    "describe how each VMD morph maps to KK blendshapes. Defaults to the same auto-discovery as " +
                    "studio_vmd_to_timeline.";
                props["mappingIniPath"] = mapping;
                JObject offset = new JObject();
                offset["type"] = "number"; offset["description"] = "Seconds to offset every keyframe time. Default 0.";
                props["frameOffsetSec"] = offset;
                JObject extend = new JObject();
                extend["type"] = "boolean";
                extend["description"] = "If true (default), grow Timeline._duration to fit the longest morph keyframe time. " +
                    "Set false to keep the existing duration.";
                props["extendDuration"] = extend;
                schema["properties"] = props;
                JArray required = new JArray();
                required.Add("objectId"); required.Add("vmdPath");
                schema["required"] = required;
                return schema;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: validate arguments, parse the VMD, resolve and parse the
        /// mapping, retarget every channel, write on the main thread, then build the report. Any
        /// exception before the write step leaves Timeline untouched.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("studio_vmd_morph_to_timeline: arguments required.");
            // This is the dicKey of the Studio object; it is only checked against Studio inside
            // the main-thread delegate.
            int objectId = arguments["objectId"].Value<int>();
            string vmdPath = arguments["vmdPath"].Value<string>();
            if (string.IsNullOrEmpty(vmdPath)) throw new Exception("studio_vmd_morph_to_timeline: vmdPath required.");
            // The file is checked here so that a missing file gives an error with this tool's
            // prefix; ParseFile checks it again.
            if (!System.IO.File.Exists(vmdPath)) throw new Exception("studio_vmd_morph_to_timeline: file not found: " + vmdPath);

            string mappingArg = null;
            // A missing key and an explicit JSON null are treated the same way and keep the
            // default.
            if (arguments["mappingIniPath"] != null && arguments["mappingIniPath"].Type != JTokenType.Null)
            {
                mappingArg = arguments["mappingIniPath"].Value<string>();
            }
            float frameOffset = 0f;
            if (arguments["frameOffsetSec"] != null && arguments["frameOffsetSec"].Type != JTokenType.Null)
            {
                frameOffset = arguments["frameOffsetSec"].Value<float>();
            }
            bool extendDuration = true;
            if (arguments["extendDuration"] != null && arguments["extendDuration"].Type != JTokenType.Null)
            {
                extendDuration = arguments["extendDuration"].Value<bool>();
            }

            VmdData vmd = VmdParser.ParseFile(vmdPath);
            // A null argument asks for auto-discovery; a null result means no ini was found
            // anywhere, which stops the call before any write.
            string resolvedMappingPath = StudioVmdToTimelineToolHelpers.ResolveMappingPath(mappingArg);
            if (resolvedMappingPath == null)
            {
                throw new Exception("studio_vmd_morph_to_timeline: no mapping ini found. Pass mappingIniPath, or install MMDD so chara_default_2.0.ini is at <KK>/BepInEx/plugins/Console/Lib/mmdd/.");
            }
            BoneMapping mapping = MmddMappingParser.ParseFile(resolvedMappingPath);
            MorphRetargetReport morphRetarget;
            // These blend samples feed MorphTimelineWriter. The out report supplies the source,
            // unmapped and dedupe counts used in the output.
            System.Collections.Generic.List<MorphSeries> blendSeriesList = VmdMorphRetargeter.Build(vmd, mapping, out morphRetarget);

            // Bone morphs take a dedicated path into KKPE.boneRot / KKPE.bonePos.
            BoneMorphRetargetReport boneMorphRetarget;
            System.Collections.Generic.List<KkBoneSeries> boneMorphSeriesList = VmdBoneMorphRetargeter.Build(vmd, mapping, out boneMorphRetarget);

            // Pre-build each Timeline-native channel's samples once.
            EyeMorphRetargetReport eyeRetarget, mouthRetarget, eyebrowRetarget;
            // The same builder runs three times, once per legacy channel, each with its own out
            // report and its own timeline of samples.
            EyeMorphTimeline eyeTimeline = VmdLegacyMorphRetargeter.Build(vmd, mapping, LegacyMorphChannel.Eye, out eyeRetarget);
            EyeMorphTimeline mouthTimeline = VmdLegacyMorphRetargeter.Build(vmd, mapping, LegacyMorphChannel.Mouth, out mouthRetarget);
            EyeMorphTimeline eyebrowTimeline = VmdLegacyMorphRetargeter.Build(vmd, mapping, LegacyMorphChannel.Eyebrow, out eyebrowRetarget);

            MorphWriteReport morphWrite = new MorphWriteReport();
            WriteReport boneWrite = new WriteReport();
            EyeMorphWriteReport eyeWrite = new EyeMorphWriteReport();
            EyeMorphWriteReport mouthWrite = new EyeMorphWriteReport();
            EyeMorphWriteReport eyebrowWrite = new EyeMorphWriteReport();
            // A legacy channel counts as present when at least one source frame matched, while the
            // blend and bone paths are judged by their series count.
            bool hasEye = eyeRetarget.MatchedSourceFrames > 0;
            bool hasMouth = mouthRetarget.MatchedSourceFrames > 0;
            bool hasEyebrow = eyebrowRetarget.MatchedSourceFrames > 0;
            // When no channel has data, Studio is never touched and objectId is never checked
            // against it. The fresh reports created above then go into the output unchanged.
            if ((blendSeriesList.Count > 0 || boneMorphSeriesList.Count > 0) | hasEye | hasMouth | hasEyebrow)
            {
                // The delegate returns a single value, so the five write reports travel back
                // packed in a MorphAndBoneReport. Studio and Timeline objects are read and changed
                // only inside this delegate.
                MorphAndBoneReport report = KKMCPPlugin.RunOnMainThreadSync(delegate
                {
                    global::Studio.Studio studio = global::Studio.Studio.Instance;
                    // The object must exist in dicObjectCtrl and be an OCIChar; otherwise an
                    // exception is thrown before any writer runs, so nothing is partly written.
                    if (studio == null || studio.dicObjectCtrl == null) throw new Exception("Studio is not active.");
                    ObjectCtrlInfo info;
                    if (!studio.dicObjectCtrl.TryGetValue(objectId, out info))
                    {
                        throw new Exception("studio_vmd_morph_to_timeline: objectId " + objectId + " not found.");
                    }
                    if (!(info is OCIChar))
                    {
                        throw new Exception("studio_vmd_morph_to_timeline: objectId " + objectId + " is not an OCIChar (type=" + info.GetType().Name + ").");
                    }
                    // Each writer runs only when its channel has data. Otherwise an empty report
                    // stands in, so the code below reads all five reports the same way.
                    MorphWriteReport mr = blendSeriesList.Count > 0
                        ? MorphTimelineWriter.Write(blendSeriesList, info, frameOffset, extendDuration)
                        : new MorphWriteReport();
                    WriteReport br = boneMorphSeriesList.Count > 0
                        ? TimelineWriter.Write(boneMorphSeriesList, info, frameOffset, extendDuration)
                        : new WriteReport();
                    EyeMorphWriteReport er = hasEye
                        ? EyeMorphTimelineWriter.Write(eyeTimeline, info, LegacyMorphChannel.Eye, frameOffset, extendDuration)
                        : new EyeMorphWriteReport();
                    EyeMorphWriteReport lr = hasMouth
                        ? EyeMorphTimelineWriter.Write(mouthTimeline, info, LegacyMorphChannel.Mouth, frameOffset, extendDuration)
                        : new EyeMorphWriteReport();
                    EyeMorphWriteReport tr = hasEyebrow
                        ? EyeMorphTimelineWriter.Write(eyebrowTimeline, info, LegacyMorphChannel.Eyebrow, frameOffset, extendDuration)
                        : new EyeMorphWriteReport();
                    return new MorphAndBoneReport { Blend = mr, Bone = br, Eye = er, Mouth = lr, Eyebrow = tr };
                }, 600000);
                morphWrite = report.Blend;
                boneWrite = report.Bone;
                eyeWrite = report.Eye;
                mouthWrite = report.Mouth;
                eyebrowWrite = report.Eyebrow;
            }

            JObject output = new JObject();
            output["objectId"] = objectId;
            output["vmdPath"] = vmdPath;
            output["mappingIniPath"] = resolvedMappingPath;

            // These counts come from entries in the mapping ini, not from VMD frames, and they are
            // reported even when nothing was written.
            int mmddBlendMorphMapped = mapping.VmdMorphToMmdd.Count;
            int mmddBoneMorphMapped = mapping.VmdBoneMorphToMmdd.Count;
            int legacyEyeMorphMapped = 0, legacyMouthMorphMapped = 0, legacyEyebrowMorphMapped = 0;
            // Legacy entries for all three channels share one dictionary and are tallied by their
            // Channel field; an entry with any other channel value is not counted.
            foreach (LegacyMorphMapEntry entry in mapping.VmdLegacyMorphToMmdd.Values)
            {
                if (entry.Channel == LegacyMorphChannel.Eye) legacyEyeMorphMapped++;
                else if (entry.Channel == LegacyMorphChannel.Mouth) legacyMouthMorphMapped++;
                else if (entry.Channel == LegacyMorphChannel.Eyebrow) legacyEyebrowMorphMapped++;
            }
            output["mappedBlendMorphCount"] = mmddBlendMorphMapped;
            output["mappedBoneMorphCount"] = mmddBoneMorphMapped;
            output["mappedEyeMorphCount"] = legacyEyeMorphMapped;
            output["mappedMouthMorphCount"] = legacyMouthMorphMapped;
            output["mappedEyebrowMorphCount"] = legacyEyebrowMorphMapped;

            // Blend retarget stats.
            output["sourceMorphFrameCount"] = morphRetarget.SourceFrameCount;
            output["unmappedSourceFrames"] = morphRetarget.UnmappedSourceFrames;
            output["skippedZeroTargetChannels"] = morphRetarget.SkippedZeroTargetChannels;
            output["dedupedBlendSamples"] = morphRetarget.DedupedSamples;
            output["writtenBlendSeries"] = morphWrite.WrittenSeries;
            output["writtenBlendKeyframes"] = morphWrite.WrittenKeyframes;

            // Bone retarget stats.
            output["matchedBoneMorphFrames"] = boneMorphRetarget.MatchedSourceFrames;
            output["writtenBoneMorphRotationSeries"] = boneWrite.WrittenBones;
            output["writtenBoneMorphRotationKeyframes"] = boneWrite.WrittenKeyframes;
            output["writtenBoneMorphPositionSeries"] = boneWrite.WrittenPositionBones;
            output["writtenBoneMorphPositionKeyframes"] = boneWrite.WrittenPositionKeyframes;
            output["scaleOnlyBoneMorphsSkipped"] = boneMorphRetarget.ScaleOnlyTargetsSkipped;

            // Legacy channel stats.
            output["matchedEyeMorphFrames"] = eyeRetarget.MatchedSourceFrames;
            output["writtenEyePatternKeyframes"] = eyeWrite.PatternKeyframesWritten;
            output["writtenEyeOpenKeyframes"] = eyeWrite.OpenKeyframesWritten;
            output["matchedMouthMorphFrames"] = mouthRetarget.MatchedSourceFrames;
            output["writtenMouthPatternKeyframes"] = mouthWrite.PatternKeyframesWritten;
            output["writtenMouthOpenKeyframes"] = mouthWrite.OpenKeyframesWritten;
            output["matchedEyebrowMorphFrames"] = eyebrowRetarget.MatchedSourceFrames;
            output["writtenEyebrowPatternKeyframes"] = eyebrowWrite.PatternKeyframesWritten;

            // Combined durations: report the max across all channels.
            float maxTime = morphWrite.MaxTimeSec;
            // A writer that did not run adds the MaxTimeSec of its fresh report to the comparison.
            if (boneWrite.MaxTimeSec > maxTime) maxTime = boneWrite.MaxTimeSec;
            if (eyeWrite.MaxTimeSec > maxTime) maxTime = eyeWrite.MaxTimeSec;
            if (mouthWrite.MaxTimeSec > maxTime) maxTime = mouthWrite.MaxTimeSec;
            if (eyebrowWrite.MaxTimeSec > maxTime) maxTime = eyebrowWrite.MaxTimeSec;
            output["maxTimeSec"] = maxTime;

            // newDurationSec is only emitted when at least one writer reported a new duration, and
            // the largest one wins. For example, null, 12.5, null, 8 and null give 12.5.
            float? newDuration = null;
            UpdateDuration(ref newDuration, morphWrite.NewDurationSec);
            UpdateDuration(ref newDuration, boneWrite.NewDurationSec);
            UpdateDuration(ref newDuration, eyeWrite.NewDurationSec);
            UpdateDuration(ref newDuration, mouthWrite.NewDurationSec);
            UpdateDuration(ref newDuration, eyebrowWrite.NewDurationSec);
            if (newDuration.HasValue) output["newDurationSec"] = newDuration.Value;

            // The unmapped names sample holds at most 50 names. Unlike the blend and bone skips
            // below, no total count is written alongside it.
            if (morphRetarget.UnmappedMorphNames.Count > 0)
            {
                JArray sample = new JArray();
                for (int i = 0; i < morphRetarget.UnmappedMorphNames.Count && i < 50; i++)
                {
                    sample.Add(morphRetarget.UnmappedMorphNames[i]);
                }
                output["unmappedMorphNamesSample"] = sample;
            }
            if (morphWrite.SkippedSeries.Count > 0)
            {
                JArray sample = new JArray();
                for (int i = 0; i < morphWrite.SkippedSeries.Count && i < 50; i++)
                {
                    sample.Add(morphWrite.SkippedSeries[i]);
                }
                output["skippedBlendSeriesSample"] = sample;
                output["skippedBlendSeriesCount"] = morphWrite.SkippedSeries.Count;
            }
            if (boneWrite.SkippedBones.Count > 0)
            {
                JArray sample = new JArray();
                for (int i = 0; i < boneWrite.SkippedBones.Count && i < 50; i++)
                {
                    sample.Add(boneWrite.SkippedBones[i]);
                }
                output["skippedBoneMorphSample"] = sample;
                output["skippedBoneMorphCount"] = boneWrite.SkippedBones.Count;
            }
            // Combine per-channel legacy skips into one sample.
            System.Collections.Generic.List<string> legacySkips = new System.Collections.Generic.List<string>();
            // Each entry is prefixed with its channel, such as "eye: " followed by the skipped
            // item, and the merged list is sampled at most 20 deep.
            CollectSkipped(eyeWrite, "eye", legacySkips);
            CollectSkipped(mouthWrite, "mouth", legacySkips);
            CollectSkipped(eyebrowWrite, "eyebrow", legacySkips);
            if (legacySkips.Count > 0)
            {
                JArray sample = new JArray();
                for (int i = 0; i < legacySkips.Count && i < 20; i++) sample.Add(legacySkips[i]);
                output["skippedLegacyMorphSample"] = sample;
            }

            // The count covers all five writers, while the sample below is capped at 50 in total,
            // taken in the order blend, bone, eye, mouth, eyebrow.
            int totalFailed = morphWrite.FailedKeyframes.Count + boneWrite.FailedKeyframes.Count +
                eyeWrite.Failed.Count + mouthWrite.Failed.Count + eyebrowWrite.Failed.Count;
            if (totalFailed > 0)
            {
                JArray sample = new JArray();
                int taken = 0;
                // taken is shared across the five loops, so later lists only fill the slots the
                // earlier ones left. For example, 40 blend and 30 bone failures give 40 blend
                // entries and 10 bone entries, with failedKeyframesCount 70.
                for (int i = 0; i < morphWrite.FailedKeyframes.Count && taken < 50; i++, taken++) sample.Add(morphWrite.FailedKeyframes[i]);
                for (int i = 0; i < boneWrite.FailedKeyframes.Count && taken < 50; i++, taken++) sample.Add(boneWrite.FailedKeyframes[i]);
                for (int i = 0; i < eyeWrite.Failed.Count && taken < 50; i++, taken++) sample.Add(eyeWrite.Failed[i]);
                for (int i = 0; i < mouthWrite.Failed.Count && taken < 50; i++, taken++) sample.Add(mouthWrite.Failed[i]);
                for (int i = 0; i < eyebrowWrite.Failed.Count && taken < 50; i++, taken++) sample.Add(eyebrowWrite.Failed[i]);
                output["failedKeyframesSample"] = sample;
                output["failedKeyframesCount"] = totalFailed;
            }

            // The whole report is serialized without indentation into the text of a single content
            // item, the only entry in the returned content array.
            JObject content = new JObject { ["type"] = "text", ["text"] = output.ToString(Newtonsoft.Json.Formatting.None) };
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// Holds the five write reports so that one value can be returned out of the main-thread
        /// delegate.
        /// </summary>
        private class MorphAndBoneReport
        {
            public MorphWriteReport Blend;
            public WriteReport Bone;
            public EyeMorphWriteReport Eye;
            public EyeMorphWriteReport Mouth;
            public EyeMorphWriteReport Eyebrow;
        }

        /// <summary>
        /// Keeps the larger of the two values. A null next leaves acc unchanged, and the first
        /// non-null value is taken as it is.
        /// </summary>
        private static void UpdateDuration(ref float? acc, float? next)
        {
            if (!next.HasValue) return;
            acc = acc.HasValue ? Math.Max(acc.Value, next.Value) : next;
        }

        /// <summary>
        /// Appends each skipped item of one legacy writer to the shared list, prefixed with the
        /// channel label so that entries from the three channels can be told apart.
        /// </summary>
        private static void CollectSkipped(EyeMorphWriteReport r, string label, System.Collections.Generic.List<string> sink)
        {
            for (int i = 0; i < r.Skipped.Count; i++)
            {
                sink.Add(label + ": " + r.Skipped[i]);
            }
        }
    }
}
