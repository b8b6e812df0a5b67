/*
 * Exposes a tool that reports on, adds or removes a wobble driver component under a Studio
 * object's transform, reaching the plugin that owns that component only through reflection. The
 * static constructor resolves the plugin's types and its attach method once, and the instance
 * constructor refuses to build when that lookup failed. Execute checks the arguments, then hands
 * the work to the main thread, where Run resolves the object's transform and attaches or destroys
 * the driver. Describe then builds the JSON report, which Execute wraps as one text content item.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.LiquidWobbleMPB
{
    /// <summary>
    /// Controls LiquidWobbleMPBPlugin's motion-driven wobble driver
    /// (LiquidWobbleMPBEffect) on a Studio object's cast. Discovered
    /// reflectively so the plugin DLL stays an optional dependency —
    /// KK_KKMCP still loads without it.
    ///
    /// The driver gives CloXray/Liquid materials wobble when the object
    /// moves or rotates (Timeline guideObjectPos/Rot on it or a parent
    /// folder). Attach only adds a driver when none is present; detach
    /// removes all copies.
    /// </summary>
    class StudioLiquidWobbleTool : ITool
    {
        /// <summary>
        /// CountLiquidMaterials and Describe both compare shader names to this by exact string
        /// equality.
        /// </summary>
        const string LiquidShader = "CloXray/Liquid";

        // Driver properties exposed for inspection via status.
        static readonly string[] _effectProps = {
            "MaxWobble", "WobbleSpeed", "Recovery",
            "ThrustSlosh", "ThrustSloshGain", "ScaleMultiplier",
            "SetupReadPeriod"
        };

        /// <summary>
        /// Used both to search the transform tree for the driver and to read its tunable
        /// properties.
        /// </summary>
        static readonly Type _effectType;
        static readonly MethodInfo _attachWobbleTo;
        static readonly PropertyInfo _cfgEnabled;
        /// <summary>
        /// True only when the effect type, the AutoBodyReveal type and its
        /// AttachWobbleTo(GameObject) method are all found; the plugin class and CfgEnabled are
        /// optional.
        /// </summary>
        public static readonly bool Available;

        static StudioLiquidWobbleTool()
        {
            // The statics are computed once, so an assembly loaded after the first use of this
            // class is never seen.
            _effectType    = ResolveType("LiquidWobbleMPB.LiquidWobbleMPBEffect");
            Type autoReveal = ResolveType("LiquidWobbleMPB.AutoBodyReveal");
            Type pluginType = ResolveType("LiquidWobbleMPB.LiquidWobbleMPBPlugin");

            // Returning early leaves _attachWobbleTo and _cfgEnabled null.
            if (_effectType == null || autoReveal == null) { Available = false; return; }

            // Only a public static overload taking a single GameObject matches.
            _attachWobbleTo = autoReveal.GetMethod(
                "AttachWobbleTo",
                BindingFlags.Public | BindingFlags.Static,
                null, new Type[] { typeof(GameObject) }, null);
            // Without the plugin class, status output simply omits pluginEnabled.
            if (pluginType != null)
                _cfgEnabled = pluginType.GetProperty(
                    "CfgEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            Available = _attachWobbleTo != null;
        }

        /// <summary>
        /// Returns the first loaded assembly that defines the full name, or null when none does.
        /// </summary>
        static Type ResolveType(string fullName)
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

        /// <summary>Tool-factory ctor; throws when the mod is absent so the tool is skipped.</summary>
        public StudioLiquidWobbleTool()
        {
            // Failing here keeps an unusable tool from being constructed at all.
            if (!Available) throw new Exception("LiquidWobbleMPB mod not loaded — studio_liquid_wobble unavailable.");
        }

        public string Name { get { return "studio_liquid_wobble"; } }
        public string Description { get { return "Manage Clo LiquidWobbleMPB's motion-driven wobble driver on a Studio object. action='status' (default) reports whether the driver is attached and which materials use CloXray/Liquid; 'attach' adds the driver (the object needs a CloXray/Liquid material first — see studio_set_item_material_shader); 'detach' removes it. Attached objects are saved with the scene by the plugin. Moving or rotating the object (e.g. Timeline guideObjectPos/Rot on it or a parent folder) then sloshes the liquid; tune via the material's MaxWobble / WobbleSpeed / Recovery / ThrustSlosh* properties with studio_set_item_material. Requires Studio mode and the LiquidWobbleMPB plugin."; } }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject();
                schema["type"] = "object";
                var props = new JObject();
                var oid = new JObject();
                oid["type"] = "integer";
                oid["minimum"] = 0;
                oid["description"] = "dicKey of the Studio object (usually the liquid OCIItem).";
                props["objectId"] = oid;
                var act = new JObject();
                act["type"] = "string";
                act["enum"] = new JArray { "status", "attach", "detach" };
                act["description"] = "status (default) | attach | detach.";
                props["action"] = act;
                schema["properties"] = props;
                var req = new JArray();
                req.Add("objectId");
                schema["required"] = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null)
                throw new Exception("studio_liquid_wobble: objectId required.");
            // objectId is required; action falls back to status when it is absent or explicitly
            // JSON null.
            int objectId = arguments["objectId"].Value<int>();
            string action = "status";
            if (arguments["action"] != null && arguments["action"].Type != Newtonsoft.Json.Linq.JTokenType.Null)
                action = arguments["action"].Value<string>();
            if (action != "status" && action != "attach" && action != "detach")
                throw new Exception("studio_liquid_wobble: action must be status | attach | detach.");

            // Unity component and scene access belongs on the main thread, so all of Run executes
            // there and blocks this caller until it finishes or the 10000 limit passes.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId, action), 10000);

            var content = new JObject();
            content["type"] = "text";
            // The report is serialized compactly into the text field rather than returned as
            // structured JSON.
            content["text"] = result.ToString(Formatting.None);
            var arr = new JArray();
            arr.Add(content);
            return new JObject { ["content"] = arr };
        }

        static JObject Run(int objectId, string action)
        {
            // Throws when Studio is inactive, the id is unknown or the object has no transform
            // target.
            Transform root = ResolveTargetRoot(objectId);

            if (action == "attach")
            {
                // Only attach when no driver is present yet.
                if (FindEffect(root) == null)
                {
                    // Attach needs at least one liquid material slot under root, otherwise it
                    // throws before touching the plugin.
                    if (CountLiquidMaterials(root) == 0)
                        throw new Exception("studio_liquid_wobble: objectId " + objectId +
                            " has no CloXray/Liquid material. Switch the liquid material first with studio_set_item_material_shader.");
                    // Null target because the method is static.
                    _attachWobbleTo.Invoke(null, new object[] { root.gameObject });
                    // Re-checking confirms the plugin actually added a component instead of
                    // silently doing nothing.
                    if (FindEffect(root) == null)
                        throw new Exception("studio_liquid_wobble: AttachWobbleTo did not add a driver.");
                }
            }
            else if (action == "detach")
            {
                // Destroy all copies of the driver.
                foreach (Component c in root.GetComponentsInChildren(_effectType, true))
                    if (c != null) UnityEngine.Object.Destroy(c);
            }

            // Every action, including status, ends with the same report.
            return Describe(objectId, root, action);
        }

        /// <summary>
        /// The returned transform is the guide object's target, which is the root for every
        /// component and renderer search in this class.
        /// </summary>
        static Transform ResolveTargetRoot(int objectId)
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("studio_liquid_wobble: Studio is not active.");
            ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
                throw new Exception("studio_liquid_wobble: objectId " + objectId + " not found.");
            if (oci.guideObject == null || oci.guideObject.transformTarget == null)
                throw new Exception("studio_liquid_wobble: objectId " + objectId + " has no transform target.");
            return oci.guideObject.transformTarget;
        }

        static Component FindEffect(Transform root)
        {
            return root.GetComponentInChildren(_effectType, true);
        }

        /// <summary>
        /// Counts material slots, not renderers, so one renderer using the liquid material twice
        /// adds 2; callers only test for zero.
        /// </summary>
        static int CountLiquidMaterials(Transform root)
        {
            int n = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterials == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.shader != null && m.shader.name == LiquidShader)
                        n++;
                }
            }
            return n;
        }

        static JObject Describe(int objectId, Transform root, string action)
        {
            var res = new JObject();
            res["ok"] = true;
            res["objectId"] = objectId;
            res["action"] = action;

            if (_cfgEnabled != null)
            {
                // A non-bool value makes the cast throw, which leaves pluginEnabled out of the
                // report.
                try { res["pluginEnabled"] = (bool)_cfgEnabled.GetValue(null, null); }
                catch { }
            }

            var mats = new JArray();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterials == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    if (m.shader.name != LiquidShader) continue;
                    var entry = new JObject();
                    entry["renderer"] = r.name;
                    // Strips the suffix Unity appends to instanced material names, so "Water
                    // (Instance)" is reported as "Water".
                    entry["material"] = m.name.Replace(" (Instance)", "");
                    mats.Add(entry);
                }
            }
            res["liquidMaterials"] = mats;

            // Unity's Destroy only takes effect at the end of the frame, so a just-destroyed
            // driver would still be found; after detach, attached is reported false without
            // searching.
            Component eff = action == "detach" ? null : FindEffect(root);
            res["attached"] = eff != null;
            if (eff != null)
            {
                res["driverObject"] = eff.gameObject.name;
                var beh = eff as UnityEngine.Behaviour;
                // driverEnabled appears only when the component is a Behaviour.
                if (beh != null) res["driverEnabled"] = beh.enabled;
                var props = new JObject();
                foreach (string pn in _effectProps)
                {
                    // Properties that are missing, throw on read or are not floats are skipped, so
                    // the driver object may be partial or empty.
                    PropertyInfo pi = _effectType.GetProperty(pn,
                        BindingFlags.Public | BindingFlags.Instance);
                    if (pi == null) continue;
                    try
                    {
                        object v = pi.GetValue(eff, null);
                        if (v is float) props[pn] = (float)v;
                    }
                    catch { }
                }
                res["driver"] = props;
            }
            return res;
        }
    }
}
