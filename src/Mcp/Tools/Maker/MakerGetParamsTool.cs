/*
 * Gathers the Maker character's face, eye, body and hair data into one JSON object, built on the
 * main thread and returned as a text result. Snapshot reads the face, body and hair file objects.
 * It hands shape arrays to Sliders, eye data to Eyes and every id to PutId, which adds a
 * per-object zipmods map when an id belongs to a Sideloader mod. Col and PutId are internal so
 * that the accessory tool formats colors and ids the same way. Each id is paired with a category
 * number that matters only for the Sideloader lookup.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_get_params — read back what the face / eyes / body / hair setters write, under
    /// the setters' own field names, so a section can be fed back as a patch:
    /// face (maker_set_face), face.eyes (maker_set_eyes), body (maker_set_body +
    /// maker_set_skin_color's skinMainColor), hair[] (maker_set_hair / maker_set_hair_color).
    /// </summary>
    internal class MakerGetParamsTool : ITool
    {

        public string Name { get { return "maker_get_params"; } }

        public string Description
        {
            get
            {
                return "Read the Maker character's face, eye, body and hair parameters under the field names of their " +
                    "setters, so each section can be fed back as a patch. face: sliders [{index, value}] (names via " +
                    "maker_get_slider_map), headId, eyebrowId, noseId, eyelineUpId, eyelineDownId, lipLineId, moleId, " +
                    "eyebrowColor, eyelineColor, moleColor, lipColor (maker_set_face). face.eyes (maker_set_eyes): perEye " +
                    "[{eyeIndex, pupilId, pupilColor, pupilSubColor, gradationId, gradBlend, gradOffsetY, gradScale}] and the " +
                    "shared whiteId / whiteBaseColor / whiteSubColor, hlUpId / hlUpColor / hlUpY, hlDownId / hlDownColor / " +
                    "hlDownY, pupilX / pupilY / pupilWidth / pupilHeight. body: sliders, skinMainColor, nipColor, " +
                    "underhairId, underhairColor, sunburnId, sunburnColor (maker_set_body, maker_set_skin_color). hair: " +
                    "[{hairPartIndex, name, partId, color, startColor, endColor}] (maker_set_hair, maker_set_hair_color). " +
                    "Colors are [r,g,b,a] 0..1. Sideloader ids (>= 100000000) are session-local; a 'zipmods' object beside " +
                    "them maps the field to {guid, modId} for the *Guid + original-id form of the setters. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get { return new JObject { ["type"] = "object", ["properties"] = new JObject() }; }
        }

        public JObject Execute(JObject arguments)
        {
            // RequireChaCtrl runs inside the main-thread delegate, so the Maker check and the
            // reads happen in the same call on that thread.
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(() => Snapshot(MakerContext.RequireChaCtrl()), 5000));
        }

        private static JObject Snapshot(ChaControl cc)
        {
            ChaFileFace ff = cc.fileFace;
            ChaFileBody fb = cc.fileBody;
            ChaFileHair fh = cc.fileHair;
            // All three are required up front, so the result never mixes present and missing
            // sections.
            if (ff == null || fb == null || fh == null)
                throw new Exception("maker_get_params: ChaFile data not accessible.");

            JObject face = new JObject();
            face["sliders"] = Sliders(ff.shapeValueFace);
            // The last argument is the category number used only for the Sideloader lookup; plain
            // ids are written unchanged.
            PutId(face, "headId", ff.headId, 100);
            PutId(face, "eyebrowId", ff.eyebrowId, 406);
            PutId(face, "noseId", ff.noseId, 414);
            PutId(face, "eyelineUpId", ff.eyelineUpId, 412);
            PutId(face, "eyelineDownId", ff.eyelineDownId, 413);
            PutId(face, "lipLineId", ff.lipLineId, 404);
            PutId(face, "moleId", ff.moleId, 415);
            face["eyebrowColor"] = Col(ff.eyebrowColor);
            face["eyelineColor"] = Col(ff.eyelineColor);
            face["moleColor"] = Col(ff.moleColor);
            // The output key lipColor is filled from lipLineColor.
            face["lipColor"] = Col(ff.lipLineColor);
            face["eyes"] = Eyes(ff);

            JObject body = new JObject();
            body["sliders"] = Sliders(fb.shapeValueBody);
            body["skinMainColor"] = Col(fb.skinMainColor);
            body["nipColor"] = Col(fb.nipColor);
            PutId(body, "underhairId", fb.underhairId, 424);
            body["underhairColor"] = Col(fb.underhairColor);
            PutId(body, "sunburnId", fb.sunburnId, 422);
            body["sunburnColor"] = Col(fb.sunburnColor);

            JArray hair = new JArray();
            // A null parts array yields an empty hair list rather than an error; null slots are
            // skipped while the others keep their index.
            if (fh.parts != null)
            {
                for (int i = 0; i < fh.parts.Length; i++)
                {
                    ChaFileHair.PartsInfo p = fh.parts[i];
                    if (p == null) continue;
                    JObject slot = new JObject();
                    slot["hairPartIndex"] = i;
                    // Indices past the four names get a generated label, e.g. index 4 becomes
                    // slot4.
                    slot["name"] = i < HairSlotNames.Length ? HairSlotNames[i] : "slot" + i;
                    // Hair slots use consecutive category numbers from 101, so hairPartIndex 2 is
                    // looked up under 103.
                    PutId(slot, "partId", p.id, 101 + i);
                    slot["color"] = Col(p.baseColor);
                    slot["startColor"] = Col(p.startColor);
                    slot["endColor"] = Col(p.endColor);
                    hair.Add(slot);
                }
            }

            return new JObject
            {
                ["face"] = face,
                ["body"] = body,
                ["hair"] = hair,
            };
        }

        /// <summary>
        /// Labels for hair indices 0 to 3, in array order.
        /// </summary>
        private static readonly string[] HairSlotNames = { "back", "front", "side", "extension" };

        private static JObject Eyes(ChaFileFace ff)
        {
            JObject eyes = new JObject();
            JArray perEye = new JArray();
            // A null pupil array leaves perEye empty; eyeIndex is the array position, so skipped
            // null entries leave gaps in the numbering.
            if (ff.pupil != null)
            {
                for (int i = 0; i < ff.pupil.Length; i++)
                {
                    ChaFileFace.PupilInfo p = ff.pupil[i];
                    if (p == null) continue;
                    JObject eye = new JObject();
                    eye["eyeIndex"] = i;
                    // PutId targets the per-eye object here, so a Sideloader pupil id appears
                    // under that eye's own zipmods.
                    PutId(eye, "pupilId", p.id, 408);
                    eye["pupilColor"] = Col(p.baseColor);
                    eye["pupilSubColor"] = Col(p.subColor);
                    PutId(eye, "gradationId", p.gradMaskId, 409);
                    eye["gradBlend"] = p.gradBlend;
                    eye["gradOffsetY"] = p.gradOffsetY;
                    eye["gradScale"] = p.gradScale;
                    perEye.Add(eye);
                }
            }
            eyes["perEye"] = perEye;
            // These fields are shared by both eyes and are written once on the eyes object.
            PutId(eyes, "whiteId", ff.whiteId, 407);
            eyes["whiteBaseColor"] = Col(ff.whiteBaseColor);
            eyes["whiteSubColor"] = Col(ff.whiteSubColor);
            PutId(eyes, "hlUpId", ff.hlUpId, 410);
            eyes["hlUpColor"] = Col(ff.hlUpColor);
            eyes["hlUpY"] = ff.hlUpY;
            PutId(eyes, "hlDownId", ff.hlDownId, 411);
            eyes["hlDownColor"] = Col(ff.hlDownColor);
            eyes["hlDownY"] = ff.hlDownY;
            eyes["pupilX"] = ff.pupilX;
            eyes["pupilY"] = ff.pupilY;
            eyes["pupilWidth"] = ff.pupilWidth;
            eyes["pupilHeight"] = ff.pupilHeight;
            return eyes;
        }

        private static JArray Sliders(float[] values)
        {
            JArray arr = new JArray();
            // A null array gives an empty list, so a missing section reads as having no sliders.
            if (values == null) return arr;
            for (int i = 0; i < values.Length; i++)
                arr.Add(new JObject { ["index"] = i, ["value"] = values[i] });
            return arr;
        }

        /// <summary>
        /// Channels appear in the order MakerContext.ColorToArray returns them.
        /// </summary>
        internal static JArray Col(Color c)
        {
            JArray arr = new JArray();
            foreach (float f in MakerContext.ColorToArray(c)) arr.Add(f);
            return arr;
        }

        /// <summary>field = id; for a Sideloader id also zipmods[field] = {guid, modId}.</summary>
        internal static void PutId(JObject target, string field, int id, int categoryNo)
        {
            // The plain id is always written first, so callers that ignore zipmods still get a
            // usable value.
            target[field] = id;
            string guid;
            int modId;
            // Only ids at or above BaseSlotID for which Sideloader returns a guid and mod id get a
            // mapping; a failed lookup leaves just the plain id.
            if (id < SideloaderReflection.BaseSlotID || !SideloaderReflection.TryGetGuidAndModId(categoryNo, id, out guid, out modId)) return;
            JObject zipmods = target["zipmods"] as JObject;
            // The zipmods object is created on the first mapped id and reused, so several
            // Sideloader fields on one target share it, e.g. face.zipmods holding both eyebrowId
            // and noseId.
            if (zipmods == null)
            {
                zipmods = new JObject();
                target["zipmods"] = zipmods;
            }
            zipmods[field] = new JObject { ["guid"] = guid, ["modId"] = modId };
        }
    }
}
