/*
 * Sets the hand pose pattern of a Studio character's left hand, right hand, or both. Execute
 * requires only objectId and passes the raw arguments into Apply on the main thread, so the
 * optional pattern fields are read there. Apply calls OCIChar.ChangeHandAnime once for each side
 * supplied. It collects a short "left=…" or "right=…" note for each side into the reply.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_set_hand_pose — switch left and/or right hand hold pattern via
    /// OCIChar.ChangeHandAnime. The indexes here are the same integers Studio's
    /// UI dropdown uses.
    /// </summary>
    internal class StudioCharaSetHandPoseTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_hand_pose"; }
        }

        public string Description
        {
            get { return "Set chara hand pose pattern via OCIChar.ChangeHandAnime. leftPattern / rightPattern are integer pattern indexes matching Studio's UI dropdown. Either is optional. Requires Studio mode."; }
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
                        ["leftPattern"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Left hand pattern index (Studio 左手 dropdown).",
                        },
                        ["rightPattern"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Right hand pattern index (Studio 右手 dropdown).",
                        },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_hand_pose: objectId required.");

            int objectId = arguments["objectId"].Value<int>();

            // The whole arguments object is captured, so leftPattern and rightPattern are parsed
            // on the main thread after the character lookup rather than here.
            string message = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, arguments);
            }, 5000);
            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(int objectId, JObject args)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_hand_pose");

            // Records which sides were applied, in left-then-right order; for example, both sides
            // give "left=2, right=5".
            var changed = new List<string>();
            if (args["leftPattern"] != null && args["leftPattern"].Type != JTokenType.Null)
            {
                int idx = args["leftPattern"].Value<int>();
                // Side 0 is the left hand and side 1 the right. The index is passed on as given,
                // with no upper bound checked here.
                chara.ChangeHandAnime(0, idx);
                changed.Add("left=" + idx);
            }
            if (args["rightPattern"] != null && args["rightPattern"].Type != JTokenType.Null)
            {
                int idx = args["rightPattern"].Value<int>();
                chara.ChangeHandAnime(1, idx);
                changed.Add("right=" + idx);
            }
            // When neither pattern is given, the character is still looked up. The call then
            // succeeds with a "no patterns changed" message rather than failing.
            if (changed.Count == 0)
                return "studio_chara_set_hand_pose: no patterns changed.";
            return "Hand pose updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
