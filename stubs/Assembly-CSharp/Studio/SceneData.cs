// Stand-in for Studio's scene object (de)serialisation: each object (with its attached children) as JSON, used by scene files, duplicate and undo.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public static partial class SceneData
    {
        public static string TypeName(ObjectCtrlInfo oci)
        {
            if (oci is OCIChar) return "char";
            if (oci is OCIItem) return "item";
            if (oci is OCILight) return "light";
            if (oci is OCICamera) return "camera";
            if (oci is OCIFolder) return "folder";
            return "unknown";
        }

        /// <summary>Every root object of the tree, in tree order.</summary>
        public static JArray SaveObjects()
        {
            var arr = new JArray();
            Studio s = Studio.Instance;
            if (s == null) return arr;
            foreach (ObjectCtrlInfo oci in s.dicObjectCtrl.Values) oci.OnSavePreprocessing();
            foreach (TreeNodeObject node in s.treeNodeCtrl.m_TreeNodeObject)
            {
                ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
                if (oci != null) arr.Add(SaveObject(oci));
            }
            return arr;
        }

        /// <summary>The objects directly attached below oci (nearest object descendants in the tree).</summary>
        public static List<ObjectCtrlInfo> ChildObjects(ObjectCtrlInfo oci)
        {
            var list = new List<ObjectCtrlInfo>();
            if (oci.treeNodeObject != null) Collect(oci.treeNodeObject, list);
            return list;
        }

        private static void Collect(TreeNodeObject node, List<ObjectCtrlInfo> list)
        {
            foreach (TreeNodeObject c in node.child)
            {
                ObjectCtrlInfo oci = Studio.GetCtrlInfo(c);
                if (oci != null) list.Add(oci); else Collect(c, list);
            }
        }

        public static JObject SaveObject(ObjectCtrlInfo oci)
        {
            ChangeAmount ca = oci.objectInfo.changeAmount;
            var o = new JObject
            {
                ["type"] = TypeName(oci),
                ["dicKey"] = oci.objectInfo.dicKey,
                ["name"] = oci.treeNodeObject != null ? oci.treeNodeObject.textName : "",
                ["visible"] = oci.treeNodeObject == null || oci.treeNodeObject.visible,
                ["pos"] = J.V3(ca.m_Pos), ["rot"] = J.V3(ca.m_Rot), ["scale"] = J.V3(ca.m_Scale),
            };
            OCIChar parentChar = oci.parentInfo as OCIChar;
            if (parentChar != null && oci.treeNodeObject != null)
            {
                int slot = parentChar.GetAccessorySlot(oci.treeNodeObject.parent);
                if (slot >= 0) o["slot"] = slot;
            }
            OCIItem item = oci as OCIItem;
            if (item != null)
            {
                OIItemInfo i = item.itemInfo;
                o["group"] = i.group; o["category"] = i.category; o["no"] = i.no;
                o["colors"] = J.From(i.colors); o["alpha"] = i.alpha; o["lineColor"] = J.Col(i.lineColor); o["lineWidth"] = i.lineWidth;
                o["emissionColor"] = J.Col(i.emissionColor); o["emissionPower"] = i.emissionPower; o["animeSpeed"] = i.animeSpeed;
            }
            OCILight light = oci as OCILight;
            if (light != null)
            {
                OILightInfo l = light.lightInfo;
                o["no"] = l.no; o["color"] = J.Col(l.color); o["intensity"] = l.intensity; o["range"] = l.range;
                o["spotAngle"] = l.spotAngle; o["shadow"] = l.shadow; o["enable"] = l.enable;
            }
            OCICamera cam = oci as OCICamera;
            if (cam != null) { o["cameraName"] = cam.cameraInfo.name; o["active"] = cam.cameraInfo.active; }
            OCIChar chara = oci as OCIChar;
            if (chara != null)
            {
                o["sex"] = chara.oiCharInfo.sex;
                o["card"] = Convert.ToBase64String(chara.charInfo.chaFile.SaveToBytes());
                o["state"] = chara.SaveState(true);
            }
            var children = new JArray();
            foreach (ObjectCtrlInfo c in ChildObjects(oci)) children.Add(SaveObject(c));
            if (children.Count > 0) o["children"] = children;
            return o;
        }

        public static void LoadObjects(JArray arr, bool keepKeys)
        {
            if (arr == null) return;
            foreach (JToken t in arr)
            {
                try { LoadObject(t as JObject, null, keepKeys); }
                catch (Exception e) { Debug.LogWarning("Studio scene: object skipped: " + e.Message); }
            }
        }

        /// <summary>Rebuilds an object (and its children) from SaveObject's JSON under parent (null = root).</summary>
        public static ObjectCtrlInfo LoadObject(JObject o, ObjectCtrlInfo parent, bool keepKey)
        {
            if (o == null) return null;
            Studio s = Studio.Instance;
            int key = keepKey && o["dicKey"] != null ? (int)o["dicKey"] : -1;
            if (key >= 0 && s != null && s.dicObjectCtrl.ContainsKey(key)) key = -1;
            string type = (string)o["type"];
            ObjectCtrlInfo oci = null;
            switch (type)
            {
                case "item": oci = AddObjectItem.Load((int)o["group"], (int)o["category"], (int)o["no"], key); break;
                case "light": oci = AddObjectLight.Load((int)o["no"], key); break;
                case "camera": oci = AddObjectCamera.Load(key); break;
                case "folder": oci = AddObjectFolder.Load(key); break;
                case "char":
                    var file = new ChaFileControl();
                    if (!file.LoadFromBytes(Convert.FromBase64String((string)o["card"]))) return null;
                    oci = AddObjectChara.Load((byte)(int)o["sex"], file, key);
                    break;
            }
            if (oci == null) return null;
            if (oci.treeNodeObject != null && o["name"] != null) oci.treeNodeObject.textName = (string)o["name"];
            OCIFolder folder = oci as OCIFolder;
            if (folder != null) folder.name = (string)o["name"];
            if (parent != null)
            {
                TreeNodeObject node = parent.treeNodeObject;
                OCIChar pc = parent as OCIChar;
                if (pc != null && o["slot"] != null) node = pc.GetAccessoryNode((int)o["slot"]) ?? node;
                parent.OnAttach(node, oci);
            }
            ChangeAmount ca = oci.objectInfo.changeAmount;
            ca.m_Pos = J.ToV3(o["pos"], Vector3.zero); ca.m_Rot = J.ToV3(o["rot"], Vector3.zero); ca.m_Scale = J.ToV3(o["scale"], Vector3.one);
            ca.OnChange();

            OCIItem item = oci as OCIItem;
            if (item != null)
            {
                OIItemInfo i = item.itemInfo;
                if (o["colors"] != null) i.colors = (Color[])J.To(o["colors"], typeof(Color[]));
                i.alpha = (float)o["alpha"]; i.lineColor = J.ToCol(o["lineColor"], i.lineColor); i.lineWidth = (float)o["lineWidth"];
                i.emissionColor = J.ToCol(o["emissionColor"], i.emissionColor); i.emissionPower = (float)o["emissionPower"];
                item.animeSpeed = (float)o["animeSpeed"];
                item.UpdateColor();
            }
            OCILight light = oci as OCILight;
            if (light != null)
            {
                OILightInfo l = light.lightInfo;
                l.color = J.ToCol(o["color"], l.color); l.intensity = (float)o["intensity"]; l.range = (float)o["range"];
                l.spotAngle = (float)o["spotAngle"]; l.shadow = (bool)o["shadow"]; l.enable = (bool)o["enable"];
                light.Update();
            }
            OCICamera cam = oci as OCICamera;
            if (cam != null) { cam.cameraInfo.name = (string)o["cameraName"]; cam.cameraInfo.active = (bool)o["active"]; }
            OCIChar chara = oci as OCIChar;
            if (chara != null && o["state"] is JObject) chara.LoadState((JObject)o["state"], true);

            JArray children = o["children"] as JArray;
            if (children != null)
                foreach (JToken c in children)
                {
                    try { LoadObject(c as JObject, oci, keepKey); }
                    catch (Exception e) { Debug.LogWarning("Studio scene: child skipped: " + e.Message); }
                }
            if (o["visible"] != null && !(bool)o["visible"] && oci.treeNodeObject != null) oci.treeNodeObject.SetVisible(false);
            return oci;
        }
    }
}
