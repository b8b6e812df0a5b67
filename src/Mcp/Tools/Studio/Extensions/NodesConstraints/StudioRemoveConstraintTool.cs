/*
 * Removes one NodesConstraints constraint by its zero-based index. The constructor refuses to
 * build the tool unless the reflection cache reports NodesConstraints available. Execute validates
 * the argument, runs Apply on the main thread with a 5000 ms limit and wraps the message through
 * MakerContextLike.SuccessResult.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints
{
    internal class StudioRemoveConstraintTool : ITool
    {
        public StudioRemoveConstraintTool()
        {
            if (!NodesConstraintsReflection.Available)
                throw new Exception("NodesConstraints not loaded — studio_remove_constraint unavailable.");
        }

        public string Name => "studio_remove_constraint";

        public string Description =>
            "Remove one NodesConstraints constraint by its list index "
            + "(as returned by studio_list_constraints). Requires Studio mode and NodesConstraints.";

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["index"] = new JObject
                        {
                            ["type"] = "integer", ["minimum"] = 0,
                            ["description"] = "Zero-based list index of the constraint to remove.",
                        },
                    },
                    ["required"] = new JArray { "index" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Null arguments, a missing index or a JSON null are rejected before any conversion is
            // attempted.
            if (arguments == null || arguments["index"] == null || arguments["index"].Type == JTokenType.Null)
                throw new Exception("studio_remove_constraint: index required.");
            int index = arguments["index"].Value<int>();

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(index), timeoutMs: 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int index)
        {
            // The plugin type can be loaded while its instance is still null, so that case is
            // checked separately.
            object self = NodesConstraintsReflection.PluginInstance;
            if (self == null)
                throw new Exception("NodesConstraints plugin instance not available yet.");

            var list = NodesConstraintsReflection.ConstraintsField.GetValue(self) as System.Collections.IList;
            if (list == null)
                throw new Exception("NodesConstraints._constraints is null.");
            // The range check happens before the reflected call: with three constraints, indexes 0
            // to 2 pass and index 3 reports "out of range (0..2)"; an empty list reports
            // "(0..-1)".
            if (index < 0 || index >= list.Count)
                throw new Exception("studio_remove_constraint: index " + index + " out of range (0.." + (list.Count - 1) + ").");

            NodesConstraintsReflection.RemoveConstraintAt.Invoke(self, new object[] { index });
            return "Constraint removed at index=" + index + ".";
        }
    }
}
