using System;
using System.Reflection;
using UnityEngine;

namespace KKMCP.Mcp.Tools
{
    /// <summary>
    /// Reflection-bound access to Sideloader's resolver. Binds ONLY to
    /// Sideloader.AutoResolver.UniversalAutoResolver's public static TryGetResolutionInfo overloads -
    /// no assembly reference, no hard dependency. If Sideloader isn't loaded, the type lookup just
    /// fails and <see cref="Available"/> stays false.
    ///
    /// Resolves two overloads of TryGetResolutionInfo:
    ///   - (int modID, CategoryNo categoryNo, string guid) — used to map GUID+modID to a local slot.
    ///   - (CategoryNo categoryNo, int localSlot)          — used to map a local slot back to GUID+modID.
    /// The returned resolution info is read by name through its GUID, Slot and LocalSlot properties.
    /// </summary>
    internal static class SideloaderReflection
    {
        /// <summary>
        /// Ids at or above this value are treated as Sideloader local slots. Lower ids are never
        /// sent to the resolver.
        /// </summary>
        public const int BaseSlotID = 100000000;

        // ---- Id <-> GUID resolution ------------------------------------------------------------

        private static readonly object _gate = new object();
        /// <summary>
        /// Binding is attempted only once. A failed or partial lookup stays cached as unavailable
        /// for the rest of the process.
        /// </summary>
        private static bool _resolved;
        private static bool _available;
        private static MethodInfo _resolveBySlotGuid;    // TryGetResolutionInfo(int, CategoryNo, string)
        private static MethodInfo _resolveByLocalSlot;   // TryGetResolutionInfo(CategoryNo, int)
        private static System.Type _categoryNoType;
        private static PropertyInfo _piGuid;
        private static PropertyInfo _piSlot;
        private static PropertyInfo _piLocalSlot;

        /// <summary>True when UniversalAutoResolver is resolvable.</summary>
        public static bool Available { get { EnsureResolved(); return _available; } }

        /// <summary>(categoryNo, guid, modId) -> local slot id (-1 if the zipmod isn't installed).</summary>
        public static int ResolveLocalSlot(string guid, int modId, int categoryNo)
        {
            EnsureResolved();
            // -1 is the single miss value: unbound resolver, no result, or any exception thrown by
            // the invoked method.
            if (!_available || _resolveBySlotGuid == null) return -1;
            try
            {
                // Enum.ToObject does no range check, so an undefined category number is passed to
                // the resolver as is.
                object cat = Enum.ToObject(_categoryNoType, categoryNo);
                object info = _resolveBySlotGuid.Invoke(null, new object[] { modId, cat, guid });
                if (info == null || _piLocalSlot == null) return -1;
                return (int)_piLocalSlot.GetValue(info, null);
            }
            catch { return -1; }
        }

        /// <summary>Reverse lookup: (categoryNo, localSlot) -> (guid, modId). False if not a known Sideloader id.</summary>
        public static bool TryGetGuidAndModId(int categoryNo, int localSlot, out string guid, out int modId)
        {
            guid = null; modId = -1;
            // Returns before any reflection binding is attempted.
            if (localSlot < BaseSlotID) return false; // fast path: base-game ids are never Sideloader ids
            EnsureResolved();
            if (!_available || _resolveByLocalSlot == null) return false;
            try
            {
                object cat = Enum.ToObject(_categoryNoType, categoryNo);
                object info = _resolveByLocalSlot.Invoke(null, new object[] { cat, localSlot });
                if (info == null || _piGuid == null || _piSlot == null) return false;
                guid = (string)_piGuid.GetValue(info, null);
                modId = (int)_piSlot.GetValue(info, null);
                // A result with an empty GUID is reported as not found, with modId still filled
                // in.
                return !string.IsNullOrEmpty(guid);
            }
            catch { return false; }
        }

