/*
 * Sets or clears the tiling and offset overrides of one texture property on a Studio character's
 * material through MaterialEditorReflection. Execute normalises the property name and reads
 * optional two-number offset and scale arrays with ReadVec2. It rejects clear mixed with values,
 * and also rejects a request that asks for nothing. Apply then runs through RunOnMainThreadSync
 * and resolves the character's GameObject. It either passes null to both setters to clear, or sets
 * whichever vectors are present and builds a summary string. Vec2Schema supplies the shared array
 * schema for offset and scale.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor
{
    /// <summary>
    /// Set UV transform (tiling + offset) on a named texture property for an OCIChar's
    /// material via MaterialEditor. <c>propertyName</c> must be a texture property name
    /// on the target shader (typically <c>_MainTex</c>).
    ///
    /// Either or both of <c>offset</c> and <c>scale</c> may be supplied. Pass
    /// <c>clear:true</c> to drop both overrides.
    /// </summary>
    internal class StudioSetCharaMaterialTextureTransformTool : ITool
    {
        public StudioSetCharaMaterialTextureTransformTool()
        {
            // Whatever EnsureAvailableOrThrow throws propagates out of construction, before
            // Execute can be called.
            MaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_set_chara_material_texture_transform";

        public string Description =>
            "Set tiling / offset on a texture property (e.g. _MainTex) of an OCIChar's " +
            "material via MaterialEditor. `offset` and `scale` are [x,y] arrays; either or " +
            "both may be supplied. Pass `clear: true` to remove both overrides. Requires " +
            "MaterialEditor and Studio mode.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                ["materialName"] = new JObject { ["type"] = "string", ["description"] = "Target material name." },
                ["propertyName"] = new JObject { ["type"] = "string", ["description"] = "Texture property name (underscore optional)." },
                ["offset"] = Vec2Schema("Texture offset [x,y]."),
                ["scale"] = Vec2Schema("Texture tiling [x,y]."),
                ["clear"] = new JObject { ["type"] = "boolean", ["description"] = "If true, drops both offset & scale overrides (mutually exclusive with offset/scale)." }
            },
            ["required"] = new JArray { "objectId", "materialName", "propertyName" }
        };

        /// <summary>
        /// Offset and scale share this shape of exactly two numbers, which matches the two floats
        /// ReadVec2 reads.
        /// </summary>
        private static JObject Vec2Schema(string desc)
        {
            return new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = "number" },
                ["minItems"] = 2,
                ["maxItems"] = 2,
                ["description"] = desc
            };
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_set_chara_material_texture_transform: arguments required.");

            int objectId = arguments["objectId"].Value<int>();
            string materialName = arguments["materialName"].Value<string>();
            // The raw propertyName goes through NormaliseProperty before use, so Apply and the
            // summary both see the normalised form rather than the caller's text.
            string propertyName = MaterialEditorReflection.NormaliseProperty(arguments["propertyName"].Value<string>());
            // clear is true only when the key is present, non-null and true; an absent or null key
            // counts as false.
            bool clear = arguments["clear"] != null && arguments["clear"].Type != JTokenType.Null && arguments["clear"].Value<bool>();

            Vector2? offset = ReadVec2(arguments, "offset");
            Vector2? scale = ReadVec2(arguments, "scale");

            // Exactly one mode must be chosen: clear alone, or at least one of offset and scale.
            // For example, clear:true with offset [0,0] is rejected, and so is a call with none of
            // the three.
            if (clear)
            {
                if (offset.HasValue || scale.HasValue)
                    throw new Exception("studio_set_chara_material_texture_transform: `clear` is exclusive with offset/scale.");
            }
            else if (!offset.HasValue && !scale.HasValue)
            {
                throw new Exception("studio_set_chara_material_texture_transform: supply `offset`, `scale`, or `clear: true`.");
            }

            // Apply runs through RunOnMainThreadSync with 10000 as the second argument, and its
            // summary becomes the success text.
            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, materialName, propertyName, offset, scale, clear),
                10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static Vector2? ReadVec2(JObject args, string key)
        {
            // A value that is not a JSON array, or has fewer than two items, counts as not
            // supplied. Items past the second are ignored, so [0.5, 0.25, 9] gives (0.5, 0.25).
            var arr = args[key] as JArray;
            if (arr == null || arr.Count < 2) return null;
            return new Vector2(arr[0].Value<float>(), arr[1].Value<float>());
        }

        private static string Apply(int objectId, string materialName, string propertyName,
            Vector2? offset, Vector2? scale, bool clear)
        {
            var go = MaterialEditorReflection.ResolveOciCharGameObject(
                objectId, "studio_set_chara_material_texture_transform");
            string appliedSummary = "";

            if (clear)
            {
                // Clearing passes null to both setters and ignores their return values, so a clear
                // request always reaches the success message once the GameObject is resolved.
                MaterialEditorReflection.SetTextureOffset(go, materialName, propertyName, null);
                MaterialEditorReflection.SetTextureScale(go, materialName, propertyName, null);
                return $"Cleared texture transform on {materialName}/{propertyName} for objectId={objectId}.";
            }

            // Offset is set before scale, so if SetTextureScale then returns false, the exception
            // is thrown after the offset change has already been made.
            if (offset.HasValue)
            {
                if (!MaterialEditorReflection.SetTextureOffset(go, materialName, propertyName, offset))
                    throw new Exception("studio_set_chara_material_texture_transform: SetTextureOffset returned false.");
                // The trailing space separates the offset part from a following scale part, and
                // Trim removes it when only offset was set.
                appliedSummary +=
                    $"offset=[{offset.Value.x},{offset.Value.y}] ";
            }
            if (scale.HasValue)
            {
                if (!MaterialEditorReflection.SetTextureScale(go, materialName, propertyName, scale))
                    throw new Exception("studio_set_chara_material_texture_transform: SetTextureScale returned false.");
                appliedSummary +=
                    $"scale=[{scale.Value.x},{scale.Value.y}]";
            }
            // For example, offset [0.5,0] with scale [2,2] gives "offset=[0.5,0] scale=[2,2]"
            // inside the summary.
            return $"Texture transform on {materialName}/{propertyName}: {appliedSummary.Trim()} (objectId={objectId}).";
        }
    }
}
