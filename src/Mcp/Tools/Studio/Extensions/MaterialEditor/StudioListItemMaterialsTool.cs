/*
 * Describes a Studio item's renderers and materials as compact JSON, with optional current values
 * of the shader properties MaterialEditor has registered. Construction checks that MaterialEditor
 * is available, and Execute parses objectId, an optional name filter and an optional
 * includeProperties flag that defaults to true. Build runs on the main thread: it walks every
 * renderer under the item, keeps the materials whose name passes the filter and groups them per
 * renderer. For each kept material, DescribeProperties reads the registered property values. The
 * resulting JSON is serialized onto one line and returned as a single text content block.
 */
using System;
using BepInEx;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Inspection tool: describes the Renderers and materials of a Studio
    /// OCIItem, including current values of every property MaterialEditor has
    /// registered for the material's shader. The property catalog is what
    /// studio_set_item_material accepts; the per-property current value lets an
    /// LLM read back e.g. the colour of a furniture's seat cushion before
    /// deciding to retint it. Requires KK_MaterialEditor.dll.
    /// </summary>
    internal class StudioListItemMaterialsTool : ITool
    {
        public StudioListItemMaterialsTool()
        {
            // Fail fast when MaterialEditor is absent so the tool is skipped
            // from tools/list instead of throwing on every call.
            ItemMaterialEditorBridge.EnsureAvailableOrThrow("studio_list_item_materials");
        }

        public string Name { get { return "studio_list_item_materials"; } }

        public string Description
        {
            get
            {
                return "List Renderers and materials of a Studio item (OCIItem): material name, shader, renderQueue and, unless includeProperties=false, the current value of each property MaterialEditor has registered for the shader (names without the leading underscore, with type / range / category). Use it to find materialName / propertyName for studio_set_item_material and to confirm studio_set_item_material_shader. Requires MaterialEditor and Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject {
                        { "objectId", new JObject { { "type", "integer" }, { "minimum", 0 }, { "description", "dicKey of the OCIItem target." } } },
                        { "nameFilter", new JObject { { "type", "string" }, { "description", "Optional case-insensitive substring filter on material name." } } },
                        { "includeProperties", new JObject { { "type", "boolean" }, { "description", "Include registered shader property values. Defaults to true." } } }
                    } },
                    { "required", new JArray { "objectId" } }
                };
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing objectId and an explicit JSON null are both treated as absent.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_list_item_materials: objectId required.");
            }

            int objectId = arguments["objectId"].Value<int>();

            string nameFilter = null;
            if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
            {
                string raw = arguments["nameFilter"].Value<string>();
                if (!string.IsNullOrEmpty(raw))
                {
                    // The filter is lowercased once with the invariant culture; each material name
                    // is lowercased the same way before the substring test, so "Seat" matches
                    // "chair_seat_mat".
                    nameFilter = raw.ToLowerInvariant();
                }
            }

            // includeProperties only overrides the default when it is present and not null.
            bool includeProps = true;
            if (arguments["includeProperties"] != null && arguments["includeProperties"].Type != JTokenType.Null)
            {
                includeProps = arguments["includeProperties"].Value<bool>();
            }

            // Build reads GameObjects and materials, so it runs through the main-thread helper;
            // its JObject comes back directly.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() => Build(objectId, nameFilter, includeProps), 15000);

            // The payload is serialized with Formatting.None into one text block and wrapped in a
            // content array, the shape of an MCP tool result.
            JObject textBlock = new JObject
            {
                { "type", "text" },
                { "text", payload.ToString(Formatting.None) }
            };
            JArray content = new JArray { textBlock };
            return new JObject { { "content", content } };
        }

        private static JObject Build(int objectId, string nameFilter, bool includeProps)
        {
            GameObject go = ItemMaterialEditorBridge.ResolveItemGameObject(objectId, "studio_list_item_materials");
            // Inactive renderers are included, so hidden parts of the item still appear, each with
            // its enabled flag.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);

            JArray rendererArr = new JArray();
            // This counts only materials that passed the filter, summed over all renderers.
            int returnedMaterials = 0;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                JArray matArr = new JArray();

                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null) continue;

                    // The filter is applied to the formatted name, the same string reported as
                    // "material".
                    string matName = ItemMaterialEditorBridge.FormatName(mat.name);
                    if (nameFilter != null && matName.ToLowerInvariant().IndexOf(nameFilter) < 0)
                    {
                        continue;
                    }

                    JObject matObj = new JObject();
                    matObj["material"] = matName;

                    string shaderName = mat.shader != null ? mat.shader.name : null;
                    matObj["shader"] = shaderName;
                    matObj["renderQueue"] = mat.renderQueue;

                    if (includeProps)
                    {
                        // The catalog is looked up by the shader name, which is null when the
                        // material has no shader.
                        JArray propsArr = DescribeProperties(mat, shaderName);
                        matObj["properties"] = propsArr;
                        // An empty array gets a note next to it, so the caller sees why no values
                        // are listed.
                        if (propsArr.Count == 0)
                        {
                            matObj["note"] = "No MaterialEditor property catalog for this shader (not registered with ME).";
                        }
                    }

                    matArr.Add(matObj);
                    returnedMaterials++;
                }

                // Renderers left with no materials after filtering are omitted from the output.
                if (matArr.Count == 0) continue;

                JObject rendObj = new JObject();
                rendObj["renderer"] = ItemMaterialEditorBridge.FormatName(r.name);
                rendObj["rendererType"] = r.GetType().Name;
                rendObj["enabled"] = r.enabled;
                rendObj["materials"] = matArr;
                rendererArr.Add(rendObj);
            }

            JObject root = new JObject();
            root["objectId"] = objectId;
            root["itemObject"] = go.name;
            // totalRenderers counts every renderer found, including the ones skipped or filtered
            // out, so it can exceed the number of renderer entries.
            root["totalRenderers"] = renderers.Length;
            root["returnedMaterials"] = returnedMaterials;
            if (nameFilter != null)
            {
                root["nameFilter"] = nameFilter;
            }
            root["renderers"] = rendererArr;
            return root;
        }

        /// <summary>
        /// Reads the current value of every MaterialEditor-registered property
        /// on the material. Properties the catalog mentions but the material
        /// does not actually carry are skipped silently.
        /// </summary>
        private static JArray DescribeProperties(Material m, string shaderName)
        {
            JArray arr = new JArray();

            // Catalog names have no leading underscore, so each one gets "_" prepended before
            // Unity is queried, for example "Color" becomes "_Color".
            ItemMaterialEditorBridge.PropertyInfoLite[] props = ItemMaterialEditorBridge.RegisteredProperties(shaderName).ToArray();

            for (int i = 0; i < props.Length; i++)
            {
                ItemMaterialEditorBridge.PropertyInfoLite p = props[i];
                string unityName = "_" + p.Name;
                if (!m.HasProperty(unityName)) continue;

                JObject item = new JObject();
                item["name"] = p.Name;
                item["type"] = p.Type;

                // A failing read records the exception message on that entry only, and the other
                // properties are still described.
                try
                {
                    // Types other than Float, Color and Texture keep only name, type and any range
                    // or category, with no value field.
                    switch (p.Type)
                    {
                        case "Float":
                            item["value"] = Round(m.GetFloat(unityName));
                            break;
                        case "Color":
                            Color c = m.GetColor(unityName);
                            item["value"] = new JArray(Round(c.r), Round(c.g), Round(c.b), Round(c.a));
                            break;
                        case "Texture":
                            Texture tex = m.GetTexture(unityName);
                            // Only the texture's name is reported, or null when nothing is bound.
                            item["value"] = tex != null ? tex.name : null;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    item["error"] = ex.Message;
                }

                // min, max and category appear only when the catalog supplies them.
                if (p.Min.HasValue) item["min"] = p.Min.Value;
                if (p.Max.HasValue) item["max"] = p.Max.Value;
                if (!string.IsNullOrEmpty(p.Category)) item["category"] = p.Category;

                arr.Add(item);
            }

            return arr;
        }

        private static float Round(float v)
        {
            // Values are rounded to five decimal places to keep the JSON short, so 0.123456789
            // becomes 0.12346.
            return (float)Math.Round(v, 5);
        }
    }
}
