/*
 * Applies a sparse patch to one accessory slot on the current coordinate. Execute requires slot
 * and runs Apply on the main thread. Apply validates the slot and then handles three groups in a
 * fixed order. The first is type/id, with optional Sideloader guid resolution, id validation and
 * parent selection, or a parent-only change when neither type nor id is given. Colors are then
 * written into ci.color, and adjustment rows into ci.addMove. Each group adds a note to changed.
 * If there are no notes, Apply returns early without refreshing or persisting.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Set an accessory's type/id/parent/colors/move values for a given slot on the current coordinate. All fields
    /// are optional except `slot` — supply only what you want to change; the rest stays as-is.
    ///
    /// id is the part id within the accessory category. Category ids live in ChaListDefine.CategoryNo, e.g.
    /// 122 = ao_head, 120 = ao_none (empty slot).
    /// </summary>
    internal class MakerSetAccessoryTool : ITool
    {
        private const int EmptySlotType = 120;

        public string Name => "maker_set_accessory";
        public string Description =>
            "Set an accessory on the current coordinate. Sparse patch with slot (required), type / id (CategoryNo + part id), parentKey (bone), colors (array of [r,g,b,a]), and adjustments (array of " +
            "{pos,rot,scale} Vector3 rows). Use type=120 with maker_remove_accessory to clear a slot. For Sideloader (zipmod) parts pass guid + the zipmod's original id — runtime ids (>= 100000000) are only valid within the session that listed them. Requires Maker mode.";

        /// <summary>
        /// The schema limits are advisory. Apply clamps counts with Math.Min against the real
        /// arrays and checks the slot against parts.Length itself.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var root = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["slot"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 19, ["description"] = "Accessory slot index 0..19." },
                        ["type"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "ChaListDefine.CategoryNo for accessories (e.g. 122=ao_head, 120=ao_none/empty)." },
                        ["id"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Part id within the accessory category. With guid set, this is the zipmod's original id."},
                        ["guid"] = new JObject { ["type"] = "string", ["description"] = "Sideloader zipmod GUID. When set, id is the zipmod's original id and is resolved to this session's runtime id (stable across sessions, unlike runtime ids >= 100000000)."},
                        ["parentKey"] = new JObject { ["type"] = "string", ["description"] = "Bone name to attach to (e.g. cf_j_head). Omit to use the category's default bone when changing type/id." },
                        ["colors"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Up to 4 color layers. Each entry is [r,g,b,a] 0..1.",
                            ["maxItems"] = 4,
                            ["items"] = new JObject
                            {
                                ["type"] = "array",
                                ["minItems"] = 3,
                                ["maxItems"] = 4,
                                ["items"] = new JObject { ["type"] = "number" }
                            }
                        },
                        ["adjustments"] = new JObject
                        {
                            ["type"] = "array",
                            ["maxItems"] = 2,
                            ["description"] = "Up to 2 transform correction rows. Each row is {pos:[x,y,z], rot:[x,y,z], scale:[x,y,z]}; any key can be omitted to leave that component unchanged.",
                            ["items"] = new JObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JObject
                                {
                                    ["pos"] = Vec3Schema(),
                                    ["rot"] = Vec3Schema(),
                                    ["scale"] = Vec3Schema()
                                }
                            }
                        }
                    },
                    ["required"] = new JArray { "slot" }
                };
                return root;
            }
        }

        /// <summary>
        /// Used for pos, rot and scale. JArrayToVector3 enforces at least three elements at runtime
        /// and reads only the first three.
        /// </summary>
        private static JObject Vec3Schema() => new JObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JObject { ["type"] = "number" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["slot"] == null || arguments["slot"].Type == JTokenType.Null)
                throw new Exception("maker_set_accessory: slot required.");
            int slot = arguments["slot"].Value<int>();
            // The arguments object is captured by the lambda and read again on the main thread
            // inside Apply.
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync(() => Apply(slot, arguments), 20000));
        }

        private static string Apply(int slot, JObject args)
        {
            var chaCtrl = MakerContext.RequireChaCtrl();
            var coord = chaCtrl.nowCoordinate;
            var accessory = coord != null ? coord.accessory : null;
            if (accessory == null || accessory.parts == null)
                throw new Exception("maker_set_accessory: accessory data is not accessible on the current coordinate.");
            var parts = accessory.parts;
            if (slot < 0 || slot >= parts.Length) throw new Exception($"maker_set_accessory: slot {slot} out of range (0..{parts.Length - 1}).");

            var ci = parts[slot];
            // Unlike the clothes snapshot, which skips null entries, a null accessory entry is an
            // error here because it is about to be written to.
            if (ci == null) throw new Exception($"maker_set_accessory: slot {slot} is null in fileAccessory.");

            var changed = new List<string>();

            // A key set to explicit JSON null counts as absent. colors and adjustments must
            // actually be arrays, and any other token type is silently ignored.
            bool wantsType = args["type"] != null && args["type"].Type != JTokenType.Null;
            bool wantsId = args["id"] != null && args["id"].Type != JTokenType.Null;
            bool wantsParent = args["parentKey"] != null && args["parentKey"].Type != JTokenType.Null;
            bool wantsColors = args["colors"] is JArray;
            bool wantsMove = args["adjustments"] is JArray;

            // Either type or id alone triggers a full ChangeAccessory, and the missing value is
            // taken from the slot. Sending only id 5 for a slot whose type is 122 calls
            // ChangeAccessory with type 122 and id 5.
            if (wantsType || wantsId)
            {
                int type = wantsType ? args["type"].Value<int>() : ci.type;
                int id = wantsId ? args["id"].Value<int>() : ci.id;
                // guid is only read inside this branch, so a guid sent without type or id has no
                // effect.
                var guid = args["guid"] != null && args["guid"].Type != JTokenType.Null ? args["guid"].Value<string>() : null;
                if (!string.IsNullOrEmpty(guid))
                {
                    // Sideloader mode: resolve the zipmod-original id to a per-session runtime id via the
                    // Sideloader reflection bridge (no compile dependency — Sideloader is optional).
                    if (!SideloaderReflection.Available)
                        throw new Exception("maker_set_accessory: guid was given but Sideloader is not loaded.");
                    // A negative result means no match. The note records the original id and the
                    // runtime id before id is overwritten.
                    int runtimeId = SideloaderReflection.ResolveLocalSlot(guid, id, type);
                    if (runtimeId < 0) throw new Exception($"maker_set_accessory: guid={guid} id={id} category={type} did not resolve — is the zipmod installed?");
                    changed.Add($"guid={guid} resolved id {id} -> {runtimeId}");
                    id = runtimeId;
                }
                // Runs after guid resolution, so it checks the runtime id that will actually be
                // applied.
                SideloaderReflection.ValidateAccessoryId(chaCtrl, type, id, "maker_set_accessory");
                // Resolve parent: use supplied parentKey if given, else the category's default bone, else the slot's existing parent.
                string parent = null;
                if (wantsParent)
                {
                    // An explicit empty parentKey falls through to the default-bone lookup below,
                    // exactly as an omitted one does.
                    parent = args["parentKey"].Value<string>() ?? "";
                }
                if (string.IsNullOrEmpty(parent))
                {
                    // When changing just type/id (no explicit parent), use the game's default attach bone for the new category.
                    var catDefault = MakerContext.GetAccessoryDefaultParentStr(chaCtrl, type, id);
                    // The fallback order is the category default, then the slot's current
                    // parentKey, then "". If the new category has no default, the accessory stays
                    // on its previous bone.
                    parent = !string.IsNullOrEmpty(catDefault) ? catDefault : (ci.parentKey ?? "");
                }
                MakerContext.ChangeAccessory(chaCtrl, slot, type, id, parent, true);
                // The parent is only shown in the note when the caller supplied it, even if a
                // default bone was applied.
                changed.Add($"type={type}, id={id}" + (wantsParent ? $", parentKey={parent}" : ""));
            }
            else if (wantsParent)
            {
                // Parent-only path: the type and id stay as they are. Here an empty string is
                // passed on as-is instead of being replaced by a default bone.
                string parent = args["parentKey"].Value<string>() ?? "";
                MakerContext.ChangeAccessoryParent(chaCtrl, slot, parent);
                changed.Add($"parentKey={parent}");
            }

            if (wantsColors)
            {
                var arr = (JArray)args["colors"];
                if (ci.color == null)
                    throw new Exception($"maker_set_accessory: slot {slot} has no color array (is the accessory empty?).");
                // Extra entries beyond the slot's layer count are ignored. Sending 2 colors to a
                // 4-layer slot updates layers 0 and 1 and leaves the other two unchanged.
                int n = Math.Min(arr.Count, ci.color.Length);
                for (int i = 0; i < n; i++)
                {
                    var c = arr[i] as JArray;
                    // Non-array entries are skipped but still included in the count n reported in
                    // the note.
                    if (c == null) continue;
                    ci.color[i] = MakerContext.JArrayToColor(c);
                }
                // Called once after all layers are written, so the game picks up the colors in a
                // single update.
                MakerContext.ChangeAccessoryColor(chaCtrl, slot);
                changed.Add($"{n} color(s)");
            }

            if (wantsMove)
            {
                var arr = (JArray)args["adjustments"];

                // addMove must be a two-dimensional array, with rows for correction sets and
                // columns for pos, rot and scale.
                if (ci.addMove == null || ci.addMove.Rank != 2)
                    throw new Exception($"maker_set_accessory: slot {slot} has no addMove[,] array.");

                int rows = ci.addMove.GetLength(0);
                int cols = ci.addMove.GetLength(1);
                // Column 0 is pos, 1 is rot and 2 is scale. Each is guarded by cols, so a narrower
                // array simply skips the missing components.
                int n = Math.Min(arr.Count, rows);
                for (int i = 0; i < n; i++)
                {
                    var o = arr[i] as JObject;
                    if (o == null) continue;
                    // A key that is omitted leaves its component unchanged. A vector shorter than
                    // three throws from JArrayToVector3 after any earlier rows have already been
                    // written.
                    if (cols > 0 && o["pos"] is JArray pa) ci.addMove[i, 0] = JArrayToVector3(pa);
                    if (cols > 1 && o["rot"] is JArray ra) ci.addMove[i, 1] = JArrayToVector3(ra);
                    if (cols > 2 && o["scale"] is JArray sa) ci.addMove[i, 2] = JArrayToVector3(sa);
                }
                MakerContext.UpdateAccessoryMoveFromInfo(chaCtrl, slot);
                changed.Add($"{n} adjustment row(s)");
            }

            // A patch with no effective fields returns here without refreshing or persisting. An
            // empty colors array still counts as a change, reported as "0 color(s)".
            if (changed.Count == 0) return $"No accessory fields changed for slot {slot}.";

            // The refresh and persist run once after all groups, in the same order used by
            // maker_remove_accessory.
            MakerContext.RefreshAccessorySlot(slot);

            MakerContext.PersistNowCoordinateToSlot(chaCtrl);

            return $"Accessory slot {slot} updated: " + string.Join(", ", changed.ToArray()) + ".";
        }

        private static Vector3 JArrayToVector3(JArray arr)
        {
            // Fewer than three elements is an error. Elements past the third are ignored, so
            // [1,2,3,4] becomes (1,2,3).
            if (arr == null || arr.Count < 3)
                throw new Exception("vector must be a 3-element array [x,y,z].");
            return new Vector3(
                arr[0].Value<float>(),
                arr[1].Value<float>(),
                arr[2].Value<float>());
        }
    }
}
