/*
 * Implements delete_object. Execute checks that objectId is present and non-negative, then runs
 * DeleteObject through KKMCPPlugin.RunOnMainThreadSync. DeleteObject finds the object by dicKey
 * and removes its tree node through the Studio tree control. The reply is a one-line JSON text
 * confirming the deleted id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    internal class DeleteObjectTool : ITool
    {
        public string Name => "delete_object";

        public string Description =>
            "Delete a Studio object (item, character, light, folder, camera, etc.) by dicKey. " +
            "Deletion cascades to all descendants and keeps the workspace tree UI in sync.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the object to delete (as returned by tree or add_item)."
                }
            },
            ["required"] = new JArray { "objectId" }
        };

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null are both rejected before any conversion.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("delete_object: 'objectId' is required.");
            }

            int id = arguments["objectId"].Value<int>();
            if (id < 0)
            {
                throw new Exception("delete_object: 'objectId' must be >= 0.");
            }

            // The callback returns null only to fit the generic runner. The payload is built only
            // after this call returns, so any reply that is produced reports deleted as true.
            KKMCPPlugin.RunOnMainThreadSync<object>(() =>
            {
                DeleteObject(id);
                return null;
            }, 5000);

            JObject payload = new JObject
            {
                ["deleted"] = true,
                ["objectId"] = id
            };

            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = payload.ToString(Formatting.None)
                    }
                }
            };
        }

        private static void DeleteObject(int id)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active (delete_object is only available in Studio mode).");
            }

            // Linear scan of dicInfo by objectInfo.dicKey, the same lookup that move_object and
            // add_item use.
            global::Studio.ObjectCtrlInfo objectCtrlInfo = Singleton<global::Studio.Studio>.Instance.dicInfo.Values
                .FirstOrDefault(info => info.objectInfo.dicKey == id);

            if (objectCtrlInfo == null)
            {
                throw new Exception($"Object with id {id} not found.");
            }

            // Deletion goes through the tree control with the object's tree node, the same call
            // add_item uses to remove an item after a failed parenting.
            Singleton<global::Studio.Studio>.Instance.m_TreeNodeCtrl.DeleteNode(objectCtrlInfo.treeNodeObject);
        }
    }
}
