/*
 * Applies a sparse patch of facial state to one Studio character. Execute reads and checks
 * objectId on the calling thread, then hands Apply to KKMCPPlugin.RunOnMainThreadSync and wraps
 * the returned summary in a success result. Apply looks the id up in Studio's dicObjectCtrl and
 * requires an OCIChar. It then applies each supplied field through the matching OCIChar method in
 * a fixed order: expression categories, the three 0..1 floats, the look patterns and tears level,
 * then lip sync and blink. The Try helpers decide whether a field was supplied, and each applied
 * field adds one entry to the summary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Description placeholder.
    /// </summary>
    internal class StudioSetFaceStateTool : ITool
    {
        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Name { get { return "studio_set_face_state"; } }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public string Description
        {
            get
            {
                return "Update expression / eye / mouth / cheek / tear state on a Studio character. " +
                       "All non-id fields are optional (sparse patch). " +
                       "expression is an array of {category:0..7, active:bool}. " +
                       "eyesLookPtn / neckLookPtn are integer pattern indexes matching the UI dropdowns. " +
                       "mouthOpen / eyesOpen / blushRate are 0..1. Requires Studio mode.";
            }
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                // Only objectId is required; every other property is a patch field. The minimum
                // and maximum bounds describe the input for callers, while Apply forwards values
                // as parsed without clamping them.
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target."
                };
                props["expression"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Enable / disable expression categories 0..7.",
                    ["items"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject
                        {
                            ["category"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 7 },
                            ["active"] = new JObject { ["type"] = "boolean" }
                        },
                        ["required"] = new JArray { "category", "active" }
                    }
                };
                AddUnitFloat(props, "eyesOpen", "Eye open 0..1 (0=closed, 1=open).");
                AddUnitFloat(props, "mouthOpen", "Mouth open 0..1.");
                // Apply forwards this value to SetHohoAkaRate.
                AddUnitFloat(props, "blushRate", "Cheek blush (ほほ赤) 0..1.");
                AddIntGE0(props, "eyesLookPtn", "Eye look pattern index (from Studio's 目線 dropdown).");
                AddIntGE0(props, "neckLookPtn", "Neck look pattern index (from Studio's 首 dropdown).");
                // The bound is 10 rather than the UI's 3. Apply casts the value to byte, which
                // leaves every value in 0..10 unchanged.
                props["tearsLv"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 10,
                    ["description"] = "Tears level (涙). Typical range 0..3 in the UI."
                };
                AddBool(props, "lipSync", "Enable the lip-sync-to-voice animation.");
                AddBool(props, "blink", "Enable auto-blink.");

                schema["properties"] = props;
                schema["required"] = new JArray { "objectId" };
                return schema;
            }
        }

        /// <summary>
        /// Builders used only by InputSchema, so the repeated property shapes stay identical.
        /// </summary>
        private static void AddUnitFloat(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "number",
                ["minimum"] = 0.0,
                ["maximum"] = 1.0,
                ["description"] = desc
            };
        }

        private static void AddIntGE0(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 0,
                ["description"] = desc
            };
        }

        private static void AddBool(JObject props, string name, string desc)
        {
            props[name] = new JObject { ["type"] = "boolean", ["description"] = desc };
        }

        /// <summary>
        /// Description placeholder.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            // objectId is read before the work is scheduled, so a missing or null id throws at
            // once and nothing runs in Studio.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_set_face_state: objectId required.");
            int objectId = arguments["objectId"].Value<int>();

            // arguments is captured by the closure as it is and read only inside Apply.
            string message = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, arguments),
                10000
            );

            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(int objectId, JObject args)
        {
            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            ObjectCtrlInfo info;
            // An existing key can still belong to an object that is not a character; the as-cast
            // below separates that case from a missing key so each gets its own message.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception("studio_set_face_state: objectId " + objectId + " not found.");

            OCIChar ci = info as OCIChar;
            if (ci == null)
                throw new Exception("studio_set_face_state: objectId " + objectId + " is not an OCIChar.");

            var applied = new List<string>();

            // Expression categories — array of { category, active } patches.
            JArray expression = args["expression"] as JArray;
            // A non-array expression value counts as absent because of the as-cast. Entries that
            // are not objects, or that lack category or active, are skipped and not counted. For
            // example, [{category:1,active:true}, 5, {category:2}] applies one entry and reports
            // expression(1), and an array with no usable entry adds nothing to the summary.
            if (expression != null)
            {
                int n = 0;
                foreach (var tok in expression)
                {
                    var obj = tok as JObject;
                    if (obj == null) continue;
                    if (obj["category"] == null || obj["active"] == null) continue;
                    int category = obj["category"].Value<int>();
                    bool active = obj["active"].Value<bool>();
                    ci.EnableExpressionCategory(category, active);
                    n++;
                }
                if (n > 0) applied.Add("expression(" + n + ")");
            }

            float v;
            // Each setter runs only when TryFloat found the field, and the summary shows the value
            // as parsed.
            if (TryFloat(args, "eyesOpen", out v)) { ci.ChangeEyesOpen(v); applied.Add("eyesOpen=" + v); }
            if (TryFloat(args, "mouthOpen", out v)) { ci.ChangeMouthOpen(v); applied.Add("mouthOpen=" + v); }
            if (TryFloat(args, "blushRate", out v)) { ci.SetHohoAkaRate(v); applied.Add("blushRate=" + v); }

            int ptn;
            // ChangeLookEyesPtn receives true as a second argument, while ChangeLookNeckPtn takes
            // the index alone.
            if (TryInt(args, "eyesLookPtn", out ptn)) { ci.ChangeLookEyesPtn(ptn, true); applied.Add("eyesLookPtn=" + ptn); }
            if (TryInt(args, "neckLookPtn", out ptn)) { ci.ChangeLookNeckPtn(ptn); applied.Add("neckLookPtn=" + ptn); }
            if (TryInt(args, "tearsLv", out ptn)) { ci.SetTearsLv((byte)ptn); applied.Add("tearsLv=" + ptn); }

            bool b;
            if (TryBool(args, "lipSync", out b)) { ci.ChangeLipSync(b); applied.Add("lipSync=" + b); }
            if (TryBool(args, "blink", out b)) { ci.ChangeBlink(b); applied.Add("blink=" + b); }

            // This is reached when every field was absent or null, or when the expression array
            // had no usable entry.
            if (applied.Count == 0)
                return "No face-state fields changed for objectId=" + objectId + ".";

            return "Face state updated on objectId=" + objectId + ": " + string.Join(", ", applied.ToArray()) + ".";
        }

        /// <summary>
        /// The three Try helpers share one rule: a field that is missing or JSON null returns false
        /// and leaves the out value at 0, 0 or false, so leaving a field out never resets it. A
        /// present value is converted with Value&lt;T&gt;.
        /// </summary>
        private static bool TryFloat(JObject args, string name, out float v)
        {
            v = 0f;
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return false;
            v = args[name].Value<float>();
            return true;
        }

        private static bool TryInt(JObject args, string name, out int v)
        {
            v = 0;
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return false;
            v = args[name].Value<int>();
            return true;
        }

        private static bool TryBool(JObject args, string name, out bool v)
        {
            v = false;
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) return false;
            v = args[name].Value<bool>();
            return true;
        }
    }
}
