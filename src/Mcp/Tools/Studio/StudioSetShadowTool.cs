/*
 * Exposes a tool with two independent shadow switches for a running Studio scene. charaShadow is
 * written into SceneInfo through EnvironmentReflection.SetCharaShadow and then applied to every
 * Renderer under each loaded character. shadowEnabled sets the shadow mode of every directional
 * Light found in the scene. Execute runs Apply through KKMCPPlugin.RunOnMainThreadSync, and the
 * summary lists each switch that was applied.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Toggle Studio shadow rendering:
    ///   - charaShadow (mirrors SceneInfo.charaShadow): flips Renderer.receiveShadows on every loaded character.
    ///   - shadowEnabled (directional light shadow on/off): flips the scene's directional Light.shadows
    ///     between LightShadows.Soft and LightShadows.None.
    /// Both fields are optional — omitted ones are left as-is.
    /// </summary>
    internal class StudioSetShadowTool : ITool
    {
        public string Name { get { return "studio_set_shadow"; } }
        public string Description
        {
            get
            {
                return "Toggle Studio shadow rendering. charaShadow flips Renderer.receiveShadows on every " +
                       "loaded character and writes SceneInfo.enableShadow. shadowEnabled flips the scene's " +
                       "directional Light.shadows between Soft and None. Both fields optional. " +
                       "Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    {
                        "properties", new JObject
                        {
                            { "charaShadow", new JObject
                                {
                                    { "type", "boolean" },
                                    { "description", "Whether characters receive shadows (mirrors SceneInfo.charaShadow)." }
                                }
                            },
                            { "shadowEnabled", new JObject
                                {
                                    { "type", "boolean" },
                                    { "description", "Master directional-light shadow toggle (Soft when true, None when false)." }
                                }
                            }
                        }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object becomes empty, which yields the no-fields-changed message.
            var args = arguments ?? new JObject();
            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(args), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(JObject args)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
                throw new Exception("studio_set_shadow: Studio is not active.");

            SceneInfo info = Singleton<global::Studio.Studio>.Instance.sceneInfo;
            var changed = new List<string>();

            // An explicit JSON null counts as omitted. SceneInfo is updated first and the
            // renderers second; ApplyCharaShadow swallows its own errors, so the summary reports
            // the value either way.
            if (args["charaShadow"] != null && args["charaShadow"].Type != JTokenType.Null)
            {
                bool charaShadow = args["charaShadow"].Value<bool>();
                EnvironmentReflection.SetCharaShadow(info, charaShadow);
                ApplyCharaShadow(charaShadow);
                changed.Add("charaShadow=" + charaShadow);
            }

            if (args["shadowEnabled"] != null && args["shadowEnabled"].Type != JTokenType.Null)
            {
                bool enable = args["shadowEnabled"].Value<bool>();
                int n = 0;
                // FindObjectsOfType returns the loaded, active Light objects across the whole
                // scene, not only ones Studio created. Non-directional lights are skipped and keep
                // their shadow setting.
                foreach (Light l in UnityEngine.Object.FindObjectsOfType(typeof(Light)))
                {
                    if (l == null) continue;
                    if (l.type != LightType.Directional) continue;
                    // true selects soft shadows and false turns them off; this switch never sets
                    // hard shadows.
                    l.shadows = enable ? LightShadows.Soft : LightShadows.None;
                    n++;
                }
                // n counts the directional lights that were set, giving for example
                // shadowEnabled=True(2 directional); with no directional light the count is 0 and
                // the field is still listed.
                changed.Add("shadowEnabled=" + enable + "(" + n + " directional)");
            }

            if (changed.Count == 0) return "studio_set_shadow: no fields changed.";
            return "Shadow updated: " + string.Join(", ", changed.ToArray()) + ".";
        }

        // Walk every loaded character's Renderers and flip receiveShadows. Read defensively —
        // any failure is swallowed rather than crashing the tool.
        private static void ApplyCharaShadow(bool enabled)
        {
            // One try wraps the whole walk: an exception stops it, and renderers already changed
            // keep the new value.
            try
            {
                // Iterates Studio.dicInfo and keeps only entries whose value is an OCIChar with a
                // non-null charInfo and gameObject; other object kinds are passed over.
                Dictionary<global::Studio.TreeNodeObject, ObjectCtrlInfo> dict =
                    Singleton<global::Studio.Studio>.Instance != null ? Singleton<global::Studio.Studio>.Instance.dicInfo : null;
                if (dict == null) return;
                foreach (KeyValuePair<global::Studio.TreeNodeObject, ObjectCtrlInfo> kv in dict)
                {
                    OCIChar ch = kv.Value as OCIChar;
                    if (ch == null) continue;
                    if (ch.charInfo == null) continue;
                    var go = ch.charInfo.gameObject;
                    if (go == null) continue;
                    // The true argument includes renderers on inactive children, so parts hidden
                    // now already carry the setting when shown again.
                    Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rs.Length; i++)
                    {
                        if (rs[i] == null) continue;
                        rs[i].receiveShadows = enabled;
                    }
                }
            }
            catch { }
        }
    }
}
