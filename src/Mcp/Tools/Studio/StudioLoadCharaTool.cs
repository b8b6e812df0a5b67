/*
 * Loads a character card into the open Studio scene and reports the new object's dicKey. Execute
 * checks the path, sex and optional parent key from the JSON arguments, then passes Apply to
 * KKMCPPlugin.RunOnMainThreadSync and wraps the key it returns in a single text content item.
 * Apply chooses the male or female loader and reads the new object's dicKey. When a parent key is
 * given, Apply reparents through StudioAttachTool.Reparent; if that throws, the new character's
 * tree node is deleted before the exception is rethrown. Argument errors are raised before any
 * main-thread work starts.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Load a character card (.png) into the current Studio
    /// scene via AddObjectFemale.Add / AddObjectMale.Add. Returns the new
    /// character's dicKey; optionally parents it under an existing object via
    /// the StudioAttachTool.Reparent path (same code the studio_attach tool
    /// uses).
    /// </summary>
    internal class StudioLoadCharaTool : ITool
    {
        public string Name { get { return "studio_load_chara"; } }
        public string Description
        {
            get
            {
                return "Load a character card (.png) into the current Studio scene. Returns the " +
                       "spawned character's objectId (dicKey). 'sex' selects the AddObjectFemale / " +
                       "AddObjectMale loader path (defaults to 'female'). Optional 'parentId' attaches " +
                       "the spawned chara under an existing object (e.g. a folder grouping a multi-chara " +
                       "scene). Requires Studio mode (CharaStudio.exe).";
            }
        }

        /// <summary>
        /// The schema lists an enum for sex and a minimum of 0 for parentId, but Execute checks
        /// both values itself.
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
                        ["path"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Absolute path to a .png character card."
                        },
                        ["sex"] = new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray { "female", "male" },
                            ["description"] = "Character sex. 'female' or 'male'. Default: 'female'."
                        },
                        ["parentId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "Optional dicKey of an existing object to attach the spawned chara under. Routes through the same logic as studio_attach."
                        }
                    },
                    ["required"] = new JArray { "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null are treated the same way: both throw before
            // the file system is touched.
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
            {
                throw new Exception("studio_load_chara: path required.");
            }
            string path = arguments["path"].Value<string>();
            // An empty string fails here without calling File.Exists.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new Exception("studio_load_chara: file not found: " + path);
            }
            // An absent or null sex falls back to female. Any other string is rejected, including
            // a different casing such as 'Female'.
            string sex = "female";
            if (arguments["sex"] != null && arguments["sex"].Type != JTokenType.Null)
            {
                sex = arguments["sex"].Value<string>();
                if (sex != "female" && sex != "male")
                {
                    throw new Exception("studio_load_chara: sex must be 'female' or 'male'.");
                }
            }
            // This is nullable so that having no parent stays distinct from parentId 0, which is
            // accepted as a key.
            int? parentId = null;
            if (arguments["parentId"] != null && arguments["parentId"].Type != JTokenType.Null)
            {
                parentId = arguments["parentId"].Value<int>();
                if (parentId.Value < 0)
                {
                    throw new Exception("studio_load_chara: parentId must be >= 0.");
                }
            }

            // Spawning works on Studio objects, so it happens inside the delegate given to
            // RunOnMainThreadSync with a 30000 budget, and the value Apply returns becomes dicKey.
            int dicKey = KKMCPPlugin.RunOnMainThreadSync(
                delegate { return Apply(path, sex, parentId); }, 30000);

            // Only the file name is echoed back; for example, a path ending in \cards\a.png
            // reports 'a.png'.
            JObject payload = new JObject
            {
                ["objectId"] = dicKey,
                ["sex"] = sex,
                ["path"] = Path.GetFileName(path)
            };
            // parentId is echoed only when it was supplied, and this line is reached only after
            // the reparenting succeeded.
            if (parentId.HasValue)
            {
                payload["parentId"] = parentId.Value;
            }

            JObject textContent = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { textContent } };
        }

        private static int Apply(string path, string sex, int? parentId)
        {
            // A null singleton means there is no Studio scene to add to, so nothing is loaded.
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active (studio_load_chara requires CharaStudio mode).");
            }
            OCIChar spawned;
            if (sex == "male")
            {
                spawned = AddObjectMale.Add(path);
            }
            else
            {
                spawned = AddObjectFemale.Add(path);
            }
            // A null result, or a result without objectInfo, gives no dicKey to report, so it is
            // treated as a failed load.
            if (spawned == null || spawned.objectInfo == null)
            {
                throw new Exception("studio_load_chara: AddObject" + (sex == "male" ? "Male" : "Female") + ".Add returned null.");
            }
            // The key is read before reparenting so that it can be passed to Reparent and then
            // returned to Execute.
            int dicKey = spawned.objectInfo.dicKey;
            if (parentId.HasValue)
            {
                // Reuse studio_attach's Reparent() so the parent-assignment code
                // path is identical to the manual studio_attach tool call.
                try
                {
                    StudioAttachTool.Reparent(dicKey, parentId.Value, null, "studio_load_chara");
                }
                catch
                {
                    // Remove the just-loaded chara so a failed parenting leaves no orphan in the scene.
                    Singleton<global::Studio.Studio>.Instance.m_TreeNodeCtrl.DeleteNode(spawned.treeNodeObject);
                    // Rethrowing after the cleanup keeps the Reparent error as the failure the
                    // caller sees.
                    throw;
                }
            }
            return dicKey;
        }
    }
}
