/*
 * Reports the ABMX state of one Studio character: whether ABMX is available, whether the character
 * has a bone controller, and every modifier that has current data. Execute validates objectId,
 * runs Run on the main thread through RunOnMainThreadSync, and returns the result as compact JSON
 * inside a single text content item. BuildModifierObject and ToArr turn one modifier's data into a
 * fixed JSON shape; BuildModifierObject is internal so that the get tool produces identical
 * entries.
 */
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.ABMX.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.ABMX
{
    /// <summary>
    /// Inspect ABMX state for a single OCIChar — the list of currently-modified bones with their
    /// scale / length / position / rotation deltas. Reports whether a controller is attached.
    /// </summary>
    internal class StudioAbmxStateTool : ITool
    {
        public StudioAbmxStateTool()
        {
            // The availability check runs in the constructor, so an instance only exists once that
            // check has not thrown.
            AbmxReflection.EnsureAvailableOrThrow("studio_abmx_state");
        }

        public string Name { get { return "studio_abmx_state"; } }

        public string Description
        {
            get
            {
                return "Inspect ABMX state for one OCIChar. Returns abmxAvailable plus, if the chara has a BoneController, the list of active modifiers with their scale / length / position / rotation deltas. Use the returned bone names as inputs to studio_abmx_get / studio_abmx_set / studio_abmx_reset. Requires Studio mode and ABMX mod.";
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
                            ["description"] = "dicKey of the OCIChar target."
                        }
                    },
                    ["required"] = new JArray { "objectId" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // An absent objectId and a JSON null are both rejected before any work is queued on
            // the main thread.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new System.Exception("studio_abmx_state: objectId required.");
            int objectId = arguments["objectId"].Value<int>();

            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => Run(objectId), 5000);

            var contentText = new JObject
            {
                ["type"] = "text",
                ["text"] = result.ToString(Formatting.None)
            };

            return new JObject
            {
                ["content"] = new JArray { contentText }
            };
        }

        private static JObject Run(int objectId)
        {
            OCIChar ociChar = AbmxReflection.FindCharacter(objectId, "studio_abmx_state");

            JObject result = new JObject();
            result["objectId"] = objectId;
            result["abmxAvailable"] = AbmxReflection.Available;

            Component controller = AbmxReflection.GetBoneController(ociChar);
            // With no controller, boneModifiers is still written below as an empty array, so
            // callers can always read both keys.
            result["controllerAttached"] = controller != null;

            JArray modifiers = new JArray();
            if (controller != null)
            {
                IList list = AbmxReflection.GetModifiers(controller);
                if (list != null)
                {
                    foreach (object m in list)
                    {
                        object data = AbmxReflection.GetCurrentModifierData(m);
                        // Modifiers whose current data is null are left out entirely rather than
                        // reported with default values.
                        if (data == null) continue;
                        modifiers.Add(BuildModifierObject(AbmxReflection.GetBoneName(m), data));
                    }
                }
            }
            result["boneModifiers"] = modifiers;
            return result;
        }

        /// <summary>
        /// Each vector falls back to a neutral value when GetVector3 yields null: scale and length
        /// become (1,1,1), position and rotation become (0,0,0). A null bone name becomes
        /// "unknown", so a bare entry reads
        /// {"boneName":"unknown","scaleModifier":[1,1,1],"lengthModifier":[1,1,1],"positionModifier":[0,0,0],"rotationModifier":[0,0,0]}.
        /// </summary>
        internal static JObject BuildModifierObject(string boneName, object data)
        {
            JObject o = new JObject { ["boneName"] = boneName ?? "unknown" };
            o["scaleModifier"] = ToArr(AbmxReflection.GetVector3(data, "ScaleModifier") ?? Vector3.one);
            o["lengthModifier"] = ToArr(AbmxReflection.GetVector3(data, "LengthModifier") ?? Vector3.one);
            o["positionModifier"] = ToArr(AbmxReflection.GetVector3(data, "PositionModifier") ?? Vector3.zero);
            o["rotationModifier"] = ToArr(AbmxReflection.GetVector3(data, "RotationModifier") ?? Vector3.zero);
            return o;
        }

        /// <summary>
        /// Components are written in x, y, z order, so the vector (0.5, 1, 2) becomes [0.5,1,2].
        /// </summary>
        private static JArray ToArr(Vector3 v)
        {
            JArray a = new JArray();
            a.Add(v.x); a.Add(v.y); a.Add(v.z);
            return a;
        }
    }
}
