/*
 * Reads blend-shape weights from the renderers that KKPE's blend-shape editor tracks on one Studio
 * object, and returns them as JSON inside a single MCP text block. Execute pulls the optional
 * filters out of the raw arguments and hands Apply to the main-thread runner. Apply resolves the
 * object, its PoseController and the editor through KkpeReflection. It then walks the editor's
 * renderer dictionary, finds a SkinnedMeshRenderer for each entry and lists the shapes that pass
 * the filters. Nothing is kept between calls.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.KKPE
{
    /// <summary>
    /// studio_kkpe_get_blend_shapes — reads the current blend-shape weights for
    /// every SkinnedMeshRenderer tracked by KKPE's BlendShapesEditor on the
    /// supplied OCI. Optionally filter to one renderer / blendshape.
    /// </summary>
    internal class StudioKkpeGetBlendShapesTool : ITool
    {
        /// <summary>
        /// Construction fails outright when KKPE or its blend-shape editor can't be reached by
        /// reflection, so the tool only exists when Apply's reflection lookups have something to
        /// resolve against.
        /// </summary>
        public StudioKkpeGetBlendShapesTool()
        {
            if (!KkpeReflection.Available)
                throw new Exception("KKPE not loaded — studio_kkpe_get_blend_shapes unavailable.");
            if (!KkpeReflection.BlendShapeAvailable)
                throw new Exception("KKPE BlendShapesEditor not introspectable on this build.");
        }

        public string Name { get { return "studio_kkpe_get_blend_shapes"; } }

        public string Description
        {
            get
            {
                return "Read blend-shape weights for an OCI's skinned-mesh renderers via KKPE. " +
                       "Returns one entry per renderer with each shape's index, name, and " +
                       "current weight (0..100, KKPE/Unity convention). Optionally filter by " +
                       "rendererName (full path, last segment, or '/<name>' suffix), " +
                       "blendShapeName, or blendShapeIndex. Requires Studio mode and KKPE mod.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // Only objectId is required; the three filters are optional, and when several are
                // given a shape must pass all of them (see Apply).
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();

                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCI to read."
                };
                props["rendererName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional renderer filter (full path, last segment, or '/<name>' suffix)."
                };
                props["blendShapeName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional blendshape name filter (exact match)."
                };
                props["blendShapeIndex"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Optional blendshape index filter."
                };

                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_kkpe_get_blend_shapes: arguments required.");

            int objectId = arguments["objectId"].Value<int>();
            // A missing filter and an explicit JSON null are treated the same: both leave that
            // filter off.
            string rendererName = arguments["rendererName"] != null && arguments["rendererName"].Type != JTokenType.Null
                ? arguments["rendererName"].Value<string>() : null;
            string blendShapeName = arguments["blendShapeName"] != null && arguments["blendShapeName"].Type != JTokenType.Null
                ? arguments["blendShapeName"].Value<string>() : null;
            // blendShapeIndex is an int? so that index 0 stays a real filter instead of reading as
            // unset.
            int? blendShapeIndex = null;
            if (arguments["blendShapeIndex"] != null && arguments["blendShapeIndex"].Type != JTokenType.Null)
            {
                blendShapeIndex = arguments["blendShapeIndex"].Value<int>();
            }

            // Apply reads scene objects and Unity components, so it runs through
            // KKMCPPlugin.RunOnMainThreadSync, and its JObject result is used directly below.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(objectId, rendererName, blendShapeName, blendShapeIndex), 5000);

            // The payload is serialized compactly and wrapped as the only item of an MCP content
            // array.
            JObject textBlock = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { textBlock } };
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        private static JObject Apply(int objectId, string rendererName,
                                      string blendShapeName, int? blendShapeIndex)
        {
            // Each lookup below fails with its own message, so the caller can tell whether Studio,
            // the object, the PoseController or the editor was missing.
            var studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out global::Studio.ObjectCtrlInfo oci))
            {
                throw new Exception("studio_kkpe_get_blend_shapes: objectId " + objectId + " not found.");
            }

            var poseComp = KkpeReflection.GetPoseController(oci);
            if (poseComp == null)
            {
                throw new Exception("studio_kkpe_get_blend_shapes: KKPE PoseController not on objectId " + objectId + ".");
            }
            var editor = KkpeReflection.GetEditor(poseComp, "_blendShapesEditor");
            if (editor == null)
            {
                throw new Exception("studio_kkpe_get_blend_shapes: KKPE BlendShapesEditor not available for objectId " + objectId + ".");
            }

            // The renderer map is a non-generic IDictionary read by reflection; an empty map is
            // reported as an error rather than as an empty list.
            var dict = KkpeReflection.GetBlendRenderers(editor);
            if (dict == null || dict.Count == 0)
            {
                throw new Exception("studio_kkpe_get_blend_shapes: no blendshape renderers found (editor may not be initialised).");
            }

            // Fallback path map, used when a renderer can't be extracted
            // directly from KKPE's entry.
            var smrPathMap = KkpeReflection.BuildSmrPathMap(oci);

            var results = new JArray();
            foreach (DictionaryEntry entry in dict)
            {
                // The renderer filter is matched against the display key before any renderer is
                // resolved, so filtered-out entries cost no lookups.
                string key = KkpeReflection.RendererKeyName(entry.Key);
                if (!string.IsNullOrEmpty(rendererName) &&
                    !KkpeReflection.MatchesRendererName(key, rendererName))
                    continue;

                var smr = KkpeReflection.ExtractSkinnedMeshRenderer(entry.Value, entry.Key);
                // When KKPE's entry yields no renderer, the path map is tried with the full key
                // and then with its last path segment; for example, key 'a/b/c' is tried as
                // 'a/b/c' and then as 'c'.
                if (smr == null && smrPathMap != null)
                {
                    if (smrPathMap.TryGetValue(key, out var found))
                        smr = found;
                    else
                    {
                        string trailing = key.IndexOf('/') >= 0
                            ? key.Substring(key.LastIndexOf('/') + 1) : key;
                        if (smrPathMap.TryGetValue(trailing, out found))
                            smr = found;
                    }
                }
                // Entries with no renderer or no shared mesh are dropped without a message and are
                // absent from the results.
                if (smr == null || smr.sharedMesh == null) continue;

                // blendShapeCount is the mesh's full count, even when the filters below keep fewer
                // shapes.
                var rendJ = new JObject
                {
                    ["rendererName"] = key,
                    ["blendShapeCount"] = smr.sharedMesh.blendShapeCount
                };
                var shapes = new JArray();
                for (int i = 0; i < smr.sharedMesh.blendShapeCount; i++)
                {
                    string name = smr.sharedMesh.GetBlendShapeName(i);
                    // The index and name filters combine, so a shape is kept only if it passes
                    // both. A renderer whose shapes all fail is still listed with an empty
                    // blendShapes array, and an out-of-range index gives empty arrays on every
                    // renderer.
                    if (blendShapeIndex.HasValue && i != blendShapeIndex.Value)
                        continue;
                    if (!string.IsNullOrEmpty(blendShapeName) &&
                        !string.Equals(name, blendShapeName, StringComparison.Ordinal))
                        continue;

                    var sj = new JObject
                    {
                        ["index"] = i,
                        ["name"] = name,
                        ["weight"] = smr.GetBlendShapeWeight(i)
                    };
                    shapes.Add(sj);
                }
                rendJ["blendShapes"] = shapes;
                results.Add(rendJ);
            }

            // Results can only be empty when the renderer filter matched nothing or no entry
            // resolved to a mesh. The key list below uses each raw key's ToString, not
            // RendererKeyName, and writes a null key as an empty string.
            if (results.Count == 0)
            {
                // Return a useful diagnostic listing the renderer keys we DID have.
                var available = new JArray();
                foreach (object k in dict.Keys) available.Add(k != null ? k.ToString() : "");
                return new JObject
                {
                    ["objectId"] = objectId,
                    ["renderers"] = results,
                    ["availableRenderers"] = available
                };
            }

            return new JObject
            {
                ["objectId"] = objectId,
                ["renderers"] = results
            };
        }
    }
}
