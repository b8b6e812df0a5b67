// Stand-in for the interpolable models that KKPE (owner "KKPE": bone position/rotation/scale, blend shapes) and
// MaterialEditor (owner "MaterialEditor": material properties, shader, render queue, renderer switches) add to the
// Timeline mod. Their targets are read by reflection from the KKPE / MaterialEditor stand-ins (by type name, no
// assembly reference); values are read and written on the Unity objects themselves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Studio;
using UnityEngine;
using UnityEngine.Rendering;

namespace Timeline
{
    /// <summary>Target of a KKPE bone model: the bone and the BonesEditor that poses it.</summary>
    public partial class KkpeBoneParameter
    {
        public Transform bone;
        public object editor;

        public KkpeBoneParameter(Transform bone, object editor) { this.bone = bone; this.editor = editor; }
        public override bool Equals(object obj) { KkpeBoneParameter o = obj as KkpeBoneParameter; return o != null && o.bone == bone; }
        public override int GetHashCode() { return bone != null ? bone.GetHashCode() : 0; }
    }

    /// <summary>Target of a KKPE blend-shape model: a skinned mesh renderer (path below the character) and a shape index.</summary>
    public partial class KkpeBlendShapeParameter
    {
        public int index;
        public string rendererPath;
        public SkinnedMeshRenderer renderer;
        public Transform root;

        public override bool Equals(object obj) { KkpeBlendShapeParameter o = obj as KkpeBlendShapeParameter; return o != null && o.renderer == renderer && o.index == index; }
        public override int GetHashCode() { return (renderer != null ? renderer.GetHashCode() : 0) ^ index; }
    }

    /// <summary>Target of a MaterialEditor model: the GameObject the row was shown for, and the material/property or renderer.</summary>
    public partial class MaterialEditorParameter
    {
        public GameObject go;
        public string materialName;
        public string propertyName;
        public string rendererName;

        public override bool Equals(object obj)
        {
            MaterialEditorParameter o = obj as MaterialEditorParameter;
            return o != null && o.go == go && o.materialName == materialName && o.propertyName == propertyName && o.rendererName == rendererName;
        }
        public override int GetHashCode() { return (materialName ?? "").GetHashCode() ^ (propertyName ?? "").GetHashCode() ^ (rendererName ?? "").GetHashCode(); }
    }

    public partial class Timeline
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        // ---- KKPE ----

        private void RegisterKkpeModels()
        {
            AddBoneModel("bonePos", "Bone Position", b => b.localPosition, (b, v) => b.localPosition = (Vector3)v, "position");
            AddBoneModel("boneRot", "Bone Rotation", b => b.localRotation, (b, v) => b.localRotation = (Quaternion)v, "rotation");
            AddBoneModel("boneScale", "Bone Scale", b => b.localScale, (b, v) => b.localScale = (Vector3)v, "scale");

            // lastBlendShape: the last edited shape of the target renderer.
            AddBlendShapeModel("lastBlendShape", "Blend Shape",
                p => p.renderer.GetBlendShapeWeight(p.index),
                (p, v) => p.renderer.SetBlendShapeWeight(p.index, Convert.ToSingle(v)));
            // groupBlendShape: every shape of the target renderer at once (one weight per shape).
            AddBlendShapeModel("groupBlendShape", "Blend Shape Group",
                p =>
                {
                    float[] w = new float[ShapeCount(p.renderer)];
                    for (int i = 0; i < w.Length; i++) w[i] = p.renderer.GetBlendShapeWeight(i);
                    return w;
                },
                (p, v) =>
                {
                    float[] w = v as float[];
                    if (w == null) return;
                    for (int i = 0; i < w.Length && i < ShapeCount(p.renderer); i++) p.renderer.SetBlendShapeWeight(i, w[i]);
                });
            // groupBlendShapeLink: the shape index on every renderer of the character that has that index.
            AddBlendShapeModel("groupBlendShapeLink", "Blend Shape Link",
                p => p.renderer.GetBlendShapeWeight(p.index),
                (p, v) =>
                {
                    foreach (SkinnedMeshRenderer r in Renderers(p))
                        if (p.index < ShapeCount(r)) r.SetBlendShapeWeight(p.index, Convert.ToSingle(v));
                });
            // groupBlendShapeNameLink: the shape of the same name on every renderer of the character.
            AddBlendShapeModel("groupBlendShapeNameLink", "Blend Shape Name Link",
                p => p.renderer.GetBlendShapeWeight(p.index),
                (p, v) =>
                {
                    string shape = p.renderer.sharedMesh.GetBlendShapeName(p.index);
                    foreach (SkinnedMeshRenderer r in Renderers(p))
                    {
                        int i = r.sharedMesh != null ? r.sharedMesh.GetBlendShapeIndex(shape) : -1;
                        if (i >= 0) r.SetBlendShapeWeight(i, Convert.ToSingle(v));
                    }
                });
        }

