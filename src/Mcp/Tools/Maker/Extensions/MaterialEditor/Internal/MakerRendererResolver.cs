using System;
using System.Collections.Generic;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor.Internal
{
    /// <summary>
    /// Shared renderer / material lookup on the Maker character: the origin labels
    /// printed by maker_list_renderers and maker_list_chara_materials (body / hair:&lt;slot&gt; /
    /// accessory:&lt;slot&gt; / unknown), name- and origin-filtered lookups that throw instead of
    /// returning null, and a readable copy of any texture.
    /// </summary>
    internal static class MakerRendererResolver
    {
        /// <summary>
        /// Walk up the renderer's ancestor chain until we hit ChaInfo.objAccessory[i] or
        /// objHair[j]; otherwise report "body" for the known body mesh names and
        /// "unknown" for everything else.
        /// </summary>
        public static string ResolveOrigin(ChaControl cc, Renderer r)
        {
            if (r == null || r.transform == null) return "unknown";
            GameObject[] hairs = cc.objHair;
            GameObject[] accs = cc.objAccessory;
            // Starts at the renderer itself and walks upward, so the nearest slot root wins. At
            // each level, accessory slots are checked before hair slots.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (accs != null)
                    for (int i = 0; i < accs.Length; i++)
                        if (go == accs[i]) return "accessory:" + i;
                if (hairs != null)
                    for (int i = 0; i < hairs.Length; i++)
                        if (go == hairs[i]) return "hair:" + HairSlotName(i);
            }
            // Name match only when no slot root matched, so an accessory child that another
            // mod also called "o_body" is not tagged as body.
            string rn = r.name ?? "";
            // Prefix match, so "o_body_a" counts as body.
            if (rn.StartsWith("o_body") || rn.StartsWith("o_head") || rn.StartsWith("o_eye") ||
                rn.StartsWith("o_tang") || rn.StartsWith("o_eyelash") || rn.StartsWith("o_eyebrow"))
                return "body";
            return "unknown";
        }

        /// <summary>The renderer named rendererName (optionally of that origin); throws when absent or ambiguous.</summary>
        public static Renderer FindRenderer(ChaControl cc, string rendererName, string origin, string toolName)
        {
            if (string.IsNullOrEmpty(rendererName))
                throw new Exception(toolName + ": rendererName required.");
            string wanted = FormatName(rendererName);
            Renderer found = null;
            string foundOrigin = null;
            foreach (Renderer r in Renderers(cc, toolName))
            {
                if (r == null || FormatName(r.name) != wanted) continue;
                string o = ResolveOrigin(cc, r);
                if (!MatchesOrigin(o, origin)) continue;
                if (found == null) { found = r; foundOrigin = o; continue; }
                if (!string.Equals(o, foundOrigin, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(toolName + ": renderer '" + rendererName + "' is ambiguous (found on " +
                        foundOrigin + " and " + o + "); pass origin to pick one.");
            }
            if (found == null)
                throw new Exception(toolName + ": renderer '" + rendererName + "'" + OriginSuffix(origin) +
                    " not found on the Maker character. Use maker_list_renderers for valid names.");
            return found;
        }

        /// <summary>
        /// The material named materialName (optionally on that origin / renderer); throws when
        /// absent or when different materials of that name match. resolved = its renderer.
        /// </summary>
        public static Material FindMaterial(ChaControl cc, string materialName, string origin, string rendererName,
            string toolName, out Renderer resolved)
        {
            if (string.IsNullOrEmpty(materialName))
                throw new Exception(toolName + ": materialName required.");
            string wanted = FormatName(materialName);
            string wantedRenderer = string.IsNullOrEmpty(rendererName) ? null : FormatName(rendererName);
            Material found = null;
            resolved = null;
            var places = new List<string>();
            bool ambiguous = false;
            foreach (Renderer r in Renderers(cc, toolName))
            {
                if (r == null) continue;
                if (wantedRenderer != null && FormatName(r.name) != wantedRenderer) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                string o = null;
                foreach (Material m in mats)
                {
                    if (m == null || FormatName(m.name) != wanted) continue;
                    if (o == null) o = ResolveOrigin(cc, r);
                    // Origin is a property of the renderer, so one mismatch rules out the rest of
                    // this renderer's materials. The origin is resolved lazily, only once a name
                    // has matched.
                    if (!MatchesOrigin(o, origin)) break;
                    places.Add(r.name + " (" + o + ")");
                    if (found == null) { found = m; resolved = r; }
                    else if (m != found) ambiguous = true;
                }
            }
            if (found == null)
                throw new Exception(toolName + ": material '" + materialName + "'" + OriginSuffix(origin) +
                    (wantedRenderer != null ? " on renderer '" + rendererName + "'" : "") +
                    " not found on the Maker character. Use maker_list_chara_materials for valid names.");
            // Not-found is checked before ambiguity, so an empty match set always gives the
            // not-found message.
            if (ambiguous)
                throw new Exception(toolName + ": material '" + materialName + "' is ambiguous (on " +
                    string.Join(", ", places.ToArray()) + "); pass origin and/or rendererName to pick one.");
            return found;
        }

        /// <summary>Always a new readable RGBA32 Texture2D copy of tex (the caller destroys it).</summary>
        public static Texture2D ReadableCopy(Texture tex)
        {
            if (tex == null) throw new ArgumentNullException("tex");
            int width = tex.width;
            int height = tex.height;
            if (width <= 0 || height <= 0)
                throw new Exception("texture '" + tex.name + "' has invalid dimensions " + width + "x" + height + ".");
            // Blitting through a temporary RenderTexture lets ReadPixels copy textures that are
            // not CPU-readable or are compressed.
            RenderTexture tmp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prevActive = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, tmp);
                // ReadPixels reads from RenderTexture.active, so this has to be set before the
                // copy.
                RenderTexture.active = tmp;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // Restores the previous active target and releases the temporary even when the
                // copy throws.
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(tmp);
            }
        }

        /// <summary>Unity object name without its "(Instance)" suffixes.</summary>
        public static string FormatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("(Instance)", "").Replace(" Instance", "").Trim();
        }

        private static Renderer[] Renderers(ChaControl cc, string toolName)
        {
            if (cc == null || cc.gameObject == null)
                throw new Exception(toolName + ": ChaControl.gameObject is null.");
            // true includes renderers on inactive children, e.g. hidden accessories.
            return cc.gameObject.GetComponentsInChildren<Renderer>(true);
        }

        private static bool MatchesOrigin(string rendererOrigin, string origin)
        {
            return string.IsNullOrEmpty(origin) || string.Equals(rendererOrigin, origin, StringComparison.OrdinalIgnoreCase);
        }

        private static string OriginSuffix(string origin)
        {
            return string.IsNullOrEmpty(origin) ? "" : " (origin '" + origin + "')";
        }

        /// <summary>
        /// Slots 0 to 3 get names; any higher slot is printed as its number, e.g. "hair:5".
        /// </summary>
        private static string HairSlotName(int idx)
        {
            switch (idx)
            {
                case 0: return "back";
                case 1: return "front";
                case 2: return "side";
                case 3: return "extension";
                default: return idx.ToString();
            }
        }
    }
}
