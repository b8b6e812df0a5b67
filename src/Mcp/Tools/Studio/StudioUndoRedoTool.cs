/*
 * Finds Studio's undo and redo operations by reflection, caches them as delegates and exposes each
 * as a tool. StudioUndoTool and StudioRedoTool each run StudioUndoRedoBridge.Invoke on the main
 * thread and return a fixed confirmation payload. Invoke uses a cached delegate when one exists;
 * if that delegate throws, both caches are cleared and discovery runs again. Discovery walks a
 * fixed sequence of places: the Studio instance, a command type, named manager types and finally
 * every Studio field. Each binder fills only a slot that is still empty, so undo and redo can come
 * from different sources.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Shared discovery + cached delegate for Studio's internal undo/redo. The caches
    /// live together (and are lock-guarded) so thread-pool exposure is thread safe.
    /// </summary>
    internal static class StudioUndoRedoBridge
    {
        /// <summary>
        /// Bound undo action. It stays null until discovery finds a parameterless Undo, and is
        /// reset by InvalidateCache.
        /// </summary>
        private static Action _undo;
        private static Action _redo;
        /// <summary>
        /// Marks that discovery has run, whether or not it found anything. While it is true,
        /// discovery is not repeated; only InvalidateCache resets it, after a cached delegate
        /// throws.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Lock taken for discovery and for resetting the cache.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Includes static members, so BindNoArgMethodsOnObject can also bind static Undo/Redo
        /// declared on Studio.
        /// </summary>
        private const BindingFlags AllFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static void Invoke(bool isUndo)
        {
            string kind = isUndo ? "Undo" : "Redo";
            // Fast path: the cached delegate is read without taking the lock.
            var cached = isUndo ? _undo : _redo;
            if (cached != null)
            {
                try { cached(); return; }
                catch (Exception ex)
                {
                    KKMCPPlugin.Logger.LogDebug("Cached " + kind + " failed, re-discovering: " + ex.Message);
                    // Clears both delegates and the resolved flag, so the next step repeats the
                    // full search.
                    InvalidateCache();
                }
            }

            // Example: a cached undo throws, the cache is cleared, discovery binds anew and the
            // fresh delegate is called once. If that one also throws, the exception propagates to
            // the caller.
            EnsureResolved();
            cached = isUndo ? _undo : _redo;
            // Reached when discovery has already run without binding this direction; no new search
            // happens here.
            if (cached == null) throw new Exception(kind + " entry point not found on this Studio build.");
            cached();
        }

        private static void InvalidateCache()
        {
            lock (_gate)
            {
                _undo = null;
                _redo = null;
                _resolved = false;
            }
        }

        private static void EnsureResolved()
        {
            // Double-checked: the unlocked test skips the lock once resolved. The second test,
            // under the lock, stops a waiting thread from repeating discovery that another thread
            // just finished.
            if (_resolved) return;
            lock (_gate)
            {
                if (_resolved) return;
                // A discovery that throws keeps whatever it bound before the exception, and the
                // cache is still marked resolved.
                try { Discover(); }
                catch (Exception ex)
                {
                    KKMCPPlugin.Logger.LogWarning("Undo/Redo discovery failed: " + ex.Message);
                }
                _resolved = true;
            }
        }

        /// <summary>
        /// Returns as soon as both directions are bound, and each later step only fills a direction
        /// that earlier steps left empty. With no Studio instance it binds nothing, yet
        /// EnsureResolved still marks the search done.
        /// </summary>
        private static void Discover()
        {
            var studio = global::Studio.Studio.Instance;
            if (studio == null) return;

            Type studioType = studio.GetType();

            // Step 1a: Studio's own fields — explicit undo/redo managers.
            foreach (FieldInfo f in studioType.GetFields(AllFlags))
            {
                string fn = f.Name.ToLower();
                // Only fields whose names mention undo or redo are considered here; Step 3 walks
                // all fields again.
                if (!fn.Contains("undo") && !fn.Contains("redo")) continue;
                object fieldVal = null;
                try { fieldVal = f.GetValue(studio); } catch { }
                // BindFromObject returns true only when both slots are filled. A field that
                // supplies only Undo therefore keeps the search going, with undo already bound.
                if (fieldVal != null && BindFromObject(fieldVal, "Studio." + f.Name)) return;
            }

            // Step 1b: no-arg methods DIRECTLY on Studio,
            // which Step 1a's field-based search misses entirely.
            BindNoArgMethodsOnObject(studio, studioType, "Studio");
            if (_undo != null && _redo != null) return;

            // Step 1c: known type near-miss — no-arg Undo/Redo on Studio's command class.
            try
            {
                // Binds only static parameterless Undo/Redo on GuideCommand. Any exception here is
                // swallowed and the search moves on.
                BindNoArgMethodsOnType(typeof(global::Studio.GuideCommand));
                if (_undo != null && _redo != null) return;
            }
            catch { }

            // Step 2: known type names with a static Instance that also exposes per-type undo methods.
            string[] typeNames = new string[] {
                "Studio.UndoRedoManager", "UndoRedoManager",
                "Studio.UndoRedoCtrl", "UndoRedoCtrl",
                "Studio.UndoManager", "UndoManager",
            };
            // Every loaded assembly is asked for each of the six names, both namespaced and bare.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in assemblies)
            {
                foreach (var name in typeNames)
                {
                    Type t; try { t = asm.GetType(name); } catch { continue; }
                    if (t == null) continue;

                    // A reachable singleton instance is tried first. If it does not complete both
                    // bindings, static methods on the type itself are tried next.
                    if (BindFromSingleton(t)) return;

                    BindNoArgMethodsOnType(t);
                    if (_undo != null && _redo != null) return;
                }
            }

            // Step 3: any field on Studio whose object has undo/redo methods.
            foreach (FieldInfo f in studioType.GetFields(AllFlags))
            {
                object fv = null;
                try { fv = f.GetValue(studio); } catch { continue; }
                if (fv == null) continue;
                // Any non-null field value is probed here, so the first object exposing a
                // parameterless Undo or Redo fills the matching empty slot.
                BindFromObject(fv, "Studio." + f.Name);
                if (_undo != null && _redo != null) return;
            }
        }

        /// <summary>Binds no-arg instance undo/redo methods on a specific instance.</summary>
        private static bool BindFromObject(object obj, string sourceLabel)
        {
            // Lookups use the object's runtime type, and each delegate captures obj, so later
            // calls act on that same instance.
            Type t = obj.GetType();
            MethodInfo undoM = t.GetMethod("Undo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo redoM = t.GetMethod("Redo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (undoM != null && undoM.GetParameters().Length == 0 && _undo == null)
            {
                _undo = () => { undoM.Invoke(obj, null); };
                KKMCPPlugin.Logger.LogDebug("Studio undo bound from " + sourceLabel + "." + t.Name);
            }
            if (redoM != null && redoM.GetParameters().Length == 0 && _redo == null)
            {
                _redo = () => { redoM.Invoke(obj, null); };
                KKMCPPlugin.Logger.LogDebug("Studio redo bound from " + sourceLabel + "." + t.Name);
            }
            // True only when both slots are filled, counting bindings made earlier from other
            // sources.
            return _undo != null && _redo != null;
        }

        /// <summary>
        /// Binds no-arg undo/redo on an already-obtained INSTANCE object. Checks for
        /// both InstanceMethods (captured instance) and StaticMethods (null instance,
        /// to handle static Undo/Redo on the type directly).
        /// </summary>
        private static void BindNoArgMethodsOnObject(object instance, Type type, string sourceLabel)
        {
            // Static methods are invoked with a null target and instance methods with the given
            // instance. The first method of each name in enumeration order fills its slot; later
            // ones are ignored.
            foreach (MethodInfo m in type.GetMethods(AllFlags))
            {
                if (m.GetParameters().Length != 0) continue;
                if (m.Name == "Undo" && _undo == null)
                {
                    var captured = m;
                    object inst = m.IsStatic ? null : instance;
                    _undo = () => { captured.Invoke(inst, null); };
                }
                else if (m.Name == "Redo" && _redo == null)
                {
                    var captured = m;
                    object inst = m.IsStatic ? null : instance;
                    _redo = () => { captured.Invoke(inst, null); };
                }
            }
        }

        /// <summary>Binds no-arg static undo/redo methods from a type, if any.</summary>
        private static void BindNoArgMethodsOnType(Type type)
        {
            // Static only, because no instance is available here, so every call passes a null
            // target.
            const BindingFlags staticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            foreach (MethodInfo m in type.GetMethods(staticFlags))
            {
                if (m.GetParameters().Length != 0) continue;
                if (m.Name == "Undo" && _undo == null)
                {
                    var captured = m;
                    _undo = () => { captured.Invoke(null, null); };
                }
                else if (m.Name == "Redo" && _redo == null)
                {
                    var captured = m;
                    _redo = () => { captured.Invoke(null, null); };
                }
            }
        }

        /// <summary>Reads a static Instance/instance property or singleton wrapper, binds methods.</summary>
        private static bool BindFromSingleton(Type type)
        {
            try
            {
                // Only a public static property named Instance or instance is read.
                PropertyInfo instProp = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) ??
                                        type.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                object inst = null;
                if (instProp != null) inst = instProp.GetValue(null, null);
                else
                {
                    // Without such a property, each assembly is searched for a top-level type
                    // named Singleton`1. It is closed over the given type, and the first closure
                    // with a public static Instance supplies the object.
                    Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                    foreach (var a in asms)
                    {
                        Type singletonType = null;
                        try { singletonType = a.GetType("Singleton`1"); } catch { }
                        if (singletonType != null)
                        {
                            Type closed;
                            // MakeGenericType throws when the type breaks the generic constraints;
                            // that assembly is then skipped.
                            try { closed = singletonType.MakeGenericType(type); } catch { continue; }
                            PropertyInfo inst2 = closed.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                            if (inst2 != null) { inst = inst2.GetValue(null, null); break; }
                        }
                    }
                }
                // A null instance, or any exception during the lookup, makes this return false.
                if (inst != null) return BindFromObject(inst, type.Name);
            }
            catch { }
            return false;
        }
    }

    internal class StudioUndoTool : ITool
    {
        public string Name => "studio_undo";
        public string Description => "Trigger Studio's undo (one step). Studio mode only. No arguments.";

        public JObject InputSchema => new JObject { ["type"] = "object", ["properties"] = new JObject() };

        public JObject Execute(JObject arguments)
        {
            // Discovery and the undo call both run inside this main-thread callback.
            KKMCPPlugin.RunOnMainThreadSync<object>(() =>
            {
                StudioUndoRedoBridge.Invoke(true);
                return null;
            }, 5000);

            // The payload is fixed and is built only after the main-thread call has returned.
            var payload = new JObject { ["operation"] = "undo", ["ok"] = true };
            var content = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Newtonsoft.Json.Formatting.None)
            };
            return new JObject { ["content"] = new JArray { content } };
        }
    }

    internal class StudioRedoTool : ITool
    {
        public string Name => "studio_redo";
        public string Description => "Trigger Studio's redo (one step). Studio mode only. No arguments.";

        public JObject InputSchema => new JObject { ["type"] = "object", ["properties"] = new JObject() };

        public JObject Execute(JObject arguments)
        {
            // Same flow as StudioUndoTool, in the redo direction.
            KKMCPPlugin.RunOnMainThreadSync<object>(() =>
            {
                StudioUndoRedoBridge.Invoke(false);
                return null;
            }, 5000);

            var payload = new JObject { ["operation"] = "redo", ["ok"] = true };
            var content = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Newtonsoft.Json.Formatting.None)
            };
            return new JObject { ["content"] = new JArray { content } };
        }
    }
}
