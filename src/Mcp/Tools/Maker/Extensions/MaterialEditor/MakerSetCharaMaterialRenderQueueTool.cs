/*
 * Sets a render-queue override on a named material of the active Maker character through
 * MakerMaterialEditorReflection. Constructing the tool runs an availability check first, so an
 * instance exists only when that check does not throw. Execute reads the material name, integer
 * queue and optional origin, and runs Apply through KKMCPPlugin.RunOnMainThreadSync. Apply needs
 * the character's GameObject and turns a false result from SetRenderQueue into an exception.
 * Otherwise it returns a one-line summary of the call.
 */
#nullable disable

using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor 
{ 
    class MakerSetCharaMaterialRenderQueueTool : ITool
    {
        public string Name { get { return "maker_set_chara_material_render_queue"; } }
        public string Description { get
          {
            return
              "Set the renderQueue override on a Maker character's material via MaterialEditor. "
              + "Reference: Background=1000, Geometry=2000, AlphaTest=2450, Transparent=3000, Overlay=4000. "
              + "Requires Maker mode and KK_MaterialEditor.dll. Pass a default queue value to undo.";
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
                          { "renderQueue", new JObject
                            {
                                { "type", "integer" },
                                { "description", "Render queue value (typical 1000..4000)." },
                            } },
                          { "origin", new JObject
                            {
                                { "type", "string" },
                                { "description", "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>' (from maker_list_chara_materials). Restricts the write to that one slot. Omit to write every slot carrying the material." },
                            } },
                      } },
                    { "required", new JArray { "materialName", "renderQueue" } },
                };
            }
        }

        public MakerSetCharaMaterialRenderQueueTool()
        {
          // Because the check runs in the constructor, a failed check surfaces when the tool
          // object is created rather than on each call.
          MakerMaterialEditorReflection.EnsureAvailableOrThrow(Name);
        }

        public JObject Execute(JObject arguments)
        {
          if (arguments == null)
          {
            throw new System.Exception(Name + ": arguments required.");
          }
          var materialName = arguments["materialName"].Value<string>();
          // Value<int> converts the JSON token; the queue is passed on as given, with no range
          // check against the 1000..4000 values in the description.
          var value = arguments["renderQueue"].Value<int>();
          // A present JSON null also yields null here, so both cases mean "every slot carrying the
          // material".
          var origin = arguments["origin"] != null ? arguments["origin"].Value<string>() : null;
          var result = KKMCPPlugin.RunOnMainThreadSync(
            () => Apply(materialName, origin, value),
            10000
            );
          return MakerContext.SuccessResult(result);
        }

        static string Apply(string materialName, string origin, int value)
        {
          var chaCtrl = MakerContext.RequireChaCtrl();
          // The reflection call needs the GameObject as its target, so a missing one is reported
          // by name instead of failing deeper inside the call.
          if (chaCtrl.gameObject == null)
          {
            throw new System.Exception("maker_set_chara_material_render_queue: ChaControl.gameObject is null.");
          }
          var ok = MakerMaterialEditorReflection.SetRenderQueue(
            chaCtrl.gameObject,
            materialName,
            origin,
            value
            );
          if (!ok)
          {
            throw new System.Exception(
              "maker_set_chara_material_render_queue: SetRenderQueue returned false (material not found?)."
            );
          }
          // For example materialName "Hair", origin "hair:front", value 3000 gives
          // "SetRenderQueue(Hair @hair:front, 3000)."; with no origin the " @..." part is left
          // out.
          return "SetRenderQueue(" + materialName + (string.IsNullOrEmpty(origin) ? "" : " @" + origin) + ", " + value.ToString() + ").";
        }
    };
} 
