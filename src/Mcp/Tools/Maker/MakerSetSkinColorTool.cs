/*
 * Sets the body's main skin color. Execute requires a JSON array "color" and converts it with
 * MakerContext.JArrayToColor before switching threads. Apply writes the result to
 * ChaFileBody.skinMainColor, queues a body color update with only the first flag set, calls
 * LateUpdateForce and refreshes the body panel.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerSetSkinColorTool : ITool
    {
        public string Name { get { return "maker_set_skin_color"; } }

        public string Description
        {
            get
            {
                return "Set the primary skin color (ChaFileBody.skinMainColor) as [r,g,b,a] 0..1. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject s = new JObject();
                s["type"] = "object";
                JObject p = new JObject();
                JObject c = new JObject();
                c["type"] = "array";
                // The schema advertises three or four numbers. Execute itself only checks that
                // color is an array and leaves the conversion to JArrayToColor.
                c["minItems"] = 3;
                c["maxItems"] = 4;
                JObject n = new JObject();
                n["type"] = "number";
                c["items"] = n;
                c["description"] = "Skin color [r,g,b,a] 0..1.";
                p["color"] = c;
                s["properties"] = p;
                JArray req = new JArray();
                req.Add("color");
                s["required"] = req;
                return s;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing color or a non-array value such as an object, a string or null throws
            // here, before any main-thread work.
            if (arguments == null || !(arguments["color"] is JArray))
            {
                throw new Exception("maker_set_skin_color: color required.");
            }
            UnityEngine.Color color = MakerContext.JArrayToColor((JArray)arguments["color"]);
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(() => Apply(color), 5000));
        }

        private static string Apply(UnityEngine.Color color)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            ChaFileBody fb = cc.fileBody;
            if (fb == null)
            {
                throw new Exception("maker_set_skin_color: ChaFileBody not accessible.");
            }
            fb.skinMainColor = color;
            MakerContext.QueueBodyColor(cc, true, false, false, false, false, false);
            MakerContext.LateUpdateForce(cc);
            MakerContext.RefreshBodyAllUI();
            return "Skin color updated.";
        }
    }
}
