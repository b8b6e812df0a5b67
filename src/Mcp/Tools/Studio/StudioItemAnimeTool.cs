/*
 * Handles the studio_item_anime tool request by controlling the playback of a Studio item that has
 * its own animation. It can set the speed, restart, seek to a normalized time, and read back the
 * resulting state. Execute parses the optional arguments and runs Run through
 * KKMCPPlugin.RunOnMainThreadSync. Unlike the other write tools, it accepts a call with no write
 * fields and then only reports state. Run checks that the id names an OCIItem with isAnime set. It
 * applies speed, then restart, then seek, in that order, and returns speed, paused flag and
 * wrapped time as compact JSON text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using System;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_item_anime — drive playback on the Animator that ships on
    /// built-in Studio items (flags, cloth, etc). Only items whose
    /// OCIItem.isAnime is true are accepted. Three surfaces are touched:
    ///   - ObjectCtrlInfo.animeSpeed                (0 = pause, 1 = play)
    ///   - Animator.Play(fullPathHash, 0, t01)      (seek into current state)
    ///   - OCIItem.RestartAnime                     (rewind to t=0)
    /// All write fields optional.
    /// </summary>
    internal class StudioItemAnimeTool : ITool
    {
        public string Name { get { return "studio_item_anime"; } }
        public string Description { get { return "Drive playback on a Studio item's built-in Animator (flags, cloth, etc — only items where OCIItem.isAnime is true). All write fields optional. play=false sets speed=0 (pause); play=true restores speed=1. speed sets OCIItem.animeSpeed directly. normalizedTime 0..1 seeks the current Animator state. restart=true calls OCIItem.RestartAnime(). Always returns post-state. Requires Studio mode."; } }

        /// <summary>
        /// Only normalizedTime has bounds in the schema. Run also clamps it, while speed stays
        /// unbounded and may be negative.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject();
                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIItem target.",
                };
                props["play"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true = resume (speed=1), false = pause (speed=0). Overridden by speed.",
                };
                props["speed"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Playback speed multiplier (0=paused, 1=normal, negative reverses).",
                };
                props["normalizedTime"] = new JObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0.0,
                    ["maximum"] = 1.0,
                    ["description"] = "Seek into the current state, 0..1 normalized.",
                };
                props["restart"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Call OCIItem.RestartAnime() to rewind to t=0.",
                };
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = new JArray { "objectId" },
                };
            }
        }

        /// <summary>
        /// Unlike objectId, the other fields are optional and are never checked for presence as a
        /// group. A call with only objectId still returns the current state.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_item_anime: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            bool? play = (arguments["play"] != null && arguments["play"].Type != JTokenType.Null)
                ? arguments["play"].Value<bool>() : (bool?)null;
            float? speed = (arguments["speed"] != null && arguments["speed"].Type != JTokenType.Null)
                ? arguments["speed"].Value<float>() : (float?)null;
            float? normalizedTime = (arguments["normalizedTime"] != null && arguments["normalizedTime"].Type != JTokenType.Null)
                ? arguments["normalizedTime"].Value<float>() : (float?)null;
            // restart defaults to false rather than null, because it is acted on only when it is
            // true.
            bool restart = false;
            if (arguments["restart"] != null && arguments["restart"].Type != JTokenType.Null)
                restart = arguments["restart"].Value<bool>();

            // This call passes 10000 as the second argument, while the other tools here pass 5000.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(
                () => Run(objectId, play, speed, normalizedTime, restart), 10000);

            JObject text = new JObject();
            text["type"] = "text";
            text["text"] = payload.ToString(Formatting.None);
            JArray content = new JArray();
            content.Add(text);
            return new JObject { ["content"] = content };
        }

        private static JObject Run(int objectId, bool? play, float? speed, float? normalizedTime, bool restart)
        {
            global::Studio.Studio studio = global::Studio.Studio.Instance;
            // Run resolves the id directly from dicObjectCtrl. It throws separately for a missing
            // id, a non-item object, and an item without animation, and it changes nothing in any
            // of these cases.
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("studio_item_anime: Studio is not active.");
            ObjectCtrlInfo info;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception("studio_item_anime: objectId " + objectId + " not found.");
            OCIItem oci = info as OCIItem;
            if (oci == null)
                throw new Exception("studio_item_anime: objectId " + objectId + " is not an OCIItem.");
            if (!oci.isAnime)
                throw new Exception("studio_item_anime: objectId " + objectId + " has no built-in animator (isAnime=false).");

            // play only matters when speed is absent. For example, play=false with speed=0.5
            // leaves animeSpeed at 0.5.
            if (play.HasValue && !speed.HasValue)
                oci.animeSpeed = play.Value ? 1f : 0f;
            if (speed.HasValue)
                oci.animeSpeed = speed.Value;

            // Restart runs before the seek, so a call that has both ends at the requested
            // normalizedTime, not at 0.
            if (restart)
                oci.RestartAnime();

            float posNorm = 0f;
            if (normalizedTime.HasValue)
            {
                // Seek the current state to the normalized time, then read it back.
                Animator animator = oci.animator;
                if (animator != null)
                {
                    AnimatorStateInfo info0 = animator.GetCurrentAnimatorStateInfo(0);
                    // Plays the same state again from layer 0 at the clamped time. For example,
                    // 1.4 becomes 1 and -0.2 becomes 0.
                    animator.Play(info0.fullPathHash, 0, Mathf.Clamp01(normalizedTime.Value));
                    // Under Unity's Animator rules, Play takes effect on the next evaluation.
                    // Update(0) applies it at once without advancing time, so the read-back below
                    // sees the new position.
                    animator.Update(0f);
                }
            }
            // Read-back: post normalizedTime in current state.
            Animator post = oci.animator;
            // If the item has no Animator, posNorm stays 0, and the seek above is skipped without
            // a message.
            if (post != null)
            {
                AnimatorStateInfo info1 = post.GetCurrentAnimatorStateInfo(0);
                // normalizedTime can exceed 1 for looping states; wrap it for the caller.
                float cyc = info1.normalizedTime;
                // Keeps only the fractional part. 2.3 becomes 0.3, an exact 1.0 becomes 0, and
                // -0.25 becomes 0.75.
                posNorm = cyc - Mathf.Floor(cyc);
            }

            float postSpeed = oci.animeSpeed;
            JObject result = new JObject();
            result["ok"] = true;
            result["objectId"] = objectId;
            result["isAnime"] = true;
            result["speed"] = postSpeed;
            // paused is true only for an exact 0. A negative speed counts as playing.
            result["paused"] = postSpeed == 0f;
            result["normalizedTime"] = posNorm;
            return result;
        }
    }
}
