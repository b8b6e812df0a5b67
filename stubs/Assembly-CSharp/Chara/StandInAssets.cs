// Stand-in for the game's asset bundles: builds the meshes, textures, shaders and materials the characters use.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInAssets
{
    public const string SkinShader = "KKStandIn/Skin";
    public const string ClothesShader = "KKStandIn/Clothes";
    public const string HairShader = "KKStandIn/Hair";
    public const string ItemShader = "KKStandIn/Item";
    public const string EyeShader = "KKStandIn/Eye";

    private static readonly Dictionary<string, string[]> ShaderProps = new Dictionary<string, string[]>
    {
        { SkinShader, new[] { "_MainTex", "_Color", "_SubColor", "_Glossiness", "_alpha_a", "_alpha_b", "_AlphaMask", "_Cutoff",
            "_SunburnTex", "_SunburnColor", "_NipColor", "_NipVisible", "_UnderhairTex", "_UnderhairColor", "_UnderhairVisible",
            "_WetRate", "_Siru0", "_Siru1", "_Siru2", "_Siru3", "_Siru4", "_LipLineTex", "_LipLineColor", "_MoleTex", "_MoleColor",
            "_MoleLayout", "_NoseTex", "_CheekGloss", "_BlushRate" } },
        { ClothesShader, new[] { "_MainTex", "_Color", "_Color2", "_Color3", "_Color4", "_alpha_a", "_alpha_b", "_AlphaMask", "_Cutoff", "_Glossiness" } },
        { HairShader, new[] { "_MainTex", "_Color", "_Color2", "_Color3", "_LineColor", "_Glossiness" } },
        { ItemShader, new[] { "_MainTex", "_Color", "_Color2", "_Color3", "_Color4", "_Glossiness" } },
        { EyeShader, new[] { "_MainTex", "_Color", "_Color2", "_GradTex", "_GradBlend", "_GradOffsetY", "_GradScale", "_OffsetX", "_OffsetY",
            "_ScaleX", "_ScaleY", "_TearsRate", "_Glossiness" } },
    };

    private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

    public static Shader GetShader(string name)
    {
        Shader s = Shader.Find(name);
        if (s != null) return s;
        string[] props;
        ShaderProps.TryGetValue(name, out props);
        return Shader.Register(name, props ?? new string[0]);
    }

    public static Material NewMaterial(string name, string shader, Color color, string texName)
    {
        var m = new Material(GetShader(shader));
        m.name = name;
        m.SetColor("_Color", color);
        m.SetTexture("_MainTex", Tex(texName));
        m.SetFloat("_Glossiness", 0.5f);
        return m;
    }

    /// <summary>A small readable texture whose pixels derive from its name (cached per name).</summary>
    public static Texture2D Tex(string name)
    {
        Texture2D t;
        if (Textures.TryGetValue(name, out t) && t != null) return t;
        int h = name.GetHashCode();
        var a = new Color(((h >> 16) & 0xFF) / 255f, ((h >> 8) & 0xFF) / 255f, (h & 0xFF) / 255f, 1f);
        var b = new Color(1f - a.r * 0.5f, 1f - a.g * 0.5f, 1f - a.b * 0.5f, 1f);
        const int n = 16;
        t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.name = name;
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                px[y * n + x] = ((x / 4 + y / 4) % 2 == 0) ? a : b;
        t.SetPixels(px);
        t.Apply();
        Object.DontDestroyOnLoad(t);
        Textures[name] = t;
        return t;
    }

    /// <summary>An axis-aligned box mesh (24 vertices, uv per face) centred at c with size s.</summary>
    public static Mesh Box(string name, Vector3 c, Vector3 s)
    {
        Vector3 e = s * 0.5f;
        Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        for (int f = 0; f < 6; f++)
        {
            Vector3 nn = n[f];
            Vector3 u = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(nn, u);
            int b = verts.Count;
            for (int k = 0; k < 4; k++)
            {
                float su = (k == 1 || k == 2) ? 1f : -1f, sv = (k >= 2) ? 1f : -1f;
                Vector3 p = nn + u * su + v * sv;
                verts.Add(c + new Vector3(p.x * e.x, p.y * e.y, p.z * e.z));
                norms.Add(nn);
                uvs.Add(new Vector2((f % 3) / 3f + (su > 0 ? 1f / 3f : 0f), (f / 3) / 2f + (sv > 0 ? 0.5f : 0f)));
            }
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
            tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
        }
        var m = new Mesh();
        m.name = name;
        m.vertices = verts.ToArray();
        m.normals = norms.ToArray();
        m.uv = uvs.ToArray();
        m.triangles = tris.ToArray();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Adds a one-frame blend shape that pushes every vertex along its normal by amount.</summary>
    public static void AddShape(Mesh m, string name, float amount, float yBias)
    {
        Vector3[] v = m.vertices, nrm = m.normals;
        var dv = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++) dv[i] = nrm[i] * amount + new Vector3(0f, yBias, 0f);
        m.AddBlendShapeFrame(name, 100f, dv, new Vector3[v.Length], new Vector3[v.Length]);
    }

    /// <summary>A GameObject with a renderer of the given kind under parent.</summary>
    public static Renderer MakeRenderer(string name, Transform parent, Mesh mesh, Material mat, bool skinned, Transform[] bones, Transform rootBone)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        if (skinned)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones ?? new Transform[0];
            smr.rootBone = rootBone;
            smr.sharedMaterial = mat;
            return smr;
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        return mr;
    }
}
