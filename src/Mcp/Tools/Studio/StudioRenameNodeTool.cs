/*
 * Handles the studio_rename_node tool request by setting the tree-node label of any Studio object
 * found by id. Execute requires both objectId and name and runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync. Apply looks the id up in Studio.dicObjectCtrl, writes the name
 * to the node's textName, and returns a confirmation that MakerContextLike.SuccessResult wraps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using System;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_rename_node — write ObjectCtrlInfo.treeNodeObject.textName on
    /// the resolved objectId. The Studio tree's label is what the user sees
    /// in the workspace panel; this tool changes what AI sees in listings and
    /// keeps them aligned.
    /// </summary>
    internal class StudioRenameNodeTool : ITool
    {
        public string Name { get { return "studio_rename_node"; } }
        public string Description { get { return "Rename a Studio tree node (the label shown in the workspace tree). Writes ObjectCtrlInfo.treeNodeObject.textName. Persists with the .png scene save. Requires Studio mode."; } }

        /// <summary>
        /// Both fields are required. name has no length or content limits.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of any ObjectCtrlInfo (chara / item / folder / light / camera / route).",
                        },
                        ["name"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "New display name. Empty string is allowed.",
                        },
                    },
                    ["required"] = new JArray { "objectId", "name" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_rename_node: objectId required.");
            // Only a missing or JSON-null name is rejected, so "" is accepted and clears the
            // label.
            if (arguments["name"] == null || arguments["name"].Type == JTokenType.Null)
                throw new Exception("studio_rename_node: name required.");

            int objectId = arguments["objectId"].Value<int>();
            // The ?? fallback means Apply never receives a null name.
            string name = arguments["name"].Value<string>() ?? String.Empty;

            string result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, name), 5000);

            return MakerContextLike.SuccessResult(result);
        }

        /// <summary>
        /// The three checks throw before any write, so a failed call leaves every label as it was.
        /// </summary>
        private static string Apply(int objectId, string name)
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("studio_rename_node: Studio is not active.");
            ObjectCtrlInfo info;
            // Any kind of ObjectCtrlInfo is accepted. The only requirement is that it has a tree
            // node.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception("studio_rename_node: objectId " + objectId + " not found.");
            if (info.treeNodeObject == null)
                throw new Exception("studio_rename_node: objectId " + objectId + " has no tree node.");
            // The text is stored exactly as given, with no trimming and no check for duplicates,
            // so two nodes can share one label.
            info.treeNodeObject.textName = name;
            // The name is quoted but not escaped, so a name containing a single quote appears as
            // is inside the quotes.
            return "Tree node renamed: objectId=" + objectId + " name='" + name + "'.";
        }
    }
}
