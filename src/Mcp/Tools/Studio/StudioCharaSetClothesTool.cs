/*
 * Changes clothing states on a Studio character by calling its state-setting methods by name
 * through CharaDetailReflection. Execute checks objectId, runs Apply on the main thread, and wraps
 * Apply's message as a success result. Apply tries the modes in a fixed order: allState, then slot
 * plus state, then the states array. The first mode present wins, and later fields are ignored.
 * Each value is range-checked in code before its byte cast, and a request that supplies no mode
 * throws at the end.
 */
using System;
using System.Collections.Generic;
using KKMCP.Mcp.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Drives ChaControl.SetClothesState / SetClothesStateAll on OCIChar.charInfo.
    /// Clothing states: 0 = On (full), 1 = Half, 2 = Off (removed).
    /// </summary>
    internal class StudioCharaSetClothesTool : ITool
    {
        public string Name { get { return "studio_chara_set_clothes"; } }

        public string Description
        {
            get { return "Set clothing state on an OCIChar. state values: 0=on, 1=half, 2=off. Three input modes: allState (every slot 0..7), slot+state (single slot 0..7), or states (per-slot array, null entries skip). Mutually exclusive. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." };
                props["allState"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 2, ["description"] = "Set every clothing slot 0..7 to this state (0=on / 1=half / 2=off)." };
                props["slot"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 7, ["description"] = "Single slot index 0..7. Pair with state." };
                props["state"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 2, ["description"] = "State for the single slot (0=on / 1=half / 2=off). Pair with slot." };
                props["states"] = new JObject
                {
                    ["type"] = "array",
                    ["maxItems"] = 8,
                    ["items"] = new JObject { ["type"] = new JArray { "integer", "null" } },
                    ["description"] = "Per-slot states; entries 0..2 set, null entries skip."
                };
                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // The id is validated before scheduling; a non-integer objectId throws from Value<int>
            // here on the calling thread.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_clothes: objectId required.");
            int objectId = arguments["objectId"].Value<int>();

            // Apply touches the character, so it is run on the main thread, and this call waits
            // for its result string.
            string result = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(objectId, arguments); }, 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, JObject args)
        {
            ChaControl ctrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_clothes").charInfo;
            // No state call is attempted when the character lookup yields no ChaControl.
            if (ctrl == null) throw new Exception("studio_chara_set_clothes: OCIChar.charInfo is null.");

            // A JSON null allState is treated as absent, so the request can still reach the slot
            // or array modes.
            if (args["allState"] != null && args["allState"].Type != JTokenType.Null)
            {
                int s = args["allState"].Value<int>();
                // The 0..2 bound is enforced here as well as in the schema, and the value is cast
                // to byte only after it passes.
                if (s < 0 || s > 2) throw new Exception("studio_chara_set_clothes: allState must be 0..2.");
                CharaDetailReflection.TryInvoke(ctrl, "SetClothesStateAll", (byte)s);
                return "All clothing slots set to state=" + s + " on objectId=" + objectId + ".";
            }

            if (args["slot"] != null && args["slot"].Type != JTokenType.Null &&
                args["state"] != null && args["state"].Type != JTokenType.Null)
            {
                int slot = args["slot"].Value<int>();
                int state = args["state"].Value<int>();
                // Slot and state are both checked before the single call, so an invalid pair
                // changes nothing.
                if (slot < 0 || slot > 7) throw new Exception("studio_chara_set_clothes: slot must be 0..7.");
                if (state < 0 || state > 2) throw new Exception("studio_chara_set_clothes: state must be 0..2.");
                // The slot is passed as int and the state as byte, alongside false, to match the
                // arguments the named method is looked up with.
                CharaDetailReflection.TryInvoke(ctrl, "SetClothesState", slot, (byte)state, false);
                return "Clothing slot=" + slot + " set to state=" + state + " on objectId=" + objectId + ".";
            }

            var states = args["states"] as JArray;
            // An empty states array is treated the same as no array, so the request falls through
            // to the error below.
            if (states != null && states.Count > 0)
            {
                // Only the first eight entries are read; a 10-entry array processes indices 0..7
                // and ignores the rest instead of rejecting it.
                var n = Math.Min(states.Count, 8);
                var changed = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    if (states[i] == null || states[i].Type == JTokenType.Null) continue;
                    int v = states[i].Value<int>();
                    // Entries are applied one by one, so a bad value at index 3 throws after slots
                    // 0..2 have already been changed, and those changes remain.
                    if (v < 0 || v > 2) throw new Exception("studio_chara_set_clothes: states[" + i + "] must be 0..2.");
                    CharaDetailReflection.TryInvoke(ctrl, "SetClothesState", i, (byte)v, false);
                    changed.Add(i + "=" + v);
                }
                // When every considered entry is null, no state method was called, and the message
                // is returned as a success.
                if (changed.Count == 0) return "studio_chara_set_clothes: no states changed (all entries null).";
                return "Clothing updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
            }

            // This point is reached when allState is absent, slot and state are not both present,
            // and states is missing or empty.
            throw new Exception("studio_chara_set_clothes: provide allState, (slot+state), or states[].");
        }
    }
}
