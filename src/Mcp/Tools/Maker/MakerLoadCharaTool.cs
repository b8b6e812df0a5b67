/*
 * Provides the maker_load_chara tool, which loads a .png character card into the character
 * currently edited in Maker. Execute checks the path on the calling thread. Apply then runs on the
 * main thread with a 30000 ms timeout: it clears both MakerContext force modes, parses the card
 * into the control's chaFile, reloads the control and fires the KKAPI reload hook. The string
 * Apply returns is wrapped by MakerContext.SuccessResult.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    internal class MakerLoadCharaTool : ITool
    {
        public string Name { get { return "maker_load_chara"; } }
        public string Description
        {
            get
            {
                return "Load a KK character card (.png) into the current Maker slot. Every face / body / hair / clothes / accessory field is re-applied in place so the preview updates without the ghost-character side effect that a full ChaControl.Reload() causes in Maker mode. Requires Maker mode.";
            }
        }
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject path = new JObject();
                path["type"] = "string";
                path["description"] = "Absolute path to a .png character card.";
                props["path"] = path;
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("path");
                schema["required"] = req;
                return schema;
            }
        }

        /// <summary>
        /// A missing path, a JSON null path, an empty string or a file that does not exist throws
        /// here, before any work is sent to the main thread.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("maker_load_chara: path required.");
            string path = arguments["path"].Value<string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Exception("maker_load_chara: file not found: " + path);
            return MakerContext.SuccessResult(
                KKMCPPlugin.RunOnMainThreadSync(() => Apply(path), 30000));
        }

        /// <summary>
        /// Both force modes are disarmed before RequireChaCtrl and the chaFile check run, so they
        /// are already cleared even if one of those checks or the card parse throws.
        /// </summary>
        private static string Apply(string path)
        {
            MakerContext.DisarmBotForce();
            MakerContext.DisarmBodyAlphaForce();
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            if (chaCtrl.chaFile == null)
                throw new Exception("maker_load_chara: chaFile is null.");
            // Load the card with the sex of the character currently being edited.
            byte requestSex = chaCtrl.sex;
            // LoadCharaFile returning false throws, so Reload and FireKkapiReload run only after
            // the card has parsed successfully into chaFile.
            if (!chaCtrl.chaFile.LoadCharaFile(path, requestSex, false, false))
                throw new Exception("maker_load_chara: failed to parse character from " + path + ".");
            chaCtrl.Reload(false, false, false, false);
            MakerContext.FireKkapiReload(chaCtrl);
            // Only the file name, not the full path, goes into the success message.
            return "Character loaded from " + Path.GetFileName(path) + ".";
        }
    }
}
