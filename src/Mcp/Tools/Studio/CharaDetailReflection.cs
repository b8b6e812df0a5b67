/*
 * Looks up Studio characters by object id and reads or writes members of arbitrary objects by name
 * through reflection, so callers need no compile-time binding to those members. GetFieldOrProp
 * reads a field first and then a property, and the typed TryGet helpers build on it, converting
 * the raw value or falling back to null or a caller default. Method calls go through TryInvoke,
 * which reports failure as false, or InvokeOrThrow, which raises an exception naming the method.
 * Both pick an overload by name and argument count and convert arguments to the parameter types.
 * The siru level helpers combine these pieces: a ChaControl method is tried first, and the siruLv
 * byte array is the fallback.
 */
using System;
using System.Linq;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Reflection helpers for reading / writing OCIChar.oiCharInfo fields that we don't want to
    /// bind directly at compile time. Also exposes the ChaControl.siruLv byte[] accessor — read
    /// defensively: we try the SetSiruFlags / GetSiruFlags method pair and fall back to direct
    /// field access.
    /// </summary>
    internal static class CharaDetailReflection
    {
        /// <summary>
        /// Covers public and non-public instance members, so the lookups below never find static
        /// members.
        /// </summary>
        public const BindingFlags AllInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Throws instead of returning null, with toolName prefixed so each calling tool's error
        /// names itself; the three messages separate an inactive Studio, an unknown id and an id
        /// that belongs to a non-character object.
        /// </summary>
        public static OCIChar FindCharacter(int objectId, string toolName)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception(toolName + ": Studio is not active.");
            ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
                throw new Exception(toolName + ": objectId " + objectId + " not found.");
            OCIChar c = oci as OCIChar;
            if (c == null) throw new Exception(toolName + ": objectId " + objectId + " is not an OCIChar.");
            return c;
        }

        // Returns the raw object for `name` whether it's a FieldInfo or PropertyInfo on obj's
        // runtime type. Swallows any reflection mismatch and returns null.
        public static object GetFieldOrProp(object obj, string name)
        {
            if (obj == null) return null;
            try
            {
                Type t = obj.GetType();
                // The field is checked first, so a name matching both a field and a property
                // returns the field; any exception while resolving or reading is swallowed and
                // yields null, the same as a missing member.
                FieldInfo fi = t.GetField(name, AllInstance);
                if (fi != null) return fi.GetValue(obj);
                PropertyInfo pi = t.GetProperty(name, AllInstance);
                if (pi != null && pi.CanRead) return pi.GetValue(obj, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries a writable property before a field of the same name. No type conversion happens,
        /// so a value of the wrong type makes SetValue throw, which is caught and reported as false
        /// just like a missing member.
        /// </summary>
        public static bool SetPropertyFirst(object obj, string name, object value)
        {
            if (obj == null) return false;
            try
            {
                Type t = obj.GetType();
                PropertyInfo pi = t.GetProperty(name, AllInstance);
                if (pi != null && pi.CanWrite)
                {
                    pi.SetValue(obj, value, null);
                    return true;
                }
                FieldInfo fi = t.GetField(name, AllInstance);
                if (fi != null)
                {
                    fi.SetValue(obj, value);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same as SetPropertyFirst with the order swapped: a field wins over a property of the
        /// same name.
        /// </summary>
        public static bool SetFieldFirst(object obj, string name, object value)
        {
            if (obj == null) return false;
            try
            {
                Type t = obj.GetType();
                FieldInfo fi = t.GetField(name, AllInstance);
                if (fi != null) { fi.SetValue(obj, value); return true; }
                PropertyInfo pi = t.GetProperty(name, AllInstance);
                if (pi != null && pi.CanWrite) { pi.SetValue(obj, value, null); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns null when the member is missing or unreadable. A float comes back as is and a
        /// double is narrowed; anything else goes through Convert.ToSingle, so an int 3 gives 3f
        /// while a non-convertible value such as a struct gives null.
        /// </summary>
        public static float? TryGetFloat(object obj, string name)
        {
            object raw = GetFieldOrProp(obj, name);
            if (raw == null) return null;
            if (raw is float) return (float)raw;
            if (raw is double) return (float)(double)raw;
            try { return Convert.ToSingle(raw); } catch { return null; }
        }

        /// <summary>
        /// Only a real bool counts; an int 1 or the string "true" gives null, not true.
        /// </summary>
        public static bool? TryGetBool(object obj, string name)
        {
            object raw = GetFieldOrProp(obj, name);
            if (raw is bool) return (bool)raw;
            return null;
        }

        /// <summary>
        /// Missing members and values outside 0..255 both give fallback: an int 7 becomes 7, while
        /// 300 or -1 makes Convert.ToByte throw and returns fallback.
        /// </summary>
        public static byte TryGetByte(object obj, string name, byte fallback)
        {
            object raw = GetFieldOrProp(obj, name);
            if (raw == null) return fallback;
            if (raw is byte) return (byte)raw;
            try { return Convert.ToByte(raw); } catch { return fallback; }
        }

        // Invoke a method by name with the best-effort args. Returns true when invoked.
        // Args are converted to the target's parameter type where needed.
        public static bool TryInvoke(object obj, string methodName, params object[] args)
        {
            if (obj == null) return false;
            int argCount = args != null ? args.Length : 0;
            try
            {
                Type t = obj.GetType();
                // Candidates are all instance methods with this exact name. The first one, in the
                // order reflection lists them, whose parameter count matches and whose arguments
                // all convert is the one invoked.
                MethodInfo[] ms = t.GetMethods(AllInstance).Where(m => m.Name == methodName).ToArray();
                foreach (MethodInfo m in ms)
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != argCount) continue;
                    object[] converted = new object[ps.Length];
                    bool ok = true;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        // A null argument is passed through without checking it against the
                        // parameter type.
                        if (args[i] == null) { converted[i] = null; continue; }
                        Type pt = ps[i].ParameterType;
                        if (pt.IsInstanceOfType(args[i])) { converted[i] = args[i]; continue; }
                        try
                        {
                            // Enums are converted through their underlying type: an int 2 for a
                            // byte-backed enum parameter becomes (byte)2 and then the enum value
                            // 2, which Convert.ChangeType alone would not produce.
                            if (pt.IsEnum)
                            {
                                Type u = Enum.GetUnderlyingType(pt);
                                object numeric = Convert.ChangeType(args[i], u);
                                converted[i] = Enum.ToObject(pt, numeric);
                            }
                            else
                            {
                                converted[i] = Convert.ChangeType(args[i], pt);
                            }
                        }
                        catch { ok = false; break; }
                    }
                    // A failed conversion only rules out this overload; the loop moves on to the
                    // next one with the same name.
                    if (!ok) continue;
                    // An exception from the invoked method itself lands in the outer catch and
                    // gives false, without trying further overloads.
                    m.Invoke(obj, converted);
                    return true;
                }
                // Fallback: no-arg method even when caller passed args.
                if (argCount == 0) return false;
                // Reached only when args were given, because with no args a parameterless overload
                // would already have matched above. The args are dropped and a parameterless
                // overload is called; this is how SetSiruLevel's UpdateSiru(true) still reaches an
                // UpdateSiru that takes no parameters.
                foreach (MethodInfo m in ms)
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 0) continue;
                    m.Invoke(obj, null);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // Throw-on-failure variant of TryInvoke — used by tools where a silent no-op would be
        // a worse user experience than an explicit error. Picks an overload by matching name
        // + parameter count; converts across arg types so an enum-typed parameter accepts
        // the int argument our handler hands it.
        public static void InvokeOrThrow(object obj, string methodName, params object[] args)
        {
            // Unlike TryInvoke there is no parameterless fallback: an overload must match the
            // argument count exactly, or the final exception reports the count.
            if (obj == null) throw new Exception(methodName + ": target is null.");
            int argCount = args != null ? args.Length : 0;
            MethodInfo[] ms = obj.GetType().GetMethods(AllInstance).Where(m => m.Name == methodName).ToArray();
            foreach (MethodInfo m in ms)
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != argCount) continue;
                object[] converted = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (args[i] == null) { converted[i] = null; continue; }
                    Type pt = ps[i].ParameterType;
                    if (pt.IsInstanceOfType(args[i])) { converted[i] = args[i]; continue; }
                    try
                    {
                        if (pt.IsEnum)
                        {
                            Type u = Enum.GetUnderlyingType(pt);
                            converted[i] = Enum.ToObject(pt, Convert.ChangeType(args[i], u));
                        }
                        else
                        {
                            converted[i] = Convert.ChangeType(args[i], pt);
                        }
                    }
                    catch { ok = false; break; }
                }
                // As in TryInvoke, a conversion failure just skips this overload.
                if (!ok) continue;
                // Errors raised inside the target arrive wrapped in TargetInvocationException.
                // They are rethrown with the method name and the inner exception's type and
                // message, and the inner exception is kept as InnerException; other exceptions
                // from Invoke propagate unchanged.
                try { m.Invoke(obj, converted); }
                catch (TargetInvocationException e)
                {
                    Exception inner = e.InnerException ?? e;
                    throw new Exception(methodName + " threw " + inner.GetType().Name + ": " + inner.Message, inner);
                }
                return;
            }
            throw new Exception(methodName + ": no overload accepting " + argCount + " arg(s) was found.");
        }

        // Per-slot lookup for ChaControl.siruLv. Tries the SetSiruFlags / GetSiruFlags method
        // pair first, then falls back to direct siruLv[] writes + an UpdateSiru call.
        public static int GetSiruLevel(ChaControl chaCtrl, int index)
        {
            // Returns 0 for a null ChaControl, an unreadable level or any caught failure, so these
            // cases look the same as a stored level of 0.
            if (chaCtrl == null) return 0;
            try
            {
                MethodInfo getter = chaCtrl.GetType().GetMethod("GetSiruFlags", BindingFlags.Public | BindingFlags.Instance);
                if (getter != null)
                {
                    // index is cast straight to ChaFileDefine.SiruParts with no range check on
                    // this path. A byte result is returned as is, and any other non-null result
                    // goes through Convert.ToInt32.
                    object v = getter.Invoke(chaCtrl, new object[] { (ChaFileDefine.SiruParts)index });
                    if (v is byte) return (byte)v;
                    if (v != null) return Convert.ToInt32(v);
                }
                // Used only when GetSiruFlags is absent or returns null; an out-of-range index
                // gives 0 here.
                byte[] arr = GetFieldOrProp(chaCtrl, "siruLv") as byte[];
                if (arr != null && index >= 0 && index < arr.Length) return arr[index];
            }
            catch { }
            return 0;
        }

        public static void SetSiruLevel(ChaControl chaCtrl, int index, int level)
        {
            if (chaCtrl == null) return;
            try
            {
                // The level is forced into 0..2 before either path runs: 5 becomes 2 and -1
                // becomes 0.
                level = Mathf.Clamp(level, 0, 2);
                MethodInfo setter = chaCtrl.GetType().GetMethod("SetSiruFlags", BindingFlags.Public | BindingFlags.Instance);
                if (setter != null)
                {
                    // When SetSiruFlags exists it is the only write, and the array fallback and
                    // UpdateSiru are skipped.
                    setter.Invoke(chaCtrl, new object[] { (ChaFileDefine.SiruParts)index, (byte)level });
                    return;
                }
                // Fallback: write the array directly and call UpdateSiru if it exists.
                byte[] arr = GetFieldOrProp(chaCtrl, "siruLv") as byte[];
                if (arr != null && index >= 0 && index < arr.Length)
                {
                    // Writes into the array that GetFieldOrProp returned. A missing array or an
                    // out-of-range index leaves everything untouched and also skips UpdateSiru.
                    arr[index] = (byte)level;
                    // The result of TryInvoke is ignored, so a missing UpdateSiru leaves the array
                    // written with no refresh call.
                    TryInvoke(chaCtrl, "UpdateSiru", true);
                }
            }
            catch { }
        }
    }
}
