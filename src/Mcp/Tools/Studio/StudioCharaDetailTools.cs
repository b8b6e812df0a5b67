/*
 * Five MCP tools read and write a Studio character's detail state: juice (siru) levels, tears,
 * skin gloss, wet rate, nipple and underhair toggles, eye highlight, cheek gloss and body shape
 * values. Each Execute checks objectId, then hands the work to KKMCPPlugin.RunOnMainThreadSync
 * with the same 5000 argument, where FindCharacter resolves the OCIChar and its charInfo
 * controller. Reads and writes go through CharaDetailReflection helpers that try several member
 * names on the controller and its fileStatus, fileBody and fileFace parts, so one tool works
 * across layouts where only some members exist. The getter returns a JSON snapshot. Each setter
 * touches only the arguments that are present and non-null, and reports what it applied through
 * MakerContextLike.SuccessResult.
 */
using System;
using System.Collections.Generic;
using KKMCP.Mcp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_detail_get — snapshot the "detail" knobs on a character in
    /// Studio: juice levels (siru) + tears, skin gloss + wet rate, eye highlights,
    /// cheek gloss, and the body shape values.
    /// Requires Studio mode.
    /// </summary>
    internal class StudioCharaDetailGetTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_detail_get"; }
        }

        public string Description
        {
            get {
                return "Snapshot character detail state for one OCIChar. Returns juice (siru) "
                     + "levels, tears, skin gloss / wet rate, eye-highlight flag, cheek "
                     + "gloss, and the body shape-value array. Some fields are KK-only "
                     + "and read back as their default on KKS. Requires Studio mode.";
            }
        }

        /// <summary>
        /// Only objectId is declared; the reply shape is whatever Run builds, not described here.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // An absent key, a null arguments object and an explicit JSON null are all rejected
            // before any main-thread work is queued.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_detail_get: objectId required.");
            var objectId = arguments["objectId"].Value<int>();

            // Run reads Unity objects, so it is marshalled to the main thread; the caller gets
            // back the JObject that Run returns, and any exception Run throws goes to that call.
            var json = KKMCPPlugin.RunOnMainThreadSync<JObject>(() => Run(objectId), 5000);
            // The snapshot is serialized compactly and returned as one text content item, not as
            // structured JSON fields.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = json.ToString(Formatting.None) }
                }
            };
        }

        /// <summary>
        /// Builds a flat object with one key per detail. Each value comes from a chain of lookups
        /// in which the language's ?? operator moves to the next candidate whenever a lookup yields
        /// null, ending in a fixed default.
        /// </summary>
        private static JObject Run(int objectId)
        {
            // Only charInfo is used; a found character with no controller throws rather than
            // returning a partial snapshot.
            var chaCtrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_detail_get").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_detail_get: OCIChar.charInfo is null.");

            var res = new JObject();
            res["objectId"] = objectId;
            // A missing fileParam yields a JSON null name instead of an error.
            res["name"] = chaCtrl.fileParam != null ? chaCtrl.fileParam.fullname : null;

            // Juice
            res["siruFrontTop"] = CharaDetailReflection.GetSiruLevel(chaCtrl, 0);
            // Siru indices map 0 = front top, 1 = front bottom, 2 = back top, 3 = back bottom.
            // StudioCharaSetJuiceTool.Apply uses the same mapping, so both must change together.
            res["siruFrontBot"] = CharaDetailReflection.GetSiruLevel(chaCtrl, 1);
            res["siruBackTop"]  = CharaDetailReflection.GetSiruLevel(chaCtrl, 2);
            res["siruBackBot"]  = CharaDetailReflection.GetSiruLevel(chaCtrl, 3);
            // tearsLv is read as a byte with 0 as its fallback, so a character without the field
            // reports tears 0.
            res["tearsLevel"]   = CharaDetailReflection.TryGetByte(chaCtrl.fileStatus, "tearsLv", 0);

            // Skin
            res["skinGloss"]        = CharaDetailReflection.TryGetFloat(chaCtrl, "skinGloss")
                                      ?? CharaDetailReflection.TryGetFloat(chaCtrl.fileBody, "skinGlossPower")
                                      ?? CharaDetailReflection.TryGetFloat(chaCtrl.fileStatus, "skinGlossPower")
                                      ?? 0f;
            // Like skinGloss above, the first member that resolves wins. For example, if the
            // controller has no wetRate but does have skinTuyaRate = 0.4, the result is 0.4, and
            // fileStatus is never consulted. If nothing resolves, the value is 0.
            res["wetRate"]          = CharaDetailReflection.TryGetFloat(chaCtrl, "wetRate")
                                      ?? CharaDetailReflection.TryGetFloat(chaCtrl, "skinTuyaRate")
                                      ?? CharaDetailReflection.TryGetFloat(chaCtrl.fileStatus, "skinTuyaRate")
                                      ?? CharaDetailReflection.TryGetFloat(chaCtrl.fileStatus, "wetRate")
                                      ?? 0f;
            // A toggle that cannot be read is reported as false, the same as one that is present
            // and off.
            res["nippleVisible"]    = CharaDetailReflection.TryGetBool(chaCtrl.fileStatus, "nipple") ?? false;
            res["underhairVisible"] = CharaDetailReflection.TryGetBool(chaCtrl.fileStatus, "underhair") ?? false;

            // Eye highlight — KK stores this inverted (hideEyesHighlight); otherwise try eyesHighlight / eyeHighlight.
            // KKS may not have it; return true (treat as shown) if unknown.
            bool? hideInvert = CharaDetailReflection.TryGetBool(chaCtrl.fileStatus, "hideEyesHighlight");
            // The conditional operator binds looser than ??, so the whole
            // eyesHighlight/eyeHighlight chain is inside the false branch. Those fallbacks are
            // consulted only when hideEyesHighlight cannot be read. For example, hideEyesHighlight
            // = true gives showDirect = false, regardless of the other fields.
            bool? showDirect = hideInvert.HasValue
                ? !hideInvert.Value
                : CharaDetailReflection.TryGetBool(chaCtrl.fileStatus, "eyesHighlight")
                  ?? CharaDetailReflection.TryGetBool(chaCtrl.fileFace, "eyeHighlight");
            // When none of the three members is readable, the highlight is reported as shown.
            res["eyeHighlight"] = showDirect ?? true;

            // Cheek
            res["cheekGloss"] = CharaDetailReflection.TryGetFloat(chaCtrl.fileStatus, "cheekGlossPower")
                                ?? CharaDetailReflection.TryGetFloat(chaCtrl.fileFace, "cheekGlossPower")
                                ?? CharaDetailReflection.TryGetFloat(chaCtrl, "cheekGloss")
                                ?? 0f;

            // Body shape values (fileBody.shapeValueBody per KK layout)
            var shapeArr = new JArray();
            // A missing fileBody, or a shapeValueBody that is not a float[], yields an empty array
            // rather than an error.
            var b = chaCtrl.fileBody;
            if (b != null)
            {
                // The as cast turns any other runtime type into null, which skips the copy.
                var arr = CharaDetailReflection.GetFieldOrProp(b, "shapeValueBody") as float[];
                if (arr != null) for (int i = 0; i < arr.Length; i++) shapeArr.Add(arr[i]);
            }
            // Values keep their array index order, so position i in the reply is
            // shapeValueBody[i].
            res["shapeValueBody"] = shapeArr;

            return res;
        }
    }

    /// <summary>
    /// studio_chara_set_juice — apply juice (siru) levels and tears to an
    /// OCIChar. Unset fields are left unchanged.
    /// </summary>
    internal class StudioCharaSetJuiceTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_juice"; }
        }

        public string Description
        {
            get {
                // Apply does not clamp siru or tears values itself; the stated ranges come from
                // the schema and the game's own handling.
                return "Set juice (siru) levels and tears on an OCIChar. siru* are integer "
                     + "0..2 (0=none, 1=light, 2=heavy). tearsLevel is 0..3 typically. "
                     + "All non-id fields are optional. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var props = new JObject();
                AddInt(props, "objectId",        "dicKey of the OCIChar target.");
                AddSiru(props, "siruFrontTop");
                AddSiru(props, "siruFrontBot");
                AddSiru(props, "siruBackTop");
                AddSiru(props, "siruBackBot");
                // The schema accepts tears up to 10, although the description names 0..3 as the
                // usual range.
                props["tearsLevel"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 10, ["description"] = "Tears level (涙). Typical UI range 0..3." };

                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// Declares an integer with a lower bound of 0 and no upper bound.
        /// </summary>
        private static void AddInt(JObject props, string name, string desc)
        {
            props[name] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = desc };
        }

        /// <summary>
        /// Bounds siru to 0..2 in the schema, matching the three levels named in Description.
        /// </summary>
        private static void AddSiru(JObject props, string name)
        {
            props[name] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 2, ["description"] = "Siru level 0..2." };
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_juice: objectId required.");
            var objectId = arguments["objectId"].Value<int>();
            // The summary string from Apply becomes the tool result via SuccessResult.
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(objectId, arguments), 5000));
        }

        /// <summary>
        /// Applies each field that is present, in a fixed order: four siru slots, then tears. It
        /// collects a "name=value" entry for each field it applies, for the reply.
        /// </summary>
        private static string Apply(int objectId, JObject args)
        {
            var chaCtrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_juice").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_set_juice: OCIChar.charInfo is null.");

            var changed = new List<string>();
            // The indices match GetSiruLevel's slots in the getter.
            TrySiru(args, "siruFrontTop", 0, chaCtrl, changed);
            TrySiru(args, "siruFrontBot", 1, chaCtrl, changed);
            TrySiru(args, "siruBackTop",  2, chaCtrl, changed);
            TrySiru(args, "siruBackBot",  3, chaCtrl, changed);

            // Tears are handled in two steps: the stored tearsLv byte is written first, then
            // ChangeTearsRate is tried with the same level as an int.
            if (args["tearsLevel"] != null && args["tearsLevel"].Type != JTokenType.Null)
            {
                var lv = args["tearsLevel"].Value<int>();
                // The byte cast is unchecked by default, so out-of-range input wraps. For example,
                // 300 becomes 44 and -1 becomes 255, while ChangeTearsRate still receives the
                // uncast value.
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileStatus, "tearsLv", (byte)lv);
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeTearsRate", lv);
                // The log records the requested level, not a value read back, whether or not the
                // write or invoke found a target.
                changed.Add("tearsLevel=" + lv);
            }

            // A call with only objectId still succeeds and just reports that nothing changed.
            if (changed.Count == 0)
                return "studio_chara_set_juice: no fields changed.";
            return "Juice updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }

        /// <summary>
        /// Skips absent or null fields. Otherwise it writes the level through SetSiruLevel and logs
        /// "field=level", e.g. "siruBackTop=2".
        /// </summary>
        private static void TrySiru(JObject args, string field, int siruIndex, ChaControl chaCtrl, List<string> log)
        {
            if (args[field] == null || args[field].Type == JTokenType.Null) return;
            int lv = args[field].Value<int>();
            CharaDetailReflection.SetSiruLevel(chaCtrl, siruIndex, lv);
            log.Add(field + "=" + lv);
        }
    }

    /// <summary>
    /// studio_chara_set_skin — apply skin gloss, wet rate, nipple, and underhair
    /// toggles to an OCIChar. Unset fields stay unchanged.
    /// </summary>
    internal class StudioCharaSetSkinTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_skin"; }
        }

        public string Description
        {
            get {
                return "Set skin gloss / wet rate / nipple / underhair visibility on an OCIChar. "
                     + "skinGloss and wetRate are 0..1; nippleVisible / underhairVisible are "
                     + "booleans. All non-id fields are optional. Requires Studio mode.";
            }
        }

        /// <summary>
        /// All four detail fields are optional; the two floats use the shared 0..1 number shape
        /// from AddUnit.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var props = new JObject();
                props["objectId"]        = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." };
                AddUnit(props, "skinGloss", "Skin gloss strength 0..1.");
                AddUnit(props, "wetRate",   "Wet/sweat rate 0..1 (KK skinTuyaRate / KKS wetRate).");
                props["nippleVisible"]    = new JObject { ["type"] = "boolean", ["description"] = "Nipple visibility (ChaFileStatus.nipple)." };
                props["underhairVisible"] = new JObject { ["type"] = "boolean", ["description"] = "Underhair visibility (ChaFileStatus.underhair)." };

                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        private static void AddUnit(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "number",
                ["minimum"] = 0.0,
                ["maximum"] = 1.0,
                ["description"] = desc,
            };
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_skin: objectId required.");
            var objectId = arguments["objectId"].Value<int>();
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(objectId, arguments), 5000));
        }

        /// <summary>
        /// Each of the four fields is applied independently, in the order skinGloss, wetRate,
        /// nipple, underhair, and a field that is absent or null is skipped.
        /// </summary>
        private static string Apply(int objectId, JObject args)
        {
            var chaCtrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_skin").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_set_skin: OCIChar.charInfo is null.");

            var changed = new List<string>();

            if (args["skinGloss"] != null && args["skinGloss"].Type != JTokenType.Null)
            {
                // Clamp01 pins input to 0..1 before writing. For example, 1.7 becomes 1 and -0.2
                // becomes 0, and the clamped value is what gets logged.
                float v = Mathf.Clamp01(args["skinGloss"].Value<float>());
                // The same gloss is written both to the controller's skinGloss and to
                // fileBody.skinGlossPower, the first two members the getter reads, before the
                // refresh method is tried.
                CharaDetailReflection.SetFieldFirst(chaCtrl, "skinGloss", v);
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileBody, "skinGlossPower", v);
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeSettingSkinGloss");
                changed.Add("skinGloss=" + v);
            }

            if (args["wetRate"] != null && args["wetRate"].Type != JTokenType.Null)
            {
                float v = Mathf.Clamp01(args["wetRate"].Value<float>());
                // || short-circuits, so skinTuyaRate is tried only when the wetRate write reports
                // false.
                bool wrote = CharaDetailReflection.SetPropertyFirst(chaCtrl, "wetRate", v)
                          || CharaDetailReflection.SetPropertyFirst(chaCtrl, "skinTuyaRate", v);
                // The fileStatus fallbacks run only when neither controller property took the
                // value; both fallback writes are then attempted.
                if (!wrote)
                {
                    // Last-ditch: write to file structs too
                    CharaDetailReflection.SetPropertyFirst(chaCtrl.fileStatus, "skinTuyaRate", v);
                    CharaDetailReflection.SetPropertyFirst(chaCtrl.fileStatus, "wetRate", v);
                }
                // wetRate is logged even when none of the four writes succeeded.
                changed.Add("wetRate=" + v);
            }

            if (args["nippleVisible"] != null && args["nippleVisible"].Type != JTokenType.Null)
            {
                bool v = args["nippleVisible"].Value<bool>();
                // The fileStatus flag is set first, then ChangeNipRate is tried.
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileStatus, "nipple", v);
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeNipRate");
                changed.Add("nippleVisible=" + v);
            }

            if (args["underhairVisible"] != null && args["underhairVisible"].Type != JTokenType.Null)
            {
                bool v = args["underhairVisible"].Value<bool>();
                // Underhair only flips the stored flag; no refresh method is invoked for it.
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileStatus, "underhair", v);
                changed.Add("underhairVisible=" + v);
            }

            if (changed.Count == 0)
                return "studio_chara_set_skin: no fields changed.";
            return "Skin updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }
    }

    /// <summary>
    /// studio_chara_set_eyes — toggle the eye-highlight (瞳ハイライト) flag.
    /// KK stores it as hideEyesHighlight (inverted); KKS may expose something
    /// else entirely, in which case the field is a silent no-op on the KKS game
    /// even though the plugin loads.
    /// </summary>
    internal class StudioCharaSetEyesTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_eyes"; }
        }

        public string Description
        {
            get {
                return "Toggle the 瞳ハイライト (eye-highlight) flag on an OCIChar. Stored on KK "
                     + "as inverted ChaFileStatus.hideEyesHighlight; KKS may no-op silently "
                     + "if that field doesn't exist. Requires Studio mode.";
            }
        }

        /// <summary>
        /// eyeHighlight is optional; omitting it leads to the "no fields changed" reply.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"]      = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                        ["eyeHighlight"]  = new JObject { ["type"] = "boolean", ["description"] = "True = highlights visible, false = hidden." },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_eyes: objectId required.");
            var objectId = arguments["objectId"].Value<int>();
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(objectId, arguments), 5000));
        }

        private static string Apply(int objectId, JObject args)
        {
            var chaCtrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_eyes").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_set_eyes: OCIChar.charInfo is null.");

            var changed = new List<string>();
            if (args["eyeHighlight"] != null && args["eyeHighlight"].Type != JTokenType.Null)
            {
                // The stored flag is the inverse of the input: visible = true writes
                // hideEyesHighlight = false.
                bool visible = args["eyeHighlight"].Value<bool>();
                bool hidden = !visible;

                // KK: hideEyesHighlight is the inverted 瞳ハイライト switch.
                CharaDetailReflection.SetPropertyFirst(chaCtrl.fileStatus, "hideEyesHighlight", hidden);

                // Both refresh method names are tried in turn; whichever ones exist on the
                // controller run.
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeSettingEyeHighlight");
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeEyesHighlight");

                // Some KK revisions cascade these through cmpFace / customFace controller children.
                var cmpFace = CharaDetailReflection.GetFieldOrProp(chaCtrl, "cmpFace")
                            ?? CharaDetailReflection.GetFieldOrProp(chaCtrl, "customFace");
                // cmpFace is preferred and customFace is the fallback. If either resolves,
                // ChangeSettingEyeHighlight is also tried on that object.
                if (cmpFace != null)
                    CharaDetailReflection.TryInvoke(cmpFace, "ChangeSettingEyeHighlight");

                // The change is logged from the input even if none of the property writes or
                // invocations found a target.
                changed.Add("eyeHighlight=" + visible);
            }

            if (changed.Count == 0)
                return "studio_chara_set_eyes: no fields changed.";
            return "Eyes updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }
    }

    /// <summary>
    /// studio_chara_set_cosmetic — cheek gloss (頬グロス) on an OCIChar.
    /// </summary>
    internal class StudioCharaSetCosmeticTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_set_cosmetic"; }
        }

        public string Description
        {
            get {
                return "Set cosmetic effects on an OCIChar. cheekGloss is 0..1 (頬グロス / blush sheen). "
                     + "Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // cheekGloss is optional and bounded to 0..1 in the schema, and Apply clamps it
                // again.
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"]  = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                        ["cheekGloss"] = new JObject { ["type"] = "number", ["minimum"] = 0.0, ["maximum"] = 1.0, ["description"] = "Cheek gloss strength 0..1." },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_set_cosmetic: objectId required.");
            var objectId = arguments["objectId"].Value<int>();
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(objectId, arguments), 5000));
        }

        private static string Apply(int objectId, JObject args)
        {
            var chaCtrl = CharaDetailReflection.FindCharacter(objectId, "studio_chara_set_cosmetic").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_set_cosmetic: OCIChar.charInfo is null.");

            var changed = new List<string>();
            if (args["cheekGloss"] != null && args["cheekGloss"].Type != JTokenType.Null)
            {
                // Clamp01 keeps the written value in 0..1. For example, 1.3 becomes 1, and the
                // logged value is the clamped one.
                float v = Mathf.Clamp01(args["cheekGloss"].Value<float>());
                // The value goes to all three places the getter reads, in its lookup order
                // (fileStatus, fileFace, controller), so a later get returns it from whichever
                // member exists. ChangeCheekGloss is tried after all three writes.
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileStatus, "cheekGlossPower", v);
                CharaDetailReflection.SetFieldFirst(chaCtrl.fileFace,   "cheekGlossPower", v);
                CharaDetailReflection.SetFieldFirst(chaCtrl,            "cheekGloss",      v);
                CharaDetailReflection.TryInvoke(chaCtrl, "ChangeCheekGloss");
                changed.Add("cheekGloss=" + v);
            }

            // As in the other setters, an empty request still returns a success result carrying
            // this message.
            if (changed.Count == 0)
                return "studio_chara_set_cosmetic: no fields changed.";
            return "Cosmetic updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }
    }
}
