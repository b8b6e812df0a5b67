/*
 * Sets one keyframe value of a Timeline interpolable through reflection, for the
 * studio_timeline_set_keyframe tool. The constructor refuses to build the tool unless Timeline and
 * the keyframe members that Apply uses could be resolved. Execute parses the arguments into
 * Params, then hands Apply to KKMCPPlugin.RunOnMainThreadSync. Apply resolves the interpolable
 * with InterpolableLookup and finds the keyframe in its time-keyed dictionary, by time or by
 * position. It converts the JSON value to the type of a stored or live value, stores a newly
 * constructed keyframe under the old or new key, asks Timeline to redraw, and returns a one-line
 * summary.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Writes an explicit value into one interpolable's keyframe: creates the keyframe at
    /// <c>time</c> (linear curve), or replaces the value of an existing one (picked by time or
    /// keyframeIndex) while keeping its curve. The JSON value is converted to the
    /// interpolable's value type with <see cref="TimelineReflection.DeserialiseValue"/>.
    /// </summary>
    internal class StudioTimelineSetKeyframeTool : ITool
    {
        /// <summary>Times closer than this are the same keyframe (avoids float round-trip duplicates).</summary>
        private const float TimeEpsilon = 0.0005f;

        /// <summary>
        /// Throwing here keeps the tool from existing when these members are missing, because Apply
        /// and ResolveValueType then use InterpKeyframes, KeyframeCtor and KfValue without null
        /// checks; the other reflected members are optional and checked where they are used.
        /// </summary>
        public StudioTimelineSetKeyframeTool()
        {
            if (!TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_timeline_set_keyframe unavailable.");
            }
            if (TimelineReflection.InterpKeyframes == null || TimelineReflection.KeyframeCtor == null
                || TimelineReflection.KfValue == null)
            {
                throw new Exception("Timeline Interpolable.keyframes / Keyframe(object, Interpolable, AnimationCurve) not resolvable.");
            }
        }

        public string Name { get { return "studio_timeline_set_keyframe"; } }

        public string Description
        {
            get
            {
                return "Write an explicit value into an interpolable's keyframe. Pick the interpolable via interpolableIndex OR name "
                     + "(name / id / alias, + optional ownerObjectId / boneName / rendererName / blendShapeIndex), and the keyframe via "
                     + "time (created with a linear curve if none exists there) OR keyframeIndex (an existing keyframe, ordered by time). "
                     + "An existing keyframe keeps its curve. value must match the interpolable's value type, as studio_timeline_get_keyframes "
                     + "reports it: number (float/int), true/false, [x,y] / [x,y,z] / [x,y,z,w] for Vector2/3/4, [x,y,z,w] for Quaternion, "
                     + "[r,g,b(,a)] for Color, a name or number for enums. Requires Studio mode and Timeline mod.";
            }
        }

        /// <summary>
        /// Only value is required by the schema. The rules that a selector is given and that
        /// exactly one of time or keyframeIndex is given are enforced in Params.Validate. value has
        /// no type here, so any JSON token passes the schema.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["interpolableIndex"] = new JObject
                {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "Interpolable list index (from studio_timeline_list_interpolables). Takes precedence over name."
                };
                props["name"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Match by Interpolable name, id or alias."
                };
                props["ownerObjectId"] = new JObject
                {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "When matching by name, restrict to this OCI dicKey."
                };
                props["boneName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Disambiguate by target bone name (FK / IK / KKPE)."
                };
                props["rendererName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Disambiguate KKPE blendshape interpolables by renderer name."
                };
                props["blendShapeIndex"] = new JObject
                {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "Disambiguate KKPE blendshape interpolables by zero-based index."
                };
                props["time"] = new JObject
                {
                    ["type"] = "number", ["minimum"] = 0.0,
                    ["description"] = "Keyframe time in seconds; the keyframe is created if none exists there."
                };
                props["keyframeIndex"] = new JObject
                {
                    ["type"] = "integer", ["minimum"] = 0,
                    ["description"] = "Alternative to time: zero-based index of an existing keyframe (ordered by time)."
                };
                props["value"] = new JObject
                {
                    ["description"] = "The value to store, in the interpolable's value type (see description)."
                };

                JObject schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                schema["required"] = new JArray("value");
                return schema;
            }
        }

        /// <summary>
        /// Adds the keyframe choice and the value to the interpolable selector fields inherited
        /// from InterpolableSelectorArgs.
        /// </summary>
        private sealed class Params : InterpolableSelectorArgs, IValidatable
        {
            [JsonProperty("time")] public float? Time { get; set; }
            [JsonProperty("keyframeIndex")] public int? KeyframeIndex { get; set; }
            [JsonProperty("value")] public JToken Value { get; set; }

            public void Validate(string tool)
            {
                RequireSelector(tool);
                // Comparing the two HasValue flags catches both bad cases at once: neither given
                // (false == false) and both given (true == true).
                if (Time.HasValue == KeyframeIndex.HasValue)
                    throw new Exception(tool + ": exactly one of time or keyframeIndex is required.");
                Check.AtLeast(tool, "time", Time, 0f);
                if (KeyframeIndex.HasValue) Check.Min(tool, "keyframeIndex", KeyframeIndex.Value, 0);
                // A JSON null arrives as a token of type Null, not as a C# null, so both are
                // tested; otherwise an explicit null would reach DeserialiseValue.
                if (Value == null || Value.Type == JTokenType.Null)
                    throw new Exception(tool + ": value is required.");
            }
        }

        public JObject Execute(JObject arguments)
        {
            Params p = Args.Parse<Params>(arguments, Name);

            // Apply gets the parsed fields one by one rather than the Params object; the string it
            // returns becomes the success text.
            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(
                p.InterpolableIndex, p.Name, p.OwnerObjectId, p.BoneName, p.RendererName, p.BlendShapeIndex,
                p.Time, p.KeyframeIndex, p.Value), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        /// <summary>
        /// Every failure check (no instance, no match, bad index, unconvertible value) comes before
        /// the dictionary write, so a rejected call leaves the keyframes unchanged.
        /// </summary>
        private static string Apply(int? byIndex, string byName, int? ownerId, string boneName, string rendererName,
            int? blendShapeIndex, float? time, int? kfIndex, JToken value)
        {
            // tl is only used for the two redraw calls at the end, but a missing instance stops
            // the call before any lookup.
            object tl = TimelineReflection.TimelineInstance;
            if (tl == null)
            {
                throw new Exception("Timeline singleton instance not available yet.");
            }

            InterpolableLookup.Result res = InterpolableLookup.Resolve(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex);
            if (res == null)
            {
                throw new Exception("studio_timeline_set_keyframe: " + InterpolableLookup.FormatNoMatch(byIndex, byName, ownerId, boneName, rendererName, blendShapeIndex));
            }

            object interp = res.Target;
            // The dictionary is read as a non-generic IDictionary, so no compile-time Keyframe
            // type is needed; its keys are boxed floats, as the cast below expects.
            IDictionary dict = TimelineReflection.InterpKeyframes.GetValue(interp) as IDictionary;
            if (dict == null)
            {
                throw new Exception("studio_timeline_set_keyframe: interpolable has no keyframes dict.");
            }

            // Locate the keyframe to replace (if any). Keys are float times, enumerated in time order.
            object existingKey = null;
            object anyKeyframe = null;
            int i = 0;
            foreach (DictionaryEntry entry in dict)
            {
                // The first value seen is kept as a type sample, so a new keyframe can take its
                // value type from a sibling even when no key matches.
                if (anyKeyframe == null) anyKeyframe = entry.Value;
                float k = (float)entry.Key;
                // With time 1.0, a stored key 1.0003 matches (difference 0.0003 < 0.0005) and is
                // reused, while 1.0006 does not, so a new key 1.0 is added. If two keys lie within
                // the epsilon, the first one enumerated wins. In index mode kfIndex.Value is safe
                // because Validate requires exactly one of the two.
                if (time.HasValue ? Math.Abs(k - time.Value) < TimeEpsilon : i == kfIndex.Value)
                {
                    existingKey = entry.Key;
                    break;
                }
                i++;
            }
            // In time mode no match means create, not an error. Only an index past the end throws;
            // for example keyframeIndex 3 on three keyframes reports "(3)".
            if (kfIndex.HasValue && existingKey == null)
            {
                throw new Exception("studio_timeline_set_keyframe: keyframeIndex " + kfIndex.Value + " out of range (" + dict.Count + ").");
            }

            object existing = existingKey != null ? dict[existingKey] : null;
            // The value type comes from the keyframe being replaced, else from the first keyframe
            // of the same interpolable, else from the live value read in ResolveValueType.
            Type valueType = ResolveValueType(interp, existing ?? anyKeyframe);
            object converted;
            try
            {
                converted = TimelineReflection.DeserialiseValue(value, valueType);
            }
            catch (ArgumentException e)
            {
                throw new Exception("studio_timeline_set_keyframe: value: " + e.Message);
            }

            // A replaced keyframe keeps its own curve. A new keyframe, or one whose curve cannot
            // be read because KfCurve is unresolved or yields null, gets a linear curve from (0,0)
            // to (1,1).
            AnimationCurve curve = existing != null && TimelineReflection.KfCurve != null
                ? TimelineReflection.KfCurve.GetValue(existing) as AnimationCurve
                : null;
            if (curve == null) curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

            // Keyframe may be a struct: build a new one rather than mutating a boxed copy.
            object key = existingKey ?? (object)time.Value;
            // Reusing existingKey rather than time keeps a near match from adding a second key:
            // setting time 1.0 over a stored 1.0003 overwrites key 1.0003. When existingKey is
            // null, time is always set, because index mode threw above.
            dict[key] = TimelineReflection.KeyframeCtor.Invoke(new object[] { converted, interp, curve });

            // Both refreshes are optional. Each method may be unresolved, and each call's
            // exception is swallowed, so the keyframe stays written even if the view is not
            // updated.
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(tl, null); }
                catch { /* grid may not exist yet — ignore */ }
            }
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(tl, null); }
                catch { /* view may not exist yet — ignore */ }
            }

            string name = TimelineReflection.InterpName != null ? TimelineReflection.InterpName.GetValue(interp, null) as string : null;
            // The reported value is the converted one run back through SerialiseValue, not the raw
            // input. t= shows the stored key, which can differ from the requested time by up to
            // the epsilon.
            return (existing != null ? "Replaced" : "Created") + " keyframe of '" + (name ?? "?") + "' at t="
                + ((float)key).ToString("F3") + "s with value " + JToken.FromObject(TimelineReflection.SerialiseValue(converted)).ToString(Formatting.None) + ".";
        }

        /// <summary>The interpolable's value type: from a stored keyframe value, else from its live value.</summary>
        private static Type ResolveValueType(object interp, object keyframe)
        {
            // A null keyframe or a null stored value falls through to the interpolable's live
            // value. A throwing getter is swallowed, so a single exception below covers every way
            // of finding no sample.
            object sample = keyframe != null ? TimelineReflection.KfValue.GetValue(keyframe) : null;
            if (sample == null && TimelineReflection.InterpGetValue != null)
            {
                try { sample = TimelineReflection.InterpGetValue.Invoke(interp, null); }
                catch { /* the target may be gone; reported below */ }
            }
            if (sample == null)
            {
                throw new Exception("studio_timeline_set_keyframe: cannot determine the interpolable's value type (no keyframe and no current value).");
            }
            // GetType gives the sample's runtime type, for example Vector3 for a boxed position
            // even where the field is declared as object.
            return sample.GetType();
        }
    }
}
