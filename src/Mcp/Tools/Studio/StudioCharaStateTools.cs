/*
 * Exposes Studio character state to tool callers: one tool saves a character's pose to a card
 * file, and five read-only tools snapshot face, look-at, hand, animation and clothing state. Every
 * Execute checks its arguments, hands the game-object work to KKMCPPlugin.RunOnMainThreadSync, and
 * wraps the returned JObject, serialized compactly, as the single text item of a content array.
 * The read tools resolve the character through CharaDetailReflection.FindCharacter and report
 * absent or unreadable values as JSON null instead of failing the call. The save tool finds the
 * file it wrote by listing the pose directory before and after PauseCtrl.Save and diffing the two
 * listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    // Saves via PauseCtrl.Save and looks for the new file under
    // <dataPath>/../UserData/studio/pose.
    // `name` is a filename stem (no directory).
    internal class StudioSavePoseTool : ITool
    {
        public string Name        { get { return "studio_save_pose"; } }
        public string Description { get { return "Save the current OCIChar pose to a .png pose card via Studio.PauseCtrl.Save. name is the filename stem; PauseCtrl appends a timestamp suffix and writes under <game_root>/UserData/Studio/pose/. Returns the resolved absolute path of the actual file written (post directory-diff), ready to feed into studio_load_pose. Requires Studio mode."; } }

        /// <summary>
        /// JSON Schema advertised to callers: objectId (a non-negative integer) and name are both
        /// required, but Execute re-checks their presence itself rather than relying on the schema.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"]       = objectId;
                JObject name = new JObject();
                name["type"]        = "string";
                name["description"] = "Pose filename (without directory). Extension auto-added if absent.";
                props["name"]       = name;
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("objectId");
                req.Add("name");
                schema["required"]   = req;
                return schema;
            }
        }

        /// <summary>
        /// Validates input on the calling thread, so bad input fails before any main-thread work is
        /// queued; a JSON null counts as missing, the same as an absent key.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_save_pose: arguments required.");
            }
            if (arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_save_pose: objectId required.");
            }
            if (arguments["name"] == null || arguments["name"].Type == JTokenType.Null)
            {
                throw new Exception("studio_save_pose: name required.");
            }
            // Value<int> converts the token, so a value that cannot become an int throws here
            // rather than reaching Apply.
            int   objectId = arguments["objectId"].Value<int>();
            string name    = arguments["name"].Value<string>();
            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("studio_save_pose: name cannot be empty.");
            }

            // Strip any directory; PauseCtrl only takes a filename.
            string baseName = Path.GetFileName(name);
            // Path.GetFileName keeps only the last path segment: "poses/hero" becomes "hero",
            // while "poses/" becomes empty and is rejected here.
            if (string.IsNullOrEmpty(baseName))
            {
                throw new Exception("studio_save_pose: name resolved to empty filename.");
            }

            // Apply touches Studio objects, so it runs through RunOnMainThreadSync, here with
            // 30000 as the wait argument; the read-only tools below pass 5000.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(objectId, baseName), 30000);
            // The result is serialized without indentation and returned as the only text entry of
            // the content array, the same envelope every tool in this file uses.
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// Resolves the character directly from Studio's dicObjectCtrl, strips a .dat suffix,
        /// snapshots the save directory, calls PauseCtrl.Save, and reports the file that appeared.
        /// Every lookup failure throws with the tool name as a prefix, so the caller can tell which
        /// check failed.
        /// </summary>
        private static JObject Apply(int objectId, string baseName)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                throw new Exception("studio_save_pose: Studio is not active.");
            }
            global::Studio.ObjectCtrlInfo oci;
            // dicObjectCtrl is keyed by the same integer the schema calls dicKey; an unknown key
            // is reported together with the id.
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
            {
                throw new Exception("studio_save_pose: objectId " + objectId + " not found.");
            }
            // Any ObjectCtrlInfo that is not an OCIChar fails this cast and is reported with its
            // runtime type name.
            global::Studio.OCIChar chara = oci as global::Studio.OCIChar;
            if (chara == null)
            {
                throw new Exception(
                    "studio_save_pose: objectId " + objectId
                    + " is not an OCIChar (type=" + oci.GetType().Name + ").");
            }

            // Strip a caller-supplied .dat suffix so we don't get .dat.png.
            const string dataExt = ".dat";
            // Example: "Wave.DAT" matches case-insensitively and becomes "Wave"; "Wave" and
            // "Wave.png" are kept as given.
            string pngStem = baseName;
            if (!string.IsNullOrEmpty(dataExt) && baseName.EndsWith(dataExt, StringComparison.OrdinalIgnoreCase))
            {
                pngStem = baseName.Substring(0, baseName.Length - dataExt.Length);
            }

            // Resolve the saveDir so we know where to look for the produced file.
            string saveDir = "studio/pose";
            // The relative saveDir is anchored at the parent of Application.dataPath plus
            // UserData. Example: dataPath R/Game_Data gives R/UserData/studio/pose once
            // GetFullPath collapses the "..".
            string resolvedSaveDir;
            if (Path.IsPathRooted(saveDir))
            {
                resolvedSaveDir = saveDir;
            }
            else
            {
                resolvedSaveDir = Path.GetFullPath(Path.Combine(
                    Path.GetFullPath(Path.Combine(
                        Application.dataPath ?? string.Empty, "..")),
                    Path.Combine("UserData", saveDir)));
            }

            // Holds every path present before saving, compared case-insensitively; the listing is
            // recursive, so files in subfolders are included too.
            HashSet<string> before = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // A missing directory leaves the set empty. If listing throws, the set keeps only what
            // was added before the failure, so files that already existed may later be counted as
            // new.
            if (Directory.Exists(resolvedSaveDir))
            {
                try
                {
                    foreach (string f in Directory.GetFiles(resolvedSaveDir, "*", SearchOption.AllDirectories))
                    {
                        before.Add(f);
                    }
                }
                catch { /* permission / IO — ignore */ }
            }

            // PauseCtrl.Save receives only the stem and decides the final file name itself, which
            // is why the written file has to be discovered afterwards.
            global::Studio.PauseCtrl.Save(chara, pngStem);

            // Stays null unless the second listing finds a path that was not in the before set.
            string foundPath = null;
            if (Directory.Exists(resolvedSaveDir))
            {
                try
                {
                    foreach (string f in Directory.GetFiles(resolvedSaveDir, "*", SearchOption.AllDirectories))
                    {
                        // Files present before the save are skipped, so only newly created paths
                        // are candidates.
                        if (before.Contains(f)) continue;
                        // First new file wins; on multiple matches prefer the
                        // one whose stem equals pngStem.
                        if (foundPath == null
                            || Path.GetFileNameWithoutExtension(f).Equals(
                                pngStem, StringComparison.OrdinalIgnoreCase))
                        {
                            // Net effect: the first new file is kept unless a later new file's
                            // stem equals pngStem, and then the last such match wins. Example: new
                            // files "Wave_1.png" then "Wave.png" with stem "Wave" yield
                            // "Wave.png".
                            foundPath = f;
                        }
                    }
                }
                catch { /* ignore */ }
            }

            // ok shows whether a new file was found. When none was, path falls back to the
            // expected location built from pngStem and dataExt, and exists re-checks the found
            // file on disk.
            JObject res = new JObject();
            res["ok"]      = (foundPath != null);
            res["objectId"] = objectId;
            res["path"]    = foundPath ?? Path.Combine(resolvedSaveDir, pngStem + dataExt);
            res["exists"]  = (foundPath != null && File.Exists(foundPath));
            res["saveDir"] = resolvedSaveDir;
            // The note appears whenever the diff came up empty, which also happens if the second
            // directory listing failed before reaching a new file.
            if (foundPath == null)
            {
                res["note"] = "PauseCtrl.Save returned without writing under saveDir; check BepInEx logs.";
            }
            return res;
        }
    }

    // ---------- studio_get_face_state ----------
    // Snapshot of the OCIChar's face / expression state: the bool slots of
    // OICharInfo.expression[], eyebrow/eyes/mouth ptn indexes, eyes-look /
    // neck-look ptn, eyesOpenMax, mouthOpen, hohoAkaRate, tearsLv,
    // lipSync, eyesBlink. Unavailable values (KK / KKS variations)
    // are surfaced as null.
    internal class StudioGetFaceStateTool : ITool
    {
        public string Name        { get { return "studio_get_face_state"; } }
        public string Description { get { return "Snapshot face / expression state for an OCIChar. Returns expression category flags, eyebrow / eyes / mouth shape patterns, look-direction patterns, eyes/mouth open levels, blush, tears, lipSync and blink. KK / KKS variations read back as null when a field is unavailable. Requires Studio mode."; } }

        /// <summary>
        /// Schema with a single required, non-negative integer objectId; the other read tools
        /// declare the same shape.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props  = new JObject();

                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"] = objectId;

                schema["properties"] = props;
                JArray req = new JArray(); req.Add("objectId");
                schema["required"] = req;
                return schema;
            }
        }

        /// <summary>
        /// Same null checks and response envelope as the save tool, but Run is given 5000 as the
        /// main-thread wait argument.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null ||
                arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_face_state: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// Combines two sources: per-object Studio data on oiCharInfo (expression flags, mouthOpen,
        /// lipSync) and the character's ChaFileFace and ChaFileStatus, read by member name through
        /// the reflection helpers. A missing charInfo is fatal, whereas a missing oiCharInfo only
        /// nulls the keys that come from it.
        /// </summary>
        private static JObject Run(int objectId)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(
                objectId, "studio_get_face_state");

            ChaControl cha = chara.charInfo;
            if (cha == null)
            {
                throw new Exception("studio_get_face_state: OCIChar.charInfo is null.");
            }

            JObject res = new JObject();
            res["objectId"] = objectId;

            global::Studio.OICharInfo oi = chara.oiCharInfo;
            // Copies the expression flags in array order, so output index i is slot i; absent info
            // yields null, not an empty array.
            if (oi != null && oi.expression != null)
            {
                JArray exprArr = new JArray();
                foreach (bool b in oi.expression)
                {
                    exprArr.Add(b);
                }
                res["expression"] = exprArr;
            }
            else
            {
                res["expression"] = null;
            }

            // Patterns are looked up by member name on fileFace, so a name this game's ChaFileFace
            // lacks reads back as null instead of failing the whole call.
            res["eyebrowPtn"] = TryGetIntJson(cha.fileFace,   "eyebrowPtn");
            res["eyesPtn"]    = TryGetIntJson(cha.fileFace,   "eyesPtn");
            res["mouthPtn"]   = TryGetIntJson(cha.fileFace,   "mouthPtn");
            res["eyesLookPtn"]= TryGetIntJson(cha.fileFace,   "eyesLookPtn");
            res["neckLookPtn"]= TryGetIntJson(cha.fileFace,   "neckLookPtn");

            // Output keys differ from the source member names: eyesOpenMax is reported as eyesOpen
            // and hohoAkaRate as blushRate.
            res["eyesOpen"]   = TryGetFloatJson(cha.fileStatus, "eyesOpenMax");
            res["mouthOpen"]  = oi != null ? (JToken)new JValue(oi.mouthOpen) : JValue.CreateNull();
            res["blushRate"]  = TryGetFloatJson(cha.fileStatus, "hohoAkaRate");
            // tears is a byte, so unlike the other reflective reads tearsLv is always an integer
            // and never null; 0 is the third argument given to TryGetByte.
            byte tears        = CharaDetailReflection.TryGetByte(cha.fileStatus, "tearsLv", 0);
            res["tearsLv"]    = (int)tears;
            // The JToken cast gives both branches of the conditional a common type; the bool
            // converts to a JSON boolean.
            res["lipSync"]    = oi != null ? (JToken)oi.lipSync : JValue.CreateNull();
            res["blink"]      = TryGetBoolJson(cha.fileStatus, "eyesBlink");
            return res;
        }

        /// <summary>
        /// Converts a reflected value with Convert.ToInt32; null or an unconvertible value becomes
        /// JSON null. Floating values are rounded to even on ties, e.g. 2.5 gives 2 and 3.5 gives
        /// 4.
        /// </summary>
        private static JToken TryGetIntJson(object obj, string name)
        {
            object v = CharaDetailReflection.GetFieldOrProp(obj, name);
            if (v == null) return JValue.CreateNull();
            try { return new JValue(Convert.ToInt32(v)); } catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// Turns a missing float from TryGetFloat into JSON null rather than a default number.
        /// </summary>
        private static JToken TryGetFloatJson(object obj, string name)
        {
            float? f = CharaDetailReflection.TryGetFloat(obj, name);
            if (!f.HasValue) return JValue.CreateNull();
            return new JValue(f.Value);
        }

        /// <summary>
        /// Same pattern for booleans: no value from TryGetBool becomes JSON null.
        /// </summary>
        private static JToken TryGetBoolJson(object obj, string name)
        {
            bool? b = CharaDetailReflection.TryGetBool(obj, name);
            if (!b.HasValue) return JValue.CreateNull();
            return new JValue(b.Value);
        }
    }

    // ---------- studio_get_look ----------
    // Snapshot of the OCIChar's LookAt state: lookAtInfo.active plus
    // eyesLookPtn / neckLookPtn (gaze pattern indexes).
    internal class StudioGetLookTool : ITool
    {
        public string Name        { get { return "studio_get_look"; } }
        public string Description { get { return "Snapshot look-at state for an OCIChar. Returns active (lookAtInfo.active) plus eyesPtn / neckPtn (gaze pattern indexes from ChaFileFace.eyesLookPtn / neckLookPtn). Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props  = new JObject();
                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"]       = objectId;
                schema["properties"]    = props;
                JArray req = new JArray(); req.Add("objectId");
                schema["required"]      = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null ||
                arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_look: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// Reads lookAtInfo.active from the Studio object and the two gaze pattern indexes from
        /// ChaFileFace; each key becomes null on its own when its source is absent.
        /// </summary>
        private static JObject Run(int objectId)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_get_look");

            JObject res = new JObject();
            res["objectId"] = objectId;
            res["active"]   = chara.lookAtInfo != null
                ? (JToken)new JValue(chara.lookAtInfo.active)
                : JValue.CreateNull();

            // face is null when charInfo is missing, and it is still passed on to TryGetIntJson.
            ChaFileFace face = chara.charInfo != null ? chara.charInfo.fileFace : null;
            // These read eyesLookPtn and neckLookPtn but report them as eyesPtn and neckPtn; in
            // studio_get_face_state the key eyesPtn holds a different member, the eye shape
            // pattern.
            res["eyesPtn"]  = TryGetIntJson(face, "eyesLookPtn");
            res["neckPtn"]  = TryGetIntJson(face, "neckLookPtn");
            return res;
        }

        /// <summary>
        /// Local copy of the face tool's converter with identical behavior: null or unconvertible
        /// values become JSON null.
        /// </summary>
        private static JToken TryGetIntJson(object obj, string name)
        {
            object v = CharaDetailReflection.GetFieldOrProp(obj, name);
            if (v == null) return JValue.CreateNull();
            try { return new JValue(Convert.ToInt32(v)); } catch { return JValue.CreateNull(); }
        }
    }

    // ---------- studio_get_hand_pose ----------
    // Reads OICharInfo.handPtn[left,right].
    // handPtn is read as [0]=left, [1]=right.
    internal class StudioGetHandPoseTool : ITool
    {
        public string Name        { get { return "studio_get_hand_pose"; } }
        public string Description { get { return "Read both hand pose pattern indexes for an OCIChar. Returns leftPattern / rightPattern from oiCharInfo.handPtn[]. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                JObject schema   = new JObject { ["type"] = "object" };
                JObject props    = new JObject();
                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"]       = objectId;
                schema["properties"]    = props;
                JArray req = new JArray(); req.Add("objectId");
                schema["required"]      = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null ||
                arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_hand_pose: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// Index 0 of handPtn is reported as leftPattern and index 1 as rightPattern. Each is null
        /// when the array is absent or too short, so a one-element array gives a left value and a
        /// null right; entries after index 1 are not read.
        /// </summary>
        private static JObject Run(int objectId)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_get_hand_pose");
            JObject res         = new JObject();
            res["objectId"]     = objectId;

            global::Studio.OICharInfo oi = chara.oiCharInfo;
            int[] arr            = oi != null ? oi.handPtn : null;
            res["leftPattern"]   = arr != null && arr.Length >= 1
                ? (JToken)new JValue(arr[0]) : JValue.CreateNull();
            res["rightPattern"]  = arr != null && arr.Length >= 2
                ? (JToken)new JValue(arr[1]) : JValue.CreateNull();
            return res;
        }
    }

    // ---------- studio_get_anime ----------
    // Reads OICharInfo.animeInfo (group/category/no) and the live
    // animeNormalizedTime / animeSpeed plus isAnimeForceLoop. This is the
    // *currently loaded* animation catalog entry.
    internal class StudioGetAnimeTool : ITool
    {
        public string Name        { get { return "studio_get_anime"; } }
        public string Description { get { return "Read the currently-loaded anime catalog triple (group, category, no) plus animeNormalizedTime / animeSpeed for an OCIChar. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props  = new JObject();
                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"]       = objectId;
                schema["properties"]    = props;
                JArray req = new JArray(); req.Add("objectId");
                schema["required"]      = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null ||
                arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_anime: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        private static JObject Run(int objectId)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_get_anime");
            JObject res         = new JObject();
            res["objectId"]     = objectId;

            global::Studio.OICharInfo oi = chara.oiCharInfo;
            // A missing oiCharInfo still returns all six keys, each null, so the reply always has
            // the same shape.
            if (oi == null)
            {
                res["group"]          = null;
                res["category"]       = null;
                res["no"]             = null;
                res["normalizedTime"] = null;
                res["speed"]          = null;
                res["forceLoop"]      = null;
                return res;
            }

            // A missing animeInfo nulls only group, category and no; normalizedTime, speed and
            // forceLoop are still read from oiCharInfo.
            global::Studio.OICharInfo.AnimeInfo ai = oi.animeInfo;
            res["group"]           = ai != null ? (JToken)new JValue(ai.group)    : JValue.CreateNull();
            res["category"]        = ai != null ? (JToken)new JValue(ai.category) : JValue.CreateNull();
            res["no"]              = ai != null ? (JToken)new JValue(ai.no)       : JValue.CreateNull();
            res["normalizedTime"]  = new JValue(oi.animeNormalizedTime);
            res["speed"]           = new JValue(oi.animeSpeed);
            res["forceLoop"]       = new JValue(oi.isAnimeForceLoop);
            return res;
        }
    }

    // ---------- studio_get_clothes_state ----------
    // Reads ChaFileStatus.clothesState[8] (0=on / 1=half / 2=off).
    internal class StudioGetClothesStateTool : ITool
    {
        public string Name        { get { return "studio_get_clothes_state"; } }
        public string Description { get { return "Read the 8-slot clothing tri-state array for an OCIChar. Returns states[] (length 8) of integers: 0=on, 1=half, 2=off — the same indexes studio_chara_set_clothes accepts. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props  = new JObject();
                JObject objectId = new JObject();
                objectId["type"]        = "integer";
                objectId["minimum"]     = 0;
                objectId["description"] = "dicKey of the OCIChar target.";
                props["objectId"]       = objectId;
                schema["properties"]    = props;
                JArray req = new JArray(); req.Add("objectId");
                schema["required"]      = req;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null ||
                arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_get_clothes_state: objectId required.");
            }
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);
            JObject content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Formatting.None);
            JArray contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { ["content"] = contentArray };
        }

        /// <summary>
        /// fileStatus is required here and its absence throws, unlike the face tool, which nulls
        /// individual fields.
        /// </summary>
        private static JObject Run(int objectId)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_get_clothes_state");
            ChaControl cha      = chara.charInfo;
            if (cha == null || cha.fileStatus == null)
            {
                throw new Exception("studio_get_clothes_state: ChaControl.fileStatus is null.");
            }

            JObject res   = new JObject();
            res["objectId"] = objectId;
            JArray arr    = new JArray();
            // Each byte is added as an int, so every slot is a separate JSON number. The output
            // length follows the stored array and is not forced to 8, and a null array gives an
            // empty states list.
            byte[] states = cha.fileStatus.clothesState;
            if (states != null)
            {
                foreach (byte b in states)
                {
                    arr.Add((int)b);
                }
            }
            res["states"] = arr;
            return res;
        }
    }
}
