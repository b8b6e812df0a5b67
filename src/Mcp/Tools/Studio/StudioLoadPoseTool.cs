/*
 * Loads a pose card from disk onto one Studio character chosen by its object id. Execute checks
 * the arguments and that the file exists on the calling thread. It then hands Apply to
 * KKMCPPlugin.RunOnMainThreadSync and wraps the returned text with MakerContextLike.SuccessResult.
 * Apply finds the object in Studio.Instance.dicObjectCtrl, requires it to be an OCIChar and calls
 * PauseCtrl.Load. Every failure along the way is thrown as an Exception that names the tool.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Apply a pose PNG ("Pose Card") to an existing Studio character. Wraps
    /// <c>PauseCtrl.Load(OCIChar, path)</c>.
    /// </summary>
    internal class StudioLoadPoseTool : ITool
    {
        public string Name { get { return "studio_load_pose"; } }
        public string Description
        {
            get
            {
                return "Apply a pose card (.png) to an existing Studio character. objectId must " +
                       "refer to an OCIChar. Delegates to global::Studio.PauseCtrl.Load — the " +
                       "same code path as the Studio UI's \"Load Pose\" button. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();

                JObject objId = new JObject();
                objId["type"] = "integer";
                objId["minimum"] = 0;
                objId["description"] = "dicKey of the OCIChar target.";
                props["objectId"] = objId;

                JObject path = new JObject();
                path["type"] = "string";
                path["description"] = "Absolute path to a .png pose card.";
                props["path"] = path;

                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("objectId");
                req.Add("path");
                schema["required"] = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_load_pose: arguments required.");
            }
            // A key that is present but set to JSON null counts as missing, the same as an absent
            // key.
            if (arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_load_pose: objectId required.");
            }
            if (arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
            {
                throw new Exception("studio_load_pose: path required.");
            }

            // Value<int>() throws if objectId cannot be converted to an int, so a malformed id
            // fails here before any Studio work is queued.
            int objectId = arguments["objectId"].Value<int>();
            string path = arguments["path"].Value<string>();
            // The file check runs before the main-thread hop, so a bad path is rejected without
            // touching Studio state.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new Exception("studio_load_pose: file not found: " + path);
            }

            string msg = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, path);
            }, 30000);

            return MakerContextLike.SuccessResult(msg);
        }

        /// <summary>
        /// The steps run in order: Studio instance present, id found in dicObjectCtrl, object is an
        /// OCIChar. Only after all three does PauseCtrl.Load touch the character.
        /// </summary>
        private static string Apply(int objectId, string path)
        {
            if (global::Studio.Studio.Instance == null || global::Studio.Studio.Instance.dicObjectCtrl == null)
            {
                throw new Exception("Studio is not active.");
            }

            global::Studio.ObjectCtrlInfo info;
            if (!global::Studio.Studio.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
            {
                throw new Exception("studio_load_pose: objectId " + objectId + " not found.");
            }

            // The as-cast gives null for other object kinds, such as lights or items, and the
            // error reports the actual runtime type name.
            global::Studio.OCIChar target = info as global::Studio.OCIChar;
            if (target == null)
            {
                throw new Exception("studio_load_pose: objectId " + objectId +
                                    " is not an OCIChar (type=" + info.GetType().Name + ").");
            }

            // Load reports failure through its bool result. A false result is turned into an
            // exception so the caller never gets a success reply.
            bool ok = global::Studio.PauseCtrl.Load(target, path);
            if (!ok)
            {
                throw new Exception("studio_load_pose: PauseCtrl.Load returned false for " + path + ".");
            }

            // Only the file name is echoed back. For a path ending in "\poses\sit.png" the message
            // says "from sit.png".
            return "Pose loaded onto objectId=" + objectId + " from " + Path.GetFileName(path) + ".";
        }
    }
}
