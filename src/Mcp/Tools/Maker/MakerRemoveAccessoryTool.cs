/*
 * Clears one accessory slot on the current coordinate. Execute checks that slot is present and not
 * JSON null, runs Apply on the main thread with a 20000 timeout argument, and wraps the returned
 * message with MakerContext.SuccessResult. Apply checks the slot against the real length of
 * accessory.parts. It then sets the slot to the empty type with id 0 and an empty parent,
 * refreshes that slot and persists the coordinate.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Clear an accessory slot. Equivalent to maker_set_accessory with type=120 (ao_none) and id=0; provided as a
    /// discoverable top-level tool because removal is a common operation.
    /// </summary>
    internal class MakerRemoveAccessoryTool : ITool
    {
        /// <summary>
        /// Same value as EmptySlotType in MakerSetAccessoryTool, so both tools write the same empty
        /// marker.
        /// </summary>
        private const int EmptySlotType = 120;

        public string Name => "maker_remove_accessory";
        public string Description => "Clear an accessory slot (sets type to 120=ao_none, id=0). Requires Maker mode.";

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["slot"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 19, ["description"] = "Accessory slot index 0..19." }
                    },
                    ["required"] = new JArray { "slot" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["slot"] == null || arguments["slot"].Type == JTokenType.Null)
                throw new Exception("maker_remove_accessory: slot required.");
            int slot = arguments["slot"].Value<int>();
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync(() => Apply(slot), 20000));
        }

        private static string Apply(int slot)
        {
            var chaCtrl = MakerContext.RequireChaCtrl();
            var coord = chaCtrl.nowCoordinate;
            var accessory = coord != null ? coord.accessory : null;
            if (accessory == null || accessory.parts == null)
                throw new Exception("maker_remove_accessory: accessory data is not accessible on the current coordinate.");
            var parts = accessory.parts;
            // The schema caps slot at 19, but this check uses the actual parts length. With 20
            // parts, slot 20 fails with the message "out of range (0..19)".
            if (slot < 0 || slot >= parts.Length) throw new Exception($"maker_remove_accessory: slot {slot} out of range (0..{parts.Length - 1}).");

            // Passes an empty parent string and the same true flag that maker_set_accessory passes
            // when it changes type or id.
            MakerContext.ChangeAccessory(chaCtrl, slot, EmptySlotType, 0, "", true);
            MakerContext.RefreshAccessorySlot(slot);

            // The sequence is change, then refresh, then persist, which matches the order
            // MakerSetAccessoryTool uses after its edits.
            MakerContext.PersistNowCoordinateToSlot(chaCtrl);

            return $"Accessory slot {slot} cleared.";
        }
    }
}
