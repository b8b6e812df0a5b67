/*
 * Shows or hides one Studio object. Execute checks objectId and visible by hand, then runs Apply
 * on the Unity main thread with a 5000 timeout argument. Apply finds the object in the Studio's
 * dicObjectCtrl. It calls SetVisible on the object's tree node when one is attached, and otherwise
 * calls OnVisible on the object itself. The returned message names which of the two paths was
 * taken.
 */
using System;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_set_visibility: routes through TreeNodeObject.SetVisible (the
    /// entry point that also keeps the workspace tree UI in sync), falling back
    /// to OCI.OnVisible when no tree node is attached.
    /// Studio-mode only.
    /// </summary>
    internal class StudioSetVisibilityTool : ITool
    {
        public string Name { get { return "studio_set_visibility"; } }
        public string Description { get { return "Show or hide a single OCI in the workspace. Routes through TreeNodeObject.SetVisible so the UI's visibility icon stays in sync. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCI to toggle." },
                        ["visible"]  = new JObject { ["type"] = "boolean", ["description"] = "True = visible, false = hidden." }
                    },
                    ["required"] = new JArray { "objectId", "visible" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Missing keys and explicit JSON nulls are rejected before conversion; any other token
            // type is left for Value<T> to convert or reject.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_set_visibility: objectId required.");
            if (arguments["visible"] == null || arguments["visible"].Type == JTokenType.Null)
                throw new Exception("studio_set_visibility: visible required.");

            int id = arguments["objectId"].Value<int>();
            bool visible = arguments["visible"].Value<bool>();

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(id, visible), 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, bool visible)
        {
            // Apply runs on the main thread, so it checks that Studio exists before touching its
            // object dictionary.
            if (Singleton<global::Studio.Studio>.Instance == null ||
                Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
                throw new Exception("studio_set_visibility: Studio is not active.");

            ObjectCtrlInfo oci;
            // The key is the object's dicKey, the same id the other Studio tools take as objectId.
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out oci))
                throw new Exception("studio_set_visibility: objectId " + objectId + " not found.");

            var node = oci.treeNodeObject;
            // Exactly one of SetVisible or OnVisible is called per request; the tree path returns
            // before the direct call.
            if (node != null)
            {
                node.SetVisible(visible);
                return "Visibility set on objectId=" + objectId + " (via tree): visible=" + visible + ".";
            }

            // Fallback: no TreeNodeObject attached, set visibility on the OCI directly.
            oci.OnVisible(visible);
            // The message wording lets the caller tell that the workspace tree's visibility icon
            // was not updated on this path.
            return "Visibility set on objectId=" + objectId + " (direct, no UI sync): visible=" + visible + ".";
        }
    }
}
