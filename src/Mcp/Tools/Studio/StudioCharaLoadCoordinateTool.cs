/*
 * Loads a coordinate card file onto one Studio character, replacing the outfit in its active
 * coordinate slot. Execute checks that objectId and path are given and that the file exists before
 * any main-thread work. Apply then looks up the character and calls OCIChar.LoadClothesFile on the
 * main thread. The success message names only the file, not its full path.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_load_coordinate — replace the active coordinate's clothing /
    /// accessory state by loading a coordinate card (.png) onto an OCIChar.
    /// Calls OCIChar.LoadClothesFile, which rebuilds clothes / accessories in place.
    /// </summary>
    internal class StudioCharaLoadCoordinateTool : ITool
    {
        public string Name
        {
            get { return "studio_chara_load_coordinate"; }
        }

        public string Description
        {
            get { return "Load a coordinate card (.png) onto an OCIChar's currently active coordinate slot. path must be an absolute filesystem path to an existing .png coordinate card. Internally calls OCIChar.LoadClothesFile, which rebuilds clothes / accessories in place. Requires Studio mode."; }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of the OCIChar target.",
                        },
                        ["path"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Absolute path to a .png coordinate card.",
                        },
                    },
                    ["required"] = new JArray { "objectId", "path" },
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_load_coordinate: objectId required.");
            if (arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("studio_chara_load_coordinate: path required.");

            int objectId = arguments["objectId"].Value<int>();
            string path = arguments["path"].Value<string>();
            // The existence check runs on the calling thread, so a missing file fails without a
            // main-thread call. The .png extension named in the description is not checked.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Exception("studio_chara_load_coordinate: path does not exist: " + path);

            // The second argument here is 30000, the largest passed by these tools.
            string message = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, path);
            }, 30000);
            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(int objectId, string path)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_chara_load_coordinate");
            chara.LoadClothesFile(path);
            // Path.GetFileName shortens the message to the card's file name; for example, a path
            // ending in \cards\a.png is reported as 'a.png'.
            return "Coordinate loaded on objectId=" + objectId + " from '" + Path.GetFileName(path) + "'.";
        }
    }
}
