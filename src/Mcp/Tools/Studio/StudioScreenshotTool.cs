/*
 * Renders the Studio scene through Camera.main into an off-screen texture and returns it as a PNG,
 * either inline as base64 or written to a file. Execute reads and range-checks width, height,
 * supersample and path on the calling thread, then runs Capture on the main thread, where the
 * Unity rendering and texture calls are made. Capture retargets the camera and, in transparent
 * mode, switches to a clear background and turns off post-effect components through
 * DisablePostEffects. It then reads the pixels back and shrinks them with Downscale when
 * supersampled. Its finally block restores the camera settings it changed and destroys the
 * textures it created, whether or not encoding succeeds.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Capture a PNG screenshot of the current Studio scene rendered through
    /// the main camera. UI overlays (Workspace / Timeline) are rendered by a
    /// separate camera and are NOT included in the capture, so the result
    /// reflects exactly what the user sees from the gameplay camera.
    ///
    /// Returned as an MCP image content block (type "image") with
    /// base64-encoded PNG data — vision-capable LLM clients (Claude Desktop
    /// etc.) treat that as model context natively, so the producing LLM
    /// can review the rendered scene visually.
    /// </summary>
    internal class StudioScreenshotTool : ITool
    {
        /// <summary>
        /// Output size used when width or height is omitted or null.
        /// </summary>
        private const int DefaultWidth = 800;
        private const int DefaultHeight = 600;
        /// <summary>
        /// Bounds on each output side; they are advertised in the schema and enforced again in
        /// Execute.
        /// </summary>
        private const int MinSide = 64;
        private const int MaxSide = 4096;
        /// <summary>
        /// Range for the render-resolution multiplier; 1 means no supersampling and no Downscale
        /// pass.
        /// </summary>
        private const int MinSupersample = 1;
        private const int MaxSupersample = 4;

        public string Name { get { return "studio_screenshot"; } }

        public string Description
        {
            get
            {
                return "Capture a PNG screenshot of the Studio scene via Camera.main. UI overlays (Workspace / Timeline / property panels) are rendered on a separate camera and are excluded. Defaults to 800x600; pass width/height to override. Omit path to get an inline image content block (base64 PNG); pass path (absolute, parent dir must exist) to write the PNG to disk and return {ok, path, width, height, bytes} instead. transparent=true renders a background-transparent PNG (post-effects like vignette / bloom / sunshafts are temporarily disabled so edges stay clean). supersample (1..4) renders at NxN and downscales for anti-aliasing. Disabled when Server.EnableScreenshot=false in BepInEx config.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                        {
                            { "width", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", MinSide },
                                    { "maximum", MaxSide },
                                    { "description", "Screenshot width in pixels (default 800)." }
                                }
                            },
                            { "height", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", MinSide },
                                    { "maximum", MaxSide },
                                    { "description", "Screenshot height in pixels (default 600)." }
                                }
                            },
                            { "path", new JObject
                                {
                                    { "type", "string" },
                                    { "description", "Absolute output path. When set, the PNG is written to disk (parent directory must already exist) and the tool returns JSON instead of a base64 image." }
                                }
                            },
                            { "transparent", new JObject
                                {
                                    { "type", "boolean" },
                                    { "description", "Render a background-transparent PNG. Post-effects are temporarily disabled while transparent so the alpha edges stay clean. Default false." }
                                }
                            },
                            { "supersample", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", MinSupersample },
                                    { "maximum", MaxSupersample },
                                    { "description", "Render-resolution multiplier for anti-aliasing (1..4). The frame is rendered at width*N x height*N and downscaled to width x height. Default 1." }
                                }
                            }
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Carries the encoded PNG and the output size out of the main-thread delegate; Width and
        /// Height are the requested output size, not the supersampled render size.
        /// </summary>
        private struct Shot
        {
            public byte[] Png;
            public int Width;
            public int Height;
        }

        public JObject Execute(JObject arguments)
        {
            int width = DefaultWidth;
            int height = DefaultHeight;
            string path = null;
            bool transparent = false;
            int supersample = 1;

            if (arguments != null)
            {
                if (arguments["width"] != null && arguments["width"].Type != JTokenType.Null)
                {
                    width = arguments["width"].Value<int>();
                }
                if (arguments["height"] != null && arguments["height"].Type != JTokenType.Null)
                {
                    height = arguments["height"].Value<int>();
                }
                if (arguments["path"] != null && arguments["path"].Type != JTokenType.Null)
                {
                    path = arguments["path"].Value<string>();
                }
                if (arguments["transparent"] != null && arguments["transparent"].Type != JTokenType.Null)
                {
                    transparent = arguments["transparent"].Value<bool>();
                }
                if (arguments["supersample"] != null && arguments["supersample"].Type != JTokenType.Null)
                {
                    supersample = arguments["supersample"].Value<int>();
                }
            }

            // All range checks run before any main-thread work, so invalid arguments never touch
            // the camera.
            if (width < MinSide || width > MaxSide)
            {
                throw new Exception("studio_screenshot: width must be between " + MinSide + " and " + MaxSide + ".");
            }
            if (height < MinSide || height > MaxSide)
            {
                throw new Exception("studio_screenshot: height must be between " + MinSide + " and " + MaxSide + ".");
            }
            if (supersample < MinSupersample || supersample > MaxSupersample)
            {
                throw new Exception("studio_screenshot: supersample must be between " + MinSupersample + " and " + MaxSupersample + ".");
            }

            // An empty path counts as absent and selects the inline image result.
            bool saveToDisk = !string.IsNullOrEmpty(path);
            if (saveToDisk)
            {
                // GetFullPath resolves a relative path against the process working directory; a
                // root path has no parent directory and is rejected, and the check runs before
                // rendering so a bad path costs no capture.
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                {
                    throw new Exception("studio_screenshot: parent directory of path does not exist: " + (dir ?? path));
                }
            }

            // For example, 800x600 with supersample 2 renders at 1600x1200; within the validated
            // limits the product is at most 4096 * 4 = 16384.
            int renderW = Math.Min(width * supersample, 16384);
            int renderH = Math.Min(height * supersample, 16384);

            // Capture runs on the main thread because it drives the camera and creates textures;
            // 20000 is passed as the second argument.
            Shot shot = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Capture(renderW, renderH, width, height, transparent);
            }, 20000);

            if (saveToDisk)
            {
                // The file is written on the calling thread after the capture returns;
                // File.WriteAllBytes overwrites an existing file at that path.
                System.IO.File.WriteAllBytes(path, shot.Png);

                JObject jsonOut = new JObject();
                jsonOut.Add("ok", true);
                jsonOut.Add("path", path);
                jsonOut.Add("width", shot.Width);
                jsonOut.Add("height", shot.Height);
                jsonOut.Add("bytes", shot.Png.Length);

                JObject contentBlock = new JObject();
                contentBlock.Add("type", "text");
                contentBlock.Add("text", jsonOut.ToString(Formatting.None));

                JArray contentArr = new JArray();
                contentArr.Add(contentBlock);

                JObject result = new JObject();
                result.Add("content", contentArr);
                return result;
            }

            // Inline mode sends the whole PNG base64-encoded inside the response, so larger sizes
            // make the response much bigger.
            string b64 = System.Convert.ToBase64String(shot.Png);

            JObject imageBlock = new JObject();
            imageBlock.Add("type", "image");
            imageBlock.Add("data", b64);
            imageBlock.Add("mimeType", "image/png");

            // Trailing metadata as text block — clients that ignore the image
            // still get size info.
            JObject meta = new JObject();
            meta.Add("type", "text");
            meta.Add("text", "{\"width\":" + shot.Width + ",\"height\":" + shot.Height + ",\"bytes\":" + shot.Png.Length + "}");

            JArray content = new JArray();
            content.Add(imageBlock);
            content.Add(meta);

            JObject resultInline = new JObject();
            resultInline.Add("content", content);
            return resultInline;
        }

        /// <summary>
        /// Renders one frame at renderW x renderH and encodes it at outW x outH; it must run on the
        /// main thread because of the Unity calls it makes.
        /// </summary>
        private static Shot Capture(int renderW, int renderH, int outW, int outH, bool transparent)
        {
            // Camera.main is the first enabled camera tagged MainCamera; without one there is
            // nothing to render from.
            Camera cam = Camera.main;
            if (cam == null)
            {
                throw new Exception("studio_screenshot: Camera.main not found. Make sure Studio is active and a scene camera is tagged MainCamera.");
            }

            // 24-bit depth buffer so the scene depth-tests correctly off-screen; ARGB32 keeps an
            // alpha channel for transparent mode.
            RenderTexture rt = new RenderTexture(renderW, renderH, 24, RenderTextureFormat.ARGB32);
            // The active texture, target, clear flags and background are saved so the finally
            // block can put them back.
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture prevTarget = cam.targetTexture;
            CameraClearFlags prevFlags = cam.clearFlags;
            Color prevBg = cam.backgroundColor;

            System.Collections.Generic.List<MonoBehaviour> disabled = new System.Collections.Generic.List<MonoBehaviour>();
            Texture2D tex = null;
            Texture2D resized = null;

            try
            {
                if (transparent)
                {
                    // Clearing to fully transparent black leaves alpha 0 wherever no geometry
                    // draws.
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    DisablePostEffects(cam, disabled);
                }

                // Render draws a frame into rt right away; rt must then be made active because
                // ReadPixels copies from the active render target.
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;

                // Opaque shots use RGB24, which drops the alpha channel from the PNG.
                TextureFormat format = transparent ? TextureFormat.ARGB32 : TextureFormat.RGB24;
                tex = new Texture2D(renderW, renderH, format, false);
                tex.ReadPixels(new Rect(0, 0, renderW, renderH), 0, 0);
                tex.Apply();

                Texture2D outTex = tex;
                // Downscale only runs when supersampling made the render size differ from the
                // output size.
                if (renderW != outW || renderH != outH)
                {
                    resized = Downscale(tex, renderW, renderH, outW, outH, transparent);
                    outTex = resized;
                }

                byte[] png = outTex.EncodeToPNG();
                // The reported size is the requested output size even though the pixels were read
                // at render size.
                return new Shot { Png = png, Width = outW, Height = outH };
            }
            finally
            {
                // Restoring the target and active texture comes first, so the camera goes back to
                // its normal output even if reading or encoding threw.
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevActive;

                if (transparent)
                {
                    cam.clearFlags = prevFlags;
                    cam.backgroundColor = prevBg;
                    foreach (MonoBehaviour mb in disabled)
                    {
                        // The null check skips components destroyed in the meantime, since Unity's
                        // overloaded == treats destroyed objects as null.
                        if (mb != null) mb.enabled = true;
                    }
                }

                // Object.Destroy defers the actual destruction to the end of the frame.
                if (tex != null) UnityEngine.Object.Destroy(tex);
                if (resized != null) UnityEngine.Object.Destroy(resized);
                UnityEngine.Object.Destroy(rt);
            }
        }

        /// <summary>
        /// Box filter by an integer ratio: each destination pixel averages an xRatio x yRatio block
        /// that starts at (x*xRatio, y*yRatio); 1600x1200 to 800x600 gives a ratio of 2 and 4
        /// samples per pixel, and supersample 3 gives 9.
        /// </summary>
        private static Texture2D Downscale(Texture2D src, int srcW, int srcH, int dstW, int dstH, bool keepAlpha)
        {
            Texture2D dst = new Texture2D(dstW, dstH, keepAlpha ? TextureFormat.ARGB32 : TextureFormat.RGB24, false);

            // Integer division; since the render size is the output size times supersample, each
            // ratio equals the supersample factor.
            int xRatio = Math.Max(1, srcW / dstW);
            int yRatio = Math.Max(1, srcH / dstH);

            // One row buffer is reused for every output row and written with SetPixels one row at
            // a time.
            Color[] row = new Color[dstW];
            for (int y = 0; y < dstH; y++)
            {
                int srcBaseY = y * yRatio;
                for (int x = 0; x < dstW; x++)
                {
                    int srcBaseX = x * xRatio;

                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    int samples = 0;

                    for (int dy = 0; dy < yRatio; dy++)
                    {
                        for (int dx = 0; dx < xRatio; dx++)
                        {
                            Color px = src.GetPixel(srcBaseX + dx, srcBaseY + dy);
                            r += px.r;
                            g += px.g;
                            b += px.b;
                            a += px.a;
                            samples++;
                        }
                    }

                    // Without keepAlpha the averaged alpha is ignored and set to 1.
                    row[x] = new Color(r / samples, g / samples, b / samples, keepAlpha ? (a / samples) : 1f);
                }

                dst.SetPixels(0, y, dstW, 1, row);
            }

            dst.Apply();
            return dst;
        }

        /// <summary>
        /// Matches enabled MonoBehaviours on the camera by case-insensitive substrings of their
        /// type name; only components switched off here go into the list, so Capture re-enables
        /// exactly those and leaves components that were already disabled alone.
        /// </summary>
        private static void DisablePostEffects(Camera camera, System.Collections.Generic.List<MonoBehaviour> disabled)
        {
            MonoBehaviour[] components = camera.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour mb in components)
            {
                if (mb == null) continue;
                if (!mb.enabled) continue;
                string typeName = mb.GetType().Name;
                if (typeName.IndexOf("Vignette", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("Bloom", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("SunShafts", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("DepthOfField", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("AmplifyColor", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("ImageEffect", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    mb.enabled = false;
                    disabled.Add(mb);
                }
            }
        }

    }
}
