/*
 * Applies a sparse JSON patch to the current Maker character's body data, then runs only the game
 * updates and Maker UI refreshes that the touched fields need. Execute hands the arguments to
 * Apply through KKMCPPlugin.RunOnMainThreadSync and wraps the text Apply returns with
 * MakerContext.SuccessResult. Apply writes slider values straight into the body's shapeValueBody
 * array. It sends each id and color key through TrySetInt or TrySetColor, which return 1 and raise
 * a dirty flag passed by ref when they set a field. The raised flags choose which update, queue
 * and refresh calls run, and a single LateUpdateForce flushes any queued sunburn work.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetBodyTool : ITool
    {
        public string Name { get { return "maker_set_body"; } }
        public string Description
        {
            get
            {
                return "Set body parameters on the Maker character. Accepts a sparse patch: sliders (array of {index, value} in 0..1), part ids (underhairId, sunburnId), and colors (nipColor, underhairColor, sunburnColor as [r,g,b,a]). Use maker_get_slider_map to resolve body slider indices. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // No top-level key is required, so an empty object passes the schema and Apply
                // answers it with "No body parameters changed."
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject sliders = new JObject();
                sliders["type"] = "array";
                sliders["description"] = "Sparse slider updates: [{index: int 0..43, value: float 0..1}, ...].";
                JObject sliderItem = new JObject();
                sliderItem["type"] = "object";
                JObject sliderProps = new JObject();
                JObject idxProp = new JObject();
                idxProp["type"] = "integer";
                idxProp["minimum"] = 0;
                // This bound is only declared to the client; Apply checks each index against the
                // length of the live shapeValueBody array instead.
                idxProp["maximum"] = 43;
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
                AddIntProp(props, "underhairId", "Underhair (body hair) pattern id.");
                AddIntProp(props, "sunburnId", "Sunburn (tan) pattern id.");
                AddColorProp(props, "nipColor", "Nipple color [r,g,b,a] 0..1.");
                AddColorProp(props, "underhairColor", "Underhair color [r,g,b,a] 0..1.");
                AddColorProp(props, "sunburnColor", "Sunburn color [r,g,b,a] 0..1.");
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// Declares only a lower bound of 0; TrySetInt stores whatever integer arrives without
        /// checking it against this or any part list.
        /// </summary>
        private static void AddIntProp(JObject props, string name, string desc)
        {
            JObject p = new JObject();
            p["type"] = "integer";
            p["minimum"] = 0;
            p["description"] = desc;
            props[name] = p;
        }

        /// <summary>
        /// Allows 3 or 4 numbers per color; how they become a Color, including a 3-item array, is
        /// left to MakerContext.JArrayToColor.
        /// </summary>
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
            // Apply reads and changes the character and the Maker UI, so it runs through
            // RunOnMainThreadSync, and Execute waits for its returned message before wrapping it.
            string md = KKMCPPlugin.RunOnMainThreadSync(() => Apply(arguments), 5000);
            return MakerContext.SuccessResult(md);
        }

        private static string Apply(JObject args)
        {
            ChaControl cha = MakerContext.RequireChaCtrl();
            ChaFileBody body = cha.fileBody;
            if (body == null) { throw new Exception("maker_set_body: ChaFileBody not accessible."); }

            int changed = 0;
            List<string> log = new List<string>();
            bool shapeDirty = false, underhairDirty = false, sunburnDirty = false;
            bool nipColDirty = false, underhairColDirty = false, sunburnColDirty = false;

            if (args != null)
            {
                // The as-cast means a sliders value that is not a JSON array is ignored, the same
                // as a missing key.
                JArray sliders = args["sliders"] as JArray;
                if (sliders != null)
                {
                    // vals is the body's own array, so each write lands at once; if a later entry
                    // has a bad index, the exception leaves earlier entries written and skips
                    // every refresh below.
                    float[] vals = body.shapeValueBody;
                    if (vals == null) { throw new Exception("maker_set_body: shapeValueBody is null."); }
                    foreach (JToken t in sliders)
                    {
                        JObject e = t as JObject;
                        if (e == null) { continue; }
                        int idx = e["index"].Value<int>();
                        float val = e["value"].Value<float>();
                        if (idx < 0 || idx >= vals.Length) { throw new Exception("maker_set_body: slider index " + idx + " out of range (0.." + (vals.Length - 1) + ")."); }
                        // Out-of-range values are clamped, not rejected: 1.4 is stored as 1 and
                        // -0.2 as 0.
                        vals[idx] = Mathf.Clamp01(val);
                        changed++;
                    }
                    // An empty array leaves shapeDirty false and adds nothing to the log, so on
                    // its own it triggers no shape update.
                    if (sliders.Count > 0) { log.Add(sliders.Count + " slider(s)"); shapeDirty = true; }
                }
            }

            // Each call adds 1 only when its key is present and not JSON null, so {"sunburnId": 0}
            // counts as a change while {"sunburnId": null} does not.
            changed += TrySetInt(args, "underhairId", v => { body.underhairId = v; }, log, ref underhairDirty);
            changed += TrySetInt(args, "sunburnId", v => { body.sunburnId = v; }, log, ref sunburnDirty);
            changed += TrySetColor(args, "nipColor", c => { body.nipColor = c; }, log, ref nipColDirty);
            changed += TrySetColor(args, "underhairColor", c => { body.underhairColor = c; }, log, ref underhairColDirty);
            changed += TrySetColor(args, "sunburnColor", c => { body.sunburnColor = c; }, log, ref sunburnColDirty);

            // Returning here skips every update and UI refresh when nothing was set.
            if (changed == 0) { return "No body parameters changed."; }

            if (shapeDirty)
            {
                // The character shape is rebuilt from the edited array first, and the body shape
                // UI is refreshed after it.
                MakerContext.UpdateBodyShape(cha);
                MakerContext.RefreshBodyShapeUI();
            }
            // Underhair id and color each have their own change call, but one UI refresh covers
            // either or both.
            if (underhairDirty || underhairColDirty)
            {
                if (underhairDirty) { MakerContext.ChangeSettingUnderhair(cha); }
                if (underhairColDirty) { MakerContext.ChangeSettingUnderhairColor(cha); }
                MakerContext.RefreshUnderhairUI();
            }
            if (nipColDirty)
            {
                MakerContext.ChangeSettingNipColor(cha);
                MakerContext.RefreshBodyBreastUI();
            }
            // Sunburn edits go through queued body texture and color work rather than a direct
            // change call. texLater records that something was queued, so LateUpdateForce runs
            // once after the branches.
            bool texLater = false;
            if (sunburnDirty)
            {
                // A new sunburn id queues both texture and color work with the same flag position
                // set, while a color-only change in the else branch queues just the color work.
                MakerContext.QueueBodyTex(cha, false, false, false, false, true);
                MakerContext.QueueBodyColor(cha, false, false, false, false, true, false);
                texLater = true;
            }
            else if (sunburnColDirty)
            {
                MakerContext.QueueBodyColor(cha, false, false, false, false, true, false);
                texLater = true;
            }
            if (texLater) { MakerContext.LateUpdateForce(cha); }

            if (sunburnDirty || sunburnColDirty) { MakerContext.RefreshSunburnUI(); }

            // For {"sliders":[{"index":3,"value":0.5}],"sunburnId":2} the reply is "Body updated:
            // 1 slider(s), sunburnId=2."
            return "Body updated: " + string.Join(", ", log.ToArray()) + ".";
        }

        /// <summary>
        /// A missing key and an explicit null both mean no change; otherwise the token is read with
        /// Value&lt;int&gt;, stored, logged as name=value, and the caller's flag is raised.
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
        /// Unlike TrySetInt, a present value that is not an array throws with the key name, and
        /// only the key name goes into the log, not the color values.
        /// </summary>
        private static int TrySetColor(JObject args,
                                       string name,
                                       Action<Color> setter,
                                       List<string> log,
                                       ref bool dirty)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null) { return 0; }
            JArray arr = args[name] as JArray;
            if (arr == null) { throw new Exception("maker_set_body: " + name + " must be an array."); }
            Color c = MakerContext.JArrayToColor(arr);
            setter(c);
            log.Add(name);
            dirty = true;
            return 1;
        }
    }
}
