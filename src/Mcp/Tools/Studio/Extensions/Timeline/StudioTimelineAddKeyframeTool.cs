/*
 * Exposes an MCP tool that writes a Timeline keyframe through reflection. It either captures one
 * interpolable chosen by index or name, or falls back to Timeline's own selection-based capture
 * when no selector and no time are given. The constructor refuses to build the tool when Timeline
 * is absent or when neither capture method resolved. Execute parses the arguments and runs Apply
 * synchronously on the main thread. Apply reads the Timeline singleton, resolves the target
 * through InterpolableLookup, invokes the capture method, refreshes the grid and interpolables
 * view when those methods exist, and returns a one-line summary.
 */
using System;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Captures an Interpolable's current scene value as a keyframe at a
    /// target time. Two paths:
    ///
    /// 1. If interpolableIndex / name given → directly call
    ///    `TimelineInstance.AddKeyframe(Interpolable, float)` at the target time.
    ///
    /// 2. Otherwise → delegate to Timeline's own `AddKeyframe()` overload
    ///    (captures currently-selected interpolables).
    /// </summary>
    internal class StudioTimelineAddKeyframeTool : ITool
    {
        /// <summary>
        /// Only one of the two capture methods has to resolve here, because Apply checks each path
        /// again before using it.
        /// </summary>
        public StudioTimelineAddKeyframeTool()
        {
            if (!Internal.TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_timeline_add_keyframe unavailable.");
            }
            // Allow either capture path to be missing individually.
            if (Internal.TimelineReflection.AddKeyframeCapture == null
                && Internal.TimelineReflection.AddKeyframeNoArg == null)
            {
                throw new Exception("Neither Timeline.AddKeyframe(Interpolable, float) nor AddKeyframe() resolvable.");
            }
        }

        /// <summary>
        /// The same string is passed to Args.Parse as the tool label for validation messages.
        /// </summary>
        public string Name { get { return "studio_timeline_add_keyframe"; } }

        public string Description
        {
            get
            {
                return
                    "Capture an Interpolable's current scene value as a keyframe. Pick it via "
                    + "interpolableIndex OR name (+optional ownerObjectId), time defaults to the "
                    + "current playback time. With no arguments, falls back to Timeline's 'Add "
                    + "Keyframe' UI path (captures every UI-selected interpolable) — only "
                    + "available on Timeline builds that expose the no-args AddKeyframe() "
                    + "overload. Requires Studio mode and Timeline mod.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // No property is listed as required, so an empty object is a valid call and takes
                // the selection-based path in Apply.
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["interpolableIndex"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Index into Timeline.GetAllInterpolables(true). Takes precedence over name."
                        },
                        ["name"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Interpolable name (Interpolable.name or alias)."
                        },
                        ["ownerObjectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "When matching by name, restrict to this OCI dicKey."
                        },
                        ["boneName"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Disambiguator: when name+ownerObjectId is ambiguous, match the interpolable whose target bone is this name (FK / IK / KKPE)."
                        },
                        ["rendererName"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Disambiguator for KKPE blendshape interpolables — renderer name."
                        },
                        ["blendShapeIndex"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Disambiguator for KKPE blendshape interpolables — zero-based index."
                        },
                        ["time"] = new JObject
                        {
                            ["type"] = "number",
                            ["minimum"] = 0.0,
                            ["description"] = "Keyframe time in seconds. Defaults to current playback time."
                        }
                    }
                };
            }
        }

        /// <summary>
        /// The selector fields come from InterpolableSelectorArgs. Unlike the get-keyframes tool,
        /// Validate does not demand a selector, because a call with neither index nor name may
        /// legitimately use the zero-arg path.
        /// </summary>
        private sealed class Params : InterpolableSelectorArgs, IValidatable
        {
            // Time is optional — null falls back to current playback time at apply time.
            [JsonProperty("time")] public float? Time { get; set; }

            public void Validate(string tool)
            {
                // Rejects negative times, using the same 0 bound the schema advertises.
                Check.AtLeast(tool, "time", Time, 0f);
            }
        }

        public JObject Execute(JObject arguments)
        {
            var args = Args.Parse<Params>(arguments, Name);

            // Apply touches Studio and Timeline objects, so it is marshalled to the main thread,
            // and its string result is returned synchronously.
            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(
                args.InterpolableIndex, args.Name, args.OwnerObjectId,
                args.BoneName, args.RendererName, args.BlendShapeIndex, args.Time), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int? byIndex, string byName, int? ownerId,
            string boneName, string rendererName, int? blendShapeIndex, float? time)
        {
            // The reflection lookups can resolve before Timeline has created its singleton, so the
            // instance is checked separately on every call.
            object tl = TimelineReflection.TimelineInstance;
            if (tl == null)
            {
                throw new Exception("Timeline singleton instance not available yet.");
            }

            // Zero-arg path: no interpolable selector and no explicit time →
            // delegate to Timeline's own AddKeyframe() which captures UI-selected
            // interpolables. Only valid when the zero-arg method resolved.
            if (!byIndex.HasValue && String.IsNullOrEmpty(byName) && !time.HasValue)
            {
                // Only index, name and time decide the path. A call carrying just ownerObjectId or
                // boneName still lands here, and those fields are ignored.
                if (TimelineReflection.AddKeyframeNoArg == null)
                {
                    throw new Exception("This Timeline build has no zero-arg AddKeyframe(); pass interpolableIndex/name and (optional) time.");
                }
                TimelineReflection.AddKeyframeNoArg.Invoke(tl, null);
                // The reported time is read after the call; it is not a value passed into
                // AddKeyframe().
                return "AddKeyframe (selection) invoked at " + TimelineReflection.GetPlaybackTime().ToString("F3") + "s.";
            }

            // Checked only after the zero-arg branch, so a build lacking the two-argument overload
            // can still serve selection captures.
            if (TimelineReflection.AddKeyframeCapture == null)
            {
                throw new Exception("Timeline.AddKeyframe(Interpolable, float) not resolvable on this build.");
            }

            // Reached when a time is given without index or name. For example, {"time": 2} throws
            // here rather than capturing the selection, because the zero-arg path requires time to
            // be absent.
            if (!byIndex.HasValue && String.IsNullOrEmpty(byName))
            {
                throw new Exception("studio_timeline_add_keyframe: interpolableIndex or name required when capturing a specific interpolable.");
            }

            InterpolableLookup.Result r = InterpolableLookup.Resolve(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex);
            if (r == null)
            {
                throw new Exception("studio_timeline_add_keyframe: " + InterpolableLookup.FormatNoMatch(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex));
            }

            object match = r.Target;
            // HasValue is tested rather than the number itself, so an explicit time of 0 is kept.
            // If time is omitted while playback sits at 3.25, the keyframe lands at 3.25.
            float t = time.HasValue ? time.Value : TimelineReflection.GetPlaybackTime();

            // The argument array must match the (Interpolable, float) signature; t is a float, and
            // reflection would not convert a boxed double.
            TimelineReflection.AddKeyframeCapture.Invoke(tl, new object[] { match, t });

            // Refresh the grid and interpolables view so the new keyframe is visible.
            if (TimelineReflection.UpdateGridInstance != null)
            {
                // Each refresh is optional and its failure is swallowed, so a keyframe that was
                // already written is still reported as captured.
                try { TimelineReflection.UpdateGridInstance.Invoke(tl, null); }
                catch { /* grid may not exist yet — ignore */ }
            }
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(tl, null); }
                catch { /* view may not exist yet — ignore */ }
            }

            // InterpName is read as a property (GetValue with an index argument); a null name is
            // shown as "?".
            string name = (string)TimelineReflection.InterpName.GetValue(match, null);
            // F3 keeps three decimals, so a time of 1.5 is reported as "1.500s".
            return "Captured keyframe for '" + (name ?? "?") + "' at " + t.ToString("F3") + "s.";
        }
    }
}
