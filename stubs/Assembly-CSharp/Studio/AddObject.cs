// Stand-in for Studio's object factories (AddObjectItem/Female/Male/Folder/Light/Camera/Route): create, register and return the new object.
using System.IO;
using UnityEngine;

namespace Studio
{
    public static partial class AddObjectCommon
    {
        /// <summary>Places root under the scene, gives the object its guide and tree node, and registers it.</summary>
        public static void Setup(ObjectCtrlInfo oci, ObjectInfo info, GameObject root, string nodeName)
        {
            Studio studio = Studio.Instance;
            oci.objectInfo = info;
            oci.objectRoot = root;
            root.transform.SetParent(studio != null ? studio.objectRoot : null, false);
            info.changeAmount.transformTarget = root.transform;
            info.changeAmount.OnChange();
            if (GuideObjectManager.Instance != null)
                oci.guideObject = GuideObjectManager.Instance.Add(root.transform, info.dicKey, info.changeAmount);
            oci.treeNodeObject = studio != null && studio.treeNodeCtrl != null
                ? studio.treeNodeCtrl.AddNode(nodeName, null) : new TreeNodeObject { textName = nodeName };
            oci.treeNodeObject.onVisible = oci.OnVisible;
            if (studio != null) studio.Register(oci);
        }

        public static void Record(ObjectCtrlInfo oci)
        {
            if (oci != null && Studio.Instance != null) Studio.Instance.RecordAdd(oci);
        }
    }

    public static partial class AddObjectItem
    {
        public static OCIItem Add(int _group, int _category, int _no)
        {
            OCIItem oci = Load(_group, _category, _no, -1);
            AddObjectCommon.Record(oci);
            return oci;
        }

        /// <summary>Creates item (group, category, no) of Info's catalog under dicKey key (-1 = next free); null if not in the catalog.</summary>
        public static OCIItem Load(int _group, int _category, int _no, int key)
        {
            Info info = Info.Instance;
            Info.ItemLoadInfo load = info != null ? info.GetItem(_group, _category, _no) : null;
            if (load == null) return null;
            var oci = new OCIItem { loadInfo = load };
            var root = new GameObject(load.fileName);
            oci.objectItem = StudioAssets.CreateMeshObject(load.fileName, load.shape, load.size, root.transform);
            oci.arrayRender = root.GetComponentsInChildren<Renderer>(true);
            if (load.animeState != null)
            {
                oci.animator = oci.objectItem.AddComponent<Animator>();
                oci.animator.Play(Studio.StateHash(load.animeState), 0, 0f);
            }
            AddObjectCommon.Setup(oci, new OIItemInfo(_group, _category, _no, key), root, load.name);
            oci.UpdateColor();
            return oci;
        }
    }

    public static partial class AddObjectLight
    {
        public static OCILight Add(int _no)
        {
            OCILight oci = Load(_no, -1);
            AddObjectCommon.Record(oci);
            return oci;
        }

        /// <summary>Light kinds: 0 directional, 1 point, 2 spot; null for others.</summary>
        public static OCILight Load(int _no, int key)
        {
            if (_no < 0 || _no > 2) return null;
            string[] names = { "Directional Light", "Point Light", "Spot Light" };
            LightType[] types = { LightType.Directional, LightType.Point, LightType.Spot };
            var oci = new OCILight();
            var root = new GameObject(names[_no]);
            oci.light = root.AddComponent<Light>();
            oci.light.type = types[_no];
            AddObjectCommon.Setup(oci, new OILightInfo(_no, key), root, names[_no]);
            oci.Update();
            return oci;
        }
    }

    public static partial class AddObjectFolder
    {
        public static OCIFolder Add()
        {
            OCIFolder oci = Load(-1);
            AddObjectCommon.Record(oci);
            return oci;
        }

        public static OCIFolder Load(int key)
        {
            var oci = new OCIFolder();
            var info = new OIFolderInfo(key);
            AddObjectCommon.Setup(oci, info, new GameObject("Folder"), info.name);
            return oci;
        }
    }

    public static partial class AddObjectCamera
    {
        public static OCICamera Add()
        {
            OCICamera oci = Load(-1);
            AddObjectCommon.Record(oci);
            return oci;
        }

        public static OCICamera Load(int key)
        {
            var oci = new OCICamera();
            var info = new OICameraInfo(key);
            var root = new GameObject("Camera");
            StudioAssets.CreateMeshObject("camera_model", "cube", new Vector3(0.15f, 0.1f, 0.2f), root.transform);
            AddObjectCommon.Setup(oci, info, root, info.name);
            return oci;
        }
    }

    public static partial class AddObjectFemale
    {
        /// <summary>Loads the card at path as a female character; null when it is not a readable card.</summary>
        public static OCIChar Add(string _path)
        {
            OCIChar oci = AddObjectChara.FromFile(_path, 1);
            AddObjectCommon.Record(oci);
            return oci;
        }
    }

    public static partial class AddObjectMale
    {
        public static OCIChar Add(string _path)
        {
            OCIChar oci = AddObjectChara.FromFile(_path, 0);
            AddObjectCommon.Record(oci);
            return oci;
        }
    }

    public static partial class AddObjectChara
    {
        public static OCIChar FromFile(string path, byte sex)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var file = new ChaFileControl();
            if (!file.LoadCharaFile(path, sex, false, false)) return null;
            return Load(sex, file, -1);
        }

        /// <summary>Builds a character from the file (via Manager.Character) and registers its OCIChar.</summary>
        public static OCIChar Load(byte sex, ChaFileControl file, int key)
        {
            Manager.Character mgr = Manager.Character.Instance;
            if (mgr == null) return null;
            var oci = new OCIChar();
            var root = new GameObject("CharaRoot");
            Studio studio = Studio.Instance;
            root.transform.SetParent(studio != null ? studio.objectRoot : null, false);
            ChaControl cha = mgr.CreateChara(sex, root, -1, file);
            if (cha == null) { Object.Destroy(root); return null; }
            oci.charInfo = cha;
            var info = new OICharInfo(cha.chaFile, key) { sex = sex };
            string name = cha.fileParam != null && !string.IsNullOrEmpty(cha.fileParam.fullname) ? cha.fileParam.fullname : (sex == 0 ? "Male" : "Female");
            AddObjectCommon.Setup(oci, info, root, name);
            oci.InitChara();
            return oci;
        }
    }
}
