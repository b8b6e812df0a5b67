/*
 * Shows or hides a named renderer under a Studio character through
 * MaterialEditorReflection.SetRendererEnabled. Construction fails unless the MaterialEditor check
 * passes, and Execute rejects an empty renderer name. Apply runs on the main thread: it resolves
 * the character's GameObject, asks the reflection helper to set the flag and turns a false return
 * into a not-found error.
 */
using System;
using BepInEx;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Enable / disable a single renderer (sub-mesh) on an OCIChar. Mirrors
    /// MaterialEditor.SetRendererEnabled. Lets an LLM toggle individual
    /// hair pieces / accessory sub-meshes (e.g. keep one side strand and
    /// hide the other).
    /// Requires KK_MaterialEditor.dll.
    /// </summary>
    internal class StudioSetCharaRendererEnabledTool : ITool
    {
        /// <summary>
        /// The check throws from the constructor, so an instance exists only after it has passed.
        /// </summary>
        public StudioSetCharaRendererEnabledTool()
        {
            MaterialEditorReflection.EnsureAvailableOrThrow("studio_set_chara_renderer_enabled");
        }

        public string Name { get { return "studio_set_chara_renderer_enabled"; } }

        public string Description
        {
            get
            {
                return "Enable or disable a single renderer (sub-mesh) on a Studio character via MaterialEditor.SetRendererEnabled. Use to toggle individual hair / accessory sub-meshes on or off (e.g. keep one side strand, hide the other). rendererName must match a name from studio_list_chara_renderers; if the same name appears under multiple origins, MaterialEditor toggles every match in the chara hierarchy. Requires Studio mode and KK_MaterialEditor.dll.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject {
                    { "type", "object" },
                    { "properties", new JObject {
                        { "objectId", new JObject { { "type", "integer" }, { "minimum", 0 }, { "description", "dicKey of the OCIChar target." } } },
                        { "rendererName", new JObject { { "type", "string" }, { "description", "Renderer name (the rendererName field from studio_list_chara_renderers)." } } },
                        { "enabled", new JObject { { "type", "boolean" }, { "description", "true to enable the renderer (mesh visible), false to disable." } } }
                    } },
                    { "required", new JArray { "objectId", "rendererName", "enabled" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_set_chara_renderer_enabled: arguments required.");
            }

            int objectId = arguments["objectId"].Value<int>();
            string rendererName = arguments["rendererName"].Value<string>();
            // enabled has no default; it has to be present in the arguments.
            bool enabled = arguments["enabled"].Value<bool>();

            if (string.IsNullOrEmpty(rendererName))
            {
                throw new Exception("studio_set_chara_renderer_enabled: rendererName must be a non-empty string.");
            }

            // Apply touches scene objects, so it runs through the main-thread helper, and its
            // message becomes the success text.
            string text = KKMCPPlugin.RunOnMainThreadSync(() => Apply(objectId, rendererName, enabled), 10000);
            return MakerContextLike.SuccessResult(text);
        }

        private static string Apply(int objectId, string rendererName, bool enabled)
        {
            GameObject go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_set_chara_renderer_enabled");
            // The bool returned here is treated as whether any renderer with that name was found.
            bool found = MaterialEditorReflection.SetRendererEnabled(go, rendererName, enabled);

            if (!found)
            {
                throw new Exception(
                    "studio_set_chara_renderer_enabled: no renderer named '" + rendererName + "' found under objectId="
                    + objectId + ".");
            }

            // C# formats the bool as True or False, so disabling "hair_f" on character 3 gives
            // "Renderer 'hair_f' set enabled=False on objectId=3.".
            return "Renderer '" + rendererName + "' set enabled=" + enabled + " on objectId=" + objectId + ".";
        }
    }
}
