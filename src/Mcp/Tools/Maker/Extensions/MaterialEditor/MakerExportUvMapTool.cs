/*
 * Renders the UV0 layout of one renderer on the current Maker character into two PNGs and returns
 * JSON describing each UV island. Execute validates the JSON arguments, packs them into Args and
 * hands Build to KKMCPPlugin.RunOnMainThreadSync. Build resolves the renderer and mesh, picks the
 * output size and collects triangles. It then groups the triangles into islands with UnionFind and
 * tallies UV and world bounds in IslandAccum. Islands are sorted, numbered and coloured by
 * PickColor, then drawn: every edge goes white into the wireframe buffer, and each triangle is
 * filled and outlined in its island colour in the mask buffer. WritePng encodes both buffers, and
 * the report lists sizes, sources and per-island metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP.Mcp.Tools;
using KKMCP.Mcp.Tools.Maker;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor
{
    internal class MakerExportUvMapTool : ITool
    {
        /// <summary>
        /// Upper and lower bound in pixels for each output side. Execute rejects explicit sizes
        /// outside this range, and Build clamps _MainTex-derived sizes into it, so an 8192x8192
        /// texture yields 4096x4096 images.
        /// </summary>
        private const int MaxSize = 4096;
        private const int MinSize = 64;

        /// <summary>
        /// Validated inputs carried from Execute into the Build closure; IslandPath is already
        /// defaulted, and every optional field is null when the argument was absent.
        /// </summary>
        private class Args
        {
            public string RendererName;
            public string Path;
            public string IslandPath;
            public string Origin;
            public string MaterialName;
            public int? SubMesh;
            public int? Width;
            public int? Height;
        }

        /// <summary>
        /// Per-island accumulator. Root is the union-find representative used for grouping and
        /// tie-breaking, and Id and Color are set only after sorting. Triangles holds offsets into
        /// Build's flat tris list, not triangle numbers: offset 6 means the third triangle.
        /// </summary>
        private class IslandAccum
        {
            public readonly int Root;
            public int Id;
            public Color32 Color;
            public readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// Bounds start at opposite extremes so the first added point replaces both min and
            /// max. Every island receives at least three UVs, so its UV bounds are always real
            /// values.
            /// </summary>
            private float _minU = float.MaxValue, _minV = float.MaxValue, _maxU = float.MinValue, _maxV = float.MinValue;
            private Vector3 _min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            private Vector3 _max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            /// <summary>
            /// Stays false when Build has no world vertices, which makes ToJson leave out
            /// worldBounds.
            /// </summary>
            private bool _hasWorld = false;

            public IslandAccum(int root) { Root = root; }

            public void AddUv(Vector2 t)
            {
                if (t.x < _minU) _minU = t.x;
                if (t.y < _minV) _minV = t.y;
                if (t.x > _maxU) _maxU = t.x;
                if (t.y > _maxV) _maxV = t.y;
            }

            public void AddWorld(Vector3 p)
            {
                _hasWorld = true;
                if (p.x < _min.x) _min.x = p.x;
                if (p.y < _min.y) _min.y = p.y;
                if (p.z < _min.z) _min.z = p.z;
                if (p.x > _max.x) _max.x = p.x;
                if (p.y > _max.y) _max.y = p.y;
                if (p.z > _max.z) _max.z = p.z;
            }

            /// <summary>
            /// Serialises the island with values rounded to four decimals. uvBounds is [minU, minV,
            /// maxU, maxV] in UV units, and colorHex repeats color, so (255, 16, 8) becomes
            /// '#FF1008'.
            /// </summary>
            public JObject ToJson()
            {
                var o = new JObject();
                o["id"] = Id;
                o["triangles"] = Triangles.Count;
                o["color"] = new JArray((int)Color.r, (int)Color.g, (int)Color.b);
                o["colorHex"] = "#" + Color.r.ToString("X2") + Color.g.ToString("X2") + Color.b.ToString("X2");
                o["uvBounds"] = new JArray(Round(_minU), Round(_minV), Round(_maxU), Round(_maxV));

                if (_hasWorld)
                {
                    var center = (_min + _max) * 0.5f;
                    var size = _max - _min;
                    var wb = new JObject();
                    wb["center"] = new JArray(Round(center.x), Round(center.y), Round(center.z));
                    wb["size"] = new JArray(Round(size.x), Round(size.y), Round(size.z));
                    o["worldBounds"] = wb;
                }

                return o;
            }
        }

        /// <summary>Union-find over vertex indices. A triangle's three vertices are necessarily in the
        /// same connected component, so unioning per-triangle yields exact UV islands.</summary>
        private class UnionFind
        {
            private readonly int[] _parent;

            public UnionFind(int n)
            {
                _parent = new int[n];
                for (int i = 0; i < n; i++) _parent[i] = i;
            }

            /// <summary>
            /// Path halving: each visited node is pointed at its grandparent before stepping, which
            /// shortens chains over repeated calls. x must lie in 0..n-1.
            /// </summary>
            public int Find(int x)
            {
                while (_parent[x] != x)
                {
                    _parent[x] = _parent[_parent[x]];
                    x = _parent[x];
                }
                return x;
            }

            /// <summary>
            /// No rank or size is tracked: b's root is always hung under a's root, so the surviving
            /// root depends on call order, which Build keeps fixed by walking triangles in mesh
            /// order.
            /// </summary>
            public void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra != rb) _parent[rb] = ra;
            }
        }

        public string Name { get { return "maker_export_uv_map"; } }

        public string Description
        {
            get
            {
                return "Export the UV layout of a renderer on the active Maker character as PNGs: " +
                       "`path` gets a white-on-transparent UV wireframe, and `islandPath` (default: '<path stem>_islands.png') " +
                       "gets every UV island flood-filled with a distinct flat colour for masking. Both match the material's " +
                       "_MainTex dimensions unless width/height are given. Returns per-island metadata (colour, UV bounds, " +
                       "world bounds, triangle count) so a specific sub-part can be selected and alpha-cut. Use " +
                       "maker_list_renderers / maker_list_chara_materials for valid names; pass `origin` (e.g. 'accessory:18') " +
                       "when a renderer name appears on several slots. Requires Maker mode. Does NOT require KK_MaterialEditor.";
            }
        }

        /// <summary>
        /// Advertised argument shape. The width and height limits come from MinSize and MaxSize,
        /// and only rendererName and path are required.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();

                var nameProp = new JObject();
                nameProp["type"] = "string";
                nameProp["description"] = "Renderer name (from maker_list_renderers).";

                var pathProp = new JObject();
                pathProp["type"] = "string";
                pathProp["description"] = "Absolute output PNG path for the UV wireframe. Overwritten if it exists.";

                var islandProp = new JObject();
                islandProp["type"] = "string";
                islandProp["description"] = "Absolute output PNG path for the island mask. Defaults to '<path without extension>_islands.png'.";

                var originProp = new JObject();
                originProp["type"] = "string";
                originProp["description"] = "Optional origin filter: 'body', 'hair:<slot>', 'accessory:<index>'.";

                var materialProp = new JObject();
                materialProp["type"] = "string";
                materialProp["description"] = "Optional material name on that renderer; its _MainTex dimensions become the default output size.";

                var subProp = new JObject();
                subProp["type"] = "integer";
                subProp["minimum"] = 0;
                subProp["description"] = "Optional sub-mesh index to restrict to. Default: all sub-meshes.";

                var widthProp = new JObject();
                widthProp["type"] = "integer";
                widthProp["minimum"] = MinSize;
                widthProp["maximum"] = MaxSize;
                widthProp["description"] = "Output width in pixels. Default: the material's _MainTex width, else 1024.";

                var heightProp = new JObject();
                heightProp["type"] = "integer";
                heightProp["minimum"] = MinSize;
                heightProp["maximum"] = MaxSize;
                heightProp["description"] = "Output height in pixels. Default: the material's _MainTex height, else 1024.";

                props["rendererName"] = nameProp;
                props["path"] = pathProp;
                props["islandPath"] = islandProp;
                props["origin"] = originProp;
                props["materialName"] = materialProp;
                props["subMesh"] = subProp;
                props["width"] = widthProp;
                props["height"] = heightProp;

                schema["properties"] = props;
                schema["required"] = new JArray { "rendererName", "path" };
                return schema;
            }
        }

        /// <summary>
        /// Validates and normalises arguments before Build is handed off, so bad paths or sizes
        /// fail early. The subMesh range is checked later in Build because it needs the mesh.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null) throw new Exception("maker_export_uv_map: arguments required.");

            string rendererName = arguments["rendererName"].Value<string>();
            string path = arguments["path"].Value<string>();
            // OptionalString maps missing, JSON null and empty strings to null, so an empty
            // islandPath also falls through to the default below.
            string islandPath = OptionalString(arguments, "islandPath");
            string origin = OptionalString(arguments, "origin");
            string materialName = OptionalString(arguments, "materialName");
            int? subMesh = OptionalInt(arguments, "subMesh");
            int? width = OptionalInt(arguments, "width");
            int? height = OptionalInt(arguments, "height");

            if (string.IsNullOrEmpty(rendererName)) throw new Exception("maker_export_uv_map: rendererName required.");
            if (string.IsNullOrEmpty(path)) throw new Exception("maker_export_uv_map: path required.");
            if (!Path.IsPathRooted(path)) throw new Exception("maker_export_uv_map: path must be absolute.");

            // The default mask path sits beside the wireframe, and the extension of path is
            // replaced: '/out/body.png' becomes '/out/body_islands.png'.
            if (islandPath == null)
            {
                islandPath = Path.Combine(Path.GetDirectoryName(path) ?? "",
                    Path.GetFileNameWithoutExtension(path) + "_islands.png");
            }
            else if (!Path.IsPathRooted(islandPath))
            {
                throw new Exception("maker_export_uv_map: islandPath must be absolute.");
            }

            if (width.HasValue && (width.Value < MinSize || width.Value > MaxSize))
                throw new Exception("maker_export_uv_map: width must be between " + MinSize + " and " + MaxSize + ".");
            if (height.HasValue && (height.Value < MinSize || height.Value > MaxSize))
                throw new Exception("maker_export_uv_map: height must be between " + MinSize + " and " + MaxSize + ".");

            var args = new Args
            {
                RendererName = rendererName,
                Path = path,
                IslandPath = islandPath,
                Origin = origin,
                MaterialName = materialName,
                SubMesh = subMesh,
                Width = width,
                Height = height
            };

            // Build is passed to KKMCPPlugin.RunOnMainThreadSync together with 60000, and the
            // JObject it returns is wrapped by MakerContext.TextResult.
            return MakerContext.TextResult(KKMCPPlugin.RunOnMainThreadSync(() => Build(args), 60000));
        }

        private static string OptionalString(JObject arguments, string key)
        {
            JToken token = arguments[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            string s = token.Value<string>();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Missing or JSON null gives null; any other token is converted with Value&lt;int&gt;.
        /// </summary>
        private static int? OptionalInt(JObject arguments, string key)
        {
            JToken token = arguments[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            return token.Value<int>();
        }

        // ---------- core ----------

        private static JObject Build(Args a)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();

            // Origin narrows the search when the same renderer name exists on several slots.
            // resolvedOrigin is reported so the caller sees which slot was used.
            var rend = MakerRendererResolver.FindRenderer(chaCtrl, a.RendererName, a.Origin, "maker_export_uv_map");
            string resolvedOrigin = MakerRendererResolver.ResolveOrigin(chaCtrl, rend);

            Mesh mesh = GetSharedMesh(rend);
            if (mesh == null)
                throw new Exception("maker_export_uv_map: renderer '" + a.RendererName +
                    "' has no mesh (neither SkinnedMeshRenderer.sharedMesh nor MeshFilter.sharedMesh).");

            // Only UV0 is used. Its length also sizes the union-find, so every triangle index is
            // expected to fall below uvs.Length.
            Vector2[] uvs = mesh.uv;
            if (uvs == null || uvs.Length == 0)
                throw new Exception("maker_export_uv_map: mesh '" + mesh.name + "' has no UV0 channel.");

            // ---- size ----
            int w = 1024, h = 1024;
            string sizeSource = "default";

            // Size precedence is the 1024 default, then the first matching material's _MainTex,
            // then explicit width and height, each overriding per side. sizeSource becomes
            // 'explicit' if either side was given, even when the other side still comes from
            // _MainTex.
            Texture mainTex = ResolveMainTex(rend, a.MaterialName);
            if (mainTex != null)
            {
                w = mainTex.width;
                h = mainTex.height;
                sizeSource = "_MainTex";
            }

            if (a.Width.HasValue) { w = a.Width.Value; sizeSource = "explicit"; }
            if (a.Height.HasValue) { h = a.Height.Value; sizeSource = "explicit"; }

            // Only _MainTex sizes can be out of range here, because explicit sizes were already
            // checked in Execute.
            w = Mathf.Clamp(w, MinSize, MaxSize);
            h = Mathf.Clamp(h, MinSize, MaxSize);

            // ---- triangles ----
            int subMeshCount = mesh.subMeshCount;
            // With no subMesh argument every sub-mesh is included; with one, it must be below
            // subMeshCount.
            if (a.SubMesh.HasValue && (a.SubMesh.Value < 0 || a.SubMesh.Value >= subMeshCount))
                throw new Exception("maker_export_uv_map: subMesh " + a.SubMesh.Value +
                    " out of range (mesh has " + subMeshCount + ").");

            // Sub-mesh index lists are concatenated into one flat list, so each group of three
            // entries is a triangle, whichever sub-mesh it came from.
            var tris = new List<int>();
            for (int s = 0; s < subMeshCount; s++)
            {
                if (a.SubMesh.HasValue && s != a.SubMesh.Value) continue;
                int[] t = mesh.GetTriangles(s);
                if (t != null) tris.AddRange(t);
            }

            // Fewer than three indices leaves nothing to draw. Both triangle loops stop once fewer
            // than three entries remain, so any trailing one or two indices are ignored.
            if (tris.Count < 3)
                throw new Exception("maker_export_uv_map: no triangles found on mesh '" + mesh.name + "'.");

            // ---- world vertices (best-effort, for world bounds) ----
            string vertexSource;
            // World vertices are optional: a null result only drops worldBounds from the islands,
            // and vertexSource reports 'none'.
            Vector3[] worldVerts = GetWorldVertices(rend, mesh, out vertexSource);

            // ---- islands via union-find over the used triangles ----
            var uf = new UnionFind(uvs.Length);
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                uf.Union(tris[i], tris[i + 1]);
                uf.Union(tris[i + 1], tris[i + 2]);
            }

            var islandsByRoot = new Dictionary<int, IslandAccum>();
            int outOfRange = 0;

            // Second pass groups triangles by root. The outOfRange count is per triangle corner,
            // so a vertex at u = 1.2 shared by three triangles counts three times. The 0.001
            // margin keeps UVs sitting exactly on the 0 or 1 edge from being counted.
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                int root = uf.Find(tris[i]);
                IslandAccum acc;
                if (!islandsByRoot.TryGetValue(root, out acc))
                {
                    acc = new IslandAccum(root);
                    islandsByRoot[root] = acc;
                }

                acc.Triangles.Add(i);

                for (int v = 0; v < 3; v++)
                {
                    int vi = tris[i + v];
                    Vector2 uv = uvs[vi];

                    if (uv.x < -0.001f || uv.x > 1.001f || uv.y < -0.001f || uv.y > 1.001f) outOfRange++;

                    acc.AddUv(uv);
                    // The length check skips world bounds for an index the world array does not
                    // cover, for example when the baked mesh has fewer vertices than the UV array.
                    if (worldVerts != null && vi < worldVerts.Length) acc.AddWorld(worldVerts[vi]);
                }
            }

            // Largest first; ties broken by root id so ids/colours are stable across runs.
            var islands = new List<IslandAccum>(islandsByRoot.Values);
            islands.Sort(CompareIslands);

            // Shared by all islands, so PickColor's HSV attempts never give the same RGB to two
            // islands.
            var usedColours = new HashSet<int>();
            for (int i = 0; i < islands.Count; i++)
            {
                islands[i].Id = i;
                islands[i].Color = PickColor(i, usedColours);
            }

            // ---- draw ----
            Color32[] wire = NewBuffer(w, h);
            Color32[] fill = NewBuffer(w, h);
            Color32 white = new Color32(255, 255, 255, 255);

            // Islands are drawn in sorted order, so a smaller island that overlaps a larger one in
            // UV space paints over it in the mask.
            for (int i = 0; i < islands.Count; i++)
            {
                IslandAccum acc = islands[i];
                foreach (int ti in acc.Triangles)
                {
                    Vector2 p0 = ToPixel(uvs[tris[ti]], w, h);
                    Vector2 p1 = ToPixel(uvs[tris[ti + 1]], w, h);
                    Vector2 p2 = ToPixel(uvs[tris[ti + 2]], w, h);

                    // The outline drawn after the fill keeps slivers visible in the island colour
                    // when they are too thin to cover any pixel centre.
                    FillTriangle(fill, w, h, p0, p1, p2, acc.Color);
                    DrawLine(fill, w, h, p0, p1, acc.Color);
                    DrawLine(fill, w, h, p1, p2, acc.Color);
                    DrawLine(fill, w, h, p2, p0, acc.Color);

                    DrawLine(wire, w, h, p0, p1, white);
                    DrawLine(wire, w, h, p1, p2, white);
                    DrawLine(wire, w, h, p2, p0, white);
                }
            }

            // The wireframe is written first; if that write throws, the mask file is not written.
            WritePng(a.Path, wire, w, h);
            WritePng(a.IslandPath, fill, w, h);

            // ---- report ----
            var result = new JObject();
            result["ok"] = true;
            result["renderer"] = rend.name;
            result["origin"] = resolvedOrigin;
            result["mesh"] = mesh.name;
            result["vertexCount"] = uvs.Length;
            // vertexCount reports the UV array length, and triangleCount counts triangles across
            // the selected sub-meshes only.
            result["triangleCount"] = tris.Count / 3;
            result["subMeshCount"] = subMeshCount;
            if (a.SubMesh.HasValue) result["subMesh"] = a.SubMesh.Value;
            result["width"] = w;
            result["height"] = h;
            result["sizeSource"] = sizeSource;
            result["vertexSource"] = vertexSource;
            // Present only when at least one triangle corner lay outside the 0..1 range by more
            // than the tolerance.
            if (outOfRange > 0) result["uvOutOfRange"] = outOfRange;
            result["path"] = a.Path;
            result["islandPath"] = a.IslandPath;
            result["rendererWorldBounds"] = BoundsJson(rend.bounds);

            result["islandCount"] = islands.Count;
            var arr = new JArray();
            foreach (var isl in islands) arr.Add(isl.ToJson());
            result["islands"] = arr;

            return result;
        }

        /// <summary>Primary key: most triangles first. Tie-break: union-find root id. Deterministic.</summary>
        private static int CompareIslands(IslandAccum x, IslandAccum y)
        {
            // Example: islands with 40, 12 and 12 triangles and roots 7 and 3 sort as the 40
            // first, then root 3, then root 7.
            int c = y.Triangles.Count.CompareTo(x.Triangles.Count);
            if (c != 0) return c;
            return x.Root.CompareTo(y.Root);
        }

        // ---------- mesh helpers ----------

        private static Mesh GetSharedMesh(Renderer rend)
        {
            // A SkinnedMeshRenderer answers with its own sharedMesh and is never checked for a
            // MeshFilter. Any other renderer needs a MeshFilter on the same GameObject; otherwise
            // the result is null and Build throws.
            var skinned = rend as SkinnedMeshRenderer;
            if (skinned != null) return skinned.sharedMesh;

            MeshFilter mf = rend.GetComponent<MeshFilter>();
            return mf != null ? mf.sharedMesh : null;
        }

        /// <summary>World-space vertices. Tries SkinnedMeshRenderer.BakeMesh first, then falls back to
        /// sharedMesh pushed through the renderer's local-to-world matrix.</summary>
        private static Vector3[] GetWorldVertices(Renderer rend, Mesh mesh, out string source)
        {
            Vector3[] local = null;
            source = "none";

            var skinned = rend as SkinnedMeshRenderer;
            if (skinned != null)
            {
                Mesh baked = null;
                try
                {
                    // A temporary Mesh receives the skinned pose. Its vertices are copied out as
                    // an array before the finally block destroys it, so the baked mesh does not
                    // outlive this call.
                    baked = new Mesh();
                    skinned.BakeMesh(baked);
                    local = baked.vertices;
                    source = "bakeMesh";
                }
                catch
                {
                    // Any bake failure falls through to the shared-mesh fallback below.
                    local = null;
                }
                finally
                {
                    if (baked != null) UnityEngine.Object.Destroy(baked);
                }
            }

            // Reached when the renderer is not skinned, baking failed, or the bake produced no
            // vertices; the unposed shared mesh is used instead.
            if (local == null || local.Length == 0)
            {
                try
                {
                    local = mesh.vertices;
                    source = "sharedMesh";
                }
                catch
                {
                    source = "none";
                    return null;
                }
            }

            if (local == null || local.Length == 0)
            {
                source = "none";
                return null;
            }

            var world = new Vector3[local.Length];
            Transform t = rend.transform;

            // Baked vertices get only position and rotation, so the transform's scale is not
            // applied to them. The shared-mesh path uses the full local-to-world matrix, including
            // scale.
            if (source == "bakeMesh")
            {
                // BakeMesh already applies the rig; just place it in world space.
                Vector3 pos = t.position;
                Quaternion rot = t.rotation;
                for (int i = 0; i < local.Length; i++)
                    world[i] = pos + rot * local[i];
            }
            else
            {
                Matrix4x4 m = t.localToWorldMatrix;
                for (int i = 0; i < local.Length; i++)
                    world[i] = m.MultiplyPoint3x4(local[i]);
            }

            return world;
        }

        /// <summary>
        /// With no materialName, the first non-null material whose _MainTex has positive width and
        /// height wins. With a name, only materials whose FormatName result equals it are
        /// considered. Null leaves Build on its 1024 default.
        /// </summary>
        private static Texture ResolveMainTex(Renderer rend, string materialName)
        {
            Material[] mats = rend.sharedMaterials;
            if (mats == null) return null;

            foreach (var m in mats)
            {
                if (m == null) continue;
                if (!string.IsNullOrEmpty(materialName) &&
                    MakerRendererResolver.FormatName(m.name) != materialName) continue;

                if (!m.HasProperty("_MainTex")) continue;
                Texture tex = m.GetTexture("_MainTex");
                if (tex != null && tex.width > 0 && tex.height > 0) return tex;
            }

            return null;
        }

        // ---------- drawing ----------

        /// <summary>Transparent-black backing: alpha 0 everywhere outside the drawn triangles.</summary>
        private static Color32[] NewBuffer(int w, int h)
        {
            var buf = new Color32[w * h];
            Color32 clear = new Color32(0, 0, 0, 0);
            for (int i = 0; i < buf.Length; i++) buf[i] = clear;
            return buf;
        }

        private static void WritePng(string path, Color32[] buf, int w, int h)
        {
            // Pixels pass through a temporary RGBA32 Texture2D without mipmaps, which the finally
            // block destroys even if encoding throws. Texture2D rows start at the bottom, so
            // buffer row 0 (v = 0) becomes the bottom row of the PNG, and the image reads like a
            // usual UV view.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            byte[] bytes;
            try
            {
                tex.SetPixels32(buf);
                tex.Apply();
                bytes = tex.EncodeToPNG();
            }
            finally
            {
                UnityEngine.Object.Destroy(tex);
            }

            if (bytes == null || bytes.Length == 0)
                throw new Exception("maker_export_uv_map: EncodeToPNG returned empty bytes for " + path + ".");

            string dir = Path.GetDirectoryName(path);
            // Missing parent folders are created, and an existing file at the path is overwritten.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, bytes);
        }

        private static Vector2 ToPixel(Vector2 uv, int w, int h)
        {
            // Scales UV to pixel space without flipping or clamping: uv (0.5, 0.25) on 1024x512
            // gives (512, 128). UVs outside 0..1 map outside the image and are cut by Plot or by
            // FillTriangle's clamp.
            return new Vector2(uv.x * w, uv.y * h);
        }

        private static void Plot(Color32[] buf, int w, int h, int x, int y, Color32 c)
        {
            // Points off the image are dropped without error, which lets lines that run partly
            // outside 0..1 UV space be drawn up to the border.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            buf[y * w + x] = c;
        }

        /// <summary>Bresenham over 1px texel cells with no blending, so every touched pixel gets
        /// exactly the given colour.</summary>
        private static void DrawLine(Color32[] buf, int w, int h, Vector2 a, Vector2 b, Color32 c)
        {
            // Endpoints are rounded to the nearest texel. For a line from (0,0) to (3,1): dx = 3,
            // dy = 1 and err starts at 2, and the loop plots (0,0), (1,0), (2,1) and (3,1).
            int x0 = Mathf.RoundToInt(a.x), y0 = Mathf.RoundToInt(a.y);
            int x1 = Mathf.RoundToInt(b.x), y1 = Mathf.RoundToInt(b.y);

            int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;

            // The step cap of (w + h) * 4, which is 8192 for a 1024x1024 image, bounds the work
            // for very long lines from far-off UVs; such a line stops after that many steps.
            int guard = (w + h) * 4;
            while (guard-- > 0)
            {
                Plot(buf, w, h, x0, y0, c);
                if (x0 == x1 && y0 == y1) break;

                int e2 = err * 2;
                if (e2 > -dy) { err -= dy; x0 += sx; }
                if (e2 < dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Tests each pixel centre in the clamped bounding box with barycentric weights. A centre
        /// passes when both weights are non-negative and their sum is at most 1, so centres exactly
        /// on an edge are filled. Dividing by denom normalises the sign, so winding order does not
        /// matter.
        /// </summary>
        private static void FillTriangle(Color32[] buf, int w, int h, Vector2 a, Vector2 b, Vector2 c, Color32 col)
        {
            float minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
            float maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float minY = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
            float maxY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));

            int x0 = Mathf.Clamp(Mathf.FloorToInt(minX), 0, w - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(maxX), 0, w - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(minY), 0, h - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt(maxY), 0, h - 1);

            float denom = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            // A zero-area triangle with collinear corners gets no fill here; the outline drawn by
            // DrawLine still marks it.
            if (Mathf.Abs(denom) < 1e-9f) return; // degenerate

            float inv = 1f / denom;

            for (int y = y0; y <= y1; y++)
            {
                float py = y + 0.5f;
                for (int x = x0; x <= x1; x++)
                {
                    float px = x + 0.5f;
                    float b1 = ((b.x - a.x) * (py - a.y) - (b.y - a.y) * (px - a.x)) * inv;
                    float b2 = ((px - a.x) * (c.y - a.y) - (py - a.y) * (c.x - a.x)) * inv;
                    if (b1 < 0 || b2 < 0 || (b1 + b2) > 1) continue;

                    buf[y * w + x] = col;
                }
            }
        }

        // ---------- colours ----------

        /// <summary>Golden-ratio hue walk with alternating saturation and falling value so adjacent
        /// indexes stay distinguishable; channels are kept at 8 or above to stay off the black
        /// backing, and collisions retry with a shifted hue.</summary>
        private static Color32 PickColor(int index, HashSet<int> used)
        {
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // For index 1, the first attempt uses hue 0.618034, saturation 0.85 and value 1.0.
                // Each later attempt shifts the hue by 0.017, and value falls to about 0.67 by
                // attempt 15.
                float hue = (index * 0.618034f + attempt * 0.017f) % 1f;
                float sat = (attempt % 2 == 0) ? 0.85f : 0.60f;
                float val = 1.0f - ((attempt / 16f) * 0.35f);

                Color rgb = Color.HSVToRGB(hue, sat, val);
                byte r = (byte)Mathf.Clamp(Mathf.RoundToInt(rgb.r * 255f), 8, 255);
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(rgb.g * 255f), 8, 255);
                byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(rgb.b * 255f), 8, 255);

                // Packs the three bytes into one 24-bit key, so (200, 10, 8) becomes 13109768. Add
                // returning false means another island already owns that RGB.
                int key = (r << 16) | (g << 8) | b;
                if (used.Add(key)) return new Color32(r, g, b, 255);
            }

            // Exhausted hue/sat/val permutations: fall back to a colour derived from the index.
            int fallback = index + 1;
            byte fr = (byte)((fallback >> 16) & 0xFF);
            byte fgc = (byte)((fallback >> 8) & 0xFF);
            byte fb = (byte)(fallback & 0xFF);
            return new Color32(fr, fgc, fb, 255);
        }

        // ---------- json ----------

        private static JObject BoundsJson(Bounds b)
        {
            var o = new JObject();
            o["center"] = new JArray(Round(b.center.x), Round(b.center.y), Round(b.center.z));
            o["size"] = new JArray(Round(b.size.x), Round(b.size.y), Round(b.size.z));
            return o;
        }

        private static float Round(float v)
        {
            // Four decimal places keep the JSON short: 1.234567 becomes 1.2346.
            return (float)Math.Round(v, 4);
        }
    }
}
