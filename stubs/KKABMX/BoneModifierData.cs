// Stand-in for KKABMX's KKABMX.Core.BoneModifierData: one bone's scale, length, position and rotation modifiers.
using UnityEngine;

namespace KKABMX.Core
{
    public partial class BoneModifierData
    {
        /// <summary>Multiplies the bone's local scale.</summary>
        public Vector3 ScaleModifier = Vector3.one;
        /// <summary>Multiplies the bone's local position (its offset from the parent bone).</summary>
        public Vector3 LengthModifier = Vector3.one;
        /// <summary>Added to the bone's local position.</summary>
        public Vector3 PositionModifier = Vector3.zero;
        /// <summary>Euler degrees applied after the bone's local rotation.</summary>
        public Vector3 RotationModifier = Vector3.zero;

        public void Reset()
        {
            ScaleModifier = Vector3.one;
            LengthModifier = Vector3.one;
            PositionModifier = Vector3.zero;
            RotationModifier = Vector3.zero;
        }
    }
}
