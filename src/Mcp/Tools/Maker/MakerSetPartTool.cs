/*
 * Sets one part id of the Maker character, chosen by a ChaListDefine.CategoryNo number. Execute
 * requires categoryNo and partId, reads an optional guid and runs Apply through
 * RunOnMainThreadSync, then wraps the returned message with SuccessResult. Apply rejects
 * categories outside IsMapped's set and converts the id through
 * SideloaderReflection.ResolveListId. It then writes the id into the face, body or hair file data
 * and, for that category, calls the matching MakerContext change or queue routine and the panel
 * refresh. Each branch returns a message naming the field it set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetPartTool : ITool
    {
        public string Name { get { return "maker_set_part"; } }

        public string Description
        {
            get
            {
                return "Set a part id by ChaListDefine.CategoryNo. Mapped categories: 100 bo_head, 101-104 hair " +
                    "back/front/side/option, 406 mt_eyebrow, 407 mt_eye_white, 408 mt_eye (pupil, both eyes), " +
                    "409 mt_eye_gradation (both eyes), 410 mt_eye_hi_up, 411 mt_eye_hi_down, 412 mt_eyeline_up, " +
                    "413 mt_eyeline_down, 414 mt_nose, 404 mt_lipline, 415 mt_mole, 422 mt_sunburn, 424 mt_underhair. " +
                    "Other categories return an error. For Sideloader parts pass guid + the zipmod's original id. " +
                    "Prefer the specific tools (maker_set_face / maker_set_eyes / maker_set_hair / maker_set_body) when possible. " +
                    "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();
                JObject c = new JObject();
                c["type"] = "integer";
                c["minimum"] = 0;
                c["description"] = "ChaListDefine.CategoryNo enum value.";
                props["categoryNo"] = c;
                JObject p = new JObject();
                p["type"] = "integer";
                p["minimum"] = 0;
                p["description"] = "Part id within the category. With guid set, this is the zipmod's original id.";
                props["partId"] = p;
                JObject g = new JObject();
                g["type"] = "string";
                g["description"] = "Sideloader zipmod GUID. Resolves " +
                    "(guid, partId, categoryNo) to this session's runtime id (stable across sessions, unlike runtime ids >= 100000000).";
                props["guid"] = g;
                schema["properties"] = props;
                JArray required = new JArray();
                required.Add("categoryNo");
                required.Add("partId");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Both required keys must be present and non-null. They are read here, before the
            // main-thread call, so malformed input throws without touching the character. guid is
            // optional and becomes null when absent or JSON null.
            if (arguments == null || arguments["categoryNo"] == null || arguments["categoryNo"].Type == JTokenType.Null
                || arguments["partId"] == null || arguments["partId"].Type == JTokenType.Null)
            {
                throw new Exception("maker_set_part: categoryNo and partId required.");
            }
            int cat = arguments["categoryNo"].Value<int>();
            int id = arguments["partId"].Value<int>();
            string guid = arguments["guid"] != null && arguments["guid"].Type != JTokenType.Null ? arguments["guid"].Value<string>() : null;
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(cat, id, guid), 5000));
        }

        private static string Apply(int categoryNo, int partId, string guid)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            // catName is used only in messages. It holds the enum name when categoryNo is a
            // defined CategoryNo value and is null otherwise, and a null name concatenates as
            // empty text in info.
            string catName = System.Enum.IsDefined(typeof(ChaListDefine.CategoryNo), categoryNo)
                ? System.Enum.GetName(typeof(ChaListDefine.CategoryNo), categoryNo)
                : null;
            // The mapping check runs before ResolveListId, so an unmapped category fails with the
            // list of mapped numbers whatever guid is passed.
            if (!IsMapped(categoryNo))
            {
                string catInfo = catName != null
                    ? " (enum " + catName + ")"
                    : " (unknown enum value)";
                throw new Exception("maker_set_part: category " + categoryNo + catInfo +
                    " is not mapped. Mapped: 100, 101-104, 404, 406-415, 422, 424. Use maker_set_accessory " +
                    "/ maker_set_clothes for ao_* / co_* categories.");
            }

            // From here on, partId holds ResolveListId's result, and that value is what gets
            // written into the file data.
            partId = SideloaderReflection.ResolveListId(cc, categoryNo, partId, guid, "maker_set_part");

            string info = " (category " + categoryNo + " " + catName + ").";
            ChaFileFace fileFace = cc.fileFace;
            ChaFileBody fileBody = cc.fileBody;
            ChaFileHair fileHair = cc.fileHair;
            // All three file blocks are required, although each category writes into only one of
            // them.
            if (fileFace == null || fileBody == null || fileHair == null)
            {
                throw new Exception("maker_set_part: ChaFile data not accessible.");
            }

            if (categoryNo == 100)
            {
                fileFace.headId = partId;
                MakerContext.ChangeHead(cc, true);
                MakerContext.RefreshFaceHeadUI();
                return "headId set to " + partId + info;
            }
            if (categoryNo >= 101 && categoryNo <= 104)
            {
                // Categories 101..104 map to hair slots 0..3; for example, 103 writes parts[2].
                // The slot is checked against the array length before the write.
                int slot = categoryNo - 101;
                if (fileHair.parts == null || slot >= fileHair.parts.Length)
                {
                    throw new Exception("maker_set_part: hair slot " + slot + " not accessible.");
                }
                fileHair.parts[slot].id = partId;
                MakerContext.ChangeHair(cc, slot, partId, true);
                MakerContext.RefreshHairSlotUI(slot);
                return "hair parts[" + slot + "] set to id " + partId + info;
            }
            if (categoryNo == 406)
            {
                fileFace.eyebrowId = partId;
                MakerContext.ChangeSettingEyebrow(cc);
                MakerContext.RefreshEyebrowUI();
                return "eyebrowId set to " + partId + info;
            }
            if (categoryNo == 407)
            {
                fileFace.whiteId = partId;
                MakerContext.ChangeSettingWhiteOfEye(cc, true, false);
                MakerContext.RefreshEyeUI();
                return "whiteId set to " + partId + info;
            }
            if (categoryNo == 408 || categoryNo == 409)
            {
                if (fileFace.pupil == null)
                {
                    throw new Exception("maker_set_part: pupil data not accessible.");
                }
                // Both 408 and 409 loop over every pupil entry and call ChangeSettingEye for each
                // index, so all eyes get the same id. 408 sets the pupil id and 409 the gradation
                // mask id.
                for (int i = 0; i < fileFace.pupil.Length; i++)
                {
                    if (categoryNo == 408)
                    {
                        fileFace.pupil[i].id = partId;
                    }
                    else
                    {
                        fileFace.pupil[i].gradMaskId = partId;
                    }
                    MakerContext.ChangeSettingEye(cc, i);
                }
                MakerContext.RefreshEyeUI();
                return (categoryNo == 408 ? "pupil[*].id" : "pupil[*].gradMaskId") + " set to " + partId + " on both eyes" + info;
            }
            if (categoryNo == 410)
            {
                fileFace.hlUpId = partId;
                MakerContext.ChangeSettingEyeHiUp(cc);
                MakerContext.RefreshEyeUI();
                return "hlUpId set to " + partId + info;
            }
            if (categoryNo == 411)
            {
                fileFace.hlDownId = partId;
                MakerContext.ChangeSettingEyeHiDown(cc);
                MakerContext.RefreshEyeUI();
                return "hlDownId set to " + partId + info;
            }
            if (categoryNo == 412)
            {
                fileFace.eyelineUpId = partId;
                MakerContext.ChangeSettingEyelineUp(cc);
                MakerContext.RefreshEyeUI();
                return "eyelineUpId set to " + partId + info;
            }
            if (categoryNo == 413)
            {
                fileFace.eyelineDownId = partId;
                MakerContext.ChangeSettingEyelineDown(cc);
                MakerContext.RefreshEyeUI();
                return "eyelineDownId set to " + partId + info;
            }
            if (categoryNo == 414)
            {
                fileFace.noseId = partId;
                MakerContext.ChangeSettingNose(cc);
                MakerContext.RefreshNoseUI();
                return "noseId set to " + partId + info;
            }
            if (categoryNo == 404)
            {
                fileFace.lipLineId = partId;
                // The lip line has no dedicated change call here. Instead it queues a face texture
                // update with only the sixth flag set and then calls LateUpdateForce, the same
                // pattern the mole and sunburn branches use.
                MakerContext.QueueFaceTex(cc, false, false, false, false, false, true, false);
                MakerContext.LateUpdateForce(cc);
                MakerContext.RefreshMouthUI();
                return "lipLineId set to " + partId + info;
            }
            if (categoryNo == 415)
            {
                fileFace.moleId = partId;
                // The mole queues both a face layout update (third flag) and a face texture update
                // (seventh flag) before forcing the late update.
                MakerContext.QueueFaceLayout(cc, false, false, true);
                MakerContext.QueueFaceTex(cc, false, false, false, false, false, false, true);
                MakerContext.LateUpdateForce(cc);
                MakerContext.RefreshMoleUI();
                return "moleId set to " + partId + info;
            }
            if (categoryNo == 422)
            {
                fileBody.sunburnId = partId;
                // Sunburn queues a body texture update (fifth flag) and a body color update (fifth
                // flag) before LateUpdateForce.
                MakerContext.QueueBodyTex(cc, false, false, false, false, true);
                MakerContext.QueueBodyColor(cc, false, false, false, false, true, false);
                MakerContext.LateUpdateForce(cc);
                MakerContext.RefreshSunburnUI();
                return "sunburnId set to " + partId + info;
            }
            if (categoryNo == 424)
            {
                fileBody.underhairId = partId;
                MakerContext.ChangeSettingUnderhair(cc);
                MakerContext.RefreshUnderhairUI();
                return "underhairId set to " + partId + info;
            }
            throw new Exception("maker_set_part: category " + categoryNo + " has no handler.");
        }

        /// <summary>
        /// Must agree with the handler branches in Apply and with the list in Apply's error text.
        /// For example, 105, 405, 416 and 423 all return false.
        /// </summary>
        private static bool IsMapped(int categoryNo)
        {
            return categoryNo == 100
                || (categoryNo >= 101 && categoryNo <= 104)
                || categoryNo == 404
                || (categoryNo >= 406 && categoryNo <= 415)
                || categoryNo == 422
                || categoryNo == 424;
        }
    }
}
