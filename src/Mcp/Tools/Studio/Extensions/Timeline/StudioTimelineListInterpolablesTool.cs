/*
 * Lists Timeline's animation tracks. It reaches the Timeline types through reflection, so there is
 * no compile-time reference to them. The static constructor looks up the types, the static
 * GetAllInterpolables method and the per-track members once. It sets Available from the only two
 * members the listing cannot do without. Execute parses the optional filters on the calling
 * thread, hands Build to the main thread through KKMCPPlugin.RunOnMainThreadSync, and wraps the
 * resulting JSON as a single text content item. Build reads each track, applies the filters and
 * reports both the unfiltered total and the matching entries.
 */
using System;
using System.Collections;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Enumerates every Interpolable Timeline is currently tracking. Useful for
    /// the model to discover what animation channels exist before addressing
    /// one with set_keyframe / get_keyframes / remove_keyframe.
    /// </summary>
    internal class StudioTimelineListInterpolablesTool : ITool
    {
        /// <summary>
        /// Cached reflection handles, filled once by the static constructor; any of them stays null
        /// if the loaded Timeline type has no public member of that name.
        /// </summary>
        private static readonly Type _timelineType;
        private static readonly Type _interpolableType;
        private static readonly MethodInfo _getAllInterpolables;
        private static readonly FieldInfo _fldOci;
        private static readonly FieldInfo _fldKeyframes;
        private static readonly FieldInfo _fldEnabled;
        private static readonly FieldInfo _fldColor;
        private static readonly FieldInfo _fldAlias;
        private static readonly FieldInfo _fldId;
        private static readonly PropertyInfo _propName;

        /// <summary>
        /// Computed once in the static constructor and static readonly, so a Timeline assembly
        /// loaded after this type is first touched is never picked up.
        /// </summary>
        public static readonly bool Available;

        static StudioTimelineListInterpolablesTool()
        {
            _timelineType    = ResolveType("Timeline.Timeline");
            _interpolableType= ResolveType("Timeline.Interpolable");
            // Without both types no member can be looked up, so the lookups are skipped and
            // Available keeps its default of false.
            if (_timelineType == null || _interpolableType == null) { Available = false; return; }

            const BindingFlags statFlags = BindingFlags.Public | BindingFlags.Static;
            const BindingFlags pubFlags  = BindingFlags.Public | BindingFlags.Instance;

            // Only an overload taking exactly one bool matches; any other signature leaves this
            // null and the tool unavailable.
            _getAllInterpolables = _timelineType.GetMethod("GetAllInterpolables", statFlags,
                null, new[] { typeof(bool) }, null);
            _fldOci       = _interpolableType.GetField("oci",       pubFlags);
            _fldKeyframes = _interpolableType.GetField("keyframes", pubFlags);
            _fldEnabled   = _interpolableType.GetField("enabled",   pubFlags);
            _fldColor     = _interpolableType.GetField("color",     pubFlags);
            _fldAlias     = _interpolableType.GetField("alias",     pubFlags);
            _fldId        = _interpolableType.GetField("id",        pubFlags);
            _propName     = _interpolableType.GetProperty("name",   pubFlags);

            // The enumeration method and the name property are the only required members; Build
            // tests each of the other handles for null before reading it.
            Available = _getAllInterpolables != null && _propName != null;
        }

        /// <summary>
        /// Scans every assembly loaded in the current domain and returns the first type with that
        /// full name, or null if none has it. An exception from one assembly is swallowed so the
        /// scan moves on to the next.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = asm.GetType(fullName, false); if (t != null) return t; }
                catch { }
            }
            return null;
        }

        public StudioTimelineListInterpolablesTool()
        {
            // Refuses construction, so an instance exists only when Available was true.
            if (!Available)
                throw new Exception("Timeline not loaded — studio_timeline_list_interpolables unavailable.");
        }

        public string Name { get => "studio_timeline_list_interpolables"; }

        public string Description
        {
            get => "List all animation tracks (Interpolables) currently registered with Timeline. Each entry reports name (display) / id (model id, e.g. 'objectEnabled') / alias (user rename) / enabled / keyframeCount / ownerObjectId (the OCI's dicKey when the track is object-bound). Pass any of name, id, or alias to studio_timeline_set_keyframe and siblings — they all match. Requires Studio mode and Timeline mod.";
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["nameFilter"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Optional case-insensitive substring filter on interpolable name, id, or alias."
                        },
                        ["ownerObjectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Optional filter by owning OCI dicKey (as returned by studio_load_chara / add_item / ...)."
                        }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (!Available) throw new Exception("Timeline not loaded.");

            string nameFilter = null;
            int? ownerFilter = null;
            if (arguments != null)
            {
                // A missing key and an explicit JSON null both mean no filter, and an empty string
                // is also treated as no filter just below.
                if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
                {
                    string v = arguments["nameFilter"].Value<string>();
                    // Lowercased once here, so Build only has to lowercase each track's strings
                    // before the substring test.
                    if (!string.IsNullOrEmpty(v)) nameFilter = v.ToLowerInvariant();
                }
                if (arguments["ownerObjectId"] != null && arguments["ownerObjectId"].Type != JTokenType.Null)
                {
                    ownerFilter = arguments["ownerObjectId"].Value<int>();
                }
            }

            // Build reads Timeline and Studio objects, so it runs on the main thread; this call
            // blocks until Build finishes or the 15000 timeout passes.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Build(nameFilter, ownerFilter), 15000);
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };
        }

        private static JObject Build(string nameFilter, int? ownerFilter)
        {
            // Invoked statically with true. A null return, or any result that is not an
            // IEnumerable, is an error rather than an empty list.
            var enumerable = _getAllInterpolables.Invoke(null, new object[] { true }) as IEnumerable;
            if (enumerable == null)
                throw new Exception("Timeline.GetAllInterpolables returned null.");

            int total = 0;
            var entries = new JArray();

            foreach (var item in enumerable)
            {
                // Null items are skipped and are not counted in total.
                if (item == null) continue;
                // Total counts every non-null track before any filter. For example, 10 tracks of
                // which 3 match give total 10 and returned 3.
                total++;

                string name = (string)_propName.GetValue(item, null);
                string alias = _fldAlias != null ? (string)_fldAlias.GetValue(item) : null;
                string id = _fldId != null ? (string)_fldId.GetValue(item) : null;
                // Enabled reads as false when the field did not resolve.
                bool enabled = _fldEnabled != null && (bool)_fldEnabled.GetValue(item);

                if (nameFilter != null)
                {
                    // A track matches if the filter is a substring of its name, alias or id. For
                    // example, filter 'enab' matches id 'objectEnabled' through 'objectenabled'.
                    string hay = (name ?? "").ToLowerInvariant();
                    string haia = (alias ?? "").ToLowerInvariant();
                    string hid = (id ?? "").ToLowerInvariant();
                    if (hay.IndexOf(nameFilter) < 0 && haia.IndexOf(nameFilter) < 0 && hid.IndexOf(nameFilter) < 0)
                        continue;
                }

                // -1 marks a track with no owning object, or whose owner has no objectInfo.
                int ownerId = -1;
                if (_fldOci != null)
                {
                    var oci = _fldOci.GetValue(item) as global::Studio.ObjectCtrlInfo;
                    if (oci != null && oci.objectInfo != null) ownerId = oci.objectInfo.dicKey;
                }

                // Unbound tracks carry -1, so any non-negative owner filter drops them.
                if (ownerFilter.HasValue && ownerId != ownerFilter.Value) continue;

                int keyCount = 0;
                if (_fldKeyframes != null)
                {
                    // Any collection type is accepted for the keyframes; if the value is not an
                    // ICollection, the count stays 0.
                    var kf = _fldKeyframes.GetValue(item) as System.Collections.ICollection;
                    if (kf != null) keyCount = kf.Count;
                }

                var entry = new JObject
                {
                    ["name"] = name ?? ""
                };
                // Id and alias are omitted when null or empty, and ownerObjectId when it is -1.
                // Name is always present, as an empty string if null.
                if (!string.IsNullOrEmpty(id)) entry["id"] = id;
                if (!string.IsNullOrEmpty(alias)) entry["alias"] = alias;
                entry["enabled"] = enabled;
                entry["keyframeCount"] = keyCount;
                if (ownerId >= 0) entry["ownerObjectId"] = ownerId;

                if (_fldColor != null)
                {
                    // The value is unboxed to UnityEngine.Color and emitted as four floats in r,
                    // g, b, a order.
                    var c = (UnityEngine.Color)_fldColor.GetValue(item);
                    entry["color"] = new JArray { c.r, c.g, c.b, c.a };
                }

                entries.Add(entry);
            }

            // The echoed filters are the normalized ones, so nameFilter appears lowercased.
            var root = new JObject
            {
                ["total"] = total,
                ["returned"] = entries.Count
            };
            if (nameFilter != null) root["nameFilter"] = nameFilter;
            if (ownerFilter.HasValue) root["ownerObjectId"] = ownerFilter.Value;
            root["interpolables"] = entries;
            return root;
        }
    }
}