        private void AddBoneModel(string id, string name, Func<Transform, object> get, Action<Transform, object> set, string transformDataMember)
        {
            InterpolableModel m = new InterpolableModel("KKPE", id, name);
            m.isCompatibleWithTarget = oci => PoseController(oci) != null;
            m.getParameter = oci =>
            {
                object editor = Member(PoseController(oci), "_bonesEditor");
                Transform bone = Member(editor, "_boneTarget") as Transform;
                return bone != null ? new KkpeBoneParameter(bone, editor) : null;
            };
            m.getValue = (oci, p) =>
            {
                KkpeBoneParameter b = p as KkpeBoneParameter;
                return b != null && b.bone != null ? get(b.bone) : null;
            };
            m.setValue = (oci, p, v) =>
            {
                KkpeBoneParameter b = p as KkpeBoneParameter;
                if (b == null || b.bone == null) return;
                MarkBoneDirty(b, transformDataMember, v);
                set(b.bone, v);
            };
            m.describe = p => { KkpeBoneParameter b = p as KkpeBoneParameter; return b != null && b.bone != null ? b.bone.name : null; };
            _interpolableModelsList.Add(m);
        }

        /// <summary>Records the posed value in the BonesEditor's _dirtyBones TransformData (created with the bone's
        /// current values as originals when the bone was not dirty yet), so the pose editor keeps it.</summary>
        private static void MarkBoneDirty(KkpeBoneParameter b, string member, object value)
        {
            IDictionary dirty = Member(b.editor, "_dirtyBones") as IDictionary;
            if (dirty == null) return;
            GameObject key = b.bone.gameObject;
            object td = dirty.Contains(key) ? dirty[key] : null;
            if (td == null)
            {
                td = Activator.CreateInstance(dirty.GetType().GetGenericArguments()[1]);
                SetMember(td, "originalPosition", b.bone.localPosition);
                SetMember(td, "originalRotation", b.bone.localRotation);
                SetMember(td, "originalScale", b.bone.localScale);
                SetMember(td, "position", b.bone.localPosition);
                SetMember(td, "rotation", b.bone.localRotation);
                SetMember(td, "scale", b.bone.localScale);
            }
            SetMember(td, member, value);
            dirty[key] = td;
        }

        private void AddBlendShapeModel(string id, string name, Func<KkpeBlendShapeParameter, object> get, Action<KkpeBlendShapeParameter, object> set)
        {
            InterpolableModel m = new InterpolableModel("KKPE", id, name);
            m.isCompatibleWithTarget = oci => PoseController(oci) != null;
            m.getParameter = oci => BlendShapeTarget(oci);
            m.getValue = (oci, p) =>
            {
                KkpeBlendShapeParameter b = p as KkpeBlendShapeParameter;
                return b != null && b.renderer != null && b.renderer.sharedMesh != null ? get(b) : null;
            };
            m.setValue = (oci, p, v) =>
            {
                KkpeBlendShapeParameter b = p as KkpeBlendShapeParameter;
                if (b != null && b.renderer != null && b.renderer.sharedMesh != null) set(b, v);
            };
            m.describe = p =>
            {
                KkpeBlendShapeParameter b = p as KkpeBlendShapeParameter;
                if (b == null || b.renderer == null) return null;
                string shape = b.renderer.sharedMesh != null && b.index < ShapeCount(b.renderer) ? b.renderer.sharedMesh.GetBlendShapeName(b.index) : b.index.ToString();
                return b.renderer.name + "/" + shape;
            };
            _interpolableModelsList.Add(m);
        }

