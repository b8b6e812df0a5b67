/*
 * Reaches MaterialEditor's Studio scene controller purely through reflection, so nothing here
 * binds to that plugin at compile time. EnsureProbed looks up the types and methods once by name
 * across loaded assemblies and caches them; Available reports whether the core ones were found,
 * and EnsureAvailableOrThrow belongs before the Set* calls, which invoke the cached MethodInfo
 * without null checks. Callers resolve an item's GameObject from its Studio objectId, find a
 * material on it by cleaned name, then push float, color, shader or render-queue changes through
 * the scene controller; RegisteredProperties lists the shader properties MaterialEditor has
 * registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KKMCP.Mcp;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal
{
    internal static class ItemMaterialEditorBridge
    {
        /// <summary>
        /// Set true before probing, so a failed lookup is not retried later.
        /// </summary>
        private static bool _probed;
        private static MethodInfo _getSceneController;
        private static MethodInfo _setFloat;
        private static MethodInfo _setColor;
        private static MethodInfo _setShader;
        private static MethodInfo _setRenderQueue;
        private static MethodInfo _removeShader;
        private static FieldInfo _xmlShaderProperties;


        private static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;
            Type meStudio = ResolveType("KK_Plugins.MaterialEditor.MEStudio");
            Type scType = ResolveType("KK_Plugins.MaterialEditor.SceneController");
            // If either type is missing, every MethodInfo stays null and Available is false.
            if (meStudio == null || scType == null) return;
            // Each lookup gives an exact parameter list, so a differing signature leaves the field
            // null rather than binding some other overload.
            _getSceneController = meStudio.GetMethod("GetSceneController", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            _setFloat = scType.GetMethod("SetMaterialFloatProperty", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(Material), typeof(string), typeof(float), typeof(bool) }, null);
            _setColor = scType.GetMethod("SetMaterialColorProperty", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(Material), typeof(string), typeof(Color), typeof(bool) }, null);
            _setShader = scType.GetMethod("SetMaterialShader", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(Material), typeof(string), typeof(bool) }, null);
            _setRenderQueue = scType.GetMethod("SetMaterialShaderRenderQueue", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(Material), typeof(int), typeof(bool) }, null);
            _removeShader = scType.GetMethod("RemoveMaterialShader", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(Material), typeof(bool) }, null);
            Type pluginBase = ResolveType("MaterialEditorAPI.MaterialEditorPluginBase");
            // Optional: only RegisteredProperties uses this field, and it returns an empty list
            // when the field is null.
            if (pluginBase != null) _xmlShaderProperties = pluginBase.GetField("XMLShaderProperties", BindingFlags.Public | BindingFlags.Static);
        }


        /// <summary>True if the reflection shape was resolved on first probe.</summary>
        public static bool Available
        {
            // The remove method and the XML property table are not required here, because their
            // users handle null themselves.
            get { EnsureProbed(); return _getSceneController != null && _setFloat != null && _setColor != null && _setShader != null && _setRenderQueue != null; }
        }


        /// <summary>
        /// Returns nothing on success; throws a friendly <see cref="Exception"/> naming the tool
        /// if the SceneController API is not found.
        /// </summary>
        public static void EnsureAvailableOrThrow(string toolName)
        {
            if (!Available)
                throw new Exception(toolName +
                    ": MaterialEditor (KK_MaterialEditor.dll) SceneController API not found.");
        }


        private static object SceneController(string toolName)
        {
            // Static method, so no instance is passed; a null result is turned into a tool-named
            // error.
            object sc = _getSceneController.Invoke(null, null);
            if (sc == null) throw new Exception(toolName + ": MaterialEditor SceneController not available (not in Studio?).");
            return sc;
        }


        public static void SetFloat(int objectId, Material material, string propertyName, float value, string toolName)
        {
            // Reflection wraps exceptions thrown inside MaterialEditor in
            // TargetInvocationException; each setter passes true as the final bool argument, while
            // RemoveShaderRecord passes false.
            _setFloat.Invoke(SceneController(toolName), new object[] { objectId, material, propertyName, value, true });
        }

        public static void SetColor(int objectId, Material material, string propertyName, Color value, string toolName)
        {
            _setColor.Invoke(SceneController(toolName), new object[] { objectId, material, propertyName, value, true });
        }

        public static void SetShader(int objectId, Material material, string shaderName, string toolName)
        {
            _setShader.Invoke(SceneController(toolName), new object[] { objectId, material, shaderName, true });
        }

        public static void RemoveShaderRecord(int objectId, Material material, string toolName)
        {
            // Does nothing when the remove method was not found, unlike the other setters.
            if (_removeShader == null) return;
            _removeShader.Invoke(SceneController(toolName), new object[] { objectId, material, false });
        }

        public static void SetRenderQueue(int objectId, Material material, int renderQueue, string toolName)
        {
            _setRenderQueue.Invoke(SceneController(toolName), new object[] { objectId, material, renderQueue, true });
        }


        /// <summary>
        /// Resolves an OCIItem's objectItem GameObject from its objectId, throwing if it
        /// is missing or not an OCIItem.
        /// </summary>
        public static GameObject ResolveItemGameObject(int objectId, string toolName)
        {
            // A missing Studio singleton or object table is reported as Studio not being active.
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception(toolName + ": Studio is not active.");

            ObjectCtrlInfo info;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception(toolName + ": objectId " + objectId + " not found.");

            // Any ObjectCtrlInfo that is not an OCIItem gives null here and is rejected with a
            // hint toward the character tools.
            OCIItem ociItem = info as OCIItem;
            if (ociItem == null)
                throw new Exception(toolName + ": objectId " + objectId +
                    " is not an OCIItem (use studio_set_chara_material* for characters).");

            if (ociItem.objectItem == null)
                throw new Exception(toolName + ": OCIItem.objectItem is null.");

            return ociItem.objectItem;
        }


        /// <summary>Finds a material by its formatted name, optionally scoped to a renderer name.</summary>
        public static Material FindMaterial(GameObject root, string materialName, string rendererName)
        {
            // Includes inactive renderers and returns the first match in hierarchy order, checking
            // each renderer's slots in turn; a null or empty rendererName searches every renderer.
            // Only the scene names go through FormatName, so materialName must already be in
            // formatted form.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (!string.IsNullOrEmpty(rendererName) && FormatName(r.name) != rendererName) continue;
                // sharedMaterials returns the shared asset materials without creating per-renderer
                // copies the way .materials does.
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (Material m in mats)
                {
                    if (m != null && FormatName(m.name) == materialName) return m;
                }
            }
            return null;
        }


        public static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Example: 'Body (Instance)' loses '(Instance)' and is trimmed to 'Body'; 'Mat
            // Instance' becomes 'Mat'.
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }


        /// <summary>Strips a leading underscore from a property name.</summary>
        public static string NormaliseProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return propertyName;
            // Example: '_Color' becomes 'Color'; only one underscore is removed, so '__X' becomes
            // '_X'.
            return propertyName[0] == '_' ? propertyName.Substring(1) : propertyName;
        }


        /// <summary>
        /// Reads <c>MaterialEditorPluginBase.XMLShaderProperties</c> and returns the
        /// <c>MaterialEditorPluginBase.ShaderPropertyData</c> rows for the given shader name followed by those for "default".
        /// Returns an empty list if the dictionary could not be read.
        /// </summary>
        public static List<PropertyInfoLite> RegisteredProperties(string shaderName)
        {
            EnsureProbed();
            List<PropertyInfoLite> rows = new List<PropertyInfoLite>();
            if (_xmlShaderProperties == null) return rows;
            // Read as a non-generic IDictionary so neither the outer shader-name map nor the inner
            // property maps need compile-time types.
            IDictionary outer = _xmlShaderProperties.GetValue(null) as IDictionary;
            if (outer == null) return rows;

            // Names already recorded win: a shader's own entry hides a default entry of the same
            // name, and the 'default' pass only adds new names.
            HashSet<string> seen = new HashSet<string>();

            IEnumerable<string> candidates = new[] { shaderName, "default" };
            foreach (string key in candidates)
            {
                // A null shaderName skips straight to the default set.
                if (key == null) continue;
                if (!outer.Contains(key)) continue;
                IDictionary inner = outer[key] as IDictionary;
                if (inner == null) continue;
                foreach (DictionaryEntry entry in inner)
                {
                    object prop = entry.Value;
                    if (prop == null) continue;
                    Type t = prop.GetType();
                    // Prefers the entry's Name field and falls back to the dictionary key when
                    // that field is missing or not a string.
                    string name = ReadField(t, prop, "Name") as string ?? entry.Key as string;
                    if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                    object hidden = ReadField(t, prop, "Hidden");
                    // The name is already in seen at this point, so a hidden shader-specific entry
                    // also keeps the default entry of that name out of the list.
                    if (hidden is bool && (bool)hidden) continue;
                    object type = ReadField(t, prop, "Type");
                    // Min and Max become null when the field is missing or holds anything other
                    // than a boxed float.
                    rows.Add(new PropertyInfoLite
                    {
                        Name = name,
                        Type = type != null ? type.ToString() : null,
                        Min = ReadField(t, prop, "MinValue") as float?,
                        Max = ReadField(t, prop, "MaxValue") as float?,
                        Category = ReadField(t, prop, "Category") as string
                    });
                }
            }
            return rows;
        }


        private static object ReadField(Type t, object o, string name)
        {
            // Only public instance fields are read; a property with the same name is not found.
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return f == null ? null : f.GetValue(o);
        }


        private static Type ResolveType(string fullName)
        {
            // Asks each loaded assembly in turn and returns the first hit; assemblies that throw
            // during the lookup are skipped.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }


        /// <summary>Lightweight, reflection-only view of a registered material property.</summary>
        public sealed class PropertyInfoLite
        {
            public string Name;
            public string Type;
            public float? Min;
            public float? Max;
            public string Category;
        }
    }
}
