// Stand-in for MaterialEditor's Studio side (KK_Plugins.MaterialEditor.MEStudio / SceneController): applies material edits to the Studio item with the given dicKey.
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
                GameObject host = MaterialEditorPlugin.Instance.gameObject;
                _controller = host.GetComponent<SceneController>();
                if (_controller == null) _controller = host.AddComponent<SceneController>();
            }
            return _controller;
        }
    }

    public partial class SceneController : MonoBehaviour
    {
        /// <summary>
        /// Applies the value only; the real SceneController also records each edit against the
        /// item's ID so it is saved with the scene.
        /// </summary>
        public void SetMaterialFloatProperty(int id, Material material, string propertyName, float value, bool setProperty = true)
        {
            GameObject go = GetObjectByID(id);
            if (setProperty && go != null) MaterialAPI.SetFloat(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialColorProperty(int id, Material material, string propertyName, Color value, bool setProperty = true)
        {
            GameObject go = GetObjectByID(id);
            if (setProperty && go != null) MaterialAPI.SetColor(go, MaterialAPI.FormatName(material.name), propertyName, value);
        }

        public void SetMaterialShader(int id, Material material, string shaderName, bool setProperty = true)
        {
            GameObject go = GetObjectByID(id);
            if (setProperty && go != null) MaterialAPI.SetShader(go, MaterialAPI.FormatName(material.name), shaderName, false);
        }

        public void SetMaterialShaderRenderQueue(int id, Material material, int renderQueue, bool setProperty = true)
        {
            GameObject go = GetObjectByID(id);
            if (setProperty && go != null) MaterialAPI.SetRenderQueue(go, MaterialAPI.FormatName(material.name), renderQueue);
        }

        /// <summary>Forgets the stored shader edit (this stand-in stores none; src calls it with setProperty false).</summary>
        public void RemoveMaterialShader(int id, Material material, bool setProperty = true)
        {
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
