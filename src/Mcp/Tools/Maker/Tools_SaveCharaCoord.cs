/*
 * Adds three Maker tools: save the character as a .png card, save one coordinate as a .png card,
 * and switch the active coordinate slot. Each Execute checks its arguments on the calling thread:
 * it requires a non-empty path whose parent directory exists, or a slot index. It then runs a
 * static Apply through KKMCPPlugin.RunOnMainThreadSync and wraps the returned string with
 * MakerContext.SuccessResult. Both save paths first try to render a thumbnail with the scene's
 * ChaCustom.CustomCapture and ignore any failure there, then write the file and report its size.
 * Coordinate saving depends on the active slot in chaFile.status.coordinateType. For that slot,
 * the live nowCoordinate is persisted before it is written out.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// maker_save_chara — write the active Maker character out as a .png card. Captures the
    /// portrait thumbnail via the game's own ChaCustom.CustomCapture, then
    /// ChaFileControl.SaveCharaFile. The parent directory must already exist.
    /// </summary>
    internal class MakerSaveCharaTool : ITool
    {
        public string Name { get { return "maker_save_chara"; } }
        public string Description { get { return "Save the current Maker character to a .png card at the given path. The portrait image is rendered by the Maker camera. The parent directory must already exist. Requires Maker mode."; } }
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["path"] = new JObject { ["type"] = "string", ["description"] = "Absolute output path ending in .png." }
                    },
                    ["required"] = new JArray { "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing key and a JSON null are rejected here; an empty string passes this check
            // and is rejected after conversion on the next lines.
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("maker_save_chara: path required.");
            string path = arguments["path"].Value<string>();
            if (string.IsNullOrEmpty(path)) throw new Exception("maker_save_chara: path required.");

            // For a bare file name such as "a.png" GetDirectoryName gives an empty string, and for
            // a root path it gives null; both are rejected, while "C:\cards\a.png" requires
            // "C:\cards" to exist.
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new Exception("maker_save_chara: parent directory does not exist: " + dir);

            string r = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(path); }, 15000);
            return MakerContext.SuccessResult(r);
        }

        private static string Apply(string path)
        {
            // MakerContext.RequireChaCtrl supplies the active Maker character, and everything
            // below works on its chaFile.
            ChaControl cc = MakerContext.RequireChaCtrl();
            if (cc.chaFile == null) throw new Exception("maker_save_chara: chaFile is null.");

            // Capture a portrait thumbnail via the game's own ChaCustom.CustomCapture.
            try
            {
                // FindObjectOfType returns null when no active CustomCapture exists, and the card
                // is then saved with whatever pngData it already has.
                var capture = UnityEngine.Object.FindObjectOfType<ChaCustom.CustomCapture>();
                if (capture != null)
                {
                    byte[] png = capture.CapCharaCard(false, (SaveFrameAssist)null);
                    // Only a non-empty capture replaces the existing thumbnail, so a failed or
                    // empty render never clears it.
                    if (png != null && png.Length > 0) cc.chaFile.pngData = png;
                }
            }
            catch { /* CapCharaCard is best-effort — fall back to whatever pngData is already on the file */ }
            // The file is written with the character's own sex value and true; a false result is
            // turned into an exception so the caller never gets a success message.
            bool ok = cc.chaFile.SaveCharaFile(path, cc.sex, true);
            if (!ok) throw new Exception("maker_save_chara: SaveCharaFile returned false for " + path + ".");

            // A value of -1 means the size could not be read, and then the message leaves out the
            // byte count, e.g. "Character saved to a.png." instead of "Character saved to a.png
            // (412345 bytes).".
            long bytes = -1;
            try { if (File.Exists(path)) bytes = new FileInfo(path).Length; } catch { }
            return "Character saved to " + Path.GetFileName(path) + (bytes >= 0 ? " (" + bytes + " bytes)" : "") + ".";
        }
    }

    /// <summary>
    /// maker_save_coordinate — write a coordinate of the active maker character out as a
    /// .png coordinate card. Defaults to the ACTIVE slot, whose live edit state is in
    /// ChaControl.nowCoordinate; that is persisted to its slot first and then serialized.
    /// For a NON-active slot (coordinateType set), the stored chaFile.coordinate[n] is
    /// serialized as-is.
    /// </summary>
    internal class MakerSaveCoordinateTool : ITool
    {
        public string Name { get { return "maker_save_coordinate"; } }
        public string Description { get { return "Save a coordinate (.png card) from the current Maker character to the given path. Defaults to the currently active coordinate slot (the live in-progress edits); pass coordinateType to save a different, non-active slot's stored data instead. The parent directory must already exist. Requires Maker mode."; } }
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["path"]           = new JObject { ["type"] = "string", ["description"] = "Absolute output path ending in .png." },
                        ["coordinateType"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 6, ["description"] = "Coordinate slot 0..6 (school / casual / gym / swim / jersey / pajama / bath). Defaults to the currently active slot." }
                    },
                    ["required"] = new JArray { "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("maker_save_coordinate: path required.");
            string path = arguments["path"].Value<string>();
            if (string.IsNullOrEmpty(path)) throw new Exception("maker_save_coordinate: path required.");

            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new Exception("maker_save_coordinate: parent directory does not exist: " + dir);

            int? targetType = null;
            // coordinateType is optional, and a JSON null counts as absent; the schema says 0..6,
            // but Apply checks the real bound against file.coordinate.Length.
            if (arguments["coordinateType"] != null && arguments["coordinateType"].Type != JTokenType.Null)
                targetType = arguments["coordinateType"].Value<int>();

            string r = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(path, targetType); }, 15000);
            return MakerContext.SuccessResult(r);
        }

        private static string Apply(string path, int? targetType)
        {
            ChaControl cc = MakerContext.RequireChaCtrl();
            ChaFileControl file = cc.chaFile;
            if (file == null || file.coordinate == null)
                throw new Exception("maker_save_coordinate: chaFile.coordinate is not accessible.");

            // A null status is treated as slot 0 being active.
            int active = (file.status != null) ? file.status.coordinateType : 0;
            int idx = targetType.HasValue ? targetType.Value : active;
            // With seven slots, idx 7 throws "coordinateType 7 out of range (0..6).", and so does
            // any negative value.
            if (idx < 0 || idx >= file.coordinate.Length)
                throw new Exception("maker_save_coordinate: coordinateType " + idx + " out of range (0.." + (file.coordinate.Length - 1) + ").");

            ChaFileCoordinate coord;
            // The active slot's live edits are in nowCoordinate, so that object is saved and
            // copied into its slot first; the later thumbnail is set on this same nowCoordinate
            // object.
            if (idx == active)
            {
                if (cc.nowCoordinate == null)
                    throw new Exception("maker_save_coordinate: nowCoordinate is not accessible.");
                coord = cc.nowCoordinate;
                MakerContext.PersistNowCoordinateToSlot(cc);
            }
            else
            {
                // A non-active slot is written as stored, but a successful capture below still
                // overwrites pngData on this stored slot object.
                coord = file.coordinate[idx];
                if (coord == null) throw new Exception("maker_save_coordinate: coordinate slot " + idx + " is empty.");
            }

            // Attach a portrait thumbnail; best-effort, the save still succeeds without one.
            try
            {
                var capture = UnityEngine.Object.FindObjectOfType<ChaCustom.CustomCapture>();
                if (capture != null)
                {
                    // The capture is rendered through the CustomCapture's own camMain camera.
                    byte[] png = capture.CapCoordinateCard(false, (SaveFrameAssist)null, capture.camMain);
                    if (png != null && png.Length > 0) coord.pngData = png;
                }
            }
            catch { /* best-effort — fall back to whatever pngData is already on the coordinate */ }
            coord.SaveFile(path);

            long bytes = -1;
            try { if (File.Exists(path)) bytes = new FileInfo(path).Length; } catch { }
            // The reported slot is the resolved index, so a call without coordinateType still
            // names the active slot, e.g. "Coordinate slot 2 saved to gym.png (98765 bytes).".
            return "Coordinate slot " + idx + " saved to " + Path.GetFileName(path) + (bytes >= 0 ? " (" + bytes + " bytes)" : "") + ".";
        }
    }

    /// <summary>
    /// maker_set_coordinate_type — switch the active coordinate slot via
    /// ChaControl.ChangeCoordinateTypeAndReload(CoordinateType type, bool changeBackCoordinateType),
    /// the method behind the Maker UI's コーディネートタイプ dropdown.
    /// </summary>
    internal class MakerSetCoordinateTypeTool : ITool
    {
        public string Name { get { return "maker_set_coordinate_type"; } }
        public string Description { get { return "Switch the active coordinate slot (0=school / 1=casual / 2=gym / 3=swim / 4=jersey / 5=pajama / 6=bath). Mirrors the コーディネートタイプ dropdown. Edits written to the previous slot via maker_set_clothes* and maker_set_accessory are preserved in chaFile.coordinate[oldType]. Requires Maker mode."; } }
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["coordinateType"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["maximum"] = 6,
                            ["description"] = "Coordinate slot 0..6 (school / casual / gym / swim / jersey / pajama / bath)."
                        }
                    },
                    ["required"] = new JArray { "coordinateType" }
                };
            }
        }

        /// <summary>
        /// Indexed by slot number, with seven entries for slots 0..6 in the order the descriptions
        /// use.
        /// </summary>
        private static readonly string[] KindNames = { "school", "casual", "gym", "swim", "jersey", "pajama", "bath" };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["coordinateType"] == null || arguments["coordinateType"].Type == JTokenType.Null)
                throw new Exception("maker_set_coordinate_type: coordinateType required.");
            int idx = arguments["coordinateType"].Value<int>();
            // This tool uses a fixed 0..6 bound, unlike maker_save_coordinate, which checks
            // against the length of the coordinate array.
            if (idx < 0 || idx > 6)
                throw new Exception("maker_set_coordinate_type: coordinateType " + idx + " out of range (0..6).");

            string r = KKMCPPlugin.RunOnMainThreadSync<string>(delegate { return Apply(idx); }, 20000);
            return MakerContext.SuccessResult(r);
        }

        /// <summary>
        /// The two disarm calls come before the switch, so any pending forced state is cleared
        /// before the new slot loads.
        /// </summary>
        private static string Apply(int idx)
        {
            // An explicit coordinate-type switch by the caller overrides any pending forced state.
            MakerContext.DisarmBotForce();
            MakerContext.DisarmBodyAlphaForce();
            ChaControl cc = MakerContext.RequireChaCtrl();
            // Pass changeBackCoordinateType=false so backCoordinateType is left as it is.
            bool ok = MakerContext.TryInvoke(cc, "ChangeCoordinateTypeAndReload", new object[] { idx, false });
            if (!ok)
                throw new Exception("ChaControl.ChangeCoordinateTypeAndReload(CoordinateType,bool) not found.");

            // For example, idx 3 returns "Coordinate type switched to 3 (swim).".
            string name = idx < KindNames.Length ? KindNames[idx] : "coord" + idx;
            return "Coordinate type switched to " + idx + " (" + name + ").";
        }
    }
}
