// Stand-in for the ObjImport plug-in (KK_ObjImport.dll): puts meshes imported from .obj files onto a character's accessory.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ObjImport
{
    [BepInPlugin("org.njaecha.plugins.objimport", "ObjImport", "2.1")]
    public partial class ObjImport : BaseUnityPlugin
    {
        /// <summary>Swaps the meshes of the accessory's renderers for the given ones (one renderer per mesh; extra renderers are
        /// copied from the first). False when the accessory has no mesh renderer.</summary>
        public static bool remeshObject(ChaControl chaControl, int coordinateType, int slot, object accessoryComponent, List<Mesh> meshes)
        {
            var component = accessoryComponent as Component;
            if (chaControl == null || component == null || meshes == null || meshes.Count == 0) return false;

            var filters = new List<MeshFilter>();
            foreach (MeshFilter mf in component.GetComponentsInChildren<MeshFilter>(true))
                if (mf != null && mf.GetComponent<MeshRenderer>() != null) filters.Add(mf);
            var skinned = new List<SkinnedMeshRenderer>(component.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (filters.Count == 0 && skinned.Count == 0) return false;

            for (int i = 0; i < meshes.Count; i++)
            {
                if (i < filters.Count) filters[i].sharedMesh = meshes[i];
                else if (i - filters.Count < skinned.Count) skinned[i - filters.Count].sharedMesh = meshes[i];
                else
                {
                    Renderer first = filters.Count > 0 ? (Renderer)filters[0].GetComponent<MeshRenderer>() : skinned[0];
                    var go = new GameObject(meshes[i].name ?? ("ObjImport_" + i));
                    go.transform.SetParent(first.transform.parent, false);
                    go.transform.localPosition = first.transform.localPosition;
                    go.transform.localRotation = first.transform.localRotation;
                    go.transform.localScale = first.transform.localScale;
                    go.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                    var extra = go.AddComponent<MeshRenderer>();
                    extra.sharedMaterials = first.sharedMaterials;
                    var acc = component as ChaAccessoryComponent;
                    if (acc != null)
                    {
                        var rends = new List<Renderer>(acc.rendNormal ?? new Renderer[0]) { extra };
                        acc.rendNormal = rends.ToArray();
                    }
                }
            }
            // Renderers left without an imported mesh are hidden.
            for (int i = meshes.Count; i < filters.Count; i++) filters[i].GetComponent<MeshRenderer>().enabled = false;
            for (int i = meshes.Count - filters.Count; i < skinned.Count; i++) if (i >= 0) skinned[i].enabled = false;
            return true;
        }
    }
}
