using UnityEngine;

namespace KKMCP.Mcp
{
    /// <summary>
    /// Rotation helper methods for validating and normalizing euler angles.
    /// </summary>
    internal static class RotationHelper
    {
        /// <summary>
        /// Validate that an array contains valid rotation data (at least 3 floats, no NaN/Infinity).
        /// </summary>
        public static bool ValidateRotationInput(float[] rot, out string error)
        {
            error = null;
            // Only the first three elements are checked; any extras are allowed and left
            // unchecked.
            if (rot == null || rot.Length < 3)
            {
                error = "Rotation array must have at least 3 elements.";
                return false;
            }

            for (int i = 0; i < 3; i++)
            {
                if (float.IsNaN(rot[i]) || float.IsInfinity(rot[i]))
                {
                    error = "Rotation component [" + i + "] has invalid value: " + rot[i];
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Normalize an angle to the range (-180°, 180°].
        /// </summary>
        public static float NormalizeAngle(float angle)
        {
            // C#'s % keeps the dividend's sign, e.g. -190 → -190 → 170, 540 → 180 (kept), -180 →
            // 180, 190 → -170. NaN stays NaN.
            angle %= 360f;
            if (angle > 180f) angle -= 360f;
            else if (angle <= -180f) angle += 360f;
            return angle;
        }

        /// <summary>
        /// Normalize all three components of a euler angle to (-180°, 180°].
        /// </summary>
        public static Vector3 NormalizeEuler(Vector3 euler)
        {
            // Each axis is wrapped independently, so the result is the same triple with every
            // angle wrapped into range.
            return new Vector3(
                NormalizeAngle(euler.x),
                NormalizeAngle(euler.y),
                NormalizeAngle(euler.z)
            );
        }
    }
}
