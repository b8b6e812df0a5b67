/*
 * Reads the ABMX bone modifiers of one Studio character and returns them as compact JSON text,
 * optionally narrowed to a single bone. Execute checks the arguments, hands Run to
 * KKMCPPlugin.RunOnMainThreadSync, and wraps the resulting object as the only item of a "text"
 * content array. Run resolves the character and its bone controller through AbmxReflection, walks
 * the modifier list, filters it by name, and reuses StudioAbmxStateTool.BuildModifierObject, so
 * both tools emit the same per-bone shape.
 */
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.ABMX.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.ABMX
{
    /// <summary>
    /// Get the ABMX bone modifiers for an OCIChar. Returns an empty list if the chara has no
    /// modifiers or no controller. Filter to a single bone via the optional boneName.
    /// </summary>
    internal class StudioAbmxGetTool : ITool
    {
        public StudioAbmxGetTool()
        {
            // The ABMX availability check runs at construction, so an instance of this tool only
            // exists once that check has not thrown.
            AbmxReflection.EnsureAvailableOrThrow("studio_abmx_get");
        }

        public string Name { get { return "studio_abmx_get"; } }

        public string Description
        {
            get
            {
                return "Get ABMX bone modifiers for an OCIChar. Optional boneName filters to a single bone (case-insensitive). Returns the matched modifiers with scale / length / position / rotation deltas. Requires Studio mode and ABMX mod.";
            }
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
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of the OCIChar target."
                        },
                        ["boneName"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Optional. Filter to one bone (case-insensitive)."
                        }
                    },
                    ["required"] = new JArray { "objectId" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing objectId and an explicit JSON null are both rejected, while an absent or
            // null boneName just means no filter.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new System.Exception("studio_abmx_get: objectId required.");
            int objectId = arguments["objectId"].Value<int>();
            string boneName = arguments["boneName"] != null && arguments["boneName"].Type != JTokenType.Null
                ? arguments["boneName"].Value<string>() : null;

            // Run reads Unity components, so it is passed to RunOnMainThreadSync instead of
            // running on the calling thread; 5000 is the limit argument that helper takes.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId, boneName), 5000);

            var contentText = new JObject
            {
                ["type"] = "text",
                ["text"] = result.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { contentText } };
        }

        private static JObject Run(int objectId, string boneFilter)
        {
            Component controller = AbmxReflection.GetBoneController(AbmxReflection.FindCharacter(objectId, "studio_abmx_get"));

            JObject result = new JObject();
            result["objectId"] = objectId;
            result["abmxAvailable"] = AbmxReflection.Available;
            // When no controller is found, controllerAttached is false and boneModifiers is still
            // written as an empty array.
            result["controllerAttached"] = controller != null;

            JArray modifiers = new JArray();
            if (controller != null)
            {
                IList list = AbmxReflection.GetModifiers(controller);
                if (list != null)
                {
                    foreach (object m in list)
                    {
                        string name = AbmxReflection.GetBoneName(m);
                        // An empty or null filter keeps every modifier; otherwise names compare
                        // ignoring case, so a filter of "Head" matches "head". A modifier with a
                        // null name never matches a non-empty filter.
                        if (!string.IsNullOrEmpty(boneFilter) && !string.Equals(name, boneFilter, System.StringComparison.OrdinalIgnoreCase))
                            continue;

                        object data = AbmxReflection.GetCurrentModifierData(m);
                        // A matched bone whose current data is null is dropped, so it can be
                        // missing from the output even though the name matched.
                        if (data == null) continue;
                        modifiers.Add(StudioAbmxStateTool.BuildModifierObject(name, data));
                    }
                }
            }
            // Every modifier matching the filter is kept, because the loop does not stop at the
            // first match.
            result["boneModifiers"] = modifiers;
            return result;
        }
    }
}
