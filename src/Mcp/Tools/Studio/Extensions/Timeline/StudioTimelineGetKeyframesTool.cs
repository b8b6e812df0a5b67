/*
 * Exposes a read-only MCP tool that finds one Timeline interpolable and reports its index, name,
 * alias, owning object id and keyframes. Execute validates that a selector is present, then runs
 * Build on the main thread. Build resolves the target through InterpolableLookup and reads its
 * members through TimelineReflection accessors. The alias, owner, value and curve accessors are
 * skipped when unresolved, while the keyframes field is required by the constructor. The JSON is
 * returned as a single compact text content item instead of going through
 * MakerContextLike.SuccessResult.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Lists keyframes on one Timeline Interpolable. Selector accepts the
    /// interpolableIndex returned by studio_timeline_list_interpolables (fast
    /// path) or a name + optional ownerObjectId fallback.
    /// </summary>
    internal class StudioTimelineGetKeyframesTool : ITool
    {
        public StudioTimelineGetKeyframesTool()
        {
            // The same availability gate as the other Timeline tools; the keyframes check below is
            // specific to this tool.
            if (!Internal.TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_timeline_get_keyframes unavailable.");
            }

            // Fail at ctor time so the tool is just absent rather than broken.
            if (Internal.TimelineReflection.InterpKeyframes == null)
            {
                throw new Exception("Timeline.Interpolable.keyframes field not resolvable.");
            }
        }

        public string Name { get { return "studio_timeline_get_keyframes"; } }

        public string Description
        {
            get
            {
                return
                    "List keyframes on one Timeline Interpolable. Pick by interpolableIndex "
                    + "(from studio_timeline_list_interpolables) OR by name + optional "
                    + "ownerObjectId. Returns each entry's time and serialised value. "
                    + "Requires Studio mode and Timeline mod.";
            }
        }

        /// <summary>
        /// No property is marked required here; the selector rule is enforced in Params.Validate
        /// instead.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["interpolableIndex"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Index into Timeline.GetAllInterpolables(true). Takes precedence over name if given."
                        },
                        ["name"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Interpolable name (matched against Interpolable.name OR alias)."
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
                            ["description"] = "Disambiguator: when several interpolables share name+ownerObjectId, match the one whose target bone is this name (FK 'cf_t_*', IK 'cf_j_*', or KKPE bone target)."
                        },
                        ["rendererName"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Disambiguator for KKPE blendshape interpolables — renderer name (path, last segment, or '/<name>' suffix)."
                        },
                        ["blendShapeIndex"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Disambiguator for KKPE blendshape interpolables — zero-based index."
                        }
                    }
                };
            }
        }

        private sealed class Params : InterpolableSelectorArgs, IValidatable
        {
            /// <summary>
            /// Build has no selection-based fallback, so a selector is demanded up front instead of
            /// letting the lookup fail later.
            /// </summary>
            public void Validate(string tool) { RequireSelector(tool); }
        }

        public JObject Execute(JObject arguments)
        {
            var args = Args.Parse<Params>(arguments, Name);

            // Build reads Studio and Timeline objects, so it runs on the main thread, and the
            // finished JObject comes back to this thread.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Build(args.InterpolableIndex, args.Name, args.OwnerObjectId,
                args.BoneName, args.RendererName, args.BlendShapeIndex), 15000);

            // The result is serialised with Formatting.None into a text item, so the client
            // receives the JSON as a single-line string.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };
        }

        private static JObject Build(int? byIndex, string byName, int? ownerId,
            string boneName, string rendererName, int? blendShapeIndex)
        {
            InterpolableLookup.Result r = InterpolableLookup.Resolve(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex);
            if (r == null)
            {
                throw new Exception("studio_timeline_get_keyframes: " + InterpolableLookup.FormatNoMatch(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex));
            }

            object match = r.Target;
            // Reporting the resolved index lets a caller who matched by name use the index in
            // later calls.
            int resolvedIndex = r.Index;

            // The name is read unconditionally, while alias and ownerObjectId below are added only
            // when available.
            JObject result = new JObject
            {
                ["index"] = resolvedIndex,
                ["name"] = (string)TimelineReflection.InterpName.GetValue(match, null)
            };

            // Some Timeline builds omit the `alias` member — tolerate.
            if (TimelineReflection.InterpAlias != null)
            {
                string alias = (string)TimelineReflection.InterpAlias.GetValue(match);
                // An empty or null alias is omitted entirely rather than written as "".
                if (!String.IsNullOrEmpty(alias))
                {
                    result["alias"] = alias;
                }
            }

            // The as-cast leaves oci null when the field holds something other than an
            // ObjectCtrlInfo; in that case ownerObjectId is simply left out.
            ObjectCtrlInfo oci = TimelineReflection.InterpOci != null
                ? TimelineReflection.InterpOci.GetValue(match) as ObjectCtrlInfo : null;
            if (oci != null && oci.objectInfo != null)
            {
                result["ownerObjectId"] = oci.objectInfo.dicKey;
            }

            // The field is read as a non-generic IDictionary so the concrete key and value types
            // need not be known; enumeration yields boxed DictionaryEntry items.
            IDictionary keyframes = TimelineReflection.InterpKeyframes.GetValue(match) as IDictionary;
            JArray frames = new JArray();
            if (keyframes != null)
            {
                foreach (var entry in keyframes)
                {
                    var dictEntry = (DictionaryEntry)entry;
                    JObject frame = new JObject();
                    // Unboxing requires the key to be a float exactly; any other boxed numeric
                    // type would throw InvalidCastException here.
                    frame["time"] = (float)dictEntry.Key;

                    object kfData = TimelineReflection.KfValue != null ? TimelineReflection.KfValue.GetValue(dictEntry.Value) : null;
                    // When SerialiseValue returns null, the value is written as an empty string,
                    // so every frame carries a value field.
                    frame["value"] = JToken.FromObject(TimelineReflection.SerialiseValue(kfData) ?? "");

                    if (TimelineReflection.KfCurve != null)
                    {
                        AnimationCurve curve = TimelineReflection.KfCurve.GetValue(dictEntry.Value) as AnimationCurve;
                        // A missing curve and an empty curve both give 0. When KfCurve did not
                        // resolve, the field is absent from every frame.
                        frame["curveKeyCount"] = curve != null ? curve.length : 0;
                    }

                    frames.Add(frame);
                }
            }

            // The count is 0 when the keyframes field was null or not an IDictionary, and the
            // keyframes array is then empty.
            result["keyframeCount"] = frames.Count;
            result["keyframes"] = frames;
            return result;
        }
    }
}
