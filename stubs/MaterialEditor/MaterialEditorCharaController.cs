// Stand-in for KK_Plugins.MaterialEditor.MaterialEditorCharaController: keeps one character's material/renderer edits and applies them.
using System.Collections.Generic;
using MaterialEditorAPI;
using UnityEngine;

namespace KK_Plugins.MaterialEditor
{
    public partial class MaterialEditorCharaController : MonoBehaviour
    {
        public enum ObjectType { Clothing, Accessory, Hair, Character }

        /// <summary>One stored edit: which part (type + slot), material or renderer, property and value.</summary>
        public partial class MaterialEdit
        {
            public ObjectType ObjectType;
            public int Slot;
            public string Kind;
            public string Name;
            public string Property;
            public object Value;
        }

        public readonly List<MaterialEdit> Edits = new List<MaterialEdit>();

        public ChaControl ChaControl { get { return GetComponent<ChaControl>(); } }

        public void SetMaterialColorProperty(int slot, ObjectType objectType, Material material, string propertyName, Color value, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "color", material.name, propertyName, value);
            if (setProperty) MaterialAPI.SetColor(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialFloatProperty(int slot, ObjectType objectType, Material material, string propertyName, float value, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "float", material.name, propertyName, value);
            if (setProperty) MaterialAPI.SetFloat(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        /// <summary>Stores the image bytes (as saved in the card) and puts the decoded texture on the material.</summary>
        public void SetMaterialTexture(int slot, ObjectType objectType, Material material, string propertyName, byte[] data, GameObject go)
        {
            if (data == null) return;
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(data)) return;
            tex.name = MaterialAPI.FormatName(material.name) + "_" + propertyName;
            Record(slot, objectType, "texture", material.name, propertyName, data);
            MaterialAPI.SetTexture(go, MaterialAPI.FormatName(material.name), propertyName, tex);
        }

        public void SetMaterialShader(int slot, ObjectType objectType, Material material, string shaderName, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "shader", material.name, null, shaderName);
            if (setProperty) MaterialAPI.SetShader(go, MaterialAPI.FormatName(material.name), shaderName, false);
        }

        public void SetMaterialShaderRenderQueue(int slot, ObjectType objectType, Material material, int renderQueue, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "renderQueue", material.name, null, renderQueue);
            if (setProperty) MaterialAPI.SetRenderQueue(go, MaterialAPI.FormatName(material.name), renderQueue);
        }

        public void SetMaterialTextureOffset(int slot, ObjectType objectType, Material material, string propertyName, Vector2 value, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "offset", material.name, propertyName, value);
            if (setProperty) MaterialAPI.SetTextureOffset(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialTextureScale(int slot, ObjectType objectType, Material material, string propertyName, Vector2 value, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "scale", material.name, propertyName, value);
            if (setProperty) MaterialAPI.SetTextureScale(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void RemoveMaterialTextureOffset(int slot, ObjectType objectType, Material material, string propertyName, GameObject go, bool resetProperty = true)
        {
            Remove(slot, objectType, "offset", material.name, propertyName);
            if (resetProperty) MaterialAPI.SetTextureOffset(go, MaterialAPI.FormatName(material.name), propertyName, null);
        }

        public void RemoveMaterialTextureScale(int slot, ObjectType objectType, Material material, string propertyName, GameObject go, bool resetProperty = true)
        {
            Remove(slot, objectType, "scale", material.name, propertyName);
            if (resetProperty) MaterialAPI.SetTextureScale(go, MaterialAPI.FormatName(material.name), propertyName, null);
        }

        public void SetRendererProperty(int slot, ObjectType objectType, Renderer renderer, MaterialAPI.RendererProperties property, string value, GameObject go, bool setProperty = true)
        {
            Record(slot, objectType, "renderer", renderer.name, property.ToString(), value);
            if (setProperty) MaterialAPI.SetRendererProperty(go, MaterialAPI.FormatName(renderer.name), property, value);
        }

        private void Record(int slot, ObjectType objectType, string kind, string name, string property, object value)
        {
            Remove(slot, objectType, kind, name, property);
            Edits.Add(new MaterialEdit { Slot = slot, ObjectType = objectType, Kind = kind, Name = MaterialAPI.FormatName(name), Property = property, Value = value });
        }

        private void Remove(int slot, ObjectType objectType, string kind, string name, string property)
        {
            name = MaterialAPI.FormatName(name);
            Edits.RemoveAll(e => e.Slot == slot && e.ObjectType == objectType && e.Kind == kind && e.Name == name && e.Property == property);
        }
    }
}
