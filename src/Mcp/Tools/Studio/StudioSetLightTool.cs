/*
 * Updates the properties of a Studio light object, changing only the fields the caller supplies.
 * Execute parses the arguments into Params, whose Validate holds the color, minimum and range
 * rules. It then runs Apply through KKMCPPlugin.RunOnMainThreadSync. Apply finds the object in
 * Studio.Instance.dicObjectCtrl and requires it to be an OCILight. It then calls the matching
 * OCILight setter for each non-null field, in a fixed order: color, intensity, range, spot angle,
 * enable, shadow. Each change it makes is added to a summary string that becomes the tool result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Update <c>OCILight</c> state on a light object. Wraps the OCILight API
    /// (<c>SetColor</c>, <c>SetIntensity</c>, <c>SetRange</c>, <c>SetSpotAngle</c>,
    /// <c>SetEnable</c>, <c>SetShadow</c>). Only the fields supplied in <c>arguments</c> are
    /// changed; everything else stays at its current value.
    /// </summary>
    internal class StudioSetLightTool : ITool
    {
        public string Name { get { return "studio_set_light"; } }
        public string Description
        {
            get
            {
                return "Update properties on a Studio light. objectId must refer to an OCILight. " +
                       "All non-id fields are optional — omitted ones stay at their current value. " +
                       "color is [r,g,b,a] 0..1; range / spotAngle are only meaningful for the " +
                       "appropriate light type. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();

                JObject objId = new JObject();
                objId["type"] = "integer";
                objId["minimum"] = 0;
                objId["description"] = "dicKey of the OCILight target.";
                props["objectId"] = objId;

                // Color accepts three or four numbers. A missing fourth element gives alpha 1 in
                // Apply.
                JObject color = new JObject();
                color["type"] = "array";
                color["minItems"] = 3;
                color["maxItems"] = 4;
                JObject colorItem = new JObject();
                colorItem["type"] = "number";
                color["items"] = colorItem;
                color["description"] = "Light color [r,g,b,a] 0..1.";
                props["color"] = color;

                JObject intensity = new JObject();
                intensity["type"] = "number";
                intensity["minimum"] = 0d;
                intensity["description"] = "Light intensity (brightness multiplier).";
                props["intensity"] = intensity;

                JObject range = new JObject();
                range["type"] = "number";
                range["minimum"] = 0d;
                range["description"] = "Light range (point / spot lights only).";
                props["range"] = range;

                JObject spot = new JObject();
                spot["type"] = "number";
                spot["minimum"] = 0d;
                spot["maximum"] = 180d;
                spot["description"] = "Spot cone angle in degrees (spot lights only).";
                props["spotAngle"] = spot;

                JObject enable = new JObject();
                enable["type"] = "boolean";
                enable["description"] = "Enable / disable the light.";
                props["enable"] = enable;

                JObject shadow = new JObject();
                shadow["type"] = "boolean";
                shadow["description"] = "Cast shadows.";
                props["shadow"] = shadow;

                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("objectId");
                schema["required"] = req;
                return schema;
            }
        }

        /// <summary>
        /// ObjectId is marked Required.Always, so JSON without it fails during parsing. The other
        /// properties are nullable, and null means "leave as is".
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("color")]     public float[] Color { get; set; }
            [JsonProperty("intensity")] public float? Intensity { get; set; }
            [JsonProperty("range")]     public float? Range { get; set; }
            [JsonProperty("spotAngle")] public float? SpotAngle { get; set; }
            [JsonProperty("enable")]    public bool? Enable { get; set; }
            [JsonProperty("shadow")]    public bool? Shadow { get; set; }

            /// <summary>
            /// The checks are value limits only: intensity and range at least 0, spotAngle from 0
            /// to 180, and a Check.Color test on the color array. Whether a field suits the light's
            /// type is not checked.
            /// </summary>
            public void Validate(string tool)
            {
                Check.Color(tool, "color", Color);
                Check.AtLeast(tool, "intensity", Intensity, 0f);
                Check.AtLeast(tool, "range", Range, 0f);
                Check.InRange(tool, "spotAngle", SpotAngle, 0f, 180f);
            }
        }

        public JObject Execute(JObject arguments)
        {
            var a = Args.Parse<Params>(arguments, Name);

            string msg = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(a);
            }, 10000);

            return MakerContextLike.SuccessResult(msg);
        }

        private static string Apply(Params a)
        {
            if (global::Studio.Studio.Instance == null || global::Studio.Studio.Instance.dicObjectCtrl == null)
            {
                throw new Exception("Studio is not active.");
            }

            global::Studio.ObjectCtrlInfo info;
            // The lookup and the type check mirror the other Studio tools. An id that exists but
            // points at a character or item fails with its runtime type name.
            if (!global::Studio.Studio.Instance.dicObjectCtrl.TryGetValue(a.ObjectId, out info))
            {
                throw new Exception("studio_set_light: objectId " + a.ObjectId + " not found.");
            }

            global::Studio.OCILight light = info as global::Studio.OCILight;
            if (light == null)
            {
                throw new Exception("studio_set_light: objectId " + a.ObjectId + " is not an OCILight (type=" + info.GetType().Name + ").");
            }

            List<string> changed = new List<string>();
            if (a.Color != null)
            {
                float r = a.Color[0];
                float g = a.Color[1];
                float b = a.Color[2];
                // Example: color [1, 0.5, 0] becomes Color(1, 0.5, 0, 1). With four elements, the
                // fourth is used as alpha.
                float al = a.Color.Length >= 4 ? a.Color[3] : 1f;

                light.SetColor(new Color(r, g, b, al));
                // The summary lists only r, g and b, so an alpha change does not appear in the
                // message.
                changed.Add("color=[" + r.ToString("F2") + "," + g.ToString("F2") + "," + b.ToString("F2") + "]");
            }
            if (a.Intensity.HasValue)
            {
                light.SetIntensity(a.Intensity.Value, true);
                changed.Add("intensity=" + a.Intensity.Value);
            }
            if (a.Range.HasValue)
            {
                // Range and spot angle are passed to the light whatever its type. What they do on
                // a directional light depends on OCILight.
                light.SetRange(a.Range.Value, true);
                changed.Add("range=" + a.Range.Value);
            }
            if (a.SpotAngle.HasValue)
            {
                light.SetSpotAngle(a.SpotAngle.Value, true);
                changed.Add("spotAngle=" + a.SpotAngle.Value);
            }
            if (a.Enable.HasValue)
            {
                light.SetEnable(a.Enable.Value, true);
                changed.Add("enable=" + a.Enable.Value);
            }
            if (a.Shadow.HasValue)
            {
                light.SetShadow(a.Shadow.Value, true);
                changed.Add("shadow=" + a.Shadow.Value);
            }

            // If every optional field is absent, the tool succeeds without calling any setter and
            // says that nothing changed.
            if (changed.Count == 0)
            {
                return "No light fields changed for objectId=" + a.ObjectId + ".";
            }
            return "Light objectId=" + a.ObjectId + " updated: " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
