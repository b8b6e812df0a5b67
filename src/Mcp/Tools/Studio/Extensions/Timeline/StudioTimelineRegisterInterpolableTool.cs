/*
 * Lets an MCP tool call attach a Timeline interpolable model to one Studio object. The constructor
 * checks the reflected Timeline handles up front, so the tool cannot be built when any of them is
 * missing. Execute parses and validates the arguments into Params. It runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync and wraps the JSON that Apply returns as a single text content
 * item. Apply finds the object by its dicObjectCtrl key and hands the work to
 * InterpolableRegistrar.Register. A null result becomes an exception carrying the registrar's
 * error text; otherwise Apply returns the index, the two flags and the echoed inputs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Studio;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    internal class StudioTimelineRegisterInterpolableTool : ITool
    {
        /// <summary>
        /// The four checks run in order and the first failure throws, so the message names only the
        /// first missing piece, for example Timeline itself before any of its reflected members.
        /// </summary>
        public StudioTimelineRegisterInterpolableTool()
        {
            if (!TimelineReflection.Available)
            {
                throw new System.Exception("Timeline not loaded — studio_timeline_register_interpolable unavailable.");
            }
            if (TimelineReflection.InterpolableModelsListField == null)
            {
                throw new System.Exception("Timeline._interpolableModelsList not resolvable.");
            }
            if (TimelineReflection.InterpolablesField == null)
            {
                throw new System.Exception("Timeline._interpolables not resolvable.");
            }
            if (TimelineReflection.AddInterpolableInstance == null)
            {
                throw new System.Exception("Timeline.AddInterpolable(InterpolableModel) not resolvable.");
            }
        }

        public string Name { get { return "studio_timeline_register_interpolable"; } }
        public string Description { get { return "Attach a Timeline InterpolableModel to an OCI so keyframes can be written to it (equivalent to Timeline's UI 'Add Interpolable'). Pick the model via (owner, id) — discover valid pairs with studio_timeline_list_interpolable_models. For per-bone models (guideObjectPos / guideObjectRot / guideObjectScale), pass boneName ('cf_t_*' for FK, 'cf_j_*' for IK, or specials like 'Look At Target'). KKPE owner='KKPE' models extend this: bonePos/boneRot/boneScale take boneName (any descendant transform of the OCI), while lastBlendShape / groupBlendShape* take rendererName + blendShapeIndex. MaterialEditor owner='MaterialEditor' models (floatProperty / colorProperty / textureProperty* take materialName + propertyName; shader / renderQueue take materialName; targetEnabled / shadowCastingMode / receiveShadows take rendererName) work on items and characters without the ME window. Idempotent: returns the existing interpolable index if already registered. Requires Studio mode and Timeline mod (plus KKPE / MaterialEditor for those owners)."; } }

        /// <summary>
        /// Only owner, id and objectId are required here. The schema does not tie the optional
        /// fields to particular models, so a blendshape model sent without rendererName still
        /// passes the schema.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                JObject owner = new JObject();
                owner["type"] = "string";
                owner["description"] = "Model owner, usually 'Timeline'. See list_interpolable_models.";
                props["owner"] = owner;

                JObject id = new JObject();
                id["type"] = "string";
                id["description"] = "Model id, e.g. 'guideObjectRot', 'guideObjectPos', 'objectEnabled', 'characterEyes'.";
                props["id"] = id;

                JObject objectId = new JObject();
                objectId["type"] = "integer";
                // A minimum of 0 matches the dicObjectCtrl keys that Apply looks up.
                objectId["minimum"] = 0;
                objectId["description"] = "dicKey of the OCI to attach the interpolable to.";
                props["objectId"] = objectId;

                JObject boneName = new JObject();
                boneName["type"] = "string";
                boneName["description"] = "Optional bone name for per-bone models. FK uses 'cf_t_*', IK uses 'cf_j_*'. Also used by KKPE owner='KKPE' bonePos/boneRot/boneScale.";
                props["boneName"] = boneName;

                JObject rendererName = new JObject();
                rendererName["type"] = "string";
                rendererName["description"] = "Required for KKPE owner='KKPE' blendshape models (lastBlendShape / groupBlendShape*). Renderer name (last segment or full path); see studio_list_chara_materials renderer entries for valid values.";
                props["rendererName"] = rendererName;

                JObject blendShapeIndex = new JObject();
                blendShapeIndex["type"] = "integer";
                blendShapeIndex["minimum"] = 0;
                blendShapeIndex["description"] = "Required for KKPE blendshape models. Zero-based blendshape index within the renderer's mesh.";
                props["blendShapeIndex"] = blendShapeIndex;

                JObject materialName = new JObject();
                materialName["type"] = "string";
                materialName["description"] = "MaterialEditor owner only: material name (see studio_list_item_materials / studio_list_chara_materials).";
                props["materialName"] = materialName;

                JObject propertyName = new JObject();
                propertyName["type"] = "string";
                propertyName["description"] = "MaterialEditor owner only: shader property name for float/color/texture models, e.g. 'FillAmount' (leading underscore optional).";
                props["propertyName"] = propertyName;

                JObject schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("owner"); req.Add("id"); req.Add("objectId");
                schema["required"] = req;

                return schema;
            }
        }

        /// <summary>
        /// Apply runs inside RunOnMainThreadSync, and 15000 goes to that helper with it. Any
        /// exception from Args.Parse, from the helper or from Apply leaves Execute without a
        /// content result.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            Params p = Args.Parse<Params>(arguments, Name);
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() =>
                Apply(p.Owner, p.Id, p.ObjectId, p.BoneName, p.RendererName, p.BlendShapeIndex, p.MaterialName, p.PropertyName)
            , 15000);

            JObject text = new JObject();
            text["type"] = "text";
            // The result object is written compactly and placed as a string in the text field, not
            // nested as JSON.
            text["text"] = result.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(text);
            return new JObject { ["content"] = content };
        }

        private static JObject Apply(string owner, string id, int objectId, string boneName, string rendererName, int? blendShapeIndex, string materialName, string propertyName)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            // Both the singleton and its object dictionary must exist before any lookup, since
            // dicObjectCtrl is read on the next step.
            if (studio == null || studio.dicObjectCtrl == null)
            {
                throw new System.Exception("Studio is not active.");
            }

            ObjectCtrlInfo oci;
            // objectId is used only as a dictionary key. A value that passes the schema but has no
            // entry, such as 9999 in a scene without it, throws with the id in the message.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
            {
                throw new System.Exception("register_interpolable: objectId " + objectId + " not found.");
            }

            string error;
            // Registration and all model-specific checks happen in the registrar. Here only a null
            // return signals failure, and error is then read for the message.
            InterpolableRegistrar.RegisterResult result = InterpolableRegistrar.Register(oci, owner, id, boneName, rendererName, blendShapeIndex, out error, materialName, propertyName);
            if (result == null)
            {
                throw new System.Exception("register_interpolable: " + error);
            }

            // index, newlyCreated and usedFallback come from the registrar's result. owner, id and
            // objectId are echoed back as given.
            JObject obj = new JObject();
            obj["index"] = result.Index;
            obj["newlyCreated"] = result.NewlyCreated;
            obj["usedFallback"] = result.UsedFallback;
            obj["owner"] = owner;
            obj["id"] = id;
            obj["objectId"] = objectId;
            // Optional inputs are echoed only when they were supplied, so absent fields are left
            // out. HasValue tests presence, so a blendShapeIndex of 0 still appears.
            if (boneName != null) obj["boneName"] = boneName;
            if (rendererName != null) obj["rendererName"] = rendererName;
            if (blendShapeIndex.HasValue) obj["blendShapeIndex"] = blendShapeIndex.Value;
            if (materialName != null) obj["materialName"] = materialName;
            if (propertyName != null) obj["propertyName"] = propertyName;
            return obj;
        }

        /// <summary>
        /// Params is the deserialization target, and Args.Parse receives it together with the tool
        /// name.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("owner", Required = Required.Always)]
            public string Owner { get; set; }

            [JsonProperty("id", Required = Required.Always)]
            public string Id { get; set; }

            /// <summary>
            /// ObjectId is a non-nullable int, so Required.Always is what makes a missing objectId
            /// an error rather than a silent 0.
            /// </summary>
            [JsonProperty("objectId", Required = Required.Always)]
            public int ObjectId { get; set; }

            [JsonProperty("boneName")]
            public string BoneName { get; set; }

            [JsonProperty("rendererName")]
            public string RendererName { get; set; }

            /// <summary>
            /// Nullable, so leaving blendShapeIndex out can be told apart from passing index 0, and
            /// Apply forwards null in that case.
            /// </summary>
            [JsonProperty("blendShapeIndex")]
            public int? BlendShapeIndex { get; set; }

            [JsonProperty("materialName")]
            public string MaterialName { get; set; }

            [JsonProperty("propertyName")]
            public string PropertyName { get; set; }

            /// <summary>
            /// Only owner and id get the Check.NonEmpty call. boneName, rendererName, materialName
            /// and propertyName are not checked here, and objectId relies on its JsonProperty
            /// requirement.
            /// </summary>
            public void Validate(string tool)
            {
                Check.NonEmpty(tool, "owner", Owner);
                Check.NonEmpty(tool, "id", Id);
            }
        }
    }
}
