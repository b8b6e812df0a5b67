/*
 * Turns the camera frames of a .vmd file into Timeline keyframes on the global camera. Execute
 * reads the optional arguments and fills in defaults, then parses the file with VmdParser. It
 * converts the camera frames into samples through VmdCameraRetargeter, using the two scale
 * factors. Parsing and conversion run on the calling thread, and only CameraTimelineWriter's write
 * is sent to the Unity main thread. The conversion report and the write report are merged into one
 * JSON object, which is serialized compactly and returned as a single text content item.
 */
using System;
using System.IO;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd
{
    /// <summary>
    /// Convert an MMD .vmd camera stream into Timeline keyframes on the global
    /// camera interpolables (origin position, origin rotation, zoom, FOV).
    ///
    /// Coord transform + scalars follow MMDD: positions and distance scaled by
    /// axisScale (MMD-unit-to-Unity-meter), X and Z flipped. Camera faces the
    /// chara direction by adding 180° on Y.
    /// </summary>
    internal class StudioVmdCameraToTimelineTool : ITool
    {
        /// <summary>
        /// The Timeline reflection hooks are checked up front. A missing Timeline mod, or an
        /// AddInterpolable or AddKeyframe overload that cannot be resolved, makes construction
        /// throw instead of letting Execute fail partway through a write.
        /// </summary>
        public StudioVmdCameraToTimelineTool()
        {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_vmd_camera_to_timeline unavailable.");
            if (TimelineReflection.AddInterpolableInstance == null)
                throw new Exception("Timeline.AddInterpolable(InterpolableModel) not resolvable.");
            if (TimelineReflection.AddKeyframeCapture == null)
                throw new Exception("Timeline.AddKeyframe(Interpolable, float) not resolvable.");
        }

        public string Name => "studio_vmd_camera_to_timeline";

        public string Description =>
            "Convert an MMD .vmd camera stream into Timeline keyframes on the four " +
            "global cameraO* interpolables (origin position, origin rotation, zoom, " +
            "FOV). Applies MMDD's coord conversion (MMD↔Unity sign flip on X/Z, " +
            "+180° on Y so the camera faces the chara) and scales position+distance " +
            "by axisScale (default 0.0832 — MMD-unit-to-Unity-meter). VMDs without " +
            "camera frames are no-op. Requires Studio mode + Timeline mod.";

        /// <summary>
        /// Only vmdPath is required. Every optional property falls back to the default that Execute
        /// assigns when it is absent or JSON null.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["vmdPath"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Absolute path to the .vmd file (camera frames optional).",
                },
                ["frameOffsetSec"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Seconds to offset every keyframe time. Default 0. Use to chain camera VMDs end-to-end with bone VMDs.",
                },
                ["extendDuration"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true (default), grow Timeline._duration to fit the longest camera keyframe time. Set false to keep the existing duration.",
                },
                ["positionScale"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Scale applied to VMD camera target position. Default 0.0832 (MMD-unit-to-Unity-meter, matches mmdd/chara_default_2.0.ini AxisScale).",
                },
                ["distanceScale"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Scale applied to VMD camera distance (zoom). Default 0.0832. Independent of positionScale so users can dolly without re-locating the target.",
                },
            },
            ["required"] = new JArray("vmdPath"),
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_vmd_camera_to_timeline: arguments required.");

            string vmdPath = arguments["vmdPath"].Value<string>();
            if (string.IsNullOrEmpty(vmdPath))
                throw new Exception("studio_vmd_camera_to_timeline: vmdPath required.");
            // An empty path is rejected before the existence check, so File.Exists only ever sees
            // a non-empty string.
            if (!File.Exists(vmdPath))
                throw new Exception($"studio_vmd_camera_to_timeline: file not found: {vmdPath}");

            // Each optional argument follows the same pattern: the default stays unless the
            // property is present and not JSON null. An explicit null therefore behaves like
            // omitting the property, while a value of the wrong type makes Value<T> throw.
            float frameOffset = 0f;
            if (arguments["frameOffsetSec"] != null && arguments["frameOffsetSec"].Type != JTokenType.Null)
                frameOffset = arguments["frameOffsetSec"].Value<float>();

            bool extendDuration = true;
            if (arguments["extendDuration"] != null && arguments["extendDuration"].Type != JTokenType.Null)
                extendDuration = arguments["extendDuration"].Value<bool>();

            // Both scales default to 0.0832 but are set separately. For example, positionScale
            // 0.0832 with distanceScale 0.1664 keeps the target scale unchanged and doubles only
            // the scale applied to the camera distance.
            float positionScale = 0.0832f;
            if (arguments["positionScale"] != null && arguments["positionScale"].Type != JTokenType.Null)
                positionScale = arguments["positionScale"].Value<float>();

            float distanceScale = 0.0832f;
            if (arguments["distanceScale"] != null && arguments["distanceScale"].Type != JTokenType.Null)
                distanceScale = arguments["distanceScale"].Value<float>();

            // Parsing and sample building happen before any main-thread work. rr supplies the
            // source camera frame count and the deduplicated frame count for the result.
            var vmd = VmdParser.ParseFile(vmdPath);
            var samples = VmdCameraRetargeter.Build(vmd, positionScale, distanceScale, out var rr);

            CameraWriteReport wr;
            // With no camera samples the main thread is never entered and the Timeline writer is
            // not called. A bone-only VMD is reported from a default-constructed report.
            if (samples.Count == 0)
            {
                wr = new CameraWriteReport();
            }
            else
            {
                // This blocks until the main-thread write returns or the 600000 limit passed to
                // RunOnMainThreadSync is reached. frameOffset shifts each keyframe time, and
                // extendDuration lets the writer grow the Timeline duration.
                wr = KKMCPPlugin.RunOnMainThreadSync(() => CameraTimelineWriter.Write(samples, frameOffset, extendDuration), 600000);
            }

            var result = new JObject
            {
                ["vmdPath"] = vmdPath,
                ["sourceCameraFrameCount"] = rr.SourceFrameCount,
                ["dedupedFrames"] = rr.DedupedFrames,
                ["registeredInterpolables"] = wr.RegisteredInterpolables,
                ["writtenKeyframes"] = wr.WrittenKeyframes,
                ["maxTimeSec"] = wr.MaxTimeSec,
                ["positionScale"] = positionScale,
                ["distanceScale"] = distanceScale,
            };
            // newDurationSec is added only when the writer reports a new duration.
            if (wr.NewDurationSec.HasValue)
                result["newDurationSec"] = wr.NewDurationSec.Value;
            // At most the first 50 failed entries are copied, while failedKeyframesCount still
            // carries the full total. For example, 120 failures give a 50-item sample and a count
            // of 120.
            if (wr.FailedKeyframes.Count > 0)
            {
                var failed = new JArray();
                for (int i = 0; i < wr.FailedKeyframes.Count && i < 50; i++)
                    failed.Add(wr.FailedKeyframes[i]);
                result["failedKeyframesSample"] = failed;
                result["failedKeyframesCount"] = wr.FailedKeyframes.Count;
            }

            // The result is wrapped as one text content item holding compact JSON, the same
            // envelope the bone-motion tool returns.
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
}
