/*
 * Toggles the enabled state of one Studio object by calling whichever public SetEnable overload
 * its runtime type declares. Execute checks the two required arguments by hand, then runs Apply on
 * the Unity main thread with a 5000 timeout argument. Apply looks the object up by key in the
 * Studio's dicObjectCtrl and tries SetEnable(bool, bool) before SetEnable(bool). If the type has
 * neither overload, it throws rather than reporting success.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_set_enabled: enables / disables a single OCI by invoking its
    /// public SetEnable method via reflection. OCI types without such a method
    /// return an error rather than no-op so the caller knows nothing changed.
    /// Studio-mode.
    ///
    /// For render-only visibility prefer studio_set_visibility.
    /// </summary>
    internal class StudioSetEnabledTool : ITool
    {
        public string Name { get { return "studio_set_enabled"; } }
        public string Description { get { return "Enable or disable a single OCI. Currently supported on OCILight (Light component on/off) and OCIRoutePoint (route segment active). Other OCI types return an error — use studio_set_visibility for render-only toggling. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCI to toggle." },
                        ["enable"]   = new JObject { ["type"] = "boolean", ["description"] = "True = enabled, false = disabled." }
                    },
                    ["required"] = new JArray { "objectId", "enable" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Missing keys and explicit JSON nulls are both rejected here. A value of the wrong
            // type is left to Value<int> and Value<bool> below, which either convert it or throw.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_set_enabled: objectId required.");
            if (arguments["enable"] == null || arguments["enable"].Type == JTokenType.Null)
                throw new Exception("studio_set_enabled: enable required.");

            int id = arguments["objectId"].Value<int>();
            bool enable = arguments["enable"].Value<bool>();

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(id, enable), 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId, bool enable)
        {
            // A missing Studio instance and a missing object dictionary give the same "not active"
            // error.
            if (Singleton<global::Studio.Studio>.Instance == null ||
                Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
                throw new Exception("studio_set_enabled: Studio is not active.");

            ObjectCtrlInfo oci;
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out oci))
                throw new Exception("studio_set_enabled: objectId " + objectId + " not found.");

            // GetType returns the concrete subclass, so SetEnable is found even though oci is
            // typed as the base ObjectCtrlInfo.
            Type t = oci.GetType();

            // Try SetEnable(bool, bool) first, then SetEnable(bool).
            MethodInfo setEnable = t.GetMethod("SetEnable",
                BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(bool), typeof(bool) }, null);
            // GetMethod matches the exact parameter types, so a SetEnable with other parameter
            // types does not count here or below.
            if (setEnable != null)
            {
                // The second argument is always passed as false, whatever enable is. An exception
                // thrown inside SetEnable comes out of Invoke wrapped in a
                // TargetInvocationException.
                setEnable.Invoke(oci, new object[] { enable, false });
                return "Enable set on objectId=" + objectId + " (" + t.Name + "): enable=" + enable + ".";
            }

            // This lookup runs only when the two-argument overload is absent, so at most one
            // SetEnable call is made per request.
            MethodInfo setEnable1 = t.GetMethod("SetEnable",
                BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(bool) }, null);
            if (setEnable1 != null)
            {
                setEnable1.Invoke(oci, new object[] { enable });
                return "Enable set on objectId=" + objectId + " (" + t.Name + "): enable=" + enable + ".";
            }

            // This is reached only when both lookups return null, so nothing on the object has
            // been changed.
            throw new Exception("studio_set_enabled: " + t.Name + " has no SetEnable method. Use studio_set_visibility for render-only toggling.");
        }
    }
}
