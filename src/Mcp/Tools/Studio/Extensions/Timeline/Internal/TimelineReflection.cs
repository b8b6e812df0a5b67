/*
 * Finds the Timeline plugin's types by full name in any loaded assembly and caches their
 * properties, methods, fields and the Keyframe constructor in public static fields; any member
 * that is not found stays null. EnsureInit runs once under a lock, and only reading Available or
 * TimelineInstance triggers it. The cached fields therefore stay null until one of those two has
 * been read, and code such as InterpolableLookup and the Get* helpers reads the fields directly.
 * SerialiseValue and DeserialiseValue convert interpolable values to and from JSON-friendly forms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Reflection helpers for the Timeline plugin.
    /// </summary>
    internal static class TimelineReflection
    {
        /// <summary>
        /// Set before discovery starts, so a failed or partial discovery is never retried.
        /// </summary>
        private static bool      _initialised;
        private static readonly object _gate = new object();

        public static Type TimelineType;
        public static Type InterpolableType;
        public static Type KeyframeType;
        public static Type InterpolableModelType;

        public static PropertyInfo PlaybackTime;
        public static PropertyInfo Duration;
        public static PropertyInfo IsPlaying;
        public static PropertyInfo InterfaceVisible;

        /// <summary>
        /// Members looked up with pub are static and are invoked with a null target. The ones named
        /// *Instance were looked up as instance members and need the object from TimelineInstance
        /// as their target.
        /// </summary>
        public static MethodInfo Play, Pause, Stop, Seek, NextFrame, PreviousFrame;
        public static MethodInfo AddKeyframeNoArg, AddKeyframeCapture;
        public static MethodInfo DeleteSelectedKeyframes;
        public static MethodInfo GetAllInterpolables, GetAllKeyframes;
        public static MethodInfo UpdateDurationInstance, UpdateGridInstance, UpdateInterpolablesViewInstance;
        public static FieldInfo  DurationField, InterpolablesField, InterpolableModelsListField;
        public static FieldInfo  SelectedOciField, SelectedGuideObjectField, AllGuideObjectsField;
        public static FieldInfo  PlaybackTimeField;
        public static MethodInfo AddInterpolableInstance, RemoveInterpolableInstance;
        public static FieldInfo  ModelOwnerField, ModelIdField, ModelNameField;

        public static FieldInfo  InterpOci, InterpKeyframes, InterpEnabled, InterpColor;
        public static FieldInfo  InterpAlias, InterpOwner, InterpId, InterpParameter;
        public static PropertyInfo InterpName;
        public static MethodInfo InterpGetValue;

        public static System.Reflection.ConstructorInfo KeyframeCtor;
        public static FieldInfo KfValue;
        public static FieldInfo KfCurve;
        public static FieldInfo KfParent;

        /// <summary>True when the Timeline type has been discovered.</summary>
        public static bool Available
        {
            // Only the three core types are checked here, so individual members can still be null
            // when this is true.
            get { EnsureInit(); return TimelineType != null && InterpolableType != null && KeyframeType != null; }
        }

        private static void EnsureInit()
        {
            // A fast path that skips the lock once discovery has happened. The second check inside
            // the lock stops two threads from both running discovery.
            if (_initialised) return;
            lock (_gate)
            {
                if (_initialised) return;
                _initialised = true;
                try
                {
                    TimelineType          = ResolveType("Timeline.Timeline");
                    InterpolableType      = ResolveType("Timeline.Interpolable");
                    KeyframeType          = ResolveType("Timeline.Keyframe");
                    InterpolableModelType = ResolveType("Timeline.InterpolableModel");
                    // If Timeline.Timeline itself is absent, every member stays null, even for
                    // other types that were found.
                    if (TimelineType == null) return;

                    // pub is static public, priv is instance non-public, and inst is instance of
                    // either visibility. Each lookup below must use the flag set that matches the
                    // member's real declaration, or it returns null.
                    const BindingFlags pub  = BindingFlags.Static | BindingFlags.Public;
                    const BindingFlags priv = BindingFlags.Instance | BindingFlags.NonPublic;
                    const BindingFlags inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

                    PlaybackTime = TimelineType.GetProperty("playbackTime",     pub);
                    Duration     = TimelineType.GetProperty("duration",         pub);
                    IsPlaying    = TimelineType.GetProperty("isPlaying",        pub);
                    InterfaceVisible = TimelineType.GetProperty("InterfaceVisible", pub);

                    Play          = TimelineType.GetMethod("Play",          pub, null, Type.EmptyTypes, null);
                    Pause         = TimelineType.GetMethod("Pause",         pub, null, Type.EmptyTypes, null);
                    Stop          = TimelineType.GetMethod("Stop",          pub, null, Type.EmptyTypes, null);
                    Seek          = TimelineType.GetMethod("Seek",          pub, null, new Type[] { typeof(float) }, null);
                    NextFrame     = TimelineType.GetMethod("NextFrame",     pub, null, Type.EmptyTypes, null);
                    PreviousFrame = TimelineType.GetMethod("PreviousFrame", pub, null, Type.EmptyTypes, null);

                    // AddKeyframe overloads are told apart only by parameter count, so the
                    // two-argument one is taken whatever its parameter types.
                    AddKeyframeNoArg   = FindMethodByArity(TimelineType, "AddKeyframe", 0);
                    AddKeyframeCapture = FindMethodByArity(TimelineType, "AddKeyframe", 2);
                    DeleteSelectedKeyframes = FindMethodByArity(TimelineType, "DeleteSelectedKeyframes", 0);

                    // GetAllInterpolables is looked up as a static method taking exactly one bool.
                    // InterpolableLookup invokes it with a null target and true.
                    GetAllInterpolables = TimelineType.GetMethod("GetAllInterpolables", pub, null, new Type[] { typeof(bool) }, null);
                    GetAllKeyframes     = TimelineType.GetMethod("GetAllKeyframes",     pub, null, new Type[] { typeof(bool) }, null);

                    UpdateDurationInstance         = TimelineType.GetMethod("UpdateDuration",          inst, null, Type.EmptyTypes, null);
                    UpdateGridInstance             = TimelineType.GetMethod("UpdateGrid",              inst, null, Type.EmptyTypes, null);
                    UpdateInterpolablesViewInstance = TimelineType.GetMethod("UpdateInterpolablesView", inst, null, Type.EmptyTypes, null);

                    DurationField            = TimelineType.GetField("_duration",             priv);
                    InterpolablesField       = TimelineType.GetField("_interpolables",        priv);
                    InterpolableModelsListField = TimelineType.GetField("_interpolableModelsList", priv);
                    SelectedOciField         = TimelineType.GetField("_selectedOCI",          priv);
                    SelectedGuideObjectField = TimelineType.GetField("_selectedGuideObject",  priv);
                    AllGuideObjectsField     = TimelineType.GetField("_allGuideObjects",      priv);
                    PlaybackTimeField        = TimelineType.GetField("_playbackTime",         priv);

                    // If InterpolableModelType was not found, this looks up a parameterless
                    // AddInterpolable instead.
                    AddInterpolableInstance = TimelineType.GetMethod("AddInterpolable",
                        inst, null,
                        InterpolableModelType != null ? new Type[] { InterpolableModelType } : Type.EmptyTypes, null);
                    RemoveInterpolableInstance = InterpolableType != null
                        ? TimelineType.GetMethod("RemoveInterpolable", inst, null, new Type[] { InterpolableType }, null)
                        : null;

                    if (InterpolableModelType != null)
                    {
                        ModelOwnerField = InterpolableModelType.GetField("owner", BindingFlags.Public | BindingFlags.Instance);
                        ModelIdField    = InterpolableModelType.GetField("id",    BindingFlags.Public | BindingFlags.Instance);
                        ModelNameField  = InterpolableModelType.GetField("name",  BindingFlags.Public | BindingFlags.Instance);
                    }

                    if (InterpolableType != null)
                    {
                        const BindingFlags it = BindingFlags.Public | BindingFlags.Instance;
                        InterpOci       = InterpolableType.GetField("oci",     it);
                        InterpKeyframes = InterpolableType.GetField("keyframes", it);
                        InterpEnabled   = InterpolableType.GetField("enabled",  it);
                        InterpColor     = InterpolableType.GetField("color",    it);
                        InterpAlias     = InterpolableType.GetField("alias",    it);
                        InterpOwner     = InterpolableType.GetField("owner",    it);
                        InterpId        = InterpolableType.GetField("id",       it);
                        InterpParameter = InterpolableType.GetField("parameter", it);
                        // name is a property while the other members are fields, so callers read
                        // it with GetValue(target, null).
                        InterpName      = InterpolableType.GetProperty("name",  it);
                        InterpGetValue  = InterpolableType.GetMethod("GetValue", it, null, Type.EmptyTypes, null);
                    }

                    if (KeyframeType != null)
                    {
                        const BindingFlags kf = BindingFlags.Public | BindingFlags.Instance;
                        KfValue  = KeyframeType.GetField("value",  kf);
                        KfCurve  = KeyframeType.GetField("curve",  kf);
                        KfParent = KeyframeType.GetField("parent", kf);

                        if (InterpolableType != null)
                        {
                            // The constructor must take exactly (object, Interpolable,
                            // AnimationCurve). Any other signature leaves KeyframeCtor null.
                            KeyframeCtor = KeyframeType.GetConstructor(new Type[]
                            {
                                typeof(object),
                                InterpolableType,
                                typeof(AnimationCurve)
                            });
                        }
                    }
                }
                catch { /* swallow */ }
            }
        }

        /// <summary>
        /// Searches instance and static members of every visibility and returns the first
        /// name-and-arity match in GetMethods order, or null.
        /// </summary>
        private static MethodInfo FindMethodByArity(Type t, string name, int arity)
        {
            if (t == null) return null;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo m in t.GetMethods(all))
            {
                if (m.Name != name) continue;
                if (m.GetParameters().Length == arity) return m;
            }
            return null;
        }

        /// <summary>
        /// Returns the first hit across the loaded assemblies. An assembly whose GetType throws is
        /// skipped, and the result is null if no loaded assembly defines the name.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, throwOnError: false);
                    if (t != null) return t;
                }
                catch { /* keep looking */ }
            }
            return null;
        }

        /// <summary>The Timeline singleton instance, or null if not active.</summary>
        public static object TimelineInstance
        {
            get
            {
                EnsureInit();
                if (TimelineType == null) return null;
                try
                {
                    const BindingFlags st = BindingFlags.Static | BindingFlags.NonPublic;
                    // The static non-public _self field is read on every access rather than
                    // cached, so the result follows the plugin's current instance.
                    FieldInfo f = TimelineType.GetField("_self", st);
                    return f != null ? f.GetValue(null) : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// These unbox directly and assume discovery has run and resolved the property; otherwise
        /// the call throws.
        /// </summary>
        public static float GetPlaybackTime() { return (float)PlaybackTime.GetValue(null, null); }
        public static float GetDuration()     { return (float)Duration.GetValue(null, null); }
        public static bool  GetIsPlaying()    { return (bool)IsPlaying.GetValue(null, null); }

        /// <summary>
        /// Scalars pass through unchanged. Unity structs become float arrays, for example
        /// Color(1,0,0,1) becomes [1,0,0,1]. Other enumerables are converted item by item,
        /// recursively, into lists. Everything else, enums included, becomes ToString(), and
        /// DeserialiseValue parses enum names back case-insensitively.
        /// </summary>
        public static object SerialiseValue(object value)
        {
            if (value == null) return null;

            // string is caught here before the IEnumerable check, so strings are never split into
            // characters.
            if (value is bool || value is int || value is long ||
                value is float || value is double || value is string)
                return value;

            if (value is Color)       { var c = (Color)value;       return new[] { c.r, c.g, c.b, c.a }; }
            if (value is Vector3)     { var v = (Vector3)value;     return new[] { v.x, v.y, v.z }; }
            if (value is Vector2)     { var v = (Vector2)value;     return new[] { v.x, v.y }; }
            if (value is Vector4)     { var v = (Vector4)value;     return new[] { v.x, v.y, v.z, v.w }; }
            if (value is Quaternion)  { var q = (Quaternion)value;  return new[] { q.x, q.y, q.z, q.w }; }

            var list = value as System.Collections.IEnumerable;
            if (list != null)
            {
                var items = new List<object>();
                foreach (var item in list) items.Add(SerialiseValue(item));
                return items;
            }

            return value.ToString();
        }

        /// <summary>
        /// Inverse of <see cref="SerialiseValue"/>: turns a JSON value into an instance of
        /// <paramref name="type"/> (the interpolable's value type). Scalars and enums (name or
        /// number) from JSON scalars; Vector2/3/4 and Quaternion [x,y,z,w] from number arrays of
        /// that length; Color from [r,g,b] or [r,g,b,a]. Throws ArgumentException on a mismatch.
        /// </summary>
        public static object DeserialiseValue(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
                throw new ArgumentException("value is required.");
            if (type == null)
                throw new ArgumentException("the interpolable's value type is unknown.");

            // Enum names are matched case-insensitively. On failure the message lists every valid
            // name.
            if (type.IsEnum && token.Type == JTokenType.String)
            {
                try { return Enum.Parse(type, token.Value<string>(), true); }
                catch (ArgumentException) { throw new ArgumentException("'" + token + "' is not a " + type.Name + " (" + string.Join(", ", Enum.GetNames(type)) + ")."); }
            }
            // JSON arrays and objects are rejected before conversion. A numeric token for an enum
            // is read as a long and mapped with Enum.ToObject, so numbers that are not declared
            // members are still accepted.
            if (type.IsEnum || type.IsPrimitive || type == typeof(string))
            {
                if (token.Type == JTokenType.Array || token.Type == JTokenType.Object)
                    throw new ArgumentException("expected a " + type.Name + " scalar, got a JSON " + token.Type.ToString().ToLowerInvariant() + ".");
                try
                {
                    if (type.IsEnum) return Enum.ToObject(type, token.Value<long>());
                    return token.ToObject(type);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("cannot read '" + token + "' as " + type.Name + " (" + e.Message + ").");
                }
            }

            if (type == typeof(Vector2))    { float[] v = Floats(token, type, 2, 2); return new Vector2(v[0], v[1]); }
            if (type == typeof(Vector3))    { float[] v = Floats(token, type, 3, 3); return new Vector3(v[0], v[1], v[2]); }
            if (type == typeof(Vector4))    { float[] v = Floats(token, type, 4, 4); return new Vector4(v[0], v[1], v[2], v[3]); }
            if (type == typeof(Quaternion)) { float[] v = Floats(token, type, 4, 4); return new Quaternion(v[0], v[1], v[2], v[3]); }
            // A three-element colour gets alpha 1, so [1, 0.5, 0] becomes Color(1, 0.5, 0, 1).
            if (type == typeof(Color))      { float[] v = Floats(token, type, 3, 4); return new Color(v[0], v[1], v[2], v.Length == 4 ? v[3] : 1f); }

            throw new ArgumentException("values of type " + type.FullName + " cannot be set from JSON.");
        }

        /// <summary>
        /// Checks that the array length lies between min and max inclusive, then that each element
        /// is a JSON integer or float. Integers are converted to float. For Color the length
        /// message reads "expects an array of 3 or 4 numbers".
        /// </summary>
        private static float[] Floats(JToken token, Type type, int min, int max)
        {
            JArray arr = token as JArray;
            if (arr == null || arr.Count < min || arr.Count > max)
                throw new ArgumentException(type.Name + " expects an array of " + (min == max ? min.ToString() : min + " or " + max) + " numbers.");
            float[] v = new float[arr.Count];
            for (int i = 0; i < v.Length; i++)
            {
                // A numeric string such as "1" is rejected here, because only JSON number tokens
                // are accepted.
                if (arr[i].Type != JTokenType.Integer && arr[i].Type != JTokenType.Float)
                    throw new ArgumentException(type.Name + " element " + i + " must be a number.");
                v[i] = arr[i].Value<float>();
            }
            return v;
        }
    }
}
