// Stand-in for Studio.SceneInfo: scene settings (effects, background, map, camera slots) and the stand-in's scene file (PNG thumbnail + marker + JSON).
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public partial class SceneInfo
    {
        public const string FileMarker = "\nKKSTANDIN-STUDIO-SCENE\n";

        public int map = -1;
        public Color backgroundColor = new Color(0.2f, 0.2f, 0.25f, 1f);
        public bool enableShadow = true;
        public bool charaShadow { get { return enableShadow; } set { enableShadow = value; } }
        public Color ambientLight = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float ambientIntensity = 1f;

        public bool enableDepth;
        public float depthFocalSize = 0.05f;
        public float depthAperture = 11.5f;
        public bool enableBloom = true;
        public float bloomIntensity = 0.6f;
        public float bloomThreshold = 0.7f;
        public float bloomBlur = 2.5f;
        public bool enableFog;
        public Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float fogHeight = 0f;
        public float fogStartDistance;
        public bool enableVignette = true;
        public float vignetteIntensity = 0.3f;
        public float vignetteChromaticAberration = 0f;
        public float vignetteBlur;
        public bool enableSunShafts;
        public float sunShaftsIntensity = 1f;
        public float sunShaftsBlurRadius = 2.5f;
        public float sunShaftsMaxRadius = 0.75f;
        public Color sunColor = Color.white;
        public Color sunThreshold = new Color(0.5f, 0.5f, 0.5f, 1f);
        public bool enableAOE = true;
        public float aoeIntensity = 1f;
        public float aoePowerExponent = 1.8f;
        public float aoeBias = 0f;
        public bool aoeBlurEnabled = true;
        public int aoeBlurRadius = 2;
        public int aoeBlurPasses = 1;

        public CameraControl.CameraData cameraSaveData;
        public CameraControl.CameraData[] cameraData = new CameraControl.CameraData[10];

        /// <summary>Writes the scene (settings + every object) to path. False when the file cannot be written.</summary>
        public bool Save(string _path)
        {
            Studio studio = Studio.Instance;
            if (studio != null) studio.CaptureSceneInfo(this);
            var root = new JObject { ["version"] = 1, ["sceneInfo"] = ToJson(), ["objects"] = SceneData.SaveObjects() };
            try
            {
                // The PNG part is a flat 160 by 90 image in the scene's background colour. The
                // real studio instead stores a picture of the rendered scene as the file's
                // thumbnail.
                byte[] png = StudioAssets.Thumbnail(backgroundColor, 160, 90);
                byte[] body = Encoding.UTF8.GetBytes(FileMarker + root.ToString(Newtonsoft.Json.Formatting.None));
                using (var fs = new FileStream(_path, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(png, 0, png.Length);
                    fs.Write(body, 0, body.Length);
                }
                return true;
            }
            catch (Exception e) { Debug.LogWarning("SceneInfo.Save: " + e.Message); return false; }
        }

        /// <summary>Reads a stand-in scene file; null when it is missing or not a scene.</summary>
        public static JObject ReadFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try { return StudioAssets.ReadPayload(File.ReadAllBytes(path), FileMarker); }
            catch { return null; }
        }

        public JObject ToJson()
        {
            var o = new JObject();
            foreach (var f in typeof(SceneInfo).GetFields())
            {
                if (f.IsStatic || f.IsLiteral) continue;
                object v = f.GetValue(this);
                if (v is CameraControl.CameraData) o[f.Name] = ((CameraControl.CameraData)v).ToJson();
                else if (v is CameraControl.CameraData[])
                {
                    var arr = new JArray();
                    foreach (var c in (CameraControl.CameraData[])v) arr.Add(c != null ? (JToken)c.ToJson() : JValue.CreateNull());
                    o[f.Name] = arr;
                }
                else if (v != null) o[f.Name] = J.From(v);
            }
            return o;
        }

        public static SceneInfo FromJson(JObject o)
        {
            var si = new SceneInfo();
            if (o == null) return si;
            foreach (var f in typeof(SceneInfo).GetFields())
            {
                if (f.IsStatic || f.IsLiteral) continue;
                JToken t = o[f.Name];
                if (t == null || t.Type == JTokenType.Null) continue;
                if (f.FieldType == typeof(CameraControl.CameraData)) f.SetValue(si, CameraControl.CameraData.FromJson(t as JObject));
                else if (f.FieldType == typeof(CameraControl.CameraData[]))
                {
                    var arr = (JArray)t;
                    for (int i = 0; i < arr.Count && i < si.cameraData.Length; i++)
                        si.cameraData[i] = arr[i].Type == JTokenType.Null ? null : CameraControl.CameraData.FromJson(arr[i] as JObject);
                }
                else f.SetValue(si, J.To(t, f.FieldType));
            }
            return si;
        }
    }

    /// <summary>JSON helpers for Unity values in the stand-in's files.</summary>
    public static partial class J
    {
        public static JArray V3(Vector3 v) { return new JArray(v.x, v.y, v.z); }
        public static Vector3 ToV3(JToken t, Vector3 def)
        {
            var a = t as JArray;
            return a != null && a.Count >= 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : def;
        }
        public static JArray Col(Color c) { return new JArray(c.r, c.g, c.b, c.a); }
        public static Color ToCol(JToken t, Color def)
        {
            var a = t as JArray;
            return a != null && a.Count >= 3 ? new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f) : def;
        }

        public static JToken From(object v)
        {
            if (v is Color) return Col((Color)v);
            if (v is Color[]) { var a = new JArray(); foreach (Color c in (Color[])v) a.Add(Col(c)); return a; }
            return JToken.FromObject(v);
        }

        public static object To(JToken t, Type type)
        {
            if (type == typeof(Color)) return ToCol(t, Color.white);
            if (type == typeof(Color[])) { var a = (JArray)t; var r = new Color[a.Count]; for (int i = 0; i < a.Count; i++) r[i] = ToCol(a[i], Color.white); return r; }
            return t.ToObject(type);
        }
    }
}
