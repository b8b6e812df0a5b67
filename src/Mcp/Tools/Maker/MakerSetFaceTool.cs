/*
 * Applies a sparse JSON patch to the current Maker character's face data, then runs the game
 * updates and Maker UI refreshes needed for the fields that were set. Execute runs Apply on the
 * main thread and wraps its message. Apply writes sliders into shapeValueFace and sends each id
 * and color key through TrySetInt or TrySetColor, and each helper raises its own dirty flag by
 * ref. Twelve flags then drive a fixed sequence of direct change calls. After them comes queued
 * face layout, texture and color work, which one LateUpdateForce flushes before the mole and mouth
 * UI refreshes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetFaceTool : ITool
    {
        public string Name { get { return "maker_set_face"; } }
        public string Description
        {
            get
            {
                return "Set face parameters on the Maker character. Accepts a sparse patch: sliders (array of {index, value} in 0..1), part ids (headId, eyebrowId, noseId, eyelineUpId, eyelineDownId, lipLineId, moleId), and colors (eyebrowColor, eyelineColor, moleColor, lipColor as [r,g,b,a]). eyelineColor tints both eyelines; it is what colors eyeline parts that do not bake color into their texture. Use maker_get_slider_map to resolve face slider indices. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // Nothing is required here either, so {} is accepted and yields "No face
                // parameters changed."
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject sliders = new JObject();
                sliders["type"] = "array";
                sliders["description"] = "Sparse slider updates: [{index: int 0..51, value: float 0..1}, ...].";
                JObject sliderItem = new JObject();
                sliderItem["type"] = "object";
                JObject sliderProps = new JObject();
                JObject idxProp = new JObject();
                idxProp["type"] = "integer";
                idxProp["minimum"] = 0;
                // The declared maximum of 51 is not enforced by Apply, which instead rejects any
                // index at or past shapeValueFace.Length.
                idxProp["maximum"] = 51;
                sliderProps["index"] = idxProp;
                JObject valProp = new JObject();
                valProp["type"] = "number";
                valProp["minimum"] = 0.0;
                valProp["maximum"] = 1.0;
                sliderProps["value"] = valProp;
                sliderItem["properties"] = sliderProps;
                JArray sliderReq = new JArray();
                sliderReq.Add("index");
                sliderReq.Add("value");
                sliderItem["required"] = sliderReq;
                sliders["items"] = sliderItem;
                props["sliders"] = sliders;
                AddIntProp(props, "headId", "Face head-shape id.");
                AddIntProp(props, "eyebrowId", "Eyebrow-shape id.");
                AddIntProp(props, "noseId", "Nose-shape id.");
                AddIntProp(props, "eyelineUpId", "Upper-eyelid shape id.");
                AddIntProp(props, "eyelineDownId", "Lower-eyelid shape id.");
                AddIntProp(props, "lipLineId", "Mouth (lip-line) shape id.");
                AddIntProp(props, "moleId", "Mole id.");
                AddColorProp(props, "eyebrowColor", "Eyebrow color [r,g,b,a] 0..1.");
                // One color value feeds both the upper and lower eyeline; Apply stores it in
                // eyelineColor and raises eyeDirty.
                AddColorProp(props, "eyelineColor", "Eyeline color (upper and lower) [r,g,b,a] 0..1.");
                AddColorProp(props, "moleColor", "Mole color [r,g,b,a] 0..1.");
                AddColorProp(props, "lipColor", "Lip-line color [r,g,b,a] 0..1.");
                schema["properties"] = props;
                return schema;
            }
        }

        private static void AddIntProp(JObject props, string name, string desc)
        {
            JObject p = new JObject();
            p["type"] = "integer";
            p["minimum"] = 0;
            p["description"] = desc;
            props[name] = p;
        }

        private static void AddColorProp(JObject props, string name, string desc)
        {
            JObject p = new JObject();
            p["type"] = "array";
            p["minItems"] = 3;
            p["maxItems"] = 4;
            JObject item = new JObject();
            item["type"] = "number";
            p["items"] = item;
            p["description"] = desc;
            props[name] = p;
        }

        public JObject Execute(JObject arguments)
        {
            // Execute blocks until the main-thread Apply returns, so the reply text is produced
            // only after the changes and forced update have run.
            string md = KKMCPPlugin.RunOnMainThreadSync(() => Apply(arguments), 5000);
            return MakerContext.SuccessResult(md);
        }

        private static string Apply(JObject args)
        {
            ChaControl cha = MakerContext.RequireChaCtrl();
            ChaFileFace face = cha.fileFace;
            if (face == null) { throw new Exception("maker_set_face: ChaFileFace not accessible."); }

            int changed = 0;
            List<string> log = new List<string>();
            // Each flag is tied to one input key, except shapeDirty, which covers the whole
            // sliders array; eyeDirty belongs to eyelineColor and mouthDirty to lipLineId.
            bool shapeDirty = false, headDirty = false, eyeDirty = false;
            bool browDirty = false, browColDirty = false, noseDirty = false;
            bool eyeUpDirty = false, eyeDownDirty = false, mouthDirty = false;
            bool moleDirty = false, moleColDirty = false, lipColDirty = false;

            if (args != null)
            {
                JArray sliders = args["sliders"] as JArray;
                if (sliders != null)
                {
                    // Writes go straight into the face's live slider array, so a bad index later
                    // in the list throws after earlier values are stored and before
                    // UpdateShapeFace runs.
                    float[] vals = face.shapeValueFace;
                    if (vals == null) { throw new Exception("maker_set_face: shapeValueFace is null."); }
                    foreach (JToken t in sliders)
                    {
                        JObject e = t as JObject;
                        if (e == null) { continue; }
                        int idx = e["index"].Value<int>();
                        float val = e["value"].Value<float>();
                        if (idx < 0 || idx >= vals.Length) { throw new Exception("maker_set_face: slider index " + idx + " out of range (0.." + (vals.Length - 1) + ")."); }
                        // Values are clamped into 0..1 rather than rejected, so 1.2 becomes 1.
                        vals[idx] = Mathf.Clamp01(val);
                        changed++;
                    }
                    // The log shows sliders.Count, which includes any skipped non-object entries,
                    // while changed counts only the applied ones.
                    if (sliders.Count > 0) { log.Add(sliders.Count + " slider(s)"); shapeDirty = true; }
                }
            }

            changed += TrySetInt(args, "headId", v => { face.headId = v; }, log, ref headDirty);
            changed += TrySetInt(args, "eyebrowId", v => { face.eyebrowId = v; }, log, ref browDirty);
            changed += TrySetInt(args, "noseId", v => { face.noseId = v; }, log, ref noseDirty);
            changed += TrySetInt(args, "eyelineUpId", v => { face.eyelineUpId = v; }, log, ref eyeUpDirty);
            changed += TrySetInt(args, "eyelineDownId", v => { face.eyelineDownId = v; }, log, ref eyeDownDirty);
            changed += TrySetInt(args, "lipLineId", v => { face.lipLineId = v; }, log, ref mouthDirty);
            changed += TrySetInt(args, "moleId", v => { face.moleId = v; }, log, ref moleDirty);

            changed += TrySetColor(args, "eyebrowColor", c => { face.eyebrowColor = c; }, log, ref browColDirty);
            changed += TrySetColor(args, "eyelineColor", c => { face.eyelineColor = c; }, log, ref eyeDirty);
            changed += TrySetColor(args, "moleColor", c => { face.moleColor = c; }, log, ref moleColDirty);
            // The input key lipColor is written to the lipLineColor field.
            changed += TrySetColor(args, "lipColor", c => { face.lipLineColor = c; }, log, ref lipColDirty);

            // Every refresh below is skipped when no key was applied.
            if (changed == 0) { return "No face parameters changed."; }

            if (shapeDirty)
            {
                MakerContext.UpdateShapeFace(cha);
                MakerContext.RefreshFaceShapeUI();
            }
            if (headDirty)
            {
                // The head change runs before the eyebrow, nose and eyeline settings below, and
                // this order holds when several keys arrive together.
                MakerContext.ChangeHead(cha, true);
                MakerContext.RefreshFaceHeadUI();
            }
            if (browDirty || browColDirty)
            {
                if (browDirty) { MakerContext.ChangeSettingEyebrow(cha); }
                if (browColDirty) { MakerContext.ChangeSettingEyebrowColor(cha); }
                MakerContext.RefreshEyebrowUI();
            }
            if (noseDirty)
            {
                MakerContext.ChangeSettingNose(cha);
                MakerContext.RefreshNoseUI();
            }
            // Upper eyeline, lower eyeline and eyeline color each call RefreshEyeUI, so a patch
            // that sets all three refreshes the eye UI three times.
            if (eyeUpDirty)
            {
                MakerContext.ChangeSettingEyelineUp(cha);
                MakerContext.RefreshEyeUI();
            }
            if (eyeDownDirty)
            {
                MakerContext.ChangeSettingEyelineDown(cha);
                MakerContext.RefreshEyeUI();
            }
            if (eyeDirty)
            {
                MakerContext.ChangeSettingEyelineColor(cha);
                MakerContext.RefreshEyeUI();
            }

            // Mole and lip-line changes are queued rather than applied directly; texLater makes
            // LateUpdateForce run once after all four queue branches.
            bool texLater = false;
            if (moleDirty)
            {
                // A new mole id queues a layout update as well as a texture update, while a mole
                // color change only queues color work; all three calls set their last flag
                // position.
                MakerContext.QueueFaceLayout(cha, false, false, true);
                MakerContext.QueueFaceTex(cha, false, false, false, false, false, false, true);
                texLater = true;
            }
            if (mouthDirty)
            {
                // The lip-line id sets the second-to-last flag position of QueueFaceTex, the same
                // position that lipColDirty sets in QueueFaceColor.
                MakerContext.QueueFaceTex(cha, false, false, false, false, false, true, false);
                texLater = true;
            }
            if (moleColDirty)
            {
                MakerContext.QueueFaceColor(cha, false, false, false, false, false, false, true);
                texLater = true;
            }
            if (lipColDirty)
            {
                MakerContext.QueueFaceColor(cha, false, false, false, false, false, true, false);
                texLater = true;
            }
            // Queued face work is forced through here, before the mole and mouth UI refreshes run.
            if (texLater) { MakerContext.LateUpdateForce(cha); }

            if (moleDirty || moleColDirty) { MakerContext.RefreshMoleUI(); }
            // Either the lip-line id or the lip color refreshes the mouth UI.
            if (mouthDirty || lipColDirty) { MakerContext.RefreshMouthUI(); }

            // For {"noseId":4,"lipColor":[1,0,0,1]} the reply is "Face updated: noseId=4,
            // lipColor."
            return "Face updated: " + string.Join(", ", log.ToArray()) + ".";
        }

        /// <summary>
        /// A missing key or JSON null leaves the field alone; any other token goes through
        /// Value&lt;int&gt; and is stored with no range check.
        /// </summary>
        private static int TrySetInt(JObject args,
                                     string name,
                                     Action<int> setter,
                                     List<string> log,
                                     ref bool dirty)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) { return 0; }
            int v = args[name].Value<int>();
            setter(v);
            log.Add(name + "=" + v);
            dirty = true;
            return 1;
        }

        /// <summary>
        /// Throws with the key name when the value is present but not an array; otherwise it stores
        /// the converted color and logs only the key name.
        /// </summary>
        private static int TrySetColor(JObject args,
                                       string name,
                                       Action<Color> setter,
                                       List<string> log,
                                       ref bool dirty)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) { return 0; }
            JArray arr = args[name] as JArray;
            if (arr == null) { throw new Exception("maker_set_face: " + name + " must be an array."); }
            Color c = MakerContext.JArrayToColor(arr);
            setter(c);
            log.Add(name);
            dirty = true;
            return 1;
        }
    }
}
