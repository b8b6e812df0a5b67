/*
 * Reads and writes the Maker preview camera's pivot, orbit angles, pivot offset and field of view
 * through reflection on a controller type found by name at runtime. RequireCamera locates the
 * controller component only while the Maker's CustomBase singleton exists. Read and Apply then
 * take that component and go through Get and Set, which look members up by name across the type
 * hierarchy. Apply checks distance and fov before writing anything and ends by calling Read, so
 * callers receive the state as the controller holds it afterwards. The resolved type is cached in
 * a static field shared by all calls.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Internal
{
    /// <summary>
    /// Reflection bridge to the Maker preview-camera controller (CameraControl_Ver2):
    /// pivot (targetPos), orbit angles (cameraAngle), offset from the pivot (cameraDir,
    /// whose length is the zoom distance) and fieldOfView. The controller applies them
    /// to the camera itself each frame.
    /// </summary>
    internal static class MakerCameraReflection
    {
        private const string ControllerTypeName = "CameraControl_Ver2";
        /// <summary>
        /// DeclaredOnly limits each lookup to one type, so Get and Set walk BaseType themselves to
        /// reach inherited private members, which a plain lookup on the derived type would not
        /// return.
        /// </summary>
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Stays null while no loaded assembly defines the controller type, so ResolveType scans
        /// again on the next call instead of caching the miss.
        /// </summary>
        private static Type _controllerType;

        /// <summary>
        /// Snapshot returned by Read and Apply; Distance is the length of Dir, e.g. Dir (0, 3, -4)
        /// gives Distance 5.
        /// </summary>
        internal class CameraState
        {
            public Vector3 TargetPos;
            public Vector3 Angle;
            public Vector3 Dir;
            public float Distance;
            public float Fov;
        }

        /// <summary>The Maker's camera controller; throws "&lt;tool&gt;: Maker camera not found" outside the Maker.</summary>
        public static Component RequireCamera(string toolName)
        {
            Type type = ResolveType();
            Component camera = null;
            // No controller is looked up unless the Maker's CustomBase singleton exists, so
            // outside the Maker this always ends in the exception below.
            if (type != null && Singleton<ChaCustom.CustomBase>.Instance != null)
            {
                Camera main = Camera.main;
                // The component on the main camera is preferred; the scene-wide search is the
                // fallback when there is no main camera or it lacks the controller.
                if (main != null) camera = main.GetComponent(type);
                if (camera == null) camera = UnityEngine.Object.FindObjectOfType(type) as Component;
            }
            if (camera == null)
                throw new Exception(toolName + ": Maker camera not found (requires Character Maker mode).");
            return camera;
        }

        public static CameraState Read(Component camera)
        {
            // cameraDir is read once so that Dir and Distance come from the same value.
            Vector3 dir = (Vector3)Get(camera, "cameraDir");
            return new CameraState
            {
                TargetPos = (Vector3)Get(camera, "targetPos"),
                Angle = (Vector3)Get(camera, "cameraAngle"),
                Dir = dir,
                Distance = Length(dir),
                Fov = Convert.ToSingle(Get(camera, "fieldOfView")),
            };
        }

        /// <summary>
        /// Sets only the given values: dir wins over distance; distance rescales the current
        /// direction. Returns the resulting state.
        /// </summary>
        public static CameraState Apply(Component camera, Vector3? targetPos, Vector3? angle, Vector3? dir, float? distance, float? fov)
        {
            // Distance is only checked when no dir is given, because dir overrides it; the negated
            // comparison also rejects NaN, which fails every comparison.
            if (distance.HasValue && !dir.HasValue && !(distance.Value > 0f))
                throw new Exception("Maker camera: distance must be greater than 0.");
            if (fov.HasValue && !(fov.Value > 0f))
                throw new Exception("Maker camera: fov must be greater than 0.");

            // Every write below runs only after both checks have passed.
            if (targetPos.HasValue) Set(camera, "targetPos", targetPos.Value);
            if (angle.HasValue) Set(camera, "cameraAngle", angle.Value);
            if (dir.HasValue)
            {
                Set(camera, "cameraDir", dir.Value);
            }
            else if (distance.HasValue)
            {
                // Rescales the current offset to the new length while keeping its direction:
                // offset (0, 0, -2) has length 2, unit (0, 0, -1), and distance 5 writes (0, 0,
                // -5).
                Vector3 current = (Vector3)Get(camera, "cameraDir");
                float length = Length(current);
                // A near-zero offset has no usable direction, so the unit falls back to (0, 0, -1)
                // and the distance is applied along -Z.
                Vector3 unit = length > 1e-6f ? current * (1f / length) : new Vector3(0f, 0f, -1f);
                Set(camera, "cameraDir", unit * distance.Value);
            }
            if (fov.HasValue) Set(camera, "fieldOfView", fov.Value);
            // Reading back rather than echoing the inputs reports what the controller actually
            // holds after the writes.
            return Read(camera);
        }

        private static float Length(Vector3 v)
        {
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        }

        private static Type ResolveType()
        {
            if (_controllerType != null) return _controllerType;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType with throwOnError false returns null for a missing type; the catch
                // covers assemblies that throw anyway, and the loop stops at the first assembly
                // that defines the name.
                try { _controllerType = asm.GetType(ControllerTypeName, false); }
                catch { _controllerType = null; }
                if (_controllerType != null) break;
            }
            return _controllerType;
        }

        private static object Get(Component camera, string name)
        {
            // Walks from the runtime type up through each base type; at each level a field wins
            // over a property of the same name, and a property without a getter is skipped.
            for (Type t = camera.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null) return f.GetValue(camera);
                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanRead) return p.GetValue(camera, null);
            }
            // A missing member throws, so a call that needs it fails as a whole instead of
            // returning partial state.
            throw new Exception("Maker camera: member '" + name + "' not found on " + camera.GetType().FullName + ".");
        }

        private static void Set(Component camera, string name, object value)
        {
            // Same walk and order as Get, except that a property counts only when it has a setter.
            for (Type t = camera.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null) { f.SetValue(camera, value); return; }
                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanWrite) { p.SetValue(camera, value, null); return; }
            }
            throw new Exception("Maker camera: member '" + name + "' not found on " + camera.GetType().FullName + ".");
        }
    }
}
