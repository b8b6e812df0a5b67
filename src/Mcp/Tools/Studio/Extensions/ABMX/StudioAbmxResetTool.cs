/*
 * Exposes a tool that resets the bone modifiers of a Studio character, either for one named bone
 * or for every modifier on the character. Execute checks the JSON arguments on the calling thread
 * and then runs Apply on the game's main thread. Apply resolves the character and its controller
 * through AbmxReflection, calls Reset on each target modifier, and then asks the controller to
 * refresh its baseline and re-apply in the same call.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.ABMX.Internal;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.ABMX
{
    /// <summary>
    /// Reset ABMX modifiers on an OCIChar.
    /// Pass boneName to reset a single bone, or resetAll=true to reset every ABMX
    /// modifier under that chara. Reset returns the modifier to identity transforms
    /// rather than removing it.
    /// </summary>
    internal class StudioAbmxResetTool : ITool
    {
        /// <summary>
        /// Construction throws when the mod is not loaded, and it also starts the one-time type
        /// scan that the reflection helpers rely on.
        /// </summary>
        public StudioAbmxResetTool()
        {
            AbmxReflection.EnsureAvailableOrThrow(Name);
        }

        public string Name => "studio_abmx_reset";

        public string Description =>
            "Reset ABMX modifiers on an OCIChar. Pass either boneName for a single bone, or " +
            "resetAll=true to reset every active modifier. Reset returns each modifier's data " +
            "to identity (no removal). Requires Studio mode and ABMX mod.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target."
                },
                ["boneName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Reset only this bone's modifier (case-insensitive)."
                },
                ["resetAll"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "If true, reset every modifier on this chara."
                }
            },
            ["required"] = new JArray("objectId")
        };

        public JObject Execute(JObject arguments)
        {
            // objectId is required; a missing or JSON null value is rejected before any
            // main-thread work starts.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_abmx_reset: objectId required.");
            }

            int objectId = arguments["objectId"].Value<int>();
            // An absent or null resetAll counts as false. When it is true, boneName is ignored
            // even if it is also given.
            bool resetAll = arguments["resetAll"] != null && arguments["resetAll"].Type != JTokenType.Null && arguments["resetAll"].Value<bool>();
            string boneName = arguments["boneName"] != null && arguments["boneName"].Type != JTokenType.Null
                ? arguments["boneName"].Value<string>()
                : null;

            if (!resetAll && string.IsNullOrEmpty(boneName))
            {
                throw new Exception("studio_abmx_reset: provide either boneName or resetAll=true.");
            }

            // Apply runs synchronously on the main thread with a 10000 timeout argument, and its
            // returned message is wrapped as the success result.
            return MakerContextLike.SuccessResult(KKMCPPlugin.RunOnMainThreadSync(() => Apply(objectId, boneName, resetAll), 10000));
        }

        private static string Apply(int objectId, string boneName, bool resetAll)
        {
            OCIChar ociChar = AbmxReflection.FindCharacter(objectId, "studio_abmx_reset");
            Component controller = AbmxReflection.GetBoneController(ociChar);
            if (controller == null)
            {
                throw new Exception($"studio_abmx_reset: ABMX BoneController not found on objectId={objectId}.");
            }

            if (resetAll)
            {
                IList mods = AbmxReflection.GetModifiers(controller);
                int n = 0;
                if (mods != null)
                {
                    // The count includes every modifier in the list, whether or not its Reset call
                    // did anything, because TryInvoke reports nothing back.
                    foreach (object m in mods)
                    {
                        AbmxReflection.TryInvoke(m, "Reset");
                        n++;
                    }
                }
                // The refresh runs even when the modifier list could not be read, and in that case
                // the message reports 0 bones.
                AbmxReflection.TryInvoke(controller, "NeedsBaselineUpdate");
                AbmxReflection.TryInvoke(controller, "LateUpdate");
                return $"ABMX reset all modifiers on objectId={objectId} ({n} bones).";
            }

            // Matching ignores case and takes the first hit. No modifier is created here, so a
            // bone without one is an error.
            object target = AbmxReflection.FindModifier(controller, boneName);
            if (target == null)
            {
                throw new Exception($"studio_abmx_reset: no ABMX modifier found for bone '{boneName}'.");
            }

            AbmxReflection.TryInvoke(target, "Reset");
            AbmxReflection.TryInvoke(controller, "NeedsBaselineUpdate");
            AbmxReflection.TryInvoke(controller, "LateUpdate");
            return $"ABMX modifier reset for bone '{boneName}' on objectId={objectId}.";
        }
    }
}
