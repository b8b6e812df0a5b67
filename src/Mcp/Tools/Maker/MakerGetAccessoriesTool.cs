/*
 * Builds a JSON snapshot of the current coordinate's accessory slots on the main thread and
 * returns it as a text result. BuildSnapshot walks the coordinate's parts array in slot order.
 * Empty slots get a short entry. Filled slots get their id with Sideloader mapping through
 * MakerGetParamsTool.PutId, the parent key, colors through MakerGetParamsTool.Col, the addMove
 * adjustment rows and the state of the matching live accessory object. Totals beside the list give
 * the array length and the number of filled slots.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_get_accessories — the 20 accessory slots of the current coordinate as
    /// maker_set_accessory accepts them: slot, type, id, parentKey, colors and the
    /// adjustments ({pos, rot, scale} rows of addMove).
    /// </summary>
    internal class MakerGetAccessoriesTool : ITool
    {
        /// <summary>
        /// Type value of a slot with no accessory; such slots skip the id mapping and all detail
        /// fields.
        /// </summary>
        private const int EmptySlotType = 120;

        public string Name { get { return "maker_get_accessories"; } }

        public string Description
        {
            get
            {
                return "List the accessory slots (0..19) of the current coordinate with the fields maker_set_accessory " +
                    "accepts: slot, type (ChaListDefine.CategoryNo, 120 = empty), id, parentKey, colors (up to 4 " +
                    "[r,g,b,a]) and adjustments (up to 2 {pos, rot, scale} rows). Empty slots report only slot, type, id and " +
                    "empty:true. loaded / visible describe the live accessory object. Sideloader ids (>= 100000000) are " +
                    "session-local; zipmods.id then gives {guid, modId} for maker_set_accessory's guid + original-id form. " +
                    "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            // The tool takes no arguments.
            get { return new JObject { ["type"] = "object", ["properties"] = new JObject() }; }
        }

        public JObject Execute(JObject arguments)
        {
            // The snapshot reads game objects, so it is built on the main thread; 5000 is the wait
            // limit passed to RunOnMainThreadSync.
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(() => BuildSnapshot(), 5000));
        }

        private static JObject BuildSnapshot()
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            ChaFileCoordinate coord = cc.nowCoordinate;
            ChaFileAccessory accessory = coord != null ? coord.accessory : null;
            if (accessory == null || accessory.parts == null)
                throw new Exception("maker_get_accessories: accessory data is not accessible on the current coordinate.");

            ChaFileAccessory.PartsInfo[] parts = accessory.parts;
            JArray slots = new JArray();
            int used = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                ChaFileAccessory.PartsInfo ci = parts[i];
                // A null part entry produces no element at all, while later slots keep their array
                // index in slot.
                if (ci == null) continue;
                JObject obj = new JObject();
                obj["slot"] = i;
                obj["type"] = ci.type;
                if (ci.type == EmptySlotType)
                {
                    // The raw id is written without PutId, so empty slots never get a zipmods
                    // entry.
                    obj["id"] = ci.id;
                    obj["empty"] = true;
                    slots.Add(obj);
                    continue;
                }
                used++;
                // Passing the slot's type as the category lets a Sideloader id resolve to {guid,
                // modId} under zipmods.id.
                MakerGetParamsTool.PutId(obj, "id", ci.id, ci.type);
                obj["parentKey"] = ci.parentKey ?? "";
                if (ci.color != null)
                {
                    JArray colors = new JArray();
                    for (int c = 0; c < ci.color.Length; c++) colors.Add(MakerGetParamsTool.Col(ci.color[c]));
                    obj["colors"] = colors;
                }
                // addMove is read as [row, column] with columns pos, rot, scale; with only two
                // columns a row has no scale key.
                if (ci.addMove != null && ci.addMove.Rank == 2)
                {
                    JArray rows = new JArray();
                    int cols = ci.addMove.GetLength(1);
                    for (int r = 0; r < ci.addMove.GetLength(0); r++)
                    {
                        JObject row = new JObject();
                        if (cols > 0) row["pos"] = Vec(ci.addMove[r, 0]);
                        if (cols > 1) row["rot"] = Vec(ci.addMove[r, 1]);
                        if (cols > 2) row["scale"] = Vec(ci.addMove[r, 2]);
                        rows.Add(row);
                    }
                    obj["adjustments"] = rows;
                }
                // loaded and visible are omitted when the live object array does not reach this
                // slot; visible is false whenever the object is missing.
                if (cc.objAccessory != null && i < cc.objAccessory.Length)
                {
                    GameObject go = cc.objAccessory[i];
                    bool loaded = go != null;
                    obj["loaded"] = loaded;
                    obj["visible"] = loaded && go.activeInHierarchy;
                }
                slots.Add(obj);
            }
            return new JObject
            {
                ["coordinateType"] = cc.fileStatus != null ? cc.fileStatus.coordinateType : 0,
                ["slotCount"] = parts.Length,
                ["usedCount"] = used,
                ["slots"] = slots,
            };
        }

        private static JArray Vec(Vector3 v)
        {
            JArray a = new JArray();
            a.Add(v.x); a.Add(v.y); a.Add(v.z);
            return a;
        }
    }
}
