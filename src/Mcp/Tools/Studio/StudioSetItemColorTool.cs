/*
 * Recolors one Studio item from a typed parameter object. Execute turns the raw arguments into
 * Params through Args.Parse, then hands Apply to KKMCPPlugin.RunOnMainThreadSync and wraps the
 * returned summary. Params and ColorSlot provide Validate methods that check slots, colors and the
 * 0..1 scalars through Check. Apply requires the id to name an OCIItem and sends each color slot
 * to OCIItem.SetColor. It writes the optional scalars and colors onto the item's itemInfo, and
 * ToColor converts the float arrays to Unity Color.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Description placeholder.
    /// </summary>
    internal class StudioSetItemColorTool : ITool
    {
        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Name { get { return "studio_set_item_color"; } }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Description
        {
            get
            {
                return "Recolor a Studio item. objectId must refer to an OCIItem. " +
                       "colors is an array of {slot, color:[r,g,b,a]} — each slot applied via OCIItem.SetColor. " +
                       "alpha / lineColor / lineWidth / emissionColor / emissionPower are optional scalars stored on OIItemInfo. " +
                       "Requires Studio mode.";
            }
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIItem target."
                };
                // Apply processes entries in array order, so a slot listed twice ends up with the
                // later color.
                props["colors"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Array of {slot:int ≥0, color:[r,g,b,a] 0..1}.",
                    ["items"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject
                        {
                            ["slot"] = new JObject { ["type"] = "integer", ["minimum"] = 0 },
                            ["color"] = ColorSchema()
                        },
                        ["required"] = new JArray { "slot", "color" }
                    }
                };
                props["alpha"] = UnitFloat("Overall alpha 0..1.");
                props["lineColor"] = ColorSchema("Outline (line) color [r,g,b,a] 0..1.");
                props["lineWidth"] = UnitFloat("Outline width 0..1.");
                props["emissionColor"] = ColorSchema("Emission (self-illum) color [r,g,b,a] 0..1.");
                props["emissionPower"] = UnitFloat("Emission intensity 0..1.");

                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        /// <summary>
        /// Shared by colors[].color, lineColor and emissionColor: three or four numbers, where the
        /// optional fourth is alpha and ToColor defaults it to 1.
        /// </summary>
        private static JObject ColorSchema(string desc = null)
        {
            var s = new JObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 4,
                ["items"] = new JObject { ["type"] = "number" }
            };
            if (desc != null) s["description"] = desc;
            return s;
        }

        private static JObject UnitFloat(string desc)
        {
            return new JObject { ["type"] = "number", ["minimum"] = 0.0, ["maximum"] = 1.0, ["description"] = desc };
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            // Parsing runs on the calling thread, before Apply is scheduled; Name is passed along
            // with the arguments.
            var p = Args.Parse<Params>(arguments, Name);
            string message = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(p),
                10000
            );
            return MakerContextLike.SuccessResult(message);
        }

        // ---------- Typed Params ----------

        private sealed class ColorSlot : IValidatable
        {
            /// <summary>
            /// With Required.Always, Json.NET rejects an entry that lacks slot or color during
            /// deserialization.
            /// </summary>
            [JsonProperty("slot", Required = Required.Always)] public int Slot { get; set; }
            [JsonProperty("color", Required = Required.Always)] public float[] Color { get; set; }

            public void Validate(string tool)
            {
                Check.Min(tool, "colors[].slot", Slot, 0);
                Check.Color(tool, "colors[].color", Color);
            }
        }

        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("colors")] public ColorSlot[] Colors { get; set; }
            /// <summary>
            /// A null nullable float or a null array means "not supplied", and Apply writes only
            /// the fields that are non-null.
            /// </summary>
            [JsonProperty("alpha")] public float? Alpha { get; set; }
            [JsonProperty("lineColor")] public float[] LineColor { get; set; }
            [JsonProperty("lineWidth")] public float? LineWidth { get; set; }
            [JsonProperty("emissionColor")] public float[] EmissionColor { get; set; }
            [JsonProperty("emissionPower")] public float? EmissionPower { get; set; }

            public void Validate(string tool)
            {
                // Each non-null slot validates itself; after that the top-level scalars and colors
                // are checked against the same 0..1 range that the schema advertises.
                if (Colors != null)
                {
                    for (int i = 0; i < Colors.Length; i++)
                        if (Colors[i] != null) Colors[i].Validate(tool);
                }
                Check.InRange(tool, "alpha", Alpha, 0f, 1f);
                Check.Color(tool, "lineColor", LineColor);
                Check.InRange(tool, "lineWidth", LineWidth, 0f, 1f);
                Check.Color(tool, "emissionColor", EmissionColor);
                Check.InRange(tool, "emissionPower", EmissionPower, 0f, 1f);
            }
        }

        private static string Apply(Params a)
        {
            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            ObjectCtrlInfo info;
            if (!studio.dicObjectCtrl.TryGetValue(a.ObjectId, out info))
                throw new Exception("studio_set_item_color: objectId " + a.ObjectId + " not found.");

            OCIItem item = info as OCIItem;
            if (item == null)
                throw new Exception("studio_set_item_color: objectId " + a.ObjectId + " is not an OCIItem.");

            var itemInfo = item.itemInfo;
            var applied = new List<string>();

            // An empty colors array is treated like an absent one and adds nothing to the summary.
            if (a.Colors != null && a.Colors.Length > 0)
            {
                for (int i = 0; i < a.Colors.Length; i++)
                {
                    // SetColor takes the color first and the slot second, the reverse of the order
                    // in the JSON entry.
                    item.SetColor(ToColor(a.Colors[i].Color), a.Colors[i].Slot);
                }
                applied.Add(a.Colors.Length + " color slot(s)");
            }

            // When itemInfo is null, the scalar and color fields below are skipped and left out of
            // the summary, while the color slots above have already been applied.
            if (itemInfo != null)
            {
                if (a.Alpha.HasValue) { itemInfo.alpha = a.Alpha.Value; applied.Add("alpha=" + a.Alpha.Value); }
                if (a.LineColor != null) { itemInfo.lineColor = ToColor(a.LineColor); applied.Add("lineColor"); }
                if (a.LineWidth.HasValue) { itemInfo.lineWidth = a.LineWidth.Value; applied.Add("lineWidth=" + a.LineWidth.Value); }
                if (a.EmissionColor != null) { itemInfo.emissionColor = ToColor(a.EmissionColor); applied.Add("emissionColor"); }
                if (a.EmissionPower.HasValue) { itemInfo.emissionPower = a.EmissionPower.Value; applied.Add("emissionPower=" + a.EmissionPower.Value); }
            }

            // For example, {objectId:3, colors:[two entries], alpha:0.5} yields "Item objectId=3
            // updated: 2 color slot(s), alpha=0.5.".
            if (applied.Count == 0)
                return "No item color fields changed for objectId=" + a.ObjectId + ".";

            return "Item objectId=" + a.ObjectId + " updated: " + string.Join(", ", applied.ToArray()) + ".";
        }

        /// <summary>
        /// A three-element array gets alpha 1, so [1, 0.5, 0] becomes Color(1, 0.5, 0, 1); elements
        /// after the fourth are ignored.
        /// </summary>
        private static Color ToColor(float[] c)
        {
            float a = c.Length >= 4 ? c[3] : 1f;
            return new Color(c[0], c[1], c[2], a);
        }
    }
}
