/*
 * Exposes the Maker preview camera as two tools. MakerGetCameraTool takes no arguments and runs
 * Read through KKMCPPlugin.RunOnMainThreadSync. Read gets the camera with
 * MakerCameraReflection.RequireCamera, takes a snapshot with MakerCameraReflection.Read, and
 * returns ok, targetPos, angle, dir, distance and fov. MakerSetCameraTool first parses each
 * optional field into a nullable value on the calling thread. It then passes all five to
 * MakerCameraReflection.Apply in the same kind of main-thread call and reports the resulting state
 * in the same JSON shape. The two classes share no state.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using KKMCP.Mcp.Tools.Maker.Internal;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_get_camera — read the Character Maker's preview-camera framing: the pivot it orbits
    /// (position), its orbit angle (rotation) and the offset vector / distance between them.
    /// </summary>
    internal class MakerGetCameraTool : ITool
    {
        public string Name { get { return "maker_get_camera"; } }
        public string Description
        {
            get
            {
                return "Read the current Character Maker preview-camera framing: targetPos (pivot [x,y,z]), " +
                       "angle (Euler degrees [x,y,z]), dir (offset vector), distance (zoom) and fov. " +
                       "Requires Maker mode.";
            }
        }
        /// <summary>
        /// The schema declares no properties, and Execute never reads its arguments, so anything a
        /// client sends is ignored.
        /// </summary>
        public JObject InputSchema
        {
            get { return new JObject { ["type"] = "object", ["properties"] = new JObject() }; }
        }

        /// <summary>
        /// Read runs inside RunOnMainThreadSync, and MakerContext.TextResult wraps the JObject it
        /// returns.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(Read, 10000));
        }

        private static JObject Read()
        {
            Internal.MakerCameraReflection.CameraState s = Internal.MakerCameraReflection.Read(Internal.MakerCameraReflection.RequireCamera("maker_get_camera"));
            return new JObject
            {
                ["ok"] = true,
                ["targetPos"] = Vec(s.TargetPos),
                ["angle"] = Vec(s.Angle),
                ["dir"] = Vec(s.Dir),
                ["distance"] = s.Distance,
                ["fov"] = s.Fov
            };
        }

        /// <summary>
        /// Flattens a Vector3 into a three-element array in x, y, z order, so (0.5, 1.2, -3)
        /// becomes [0.5, 1.2, -3].
        /// </summary>
        private static JArray Vec(Vector3 v)
        {
            JArray a = new JArray();
            a.Add(v.x); a.Add(v.y); a.Add(v.z);
            return a;
        }
    }

    /// <summary>
    /// maker_set_camera — move/aim the preview camera. All fields optional; omitted ones keep their
    /// current value, so calling with no args just reads. targetPos = pivot to orbit, angle =
    /// orbit angles (Euler degrees), dir = raw offset direction from pivot (overrides distance),
    /// distance = scalar zoom, fov = field-of-view degrees. Returns the resulting framing.
    /// </summary>
    internal class MakerSetCameraTool : ITool
    {
        public string Name { get { return "maker_set_camera"; } }
        public string Description
        {
            get
            {
                return "Move / aim the Character Maker preview camera. All fields optional; omitted ones keep " +
                       "their current value (call with no args to just read the current framing). " +
                       "targetPos = pivot the camera looks at [x,y,z], angle = orbit angles in Euler degrees [x,y,z], " +
                       "distance = zoom (distance from pivot), fov = field-of-view in degrees (maker default ~23). " +
                       "dir = raw offset vector [x,y,z] for full control (overrides distance). " +
                       "Returns the resulting framing. Requires Maker mode.";
            }
        }
        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["targetPos"] = Vec3Schema("Pivot the camera looks at / orbits around [x,y,z].");
                props["angle"] = Vec3Schema("Orbit angles in Euler degrees [x,y,z].");
                props["dir"] = Vec3Schema("Raw offset direction from the pivot [x,y,z]; magnitude is the distance. Overrides 'distance'.");
                // The minimum and maximum values only advertise ranges to clients; Execute hands
                // the parsed numbers to Apply without checking them here.
                props["distance"] = new JObject { ["type"] = "number", ["minimum"] = 0.01, ["description"] = "Zoom: distance from the pivot. Rescales the current view direction." };
                props["fov"] = new JObject { ["type"] = "number", ["minimum"] = 1.0, ["maximum"] = 160.0, ["description"] = "Field-of-view in degrees. Maker default is ~23." };
                return new JObject { ["type"] = "object", ["properties"] = props };
            }
        }

        private static JObject Vec3Schema(string desc)
        {
            return new JObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
                                 ["items"] = new JObject { ["type"] = "number" }, ["description"] = desc };
        }

        /// <summary>
        /// All parsing happens before the main-thread call, so an element that cannot convert to
        /// float throws here and nothing on the camera changes.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            Vector3? targetPos = TryVec3(arguments, "targetPos");
            Vector3? angle = TryVec3(arguments, "angle");
            Vector3? dir = TryVec3(arguments, "dir");
            float? distance = TryFloat(arguments, "distance");
            float? fov = TryFloat(arguments, "fov");
            // The lambda captures the five nullables, and a null means that field is left for
            // MakerCameraReflection.Apply to keep.
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(() => Apply(targetPos, angle, dir, distance, fov), 10000));
        }

        private static JObject Apply(Vector3? targetPos, Vector3? angle, Vector3? dir, float? distance, float? fov)
        {
            Internal.MakerCameraReflection.CameraState s = Internal.MakerCameraReflection.Apply(Internal.MakerCameraReflection.RequireCamera("maker_set_camera"), targetPos, angle, dir, distance, fov);
            return new JObject
            {
                ["ok"] = true,
                ["targetPos"] = Vec(s.TargetPos),
                ["angle"] = Vec(s.Angle),
                ["dir"] = Vec(s.Dir),
                ["distance"] = s.Distance,
                ["fov"] = s.Fov
            };
        }

        private static JArray Vec(Vector3 v)
        {
            JArray a = new JArray();
            a.Add(v.x); a.Add(v.y); a.Add(v.z);
            return a;
        }

        /// <summary>
        /// Returns null when args is null, when the key is missing or not an array, or when the
        /// array has fewer than three items; items after the third are ignored, so [1,2] yields
        /// null and [1,2,3,4] yields (1,2,3).
        /// </summary>
        private static Vector3? TryVec3(JObject args, string name)
        {
            if (args == null) return null;
            JArray a = args[name] as JArray;
            if (a == null || a.Count < 3) return null;
            return new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>());
        }

        /// <summary>
        /// A missing key and an explicit JSON null both give null; any other token is converted, so
        /// "fov": 30 gives 30f and a non-numeric string throws.
        /// </summary>
        private static float? TryFloat(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return null;
            return args[name].Value<float>();
        }
    }
}
