/*
 * Sets the dress state of one clothing slot on the Maker character and reports the state the game
 * actually applied. Execute requires both kind and state and then runs Apply through the plugin's
 * main-thread helper. Apply validates kind against the live clothesState array and state against
 * 0..3, calls SetClothesState, and reads clothesState[kind] back. When that value differs from the
 * request, it adds a message.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetClothesStateTool : ITool
    {
        /// <summary>
        /// These labels are indexed by kind for the response; a kind past the end falls back to
        /// "kind" plus its number.
        /// </summary>
        private static readonly string[] KindNames =
            { "top", "bot", "bra", "shorts", "gloves", "panst", "socks", "shoesInner", "shoesOuter" };

        public string Name { get { return "maker_set_clothes_state"; } }

        public string Description
        {
            get
            {
                return
                    "Set the dress state of a clothing kind on the Maker character. Kind is 0..8 "
                    + "(top / bot / bra / shorts / gloves / panst / socks / shoesInner / shoesOuter), "
                    + "state is 0..3 (0=fully on, 1=half off, 2=shifted, 3=off). "
                    + "The game snaps to the nearest state the equipped item supports; the response reports the resulting state. "
                    + "Read current states via maker_get_clothes. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["kind"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 8,
                    ["description"] = "Clothing kind 0..8.",
                };
                props["state"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 3,
                    ["description"] = "Dress state 0..3 (0=fully on, 1=half off, 2=shifted, 3=off).",
                };
                schema["properties"] = props;
                var required = new JArray();
                required.Add("kind");
                required.Add("state");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Both arguments are required, and an explicit JSON null counts as missing.
            if (arguments == null
                || arguments["kind"] == null || arguments["kind"].Type == JTokenType.Null
                || arguments["state"] == null || arguments["state"].Type == JTokenType.Null)
            {
                throw new Exception("maker_set_clothes_state: kind and state required.");
            }
            int kind = arguments["kind"].Value<int>();
            int state = arguments["state"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(kind, state), 5000);
            return MakerContext.TextResult(result);
        }

        private static JObject Apply(int kind, int state)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            if (chaCtrl.fileStatus == null || chaCtrl.fileStatus.clothesState == null)
            {
                throw new Exception("maker_set_clothes_state: clothesState is not accessible.");
            }
            // The upper bound comes from the live clothesState length, not from the schema's
            // maximum of 8.
            if (kind < 0 || kind >= chaCtrl.fileStatus.clothesState.Length)
            {
                throw new Exception(string.Format("maker_set_clothes_state: kind {0} out of range (0..{1}).",
                    kind, chaCtrl.fileStatus.clothesState.Length - 1));
            }
            // State is checked before the byte cast below, so an input such as 256 is rejected
            // instead of wrapping to 0.
            if (state < 0 || state > 3)
            {
                throw new Exception(string.Format("maker_set_clothes_state: state {0} out of range (0..3).", state));
            }

            // The game may snap the requested state to one the equipped item supports, so the
            // read-back below is the real resulting state, not necessarily the requested one.
            chaCtrl.SetClothesState(kind, (byte)state, true);
            // The value is read back after the call because the game may store a different state
            // than the one requested.
            int actual = chaCtrl.fileStatus.clothesState[kind];

            var result = new JObject();
            result["ok"] = true;
            result["kind"] = kind;
            result["name"] = kind < KindNames.Length ? KindNames[kind] : "kind" + kind;
            result["requestedState"] = state;
            result["state"] = actual;
            // The message appears only on a mismatch; for example, requesting 1 and reading back 3
            // reports both values.
            if (actual != state)
            {
                result["message"] = string.Format(
                    "Requested state {0} is not supported by the equipped item; the game snapped to {1}.", state, actual);
            }
            return result;
        }
    }
}
