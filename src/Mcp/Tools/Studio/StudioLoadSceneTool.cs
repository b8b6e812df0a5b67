/*
 * Loads a Studio scene card, either replacing the current scene or merging into it, as chosen by
 * the boolean 'additive' argument. Execute checks the path and the flag, then runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync with a 60000 budget. Apply calls ImportScene or LoadScene on the
 * Studio singleton and turns a false return into an exception. Apply returns the mode string
 * 'import' or 'load', which is echoed together with the file name in a text content result that
 * holds a single item.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Load a Studio scene .png into the current workspace.
    /// Two modes share one tool:
    ///  - additive=false (default) — Studio.LoadScene(path) replaces the scene
    ///  - additive=true            — Studio.ImportScene(path) merges
    /// LoadScene can take a few seconds on big scenes; we use a 60s budget.
    /// </summary>
    internal class StudioLoadSceneTool : ITool
    {
        public string Name { get { return "studio_load_scene"; } }
        public string Description
        {
            get
            {
                return "Load a Studio scene .png into the current workspace. Pass additive=true to " +
                       "import on top of the current scene instead of replacing it. Requires Studio " +
                       "mode (CharaStudio.exe).";
            }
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
                        ["path"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Absolute path to a Studio scene .png."
                        },
                        ["additive"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "When true, call ImportScene (adds to current). When false (default), LoadScene replaces the workspace."
                        }
                    },
                    ["required"] = new JArray { "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // An absent key and a JSON null both count as missing.
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
            {
                throw new Exception("studio_load_scene: path required.");
            }
            string path = arguments["path"].Value<string>();
            // Existence is checked here, before the main-thread call, so a bad path fails without
            // touching Studio.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new Exception("studio_load_scene: file not found: " + path);
            }
            // An absent or null additive means the scene is replaced.
            bool additive = false;
            if (arguments["additive"] != null && arguments["additive"].Type != JTokenType.Null)
            {
                additive = arguments["additive"].Value<bool>();
            }

            // This budget is larger than the other studio tools use, which leaves room for big
            // scenes that take seconds to load.
            string mode = KKMCPPlugin.RunOnMainThreadSync(
                delegate { return Apply(path, additive); }, 60000);

            JObject payload = new JObject
            {
                ["ok"] = true,
                ["path"] = Path.GetFileName(path),
                ["mode"] = mode
            };
            JObject textContent = new JObject
            {
                ["type"] = "text",
                ["text"] = payload.ToString(Formatting.None)
            };
            return new JObject { ["content"] = new JArray { textContent } };
        }

        private static string Apply(string path, bool additive)
        {
            // The singleton is read once into a local, and both branches below call the same
            // instance.
            global::Studio.Studio s = Singleton<global::Studio.Studio>.Instance;
            if (s == null)
            {
                throw new Exception("Studio is not active (studio_load_scene requires CharaStudio mode).");
            }
            bool ok;
            if (additive)
            {
                ok = s.ImportScene(path);
            }
            else
            {
                ok = s.LoadScene(path);
            }
            // Both calls report failure by returning false. The exception names which call failed
            // and gives the full path, while the success payload carries only the file name.
            if (!ok)
            {
                throw new Exception("studio_load_scene: " + (additive ? "ImportScene" : "LoadScene") + " returned false for " + path + ".");
            }
            // Returns a short tag so that Execute can report which branch ran; for example,
            // additive=true yields 'import'.
            return additive ? "import" : "load";
        }
    }
}
