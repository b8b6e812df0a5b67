// Stand-in for KK_Plugins.MaterialEditor.MaterialEditorCharaController: applies one character's material/renderer edits.
using MaterialEditorAPI;
using UnityEngine;

namespace KK_Plugins.MaterialEditor
{
    public partial class MaterialEditorCharaController : MonoBehaviour
    {
        public enum ObjectType { Clothing, Accessory, Hair, Character }

        /// <summary>
        /// Ignores slot and objectType and stores nothing; the real controller also records each
        /// edit so it is saved with the character.
        /// </summary>
        public void SetMaterialColorProperty(int slot, ObjectType objectType, Material material, string propertyName, Color value, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetColor(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialFloatProperty(int slot, ObjectType objectType, Material material, string propertyName, float value, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetFloat(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        /// <summary>Puts the decoded image bytes on the material as a texture.</summary>
        public void SetMaterialTexture(int slot, ObjectType objectType, Material material, string propertyName, byte[] data, GameObject go)
        {
            if (data == null) return;
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(data)) return;
            tex.name = MaterialAPI.FormatName(material.name) + "_" + propertyName;
            MaterialAPI.SetTexture(go, MaterialAPI.FormatName(material.name), propertyName, tex);
        }

        public void SetMaterialShader(int slot, ObjectType objectType, Material material, string shaderName, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetShader(go, MaterialAPI.FormatName(material.name), shaderName, false);
        }

        public void SetMaterialShaderRenderQueue(int slot, ObjectType objectType, Material material, int renderQueue, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetRenderQueue(go, MaterialAPI.FormatName(material.name), renderQueue);
        }

        public void SetMaterialTextureOffset(int slot, ObjectType objectType, Material material, string propertyName, Vector2 value, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetTextureOffset(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialTextureScale(int slot, ObjectType objectType, Material material, string propertyName, Vector2 value, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetTextureScale(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void RemoveMaterialTextureOffset(int slot, ObjectType objectType, Material material, string propertyName, GameObject go, bool resetProperty = true)
        {
            if (resetProperty) MaterialAPI.SetTextureOffset(go, MaterialAPI.FormatName(material.name), propertyName, null);
        }

        public void RemoveMaterialTextureScale(int slot, ObjectType objectType, Material material, string propertyName, GameObject go, bool resetProperty = true)
        {
            if (resetProperty) MaterialAPI.SetTextureScale(go, MaterialAPI.FormatName(material.name), propertyName, null);
        }

        /// <summary>
        /// Ignores property and sets only the enabled flag, on for "1"; the real controller applies
        /// the named renderer property, such as shadow casting.
        /// </summary>
        public void SetRendererProperty(int slot, ObjectType objectType, Renderer renderer, MaterialAPI.RendererProperties property, string value, GameObject go, bool setProperty = true)
        {
            if (setProperty) MaterialAPI.SetRendererEnabled(go, MaterialAPI.FormatName(renderer.name), value == "1");
        }
    }
}
