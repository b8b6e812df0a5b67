// Stand-in for Studio's undo history: reversible commands recorded by the stand-in's add, delete and move operations.
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public abstract partial class StudioCommand
    {
        public abstract void Undo();
        public abstract void Redo();

        protected static void DeleteKey(int key)
        {
            ObjectCtrlInfo oci;
            Studio s = Studio.Instance;
            if (s != null && s.dicObjectCtrl.TryGetValue(key, out oci) && s.treeNodeCtrl != null) s.treeNodeCtrl.DeleteRecursive(oci.treeNodeObject);
        }

        protected static void Restore(JObject snap, int parentKey)
        {
            Studio s = Studio.Instance;
            ObjectCtrlInfo parent = null;
            if (s == null) return;
            if (parentKey >= 0) s.dicObjectCtrl.TryGetValue(parentKey, out parent);
            SceneData.LoadObject(snap, parent, true);
        }
    }

    /// <summary>An object (with its subtree) was added: undo deletes it, redo rebuilds it under the same key.</summary>
    public partial class AddObjectCommand : StudioCommand
    {
        public readonly int dicKey;
        public readonly int parentKey;
        public readonly JObject snapshot;

        public AddObjectCommand(ObjectCtrlInfo oci)
        {
            dicKey = oci.objectInfo.dicKey;
            parentKey = oci.parentInfo != null ? oci.parentInfo.objectInfo.dicKey : -1;
            snapshot = SceneData.SaveObject(oci);
        }

        public override void Undo() { DeleteKey(dicKey); }
        public override void Redo() { Restore(snapshot, parentKey); }
    }

    /// <summary>An object (with its subtree) was deleted: undo rebuilds it under the same key, redo deletes it again.</summary>
    public partial class DeleteObjectCommand : StudioCommand
    {
        public readonly int dicKey;
        public readonly int parentKey;
        public readonly JObject snapshot;

        public DeleteObjectCommand(ObjectCtrlInfo oci)
        {
            dicKey = oci.objectInfo.dicKey;
            parentKey = oci.parentInfo != null ? oci.parentInfo.objectInfo.dicKey : -1;
            snapshot = SceneData.SaveObject(oci);
        }

        public override void Undo() { Restore(snapshot, parentKey); }
        public override void Redo() { DeleteKey(dicKey); }
    }

    /// <summary>An object's position/rotation/scale changed (changes in one frame merge into one step).</summary>
    public partial class MoveObjectCommand : StudioCommand
    {
        public readonly int dicKey;
        public readonly int frame;
        private readonly Vector3 m_OldPos, m_OldRot, m_OldScale;
        private Vector3 m_NewPos, m_NewRot, m_NewScale;

        public MoveObjectCommand(int key, Vector3 p0, Vector3 r0, Vector3 s0, Vector3 p1, Vector3 r1, Vector3 s1)
        {
            dicKey = key; frame = Time.frameCount;
            m_OldPos = p0; m_OldRot = r0; m_OldScale = s0;
            SetNew(p1, r1, s1);
        }

        public void SetNew(Vector3 p, Vector3 r, Vector3 s) { m_NewPos = p; m_NewRot = r; m_NewScale = s; }

        private void Apply(Vector3 p, Vector3 r, Vector3 s)
        {
            ObjectCtrlInfo oci;
            if (Studio.Instance == null || !Studio.Instance.dicObjectCtrl.TryGetValue(dicKey, out oci)) return;
            ChangeAmount ca = oci.objectInfo.changeAmount;
            ca.m_Pos = p; ca.m_Rot = r; ca.m_Scale = s;
            ca.OnChange();
        }

        public override void Undo() { Apply(m_OldPos, m_OldRot, m_OldScale); }
        public override void Redo() { Apply(m_NewPos, m_NewRot, m_NewScale); }
    }
}
