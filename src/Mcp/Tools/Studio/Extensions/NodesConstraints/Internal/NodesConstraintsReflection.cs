/*
 * Looks up NodesConstraints members by reflection and caches them in static fields on first use:
 * the plugin type, its nested Constraint and TransformLock types, the static _self field, the
 * instance _constraints list, RemoveConstraintAt(int), the ten-parameter AddConstraint and the
 * public fields of Constraint. Initialisation happens lazily, once, inside EnsureInit, which both
 * Available and PluginInstance call before they read the cache. Callers should check one of these
 * two properties before using the cached members directly.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints.Internal
{
    /// <summary>
    /// Reflection access to NodesConstraints (may be absent) and its nested types. Exposes the constraint list for listing,
    /// RemoveConstraintAt, and the 10-arg AddConstraint overload.
    /// </summary>
    internal static class NodesConstraintsReflection
    {
        public static Type PluginType;
        public static Type ConstraintType;
        public static Type TransformLockType;

        public static FieldInfo SelfField;
        public static FieldInfo ConstraintsField;
        public static MethodInfo AddConstraint10Arg;
        public static MethodInfo RemoveConstraintAt;

        /// <summary>
        /// These hold the public instance fields of the nested Constraint type. Each is null when
        /// that field or the Constraint type itself is not found, and Available does not check
        /// them.
        /// </summary>
        public static FieldInfo C_Enabled;
        public static FieldInfo C_Parent;
        public static FieldInfo C_ParentTransform;
        public static FieldInfo C_Child;
        public static FieldInfo C_ChildTransform;
        public static FieldInfo C_Position;
        public static FieldInfo C_Rotation;
        public static FieldInfo C_Scale;
        public static FieldInfo C_LookAt;
        public static FieldInfo C_MirrorPosition;
        public static FieldInfo C_MirrorRotation;
        public static FieldInfo C_MirrorScale;
        public static FieldInfo C_PositionOffset;
        public static FieldInfo C_RotationOffset;
        public static FieldInfo C_ScaleOffset;
        public static FieldInfo C_Alias;

        /// <summary>
        /// _gate serializes the first initialisation, and _initialised records that it has run,
        /// whether it succeeded or not.
        /// </summary>
        private static readonly object _gate = new object();
        private static bool _initialised;

        /// <summary>
        /// True only when the plugin type, the Constraint type, _self, _constraints and both
        /// methods all resolved; TransformLockType and the C_ fields are not required.
        /// </summary>
        public static bool Available
        {
            get
            {
                EnsureInit();
                return PluginType != null && ConstraintType != null
                    && SelfField != null && ConstraintsField != null
                    && AddConstraint10Arg != null && RemoveConstraintAt != null;
            }
        }

        private static void EnsureInit()
        {
            // The check before the lock skips locking once the cache is set up, and the repeat
            // inside the lock stops a second racing thread from running the lookups again.
            if (_initialised) return;
            lock (_gate)
            {
                if (_initialised) return;
                // The flag is set before any lookup, so a lookup that fails is never retried and
                // the cache keeps whatever resolved up to that point.
                _initialised = true;

                try
                {
                    PluginType = ResolveType("NodesConstraints.NodesConstraints");
                    // If the plugin type is not loaded, every cached member stays null and
                    // Available is false.
                    if (PluginType == null) return;

                    // The nested types are searched with NonPublic only, so they are found only if
                    // they are declared non-public.
                    ConstraintType     = PluginType.GetNestedType("Constraint",    BindingFlags.NonPublic);
                    TransformLockType  = PluginType.GetNestedType("TransformLock", BindingFlags.NonPublic);

                    BindingFlags instNonPub = BindingFlags.Instance | BindingFlags.NonPublic;
                    BindingFlags staticNonPub = BindingFlags.Static | BindingFlags.NonPublic;

                    // _self is a static field, which PluginInstance reads with a null target;
                    // _constraints is per instance.
                    SelfField        = PluginType.GetField("_self", staticNonPub);
                    ConstraintsField = PluginType.GetField("_constraints", instNonPub);

                    // The explicit parameter array picks the overload that takes exactly one int.
                    RemoveConstraintAt = PluginType.GetMethod(
                        "RemoveConstraintAt", instNonPub, null, new Type[] { typeof(int) }, null);

                    // The ten parameter types pin this exact AddConstraint overload, so other
                    // overloads with the same name are not matched.
                    AddConstraint10Arg = PluginType.GetMethod(
                        "AddConstraint", instNonPub, null,
                        new Type[] {
                            typeof(bool), typeof(Transform), typeof(Transform),
                            typeof(bool), typeof(Vector3),
                            typeof(bool), typeof(Quaternion),
                            typeof(bool), typeof(Vector3),
                            typeof(string),
                        }, null);

                    // The Constraint field lookups run only when the nested type was found;
                    // otherwise the C_ fields stay null.
                    if (ConstraintType != null)
                    {
                        BindingFlags pub = BindingFlags.Public | BindingFlags.Instance;
                        C_Enabled        = ConstraintType.GetField("enabled", pub);
                        C_Parent         = ConstraintType.GetField("parent", pub);
                        C_ParentTransform = ConstraintType.GetField("parentTransform", pub);
                        C_Child          = ConstraintType.GetField("child", pub);
                        C_ChildTransform = ConstraintType.GetField("childTransform", pub);
                        C_Position       = ConstraintType.GetField("position", pub);
                        C_Rotation       = ConstraintType.GetField("rotation", pub);
                        C_Scale          = ConstraintType.GetField("scale", pub);
                        C_LookAt         = ConstraintType.GetField("lookAt", pub);
                        C_MirrorPosition = ConstraintType.GetField("mirrorPosition", pub);
                        C_MirrorRotation = ConstraintType.GetField("mirrorRotation", pub);
                        C_MirrorScale    = ConstraintType.GetField("mirrorScale", pub);
                        C_PositionOffset = ConstraintType.GetField("positionOffset", pub);
                        C_RotationOffset = ConstraintType.GetField("rotationOffset", pub);
                        C_ScaleOffset    = ConstraintType.GetField("scaleOffset", pub);
                        C_Alias          = ConstraintType.GetField("alias", pub);
                    }
                }
                catch { }
            }
        }

        /// <summary>The NodesConstraints plugin instance, or null.</summary>
        public static object PluginInstance
        {
            // Returns null when _self was not resolved or reading it throws, and the stored value
            // itself may also be null.
            get
            {
                EnsureInit();
                if (SelfField == null) return null;
                try { return SelfField.GetValue(null); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Scans every loaded assembly in load order and returns the first match. The false
        /// argument makes GetType return null instead of throwing, and an assembly that throws
        /// anyway is skipped.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
