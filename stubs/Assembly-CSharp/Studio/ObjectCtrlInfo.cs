// Stand-in for Studio's scene objects (ObjectCtrlInfo and OCIItem/OCILight/OCICamera/OCIFolder/OCIRoute): a GameObject, a tree node and a guide each.
using UnityEngine;

namespace Studio
{
    public abstract partial class ObjectCtrlInfo
    {
        public ObjectInfo objectInfo;
        public GuideObject guideObject;
        public TreeNodeObject treeNodeObject;
        public ObjectCtrlInfo parentInfo;
        /// <summary>Root GameObject of the object (the guide's target).</summary>
        public GameObject objectRoot;

        /// <summary>Transform under which children attached to the given tree node hang.</summary>
        public virtual Transform GetAttachTransform(TreeNodeObject node)
        {
            return guideObject != null ? guideObject.transformTarget : null;
        }

        /// <summary>Makes child a child of this object under the given node (transform keeps its world placement).</summary>
        public virtual void OnAttach(TreeNodeObject _parent, ObjectCtrlInfo _child)
        {
            if (_child == null || _child == this) return;
            TreeNodeObject node = _parent ?? treeNodeObject;
            if (Studio.FindOwner(node) != this) node = treeNodeObject;
            _child.parentInfo = this;
            Transform t = _child.guideObject != null ? _child.guideObject.transformTarget : null;
            Transform at = GetAttachTransform(node);
            if (t != null && t.parent != at) { t.SetParent(at, true); _child.objectInfo.changeAmount.FromTransform(); }
            Studio studio = Studio.Instance;
            if (studio != null && studio.treeNodeCtrl != null && _child.treeNodeObject.parent != node)
                studio.treeNodeCtrl.Link(_child.treeNodeObject, node);
        }

        /// <summary>Detaches this object from its parent back to the scene root (world placement kept).</summary>
        public virtual void OnDetach()
        {
            parentInfo = null;
            Transform t = guideObject != null ? guideObject.transformTarget : null;
            Studio studio = Studio.Instance;
            if (t != null) { t.SetParent(studio != null ? studio.objectRoot : null, true); objectInfo.changeAmount.FromTransform(); }
            if (studio != null && studio.treeNodeCtrl != null && treeNodeObject.parent != null)
                studio.treeNodeCtrl.Link(treeNodeObject, null);
        }

        public virtual void OnVisible(bool _visible)
        {
            if (objectRoot != null) objectRoot.SetActive(_visible);
        }

        public virtual void OnSavePreprocessing() { }

        /// <summary>Removes the object from the scene (GameObject, guide, registration).</summary>
        public virtual void OnDelete()
        {
            Studio studio = Studio.Instance;
            if (studio != null) studio.Unregister(this);
            if (GuideObjectManager.Instance != null) GuideObjectManager.Instance.Delete(guideObject);
            if (objectRoot != null) Object.Destroy(objectRoot);
        }
    }

    public partial class OCIItem : ObjectCtrlInfo
    {
        public GameObject objectItem;
        public Animator animator;
        public Info.ItemLoadInfo loadInfo;
        public Renderer[] arrayRender = new Renderer[0];

        public OIItemInfo itemInfo { get { return objectInfo as OIItemInfo; } }
        public bool isAnime { get { return animator != null; } }

        public float animeSpeed
        {
            get { return itemInfo.animeSpeed; }
            set { itemInfo.animeSpeed = value; if (animator != null) animator.speed = value; }
        }

        public void RestartAnime()
        {
            if (animator == null || loadInfo == null || loadInfo.animeState == null) return;
            animator.Play(Studio.StateHash(loadInfo.animeState), 0, 0f);
            animator.Update(0f);
        }

        /// <summary>Sets colour slot 0..3 and applies it to the item's materials.</summary>
        public void SetColor(Color _color, int _idx)
        {
            if (_idx < 0 || _idx >= itemInfo.colors.Length) return;
            itemInfo.colors[_idx] = _color;
            UpdateColor();
        }

        public void UpdateColor()
        {
            string[] props = { "_Color", "_Color2", "_Color3", "_Color4" };
            foreach (Renderer r in arrayRender)
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    for (int i = 0; i < props.Length; i++) if (m.HasProperty(props[i])) m.SetColor(props[i], itemInfo.colors[i]);
                }
            }
        }
    }

    public partial class OCILight : ObjectCtrlInfo
    {
        public Light light;
        public OILightInfo lightInfo { get { return objectInfo as OILightInfo; } }
        public LightType lightType { get { return light != null ? light.type : LightType.Directional; } }

        public void SetColor(Color _color) { lightInfo.color = _color; if (light != null) light.color = _color; }
        public bool SetIntensity(float _value, bool _force = false)
        {
            if (!_force && lightInfo.intensity == _value) return false;
            lightInfo.intensity = _value; if (light != null) light.intensity = _value; return true;
        }
        public bool SetRange(float _value, bool _force = false)
        {
            if (!_force && lightInfo.range == _value) return false;
            lightInfo.range = _value; if (light != null) light.range = _value; return true;
        }
        public bool SetSpotAngle(float _value, bool _force = false)
        {
            if (!_force && lightInfo.spotAngle == _value) return false;
            lightInfo.spotAngle = _value; if (light != null) light.spotAngle = _value; return true;
        }
        public bool SetEnable(bool _value, bool _force = false)
        {
            if (!_force && lightInfo.enable == _value) return false;
            lightInfo.enable = _value; if (light != null) light.enabled = _value; return true;
        }
        public bool SetShadow(bool _value, bool _force = false)
        {
            if (!_force && lightInfo.shadow == _value) return false;
            lightInfo.shadow = _value; if (light != null) light.shadows = _value ? LightShadows.Soft : LightShadows.None; return true;
        }
        public void Update()
        {
            SetColor(lightInfo.color); SetIntensity(lightInfo.intensity, true); SetRange(lightInfo.range, true);
            SetSpotAngle(lightInfo.spotAngle, true); SetEnable(lightInfo.enable, true); SetShadow(lightInfo.shadow, true);
        }
    }

    public partial class OCICamera : ObjectCtrlInfo
    {
        public OICameraInfo cameraInfo { get { return objectInfo as OICameraInfo; } }
    }

    public partial class OCIFolder : ObjectCtrlInfo
    {
        public OIFolderInfo folderInfo { get { return objectInfo as OIFolderInfo; } }
        public string name
        {
            get { return treeNodeObject != null ? treeNodeObject.textName : folderInfo.name; }
            set { folderInfo.name = value; if (treeNodeObject != null) treeNodeObject.textName = value; }
        }
        public override void OnSavePreprocessing() { if (treeNodeObject != null) folderInfo.name = treeNodeObject.textName; }
    }

    public partial class OCIRoute : ObjectCtrlInfo
    {
    }
}
