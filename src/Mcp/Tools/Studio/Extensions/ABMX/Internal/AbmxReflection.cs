/*
 * Finds the KKABMX bone-modifier types at runtime by scanning the loaded assemblies, then reads
 * and writes their members only through reflection, with no compile-time reference to the mod.
 * Type lookup runs once, lazily, behind Available. The other helpers read the cached Type fields
 * directly and return null or false when those are unset, so callers check Available or
 * EnsureAvailableOrThrow first. The usual path is FindCharacter, GetBoneController, FindModifier
 * or GetOrAddModifier, GetCurrentModifierData, then Get/SetVector3 and TryInvoke. Most lookups try
 * several names or signatures in a fixed order and report failure as null or false instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.ABMX.Internal
{
    /// <summary>
    /// Reflection helpers for ABMX (bone modifier mod). Resolves KKABMX.Core.* types
    /// by iterating the AppDomain's loaded assemblies.
    /// </summary>
    internal static class AbmxReflection
    {
        /// <summary>
        /// Includes non-public members, so private fields, properties and methods of the mod's
        /// types are found as well as public ones; static members are excluded.
        /// </summary>
        public const BindingFlags AllInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// _resolved marks that the one-time scan has run, whether or not it found anything;
        /// _available holds the outcome, so a failed scan is cached and not retried.
        /// </summary>
        private static bool _resolved;
        private static bool _available;

        /// <summary>
        /// Cached results of the assembly scan; each stays null if no loaded assembly defines that
        /// type. The helpers below read these directly and do not start the scan themselves.
        /// </summary>
        public static System.Type BoneControllerType;
        public static System.Type BoneModifierType;
        public static System.Type BoneModifierDataType;

        /// <summary>
        /// Reading this starts the scan the first time. Only BoneControllerType decides
        /// availability, so the two modifier types may still be null when this is true.
        /// </summary>
        public static bool Available
        {
            get
            {
                EnsureResolved();
                return _available;
            }
        }

        /// <summary>
        /// Throws with the tool name in the message when the mod is not found; both tool
        /// constructors call this, so a tool object cannot be built without the mod.
        /// </summary>
        public static void EnsureAvailableOrThrow(string toolName)
        {
            if (!Available)
            {
                throw new Exception("KKABMX not loaded — " + toolName + " unavailable.");
            }
        }

        private static void EnsureResolved()
        {
            // Fast path once the scan is done. The second check inside the lock stops a thread
            // that also passed this check from scanning again after another thread finished.
            if (_resolved)
            {
                return;
            }

            lock (_gate)
            {
                if (_resolved)
                {
                    return;
                }
                try
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    // Every assembly is visited, but the null checks keep the first assembly that
                    // defines each type, so a later definition with the same name is ignored.
                    foreach (Assembly asm in assemblies)
                    {
                        if (BoneControllerType == null)
                        {
                            BoneControllerType = asm.GetType("KKABMX.Core.BoneController");
                        }
                        if (BoneModifierType == null)
                        {
                            BoneModifierType = asm.GetType("KKABMX.Core.BoneModifier");
                        }
                        if (BoneModifierDataType == null)
                        {
                            BoneModifierDataType = asm.GetType("KKABMX.Core.BoneModifierData");
                        }
                    }
                    _available = BoneControllerType != null;
                }
                catch
                {
                    // Any exception during the scan marks the mod unavailable; types already found
                    // stay cached, but Available reports false.
                    _available = false;
                }
                // Set whether the scan succeeded or not, so a mod assembly loaded after the first
                // check is never picked up.
                _resolved = true;
            }
        }

        /// <summary>
        /// Looks the id up in the Studio scene's object dictionary and throws a separate message,
        /// prefixed with toolName, for each failure: Studio inactive, unknown id, or an object that
        /// is not a character.
        /// </summary>
        public static OCIChar FindCharacter(int objectId, string toolName)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                throw new Exception(toolName + ": Studio is not active.");
            }
            ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
            {
                throw new Exception(toolName + ": objectId " + objectId + " not found.");
            }
            OCIChar ociChar = oci as OCIChar;
            if (ociChar == null)
            {
                throw new Exception(toolName + ": objectId " + objectId + " is not an OCIChar.");
            }
            return ociChar;
        }

        /// <summary>
        /// Returns the controller component on the character's GameObject, or null when the
        /// character, its charInfo, the GameObject or the resolved controller type is missing, or
        /// the component is not attached.
        /// </summary>
        public static Component GetBoneController(OCIChar ociChar)
        {
            if (ociChar == null || ociChar.charInfo == null)
            {
                return null;
            }
            GameObject go = ociChar.charInfo.gameObject;
            if (go == null || BoneControllerType == null)
            {
                return null;
            }
            return go.GetComponent(BoneControllerType);
        }

        // Returns the `Modifiers` collection on a BoneController, falling back to `ModifierList`.
        public static IList GetModifiers(object controller)
        {
            if (controller == null || BoneControllerType == null)
            {
                return null;
            }
            // Both names are looked up with AllInstance, so a non-public property also matches.
            // The result is null if neither exists or the value is not an IList; an array would
            // pass because arrays implement IList.
            PropertyInfo p = BoneControllerType.GetProperty("Modifiers", AllInstance)
                          ?? BoneControllerType.GetProperty("ModifierList", AllInstance);
            if (p == null)
            {
                return null;
            }
            return p.GetValue(controller, null) as IList;
        }

        public static string GetBoneName(object modifier)
        {
            if (modifier == null)
            {
                return null;
            }
            // A property named BoneName takes precedence over a field of the same name; a
            // non-string value comes back as null through the as cast.
            PropertyInfo p = modifier.GetType().GetProperty("BoneName", AllInstance);
            if (p != null)
            {
                return p.GetValue(modifier, null) as string;
            }
            FieldInfo f = modifier.GetType().GetField("BoneName", AllInstance);
            return f != null ? f.GetValue(modifier) as string : null;
        }

        // Returns the data object that holds the modifier vectors. Tries GetModifier(int/enum),
        // then CoordinateModifiers[0], then the ModifierData / _data field.
        public static object GetCurrentModifierData(object modifier)
        {
            if (modifier == null)
            {
                return null;
            }
            System.Type t = modifier.GetType();
            // An exception at any step, including inside the invoked GetModifier, skips the
            // remaining fallbacks and yields null.
            try
            {
                // Only the first GetModifier overload with a single int or enum parameter is used,
                // and it is called with 0. Its result is returned as is, so a null from it ends
                // the search without trying the later fallbacks.
                MethodInfo[] methods = t.GetMethods(AllInstance);
                foreach (MethodInfo m in methods)
                {
                    if (m.Name != "GetModifier")
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1)
                    {
                        continue;
                    }
                    if (ps[0].ParameterType == typeof(int) || ps[0].ParameterType.IsEnum)
                    {
                        return m.Invoke(modifier, new object[] { 0 });
                    }
                }

                // Reached only when no matching GetModifier exists. The property must yield a
                // non-empty array, and its first element is returned.
                PropertyInfo coordProp = t.GetProperty("CoordinateModifiers", AllInstance);
                if (coordProp != null)
                {
                    Array arr = coordProp.GetValue(modifier, null) as Array;
                    if (arr != null && arr.Length > 0)
                    {
                        return arr.GetValue(0);
                    }
                }

                FieldInfo f = t.GetField("ModifierData", AllInstance) ?? t.GetField("_data", AllInstance);
                if (f != null)
                {
                    return f.GetValue(modifier);
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        /// <summary>
        /// Returns the first modifier whose bone name matches, ignoring case. It returns null when
        /// the list is unavailable, the name is null or empty, or nothing matches.
        /// </summary>
        public static object FindModifier(object controller, string boneName)
        {
            IList existing = GetModifiers(controller);
            if (existing == null || string.IsNullOrEmpty(boneName))
            {
                return null;
            }
            foreach (object m in existing)
            {
                if (string.Equals(GetBoneName(m), boneName, StringComparison.OrdinalIgnoreCase))
                {
                    return m;
                }
            }
            return null;
        }

        public static object GetOrAddModifier(object controller, string boneName)
        {
            if (controller == null || string.IsNullOrEmpty(boneName))
            {
                return null;
            }
            // An existing modifier is returned unchanged, so a second call for the same bone, in
            // any letter case, does not create another one.
            object existing = FindModifier(controller, boneName);
            if (existing != null)
            {
                return existing;
            }

            // Try controller.GetModifier(string).
            try
            {
                // Only the first GetModifier(string) overload is tried. A non-null result is
                // returned; a null result or an exception moves on to the constructor path.
                MethodInfo[] methods = BoneControllerType.GetMethods(AllInstance);
                foreach (MethodInfo m in methods)
                {
                    if (m.Name != "GetModifier")
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(string))
                    {
                        continue;
                    }
                    object created = m.Invoke(controller, new object[] { boneName });
                    if (created != null)
                    {
                        return created;
                    }
                    break;
                }
            }
            catch
            {
                // Fall through to constructor path.
            }

            try
            {
                // Try ctor(string) first, then (string, 0).
                if (BoneModifierType == null)
                {
                    return null;
                }
                object fresh = null;
                // The single-argument constructor is tried first. If it throws, including when no
                // such constructor exists, the (name, 0) form is tried. If that also fails, the
                // method returns null.
                try
                {
                    fresh = Activator.CreateInstance(BoneModifierType, new object[] { boneName });
                }
                catch
                {
                    try
                    {
                        fresh = Activator.CreateInstance(BoneModifierType, new object[] { boneName, 0 });
                    }
                    catch
                    {
                        fresh = null;
                    }
                }
                if (fresh == null)
                {
                    return null;
                }
                // Attaches the new modifier through the first AddModifier whose single parameter
                // accepts the modifier type. If no such method exists, the new object is returned
                // without being added to the controller, so FindModifier will not see it later.
                MethodInfo[] methods = BoneControllerType.GetMethods(AllInstance);
                foreach (MethodInfo m in methods)
                {
                    if (m.Name != "AddModifier")
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || !ps[0].ParameterType.IsAssignableFrom(BoneModifierType))
                    {
                        continue;
                    }
                    m.Invoke(controller, new object[] { fresh });
                    return fresh;
                }
                return fresh;
            }
            catch
            {
                // An exception from the AddModifier lookup or call turns the whole result into
                // null, even though an instance was already built.
                return null;
            }
        }

        /// <summary>
        /// A field takes precedence over a property of the same name, and either must be exactly
        /// Vector3. On a mismatch or an exception the result is null, not a default vector.
        /// </summary>
        public static Vector3? GetVector3(object data, string fieldName)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                System.Type t = data.GetType();
                FieldInfo f = t.GetField(fieldName, AllInstance);
                if (f != null && f.FieldType == typeof(Vector3))
                {
                    return (Vector3)f.GetValue(data);
                }
                PropertyInfo p = t.GetProperty(fieldName, AllInstance);
                if (p != null && p.PropertyType == typeof(Vector3) && p.CanRead)
                {
                    return (Vector3)p.GetValue(data, null);
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        /// <summary>
        /// Writes to a Vector3 field or, failing that, to a writable Vector3 property. It returns
        /// true only when a write happened; a null name, a type mismatch or an exception gives
        /// false.
        /// </summary>
        public static bool SetVector3(object data, string fieldName, Vector3 value)
        {
            if (data == null)
            {
                return false;
            }
            try
            {
                System.Type t = data.GetType();
                FieldInfo f = t.GetField(fieldName, AllInstance);
                if (f != null && f.FieldType == typeof(Vector3))
                {
                    f.SetValue(data, value);
                    return true;
                }
                PropertyInfo p = t.GetProperty(fieldName, AllInstance);
                if (p != null && p.CanWrite && p.PropertyType == typeof(Vector3))
                {
                    p.SetValue(data, value, null);
                    return true;
                }
            }
            catch
            {
                // fall through
            }
            return false;
        }

        /// <summary>
        /// Calls a parameterless instance method by name if one exists and ignores every failure.
        /// If the name is overloaded, GetMethod throws an ambiguity exception, which is swallowed,
        /// so nothing is called.
        /// </summary>
        public static void TryInvoke(object obj, string methodName)
        {
            if (obj == null)
            {
                return;
            }
            try
            {
                System.Type t = obj.GetType();
                MethodInfo m = t.GetMethod(methodName, AllInstance);
                if (m != null && m.GetParameters().Length == 0)
                {
                    m.Invoke(obj, null);
                }
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>
        /// Lock object for the one-time scan in EnsureResolved. As a static field initializer, it
        /// is set before the field is first read.
        /// </summary>
        private static readonly object _gate = new object();
    }
}
