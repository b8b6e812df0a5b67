// Stand-in for Studio.PauseCtrl: pose files (PNG thumbnail + marker + JSON pose) under <game>/UserData/studio/pose.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public static partial class PauseCtrl
    {
        public const string FileMarker = "\nKKSTANDIN-STUDIO-POSE\n";

        public static string poseDirectory
        {
            get { return Path.GetFullPath(Path.Combine(Path.Combine(Path.Combine(Application.dataPath, ".."), "UserData"), Path.Combine("studio", "pose"))); }
        }

        /// <summary>Writes the character's pose as a new file &lt;pose dir&gt;/&lt;name&gt;_&lt;timestamp&gt;.png; the name stays inside the file.</summary>
        public static void Save(OCIChar _ociChar, string _name)
        {
            if (_ociChar == null || string.IsNullOrEmpty(_name)) return;
            Directory.CreateDirectory(poseDirectory);
            var o = new JObject { ["name"] = _name, ["sex"] = _ociChar.oiCharInfo.sex, ["pose"] = _ociChar.SaveState(false) };
            byte[] png = StudioAssets.Thumbnail(new Color(0.3f, 0.3f, 0.35f, 1f), 64, 64);
            byte[] body = Encoding.UTF8.GetBytes(FileMarker + o.ToString(Newtonsoft.Json.Formatting.None));
            using (var fs = new FileStream(Path.Combine(poseDirectory, _name + "_" + DateTime.Now.ToString("yyyy_MMdd_HHmm_ss_fff") + ".png"), FileMode.Create, FileAccess.Write))
            {
                fs.Write(png, 0, png.Length);
                fs.Write(body, 0, body.Length);
            }
        }

        /// <summary>Applies a pose file to the character; false when the file is missing or not a pose.</summary>
        public static bool Load(OCIChar _ociChar, string _path)
        {
            if (_ociChar == null || string.IsNullOrEmpty(_path) || !File.Exists(_path)) return false;
            JObject o;
            try { o = StudioAssets.ReadPayload(File.ReadAllBytes(_path), FileMarker); }
            catch (Exception) { return false; }
            JObject pose = o != null ? o["pose"] as JObject : null;
            if (pose == null) return false;
            _ociChar.LoadState(pose, false);
            return true;
        }
    }
}
