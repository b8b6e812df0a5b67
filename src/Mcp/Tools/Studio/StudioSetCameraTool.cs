/*
 * Moves the Studio main viewport camera by reading its current state, overwriting only the
 * supplied fields and writing it back. Execute parses the arguments into Params, whose Validate
 * holds the length and range rules. It turns the three optional arrays into nullable Vector3
 * values and runs Apply through KKMCPPlugin.RunOnMainThreadSync. Apply takes a CameraData snapshot
 * with CameraControl.Export and fills each missing field from that snapshot. It then calls Set and
 * Import in that order, so the camera receives one complete state.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Studio main viewport camera control. Wraps <c>CameraControl.Export</c> +
    /// <c>CameraData.Set</c> + <c>CameraControl.Import</c>; omitted fields keep the values
    /// from the exported camera state.
    /// </summary>
    internal class StudioSetCameraTool : ITool
    {
        public string Name { get { return "studio_set_camera"; } }

        public string Description
        {
            get
            {
                return "Move / aim the Studio main viewport camera. All fields are optional; " +
                       "omitted ones keep their current value. pos = orbital pivot [x,y,z], " +
                       "rotate = orbit angles in degrees [x,y,z], distance = orbit offset [x,y,z], " +
                       "fov = field-of-view. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();
                props["pos"]      = Vec3Schema("Orbital pivot [x,y,z].");
                props["rotate"]   = Vec3Schema("Orbit angles in Euler degrees [x,y,z].");
                props["distance"] = Vec3Schema("Orbit offset from pivot [x,y,z].");
                JObject fov = new JObject();
                fov["type"] = "number";
                fov["minimum"] = 1d;
                fov["maximum"] = 180d;
                fov["description"] = "Field-of-view in degrees. Studio's default is ~30.";
                props["fov"] = fov;
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// Builds the schema shared by pos, rotate and distance: an array of exactly three numbers.
        /// </summary>
        private static JObject Vec3Schema(string desc)
        {
            JObject s = new JObject();
            s["type"] = "array";
            s["minItems"] = 3;
            s["maxItems"] = 3;
            JObject items = new JObject();
            items["type"] = "number";
            s["items"] = items;
            s["description"] = desc;
            return s;
        }

        public JObject Execute(JObject arguments)
        {
            // Params fields left out of the JSON stay null. Each null becomes "keep the current
            // value" in Apply.
            var a = Args.Parse<Params>(arguments, Name);
            Vector3? pos      = ToVec3(a.Pos);
            Vector3? rotate   = ToVec3(a.Rotate);
            Vector3? distance = ToVec3(a.Distance);

            string msg = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(pos, rotate, distance, a.Fov);
            }, 10000);

            return MakerContextLike.SuccessResult(msg);
        }

        /// <summary>
        /// Every member is optional. The arrays must hold three elements and fov must lie between 1
        /// and 180; Validate delegates these checks to Check.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("pos")]      public float[] Pos { get; set; }
            [JsonProperty("rotate")]   public float[] Rotate { get; set; }
            [JsonProperty("distance")] public float[] Distance { get; set; }
            [JsonProperty("fov")]      public float? Fov { get; set; }

            public void Validate(string tool)
            {
                Check.Vector(tool, "pos", Pos, 3);
                Check.Vector(tool, "rotate", Rotate, 3);
                Check.Vector(tool, "distance", Distance, 3);
                Check.InRange(tool, "fov", Fov, 1f, 180f);
            }
        }

        /// <summary>
        /// Reads exactly elements 0, 1 and 2 and relies on the length of 3 that Params.Validate
        /// checks. A null array gives null, which means the field is left unchanged.
        /// </summary>
        private static Vector3? ToVec3(float[] v)
        {
            if (v == null) return null;
            return new Vector3(v[0], v[1], v[2]);
        }

        private static string Apply(Vector3? pos, Vector3? rotate, Vector3? distance, float? fov)
        {
            global::Studio.Studio st = global::Studio.Studio.Instance;
            if (st == null)
            {
                throw new Exception("Studio is not active.");
            }
            global::Studio.CameraControl cam = st.m_CameraCtrl;
            if (cam == null)
            {
                throw new Exception("studio_set_camera: CameraControl not initialised.");
            }

            // Export supplies the current state, which acts as the fallback for every omitted
            // field.
            global::Studio.CameraControl.CameraData data = cam.Export();
            if (data == null)
            {
                throw new Exception("studio_set_camera: CameraControl.Export returned null.");
            }

            // Example: only rotate=[10,0,0] is sent. pos, distance and the field of view (read
            // from data.parse) keep their exported values, and only the rotation changes.
            Vector3 p = pos.HasValue ? pos.Value : data.pos;
            Vector3 r = rotate.HasValue ? rotate.Value : data.rotate;
            Vector3 d = distance.HasValue ? distance.Value : data.distance;
            float f = fov.HasValue ? fov.Value : data.parse;

            // Set writes the merged values into the snapshot, and Import then pushes it to the
            // live camera. Changing data without Import would not move the camera.
            data.Set(p, r, d, f);
            cam.Import(data);

            return "Camera updated: pos=" + VecStr(p) +
                   " rotate=" + VecStr(r) +
                   " distance=" + VecStr(d) +
                   " fov=" + f.ToString("F2") + ".";
        }

        /// <summary>
        /// Formats with two decimals in the current culture, so 1.234 prints as "1.23". In cultures
        /// that use a comma as the decimal separator, the numbers print with commas.
        /// </summary>
        private static string VecStr(Vector3 v)
        {
            return "[" + v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2") + "]";
        }
    }
}
