/*
 * Saves the live Studio camera into one of the scene's numbered preset slots, or applies a stored
 * slot back to the camera. Execute checks that action and index are present, runs Apply on the
 * main thread and wraps the resulting message with MakerContextLike.SuccessResult. Apply finds the
 * Studio instance, its camera controller and SceneInfo.cameraData, checks the index against that
 * array's actual length, and then branches on the action. Saving copies into the existing slot
 * object or a new one; loading fails on an empty slot.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_camera_preset — Studio's numbered camera preset slots (0..8, the
    /// 1-9 hotkey row) live on SceneInfo.cameraData. Saving exports the live
    /// camera and copies it into the slot; loading imports the stored slot back
    /// onto the live camera. Slots persist with the scene save.
    /// </summary>
    internal class StudioCameraPresetTool : ITool
    {
        public string Name { get { return "studio_camera_preset"; } }

        public string Description
        {
            get { return "Save / load Studio's numbered camera presets (slot 0..8, mirroring the 1..9 hotkey row). action='save' captures the live camera into the slot; action='load' applies the slot back to the live camera. Slots persist with the scene save. Requires Studio mode."; }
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
                        ["action"] = new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray { "load", "save" },
                            ["description"] = "'save' captures the live camera into the slot; 'load' applies the slot back.",
                        },
                        ["index"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["maximum"] = 8,
                            ["description"] = "Preset slot index 0..8 (mirrors the 1..9 hotkey row).",
                        },
                    },
                    ["required"] = new JArray { "action", "index" },
                };
            }
        }

        /// <summary>
        /// Only presence is checked here. The value of action is checked inside Apply, so an
        /// unknown action such as "reset" still goes to the main thread before it throws.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("studio_camera_preset: arguments required.");
            string action = arguments["action"] != null && arguments["action"].Type != JTokenType.Null
                ? arguments["action"].Value<string>() : null;
            if (string.IsNullOrEmpty(action)) throw new Exception("studio_camera_preset: action required.");
            if (arguments["index"] == null || arguments["index"].Type == JTokenType.Null)
                throw new Exception("studio_camera_preset: index required.");

            // The schema's 0..8 bounds are not enforced here; the range test in Apply uses the
            // real length of the slot array.
            int index = arguments["index"].Value<int>();

            string message = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(action, index);
            }, 5000);

            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(string action, int index)
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null) throw new Exception("studio_camera_preset: Studio is not active.");
            global::Studio.CameraControl cam = studio.m_CameraCtrl;
            if (cam == null) throw new Exception("studio_camera_preset: CameraControl not initialised.");

            global::Studio.SceneInfo scene = studio.sceneInfo;
            if (scene == null || scene.cameraData == null) throw new Exception("studio_camera_preset: SceneInfo.cameraData not initialised.");
            // Bounds come from cameraData.Length. For example, with 9 slots an index of 9 fails
            // with "out of range (0..8)".
            if (index < 0 || index >= scene.cameraData.Length)
                throw new Exception("studio_camera_preset: index " + index + " out of range (0.." + (scene.cameraData.Length - 1) + ").");

            if (action == "save")
            {
                // Snapshot of the live camera.
                global::Studio.CameraControl.CameraData current = cam.Export();
                if (current == null) throw new Exception("studio_camera_preset: CameraControl.Export returned null.");
                // A null slot gets a fresh CameraData so that Copy has a target. An existing slot
                // object is overwritten in place rather than replaced, so the array keeps
                // referring to the same object.
                if (scene.cameraData[index] == null)
                    scene.cameraData[index] = new global::Studio.CameraControl.CameraData();
                scene.cameraData[index].Copy(current);
                return "Camera preset saved to slot " + index + ".";
            }
            else if (action == "load")
            {
                // A null slot means nothing was stored there. It is reported as an error instead
                // of being imported, and the camera is left unchanged.
                global::Studio.CameraControl.CameraData slot = scene.cameraData[index];
                if (slot == null)
                    throw new Exception("studio_camera_preset: slot " + index + " is empty (save it first).");
                cam.Import(slot);
                return "Camera preset slot " + index + " loaded.";
            }
            else
            {
                // Reached for any action other than the exact lowercase strings. The comparison is
                // case-sensitive, so "Save" is rejected.
                throw new Exception("studio_camera_preset: action must be 'save' or 'load' (got '" + action + "').");
            }
        }
    }
}
