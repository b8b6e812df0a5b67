/*
 * Changes a Studio character's kinematic state: the global none/FK/IK mode and the per-group FK
 * and IK activation flags. Execute reads the JSON by hand. It maps the mode string to
 * OICharInfo.KinematicMode, reads the two optional bool arrays and rejects a call that supplies
 * none of the three. Apply then runs through KKMCPPlugin.RunOnMainThreadSync. It writes the flags
 * and mode into the character's OICharInfo and calls OCIChar.ActiveKinematicMode. That call makes
 * the stored state take effect, so Apply calls it after every write.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Set the kinematic mode (FK / IK / none) and the per-group FK / IK activation flags on an
    /// OCIChar, then re-applies the state through <c>OCIChar.ActiveKinematicMode</c>.
    /// </summary>
    internal class StudioSetKinematicModeTool : ITool
    {
        public string Name { get { return "studio_set_kinematic_mode"; } }
        public string Description
        {
            get
            {
                return "Update kinematic state on a Studio character. mode (none/FK/IK) is " +
                       "the global radio-button toggle. activeFK[] / activeIK[] are per-group " +
                       "bool arrays (length matches studio_get_kinematic_state's arrays — typically " +
                       "8) for individual bone-group checkboxes — studio_set_kinematic_mode used " +
                       "to expose mode only. All fields optional; supply any subset. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();

                JObject objId = new JObject();
                objId["type"] = "integer";
                objId["minimum"] = 0;
                objId["description"] = "dicKey of the OCIChar target.";
                props["objectId"] = objId;

                JObject mode = new JObject();
                mode["type"] = "string";
                JArray modeEnum = new JArray();
                modeEnum.Add("none");
                modeEnum.Add("FK");
                modeEnum.Add("IK");
                mode["enum"] = modeEnum;
                mode["description"] = "Global kinematic mode (radio button). Optional.";
                props["mode"] = mode;

                JObject fk = new JObject();
                fk["type"] = "array";
                JObject fkItem = new JObject();
                fkItem["type"] = "boolean";
                fk["items"] = fkItem;
                fk["description"] = "Per-group FK activation (one bool per bone group). Optional.";
                props["activeFK"] = fk;

                JObject ik = new JObject();
                ik["type"] = "array";
                JObject ikItem = new JObject();
                ikItem["type"] = "boolean";
                ik["items"] = ikItem;
                ik["description"] = "Per-group IK activation (one bool per bone group). Optional.";
                props["activeIK"] = ik;

                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("objectId");
                schema["required"] = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_set_kinematic_mode: arguments required.");
            }

            // objectId is read with Value<int>(), so a value that cannot be converted throws
            // before any Studio work.
            int objectId = arguments["objectId"].Value<int>();

            string modeStr = null;
            // A mode set to JSON null is treated as omitted.
            if (arguments["mode"] != null && arguments["mode"].Type != JTokenType.Null)
            {
                modeStr = arguments["mode"].Value<string>();
            }
            global::Studio.OICharInfo.KinematicMode? mode = null;
            // An empty string also counts as omitted. Matching is case-sensitive, so "fk" or "Ik"
            // reaches the default branch and throws.
            if (!string.IsNullOrEmpty(modeStr))
            {
                switch (modeStr)
                {
                    case "none": mode = global::Studio.OICharInfo.KinematicMode.None; break;
                    case "FK":   mode = global::Studio.OICharInfo.KinematicMode.FK;   break;
                    case "IK":   mode = global::Studio.OICharInfo.KinematicMode.IK;   break;
                    default:
                        throw new Exception("studio_set_kinematic_mode: mode must be 'none' / 'FK' / 'IK'.");
                }
            }

            bool[] activeFK = ReadBoolArray(arguments, "activeFK");
            bool[] activeIK = ReadBoolArray(arguments, "activeIK");

            // At least one of the three must be present. An empty array still counts as present,
            // because it is non-null.
            if (!mode.HasValue && activeFK == null && activeIK == null)
            {
                throw new Exception("studio_set_kinematic_mode: provide at least one of mode / activeFK / activeIK.");
            }

            string msg = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, mode, activeFK, activeIK);
            }, 10000);

            return MakerContextLike.SuccessResult(msg);
        }

        /// <summary>
        /// Returns null when the key is missing or is not a JSON array, so a scalar such as true is
        /// treated like an absent field. Any element that is not a boolean becomes false. For
        /// example, [true, 1, null] gives [true, false, false].
        /// </summary>
        private static bool[] ReadBoolArray(JObject args, string name)
        {
            if (args == null) return null;
            JArray arr = args[name] as JArray;
            if (arr == null) return null;
            bool[] result = new bool[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                result[i] = arr[i] != null && arr[i].Type == JTokenType.Boolean ? arr[i].Value<bool>() : false;
            }
            return result;
        }

        private static string Apply(int objectId, global::Studio.OICharInfo.KinematicMode? mode,
                                    bool[] activeFK, bool[] activeIK)
        {
            if (global::Studio.Studio.Instance == null || global::Studio.Studio.Instance.dicObjectCtrl == null)
            {
                throw new Exception("Studio is not active.");
            }

            global::Studio.ObjectCtrlInfo info;
            if (!global::Studio.Studio.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
            {
                throw new Exception("studio_set_kinematic_mode: objectId " + objectId + " not found.");
            }

            global::Studio.OCIChar target = info as global::Studio.OCIChar;
            if (target == null)
            {
                throw new Exception("studio_set_kinematic_mode: objectId " + objectId + " is not an OCIChar.");
            }

            // The flag arrays and the mode live on oiCharInfo. Apply edits them in place before
            // re-applying them.
            global::Studio.OICharInfo charInfo = target.oiCharInfo;
            if (charInfo == null)
            {
                throw new Exception("studio_set_kinematic_mode: OCIChar.oiCharInfo is null.");
            }

            List<string> changed = new List<string>();

            // Flags are written before the mode is re-applied, so ActiveKinematicMode sees the new
            // per-group values.
            if (activeFK != null)
            {
                // The count reports how many slots were overwritten. If an empty array overwrites
                // nothing, it is left out of the change summary.
                int n = WriteBoolArray(charInfo.activeFK, activeFK);
                if (n > 0) changed.Add("activeFK(" + n + ")");
            }
            if (activeIK != null)
            {
                int n = WriteBoolArray(charInfo.activeIK, activeIK);
                if (n > 0) changed.Add("activeIK(" + n + ")");
            }
            if (mode.HasValue)
            {
                charInfo.kinematicMode = mode.Value;
                changed.Add("mode=" + mode.Value.ToString());
            }

            // This runs even when only flags changed, using the stored mode (new or unchanged) so
            // the flag edits take effect.
            target.ActiveKinematicMode(charInfo.kinematicMode, true, true);

            return "Kinematic state updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }

        /// <summary>
        /// Copies the overlapping prefix only. With a target of length 8 and a source of length 3,
        /// slots 0 to 2 are overwritten, slots 3 to 7 keep their values and the method returns 3.
        /// Extra source elements beyond the target length are ignored.
        /// </summary>
        private static int WriteBoolArray(bool[] target, bool[] source)
        {
            if (target == null || source == null) return 0;
            int n = Math.Min(target.Length, source.Length);
            for (int i = 0; i < n; i++)
            {
                target[i] = source[i];
            }
            return n;
        }
    }
}
