/*
 * Sets the part id of one hair slot on the current Maker character. Execute checks that both
 * arguments are present and reads them as integers before switching to the main thread. Apply then
 * bounds-checks the slot against the character's hair parts array, stores the id, applies it with
 * MakerContext.ChangeHair and refreshes that slot's UI.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetHairTool : ITool
    {
        public string Name { get { return "maker_set_hair"; } }
        public string Description
        {
            get
            {
                return "Set the part id of a single hair slot (0=back, 1=front, 2=side, 3=extension). For colors use maker_set_hair_color. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject slot = new JObject();
                slot["type"] = "integer";
                slot["minimum"] = 0;
                slot["maximum"] = 3;
                slot["description"] = "Hair slot: 0=back, 1=front, 2=side, 3=extension.";
                props["hairPartIndex"] = slot;
                JObject id = new JObject();
                id["type"] = "integer";
                id["minimum"] = 0;
                id["description"] = "Part id within the corresponding ChaListDefine hair category.";
                props["partId"] = id;
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("hairPartIndex");
                req.Add("partId");
                schema["required"] = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Missing keys and explicit nulls both fail here, before any main-thread work; a token
            // that will not convert to int throws at the Value<int> calls below.
            if (arguments == null
                || arguments["hairPartIndex"] == null || arguments["hairPartIndex"].Type == JTokenType.Null
                || arguments["partId"] == null || arguments["partId"].Type == JTokenType.Null)
            {
                throw new Exception("maker_set_hair: hairPartIndex and partId required.");
            }
            int slot = arguments["hairPartIndex"].Value<int>();
            int id = arguments["partId"].Value<int>();
            string md = KKMCPPlugin.RunOnMainThreadSync(() => Apply(slot, id), 5000);
            return MakerContext.SuccessResult(md);
        }

        private static string Apply(int slot, int id)
        {
            ChaControl cha = MakerContext.RequireChaCtrl();
            ChaFileHair hair = cha.fileHair;
            if (hair == null || hair.parts == null) { throw new Exception("maker_set_hair: hair data not accessible."); }
            // The slot limit comes from hair.parts.Length at run time, not from the schema maximum
            // of 3.
            if (slot < 0 || slot >= hair.parts.Length) { throw new Exception("maker_set_hair: hairPartIndex " + slot + " out of range (0.." + (hair.parts.Length - 1) + ")."); }

            // The id is written into the hair file data first and then passed to ChangeHair for
            // the same slot; partId itself is never range-checked.
            hair.parts[slot].id = id;
            MakerContext.ChangeHair(cha, slot, id, true);
            MakerContext.RefreshHairSlotUI(slot);
            // For slot 1 and id 12 the reply is "Hair slot 1 set to id 12."
            return "Hair slot " + slot + " set to id " + id + ".";
        }
    }
}
