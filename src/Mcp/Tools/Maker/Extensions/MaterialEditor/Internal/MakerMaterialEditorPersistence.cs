/*
 * Edits MaterialEditor character data by reflection so that material and renderer edits go through
 * the per-character controller rather than only changing the live material. EnsureProbed runs once
 * and looks up the controller type, its ObjectType enum values and the exact overloads it needs.
 * Each Try method then calls ResolveTargets (or, for renderers, scans by name) to find renderers
 * under the character root. It uses Classify to map each renderer to an object type, a slot index
 * and an owning GameObject, and invokes the controller method once per distinct target. A false
 * result means nothing was written, which lets callers fall back to another path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal
{
    /// <summary>
    /// 写入 MaterialEditor 的持久化字典（*MaterialProperty），
    /// 避免直接 MaterialAPI.Set* 后内存字典未同步，导致拍照/保存/场景重载后不生效。
    /// </summary>
    internal static class MakerMaterialEditorPersistence
    {
        /// <summary>
        /// Probing is attempted only once per process; every public entry point calls EnsureProbed
        /// first, and the cached reflection results below are what they read.
        /// </summary>
        private static bool _probed;
        private static Type _charaController;
        /// <summary>
        /// Boxed values of the controller's nested ObjectType enum, passed as the object-type
        /// argument of every controller call.
        /// </summary>
        private static Type _objectTypeEnum;
        private static object _otAccessory;
        private static object _otHair;
        private static object _otCharacter;
        private static object _otClothing;

        /// <summary>
        /// Each MethodInfo is matched by its exact parameter list; if one lookup fails only the Try
        /// method that needs it returns false, the others keep working.
        /// </summary>
        private static MethodInfo _setColor;
        private static MethodInfo _setFloat;
        private static MethodInfo _setTexture;
        private static MethodInfo _setShader;
        private static MethodInfo _setRenderQueue;
        private static MethodInfo _setTexOffset;
        private static MethodInfo _setTexScale;
        private static MethodInfo _removeTexOffset;
        private static MethodInfo _removeTexScale;
        private static MethodInfo _setRendererProperty;

        /// <summary>
        /// Renderer-enabled support needs the RendererProperties enum from the MaterialAPI type and
        /// its Enabled value, plus the controller's SetRendererProperty overload.
        /// </summary>
        private static Type _rendererPropsEnum;
        private static object _rpEnabled;

        private static void EnsureProbed()
        {
            if (_probed) return;
            // Set before any lookup, so a failed probe is not repeated on later calls and the
            // feature stays off until the process restarts.
            _probed = true;

            _charaController = ResolveType("KK_Plugins.MaterialEditor.MaterialEditorCharaController");
            if (_charaController == null) return;

            _objectTypeEnum = _charaController.GetNestedType("ObjectType");
            // Without the ObjectType enum no call can be built, so clearing the controller type
            // makes Available false and makes every target search return empty.
            if (_objectTypeEnum == null) { _charaController = null; return; }
            try
            {
                // Enum.Parse throws if any of the four names is absent; the catch then disables
                // the whole feature rather than leaving some object types null.
                _otAccessory = Enum.Parse(_objectTypeEnum, "Accessory");
                _otHair = Enum.Parse(_objectTypeEnum, "Hair");
                _otCharacter = Enum.Parse(_objectTypeEnum, "Character");
                _otClothing = Enum.Parse(_objectTypeEnum, "Clothing");
            }
            catch { _charaController = null; return; }

            var et = _objectTypeEnum;
            _setColor = _charaController.GetMethod("SetMaterialColorProperty",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(Color), typeof(GameObject), typeof(bool) });
            _setFloat = _charaController.GetMethod("SetMaterialFloatProperty",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(float), typeof(GameObject), typeof(bool) });
            _setTexture = _charaController.GetMethod("SetMaterialTexture",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(byte[]), typeof(GameObject) });
            _setShader = _charaController.GetMethod("SetMaterialShader",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(GameObject), typeof(bool) });
            _setRenderQueue = _charaController.GetMethod("SetMaterialShaderRenderQueue",
                new Type[] { typeof(int), et, typeof(Material), typeof(int), typeof(GameObject), typeof(bool) });
            _setTexOffset = _charaController.GetMethod("SetMaterialTextureOffset",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(Vector2), typeof(GameObject), typeof(bool) });
            _setTexScale = _charaController.GetMethod("SetMaterialTextureScale",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(Vector2), typeof(GameObject), typeof(bool) });
            _removeTexOffset = _charaController.GetMethod("RemoveMaterialTextureOffset",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(GameObject), typeof(bool) });
            _removeTexScale = _charaController.GetMethod("RemoveMaterialTextureScale",
                new Type[] { typeof(int), et, typeof(Material), typeof(string), typeof(GameObject), typeof(bool) });

            // Looked up independently of the controller; if the API type or enum is missing, only
            // TryRendererEnabled is affected.
            var apiType = ResolveType("MaterialEditorAPI.MaterialAPI");
            _rendererPropsEnum = apiType != null ? apiType.GetNestedType("RendererProperties") : null;
            if (_rendererPropsEnum != null)
            {
                // A missing Enabled member leaves _rpEnabled null, which TryRendererEnabled checks
                // before doing anything.
                try { _rpEnabled = Enum.Parse(_rendererPropsEnum, "Enabled"); }
                catch { _rpEnabled = null; }
                _setRendererProperty = _charaController.GetMethod("SetRendererProperty",
                    new Type[] { typeof(int), et, typeof(Renderer), _rendererPropsEnum, typeof(string), typeof(GameObject), typeof(bool) });
            }
        }

        /// <summary>
        /// True once the controller type and all four ObjectType values resolved; individual setter
        /// overloads may still be missing.
        /// </summary>
        public static bool Available { get { EnsureProbed(); return _charaController != null; } }

        /// <summary>
        /// Returns true only when at least one matching target was found and the controller call
        /// was made for each target.
        /// </summary>
        public static bool TryColor(GameObject root, string materialName, string origin,
            string propertyName, Color value)
        {
            EnsureProbed();
            if (_setColor == null) return false;
            return ForEachTarget(root, materialName, origin, _setColor, t => new object[] {
                t.Slot, t.ObjectType, t.Material, propertyName, value, t.Go, true });
        }

        public static bool TryFloat(GameObject root, string materialName, string origin,
            string propertyName, float value)
        {
            EnsureProbed();
            if (_setFloat == null) return false;
            return ForEachTarget(root, materialName, origin, _setFloat, t => new object[] {
                t.Slot, t.ObjectType, t.Material, propertyName, value, t.Go, true });
        }

        public static bool TryTexture(GameObject root, string materialName, string origin,
            string propertyName, byte[] data)
        {
            EnsureProbed();
            // Null texture bytes return false without searching, so the caller's in-memory
            // fallback handles that case.
            if (_setTexture == null || data == null) return false;
            return ForEachTarget(root, materialName, origin, _setTexture, t => new object[] {
                t.Slot, t.ObjectType, t.Material, propertyName, data, t.Go });
        }

        public static bool TryShader(GameObject root, string materialName, string origin, string shaderName)
        {
            EnsureProbed();
            if (_setShader == null) return false;
            return ForEachTarget(root, materialName, origin, _setShader, t => new object[] {
                t.Slot, t.ObjectType, t.Material, shaderName, t.Go, true });
        }

        public static bool TryRenderQueue(GameObject root, string materialName, string origin, int renderQueue)
        {
            EnsureProbed();
            if (_setRenderQueue == null) return false;
            return ForEachTarget(root, materialName, origin, _setRenderQueue, t => new object[] {
                t.Slot, t.ObjectType, t.Material, renderQueue, t.Go, true });
        }

        public static bool TryTextureOffset(GameObject root, string materialName, string origin,
            string propertyName, Vector2? value)
        {
            EnsureProbed();
            // A null value means the stored offset is removed instead of set; both overloads must
            // exist even though only one is called.
            var set = _setTexOffset;
            var remove = _removeTexOffset;
            if (set == null || remove == null) return false;
            if (value.HasValue)
                return ForEachTarget(root, materialName, origin, set, t => new object[] {
                    t.Slot, t.ObjectType, t.Material, propertyName, value.Value, t.Go, true });
            return ForEachTarget(root, materialName, origin, remove, t => new object[] {
                t.Slot, t.ObjectType, t.Material, propertyName, t.Go, true });
        }

        public static bool TryTextureScale(GameObject root, string materialName, string origin,
            string propertyName, Vector2? value)
        {
            EnsureProbed();
            var set = _setTexScale;
            var remove = _removeTexScale;
            if (set == null || remove == null) return false;
            if (value.HasValue)
                return ForEachTarget(root, materialName, origin, set, t => new object[] {
                    t.Slot, t.ObjectType, t.Material, propertyName, value.Value, t.Go, true });
            return ForEachTarget(root, materialName, origin, remove, t => new object[] {
                t.Slot, t.ObjectType, t.Material, propertyName, t.Go, true });
        }

        /// <summary>
        /// Matches renderers by their own formatted name rather than by material, and passes the
        /// enabled state as the string "1" or "0".
        /// </summary>
        public static bool TryRendererEnabled(GameObject root, string rendererName, bool enabled)
        {
            EnsureProbed();
            if (_setRendererProperty == null || _rpEnabled == null) return false;
            // The same preconditions as ResolveTargets: the feature must be available, and the
            // root must carry both a ChaControl and the controller component.
            if (_charaController == null || root == null || string.IsNullOrEmpty(rendererName)) return false;
            var cc = root.GetComponent<ChaControl>();
            if (cc == null) return false;
            var controller = root.GetComponent(_charaController);
            if (controller == null) return false;

            var val = enabled ? "1" : "0";
            bool any = false;
            var seen = new HashSet<int>();
            var rs = root.GetComponentsInChildren<Renderer>(true);
            for (int ri = 0; ri < rs.Length; ri++)
            {
                var r = rs[ri];
                if (r == null) continue;
                if (FormatName(r.name) != rendererName) continue;
                if (!Classify(cc, r, out var ot, out var slot, out var go)) continue;
                // Deduplicates by renderer instance ID, so each renderer is written once even if
                // it shows up twice in the child scan.
                if (!seen.Add(r.GetInstanceID())) continue;
                // An exception from any call ends the loop and reports false, whatever earlier
                // renderers were handled.
                try
                {
                    _setRendererProperty.Invoke(controller, new object[] { slot, ot, r, _rpEnabled, val, go, true });
                }
                catch { return false; }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// One resolved write target: which controller slot and object type the renderer belongs
        /// to, the matched material, and the GameObject passed to the controller.
        /// </summary>
        private struct Target
        {
            public object ObjectType;
            public int Slot;
            public Material Material;
            public GameObject Go;
        }

        /// <summary>
        /// Builds each argument array through the caller's lambda and invokes the method on the
        /// controller component; returns false when no controller or no targets were found.
        /// </summary>
        private static bool ForEachTarget(GameObject root, string materialName, string origin,
            MethodInfo method, Func<Target, object[]> args)
        {
            var targets = ResolveTargets(root, materialName, origin, out var controller);
            if (controller == null || targets.Count == 0) return false;
            bool any = false;
            foreach (var t in targets)
            {
                method.Invoke(controller, args(t));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Scans every renderer under root, inactive ones included, and keeps those that carry a
        /// material whose formatted name equals materialName, match the origin filter and can be
        /// classified. The controller is returned through the out parameter so ForEachTarget can
        /// call into it.
        /// </summary>
        private static List<Target> ResolveTargets(GameObject root, string materialName, string origin,
            out object controller)
        {
            controller = null;
            var list = new List<Target>();
            EnsureProbed();
            if (_charaController == null || root == null || string.IsNullOrEmpty(materialName)) return list;
            var cc = root.GetComponent<ChaControl>();
            if (cc == null) return list;
            controller = root.GetComponent(_charaController);
            if (controller == null) return list;
            var seen = new HashSet<string>();

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                var r = renderers[ri];
                if (r == null) continue;
                var materials = r.sharedMaterials;
                if (materials == null) continue;
                // Only the first matching material of a renderer becomes the target's Material.
                Material hit = null;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null && FormatName(materials[i].name) == materialName)
                    {
                        hit = materials[i];
                        break;
                    }
                }
                if (hit == null) continue;
                // An empty origin disables the filter; otherwise the renderer's origin from
                // MakerRendererResolver must equal it ignoring case.
                if (!string.IsNullOrEmpty(origin))
                {
                    var rendererOrigin = MakerRendererResolver.ResolveOrigin(cc, r);
                    if (!string.Equals(rendererOrigin, origin, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (!Classify(cc, r, out var ot, out var slot, out var go)) continue;
                // The key is object type plus slot, for example "Accessory#3". A second renderer
                // in the same accessory slot using the same material adds no second target, so
                // each slot is written once.
                var key = (ot != null ? ot.ToString() : string.Empty) + "#" + slot;
                if (!seen.Add(key)) continue;
                list.Add(new Target { ObjectType = ot, Slot = slot, Material = hit, Go = go });
            }
            return list;
        }

        /// <summary>
        /// Maps a renderer to MaterialEditor's object type and slot. First it checks the renderer
        /// and each of its ancestors against the accessory, hair and clothing object arrays, and
        /// the array index becomes the slot. If no ancestor matches, it uses the renderer name.
        /// </summary>
        private static bool Classify(ChaControl cc, Renderer r, out object objectType, out int slot, out GameObject go)
        {
            objectType = null;
            slot = 0;
            go = null;
            if (r == null || r.transform == null) return false;

            var acc = cc.objAccessory;
            var hair = cc.objHair;
            var clothes = cc.objClothes;
            var t = r.transform;
            // Walking upward means a renderer nested deep inside an accessory still resolves to
            // that accessory's root object. At each level, accessory is checked before hair and
            // hair before clothing.
            while (t != null)
            {
                var g = t.gameObject;
                if (acc != null)
                    for (int i = 0; i < acc.Length; i++)
                    {
                        if (g == acc[i]) { objectType = _otAccessory; slot = i; go = g; return true; }
                    }
                if (hair != null)
                    for (int i = 0; i < hair.Length; i++)
                    {
                        if (g == hair[i]) { objectType = _otHair; slot = i; go = g; return true; }
                    }
                if (clothes != null && _otClothing != null)
                    for (int i = 0; i < clothes.Length; i++)
                    {
                        if (g == clothes[i]) { objectType = _otClothing; slot = i; go = g; return true; }
                    }
                t = t.parent;
            }

            // Renderers outside those arrays count as Character with slot 0 only when their name
            // starts with one of these fixed prefixes; the character root is then the GameObject.
            // Any other renderer is rejected.
            var n = r.name ?? string.Empty;
            if (n.StartsWith("o_body") || n.StartsWith("o_head") || n.StartsWith("o_eye")
                || n.StartsWith("o_tang") || n.StartsWith("n_tang") || n.StartsWith("o_eyelash")
                || n.StartsWith("o_eyebrow") || n.StartsWith("o_namida")
                || n.StartsWith("cf_O_") || n.StartsWith("cf_Ohitomi"))
            {
                objectType = _otCharacter;
                slot = 0;
                go = cc.gameObject;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strips Unity instance suffixes so runtime names compare equal to base names. For
        /// example, "Skin (Instance)" loses "(Instance)" to become "Skin ", then is trimmed to
        /// "Skin"; null or empty gives "".
        /// </summary>
        private static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        /// <summary>
        /// Searches every loaded assembly for the full type name and returns the first hit.
        /// Assemblies that throw during lookup are skipped.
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
