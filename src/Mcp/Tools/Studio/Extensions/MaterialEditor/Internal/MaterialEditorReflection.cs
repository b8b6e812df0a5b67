/*
 * Looks up MaterialEditorAPI.MaterialAPI among the loaded assemblies by full name and drives its
 * static setters through reflection, so the code runs whether or not MaterialEditor is present.
 * EnsureProbed resolves the type and caches one MethodInfo per setter on first use. Every public
 * setter calls it first and throws if its own method was not bound. The setters walk the given
 * root's renderer tree and collect the GameObjects whose renderer or material name matches once
 * FormatName strips Unity instance markers. They invoke the API once per host and report whether
 * any call returned true. ResolveOciCharGameObject and NormaliseProperty prepare the root and
 * property name that callers pass in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal
{
    /// <summary>
    /// Reflection-only bridge to MaterialEditorAPI.MaterialAPI. MaterialEditor is an OPTIONAL
    /// dependency: it is referenced softly (resolved from loaded assemblies by full name).
    /// No compile-time reference to KK_MaterialEditor.dll.
    /// </summary>
    internal static class MaterialEditorReflection
    {
        /// <summary>
        /// Set before any lookup, so probing happens once: if MaterialAPI was not found the first
        /// time, later calls keep seeing null and do not search again.
        /// </summary>
        private static bool _probed;
        /// <summary>
        /// Null when the type was not found; the MethodInfo fields below then stay null too,
        /// because probing returns before binding them.
        /// </summary>
        private static Type _materialApi;
        /// <summary>
        /// Each setter is bound by its exact parameter list, so it stays null if the API has no
        /// overload with precisely those types, for example Vector2 where Vector2? is asked for.
        /// </summary>
        private static MethodInfo _setColor;
        private static MethodInfo _setFloat;
        private static MethodInfo _setTexture;
        private static MethodInfo _setTextureOffset;
        private static MethodInfo _setTextureScale;
        private static MethodInfo _setShader;
        private static MethodInfo _setRenderQueue;
        private static MethodInfo _setRendererEnabled;

        private static void EnsureProbed()
        {
            if (_probed)
            {
                return;
            }
            _probed = true;

            _materialApi = ResolveType("MaterialEditorAPI.MaterialAPI");
            if (_materialApi == null)
            {
                return;
            }

            // Only public static methods are considered; GetMethod with a type array returns null
            // rather than throwing when no overload matches.
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            _setColor = _materialApi.GetMethod("SetColor", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Color) }, null);
            _setFloat = _materialApi.GetMethod("SetFloat", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(float) }, null);
            _setTexture = _materialApi.GetMethod("SetTexture", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Texture) }, null);
            _setTextureOffset = _materialApi.GetMethod("SetTextureOffset", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Vector2?) }, null);
            _setTextureScale = _materialApi.GetMethod("SetTextureScale", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(Vector2?) }, null);
            _setShader = _materialApi.GetMethod("SetShader", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(string), typeof(bool) }, null);
            // SetRenderQueue and SetRendererEnabled take no property-name argument, so their
            // signatures have one string fewer than the other setters.
            _setRenderQueue = _materialApi.GetMethod("SetRenderQueue", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(int?) }, null);
            _setRendererEnabled = _materialApi.GetMethod("SetRendererEnabled", flags, null,
                new Type[] { typeof(GameObject), typeof(string), typeof(bool) }, null);
        }

        /// <summary>True if MaterialEditor is loaded and its scene-controller API is present.</summary>
        public static bool Available
        {
            // Reports only that the type resolved; an individual setter can still throw because
            // its own method was not bound.
            get
            {
                EnsureProbed();
                return _materialApi != null;
            }
        }

        /// <summary>Throws a clear error unless MaterialEditor is available (used by tool availability checks).</summary>
        public static void EnsureAvailableOrThrow(string toolName)
        {
            EnsureProbed();
            if (_materialApi == null)
            {
                throw new Exception(toolName + ": MaterialEditor (KK_Plugins / KK_MaterialEditor.dll) not loaded.");
            }
        }

        /// <summary>
        /// Example of the shared shape: if two renderers under root use a material named 'Glass',
        /// MaterialAPI.SetColor is invoked twice, once per host GameObject, and true is returned if
        /// either call returned true.
        /// </summary>
        public static bool SetColor(GameObject root, string materialName, string propertyName, Color value)
        {
            EnsureProbed();
            if (_setColor == null)
            {
                throw new Exception("MaterialAPI.SetColor(GameObject,string,string,Color) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                // The (bool) cast unboxes the invoked method's return value, and an exception
                // raised inside the API arrives wrapped in a TargetInvocationException.
                return (bool)_setColor.Invoke(null, new object[] { host, materialName, propertyName, value });
            });
        }

        public static bool SetFloat(GameObject root, string materialName, string propertyName, float value)
        {
            EnsureProbed();
            if (_setFloat == null)
            {
                throw new Exception("MaterialAPI.SetFloat(GameObject,string,string,float) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setFloat.Invoke(null, new object[] { host, materialName, propertyName, value });
            });
        }

        public static bool SetTexture(GameObject root, string materialName, string propertyName, Texture value)
        {
            EnsureProbed();
            if (_setTexture == null)
            {
                throw new Exception("MaterialAPI.SetTexture(GameObject,string,string,Texture) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setTexture.Invoke(null, new object[] { host, materialName, propertyName, value });
            });
        }

        /// <summary>
        /// The value is passed to the API unchanged, including null, because the bound parameter
        /// type is Vector2?.
        /// </summary>
        public static bool SetTextureOffset(GameObject root, string materialName, string propertyName, Vector2? value)
        {
            EnsureProbed();
            if (_setTextureOffset == null)
            {
                throw new Exception("MaterialAPI.SetTextureOffset(...,Vector2?) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setTextureOffset.Invoke(null, new object[] { host, materialName, propertyName, value });
            });
        }

        public static bool SetTextureScale(GameObject root, string materialName, string propertyName, Vector2? value)
        {
            EnsureProbed();
            if (_setTextureScale == null)
            {
                throw new Exception("MaterialAPI.SetTextureScale(...,Vector2?) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setTextureScale.Invoke(null, new object[] { host, materialName, propertyName, value });
            });
        }

        public static bool SetShader(GameObject root, string materialName, string shaderName, bool preserveRenderQueue)
        {
            EnsureProbed();
            if (_setShader == null)
            {
                throw new Exception("MaterialAPI.SetShader(GameObject,string,string,bool) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setShader.Invoke(null, new object[] { host, materialName, shaderName, preserveRenderQueue });
            });
        }

        public static bool SetRenderQueue(GameObject root, string materialName, int? value)
        {
            EnsureProbed();
            if (_setRenderQueue == null)
            {
                throw new Exception("MaterialAPI.SetRenderQueue(...,int?) not found.");
            }
            return FanOut(root, materialName, delegate (GameObject host)
            {
                return (bool)_setRenderQueue.Invoke(null, new object[] { host, materialName, value });
            });
        }

        /// <summary>
        /// Enables/disables a renderer by name across the whole instantiated object tree. Renderers
        /// are matched by their own (instance-suffix-stripped) name, and the call is made on each
        /// matching renderer's GameObject.
        /// </summary>
        public static bool SetRendererEnabled(GameObject root, string rendererName, bool enabled)
        {
            EnsureProbed();
            if (_setRendererEnabled == null)
            {
                throw new Exception("MaterialAPI.SetRendererEnabled(GameObject,string,bool) not found.");
            }
            // Unlike the material setters, this matches renderers by their own name, not by their
            // materials' names, and passes rendererName to the API; the result is false when
            // nothing matched or no call returned true.
            bool any = false;
            foreach (GameObject host in ResolveRendererHosts(root, rendererName))
            {
                if ((bool)_setRendererEnabled.Invoke(null, new object[] { host, rendererName, enabled }))
                {
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Fans a setter out over every renderer host whose material matches materialName — a
        /// Studio item tree can have several renderers sharing a material name (e.g. a switch item
        /// with on/off liquid renderers), unlike a character which has exactly one.
        /// </summary>
        private static bool FanOut(GameObject root, string materialName, Func<GameObject, bool> setter)
        {
            // Stays false when no host matches, and in that case setter is never called.
            bool any = false;
            // Every host is visited even after a success, so all matching renderers receive the
            // edit.
            foreach (GameObject host in ResolveMaterialHosts(root, materialName))
            {
                if (setter(host))
                {
                    any = true;
                }
            }
            return any;
        }

        /// <summary>Renderer hosts whose shared materials include one named materialName (every match, no early return).</summary>
        public static List<GameObject> ResolveMaterialHosts(GameObject root, string materialName)
        {
            List<GameObject> hosts = new List<GameObject>();
            // A null root or an empty name yields an empty list, which makes FanOut return false
            // without calling the API.
            if (root == null || string.IsNullOrEmpty(materialName))
            {
                return hosts;
            }
            HashSet<int> seen = new HashSet<int>();
            // The true argument includes inactive children, so renderers on disabled sub-objects
            // are matched too.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null)
                {
                    continue;
                }
                Material[] mats = renderer.sharedMaterials;
                if (mats == null)
                {
                    continue;
                }
                for (int m = 0; m < mats.Length; m++)
                {
                    Material material = mats[m];
                    // The comparison is exact and case-sensitive after FormatName, so a material
                    // named 'Glass (Instance)' matches a materialName of 'Glass'.
                    if (material == null || FormatName(material.name) != materialName)
                    {
                        continue;
                    }
                    GameObject go = renderer.gameObject;
                    // The first matching slot decides for this renderer. Its GameObject is added
                    // once, with repeats dropped through the instance-ID set, and the remaining
                    // material slots are skipped either way.
                    if (go == null || !seen.Add(go.GetInstanceID()))
                    {
                        break;
                    }
                    hosts.Add(go);
                    break;
                }
            }
            return hosts;
        }

        private static List<GameObject> ResolveRendererHosts(GameObject root, string rendererName)
        {
            List<GameObject> hosts = new List<GameObject>();
            if (root == null || string.IsNullOrEmpty(rendererName))
            {
                return hosts;
            }
            HashSet<int> seen = new HashSet<int>();
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                // Renderer.name is its GameObject's name, so this matches on object name after the
                // instance markers are stripped.
                if (renderer == null || FormatName(renderer.name) != rendererName)
                {
                    continue;
                }
                GameObject go = renderer.gameObject;
                // Duplicate GameObjects are dropped by instance ID, so each host is invoked at
                // most once.
                if (go != null && seen.Add(go.GetInstanceID()))
                {
                    hosts.Add(go);
                }
            }
            return hosts;
        }

        /// <summary>ME's formatKey: renderer.name with Unity's instance markers removed.</summary>
        internal static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            // Example: 'Liquid (Instance)' loses '(Instance)' and becomes 'Liquid ', which Trim
            // reduces to 'Liquid'; 'Liquid Instance' also becomes 'Liquid'. Null or empty input
            // gives an empty string, which never equals the non-empty names the resolvers require.
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        /// <summary>
        /// OCIChar implements IChaControl, and MaterialAPI requires that — so the ME scene
        /// controller handles characters with the exact same API as items.
        /// </summary>
        public static GameObject ResolveOciCharGameObject(int objectId, string toolName)
        {
            // The checks run in this order: the Studio instance and its object table exist,
            // objectId is present, the entry is an OCIChar, and it has a charInfo GameObject. Each
            // failure throws an exception whose message starts with toolName.
            if (Singleton<global::Studio.Studio>.Instance == null || Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
            {
                throw new Exception(toolName + ": Studio is not active.");
            }
            ObjectCtrlInfo info;
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
            {
                throw new Exception(toolName + ": objectId " + objectId + " not found.");
            }
            OCIChar ociChar = info as OCIChar;
            if (ociChar == null)
            {
                throw new Exception(toolName + ": objectId " + objectId + " is not an OCIChar.");
            }
            if (ociChar.charInfo == null || ociChar.charInfo.gameObject == null)
            {
                throw new Exception(toolName + ": OCIChar.charInfo.gameObject is null.");
            }
            return ociChar.charInfo.gameObject;
        }

        /// <summary>
        /// ME shader properties are "_"-prefixed in ME's UI / HasProperty checks
        /// (e.g. "_WaterAmount"); the public facade strips AND re-adds internally, so both forms
        /// work there. This normalises user input to the unprefixed name the facade expects.
        /// </summary>
        public static string NormaliseProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return propertyName;
            }
            // Only one leading underscore is removed: '_WaterAmount' becomes 'WaterAmount' and
            // '__X' becomes '_X'. Null and empty input come back unchanged.
            if (propertyName[0] == '_')
            {
                return propertyName.Substring(1);
            }
            return propertyName;
        }

        private static Type ResolveType(string fullName)
        {
            // Assemblies are tried in load order, and the first one that defines the name wins.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    // With false, GetType returns null for an absent type instead of throwing. The
                    // catch covers assemblies whose GetType throws anyway, so one such assembly
                    // does not end the search.
                    Type t = assemblies[i].GetType(fullName, false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch
                {
                    // Dynamic assemblies can throw on GetType; skip.
                }
            }
            return null;
        }
    }
}
