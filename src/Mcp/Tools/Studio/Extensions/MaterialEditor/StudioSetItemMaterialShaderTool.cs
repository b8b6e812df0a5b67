/*
 * Exposes a tool that swaps the shader of a named material on a Studio item, chosen by object ID,
 * and then checks that the swap took effect. Execute validates and extracts the arguments on the
 * calling thread and hands Apply to KKMCPPlugin.RunOnMainThreadSync, where all Unity objects are
 * read and changed through ItemMaterialEditorBridge. Apply records the old shader name, requests
 * the new shader, looks the material up again and compares names. On a mismatch it removes the
 * shader record and throws. Otherwise it optionally sets the render queue and returns a JSON
 * summary, which Execute wraps as a single text content item.
 */
using System;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Studio editing tool: replace an OCIItem material's shader via MaterialEditor's scene
    /// controller (persisted with the scene). Optional renderQueue pins the queue after the swap
    /// because MaterialEditor always resets it to the new shader's default.
    /// </summary>
    internal class StudioSetItemMaterialShaderTool : ITool
    {
        /// <summary>
        /// Construction itself throws when MaterialEditor is unavailable, so an instance cannot be
        /// created without it.
        /// </summary>
        public StudioSetItemMaterialShaderTool()
        {
            ItemMaterialEditorBridge.EnsureAvailableOrThrow("studio_set_item_material_shader");
        }

        public string Name
        {
            get { return "studio_set_item_material_shader"; }
        }

        public string Description
        {
            get
            {
                return
                    "Replace the shader on a Studio item's (OCIItem) material via MaterialEditor's scene " +
                    "controller — persisted with the scene. shaderName must be registered with MaterialEditor " +
                    "(e.g. 'CloXray/Liquid' from a shader zipmod). Optional renderQueue pins the queue after the " +
                    "swap (ME resets it to the shader default). Fails if the material still has the old shader " +
                    "afterwards. Requires MaterialEditor and Studio mode.";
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
                properties["shaderName"] = new JObject { ["type"] = "string", ["description"] = "Shader name registered with MaterialEditor, e.g. 'CloXray/Liquid'." };
                // The 0–5000 bounds appear only in the schema; Execute converts the value without
                // checking them.
                properties["renderQueue"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 5000, ["description"] = "Optional render queue to set after the swap." };
                schema["properties"] = properties;
                schema["required"] = new JArray("objectId", "materialName", "shaderName");
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_set_item_material_shader: arguments required.");
            }
            if (arguments["objectId"] == null)
            {
                throw new Exception("studio_set_item_material_shader: objectId required.");
            }
            // Value<int>() converts the token, so a value that cannot be read as an integer throws
            // here.
            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"] != null ? arguments["materialName"].Value<string>() : null;
            string shaderName = arguments["shaderName"] != null ? arguments["shaderName"].Value<string>() : null;
            if (string.IsNullOrEmpty(materialName))
            {
                throw new Exception("studio_set_item_material_shader: materialName required.");
            }
            if (string.IsNullOrEmpty(shaderName))
            {
                throw new Exception("studio_set_item_material_shader: shaderName required.");
            }
            int? renderQueue = null;
            // An explicit JSON null is treated the same as an omitted renderQueue.
            if (arguments["renderQueue"] != null && arguments["renderQueue"].Type != JTokenType.Null)
            {
                renderQueue = arguments["renderQueue"].Value<int>();
            }

            // Unity objects are touched only inside Apply, which is run through
            // RunOnMainThreadSync rather than on the calling thread.
            JObject applied = KKMCPPlugin.RunOnMainThreadSync<JObject>(delegate
            {
                return Apply(objectId, materialName, shaderName, renderQueue);
            }, 10000);

            JObject textContent = new JObject();
            textContent["type"] = "text";
            // The summary is serialised without indentation and returned as the only text item in
            // the content array.
            textContent["text"] = applied.ToString(Newtonsoft.Json.Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(textContent);
            JObject result = new JObject();
            result["content"] = contentArray;
            return result;
        }

        private static JObject Apply(int objectId, string materialName, string shaderName, int? renderQueue)
        {
            GameObject go = ItemMaterialEditorBridge.ResolveItemGameObject(objectId, "studio_set_item_material_shader");
            Material material = ItemMaterialEditorBridge.FindMaterial(go, materialName, null);
            if (material == null)
            {
                throw new Exception("studio_set_item_material_shader: material '" + materialName +
                                    "' not found on objectId " + objectId + ".");
            }

            // Captured before the swap so the response can show both names; it is null when the
            // material has no shader.
            string beforeShader = material.shader != null ? material.shader.name : null;
            ItemMaterialEditorBridge.SetShader(objectId, material, shaderName, "studio_set_item_material_shader");

            // ME caches/replaces the material instance; re-resolve to verify + set the queue on the live one.
            Material after = ItemMaterialEditorBridge.FindMaterial(go, materialName, null) ?? material;
            string afterShader = after.shader != null ? after.shader.name : null;
            // Names are compared exactly, so a null afterShader also counts as a failed swap.
            if (afterShader != shaderName)
            {
                // MaterialEditor records the request before applying it. If the target shader was
                // missing, the material keeps its old shader and persistence must not revive that
                // failed swap on scene load.
                ItemMaterialEditorBridge.RemoveShaderRecord(objectId, after, "studio_set_item_material_shader");
                throw new Exception("studio_set_item_material_shader: shader is still '" + afterShader +
                                    "' after SetMaterialShader — '" + shaderName +
                                    "' is probably not registered with MaterialEditor (is its shader zipmod installed?).");
            }
            // Skipped when renderQueue was omitted, which leaves whatever queue the material has
            // after the shader swap.
            if (renderQueue.HasValue)
            {
                ItemMaterialEditorBridge.SetRenderQueue(objectId, after, renderQueue.Value, "studio_set_item_material_shader");
            }

            JObject outResult = new JObject();
            outResult["ok"] = true;
            outResult["objectId"] = objectId;
            outResult["materialName"] = materialName;
            outResult["shaderBefore"] = beforeShader;
            outResult["shaderAfter"] = afterShader;
            // Read after the optional SetRenderQueue, so it reports the queue in effect on the
            // re-resolved material, whether pinned or left as it was after the swap.
            outResult["renderQueue"] = after.renderQueue;
            return outResult;
        }
    }
}
