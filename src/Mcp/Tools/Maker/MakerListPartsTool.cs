/*
 * Lists the parts of one character-list category as a JSON text result, optionally narrowed by a
 * case-insensitive substring of the part name. Execute reads the arguments and runs BuildSnapshot
 * through KKMCPPlugin.RunOnMainThreadSync. BuildSnapshot gets a ChaListControl from
 * FindChaListControl, walks that category's dictionary and builds one item per kept entry. Each
 * item gets a onePiece flag for qualifying tops, and a guid and modId when SideloaderReflection
 * resolves them. The snapshot reports both the category's full count and the number of parts
 * returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ChaCustom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// List every part in a single ChaListDefine.CategoryNo along with its id and
    /// display name. Sideloader entries also carry guid + modId. Works in both
    /// Maker and Studio.
    /// </summary>
    internal class MakerListPartsTool : ITool
    {
        public string Name { get { return "maker_list_parts"; } }

        public string Description
        {
            get
            {
                return "List the parts (id + name) in a given ChaListDefine.CategoryNo. Use " +
                       "nameFilter (case-insensitive substring) to narrow down when the category " +
                       "is large (e.g. category 122 head-accessories has 6000+ entries). " +
                       "Sideloader (zipmod) entries also carry guid + modId — persist those, not " +
                       "the session-local runtime id. Works in Maker and Studio.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var properties = new JObject
                {
                    ["categoryNo"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = 0,
                        ["description"] = "ChaListDefine.CategoryNo enum value (e.g. 1=hair_b, 122=ao_head)."
                    },
                    ["nameFilter"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Optional case-insensitive substring filter on part name."
                    }
                };
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["required"] = new JArray { "categoryNo" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Only categoryNo is required; a missing or null value is rejected before any
            // main-thread work.
            if (arguments == null || arguments["categoryNo"] == null
                || arguments["categoryNo"].Type == JTokenType.Null)
                throw new Exception("maker_list_parts: categoryNo required.");

            int categoryNo = arguments["categoryNo"].Value<int>();
            string nameFilter = null;
            // An absent, null or empty nameFilter leaves the filter null, which turns filtering
            // off; otherwise it is lower-cased once here so each name only needs lowering in the
            // loop.
            if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
            {
                string raw = arguments["nameFilter"].Value<string>();
                if (!string.IsNullOrEmpty(raw))
                    nameFilter = raw.ToLowerInvariant();
            }

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => BuildSnapshot(categoryNo, nameFilter), 5000);
            return MakerContext.TextResult(result);
        }

        private static JObject BuildSnapshot(int categoryNo, string nameFilter)
        {
            ChaListControl lstCtrl = FindChaListControl();
            ChaListDefine.CategoryNo cat = (ChaListDefine.CategoryNo)categoryNo;
            // A null dictionary for the category is treated as an error rather than as an empty
            // list.
            Dictionary<int, ListInfoBase> info = lstCtrl.GetCategoryInfo(cat);
            if (info == null)
                throw new Exception("maker_list_parts: no parts found for category " + categoryNo + ".");

            JArray parts = new JArray();
            int total = 0;
            // Going through the non-generic IDictionary yields DictionaryEntry pairs, so the key
            // must be converted and the value cast back to ListInfoBase.
            foreach (DictionaryEntry entry in (IDictionary)info)
            {
                // The total is counted before filtering, so totalCount is the size of the whole
                // category.
                total++;
                string name = null;
                ListInfoBase lib = entry.Value as ListInfoBase;
                if (lib != null)
                {
                    name = lib.Name ?? "";
                }
                else
                {
                    name = "";
                }

                // With nameFilter "bow" a part named "Red Ribbon Bow" is lowered to "red ribbon
                // bow" and kept, while "Beret" is skipped but still counted.
                if (nameFilter != null && name.ToLowerInvariant().IndexOf(nameFilter) < 0)
                    continue;

                int idInt = Convert.ToInt32(entry.Key);
                JObject item = new JObject
                {
                    ["id"] = idInt,
                    ["name"] = name
                };
                // Category 105 tops can be one-piece dresses; flag them.
                if (categoryNo == (int)ChaListDefine.CategoryNo.co_top
                    && MakerContext.IsOnePieceTop(lib))
                    item["onePiece"] = true;
                string guid; int modId;
                // The guid and modId lookup is only tried for ids at or above
                // SideloaderReflection.BaseSlotID, and the keys are only added when the lookup
                // succeeds.
                if (idInt >= SideloaderReflection.BaseSlotID
                    && SideloaderReflection.TryGetGuidAndModId(categoryNo, idInt,
                                                               out guid, out modId))
                {
                    item["guid"] = guid;
                    item["modId"] = modId;
                }
                parts.Add(item);
            }

            JObject snapshot = new JObject
            {
                ["categoryNo"] = categoryNo,
                ["totalCount"] = total,
                ["returnedCount"] = parts.Count
            };
            // The echoed filter is the lower-cased form, not the caller's original text.
            if (nameFilter != null) snapshot["nameFilter"] = nameFilter;
            snapshot["parts"] = parts;
            return snapshot;
        }

        /// <summary>
        /// The edited Maker character's list control is preferred, and the global character
        /// manager's list control is used as a fallback, so the tool can also work outside Maker.
        /// </summary>
        private static ChaListControl FindChaListControl()
        {
            // Maker — the edited character owns a ChaListControl.
            CustomBase cbProvider = Singleton<CustomBase>.Instance;
            if (cbProvider != null && cbProvider.chaCtrl != null && cbProvider.chaCtrl.lstCtrl != null)
                return cbProvider.chaCtrl.lstCtrl;

            Manager.Character cm = Singleton<Manager.Character>.Instance;
            ChaListControl alt = cm != null ? cm.chaListCtrl : null;
            if (alt == null)
                throw new Exception("maker_list_parts: ChaListControl not available (game still " +
                                    "booting?).");
            return alt;
        }
    }
}
