// Stand-in for Studio's asset loading: builds item/map meshes and materials, scene thumbnails, and reads the stand-in file payloads.
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public static partial class StudioAssets
    {
        /// <summary>A GameObject with a mesh of the given shape ("cube", "quad", "cylinder") and an item material.</summary>
        public static GameObject CreateMeshObject(string name, string shape, Vector3 size, Transform parent)
        {
            Vector3 s = shape == "quad" ? new Vector3(size.x, 0.01f, size.z) : size;
            Vector3 c = shape == "quad" ? Vector3.zero : new Vector3(0f, size.y * 0.5f, 0f);
            Mesh mesh = StandInAssets.Box(name, c, s);
            Material mat = StandInAssets.NewMaterial(name, StandInAssets.ItemShader, Color.white, name + "_tex");
            Renderer r = StandInAssets.MakeRenderer(name, parent, mesh, mat, false, null, null);
            return r.gameObject;
        }

        /// <summary>PNG bytes of a w x h image filled with the colour.</summary>
        public static byte[] Thumbnail(Color color, int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = color;
            tex.SetPixels(px);
            tex.Apply();
            byte[] png = tex.EncodeToPNG();
            Object.Destroy(tex);
            return png ?? new byte[0];
        }

        /// <summary>The JSON object after the marker in a stand-in file; null when the marker is absent.</summary>
        public static JObject ReadPayload(byte[] data, string marker)
        {
            byte[] m = Encoding.UTF8.GetBytes(marker);
            for (int i = 0; i + m.Length <= data.Length; i++)
            {
                int k = 0;
                while (k < m.Length && data[i + k] == m[k]) k++;
                if (k < m.Length) continue;
                int start = i + m.Length;
                return JObject.Parse(Encoding.UTF8.GetString(data, start, data.Length - start));
            }
            return null;
        }
    }
}
