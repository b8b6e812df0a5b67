/*
 * Swaps the shader of a named material on the current Maker character through MaterialEditor.
 * Execute reads the arguments, defaults preserveRenderQueue to true and runs Apply on the main
 * thread. Apply passes the character's gameObject, the material name, the optional origin and the
 * shader name to MakerMaterialEditorReflection.SetShader. A false return becomes an exception, and
 * a true one becomes a summary string.
 */
using System;
using BepInEx;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Replace the shader on a Maker character's material, via MaterialEditor.
    /// The shader name must be registered with MaterialEditor. preserveRenderQueue
    /// (default true) keeps the existing renderQueue across the swap.
    /// </summary>
    internal class MakerSetCharaMaterialShaderTool : ITool
    {
        /// <summary>
        /// The MaterialEditor availability check runs when the tool is constructed, so an exception
        /// from EnsureAvailableOrThrow surfaces at construction rather than in Execute.
        /// </summary>
        public MakerSetCharaMaterialShaderTool()
        {
            MakerMaterialEditorReflection.EnsureAvailableOrThrow("maker_set_chara_material_shader");
        }

        public string Name { get { return "maker_set_chara_material_shader"; } }

        public string Description
        {
            get { return "Replace the shader on a Maker character's material via MaterialEditor. shaderName must be registered with the mod (see maker_list_chara_materials for the current shader name). preserveRenderQueue (default true) keeps the existing renderQueue across the swap. Requires Maker mode and KK_MaterialEditor.dll."; }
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
                            { "materialName", new JObject { { "type", "string" }, { "description", "Target material name." } } },
                            { "shaderName",   new JObject { { "type", "string" }, { "description", "Shader name to assign (must be registered with MaterialEditor)." } } },
                            { "preserveRenderQueue", new JObject { { "type", "boolean" }, { "description", "Preserve current renderQueue across the swap. Defaults to true." } } },
                            { "origin",       new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials). Restricts the write to that one slot. Omit to write every slot carrying the material." }
                                }
                            }
                        }
                    },
                    { "required", new JArray { "materialName", "shaderName" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("maker_set_chara_material_shader: arguments required.");

            string materialName      = arguments["materialName"].Value<string>();
            string shaderName        = arguments["shaderName"].Value<string>();
            // An absent or JSON-null value keeps the default true; only an explicit boolean
            // changes it.
            bool   preserveRenderQueue = true;
            if (arguments["preserveRenderQueue"] != null && arguments["preserveRenderQueue"].Type != JTokenType.Null)
                preserveRenderQueue = arguments["preserveRenderQueue"].Value<bool>();
            // A missing origin stays null. Apply treats null like empty: the summary gets no
            // origin suffix, and SetShader receives null.
            string origin = arguments["origin"] != null ? arguments["origin"].Value<string>() : null;

            // The main-thread hop has a 10000 ms timeout, and the string that Apply returns
            // becomes the success text.
            string summary = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(materialName, origin, shaderName, preserveRenderQueue),
                timeoutMs: 10000);
            return MakerContext.SuccessResult(summary);
        }

        private static string Apply(string materialName, string origin, string shaderName, bool preserveRenderQueue)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new Exception("maker_set_chara_material_shader: ChaControl.gameObject is null.");

            bool ok = MakerMaterialEditorReflection.SetShader(cc.gameObject, materialName, origin, shaderName, preserveRenderQueue);
            // A false return does not say whether the material or the shader was missing, so the
            // message names both causes, plus an unregistered shader.
            if (!ok)
                throw new Exception("maker_set_chara_material_shader: SetShader returned false (material or shader not found / shader not registered with MaterialEditor?).");
            string oTail = string.IsNullOrEmpty(origin) ? "" : " @" + origin;
            // For example, material "cf_m_body", origin "body", shader "Standard" and preserve
            // true give "SetShader(cf_m_body @body, Standard, preserveRenderQueue=True).", since a
            // bool prints as True or False.
            return "SetShader(" + materialName + oTail + ", " + shaderName + ", preserveRenderQueue=" + preserveRenderQueue + ").";
        }
    }
}
