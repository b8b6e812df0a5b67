using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>One eye keyframe (time in seconds and value).</summary>
    internal struct EyeKeyframe
    {
        public float TimeSec;
        public float Value;
    }


    /// <summary>One sampled KK snapshot at a specific output time.</summary>
    internal struct KkSample
    {
        /// <summary>
        /// Seconds on the output timeline, not a source frame index.
        /// </summary>
        public float TimeSec;
        public Quaternion Rotation;
        public Vector3 PositionOffset;
    }


}
