/*
 * Replaces one texture property on a Studio character's material with an image loaded from an
 * absolute path on disk. Execute validates every argument, normalises the property name and reads
 * the file bytes on the calling thread, then runs Apply on the main thread. Apply resolves the
 * character, confirms the material exists on it, decodes the bytes into a new texture and hands it
 * to MaterialEditor, destroying the texture when decoding or assignment fails.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Replace a texture property (e.g. _MainTex, _BumpMap) on an OCIChar's material via
    /// MaterialEditor, loading the image file at <c>path</c>. Undo by setting the original
    /// texture again (see studio_export_chara_material_texture).
    /// </summary>
    internal class StudioSetCharaMaterialTextureTool : ITool
    {
        /// <summary>
        /// The availability check runs at construction, so anything it throws surfaces when the
        /// tool is created rather than on its first call.
        /// </summary>
        public StudioSetCharaMaterialTextureTool()
        {
            MaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_set_chara_material_texture";

        public string Description =>
            "Replace a texture property (e.g. _MainTex / _BumpMap) on an OCIChar's material via " +
            "MaterialEditor. Loads the PNG / JPG at `path` (absolute) and assigns it to every " +
            "renderer of the character carrying the material. Use studio_list_chara_materials to " +
            "discover materialName / texture properties. Requires MaterialEditor and Studio mode.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["materialName"] = new JObject { ["type"] = "string", ["description"] = "Target material name." },
                ["propertyName"] = new JObject { ["type"] = "string", ["description"] = "Texture property (e.g. '_MainTex', '_BumpMap'). Underscore optional." },
                ["path"] = new JObject { ["type"] = "string", ["description"] = "Absolute filesystem path to a PNG / JPG." }
            },
            ["required"] = new JArray { "objectId", "materialName", "propertyName", "path" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_set_chara_material_texture: arguments required.");
            if (arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_set_chara_material_texture: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"] != null ? arguments["materialName"].Value<string>() : null;
            string propertyName = arguments["propertyName"] != null ? arguments["propertyName"].Value<string>() : null;
            string path = arguments["path"] != null ? arguments["path"].Value<string>() : null;
            if (string.IsNullOrEmpty(materialName))
                throw new Exception("studio_set_chara_material_texture: materialName required.");
            if (string.IsNullOrEmpty(propertyName))
                throw new Exception("studio_set_chara_material_texture: propertyName required.");
            if (string.IsNullOrEmpty(path))
                throw new Exception("studio_set_chara_material_texture: path required.");
            // A relative path would resolve against the process working directory, so only rooted
            // paths are accepted.
            if (!Path.IsPathRooted(path))
                throw new Exception("studio_set_chara_material_texture: path must be absolute.");
            if (!File.Exists(path))
                throw new Exception("studio_set_chara_material_texture: file not found: " + path);
            propertyName = MaterialEditorReflection.NormaliseProperty(propertyName);

            // The file is read here, off the main thread, so only decoding and assignment take
            // main-thread time.
            byte[] bytes = File.ReadAllBytes(path);
            // For a file named skin.png this gives "skin", which becomes the new texture's name.
            string sourceName = Path.GetFileNameWithoutExtension(path);

            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, materialName, propertyName, bytes, sourceName),
                15000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, string materialName, string propertyName, byte[] bytes, string sourceName)
        {
            var go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_set_chara_material_texture");
            // Checked first so an unknown material gets its own error naming the objectId, instead
            // of the generic SetTexture failure below.
            if (MaterialEditorReflection.ResolveMaterialHosts(go, materialName).Count == 0)
                throw new Exception($"studio_set_chara_material_texture: material '{materialName}' not found on objectId={objectId}.");

            // The 2x2 size is only a starting point: a successful LoadImage resizes the texture to
            // the image, which is why the result reports tex.width and tex.height. The last
            // argument requests mipmaps.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.name = sourceName;
            if (!tex.LoadImage(bytes))
            {
                // Both failure paths destroy the texture before throwing so the created texture
                // object does not stay alive.
                UnityEngine.Object.Destroy(tex);
                throw new Exception("studio_set_chara_material_texture: failed to decode image (PNG/JPG expected).");
            }

            if (!MaterialEditorReflection.SetTexture(go, materialName, propertyName, tex))
            {
                UnityEngine.Object.Destroy(tex);
                throw new Exception("studio_set_chara_material_texture: SetTexture returned false (property not found on the material?).");
            }
            // The returned string is passed to SuccessResult by Execute.
            return $"SetTexture({materialName}, {propertyName}, {tex.width}x{tex.height}) on objectId={objectId}.";
        }
    }
}
