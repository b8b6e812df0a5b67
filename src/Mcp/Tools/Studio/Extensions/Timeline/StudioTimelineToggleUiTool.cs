/*
 * Shows, hides or flips Timeline's window through its static InterfaceVisible property, which the
 * static constructor finds once by reflection. Execute reads the optional visible flag, runs Apply
 * on the main thread with a 5000 timeout, and returns the resulting state as compact JSON text.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Show / hide / toggle Timeline's window.
    /// </summary>
    internal class StudioTimelineToggleUiTool : ITool
    {
        private static readonly PropertyInfo _interfaceVisible;

        /// <summary>
        /// Fixed once by the static constructor; a Timeline assembly loaded later does not change
        /// it.
        /// </summary>
        public static readonly bool Available;

        static StudioTimelineToggleUiTool()
        {
            Type timelineType = ResolveType("Timeline.Timeline");
            if (timelineType == null) { Available = false; return; }

            _interfaceVisible = timelineType.GetProperty("InterfaceVisible",
                BindingFlags.Public | BindingFlags.Static);

            // Toggling must read the current value and write the new one, so a read-only or
            // write-only property leaves the tool unavailable.
            Available = _interfaceVisible != null && _interfaceVisible.CanRead && _interfaceVisible.CanWrite;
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

        public StudioTimelineToggleUiTool()
        {
            if (!Available)
                throw new Exception("Timeline not loaded — studio_timeline_toggle_ui unavailable.");
        }

        public string Name { get => "studio_timeline_toggle_ui"; }

        public string Description
        {
            get => "Show / hide the Timeline window. Omit `visible` to toggle, or pass `true` / `false` to set explicitly. Returns the resulting visibility. Requires Studio mode and Timeline mod.";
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
                        ["visible"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "Explicit visibility. Omit to toggle the current state."
                        }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (!Available) throw new Exception("Timeline not loaded.");

            bool? target = null;
            // A missing key or a JSON null leaves target null, which Apply treats as a toggle.
            if (arguments != null && arguments["visible"] != null && arguments["visible"].Type != JTokenType.Null)
                target = arguments["visible"].Value<bool>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(target), 5000);
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };
        }

        private static JObject Apply(bool? target)
        {
            bool before = (bool)_interfaceVisible.GetValue(null, null);
            // For example, visible omitted while the window is shown gives false; visible true
            // while it is shown gives true, and nothing is written.
            bool after = target ?? !before;
            // The property is written only on an actual change, so changed in the reply is false
            // exactly when nothing was set.
            if (after != before) _interfaceVisible.SetValue(null, after, null);

            return new JObject
            {
                ["visible"] = after,
                ["changed"] = after != before
            };
        }
    }
}