        /// <summary>The BlendShapesEditor's _skinnedMeshTarget (a wrapper holding the renderer in _renderer) and _lastEditedBlendShape
        /// (an index).</summary>
        private static KkpeBlendShapeParameter BlendShapeTarget(ObjectCtrlInfo oci)
        {
            object editor = Member(PoseController(oci), "_blendShapesEditor");
            SkinnedMeshRenderer smr = Member(Member(editor, "_skinnedMeshTarget"), "_renderer") as SkinnedMeshRenderer;
            object last = Member(editor, "_lastEditedBlendShape");
            if (smr == null || smr.sharedMesh == null || last == null) return null;
            int index = last is int ? (int)last : -1;
            if (index < 0 || index >= ShapeCount(smr)) return null;
            Transform root = oci.guideObject.transformTarget;
            return new KkpeBlendShapeParameter { index = index, renderer = smr, root = root, rendererPath = RelativePath(root, smr.transform) };
        }

        private static IEnumerable<SkinnedMeshRenderer> Renderers(KkpeBlendShapeParameter p)
        {
            if (p.root == null) return new[] { p.renderer };
            return p.root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }

        private static int ShapeCount(SkinnedMeshRenderer r) { return r != null && r.sharedMesh != null ? r.sharedMesh.blendShapeCount : 0; }

        private static string RelativePath(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            for (Transform c = t; c != null && c != root; c = c.parent) parts.Insert(0, c.name);
            return string.Join("/", parts.ToArray());
        }

        /// <summary>The KKPE PoseController component on the object's root (HSPE.PoseController, found by name).</summary>
        private static Component PoseController(ObjectCtrlInfo oci)
        {
            Type t = FindType("HSPE.PoseController");
            if (t == null || oci == null || oci.guideObject == null || oci.guideObject.transformTarget == null) return null;
            Component c = oci.guideObject.transformTarget.GetComponent(t);
            return c != null ? c : null;
        }

        // ---- MaterialEditor ----

        private void RegisterMaterialEditorModels()
        {
            AddMaterialModel("floatProperty", "Float Property", "FloatProperty", (m, p) => m.GetFloat(p), (m, p, v) => m.SetFloat(p, Convert.ToSingle(v)));
            AddMaterialModel("colorProperty", "Color Property", "ColorProperty", (m, p) => m.GetColor(p), (m, p, v) => m.SetColor(p, (Color)v));
            AddMaterialModel("textureProperty", "Texture Property", "TextureProperty", (m, p) => m.GetTexture(p), (m, p, v) => m.SetTexture(p, v as Texture));
            AddMaterialModel("textureScaleProperty", "Texture Scale", "TextureProperty", (m, p) => m.GetTextureScale(p), (m, p, v) => m.SetTextureScale(p, (Vector2)v));
            AddMaterialModel("textureOffsetProperty", "Texture Offset", "TextureProperty", (m, p) => m.GetTextureOffset(p), (m, p, v) => m.SetTextureOffset(p, (Vector2)v));
            AddMaterialModel("shader", "Shader", "Shader", (m, p) => m.shader != null ? m.shader.name : null, (m, p, v) =>
            {
                Shader s = Shader.Find(v as string);
                if (s != null) m.shader = s;
            });
            AddMaterialModel("renderQueue", "Render Queue", "Shader", (m, p) => m.renderQueue, (m, p, v) => m.renderQueue = Convert.ToInt32(v));

            AddRendererModel("targetEnabled", "Renderer Enabled", r => r.enabled, (r, v) => r.enabled = (bool)v);
            AddRendererModel("shadowCastingMode", "Shadow Casting Mode", r => r.shadowCastingMode, (r, v) => r.shadowCastingMode = (ShadowCastingMode)v);
            AddRendererModel("receiveShadows", "Receive Shadows", r => r.receiveShadows, (r, v) => r.receiveShadows = (bool)v);
        }

        /// <summary>Material models act on every material named materialName under the row's GameObject, property "_" + propertyName.</summary>
        private void AddMaterialModel(string id, string name, string rowType, Func<Material, string, object> get, Action<Material, string, object> set)
        {
            InterpolableModel m = new InterpolableModel("MaterialEditor", id, name);
            m.isCompatibleWithTarget = oci => oci != null;
            m.getParameter = oci => SelectedMaterialEditorRow(rowType);
            m.getValue = (oci, p) =>
            {
                MaterialEditorParameter mp = p as MaterialEditorParameter;
                foreach (Material mat in Materials(mp)) return get(mat, "_" + mp.propertyName);
                return null;
            };
            m.setValue = (oci, p, v) =>
            {
                MaterialEditorParameter mp = p as MaterialEditorParameter;
                foreach (Material mat in Materials(mp)) set(mat, "_" + mp.propertyName, v);
            };
            m.describe = p =>
            {
                MaterialEditorParameter mp = p as MaterialEditorParameter;
                return mp == null ? null : string.IsNullOrEmpty(mp.propertyName) ? mp.materialName : mp.materialName + "." + mp.propertyName;
            };
            _interpolableModelsList.Add(m);
        }

