/*
 * Deletes Timeline keyframes in one of two ways: it either invokes Timeline's own delete-selected
 * routine, or it finds one interpolable and removes a single entry from its keyframe dictionary
 * through reflection. Execute parses and validates the arguments into Params and then picks a path
 * from the mode. Both paths run on the main thread and wait there for a result string. A missing
 * method, instance, interpolable or keyframe makes the work throw, so no success result is
 * returned.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using KKMCP;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline {
    internal class StudioTimelineDeleteKeyframeTool : ITool {
        /// <summary>
        /// The tool cannot be constructed when Timeline reflection is unavailable.
        /// </summary>
        public StudioTimelineDeleteKeyframeTool() {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_timeline_delete_keyframe unavailable.");
        }

        public string Name { get { return "studio_timeline_delete_keyframe"; } }
        public string Description {
            get {
                return "Delete keyframes. mode='selection' removes whatever is highlighted in Timeline's UI "
                     + "(Timeline.DeleteSelectedKeyframes). mode='targeted' removes one specific keyframe by "
                     + "(interpolableIndex OR name) + (time OR keyframeIndex). Requires Studio mode and Timeline mod.";
            }
        }

        public JObject InputSchema {
            get {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["mode"] = new JObject {
                    ["type"] = "string",
                    ["enum"] = new JArray("selection", "targeted"),
                    ["description"] = "Default 'selection'. Use 'targeted' for specific keyframe removal."
                };
                props["interpolableIndex"] = new JObject {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "[targeted] Interpolable list index (from studio_timeline_list_interpolables)."
                };
                props["name"] = new JObject {
                    ["type"] = "string",
                    ["description"] = "[targeted] Alternative: match by Interpolable.name or alias."
                };
                props["ownerObjectId"] = new JObject {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "[targeted] Restrict name match to this OCI dicKey."
                };
                props["boneName"] = new JObject {
                    ["type"] = "string",
                    ["description"] = "[targeted] Disambiguate by target bone name (FK / IK / KKPE)."
                };
                props["rendererName"] = new JObject {
                    ["type"] = "string",
                    ["description"] = "[targeted] Disambiguate KKPE blendshape interpolables by renderer name."
                };
                props["blendShapeIndex"] = new JObject {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "[targeted] Disambiguate KKPE blendshape interpolables by zero-based index."
                };
                props["time"] = new JObject {
                    ["type"] = "number", ["minimum"] = 0d,
                    ["description"] = "[targeted] Keyframe time to remove."
                };
                props["keyframeIndex"] = new JObject {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "[targeted] Alternative to time: zero-based keyframe index within the interpolable's keyframes (ordered by time)."
                };
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// A missing or null mode counts as selection, because IsTargeted is true only for
        /// "targeted".
        /// </summary>
        public JObject Execute(JObject arguments) {
            var p = Args.Parse<Params>(arguments, Name);

            if (!p.IsTargeted) {
                // Selection path: call Timeline.DeleteSelectedKeyframes() directly.
                var r = KKMCPPlugin.RunOnMainThreadSync<string>(() => ApplySelection(), 5000);
                return MakerContextLike.SuccessResult(r);
            }

            var r2 = KKMCPPlugin.RunOnMainThreadSync<string>(() => ApplyTargeted(
                p.InterpolableIndex, p.Name, p.OwnerObjectId, p.BoneName, p.RendererName, p.BlendShapeIndex,
                p.Time, p.KeyframeIndex), 10000);
            return MakerContextLike.SuccessResult(r2);
        }

        /// <summary>
        /// Returns a fixed message, so nothing reports how many keyframes were removed.
        /// </summary>
        private static string ApplySelection() {
            var mi = TimelineReflection.DeleteSelectedKeyframes;
            if (mi == null)
                throw new Exception("Timeline.DeleteSelectedKeyframes not resolvable.");
            // A static method is invoked with a null target; an instance method needs the Timeline
            // singleton, which may not exist yet.
            var inst = mi.IsStatic ? null : TimelineReflection.TimelineInstance;
            if (!mi.IsStatic && inst == null)
                throw new Exception("Timeline singleton instance not available yet.");
            mi.Invoke(inst, null);
            return "Selected keyframes deleted.";
        }

        /// <summary>
        /// Exactly one keyframe is removed per call. When both time and kfIndex are given, time
        /// wins and kfIndex is ignored.
        /// </summary>
        private static string ApplyTargeted(int? byIndex, string byName, int? ownerId, string boneName, string rendererName, int? blendShapeIndex,
                                             float? time, int? kfIndex) {
            // Resolution follows InterpolableLookup's rules for index, name, owner and the bone,
            // renderer and blend-shape filters; a null result becomes an error built from the same
            // inputs.
            var res = InterpolableLookup.Resolve(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex);
            if (res == null)
                throw new Exception("studio_timeline_delete_keyframe: " + InterpolableLookup.FormatNoMatch(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex));

            var interp = res.Target;
            // The keyframes collection is treated as a non-generic IDictionary keyed by float
            // time, so removal edits the interpolable's own storage in place.
            var dict = TimelineReflection.InterpKeyframes.GetValue(interp) as IDictionary;
            if (dict == null)
                throw new Exception("studio_timeline_delete_keyframe: interpolable has no keyframes dict.");

            float deletedTime;
            if (time.HasValue) {
                // Time matching is an exact float key lookup, so 1.5 matches a key of 1.5 but not
                // 1.4999.
                if (!dict.Contains(time.Value))
                    throw new Exception("studio_timeline_delete_keyframe: no keyframe at time=" + time.Value + ".");
                dict.Remove(time.Value);
                deletedTime = time.Value;
            } else {
                // keyframeIndex-based: find Nth key.
                int i = 0;
                // NaN marks "not found" because it can never equal a found key's index position.
                float foundKey = float.NaN;
                // The index counts entries in the dictionary's enumeration order. For example,
                // with keys 0, 1.5 and 3 in that order, keyframeIndex 1 removes 1.5.
                foreach (DictionaryEntry kvp in dict) {
                    if (i == kfIndex.Value) { foundKey = (float)kvp.Key; break; }
                    i++;
                }
                // An index at or past the count, or a negative one, never matches, so it ends here
                // with the count in the message.
                if (float.IsNaN(foundKey))
                    throw new Exception("studio_timeline_delete_keyframe: keyframeIndex " + kfIndex + " out of range (" + dict.Count + ").");
                // The key is removed after the loop, because removing it during enumeration would
                // invalidate the enumerator.
                dict.Remove(foundKey);
                deletedTime = foundKey;
            }

            // F3 formats the time to three decimals, so 1.5 is reported as "t=1.500s".
            return "Deleted keyframe at t=" + deletedTime.ToString("F3") + "s.";
        }

        /// <summary>
        /// Inherits the interpolable selector fields from InterpolableSelectorArgs and adds the
        /// mode and the keyframe position.
        /// </summary>
        private sealed class Params : InterpolableSelectorArgs, IValidatable {
            [Newtonsoft.Json.JsonProperty("mode")] public string Mode { get; set; }
            [Newtonsoft.Json.JsonProperty("time")] public float? Time { get; set; }
            [Newtonsoft.Json.JsonProperty("keyframeIndex")] public int? KeyframeIndex { get; set; }

            /// <summary>
            /// The mode comparison ignores case, so "Targeted" also selects the targeted path.
            /// </summary>
            public bool IsTargeted { get { return string.Equals(Mode, "targeted", StringComparison.OrdinalIgnoreCase); } }

            /// <summary>
            /// The mode must be one of the two listed values. The selector and the time-or-index
            /// requirement are checked only in targeted mode.
            /// </summary>
            public void Validate(string tool) {
                Check.OneOf(tool, "mode", Mode, new[] { "selection", "targeted" });
                if (IsTargeted) {
                    RequireSelector(tool);
                    // This check lets ApplyTargeted read kfIndex.Value whenever time is null.
                    if (!Time.HasValue && !KeyframeIndex.HasValue)
                        throw new Exception(tool + ": targeted mode needs time or keyframeIndex.");
                }
            }
        }
    }
}
