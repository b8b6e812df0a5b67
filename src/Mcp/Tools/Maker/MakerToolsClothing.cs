/*
 * Provides four Maker clothing tools: a debug dump and overwrite of bot materials, an arm/disarm
 * switch for a per-frame body alpha force, a single clothing baseColor edit, and loading a
 * coordinate card into a slot. Each Execute reads and checks its JSON arguments on the calling
 * thread, then passes an Apply closure to KKMCPPlugin.RunOnMainThreadSync with its own timeout.
 * The result is wrapped with MakerContext.TextResult or SuccessResult. The tools share state held
 * in MakerContext: loading a coordinate disarms both the bot force and the body alpha force, and a
 * colour edit under a one-piece top may arm the bot force again.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Tool maker_debug_botmask — dump (and optionally overwrite) the
    /// alpha-mask state of every material under the bot object.
    /// </summary>
    internal class MakerDebugBotMaskTool : ITool
    {
        public string Name { get { return "maker_debug_botmask"; } }
        public string Description
        {
            get
            {
                return "Debug: dump the alpha-mask state (_alpha_a, _alpha_b, _AlphaMask, _Cutoff, shader keywords) of every material under the bot object (objClothes[1]) plus the force-mode status. Optionally set alphaA / alphaB (floats) and/or clearMask on ALL those materials in the same call to probe shader semantics live. Requires Maker mode.";
            }
        }
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject alphaA = new JObject();
                alphaA["type"] = "number";
                alphaA["description"] = "Optional: write this value to _alpha_a on all bot materials.";
                props["alphaA"] = alphaA;
                JObject alphaB = new JObject();
                alphaB["type"] = "number";
                alphaB["description"] = "Optional: write this value to _alpha_b on all bot materials.";
                props["alphaB"] = alphaB;
                JObject clearMask = new JObject();
                clearMask["type"] = "boolean";
                clearMask["description"] = "Optional: true clears the _AlphaMask texture on all bot materials.";
                props["clearMask"] = clearMask;
                JObject kwOff = new JObject();
                kwOff["type"] = "boolean";
                kwOff["description"] = "Optional: true disables the _ALPHA_A_ON/_ALPHA_B_ON shader keywords on all bot materials (no-mask shader variant).";
                props["disableAlphaKeywords"] = kwOff;
                JObject kwOn = new JObject();
                kwOn["type"] = "boolean";
                kwOn["description"] = "Optional: true re-enables the _ALPHA_A_ON/_ALPHA_B_ON shader keywords.";
                props["enableAlphaKeywords"] = kwOn;
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// No argument is required, and each absent or JSON-null option becomes null or false. A
        /// call with no arguments therefore only reports state and writes nothing. The main-thread
        /// timeout is 5000 ms.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            float? alphaA = GetFloatOrNull(arguments, "alphaA");
            float? alphaB = GetFloatOrNull(arguments, "alphaB");
            bool clearMask = GetBool(arguments, "clearMask");
            bool kwOff = GetBool(arguments, "disableAlphaKeywords");
            bool kwOn = GetBool(arguments, "enableAlphaKeywords");
            return MakerContext.TextResult(
                KKMCPPlugin.RunOnMainThreadSync(() => Apply(alphaA, alphaB, clearMask, kwOff, kwOn), 5000));
        }

        /// <summary>
        /// Returns null both when the key is missing and when it is JSON null, and null means "do
        /// not write this float". A value that Newtonsoft cannot convert to float makes
        /// Value&lt;float&gt; throw.
        /// </summary>
        private static float? GetFloatOrNull(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null)
                return null;
            return args[name].Value<float>();
        }

        /// <summary>
        /// True only when the key is present, not JSON null, and converts to true. Anything else
        /// counts as false.
        /// </summary>
        private static bool GetBool(JObject args, string name)
        {
            return args != null && args[name] != null && args[name].Type != JTokenType.Null
                && args[name].Value<bool>();
        }

        /// <summary>
        /// notBot and the bot-force flag are read before any write. The bot is objClothes[1]; it is
        /// treated as not loaded when the array is null, has fewer than two entries, or holds null
        /// in that slot. In that case materials is an empty array.
        /// </summary>
        private static JObject Apply(float? alphaA, float? alphaB, bool clearMask, bool kwOff, bool kwOn)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            JObject result = new JObject();
            result["notBot"] = chaCtrl.notBot;
            result["botForceArmed"] = MakerContext.IsBotForceArmed;
            GameObject bot = chaCtrl.objClothes != null && chaCtrl.objClothes.Length > 1 ? chaCtrl.objClothes[1] : null;
            result["botLoaded"] = bot != null;
            JArray materials = new JArray();
            if (bot != null)
            {
                // Passing true includes inactive children, so hidden bot renderers are still
                // listed and written. The activeInHierarchy field in each entry tells them apart.
                Renderer[] renderers = bot.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    // sharedMaterials hands back the shared material instances, so any write below
                    // also changes every other renderer that uses the same material.
                    Material[] mats = renderers[r].sharedMaterials;
                    if (mats == null) continue;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat == null) continue;
                        // Each float or texture is written only when the material declares that
                        // property, so materials without it are left as they are instead of
                        // raising errors.
                        if (alphaA.HasValue && mat.HasProperty("_alpha_a"))
                            mat.SetFloat("_alpha_a", alphaA.Value);
                        if (alphaB.HasValue && mat.HasProperty("_alpha_b"))
                            mat.SetFloat("_alpha_b", alphaB.Value);
                        if (clearMask && mat.HasProperty("_AlphaMask"))
                            mat.SetTexture("_AlphaMask", null);
                        // The disable step runs before the enable step. When both flags are true,
                        // the two keywords therefore end up enabled.
                        if (kwOff)
                        {
                            mat.DisableKeyword("_ALPHA_A_ON");
                            mat.DisableKeyword("_ALPHA_B_ON");
                        }
                        if (kwOn)
                        {
                            mat.EnableKeyword("_ALPHA_A_ON");
                            mat.EnableKeyword("_ALPHA_B_ON");
                        }
                        // The entry is built after this call's writes, so it shows the values as
                        // they are after them rather than before.
                        JObject entry = new JObject();
                        entry["renderer"] = renderers[r].name;
                        entry["rendererEnabled"] = renderers[r].enabled;
                        entry["activeInHierarchy"] = renderers[r].gameObject.activeInHierarchy;
                        entry["material"] = mat.name;
                        entry["shader"] = mat.shader != null ? mat.shader.name : null;
                        string[] keywords = mat.shaderKeywords;
                        // The keywords field is left out entirely when the material has no enabled
                        // keywords.
                        if (keywords != null && keywords.Length != 0)
                            entry["keywords"] = string.Join(" ", keywords);
                        if (mat.HasProperty("_alpha_a"))
                            entry["alpha_a"] = mat.GetFloat("_alpha_a");
                        if (mat.HasProperty("_alpha_b"))
                            entry["alpha_b"] = mat.GetFloat("_alpha_b");
                        if (mat.HasProperty("_Cutoff"))
                            entry["cutoff"] = mat.GetFloat("_Cutoff");
                        if (mat.HasProperty("_AlphaMask"))
                        {
                            Texture mask = mat.GetTexture("_AlphaMask");
                            // Reports null when no mask texture is bound and "(unnamed)" when the
                            // texture's name is empty.
                            entry["alphaMaskTex"] = mask != null ? (mask.name.Length > 0 ? mask.name : "(unnamed)") : null;
                        }
                        materials.Add(entry);
                    }
                }
            }
            result["materials"] = materials;
            // This summary appears only when a float or clearMask was requested. It does not
            // record the keyword toggles.
            if (alphaA.HasValue || alphaB.HasValue || clearMask)
            {
                result["applied"] = "alphaA=" + (alphaA.HasValue ? alphaA.Value.ToString() : "-")
                    + " alphaB=" + (alphaB.HasValue ? alphaB.Value.ToString() : "-")
                    + " clearMask=" + clearMask.ToString();
            }
            return result;
        }
    }

    /// <summary>
    /// Tool maker_force_body_alpha_mask — keep cf_m_body's _alpha_a / _alpha_b
    /// at fixed values every frame until disarmed.
    /// </summary>
    internal class MakerForceBodyAlphaMaskTool : ITool
    {
        public string Name { get { return "maker_force_body_alpha_mask"; } }
        public string Description
        {
            get
            {
                return "Force cf_m_body's _alpha_a and/or _alpha_b shader floats to fixed values, re-applied every frame until disarmed. Use this instead of a one-shot maker_set_chara_material write on cf_m_body when a MOD top bakes an alpha-mask cutout onto the BODY material (e.g. a chest/belly gap) — the base game recomputes these floats on its own whenever it refreshes the body, silently reverting a one-shot write within a few frames. Pass alphaA and/or alphaB to arm (an omitted channel is left alone); pass disarm:true to stop enforcing. Auto-disarms on maker_load_chara / maker_load_coordinate / maker_set_coordinate_type and on the next maker_set_clothes for kind=0 (top) — re-arm after any of those. Requires Maker mode.";
            }
        }
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject alphaA = new JObject();
                alphaA["type"] = "number";
                alphaA["description"] = "Force cf_m_body's _alpha_a to this value every frame. Omit to leave it alone.";
                props["alphaA"] = alphaA;
                JObject alphaB = new JObject();
                alphaB["type"] = "number";
                alphaB["description"] = "Force cf_m_body's _alpha_b to this value every frame. Omit to leave it alone.";
                props["alphaB"] = alphaB;
                JObject disarm = new JObject();
                disarm["type"] = "boolean";
                disarm["description"] = "true: stop enforcing and let the game manage these floats again. Mutually exclusive with alphaA/alphaB.";
                props["disarm"] = disarm;
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// Exactly one mode is accepted. For example, {alphaA:0.5} arms with alphaB left alone,
        /// while {disarm:true, alphaB:1} and {} both throw here before reaching the main thread.
        /// The timeout is 10000 ms.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            float? alphaA = GetFloatOrNull(arguments, "alphaA");
            float? alphaB = GetFloatOrNull(arguments, "alphaB");
            bool disarm = arguments != null && arguments["disarm"] != null && arguments["disarm"].Type != JTokenType.Null
                && arguments["disarm"].Value<bool>();
            if (disarm && (alphaA.HasValue || alphaB.HasValue))
                throw new Exception("maker_force_body_alpha_mask: disarm is mutually exclusive with alphaA/alphaB.");
            if (!disarm && !alphaA.HasValue && !alphaB.HasValue)
                throw new Exception("maker_force_body_alpha_mask: pass alphaA and/or alphaB to arm, or disarm:true.");
            return MakerContext.SuccessResult(
                KKMCPPlugin.RunOnMainThreadSync(() => Apply(alphaA, alphaB, disarm), 10000));
        }

        /// <summary>
        /// RequireChaCtrl runs even on the disarm path, so disarming also needs a current character
        /// control.
        /// </summary>
        private static string Apply(float? alphaA, float? alphaB, bool disarm)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            if (disarm)
            {
                MakerContext.DisarmBodyAlphaForce();
                return "Body alpha-mask force disarmed.";
            }
            // Null channels are passed through as null. After arming, EnforceBodyAlphaForce is
            // called once straight away rather than waiting for the per-frame pass.
            MakerContext.ArmBodyAlphaForce(chaCtrl, alphaA, alphaB);
            MakerContext.EnforceBodyAlphaForce();
            // A channel that was not given is reported as "(unchanged)". Given values are
            // formatted with float.ToString.
            return "Body alpha-mask force armed: alpha_a=" + (alphaA.HasValue ? alphaA.Value.ToString() : "(unchanged)")
                + " alpha_b=" + (alphaB.HasValue ? alphaB.Value.ToString() : "(unchanged)")
                + ". Re-armed every frame until disarmed or a top change / card / coordinate load.";
        }

        private static float? GetFloatOrNull(JObject args, string name)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null)
                return null;
            return args[name].Value<float>();
        }
    }

    /// <summary>
    /// Tool maker_set_clothes_color — set one baseColor layer on a clothing kind. kind is
    /// the same 0..8 index as maker_set_clothes; layer is 0..3 (the
    /// colorInfo array index within that kind).
    /// </summary>
    internal class MakerSetClothesColorTool : ITool
    {
        public string Name { get { return "maker_set_clothes_color"; } }
        public string Description
        {
            get
            {
                return "Set one baseColor layer on a clothing kind. kind is 0..8; layer is 0..3 (colorInfo index within that kind). color is [r,g,b,a] 0..1. Changes are flushed via ChangeCustomClothes(main=true, updateColor=true) so no mesh swap happens. Requires Maker mode.";
            }
        }
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject props = new JObject();
                JObject kind = new JObject();
                kind["type"] = "integer";
                kind["minimum"] = 0;
                kind["maximum"] = 8;
                kind["description"] = "Clothing kind 0..8.";
                props["kind"] = kind;
                JObject layer = new JObject();
                layer["type"] = "integer";
                layer["minimum"] = 0;
                layer["maximum"] = 3;
                layer["description"] = "colorInfo layer index 0..3.";
                props["layer"] = layer;
                JObject color = new JObject();
                color["type"] = "array";
                color["minItems"] = 3;
                color["maxItems"] = 4;
                JObject comp = new JObject();
                comp["type"] = "number";
                color["items"] = comp;
                color["description"] = "Color as [r,g,b,a] 0..1.";
                props["color"] = color;
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("kind");
                req.Add("layer");
                req.Add("color");
                schema["required"] = req;
                return schema;
            }
        }

        /// <summary>
        /// Only presence is checked here, plus that color is a JSON array. kind and layer are
        /// range-checked in Apply against the real array lengths rather than the schema bounds, and
        /// JArrayToColor turns the array into a Color.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["kind"] == null || arguments["kind"].Type == JTokenType.Null
                || arguments["layer"] == null || arguments["layer"].Type == JTokenType.Null
                || !(arguments["color"] is JArray))
                throw new Exception("maker_set_clothes_color: kind, layer, color required.");
            int kind = arguments["kind"].Value<int>();
            int layer = arguments["layer"].Value<int>();
            Color color = MakerContext.JArrayToColor((JArray)arguments["color"]);
            return MakerContext.SuccessResult(
                KKMCPPlugin.RunOnMainThreadSync(() => Apply(kind, layer, color), 20000));
        }

        /// <summary>
        /// Works on nowCoordinate, so the colour is written into the live coordinate data first and
        /// only copied to the stored slot by PersistNowCoordinateToSlot at the end. LogClothesState
        /// records snapshots before and after the write, after the rebake and after the persist.
        /// </summary>
        private static string Apply(int kind, int layer, Color color)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            ChaFileCoordinate coord = chaCtrl.nowCoordinate;
            if (coord == null || coord.clothes == null || coord.clothes.parts == null)
                throw new Exception("maker_set_clothes_color: clothes data is not accessible on the current coordinate.");
            ChaFileClothes.PartsInfo[] parts = coord.clothes.parts;
            if (kind < 0 || kind >= parts.Length)
                throw new Exception("maker_set_clothes_color: kind " + kind + " out of range (0.." + (parts.Length - 1) + ").");
            ChaFileClothes.PartsInfo part = parts[kind];
            if (part == null || part.colorInfo == null)
                throw new Exception("maker_set_clothes_color: kind " + kind + " has no colorInfo array.");
            if (layer < 0 || layer >= part.colorInfo.Length)
                throw new Exception("maker_set_clothes_color: layer " + layer + " out of range (0.." + (part.colorInfo.Length - 1) + ").");
            MakerContext.LogClothesState(chaCtrl, kind, "before_write");
            // This assignment is the whole data change; everything after it applies the change to
            // the preview and stores it.
            part.colorInfo[layer].baseColor = color;
            MakerContext.LogClothesState(chaCtrl, kind, "after_write");
            int[] subPartsId = coord.clothes.subPartsId;
            // Missing subPartsId entries default to 0. The three ids are passed to ChangeClothes
            // whatever the kind.
            int subId0 = subPartsId != null && subPartsId.Length > 0 ? subPartsId[0] : 0;
            int subId1 = subPartsId != null && subPartsId.Length > 1 ? subPartsId[1] : 0;
            int subId2 = subPartsId != null && subPartsId.Length > 2 ? subPartsId[2] : 0;
            // A one-piece top suppresses the bot, so a bot change goes through
            // the force path when the bot is loaded; a top change re-bypasses
            // the suppression afterwards.
            string drawNote = "";
            // The one-piece test is made on the top's id (parts[0]). parts is non-empty at this
            // point because the kind check above passed.
            bool topOnePiece = MakerContext.IsOnePieceTopId(chaCtrl, parts[0].id);
            // botLoaded is captured before any ChangeClothes call below, so the kind-0 branch
            // tests whether the bot existed before the top was rebaked.
            bool botLoaded = chaCtrl.objClothes != null && chaCtrl.objClothes.Length > 1 && chaCtrl.objClothes[1] != null;
            // A bot edit under a one-piece top never calls ChangeClothes. With the bot object
            // present it runs ForceLoadBot, NeutralizeBotAlphaMask and ArmBotForce, in that order.
            // Without it, the colour is only stored and the message points to maker_set_clothes
            // with force:true.
            if (kind == 1 && topOnePiece)
            {
                if (botLoaded)
                {
                    MakerContext.ForceLoadBot(chaCtrl, part.id);
                    MakerContext.NeutralizeBotAlphaMask(chaCtrl);
                    MakerContext.ArmBotForce(chaCtrl);
                    drawNote = " Note: rebaked via the one-piece force path (bot stays visible).";
                }
                else
                {
                    drawNote = " Note: bot is suppressed by the one-piece top — color stored, apply with maker_set_clothes kind:1 force:true.";
                }
            }
            else
            {
                // Every other case rebakes the kind with its current part id. For example, kind 2
                // with layer 1 calls ChangeClothes(chaCtrl, 2, part.id, subId0, subId1, subId2,
                // true) and adds no note.
                MakerContext.ChangeClothes(chaCtrl, kind, part.id, subId0, subId1, subId2, true);
                // After a top rebake under a one-piece top with the bot previously loaded, notBot
                // is set to false and the bot force is re-armed, using the same
                // neutralize-then-arm order as the bot branch.
                if (kind == 0 && topOnePiece && botLoaded)
                {
                    MakerContext.SetNotBot(chaCtrl, false);
                    MakerContext.NeutralizeBotAlphaMask(chaCtrl);
                    MakerContext.ArmBotForce(chaCtrl);
                    drawNote = " Note: one-piece bot suppression re-bypassed after the top rebake.";
                }
            }
            MakerContext.LogClothesState(chaCtrl, kind, "after_rebake");
            // Refresh and persist run on every path, including the stored-only case where nothing
            // was rebaked.
            MakerContext.RefreshClothesKind(kind);
            MakerContext.PersistNowCoordinateToSlot(chaCtrl);
            MakerContext.LogClothesState(chaCtrl, kind, "after_persist");
            return "Clothes kind " + kind + " layer " + layer + " baseColor updated." + drawNote;
        }
    }

    /// <summary>
    /// Tool maker_load_coordinate — load a coordinate .png file into one of the 7
    /// coordinate slots. When the target slot is the active one, its clothes
    /// and accessories are re-applied so the preview picks it up.
    /// </summary>
    internal class MakerLoadCoordinateTool : ITool
    {
        public string Name { get { return "maker_load_coordinate"; } }
        public string Description
        {
            get
            {
                return "Load a coordinate card (.png) into one of the character's 7 coordinate slots (0..6). Path must be an existing file (usually under UserData/coordinate/female). coordinateType defaults to the currently active slot — when it matches, the preview reloads. Requires Maker mode.";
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
                path["description"] = "Absolute path to a .png coordinate card.";
                props["path"] = path;
                JObject ct = new JObject();
                ct["type"] = "integer";
                ct["minimum"] = 0;
                ct["maximum"] = 6;
                ct["description"] = "Coordinate slot 0..6 (school / casual / gym / swim / jersey / pajama / bath). Defaults to the current slot.";
                props["coordinateType"] = ct;
                schema["properties"] = props;
                JArray req = new JArray();
                req.Add("path");
                schema["required"] = req;
                return schema;
            }
        }

        /// <summary>
        /// coordinateType is optional, and when given it is range-checked in Apply against the
        /// actual coordinate array rather than the schema's 0..6 bounds. The timeout is 15000 ms.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("maker_load_coordinate: path required.");
            string path = arguments["path"].Value<string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Exception("maker_load_coordinate: file not found: " + path);
            int? targetType = null;
            if (arguments["coordinateType"] != null && arguments["coordinateType"].Type != JTokenType.Null)
                targetType = arguments["coordinateType"].Value<int>();
            return MakerContext.SuccessResult(
                KKMCPPlugin.RunOnMainThreadSync(() => Apply(path, targetType), 15000));
        }

        /// <summary>
        /// Both force modes are disarmed before any check, so they stay disarmed even if the load
        /// fails further down.
        /// </summary>
        private static string Apply(string path, int? targetType)
        {
            MakerContext.DisarmBotForce();
            MakerContext.DisarmBodyAlphaForce();
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            ChaFileControl chaFile = chaCtrl.chaFile;
            if (chaFile == null || chaFile.coordinate == null)
                throw new Exception("maker_load_coordinate: chaFile.coordinate is not accessible.");
            // A null status makes slot 0 count as the active slot.
            int currentType = chaFile.status != null ? chaFile.status.coordinateType : 0;
            // For example, with active slot 2, no argument targets slot 2 and triggers the reload,
            // while coordinateType 4 only replaces slot 4 and reports it as stored, not active.
            int slot = targetType ?? currentType;
            if (slot < 0 || slot >= chaFile.coordinate.Length)
                throw new Exception("maker_load_coordinate: coordinateType " + slot + " out of range (0.." + (chaFile.coordinate.Length - 1) + ").");
            // The card is parsed into a fresh object first, so a failed parse throws with its
            // error code and leaves the slot's existing coordinate in place.
            ChaFileCoordinate loaded = new ChaFileCoordinate();
            if (!loaded.LoadFile(path))
                throw new Exception("maker_load_coordinate: failed to parse coordinate from " + path + " (code=" + loaded.GetLastErrorCode() + ").");
            // The slot keeps a reference to this object. On the active-slot path nowCoordinate is
            // later set to the same object, so edits through either one affect both.
            chaFile.coordinate[slot] = loaded;
            if (slot == currentType)
            {
                // Drive the applied slot onto `loaded` field-by-field.
                ChaFileClothes.PartsInfo[] clothesParts = loaded.clothes != null ? loaded.clothes.parts : null;
                int[] subPartsId = loaded.clothes != null ? loaded.clothes.subPartsId : null;
                if (clothesParts != null)
                {
                    for (int i = 0; i < clothesParts.Length; i++)
                    {
                        ChaFileClothes.PartsInfo part = clothesParts[i];
                        if (part == null) continue;
                        // Sub-part ids are taken from subPartsId only for kind 0; every other kind
                        // gets 0 for all three.
                        int subId0 = i == 0 && subPartsId != null && subPartsId.Length > 0 ? subPartsId[0] : 0;
                        int subId1 = i == 0 && subPartsId != null && subPartsId.Length > 1 ? subPartsId[1] : 0;
                        int subId2 = i == 0 && subPartsId != null && subPartsId.Length > 2 ? subPartsId[2] : 0;
                        // Kinds are applied in array order, and null part entries are skipped,
                        // leaving that kind as it was.
                        MakerContext.ChangeClothes(chaCtrl, i, part.id, subId0, subId1, subId2, true);
                    }
                }
                ChaFileAccessory.PartsInfo[] accessoryParts = loaded.accessory != null ? loaded.accessory.parts : null;
                if (accessoryParts != null)
                {
                    for (int a = 0; a < accessoryParts.Length; a++)
                    {
                        ChaFileAccessory.PartsInfo part = accessoryParts[a];
                        if (part == null) continue;
                        // A null parentKey is passed as an empty string. Null accessory entries
                        // are skipped.
                        MakerContext.ChangeAccessory(chaCtrl, a, part.type, part.id, part.parentKey ?? "", true);
                    }
                }
                // Keep the control's current coordinate on the loaded object.
                chaCtrl.nowCoordinate = loaded;
                MakerContext.RefreshAllClothes();
                MakerContext.RefreshAllAccessories();
            }
            // The suffix shows whether the loaded slot was the active one: "(reloaded)" when it
            // was, "(stored, not active)" otherwise.
            return "Coordinate slot " + slot + " loaded from " + Path.GetFileName(path) + (slot == currentType ? " (reloaded)" : " (stored, not active)") + ".";
        }
    }
}
