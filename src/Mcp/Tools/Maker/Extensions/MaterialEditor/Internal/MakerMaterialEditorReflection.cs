/*
 * Sets material properties on a character through MaterialEditor's static MaterialAPI, found by
 * reflection. Each public setter first throws if its MaterialAPI overload is missing. It then
 * tries MakerMaterialEditorPersistence, which writes through the character controller. Only if
 * that returns false does FanOut call the MaterialAPI method once per host GameObject found by
 * ResolveMaterialHosts. The setters return true if either path reported at least one success.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal
{
    /// <summary>
    /// 通过 MaterialEditorAPI.MaterialAPI.Set* 修改材质属性；优先写入
    /// MaterialEditorCharaController.*MaterialProperty 字典，保证保存/重载一致。
    /// </summary>
    internal static class MakerMaterialEditorReflection
    {
        /// <summary>
        /// Probed once per process, like the persistence class; a missing MaterialAPI type leaves
        /// every MethodInfo null.
        /// </summary>
        private static bool _probed;
        private static Type _materialApi;
        private static MethodInfo _setColor;
        private static MethodInfo _setFloat;
        private static MethodInfo _setTexture;
        private static MethodInfo _setTextureOffset;
        private static MethodInfo _setTextureScale;
        private static MethodInfo _setShader;
        private static MethodInfo _setRenderQueue;

        private static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;
            _materialApi = ResolveType("MaterialEditorAPI.MaterialAPI");
            if (_materialApi == null) return;
            // Each overload is resolved as public static with an exact parameter list, so the
            // Vector2? and int? variants below are distinguished from other overloads by those
            // nullable types.
            _setColor = _materialApi.GetMethod("SetColor",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Color) }, null);
            _setFloat = _materialApi.GetMethod("SetFloat",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(float) }, null);
            _setTexture = _materialApi.GetMethod("SetTexture",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Texture) }, null);
            _setTextureOffset = _materialApi.GetMethod("SetTextureOffset",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Vector2?) }, null);
            _setTextureScale = _materialApi.GetMethod("SetTextureScale",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Vector2?) }, null);
            _setShader = _materialApi.GetMethod("SetShader",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(bool) }, null);
            // This overload takes no property name, only the host object, material name and an
            // optional queue.
            _setRenderQueue = _materialApi.GetMethod("SetRenderQueue",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(int?) }, null);
        }

        /// <summary>
        /// Reports only whether the MaterialAPI type was found; individual setters can still throw
        /// if their overload is absent.
        /// </summary>
        public static bool Available { get { EnsureProbed(); return _materialApi != null; } }

        /// <summary>
        /// Throws with the tool name in the message so the failure names the calling tool.
        /// </summary>
        public static void EnsureAvailableOrThrow(string toolName)
        {
            EnsureProbed();
            if (_materialApi == null)
                throw new Exception(toolName + ": MaterialEditor (KK_Plugins / KK_MaterialEditor.dll) not loaded.");
        }

        public static bool SetColor(GameObject root, string materialName, string origin,
            string propertyName, Color value)
        {
            EnsureProbed();
            // The overload is checked before trying persistence, so a missing MaterialAPI method
            // throws even when the controller path would have worked.
            if (_setColor == null) throw new Exception("MaterialAPI.SetColor(GameObject,string,string,Color) not found.");
            // The persistence path is preferred; MaterialAPI is reached only when no controller
            // target was found or the controller overload is missing.
            if (MakerMaterialEditorPersistence.TryColor(root, materialName, origin, propertyName, value))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setColor.Invoke(null, new object[] { host, materialName, propertyName, value }));
        }

        public static bool SetFloat(GameObject root, string materialName, string origin,
            string propertyName, float value)
        {
            EnsureProbed();
            if (_setFloat == null) throw new Exception("MaterialAPI.SetFloat(GameObject,string,string,float) not found.");
            if (MakerMaterialEditorPersistence.TryFloat(root, materialName, origin, propertyName, value))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setFloat.Invoke(null, new object[] { host, materialName, propertyName, value }));
        }

        /// <param name="data">PNG bytes for persistence; may be null when only clearing or fully in-memory.</param>
        /// <param name="fallback">Texture2D for live GPU fallback when persistence is unavailable.</param>
        public static bool SetTexture(GameObject root, string materialName, string origin,
            string propertyName, byte[] data, Texture fallback)
        {
            // Persistence needs the byte data; with null data it returns false and the live
            // Texture fallback is applied through MaterialAPI instead.
            EnsureProbed();
            if (_setTexture == null) throw new Exception("MaterialAPI.SetTexture(GameObject,string,string,Texture) not found.");
            if (MakerMaterialEditorPersistence.TryTexture(root, materialName, origin, propertyName, data))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setTexture.Invoke(null, new object[] { host, materialName, propertyName, fallback }));
        }

        public static bool SetTextureOffset(GameObject root, string materialName, string origin,
            string propertyName, Vector2? value)
        {
            EnsureProbed();
            if (_setTextureOffset == null) throw new Exception("MaterialAPI.SetTextureOffset(...,Vector2?) not found.");
            if (MakerMaterialEditorPersistence.TryTextureOffset(root, materialName, origin, propertyName, value))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setTextureOffset.Invoke(null, new object[] { host, materialName, propertyName, value }));
        }

        public static bool SetTextureScale(GameObject root, string materialName, string origin,
            string propertyName, Vector2? value)
        {
            EnsureProbed();
            if (_setTextureScale == null) throw new Exception("MaterialAPI.SetTextureScale(...,Vector2?) not found.");
            if (MakerMaterialEditorPersistence.TryTextureScale(root, materialName, origin, propertyName, value))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setTextureScale.Invoke(null, new object[] { host, materialName, propertyName, value }));
        }

        public static bool SetShader(GameObject root, string materialName, string origin,
            string shaderName, bool preserveRenderQueue)
        {
            EnsureProbed();
            if (_setShader == null) throw new Exception("MaterialAPI.SetShader(GameObject,string,string,bool) not found.");
            // The current queue is read before the shader changes so it can be written back
            // afterwards. It comes from the first matching material on the first host, and is null
            // if nothing matches or preservation is off.
            int? renderQueue = preserveRenderQueue ? RenderQueueOf(root, materialName, origin) : null;
            if (MakerMaterialEditorPersistence.TryShader(root, materialName, origin, shaderName))
            {
                // Restoring the queue uses the same controller path as the shader; its result does
                // not change the returned true.
                if (renderQueue.HasValue)
                    MakerMaterialEditorPersistence.TryRenderQueue(root, materialName, origin, renderQueue.Value);
                return true;
            }
            // On the fallback path, preservation is left to MaterialAPI through the
            // preserveRenderQueue flag.
            return FanOut(root, materialName, origin,
                host => (bool)_setShader.Invoke(null, new object[] { host, materialName, shaderName, preserveRenderQueue }));
        }

        public static bool SetRenderQueue(GameObject root, string materialName, string origin, int? value)
        {
            EnsureProbed();
            if (_setRenderQueue == null) throw new Exception("MaterialAPI.SetRenderQueue(...,int?) not found.");
            // A null value skips persistence and goes straight to MaterialAPI, which receives the
            // null.
            if (value.HasValue && MakerMaterialEditorPersistence.TryRenderQueue(root, materialName, origin, value.Value))
                return true;
            return FanOut(root, materialName, origin,
                host => (bool)_setRenderQueue.Invoke(null, new object[] { host, materialName, value }));
        }

        /// <summary>
        /// Calls the setter for every host and returns true if any single call returned true; a
        /// host whose call returns false does not stop the loop.
        /// </summary>
        private static bool FanOut(GameObject root, string materialName, string origin, Func<GameObject, bool> setter)
        {
            bool any = false;
            foreach (var host in ResolveMaterialHosts(root, materialName, origin))
            {
                if (setter(host)) any = true;
            }
            return any;
        }

        /// <summary>
        /// Collects the GameObjects of renderers under root, inactive ones included, that hold a
        /// material whose formatted name equals materialName. Each GameObject is added at most
        /// once.
        /// </summary>
        private static List<GameObject> ResolveMaterialHosts(
            GameObject root, string materialName, string origin)
        {
            var hosts = new List<GameObject>();
            if (root == null || string.IsNullOrEmpty(materialName)) return hosts;

            // The origin filter applies only when origin is non-empty and root has a ChaControl;
            // with an origin but no ChaControl, no filtering happens.
            var cc = string.IsNullOrEmpty(origin) ? null : root.GetComponent<ChaControl>();
            var seen = new HashSet<int>();

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                var r = renderers[ri];
                if (r == null) continue;
                var materials = r.sharedMaterials;
                if (materials == null) continue;

                if (cc != null)
                {
                    var rendererOrigin = MakerRendererResolver.ResolveOrigin(cc, r);
                    if (!string.Equals(rendererOrigin, origin, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                for (int i = 0; i < materials.Length; i++)
                {
                    var m = materials[i];
                    if (m == null) continue;
                    if (FormatName(m.name) != materialName) continue;
                    var go = r.gameObject;
                    if (go == null) break;
                    // After the first matching material the inner loop always stops, so a renderer
                    // contributes at most one host.
                    if (!seen.Add(go.GetInstanceID())) break;
                    hosts.Add(go);
                    break;
                }
            }
            return hosts;
        }

        /// <summary>
        /// Returns the render queue of the first matching material on the first host, or null when
        /// no host has one.
        /// </summary>
        private static int? RenderQueueOf(GameObject root, string materialName, string origin)
        {
            foreach (var host in ResolveMaterialHosts(root, materialName, origin))
                foreach (var m in host.GetComponent<Renderer>().sharedMaterials)
                    if (m != null && FormatName(m.name) == materialName) return m.renderQueue;
            return null;
        }

        /// <summary>
        /// Removes "(Instance)" and " Instance" and trims, for example "Hair (Instance)" becomes
        /// "Hair"; null or empty gives "".
        /// </summary>
        private static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        /// <summary>去掉 shader 属性名的前导下划线。</summary>
        public static string NormaliseProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return propertyName;
            // Only one leading underscore is removed, so "_MainTex" becomes "MainTex" and "__X"
            // becomes "_X"; null and empty are returned unchanged.
            if (propertyName[0] == '_') return propertyName.Substring(1);
            return propertyName;
        }

        /// <summary>
        /// Returns the first type with this full name found across the loaded assemblies, skipping
        /// assemblies that throw.
        /// </summary>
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
