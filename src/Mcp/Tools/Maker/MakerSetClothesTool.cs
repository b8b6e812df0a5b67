using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Maker counterpart of the live character_set_clothes.
    ///
    /// The mutation has to run on the Unity main thread (MakerAPI touches GameObjects /
    /// Renderers). We just hand the closure over to KKMCPPlugin.RunOnMainThreadSync.
    /// </summary>
    internal class MakerSetClothesTool : ITool
    {
        public string Name { get { return "maker_set_clothes"; } }

        public string Description
        {
            get
            {
                return
                    "Change a clothing kind on the current coordinate. Kind is 0..8 "
                    + "(top / bot / bra / shorts / gloves / panst / socks / shoesInner / shoesOuter). "
                    + "Omitted id / subId01..03 keep their current values; top uses all three sub-ids. "
                    + "For Sideloader (zipmod) parts pass guid + the zipmod's original id. "
                    + "One-piece tops (onePiece flag in maker_list_parts / maker_get_clothes) normally suppress the bot: "
                    + "setting a bot under one errors unless force:true, which bypasses the suppression so top + bot render together "
                    + "(re-force after changing the top). "
                    + "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["kind"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 8,
                    ["description"] = "Clothing kind 0..8.",
                };
                AddIntProp(props, "id", "Clothing part id within the kind. With guid set, this is the zipmod's original id.");
                props["guid"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Sideloader zipmod GUID. When set, id is the zipmod's original id and is resolved to this session's runtime id.",
                };
                AddIntProp(props, "subId01", "Top sub-id 1 (collar). Ignored for non-top kinds.");
                AddIntProp(props, "subId02", "Top sub-id 2 (tie). Ignored for non-top kinds.");
                AddIntProp(props, "subId03", "Top sub-id 3 (tape). Ignored for non-top kinds.");
                props["force"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Bypass the one-piece-top bot suppression: kind 1 equips + shows the bot under a one-piece top; kind 0 keeps an equipped bot visible under the new one-piece top.",
                };
                schema["properties"] = props;
                var required = new JArray();
                required.Add("kind");
                schema["required"] = required;
                return schema;
            }
        }

        private static void AddIntProp(JObject props, string name, string desc)
        {
            props[name] = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 0,
                ["description"] = desc,
            };
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["kind"] == null || arguments["kind"].Type == JTokenType.Null)
            {
                throw new Exception("maker_set_clothes: kind required.");
            }
            int kind = arguments["kind"].Value<int>();

            // The kind is parsed here so a missing kind fails before dispatch. A clothes change
            // may load assets, so the wait is 20000 rather than the 5000 used by the other tools.
            string text = KKMCPPlugin.RunOnMainThreadSync(() => Apply(kind, arguments), 20000);
            return MakerContext.SuccessResult(text);
        }

        // ChaFileDefine.ClothesKind -> ChaListDefine.CategoryNo.clothes
        // (top=105 bot=106 bra=107 shorts=108 gloves=109 panst=110 socks=111
        // shoesInner=112; shoesOuter shares the shoesInner category).
        private static readonly int[] KindToCategory = new int[] { 105, 106, 107, 108, 109, 110, 111, 112, 112 };

        private static string Apply(int kind, JObject args)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            ChaFileCoordinate coord = chaCtrl.nowCoordinate;
            if (coord == null || coord.clothes == null || coord.clothes.parts == null)
            {
                throw new Exception("maker_set_clothes: clothes data is not accessible on the current coordinate.");
            }

            // Defaults fall back to the currently-equipped values so callers can change just
            // one knob (e.g. id only) without enumerating the rest.
            ChaFileClothes.PartsInfo[] parts = coord.clothes.parts;
            if (kind < 0 || kind >= parts.Length)
            {
                throw new Exception(string.Format("maker_set_clothes: kind {0} out of range (0..{1}).", kind, parts.Length - 1));
            }
            ChaFileClothes.PartsInfo current = parts[kind];
            if (current == null)
            {
                throw new Exception(string.Format("maker_set_clothes: kind {0} is null in fileClothes.", kind));
            }

            int[] curSub = coord.clothes.subPartsId;
            // Missing sub-id entries default to 0.
            int curSub1 = curSub != null && curSub.Length > 0 ? curSub[0] : 0;
            int curSub2 = curSub != null && curSub.Length > 1 ? curSub[1] : 0;
            int curSub3 = curSub != null && curSub.Length > 2 ? curSub[2] : 0;

            // Only an explicitly given id is resolved via guid and validated below. A kept current
            // id skips both checks.
            bool hasId = args["id"] != null && args["id"].Type != JTokenType.Null;
            int id = hasId ? args["id"].Value<int>() : current.id;
            int sub1 = GetIntOr(args, "subId01", curSub1);
            int sub2 = GetIntOr(args, "subId02", curSub2);
            int sub3 = GetIntOr(args, "subId03", curSub3);
            bool force = args["force"] != null && args["force"].Type != JTokenType.Null && args["force"].Value<bool>();

            // Sideloader guid+originalId resolution. The wire id of a
            // mod clothes part is unstable; the guid-keyed translation table returns
            // the session's runtime id.
            int category = kind < KindToCategory.Length ? KindToCategory[kind] : -1;
            string guid = args["guid"] != null && args["guid"].Type != JTokenType.Null
                ? args["guid"].Value<string>() : null;
            if (!string.IsNullOrEmpty(guid))
            {
                if (!hasId)
                {
                    throw new Exception("maker_set_clothes: guid was given without id (the zipmod's original id).");
                }
                if (!SideloaderReflection.Available)
                {
                    throw new Exception("maker_set_clothes: guid was given but Sideloader is not loaded.");
                }
                int resolved = SideloaderReflection.ResolveLocalSlot(guid, id, category);
                if (resolved < 0)
                {
                    throw new Exception(string.Format(
                        "maker_set_clothes: guid={0} id={1} category={2} did not resolve — is the zipmod installed?",
                        guid, id, category));
                }
                id = resolved;
            }

            // Index-validate the (possibly resolved) id against the GUI list BEFORE applying
            // it, so a bad id is a visible error and never a silent in-game change.
            if (hasId && MakerContext.GetClothesListInfo(chaCtrl, category, id) == null)
            {
                // The hint is added only for ids at or above Sideloader's base slot id, the range
                // that changes between sessions.
                string suffix = id >= SideloaderReflection.BaseSlotID
                    ? string.Format(" Ids >= {0} are Sideloader runtime ids assigned per session; pass the zipmod's guid + original id instead.", SideloaderReflection.BaseSlotID)
                    : "";
                throw new Exception(string.Format("maker_set_clothes: id {0} not found in category {1} of this session's part list.{2}", id, category, suffix));
            }

            var diag = new List<string>();
            // Any non-force change first drops a previously armed bot force, even one on a
            // different kind.
            if (!force)
            {
                // A normal clothes change means the caller wants the game's own bot logic back.
                MakerContext.DisarmBotForce();
            }

            // A top change always releases the body alpha force, with or without force.
            if (kind == 0)
            {
                MakerContext.DisarmBodyAlphaForce();
            }

            // For kind 1, parts[0] is still the equipped top, since this call does not touch the
            // top.
            if (kind == 1 && MakerContext.IsOnePieceTopId(chaCtrl, parts[0].id))
            {
                if (!force)
                {
                    // The game's notBot tracks the CURRENTLY EQUIPPED top, so while a one-piece top
                    // hides everything, a bot change would be stored while the game keeps not drawing it.
                    throw new Exception(string.Format(
                        "maker_set_clothes: the current top (id {0}) is a one-piece (co_top Coordinate=2), so the game suppresses the bot and would silently drop this change. "
                        + "Pass force:true to bypass the suppression, or equip a non-one-piece top first.", parts[0].id));
                }
                // Load the bot under the current top and show it.
                MakerContext.ForceLoadBot(chaCtrl, id);
                // The top's alpha mask cuts the bot where the hole is; clear it and keep it off.
                MakerContext.NeutralizeBotAlphaMask(chaCtrl);
                // Hold the bot visible until the caller changes clothes normally.
                MakerContext.ArmBotForce(chaCtrl);
                diag.Add("one-piece bot suppression bypassed (force mode armed: notBot + bot alpha masks stay neutralized every frame until a non-force clothes change or a card/coordinate load)");
            }
            else
            {
                MakerContext.ChangeClothes(chaCtrl, kind, id, sub1, sub2, sub3, true);
            }

            // parts[0] is read after the change above.
            if (kind == 0 && MakerContext.IsOnePieceTopId(chaCtrl, parts[0].id))
            {
                // Wearing a new one-piece top makes the game hide an already-worn bot.
                // force keeps that bot visible (loading it if needed, otherwise setting notBot
                // back to false); without force, the suppression is reported.
                bool botPresent = parts.Length > 1 && parts[1] != null
                                  && MakerContext.GetClothesListInfo(chaCtrl, KindToCategory[1], parts[1].id) != null;
                if (force)
                {
                    // Load only if valid bot data has no object yet. Otherwise clearing notBot is
                    // enough to show it.
                    if (botPresent && chaCtrl.objClothes[1] == null)
                    {
                        MakerContext.ForceLoadBot(chaCtrl, parts[1].id);
                    }
                    else
                    {
                        MakerContext.SetNotBot(chaCtrl, false);
                    }
                    MakerContext.NeutralizeBotAlphaMask(chaCtrl);
                    MakerContext.ArmBotForce(chaCtrl);
                    diag.Add("one-piece bot suppression bypassed (force mode armed; bot stays visible)");
                }
                else
                {
                    diag.Add("top is a one-piece: the game now hides the bot (kind 1); its data is kept. Pass force:true to keep the bot visible");
                }
            }

            // Persist runs last, so the slot copy includes the new part and any force changes.
            MakerContext.RefreshClothesKind(kind);
            MakerContext.PersistNowCoordinateToSlot(chaCtrl);

            // The reported id is the resolved runtime id, not the zipmod's original id.
            string text = string.Format(
                "Clothes kind {0} set to id={1}, subIds=[{2},{3},{4}].", kind, id, sub1, sub2, sub3);
            foreach (string note in diag)
            {
                text += " Note: " + note + ".";
            }
            return text;
        }

        /// <summary>
        /// Missing or null arguments return the fallback. Given values are not range-checked here.
        /// </summary>
        private static int GetIntOr(JObject args, string name, int fallback)
        {
            if (args == null || args[name] == null || args[name].Type == JTokenType.Null)
            {
                return fallback;
            }
            return args[name].Value<int>();
        }
    }
}
