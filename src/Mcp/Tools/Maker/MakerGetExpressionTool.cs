/*
 * Reads the Maker character's resting expression from its status block and returns it as a JSON
 * object, optionally with the eyebrow, eye and mouth pattern catalogs. Execute parses the
 * includePatterns flag, runs Snapshot through KKMCPPlugin.RunOnMainThreadSync and wraps the
 * returned object with MakerContext.TextResult. Snapshot is internal static because
 * maker_set_expression calls it after applying a patch, so that tool reports the same keys for the
 * new state. ToJson turns a pattern list into an array of {id, name} entries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Maker.Internal;
using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Read the Maker character's resting expression — the 表情 panel. Field names
    /// match maker_set_expression, so the result can be fed back as a patch.
    /// </summary>
    internal class MakerGetExpressionTool : ITool
    {
        public string Name { get { return "maker_get_expression"; } }

        public string Description
        {
            get
            {
                return "Read the Maker character's resting expression (the 表情 panel): eyebrowPtn / " +
                    "eyesPtn / mouthPtn (+ display names), eyesOpen, mouthOpen, mouthFixed and blink. " +
                    "Field names match maker_set_expression, so the result can be fed back as a patch. " +
                    "includePatterns:true adds the selectable {id, name} lists for eyebrow / eyes / " +
                    "mouth. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject s = new JObject();
                s["type"] = "object";
                JObject p = new JObject();
                JObject a = new JObject();
                a["type"] = "boolean";
                a["description"] = "Include the pattern catalogs (patterns.eyebrow / eyes / mouth as " +
                    "[{id, name}]). Default false.";
                p["includePatterns"] = a;
                s["properties"] = p;
                return s;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // includePatterns is true only when the key is present, is a JSON boolean and is true,
            // so a string "true" or the number 1 quietly counts as false rather than failing.
            bool include = arguments != null && arguments["includePatterns"] != null &&
                arguments["includePatterns"].Type == JTokenType.Boolean && arguments["includePatterns"].Value<bool>();
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync<JObject>(
                () => Snapshot(MakerContext.RequireChaCtrl(), include),
                5000));
        }

        internal static JObject Snapshot(ChaControl cc, bool includePatterns)
        {
            ChaFileStatus status = cc.fileStatus;
            if (status == null)
            {
                throw new Exception("maker_get_expression: ChaFileStatus not accessible.");
            }

            // All three catalogs are fetched even when includePatterns is false, because NameOf
            // needs them for the display names below.
            List<MakerExpressionUi.Pattern> eyebrows = MakerExpressionUi.GetPatterns("lstEyebrow");
            List<MakerExpressionUi.Pattern> eyes = MakerExpressionUi.GetPatterns("lstEye");
            List<MakerExpressionUi.Pattern> mouths = MakerExpressionUi.GetPatterns("lstMouth");

            JObject result = new JObject();
            result["eyebrowPtn"] = status.eyebrowPtn;
            result["eyebrowPtnName"] = MakerExpressionUi.NameOf(eyebrows, status.eyebrowPtn);
            result["eyesPtn"] = status.eyesPtn;
            result["eyesPtnName"] = MakerExpressionUi.NameOf(eyes, status.eyesPtn);
            // Output keys differ from the status fields (eyesOpen is eyesOpenMax, blink is
            // eyesBlink, mouthOpen is mouthOpenMax), so that they match the keys
            // maker_set_expression reads.
            result["eyesOpen"] = status.eyesOpenMax;
            result["blink"] = status.eyesBlink;
            result["mouthPtn"] = status.mouthPtn;
            result["mouthPtnName"] = MakerExpressionUi.NameOf(mouths, status.mouthPtn);
            result["mouthOpen"] = status.mouthOpenMax;
            result["mouthFixed"] = status.mouthFixed;
            ChaCustom.CustomBase custom = Singleton<ChaCustom.CustomBase>.Instance;
            // False when no CustomBase singleton exists. While it is true, maker_set_expression
            // also writes the applied fields into the screen's back* values.
            result["sampleVoicePlaying"] = custom != null && custom.playSampleVoice;

            if (includePatterns)
            {
                JObject patterns = new JObject();
                patterns["eyebrow"] = ToJson(eyebrows);
                patterns["eyes"] = ToJson(eyes);
                patterns["mouth"] = ToJson(mouths);
                result["patterns"] = patterns;
            }
            return result;
        }

        /// <summary>
        /// Keeps the list's order and emits one {id, name} object per pattern; an empty list gives
        /// an empty array.
        /// </summary>
        private static JArray ToJson(List<MakerExpressionUi.Pattern> list)
        {
            JArray arr = new JArray();
            foreach (MakerExpressionUi.Pattern p in list)
            {
                JObject entry = new JObject();
                entry["id"] = p.Id;
                entry["name"] = p.Name;
                arr.Add(entry);
            }
            return arr;
        }
    }
}
