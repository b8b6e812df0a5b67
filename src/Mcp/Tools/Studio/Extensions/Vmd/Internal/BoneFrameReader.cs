/*
 * Plain value types for decoded keyframes: bone frames carry a name, frame number, position and
 * rotation, and morph frames carry a name, frame number and weight.
 */
namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>One decoded bone keyframe.</summary>
    internal struct BoneFrame
    {
        public string Name;
        public int Frame;
        public UnityEngine.Vector3 Position;
        public UnityEngine.Quaternion Rotation;
    }


    /// <summary>One decoded morph keyframe.</summary>
    internal struct MorphFrame
    {
        public string Name;
        public int Frame;
        public float Weight;
    }
}
