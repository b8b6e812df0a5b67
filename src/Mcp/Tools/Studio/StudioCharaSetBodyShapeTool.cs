/*
 * Writes body shape slider values on a Studio character and refreshes its mesh. Execute turns the
 * arguments into Params, then runs Apply on the Unity main thread with a 10000 timeout argument
 * and waits for its message string. Apply resolves the character's ChaControl and reads its
 * shapeValueBody array by reflection. It then writes either one slot or a leading run of slots
 * into that array, and calls Refresh afterwards. When both a single pair and a batch are supplied,
 * the single pair is used and the batch is ignored.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// studio_chara_set_body_shape: edits ChaFileBody.shapeValueBody on the
    /// OCIChar's fileBody array (0..1 per slider), then triggers
    /// UpdateShapeBody + Reload so the mesh refreshes. Supports a single slot
    /// via shapeIndex + shapeValue or a batch write via shapeValues. Studio-mode.
    /// </summary>
    internal class StudioCharaSetBodyShapeTool : ITool
    {
        /// <summary>
        /// Holds the two input modes. HasSingle needs both shapeIndex and shapeValue, so an index
        /// sent without a value (or the reverse) counts as neither mode.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)]
            public int ObjectId { get; set; }

            [JsonProperty("shapeIndex")]
            public int? ShapeIndex { get; set; }

            [JsonProperty("shapeValue")]
            public float? ShapeValue { get; set; }

            [JsonProperty("shapeValues")]
            public float[] ShapeValues { get; set; }

            public bool HasSingle { get { return ShapeIndex.HasValue && ShapeValue.HasValue; } }
            /// <summary>
            /// An empty shapeValues array counts as no batch, so sending only [] fails validation
            /// below.
            /// </summary>
            public bool HasBatch { get { return ShapeValues != null && ShapeValues.Length > 0; } }

            public void Validate(string tool)
            {
                // Only the single value gets a range check here; batch entries are not checked and
                // are clamped in Apply instead.
                Check.InRange(tool, "shapeValue", ShapeValue, 0f, 1f);
                // The upper bound of shapeIndex depends on the live array length, so it can only
                // be checked in Apply.
                if (ShapeIndex.HasValue) Check.Min(tool, "shapeIndex", ShapeIndex.Value, 0);
                // Supplying both modes passes validation, and Apply then takes the single-pair
                // branch.
                if (!HasSingle && !HasBatch)
                    throw new Exception(tool + ": provide either (shapeIndex+shapeValue) or shapeValues.");
            }
        }

        public string Name { get { return "studio_chara_set_body_shape"; } }
        public string Description { get { return "Edit ChaFileBody.shapeValueBody on an OCIChar. Either pass shapeIndex + shapeValue for a single slider, or shapeValues for a batch write (values are clamped to 0..1). Triggers UpdateShapeBody / Reload to refresh the mesh. Requires Studio mode."; } }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"]    = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                        ["shapeIndex"]  = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Single shape slider index. Pair with shapeValue." },
                        ["shapeValue"]  = new JObject { ["type"] = "number", ["minimum"] = 0.0, ["maximum"] = 1.0, ["description"] = "Single shape slider value 0..1. Pair with shapeIndex." },
                        ["shapeValues"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Batch shape-value array (each 0..1, indexed from 0).",
                            ["items"] = new JObject { ["type"] = "number", ["minimum"] = 0.0, ["maximum"] = 1.0 }
                        }
                    },
                    ["required"] = new JArray { "objectId" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);
            // Apply reads and writes Unity objects, so it runs through RunOnMainThreadSync while
            // this thread blocks for its result string.
            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(p), 10000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(Params a)
        {
            ChaControl chaCtrl = CharaDetailReflection.FindCharacter(a.ObjectId, "studio_chara_set_body_shape").charInfo;
            if (chaCtrl == null) throw new Exception("studio_chara_set_body_shape: OCIChar.charInfo is null.");

            ChaFileBody body = chaCtrl.fileBody;
            if (body == null) throw new Exception("studio_chara_set_body_shape: ChaControl.fileBody is null.");

            // The writes below go into the array returned here, and Refresh is what pushes the new
            // values out to the mesh.
            float[] arr = CharaDetailReflection.GetFieldOrProp(body, "shapeValueBody") as float[];
            if (arr == null || arr.Length == 0)
                throw new Exception("studio_chara_set_body_shape: fileBody.shapeValueBody not accessible or empty.");

            if (a.HasSingle)
            {
                int idx = a.ShapeIndex.Value;
                // The value is clamped again even though it was range-checked, so anything that
                // slips past validation still lands in 0..1.
                float v = Mathf.Clamp01(a.ShapeValue.Value);
                // With an array of length 10, index 10 throws "shapeIndex 10 out of range [0,10)"
                // and nothing is written.
                if (idx < 0 || idx >= arr.Length)
                    throw new Exception("studio_chara_set_body_shape: shapeIndex " + idx + " out of range [0," + arr.Length + ").");
                arr[idx] = v;
                Refresh(chaCtrl);
                return "Body shape updated on objectId=" + a.ObjectId + ": index=" + idx + " value=" + v + ".";
            }

            // Only the overlap of the two lengths is written. For example, 5 values sent to a
            // 10-slot array set indexes 0..4, leave 5..9 unchanged, and report "5/10 sliders set";
            // extra input values beyond the array length are dropped.
            int limit = Math.Min(a.ShapeValues.Length, arr.Length);
            // Each batch entry is clamped on its own: 1.3 becomes 1 and -0.2 becomes 0.
            for (int i = 0; i < limit; i++) arr[i] = Mathf.Clamp01(a.ShapeValues[i]);
            Refresh(chaCtrl);
            return "Body shape updated on objectId=" + a.ObjectId + ": " + limit + "/" + arr.Length + " sliders set.";
        }

        /// <summary>
        /// Both write paths call this after changing the array, first UpdateShapeBody and then
        /// Reload with four positional flags.
        /// </summary>
        private static void Refresh(ChaControl chaCtrl)
        {
            CharaDetailReflection.TryInvoke(chaCtrl, "UpdateShapeBody", new object[0]);
            CharaDetailReflection.TryInvoke(chaCtrl, "Reload", new object[] { false, true, true, true });
        }
    }
}
