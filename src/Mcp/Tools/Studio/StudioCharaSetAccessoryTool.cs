/*
 * Patches one accessory slot of a Studio character, changing only the fields present in the
 * arguments. Execute checks objectId and slot, runs Apply on the main thread, and returns Apply's
 * summary string through MakerContextLike.SuccessResult. Apply edits the slot's PartsInfo in the
 * current coordinate in place: type and id (with optional Sideloader guid resolution, id
 * validation and default-bone lookup) or a bone-only reparent, then colors and addMove rows. Each
 * edit adds an entry to a change list. Afterwards ChangeAccessory, ChangeAccessoryColor and
 * UpdateAccessoryMoveFromInfo are invoked by reflection, each only when its group of fields was
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Sparse accessory slot write on a Studio OCIChar — the Studio-mode counterpart of
    /// <c>maker_set_accessory</c>. Drives ChaControl.ChangeAccessory / ChangeAccessoryColor /
    /// UpdateAccessoryMoveFromInfo, but sparse: only the fields present in the arguments are touched.
    /// </summary>
    internal class StudioCharaSetAccessoryTool : ITool
    {
        /// <summary>
        /// Non-public members are included so that the reflective lookup in
        /// GetAccessoryDefaultParentStr can also find a non-public GetAccessoryDefaultParentStr.
        /// </summary>
        private const System.Reflection.BindingFlags AllInstance =
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance;

        public string Name { get { return "studio_chara_set_accessory"; } }

        public string Description
        {
            get
            {
                return "Set an accessory slot on a Studio OCIChar (Studio-mode counterpart of maker_set_accessory). " +
                       "Sparse patch with objectId + slot (required), type / id (CategoryNo + part id), " +
                       "parentKey (bone), colors (array of [r,g,b,a]), and adjustments (array of {pos,rot,scale} Vector3 rows). " +
                       "type=120 clears the slot. For Sideloader (zipmod) parts pass guid + the zipmod's original id — " +
                       "runtime ids (>= 100000000) are only valid within the session that listed them. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var props = new JObject();

                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target."
                };

                props["slot"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 19,
                    ["description"] = "Accessory slot index 0..19."
                };

                props["type"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "ChaListDefine.CategoryNo for accessories (e.g. 122=ao_head, 120=ao_none/empty)."
                };

                props["id"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Part id within the accessory category. With guid set, this is the zipmod's original id."
                };

                // guid only matters when type or id is also given, because Apply reads it inside
                // that branch alone.
                props["guid"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Sideloader zipmod GUID. When set, id is the zipmod's original id and is resolved to this session's runtime id (stable across sessions, unlike runtime ids >= 100000000)."
                };

                props["parentKey"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Bone name to attach to (e.g. cf_j_head). Omit to use the category's default bone when changing type/id."
                };

                // Rows with 3 numbers get an alpha of 1 from JArrayToColor, and values are stored
                // without clamping.
                props["colors"] = new JObject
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
                };

                // Rows map in order onto the first dimension of PartsInfo.addMove; rows beyond
                // that length are ignored.
                props["adjustments"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Up to 2 transform correction rows. Each row is {pos:[x,y,z], rot:[x,y,z], scale:[x,y,z]}; any key can be omitted to leave that component unchanged.",
                    ["maxItems"] = 2,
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
                };

                var schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                var required = new JArray();
                required.Add("objectId"); required.Add("slot");
                schema["required"] = required;
                return schema;
            }
        }

        /// <summary>
        /// Fixed-length triple of numbers, shared by the pos, rot and scale entries of each
        /// adjustment row.
        /// </summary>
        private static JObject Vec3Schema()
        {
            return new JObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 3,
                ["items"] = new JObject { ["type"] = "number" }
            };
        }

        public JObject Execute(JObject arguments)
        {
            // Validate up front so the error surfaces cleanly to the caller.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_accessory: objectId required.");
            if (arguments["slot"] == null || arguments["slot"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_accessory: slot required.");

            int objectId = arguments["objectId"].Value<int>();
            int slot = arguments["slot"].Value<int>();

            // The whole arguments object is captured in the closure so that Apply can test the
            // optional keys itself.
            string result = KKMCPPlugin.RunOnMainThreadSync<string>(
                () => Apply(objectId, slot, arguments), 20000);

            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, int slot, JObject args)
        {
            ChaControl chaCtrl = CharaDetailReflection.FindCharacter(
                objectId, "studio_chara_set_accessory").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_set_accessory: OCIChar.charInfo is null.");

            ChaFileCoordinate coord = chaCtrl.nowCoordinate;
            // Unlike the bounds tool, missing accessory data is an error here, because there is
            // nothing to write into.
            if (coord == null || coord.accessory == null || coord.accessory.parts == null)
                throw new Exception("studio_chara_set_accessory: accessory data is not accessible on the current coordinate.");

            ChaFileAccessory.PartsInfo[] parts = coord.accessory.parts;
            if (slot < 0 || slot >= parts.Length)
                throw new Exception(string.Format("studio_chara_set_accessory: slot {0} out of range (0..{1}).",
                    slot, parts.Length - 1));

            // part is a reference into the coordinate data, so the writes below change the
            // character's data directly, and the later engine calls read from it.
            ChaFileAccessory.PartsInfo part = parts[slot];
            if (part == null)
                throw new Exception(string.Format("studio_chara_set_accessory: slot {0} is null in accessory parts.", slot));

            var changes = new List<string>();

            bool hasType = args["type"] != null && args["type"].Type != JTokenType.Null;
            bool hasId = args["id"] != null && args["id"].Type != JTokenType.Null;
            bool hasParent = args["parentKey"] != null && args["parentKey"].Type != JTokenType.Null;
            // colors and adjustments count only when they are JSON arrays; any other value is
            // ignored rather than rejected.
            bool hasColors = args["colors"] is JArray;
            bool hasAdj = args["adjustments"] is JArray;

            // Type / id / bone (the "change slot" operation)
            bool slotChanged = false;
            // Giving either type or id triggers the full slot change, with the missing half taken
            // from the part; for example, only id=5 on a part of type 122 yields type 122 and id
            // 5.
            if (hasType || hasId)
            {
                int newType = hasType ? args["type"].Value<int>() : part.type;
                int newId = hasId ? args["id"].Value<int>() : part.id;

                string guid = args["guid"] != null && args["guid"].Type != JTokenType.Null
                    ? args["guid"].Value<string>() : null;

                // Resolve Sideloader guid+id → runtime id.
                if (!string.IsNullOrEmpty(guid))
                {
                    if (!SideloaderReflection.Available)
                        throw new Exception("studio_chara_set_accessory: guid was given but Sideloader is not loaded.");
                    // Maps the zipmod guid, original id and category to this session's id; a
                    // negative result means no match, and newId is replaced by the resolved value.
                    int resolved = SideloaderReflection.ResolveLocalSlot(guid, newId, newType);
                    if (resolved < 0)
                        throw new Exception(string.Format(
                            "studio_chara_set_accessory: guid={0} id={1} category={2} did not resolve — is the zipmod installed?",
                            guid, newId, newType));
                    changes.Add(string.Format("guid={0} resolved id {1} -> {2}", guid, newId, resolved));
                    newId = resolved;
                }

                // Validation runs on the final id, after any guid resolution, so a resolved id is
                // checked the same way as a direct one.
                SideloaderReflection.ValidateAccessoryId(chaCtrl, newType, newId, "studio_chara_set_accessory");

                // A parentKey that is missing, null or empty falls back to the category's default
                // bone; if that lookup also returns empty, the part's current parentKey is kept.
                string bone = hasParent ? (args["parentKey"].Value<string>() ?? "") : null;
                if (string.IsNullOrEmpty(bone))
                {
                    string defBone = GetAccessoryDefaultParentStr(chaCtrl, newType, newId);
                    bone = string.IsNullOrEmpty(defBone) ? (part.parentKey ?? "") : defBone;
                }

                part.type = newType;
                part.id = newId;
                // An empty bone leaves parentKey as it was rather than blanking it.
                if (!string.IsNullOrEmpty(bone))
                    part.parentKey = bone;

                slotChanged = true;
                // When parentKey was given, the summary shows the bone actually applied, which is
                // the default if an empty string was passed.
                changes.Add(string.Format("type={0}, id={1}{2}",
                    newType, newId, hasParent ? ", parentKey=" + bone : ""));
            }
            else if (hasParent)
            {
                // Pure bone-only change via ChangeAccessoryParent (cheaper than full reload).
                string bone = args["parentKey"].Value<string>() ?? "";
                // This branch reparents immediately, before colors are applied, and leaves
                // slotChanged false so that no full ChangeAccessory reload follows; unlike the
                // type branch, an empty string is written as given.
                part.parentKey = bone;
                CharaDetailReflection.InvokeOrThrow(chaCtrl, "ChangeAccessoryParent", slot, bone);
                changes.Add("parentKey=" + bone);
            }

            // Colors
            int colorsToApply = 0;
            if (hasColors)
            {
                JArray cJarr = (JArray)args["colors"];
                if (part.color == null)
                    throw new Exception(string.Format("studio_chara_set_accessory: slot {0} has no color array (is the accessory empty?).", slot));
                // The count is capped at the part's color array length, so 5 entries against 4
                // layers apply only 4; entries that are not arrays are skipped.
                colorsToApply = Math.Min(cJarr.Count, part.color.Length);
                for (int i = 0; i < colorsToApply; i++)
                {
                    JArray row = cJarr[i] as JArray;
                    if (row != null) part.color[i] = JArrayToColor(row);
                }
                changes.Add(colorsToApply + " color(s)");
            }

            // Transform adjustments — Vector3[,] rows of {position, rotation, scale} as in PartsInfo.addMove.
            int adjRows = 0;
            if (hasAdj)
            {
                JArray aJarr = (JArray)args["adjustments"];
                // addMove must be two-dimensional: the first dimension selects the row and the
                // second selects position, rotation or scale.
                if (part.addMove == null || part.addMove.Rank != 2)
                    throw new Exception(string.Format("studio_chara_set_accessory: slot {0} has no addMove[,] array.", slot));
                int dim0 = part.addMove.GetLength(0);
                int dim1 = part.addMove.GetLength(1);
                adjRows = Math.Min(aJarr.Count, dim0);
                for (int r = 0; r < adjRows; r++)
                {
                    JObject row = aJarr[r] as JObject;
                    if (row == null) continue;
                    // The dim1 checks keep each component inside the second dimension, and a
                    // missing pos, rot or scale key leaves that cell as it was.
                    if (dim1 > 0 && row["pos"] is JArray pos)
                        part.addMove[r, 0] = JArrayToVector3(pos);
                    if (dim1 > 1 && row["rot"] is JArray rot)
                        part.addMove[r, 1] = JArrayToVector3(rot);
                    if (dim1 > 2 && row["scale"] is JArray scale)
                        part.addMove[r, 2] = JArrayToVector3(scale);
                }
                changes.Add(adjRows + " adjustment row(s)");
            }

            // With nothing to apply, none of the engine refresh calls are made.
            if (changes.Count == 0)
                return string.Format("No accessory fields changed for slot {0} on objectId={1}.", slot, objectId);

            // Order of operations:
            //   1. ChaControl.ChangeAccessory(true)        — slot type/id change (full reload)
            //   2. ChaControl.ChangeAccessoryColor(slot)   — apply only this slot's colors
            //   3. ChaControl.UpdateAccessoryMoveFromInfo(slot) — apply this slot's pos/rot/scale
            if (slotChanged)
                CharaDetailReflection.InvokeOrThrow(chaCtrl, "ChangeAccessory", true);
            // The reload runs first, and the color and move refreshes come after it, so they act
            // on the slot as reloaded from the edited part data.
            if (colorsToApply > 0)
                CharaDetailReflection.InvokeOrThrow(chaCtrl, "ChangeAccessoryColor", slot);
            if (adjRows > 0)
                CharaDetailReflection.InvokeOrThrow(chaCtrl, "UpdateAccessoryMoveFromInfo", slot);

            // The entries are joined in edit order, for example "Accessory slot 3 updated on
            // objectId=7: type=122, id=5, 2 color(s)."
            return string.Format("Accessory slot {0} updated on objectId={1}: {2}.",
                slot, objectId, string.Join(", ", changes.ToArray()));
        }

        /// <summary>
        /// Scans the instance methods for one with this name and two parameters and invokes the
        /// first match found; parameter types are not checked, and a failed invocation or no match
        /// yields "".
        /// </summary>
        private static string GetAccessoryDefaultParentStr(ChaControl cc, int type, int id)
        {
            if (cc == null) return "";
            // Looked up by reflection as GetAccessoryDefaultParentStr(int type, int id).
            // Fail soft — an empty result falls back to part.parentKey.
            var methods = cc.GetType().GetMethods(AllInstance);
            foreach (var m in methods)
            {
                if (m.Name != "GetAccessoryDefaultParentStr") continue;
                var ps = m.GetParameters();
                if (ps.Length != 2) continue;
                try { return (string)m.Invoke(cc, new object[] { type, id }); }
                catch { return ""; }
            }
            return "";
        }

        /// <summary>
        /// With no alpha given it defaults to 1, so [1,0,0] becomes (1,0,0,1); fewer than 3
        /// elements throws.
        /// </summary>
        private static Color JArrayToColor(JArray arr)
        {
            if (arr == null || arr.Count < 3)
                throw new Exception("color must be a 3- or 4-element array [r,g,b(,a)].");
            float r = arr[0].Value<float>();
            float g = arr[1].Value<float>();
            float b = arr[2].Value<float>();
            float a = arr.Count >= 4 ? arr[3].Value<float>() : 1f;
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Only the first three elements are read, so longer arrays are accepted and the extra
        /// values ignored.
        /// </summary>
        private static Vector3 JArrayToVector3(JArray arr)
        {
            if (arr == null || arr.Count < 3)
                throw new Exception("vector must be a 3-element array [x,y,z].");
            return new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
        }
    }
}
