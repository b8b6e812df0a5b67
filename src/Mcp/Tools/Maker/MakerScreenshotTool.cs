/*
 * Renders the main camera into an off-screen texture of the requested size and returns it as a
 * base64 PNG image block plus a small JSON size block. Execute applies defaults, checks the size
 * range and runs Capture through KKMCPPlugin.RunOnMainThreadSync. Capture points Camera.main at a
 * temporary RenderTexture and renders once. It then copies the pixels into an RGB24 texture and
 * encodes it. Afterwards it restores the camera target and the active render texture it found.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>
    /// Capture the main camera's current view as a PNG and return it as an MCP image
    /// content block. Useful for feeding the preview back to a vision model.
    ///
    /// Pattern: render to RenderTexture → ReadPixels → EncodeToPNG → base64. Uses
    /// Camera.main (Maker's primary view camera). Width/height are capped
    /// at 4096 to avoid runaway allocation when the model asks for huge previews.
    /// </summary>
    internal class MakerScreenshotTool : ITool
    {
        /// <summary>
        /// The default is 800 by 600. Each side must lie between MinSide and MaxSide inclusive, and
        /// the same limits are published in the input schema.
        /// </summary>
        private const int DefaultWidth = 800;
        private const int DefaultHeight = 600;
        private const int MinSide = 64;
        private const int MaxSide = 4096;

        public string Name { get { return "maker_screenshot"; } }

        public string Description
        {
            get
            {
                return "Capture a PNG screenshot of the Maker preview via Camera.main and return it as an " +
                       "image content block (base64 PNG). Defaults to " + DefaultWidth + "x" + DefaultHeight +
                       "; pass width/height to override. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["width"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = MinSide,
                            ["maximum"] = MaxSide,
                            ["description"] = "Screenshot width in pixels (default " + DefaultWidth + ")."
                        },
                        ["height"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = MinSide,
                            ["maximum"] = MaxSide,
                            ["description"] = "Screenshot height in pixels (default " + DefaultHeight + ")."
                        }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            int width = DefaultWidth;
            int height = DefaultHeight;
            // Null arguments, or width or height that are missing or null, fall back to the
            // defaults independently of each other.
            if (arguments != null)
            {
                if (arguments["width"] != null && arguments["width"].Type != JTokenType.Null)
                    width = arguments["width"].Value<int>();
                if (arguments["height"] != null && arguments["height"].Type != JTokenType.Null)
                    height = arguments["height"].Value<int>();
            }

            // The limits are inclusive: 64 and 4096 pass, while 63 or 4097 throw before any
            // rendering happens.
            if (width < MinSide || width > MaxSide)
                throw new Exception("maker_screenshot: width must be between " + MinSide + " and " + MaxSide + ".");
            if (height < MinSide || height > MaxSide)
                throw new Exception("maker_screenshot: height must be between " + MinSide + " and " + MaxSide + ".");

            // Must run on Unity main thread — Camera.Render / ReadPixels are GPU calls.
            Shot shot = KKMCPPlugin.RunOnMainThreadSync(() => Capture(width, height), 15000);

            string base64 = Convert.ToBase64String(shot.Png);

            // The size block is built by string concatenation; for the defaults it reads
            // {"width":800,"height":600,"bytes":N}.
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
                        ["text"] = "{\"width\":" + shot.Width + ",\"height\":" + shot.Height +
                                   ",\"bytes\":" + shot.Png.Length + "}"
                    }
                }
            };
        }

        /// <summary>
        /// Holds the encoded PNG and its size; Width and Height simply repeat the requested size.
        /// </summary>
        private struct Shot { public byte[] Png; public int Width; public int Height; }

        private static Shot Capture(int width, int height)
        {
            // Camera.main is the enabled camera tagged MainCamera, and without one the capture
            // fails with the message below.
            Camera cam = Camera.main;
            if (cam == null)
                throw new Exception("maker_screenshot: Camera.main not found. Enter Maker or " +
                                    "ensure a camera is tagged MainCamera.");

            // A 24-bit depth buffer lets the render depth-test the scene normally.
            RenderTexture rt = new RenderTexture(width, height, 24);
            RenderTexture priorActive = RenderTexture.active;
            // The camera's own target is saved so that its normal output can be restored after
            // this one-off render.
            RenderTexture priorTarget = cam.targetTexture;
            Texture2D tex = null;
            try
            {
                cam.targetTexture = rt;
                // Render draws a single frame into rt right now, independent of the normal render
                // loop.
                cam.Render();

                RenderTexture.active = rt;
                // RGB24 with no mipmaps drops alpha, so the PNG has three channels.
                tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                // ReadPixels copies from RenderTexture.active, which was set to rt on the line
                // before.
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();

                byte[] png = tex.EncodeToPNG();
                return new Shot { Png = png, Width = width, Height = height };
            }
            finally
            {
                // The camera target and the active texture are restored before rt is destroyed, so
                // neither is left pointing at a freed texture.
                cam.targetTexture = priorTarget;
                RenderTexture.active = priorActive;
                // Object.Destroy is deferred to the end of the frame, so the PNG bytes already
                // taken stay valid.
                if (tex != null) UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(rt);
            }
        }
    }
}
