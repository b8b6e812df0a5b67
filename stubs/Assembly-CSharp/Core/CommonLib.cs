// Stand-in for the game's asset loader: thumbnails of the built-in part catalog as small generated textures.
using UnityEngine;

public static partial class CommonLib
{
    /// <summary>Loads a catalog asset; only Texture2D thumbnails named in the part list exist. Null when unknown.</summary>
    public static T LoadAsset<T>(string assetBundleName, string assetName, bool clone = false, string manifestName = "") where T : Object
    {
        var mgr = Manager.Character.Instance;
        ChaListControl list = mgr != null ? mgr.chaListCtrl : null;
        if (list == null || !list.HasThumbnail(assetBundleName, assetName)) return null;
        const int w = 64, h = 64;
        int hash = assetName.GetHashCode();
        var bg = new Color(((hash >> 16) & 0xFF) / 255f, ((hash >> 8) & 0xFF) / 255f, (hash & 0xFF) / 255f, 1f);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = assetName;
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool border = x < 3 || y < 3 || x >= w - 3 || y >= h - 3;
                bool disc = (x - 32) * (x - 32) + (y - 32) * (y - 32) < 18 * 18;
                px[y * w + x] = border ? Color.white : disc ? new Color(1f - bg.r, 1f - bg.g, 1f - bg.b, 1f) : bg;
            }
        tex.SetPixels(px);
        tex.Apply();
        return tex as T;
    }
}
