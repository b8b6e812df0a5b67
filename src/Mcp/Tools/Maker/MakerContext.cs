/*
 * Gives the Maker tools one place to reach the current Maker character, convert inputs, shape tool
 * results, drive ChaControl and refresh the Maker UI. Most ChaControl work goes through TryInvoke,
 * which finds an instance method by name and argument count at run time; RequireInvoke wrappers
 * throw when no overload matches, while the TryInvoke-based paths fall back or do nothing. Tool
 * replies are wrapped as a content array holding one text item of compact JSON. Two persistent
 * enforcers keep static state between calls: after ArmBotForce or ArmBodyAlphaForce, each call to
 * the matching Enforce method reapplies material alpha settings until it is disarmed or an
 * exception disarms it. UI refresh helpers raise named fields on CustomBase by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Shared helpers used by the Maker tools: chaCtrl access, parameter
    /// parsing, result shaping, reflection-based ChaControl calls, list-info
    /// lookups and Maker UI refresh.
    /// </summary>
    internal static class MakerContext
    {
        /// <summary>
        /// Public and non-public instance members, so reflection also finds ChaControl and
        /// CustomBase members that are not public.
        /// </summary>
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // ---------------- chaCtrl access ----------------

        public static ChaControl RequireChaCtrl()
        {
            // The CustomBase singleton is null outside Character Maker, so this is the check that
            // the tool runs in Maker mode.
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null)
                throw new Exception("Maker is not active (this tool requires Character Maker / キャラクリエイト mode).");
            // The Maker can exist before its character is loaded, so chaCtrl gets its own check
            // with a different message.
            var cc = cb.chaCtrl;
            if (cc == null)
                throw new Exception("Maker character (chaCtrl) is not yet loaded.");
            return cc;
        }

        // ---------------- parameter / result helpers ----------------

        public static float[] ColorToArray(Color c) { return new float[] { c.r, c.g, c.b, c.a }; }

        /// <summary>Parse a JSON array of floats into a Color (RGBA, 0..1).</summary>
        public static Color ArrayToColor(float[] arr)
        {
            // Fewer than three values throws. Values are not clamped, and elements after the
            // fourth are ignored.
            if (arr == null || arr.Length < 3)
                throw new Exception("color must be a 3- or 4-element array [r,g,b] or [r,g,b,a] in 0..1 range.");
            // Alpha defaults to opaque, so [1, 0.5, 0] becomes Color(1, 0.5, 0, 1).
            float a = arr.Length >= 4 ? arr[3] : 1f;
            return new Color(arr[0], arr[1], arr[2], a);
        }

        /// <summary>
        /// Same rules as ArrayToColor, but it reads Json.NET tokens directly. A token that cannot
        /// convert to float makes Value&lt;float&gt; throw.
        /// </summary>
        public static Color JArrayToColor(JArray arr)
        {
            if (arr == null || arr.Count < 3)
                throw new Exception("color must be a 3- or 4-element array [r,g,b] or [r,g,b,a] in 0..1 range.");
            float r = arr[0].Value<float>();
            float g = arr[1].Value<float>();
            float b = arr[2].Value<float>();
            float a = arr.Count >= 4 ? arr[3].Value<float>() : 1f;
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Serializes the payload to a compact string and nests it as
        /// {"content":[{"type":"text","text":"..."}]}, so the caller gets JSON text rather than a
        /// JSON object.
        /// </summary>
        public static JObject TextResult(JObject payload)
        {
            var content = new JObject();
            content["type"] = "text";
            content["text"] = payload.ToString(Newtonsoft.Json.Formatting.None);
            var arr = new JArray();
            arr.Add(content);
            return new JObject
            {
                ["content"] = arr,
            };
        }

        /// <summary>
        /// For example, SuccessResult("done") yields a single text item whose text is
        /// {"ok":true,"message":"done"}.
        /// </summary>
        public static JObject SuccessResult(string message)
        {
            return TextResult(new JObject
            {
                ["ok"] = true,
                ["message"] = message,
            });
        }

        /// <summary>
        /// Reflection-dispatch helper for ChaControl methods: finds an
        /// instance method by name and argument count, converts the
        /// arguments (including enums) and invokes it.
        /// </summary>
        public static bool TryInvoke(ChaControl cc, string methodName, params object[] args)
        {
            // A null character counts as "not invoked", so RequireInvoke reports it as a missing
            // method.
            if (cc == null) return false;
            int argc = args != null ? args.Length : 0;
            // Overloads are tried in whatever order reflection lists them. The first one whose
            // name and parameter count match, and whose arguments all convert, is the one invoked.
            foreach (var m in cc.GetType().GetMethods(AllInstance))
            {
                if (m.Name != methodName) continue;
                var ps = m.GetParameters();
                // Only the argument count filters overloads, so same-named methods with different
                // arity are told apart here. ChangeSettingEye is called with 3 and with 4
                // arguments this way.
                if (ps.Length != argc) continue;
                var converted = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length; i++)
                {
                    // Null arguments are passed through unconverted.
                    if (args[i] == null) { converted[i] = null; continue; }
                    var t = ps[i].ParameterType;
                    try
                    {
                        if (t.IsEnum)
                        {
                            // Enum parameters are converted in two steps: first to the enum's
                            // underlying integral type, then boxed as the enum. An int 1 for a
                            // byte-backed enum becomes (byte)1 and then that enum value.
                            var underlying = Enum.GetUnderlyingType(t);
                            var raw = Convert.ChangeType(args[i], underlying);
                            converted[i] = Enum.ToObject(t, raw);
                        }
                        else
                        {
                            // Plain parameters use Convert.ChangeType. An int 300 for a byte
                            // parameter throws OverflowException, which marks this overload as
                            // unusable.
                            converted[i] = Convert.ChangeType(args[i], t);
                        }
                    }
                    catch
                    {
                        // A failed conversion skips to the next candidate overload instead of
                        // failing the whole call.
                        ok = false;
                        break;
                    }
                }
                if (!ok) continue;
                // Exceptions thrown by the game method itself are not caught here; they reach the
                // caller wrapped by reflection.
                m.Invoke(cc, converted);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a false result from TryInvoke into an exception naming the method and argument
        /// count. Errors raised inside the invoked method pass through unchanged.
        /// </summary>
        private static void RequireInvoke(ChaControl cc, string methodName, params object[] args)
        {
            if (!TryInvoke(cc, methodName, args))
                throw new Exception("ChaControl." + methodName + " with " + (args != null ? args.Length : 0) + " arg(s) not found.");
        }

        // ---------------- KKAPI reload ----------------

        private static bool _kkapiReloadProbed;
        /// <summary>
        /// Cache for the KKAPI lookup. The flag records that the search ran, and the MethodInfo
        /// stays null when nothing was found.
        /// </summary>
        private static MethodInfo _kkapiReloadChara;

        /// <summary>
        /// Best-effort: invoke KKAPI.Chara.CharacterApi.ReloadChara(cc) via
        /// reflection when KKAPI is loaded. No-op if the type or method
        /// can't be found, so there is no hard link-time dependency on KKAPI.
        /// </summary>
        public static void FireKkapiReload(ChaControl cc)
        {
            if (cc == null) return;
            // The assembly scan runs once per process; later calls only use the cached MethodInfo.
            if (!_kkapiReloadProbed)
            {
                // The flag is set before searching, so a failed lookup is not repeated on every
                // call.
                _kkapiReloadProbed = true;
                Type t = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // throwOnError is false, and the catch covers assemblies whose types cannot be
                    // queried. The scan stops at the first assembly that defines the type.
                    try { t = asm.GetType("KKAPI.Chara.CharacterApi", false); }
                    catch { t = null; }
                    if (t != null) break;
                }
                if (t != null)
                    _kkapiReloadChara = t.GetMethod("ReloadChara",
                        BindingFlags.NonPublic | BindingFlags.Static, null,
                        new Type[] { typeof(ChaControl) }, null);
            }
            if (_kkapiReloadChara == null) return;
            // Errors from the KKAPI call are swallowed, so a failed reload never breaks the Maker
            // tool that requested it.
            try { _kkapiReloadChara.Invoke(null, new object[] { cc }); }
            catch { /* KKAPI version drift — ignore */ }
        }

        // ---------------- appearance update helpers ----------------

        public static void UpdateShapeFace(ChaControl cc) { RequireInvoke(cc, "UpdateShapeFace"); }
        /// <summary>
        /// cc must not be null: fileFace.headId is read before RequireInvoke runs. The head is
        /// reloaded with its current id.
        /// </summary>
        public static void ChangeHead(ChaControl cc, bool forceChange = true) { RequireInvoke(cc, "ChangeHead", cc.fileFace.headId, forceChange); }

        public static void ChangeSettingEyebrow(ChaControl cc)              { RequireInvoke(cc, "ChangeSettingEyebrow"); }
        public static void ChangeSettingEyebrowColor(ChaControl cc)         { RequireInvoke(cc, "ChangeSettingEyebrowColor"); }
        public static void ChangeSettingEyelineUp(ChaControl cc)            { RequireInvoke(cc, "ChangeSettingEyelineUp"); }
        public static void ChangeSettingEyelineDown(ChaControl cc)          { RequireInvoke(cc, "ChangeSettingEyelineDown"); }
        public static void ChangeSettingEyelineColor(ChaControl cc)         { RequireInvoke(cc, "ChangeSettingEyelineColor"); }
        public static void ChangeSettingNose(ChaControl cc)                 { RequireInvoke(cc, "ChangeSettingNose"); }
        /// <summary>
        /// Uses the three-argument ChangeSettingEye overload. The four-argument form below is
        /// picked by count alone.
        /// </summary>
        public static void ChangeSettingEyeColorOnly(ChaControl cc)         { RequireInvoke(cc, "ChangeSettingEye", false, false, true); }
        /// <summary>
        /// lr is cast to byte; TryInvoke then converts it to whatever the matching parameter type
        /// is, including a byte-backed enum.
        /// </summary>
        public static void ChangeSettingEye(ChaControl cc, int lr)          { RequireInvoke(cc, "ChangeSettingEye", (byte)lr, true, true, true); }
        public static void ChangeSettingWhiteOfEye(ChaControl cc, bool updateTex, bool updateColor) { RequireInvoke(cc, "ChangeSettingWhiteOfEye", updateTex, updateColor); }
        public static void ChangeSettingEyeHiUp(ChaControl cc)              { RequireInvoke(cc, "ChangeSettingEyeHiUp"); }
        public static void ChangeSettingEyeHiUpColor(ChaControl cc)         { RequireInvoke(cc, "ChangeSettingEyeHiUpColor"); }
        public static void ChangeSettingEyeHiDown(ChaControl cc)            { RequireInvoke(cc, "ChangeSettingEyeHiDown"); }
        public static void ChangeSettingEyeHiDownColor(ChaControl cc)       { RequireInvoke(cc, "ChangeSettingEyeHiDownColor"); }
        public static void ChangeSettingEyeHLUpPosY(ChaControl cc)          { RequireInvoke(cc, "ChangeSettingEyeHLUpPosY"); }
        public static void ChangeSettingEyeHLDownPosY(ChaControl cc)        { RequireInvoke(cc, "ChangeSettingEyeHLDownPosY"); }
        public static void ChangeSettingEyePosX(ChaControl cc)              { RequireInvoke(cc, "ChangeSettingEyePosX"); }
        public static void ChangeSettingEyePosY(ChaControl cc)              { RequireInvoke(cc, "ChangeSettingEyePosY"); }
        public static void ChangeSettingEyeScaleWidth(ChaControl cc)        { RequireInvoke(cc, "ChangeSettingEyeScaleWidth"); }
        public static void ChangeSettingEyeScaleHeight(ChaControl cc)       { RequireInvoke(cc, "ChangeSettingEyeScaleHeight"); }

        /// <summary>
        /// Forwards the seven flags positionally to AddUpdateCMFaceColorFlags, so their order here
        /// must match that method's parameter order.
        /// </summary>
        public static void QueueFaceColor(ChaControl cc,
            bool inpBase = false, bool inpSub = false,
            bool inpPaint01 = false, bool inpPaint02 = false,
            bool inpCheek = false, bool inpLipLine = false, bool inpMole = false)
        {
            RequireInvoke(cc, "AddUpdateCMFaceColorFlags", inpBase, inpSub, inpPaint01, inpPaint02, inpCheek, inpLipLine, inpMole);
        }

        /// <summary>
        /// Same positional forwarding as QueueFaceColor, but to AddUpdateCMFaceTexFlags.
        /// </summary>
        public static void QueueFaceTex(ChaControl cc,
            bool inpBase = false, bool inpSub = false,
            bool inpPaint01 = false, bool inpPaint02 = false,
            bool inpCheek = false, bool inpLipLine = false, bool inpMole = false)
        {
            RequireInvoke(cc, "AddUpdateCMFaceTexFlags", inpBase, inpSub, inpPaint01, inpPaint02, inpCheek, inpLipLine, inpMole);
        }

        /// <summary>
        /// Takes three flags, not seven: only paint 1, paint 2 and mole are forwarded to
        /// AddUpdateCMFaceLayoutFlags.
        /// </summary>
        public static void QueueFaceLayout(ChaControl cc,
            bool inpPaint01 = false, bool inpPaint02 = false, bool inpMole = false)
        {
            RequireInvoke(cc, "AddUpdateCMFaceLayoutFlags", inpPaint01, inpPaint02, inpMole);
        }

        /// <summary>
        /// UpdateShapeBody is required. The bust softness and gravity update is optional, and its
        /// result is ignored.
        /// </summary>
        public static void UpdateBodyShape(ChaControl cc)
        {
            RequireInvoke(cc, "UpdateShapeBody");
            TryInvoke(cc, "UpdateBustSoftnessAndGravity");
        }
        public static void ChangeSettingUnderhair(ChaControl cc) { RequireInvoke(cc, "ChangeSettingUnderhair"); }
        public static void ChangeSettingUnderhairColor(ChaControl cc) { RequireInvoke(cc, "ChangeSettingUnderhairColor"); }
        public static void ChangeSettingNipColor(ChaControl cc) { RequireInvoke(cc, "ChangeSettingNipColor"); }
        /// <summary>
        /// Six flags forwarded in order to AddUpdateCMBodyColorFlags.
        /// </summary>
        public static void QueueBodyColor(ChaControl cc,
            bool inpBase = false, bool inpSub = false,
            bool inpPaint01 = false, bool inpPaint02 = false,
            bool inpSunburn = false, bool inpNail = false)
        { RequireInvoke(cc, "AddUpdateCMBodyColorFlags", inpBase, inpSub, inpPaint01, inpPaint02, inpSunburn, inpNail); }
        /// <summary>
        /// Like QueueBodyColor but without the nail flag: five flags go to AddUpdateCMBodyTexFlags.
        /// </summary>
        public static void QueueBodyTex(ChaControl cc,
            bool inpBase = false, bool inpSub = false,
            bool inpPaint01 = false, bool inpPaint02 = false,
            bool inpSunburn = false)
        { RequireInvoke(cc, "AddUpdateCMBodyTexFlags", inpBase, inpSub, inpPaint01, inpPaint02, inpSunburn); }

        public static void LateUpdateForce(ChaControl cc) { RequireInvoke(cc, "LateUpdateForce"); }

        // ---------------- hair / accessory / clothes helpers ----------------

        public static void ChangeHair(ChaControl cc, int kind, int id, bool forceChange = true)
        {
            // The NoAsync variant is tried first, and ChangeHair with the same arguments is the
            // fallback. Only when neither matches does this throw.
            if (TryInvoke(cc, "ChangeHairNoAsync", kind, id, forceChange)) return;
            if (TryInvoke(cc, "ChangeHair", kind, id, forceChange)) return;
            throw new Exception("ChaControl.ChangeHair(int,int,bool) / ChangeHairNoAsync not found.");
        }

        /// <summary>
        /// slot selects the hair part. The three flags choose which colour parts are reapplied and
        /// default to all.
        /// </summary>
        public static void ChangeSettingHairColor(ChaControl cc, int slot, bool baseColor = true, bool startColor = true, bool endColor = true)
        {
            RequireInvoke(cc, "ChangeSettingHairColor", slot, baseColor, startColor, endColor);
        }

        public static void ChangeAccessory(ChaControl cc, int slotNo, int type, int id, string parentKey, bool forceChange = true)
        {
            // A null parent key is sent as an empty string.
            RequireInvoke(cc, "ChangeAccessory", slotNo, type, id, parentKey ?? "", forceChange);
        }

        public static void ChangeAccessoryColor(ChaControl cc, int slotNo) { RequireInvoke(cc, "ChangeAccessoryColor", slotNo); }

        public static void ChangeAccessoryParent(ChaControl cc, int slotNo, string parentKey)
        {
            // Same null-to-empty handling as ChangeAccessory.
            RequireInvoke(cc, "ChangeAccessoryParent", slotNo, parentKey ?? "");
        }

        public static void UpdateAccessoryMoveFromInfo(ChaControl cc, int slotNo) { RequireInvoke(cc, "UpdateAccessoryMoveFromInfo", slotNo); }

        /// <summary>
        /// Returns the string from the first two-parameter GetAccessoryDefaultParentStr found. A
        /// null character, no such method, or any exception all give "".
        /// </summary>
        public static string GetAccessoryDefaultParentStr(ChaControl cc, int type, int id)
        {
            if (cc == null) return "";
            foreach (var m in cc.GetType().GetMethods(AllInstance))
            {
                if (m.Name != "GetAccessoryDefaultParentStr" || m.GetParameters().Length != 2) continue;
                try { return (string)m.Invoke(cc, new object[] { type, id }); }
                catch { return ""; }
            }
            return "";
        }

        public static void ChangeClothes(ChaControl cc, int kind, int id, int subId01, int subId02, int subId03, bool forceChange = true)
        {
            RequireInvoke(cc, "ChangeClothes", kind, id, subId01, subId02, subId03, forceChange);
        }

        public static void ChangeCustomClothes(ChaControl cc, int kind,
            bool updateColor = true, bool updateTex01 = false, bool updateTex02 = false,
            bool updateTex03 = false, bool updateTex04 = false, bool main = true)
        {
            // Argument order differs from this wrapper's signature: main goes first, then kind,
            // then the colour and four texture flags.
            RequireInvoke(cc, "ChangeCustomClothes", main, kind, updateColor, updateTex01, updateTex02, updateTex03, updateTex04);
        }

        public static ListInfoBase GetClothesListInfo(ChaControl cc, int categoryNo, int id)
        {
            if (cc == null || cc.lstCtrl == null) return null;
            // categoryNo is cast to ChaListDefine.CategoryNo. The category dictionary is keyed by
            // item id.
            IDictionary dict = cc.lstCtrl.GetCategoryInfo((ChaListDefine.CategoryNo)categoryNo);
            // Returns null for a missing list, an unknown category or an unknown id, so callers
            // can treat every lookup failure the same way.
            if (dict == null || !dict.Contains(id)) return null;
            return dict[id] as ListInfoBase;
        }

        public static bool IsOnePieceTop(ListInfoBase info)
        {
            if (info == null) return false;
            // Tests whether the info int under key type 8 equals 2. A missing key or any other
            // exception counts as "not a one-piece top".
            try { return info.GetInfoInt((ChaListDefine.KeyType)8) == 2; }
            catch { return false; }
        }

        public static bool IsOnePieceTopId(ChaControl cc, int topId)
        {
            // Looks the id up in the co_top category only.
            return IsOnePieceTop(GetClothesListInfo(cc, (int)ChaListDefine.CategoryNo.co_top, topId));
        }

        // ---------------- one-piece bot handling ----------------

        public static void SetNotBot(ChaControl cc, bool value)
        {
            if (cc == null) return;
            // notBot's setter may be non-public, so it is fetched with GetSetMethod(true). A
            // missing property or setter throws, unlike the silent null checks elsewhere.
            var prop = cc.GetType().GetProperty("notBot", AllInstance);
            var setter = prop != null ? prop.GetSetMethod(true) : null;
            if (setter == null)
                throw new Exception("ChaControl.notBot setter not found (game version drift?).");
            setter.Invoke(cc, new object[] { value });
        }

        /// <summary>Clears the alpha masks of every material under the
        /// bottom clothes object (objClothes[1]).</summary>
        public static void NeutralizeBotAlphaMask(ChaControl cc)
        {
            // Index 1 of objClothes is the bottom, matching kind 1 in ChangeClothes and
            // "_updateCvsCosBot" at index 1 of the clothes field names. If there is no bottom
            // object, nothing happens.
            var go = cc != null && cc.objClothes != null && cc.objClothes.Length > 1 ? cc.objClothes[1] : null;
            if (go == null) return;
            foreach (var m in CollectBotMaterials(go))
                NeutralizeMaterial(m);
        }

        /// <summary>
        /// Disables both alpha keywords, sets _alpha_a and _alpha_b to 1, and clears _AlphaMask.
        /// Each step is skipped if the material lacks the property, and any exception is swallowed
        /// so one bad material does not stop the loop.
        /// </summary>
        private static void NeutralizeMaterial(Material m)
        {
            if (m == null) return;
            try
            {
                m.DisableKeyword("_ALPHA_A_ON");
                m.DisableKeyword("_ALPHA_B_ON");
                if (m.HasProperty("_alpha_a")) m.SetFloat("_alpha_a", 1f);
                if (m.HasProperty("_alpha_b")) m.SetFloat("_alpha_b", 1f);
                if (m.HasProperty("_AlphaMask") && m.GetTexture("_AlphaMask") != null)
                    m.SetTexture("_AlphaMask", null);
            }
            catch { }
        }

        // ===================================================================
        // One-piece bot notBot enforcement — PERSISTENT
        // ===================================================================

        private static bool _botForceArmed;
        /// <summary>
        /// Single-target state shared by ArmBotForce, DisarmBotForce and EnforceBotForce. It holds
        /// the character, the cached bottom object with its materials, and the pass counter used to
        /// throttle re-collection.
        /// </summary>
        private static ChaControl _botForceChara;
        private static GameObject _botForceGO;
        private static Material[] _botForceMats;
        private static int _botForceFrame;
        /// <summary>True while the per-frame bot-notBot enforcement is active.</summary>
        public static bool IsBotForceArmed { get { return _botForceArmed; } }
        /// <summary>
        /// Arming replaces any previously armed character. Clearing the caches makes the next
        /// EnforceBotForce collect materials afresh.
        /// </summary>
        public static void ArmBotForce(ChaControl cc)
        {
            _botForceChara = cc; _botForceArmed = true; _botForceGO = null; _botForceMats = null;
            KKMCPPlugin.Logger.LogInfo("[OnePiece] bot force armed");
        }
        /// <summary>
        /// Safe to call when not armed; the log line is only written if it was armed.
        /// </summary>
        public static void DisarmBotForce()
        {
            if (_botForceArmed) KKMCPPlugin.Logger.LogInfo("[OnePiece] bot force disarmed");
            _botForceArmed = false; _botForceChara = null;
            _botForceGO = null; _botForceMats = null;
        }
        /// <summary>
        /// Meant to be called repeatedly. A missing coordinate, a top that is not a one-piece, or a
        /// missing bottom object returns early but stays armed, so enforcement resumes once those
        /// conditions hold again.
        /// </summary>
        public static void EnforceBotForce()
        {
            if (!_botForceArmed) return;
            ChaControl cc = _botForceChara;
            // A null target disarms instead of returning, so a lost character ends enforcement.
            if (cc == null) { DisarmBotForce(); return; }
            try
            {
                var coord = cc.nowCoordinate;
                if (coord == null || coord.clothes == null || coord.clothes.parts == null
                    || coord.clothes.parts.Length == 0) return;
                // Checks the current top (parts[0]) against the co_top list entry. Only one-piece
                // tops trigger enforcement.
                if (!IsOnePieceTopId(cc, coord.clothes.parts[0].id)) return;
                var go = cc.objClothes != null && cc.objClothes.Length > 1 ? cc.objClothes[1] : null;
                if (go == null) return;
                // The setter is called only when notBot is true, so the usual pass does no
                // reflection.
                if (cc.notBot) SetNotBot(cc, false);
                // The counter only advances on passes that reach the material work, so the 30-pass
                // refresh below counts enforcing passes rather than all calls.
                ++_botForceFrame;
                // Material list: refresh only when the bot object instance changes
                // and every 30 frames otherwise, so the hot path stays allocation-free.
                if ((object)go != (object)_botForceGO || _botForceMats == null || (_botForceFrame % 30) == 0)
                {
                    // The cached object is compared through object casts, which is a plain
                    // reference check that bypasses Unity's overloaded equality.
                    _botForceGO = go;
                    _botForceMats = CollectBotMaterials(go);
                }
                Material[] mats = _botForceMats;
                for (int i = 0; i < mats.Length; ++i) NeutralizeMaterial(mats[i]);
            }
            catch (Exception ex)
            {
                // Any failure disarms permanently; ArmBotForce must be called again to resume.
                KKMCPPlugin.Logger.LogWarning("[OnePiece] enforcement stopped: " + ex.Message);
                DisarmBotForce();
            }
        }

        /// <summary>
        /// Includes renderers on inactive children. It reads sharedMaterials, so no per-renderer
        /// copies are created and changes apply to every user of those materials. Null slots are
        /// dropped.
        /// </summary>
        private static Material[] CollectBotMaterials(GameObject go)
        {
            var list = new List<Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                for (int i = 0; i < mats.Length; ++i)
                    if (mats[i] != null) list.Add(mats[i]);
            }
            return list.ToArray();
        }

        // ===================================================================
        // Body alpha enforcement — PERSISTENT
        // ===================================================================

        private static ChaControl _bodyAlphaForceChara;
        /// <summary>
        /// State for the body alpha enforcer. A null alpha value means "leave that property alone".
        /// </summary>
        private static bool _bodyAlphaForceArmed;
        private static float? _bodyAlphaForceA;
        private static float? _bodyAlphaForceB;
        private static Material[] _bodyAlphaForceMats;
        private static int _bodyAlphaForceFrame;

        public static bool IsBodyAlphaForceArmed { get { return _bodyAlphaForceArmed; } }
        public static float? BodyAlphaForceA { get { return _bodyAlphaForceA; } }
        public static float? BodyAlphaForceB { get { return _bodyAlphaForceB; } }

        /// <summary>
        /// A null alphaA or alphaB leaves that channel untouched on every pass. The frame counter
        /// is not reset, only the material cache.
        /// </summary>
        public static void ArmBodyAlphaForce(ChaControl cc, float? alphaA, float? alphaB)
        {
            _bodyAlphaForceChara = cc;
            _bodyAlphaForceArmed = true;
            _bodyAlphaForceA = alphaA;
            _bodyAlphaForceB = alphaB;
            _bodyAlphaForceMats = null;
            KKMCPPlugin.Logger.LogInfo("[BodyAlpha] force armed alpha_a=" + alphaA + " alpha_b=" + alphaB);
        }

        /// <summary>
        /// Clears the target and cache but keeps the alpha values, so BodyAlphaForceA and
        /// BodyAlphaForceB still report the last armed values after disarming.
        /// </summary>
        public static void DisarmBodyAlphaForce()
        {
            if (_bodyAlphaForceArmed) KKMCPPlugin.Logger.LogInfo("[BodyAlpha] force disarmed");
            _bodyAlphaForceArmed = false;
            _bodyAlphaForceChara = null;
            _bodyAlphaForceMats = null;
        }

        public static void EnforceBodyAlphaForce()
        {
            // Unlike the bot enforcer, there is no clothing check: while armed, every pass
            // rewrites the matched body and head materials.
            if (!_bodyAlphaForceArmed) return;
            ChaControl cc = _bodyAlphaForceChara;
            if (cc == null) { DisarmBodyAlphaForce(); return; }
            try
            {
                ++_bodyAlphaForceFrame;
                // Materials are collected on the first pass after arming and again on every 30th
                // pass, e.g. passes 30, 60, 90; the rest reuse the cached array.
                if (_bodyAlphaForceMats == null || (_bodyAlphaForceFrame % 30) == 0)
                    _bodyAlphaForceMats = CollectBodyMaterials(cc);
                foreach (var m in _bodyAlphaForceMats)
                {
                    if (m == null) continue;
                    if (_bodyAlphaForceA.HasValue && m.HasProperty("_alpha_a"))
                    {
                        m.SetFloat("_alpha_a", _bodyAlphaForceA.Value);
                        // A value of 0 or below writes the value and turns the keyword off; above
                        // 0 turns it on. With alphaA = 0.5, _alpha_a becomes 0.5 and _ALPHA_A_ON
                        // is enabled; with 0, it becomes 0 and the keyword is disabled.
                        if (_bodyAlphaForceA.Value <= 0f) m.DisableKeyword("_ALPHA_A_ON");
                        else m.EnableKeyword("_ALPHA_A_ON");
                    }
                    if (_bodyAlphaForceB.HasValue && m.HasProperty("_alpha_b"))
                    {
                        // Same rule for channel B, applied independently of A.
                        m.SetFloat("_alpha_b", _bodyAlphaForceB.Value);
                        if (_bodyAlphaForceB.Value <= 0f) m.DisableKeyword("_ALPHA_B_ON");
                        else m.EnableKeyword("_ALPHA_B_ON");
                    }
                }
            }
            catch (Exception ex)
            {
                // A thrown exception ends enforcement until ArmBodyAlphaForce is called again.
                KKMCPPlugin.Logger.LogWarning("[BodyAlpha] enforcement stopped: " + ex.Message);
                DisarmBodyAlphaForce();
            }
        }

        private static Material[] CollectBodyMaterials(ChaControl cc)
        {
            var list = new List<Material>();
            // A missing character yields an empty array, so the enforcement loop simply does
            // nothing.
            if (cc == null || cc.gameObject == null) return list.ToArray();
            Renderer[] renderers = cc.gameObject.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; ++i)
            {
                string name = renderers[i].name ?? "";
                // Only renderers whose names start with o_body, o_head or cf_O_ are kept; all
                // other character renderers are ignored.
                if (!name.StartsWith("o_body") && !name.StartsWith("o_head") && !name.StartsWith("cf_O_")) continue;
                Material[] mats = renderers[i].sharedMaterials;
                if (mats == null) continue;
                for (int j = 0; j < mats.Length; ++j)
                    if (mats[j] != null) list.Add(mats[j]);
            }
            return list.ToArray();
        }

        /// <summary>Loads a one-piece by switching the top to a non-one-piece
        /// placeholder, setting the bottom to `id`, restoring the original top
        /// and finally clearing notBot.</summary>
        public static void ForceLoadBot(ChaControl cc, int id)
        {
            // cc and its current coordinate must be present; nothing here checks for null.
            var pc = cc.nowCoordinate.clothes;
            // The original top id and its first three sub-part ids are copied into locals before
            // any change, so later ChangeClothes calls cannot alter what gets restored.
            int orig = pc.parts[0].id;
            int[] origSub = pc.subPartsId;
            // Missing sub-part entries default to 0.
            int og = origSub != null && origSub.Length > 0 ? origSub[0] : 0;
            int os = origSub != null && origSub.Length > 1 ? origSub[1] : 0;
            int ot = origSub != null && origSub.Length > 2 ? origSub[2] : 0;
            int tmp = FindNonOnePieceTopId(cc);
            // The placeholder is found before any clothes change, so on failure the character is
            // left untouched.
            if (tmp < 0) throw new Exception("ForceLoadBot: no non-one-piece top found in co_top to use as a placeholder.");
            // The order matters. First the placeholder top with the original sub-parts, then the
            // requested bottom with zero sub-parts, then the original top again, and notBot is
            // cleared last.
            ChangeClothes(cc, 0, tmp, og, os, ot);
            ChangeClothes(cc, 1, id, 0, 0, 0);
            ChangeClothes(cc, 0, orig, og, os, ot);
            SetNotBot(cc, false);
        }

        /// <summary>
        /// Picks the smallest non-zero co_top id whose entry is not a one-piece. With keys {0, 3, 5
        /// (one-piece), 7}, key 0 is skipped, 5 is rejected, and 3 is returned. It returns -1 if
        /// none qualify.
        /// </summary>
        private static int FindNonOnePieceTopId(ChaControl cc)
        {
            if (cc == null || cc.lstCtrl == null) return -1;
            IDictionary dict = cc.lstCtrl.GetCategoryInfo(ChaListDefine.CategoryNo.co_top);
            if (dict == null) return -1;
            int best = -1;
            foreach (DictionaryEntry entry in dict)
            {
                int key = Convert.ToInt32(entry.Key);
                // Id 0 is never chosen as a placeholder.
                if (key == 0) continue;
                var info = entry.Value as ListInfoBase;
                if (info == null || IsOnePieceTop(info)) continue;
                if (best < 0 || key < best) best = key;
            }
            return best;
        }

        // ---------------- coordinate persistence ----------------

        public static void PersistNowCoordinateToSlot(ChaControl cc)
        {
            // Copies the live coordinate into the chaFile slot for the current coordinate type.
            // Missing parts return silently.
            if (cc == null || cc.chaFile == null) return;
            var file = cc.chaFile;
            if (file.coordinate == null || file.status == null || cc.nowCoordinate == null) return;
            int type = file.status.coordinateType;
            // An out-of-range coordinateType is ignored rather than throwing.
            if (type < 0 || type >= file.coordinate.Length) return;
            try
            {
                // The copy is a byte round trip: nowCoordinate is serialized and loaded into the
                // slot. The slot therefore gets its own data and does not share objects with
                // nowCoordinate.
                byte[] bytes = cc.nowCoordinate.SaveBytes();
                if (bytes == null || bytes.Length == 0) return;
                var slot = file.coordinate[type];
                if (slot == null)
                {
                    // An empty slot is created before loading, so the persisted data always has a
                    // target.
                    slot = new ChaFileCoordinate();
                    file.coordinate[type] = slot;
                }
                slot.LoadBytes(bytes, ChaFileDefine.ChaFileCoordinateVersion);
                KKMCPPlugin.Logger.LogInfo("[Persist] coord[" + type + "] updated from nowCoordinate (" + bytes.Length + " bytes)");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed persist does not fail the
                // calling tool.
                KKMCPPlugin.Logger.LogError("[Persist] PersistNowCoordinateToSlot threw: " + ex.Message);
            }
        }

        // ---------------- Maker UI refresh ----------------

        public static void RefreshClothesKind(int kind)
        {
            // kind indexes the clothes field-name table, valid from 0 to 8. For example, kind 1
            // raises "_updateCvsCosBot".
            if (kind < 0 || kind >= _updateCvsCosFieldNames.Length)
            {
                KKMCPPlugin.Logger.LogWarning("[UISync] RefreshClothesKind: out-of-range kind=" + kind);
                return;
            }
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null)
            {
                KKMCPPlugin.Logger.LogWarning("[UISync] RefreshClothesKind: CustomBase.Instance is null");
                return;
            }
            string field = _updateCvsCosFieldNames[kind];
            // The result is only logged; failures never reach the caller.
            bool set = SetReactivePropertyToTrue(cb, field);
            KKMCPPlugin.Logger.LogInfo("[UISync] RefreshClothesKind kind=" + kind + " field=" + field + " set=" + set);
        }

        /// <summary>
        /// Raises every clothes field in table order. A missing CustomBase returns without logging.
        /// </summary>
        public static void RefreshAllClothes()
        {
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null) return;
            for (int i = 0; i < _updateCvsCosFieldNames.Length; ++i)
                SetReactivePropertyToTrue(cb, _updateCvsCosFieldNames[i]);
        }

        /// <summary>
        /// Calls CustomBase directly rather than through reflection. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public static void RefreshAccessorySlot(int slotNo)
        {
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null)
            {
                KKMCPPlugin.Logger.LogWarning("[UISync] RefreshAccessorySlot: CustomBase.Instance is null");
                return;
            }
            try
            {
                cb.SetUpdateCvsAccessory(slotNo, true);
                KKMCPPlugin.Logger.LogInfo("[UISync] RefreshAccessorySlot slot=" + slotNo + " invoked");
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogError("[UISync] RefreshAccessorySlot slot=" + slotNo + " threw: " + ex.Message);
            }
        }

        /// <summary>
        /// General entry point for the named refresh helpers below. Problems are reported only
        /// through the warnings written by SetReactivePropertyToTrue.
        /// </summary>
        public static void FireCustomBaseUpdate(string fieldName)
        {
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null) return;
            SetReactivePropertyToTrue(cb, fieldName);
        }

        public static void RefreshFaceShapeUI() { FireCustomBaseUpdate("_updateCvsFaceShapeAll"); }
        public static void RefreshFaceHeadUI() { FireCustomBaseUpdate("_updateCvsFaceAll"); }
        public static void RefreshEyebrowUI() { FireCustomBaseUpdate("_updateCvsEyebrow"); }
        /// <summary>
        /// The eye UI spans two fields, and both are raised.
        /// </summary>
        public static void RefreshEyeUI()
        {
            FireCustomBaseUpdate("_updateCvsEye01");
            FireCustomBaseUpdate("_updateCvsEye02");
        }
        public static void RefreshNoseUI() { FireCustomBaseUpdate("_updateCvsNose"); }
        public static void RefreshMouthUI() { FireCustomBaseUpdate("_updateCvsMouth"); }
        public static void RefreshMoleUI() { FireCustomBaseUpdate("_updateCvsMole"); }
        public static void RefreshBodyShapeUI() { FireCustomBaseUpdate("_updateCvsBodyShapeAll"); }
        public static void RefreshBodyBreastUI() { FireCustomBaseUpdate("_updateCvsBreast"); }
        public static void RefreshBodyAllUI() { FireCustomBaseUpdate("_updateCvsBodyAll"); }
        public static void RefreshUnderhairUI() { FireCustomBaseUpdate("_updateCvsUnderhair"); }
        public static void RefreshSunburnUI() { FireCustomBaseUpdate("_updateCvsSunburn"); }

        /// <summary>
        /// Slots 0 to 3 map to back, front, side and extension. An out-of-range slot skips the slot
        /// field but still raises "_updateCvsHairEtc"; slot 2 raises "_updateCvsHairSide" and then
        /// "_updateCvsHairEtc".
        /// </summary>
        public static void RefreshHairSlotUI(int slot)
        {
            if (slot >= 0 && slot < _hairSlotFieldNames.Length)
                FireCustomBaseUpdate(_hairSlotFieldNames[slot]);
            FireCustomBaseUpdate("_updateCvsHairEtc");
        }

        public static void RefreshAllHairUI()
        {
            for (int i = 0; i < _hairSlotFieldNames.Length; ++i)
                FireCustomBaseUpdate(_hairSlotFieldNames[i]);
            FireCustomBaseUpdate("_updateCvsHairEtc");
        }

        public static void RefreshAllAccessories()
        {
            var cb = Singleton<ChaCustom.CustomBase>.Instance;
            if (cb == null) return;
            // Covers slots 0 to 19. Each slot has its own catch, so one failing slot does not stop
            // the rest.
            for (int i = 0; i < 20; ++i)
            {
                try { cb.SetUpdateCvsAccessory(i, true); }
                catch { }
            }
        }

        /// <summary>
        /// Returns true once the field's object has been told its value is true, and false with a
        /// logged warning or error otherwise.
        /// </summary>
        private static bool SetReactivePropertyToTrue(object target, string fieldName)
        {
            try
            {
                // Looks up an instance field by exact name, public or not, on the target's runtime
                // type.
                var field = target.GetType().GetField(fieldName, AllInstance);
                if (field == null)
                {
                    KKMCPPlugin.Logger.LogWarning("[UISync] " + fieldName + ": field not found on " + target.GetType().FullName);
                    return false;
                }
                object value = field.GetValue(target);
                if (value == null)
                {
                    KKMCPPlugin.Logger.LogWarning("[UISync] " + fieldName + ": field value is null");
                    return false;
                }
                var type = value.GetType();
                // SetValueAndForceNotify(bool) is preferred when present, since it is named to
                // notify even when the value does not change.
                var notify = type.GetMethod("SetValueAndForceNotify", new Type[] { typeof(bool) });
                if (notify != null)
                {
                    notify.Invoke(value, new object[] { true });
                    return true;
                }
                var prop = type.GetProperty("Value");
                if (prop == null)
                {
                    KKMCPPlugin.Logger.LogWarning("[UISync] " + fieldName + ": no SetValueAndForceNotify and no .Value property");
                    return false;
                }
                // Fallback: writing false and then true through Value means a setter that reacts
                // only to changes still sees one, even if the value was already true.
                prop.SetValue(value, false, null);
                prop.SetValue(value, true, null);
                return true;
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogError("[UISync] " + fieldName + " set threw: " + ex.Message);
                return false;
            }
        }

        // ---------------- diagnostics ----------------

        public static void LogClothesState(ChaControl cc, int kind, string label)
        {
            // Diagnostic only: it never throws, and every failure becomes a log line.
            try
            {
                var coord = cc != null ? cc.nowCoordinate : null;
                var parts = coord != null && coord.clothes != null ? coord.clothes.parts : null;
                // An unknown kind or missing parts produces a "parts unavailable" line instead of
                // an exception.
                if (parts == null || kind < 0 || kind >= parts.Length)
                {
                    KKMCPPlugin.Logger.LogInfo("[State] " + label + " kind=" + kind + " (parts unavailable)");
                    return;
                }
                var part = parts[kind];
                if (part == null || part.colorInfo == null)
                {
                    // If the part itself is null, id is logged as -1.
                    KKMCPPlugin.Logger.LogInfo("[State] " + label + " kind=" + kind + " id=" + (part != null ? part.id : -1) + " (no colorInfo)");
                    return;
                }
                var sb = new StringBuilder();
                sb.Append("[State] ").Append(label).Append(" kind=").Append(kind).Append(" id=").Append(part.id);
                for (int i = 0; i < part.colorInfo.Length; ++i)
                {
                    Color c = part.colorInfo[i].baseColor;
                    // Logs RGB with two decimals and leaves out alpha, e.g. "[State] before kind=0
                    // id=5 c0=[1.00,0.50,0.00]".
                    sb.Append(" c").Append(i).Append("=[").Append(c.r.ToString("F2")).Append(",").Append(c.g.ToString("F2")).Append(",").Append(c.b.ToString("F2")).Append("]");
                }
                KKMCPPlugin.Logger.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogError("[State] LogClothesState threw: " + ex.Message);
            }
        }

        /// <summary>
        /// The index is the clothes kind used by RefreshClothesKind and RefreshAllClothes. Nine
        /// entries cover kinds 0 to 8, with top at 0 and bottom at 1, so the order must not change.
        /// </summary>
        private static readonly string[] _updateCvsCosFieldNames = new string[]
        {
            "_updateCvsCosTop", "_updateCvsCosBot", "_updateCvsCosBra", "_updateCvsCosShorts",
            "_updateCvsCosGloves", "_updateCvsCosPanst", "_updateCvsCosSocks",
            "_updateCvsCosInnerShoes", "_updateCvsCosOuterShoes",
        };

        /// <summary>
        /// The index is the hair slot used by RefreshHairSlotUI, four entries for slots 0 to 3. The
        /// shared "_updateCvsHairEtc" field is raised separately.
        /// </summary>
        private static readonly string[] _hairSlotFieldNames = new string[]
        {
            "_updateCvsHairBack", "_updateCvsHairFront", "_updateCvsHairSide", "_updateCvsHairExtension",
        };
    }
}
