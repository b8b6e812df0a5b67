/*
 * Handles the studio_get_map tool request by reading the loaded scene's map number. Run looks up
 * Studio.Instance and its sceneInfo, throws if either is missing, and returns a small JSON object.
 * Execute runs that through KKMCPPlugin.RunOnMainThreadSync and wraps it in a single text content
 * entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using System;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_get_map — read the current map id from SceneInfo.map.
    /// Identity is SceneInfo.map (a plain int); -1 means "no map loaded."
    /// Mirror of studio_set_map.
    /// </summary>
    internal class StudioGetMapTool : ITool
    {
        public string Name { get { return "studio_get_map"; } }
        public string Description { get { return "Read the Studio scene's current map id from SceneInfo.map. -1 means no map is loaded. Mirror of studio_set_map. Requires Studio mode."; } }

        /// <summary>
        /// The schema has no properties, so any arguments are ignored.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject(),
                };
            }
        }

        /// <summary>
        /// The content wrapper is built here instead of through MakerContextLike.SuccessResult, so
        /// the text is compact JSON such as {"ok":true,"mapId":5}.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(() => Run(), 5000);
            JObject text = new JObject();
            text["type"] = "text";
            text["text"] = payload.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(text);
            return new JObject { ["content"] = content };
        }

        /// <summary>
        /// Every failure throws, so the payload holds "ok" only on success and it is always true.
        /// </summary>
        private static JObject Run()
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            if (studio == null)
                throw new Exception("studio_get_map: Studio is not active.");
            SceneInfo si = studio.sceneInfo;
            if (si == null)
                throw new Exception("studio_get_map: SceneInfo is not initialised.");

            JObject result = new JObject();
            result["ok"] = true;
            // The map value is copied as it stands, with no lookup or range check.
            result["mapId"] = si.map;
            return result;
        }
    }
}
