/*
 * Lists the interpolable models in Timeline's internal list through reflection, optionally
 * filtered, with the extra arguments each one needs when registered. The constructor throws unless
 * Timeline and the list, owner and id members resolved, so the tool cannot be created without
 * them. Execute reads the filters, runs Build on the main thread and wraps the compact JSON in a
 * content array with one text item. Build counts and filters the models. DescribeArgs asks the
 * KKPE and MaterialEditor helpers which arguments each kept model requires.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Lists the InterpolableModels Timeline knows (its "Add Interpolable" menu): the
    /// (owner, id) pairs studio_timeline_register_interpolable accepts, with the extra
    /// arguments each one takes.
    /// </summary>
    internal class StudioTimelineListInterpolableModelsTool : ITool
    {
        public StudioTimelineListInterpolableModelsTool()
        {
            if (!TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_timeline_list_interpolable_models unavailable.");
            }
            // The name member is not required here; Build reports name null when it did not
            // resolve.
            if (TimelineReflection.InterpolableModelsListField == null || TimelineReflection.ModelOwnerField == null
                || TimelineReflection.ModelIdField == null)
            {
                throw new Exception("Timeline._interpolableModelsList / InterpolableModel.owner,id not resolvable.");
            }
        }

        public string Name { get { return "studio_timeline_list_interpolable_models"; } }

        public string Description
        {
            get
            {
                return "List the interpolable models Timeline offers (its 'Add Interpolable' menu) as (owner, id, name) — the pairs studio_timeline_register_interpolable accepts. Each entry names the extra register arguments it takes: requiredArgs (e.g. boneName for KKPE bone models, rendererName + blendShapeIndex for KKPE blend shapes, materialName / propertyName / rendererName for MaterialEditor models) and optionalArgs (boneName for guideObject* models: an FK/IK bone instead of the object itself). Optional owner / id filters (case-insensitive substring). Requires Studio mode and Timeline mod.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["owner"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional case-insensitive substring filter on the model owner (e.g. 'Timeline', 'KKPE', 'MaterialEditor')."
                };
                props["id"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional case-insensitive substring filter on the model id (e.g. 'guideObject')."
                };
                return new JObject { ["type"] = "object", ["properties"] = props };
            }
        }

        public JObject Execute(JObject arguments)
        {
            string ownerFilter = ReadFilter(arguments, "owner");
            string idFilter = ReadFilter(arguments, "id");

            // The model list belongs to the live Timeline instance and is read on the main thread,
            // with 10000 as the wait limit passed to RunOnMainThreadSync.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Build(ownerFilter, idFilter), 10000);

            JObject text = new JObject();
            text["type"] = "text";
            // Formatting.None keeps the JSON on one line inside the text item.
            text["text"] = result.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(text);
            return new JObject { ["content"] = content };
        }

        private static string ReadFilter(JObject arguments, string key)
        {
            if (arguments == null || arguments[key] == null || arguments[key].Type == JTokenType.Null) return null;
            string v = arguments[key].Value<string>();
            // Lowercasing here and lowercasing owner and id in Build makes the substring match
            // case-insensitive; an empty string disables the filter.
            return string.IsNullOrEmpty(v) ? null : v.ToLowerInvariant();
        }

        private static JObject Build(string ownerFilter, string idFilter)
        {
            object tl = TimelineReflection.TimelineInstance;
            // The instance can be null on any call, so it is checked here rather than in the
            // constructor.
            if (tl == null)
            {
                throw new Exception("Timeline singleton instance not available yet.");
            }
            IList list = TimelineReflection.InterpolableModelsListField.GetValue(tl) as IList;
            if (list == null)
            {
                throw new Exception("studio_timeline_list_interpolable_models: Timeline._interpolableModelsList is null.");
            }

            JArray models = new JArray();
            int total = 0;
            for (int i = 0; i < list.Count; i++)
            {
                object m = list[i];
                if (m == null) continue;
                // total counts every non-null model before filtering, so returned is never larger
                // than total.
                total++;
                string owner = TimelineReflection.ModelOwnerField.GetValue(m) as string;
                string id = TimelineReflection.ModelIdField.GetValue(m) as string;
                string name = TimelineReflection.ModelNameField != null ? TimelineReflection.ModelNameField.GetValue(m) as string : null;
                // With a filter set, a model whose owner or id is null is dropped, since it cannot
                // contain the substring.
                if (ownerFilter != null && (owner == null || owner.ToLowerInvariant().IndexOf(ownerFilter) < 0)) continue;
                if (idFilter != null && (id == null || id.ToLowerInvariant().IndexOf(idFilter) < 0)) continue;

                JObject entry = new JObject();
                entry["owner"] = owner;
                entry["id"] = id;
                entry["name"] = name;
                JArray required = new JArray();
                JArray optional = new JArray();
                DescribeArgs(owner, id, required, optional);
                // Empty argument lists are left out of the entry rather than written as empty
                // arrays.
                if (required.Count > 0) entry["requiredArgs"] = required;
                if (optional.Count > 0) entry["optionalArgs"] = optional;
                models.Add(entry);
            }

            JObject result = new JObject();
            result["total"] = total;
            result["returned"] = models.Count;
            if (ownerFilter != null) result["ownerFilter"] = ownerFilter;
            if (idFilter != null) result["idFilter"] = idFilter;
            result["models"] = models;
            return result;
        }

        /// <summary>The register arguments beyond (owner, id, objectId), as InterpolableRegistrar checks them.</summary>
        private static void DescribeArgs(string owner, string id, JArray required, JArray optional)
        {
            // KKPE is checked first, so its models never reach the MaterialEditor or guideObject
            // branches; a KKPE model that is not a bone model is given the blend-shape arguments.
            if (KkpeReflection.IsKkpeModel(owner, id))
            {
                if (KkpeReflection.IsBoneModel(owner, id))
                {
                    required.Add("boneName");
                }
                else
                {
                    required.Add("rendererName");
                    required.Add("blendShapeIndex");
                }
            }
            else if (MaterialEditorTimelineBridge.IsMaterialEditorModel(owner))
            {
                // Validate names the first missing argument; the smallest set it accepts is the answer.
                if (MaterialEditorTimelineBridge.Validate(id, null, null, "r") == null)
                {
                    required.Add("rendererName");
                }
                else if (MaterialEditorTimelineBridge.Validate(id, "m", null, null) == null)
                {
                    required.Add("materialName");
                }
                else if (MaterialEditorTimelineBridge.Validate(id, "m", "p", null) == null)
                {
                    required.Add("materialName");
                    required.Add("propertyName");
                }
            }
            else if (id != null && id.StartsWith("guideObject", StringComparison.Ordinal))
            {
                optional.Add("boneName");
            }
        }
    }
}
