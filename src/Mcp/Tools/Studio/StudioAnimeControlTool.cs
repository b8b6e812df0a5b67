/*
 * Reads and optionally changes playback of one Studio character's current animation: its speed,
 * its forced looping and its position within the clip. Execute parses the optional fields into
 * nullable values on the calling thread. It then hands them to Run through
 * KKMCPPlugin.RunOnMainThreadSync. Run writes in a fixed order (speed, loop flag, seek) and then
 * reads all three values back, so the reply reflects the state after every write. A field that is
 * absent or JSON null leaves that property untouched.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_anime_control — read / drive playback on the character's currently
    /// loaded clip. Field-shape: all parameters optional; reads back the
    /// effective post-state in every response so a partial write doesn't
    /// require a follow-up read. Wraps three independent surfaces:
    ///
    ///   ObjectCtrlInfo.animeSpeed — playback speed multiplier. speed=0 pauses.
    ///
    ///   CharAnimeCtrl.isForceLoop — forced looping toggle.
    ///
    ///   OCIChar.charAnimeCtrl.animator.Play(stateFullPathHash, layer, time) —
    ///   seek to a normalized clip position.
    ///
    /// `play:false` is a convenience shorthand for speed=0 that remembers
    /// nothing — a matching `play:true` issues speed=1. Callers wanting other
    /// resume values pass `speed` explicitly.
    /// </summary>
    internal class StudioAnimeControlTool : ITool
    {
        public string Name
        {
            get { return "studio_anime_control"; }
        }

        public string Description
        {
            get { return "Read / drive playback on an OCIChar's currently-loaded anime clip. All write fields optional. play=false sets speed=0 (pause); play=true restores speed=1 (resume). speed sets OCIChar.animeSpeed directly (overrides play). normalizedTime 0..1 seeks the current Animator state without changing the clip. forceLoop toggles CharAnimeCtrl.isForceLoop. Always returns post-state (speed, normalizedTime, forceLoop, paused). Requires Studio mode."; }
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
                            ["description"] = "dicKey of the OCIChar target.",
                        },
                        ["play"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "true = resume (speed=1), false = pause (speed=0). Overridden by speed.",
                        },
                        ["speed"] = new JObject
                        {
                            ["type"] = "number",
                            ["description"] = "Playback speed multiplier (0=paused, 1=normal, negative reverses).",
                        },
                        ["normalizedTime"] = new JObject
                        {
                            ["type"] = "number",
                            ["minimum"] = 0.0,
                            ["maximum"] = 1.0,
                            ["description"] = "Seek into the current state, 0..1 normalized.",
                        },
                        ["forceLoop"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "Toggle CharAnimeCtrl.isForceLoop.",
                        },
                    },
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// Only objectId must be present. Each optional field becomes a nullable value that stays
        /// null when its key is missing or explicitly null, which is how Run tells "leave alone"
        /// apart from "set".
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_anime_control: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            bool? play = null;
            if (arguments["play"] != null && arguments["play"].Type != JTokenType.Null)
                play = arguments["play"].Value<bool>();
            float? speed = null;
            if (arguments["speed"] != null && arguments["speed"].Type != JTokenType.Null)
                speed = arguments["speed"].Value<float>();
            float? normalizedTime = null;
            if (arguments["normalizedTime"] != null && arguments["normalizedTime"].Type != JTokenType.Null)
                normalizedTime = arguments["normalizedTime"].Value<float>();
            bool? forceLoop = null;
            if (arguments["forceLoop"] != null && arguments["forceLoop"].Type != JTokenType.Null)
                forceLoop = arguments["forceLoop"].Value<bool>();

            // The lambda captures the values that were already parsed, so no JSON is read on the
            // main thread. The second argument here is 10000.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Run(objectId, play, speed, normalizedTime, forceLoop);
            }, 10000);
            // The post-state object is serialized without indentation into the text of a single
            // content item.
            JObject content = new JObject { ["type"] = "text", ["text"] = result.ToString(Newtonsoft.Json.Formatting.None) };
            return new JObject { ["content"] = new JArray { content } };
        }

        /// <summary>
        /// Errors are thrown rather than returned as an error object. If a seek fails because the
        /// animator is missing, the speed and loop writes made before it stay applied.
        /// </summary>
        private static JObject Run(int objectId, bool? play, float? speed, float? normalizedTime, bool? forceLoop)
        {
            global::Studio.OCIChar chara = CharaDetailReflection.FindCharacter(objectId, "studio_anime_control");
            global::Studio.CharAnimeCtrl anime = chara.charAnimeCtrl;
            // Without an anime controller there is nothing to read back, so the call fails before
            // any write is made.
            if (anime == null) throw new Exception("studio_anime_control: OCIChar.charAnimeCtrl is null (no anime loaded?).");

            // play flag → speed shorthand; explicit speed wins.
            if (play.HasValue && !speed.HasValue)
                chara.animeSpeed = play.Value ? 1.0f : 0.0f;
            // When both play and speed are given, the play branch above is skipped and speed is
            // written. For example, play:true with speed:0.5 gives animeSpeed 0.5, and play:false
            // alone gives 0.
            if (speed.HasValue)
                chara.animeSpeed = speed.Value;

            // The loop flag is written only when supplied; the read-back below reports it either
            // way.
            if (forceLoop.HasValue)
                anime.isForceLoop = forceLoop.Value;

            if (normalizedTime.HasValue)
            {
                // Seek: animator.Play replaces the current state at the given
                // normalized position on layer 0. Update() to commit the pose
                // before reading back normalizedTime — Animator.Play defers
                // pose application to the next Update tick.
                Animator animator = anime.animator;
                if (animator == null) throw new Exception("studio_anime_control: animator is null; cannot seek.");
                // Replays the state already on layer 0 by its full path hash, so the clip stays
                // the same and only the position moves. The value is clamped, so 1.4 seeks to 1.0
                // and -0.2 seeks to 0.
                animator.Play(animator.GetCurrentAnimatorStateInfo(0).fullPathHash, 0, Mathf.Clamp01(normalizedTime.Value));
                // A zero delta time commits the seek without advancing playback by a frame.
                animator.Update(0f);
            }

            // These values come from the live objects after all writes, not from the arguments, so
            // a call with no write fields is a pure read. normalizedTime is read from
            // CharAnimeCtrl, not from the animator that was seeked above.
            float effSpeed = chara.animeSpeed;
            float effNorm  = anime.normalizedTime;
            bool  effLoop  = anime.isForceLoop;
            return new JObject
            {
                ["ok"]             = true,
                ["objectId"]       = objectId,
                ["speed"]          = effSpeed,
                ["paused"]         = effSpeed == 0f,
                ["normalizedTime"] = effNorm,
                ["forceLoop"]      = effLoop,
            };
        }
    }
}
