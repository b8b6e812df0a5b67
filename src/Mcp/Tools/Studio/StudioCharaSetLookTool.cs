/*
 * Handles the studio_chara_set_look tool request by setting a Studio character's look-at active
 * flag and its eye and neck look patterns through the OCIChar. Execute parses the three optional
 * values and throws if none is given. It then runs Apply through KKMCPPlugin.RunOnMainThreadSync.
 * Apply resolves the character with CharaDetailReflection.FindCharacter and returns a summary that
 * MakerContextLike.SuccessResult wraps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_set_look — drive the Studio character's look-at panel.
    /// There are three independent surfaces, all on OCIChar:
    ///   ChangeLookEyesPtn(pattern, blend)  — pick an eyes preset
    ///   ChangeLookNeckPtn(pattern)         — pick a neck/head preset
    ///   lookAtInfo.active = bool           — toggle whether look-at applies
    /// The pattern indices are integer selectors matching Studio's pattern
    /// dropdown numbering; 0 is typically "follow look-at target" and higher
    /// indices are preset directions. Exact range is build-specific.
    /// </summary>
    internal class StudioCharaSetLookTool : ITool
    {
        public string Name { get { return "studio_chara_set_look"; } }
        public string Description { get { return "Set look-at on an OCIChar. eyesPtn / neckPtn are integer selectors matching Studio's lookAt panel (0 = follow look-target, higher values = preset directions). active toggles whether the look-at applies at all (off restores the baked anime head pose). All write fields optional. Requires Studio mode."; } }

        /// <summary>
        /// The schema is rebuilt on each read. Only objectId is required, and the minimum of 0 on
        /// the patterns is not checked again in Execute.
        /// </summary>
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
                        ["eyesPtn"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Eye look pattern (Studio lookAt panel index).",
                        },
                        ["neckPtn"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Neck/head look pattern (Studio lookAt panel index).",
                        },
                        ["active"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "Toggle OCIChar.lookAtInfo.active. false = ignore look-at, use baked pose.",
                        },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// Each optional field becomes null when it is absent or JSON null, so a caller can leave a
        /// field as it is by leaving it out.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_look: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            // A token that cannot convert, such as the string "left", throws here, before any work
            // is scheduled.
            int? eyesPtn = (arguments["eyesPtn"] != null && arguments["eyesPtn"].Type != JTokenType.Null)
                ? arguments["eyesPtn"].Value<int>() : (int?)null;
            int? neckPtn = (arguments["neckPtn"] != null && arguments["neckPtn"].Type != JTokenType.Null)
                ? arguments["neckPtn"].Value<int>() : (int?)null;
            bool? active = (arguments["active"] != null && arguments["active"].Type != JTokenType.Null)
                ? arguments["active"].Value<bool>() : (bool?)null;

            // For example, {"objectId":7} alone is rejected.
            if (eyesPtn == null && neckPtn == null && active == null)
                throw new Exception("studio_chara_set_look: provide at least one of eyesPtn / neckPtn / active.");

            // Scheduling happens only after validation, so a rejected call never resolves the
            // character.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, eyesPtn, neckPtn, active), 5000);

            return MakerContextLike.SuccessResult(result);
        }

        /// <summary>
        /// active is applied first, then the eye pattern, then the neck pattern, whatever order the
        /// arguments came in.
        /// </summary>
        private static string Apply(int objectId, int? eyesPtn, int? neckPtn, bool? active)
        {
            OCIChar oci = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_look");

            List<string> applied = new List<string>();

            // lookAtInfo is checked for null only when active is being set. A call that only sets
            // patterns never checks it.
            if (active.HasValue)
            {
                // The throw happens before anything is written. A later failure in the eye or neck
                // step, however, leaves an earlier write to active in place.
                if (oci.lookAtInfo == null)
                    throw new Exception("studio_chara_set_look: OCIChar.lookAtInfo is null.");
                oci.lookAtInfo.active = active.Value;
                applied.Add("active=" + active.Value);
            }

            if (eyesPtn.HasValue)
            {
                // The eye pattern is always applied with true as the second argument. This tool
                // has no blend option.
                oci.ChangeLookEyesPtn(eyesPtn.Value, true);
                applied.Add("eyesPtn=" + eyesPtn.Value);
            }

            if (neckPtn.HasValue)
            {
                // ChangeLookNeckPtn takes the index alone, with no second argument.
                oci.ChangeLookNeckPtn(neckPtn.Value);
                applied.Add("neckPtn=" + neckPtn.Value);
            }

            // For example, active=false with neckPtn=1 on objectId 4 gives "Look-at updated on
            // objectId=4: active=False, neckPtn=1.".
            return "Look-at updated on objectId=" + objectId + ": " + String.Join(", ", applied.ToArray()) + ".";
        }
    }
}
