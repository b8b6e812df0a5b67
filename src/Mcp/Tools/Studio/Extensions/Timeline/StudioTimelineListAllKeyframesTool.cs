/*
 * MCP tool that returns a snapshot of every Timeline interpolable together with its keyframes. The
 * constructor refuses to create the tool when the Timeline reflection handles it depends on are
 * missing. Execute reads three optional filters and runs Build on the Unity main thread with a
 * 20-second timeout. It then wraps the compact JSON result as a single text content item. Build
 * walks GetAllInterpolables(true), drops entries that fail the owner or name filter, and reads
 * each interpolable's keyframe dictionary into time, optional value and curve-key-count records,
 * counting totals as it goes.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    // e.g. studio_timeline_list_all_keyframes { "ownerObjectId": 1234 }
    //  or  studio_timeline_list_all_keyframes { "includeValues": false }
    internal class StudioTimelineListAllKeyframesTool : ITool
    {
        /// <summary>
        /// Build dereferences InterpKeyframes with no null check, so construction fails here
        /// instead of producing a tool that would fail on every call.
        /// </summary>
        public StudioTimelineListAllKeyframesTool()
        {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_timeline_list_all_keyframes unavailable.");

            if (TimelineReflection.InterpKeyframes == null)
                throw new Exception("Timeline.Interpolable.keyframes not resolvable.");
        }

        public string Name => "studio_timeline_list_all_keyframes";

        public string Description
            => "List keyframes across every Timeline Interpolable in one call. Each entry: " +
               "{index, name, alias?, ownerObjectId?, keyframeCount, " +
               "keyframes:[{time, value?, curveKeyCount}]}. Pass ownerObjectId to restrict " +
               "to one OCI. Pass includeValues=false to strip serialised values and return " +
               "only times + counts (cheaper for bulk snapshots). Requires Studio mode and " +
               "Timeline mod.";

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject
                {
                    ["ownerObjectId"] = new JObject
                    {
                        ["type"] = "integer", ["minimum"] = 0,
                        ["description"] = "Restrict to interpolables bound to this OCI dicKey.",
                    },
                    ["includeValues"] = new JObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Include serialised Keyframe.value in each entry. Default true.",
                    },
                    ["nameFilter"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Case-insensitive substring match on Interpolable.name or alias.",
                    },
                };
                schema["properties"] = props;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // An explicit JSON null is treated the same as an absent argument; values of the wrong
            // type make Value<T> throw.
            int? ownerId = null;
            bool includeValues = true;
            string nameFilter = null;
            if (arguments != null)
            {
                if (arguments["ownerObjectId"] != null && arguments["ownerObjectId"].Type != JTokenType.Null)
                    ownerId = arguments["ownerObjectId"].Value<int>();
                if (arguments["includeValues"] != null && arguments["includeValues"].Type != JTokenType.Null)
                    includeValues = arguments["includeValues"].Value<bool>();
                if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
                    nameFilter = arguments["nameFilter"].Value<string>();
            }

            // Timeline and Unity objects are read only on the main thread; the caller blocks until
            // Build returns or the timeout expires.
            var data = KKMCPPlugin.RunOnMainThreadSync(
                () => Build(ownerId, includeValues, nameFilter),
                timeoutMs: 20_000);

            var content = new JArray
            {
                new JObject { ["type"] = "text", ["text"] = data.ToString(Formatting.None) },
            };
            return new JObject { ["content"] = content };
        }

        private static JObject Build(int? ownerId, bool includeValues, string nameFilter)
        {
            // The index reported below is the position in this enumeration, the same numbering the
            // remove tool accepts as interpolableIndex.
            IEnumerable list = TimelineReflection.GetAllInterpolables.Invoke(null, new object[] { true }) as IEnumerable;
            if (list == null)
                throw new Exception("Timeline.GetAllInterpolables returned null.");

            var entries = new JArray();
            int totalSeen = 0;
            int matched = 0;
            int totalKeyframes = 0;
            int idx = 0;
            foreach (var interp in list)
            {
                // Incremented before the null and filter checks, so indices keep their full-list
                // positions even when entries are skipped; with an owner filter the output might
                // show indices 0, 3 and 7.
                int currentIdx = idx++;
                if (interp == null) continue;
                // Counts every non-null interpolable before filtering, so totalInterpolables is at
                // least matchedInterpolables.
                totalSeen++;

                string name = (string)TimelineReflection.InterpName.GetValue(interp, null);
                string alias = TimelineReflection.InterpAlias != null
                    ? (string)TimelineReflection.InterpAlias.GetValue(interp)
                    : null;

                var oci = TimelineReflection.InterpOci != null
                    ? TimelineReflection.InterpOci.GetValue(interp) as ObjectCtrlInfo
                    : null;

                // When an owner id is given, interpolables with no OCI or no objectInfo are
                // excluded.
                if (ownerId.HasValue
                    && !(oci != null && oci.objectInfo != null && oci.objectInfo.dicKey == ownerId.Value))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(nameFilter))
                {
                    // Matches if either the name or the alias contains the filter, using ordinal
                    // case-insensitive comparison.
                    bool hit = (name != null && name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                               || (alias != null && alias.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!hit) continue;
                }

                var entry = new JObject { ["index"] = currentIdx };
                if (name != null) entry["name"] = name;
                // An empty alias is omitted, just as a null name is.
                if (!string.IsNullOrEmpty(alias)) entry["alias"] = alias;
                if (oci != null && oci.objectInfo != null)
                    entry["ownerObjectId"] = oci.objectInfo.dicKey;

                // If the dictionary cannot be read, the entry is still emitted, with zero
                // keyframes.
                var keys = TimelineReflection.InterpKeyframes.GetValue(interp) as IDictionary;
                var kfArr = new JArray();
                if (keys != null)
                {
                    foreach (DictionaryEntry kv in keys)
                    {
                        // The key is unboxed straight to float; entries come out in the
                        // dictionary's enumeration order.
                        var kfEntry = new JObject { ["time"] = (float)kv.Key };

                        if (includeValues && TimelineReflection.KfValue != null)
                        {
                            object val = TimelineReflection.KfValue.GetValue(kv.Value);
                            // A null serialised value is written as "" so that the value field is
                            // still present.
                            kfEntry["value"] = JToken.FromObject(TimelineReflection.SerialiseValue(val) ?? "");
                        }
                        // curveKeyCount is left out entirely when the curve handle was not
                        // resolved, and is 0 when a keyframe has no curve.
                        if (TimelineReflection.KfCurve != null)
                        {
                            var curve = TimelineReflection.KfCurve.GetValue(kv.Value) as UnityEngine.AnimationCurve;
                            kfEntry["curveKeyCount"] = curve != null ? curve.length : 0;
                        }

                        kfArr.Add(kfEntry);
                        totalKeyframes++;
                    }
                }
                // Equals the number of keyframe records emitted for this interpolable.
                entry["keyframeCount"] = kfArr.Count;
                entry["keyframes"] = kfArr;
                entries.Add(entry);
                matched++;
            }

            return new JObject
            {
                ["totalInterpolables"] = totalSeen,
                ["matchedInterpolables"] = matched,
                ["totalKeyframes"] = totalKeyframes,
                ["interpolables"] = entries,
            };
        }
    }
}
