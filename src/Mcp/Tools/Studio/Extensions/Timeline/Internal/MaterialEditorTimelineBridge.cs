/*
 * Reaches MaterialEditor's timeline integration entirely through reflection. EnsureProbed runs
 * once, lazily, and caches three handles: the static selectedInterpolable field, the constructor
 * of its nested SelectedInterpolable type, and the ItemInfo.RowItemType enum. Select builds a
 * selection for one model id and host GameObject, swaps it into that static field and hands back
 * the old value. The caller registers its track and then passes that value to Restore, so the
 * static field is shared state that stays changed between the two calls. Validate checks names
 * before a selection is made, and MatchParameter later finds the parameter entry built from the
 * same names.
 */
using System;
using System.Reflection;
using Studio;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    // Adapter for the MaterialEditor plugin's timeline tracks.
    //
    // MaterialEditor models (floatProperty / colorProperty / textureProperty /
    // shader / renderQueue / targetEnabled / shadowCastingMode / receiveShadows ...)
    // are told apart through MaterialEditorAPI.MaterialEditorUI's
    // selectedInterpolable, which names the parameter a track drives. Select
    // points it at one material/property/renderer before a track is registered,
    // Restore puts the previous value back.
    internal static class MaterialEditorTimelineBridge
    {
        /// <summary>
        /// Compared by IsMaterialEditorModel with plain ordinal equality, so the owner check is
        /// case-sensitive.
        /// </summary>
        public const string Owner = "MaterialEditor";

        /// <summary>
        /// Set before any lookup, so a probe that finds nothing is not retried; the handles stay
        /// null for the rest of the process.
        /// </summary>
        private static bool _probed;
        private static FieldInfo _selectedField;
        private static ConstructorInfo _selectedCtor;
        private static Type _rowItemType;

        private static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;

            Type editorType = ResolveType("MaterialEditorAPI.MaterialEditorUI");
            Type itemInfoType = ResolveType("MaterialEditorAPI.ItemInfo");
            // If either type is missing, every cached handle stays null, and Select reports the
            // API as not found.
            if (editorType == null || itemInfoType == null) return;

            _selectedField = editorType.GetField("selectedInterpolable",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            Type selType = editorType.GetNestedType("SelectedInterpolable",
                BindingFlags.Public | BindingFlags.NonPublic);
            _rowItemType = itemInfoType.GetNestedType("RowItemType",
                BindingFlags.Public | BindingFlags.NonPublic);
            // Leaving _selectedCtor null here is enough to make Select fail with its "not found"
            // error.
            if (selType == null || _rowItemType == null) return;

            // Constructor: (GameObject, ItemInfo.RowItemType, materialName,
            //               propertyName, rendererName)
            _selectedCtor = selType.GetConstructor(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { typeof(GameObject), _rowItemType, typeof(string), typeof(string), typeof(string) },
                null);
        }

        /// <summary>
        /// A null owner returns false.
        /// </summary>
        public static bool IsMaterialEditorModel(string owner)
        {
            return owner == Owner;
        }

        /// <summary>ItemInfo.RowItemType name for a model id; null when the id is not a MaterialEditor model.</summary>
        private static string RowTypeFor(string id)
        {
            // Maps several model ids onto one row type; Select forwards only the row type and the
            // names, so ids that share a row (e.g. textureScaleProperty and textureOffsetProperty)
            // produce identical selections.
            switch (id)
            {
                case "floatProperty": return "FloatProperty";
                case "colorProperty": return "ColorProperty";
                case "textureProperty":
                case "textureScaleProperty":
                case "textureOffsetProperty": return "TextureProperty";
                case "shader":
                case "renderQueue": return "Shader";
                case "targetEnabled":
                case "shadowCastingMode":
                case "receiveShadows": return "Renderer";
                // Unknown ids return null; Validate turns this into an error, and Select expects
                // an id that Validate has already accepted.
                default: return null;
            }
        }

        /// <summary>null when the request is usable; otherwise a human-readable reason.</summary>
        public static string Validate(string id, string materialName, string propertyName, string rendererName)
        {
            // Example: ("renderQueue", "Body", null, null) maps to the Shader row, which needs a
            // material but no property, so it passes; ("targetEnabled", "Body", "_Color", "")
            // fails for lack of rendererName.
            string rowType = RowTypeFor(id);
            if (rowType == null) return "unsupported MaterialEditor model id '" + id + "'.";
            if (rowType == "Renderer")
            {
                if (string.IsNullOrEmpty(rendererName)) return "MaterialEditor '" + id + "' needs rendererName.";
                return null;
            }
            if (string.IsNullOrEmpty(materialName)) return "MaterialEditor '" + id + "' needs materialName.";
            if (rowType != "Shader" && string.IsNullOrEmpty(propertyName))
                return "MaterialEditor '" + id + "' needs propertyName.";
            return null;
        }

        /// <summary>
        /// Point MaterialEditorUI.selectedInterpolable at the track about to be
        /// registered. Returns the previous value for Restore, or null with an
        /// error when the API or the host GameObject could not be resolved.
        /// </summary>
        public static object Select(ObjectCtrlInfo oci, string id, string materialName,
                                    string propertyName, string rendererName, out string error)
        {
            error = null;
            // Probing happens on first use, not at load time.
            EnsureProbed();
            if (_selectedField == null || _selectedCtor == null)
            {
                error = "MaterialEditor timeline selection API (MaterialEditorUI.selectedInterpolable) not found.";
                return null;
            }

            // For a character, the material and renderer names pick which child renderer's
            // GameObject is used.
            GameObject host = ResolveHost(oci, materialName, rendererName);
            if (host == null)
            {
                error = "could not resolve a GameObject carrying material '" + materialName
                        + "' / renderer '" + rendererName + "'.";
                return null;
            }

            string rowType = RowTypeFor(id);
            // Parses by member name, case-sensitively, so the strings returned by RowTypeFor must
            // match the enum's member names exactly.
            object rowEnum = Enum.Parse(_rowItemType, rowType);
            // Read before the overwrite below so that Restore can reinstate it.
            object previous = _selectedField.GetValue(null);
            bool isRenderer = rowType == "Renderer";
            // Renderer rows get empty material and property names, and material rows get an empty
            // renderer name. Nulls become "", and one leading underscore is dropped, so "_MainTex"
            // is passed as "MainTex".
            object selected = _selectedCtor.Invoke(new object[]
            {
                host, rowEnum,
                isRenderer ? "" : materialName ?? "",
                isRenderer ? "" : StripUnderscore(propertyName) ?? "",
                isRenderer ? (rendererName ?? "") : "",
            });

            // The field is static, so this selection stays in effect until Restore is called.
            _selectedField.SetValue(null, selected);
            return previous;
        }

        public static void Restore(object previous)
        {
            // Does nothing if no probe has found the field, and it swallows any exception from the
            // write.
            if (_selectedField == null) return;
            try { _selectedField.SetValue(null, previous); } catch { }
        }

        /// <summary>
        /// Match an entry of MaterialEditorUI.parameters. Pass the same
        /// materialName/propertyName/rendererName the track was registered with.
        /// Renderer models compare rendererName only, material models
        /// materialName+propertyName only — decided from the model id alone.
        /// </summary>
        public static bool MatchParameter(object param, string id,
                                          string materialName, string propertyName, string rendererName)
        {
            // Clearing the names that do not apply to this row type turns them into wildcards for
            // the IsNullOrEmpty checks below.
            if (param == null) return false;
            if (RowTypeFor(id) == "Renderer")
            {
                materialName = null;
                propertyName = null;
            }
            else
            {
                rendererName = null;
            }
            Type t = param.GetType();
            FieldInfo mn = t.GetField("materialName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo pn = t.GetField("propertyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo rn = t.GetField("rendererName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // materialName and propertyName fields are required; a missing rendererName field only
            // skips the renderer comparison.
            if (mn == null || pn == null) return false;

            // Empty arguments match anything. For example, a material model with materialName
            // "Body" and no propertyName matches every property on Body. The property is compared
            // after stripping its underscore, mirroring what Select stored.
            if (!string.IsNullOrEmpty(materialName) && (mn.GetValue(param) as string) != materialName) return false;
            if (!string.IsNullOrEmpty(propertyName) && (pn.GetValue(param) as string) != StripUnderscore(propertyName)) return false;
            if (!string.IsNullOrEmpty(rendererName) && rn != null && (rn.GetValue(param) as string) != rendererName) return false;
            return true;
        }

        /// <summary>
        /// The GameObject a MaterialEditorUI row is built from: OCIItem →
        /// objectItem, OCIChar → a child Renderer (optionally filtered by
        /// material/renderer name).
        /// </summary>
        private static GameObject ResolveHost(ObjectCtrlInfo oci, string materialName, string rendererName)
        {
            // Items use their objectItem whatever names were given.
            OCIItem item = oci as OCIItem;
            if (item != null) return item.objectItem;

            OCIChar chara = oci as OCIChar;
            if (chara == null || chara.charInfo == null) return null;

            // Includes inactive renderers. The first renderer that passes both filters, in
            // hierarchy order, wins.
            foreach (Renderer r in chara.charInfo.gameObject.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // FormatName lets "Body (Instance)" compare equal to a requested "Body".
                if (!string.IsNullOrEmpty(rendererName) && FormatName(r.name) != rendererName) continue;
                // With no material filter, the first renderer passing the renderer filter is used;
                // with both names empty, that is simply the first renderer found.
                if (string.IsNullOrEmpty(materialName)) return r.gameObject;
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (Material m in mats)
                    if (m != null && FormatName(m.name) == materialName) return r.gameObject;
            }
            return null;
        }

        private static string StripUnderscore(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only a single underscore is removed: "__X" becomes "_X".
            return s[0] == '_' ? s.Substring(1) : s;
        }

        private static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Example: "mat (Instance)" becomes "mat " after the first Replace and then "mat"
            // after Trim. A null or empty name becomes "".
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        private static Type ResolveType(string fullName)
        {
            // Scans every loaded assembly and returns the first match; an assembly whose lookup
            // throws is skipped.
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
    }
}
