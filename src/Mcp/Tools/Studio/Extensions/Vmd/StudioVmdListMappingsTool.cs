/*
 * Lists MMDD bone-mapping ini files found under the game install for the studio_vmd_list_mappings
 * tool. Execute resolves the game root through ResolveGameRoot and builds the mmdd directory and
 * its parent Lib directory from it. Every *.ini in mmdd, plus vmdlib_charastudio.ini in Lib, is
 * fed to AppendIfMapping. AppendIfMapping parses each candidate with MmddMappingParser and appends
 * a summary entry only for files that parse and carry mappings or a description. A missing root or
 * directory gives an empty list with a hint instead of an error.
 */
using System;
using System.IO;                          // Directory.GetFiles
using Newtonsoft.Json.Linq;                // JObject, JArray
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal; // MmddMappingParser + BoneMapping

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd
{
    /// <summary>
    /// studio_vmd_list_mappings
    /// Enumerate the MMDD bone-mapping ini files available on disk so the
    /// LLM can pick a valid <c>mappingIniPath</c> for studio_vmd_to_timeline.
    /// This plugin reads the .ini files MMDD ships under
    /// <c>BepInEx/plugins/Console/Lib/mmdd/</c>.
    /// </summary>
    internal class StudioVmdListMappingsTool : ITool
    {
        public string Name { get { return "studio_vmd_list_mappings"; } }

        public string Description
        {
            get
            {
                return "List MMDD bone-mapping ini files available on the host "
                     + "machine. Returns chara_*.ini under <KK>/BepInEx/plugins/Console/Lib/mmdd/ "
                     + "plus the spec-2.5 file vmdlib_charastudio.ini if present. Each entry "
                     + "includes the absolute path, [General] Description, and Type (chara / item). "
                     + "studio_vmd_to_timeline takes one of these paths as `mappingIniPath`. "
                     + "Returns an empty list (not an error) if MMDD isn't installed.";
            }
        }

        /// <summary>
        /// The tool takes no arguments, so the schema has an empty properties object and no
        /// required list, and Execute never reads its arguments.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { { "type", "object" } };
                // No inputs.
                schema["properties"] = new JObject();
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Resolve KK install root. BepInEx.Paths is looked up via
            // reflection, falling back to the parent of Unity's data path.
            string root = ResolveGameRoot();

            var entries = new JArray();
            // Both paths stay null when no root is found, which makes the existence checks below
            // skip all scanning. item is the parent of chara, the Lib folder.
            string chara = root == null
                ? null
                : Path.Combine(root, "BepInEx" + Path.DirectorySeparatorChar
                               + "plugins" + Path.DirectorySeparatorChar
                               + "Console" + Path.DirectorySeparatorChar
                               + "Lib" + Path.DirectorySeparatorChar
                               + "mmdd");
            string item = root == null
                ? null
                : Path.Combine(root, "BepInEx" + Path.DirectorySeparatorChar
                               + "plugins" + Path.DirectorySeparatorChar
                               + "Console" + Path.DirectorySeparatorChar
                               + "Lib");

            // scanned counts files handed to AppendIfMapping, not entries kept. If a folder's ini
            // files are all skipped, the reply has count 0 and no hint.
            int scanned = 0;

            if (chara != null && Directory.Exists(chara))
            {
                // GetFiles with only a pattern searches the top level of mmdd, so ini files in
                // subfolders are not listed.
                string[] inis = Directory.GetFiles(chara, "*.ini");
                foreach (string p in inis)
                {
                    AppendIfMapping(entries, p);
                    scanned++;
                }
            }
            if (item != null && Directory.Exists(item))
            {
                string charaStudio = Path.Combine(item, "vmdlib_charastudio.ini");
                if (File.Exists(charaStudio))
                {
                    AppendIfMapping(entries, charaStudio);
                    scanned++;
                }
            }

            var result = new JObject();
            // Unresolved paths are reported as empty strings rather than JSON null.
            result["gameRoot"] = root ?? "";
            result["mappingDir"] = chara ?? "";
            result["count"] = entries.Count;
            result["entries"] = entries;
            if (scanned == 0)
            {
                result["hint"] = "No MMDD ini files found. "
                               + "Either MMDD is not installed, or your install path differs. "
                               + "Pass an explicit mappingIniPath to studio_vmd_to_timeline.";
            }

            var content = new JObject();
            content["type"] = "text";
            content["text"] = result.ToString(Newtonsoft.Json.Formatting.None);
            var contentArray = new JArray();
            contentArray.Add(content);
            return new JObject { { "content", contentArray } };
        }

        /// <summary>
        /// Parses one ini and appends an entry with path, description, heightBone, axisScale and
        /// mappedBones. A null Description or HeightBone becomes an empty string.
        /// </summary>
        private static void AppendIfMapping(JArray entries, string path)
        {
            BoneMapping bm;
            try
            {
                // Any exception from parsing drops just this file, so one bad ini cannot fail the
                // whole listing.
                bm = MmddMappingParser.ParseFile(path);
            }
            catch
            {
                // Skip malformed ini silently.
                return;
            }
            // A file is kept if it has at least one VmdToKk mapping or a non-empty Description.
            // For example, an ini with only a description appears with mappedBones 0.
            if (bm.VmdToKk.Count == 0 && string.IsNullOrEmpty(bm.Description))
            {
                // Neither bone mappings nor description — likely an unrelated file.
                return;
            }

            var e = new JObject();
            e["path"] = path;
            e["description"] = bm.Description ?? "";
            e["heightBone"] = bm.HeightBone ?? "";
            e["axisScale"] = bm.AxisScale;
            e["mappedBones"] = bm.VmdToKk.Count;
            entries.Add(e);
        }

        // Prefer BepInEx.Paths.GameRootPath via reflection. UnityEngine.Application.dataPath's
        // parent is a reliable fallback in single-process BepInEx contexts.
        private static string ResolveGameRoot()
        {
            try
            {
                // With throwOnError false, GetType returns null when the BepInEx type cannot be
                // found, so that case falls through to the Unity fallback without an exception.
                var t = Type.GetType("BepInEx.Paths, BepInEx", false);
                if (t != null)
                {
                    var p = t.GetProperty("GameRootPath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (p != null)
                    {
                        // GameRootPath is read as a public static property, and an empty or
                        // non-string value is treated as unavailable.
                        string v = p.GetValue(null, null) as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }

            try
            {
                // Fallback: the parent of Application.dataPath. Exceptions from either attempt are
                // swallowed, so the method returns null instead of failing the tool.
                string dataPath = UnityEngine.Application.dataPath;
                if (!string.IsNullOrEmpty(dataPath))
                {
                    var parent = Directory.GetParent(dataPath);
                    if (parent != null) return parent.FullName;
                }
            }
            catch { }

            return null;
        }
    }
}
