// Stand-in for MaterialEditorAPI.MaterialEditorUI / ItemInfo: the row kinds and the row a Timeline interpolable is being made for.
using UnityEngine;

namespace MaterialEditorAPI
{
    public partial class ItemInfo
    {
        public enum RowItemType { FloatProperty, ColorProperty, TextureProperty, Shader, Renderer }
    }

    public partial class MaterialEditorUI
    {
        /// <summary>The row Timeline reads when it creates a MaterialEditor interpolable.</summary>
        public static SelectedInterpolable selectedInterpolable;

        public partial class SelectedInterpolable
        {
            public GameObject go;
            public ItemInfo.RowItemType rowType;
            public string materialName;
            public string propertyName;
            public string rendererName;

            public SelectedInterpolable(GameObject go, ItemInfo.RowItemType rowType, string materialName, string propertyName, string rendererName)
            {
                this.go = go;
                this.rowType = rowType;
                this.materialName = materialName;
                this.propertyName = propertyName;
                this.rendererName = rendererName;
            }
        }
    }
}
