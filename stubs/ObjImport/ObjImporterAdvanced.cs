// Stand-in for ObjImport.ObjImporterAdvanced: reads a Wavefront .obj file (v, vt, vn, f, o/g) into one Mesh per object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ObjImport
{
    public partial class ObjImporterAdvanced
    {
        private const int MaxVertices16 = 65535;

        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector2> _vt = new List<Vector2>();
        private readonly List<Vector3> _vn = new List<Vector3>();

        /// <summary>One mesh per o/g object with faces (fan-triangulated polygons; x mirrored into Unity's left-handed space).
        /// Without is32bit an object with more than 65535 vertices is split into several meshes.</summary>
        public List<Mesh> ImportFile(string path, bool is32bit)
        {
            _v.Clear(); _vt.Clear(); _vn.Clear();
            var meshes = new List<Mesh>();
            Part part = new Part("default", is32bit);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "v": _v.Add(new Vector3(-F(t, 1), F(t, 2), F(t, 3))); break;
                    case "vt": _vt.Add(new Vector2(F(t, 1), F(t, 2))); break;
                    case "vn": _vn.Add(new Vector3(-F(t, 1), F(t, 2), F(t, 3))); break;
                    case "o":
                    case "g":
                        part.Finish(meshes);
                        part = new Part(t.Length > 1 ? string.Join(" ", t, 1, t.Length - 1) : "object" + meshes.Count, is32bit);
                        break;
                    case "f":
                        var corners = new int[t.Length - 1][];
                        for (int i = 1; i < t.Length; i++) corners[i - 1] = Corner(t[i]);
                        for (int i = 1; i + 1 < corners.Length; i++) part.AddTriangle(corners[0], corners[i + 1], corners[i], this);
                        break;
                }
            }
            part.Finish(meshes);
            return meshes;
        }

        private static float F(string[] t, int i)
        {
            return i < t.Length ? float.Parse(t[i], CultureInfo.InvariantCulture) : 0f;
        }

        /// <summary>"v", "v/vt", "v//vn" or "v/vt/vn" as 0-based indices (-1 when absent; negative .obj indices count from the end).</summary>
        private int[] Corner(string s)
        {
            string[] p = s.Split('/');
            return new[] { Index(p, 0, _v.Count), Index(p, 1, _vt.Count), Index(p, 2, _vn.Count) };
        }

        private static int Index(string[] p, int i, int count)
        {
            if (i >= p.Length || p[i].Length == 0) return -1;
            int n = int.Parse(p[i], CultureInfo.InvariantCulture);
            int index = n < 0 ? count + n : n - 1;
            if (index < 0 || index >= count) throw new FormatException("obj index " + n + " out of range");
            return index;
        }

        private sealed class Part
        {
            private readonly string _name;
            private readonly bool _is32bit;
            private readonly Dictionary<string, int> _map = new Dictionary<string, int>();
            private readonly List<Vector3> _verts = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<int> _tris = new List<int>();
            private bool _hasNormals = true;
            private readonly List<Mesh> _pieces = new List<Mesh>();

            public Part(string name, bool is32bit) { _name = name; _is32bit = is32bit; }

            public void AddTriangle(int[] a, int[] b, int[] c, ObjImporterAdvanced src)
            {
                if (!_is32bit && _verts.Count + 3 > MaxVertices16) Flush();
                _tris.Add(Vertex(a, src)); _tris.Add(Vertex(b, src)); _tris.Add(Vertex(c, src));
            }

            private int Vertex(int[] k, ObjImporterAdvanced src)
            {
                string key = k[0] + "/" + k[1] + "/" + k[2];
                int index;
                if (_map.TryGetValue(key, out index)) return index;
                index = _verts.Count;
                _verts.Add(src._v[k[0]]);
                _uvs.Add(k[1] >= 0 ? src._vt[k[1]] : Vector2.zero);
                _normals.Add(k[2] >= 0 ? src._vn[k[2]] : Vector3.zero);
                if (k[2] < 0) _hasNormals = false;
                _map[key] = index;
                return index;
            }

            /// <summary>Adds this object's meshes to output, named after the object (with _0, _1.. when split).</summary>
            public void Finish(List<Mesh> output)
            {
                Flush();
                for (int i = 0; i < _pieces.Count; i++) _pieces[i].name = _pieces.Count > 1 ? _name + "_" + i : _name;
                output.AddRange(_pieces);
                _pieces.Clear();
            }

            private void Flush()
            {
                if (_tris.Count == 0) return;
                var mesh = new Mesh();
                mesh.vertices = _verts.ToArray();
                mesh.uv = _uvs.ToArray();
                mesh.triangles = _tris.ToArray();
                if (_hasNormals) mesh.normals = _normals.ToArray();
                else mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _pieces.Add(mesh);
                _map.Clear(); _verts.Clear(); _uvs.Clear(); _normals.Clear(); _tris.Clear();
                _hasNormals = true;
            }
        }
    }
}
