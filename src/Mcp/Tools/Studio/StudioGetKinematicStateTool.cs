/*
 * Reads a Studio character's kinematic settings from its OICharInfo for the
 * studio_get_kinematic_state tool. Execute validates objectId and runs Run through
 * KKMCPPlugin.RunOnMainThreadSync. Run finds the character with
 * CharaDetailReflection.FindCharacter and copies the mode name, the FK and IK enable flags and the
 * activeFK and activeIK arrays into JSON. ToJArray converts each bool array. The payload goes back
 * as compact JSON text in a single-item content array, and nothing is modified.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_get_kinematic_state
    /// Read per-character kinematic mode (FK/IK) + enable flags from
    /// OICharInfo. Returns mode (none/FK/IK), enableFK, activeFK[] (per-group
    /// bool[]), enableIK, activeIK[] (per-group bool[]).
    ///
    /// studio_set_kinematic_mode exclusively sets the global mode; to
    /// transfer a full kinematic configuration, source side needs the
    /// per-group arrays which we deliberately don't couple.
    ///
    /// Read-only.
    /// </summary>
    internal class StudioGetKinematicStateTool : ITool
    {
        public string Name { get { return "studio_get_kinematic_state"; } }

        public string Description
        {
            get
            {
                return "Read kinematic state for an OCIChar: mode (none/FK/IK), "
                     + "enableFK, activeFK[] (per-group bool[]), enableIK, activeIK[] "
                     + "(per-group bool[]). studio_set_kinematic_mode only restores the "
                     + "global mode, so a round-trip transfer needs the per-group arrays "
                     + "separately. Requires Studio mode.";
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
            // A missing key and an explicit JSON null both fail here, before any main-thread work
            // is queued.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_kinematic_state: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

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
            // Only the oiCharInfo member of the lookup result is used. A null one is reported as
            // an error, not as an empty state.
            global::Studio.OICharInfo oiCharInfo = CharaDetailReflection.FindCharacter(objectId, "studio_get_kinematic_state").oiCharInfo;
            if (oiCharInfo == null)
            {
                throw new Exception("studio_get_kinematic_state: OCIChar.oiCharInfo is null.");
            }

            var result = new JObject();
            result["objectId"] = objectId;
            // kinematicMode is sent as its enum name via ToString, not as its numeric value.
            result["mode"] = oiCharInfo.kinematicMode.ToString();
            result["enableFK"] = oiCharInfo.enableFK;
            result["enableIK"] = oiCharInfo.enableIK;
            // The FK and IK arrays are converted separately, so their lengths can differ, and each
            // keeps its own index order.
            result["activeFK"] = ToJArray(oiCharInfo.activeFK);
            result["activeIK"] = ToJArray(oiCharInfo.activeIK);
            return result;
        }

        /// <summary>
        /// Copies a bool array into a JArray in index order. A null array becomes [], so activeFK
        /// and activeIK are always present in the reply.
        /// </summary>
        private static JArray ToJArray(bool[] arr)
        {
            var ja = new JArray();
            if (arr != null)
            {
                foreach (bool b in arr)
                {
                    ja.Add(b);
                }
            }
            return ja;
        }
    }
}
