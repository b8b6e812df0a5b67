/*
 * Sets one colour or one float shader property on a material of a Studio character through
 * MaterialEditor. Execute checks the arguments, normalises the property name, requires exactly one
 * of color and floatValue, and builds the value as a nullable Color or float before dispatching to
 * the main thread. Apply resolves the character, confirms the material is present, then calls
 * SetColor or SetFloat according to which nullable holds a value and reports what it wrote.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Set an RGBA colour or a scalar float on a shader property of an OCIChar's material
    /// via MaterialEditor. Discover (materialName, propertyName) with studio_list_chara_materials.
    /// </summary>
    internal class StudioSetCharaMaterialTool : ITool
    {
        /// <summary>
        /// The availability check runs when the tool is constructed, so anything it throws surfaces
        /// then rather than on each call.
        /// </summary>
        public StudioSetCharaMaterialTool()
        {
            MaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_set_chara_material";

        public string Description =>
            "Set one shader property on an OCIChar's material via MaterialEditor. Specify exactly " +
            "one of `color` ([r,g,b] or [r,g,b,a], 0-1) or `floatValue`. Every renderer of the " +
            "character carrying the material is written. Use studio_list_chara_materials first to " +
            "discover materialName / propertyName. Requires MaterialEditor and Studio mode.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["materialName"] = new JObject { ["type"] = "string", ["description"] = "Target material name (from studio_list_chara_materials)." },
                ["propertyName"] = new JObject { ["type"] = "string", ["description"] = "Shader property name (e.g. '_Color', '_NormalMapScale'). Underscore optional." },
                ["color"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = new JObject { ["type"] = "number" },
                    ["minItems"] = 3,
                    ["maxItems"] = 4,
                    ["description"] = "RGBA 0..1 (alpha defaults to 1). Mutually exclusive with `floatValue`."
                },
                ["floatValue"] = new JObject { ["type"] = "number", ["description"] = "Scalar value for float properties. Mutually exclusive with `color`." }
            },
            ["required"] = new JArray { "objectId", "materialName", "propertyName" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_set_chara_material: arguments required.");
            // An explicit JSON null for objectId is rejected the same way as a missing key.
            if (arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_set_chara_material: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"] != null ? arguments["materialName"].Value<string>() : null;
            string propertyName = arguments["propertyName"] != null ? arguments["propertyName"].Value<string>() : null;
            if (string.IsNullOrEmpty(materialName))
                throw new Exception("studio_set_chara_material: materialName required.");
            if (string.IsNullOrEmpty(propertyName))
                throw new Exception("studio_set_chara_material: propertyName required.");
            propertyName = MaterialEditorReflection.NormaliseProperty(propertyName);

            bool hasColor = arguments["color"] != null && arguments["color"].Type != JTokenType.Null;
            // A JSON null counts as not supplied, so {"color": null, "floatValue": 0.5} is a valid
            // float call.
            bool hasFloat = arguments["floatValue"] != null && arguments["floatValue"].Type != JTokenType.Null;
            // One comparison rejects both cases: both supplied, or neither.
            if (hasColor == hasFloat)
                throw new Exception("studio_set_chara_material: exactly one of `color` or `floatValue` must be supplied.");

            Color? color = null;
            float? floatValue = null;
            if (hasColor)
            {
                JArray arr = arguments["color"] as JArray;
                // The schema's 3 to 4 item limit is checked again here because the schema does not
                // enforce it; a non-array value also fails this check.
                if (arr == null || (arr.Count != 3 && arr.Count != 4))
                    throw new Exception("studio_set_chara_material: color must be [r,g,b] or [r,g,b,a].");
                // With three items alpha defaults to 1, so [1,0,0] becomes (1,0,0,1). Components
                // are not clamped, so values outside 0..1 pass through unchanged.
                color = new Color(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(),
                    arr.Count == 4 ? arr[3].Value<float>() : 1f);
            }
            else
            {
                // Reached only when hasColor is false, and by then hasFloat is true, so the token
                // is known to be present and not null.
                floatValue = arguments["floatValue"].Value<float>();
            }

            // All parsing finishes before this point, so malformed input fails without touching
            // the scene.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, materialName, propertyName, color, floatValue),
                10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, string materialName, string propertyName, Color? color, float? floatValue)
        {
            var go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_set_chara_material");
            // Checked first so an unknown material gets an error naming the objectId rather than
            // the generic setter failure below.
            if (MaterialEditorReflection.ResolveMaterialHosts(go, materialName).Count == 0)
                throw new Exception($"studio_set_chara_material: material '{materialName}' not found on objectId={objectId}.");

            // Exactly one of color and floatValue holds a value, so when color is empty
            // floatValue.Value below is always set.
            if (color.HasValue)
            {
                Color c = color.Value;
                if (!MaterialEditorReflection.SetColor(go, materialName, propertyName, c))
                    throw new Exception("studio_set_chara_material: SetColor returned false (property not found on the material?).");
                // The F2 format rounds each component to two decimals, so (1,0,0,1) is reported as
                // [1.00,0.00,0.00,1.00].
                return $"SetColor({materialName}, {propertyName}, [{c.r:F2},{c.g:F2},{c.b:F2},{c.a:F2}]) on objectId={objectId}.";
            }

            if (!MaterialEditorReflection.SetFloat(go, materialName, propertyName, floatValue.Value))
                throw new Exception("studio_set_chara_material: SetFloat returned false (property not found on the material?).");
            // The float is printed with default formatting, unlike the colour branch.
            return $"SetFloat({materialName}, {propertyName}, {floatValue.Value}) on objectId={objectId}.";
        }
    }
}
