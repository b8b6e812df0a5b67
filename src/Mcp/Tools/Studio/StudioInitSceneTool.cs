/*
 * Exposes a Studio tool that resets the scene. Execute reads an optional close flag, hands a
 * coroutine to the plugin's main-thread runner and waits on it, then returns a success message.
 * The coroutine calls InitScene on the Studio singleton and then yields frames so the next
 * operation sees a settled scene.
 */
using System.Collections;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Wraps Studio.InitScene. Resets the scene back to defaults.
    /// </summary>
    internal class StudioInitSceneTool : ITool
    {
        public string Name { get { return "studio_init_scene"; } }
        public string Description
        {
            get
            {
                return "Reset the Studio workspace via Studio.InitScene. Discards current scene state. " +
                       "Pass close=true to also dismiss any open system menu / file picker. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                var closeProp = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Pass to InitScene(_close). Default false.",
                };
                props["close"] = closeProp;
                schema["properties"] = props;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            bool close = false;
            // A null arguments object, an absent key or an explicit JSON null all leave close at
            // false; any other token is converted with Value<bool>.
            if (arguments != null && arguments["close"] != null && arguments["close"].Type != JTokenType.Null)
                close = arguments["close"].Value<bool>();

            KKMCPPlugin.RunCoroutineOnMainThreadSync(() => InitSceneAndSettle(close), 30000);
            // The message shows close as formatted by bool.ToString, for example "(close=True)".
            return MakerContextLike.SuccessResult("Studio scene initialised (close=" + close + ").");
        }

        // Wait a few extra frames after InitScene so the scene settles before
        // the next operation runs.
        private static IEnumerator InitSceneAndSettle(bool close)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            // Checked before InitScene so that a missing Studio instance gives a named error
            // rather than a null dereference.
            if (studio == null) throw new System.Exception("studio_init_scene: Studio is not active.");
            studio.InitScene(close);
            for (int i = 0; i < 30; i++) yield return null;
        }
    }
}
