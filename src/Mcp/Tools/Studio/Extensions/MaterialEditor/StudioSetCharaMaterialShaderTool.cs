/*
 * Swaps the shader on a named material of a Studio character through MaterialEditorReflection,
 * optionally keeping the material's render queue. The constructor runs the availability check, so
 * creating the tool can throw. Execute reads the arguments, defaults preserveRenderQueue to true,
 * runs Apply via RunOnMainThreadSync and returns the summary through
 * MakerContextLike.SuccessResult. Apply resolves the character's GameObject and passes the shader
 * name and preserve flag to SetShader, turning a false result into an exception.
 */
using System;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Replace the shader on a target material via MaterialEditor.
    /// The <c>shaderName</c> must be one MaterialEditor itself has registered — check
    /// studio_list_chara_materials for the current shader on the target material.
    /// </summary>
    internal class StudioSetCharaMaterialShaderTool : ITool
    {
        public StudioSetCharaMaterialShaderTool()
        {
            // Whatever EnsureAvailableOrThrow throws propagates out of construction, so the tool
            // never exists in a state where the check has not run.
            MaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_set_chara_material_shader";

        public string Description =>
            "Replace the shader on an OCIChar's material via MaterialEditor. shaderName must " +
            "be a name MaterialEditor has registered (see studio_list_chara_materials for the " +
            "current shader). preserveRenderQueue (default true) keeps the existing renderQueue " +
            "value across the swap. Requires MaterialEditor and Studio mode.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["materialName"] = new JObject { ["type"] = "string", ["description"] = "Target material name." },
                ["shaderName"] = new JObject { ["type"] = "string", ["description"] = "Shader name to assign (must be registered with MaterialEditor)." },
                ["preserveRenderQueue"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Preserve current renderQueue across the swap. Defaults to true."
                }
            },
            ["required"] = new JArray { "objectId", "materialName", "shaderName" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_set_chara_material_shader: arguments required.");

            // The required keys are read without null checks; only the arguments object itself is
            // tested above.
            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"].Value<string>();
            string shaderName = arguments["shaderName"].Value<string>();
            // preserve stays true unless preserveRenderQueue is present and non-null, so omitting
            // it asks SetShader to keep the current queue.
            bool preserve = true;
            if (arguments["preserveRenderQueue"] != null && arguments["preserveRenderQueue"].Type != JTokenType.Null)
                preserve = arguments["preserveRenderQueue"].Value<bool>();

            // Apply runs through RunOnMainThreadSync with 10000 as the second argument, and its
            // returned string becomes the success text.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, materialName, shaderName, preserve),
                10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, string materialName, string shaderName, bool preserve)
        {
            var go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_set_chara_material_shader");
            // A false return cannot tell its causes apart here, so the message names both an
            // unregistered shader and a missing material.
            if (!MaterialEditorReflection.SetShader(go, materialName, shaderName, preserve))
                throw new Exception(
                    $"studio_set_chara_material_shader: SetShader returned false (shader name not registered " +
                    $"with MaterialEditor, or material not found).");
            // C# formats the bool as True or False, giving a summary such as "SetShader(mat_hair,
            // 'Standard', preserveRQ=True) on objectId=3."
            return $"SetShader({materialName}, '{shaderName}', preserveRQ={preserve}) on objectId={objectId}.";
        }
    }
}
