/*
 * Drives Timeline's transport through its static methods and properties, which the static
 * constructor resolves once by reflection. Execute binds and validates the arguments into Params,
 * then runs Apply on the main thread with a 10000 timeout. Apply makes at most one transport call.
 * It then reads isPlaying, playbackTime and duration back, so every action, including status,
 * reports the state after the call. The track count is added on a best-effort basis and may be
 * absent from the reply.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Control Timeline playback: play / pause / stop / seek, plus
    /// frame-step helpers. Also exposes the current playback time and duration
    /// so the model can check where it is.
    /// </summary>
    internal class StudioTimelinePlaybackTool : ITool
    {
        // --- private static reflection cache ---
        private static readonly Type _timelineType;
        /// <summary>
        /// Static Timeline members; each stays null if no public static member with that name and
        /// parameter list exists.
        /// </summary>
        private static readonly MethodInfo _play, _pause, _stop, _seek, _nextFrame, _prevFrame;
        private static readonly PropertyInfo _playbackTime, _duration, _isPlaying;
        private static readonly MethodInfo _getAllInterpolables;

        /// <summary>
        /// Decided once in the static constructor; a Timeline assembly loaded later does not change
        /// it.
        /// </summary>
        public static readonly bool Available;

        static StudioTimelinePlaybackTool()
        {
            _timelineType = ResolveType("Timeline.Timeline");
            if (_timelineType == null) { Available = false; return; }

            const BindingFlags statFlags = BindingFlags.Public | BindingFlags.Static;
            _play        = _timelineType.GetMethod("Play",          statFlags, null, Type.EmptyTypes, null);
            _pause       = _timelineType.GetMethod("Pause",         statFlags, null, Type.EmptyTypes, null);
            _stop        = _timelineType.GetMethod("Stop",          statFlags, null, Type.EmptyTypes, null);
            _seek        = _timelineType.GetMethod("Seek",          statFlags, null, new[] { typeof(float) }, null);
            _nextFrame   = _timelineType.GetMethod("NextFrame",     statFlags, null, Type.EmptyTypes, null);
            _prevFrame   = _timelineType.GetMethod("PreviousFrame", statFlags, null, Type.EmptyTypes, null);
            _playbackTime= _timelineType.GetProperty("playbackTime", statFlags);
            _duration    = _timelineType.GetProperty("duration",     statFlags);
            _isPlaying   = _timelineType.GetProperty("isPlaying",    statFlags);
            _getAllInterpolables = _timelineType.GetMethod("GetAllInterpolables", statFlags,
                null, new[] { typeof(bool) }, null);

            // Only play, pause, stop, seek and the three state properties take part in this check;
            // the frame-step methods and GetAllInterpolables are not tested here.
            Available = _play != null && _pause != null && _stop != null && _seek != null &&
                        _playbackTime != null && _duration != null && _isPlaying != null;
        }

        /// <summary>
        /// Returns the first type of that full name found in any loaded assembly, or null if none
        /// has it; an exception from one assembly is ignored so the scan continues.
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

        public StudioTimelinePlaybackTool()
        {
            if (!Available)
                throw new Exception("Timeline (Timeline.dll by jdoe4242) not loaded — studio_timeline_playback unavailable.");
        }

        public string Name { get => "studio_timeline_playback"; }

        public string Description
        {
            get => "Control Timeline (jdoe4242's Timeline.dll) playback: play / pause / stop / seek / next_frame / prev_frame, or just `status` to read the current state without changing anything. Every call returns the current { isPlaying, playbackTime, duration, interpolableCount }. Requires Studio mode and Timeline mod.";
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
                        ["action"] = new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray("play", "pause", "stop", "seek", "next_frame", "prev_frame", "status"),
                            ["description"] = "Transport action. Use 'status' to just read current playback state."
                        },
                        ["time"] = new JObject
                        {
                            ["type"] = "number",
                            ["minimum"] = 0d,
                            ["description"] = "Seek target in seconds. Only read for action='seek'."
                        }
                    },
                    ["required"] = new JArray("action")
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (!Available) throw new Exception("Timeline not loaded.");

            var p = Args.Parse<Params>(arguments, Name);

            // A null time becomes 0, so a presence flag is passed alongside; this lets seek tell a
            // missing time from an explicit 0.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(p.Action, p.Time ?? 0f, p.Time.HasValue), 10000);
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Formatting.None) }
                }
            };
        }

        private static JObject Apply(string action, float time, bool hasTime)
        {
            // Each action name maps to one Timeline call; the default branch throws for any name
            // not listed.
            switch (action)
            {
                case "play": _play.Invoke(null, null); break;
                case "pause": _pause.Invoke(null, null); break;
                case "stop": _stop.Invoke(null, null); break;
                case "next_frame": _nextFrame.Invoke(null, null); break;
                case "prev_frame": _prevFrame.Invoke(null, null); break;
                // For example, seek with time 2.5 calls Seek(2.5f); without time it throws before
                // touching Timeline.
                case "seek":
                    if (!hasTime) throw new Exception("studio_timeline_playback: action='seek' requires `time`.");
                    _seek.Invoke(null, new object[] { time });
                    break;
                // Status makes no call and goes straight to the state read below.
                case "status":
                    break;
                default:
                    throw new Exception("studio_timeline_playback: unknown action '" + action + "'.");
            }

            // The state is read only after the action has returned, so the reply shows the values
            // as they stand after it.
            var o = new JObject
            {
                ["action"]       = action,
                ["isPlaying"]    = (bool)_isPlaying.GetValue(null, null),
                ["playbackTime"] = (float)_playbackTime.GetValue(null, null),
                ["duration"]     = (float)_duration.GetValue(null, null)
            };
            // If the method did not resolve, or enumeration throws, interpolableCount is left out
            // rather than failing the whole call; a result that is not enumerable gives a count of
            // 0.
            if (_getAllInterpolables != null)
            {
                try
                {
                    var enumerable = _getAllInterpolables.Invoke(null, new object[] { true }) as System.Collections.IEnumerable;
                    int count = 0;
                    if (enumerable != null)
                    {
                        // The result is only known to be IEnumerable, so the count comes from a
                        // full enumeration.
                        foreach (var _ in enumerable) count++;
                    }
                    o["interpolableCount"] = count;
                }
                catch { }
            }
            return o;
        }

        /// <summary>
        /// Json.NET rejects input without action because of Required.Always; time is optional and
        /// stays null when absent.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("action", Required = Required.Always)]
            public string Action { get; set; }

            [JsonProperty("time")]
            public float? Time { get; set; }

            public void Validate(string tool)
            {
                // Uses the same seven action names the schema enum lists, and 0 as the bound for
                // time.
                Check.OneOf(tool, "action", Action, "play", "pause", "stop", "seek", "next_frame", "prev_frame", "status");
                Check.AtLeast(tool, "time", Time, 0f);
            }
        }
    }
}
