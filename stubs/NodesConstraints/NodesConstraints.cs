// Stand-in for the NodesConstraints Studio plug-in: parent->child transform constraints between Studio objects, applied each LateUpdate.
using System.Collections.Generic;
using BepInEx;
using Studio;
using UnityEngine;

namespace NodesConstraints
{
    [BepInPlugin("com.joan6694.illusionplugins.nodesconstraints", "NodesConstraints", "1.0")]
    public partial class NodesConstraints : BaseUnityPlugin
    {
        private static NodesConstraints _self;
        private readonly List<Constraint> _constraints = new List<Constraint>();

        private void Awake()
        {
            _self = this;
        }

        /// <summary>Adds a constraint; null when one already links these two transforms (either direction).</summary>
        private Constraint AddConstraint(bool enabled, Transform parentTransform, Transform childTransform, bool linkPosition, Vector3 positionOffset,
            bool linkRotation, Quaternion rotationOffset, bool linkScale, Vector3 scaleOffset, string alias)
        {
            if (parentTransform == null || childTransform == null || parentTransform == childTransform) return null;
            foreach (Constraint c in _constraints)
                if ((c.parentTransform == parentTransform && c.childTransform == childTransform) || (c.parentTransform == childTransform && c.childTransform == parentTransform))
                    return null;
            var constraint = new Constraint
            {
                enabled = enabled,
                parentTransform = parentTransform,
                childTransform = childTransform,
                parent = FindGuideObject(parentTransform),
                child = FindGuideObject(childTransform),
                position = linkPosition,
                positionOffset = positionOffset,
                rotation = linkRotation,
                rotationOffset = rotationOffset,
                scale = linkScale,
                scaleOffset = scaleOffset,
                alias = alias ?? "",
            };
            constraint.transformLock = new TransformLock(constraint.child);
            _constraints.Add(constraint);
            return constraint;
        }

        private void RemoveConstraintAt(int index)
        {
            if (index < 0 || index >= _constraints.Count) return;
            _constraints[index].transformLock.Release();
            _constraints.RemoveAt(index);
        }

        private void LateUpdate()
        {
            for (int i = _constraints.Count - 1; i >= 0; i--)
            {
                Constraint c = _constraints[i];
                if (c.parentTransform == null || c.childTransform == null)
                {
                    RemoveConstraintAt(i);
                    continue;
                }
                c.transformLock.Apply(c.enabled && c.position, c.enabled && (c.rotation || c.lookAt), c.enabled && c.scale);
                if (!c.enabled) continue;
                c.Apply();
                // The child's guide object shows where the constraint put it (no undo record).
                if (c.child != null && c.child.changeAmount != null) c.child.changeAmount.FromTransform();
            }
        }

        /// <summary>The Studio guide object that moves this transform (an object's own, or one of a character's bones).</summary>
        private static GuideObject FindGuideObject(Transform t)
        {
            GuideObject guide;
            GuideObjectManager manager = GuideObjectManager.Instance;
            if (manager != null && manager.dicGuideObject.TryGetValue(t, out guide) && guide != null) return guide;
            Studio.Studio studio = Singleton<Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null) return null;
            foreach (ObjectCtrlInfo oci in studio.dicObjectCtrl.Values)
            {
                if (oci == null) continue;
                if (oci.guideObject != null && oci.guideObject.transformTarget == t) return oci.guideObject;
                OCIChar chara = oci as OCIChar;
                if (chara == null) continue;
                if (chara.listBones != null)
                    foreach (var bone in chara.listBones)
                        if (bone != null && bone.guideObject != null && bone.guideObject.transformTarget == t) return bone.guideObject;
                if (chara.listIKTarget != null)
                    foreach (var ik in chara.listIKTarget)
                        if (ik != null && ik.guideObject != null && ik.guideObject.transformTarget == t) return ik.guideObject;
            }
            return null;
        }

        internal partial class Constraint
        {
            public bool enabled = true;
            public GuideObject parent;
            public Transform parentTransform;
            public GuideObject child;
            public Transform childTransform;
            public bool position = true;
            public bool rotation = true;
            public bool scale;
            public bool lookAt;
            public bool mirrorPosition;
            public bool mirrorRotation;
            public bool mirrorScale;
            public Vector3 positionOffset = Vector3.zero;
            public Quaternion rotationOffset = Quaternion.identity;
            public Vector3 scaleOffset = Vector3.zero;
            public string alias = "";
            public TransformLock transformLock;

            /// <summary>Child follows the parent: position = parent point at the offset, rotation = parent * offset
            /// (or facing the parent with lookAt), world scale = parent scale + offset. The mirror flags are never set here.</summary>
            public void Apply()
            {
                if (position)
                {
                    childTransform.position = parentTransform.position + parentTransform.rotation * positionOffset;
                }
                if (lookAt)
                {
                    Vector3 dir = parentTransform.position - childTransform.position;
                    if (dir.sqrMagnitude > 1e-10f) childTransform.rotation = Quaternion.LookRotation(dir) * rotationOffset;
                }
                else if (rotation)
                {
                    childTransform.rotation = parentTransform.rotation * rotationOffset;
                }
                if (scale)
                {
                    Vector3 s = parentTransform.lossyScale + scaleOffset;
                    Vector3 up = childTransform.parent != null ? childTransform.parent.lossyScale : Vector3.one;
                    childTransform.localScale = new Vector3(Div(s.x, up.x), Div(s.y, up.y), Div(s.z, up.z));
                }
            }

            private static float Div(float a, float b)
            {
                return Mathf.Abs(b) < 1e-6f ? a : a / b;
            }
        }

        /// <summary>Keeps the user from dragging what a constraint drives: turns the child's guide object handles off, and back on after.</summary>
        internal partial class TransformLock
        {
            private readonly GuideObject _guide;
            private readonly bool _pos, _rot, _scale;
            private bool _locked;

            public TransformLock(GuideObject guide)
            {
                _guide = guide;
                if (guide == null) return;
                _pos = guide.enablePos;
                _rot = guide.enableRot;
                _scale = guide.enableScale;
            }

            public void Apply(bool pos, bool rot, bool scale)
            {
                if (_guide == null) return;
                _guide.enablePos = _pos && !pos;
                _guide.enableRot = _rot && !rot;
                _guide.enableScale = _scale && !scale;
                _locked = pos || rot || scale;
            }

            public void Release()
            {
                if (_guide == null || !_locked) return;
                Apply(false, false, false);
            }
        }
    }
}
