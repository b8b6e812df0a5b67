/*
 * Replaces the mesh of an accessory already sitting in a slot of the active Maker character with
 * meshes read from an .obj file on disk, using KK_ObjImport through ObjImportReflection. Execute
 * validates the arguments and fills in defaults, then runs Apply through
 * KKMCPPlugin.RunOnMainThreadSync. Apply checks the mod, the file, the character and the slot's
 * accessory component before importing, so nothing is parsed when the slot is empty. It then
 * renames the meshes, scales or mirrors them with MeshTransform, hands them to RemeshObject for
 * the current coordinate, and refreshes the slot. Each failure throws with a message naming the
 * tool.
 */
using System;
using System.IO;
using KKMCP.Mcp;
using KKMCP.Mcp.Tools.Maker.Extensions.ObjImport.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.ObjImport
{
    /// <summary>
    /// Replaces the mesh of an existing accessory slot with a custom .obj file, via KK_ObjImport.
    /// Drives ObjImportReflection.RemeshObject directly with the meshes built by ImportObjMeshes — no dialog.
    /// Optionally scales and/or mirrors the vertices after import via MeshTransform.
    /// </summary>
    internal class MakerImportObjTool : ITool
    {
        /// <summary>
        /// Probing here makes construction throw when ObjImport.remeshObject or
        /// ObjImporterAdvanced.ImportFile(string,bool) cannot be found. An instance therefore
        /// exists only if the mod was found at that point.
        /// </summary>
        public MakerImportObjTool()
        {
            ObjImportReflection.EnsureAvailableOrThrow("maker_import_obj");
        }

        public string Name { get { return "maker_import_obj"; } }

        public string Description
        {
            get
            {
                return "Load a custom .obj mesh onto an existing accessory slot of the active Maker character via KK_ObjImport, with no in-game dialog. " +
                    "The mesh is applied live and baked into the chara card (persists on save/load with only ObjImport + MaterialEditor installed; no zipmod needed). " +
                    "PRECONDITION: `slot` must already hold an accessory — this replaces its mesh, it does not create one; add a placeholder via maker_set_accessory first. " +
                    "`objPath` is an absolute path on the game machine. Optional `scale` (uniform, default 1.0), `flipX`/`flipY`/`flipZ` (mirror an axis; an odd number of flips also reverses face winding), and `is32bit` (default false — splits >65535-vertex meshes so it is safe on KK; set true only on KKS to keep a single mesh). " +
                    "Requires Maker mode and KK_ObjImport.dll.";
            }
        }

        /// <summary>
        /// Only slot and objPath are required. Every other property falls back to its documented
        /// default when omitted or null.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["slot"] = new JObject
                {
                    ["type"] = "integer",
                    ["description"] = "Accessory slot index (0-based) that already holds the accessory whose mesh will be replaced.",
                };
                props["objPath"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Absolute path to the .obj file on the game machine.",
                };
                props["scale"] = new JObject
                {
                    ["type"] = "number",
                    ["description"] = "Uniform scale applied to the imported vertices. Default 1.0.",
                };
                props["flipX"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Mirror the mesh on the X axis. Default false.",
                };
                props["flipY"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Mirror the mesh on the Y axis. Default false.",
                };
                props["flipZ"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Mirror the mesh on the Z axis. Default false.",
                };
                props["is32bit"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Keep a single mesh for >65535-vertex models (KKS only). Default false (splits large meshes; safe on KK).",
                };
                schema["properties"] = props;
                var required = new JArray();
                required.Add("slot");
                required.Add("objPath");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
                throw new Exception("maker_import_obj: arguments required.");
            // Absent keys and JSON nulls are rejected before any conversion. An empty objPath
            // string is caught after conversion below.
            if (arguments["slot"] == null || arguments["slot"].Type == JTokenType.Null)
                throw new Exception("maker_import_obj: slot required.");
            if (arguments["objPath"] == null || arguments["objPath"].Type == JTokenType.Null)
                throw new Exception("maker_import_obj: objPath required.");

            var slot = arguments["slot"].Value<int>();
            var objPath = arguments["objPath"].Value<string>();
            if (string.IsNullOrEmpty(objPath))
                throw new Exception("maker_import_obj: objPath must be a non-empty string.");
            // Only the lower bound is checked here. An index with no accessory is caught later in
            // Apply, when GetAccessoryComponent gives null.
            if (slot < 0)
                throw new Exception("maker_import_obj: slot must be >= 0.");

            // With the defaults, scale 1 and no flips, MeshTransform leaves the vertices
            // untouched. scale is passed on without a range check.
            var scale = (arguments["scale"] != null && arguments["scale"].Type != JTokenType.Null) ? arguments["scale"].Value<float>() : 1f;
            var flipX = (arguments["flipX"] != null && arguments["flipX"].Type != JTokenType.Null) && arguments["flipX"].Value<bool>();
            var flipY = (arguments["flipY"] != null && arguments["flipY"].Type != JTokenType.Null) && arguments["flipY"].Value<bool>();
            var flipZ = (arguments["flipZ"] != null && arguments["flipZ"].Type != JTokenType.Null) && arguments["flipZ"].Value<bool>();
            var is32bit = (arguments["is32bit"] != null && arguments["is32bit"].Type != JTokenType.Null) && arguments["is32bit"].Value<bool>();

            // Every argument check above runs on the calling thread before the delegate is queued.
            // Apply is given 30000, where the renderer tools pass 15000.
            return MakerContext.SuccessResult(KKMCPPlugin.RunOnMainThreadSync<string>(
                () => Apply(slot, objPath, scale, flipX, flipY, flipZ, is32bit), 30000));
        }

        private static string Apply(int slot, string objPath, float scale, bool flipX, bool flipY, bool flipZ, bool is32bit)
        {
            // ObjImportReflection probes only on its first call and caches the outcome, so
            // repeating the constructor's check re-reads stored results rather than rescanning
            // assemblies.
            ObjImportReflection.EnsureAvailableOrThrow("maker_import_obj");

            // File.Exists returns false both for a missing file and for a path it cannot access,
            // and both are reported as not found.
            if (!File.Exists(objPath))
                throw new Exception("maker_import_obj: file not found: " + objPath);

            var cc = MakerContext.RequireChaCtrl();
            if (cc.gameObject == null)
                throw new Exception("maker_import_obj: ChaControl.gameObject is null.");

            // The accessory component of the slot is handed to RemeshObject, which swaps its mesh.
            var accessoryComponent = ObjImportReflection.GetAccessoryComponent(cc, slot);
            // Null arrives both for an empty slot and when ChaControl.GetAccessoryComponent(int)
            // was not found by reflection; both get the same message.
            if (accessoryComponent == null)
                throw new Exception("maker_import_obj: slot " + slot + " has no accessory to replace. ObjImport swaps an existing accessory's mesh — add one first via maker_set_accessory, then retry.");

            // ImportObjMeshes casts its result with as, so an unexpected return type from
            // ImportFile also arrives as null and lands in this parse-failure branch.
            var meshes = ObjImportReflection.ImportObjMeshes(objPath, is32bit);
            if (meshes == null || meshes.Count == 0)
                throw new Exception("maker_import_obj: failed to parse OBJ (no meshes returned). Check the file is a valid .obj; on KK keep is32bit=false.");

            // Rename to the .obj stem so the mesh asset is identifiable in the inspector.
            var stem = Path.GetFileNameWithoutExtension(objPath);
            // A file named just ".obj" yields an empty stem, and in that case the importer's mesh
            // names are kept.
            if (!string.IsNullOrEmpty(stem))
            {
                for (var m = 0; m < meshes.Count; m++)
                {
                    if (meshes[m] == null) continue;
                    // A single mesh takes the bare stem, while several meshes get an index suffix,
                    // e.g. chair.obj split in two gives chair_0 and chair_1.
                    meshes[m].name = meshes.Count > 1 ? stem + "_" + m : stem;
                }
            }

            // Scale and/or mirror the vertices before the mesh is passed to RemeshObject.
            MeshTransform.ApplyScaleAndFlip(meshes, scale, flipX, flipY, flipZ);

            var coordinateType = cc.fileStatus.coordinateType;   // the coordinate currently being edited
            // Counts as success only when the mod's method returns a boolean true; any other
            // return value is treated as failure.
            var ok = ObjImportReflection.RemeshObject(cc, coordinateType, slot, accessoryComponent, meshes);
            if (!ok)
                throw new Exception("maker_import_obj: remesh failed for slot " + slot + " (the accessory may have no MeshFilter, e.g. an empty/none slot).");

            // Runs only after RemeshObject has succeeded; an exception from any earlier step skips
            // it.
            MakerContext.RefreshAccessorySlot(slot);

            // Null entries are skipped in the vertex sum but are still counted in meshes.Count for
            // the message.
            var totalV = 0;
            for (var i = 0; i < meshes.Count; i++)
                if (meshes[i] != null) totalV += meshes[i].vertexCount;

            // Flip letters are joined in X, Y, Z order, e.g. flipX with flipZ gives flip=[XZ], and
            // no flips give flip=[].
            return "Imported '" + Path.GetFileName(objPath) + "' onto accessory slot " + slot +
                " (coordinate " + coordinateType + "): " + meshes.Count + " mesh(es), " + totalV + " verts, scale=" + scale +
                ", flip=[" + (flipX ? "X" : "") + (flipY ? "Y" : "") + (flipZ ? "Z" : "") + "]. Baked into the card on save.";
        }
    }
}
