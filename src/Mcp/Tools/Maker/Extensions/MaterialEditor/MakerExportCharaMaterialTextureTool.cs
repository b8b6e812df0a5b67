/*
 * Exports one texture property of a material on the active Maker character as a PNG file at an
 * absolute path. Execute checks the arguments and puts a leading underscore on the property name.
 * It then passes ExportPng to KKMCPPlugin.RunOnMainThreadSync and wraps the returned JObject with
 * MakerContext.TextResult. ExportPng finds the material through MakerRendererResolver.FindMaterial
 * and encodes a readable copy of the bound texture. It writes the bytes to disk and reports the
 * renderer, origin, size and byte count it used.
 */
#nullable disable

using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor 
{ 
    class MakerExportCharaMaterialTextureTool : ITool
    {
        public string Name { get { return "maker_export_chara_material_texture"; } }
        public string Description {
          get {
            return
              "Export a texture property (e.g. _MainTex / _BumpMap) from a material on the active Maker character to a PNG on disk. "
              + "Returns whatever the material currently renders, including MaterialEditor overrides. "
              + "`path` is an absolute output path; the file is overwritten if it exists. "
              + "Optional `origin` (e.g. 'accessory:18' / 'hair:front' / 'body') and `rendererName` disambiguate when several slots carry the same material name. "
              + "Use maker_list_chara_materials to discover names. "
              + "Requires Maker mode. Does NOT require KK_MaterialEditor.";
          }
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
                                { "description", "Target material name (matched after stripping Unity '(Instance)' suffix(es))." },
                            } },
                          { "propertyName", new JObject
                            {
                                { "type", "string" },
                                { "description", "Texture property name (e.g. '_MainTex'). Underscore optional." },
                            } },
                          { "path", new JObject
                            {
                                { "type", "string" },
                                { "description", "Absolute output PNG path. Overwritten if it exists." },
                            } },
                          { "origin", new JObject
                            {
                                { "type", "string" },
                                { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials)." },
                            } },
                          { "rendererName", new JObject
                            {
                                { "type", "string" },
                                { "description", "Optional renderer name to disambiguate a material shared by several renderers." },
                            } },
                      } },
                    { "required", new JArray { "materialName", "propertyName", "path" } },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
          if (arguments == null)
          {
            throw new System.Exception(Name + ": arguments required.");
          }
          // Missing keys are not guarded here, so these three reads come before the emptiness
          // checks below, which catch null or empty strings.
          var materialName = arguments["materialName"].Value<string>();
          var rawProperty = arguments["propertyName"].Value<string>();
          var outputPath = arguments["path"].Value<string>();
          // The two filters are optional; OptionalString turns an absent, JSON-null or empty value
          // into null so later code has one "no filter" case.
          var origin = OptionalString(arguments, "origin");
          var rendererName = OptionalString(arguments, "rendererName");
          if (string.IsNullOrEmpty(materialName))
          {
            throw new System.Exception(Name + ": materialName required.");
          }
          if (string.IsNullOrEmpty(rawProperty))
          {
            throw new System.Exception(Name + ": propertyName required.");
          }
          if (string.IsNullOrEmpty(outputPath))
          {
            throw new System.Exception(Name + ": path required.");
          }
          // A relative path is rejected up front, before any work is handed off, so the output
          // location never depends on the process's current directory.
          if (!System.IO.Path.IsPathRooted(outputPath))
          {
            throw new System.Exception(Name + ": path must be absolute.");
          }
          // Normalise shader property naming (ensure leading underscore).
          var propName = rawProperty;
          // Indexing [0] cannot fail here because rawProperty was already checked as non-empty;
          // for example "MainTex" becomes "_MainTex" while "_BumpMap" is kept as given.
          if (propName[0] != '_')
          {
            propName = "_" + propName;
          }

          // All material and texture access happens inside this lambda; 30000 is the limit
          // argument passed along with it, and Execute only builds the text result from what
          // ExportPng returns.
          var result = KKMCPPlugin.RunOnMainThreadSync(
            () => ExportPng(materialName, propName, outputPath, origin, rendererName),
            30000
            );
          return MakerContext.TextResult(result);
        }

        static string OptionalString(JObject arguments, string key)
        {
          var tok = arguments[key];
          if (tok == null || tok.Type == JTokenType.Null)
          {
            return null;
          }
          var v = tok.Value<string>();
          return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Checks run in order: character present, material found, shader property present, texture
        /// bound, non-empty PNG. The first one that fails throws, and in every case it throws
        /// before any file is created.
        /// </summary>
        static JObject ExportPng(string materialName, string propertyName, string outputPath,
                                  string origin, string rendererName)
        {
          var chaCtrl = MakerContext.RequireChaCtrl();
          Renderer resolvedRenderer;
          // resolvedRenderer is an out value from the resolver and may be null, which is why the
          // result below guards both renderer and origin.
          var material = MakerRendererResolver.FindMaterial(
            chaCtrl, materialName, origin, rendererName,
            "maker_export_chara_material_texture", out resolvedRenderer);
          if (!material.HasProperty(propertyName))
          {
            throw new System.Exception(
              "maker_export_chara_material_texture: material '" + materialName + "' has no shader property '" + propertyName + "'."
            );
          }
          var tex = material.GetTexture(propertyName);
          if (tex == null)
          {
            throw new System.Exception(
              "maker_export_chara_material_texture: material '" + materialName + "' has no texture bound to '" + propertyName + "'."
            );
          }
          byte[] png;
          // Declared outside the try so the finally block can destroy the temporary copy even when
          // EncodeToPNG throws; png is only read after the try completes normally.
          Texture2D flat = null;
          try
          {
            // The texture is not encoded directly; ReadableCopy produces a Texture2D that this
            // method owns and must release.
            flat = MakerRendererResolver.ReadableCopy(tex);
            png = flat.EncodeToPNG();
          }
          finally
          {
            if (flat != null)
            {
              UnityEngine.Object.Destroy(flat);
            }
          }
          if (png == null || png.Length == 0)
          {
            throw new System.Exception(
              "maker_export_chara_material_texture: EncodeToPNG returned empty bytes."
            );
          }
          // For a path such as C:\out\skins\body.png this yields C:\out\skins, which is created if
          // missing; a root-level path gives an empty or null directory and creation is skipped.
          var dir = System.IO.Path.GetDirectoryName(outputPath);
          if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
          {
            System.IO.Directory.CreateDirectory(dir);
          }
          // WriteAllBytes replaces any existing file at outputPath, matching the "overwritten"
          // wording in the schema.
          System.IO.File.WriteAllBytes(outputPath, png);
          return new JObject
          {
            { "ok", true },
            { "material", materialName },
            { "property", propertyName },
            { "renderer", resolvedRenderer != null ? resolvedRenderer.name : null },
            { "origin", resolvedRenderer != null
                          ? MakerRendererResolver.ResolveOrigin(chaCtrl, resolvedRenderer) : null },
            { "width", tex.width },
            { "height", tex.height },
            { "bytes", png.Length },
            { "path", outputPath },
          };
        }
  };
} 
