/*
 * Sets one blendshape weight on a Studio object's skinned-mesh renderer through KKPE's
 * BlendShapesEditor, using reflection. The constructor throws unless KKPE is loaded and its
 * blendshape support can be inspected. Execute parses the arguments into Params and runs Apply on
 * the main thread. Apply goes from the object to its PoseController, then to the editor and its
 * renderer dictionary, and picks a target renderer. If rendererName is given, the first renderer
 * whose key name matches is used. Otherwise the weight goes to the first renderer that accepts it.
 * ApplyOnRenderer calls whichever SetBlendShapeWeight overload it finds, and the reply repeats the
 * object, renderer, identifier and weight.
 */
using System;
using System.Collections;
using System.Reflection;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    internal class StudioKkpeSetBlendShapeTool : ITool
    {
        public StudioKkpeSetBlendShapeTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_set_blend_shape unavailable.");
            if (!KkpeReflection.BlendShapeAvailable)
                throw new Exception("KKPE BlendShapesEditor not introspectable on this build.");
        }

        public string Name => "studio_kkpe_set_blend_shape";
        public string Description =>
            "Set a single blendshape weight on an OCI's skinned-mesh renderer via KKPE. Identify the " +
            "shape by rendererName + (blendShapeIndex OR blendShapeName); rendererName uses path / " +
            "last segment / '/<name>' suffix matching. Without rendererName, the shape is applied to " +
            "the first renderer that exposes it. Weight is on the KKPE/Unity 0..100 scale. Requires Studio mode and KKPE mod.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCI." },
                ["weight"] = new JObject { ["type"] = "number", ["description"] = "Blendshape weight (0..100)." },
                ["rendererName"] = new JObject { ["type"] = "string", ["description"] = "Renderer to target. Path, last segment, or '/<name>' suffix." },
                ["blendShapeName"] = new JObject { ["type"] = "string", ["description"] = "Blendshape name. Use this OR blendShapeIndex." },
                ["blendShapeIndex"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Blendshape index. Use this OR blendShapeName." },
            },
            ["required"] = new JArray { "objectId", "weight" },
        };

        /// <summary>
        /// JSON properties map to typed fields. Validate bounds weight to 0..100, requires any
        /// index to be at least 0, and requires at least one of blendShapeName or blendShapeIndex.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("weight", Required = Required.Always)] public float Weight { get; set; }
            [JsonProperty("rendererName")] public string RendererName { get; set; }
            [JsonProperty("blendShapeName")] public string BlendShapeName { get; set; }
            [JsonProperty("blendShapeIndex")] public int? BlendShapeIndex { get; set; }
            public void Validate(string tool)
            {
                Check.InRange(tool, "weight", Weight, 0f, 100f);
                if (BlendShapeIndex.HasValue) Check.Min(tool, "blendShapeIndex", BlendShapeIndex.Value, 0);
                // Both identifiers may be sent together. In that case ApplyOnRenderer tries the
                // name first and falls back to the index only if the name call can't be made.
                if (string.IsNullOrEmpty(BlendShapeName) && !BlendShapeIndex.HasValue)
                    throw new Exception(tool + ": provide blendShapeName or blendShapeIndex.");
            }
        }

        public JObject Execute(JObject arguments)
        {
            var args = Args.Parse<Params>(arguments, Name);
            var result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(args.ObjectId, args.Weight, args.RendererName, args.BlendShapeName, args.BlendShapeIndex),
                5000
            );

            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = result.ToString(Formatting.None),
                    },
                },
            };
        }

        private static JObject Apply(int objectId, float weight, string rendererName, string blendShapeName, int? blendShapeIndex)
        {
            var studioInstance = global::Studio.Studio.Instance;
            if (studioInstance == null || studioInstance.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            if (!studioInstance.dicObjectCtrl.TryGetValue(objectId, out var oci))
                throw new Exception($"studio_kkpe_set_blend_shape: objectId {objectId} not found.");

            var poseController = KkpeReflection.GetPoseController(oci);
            if (poseController == null)
                throw new Exception($"studio_kkpe_set_blend_shape: KKPE PoseController not on objectId {objectId}.");

            var editor = KkpeReflection.GetEditor(poseController, "_blendShapesEditor");
            if (editor == null)
                throw new Exception($"studio_kkpe_set_blend_shape: KKPE BlendShapesEditor not available for objectId {objectId}.");

            // The dictionary is walked as DictionaryEntry pairs, each a renderer key and a blend
            // renderer value. When it is null or empty the call fails, because nothing could be
            // targeted.
            var dict = KkpeReflection.GetBlendRenderers(editor);
            if (dict == null || dict.Count == 0)
                throw new Exception("studio_kkpe_set_blend_shape: no blendshape renderers found (editor may not be initialised).");

            object targetRenderer = null;
            string resolvedName = null;

            // With a rendererName only one renderer is ever tried. Without one, the search loop
            // below is used.
            if (!string.IsNullOrEmpty(rendererName))
            {
                // The first match in the dictionary's enumeration order wins. Any later renderers
                // that also match are ignored.
                foreach (DictionaryEntry entry in dict)
                {
                    var nm = KkpeReflection.RendererKeyName(entry.Key);
                    if (KkpeReflection.MatchesRendererName(nm, rendererName))
                    {
                        targetRenderer = entry.Value;
                        resolvedName = nm;
                        break;
                    }
                }

                if (targetRenderer == null)
                    throw new Exception($"studio_kkpe_set_blend_shape: renderer '{rendererName}' not found. Use studio_kkpe_state.blendShapeRenderers to list valid names.");

                // If the named renderer doesn't accept the shape, the call fails here and no other
                // renderer is tried.
                if (!ApplyOnRenderer(targetRenderer, blendShapeName, blendShapeIndex, weight))
                    throw new Exception($"studio_kkpe_set_blend_shape: blendshape not found on '{resolvedName}'.");

                var single = new JObject
                {
                    ["objectId"] = objectId,
                    ["rendererName"] = resolvedName,
                };
                // Only the identifiers the caller supplied are echoed back. For example, a request
                // by index alone returns blendShapeIndex and no blendShapeName.
                if (blendShapeName != null) single["blendShapeName"] = blendShapeName;
                if (blendShapeIndex.HasValue) single["blendShapeIndex"] = blendShapeIndex.Value;
                single["weight"] = weight;
                return single;
            }

            // Renderers are tried in dictionary order, and the first one where ApplyOnRenderer
            // returns true receives the weight. Later renderers are left unchanged, even if they
            // have the same shape.
            foreach (DictionaryEntry entry in dict)
            {
                if (ApplyOnRenderer(entry.Value, blendShapeName, blendShapeIndex, weight))
                {
                    var applied = new JObject
                    {
                        ["objectId"] = objectId,
                        ["rendererName"] = entry.Key != null ? entry.Key.ToString() : "",
                    };
                    if (blendShapeName != null) applied["blendShapeName"] = blendShapeName;
                    if (blendShapeIndex.HasValue) applied["blendShapeIndex"] = blendShapeIndex.Value;
                    applied["weight"] = weight;
                    return applied;
                }
            }

            throw new Exception("studio_kkpe_set_blend_shape: blendshape not found on any renderer.");
        }

        /// <summary>
        /// Returns true as soon as one SetBlendShapeWeight overload is found and its call doesn't
        /// throw. The order is (string, float) when a name is given, then (int, float, bool), then
        /// (int, float) when an index is given. An exception from any call is swallowed and the
        /// next option is tried. False means no overload applied or every attempt threw.
        /// </summary>
        private static bool ApplyOnRenderer(object blendRenderer, string blendShapeName, int? blendShapeIndex, float weight)
        {
            if (blendRenderer == null) return false;
            var type = blendRenderer.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            if (!string.IsNullOrEmpty(blendShapeName))
            {
                // GetMethod with explicit parameter types matches only that exact signature.
                // Overloads with other parameter lists are not picked up here.
                var byName = type.GetMethod("SetBlendShapeWeight", flags, null, new[] { typeof(string), typeof(float) }, null);
                if (byName != null)
                {
                    try
                    {
                        byName.Invoke(blendRenderer, new object[] { blendShapeName, weight });
                        return true;
                    }
                    catch { }
                }
            }

            if (blendShapeIndex.HasValue)
            {
                var byIdx3 = type.GetMethod("SetBlendShapeWeight", flags, null, new[] { typeof(int), typeof(float), typeof(bool) }, null);
                if (byIdx3 != null)
                {
                    try
                    {
                        // The third argument is always passed as false.
                        byIdx3.Invoke(blendRenderer, new object[] { blendShapeIndex.Value, weight, false });
                        return true;
                    }
                    catch { }
                }
                var byIdx2 = type.GetMethod("SetBlendShapeWeight", flags, null, new[] { typeof(int), typeof(float) }, null);
                if (byIdx2 != null)
                {
                    try
                    {
                        byIdx2.Invoke(blendRenderer, new object[] { blendShapeIndex.Value, weight });
                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }
    }
}
