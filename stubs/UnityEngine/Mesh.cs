// Stand-in for UnityEngine.Mesh (geometry, sub-meshes, blend shapes) and SkinnedMeshRenderer (blend-shape weights, BakeMesh).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        internal sealed class ShapeFrame { public float Weight; public Vector3[] Dv, Dn; }
        internal sealed class Shape { public string Name; public List<ShapeFrame> Frames = new List<ShapeFrame>(); }

        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        internal List<Shape> m_Shapes = new List<Shape>();
        public Bounds bounds { get; set; }

        public Mesh() { name = ""; }
        internal override Object CloneObject()
        {
            var m = new Mesh();
            m.CopyFrom(this);
            return m;
        }
        internal void CopyFrom(Mesh s)
        {
            name = s.name;
            m_Vertices = (Vector3[])s.m_Vertices.Clone(); m_Normals = (Vector3[])s.m_Normals.Clone();
            m_Uv = (Vector2[])s.m_Uv.Clone();
            m_SubMeshes = new List<int[]>(); foreach (var t in s.m_SubMeshes) m_SubMeshes.Add((int[])t.Clone());
            m_Shapes = new List<Shape>(s.m_Shapes);
            bounds = s.bounds;
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
        public Vector2[] uv { get { return Copy(m_Uv); } set { m_Uv = Copy(value); } }
        public int vertexCount { get { return m_Vertices.Length; } }
        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
        }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in m_SubMeshes) l.AddRange(s); return l.ToArray(); }
            // Replaces every sub-mesh with one holding a copy of the given indices, and changes
            // nothing else. Unity checks the indices against the vertex count and recalculates
            // bounds when triangles are assigned. This stub does neither, so bounds keeps its old
            // value until RecalculateBounds is called.
            set { m_SubMeshes = new List<int[]> { Copy(value) }; }
        }
        public int[] GetTriangles(int submesh) { CheckSub(submesh); return Copy(m_SubMeshes[submesh]); }
        void CheckSub(int s) { if (s < 0 || s >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds."); }
        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0];
            m_SubMeshes = new List<int[]> { new int[0] }; m_Shapes = new List<Shape>(); bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) b.Encapsulate(m_Vertices[i]);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var fn = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += fn; n[b] += fn; n[c] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public int blendShapeCount { get { return m_Shapes.Count; } }
        public string GetBlendShapeName(int shapeIndex) { CheckShape(shapeIndex); return m_Shapes[shapeIndex].Name; }
        public int GetBlendShapeIndex(string blendShapeName) { for (int i = 0; i < m_Shapes.Count; i++) if (m_Shapes[i].Name == blendShapeName) return i; return -1; }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices != null && deltaVertices.Length != m_Vertices.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: delta vertices array size must match vertex count");
            int idx = GetBlendShapeIndex(shapeName);
            Shape s;
            if (idx < 0) { s = new Shape { Name = shapeName }; m_Shapes.Add(s); }
            else
            {
                var old = m_Shapes[idx]; s = new Shape { Name = shapeName, Frames = new List<ShapeFrame>(old.Frames) }; m_Shapes[idx] = s;
                if (s.Frames.Count > 0 && frameWeight <= s.Frames[s.Frames.Count - 1].Weight) throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame");
            }
            s.Frames.Add(new ShapeFrame { Weight = frameWeight, Dv = Copy(deltaVertices), Dn = deltaNormals == null ? null : Copy(deltaNormals) });
        }
        public void ClearBlendShapes() { m_Shapes = new List<Shape>(); }
        void CheckShape(int i) { if (i < 0 || i >= m_Shapes.Count) throw new ArgumentException("Index out of bounds: blend shape index " + i); }

        // Adds the weighted deltas of every shape (weights in 0..100 like Unity) to the given vertices/normals.
        internal void ApplyShapes(IList<float> weights, Vector3[] verts, Vector3[] norms)
        {
            for (int s = 0; s < m_Shapes.Count && s < weights.Count; s++)
            {
                float w = weights[s]; var fr = m_Shapes[s].Frames;
                if (w == 0f || fr.Count == 0) continue;
                int hi = 0; while (hi < fr.Count - 1 && fr[hi].Weight < w) hi++;
                ShapeFrame f1 = fr[hi], f0 = hi > 0 ? fr[hi - 1] : null;
                float w0 = f0 != null ? f0.Weight : 0f, t = f1.Weight != w0 ? (w - w0) / (f1.Weight - w0) : 1f;
                for (int v = 0; v < verts.Length; v++)
                {
                    Vector3 a = f0 != null && f0.Dv != null && v < f0.Dv.Length ? f0.Dv[v] : Vector3.zero, b = f1.Dv != null && v < f1.Dv.Length ? f1.Dv[v] : Vector3.zero;
                    verts[v] += Vector3.LerpUnclamped(a, b, t);
                    if (norms != null && v < norms.Length)
                    {
                        Vector3 na = f0 != null && f0.Dn != null && v < f0.Dn.Length ? f0.Dn[v] : Vector3.zero, nb = f1.Dn != null && v < f1.Dn.Length ? f1.Dn[v] : Vector3.zero;
                        norms[v] += Vector3.LerpUnclamped(na, nb, t);
                    }
                }
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Mesh m_Mesh;
        readonly List<float> m_Weights = new List<float>();
        public Mesh sharedMesh { get { return IsAlive(m_Mesh) ? m_Mesh : null; } set { m_Mesh = value; } }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        protected SkinnedMeshRenderer() { bones = new Transform[0]; }
        internal override Mesh BoundsMesh() { return sharedMesh; }

        public float GetBlendShapeWeight(int index) { return index >= 0 && index < m_Weights.Count ? m_Weights[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value)
        {
            var m = sharedMesh;
            if (index < 0 || ((object)m != null && index >= m.blendShapeCount)) { Debug.LogError("SetBlendShapeWeight: index " + index + " out of range"); return; }
            while (m_Weights.Count <= index) m_Weights.Add(0f);
            m_Weights[index] = value;
        }
        /// <summary>
        /// Only blend-shape deltas are applied to the copied vertices and normals. bones and
        /// rootBone are ignored, whereas Unity's BakeMesh also deforms the mesh by the bone
        /// transforms.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if ((object)mesh == null) throw new ArgumentNullException("mesh");
            var src = sharedMesh;
            if ((object)src == null) { mesh.Clear(); return; }
            mesh.CopyFrom(src);
            mesh.ClearBlendShapes();
            var v = src.vertices; var n = src.normals;
            src.ApplyShapes(m_Weights, v, n.Length == v.Length ? n : null);
            if (n.Length == v.Length) for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            mesh.vertices = v; mesh.normals = n;
            mesh.RecalculateBounds();
        }
    }
}
