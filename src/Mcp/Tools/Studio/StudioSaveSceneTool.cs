/*
 * Writes the current Studio scene to a .png path on the main thread and reports the size of the
 * written file. Execute checks that the parent directory exists and reads an optional
 * updateSavePath flag, then runs Apply through KKMCPPlugin.RunOnMainThreadSync. Apply may set
 * Studio's static savePath by reflection. It then lets each non-null object controller run its
 * save preprocessing, copies the camera state into sceneInfo, and calls SceneInfo.Save. If Save
 * throws or returns false, a file that did not exist before the call is removed and the error is
 * rethrown.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Save the current Studio scene to an absolute .png path via
    /// SceneInfo.Save. Optionally updates the Studio save-path field.
    /// </summary>
    internal class StudioSaveSceneTool : ITool
    {
        public string Name { get { return "studio_save_scene"; } }
        public string Description
        {
            get
            {
                return "Save the current Studio scene to the given .png path. The parent directory " +
                       "must already exist. Requires Studio mode (CharaStudio.exe).";
            }
        }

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
                            ["description"] = "Absolute output path for the scene .png."
                        },
                        ["updateSavePath"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "Update Studio.Instance.savePath so this path becomes the 'current' save target in the Studio UI. Default: false."
                        }
                    },
                    ["required"] = new JArray { "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
            {
                throw new Exception("studio_save_scene: path required.");
            }
            string path = arguments["path"].Value<string>();
            // Unlike the load tools, this tool does not require the target file to exist; only an
            // empty path is rejected here.
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("studio_save_scene: path required.");
            }
            string dir = Path.GetDirectoryName(path);
            // A bare file name such as 'scene.png' has an empty directory part and is rejected, so
            // callers must give a path that includes a directory.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                throw new Exception("studio_save_scene: parent directory does not exist: " + dir);
            }
            bool updateSavePath = false;
            if (arguments["updateSavePath"] != null && arguments["updateSavePath"].Type != JTokenType.Null)
            {
                updateSavePath = arguments["updateSavePath"].Value<bool>();
            }

            // bytes is -1 when the save succeeded but the file's length could not be read
            // afterwards.
            long bytes = KKMCPPlugin.RunOnMainThreadSync(
                delegate { return Apply(path, updateSavePath); }, 30000);

            JObject payload = new JObject
            {
                ["ok"] = true,
                ["path"] = Path.GetFileName(path),
                ["bytes"] = bytes
            };
            JObject textContent = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { textContent } };
        }

        private static long Apply(string path, bool updateSavePath)
        {
            global::Studio.Studio s = Singleton<global::Studio.Studio>.Instance;
            if (s == null)
            {
                throw new Exception("Studio is not active (studio_save_scene requires CharaStudio mode).");
            }
            if (s.sceneInfo == null)
            {
                throw new Exception("studio_save_scene: sceneInfo is null.");
            }
            if (updateSavePath)
            {
                // The field is looked up as a public static field by reflection. If no such field
                // is found, the flag has no effect and the save still goes ahead.
                FieldInfo savePathField = typeof(global::Studio.Studio).GetField(
                    "savePath",
                    BindingFlags.Static | BindingFlags.Public);
                if (savePathField != null)
                {
                    savePathField.SetValue(null, path);
                }
            }
            // Notify object controllers, snapshot camera, then write.
            if (s.dicObjectCtrl != null)
            {
                // An error from one controller is swallowed, so a single failing object does not
                // stop the other controllers or the save.
                foreach (var kv in s.dicObjectCtrl)
                {
                    if (kv.Value != null)
                    {
                        try { kv.Value.OnSavePreprocessing(); } catch { }
                    }
                }
            }
            if (s.m_CameraCtrl != null)
            {
                // If Export fails, sceneInfo keeps whatever cameraSaveData it already held.
                try { s.sceneInfo.cameraSaveData = s.m_CameraCtrl.Export(); } catch { }
            }
            // This is recorded before saving so that the cleanup deletes only a file this call
            // created, never an existing file it was overwriting.
            bool existedBefore = File.Exists(path);
            try
            {
                // A false return is turned into an exception so that it goes through the same
                // cleanup as a thrown error.
                if (!s.sceneInfo.Save(path))
                {
                    throw new Exception("studio_save_scene: SceneInfo.Save returned false for " + path + ".");
                }
            }
            catch (Exception)
            {
                try
                {
                    if (!existedBefore && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch { }
                // Errors from the cleanup are dropped so that the caller sees the save failure,
                // not a delete failure.
                throw;
            }
            try
            {
                // The length is read back from disk after the save, so it reports the file as it
                // was actually written.
                FileInfo info = new FileInfo(path);
                return info.Length;
            }
            catch
            {
                return -1L;
            }
        }
    }
}
