using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>One blendshape channel written by a bone morph target.</summary>
    internal struct MorphBlendChannel
    {
        public string RendererName;
        public string BlendShapeName;
        public float RangeMin;
        public float RangeMax;
    }


    /// <summary>
    /// One MMD bone-morph target: rotation/position/scale values applied to a KK bone.
    /// </summary>
    internal struct BoneMorphTarget
    {
        public string MmddBoneId;
        public string KkBoneName;

        // Rotation contribution (Euler degrees).
        public bool HasRotation;
        public Vector3 RotationEuler;

        // Position delta.
        public bool HasPosition;
        public Vector3 PositionOffset;

        // Scale target.
        public bool HasScale;
        /// <summary>
        /// Absolute target, unlike the additive position delta above.
        /// </summary>
        public Vector3 ScaleTarget;
    }


    /// <summary>Legacy MMD morph channel grouping.</summary>
    internal enum LegacyMorphChannel
    {
        Eye,
        Mouth,
        Eyebrow,
    }


}
