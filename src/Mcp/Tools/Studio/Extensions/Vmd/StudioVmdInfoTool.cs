/*
 * Reports a summary of a .vmd motion file for the studio_vmd_info tool. Execute validates its
 * arguments and hands the path to VmdParser.ParseFile. It then copies the parsed frame counts and
 * the max frame into a JSON object and builds a unique bone-name list from the bone-frame stream.
 * Nothing reads or changes game state, so the work runs directly on the calling thread. The result
 * is serialized as compact JSON and returned as the single text item of a content array.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;   // JObject, JArray
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal;  // VmdParser + VmdData

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd
{
    /// <summary>
    /// studio_vmd_info
    /// First step of the VMD → Studio Timeline pipeline. Pure file-read: parses
    /// a .vmd and reports frame counts + duration without touching the game
    /// state. No Studio-mode check — vmd parsing works even at the title
    /// screen so the agent can pre-validate a file before launching Studio.
    /// </summary>
    internal class StudioVmdInfoTool : ITool
    {
        /// <summary>
        /// Matches the prefix used in the error message that Execute throws.
        /// </summary>
        public string Name { get { return "studio_vmd_info"; } }

        public string Description
        {
            get
            {
                return "Parse a .vmd MMD motion file and return a summary: "
                     + "model name, bone / morph / camera frame counts, "
                     + "duration in seconds (max frame / 30 fps), and the "
                     + "list of unique VMD bone names that appear in the "
                     + "bone-frame stream. Pure file IO — does not require "
                     + "Studio mode or any mod. Use to verify a file before "
                     + "studio_vmd_to_timeline.";
            }
        }

        /// <summary>
        /// JSON Schema for the arguments: only vmdPath is required, and includeBoneNames is
        /// optional, with Execute treating a missing value or JSON null as false.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { { "type", "object" } };
                var props = new JObject();

                var pathProp = new JObject();
                pathProp["type"] = "string";
                pathProp["description"] = "Absolute path to the .vmd file.";
                props["vmdPath"] = pathProp;

                var includeNamesProp = new JObject();
                includeNamesProp["type"] = "boolean";
                includeNamesProp["description"] =
                    "If true, return the full list of unique VMD bone names. "
                    + "Default false (only the count is returned).";
                props["includeBoneNames"] = includeNamesProp;

                schema["properties"] = props;
                var required = new JArray();
                required.Add("vmdPath");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null both count as absent, so Value<string> is
            // only reached once a non-null token exists.
            if (arguments == null || arguments["vmdPath"] == null
                || arguments["vmdPath"].Type == JTokenType.Null)
            {
                throw new Exception("studio_vmd_info: vmdPath required.");
            }
            string vmdPath = arguments["vmdPath"].Value<string>();
            // Short-circuit order matters: a missing key or a null token yields false before
            // Value<bool> is attempted.
            bool includeBoneNames = arguments["includeBoneNames"] != null
                && arguments["includeBoneNames"].Type != JTokenType.Null
                && arguments["includeBoneNames"].Value<bool>();

            // Pure file read — no main-thread hop needed.
            VmdData vmd = VmdParser.ParseFile(vmdPath);

            var result = new JObject();
            result["vmdPath"] = vmdPath;
            result["modelName"] = vmd.ModelName;

            result["boneFrameCount"] = vmd.BoneFrames.Count;
            result["morphFrameCount"] = vmd.MorphFrames.Count;
            result["cameraFrameCount"] = vmd.CameraFrameCount;
            result["lightFrameCount"] = vmd.LightFrameCount;
            result["selfShadowFrameCount"] = vmd.SelfShadowFrameCount;
            result["ikFrameCount"] = vmd.IkFrameCount;

            int maxFrame = vmd.MaxFrame;
            result["maxFrame"] = maxFrame;
            // durationSec is maxFrame divided by VmdRetargeter.VmdFps, so this summary uses the
            // same frame-rate constant as the retargeter.
            result["durationSec"] = maxFrame / VmdRetargeter.VmdFps;

            // Dedupe Name while preserving first-appearance order.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            var uniqueList = new List<string>();
            for (int i = 0; i < vmd.BoneFrames.Count; i++)
            {
                string name = vmd.BoneFrames[i].Name;
                // HashSet.Add returns false for a repeat, so bone frames named A, B, A give the
                // list [A, B] and a count of 2. Comparison is ordinal, so names differing only in
                // case stay distinct.
                if (unique.Add(name))
                {
                    uniqueList.Add(name);
                }
            }
            // The count is always returned, but the names array only when includeBoneNames is
            // true, which keeps the default reply small.
            result["uniqueBoneNameCount"] = uniqueList.Count;
            if (includeBoneNames)
            {
                var names = new JArray();
                for (int i = 0; i < uniqueList.Count; i++)
                {
                    names.Add(uniqueList[i]);
                }
                result["uniqueBoneNames"] = names;
            }

            // Wraps the compact JSON text as the only item of a content array, the reply shape
            // each tool in this document returns.
            var content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Newtonsoft.Json.Formatting.None);
            var contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { { "content", contentArray } };
        }
    }
}
