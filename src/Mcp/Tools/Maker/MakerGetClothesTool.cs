/*
 * Builds a read-only JSON snapshot of the current coordinate's clothing for the maker_get_clothes
 * tool. Execute hands BuildSnapshot to KKMCPPlugin.RunOnMainThreadSync, so live game objects are
 * read on the main thread, and wraps the returned JObject with MakerContext.TextResult.
 * BuildSnapshot walks clothes.parts by index. It uses the same index to look up the name table,
 * the dress state in fileStatus.clothesState and the live object in objClothes. Nothing is written
 * back to the character.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Read the current coordinate's clothing state. Lists every kind with its integer part id, the sub-part
    /// IDs (top only), the base color of each color layer, the dress state and whether the live mesh is
    /// loaded/visible.
    /// </summary>
    internal class MakerGetClothesTool : ITool
    {
        /// <summary>
        /// Indexed by position in clothes.parts. An index past the end of this table falls back to
        /// "kind" plus the index, so index 9 is reported as "kind9".
        /// </summary>
        private static readonly string[] KindNames = { "top", "bot", "bra", "shorts", "gloves", "panst", "socks", "shoesInner", "shoesOuter" };

        public string Name => "maker_get_clothes";
        public string Description => "List the current coordinate's clothing kinds (top / bot / bra / shorts / gloves / panst / socks / shoesInner / shoesOuter). Each entry includes the part id, sub-ids (top uses subId01..03 for collar / tie / tape; others 0), up to 4 baseColor layers from colorInfo[], the dress state (0=full..3=off), and loaded/visible for the live mesh. The top also reports onePiece (bot-suppressing dress) and the payload reports notBot — whether the game is currently hiding the bot (bypass via maker_set_clothes force:true). Requires Maker mode.";

        /// <summary>
        /// The properties object is empty, so the tool takes no arguments, and Execute never reads
        /// the arguments it is given.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject()
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // 5000 is the timeout argument for the main-thread call. The snapshot has to be built
            // there because it reads objClothes and activeInHierarchy on live objects.
            var snapshot = KKMCPPlugin.RunOnMainThreadSync(() => BuildSnapshot(), 5000);
            return MakerContext.TextResult(snapshot);
        }

        private static JObject BuildSnapshot()
        {
            var chaCtrl = MakerContext.RequireChaCtrl();
            var coord = chaCtrl.nowCoordinate;
            var clothes = coord != null ? coord.clothes : null;
            // A missing coordinate or parts array is reported as an error rather than as an empty
            // list.
            if (clothes == null || clothes.parts == null)
                throw new Exception("maker_get_clothes: clothes data is not accessible on the current coordinate.");

            var parts = clothes.parts;
            var subIds = clothes.subPartsId;
            var kinds = new JArray();
            for (int i = 0; i < parts.Length; i++)
            {
                var ci = parts[i];
                // Null slots are skipped, so the kinds array can have gaps. The "kind" field keeps
                // the real index, so clients should match on it and not on array position.
                if (ci == null) continue;
                var obj = new JObject
                {
                    ["kind"] = i,
                    ["name"] = i < KindNames.Length ? KindNames[i] : $"kind{i}",
                    ["id"] = ci.id
                };
                // Sub-part ids are only reported for the top.
                if (i == 0 && subIds != null)
                {
                    // Each sub-id is written only when subPartsId is long enough. A two-element
                    // array yields subId01 and subId02 and no error.
                    if (subIds.Length > 0) obj["subId01"] = subIds[0];
                    if (subIds.Length > 1) obj["subId02"] = subIds[1];
                    if (subIds.Length > 2) obj["subId03"] = subIds[2];
                }
                if (i == 0)
                    obj["onePiece"] = MakerContext.IsOnePieceTopId(chaCtrl, ci.id);
                // "state" is left out when fileStatus or clothesState is missing or shorter than
                // parts. The cast turns the stored value into a plain JSON integer.
                if (chaCtrl.fileStatus != null && chaCtrl.fileStatus.clothesState != null && i < chaCtrl.fileStatus.clothesState.Length)
                    obj["state"] = (int)chaCtrl.fileStatus.clothesState[i];
                // When the slot object is null, "loaded" is false. "visible" needs both an object
                // and activeInHierarchy, so a loaded but hidden garment reports loaded true and
                // visible false.
                if (chaCtrl.objClothes != null && i < chaCtrl.objClothes.Length)
                {
                    var go = chaCtrl.objClothes[i];
                    bool loaded = go != null;
                    obj["loaded"] = loaded;
                    obj["visible"] = loaded && go.activeInHierarchy;
                }
                // Base color of every colorInfo[] layer.
                if (ci.colorInfo != null)
                {
                    var colors = new JArray();
                    for (int l = 0; l < ci.colorInfo.Length; l++)
                    {
                        var layer = ci.colorInfo[l];
                        // One entry per colorInfo layer, in order. The count follows
                        // colorInfo.Length and not a fixed four.
                        colors.Add(ColorToJson(layer.baseColor));
                    }
                    obj["baseColors"] = colors;
                }

                kinds.Add(obj);
            }
            return new JObject
            {
                ["kinds"] = kinds,
                // notBot: whether the game is currently hiding the bot.
                ["notBot"] = chaCtrl.notBot,
                ["botForceArmed"] = MakerContext.IsBotForceArmed
            };
        }

        private static JArray ColorToJson(UnityEngine.Color c)
        {
            // Channels are emitted as floats in r, g, b, a order, so opaque red becomes [1,0,0,1].
            // This is the same shape maker_set_accessory accepts for its colors.
            return new JArray { c.r, c.g, c.b, c.a };
        }
    }
}
