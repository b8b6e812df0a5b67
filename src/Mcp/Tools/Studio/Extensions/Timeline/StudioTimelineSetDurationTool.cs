/*
 * Sets Timeline's total length by writing its duration field on the live Timeline instance and
 * then asking Timeline to refresh. It uses members resolved by the shared TimelineReflection
 * helper. Execute validates the argument, runs Apply on the main thread with a 10000 timeout, and
 * returns the message through MakerContextLike.SuccessResult.
 */
using System;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Change Timeline's `duration` field and call UpdateDuration() so the UI
    /// reflects the new length.
    /// </summary>
    internal class StudioTimelineSetDurationTool : ITool
    {
        public StudioTimelineSetDurationTool()
        {
            // Both checks run at construction, so Apply can use DurationField without a null test.
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_timeline_set_duration unavailable.");
            if (TimelineReflection.DurationField == null)
                throw new Exception("Timeline._duration field not resolvable.");
        }

        public string Name { get => "studio_timeline_set_duration"; }

        public string Description
        {
            get => "Set Timeline's total duration (seconds). Writes Timeline._duration via reflection, then calls UpdateDuration() so the UI scrubber / input field refresh. Requires Studio mode and Timeline mod.";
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
                        ["duration"] = new JObject
                        {
                            ["type"] = "number",
                            ["exclusiveMinimum"] = 0d,
                            ["description"] = "New duration in seconds (must be > 0)."
                        }
                    },
                    ["required"] = new JArray("duration")
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(p.Duration), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(float duration)
        {
            // The instance can be null even when the types resolved, so it is checked on every
            // call.
            object inst = TimelineReflection.TimelineInstance;
            if (inst == null)
                throw new Exception("studio_timeline_set_duration: Timeline singleton instance not available yet.");

            // The field write stands on its own. The refresh call below is optional and any
            // exception from it is swallowed, so a failed refresh neither undoes nor reports on
            // the new value.
            TimelineReflection.DurationField.SetValue(inst, duration);

            if (TimelineReflection.UpdateDurationInstance != null)
            {
                try { TimelineReflection.UpdateDurationInstance.Invoke(inst, null); }
                catch { }
            }

            // For example, 12.5 gives "Duration set to 12.50s."
            return "Duration set to " + duration.ToString("F2") + "s.";
        }

        private sealed class Params : IValidatable
        {
            [JsonProperty("duration", Required = Required.Always)]
            public float Duration { get; set; }

            public void Validate(string tool)
            {
                // NaN needs its own test, because NaN <= 0 is false and NaN would otherwise pass
                // the range check.
                if (float.IsNaN(Duration) || Duration <= 0)
                    throw new Exception(tool + ": duration must be > 0, got " + Duration + ".");
            }
        }
    }
}
