/*
 * Toggles a named renderer on a character. It tries the controller path in
 * MakerMaterialEditorPersistence first, and otherwise calls MaterialAPI.SetRendererEnabled, found
 * by reflection, on each GameObject whose renderer has that formatted name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal
{
    internal static class MakerRendererEditorReflection
    {
        private static bool _probed;
        private static Type _materialApi;
        /// <summary>
        /// Resolved once as a public static overload taking the host object, the renderer name and
        /// the enabled flag.
        /// </summary>
        private static MethodInfo _setRendererEnabled;

        private static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;
            _materialApi = ResolveType("MaterialEditorAPI.MaterialAPI");
            if (_materialApi == null) return;
            _setRendererEnabled = _materialApi.GetMethod("SetRendererEnabled",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(bool) }, null);
        }

        public static bool Available { get { EnsureProbed(); return _materialApi != null; } }

        public static void EnsureAvailableOrThrow(string toolName)
        {
            EnsureProbed();
            if (_materialApi == null)
                throw new Exception(toolName + ": MaterialEditor (KK_Plugins / KK_MaterialEditor.dll) not loaded.");
        }

        /// <summary>
        /// Throws when the MaterialAPI overload is missing, even if the persistence path could
        /// succeed, and returns true if either path changed at least one renderer.
        /// </summary>
        public static bool SetRendererEnabled(GameObject root, string rendererName, bool enabled)
        {
            EnsureProbed();
            if (_setRendererEnabled == null)
                throw new Exception("MaterialAPI.SetRendererEnabled(GameObject,string,bool) not found.");

            if (MakerMaterialEditorPersistence.TryRendererEnabled(root, rendererName, enabled))
                return true;

            bool any = false;
            foreach (var host in ResolveRendererHosts(root, rendererName))
            {
                // The same renderer name is passed to MaterialAPI for each host, and any single
                // true result makes the method return true.
                bool ok = (bool)_setRendererEnabled.Invoke(null, new object[] { host, rendererName, enabled });
                if (ok) any = true;
            }
            return any;
        }

        /// <summary>
        /// Collects the GameObjects of renderers under root, inactive ones included, whose
        /// formatted name equals rendererName; duplicates are removed by instance ID, and null or
        /// empty input gives an empty list.
        /// </summary>
        private static List<GameObject> ResolveRendererHosts(GameObject root, string rendererName)
        {
            var list = new List<GameObject>();
            if (root == null || string.IsNullOrEmpty(rendererName)) return list;
            var seen = new HashSet<int>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (FormatName(r.name) != rendererName) continue;
                var go = r.gameObject;
                if (go == null) continue;
                if (!seen.Add(go.GetInstanceID())) continue;
                list.Add(go);
            }
            return list;
        }

        private static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        private static Type ResolveType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
