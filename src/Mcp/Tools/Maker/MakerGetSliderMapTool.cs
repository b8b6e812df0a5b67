/*
 * Lists the face and body shape sliders with their index, name and current value, read on the main
 * thread and returned as a text result. Execute validates the optional part argument before
 * dispatching Build. Build calls Map once per requested part, and Map pairs each value with the
 * name at the same index in the game's name table.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_get_slider_map — index -> name (and current value) of the face sliders
    /// (ChaFileFace.shapeValueFace) and body sliders (ChaFileBody.shapeValueBody), the
    /// indices maker_set_face / maker_set_body take in sliders:[{index, value}].
    /// Names come from the game's shape-name tables.
    /// </summary>
    internal class MakerGetSliderMapTool : ITool
    {
        public string Name { get { return "maker_get_slider_map"; } }

        public string Description
        {
            get
            {
                return "List the Maker character's shape sliders as {index, name, value (0..1)}: face (the sliders of " +
                    "maker_set_face) and body (the sliders of maker_set_body). Use the index in their " +
                    "sliders:[{index, value}] patches. Optional part ('face' or 'body') returns one part only. " +
                    "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject part = new JObject();
                part["type"] = "string";
                part["enum"] = new JArray("face", "body");
                part["description"] = "Only this part: 'face' or 'body'. Omit for both.";
                JObject props = new JObject();
                props["part"] = part;
                JObject schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            string part = null;
            // An absent, null or blank part means both; the value is trimmed and lowercased first,
            // so " Face " selects face.
            if (arguments != null && arguments["part"] != null && arguments["part"].Type != JTokenType.Null)
            {
                part = (arguments["part"].Value<string>() ?? "").Trim().ToLowerInvariant();
                if (part.Length == 0) part = null;
                else if (part != "face" && part != "body")
                    throw new Exception("maker_get_slider_map: part must be 'face' or 'body' (got '" + part + "').");
            }
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(() => Build(part), 5000));
        }

        private static JObject Build(string part)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            JObject result = new JObject();
            // A null part builds both sections, and each one fails the call if its file object is
            // null.
            if (part == null || part == "face")
            {
                if (cc.fileFace == null) throw new Exception("maker_get_slider_map: ChaFileFace not accessible.");
                result["face"] = Map(cc.fileFace.shapeValueFace, ChaFileDefine.cf_headshapename, "shapeValueFace");
            }
            if (part == null || part == "body")
            {
                if (cc.fileBody == null) throw new Exception("maker_get_slider_map: ChaFileBody not accessible.");
                result["body"] = Map(cc.fileBody.shapeValueBody, ChaFileDefine.cf_bodyshapename, "shapeValueBody");
            }
            return result;
        }

        private static JArray Map(float[] values, string[] names, string field)
        {
            // A null value array fails the call rather than producing an empty list.
            if (values == null) throw new Exception("maker_get_slider_map: " + field + " is null.");
            JArray arr = new JArray();
            for (int i = 0; i < values.Length; i++)
            {
                JObject entry = new JObject();
                entry["index"] = i;
                // An index past the end of the name table, or a missing table, yields name null
                // while the index and value are still listed.
                entry["name"] = names != null && i < names.Length ? names[i] : null;
                entry["value"] = values[i];
                arr.Add(entry);
            }
            return arr;
        }
    }
}
