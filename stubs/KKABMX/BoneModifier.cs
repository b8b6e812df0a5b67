// Stand-in for KKABMX's KKABMX.Core.BoneModifier: the modifier of one named bone, and its baseline.
using UnityEngine;

namespace KKABMX.Core
{
    public partial class BoneModifier
    {
        private readonly BoneModifierData _data = new BoneModifierData();

        // Baseline: the bone's own local transform, which the modifier is applied on top of.
        internal Transform _bone;
        internal bool _hasBaseline;
        internal Vector3 _basePosition, _baseScale, _appliedPosition, _appliedScale;
        internal Quaternion _baseRotation, _appliedRotation;

        public BoneModifier(string boneName) { BoneName = boneName; }

        public string BoneName { get; private set; }

        /// <summary>The modifier data for an outfit (coordinate); this stand-in keeps one for every outfit.</summary>
        public BoneModifierData GetModifier(int coordinate) { return _data; }

        public void Reset() { _data.Reset(); }

        internal bool BoneStillAsApplied()
        {
            return Same(_bone.localPosition, _appliedPosition) && Same(_bone.localScale, _appliedScale)
                && Same(_bone.localRotation, _appliedRotation);
        }

        internal void CaptureBaseline()
        {
            _basePosition = _bone.localPosition;
            _baseRotation = _bone.localRotation;
            _baseScale = _bone.localScale;
            _hasBaseline = true;
        }

        internal void Apply()
        {
            _appliedPosition = Vector3.Scale(_basePosition, _data.LengthModifier) + _data.PositionModifier;
            _appliedRotation = _baseRotation * Quaternion.Euler(_data.RotationModifier);
            _appliedScale = Vector3.Scale(_baseScale, _data.ScaleModifier);
            _bone.localPosition = _appliedPosition;
            _bone.localRotation = _appliedRotation;
            _bone.localScale = _appliedScale;
        }

        internal void RestoreBaseline()
        {
            _bone.localPosition = _basePosition;
            _bone.localRotation = _baseRotation;
            _bone.localScale = _baseScale;
        }

        private static bool Same(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }

        private static bool Same(Quaternion a, Quaternion b)
        {
            return Mathf.Abs(a.x - b.x) < 1e-5f && Mathf.Abs(a.y - b.y) < 1e-5f
                && Mathf.Abs(a.z - b.z) < 1e-5f && Mathf.Abs(a.w - b.w) < 1e-5f;
        }
    }
}
