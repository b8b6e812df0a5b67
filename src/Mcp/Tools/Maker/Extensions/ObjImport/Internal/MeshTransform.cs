using System.Collections.Generic;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.ObjImport.Internal
{
    /// <summary>
    /// Scale / mirror a Unity mesh in place before it is handed to ObjImport's remeshObject. Used by maker_import_obj to
    /// resize or flip a custom .obj accessory. Pure managed transform — no reflection needed.
    /// </summary>
    internal static class MeshTransform
    {
        /// <summary>Uniformly scale and/or negate each axis of every vertex (+ normals) of the given meshes. scale==1 and
        /// no flips leaves the geometry untouched. An odd number of flipped axes also reverses the winding.</summary>
        public static void ApplyScaleAndFlip(List<Mesh> meshes, float scale, bool flipX, bool flipY, bool flipZ)
        {
            if (meshes == null) return;
            for (var m = 0; m < meshes.Count; m++)
            {
                var mesh = meshes[m];
                if (mesh == null) continue;
                ApplyScaleAndFlip(mesh, scale, flipX, flipY, flipZ);
            }
        }

        public static void ApplyScaleAndFlip(Mesh mesh, float scale, bool flipX, bool flipY, bool flipZ)
        {
            // This is an exact float comparison. With scale 1 and no flips, the vertices and
            // normals are not rewritten, but bounds are still recalculated below.
            var hasScale = scale != 1f;
            if (hasScale || flipX || flipY || flipZ)
            {
                var verts = mesh.vertices;
                // If the mesh has no normals this array is empty and the normal loop does nothing.
                var normals = mesh.normals;
                for (var i = 0; i < verts.Length; i++)
                {
                    var p = verts[i];
                    if (hasScale) { p.x *= scale; p.y *= scale; p.z *= scale; }
                    if (flipX) p.x = -p.x;
                    if (flipY) p.y = -p.y;
                    if (flipZ) p.z = -p.z;
                    verts[i] = p;
                }
                // Unity's mesh.vertices returns a copy, so the edited array must be assigned back.
                // The same applies to normals and triangles below.
                mesh.vertices = verts;
                // Normals are only negated, never scaled, because a uniform scale does not change
                // their direction.
                if (flipX || flipY || flipZ)
                {
                    for (var i = 0; i < normals.Length; i++)
                    {
                        var n = normals[i];
                        if (flipX) n.x = -n.x;
                        if (flipY) n.y = -n.y;
                        if (flipZ) n.z = -n.z;
                        normals[i] = n;
                    }
                    mesh.normals = normals;
                }
            }

            // An odd number of flipped axes is a reflection, which reverses triangle winding — swap two indices of each triangle.
            var flipCount = (flipX ? 1 : 0) + (flipY ? 1 : 0) + (flipZ ? 1 : 0);
            // Two flips equal a 180° rotation and keep the winding. For example, flipX+flipY keeps
            // it, while flipX alone or all three flips reverse it.
            if (flipCount == 1 || flipCount == 3)
            {
                var tris = mesh.triangles;
                // The t + 2 bound skips any trailing incomplete triple rather than indexing past
                // the end.
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var tmp = tris[t + 1];
                    tris[t + 1] = tris[t + 2];
                    tris[t + 2] = tmp;
                }
                mesh.triangles = tris;
            }

            // Bounds are recomputed because culling would otherwise use the pre-transform extent.
            mesh.RecalculateBounds();
        }
    }
}
