/*
 * Sets the base color of a single pupil on the Maker character. Execute reads the color and an
 * optional eyeIndex from the JSON arguments, then hands Apply to KKMCPPlugin.RunOnMainThreadSync
 * and wraps the returned message with MakerContext.SuccessResult. Apply writes the color into
 * ChaFileFace.pupil, then calls the eye-color commit and the eye UI refresh.
 */
using System;
using KKMCP.Mcp;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetEyeColorTool : ITool
    {
        public string Name { get { return "maker_set_eye_color"; } }

        public string Description
        {
            get
            {
                return
                    "Set the baseColor of one eye (pupil). eyeIndex 0 is the left eye, 1 is the " +
                    "right eye. To match heterochromia or both eyes, call twice. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // The schema only limits color to 3 or 4 numbers; MakerContext.JArrayToColor turns
                // that array into a Color.
                JObject colorObj = new JObject();
                colorObj["type"] = "array";
                colorObj["minItems"] = 3;
                colorObj["maxItems"] = 4;
                JObject items = new JObject();
                items["type"] = "number";
                colorObj["items"] = items;
                colorObj["description"] = "Eye color [r,g,b,a] 0..1.";

                JObject slotObj = new JObject();
                slotObj["type"] = "integer";
                slotObj["minimum"] = 0;
                slotObj["maximum"] = 1;
                slotObj["description"] = "Eye to update: 0=left, 1=right. Defaults to 0.";

                JObject props = new JObject();
                props["color"] = colorObj;
                props["eyeIndex"] = slotObj;

                JObject schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                schema["required"] = new JArray("color");
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object and a color value that is not a JSON array both end in the
            // same color-required exception.
            var src = arguments != null ? arguments["color"] as JArray : null;
            if (src == null) throw new Exception("maker_set_eye_color: color required.");
            UnityEngine.Color color = MakerContext.JArrayToColor(src);

            // eyeIndex falls back to 0 when the key is absent or JSON null. Its range is checked
            // later in Apply against the live pupil array, not here.
            int eyeIndex = 0;
            if (arguments["eyeIndex"] != null &&
                arguments["eyeIndex"].Type != JTokenType.Null)
                eyeIndex = arguments["eyeIndex"].Value<int>();

            string msg = KKMCPPlugin.RunOnMainThreadSync(() => Apply(eyeIndex, color), 5000);
            return MakerContext.SuccessResult(msg);
        }

        private static string Apply(int eyeIndex, UnityEngine.Color color)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            var ff = cc.fileFace;
            if (ff == null || ff.pupil == null)
                throw new Exception("maker_set_eye_color: pupil data not accessible.");
            // For a two-element pupil array, eyeIndex 2 fails with a message ending "out of range
            // (0..1).".
            if (eyeIndex < 0 || eyeIndex >= ff.pupil.Length)
                throw new Exception("maker_set_eye_color: eyeIndex " + eyeIndex +
                    " out of range (0.." + (ff.pupil.Length - 1) + ").");

            // Only baseColor is written here. The commit call and the UI refresh follow the write
            // so that both see the new value.
            ff.pupil[eyeIndex].baseColor = color;
            MakerContext.ChangeSettingEyeColorOnly(cc);
            MakerContext.RefreshEyeUI();
            return "Eye color[" + eyeIndex + "] updated.";
        }
    }
}
