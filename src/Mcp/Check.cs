/*
 * Small static validators that take a tool name and a field name, return quietly when the value
 * passes, and throw an Exception whose message starts with "tool: field" when it fails. Most of
 * them treat a null value as an omitted optional field and accept it; NonEmpty is the one that
 * rejects null outright. Float bounds and values are printed with the invariant culture through F,
 * so messages look the same whatever the host locale.
 */
using System;
using System.Globalization;

namespace KKMCP.Mcp
{
    /// <summary>
    /// Small range/shape validators used by Dto.Validate methods. All throw with a
    /// message prefixed by the caller-supplied tool name so the client sees e.g.
    /// "accessories_list: type must be in [0, 125], got 999."
    /// </summary>
    internal static class Check
    {
        /// <summary>
        /// Both bounds are inclusive. For example, with min 0, max 125 and value 999 the check
        /// throws "...must be in [0, 125], got 999."
        /// </summary>
        public static void InRange(string tool, string field, float? value, float min, float max)
        {
            // A null value means the field was omitted, so there is nothing to check here.
            if (value == null) return;
            float v = value.Value;
            // NaN never compares in range; reject explicitly.
            if (float.IsNaN(v) || v < min || v > max)
                throw new Exception(tool + ": " + field + " must be in [" + F(min) + ", " + F(max)
                    + "], got " + F(v) + ".");
        }

        /// <summary>
        /// The int is not nullable, so a value is always checked. For example, value 0 with min 1
        /// throws "must be &gt;= 1, got 0."
        /// </summary>
        public static void Min(string tool, string field, int value, int min)
        {
            if (value < min)
                throw new Exception(tool + ": " + field + " must be >= " + min + ", got " + value + ".");
        }

        public static void AtLeast(string tool, string field, float? value, float min)
        {
            if (value == null) return;
            float v = value.Value;
            // NaN must be tested on its own because "NaN < min" is false and would let it through.
            if (float.IsNaN(v) || v < min)
                throw new Exception(tool + ": " + field + " must be >= " + F(min) + ", got " + F(v) + ".");
        }

        public static void NonEmpty(string tool, string field, string value)
        {
            // Null and "" are rejected, but a string of only spaces passes.
            if (string.IsNullOrEmpty(value))
                throw new Exception(tool + ": " + field + " is required and must be non-empty.");
        }

        public static void OneOf(string tool, string field, string value, params string[] allowed)
        {
            // An empty value counts as absent. Matching is ordinal and ignores case, so "RGB" is
            // accepted when "rgb" is in the list.
            if (string.IsNullOrEmpty(value)) return;
            for (int i = 0; i < allowed.Length; i++)
                if (string.Equals(value, allowed[i], System.StringComparison.OrdinalIgnoreCase))
                    return;
            throw new System.Exception(tool + ": " + field + " must be one of ["
                + string.Join(", ", allowed) + "], got '" + value + "'.");
        }

        /// <summary>Check exact array length and that every element is finite.</summary>
        public static void Vector(string tool, string field, float[] value, int length)
        {
            if (value == null) return;
            // The length must match exactly. For example, with length 3 a four-element array
            // throws "got 4."
            if (value.Length != length)
                throw new Exception(tool + ": " + field + " must have exactly " + length
                    + " numbers, got " + value.Length + ".");
            // The failing index is named, so [1, NaN, 0] reports "field[1]".
            for (int i = 0; i < value.Length; i++)
                if (float.IsNaN(value[i]) || float.IsInfinity(value[i]))
                    throw new Exception(tool + ": " + field + "[" + i + "] must be a finite number.");
        }

        /// <summary>Check 3 (RGB) or 4 (RGBA) float array; any finite range.</summary>
        public static void Color(string tool, string field, float[] value)
        {
            if (value == null) return;
            // Only the element count and finiteness are checked; component values are not limited
            // to any range.
            if (value.Length != 3 && value.Length != 4)
                throw new Exception(tool + ": " + field + " must have 3 (RGB) or 4 (RGBA) numbers, got "
                    + value.Length + ".");
            for (int i = 0; i < value.Length; i++)
                if (float.IsNaN(value[i]) || float.IsInfinity(value[i]))
                    throw new Exception(tool + ": " + field + "[" + i + "] must be a finite number.");
        }

        /// <summary>
        /// The invariant culture prints 0.5 as "0.5" rather than "0,5".
        /// </summary>
        private static string F(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
