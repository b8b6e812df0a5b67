/*
 * Loads an image file from disk and assigns it to a texture property of a named material on the
 * current Maker character through MaterialEditor. Before the main-thread hop, Execute normalises
 * the property name and checks that the path is non-empty, absolute and exists. It then reads the
 * bytes and takes the file's base name. Apply, on the main thread, decodes the bytes into a
 * Texture2D and passes both the raw bytes and the texture to
 * MakerMaterialEditorReflection.SetTexture. An optional origin limits the write to one slot.
 */
using System;
using System.IO;
using BepInEx;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    /// <summary>
    /// Replace a texture property (e.g. _MainTex, _BumpMap) on one of the active Maker
    /// character's materials, via MaterialEditor. Loads the
    /// PNG / JPG at `path` and assigns it.
    ///
    /// Note: this tool doesn't expose a separate remove path — undo is done by
    /// re-setting the original texture.
    /// </summary>
    internal class MakerSetCharaMaterialTextureTool : ITool
    {
        /// <summary>
        /// The MaterialEditor availability check runs at construction, so an exception from
        /// EnsureAvailableOrThrow stops the tool from being created.
        /// </summary>
        public MakerSetCharaMaterialTextureTool()
        {
            MakerMaterialEditorReflection.EnsureAvailableOrThrow("maker_set_chara_material_texture");
        }

        public string Name { get { return "maker_set_chara_material_texture"; } }

        public string Description
        {
            get { return "Replace a texture property (e.g. _MainTex / _BumpMap) on a material of the active Maker character via MaterialEditor. Loads the PNG / JPG at `path` (absolute) and assigns it. Pass `origin` (e.g. 'accessory:18') to write ONE slot: two accessory slots wearing the same mod share a material name, and without `origin` every slot carrying that name is overwritten, collapsing per-slot edits. Requires Maker mode and KK_MaterialEditor.dll. To undo, re-set the original texture — the static MaterialAPI does not expose a name-based reset path."; }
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
                            { "propertyName", new JObject { { "type", "string" }, { "description", "Texture property (e.g. '_MainTex', '_BumpMap'). Underscore optional." } } },
                            { "path",         new JObject { { "type", "string" }, { "description", "Absolute filesystem path to a PNG / JPG." } } },
                            { "origin",       new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials). Restricts the write to that one slot. Omit to write every slot carrying the material." }
                                }
                            }
                        }
                    },
                    { "required", new JArray { "materialName", "propertyName", "path" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("maker_set_chara_material_texture: arguments required.");

            string materialName = arguments["materialName"].Value<string>();
            string propertyName = MakerMaterialEditorReflection.NormaliseProperty(arguments["propertyName"].Value<string>());
            string path         = arguments["path"].Value<string>();
            string origin       = arguments["origin"] != null ? arguments["origin"].Value<string>() : null;

            // The checks run in this order, so a relative path is rejected before the file system
            // is consulted. For example, "tex/skin.png" fails as not absolute even if that file
            // exists relative to the working directory.
            if (string.IsNullOrEmpty(path))
                throw new Exception("maker_set_chara_material_texture: `path` is required.");
            if (!Path.IsPathRooted(path))
                throw new Exception("maker_set_chara_material_texture: `path` must be absolute.");
            if (!File.Exists(path))
                throw new Exception("maker_set_chara_material_texture: file not found: " + path);

            // The file is read before RunOnMainThreadSync, so Apply only decodes and assigns. For
            // C:\tex\skin.png, sourceName is "skin".
            byte[] bytes = File.ReadAllBytes(path);
            string sourceName = Path.GetFileNameWithoutExtension(path);

            string summary = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(materialName, origin, propertyName, bytes, sourceName),
                timeoutMs: 15000);
            return MakerContext.SuccessResult(summary);
        }

        private static string Apply(string materialName, string origin, string propertyName, byte[] pngBytes, string sourceName)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new Exception("maker_set_chara_material_texture: ChaControl.gameObject is null.");

            // LoadImage replaces the initial 2x2 size with the size of the decoded image; the
            // mipmap flag is set at creation.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // The fallback name, for example "cf_m_body__MainTex", is used only when sourceName is
            // null.
            tex.name = sourceName ?? (materialName + "_" + propertyName);
            // LoadImage returns false for bytes it cannot decode, so a file that is not an image
            // fails here before MaterialEditor is called.
            if (!tex.LoadImage(pngBytes))
                throw new Exception("maker_set_chara_material_texture: failed to decode image (PNG/JPG expected).");

            bool ok = MakerMaterialEditorReflection.SetTexture(cc.gameObject, materialName, origin, propertyName, pngBytes, tex);
            if (!ok)
            {
                // When an origin is given, the message names the material and the origin and
                // points to the listing tool's labels. Without an origin, it leaves both a missing
                // material and a missing property open as causes.
                string detail = string.IsNullOrEmpty(origin)
                    ? " (material or property not found?)."
                    : " — no material '" + materialName + "' under origin '" + origin + "'. Check maker_list_chara_materials for the exact origin label.";
                throw new Exception("maker_set_chara_material_texture: SetTexture returned false" + detail);
            }
            string oTail = string.IsNullOrEmpty(origin) ? "" : " @" + origin;
            // The summary reports the decoded size; for example, a 1024-pixel square image on
            // cf_m_body at body gives "SetTexture(cf_m_body @body, _MainTex, 1024x1024).".
            return "SetTexture(" + materialName + oTail + ", " + propertyName + ", " + tex.width + "x" + tex.height + ").";
        }
    }
}
