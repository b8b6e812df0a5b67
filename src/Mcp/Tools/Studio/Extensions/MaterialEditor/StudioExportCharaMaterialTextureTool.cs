/*
 * Copies the texture bound to one shader property of a Studio character's material into a PNG file
 * at an absolute path. Execute checks the arguments, adds a leading underscore to the property
 * name when it is missing, then runs ExportPng through KKMCPPlugin.RunOnMainThreadSync and wraps
 * the returned message as a success result. ExportPng takes the first renderer material under the
 * character whose name matches once trailing " (Instance)" suffixes are removed. It blits that
 * texture into a temporary ARGB32 RenderTexture, reads it back into a Texture2D, encodes it as PNG
 * and writes the bytes, creating the folder if it is missing.
 */
using System;
using System.IO;
using BepInEx;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Export a texture property from an OCIChar's material to a PNG on disk.
    /// Useful for reverse-engineering shader UV logic from the asset's actual
    /// texture (which always reflects MaterialEditor's current override).
    /// Does not require KK_MaterialEditor — uses plain Unity APIs.
    /// </summary>
    internal class StudioExportCharaMaterialTextureTool : ITool
    {
        public string Name { get { return "studio_export_chara_material_texture"; } }

        public string Description
        {
            get
            {
                return "Export a texture property (e.g. _MainTex / _BumpMap) from an OCIChar's material to a PNG on disk. Returns whatever the material currently renders, including MaterialEditor overrides. `path` is an absolute output path; the file is overwritten if it exists. Use studio_list_chara_materials to discover materialName and exposed texture properties. Requires Studio mode. Does NOT require KK_MaterialEditor.";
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
                        { "materialName", new JObject { { "type", "string" }, { "description", "Target material name (matched after stripping Unity '(Instance)' suffix(es))." } } },
                        { "propertyName", new JObject { { "type", "string" }, { "description", "Texture property name (e.g. '_MainTex'). Underscore optional." } } },
                        { "path", new JObject { { "type", "string" }, { "description", "Absolute output PNG path. Overwritten if it exists." } } }
                    } },
                    { "required", new JArray { "objectId", "materialName", "propertyName", "path" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_export_chara_material_texture: arguments required.");
            }

            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"].Value<string>();
            string propertyName = arguments["propertyName"].Value<string>();
            string outputPath = arguments["path"].Value<string>();

            if (string.IsNullOrEmpty(materialName))
            {
                throw new Exception("studio_export_chara_material_texture: materialName required.");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new Exception("studio_export_chara_material_texture: propertyName required.");
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                throw new Exception("studio_export_chara_material_texture: path required.");
            }
            // Relative paths are rejected, so where the file lands never depends on the game
            // process's current directory.
            if (!Path.IsPathRooted(outputPath))
            {
                throw new Exception("studio_export_chara_material_texture: path must be absolute.");
            }

            // Both spellings resolve to the same shader property: "MainTex" becomes "_MainTex",
            // and "_BumpMap" is left as is; the length check always passes here because empty
            // names were rejected above.
            string lookup = propertyName;
            if (lookup.Length > 0 && lookup[0] != '_')
            {
                lookup = "_" + lookup;
            }

            // Material, renderer and texture calls are Unity APIs, so the whole lookup and export
            // runs inside the main-thread helper, and the string it returns becomes the success
            // text.
            string text = KKMCPPlugin.RunOnMainThreadSync(() => ExportPng(objectId, materialName, lookup, outputPath), 30000);
            return MakerContextLike.SuccessResult(text);
        }

        private static string ExportPng(int objectId, string materialName, string propertyName, string outputPath)
        {
            GameObject go = MaterialEditorReflection.ResolveOciCharGameObject(objectId, "studio_export_chara_material_texture");

            Material targetMat = null;
            string hostRendererName = null;

            // Passing true also searches inactive children, so a hidden renderer's material can
            // still be exported.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                // sharedMaterials is read rather than materials, because reading materials would
                // make Unity create per-renderer copies just to look at names.
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null) continue;
                    // The loop strips any number of suffixes, so "Skin (Instance) (Instance)"
                    // compares as "Skin"; the comparison is exact and case-sensitive, and a null
                    // name becomes "".
                    string stripped = mat.name ?? "";
                    while (stripped.EndsWith(" (Instance)")) stripped = stripped.Substring(0, stripped.Length - " (Instance)".Length);
                    if (stripped == materialName)
                    {
                        targetMat = mat;
                        hostRendererName = r.name;
                        // This break leaves only the material loop; the check after it also ends
                        // the renderer loop, so the first match in hierarchy order wins.
                        break;
                    }
                }
                if (targetMat != null) break;
            }
            if (targetMat == null)
            {
                throw new Exception("studio_export_chara_material_texture: material '" + materialName + "' not found under objectId=" + objectId + ".");
            }
            // The property check comes first so the caller can tell a shader without the property
            // apart from one whose slot has no texture.
            if (!targetMat.HasProperty(propertyName))
            {
                throw new Exception("studio_export_chara_material_texture: material '" + materialName + "' has no shader property '" + propertyName + "'.");
            }

            Texture sourceTex = targetMat.GetTexture(propertyName);
            if (sourceTex == null)
            {
                throw new Exception("studio_export_chara_material_texture: material '" + materialName + "' has no texture bound to '" + propertyName + "'.");
            }

            int width = sourceTex.width;
            int height = sourceTex.height;
            if (width <= 0 || height <= 0)
            {
                throw new Exception("studio_export_chara_material_texture: source texture has invalid dimensions " + width + "x" + height + ".");
            }

            // Copy via RenderTexture so we can read back regardless of the
            // source texture's read/write permission, npot-ness, or format.
            RenderTexture tmp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from whatever RenderTexture is active, so the current one is saved
            // here and put back in the finally block.
            RenderTexture prevActive = RenderTexture.active;
            Texture2D readback = null;
            byte[] pngBytes;
            try
            {
                // Blit draws the source into the readable ARGB32 target on the GPU, which also
                // converts compressed or non-readable formats.
                Graphics.Blit(sourceTex, tmp);
                RenderTexture.active = tmp;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // This copies the full width x height area of the active target into the readback
                // texture at (0, 0).
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                pngBytes = readback.EncodeToPNG();
            }
            finally
            {
                // Even when the blit, readback or encoding throws, the previous active target is
                // restored, the temporary RenderTexture is released and the Texture2D is
                // destroyed; in that case the exception propagates and pngBytes is never used.
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(tmp);
                if (readback != null)
                {
                    UnityEngine.Object.Destroy(readback);
                }
            }

            if (pngBytes == null || pngBytes.Length == 0)
            {
                throw new Exception("studio_export_chara_material_texture: EncodeToPNG returned empty bytes.");
            }

            // GetDirectoryName yields null or empty for a bare root, so the directory step is
            // skipped then; CreateDirectory builds any missing intermediate folders.
            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // WriteAllBytes replaces an existing file at this path.
            File.WriteAllBytes(outputPath, pngBytes);

            // A 512x512 texture gives text like "Exported 512x512 PNG (N bytes) from Skin/_MainTex
            // (renderer=Body) on objectId=3 to C:\out\skin.png.".
            return "Exported " + width + "x" + height + " PNG ("
                 + pngBytes.Length + " bytes) from "
                 + materialName + "/" + propertyName + " (renderer=" + hostRendererName
                 + ") on objectId=" + objectId + " to " + outputPath + ".";
        }
    }
}
