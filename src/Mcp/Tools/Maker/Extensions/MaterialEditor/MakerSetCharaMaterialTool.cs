/*
 * Writes one colour or one float to a shader property of a named material on the current Maker
 * character through MaterialEditor. Execute checks that exactly one of color and floatValue is
 * present, converts it into a nullable Color or float, and runs Apply on the main thread with a
 * 10000 ms timeout. Apply calls SetColor or SetFloat on MakerMaterialEditorReflection, depending
 * on which nullable holds a value. It turns a false return into an exception with an origin-aware
 * message and builds a summary string.
 */
using System;
using BepInEx;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Set an RGBA colour or scalar float on a shader property of one of the active
    /// Maker character's materials, via MaterialEditor.
    /// Discover valid (materialName, propertyName) pairs first via
    /// maker_list_chara_materials.
    /// </summary>
    internal class MakerSetCharaMaterialTool : ITool
    {
        /// <summary>
        /// The MaterialEditor availability check runs at construction, so an exception from
        /// EnsureAvailableOrThrow stops the tool from being created.
        /// </summary>
        public MakerSetCharaMaterialTool()
        {
            MakerMaterialEditorReflection.EnsureAvailableOrThrow("maker_set_chara_material");
        }

        public string Name { get { return "maker_set_chara_material"; } }

        public string Description
        {
            get { return "Set a single material shader property on the active Maker character via MaterialEditor. Specify either `color` OR `floatValue`. Use maker_list_chara_materials first to discover materialName / propertyName. Requires Maker mode and KK_MaterialEditor.dll."; }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                        {
                            { "materialName", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Target material name (e.g. 'cf_m_body', 'cf_m_face_00'). MaterialEditor uses exact name match." }
                                }
                            },
                            { "propertyName", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Shader property name (e.g. '_Color', '_MainColor', '_NormalMapScale'). Underscore optional." }
                                }
                            },
                            { "color", new JObject
                                {
                                    { "type", "array" },
                                    { "minItems", 3 }, { "maxItems", 4 },
                                    { "items", new JObject { { "type", "number" } } },
                                    { "description", "RGBA 0..1. Mutually exclusive with `floatValue`." }
                                }
                            },
                            { "floatValue", new JObject
                                {
                                    { "type", "number" },
                                    { "description", "Scalar value for float properties. Mutually exclusive with `color`." }
                                }
                            },
                            { "origin", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials). Restricts the write to that one slot. Omit to write every slot carrying the material." }
                                }
                            }
                        }
                    },
                    { "required", new JArray { "materialName", "propertyName" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("maker_set_chara_material: arguments required.");

            string materialName = arguments["materialName"].Value<string>();
            string propertyName = MakerMaterialEditorReflection.NormaliseProperty(arguments["propertyName"].Value<string>());
            // color counts only when it is a JSON array, so a string or number there is treated as
            // absent. floatValue counts when it is present and not JSON null, so 0 is a valid
            // value.
            bool   hasColor     = arguments["color"] is JArray;
            bool   hasFloat     = arguments["floatValue"] != null && arguments["floatValue"].Type != JTokenType.Null;
            // One equality test rejects both bad cases, both given and neither given. For example,
            // color [1,0,0] with no floatValue gives true and false and passes, while color "red"
            // alone gives false and false and throws.
            if (hasColor == hasFloat)
                throw new Exception("maker_set_chara_material: exactly one of `color` or `floatValue` must be supplied.");

            // Both start null, and only the branch chosen below fills one of them; Apply picks its
            // write by checking which one has a value.
            Color? color = null;
            float? floatValue = null;
            if (hasColor)
                color = MakerContext.JArrayToColor((JArray)arguments["color"]);
            else
                floatValue = arguments["floatValue"].Value<float>();

            // A missing origin stays null, and Apply treats null and empty alike.
            string origin = arguments["origin"] != null ? arguments["origin"].Value<string>() : null;

            string summary = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(materialName, origin, propertyName, color, floatValue),
                timeoutMs: 10000);
            return MakerContext.SuccessResult(summary);
        }

        private static string Apply(string materialName, string origin, string propertyName, Color? color, float? floatValue)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new Exception("maker_set_chara_material: ChaControl.gameObject is null.");
            string oTail = string.IsNullOrEmpty(origin) ? "" : " @" + origin;
            // The not-found suffix is built once and shared by both branches. With an origin it
            // names the material and the origin; without one it leaves both a missing material and
            // a missing property open.
            string notFoundMsg = string.IsNullOrEmpty(origin)
                ? " (material or property not found?)."
                : " — no material '" + materialName + "' under origin '" + origin + "'.";

            if (color.HasValue)
            {
                bool ok = MakerMaterialEditorReflection.SetColor(cc.gameObject, materialName, origin, propertyName, color.Value);
                if (!ok) throw new Exception("maker_set_chara_material: SetColor returned false" + notFoundMsg);
                return "SetColor(" + materialName + oTail + ", " + propertyName + ", " + ColorStr(color.Value) + ").";
            }
            else
            {
                // floatValue.Value cannot be null here, because Execute filled exactly one of the
                // two nullables and color had none.
                bool ok = MakerMaterialEditorReflection.SetFloat(cc.gameObject, materialName, origin, propertyName, floatValue.Value);
                if (!ok) throw new Exception("maker_set_chara_material: SetFloat returned false" + notFoundMsg);
                // The float prints with default formatting; for example, 0.5 gives
                // "SetFloat(cf_m_body, _Cutoff, 0.5).".
                return "SetFloat(" + materialName + oTail + ", " + propertyName + ", " + floatValue.Value + ").";
            }
        }

        /// <summary>
        /// All four channels are printed with two decimals, so (1, 0.5, 0, 1) becomes
        /// "[1.00,0.50,0.00,1.00]". Alpha is always shown, whatever JArrayToColor put there for a
        /// three-item input.
        /// </summary>
        private static string ColorStr(Color c)
        {
            return "[" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2") + "," + c.a.ToString("F2") + "]";
        }
    }
}
