/*
 * Handles the studio_chara_set_expression tool request by setting preset eye, mouth and eyebrow
 * shapes, the mouth-fixed flag and the eye and mouth open caps on one Studio character's
 * ChaControl. Execute reads each optional argument into a nullable value and rejects a call that
 * sets none of them. It then hands Apply to KKMCPPlugin.RunOnMainThreadSync. Apply finds the
 * character, calls one ChaControl method for each value that was given, and returns a summary
 * string. Execute wraps that string with MakerContextLike.SuccessResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_set_expression — drive ChaControl expression-shape presets.
    /// Same ChaControl entry points Studio's expression dropdown calls:
    ///   ChangeEyesPtn / ChangeMouthPtn / ChangeEyebrowPtn
    ///   ChangeEyesOpenMax / ChangeMouthOpenMax
    ///   ChangeMouthFixed
    /// All fields optional (write only what you provide).
    /// </summary>
    internal class StudioCharaSetExpressionTool : ITool
    {
        public string Name { get { return "studio_chara_set_expression"; } }
        public string Description { get { return "Drive ChaControl expression-shape presets on an OCIChar. eyesPtn / mouthPtn / eyebrowPtn select the expression *shape* (wink, smile, o, angry, ...; range is build-specific). blend=true (default) interpolates; false snaps. mouthFixed holds the mouth in its current shape so subsequent mouthOpen edits do not retrigger the blend. eyesOpenMax / mouthOpenMax cap the open value so an animation cannot drive past the limit. All write fields optional. Requires Studio mode."; } }

        /// <summary>
        /// Only objectId is required. The two helpers add matching schemas for the three pattern
        /// integers and the two 0..1 caps. Execute does not check these bounds again, so a negative
        /// pattern or a cap of 1.5 reaches ChaControl unchanged.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target.",
                };
                AddIntGE0(props, "eyesPtn",   "Eye shape preset (wink / smile / closed / star / ...).");
                AddIntGE0(props, "mouthPtn",  "Mouth shape preset (smile / o / grin / ...).");
                AddIntGE0(props, "eyebrowPtn", "Eyebrow shape preset (neutral / angry / sad / ...).");
                props["blend"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Smooth transition between presets (default true). false snaps instantly.",
                };
                props["mouthFixed"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Hold the current mouth shape (ChangeMouthFixed). Useful when combining mouthOpen with a preset.",
                };
                AddUnitFloat(props, "eyesOpenMax",  "Cap the eye-open value 0..1.");
                AddUnitFloat(props, "mouthOpenMax", "Cap the mouth-open value 0..1.");

                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// Writes a non-negative integer property into props, replacing any entry that already has
        /// the same name.
        /// </summary>
        private static void AddIntGE0(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 0,
                ["description"] = desc,
            };
        }

        /// <summary>
        /// Writes a number property limited to the range 0.0 to 1.0 inclusive.
        /// </summary>
        private static void AddUnitFloat(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "number",
                ["minimum"] = 0.0,
                ["maximum"] = 1.0,
                ["description"] = desc,
            };
        }

        /// <summary>
        /// A missing or JSON-null objectId throws before any other argument is read. An objectId
        /// that cannot convert to int throws from Value&lt;int&gt;.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_expression: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            int? eyesPtn   = TryInt(arguments, "eyesPtn");
            int? mouthPtn  = TryInt(arguments, "mouthPtn");
            int? eyebrowPtn = TryInt(arguments, "eyebrowPtn");
            // blend is the only field that defaults instead of staying null, so it can never count
            // as a write by itself. It is also ignored unless one of the three patterns is given.
            bool blend = true;
            if (arguments["blend"] != null && arguments["blend"].Type != JTokenType.Null)
                blend = arguments["blend"].Value<bool>();
            bool? mouthFixed   = TryBool(arguments, "mouthFixed");
            float? eyesOpenMax = TryFloat(arguments, "eyesOpenMax");
            float? mouthOpenMax = TryFloat(arguments, "mouthOpenMax");

            // For example, {"objectId":3,"blend":false} fails here, because blend alone changes
            // nothing.
            if (eyesPtn == null && mouthPtn == null && eyebrowPtn == null &&
                mouthFixed == null && eyesOpenMax == null && mouthOpenMax == null)
            {
                throw new Exception("studio_chara_set_expression: provide at least one expression field.");
            }

            // The lambda captures the parsed values. The string that Apply returns becomes the
            // text of the success result.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, eyesPtn, mouthPtn, eyebrowPtn, blend, mouthFixed, eyesOpenMax, mouthOpenMax), 5000);

            return MakerContextLike.SuccessResult(result);
        }

        /// <summary>
        /// Writes happen in a fixed order whatever the JSON key order: the shape patterns first,
        /// then mouthFixed, then the two open caps.
        /// </summary>
        private static string Apply(int objectId, int? eyesPtn, int? mouthPtn, int? eyebrowPtn,
            bool blend, bool? mouthFixed, float? eyesOpenMax, float? mouthOpenMax)
        {
            // FindCharacter takes the tool name as well as the id, which it can use in its own
            // error messages. Its result is used without a null check.
            OCIChar oci = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_expression");
            ChaControl chara = oci.charInfo;
            if (chara == null)
                throw new Exception("studio_chara_set_expression: OCIChar.charInfo is null.");

            // Records one "field=value" entry per write, in the same order as the calls.
            List<string> applied = new List<string>();

            // Each pattern call passes the shared blend flag along with the index.
            if (eyesPtn != null)
            {
                chara.ChangeEyesPtn(eyesPtn.Value, blend);
                applied.Add("eyesPtn=" + eyesPtn.Value);
            }
            if (mouthPtn != null)
            {
                chara.ChangeMouthPtn(mouthPtn.Value, blend);
                applied.Add("mouthPtn=" + mouthPtn.Value);
            }
            if (eyebrowPtn != null)
            {
                chara.ChangeEyebrowPtn(eyebrowPtn.Value, blend);
                applied.Add("eyebrowPtn=" + eyebrowPtn.Value);
            }
            // Both true and false are written when given, and the summary shows them as "True" or
            // "False".
            if (mouthFixed != null)
            {
                chara.ChangeMouthFixed(mouthFixed.Value);
                applied.Add("mouthFixed=" + mouthFixed.Value);
            }
            // The float goes into the summary through the default ToString, so its decimal
            // separator follows the current culture.
            if (eyesOpenMax != null)
            {
                chara.ChangeEyesOpenMax(eyesOpenMax.Value);
                applied.Add("eyesOpenMax=" + eyesOpenMax.Value);
            }
            if (mouthOpenMax != null)
            {
                chara.ChangeMouthOpenMax(mouthOpenMax.Value);
                applied.Add("mouthOpenMax=" + mouthOpenMax.Value);
            }

            // For example, mouthPtn=2 and blend=false on objectId 3 give "Expression updated on
            // objectId=3: mouthPtn=2.".
            return "Expression updated on objectId=" + objectId + ": " + String.Join(", ", applied.ToArray()) + ".";
        }

        /// <summary>
        /// The three Try helpers treat an absent key and an explicit JSON null the same way and
        /// return null. Any other token is converted, and the conversion throws if it cannot be
        /// made.
        /// </summary>
        private static int? TryInt(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return null;
            return args[name].Value<int>();
        }

        private static float? TryFloat(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return null;
            return args[name].Value<float>();
        }

        private static bool? TryBool(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return null;
            return args[name].Value<bool>();
        }
    }
}
