/*
 * Sets or clears the tiling (scale) and offset overrides on one texture property of a Maker
 * character's material through MakerMaterialEditorReflection. Construction runs the same
 * availability check as the other MaterialEditor setters. Execute parses the arguments and
 * enforces that either `clear` or at least one vector is given, never both. Apply then runs
 * through KKMCPPlugin.RunOnMainThreadSync and either clears both overrides by passing null or
 * writes offset and then scale. It returns a text summary of what was applied.
 */
#nullable disable

using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor 
{ 
    class MakerSetCharaMaterialTextureTransformTool : ITool
    {
        public string Name { get { return "maker_set_chara_material_texture_transform"; } }
        public string Description { get
          {
            return
              "Set tiling / offset on a texture property (e.g. _MainTex) of a Maker character's material via MaterialEditor. "
              + "`offset` and `scale` are [x,y] arrays; either or both may be supplied. "
              + "Pass `clear: true` to remove both overrides. "
              + "Requires Maker mode and KK_MaterialEditor.dll.";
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
                                { "description", "Target material name." },
                            } },
                          { "propertyName", new JObject
                            {
                                { "type", "string" },
                                { "description", "Texture property name (underscore optional)." },
                            } },
                          { "offset", Vec2Schema("Texture offset [x,y].") },
                          { "scale", Vec2Schema("Texture tiling [x,y].") },
                          { "clear", new JObject
                            {
                                { "type", "boolean" },
                                { "description", "If true, drops both offset & scale overrides (mutually exclusive with offset/scale)." },
                            } },
                          { "origin", new JObject
                            {
                                { "type", "string" },
                                { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials). Restricts the write to that one slot. Omit to write every slot carrying the material." },
                            } },
                      } },
                    { "required", new JArray { "materialName", "propertyName" } },
                };
            }
        }
        /// <summary>
        /// Builds the shared schema for a fixed-length two-number array, so offset and scale
        /// describe their input the same way.
        /// </summary>
        static JObject Vec2Schema(string desc)
        {
            return new JObject
            {
                { "type", "array" },
                { "minItems", 2 },
                { "maxItems", 2 },
                { "items", new JObject { { "type", "number" } } },
                { "description", desc },
            };
        }

        public MakerSetCharaMaterialTextureTransformTool()
        {
          MakerMaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public JObject Execute(JObject arguments)
        {
          if (arguments == null)
          {
            throw new System.Exception(Name + ": arguments required.");
          }
          var materialName = arguments["materialName"].Value<string>();
          // The property name goes through NormaliseProperty before any use, so Apply and the
          // summary text receive the normalised form.
          var propertyName = MakerMaterialEditorReflection.NormaliseProperty(arguments["propertyName"].Value<string>());
          // `clear` counts as true only when the key is present, not JSON null, and converts to
          // true; an absent key means false.
          var clear = arguments["clear"] != null
              && arguments["clear"].Type != JTokenType.Null
              && arguments["clear"].Value<bool>();
          var offset = ReadVec2(arguments, "offset");
          var scale = ReadVec2(arguments, "scale");
          var origin = arguments["origin"] != null ? arguments["origin"].Value<string>() : null;
          // The two checks leave exactly three valid shapes: clear alone, one vector, or both
          // vectors.
          if (clear && (offset.HasValue || scale.HasValue))
          {
            throw new System.Exception(Name + ": `clear` is exclusive with offset/scale.");
          }
          if (!clear && !offset.HasValue && !scale.HasValue)
          {
            throw new System.Exception(Name + ": supply `offset`, `scale`, or `clear: true`.");
          }
          var result = KKMCPPlugin.RunOnMainThreadSync(
            () => Apply(materialName, origin, propertyName, offset, scale, clear),
            10000
            );
          return MakerContext.SuccessResult(result);
        }

        /// <summary>
        /// Returns null, which counts as "not supplied", when the key is missing, is not a JSON
        /// array, or has fewer than two items; only the first two items are read, so [1,2,3] gives
        /// (1,2).
        /// </summary>
        static System.Nullable<Vector2> ReadVec2(JObject args, string key)
        {
          var arr = args[key] as JArray;
          if (arr == null || arr.Count < 2)
          {
            return null;
          }
          return new Vector2(arr[0].Value<float>(), arr[1].Value<float>());
        }

        static string Apply(string materialName, string origin, string propertyName,
                          System.Nullable<Vector2> offset, System.Nullable<Vector2> scale, bool clear)
        {
          var chaCtrl = MakerContext.RequireChaCtrl();
          if (chaCtrl.gameObject == null)
          {
            throw new System.Exception("maker_set_chara_material_texture_transform: ChaControl.gameObject is null.");
          }

          // Clearing passes null for both values, and the two return values are not checked, so
          // this branch returns its message whatever the calls report.
          if (clear)
          {
            MakerMaterialEditorReflection.SetTextureOffset(chaCtrl.gameObject, materialName, origin, propertyName, null);
            MakerMaterialEditorReflection.SetTextureScale(chaCtrl.gameObject, materialName, origin, propertyName, null);
            return "Cleared texture transform on " + materialName + "/" + propertyName + ".";
          }

          var appliedSummary = "";
          // Offset is written before scale; if the scale write then returns false, the exception
          // is thrown after the offset change has already been made.
          if (offset.HasValue)
          {
            if (!MakerMaterialEditorReflection.SetTextureOffset(
              chaCtrl.gameObject, materialName, origin, propertyName, offset))
            {
              throw new System.Exception("maker_set_chara_material_texture_transform: SetTextureOffset returned false.");
            }
            appliedSummary += "offset=[" + offset.Value.x.ToString() + "," + offset.Value.y.ToString() + "] ";
          }
          if (scale.HasValue)
          {
            if (!MakerMaterialEditorReflection.SetTextureScale(
              chaCtrl.gameObject, materialName, origin, propertyName, scale))
            {
              throw new System.Exception("maker_set_chara_material_texture_transform: SetTextureScale returned false.");
            }
            appliedSummary += "scale=[" + scale.Value.x.ToString() + "," + scale.Value.y.ToString() + "]";
          }
          // Trim drops the trailing space left when only offset was set; for offset [0.5,0] and
          // scale [2,2] on Body/_MainTex this gives "Texture transform on Body/_MainTex:
          // offset=[0.5,0] scale=[2,2]."
          return "Texture transform on " + materialName + "/" + propertyName + ": " + appliedSummary.Trim() + ".";
        }
    };
} 
