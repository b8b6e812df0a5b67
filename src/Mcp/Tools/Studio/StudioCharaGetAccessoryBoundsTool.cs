/*
 * Reports the axis-aligned bounding box of whatever is attached to one accessory slot of a Studio
 * character, in world space or relative to the accessory's parent transform. Execute validates the
 * arguments, runs Run on the main thread through RunOnMainThreadSync, and wraps the returned JSON
 * as a single text content entry. Run resolves the character and first uses the current
 * coordinate's parts data to rule out empty slots. It then unions the world bounds of the enabled,
 * active renderers under the slot's GameObject and, for local space, re-boxes that result in the
 * parent's coordinates. Empty builds the ok:false payload and Vec3 serialises vectors.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Accessory AABB helper. Computes the bounding box of the mesh currently
    /// on a given accessory slot, optionally in the accessory's parent local space.
    ///
    /// Companion to:
    ///   - studio_chara_set_accessory  (write path)
    /// </summary>
    internal class StudioCharaGetAccessoryBoundsTool : ITool
    {
        // ChaListDefine.CategoryNo.ao_none. Used to detect empty slots.
        private const int EmptySlotType = 120;

        public string Name { get { return "studio_chara_get_accessory_bounds"; } }

        public string Description
        {
            get
            {
                return "Get the world (or parent-bone-local) AABB of the mesh on an OCIChar accessory slot. " +
                       "Encapsulates all Renderer.bounds (incl. SkinnedMeshRenderer post-skin bounds, so it reflects the current pose). " +
                       "Returns {min, max, center, extents, volumeEstimate, rendererCount}. Empty slots return {ok:false}. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                var props = new JObject();
                props["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCIChar target."
                };
                // The maximum of 19 is only advertised to clients; Run checks the slot against the
                // real length of the parts and objAccessory arrays.
                props["slot"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 19,
                    ["description"] = "Accessory slot index 0..19."
                };
                props["space"] = new JObject
                {
                    ["type"] = "string",
                    ["enum"] = new JArray { "world", "local" },
                    ["description"] = "Coordinate space for the AABB (default world). local = relative to the accessory's parent bone."
                };
                var schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = props;
                var required = new JArray();
                required.Add("objectId"); required.Add("slot");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A key that is absent and a key set to JSON null are both treated as missing; a
            // non-numeric value instead fails in the Value<int> conversion below.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_get_accessory_bounds: objectId required.");
            if (arguments["slot"] == null || arguments["slot"].Type == JTokenType.Null)
                throw new Exception("studio_chara_get_accessory_bounds: slot required.");

            int objectId = arguments["objectId"].Value<int>();
            int slot = arguments["slot"].Value<int>();
            string space = "world";
            // The value is lowercased, so "World" or "LOCAL" are accepted, while an explicit null
            // keeps the default of world.
            if (arguments["space"] != null && arguments["space"].Type != JTokenType.Null)
                space = (arguments["space"].Value<string>() ?? "world").ToLowerInvariant();
            if (space != "world" && space != "local")
                throw new Exception("studio_chara_get_accessory_bounds: space must be \"world\" or \"local\".");

            // Run reads Unity objects, so it is marshalled to the main thread, and this call waits
            // for its payload before wrapping it.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync<JObject>(
                () => Run(objectId, slot, space), 5000);

            var result = new JObject();
            result["type"] = "text";
            // The payload is serialised compactly as text, and ok:false results come through the
            // same path, so callers must parse the text to tell success from an empty slot.
            result["text"] = payload.ToString(Formatting.None);
            var content = new JArray();
            content.Add(result);
            var resultObj = new JObject();
            resultObj["content"] = content;
            return resultObj;
        }

        private static JObject Run(int objectId, int slot, string space)
        {
            // Resolves objectId to the Studio character and takes its ChaControl, which holds both
            // the coordinate data and the live accessory objects.
            ChaControl chaCtrl = CharaDetailReflection.FindCharacter(
                objectId, "studio_chara_get_accessory_bounds").charInfo;
            if (chaCtrl == null)
                throw new Exception("studio_chara_get_accessory_bounds: OCIChar.charInfo is null.");

            // Empty-slot check via accessory data (mirrors studio_chara_set_accessory's parts access).
            ChaFileCoordinate coord = chaCtrl.nowCoordinate;
            // If the coordinate or its accessory data is missing, the empty-slot check is skipped
            // and the method goes on with objAccessory alone.
            if (coord != null && coord.accessory != null && coord.accessory.parts != null)
            {
                if (slot < 0 || slot >= coord.accessory.parts.Length)
                    throw new Exception("studio_chara_get_accessory_bounds: slot " + slot +
                        " out of range (0.." + (coord.accessory.parts.Length - 1) + ").");
                var part = coord.accessory.parts[slot];
                // A part typed as EmptySlotType returns ok:false instead of throwing, even if a
                // GameObject is still present in objAccessory.
                if (part == null || part.type == EmptySlotType)
                    return Empty(objectId, slot, "empty slot");
            }

            GameObject[] objAcc = chaCtrl.objAccessory;
            if (objAcc == null || slot < 0 || slot >= objAcc.Length)
                throw new Exception("studio_chara_get_accessory_bounds: objAccessory slot " + slot + " unavailable.");

            GameObject accGo = objAcc[slot];
            if (accGo == null) return Empty(objectId, slot, "empty slot");

            // Inactive children are collected here too, then filtered out in the loop so that they
            // add nothing to the box.
            Renderer[] renderers = accGo.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return Empty(objectId, slot, "no renderers");

            // Encapsulate all renderer world-bounds.
            bool hasBounds = false;
            Bounds combined = new Bounds();
            int rendererCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Only enabled renderers on active objects count, so rendererCount can be smaller
                // than renderers.Length.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                rendererCount++;
                // The first renderer seeds the union because a default Bounds is a zero-size box
                // at the origin, and encapsulating into it would stretch the result to include the
                // origin.
                if (!hasBounds) { combined = r.bounds; hasBounds = true; }
                else combined.Encapsulate(r.bounds);
            }
            // When every renderer was skipped, the result is the same "no renderers" reply as for
            // a slot with none at all.
            if (!hasBounds) return Empty(objectId, slot, "no renderers");

            Vector3 outMin, outMax;
            if (space == "local")
            {
                Transform parent = accGo.transform.parent;
                // With no parent, the world values are returned unchanged, while the reply still
                // reports space as "local".
                if (parent == null)
                {
                    outMin = combined.min;
                    outMax = combined.max;
                }
                else
                {
                    // Transform all 8 corners of the world AABB into parent local space,
                    // then encapsulate. This gives a tighter AABB than just transforming
                    // min/max once (rotation breaks the simple min/max swap).
                    Vector3 wc = combined.center;
                    Vector3 we = combined.extents;
                    Bounds local = new Bounds();
                    bool any = false;
                    for (int dx = -1; dx <= 1; dx += 2)
                    for (int dy = -1; dy <= 1; dy += 2)
                    for (int dz = -1; dz <= 1; dz += 2)
                    {
                        // dx, dy and dz each take -1 and +1, giving the 8 corners; for example,
                        // center (0,1,0) with extents (1,1,1) gives corners with x from -1 to 1
                        // and y from 0 to 2.
                        Vector3 world = wc + new Vector3(we.x * dx, we.y * dy, we.z * dz);
                        // InverseTransformPoint undoes the parent's position, rotation and scale,
                        // so local sizes are in the parent's scaled units and the re-boxed result
                        // can be larger than the mesh under rotation.
                        Vector3 lp = parent.InverseTransformPoint(world);
                        // The first corner seeds a zero-size box for the same reason as the world
                        // union, so that the origin does not leak into the result.
                        if (!any) { local = new Bounds(lp, Vector3.zero); any = true; }
                        else local.Encapsulate(lp);
                    }
                    outMin = local.min;
                    outMax = local.max;
                }
            }
            else
            {
                outMin = combined.min;
                outMax = combined.max;
            }

            // Center and extents are rebuilt from the chosen min and max so they match the
            // requested space; for example, min (0,0,0) and max (2,1,0.5) give center
            // (1,0.5,0.25), extents (1,0.5,0.25) and a volume of 2*1*0.5 = 1.
            Vector3 center = (outMin + outMax) * 0.5f;
            Vector3 extents = (outMax - outMin) * 0.5f;
            // Cheap volume proxy — the product of the AABB edge lengths.
            float volume = (outMax.x - outMin.x) * (outMax.y - outMin.y) * (outMax.z - outMin.z);

            // The success shape echoes the inputs along with the box, so the reply can be matched
            // to its request.
            return new JObject
            {
                ["ok"] = true,
                ["objectId"] = objectId,
                ["slot"] = slot,
                ["space"] = space,
                ["min"] = Vec3(outMin),
                ["max"] = Vec3(outMax),
                ["center"] = Vec3(center),
                ["extents"] = Vec3(extents),
                ["volumeEstimate"] = volume,
                ["rendererCount"] = rendererCount
            };
        }

        /// <summary>
        /// Shared failure reply for an empty part, a null slot object and a slot with no usable
        /// renderers; message carries the reason.
        /// </summary>
        private static JObject Empty(int objectId, int slot, string message)
        {
            return new JObject
            {
                ["ok"] = false,
                ["objectId"] = objectId,
                ["slot"] = slot,
                ["message"] = message
            };
        }

        /// <summary>
        /// Emits vectors as plain [x,y,z] arrays, the same layout that studio_chara_set_accessory
        /// accepts for pos, rot and scale.
        /// </summary>
        private static JArray Vec3(Vector3 v)
        {
            JArray a = new JArray();
            a.Add(v.x); a.Add(v.y); a.Add(v.z);
            return a;
        }
    }
}
