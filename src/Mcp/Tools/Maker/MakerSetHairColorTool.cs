/*
 * Sets hair colors on one Maker hair slot or on every slot. Execute parses the base color, the
 * optional gradient start and end colors, and an optional hairPartIndex, then passes them to Apply
 * through KKMCPPlugin.RunOnMainThreadSync. Apply writes into ChaFileHair.parts over a half-open
 * slot range and calls ChangeSettingHairColor per slot with flags for the colors it set. It then
 * refreshes either that slot's UI or the UI for all hair slots.
 */
using System;
using KKMCP.Mcp;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_set_hair_color — sets baseColor, and optionally the gradient
    /// start / end colors, for one hair slot or for all of them.
    /// </summary>
    internal class MakerSetHairColorTool : ITool
    {
        public string Name { get { return "maker_set_hair_color"; } }

        public string Description
        {
            get
            {
                return
                    "Set hair colors on one hair slot or all slots. " +
                    "'color' sets baseColor; 'startColor' and 'endColor' override the " +
                    "gradient endpoints when provided. If hairPartIndex is omitted, " +
                    "the update is applied to all 4 hair slots. Colors are [r,g,b,a] 0..1. " +
                    "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var properties = new JObject();
                // The schema caps the slot at 3, but Apply checks it against the actual parts
                // array length.
                properties["hairPartIndex"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 3,
                    ["description"] = "Optional hair slot: 0=back, 1=front, 2=side, 3=extension. Omit to apply to all slots."
                };
                AddColor(properties, "color", "baseColor as [r,g,b,a] 0..1. Required.");
                AddColor(properties, "startColor", "Optional gradient start color [r,g,b,a] 0..1.");
                AddColor(properties, "endColor", "Optional gradient end color [r,g,b,a] 0..1.");

                var required = new JArray();
                required.Add("color");

                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["required"] = required,
                };
            }
        }

        private static void AddColor(JObject props, string name, string desc)
        {
            var obj = new JObject();
            obj["type"] = "array";
            obj["minItems"] = 3;
            obj["maxItems"] = 4;
            var items = new JObject();
            items["type"] = "number";
            obj["items"] = items;
            obj["description"] = desc;
            props[name] = obj;
        }

        public JObject Execute(JObject arguments)
        {
            // Arguments are parsed on the calling thread; the character is
            // only touched on the main thread.
            var src = arguments != null ? arguments["color"] as JArray : null;
            // Only color is mandatory. A missing value, or one that is not a JSON array, stops the
            // call before any main-thread work.
            if (src == null) throw new Exception("maker_set_hair_color: color required.");
            UnityEngine.Color baseColor = MakerContext.JArrayToColor(src);

            UnityEngine.Color? startColor = null;
            // Unlike color, a startColor or endColor that is not a JSON array, including null,
            // does not throw. That gradient color is simply left unset.
            var startSrc = arguments["startColor"] as JArray;
            if (startSrc != null) startColor = MakerContext.JArrayToColor(startSrc);
            UnityEngine.Color? endColor = null;
            var endSrc = arguments["endColor"] as JArray;
            if (endSrc != null) endColor = MakerContext.JArrayToColor(endSrc);

            // A null slot means every hair slot. An explicit JSON null behaves the same as leaving
            // the key out.
            int? slot = null;
            if (arguments["hairPartIndex"] != null &&
                arguments["hairPartIndex"].Type != JTokenType.Null)
                slot = arguments["hairPartIndex"].Value<int>();

            string msg = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(slot, baseColor, startColor, endColor), 5000);

            return MakerContext.SuccessResult(msg);
        }

        private static string Apply(int? slot, UnityEngine.Color baseColor,
            UnityEngine.Color? startColor, UnityEngine.Color? endColor)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            ChaFileHair fh = cc.fileHair;
            if (fh == null || fh.parts == null)
                throw new Exception("maker_set_hair_color: hair data not accessible.");

            // The range [from, to) is half-open. Slot 2 gives from 2 and to 3, and no slot with a
            // four-element parts array gives from 0 and to 4.
            int from, to;
            if (slot.HasValue)
            {
                if (slot.Value < 0 || slot.Value >= fh.parts.Length)
                    throw new Exception("maker_set_hair_color: hairPartIndex " + slot.Value +
                        " out of range (0.." + (fh.parts.Length - 1) + ").");
                from = slot.Value;
                to = slot.Value + 1;
            }
            else
            {
                from = 0;
                to = fh.parts.Length;
            }

            for (int i = from; i < to; i++)
            {
                ChaFileHair.PartsInfo p = fh.parts[i];
                // Null slot entries are skipped without an error and without a commit call.
                if (p == null) continue;
                p.baseColor = baseColor;
                if (startColor.HasValue) p.startColor = startColor.Value;
                if (endColor.HasValue) p.endColor = endColor.Value;

                // The base-color flag is always true because baseColor is always written. The
                // start and end flags are true only when those colors were supplied.
                MakerContext.ChangeSettingHairColor(cc, i,
                    true, startColor.HasValue, endColor.HasValue);
            }

            // A single-slot update refreshes only that slot's UI. An all-slots update refreshes
            // every hair slot's UI.
            if (slot.HasValue) MakerContext.RefreshHairSlotUI(slot.Value);
            else MakerContext.RefreshAllHairUI();

            // The count is the width of the slot range, so it is 1 for a given hairPartIndex and
            // parts.Length otherwise.
            int applied = to - from;
            return "Hair color applied to " + applied + " slot(s).";
        }
    }
}
