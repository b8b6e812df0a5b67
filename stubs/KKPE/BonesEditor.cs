// Stand-in for KKPE's HSPE.AMModules.BonesEditor: the bone target and the per-bone overrides (dirty bones).
using System.Collections.Generic;
using UnityEngine;

namespace HSPE.AMModules
{
    public partial class BonesEditor
    {
        /// <summary>A bone's override; unset parts keep the bone's own value.</summary>
        public partial class TransformData
        {
            public Vector3 originalPosition;
            public Quaternion originalRotation = Quaternion.identity;
            public Vector3 originalScale = Vector3.one;
            private Vector3? _position;
            private Quaternion? _rotation;
            private Vector3? _scale;

            public Vector3 position { get { return _position ?? originalPosition; } set { _position = value; } }
            public Quaternion rotation { get { return _rotation ?? originalRotation; } set { _rotation = value; } }
            public Vector3 scale { get { return _scale ?? originalScale; } set { _scale = value; } }

            internal void ApplyTo(Transform t)
            {
                if (_position.HasValue) t.localPosition = _position.Value;
                if (_rotation.HasValue) t.localRotation = _rotation.Value;
                if (_scale.HasValue) t.localScale = _scale.Value;
            }

            internal void RestoreOriginal(Transform t)
            {
                if (_position.HasValue) t.localPosition = originalPosition;
                if (_rotation.HasValue) t.localRotation = originalRotation;
                if (_scale.HasValue) t.localScale = originalScale;
            }
        }

        public Transform _boneTarget;
        public readonly Dictionary<GameObject, TransformData> _dirtyBones = new Dictionary<GameObject, TransformData>();

        public void ChangeBoneTarget(Transform bone) { _boneTarget = bone; }

        /// <summary>Drops the bone's override, putting the bone back to its original transform, if it has one.</summary>
        public void SetBoneNotDirtyIf(GameObject bone)
        {
            TransformData data;
            if (bone == null || !_dirtyBones.TryGetValue(bone, out data)) return;
            data.RestoreOriginal(bone.transform);
            _dirtyBones.Remove(bone);
        }

        internal void ApplyDirtyBones()
        {
            List<KeyValuePair<GameObject, TransformData>> live = null;
            foreach (var pair in _dirtyBones)
            {
                if (pair.Key == null) { live = new List<KeyValuePair<GameObject, TransformData>>(); continue; }
                pair.Value.ApplyTo(pair.Key.transform);
            }
            if (live == null) return;
            // A bone was destroyed (character rebuilt): keep only the live entries.
            foreach (var pair in _dirtyBones) if (pair.Key != null) live.Add(pair);
            _dirtyBones.Clear();
            foreach (var pair in live) _dirtyBones.Add(pair.Key, pair.Value);
        }
    }
}
