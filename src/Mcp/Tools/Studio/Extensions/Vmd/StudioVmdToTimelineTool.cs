/*
 * Applies a .vmd motion to one Studio character as Timeline keyframes. Execute reads the arguments
 * and any per-bone Euler corrections, then parses the VMD. It finds a bone-mapping ini through the
 * helper class, using either the explicit path or a probe under the game's BepInEx plugins
 * directory. VmdRetargeter then builds per-bone series on the calling thread. Only the object
 * lookup and the keyframe writes run on the main thread, inside a coroutine whose callback stores
 * the write report in a captured local. Both reports are merged into one compact JSON text result,
 * with capped lists for skipped bones and failed keyframes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd
{
    /// <summary>
    /// Convert an MMD .vmd motion file into Timeline keyframes on a KK character.
    /// For each VMD bone that maps to a KK bone in an MMDD mapping ini, register a
    /// KKPE.boneRot interpolable keyed on the target OCIChar and write one keyframe
    /// per VMD frame.
    /// </summary>
    internal class StudioVmdToTimelineTool : ITool
    {
        /// <summary>
        /// Both the Timeline and KKPE integrations plus the two Timeline hooks must resolve,
        /// otherwise construction throws and the tool never reaches Execute.
        /// </summary>
        public StudioVmdToTimelineTool()
        {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_vmd_to_timeline unavailable.");
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_vmd_to_timeline unavailable.");
            if (TimelineReflection.AddInterpolableInstance == null)
                throw new Exception("Timeline.AddInterpolable(InterpolableModel) not resolvable.");
            if (TimelineReflection.AddKeyframeCapture == null)
                throw new Exception("Timeline.AddKeyframe(Interpolable, float) not resolvable.");
        }

        public string Name => "studio_vmd_to_timeline";

        public string Description =>
            "Convert an MMD .vmd motion file into Timeline keyframes on a KK character. " +
            "For each mapped bone, registers a KKPE.boneRot interpolable and writes one " +
            "keyframe per VMD frame (30 fps). applyRestPoseCorrection (default true) " +
            "applies MMDD's MMD↔Unity axis flip plus [BoneRotAxisAdjust] per-bone offsets " +
            "so the pose matches the source. Set false to write raw VMD quaternions. " +
            "Position / bezier / morph / camera streams are not yet supported. Requires Studio mode, " +
            "Timeline mod, KKPE mod, and an OCIChar with PoseController attached.";

        /// <summary>
        /// objectId and vmdPath are required. boneCorrections maps names to three-number arrays, a
        /// shape Execute enforces itself by throwing on any value that is not a three-element
        /// array.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar to apply the motion to.",
                },
                ["vmdPath"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Absolute path to the .vmd file.",
                },
                ["mappingIniPath"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Absolute path to an MMDD bone-mapping ini (e.g. <KK>/BepInEx/plugins/Console/Lib/mmdd/chara_default_2.0.ini). " +
                                     "If omitted, defaults to <KK>/BepInEx/plugins/Console/Lib/mmdd/chara_default_2.0.ini " +
                                     "or <KK>/BepInEx/plugins/Console/Lib/vmdlib_charastudio.ini.",
                },
                ["frameOffsetSec"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Seconds to offset every keyframe time. Default 0. Use to chain VMDs end-to-end on one Timeline.",
                },
                ["extendDuration"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true (default), grow Timeline._duration to fit the longest keyframe time. Set false to keep the existing duration.",
                },
                ["applyRestPoseCorrection"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true (default), apply MMDD-style rest-pose correction " +
                                     "(MMD↔Unity axis flip + per-bone [BoneRotAxisAdjust] Euler offsets). Set false " +
                                     "to write raw VMD quaternions verbatim (Stage 1 behaviour) — useful for A/B comparison.",
                },
                ["boneCorrections"] = new JObject
                {
                    ["type"] = "object",
                    ["description"] =
                        "Per-bone Euler-degree correction applied AFTER the standard AdjustRotation: " +
                        "result = AdjustRotation(vmd) × Quaternion.Euler(corr). Keys are VMD bone names " +
                        "(Japanese, e.g. \"右手首\", \"左ひじ\"); values are [x, y, z] in degrees. " +
                        "Designed for an AI / human loop that iterates: render a representative frame, " +
                        "identify residual rest-pose drift (typical: dance VMDs with a non-default authoring " +
                        "model produce wrist / forearm rotations the ini's [BoneRotAxisAdjust] doesn't quite " +
                        "capture), apply per-bone corrections, re-render. Applied uniformly to every keyframe " +
                        "of that bone — single global offset, not per-frame. Example: " +
                        "{\"右手首\": [0, 0, -30], \"左手首\": [0, 0, 30]}.",
                    ["additionalProperties"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject { ["type"] = "number" },
                        ["minItems"] = 3,
                        ["maxItems"] = 3,
                    },
                },
            },
            ["required"] = new JArray("objectId", "vmdPath"),
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_vmd_to_timeline: arguments required.");

            // objectId is only read here. Whether it names an existing character is checked later
            // on the main thread, after parsing and retargeting have already run.
            int objectId = arguments["objectId"].Value<int>();
            string vmdPath = arguments["vmdPath"].Value<string>();
            if (string.IsNullOrEmpty(vmdPath))
                throw new Exception("studio_vmd_to_timeline: vmdPath required.");

            // Leaving mappingIniPath absent or null hands the choice to the helper's probe of
            // fixed candidate files.
            string mappingIniPath = null;
            if (arguments["mappingIniPath"] != null && arguments["mappingIniPath"].Type != JTokenType.Null)
                mappingIniPath = arguments["mappingIniPath"].Value<string>();

            float frameOffset = 0f;
            if (arguments["frameOffsetSec"] != null && arguments["frameOffsetSec"].Type != JTokenType.Null)
                frameOffset = arguments["frameOffsetSec"].Value<float>();

            bool extendDuration = true;
            if (arguments["extendDuration"] != null && arguments["extendDuration"].Type != JTokenType.Null)
                extendDuration = arguments["extendDuration"].Value<bool>();

            bool applyRestPose = true;
            if (arguments["applyRestPoseCorrection"] != null && arguments["applyRestPoseCorrection"].Type != JTokenType.Null)
                applyRestPose = arguments["applyRestPoseCorrection"].Value<bool>();

            // Per-bone Euler corrections (degrees) keyed by VMD bone name.
            // Empty / null = no corrections.
            Dictionary<string, UnityEngine.Vector3> boneCorrections = null;
            // A boneCorrections value that is not a JSON object, such as an array or string, fails
            // the as-cast and is treated as no corrections.
            var cJson = arguments["boneCorrections"] as JObject;
            if (cJson != null)
            {
                // Ordinal comparison makes key lookup an exact code-unit match on the VMD bone
                // names, with no culture-specific folding.
                boneCorrections = new Dictionary<string, UnityEngine.Vector3>(StringComparer.Ordinal);
                foreach (var prop in cJson)
                {
                    var arr = prop.Value as JArray;
                    // Each value needs exactly three elements. For example, [0, 0, -30] becomes
                    // Vector3(0, 0, -30) in degrees, while [0, 30] throws and names the offending
                    // key.
                    if (arr == null || arr.Count != 3)
                        throw new Exception($"studio_vmd_to_timeline: boneCorrections['{prop.Key}'] must be a 3-element [x,y,z] array of degrees.");
                    boneCorrections[prop.Key] = new UnityEngine.Vector3(
                        arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
                }
            }

            // Parse VMD.
            var vmd = VmdParser.ParseFile(vmdPath);

            // Parse mapping. ResolveMappingPath throws specific message if an explicit path is missing.
            string resolved = StudioVmdToTimelineToolHelpers.ResolveMappingPath(mappingIniPath);
            // Null can only come from the probing branch, meaning no candidate ini existed or no
            // game root could be determined.
            if (resolved == null)
                throw new Exception("studio_vmd_to_timeline: no mapping ini found. Pass mappingIniPath, or install MMDD so chara_default_2.0.ini is at <KK>/BepInEx/plugins/Console/Lib/mmdd/.");

            // The parsed mapping supplies both the retarget table and the mappedBones and
            // description fields reported below.
            var mapping = MmddMappingParser.ParseFile(resolved);

            // Retarget on the calling thread, then write keyframes via a main-thread coroutine.
            var series = VmdRetargeter.Build(vmd, mapping, applyRestPose, boneCorrections, out var reportRetarget);
            // The coroutine's completion callback assigns reportWrite. If it is still null after
            // the wait, the coroutine ended without reporting, and the check below turns that into
            // an error.
            WriteReport reportWrite = null;

            // This lambda runs on the main thread, so the Studio singleton and object dictionary
            // are read there. It returns the writer's coroutine for RunCoroutineOnMainThreadSync
            // to drive, and the calling thread waits up to the 600000 limit passed along.
            KKMCPPlugin.RunCoroutineOnMainThreadSync(() =>
            {
                var studio = Singleton<global::Studio.Studio>.Instance;
                if (studio == null || studio.dicObjectCtrl == null)
                    throw new Exception("Studio is not active.");
                if (!studio.dicObjectCtrl.TryGetValue(objectId, out var oci))
                    throw new Exception($"studio_vmd_to_timeline: objectId {objectId} not found.");
                // Only characters are accepted. The object is still passed to the writer under its
                // base type, and the type name is included in the error for anything else.
                if (!(oci is global::Studio.OCIChar))
                    throw new Exception($"studio_vmd_to_timeline: objectId {objectId} is not an OCIChar (type={oci.GetType().Name}).");
                return TimelineWriter.WriteCoroutine(series, oci, frameOffset, extendDuration, r => reportWrite = r);
            }, 600000);
            if (reportWrite == null)
                throw new Exception("studio_vmd_to_timeline: writer produced no report (coroutine aborted?).");

            // Counts come from the retarget report built before the main-thread write, so IK,
            // track and duplicate-target skips are reported as counts only.
            var result = new JObject
            {
                ["objectId"] = objectId,
                ["vmdPath"] = vmdPath,
                ["mappingIniPath"] = resolved,
                ["mappingDescription"] = mapping.Description ?? "",
                ["mappedBones"] = mapping.VmdToKk.Count,
                ["restPoseCorrectionApplied"] = reportRetarget.RestPoseCorrectionApplied,
                ["uniqueVmdBoneCount"] = reportRetarget.UniqueVmdBoneCount,
                ["unmappedVmdBoneCount"] = reportRetarget.UnmappedVmdBones.Count,
                ["dedupedSamples"] = reportRetarget.DedupedSamples,
                ["skippedIkBoneCount"] = reportRetarget.SkippedIkBones.Count,
                ["skippedTrackBoneCount"] = reportRetarget.SkippedTrackBones.Count,
                ["skippedDuplicateKkBoneCount"] = reportRetarget.SkippedDuplicateKkBones.Count,
                ["signFlippedKeyframes"] = reportRetarget.SignFlippedKeyframes,
                ["subdividedKeyframes"] = reportRetarget.SubdividedKeyframes,
            };
            // Applied corrections are listed in the order the retarget report recorded them.
            if (reportRetarget.AppliedCorrections.Count > 0)
            {
                var arr = new JArray();
                for (int i = 0; i < reportRetarget.AppliedCorrections.Count; i++)
                    arr.Add(reportRetarget.AppliedCorrections[i]);
                result["appliedCorrections"] = arr;
            }
            // A correction key counts as matched when some applied entry starts with the key
            // followed by a space. For example, key 右手首 matches an entry beginning "右手首 ", but key
            // 右手 does not match that entry, because the space must follow the key directly.
            if (boneCorrections != null)
            {
                // Surface corrections that didn't match any applied bone (typo in user-supplied VMD name).
                var unmatched = new JArray();
                foreach (var kvp in boneCorrections)
                {
                    bool found = false;
                    foreach (var appliedId in reportRetarget.AppliedCorrections)
                        if (appliedId.StartsWith(kvp.Key + " ", StringComparison.Ordinal)) { found = true; break; }
                    if (!found) unmatched.Add(kvp.Key);
                }
                if (unmatched.Count > 0) result["unmatchedCorrectionKeys"] = unmatched;
            }
            // These fields come from the main-thread writer and include position tracks alongside
            // rotation tracks.
            result["writtenBones"] = reportWrite.WrittenBones;
            result["writtenKeyframes"] = reportWrite.WrittenKeyframes;
            result["writtenPositionBones"] = reportWrite.WrittenPositionBones;
            result["writtenPositionKeyframes"] = reportWrite.WrittenPositionKeyframes;
            result["maxTimeSec"] = reportWrite.MaxTimeSec;
            if (reportWrite.NewDurationSec.HasValue)
                result["newDurationSec"] = reportWrite.NewDurationSec.Value;
            // Only the first 50 skipped bones are listed, and unlike failed keyframes no total
            // count is added.
            if (reportWrite.SkippedBones.Count > 0)
            {
                var skipped = new JArray();
                for (int i = 0; i < reportWrite.SkippedBones.Count && i < 50; i++)
                    skipped.Add(reportWrite.SkippedBones[i]);
                result["skippedBones"] = skipped;
            }
            if (reportWrite.FailedKeyframes.Count > 0)
            {
                // Cap the payload at 50 sample IDs.
                var failed = new JArray();
                for (int i = 0; i < reportWrite.FailedKeyframes.Count && i < 50; i++)
                    failed.Add(reportWrite.FailedKeyframes[i]);
                result["failedKeyframesSample"] = failed;
                result["failedKeyframesCount"] = reportWrite.FailedKeyframes.Count;
            }

            // Same single text-content envelope as the camera tool, holding the compact JSON
            // result.
            return new JObject
            {
                ["content"] = new JArray(new JObject
                {
                    ["type"] = "text",
                    ["text"] = result.ToString(Newtonsoft.Json.Formatting.None),
                }),
            };
        }
    }

    /// <summary>
    /// Helpers shared by the tool class.
    /// </summary>
    internal static class StudioVmdToTimelineToolHelpers
    {
        /// <summary>
        /// Resolve a mapping ini path. If <paramref name="explicitPath"/> is set, just validate
        /// it. Otherwise probe well-known MMDD/vmdlib locations under the BepInEx plugins dir.
        /// </summary>
        public static string ResolveMappingPath(string explicitPath)
        {
            // An explicit path is only checked for existence and returned unchanged, without any
            // probing.
            if (!string.IsNullOrEmpty(explicitPath))
            {
                if (!File.Exists(explicitPath))
                    throw new Exception($"vmd mapping ini does not exist: {explicitPath}");
                return explicitPath;
            }

            // <KK>/BepInEx/plugins/Console/Lib/{mmdd,*.ini}  — probe a small fixed set.
            string gameRoot = ResolveGameRoot();
            // When no game root can be found, null tells the caller that no mapping ini is
            // available.
            if (gameRoot == null)
                return null;

            // This builds <root>/BepInEx/plugins/Console/Lib from nested two-argument Path.Combine
            // calls.
            string libDir = Path.Combine(Path.Combine(Path.Combine(Path.Combine(gameRoot, "BepInEx"), "plugins"), "Console"), "Lib");
            // Array order sets priority: chara_default_2.0.ini first, then vmdlib_charastudio.ini,
            // then chara_default_1.3.ini. The first existing file wins, so a 2.0 ini is used even
            // when the others are also present.
            string[] candidates = new[]
            {
                Path.Combine(Path.Combine(libDir, "mmdd"), "chara_default_2.0.ini"),
                Path.Combine(libDir, "vmdlib_charastudio.ini"),
                Path.Combine(Path.Combine(libDir, "mmdd"), "chara_default_1.3.ini"),
            };
            foreach (var c in candidates)
                if (File.Exists(c)) return c;

            return null;
        }

        /// <summary>
        /// Returns the BepInEx GameRootPath when reflection yields a non-empty string. Otherwise it
        /// returns the parent of Application.dataPath, and otherwise null. Exceptions in either
        /// probe are swallowed, so callers only ever see a path or null.
        /// </summary>
        public static string ResolveGameRoot()
        {
            // BepInEx exposes the game root via Paths.GameRootPath on a real install, but
            // we don't want a hard reference; fall back to walking up from UnityEngine.Application.dataPath.
            try
            {
                // With throwOnError set to false, Type.GetType returns null instead of throwing
                // when the BepInEx type cannot be found. The static property is then read with a
                // null target.
                var paths = Type.GetType("BepInEx.Paths, BepInEx", false);
                if (paths != null)
                {
                    var gameRootProp = paths.GetProperty("GameRootPath",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (gameRootProp != null)
                    {
                        string val = gameRootProp.GetValue(null, null) as string;
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }
            catch { /* probe miss — fall through */ }

            try
            {
                // In a Unity player, dataPath is the game's data folder, so its parent is taken as
                // the game root. For example, a dataPath of <root>/Game_Data yields <root>.
                string dataPath = UnityEngine.Application.dataPath;
                if (!string.IsNullOrEmpty(dataPath))
                {
                    var info = Directory.GetParent(dataPath);
                    if (info != null) return info.FullName;
                }
            }
            catch { }

            // Both probes missed or threw.
            return null;
        }
    }
}
