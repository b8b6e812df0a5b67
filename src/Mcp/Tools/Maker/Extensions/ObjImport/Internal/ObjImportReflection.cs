using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.ObjImport.Internal
{
    /// <summary>
    /// Reflection shim for KK_ObjImport (ObjImport.ObjImport + ObjImport.ObjImporterAdvanced). The two methods we
    /// drive are invoked by reflection so we don't have to take a hard compile-time reference on the mod and so a
    /// missing/renamed mod produces a clear exception instead of a MissingMethodException.
    /// </summary>
    internal static class ObjImportReflection
    {
        private static bool _probed;
        private static Type _objImportType;            // ObjImport.ObjImport
        private static Type _advancedImporterType;     // ObjImport.ObjImporterAdvanced
        private static MethodInfo _remeshObject;       // static ObjImport.ObjImport.remeshObject(ChaControl, int, int, object, meshes)
        private static MethodInfo _importFile;         // instance ObjImporterAdvanced.ImportFile(string path, bool is32bit)
        private static MethodInfo _getAccessoryComponent; // ChaControl.GetAccessoryComponent(int)

        /// <summary>
        /// Probing happens once per process. The flag is set before the lookups, so a type or
        /// method that is not found stays null and is not searched for again.
        /// </summary>
        private static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;

            _objImportType = ResolveType("ObjImport.ObjImport");
            _advancedImporterType = ResolveType("ObjImport.ObjImporterAdvanced");

            if (_objImportType == null)
                return;

            // Takes the first public static remeshObject overload with five parameters whose first
            // parameter accepts a ChaControl. Any other overload is ignored.
            foreach (var m in _objImportType.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name != "remeshObject") continue;
                var ps = m.GetParameters();
                if (ps.Length == 5 && typeof(ChaControl).IsAssignableFrom(ps[0].ParameterType))
                {
                    _remeshObject = m;
                    break;
                }
            }

            if (_advancedImporterType != null)
                _importFile = _advancedImporterType.GetMethod("ImportFile", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool) }, null);

            // This lookup does not depend on the mod being present. If it fails,
            // GetAccessoryComponent returns null, which callers read as an empty slot.
            _getAccessoryComponent = typeof(ChaControl).GetMethod("GetAccessoryComponent", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
        }

        public static bool Available
        {
            get
            {
                EnsureProbed();
                // GetAccessoryComponent is not part of this check; its absence shows up as an
                // empty slot instead.
                return _objImportType != null && _remeshObject != null && _importFile != null;
            }
        }

        public static void EnsureAvailableOrThrow(string toolName)
        {
            EnsureProbed();
            if (_objImportType == null || _remeshObject == null)
                throw new Exception(toolName + ": KK_ObjImport.dll not loaded (ObjImport.ObjImport.remeshObject not found).");
            if (_importFile == null)
                throw new Exception(toolName + ": KK_ObjImport.dll present but ObjImporterAdvanced.ImportFile(string,bool) not found (unexpected mod version).");
        }

        /// <summary>
        /// Build a fresh ObjImporterAdvanced and import the given obj file. is32bit false (default) splits any >65535-vertex
        /// mesh into multiple meshes, as needed on KK. Pass true to keep a single mesh (KKS only).
        /// </summary>
        public static List<Mesh> ImportObjMeshes(string path, bool is32bit)
        {
            EnsureProbed();
            if (_importFile == null)
                throw new Exception("ObjImporterAdvanced.ImportFile not available.");

            // A fresh importer is made for every file, which requires the type to have a public
            // parameterless constructor.
            var importer = Activator.CreateInstance(_advancedImporterType);
            // The "as" cast yields null when the return value is not a List<Mesh>, and the caller
            // treats that the same as a file with no meshes.
            return _importFile.Invoke(importer, new object[] { path, is32bit }) as List<Mesh>;
        }

        public static object GetAccessoryComponent(ChaControl cc, int slot)
        {
            EnsureProbed();
            if (_getAccessoryComponent == null) return null;
            return _getAccessoryComponent.Invoke(cc, new object[] { slot });
        }

        public static bool RemeshObject(ChaControl cc, int coordinateType, int slot, object accessoryComponent, List<Mesh> meshes)
        {
            EnsureProbed();
            if (_remeshObject == null)
                throw new Exception("ObjImport.remeshObject(ChaControl,...) not available.");

            var ret = _remeshObject.Invoke(null, new object[] { cc, coordinateType, slot, accessoryComponent, meshes });
            // A null or non-bool return counts as failure.
            return ret is bool && (bool)ret;
        }

        private static Type ResolveType(string fullName)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // With throwOnError false, a missing type returns null. The catch skips
                    // assemblies whose lookup throws. The first assembly in load order that has
                    // the type wins.
                    var t = a.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { /* skip malformed assembly */ }
            }
            return null;
        }
    }
}
