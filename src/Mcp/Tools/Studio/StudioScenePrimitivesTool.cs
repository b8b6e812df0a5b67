/*
 * Holds three tools that each add one new object to the current Studio scene and return its
 * dicKey: a light, a folder or a camera. Each Execute hands a small Apply to
 * KKMCPPlugin.RunOnMainThreadSync and wraps the returned key with MakerContextLike.IdResult,
 * adding a short note that says what was created. Each Apply refuses to run without the Studio
 * singleton. A null object or null objectInfo from the AddObject call counts as a failure.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Add a light to the current Studio scene via
    /// AddObjectLight.Add(lightType). Returns the new OCILight's dicKey.
    /// </summary>
    internal class StudioAddLightTool : ITool
    {
        public string Name { get { return "studio_add_light"; } }
        public string Description
        {
            get
            {
                return "Add a light to the Studio scene. lightType is the AddObjectLight index " +
                       "(typically 0=directional, 1=point, 2=spot). Returns the new light's " +
                       "objectId. Requires Studio mode.";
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
                        ["lightType"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["maximum"] = 2,
                            ["description"] = "Light catalog index. 0=directional, 1=point, 2=spot."
                        }
                    },
                    ["required"] = new JArray { "lightType" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["lightType"] == null || arguments["lightType"].Type == JTokenType.Null)
            {
                throw new Exception("studio_add_light: lightType required.");
            }
            // The note records the requested index; for example, lightType 2 gives the note 'light
            // type=2'.
            int lightType = arguments["lightType"].Value<int>();
            // Apply runs on the main thread with a 15000 budget, and the dicKey it returns becomes
            // the result's objectId field.
            return MakerContextLike.IdResult(
                KKMCPPlugin.RunOnMainThreadSync(
                    delegate { return Apply(lightType); }, 15000),
                "light type=" + lightType);
        }

        private static int Apply(int lightType)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active.");
            }
            // The index is passed straight to AddObjectLight.Add, and a null return is reported
            // together with that index.
            OCILight spawned = AddObjectLight.Add(lightType);
            if (spawned == null || spawned.objectInfo == null)
            {
                throw new Exception("studio_add_light: AddObjectLight.Add returned null for type=" + lightType + ".");
            }
            return spawned.objectInfo.dicKey;
        }
    }

    /// <summary>
    /// Add an empty folder object to the current Studio scene.
    /// Folders group characters and sub-objects.
    /// </summary>
    internal class StudioAddFolderTool : ITool
    {
        public string Name { get { return "studio_add_folder"; } }
        public string Description
        {
            get { return "Create an empty folder object in the Studio scene. Returns the new folder's objectId. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            // The tool declares no properties, and Execute never reads the arguments object.
            get { return new JObject { ["type"] = "object", ["properties"] = new JObject() }; }
        }

        public JObject Execute(JObject arguments)
        {
            // The result text has the form {"objectId":N,"note":"folder"}.
            return MakerContextLike.IdResult(
                KKMCPPlugin.RunOnMainThreadSync(
                    delegate { return Apply(); }, 10000),
                "folder");
        }

        private static int Apply()
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active.");
            }
            // The returned key can be passed as parentId to studio_load_chara to group characters
            // under this folder.
            OCIFolder spawned = AddObjectFolder.Add();
            if (spawned == null || spawned.objectInfo == null)
            {
                throw new Exception("studio_add_folder: AddObjectFolder.Add returned null.");
            }
            return spawned.objectInfo.dicKey;
        }
    }

    /// <summary>
    /// Add a camera object to the current Studio scene, in
    /// addition to the built-in main camera rig.
    /// </summary>
    internal class StudioAddCameraTool : ITool
    {
        public string Name { get { return "studio_add_camera"; } }
        public string Description
        {
            get { return "Spawn a camera object in the Studio scene. Returns the new camera's objectId. Use move_object to position / aim it afterwards. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get { return new JObject { ["type"] = "object", ["properties"] = new JObject() }; }
        }

        public JObject Execute(JObject arguments)
        {
            // The note is 'camera'. This tool only creates the camera, and positioning is left to
            // separate calls.
            return MakerContextLike.IdResult(
                KKMCPPlugin.RunOnMainThreadSync(
                    delegate { return Apply(); }, 10000),
                "camera");
        }

        private static int Apply()
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active.");
            }
            OCICamera spawned = AddObjectCamera.Add();
            if (spawned == null || spawned.objectInfo == null)
            {
                throw new Exception("studio_add_camera: AddObjectCamera.Add returned null.");
            }
            // Only the key is returned, and the OCICamera reference itself is not kept.
            return spawned.objectInfo.dicKey;
        }
    }
}
