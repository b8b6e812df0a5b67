/*
 * Reads Studio scene environment values through reflection and reports them together with Unity's
 * ambient render settings. EnvironmentReflection looks up a member by name on any object, trying
 * an instance field first and then a property, and accepts only an exact Color or bool type. The
 * scene-level helpers chain several candidate names and fall back to defaults.
 * StudioGetEnvironmentTool reads the current Studio sceneInfo on the main thread through these
 * helpers and returns the values as compact JSON in one text content item.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>Shared reflection helpers for SceneInfo fields.</summary>
    internal static class EnvironmentReflection
    {
        /// <summary>
        /// Public and non-public instance members only; static members are never matched.
        /// </summary>
        private const BindingFlags AllInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Tries to read a Color by name from an instance (field OR property).</summary>
        public static Color? GetColor(object obj, string name)
        {
            // A null object, no matching member, a type mismatch or any reflection exception all
            // give null, so callers can chain candidate names with ??.
            if (obj == null) return null;
            try
            {
                Type t = obj.GetType();
                FieldInfo f = t.GetField(name, AllInstance);
                // A field with the right name but another type does not end the search; a property
                // of that name is tried next.
                if (f != null && f.FieldType == typeof(Color)) return (Color)f.GetValue(obj);

                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.PropertyType == typeof(Color) && p.CanRead) return (Color)p.GetValue(obj, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns true only when a field or writable property of exactly type Color took the
        /// value. It returns false for a null object, no match, or a setter that throws.
        /// </summary>
        public static bool SetColor(object obj, string name, Color value)
        {
            if (obj == null) return false;
            try
            {
                Type t = obj.GetType();
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null && f.FieldType == typeof(Color)) { f.SetValue(obj, value); return true; }

                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanWrite && p.PropertyType == typeof(Color)) { p.SetValue(obj, value, null); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same lookup order and failure rules as GetColor, applied to bool members.
        /// </summary>
        public static bool? GetBool(object obj, string name)
        {
            if (obj == null) return null;
            try
            {
                Type t = obj.GetType();
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(obj);

                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.PropertyType == typeof(bool) && p.CanRead) return (bool)p.GetValue(obj, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same rules as SetColor, applied to bool members.
        /// </summary>
        public static bool SetBool(object obj, string name, bool value)
        {
            if (obj == null) return false;
            try
            {
                Type t = obj.GetType();
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null && f.FieldType == typeof(bool)) { f.SetValue(obj, value); return true; }

                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanWrite && p.PropertyType == typeof(bool)) { p.SetValue(obj, value, null); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>Best-effort read: SceneInfo.backgroundColor/backColor, else Camera.main.backgroundColor.</summary>
        public static Color GetBackgroundColor(object sceneInfo)
        {
            // Tries backgroundColor, then backColor on the scene info, then the main camera's
            // background, then opaque black when no camera is tagged main. A null sceneInfo goes
            // straight to the camera.
            Color? c = GetColor(sceneInfo, "backgroundColor") ?? GetColor(sceneInfo, "backColor");
            if (c.HasValue) return c.Value;
            Camera cam = Camera.main;
            return cam != null ? cam.backgroundColor : Color.black;
        }

        /// <summary>Best-effort write: tries both naming variants on SceneInfo. Returns false if neither field exists.</summary>
        public static bool SetBackgroundColor(object sceneInfo, Color value)
        {
            bool ok = SetColor(sceneInfo, "backgroundColor", value);
            // Writes at most one of the two names: backColor is tried only when backgroundColor
            // was not set.
            if (!ok) ok = SetColor(sceneInfo, "backColor", value);
            return ok;
        }

        /// <summary>Reads the character-shadow flag from SceneInfo under its known names; defaults to true.</summary>
        public static bool GetCharaShadow(object sceneInfo)
        {
            bool? v = GetBool(sceneInfo, "enableShadow")
                   ?? GetBool(sceneInfo, "charaShadow")
                   ?? GetBool(sceneInfo, "charashadow");
            // When none of the three names yields a bool, including when sceneInfo is null, the
            // result is true.
            return v ?? true;
        }

        public static bool SetCharaShadow(object sceneInfo, bool value)
        {
            bool ok = SetBool(sceneInfo, "enableShadow", value);
            if (!ok) ok = SetBool(sceneInfo, "charaShadow", value);
            // Stops at the first name that accepts the value; false means nothing was written.
            if (!ok) ok = SetBool(sceneInfo, "charashadow", value);
            return ok;
        }
    }

    internal class StudioGetEnvironmentTool : ITool
    {
        public string Name => "studio_get_environment";
        public string Description => "Snapshot Studio environment settings: background color, character-shadow flag, and Unity RenderSettings ambient intensity / ambient light color. Requires Studio mode.";

        public JObject InputSchema => new JObject { ["type"] = "object", ["properties"] = new JObject() };

        public JObject Execute(JObject arguments)
        {
            // Studio objects and RenderSettings are read inside the main-thread callback; only the
            // finished JObject comes back to this thread.
            var payload = KKMCPPlugin.RunOnMainThreadSync<JObject>(() => Run(), 5000);

            var content = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Newtonsoft.Json.Formatting.None)
            };
            return new JObject { ["content"] = new JArray { content } };
        }

        private static JObject Run()
        {
            if (global::Studio.Studio.Instance == null) throw new Exception("studio_get_environment: Studio is not active.");

            // sceneInfo itself is not null-checked. A null value makes the helpers fall back to
            // the camera color and to true for the shadow flag.
            var info = global::Studio.Studio.Instance.sceneInfo;
            var bg = EnvironmentReflection.GetBackgroundColor(info);
            bool shadow = EnvironmentReflection.GetCharaShadow(info);
            var ambientColor = RenderSettings.ambientLight;

            // Colors are sent as [r, g, b] arrays with alpha dropped. ok is true whenever this
            // point is reached, since every missing value has a fallback.
            return new JObject
            {
                ["ok"] = true,
                ["backgroundColor"] = new JArray(bg.r, bg.g, bg.b),
                ["charaShadow"] = shadow,
                ["ambientIntensity"] = RenderSettings.ambientIntensity,
                ["ambientColor"] = new JArray(ambientColor.r, ambientColor.g, ambientColor.b)
            };
        }
    }
}
