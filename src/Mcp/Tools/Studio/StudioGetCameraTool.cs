/*
 * Reports the Studio main camera without changing it. Execute runs Run on the main thread and
 * returns its JSON, without indentation, as a single text content item. Run finds the Studio
 * instance and its camera controller and takes a snapshot with CameraControl.Export. It turns the
 * snapshot's position, rotation and distance vectors into three-element arrays next to the field
 * of view.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_get_camera — read back the Studio's main viewport camera state.
    /// Useful for save/restore plays around studio_set_camera (e.g. picking
    /// up the user's framing, tweaking it, then putting it back) and for
    /// reporting the current view to the client without an image capture.
    /// </summary>
    internal class StudioGetCameraTool : ITool
    {
        public string Name { get { return "studio_get_camera"; } }

        public string Description
        {
            get { return "Read the Studio main viewport camera. Returns pos (orbital pivot), rotate (orbit angles in Euler degrees), distance (orbit offset), and fov. Mirror of studio_set_camera. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject { },
                };
            }
        }

        /// <summary>
        /// The arguments are not read; the schema declares no properties.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            JObject result = KKMCPPlugin.RunOnMainThreadSync(delegate { return Run(); }, 5000);
            JObject content = new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) };
            return new JObject { ["content"] = new JArray { content } };
        }

        private static JObject Run()
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null) throw new Exception("studio_get_camera: Studio is not active.");
            global::Studio.CameraControl cam = studio.m_CameraCtrl;
            if (cam == null) throw new Exception("studio_get_camera: CameraControl not initialised.");

            // Export yields a CameraData snapshot. A null result is treated as an error rather
            // than returned as empty fields.
            global::Studio.CameraControl.CameraData data = cam.Export();
            if (data == null) throw new Exception("studio_get_camera: CameraControl.Export returned null.");

            // distance is a full vector, not a scalar. The "fov" value is taken from the
            // CameraData member named parse.
            return new JObject
            {
                ["ok"]       = true,
                ["pos"]      = Vec3(data.pos),
                ["rotate"]   = Vec3(data.rotate),
                ["distance"] = Vec3(data.distance),
                ["fov"]      = data.parse,
            };
        }

        /// <summary>
        /// Writes the components in x, y, z order as a three-number array.
        /// </summary>
        private static JArray Vec3(Vector3 v)
        {
            return new JArray { v.x, v.y, v.z };
        }
    }
}
