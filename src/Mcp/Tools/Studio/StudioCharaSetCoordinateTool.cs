/*
 * Switches which of a Studio character's seven coordinate slots is active. Execute requires
 * objectId and coordinateType and rejects types outside 0..6 before any main-thread work. It then
 * runs Apply on the main thread. Apply casts the index to ChaFileDefine.CoordinateType and calls
 * OCIChar.SetCoordinateInfo with true as the second argument. It reports the index together with a
 * readable slot name from KindNames.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_set_coordinate — switch the character's active coordinate
    /// slot (school / casual / gym / swim / jersey / pajama / bath). Calls
    /// OCIChar.SetCoordinateInfo, which preserves clothing/accessory edits made
    /// in-place to the active slot via the SaveBytes/LoadBytes roundtrip. If a
    /// client wants to fully replace an outfit it should follow this with
    /// studio_chara_load_coordinate (LoadClothesFile).
    /// </summary>
    internal class StudioCharaSetCoordinateTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_coordinate"; }
        }

        public string Description
        {
            get { return "Switch the active coordinate slot on an OCIChar. coordinateType 0..6 (school / casual / gym / swim / jersey / pajama / bath). Calls OCIChar.SetCoordinateInfo, which preserves in-place clothes / accessory edits via the SaveBytes/LoadBytes roundtrip. Requires Studio mode."; }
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
                            ["description"] = "dicKey of the OCIChar target.",
                        },
                        ["coordinateType"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["maximum"] = 6,
                            ["description"] = "Coordinate slot 0..6 (school / casual / gym / swim / jersey / pajama / bath).",
                        },
                    },
                    ["required"] = new JArray { "objectId", "coordinateType" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_coordinate: objectId required.");
            if (arguments["coordinateType"] == null || arguments["coordinateType"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_coordinate: coordinateType required.");

            int objectId = arguments["objectId"].Value<int>();
            int idx = arguments["coordinateType"].Value<int>();
            // The range is enforced here as well as in the schema, so a value such as 7 throws
            // before it reaches the enum cast in Apply.
            if (idx < 0 || idx > 6)
                throw new Exception("studio_chara_set_coordinate: coordinateType " + idx + " out of range (0..6).");

            string message = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, idx);
            }, 20000);
            return MakerContextLike.SuccessResult(message);
        }

        /// <summary>
        /// Readable slot names indexed by coordinate type, in the same order as the schema text;
        /// index 3 gives "swim".
        /// </summary>
        private static readonly string[] KindNames = new string[] { "school", "casual", "gym", "swim", "jersey", "pajama", "bath" };

        private static string Apply(int objectId, int idx)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_coordinate");
            // The int is cast straight to the enum; the 0..6 check in Execute is what keeps it
            // within the named slots.
            chara.SetCoordinateInfo((ChaFileDefine.CoordinateType)idx, true);
            // Falls back to "coord" followed by the index when the index is past the end of the
            // table, e.g. "coord7".
            string kindName = idx < KindNames.Length ? KindNames[idx] : ("coord" + idx);
            return "Coordinate type switched to " + idx + " (" + kindName + ") on objectId=" + objectId + ".";
        }
    }
}
