/*
 * Sets per-slot accessory visibility flags on a Studio character and then asks the character to
 * rebuild its accessories. Execute checks objectId on the calling thread, runs Apply through
 * RunOnMainThreadSync, and wraps the returned summary string as a success result. Apply uses only
 * one input mode, chosen by precedence: allVisible, then index plus visible, then the visibility
 * array. Fields for a lower-priority mode are ignored without error. Every write goes straight
 * into the showAccessory array, and the ChangeAccessory refresh runs only after at least one slot
 * was written.
 */
using System;
using System.Collections.Generic;
using KKMCP.Mcp.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Drives ChaFileStatus.showAccessory[i] then triggers ChaControl.ChangeAccessory(true)
    /// to refresh the renderer.
    /// </summary>
    internal class StudioCharaSetAccessoryVisibilityTool : ITool
    {
        public string Name { get { return "studio_chara_set_accessory_visibility"; } }

        public string Description
        {
            get { return "Show or hide chara accessories. Three input modes: allVisible (every slot), index+visible (single slot), or visibility[] (sparse per-slot, null entries skip). After the write, fires ChaControl.ChangeAccessory(true) so the renderer re-syncs. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." };
                props["allVisible"] = new JObject { ["type"] = "boolean", ["description"] = "Set every accessory slot to this visibility." };
                props["index"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Single accessory slot index. Pair with visible." };
                props["visible"] = new JObject { ["type"] = "boolean", ["description"] = "Visibility for the single slot. Pair with index." };
                props["visibility"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = new JObject { ["type"] = new JArray { "boolean", "null" } },
                    ["description"] = "Per-slot visibilities; entries true/false set, null entries skip."
                };
                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // objectId is checked before anything is scheduled, so a missing id fails without a
            // main-thread round trip; Value<int> still throws if the token is not an integer.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_accessory_visibility: objectId required.");
            int objectId = arguments["objectId"].Value<int>();

            // Apply reads and mutates game objects, so it runs via RunOnMainThreadSync, and this
            // call waits for the string it returns.
            string result = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(objectId, arguments); }, 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, JObject args)
        {
            ChaControl ctrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_accessory_visibility").charInfo;
            // Both the character and its status object are required, because every mode below
            // writes into fileStatus.showAccessory.
            if (ctrl == null || ctrl.fileStatus == null)
                throw new Exception("studio_chara_set_accessory_visibility: chaCtrl.fileStatus is null.");

            var arr = ctrl.fileStatus.showAccessory;
            // An empty or missing array is rejected here so that every mode has at least one slot;
            // the array's own length, not a fixed count, bounds all indices below.
            if (arr == null || arr.Length == 0)
                throw new Exception("studio_chara_set_accessory_visibility: showAccessory array unavailable.");

            string summary;
            // A JSON null counts as absent, so {"allVisible": null, "index": 2, "visible": true}
            // falls through to the single-slot mode.
            if (args["allVisible"] != null && args["allVisible"].Type != JTokenType.Null)
            {
                bool v = args["allVisible"].Value<bool>();
                for (int i = 0; i < arr.Length; i++) arr[i] = v;
                summary = "all=" + v;
            }
            else if (args["index"] != null && args["index"].Type != JTokenType.Null &&
                     args["visible"] != null && args["visible"].Type != JTokenType.Null)
            {
                int idx = args["index"].Value<int>();
                bool v = args["visible"].Value<bool>();
                // The range is checked before the write; on a 20-slot array, index 20 throws
                // because the valid range is [0,20).
                if (idx < 0 || idx >= arr.Length)
                    throw new Exception("studio_chara_set_accessory_visibility: index " + idx + " out of range [0," + arr.Length + ").");
                arr[idx] = v;
                summary = idx + "=" + v;
            }
            else
            {
                var vis = args["visibility"] as JArray;
                if (vis == null || vis.Count == 0)
                    throw new Exception("studio_chara_set_accessory_visibility: provide allVisible, (index+visible), or visibility[].");

                // Extra entries are dropped silently; a 25-entry list on a 20-slot array writes
                // only slots 0..19.
                var n = Math.Min(vis.Count, arr.Length);
                var changed = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    // A null entry leaves that slot's current value untouched, so [null, false]
                    // changes only slot 1.
                    if (vis[i] == null || vis[i].Type == JTokenType.Null) continue;
                    bool v = vis[i].Value<bool>();
                    arr[i] = v;
                    changed.Add(i + "=" + v);
                }
                // If every entry that was considered is null, nothing was written, so the method
                // returns before the refresh call, and the message still goes out as a success.
                if (changed.Count == 0) return "studio_chara_set_accessory_visibility: no entries changed (all null).";
                summary = string.Join(", ", changed.ToArray());
            }

            // The refresh runs after all writes, so the renderer picks up the whole batch in one
            // call rather than once per slot.
            CharaDetailReflection.TryInvoke(ctrl, "ChangeAccessory", true);
            return "Accessory visibility updated on objectId=" + objectId + ": " + summary + ".";
        }
    }
}
