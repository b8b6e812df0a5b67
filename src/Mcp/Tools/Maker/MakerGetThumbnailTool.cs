/*
 * Loads the thumbnail image for one Maker part and returns it as a base64 PNG image block plus a
 * JSON text block of metadata. Execute checks the two integer arguments, then runs LoadThumbnail
 * through KKMCPPlugin.RunOnMainThreadSync and turns the returned Shot into the response.
 * LoadThumbnail resolves the part's list entry, reads its ThumbAB and ThumbTex keys, and loads the
 * texture through LoadTexture. LoadTexture finds CommonLib.LoadAsset<T> by reflection.
 * MakeReadable copies the texture into a new CPU-readable Texture2D so it can be PNG-encoded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Fetch the thumbnail Texture2D for a given Maker part and return it as a PNG
    /// base64 image.
    /// Looks up the part via ChaListControl.GetListInfo(categoryNo, partId), asks
    /// for ThumbAB + ThumbTex keys, then loads the asset via CommonLib.LoadAsset.
    /// </summary>
    internal class MakerGetThumbnailTool : ITool
    {
        private const BindingFlags AllInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Carries the encoded PNG, its pixel size and the part name out of the main-thread work,
        /// so Execute can build the response after that call returns.
        /// </summary>
        private struct Shot { public byte[] Png; public int Width; public int Height; public string PartName; }

        public string Name { get { return "maker_get_thumbnail"; } }

        public string Description
        {
            get
            {
                return "Return the PNG thumbnail for a single Maker part as an image content block. " +
                       "Resolves via ChaListControl.GetListInfo(categoryNo, partId) → " +
                       "ListInfoBase.GetInfo(ThumbAB/ThumbTex) → CommonLib.LoadAsset<Texture2D>. " +
                       "Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                JObject props = new JObject
                {
                    ["categoryNo"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = 0,
                        ["description"] = "ChaListDefine.CategoryNo enum value."
                    },
                    ["partId"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = 0,
                        ["description"] = "Part id within the category (as returned by maker_list_parts)."
                    }
                };
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = new JArray { "categoryNo", "partId" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null are both rejected, so the two cases give the
            // same error.
            if (arguments == null) throw new Exception("maker_get_thumbnail: arguments required.");
            if (arguments["categoryNo"] == null || arguments["categoryNo"].Type == JTokenType.Null)
                throw new Exception("maker_get_thumbnail: categoryNo required.");
            if (arguments["partId"] == null || arguments["partId"].Type == JTokenType.Null)
                throw new Exception("maker_get_thumbnail: partId required.");

            // Value<int> converts the token through Newtonsoft, so a value that cannot be read as
            // an integer throws here, before any main-thread work starts.
            int categoryNo = arguments["categoryNo"].Value<int>();
            int partId = arguments["partId"].Value<int>();

            // All asset and texture work happens inside the lambda; 10000 is the limit passed
            // here, against 15000 in the screenshot tool and 5000 in the list tool.
            Shot shot = KKMCPPlugin.RunOnMainThreadSync(() => LoadThumbnail(categoryNo, partId), 10000);

            string base64 = Convert.ToBase64String(shot.Png);

            // For categoryNo 105 and partId 3 the text block reads like
            // {"categoryNo":105,"partId":3,"partName":"...","width":...,"height":...,"bytes":...},
            // with the size taken from the readable copy.
            JObject meta = new JObject
            {
                ["categoryNo"] = categoryNo,
                ["partId"] = partId,
                ["partName"] = shot.PartName ?? "",
                ["width"] = shot.Width,
                ["height"] = shot.Height,
                ["bytes"] = shot.Png.Length
            };

            // The image block comes first and the metadata text block second.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "image",
                        ["data"] = base64,
                        ["mimeType"] = "image/png"
                    },
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = meta.ToString(Formatting.None)
                    }
                }
            };
        }

        /// <summary>
        /// Each failure along the way (no list control, unknown part, empty thumbnail keys, load
        /// returning null) throws with its own message rather than returning an empty Shot.
        /// </summary>
        private static Shot LoadThumbnail(int categoryNo, int partId)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            ChaListControl lstCtrl = chaCtrl.lstCtrl;
            if (lstCtrl == null)
                throw new Exception("maker_get_thumbnail: ChaListControl (cc.lstCtrl) not available.");

            // The integer is cast to the enum without a range check.
            ChaListDefine.CategoryNo catEnum = (ChaListDefine.CategoryNo)categoryNo;
            // The entry is first looked up through GetListInfo; if that gives null, the category
            // dictionary is searched directly by the same id.
            ListInfoBase listInfo = lstCtrl.GetListInfo(catEnum, partId);
            if (listInfo == null)
            {
                Dictionary<int, ListInfoBase> info = lstCtrl.GetCategoryInfo(catEnum);
                if (info != null && info.ContainsKey(partId)) listInfo = info[partId];
            }
            if (listInfo == null)
                throw new Exception("maker_get_thumbnail: part not found (category=" + categoryNo + ", id=" + partId + ").");

            string assetBundle = listInfo.GetInfo(ChaListDefine.KeyType.ThumbAB);
            string assetName = listInfo.GetInfo(ChaListDefine.KeyType.ThumbTex);
            // Both the bundle and the asset name must be non-empty before any load is attempted.
            if (string.IsNullOrEmpty(assetBundle) || string.IsNullOrEmpty(assetName))
                throw new Exception("maker_get_thumbnail: part has no thumbnail asset (ThumbAB/ThumbTex empty).");

            Texture2D raw = LoadTexture(assetBundle, assetName);
            if (raw == null)
                throw new Exception("maker_get_thumbnail: failed to load texture " + assetBundle + " / " + assetName + ".");

            // Thumbnail asset textures are typically non-readable (GPU-only). Blit
            // through a RenderTexture and ReadPixels so we get a real Texture2D to
            // encode.
            Texture2D readable = null;
            try
            {
                // The PNG and the reported width and height come from the copy, not from the
                // loaded texture.
                readable = MakeReadable(raw);
                byte[] png = readable.EncodeToPNG();
                return new Shot
                {
                    Png = png,
                    Width = readable.width,
                    Height = readable.height,
                    PartName = listInfo.Name ?? ""
                };
            }
            finally
            {
                // Only the copy made here is destroyed, so textures do not pile up across repeated
                // calls; the loaded asset itself is left alone.
                if (readable != null && readable != raw)
                    Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Resolves the loader by reflection on every call, then invokes it for Texture2D.
        /// </summary>
        private static Texture2D LoadTexture(string assetBundle, string assetName)
        {
            // CommonLib lives in an assembly whose exact name we don't know ahead of
            // time — scan the loaded assemblies for CommonLib.LoadAsset<T>.
            Type commonLib = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // Assemblies whose types cannot be enumerated are skipped rather than aborting the
                // search.
                try { types = asm.GetTypes(); } catch { continue; }
                for (int i = 0; i < types.Length; i++)
                {
                    // The match is on the simple type name only, so the first CommonLib met in
                    // assembly enumeration order wins, whatever its namespace.
                    if (types[i].Name == "CommonLib") { commonLib = types[i]; break; }
                }
                if (commonLib != null) break;
            }
            if (commonLib == null)
                throw new Exception("maker_get_thumbnail: CommonLib type not found in any loaded assembly.");

            MethodInfo load = null;
            // The first public static generic method named LoadAsset is taken, with no check on
            // its parameters at this point.
            foreach (MethodInfo m in commonLib.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "LoadAsset") continue;
                if (!m.IsGenericMethodDefinition) continue;
                load = m;
                break;
            }
            if (load == null)
                throw new Exception("maker_get_thumbnail: CommonLib.LoadAsset<T> not found.");

            MethodInfo generic = load.MakeGenericMethod(new Type[] { typeof(Texture2D) });
            ParameterInfo[] ps = generic.GetParameters();
            object result;
            // With four parameters the call passes the bundle, the asset name, false and an empty
            // string. With two it passes only the bundle and name. Any other count is also tried
            // with the four-argument form.
            if (ps.Length == 4)
                result = generic.Invoke(null, new object[] { assetBundle, assetName, false, "" });
            else if (ps.Length == 2)
                result = generic.Invoke(null, new object[] { assetBundle, assetName });
            else
                result = generic.Invoke(null, new object[] { assetBundle, assetName, false, "" });

            // The as-cast turns a result of any other type into null, which LoadThumbnail reports
            // as a failed load.
            return result as Texture2D;
        }

        /// <summary>
        /// Returns a new texture the same size as source. It draws source into a temporary
        /// RenderTexture and reads those pixels back.
        /// </summary>
        private static Texture2D MakeReadable(Texture2D source)
        {
            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0,
                                                          RenderTextureFormat.Default,
                                                          RenderTextureReadWrite.Linear);
            // The active RenderTexture is global state, so it is saved here and put back in the
            // finally block even if a step throws.
            RenderTexture priorActive = RenderTexture.active;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(source.width, source.height);
                // ReadPixels reads from RenderTexture.active, which is why rt must be made active
                // on the line before.
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                tex.Apply();
                return tex;
            }
            finally
            {
                RenderTexture.active = priorActive;
                // Temporary render textures go back to Unity's pool rather than being destroyed.
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
