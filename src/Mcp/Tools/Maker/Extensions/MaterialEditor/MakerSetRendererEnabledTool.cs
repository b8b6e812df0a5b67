/*
 * Turns one named renderer of the active Maker character on or off through MaterialEditor, which
 * is reached by reflection. Execute checks that both arguments are present and that the name is
 * non-empty, then runs Apply through KKMCPPlugin.RunOnMainThreadSync. Apply confirms
 * MaterialEditor is available, finds the character's GameObject and passes the name to
 * MakerRendererEditorReflection.SetRendererEnabled. Each failure is raised as an Exception whose
 * message starts with the tool name. Success is a one-line message wrapped by
 * MakerContext.SuccessResult.
 */
using System;
using KKMCP.Mcp;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Toggle a single Renderer (hair sub-mesh, accessory part) enabled or disabled via
    /// MaterialEditor.SetRendererEnabled. Targets by Renderer.name only.
    /// </summary>
    internal class MakerSetRendererEnabledTool : ITool
    {
        public string Name { get { return "maker_set_renderer_enabled"; } }

        public string Description
        {
            get
            {
                return "Enable or disable a single renderer (sub-mesh) on the active Maker character via MaterialEditor.SetRendererEnabled. " +
                    "Use to toggle individual hair / accessory sub-meshes on or off (e.g. keep one side strand, hide the other). " +
                    "rendererName must match a name from maker_list_renderers; if the same name appears under multiple origins, MaterialEditor toggles all matches in the chara hierarchy. " +
                    "Requires Maker mode and KK_MaterialEditor.dll.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["rendererName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Renderer name (the rendererName field from maker_list_renderers).",
                };
                props["enabled"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true to enable the renderer (mesh visible), false to disable.",
                };
                schema["properties"] = props;
                // Both properties are listed as required, and Execute enforces the same rule
                // itself rather than relying on the caller honoring the schema.
                var required = new JArray();
                required.Add("rendererName");
                required.Add("enabled");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("maker_set_renderer_enabled: arguments required.");
            // Absent keys and explicit JSON nulls are rejected alike. An empty string passes this
            // check and is caught after conversion.
            if (arguments["rendererName"] == null || arguments["rendererName"].Type == JTokenType.Null)
                throw new Exception("maker_set_renderer_enabled: rendererName required.");
            if (arguments["enabled"] == null || arguments["enabled"].Type == JTokenType.Null)
                throw new Exception("maker_set_renderer_enabled: enabled required.");

            var name = arguments["rendererName"].Value<string>();
            // enabled is converted before the empty-name check, so a value that cannot become a
            // bool fails here even when rendererName is also empty.
            var en = arguments["enabled"].Value<bool>();
            if (string.IsNullOrEmpty(name))
                throw new Exception("maker_set_renderer_enabled: rendererName must be a non-empty string.");

            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(name, en), 15000));
        }

        /// <summary>
        /// Runs inside the main-thread delegate. The MaterialEditor check comes first, so a missing
        /// mod is reported before the character lookup.
        /// </summary>
        private static string Apply(string rendererName, bool enabled)
        {
            MakerRendererEditorReflection.EnsureAvailableOrThrow("maker_set_renderer_enabled");
            var cc = MakerContext.RequireChaCtrl();
            var go = cc.gameObject;
            if (go == null)
                throw new Exception("maker_set_renderer_enabled: ChaControl.gameObject is null.");
            // Matching is by Renderer.name only, using names as maker_list_renderers reports them.
            // A false result is turned into an exception rather than passing silently.
            var ok = MakerRendererEditorReflection.SetRendererEnabled(go, rendererName, enabled);
            if (!ok)
                throw new Exception("maker_set_renderer_enabled: no renderer named '" + rendererName + "' found under the active character.");
            // The message echoes the requested state, and a C# bool formats as True or False, e.g.
            // "Renderer 'X' set enabled=False.".
            return "Renderer '" + rendererName + "' set enabled=" + enabled + ".";
        }
    }
}
