/*
 * Applies an animation clip from Studio's catalog to one character, and defines the helpers that
 * wrap tool results. Execute reads the object key, the group/category/no triple and an optional
 * normalizedTime, then runs Apply on the main thread. Apply looks up the key in the Studio's
 * dicObjectCtrl, requires the entry to be an OCIChar, calls LoadAnime, and returns a message that
 * SuccessResult wraps. MakerContextLike builds the result shape: a 'content' array holding one
 * text item whose text is a compact JSON payload.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Apply a pose/animation clip to a Studio character via
    /// OCIChar.LoadAnime(group, category, no, normalizedTime). The (group,
    /// category, no) triple comes from Studio's Anime catalog. normalizedTime
    /// defaults to 0 (start of clip).
    /// </summary>
    internal class StudioSetAnimeTool : ITool
    {
        public string Name { get { return "studio_set_anime"; } }
        public string Description
        {
            get
            {
                return "Apply a pose/animation to a Studio character. objectId must refer to an " +
                       "OCIChar. (group, category, no) is the Studio Anime catalog triple. " +
                       "normalizedTime 0..1 seeks into the clip (default 0). Requires Studio mode.";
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
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of the OCIChar target (as returned by tree / studio_load_chara)."
                        },
                        ["group"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0
                        },
                        ["category"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0
                        },
                        ["no"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0
                        },
                        ["normalizedTime"] = new JObject
                        {
                            ["type"] = "number",
                            ["minimum"] = 0.0,
                            ["maximum"] = 1.0,
                            ["description"] = "Normalized time 0..1 within the clip. Default 0."
                        }
                    },
                    ["required"] = new JArray { "objectId", "group", "category", "no" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_set_anime: arguments required.");
            }
            int objectId = arguments["objectId"].Value<int>();
            int group = arguments["group"].Value<int>();
            int category = arguments["category"].Value<int>();
            int no = arguments["no"].Value<int>();
            // 0 means the start of the clip; only a present, non-null value replaces it.
            float normalizedTime = 0f;
            if (arguments["normalizedTime"] != null && arguments["normalizedTime"].Type != JTokenType.Null)
            {
                normalizedTime = arguments["normalizedTime"].Value<float>();
            }

            // Apply gets a 30000 budget, and the message it returns becomes the message field of
            // the ok result.
            string msg = KKMCPPlugin.RunOnMainThreadSync(
                delegate { return Apply(objectId, group, category, no, normalizedTime); }, 30000);
            return MakerContextLike.SuccessResult(msg);
        }

        private static string Apply(int objectId, int group, int category, int no, float normalizedTime)
        {
            // A null dictionary is treated the same as having no Studio, because the lookup below
            // depends on it.
            if (Singleton<global::Studio.Studio>.Instance == null || Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
            {
                throw new Exception("Studio is not active.");
            }
            global::Studio.ObjectCtrlInfo info;
            // The TryGetValue check separates an unknown key from a key of the wrong kind, which
            // gets its own message below.
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
            {
                throw new Exception("studio_set_anime: objectId " + objectId + " not found.");
            }
            // Values in the dictionary are typed as ObjectCtrlInfo, so a character has to be
            // confirmed with a cast, and the error names the actual type.
            OCIChar oci = info as OCIChar;
            if (oci == null)
            {
                throw new Exception("studio_set_anime: objectId " + objectId + " is not an OCIChar (type=" + info.GetType().Name + ").");
            }
            oci.LoadAnime(group, category, no, normalizedTime);
            // The time is appended only when it is above zero. For example, objectId 5, group 0,
            // category 1, no 2 and t 0.5 give 'Anime loaded: objectId=5 group=0 category=1 no=2
            // t=0.5.', while at t 0 the ' t=' part is left out.
            return "Anime loaded: objectId=" + objectId + " group=" + group + " category=" + category + " no=" + no + (normalizedTime > 0f ? " t=" + normalizedTime : "") + ".";
        }
    }

    /// <summary>
    /// Builds the {ok, message} and {objectId, note} result payloads used by
    /// the studio.* tools.
    /// </summary>
    internal static class MakerContextLike
    {
        /// <summary>
        /// The payload is serialized into the text item as a compact string rather than nested as
        /// JSON; for example, the message 'done' gives the text {"ok":true,"message":"done"}.
        /// </summary>
        public static JObject SuccessResult(string message)
        {
            JObject payload = new JObject();
            payload["ok"] = true;
            payload["message"] = message;
            JObject textContent = new JObject();
            textContent["type"] = "text";
            textContent["text"] = payload.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(textContent);
            JObject result = new JObject();
            result["content"] = content;
            return result;
        }

        /// <summary>
        /// The note is added only when extra is non-empty, so IdResult(7) gives the text
        /// {"objectId":7} and IdResult(7, "folder") gives {"objectId":7,"note":"folder"}.
        /// </summary>
        public static JObject IdResult(int objectId, string extra = null)
        {
            JObject payload = new JObject();
            payload["objectId"] = objectId;
            if (!string.IsNullOrEmpty(extra))
            {
                payload["note"] = extra;
            }
            JObject textContent = new JObject();
            textContent["type"] = "text";
            textContent["text"] = payload.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(textContent);
            JObject result = new JObject();
            result["content"] = content;
            return result;
        }
    }
}