        private static void EnsureResolved()
        {
            if (_resolved) return;
            lock (_gate)
            {
                // Checked again under the lock so that only one thread performs the binding.
                if (_resolved) return;
                try
                {
                    System.Type resolverType = null;
                    // The first loaded assembly that defines the type wins; later ones are not
                    // inspected.
                    foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        resolverType = a.GetType("Sideloader.AutoResolver.UniversalAutoResolver");
                        if (resolverType != null) break;
                    }
                    if (resolverType != null)
                    {
                        System.Type riType = null;
                        foreach (MethodInfo m in resolverType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            if (m.Name != "TryGetResolutionInfo") continue;
                            ParameterInfo[] ps = m.GetParameters();
                            // Overloads are told apart by parameter shape rather than names. The
                            // enum parameter's type is captured as the category type, so no
                            // compile-time reference is needed.
                            if (ps.Length == 3 && ps[0].ParameterType == typeof(int)
                                && ps[1].ParameterType.IsEnum && ps[2].ParameterType == typeof(string))
                            {
                                _resolveBySlotGuid = m; _categoryNoType = ps[1].ParameterType; riType = m.ReturnType;
                            }
                            else if (ps.Length == 2 && ps[0].ParameterType.IsEnum
                                && ps[1].ParameterType == typeof(int))
                            {
                                // When both overloads exist, the three-parameter overload's enum
                                // type is kept.
                                _resolveByLocalSlot = m; if (_categoryNoType == null) _categoryNoType = ps[0].ParameterType;
                                if (riType == null) riType = m.ReturnType;
                            }
                        }
                        if (riType != null)
                        {
                            // Properties are looked up by name on the return type of the first
                            // overload bound.
                            _piGuid = riType.GetProperty("GUID"); _piSlot = riType.GetProperty("Slot"); _piLocalSlot = riType.GetProperty("LocalSlot");
                        }
                        // Both entry points need all three properties to be found, but only one
                        // overload needs to exist.
                        _available = _categoryNoType != null && (_resolveBySlotGuid != null || _resolveByLocalSlot != null)
                            && _piGuid != null && _piSlot != null && _piLocalSlot != null;
                    }
                }
                catch { _available = false; }
                // Set even after an exception, so a failed binding is never retried.
                _resolved = true;
            }
        }

        // ---- Entry points ----------------------------------------------------------------------

        /// <summary>
        /// Verify an accessory id before it is used. Only accessory types 121-130 are checked
        /// against the current session's part list; the free-slot id (-1) and every other type
        /// pass through unchanged.
        /// </summary>
        public static void ValidateAccessoryId(ChaControl cc, int type, int id, string toolName)
        {
            // Only types 121–130 with an id other than -1 are checked; everything else returns
            // without validation.
            if (type == 120 || type < 121 || type > 130 || id == -1) return;
            ValidateListId(cc, type, id, toolName);
        }

        /// <summary>
        /// guid-aware id resolution for any category. A non-empty <paramref name="guid"/> + id is
        /// translated to this session's local slot; the result is then checked like
        /// <see cref="ValidateListId"/>.
        /// </summary>
        public static int ResolveListId(ChaControl cc, int categoryNo, int id, string guid, string toolName)
        {
            if (!string.IsNullOrEmpty(guid))
            {
                if (!Available) throw new Exception(toolName + ": guid was given but Sideloader is not loaded.");
                int resolved = ResolveLocalSlot(guid, id, categoryNo);
                if (resolved < 0)
                    throw new Exception(toolName + ": guid=" + guid + " id=" + id + " category=" + categoryNo
                        + " did not resolve — is the zipmod installed?");
                // From here on, id is this session's local slot, and that value, not the caller's
                // id, is returned.
                id = resolved;
            }

            ValidateListId(cc, categoryNo, id, toolName);
            return id;
        }

        // ---- Canonical list membership --------------------------------------------------------

        /// <summary>Validate an id against the session's part list, descriptive failure on miss.</summary>
        public static void ValidateListId(ChaControl cc, int categoryNo, int id, string toolName)
        {
            // With no character or list controller, nothing is checked and the id is accepted.
            if (cc == null || cc.lstCtrl == null) return;
            var dict = cc.lstCtrl.GetCategoryInfo((ChaListDefine.CategoryNo)categoryNo);
            // A missing category list is an error, not a pass.
            if (dict == null)
                throw new Exception(toolName + ": category " + categoryNo + " has no part list in this session.");
            if (dict.ContainsKey(id)) return;

            string hint = toolName + ": id " + id + " not found in category " + categoryNo + " of this session's part list.";
            // The extra hint is added only for ids in the Sideloader range.
            if (id >= BaseSlotID)
                hint += " Ids >= " + BaseSlotID + " are Sideloader runtime ids assigned per session in zipmod load order; an id captured in another session (e.g. Maker) may not exist here. Re-list parts in this session, or pass the zipmod's `guid` together with its original `id` to resolve it session-independently.";
            throw new Exception(hint);
        }
    }
}
