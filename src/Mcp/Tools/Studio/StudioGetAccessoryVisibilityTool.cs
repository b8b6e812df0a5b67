/*
 * Reads a Studio character's per-slot accessory visibility flags for the
 * studio_get_accessory_visibility tool. Execute validates objectId, then passes Run to
 * KKMCPPlugin.RunOnMainThreadSync so the ChaControl is read there. Run looks the character up with
 * CharaDetailReflection.FindCharacter and copies fileStatus.showAccessory into a JSON bool array.
 * The result goes back as compact JSON text inside a single-item content array, and no state is
 * changed.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_get_accessory_visibility
    /// Read ChaControl.fileStatus.showAccessory for an OCIChar — per-slot
    /// accessory visibility flags (index 0..19 typical, matching slot count).
    /// returned shape is the same shape that
    /// studio_chara_set_accessory_visibility accepts, so a clone pipeline
    /// can read on the source and write on the target via import.
    ///
    /// Read-only; no state changed.
    /// </summary>
    internal class StudioGetAccessoryVisibilityTool : ITool
    {
        public string Name { get { return "studio_get_accessory_visibility"; } }

        public string Description
        {
            get
            {
                return "Read the per-slot accessory visibility array for an OCIChar. "
                     + "Returns visibility[] (typically length 20) of bools — the same "
                     + "shape studio_chara_set_accessory_visibility accepts. Requires "
                     + "Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { { "type", "object" } };
                var props = new JObject();

                var objIdProp = new JObject();
                objIdProp["type"] = "integer";
                objIdProp["minimum"] = 0;
                objIdProp["description"] = "dicKey of the OCIChar target.";
                props["objectId"] = objIdProp;

                schema["properties"] = props;
                var required = new JArray();
                required.Add("objectId");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // objectId must be present and non-null. The schema's minimum of 0 is not rechecked
            // here.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_accessory_visibility: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            // Run is executed through RunOnMainThreadSync with the value 5000, and the JObject it
            // returns becomes the payload.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);

            var content = new JObject();
            content["type"] = "text";
            content["text"] = payload.ToString(Newtonsoft.Json.Formatting.None);
            var contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { { "content", contentArray } };
        }

        private static JObject Run(int objectId)
        {
            // Only the charInfo member of the lookup result is used here.
            ChaControl cc = CharaDetailReflection.FindCharacter(objectId, "studio_get_accessory_visibility").charInfo;
            // A null ChaControl and a null fileStatus raise the same error.
            if (cc == null || cc.fileStatus == null)
            {
                throw new Exception(
                    "studio_get_accessory_visibility: ChaControl.fileStatus is null.");
            }

            var result = new JObject();
            result["objectId"] = objectId;

            var arr = new JArray();
            bool[] flags = cc.fileStatus.showAccessory;
            // A null showAccessory array yields an empty visibility array rather than an error.
            // Otherwise order follows the source array, so visibility[i] is element i.
            if (flags != null)
            {
                foreach (bool b in flags)
                {
                    arr.Add(b);
                }
            }
            result["visibility"] = arr;
            return result;
        }
    }
}
