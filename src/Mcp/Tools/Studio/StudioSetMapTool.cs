/*
 * Replaces the Studio scene's background map with the catalog entry given by mapId. Execute
 * requires a non-null mapId and reads it as an int. It then runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync and wraps the resulting message with
 * MakerContextLike.SuccessResult.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Change the Studio scene's background map by catalog index.
    /// </summary>
    internal class StudioSetMapTool : ITool
    {
        public string Name { get { return "studio_set_map"; } }
        public string Description
        {
            get
            {
                return "Change the Studio scene's background map by catalog index. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject();
                schema["type"] = "object";
                JObject props = new JObject();

                JObject id = new JObject();
                id["type"] = "integer";
                id["minimum"] = -1;
                // The schema allows -1, which its description gives as "clear the map". The value
                // is passed to AddMap unchanged.
                id["description"] = "Map catalog id. -1 clears the map.";
                props["mapId"] = id;

                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("mapId");
                schema["required"] = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["mapId"] == null || arguments["mapId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_set_map: mapId required.");
            }
            // Value<int>() throws on a value that cannot be converted to an int. Only the schema
            // limits the range; there is no other range check.
            int mapId = arguments["mapId"].Value<int>();

            string msg = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(mapId);
            }, 30000);

            return MakerContextLike.SuccessResult(msg);
        }

        private static string Apply(int mapId)
        {
            global::Studio.Studio st = global::Studio.Studio.Instance;
            if (st == null)
            {
                throw new Exception("Studio is not active.");
            }

            // Only the Studio instance is checked here. How an unknown mapId is handled is left to
            // AddMap.
            st.AddMap(mapId, false, false, true);

            return "Map set to " + mapId + ".";
        }
    }
}