        /// <summary>Renderer models act on every renderer named rendererName under the row's GameObject.</summary>
        private void AddRendererModel(string id, string name, Func<Renderer, object> get, Action<Renderer, object> set)
        {
            InterpolableModel m = new InterpolableModel("MaterialEditor", id, name);
            m.isCompatibleWithTarget = oci => oci != null;
            m.getParameter = oci => SelectedMaterialEditorRow("Renderer");
            m.getValue = (oci, p) =>
            {
                foreach (Renderer r in RenderersNamed(p as MaterialEditorParameter)) return get(r);
                return null;
            };
            m.setValue = (oci, p, v) =>
            {
                foreach (Renderer r in RenderersNamed(p as MaterialEditorParameter)) set(r, v);
            };
            m.describe = p => { MaterialEditorParameter mp = p as MaterialEditorParameter; return mp != null ? mp.rendererName : null; };
            _interpolableModelsList.Add(m);
        }

        /// <summary>MaterialEditorAPI.MaterialEditorUI.selectedInterpolable when its row type fits the model.</summary>
        private static MaterialEditorParameter SelectedMaterialEditorRow(string rowType)
        {
            Type ui = FindType("MaterialEditorAPI.MaterialEditorUI");
            FieldInfo f = ui != null ? ui.GetField("selectedInterpolable", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
            object sel = f != null ? f.GetValue(null) : null;
            if (sel == null) return null;
            object row = Member(sel, "rowType");
            if (row == null || row.ToString() != rowType) return null;
            GameObject go = Member(sel, "go") as GameObject;
            if (go == null) return null;
            return new MaterialEditorParameter
            {
                go = go,
                materialName = Member(sel, "materialName") as string ?? "",
                propertyName = Member(sel, "propertyName") as string ?? "",
                rendererName = Member(sel, "rendererName") as string ?? ""
            };
        }

        private static IEnumerable<Material> Materials(MaterialEditorParameter p)
        {
            List<Material> list = new List<Material>();
            if (p == null || p.go == null) return list;
            foreach (Renderer r in p.go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (Material m in mats)
                    if (m != null && CleanName(m.name) == p.materialName && !list.Contains(m)) list.Add(m);
            }
            return list;
        }

        private static IEnumerable<Renderer> RenderersNamed(MaterialEditorParameter p)
        {
            List<Renderer> list = new List<Renderer>();
            if (p == null || p.go == null) return list;
            foreach (Renderer r in p.go.GetComponentsInChildren<Renderer>(true))
                if (CleanName(r.name) == p.rendererName) list.Add(r);
            return list;
        }

        private static string CleanName(string name)
        {
            return string.IsNullOrEmpty(name) ? "" : name.Replace("(Instance)", "").Trim();
        }

        // ---- reflection helpers ----

        private static Type FindType(string fullName)
        {
            Type t;
            if (_typeCache.TryGetValue(fullName, out t) && t != null) return t;
            t = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = asm.GetType(fullName, false); } catch { }
                if (t != null) break;
            }
            _typeCache[fullName] = t;
            return t;
        }

        /// <summary>Value of a field (any visibility); null when absent.</summary>
        private static object Member(object target, string name)
        {
            FieldInfo f = target != null ? target.GetType().GetField(name, AnyInstance) : null;
            return f != null ? f.GetValue(target) : null;
        }

        /// <summary>Sets a field or property (any visibility).</summary>
        private static void SetMember(object target, string name, object value)
        {
            FieldInfo f = target.GetType().GetField(name, AnyInstance);
            if (f != null) { f.SetValue(target, value); return; }
            PropertyInfo p = target.GetType().GetProperty(name, AnyInstance);
            if (p != null) p.SetValue(target, value, null);
        }
    }
}
