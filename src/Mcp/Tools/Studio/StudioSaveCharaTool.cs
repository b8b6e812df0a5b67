/*
 * Writes a Studio character's card to disk. Execute checks objectId and path, and that the path's
 * parent directory exists, all on the calling thread. It then runs Apply on the main thread
 * through RunOnMainThreadSync. Apply finds the character by objectId, calls chaFile.SaveCharaFile
 * with the live sex value, and reads back the written file's size for the message. The message
 * string goes to MakerContextLike.SuccessResult to build the tool response, and any failed check
 * or a false return from SaveCharaFile surfaces as an exception.
 */
using System;
using System.IO;
using UnityEngine;
using KKMCP.Mcp;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Save an OCIChar's chaFile data to a .png card at the given path. Studio
    /// counterpart of maker_save_chara. Skips the CustomCapture portrait
    /// rendering (CustomCapture lives on the Maker side).
    /// </summary>
    internal class StudioSaveCharaTool : ITool
    {
        public string Name { get { return "studio_save_chara"; } }

        public string Description
        {
            get
            {
                return
                    "Save an OCIChar's chaFile data to a .png card at the given path. " +
                    "Studio counterpart of maker_save_chara — no portrait thumbnail is " +
                    "rendered (CustomCapture lives on the Maker side). The parent directory " +
                    "must already exist. Use it to extract charas embedded in a scene " +
                    "(empty charFilePath) as standalone cards. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    {
                        "properties", new JObject
                        {
                            {
                                "objectId", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", 0 },
                                    { "description", "dicKey of the OCIChar to save." }
                                }
                            },
                            {
                                "path", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Absolute output path ending in .png." }
                                }
                            }
                        }
                    },
                    {
                        "required", new JArray { "objectId", "path" }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("studio_save_chara: arguments required.");
            if (arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_save_chara: objectId required.");
            if (arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("studio_save_chara: path required.");

            int objectId = arguments["objectId"].Value<int>();
            string path = arguments["path"].Value<string>();

            // Catches an empty string, which gets past the null checks above.
            if (string.IsNullOrEmpty(path))
                throw new Exception("studio_save_chara: path is empty.");
            // GetDirectoryName yields an empty or null parent for a bare file name or a root path,
            // so "card.png" is rejected here. For a path like D:\cards\a.png the parent is
            // D:\cards, which must already exist, because nothing here creates it.
            string parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                throw new Exception("studio_save_chara: parent directory does not exist: " + parent);

            string saveResult = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId, path);
            }, 15000);

            return MakerContextLike.SuccessResult(saveResult);
        }

        private static string Apply(int objectId, string path)
        {
            // FindCharacter resolves objectId to a character object, and both its charInfo and
            // that chara's chaFile are needed before saving.
            ChaControl chara = CharaDetailReflection.FindCharacter(objectId, "studio_save_chara").charInfo;
            if (chara == null || chara.chaFile == null)
                throw new Exception("studio_save_chara: OCIChar.charInfo.chaFile is null.");

            // Capture sex from the live character.
            byte sex = chara.sex;

            // A false return from SaveCharaFile becomes an exception naming the path; the sex byte
            // is taken from the live ChaControl rather than from the file data.
            if (!chara.chaFile.SaveCharaFile(path, sex, false))
                throw new Exception("studio_save_chara: SaveCharaFile returned false for " + path + ".");

            // -1 marks an unknown size. The save has already succeeded at this point, so a failure
            // here only drops the size from the message.
            long bytes = -1;
            try
            {
                if (File.Exists(path))
                    bytes = new FileInfo(path).Length;
            }
            catch
            {
                // Non-critical — log nothing.
            }

            // Only the file name, not the full path, goes into the message, e.g. "Character saved
            // to a.png (123456 bytes) from objectId=3."; when bytes is -1 the parenthesised part
            // is left out.
            return "Character saved to " + Path.GetFileName(path)
                + (bytes >= 0 ? " (" + bytes + " bytes)" : "")
                + " from objectId=" + objectId + ".";
        }
    }
}
