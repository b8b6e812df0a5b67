/*
 * Applies a sparse patch to the Maker character's resting expression. Apply parses every field
 * first: GetUnit range-checks the 0..1 numbers and ResolveIndex turns pattern ids into catalog
 * positions, so bad input throws before anything changes. Then, for each field given, it pushes
 * the value into the 表情 panel widget through MakerExpressionUi.TrySetWidget and applies it to the
 * ChaControl. While a sample voice plays, it mirrors the applied fields into the CustomBase back*
 * values. It returns MakerGetExpressionTool.Snapshot of the resulting state with ok, message and,
 * when a widget update failed, a warning.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Maker.Internal;
using System;
using System.Collections.Generic;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Set the Maker character's resting expression — the 表情 panel. Eye open and
    /// blink are the load-time equivalents of the panel's 目の開き (eyesOpenMax 0..1)
    /// and まばたき停止 (eyesBlink) toggles: with blink off the lids rest at exactly
    /// eyesOpen, giving half-closed / sleepy eyes (半目・とろ目) while the face shape
    /// and eyeline keep their pattern. Values are preview state; games and Studio
    /// apply their own expressions on load.
    /// </summary>
    internal class MakerSetExpressionTool : ITool
    {
        private const string ToolName = "maker_set_expression";

        public string Name { get { return ToolName; } }

        public string Description
        {
            get
            {
                return "Set the Maker character's resting expression (the 表情 panel) as a sparse patch: " +
                    "eyebrowPtn / eyesPtn / mouthPtn (pattern ids from maker_get_expression " +
                    "includePatterns:true), eyesOpen / mouthOpen (0..1) and blink (auto-blink on/off). " +
                    "Use eyesOpen for half-closed / sleepy eyes (半目・とろ目) without changing face shape " +
                    "or eyeline; set blink:false so the lids rest at exactly that opening (with blink on, " +
                    "eyesOpen only caps how far the eyes open between blinks). Setting mouthOpen also " +
                    "fixes the mouth (stops lip animation), as the panel slider does. These values are " +
                    "preview state stored in the card's status block; games and Studio apply their own " +
                    "expressions on load. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject s = new JObject();
                s["type"] = "object";
                JObject p = new JObject();
                AddInt(p, "eyebrowPtn", "Eyebrow pattern id (眉).");
                AddInt(p, "eyesPtn", "Eye pattern id (目).");
                AddInt(p, "mouthPtn", "Mouth pattern id (口).");
                AddUnit(p, "eyesOpen", "Eye opening 0..1 (0=closed, 1=fully open).");
                AddUnit(p, "mouthOpen", "Mouth opening 0..1. Also fixes the mouth (no lip animation).");
                JObject b = new JObject();
                b["type"] = "boolean";
                b["description"] = "Auto-blink. false = eyes held at eyesOpen (the panel's まばたき停止 " +
                    "toggle on).";
                p["blink"] = b;
                s["properties"] = p;
                return s;
            }
        }

        /// <summary>
        /// The minimum is only advertised in the schema. GetInt accepts any integer, and
        /// ResolveIndex is what rejects ids missing from the catalog.
        /// </summary>
        private static void AddInt(JObject props, string name, string desc)
        {
            JObject p = new JObject();
            p["type"] = "integer";
            p["minimum"] = 0;
            p["description"] = desc;
            props[name] = p;
        }

        /// <summary>
        /// GetUnit enforces the same inclusive 0..1 bounds when the call runs.
        /// </summary>
        private static void AddUnit(JObject props, string name, string desc)
        {
            JObject p = new JObject();
            p["type"] = "number";
            p["minimum"] = 0.0;
            p["maximum"] = 1.0;
            p["description"] = desc;
            props[name] = p;
        }

        public JObject Execute(JObject arguments)
        {
            // Null arguments become an empty object, so every field is absent and Apply changes
            // nothing and replies "No expression fields given.". It still requires a ChaControl
            // with a status block.
            JObject args = arguments ?? new JObject();
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync<JObject>(
                () => Apply(args),
                5000));
        }

        private static JObject Apply(JObject args)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.fileStatus == null)
            {
                throw new Exception("maker_set_expression: ChaFileStatus not accessible.");
            }

            int? eyebrow = GetInt(args, "eyebrowPtn");
            int? eyes = GetInt(args, "eyesPtn");
            int? mouth = GetInt(args, "mouthPtn");
            float? eyesOpen = GetUnit(args, "eyesOpen");
            float? mouthOpen = GetUnit(args, "mouthOpen");
            // Same rule as GetInt: an absent key or JSON null leaves auto-blink untouched, and any
            // other token goes through Value<bool>.
            bool? blink = args["blink"] != null && args["blink"].Type != JTokenType.Null
                ? (bool?)args["blink"].Value<bool>() : null;

            // Pattern ids map to indices in GetPatterns; an unknown id errors with the
            // valid ones instead of letting the game throw IndexOutOfRange mid-apply.
            int eyebrowIndex = ResolveIndex(eyebrow, "lstEyebrow", "eyebrowPtn");
            int eyesIndex = ResolveIndex(eyes, "lstEye", "eyesPtn");
            int mouthIndex = ResolveIndex(mouth, "lstMouth", "mouthPtn");

            // panelUpdated starts true and is ANDed with every TrySetWidget result, so a single
            // failed widget update is enough to produce the warning at the end. applied collects
            // "field=value" strings for the message.
            List<string> applied = new List<string>();
            bool panelUpdated = true;
            if (eyebrow.HasValue)
            {
                // The dropdown is set by catalog position (eyebrowIndex from ResolveIndex), while
                // the character is changed by the pattern id itself.
                panelUpdated &= MakerExpressionUi.TrySetWidget("ddEyebrowPtn", "value", eyebrowIndex);
                cc.ChangeEyebrowPtn(eyebrow.Value, true);
                applied.Add("eyebrowPtn=" + eyebrow.Value);
            }
            if (eyes.HasValue)
            {
                panelUpdated &= MakerExpressionUi.TrySetWidget("ddEyesPtn", "value", eyesIndex);
                cc.ChangeEyesPtn(eyes.Value, true);
                applied.Add("eyesPtn=" + eyes.Value);
            }
            if (blink.HasValue)
            {
                // The panel toggle is the stop-blink toggle, so it gets the inverse of blink:
                // blink:false turns tglBlink on.
                panelUpdated &= MakerExpressionUi.TrySetWidget("tglBlink", "isOn", !blink.Value);
                cc.ChangeEyesBlinkFlag(blink.Value);
                applied.Add("blink=" + blink.Value);
            }
            // blink:false alone still pins the eyes, at the current eyesOpenMax.
            if (eyesOpen.HasValue || (blink.HasValue && !blink.Value))
            {
                // With blink:false and no eyesOpen, the current eyesOpenMax is reapplied unchanged
                // (for example 0.4 stays 0.4). In that case the slider is not touched and nothing
                // is added to applied for it.
                float openMax = eyesOpen.HasValue ? eyesOpen.Value : cc.fileStatus.eyesOpenMax;
                if (eyesOpen.HasValue)
                {
                    panelUpdated &= MakerExpressionUi.TrySetWidget("sldEyesOpen", "value", openMax);
                }
                cc.ChangeEyesOpenMax(openMax);
                if (eyesOpen.HasValue)
                {
                    applied.Add("eyesOpen=" + openMax);
                }
            }
            if (mouth.HasValue)
            {
                panelUpdated &= MakerExpressionUi.TrySetWidget("ddMouthPtn", "value", mouthIndex);
                cc.ChangeMouthPtn(mouth.Value, true);
                applied.Add("mouthPtn=" + mouth.Value);
            }
            if (mouthOpen.HasValue)
            {
                panelUpdated &= MakerExpressionUi.TrySetWidget("sldMouthOpen", "value", mouthOpen.Value);
                // Any given mouthOpen sets mouthFixed to true. No input of this tool sets it back
                // to false, so omitting mouthOpen leaves the current flag as it is.
                cc.fileStatus.mouthFixed = true;
                cc.ChangeMouthOpenMax(mouthOpen.Value);
                applied.Add("mouthOpen=" + mouthOpen.Value);
            }

            // While a sample voice plays, mirror each applied field into the
            // custom screen's backup values as well.
            ChaCustom.CustomBase custom = Singleton<ChaCustom.CustomBase>.Instance;
            if (applied.Count > 0 && custom != null && custom.playSampleVoice)
            {
                if (eyebrow.HasValue) custom.backEyebrowPtn = eyebrow.Value;
                if (eyes.HasValue) custom.backEyesPtn = eyes.Value;
                if (blink.HasValue) custom.backBlink = blink.Value;
                // Only an explicit eyesOpen is mirrored. A lone blink:false pins the eyes at the
                // current opening but leaves backEyesOpen unchanged.
                if (eyesOpen.HasValue) custom.backEyesOpen = eyesOpen.Value;
                if (mouth.HasValue) custom.backMouthPtn = mouth.Value;
                if (mouthOpen.HasValue)
                {
                    custom.backMouthFix = true;
                    custom.backMouthOpen = mouthOpen.Value;
                }
            }

            // The Snapshot is taken without catalogs, so the reply shows the state read back from
            // fileStatus after the changes, under the same keys maker_get_expression uses.
            JObject result = MakerGetExpressionTool.Snapshot(cc, false);
            result["ok"] = true;
            result["message"] = applied.Count == 0
                ? "No expression fields given."
                : "Expression updated: " + string.Join(", ", applied.ToArray()) + ".";
            // The warning is added only when at least one field was applied and some widget update
            // returned false. The character itself has been changed either way.
            if (applied.Count > 0 && !panelUpdated)
            {
                result["warning"] = "Applied to the character, but the 表情 panel widgets could not be " +
                    "updated; the panel may show stale values until it is touched.";
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for an absent id. The callers use that value only under HasValue guards, so
        /// it never reaches a widget. It throws when the catalog is still empty, or when IndexOf
        /// does not find the id, naming the field and pointing to the catalog listing.
        /// </summary>
        private static int ResolveIndex(int? id, string catalog, string field)
        {
            if (!id.HasValue)
            {
                return -1;
            }
            List<MakerExpressionUi.Pattern> patterns = MakerExpressionUi.GetPatterns(catalog);
            if (patterns.Count == 0)
            {
                throw new Exception("maker_set_expression: " + field +
                    " pattern list is not available yet (Maker still loading?).");
            }
            int index = MakerExpressionUi.IndexOf(patterns, id.Value);
            if (index < 0)
            {
                throw new Exception("maker_set_expression: " + field + " " + id.Value +
                    " is not a known pattern id. List them with maker_get_expression includePatterns:true.");
            }
            return index;
        }

        private static int? GetInt(JObject args, string name)
        {
            JToken tok = args[name];
            // An absent key or JSON null returns null, meaning "leave this field alone"; any other
            // token is converted with Value<int>.
            return tok != null && tok.Type != JTokenType.Null ? (int?)tok.Value<int>() : null;
        }

        private static float? GetUnit(JObject args, string name)
        {
            JToken tok = args[name];
            if (tok == null || tok.Type == JTokenType.Null)
            {
                return null;
            }
            float value = tok.Value<float>();
            // The bounds are inclusive: 0 and 1 pass, while -0.1 or 1.5 throw with the field name
            // and value. Because all parsing precedes the first setter, such a throw leaves the
            // character untouched.
            if (value < 0f || value > 1f)
            {
                throw new Exception("maker_set_expression: " + name + " must be within 0..1 (got " + value + ").");
            }
            return value;
        }
    }
}
