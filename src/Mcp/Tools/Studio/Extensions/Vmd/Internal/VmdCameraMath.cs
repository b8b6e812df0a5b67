using UnityEngine;
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>Plan-layer representation of a single VMD camera keyframe at a Studio frame index.</summary>
    internal struct CameraFrame
    {
        /// <summary>
        /// Already a Studio frame index, not the raw VMD frame number.
        /// </summary>
        public int Frame;
        public float Distance;
        public Vector3 TargetPosition;
        public Vector3 RotationDegrees;   // Euler degrees
        public float ViewAngle;           // Degrees
        public bool Orthographic;
    }


    /// <summary>Runtime camera state captured at one sample timestamp.</summary>
    internal struct CameraSample
    {
        public float TimeSec;
        public Vector3 OriginPosition;
        /// <summary>
        /// Rotation is kept as both Euler angles and a quaternion; update both together.
        /// </summary>
        public Vector3 OriginRotationEuler;
        public Quaternion OriginRotation;
        public float Zoom;
        public float Fov;
    }


}
