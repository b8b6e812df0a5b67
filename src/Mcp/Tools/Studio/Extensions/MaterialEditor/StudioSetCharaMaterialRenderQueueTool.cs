/*
 * Sets a render queue override on a named material of a Studio character through
 * MaterialEditorReflection. The constructor runs the availability check with the tool name, so
 * creating the tool can itself throw. Execute reads the three arguments, runs Apply through
 * RunOnMainThreadSync and wraps Apply's summary with MakerContextLike.SuccessResult. Apply
 * resolves the character's GameObject, calls SetRenderQueue and turns a false result into an
 * exception.
 */
using System;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Set the <c>renderQueue</c> override on a target material via MaterialEditor.
    /// Pass <c>renderQueue</c> as any integer; reference values: Background=1000,
    /// Geometry=2000, AlphaTest=2450, Transparent=3000, Overlay=4000.
    /// </summary>
    internal class StudioSetCharaMaterialRenderQueueTool : ITool
    {
        public StudioSetCharaMaterialRenderQueueTool()
        {
            // Whatever EnsureAvailableOrThrow throws propagates out of construction, before
            // Execute can ever be called.
            MaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_set_chara_material_render_queue";

        public string Description =>
            "Set the renderQueue override on an OCIChar's material via MaterialEditor. " +
            "Reference: Background=1000, Geometry=2000, AlphaTest=2450, Transparent=3000, " +
            "Overlay=4000. Requires MaterialEditor and Studio mode. There is no name-based " +
            "reset in MaterialAPI; pass a default queue value to undo.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["materialName"] = new JObject { ["type"] = "string", ["description"] = "Target material name." },
                ["renderQueue"] = new JObject { ["type"] = "integer", ["description"] = "Render queue value (typical 1000..4000)." }
            },
            ["required"] = new JArray { "objectId", "materialName", "renderQueue" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_set_chara_material_render_queue: arguments required.");

            // Only the arguments object is null-checked, and the three required keys are read
            // directly with no defaults. renderQueue gets no range check, so a value outside
            // 1000..4000 reaches SetRenderQueue unchanged.
            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"].Value<string>();
            int value = arguments["renderQueue"].Value<int>();

            // Apply runs through RunOnMainThreadSync with 10000 as the second argument, and its
            // string comes back as the success text.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, materialName, value),
                10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, string materialName, int value)
        {
            var go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_set_chara_material_render_queue");
            // A false return becomes an exception, so the caller never gets a success result for a
            // call that reported failure.
            if (!MaterialEditorReflection.SetRenderQueue(go, materialName, value))
                throw new Exception("studio_set_chara_material_render_queue: SetRenderQueue returned false (material not found?).");
            // The summary echoes the inputs, for example "SetRenderQueue(mat_body, 3000) on
            // objectId=7."
            return $"SetRenderQueue({materialName}, {value}) on objectId={objectId}.";
        }
    }
}
