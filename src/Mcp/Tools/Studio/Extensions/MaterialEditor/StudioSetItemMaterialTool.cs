/*
 * Exposes a tool that sets one float or color property on a named material of a Studio item and
 * reports the value before and after the change. Execute validates the arguments, strips one
 * leading underscore from the property name, and picks float or color from the JSON type of value,
 * so exactly one of floatValue and colorValue is set. Apply then runs through
 * KKMCPPlugin.RunOnMainThreadSync. It finds the material, confirms that the shader has the
 * underscore-prefixed property, and passes the unprefixed name to ItemMaterialEditorBridge. The
 * result is returned as compact JSON inside a single text content item.
 */
using System;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Studio editing tool: set a float or color property on an OCIItem's material via
    /// MaterialEditor's scene controller. MaterialEditor's undo-recorded setters persist the
    /// edit to the scene (Studio's normal undo then also works on it).
    /// </summary>
    internal class StudioSetItemMaterialTool : ITool
    {
        /// <summary>
        /// Construction itself throws when MaterialEditor is unavailable, so an instance cannot be
        /// created without it.
        /// </summary>
        public StudioSetItemMaterialTool()
        {
            ItemMaterialEditorBridge.EnsureAvailableOrThrow("studio_set_item_material");
        }

        public string Name
        {
            get { return "studio_set_item_material"; }
        }

        public string Description
        {
            get
            {
                return
                    "Set a float or color property on a Studio item's (OCIItem) material via " +
                    "MaterialEditor's scene controller — the edit is recorded and survives scene save/reload. " +
                    "value: number => float property; [r,g,b] or [r,g,b,a] (0-1) => color property. " +
                    "propertyName may be given with or without the leading underscore (e.g. 'FillAmount'). " +
                    "Get names from studio_list_item_materials. Requires MaterialEditor and Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject properties = new JObject();
                properties["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIItem target." };
                properties["materialName"] = new JObject { ["type"] = "string", ["description"] = "Material name (from studio_list_item_materials)." };
                properties["propertyName"] = new JObject { ["type"] = "string", ["description"] = "Shader property name, e.g. 'FillAmount' or '_Color'." };
                properties["value"] = new JObject { ["description"] = "Number for a float property, or [r,g,b] / [r,g,b,a] (0-1) for a color property." };
                schema["properties"] = properties;
                schema["required"] = new JArray("objectId", "materialName", "propertyName", "value");
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_set_item_material: arguments required.");
            }

            if (arguments["objectId"] == null)
            {
                throw new Exception("studio_set_item_material: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            string materialName = arguments["materialName"] != null ? arguments["materialName"].Value<string>() : null;
            string propertyName = arguments["propertyName"] != null ? arguments["propertyName"].Value<string>() : null;

            if (string.IsNullOrEmpty(materialName))
            {
                throw new Exception("studio_set_item_material: materialName required.");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new Exception("studio_set_item_material: propertyName required.");
            }
            // After this step, 'FillAmount' and '_FillAmount' both become 'FillAmount'; Apply adds
            // the underscore back for Unity's own property lookups.
            propertyName = ItemMaterialEditorBridge.NormaliseProperty(propertyName);

            JToken valueToken = arguments["value"];
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                throw new Exception("studio_set_item_material: value required.");
            }

            float? floatValue = null;
            Color? colorValue = null;
            // Integer tokens also count as floats, so 5 sets 5.0. Strings, booleans and objects
            // fall through to the final else and are rejected.
            if (valueToken.Type == JTokenType.Integer || valueToken.Type == JTokenType.Float)
            {
                floatValue = valueToken.Value<float>();
            }
            else if (valueToken.Type == JTokenType.Array)
            {
                JArray arr = (JArray)valueToken;
                // Example: [1, 0.5, 0] gives Color(1, 0.5, 0, 1), with alpha defaulting to 1.
                // Components are not clamped to 0–1 here.
                if (arr.Count != 3 && arr.Count != 4)
                {
                    throw new Exception("studio_set_item_material: color value must be [r,g,b] or [r,g,b,a].");
                }
                colorValue = new Color(
                    arr[0].Value<float>(),
                    arr[1].Value<float>(),
                    arr[2].Value<float>(),
                    arr.Count == 4 ? arr[3].Value<float>() : 1f);
            }
            else
            {
                throw new Exception("studio_set_item_material: value must be a number or a 3/4-element array.");
            }

            // Exactly one of floatValue and colorValue is non-null at this point, since every
            // other path has thrown.
            JObject applied = KKMCPPlugin.RunOnMainThreadSync<JObject>(delegate
            {
                return Apply(objectId, materialName, propertyName, floatValue, colorValue);
            }, 10000);

            JObject textContent = new JObject();
            textContent["type"] = "text";
            textContent["text"] = applied.ToString(Newtonsoft.Json.Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(textContent);
            JObject result = new JObject();
            result["content"] = contentArray;
            return result;
        }

        private static JObject Apply(int objectId, string materialName, string propertyName, float? floatValue, Color? colorValue)
        {
            GameObject go = ItemMaterialEditorBridge.ResolveItemGameObject(objectId, "studio_set_item_material");
            Material material = ItemMaterialEditorBridge.FindMaterial(go, materialName, null);
            if (material == null)
            {
                throw new Exception("studio_set_item_material: material '" + materialName +
                                    "' not found on objectId " + objectId + ".");
            }

            // Example: a propertyName of 'FillAmount' is checked and read as '_FillAmount'.
            string shaderPrefixed = "_" + propertyName;
            // Checking first means a missing property fails with an error that names the shader,
            // before any value is read or set.
            if (!material.HasProperty(shaderPrefixed))
            {
                throw new Exception("studio_set_item_material: material '" + materialName +
                                    "' (shader '" + (material.shader != null ? material.shader.name : "?") +
                                    "') has no property '" + shaderPrefixed + "'.");
            }

            JObject outResult = new JObject();
            outResult["ok"] = true;
            outResult["objectId"] = objectId;
            outResult["materialName"] = materialName;
            outResult["propertyName"] = propertyName;

            if (floatValue.HasValue)
            {
                // The before and after values are both read from the material reference found
                // above, one on each side of the bridge call.
                outResult["before"] = material.GetFloat(shaderPrefixed);
                ItemMaterialEditorBridge.SetFloat(objectId, material, propertyName, floatValue.Value, "studio_set_item_material");
                outResult["after"] = material.GetFloat(shaderPrefixed);
            }
            else
            {
                // This branch relies on colorValue being set, which Execute guarantees whenever
                // floatValue is null.
                Color before = material.GetColor(shaderPrefixed);
                // Colors are always reported as four-element [r, g, b, a] arrays, even when the
                // input had only three components.
                outResult["before"] = new JArray(before.r, before.g, before.b, before.a);
                ItemMaterialEditorBridge.SetColor(objectId, material, propertyName, colorValue.Value, "studio_set_item_material");
                Color after = material.GetColor(shaderPrefixed);
                outResult["after"] = new JArray(after.r, after.g, after.b, after.a);
            }

            return outResult;
        }
    }
}
