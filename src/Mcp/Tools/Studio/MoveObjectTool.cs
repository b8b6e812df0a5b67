/*
 * Implements move_object. Execute reads and validates objectId and up to three optional [x,y,z]
 * arrays. ApplyTransform then runs through KKMCPPlugin.RunOnMainThreadSync, finds the object by
 * dicKey and writes each supplied channel to its objectInfo.changeAmount, leaving omitted channels
 * unwritten. The reply reports all three channels as read back from changeAmount, so callers see
 * the full resulting transform and not just the values they sent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    internal class MoveObjectTool : ITool
    {
        public string Name => "move_object";

        public string Description =>
            "Update the transform (position, rotation, scale) of a Studio object by dicKey. " +
            "At least one of position/rotation/scale must be provided; omitted channels are left unchanged. " +
            "All values are absolute, not relative. Rotation is Euler degrees [x,y,z].";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the object to update."
                },
                ["position"] = Float3Schema("Absolute position [x,y,z]. Omit to leave position unchanged."),
                ["rotation"] = Float3Schema("Absolute rotation as Euler degrees [x,y,z]. Omit to leave rotation unchanged."),
                ["scale"] = Float3Schema("Absolute scale [x,y,z]. Omit to leave scale unchanged.")
            },
            ["required"] = new JArray { "objectId" }
        };

        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("move_object: 'objectId' is required.");
            }

            int id = arguments["objectId"].Value<int>();
            if (id < 0)
            {
                throw new Exception("move_object: 'objectId' must be >= 0.");
            }

            // Each channel is read on its own, and a present but malformed channel throws even if
            // the others are valid.
            float[] pos = ReadFloat3(arguments, "position");
            float[] rot = ReadFloat3(arguments, "rotation");
            float[] scl = ReadFloat3(arguments, "scale");

            // A call with none of the three channels would change nothing, so it is rejected
            // before the main-thread runner is invoked.
            if (pos == null && rot == null && scl == null)
            {
                throw new Exception("move_object: provide at least one of 'position', 'rotation', 'scale'.");
            }

            // Rotation is checked before the callback runs, so bad input fails before any channel
            // is written. RotationHelper supplies the error text.
            if (rot != null && !RotationHelper.ValidateRotationInput(rot, out string rotError))
            {
                throw new Exception("move_object: invalid rotation - " + rotError);
            }

            TransformSnapshot snapshot = KKMCPPlugin.RunOnMainThreadSync(() => ApplyTransform(id, pos, rot, scl), 5000);

            JObject payload = new JObject
            {
                ["objectId"] = id,
                ["position"] = new JArray { snapshot.pos.x, snapshot.pos.y, snapshot.pos.z },
                ["rotation"] = new JArray { snapshot.rot.x, snapshot.rot.y, snapshot.rot.z },
                ["scale"] = new JArray { snapshot.scale.x, snapshot.scale.y, snapshot.scale.z }
            };

            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = payload.ToString(Formatting.None)
                    }
                }
            };
        }

        private struct TransformSnapshot
        {
            public Vector3 pos;
            public Vector3 rot;
            public Vector3 scale;
        }

        private static TransformSnapshot ApplyTransform(int id, float[] pos, float[] rot, float[] scl)
        {
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active (move_object is only available in Studio mode).");
            }

            global::Studio.ObjectCtrlInfo objectCtrlInfo = Singleton<global::Studio.Studio>.Instance.dicInfo.Values
                .FirstOrDefault(info => info.objectInfo.dicKey == id);

            if (objectCtrlInfo == null)
            {
                throw new Exception($"Object with id {id} not found.");
            }

            // Writes go through changeAmount, the same object add_item notifies with OnChange,
            // rather than through a Unity Transform directly.
            global::Studio.ChangeAmount changeAmount = objectCtrlInfo.objectInfo.changeAmount;

            if (pos != null)
            {
                changeAmount.pos = new Vector3(pos[0], pos[1], pos[2]);
            }
            if (rot != null)
            {
                // Rotation is stored after NormalizeEuler, so the value reported back can differ
                // from the one sent.
                changeAmount.rot = RotationHelper.NormalizeEuler(new Vector3(rot[0], rot[1], rot[2]));
            }
            if (scl != null)
            {
                changeAmount.scale = new Vector3(scl[0], scl[1], scl[2]);
            }

            // The snapshot is read after all writes, so untouched channels report their current
            // values.
            return new TransformSnapshot
            {
                pos = changeAmount.pos,
                rot = changeAmount.rot,
                scale = changeAmount.scale
            };
        }

        /// <summary>
        /// Builds the schema shared by all three channels for a numeric array of exactly three
        /// items.
        /// </summary>
        private static JObject Float3Schema(string description)
        {
            return new JObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 3,
                ["items"] = new JObject { ["type"] = "number" },
                ["description"] = description
            };
        }

        /// <summary>
        /// Returns null for absent or JSON-null keys, and throws for non-arrays or arrays shorter
        /// than three. Elements beyond the third are not read, so [1,2,3,4] yields {1,2,3}. Each
        /// element goes through Value&lt;float&gt;, which throws on values that cannot be
        /// converted.
        /// </summary>
        private static float[] ReadFloat3(JObject args, string key)
        {
            JToken token = args[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            JArray arr = token as JArray;
            if (arr == null || arr.Count < 3)
            {
                throw new Exception($"move_object: '{key}' must be a [x,y,z] array of numbers.");
            }
            return new[]
            {
                arr[0].Value<float>(),
                arr[1].Value<float>(),
                arr[2].Value<float>()
            };
        }
    }
}
