/*
 * Applies a sparse patch of eye settings to the Maker character. Execute passes the arguments, or
 * an empty object when they are null, to Apply through KKMCPPlugin.RunOnMainThreadSync. Apply
 * first rejects hlUpX/hlDownX, resolves every id/Guid pair and validates eyeIndex. Only then does
 * it write the per-eye fields into the selected ChaFileFace.pupil entries and the shared fields
 * into ChaFileFace itself, recording each change in a list. Last, it calls only the MakerContext
 * ChangeSetting* commits for the fields that changed, refreshes the eye UI once, and builds the
 * result message from that list.
 */
using System;
using System.Collections.Generic;
using KKMCP.Mcp;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_set_eyes - the eyes window. Sparse patch: per-eye fields target
    /// ChaFileFace.pupil[] (eyeIndex 0=left, 1=right, both when omitted) via
    /// ChangeSettingEye; shared fields target the flat face entries via their
    /// own ChangeSetting* commit methods. Ids resolve through
    /// SideloaderReflection.ResolveListId.
    ///
    /// Part-list ids in this patch (ChaListDefine.CategoryNo): mt_eye_white 407,
    /// mt_eye 408, mt_eye_gradation 409, mt_eye_hi_up 410, mt_eye_hi_down 411.
    /// The Koikatsu Sunshine-only fields hlUpX / hlDownX are rejected.
    /// </summary>
    internal class MakerSetEyesTool : ITool
    {
        private const string ToolName = "maker_set_eyes";

        /// <summary>
        /// Each category number goes to ResolveId together with its field prefix, so pupilId
        /// resolves under 408, whiteId under 407, and so on.
        /// </summary>
        private const int CatWhite = 407;
        private const int CatPupil = 408;
        private const int CatGradation = 409;
        private const int CatHiUp = 410;
        private const int CatHiDown = 411;

        public string Name { get { return ToolName; } }

        public string Description
        {
            get
            {
                return
                    "Set eye parts on the Maker character as a sparse patch. " +
                    "Per-eye fields (pupilId, pupilColor, pupilSubColor, gradationId, gradBlend, " +
                    "gradOffsetY, gradScale) apply to eyeIndex (0=left, 1=right) or to both eyes " +
                    "when eyeIndex is omitted. Shared fields: whiteId / whiteBaseColor / whiteSubColor, " +
                    "hlUpId / hlUpColor / hlUpY, hlDownId / hlDownColor / hlDownY, " +
                    "pupilX / pupilY / pupilWidth / pupilHeight. " +
                    "Ids come from maker_list_parts (407 white, 408 pupil, 409 gradation, " +
                    "410 highlight up, 411 highlight down); for Sideloader parts pass the matching " +
                    "*Guid (pupilGuid, gradationGuid, whiteGuid, hlUpGuid, hlDownGuid) with the zipmod's original id. " +
                    "maker_get_params reports current values under face.eyes. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();

                // The index is capped at 1 in the schema, but Apply checks it against the actual
                // pupil array length.
                JObject eyeIndex = new JObject();
                eyeIndex["type"] = "integer";
                eyeIndex["minimum"] = 0;
                eyeIndex["maximum"] = 1;
                eyeIndex["description"] =
                    "Eye for the per-eye fields: 0=left, 1=right. " +
                    "Omit to apply to both eyes. Ignored by the shared fields.";
                props["eyeIndex"] = eyeIndex;

                // per-eye: pupil pattern + tint
                AddIdProps(props, "pupil", "Pupil pattern id (CategoryNo 408 mt_eye). Per eye.");
                AddColorProp(props, "pupilColor", "Pupil base color [r,g,b,a] 0..1. Per eye.");
                AddColorProp(props, "pupilSubColor", "Pupil sub (gradation) color [r,g,b,a] 0..1. Per eye.");
                // per-eye: gradation mask + blend
                AddIdProps(props, "gradation", "Pupil gradation mask id (CategoryNo 409 mt_eye_gradation). Per eye.");
                AddFloatProp(props, "gradBlend", "Gradation strength. Maker UI range 0..1. Per eye.");
                AddFloatProp(props, "gradOffsetY", "Gradation vertical offset. Maker UI range 0..1. Per eye.");
                AddFloatProp(props, "gradScale", "Gradation scale. Maker UI range 0..1. Per eye.");

                // shared: sclera (white of eye)
                AddIdProps(props, "white", "Sclera (white of eye) id (CategoryNo 407 mt_eye_white). Shared.");
                AddColorProp(props, "whiteBaseColor", "Sclera base color [r,g,b,a] 0..1. Shared.");
                AddColorProp(props, "whiteSubColor", "Sclera sub color [r,g,b,a] 0..1. Shared.");
                // shared: highlights (eyeshine) and pupil geometry
                AddIdProps(props, "hlUp", "Upper highlight id (CategoryNo 410 mt_eye_hi_up). Shared.");
                AddColorProp(props, "hlUpColor", "Upper highlight color [r,g,b,a] 0..1. Shared.");
                AddFloatProp(props, "hlUpY", "Upper highlight vertical position. Maker UI range 0..1. Shared.");
                AddIdProps(props, "hlDown", "Lower highlight id (CategoryNo 411 mt_eye_hi_down). Shared.");
                AddColorProp(props, "hlDownColor", "Lower highlight color [r,g,b,a] 0..1. Shared.");
                AddFloatProp(props, "hlDownY", "Lower highlight vertical position. Maker UI range 0..1. Shared.");
                AddFloatProp(props, "pupilX", "Pupil horizontal position. Maker UI range 0..1. Shared.");
                AddFloatProp(props, "pupilY", "Pupil vertical position. Maker UI range 0..1. Shared.");
                AddFloatProp(props, "pupilWidth", "Pupil width. Maker UI range 0..1. Shared.");
                AddFloatProp(props, "pupilHeight", "Pupil height. Maker UI range 0..1. Shared.");

                // No property is listed as required, so an empty call is valid and returns "No eye
                // parameters changed." without touching the scene.
                JObject schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                return schema;
            }
        }

        // an id field (prefix + Id), with the zipmod GUID its runtime
        // id can resolve against
        private static void AddIdProps(JObject props, string prefix, string desc)
        {
            JObject id = new JObject();
            id["type"] = "integer";
            id["minimum"] = 0;
            id["description"] = desc + " With " + prefix + "Guid set, this is the zipmod's original id.";
            // Each prefix adds two properties. For example, "hlUp" adds hlUpId and hlUpGuid, which
            // ResolveId later reads as a pair.
            props[prefix + "Id"] = id;

            JObject guid = new JObject();
            guid["type"] = "string";
            guid["description"] = "Sideloader zipmod GUID for " + prefix + "Id. Resolves the original id to " +
                                  "this session's runtime id (stable across sessions, unlike runtime ids >= 100000000).";
            props[prefix + "Guid"] = guid;
        }

        private static void AddFloatProp(JObject props, string name, string desc)
        {
            JObject obj = new JObject();
            obj["type"] = "number";
            obj["description"] = desc;
            props[name] = obj;
        }

        /// <summary>
        /// Color properties use the same 3-or-4-number array shape that GetColor passes to
        /// MakerContext.JArrayToColor.
        /// </summary>
        private static void AddColorProp(JObject props, string name, string desc)
        {
            JObject obj = new JObject();
            obj["type"] = "array";
            obj["minItems"] = 3;
            obj["maxItems"] = 4;
            JObject items = new JObject();
            items["type"] = "number";
            obj["items"] = items;
            obj["description"] = desc;
            props[name] = obj;
        }

        public JObject Execute(JObject arguments)
        {
            // Apply's string comes back from the main-thread call and is wrapped as the success
            // result. Any exception thrown in Apply ends the call instead.
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(arguments ?? new JObject()), 5000));
        }

        private static string Apply(JObject args)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            ChaFileFace ff = cc.fileFace;
            // Both the face data and its pupil array are needed even for shared-only patches,
            // because eyeIndex is validated against pupil.Length.
            if (ff == null || ff.pupil == null)
                throw new Exception(ToolName + ": ChaFileFace / pupil data not accessible.");

            // An explicit JSON null for these keys counts as absent under Has, so only a real
            // value triggers this rejection.
            if (Has(args, "hlUpX") || Has(args, "hlDownX"))
                throw new Exception(ToolName + ": hlUpX / hlDownX exist only in Koikatsu Sunshine.");

            // ---- id resolution ------------------------------------------------
            int? pupilId = ResolveId(cc, args, "pupil", CatPupil);
            // These resolutions, together with the pupilId one above, run before any field is
            // written. An unresolvable id or a Guid without its id therefore throws while
            // ChaFileFace is still unchanged.
            int? gradationId = ResolveId(cc, args, "gradation", CatGradation);
            int? whiteId = ResolveId(cc, args, "white", CatWhite);
            int? hlUpId = ResolveId(cc, args, "hlUp", CatHiUp);
            int? hlDownId = ResolveId(cc, args, "hlDown", CatHiDown);

            // ---- target pupil[] indices: one eye, or both ---------------------
            int[] indices;
            // With eyeIndex 1 the targets are {1}. Without eyeIndex and with a two-element pupil
            // array, the targets are {0, 1}.
            if (Has(args, "eyeIndex"))
            {
                int eyeIndex = args["eyeIndex"].Value<int>();
                if (eyeIndex < 0 || eyeIndex >= ff.pupil.Length)
                    throw new Exception(ToolName + ": eyeIndex " + eyeIndex +
                        " out of range (0.." + (ff.pupil.Length - 1) + ").");
                indices = new[] { eyeIndex };
            }
            else
            {
                indices = new int[ff.pupil.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = i;
            }

            // This list serves three purposes: it builds the result message, it decides whether
            // anything changed at all, and its entries appear in the order the fields were
            // written.
            var applied = new List<string>();

            // ---- per-eye pupil fields -----------------------------------------
            Color? pupilColor = GetColor(args, "pupilColor");
            Color? pupilSubColor = GetColor(args, "pupilSubColor");
            float? gradBlend = GetFloat(args, "gradBlend");
            float? gradOffsetY = GetFloat(args, "gradOffsetY");
            float? gradScale = GetFloat(args, "gradScale");
            // anyPupil gates both the per-eye writes and the later ChangeSettingEye calls.
            // Eye-specific commits therefore run only when some per-eye field was supplied.
            bool anyPupil = pupilId.HasValue || gradationId.HasValue || pupilColor.HasValue ||
                            pupilSubColor.HasValue || gradBlend.HasValue || gradOffsetY.HasValue ||
                            gradScale.HasValue;
            if (anyPupil)
            {
                foreach (int i in indices)
                {
                    // A null entry throws. When both eyes are targeted, an entry earlier in the
                    // loop may already have been written by then.
                    ChaFileFace.PupilInfo p = ff.pupil[i];
                    if (p == null) throw new Exception(ToolName + ": pupil[" + i + "] is null.");
                    if (pupilId.HasValue) p.id = pupilId.Value;
                    if (gradationId.HasValue) p.gradMaskId = gradationId.Value;
                    if (pupilColor.HasValue) p.baseColor = pupilColor.Value;
                    if (pupilSubColor.HasValue) p.subColor = pupilSubColor.Value;
                    if (gradBlend.HasValue) p.gradBlend = gradBlend.Value;
                    if (gradOffsetY.HasValue) p.gradOffsetY = gradOffsetY.Value;
                    if (gradScale.HasValue) p.gradScale = gradScale.Value;
                }
                // Each per-eye field is logged once, however many eyes it went to. A nullable
                // value prints its number, so pupilId 5 gives "pupilId=5".
                LogIf(applied, pupilId.HasValue, "pupilId=" + pupilId);
                LogIf(applied, gradationId.HasValue, "gradationId=" + gradationId);
                LogIf(applied, pupilColor.HasValue, "pupilColor");
                LogIf(applied, pupilSubColor.HasValue, "pupilSubColor");
                LogIf(applied, gradBlend.HasValue, "gradBlend=" + gradBlend);
                LogIf(applied, gradOffsetY.HasValue, "gradOffsetY=" + gradOffsetY);
                LogIf(applied, gradScale.HasValue, "gradScale=" + gradScale);
            }

            // ---- shared fields ------------------------------------------------
            Color? whiteBaseColor = GetColor(args, "whiteBaseColor");
            // Shared fields are written straight into ChaFileFace and ignore eyeIndex, so one call
            // can change one eye's pupil and both eyes' sclera.
            Color? whiteSubColor = GetColor(args, "whiteSubColor");
            if (whiteId.HasValue) { ff.whiteId = whiteId.Value; applied.Add("whiteId=" + whiteId); }
            if (whiteBaseColor.HasValue) { ff.whiteBaseColor = whiteBaseColor.Value; applied.Add("whiteBaseColor"); }
            if (whiteSubColor.HasValue) { ff.whiteSubColor = whiteSubColor.Value; applied.Add("whiteSubColor"); }

            Color? hlUpColor = GetColor(args, "hlUpColor");
            Color? hlDownColor = GetColor(args, "hlDownColor");
            float? hlUpY = GetFloat(args, "hlUpY");
            float? hlDownY = GetFloat(args, "hlDownY");
            if (hlUpId.HasValue) { ff.hlUpId = hlUpId.Value; applied.Add("hlUpId=" + hlUpId); }
            if (hlUpColor.HasValue) { ff.hlUpColor = hlUpColor.Value; applied.Add("hlUpColor"); }
            if (hlUpY.HasValue) { ff.hlUpY = hlUpY.Value; applied.Add("hlUpY=" + hlUpY); }
            if (hlDownId.HasValue) { ff.hlDownId = hlDownId.Value; applied.Add("hlDownId=" + hlDownId); }
            if (hlDownColor.HasValue) { ff.hlDownColor = hlDownColor.Value; applied.Add("hlDownColor"); }
            if (hlDownY.HasValue) { ff.hlDownY = hlDownY.Value; applied.Add("hlDownY=" + hlDownY); }

            float? pupilX = GetFloat(args, "pupilX");
            float? pupilY = GetFloat(args, "pupilY");
            float? pupilWidth = GetFloat(args, "pupilWidth");
            float? pupilHeight = GetFloat(args, "pupilHeight");
            if (pupilX.HasValue) { ff.pupilX = pupilX.Value; applied.Add("pupilX=" + pupilX); }
            if (pupilY.HasValue) { ff.pupilY = pupilY.Value; applied.Add("pupilY=" + pupilY); }
            if (pupilWidth.HasValue) { ff.pupilWidth = pupilWidth.Value; applied.Add("pupilWidth=" + pupilWidth); }
            if (pupilHeight.HasValue) { ff.pupilHeight = pupilHeight.Value; applied.Add("pupilHeight=" + pupilHeight); }

            // Returning here skips every ChangeSetting* call and RefreshEyeUI, so a patch with no
            // recognised fields leaves the live scene alone.
            if (applied.Count == 0) return "No eye parameters changed.";

            // ---- push to the live scene ---------------------------------------
            if (anyPupil)
                foreach (int i in indices) MakerContext.ChangeSettingEye(cc, i);
            // The two flags tell the commit what changed. For example, a patch with only
            // whiteSubColor calls ChangeSettingWhiteOfEye(cc, false, true).
            if (whiteId.HasValue || whiteBaseColor.HasValue || whiteSubColor.HasValue)
                MakerContext.ChangeSettingWhiteOfEye(cc, whiteId.HasValue,
                    whiteBaseColor.HasValue || whiteSubColor.HasValue);
            // Each highlight and geometry commit runs only for its own changed field, so a patch
            // with only hlUpY triggers just the ChangeSettingEyeHLUpPosY commit.
            if (hlUpId.HasValue) MakerContext.ChangeSettingEyeHiUp(cc);
            if (hlUpColor.HasValue) MakerContext.ChangeSettingEyeHiUpColor(cc);
            if (hlUpY.HasValue) MakerContext.ChangeSettingEyeHLUpPosY(cc);
            if (hlDownId.HasValue) MakerContext.ChangeSettingEyeHiDown(cc);
            if (hlDownColor.HasValue) MakerContext.ChangeSettingEyeHiDownColor(cc);
            if (hlDownY.HasValue) MakerContext.ChangeSettingEyeHLDownPosY(cc);
            if (pupilX.HasValue) MakerContext.ChangeSettingEyePosX(cc);
            if (pupilY.HasValue) MakerContext.ChangeSettingEyePosY(cc);
            if (pupilWidth.HasValue) MakerContext.ChangeSettingEyeScaleWidth(cc);
            if (pupilHeight.HasValue) MakerContext.ChangeSettingEyeScaleHeight(cc);
            // The UI is refreshed once, after all commits, whatever mix of fields was patched.
            MakerContext.RefreshEyeUI();

            // The suffix appears only when per-eye fields were applied. eyeIndex 0 gives " (eye
            // 0)", an omitted index gives " (both eyes)", and a shared-only patch gives no suffix.
            string target = anyPupil
                ? (indices.Length == 1 ? " (eye " + indices[0] + ")" : " (both eyes)")
                : "";
            return "Eyes updated" + target + ": " + string.Join(", ", applied.ToArray()) + ".";
        }

        // A GUID without an id is an error; no id key at all leaves the field
        // untouched.
        private static int? ResolveId(ChaControl cc, JObject args, string prefix, int categoryNo)
        {
            // With pupilId 12 and pupilGuid given, both go to ResolveListId for category 408.
            // pupilGuid alone throws. An empty Guid string with no id is treated as no field at
            // all.
            string idKey = prefix + "Id";
            string guidKey = prefix + "Guid";
            string guid = Has(args, guidKey) ? args[guidKey].Value<string>() : null;
            if (!Has(args, idKey))
            {
                if (!string.IsNullOrEmpty(guid)) throw new Exception(ToolName + ": " +
                        guidKey + " given without " + idKey + ".");
                return null;
            }
            // The Guid may be null here, and it is passed on unchanged together with a label
            // naming the id key.
            int rawId = args[idKey].Value<int>();
            return SideloaderReflection.ResolveListId(cc, categoryNo, rawId, guid, ToolName + " (" + idKey + ")");
        }

        private static bool Has(JObject args, string key)
        {
            // Every optional field reads through this check, so sending a key as JSON null is the
            // same as leaving it out.
            return args[key] != null && args[key].Type != JTokenType.Null;
        }

        private static float? GetFloat(JObject args, string key)
        {
            // A present value is converted with Value<float>. An absent or null value yields null,
            // which leaves that field untouched.
            return Has(args, key) ? args[key].Value<float>() : (float?)null;
        }

        private static Color? GetColor(JObject args, string key)
        {
            if (!Has(args, key)) return null;
            var arr = args[key] as JArray;
            // A present color that is not an array is rejected here instead of being skipped.
            if (arr == null) throw new Exception(ToolName + ": " + key + " must be an array [r,g,b,a].");
            return MakerContext.JArrayToColor(arr);
        }

        private static void LogIf(List<string> log, bool cond, string entry)
        {
            // This keeps the per-eye log lines short. The entry string is still built even when
            // the condition is false.
            if (cond) log.Add(entry);
        }
    }
}
