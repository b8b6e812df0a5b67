// Stand-in for MaterialEditor's Studio side (KK_Plugins.MaterialEditor.MEStudio / SceneController): per-item material edits keyed by dicKey.
using System.Collections.Generic;
using MaterialEditorAPI;
using Studio;
using UnityEngine;

namespace KK_Plugins.MaterialEditor
{
    public static partial class MEStudio
    {
        private static SceneController _controller;

        /// <summary>The scene controller while Studio is running, else null.</summary>
        public static SceneController GetSceneController()
        {
            if (Singleton<Studio.Studio>.Instance == null) return null;
            if (_controller == null)
            {
                GameObject host = MaterialEditorPlugin.Instance != null ? MaterialEditorPlugin.Instance.gameObject : new GameObject("MaterialEditor.SceneController");
                _controller = host.GetComponent<SceneController>();
                if (_controller == null) _controller = host.AddComponent<SceneController>();
            }
            return _controller;
        }
    }

    public partial class SceneController : MonoBehaviour
    {
        /// <summary>One stored edit of a Studio object's material, as written to the scene.</summary>
        public partial class MaterialEdit
        {
            public int ID;
            public string Kind;
            public string MaterialName;
            public string Property;
            public object Value;
        }

        public readonly List<MaterialEdit> Edits = new List<MaterialEdit>();

        public void SetMaterialFloatProperty(int id, Material material, string propertyName, float value, bool setProperty = true)
        {
            Record(id, "float", material, propertyName, value);
            if (!setProperty) return;
            GameObject go = GetObjectByID(id);
            if (go == null || !MaterialAPI.SetFloat(go, MaterialAPI.FormatName(material.name), propertyName, value))
                MaterialAPI.SetFloatOn(material, propertyName, value);
        }

        public void SetMaterialColorProperty(int id, Material material, string propertyName, Color value, bool setProperty = true)
        {
            Record(id, "color", material, propertyName, value);
            if (!setProperty) return;
            GameObject go = GetObjectByID(id);
            if (go == null || !MaterialAPI.SetColor(go, MaterialAPI.FormatName(material.name), propertyName, value))
                MaterialAPI.SetColorOn(material, propertyName, value);
        }

        public void SetMaterialShader(int id, Material material, string shaderName, bool setProperty = true)
        {
            Record(id, "shader", material, null, shaderName);
            if (!setProperty) return;
            GameObject go = GetObjectByID(id);
            if (go == null || !MaterialAPI.SetShader(go, MaterialAPI.FormatName(material.name), shaderName, false))
                MaterialAPI.SetShaderOn(material, shaderName, false);
        }

        public void SetMaterialShaderRenderQueue(int id, Material material, int renderQueue, bool setProperty = true)
        {
            Record(id, "renderQueue", material, null, renderQueue);
            if (!setProperty) return;
            GameObject go = GetObjectByID(id);
            if (go == null || !MaterialAPI.SetRenderQueue(go, MaterialAPI.FormatName(material.name), renderQueue))
                MaterialAPI.SetRenderQueueOn(material, renderQueue);
        }

        /// <summary>Forgets the stored shader edit; with setProperty the original shader comes back.</summary>
        public void RemoveMaterialShader(int id, Material material, bool setProperty = true)
        {
            Edits.RemoveAll(e => e.ID == id && e.Kind == "shader" && e.MaterialName == MaterialAPI.FormatName(material.name));
            if (!setProperty) return;
            GameObject go = GetObjectByID(id);
            if (go == null || !MaterialAPI.SetShader(go, MaterialAPI.FormatName(material.name), null, false))
                MaterialAPI.SetShaderOn(material, null, false);
        }

        private void Record(int id, string kind, Material material, string property, object value)
        {
            string name = MaterialAPI.FormatName(material.name);
            Edits.RemoveAll(e => e.ID == id && e.Kind == kind && e.MaterialName == name && e.Property == property);
            Edits.Add(new MaterialEdit { ID = id, Kind = kind, MaterialName = name, Property = property, Value = value });
        }

        /// <summary>The GameObject of the Studio item with this dicKey.</summary>
        private static GameObject GetObjectByID(int id)
        {
            Studio.Studio studio = Singleton<Studio.Studio>.Instance;
            ObjectCtrlInfo info;
            if (studio == null || studio.dicObjectCtrl == null || !studio.dicObjectCtrl.TryGetValue(id, out info)) return null;
            OCIItem item = info as OCIItem;
            return item != null ? item.objectItem : null;
        }
    }
}
