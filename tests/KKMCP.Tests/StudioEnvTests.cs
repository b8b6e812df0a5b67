/*
 * Tests the studio environment tools through the shared "game" fixture: camera and presets, map,
 * lights, ambient and background, shadows, post effects, scene files and screenshots. Each test
 * sets values with a tool and reads them back with a getter, and checks errors by their text.
 * Screenshots are checked by reading the PNG bytes directly. Ihdr takes the size and colour type
 * from the header, and FirstPixel inflates the image data to read the top-left pixel's colour. The
 * constructor enters studio mode before every test.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Studio camera, map, lights, effects, scene files and screenshot, through MCP.</summary>
    [Collection("game")]
    public class StudioEnvTests
    {
        private readonly GameFixture g;

        public StudioEnvTests(GameFixture g)
        {
            this.g = g;
            g.Enter("studio");
        }

        /// <summary>
        /// Reads as float so values compare exactly with the float literals in the tests.
        /// </summary>
        private static float[] F(JToken t) => t.Select(x => (float)x).ToArray();

        /// <summary>
        /// Turns a token into text for comparison. Numbers of either JSON type go through double
        /// with "R", so 3 and 3.0 both become "3". Arrays are joined with commas, and null stays
        /// null.
        /// </summary>
        private static string N(JToken t) => t is JArray a ? string.Join(",", a.Select(N))
            : t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? ((double)t).ToString("R") : t?.ToString();

        private int AddItem(int no) => (int)g.Json("add_item", new { group = 0, category = 0, itemId = no })["objectId"];

        /// <summary>
        /// Checks the PNG signature and that the first chunk is IHDR, at offset 12 after the 8-byte
        /// signature and 4-byte length. Width and height are read big-endian at 16 and 20, and the
        /// colour type at 25, after the bit depth byte.
        /// </summary>
        private static (int W, int H, byte ColorType) Ihdr(byte[] png)
        {
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png.Take(8).ToArray());
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
            // Reads a 4-byte big-endian integer at offset o.
            int Be(int o) => (png[o] << 24) | (png[o + 1] << 16) | (png[o + 2] << 8) | png[o + 3];
            return (Be(16), Be(20), png[25]);
        }

        /// <summary>The top-left pixel's bytes (every PNG filter leaves the first pixel of the first row as stored).</summary>
        private static byte[] FirstPixel(byte[] png)
        {
            var idat = new MemoryStream();
            // Each chunk takes 4 length bytes, 4 type bytes, the data and a 4-byte CRC, so the
            // next chunk starts 12 + len further on; all IDAT data is joined in order.
            for (int o = 8; o < png.Length; )
            {
                int len = (png[o] << 24) | (png[o + 1] << 16) | (png[o + 2] << 8) | png[o + 3];
                if (System.Text.Encoding.ASCII.GetString(png, o + 4, 4) == "IDAT") idat.Write(png, o + 8, len);
                o += 12 + len;
            }
            idat.Position = 0;
            // Row 0 begins with one filter-type byte, followed by at most four sample bytes of the
            // first pixel.
            var raw = new byte[5];
            // The joined IDAT data is one zlib stream, so only the first five inflated bytes are
            // needed.
            using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.ReadExactly(raw, 0, 5);
            // Drops the filter byte and keeps 4 bytes for colour type 6 (RGBA), or 3 otherwise,
            // which fits 8-bit RGB.
            return raw.Skip(1).Take(Ihdr(png).ColorType == 6 ? 4 : 3).ToArray();
        }

        [Fact]
        public void SetCamera_GetCameraReadsItBack_OmittedFieldsKept()
        {
            g.Text("studio_set_camera", new { pos = new[] { 1f, 2f, 3f }, rotate = new[] { 10f, 20f, 0f }, distance = new[] { 0f, 0f, -5f }, fov = 40f });
            // Sets only fov; pos, rotate and distance must keep the first call's values.
            g.Text("studio_set_camera", new { fov = 35f });
            var c = g.Json("studio_get_camera");
            Assert.Equal(new[] { 1f, 2f, 3f }, F(c["pos"]));
            Assert.Equal(new[] { 10f, 20f, 0f }, F(c["rotate"]));
            Assert.Equal(new[] { 0f, 0f, -5f }, F(c["distance"]));
            Assert.Equal(35f, (float)c["fov"]);
            Assert.Contains("fov must be in [1, 180]", g.Error("studio_set_camera", new { fov = 500f }));
            Assert.Contains("pos", g.Error("studio_set_camera", new { pos = new[] { 1f, 2f } }));
            // The rejected calls above left fov at 35.
            Assert.Equal(35f, (float)g.Json("studio_get_camera")["fov"]);
        }

        [Fact]
        public void CameraPreset_SaveThenLoad_RestoresTheCamera()
        {
            // Starts from a reset scene, after which preset 3 is expected to be empty.
            g.Text("studio_init_scene");
            Assert.Contains("empty", g.Error("studio_camera_preset", new { action = "load", index = 3 }));
            g.Text("studio_set_camera", new { pos = new[] { 4f, 5f, 6f }, fov = 50f });
            g.Text("studio_camera_preset", new { action = "save", index = 3 });
            g.Text("studio_set_camera", new { pos = new[] { 0f, 0f, 0f }, fov = 20f });
            g.Text("studio_camera_preset", new { action = "load", index = 3 });
            var c = g.Json("studio_get_camera");
            Assert.Equal(new[] { 4f, 5f, 6f }, F(c["pos"]));
            Assert.Equal(50f, (float)c["fov"]);
            Assert.Contains("out of range", g.Error("studio_camera_preset", new { action = "save", index = 99 }));
            Assert.Contains("action must be", g.Error("studio_camera_preset", new { action = "swap", index = 0 }));
        }

        [Fact]
        public void SetMap_GetMapReadsIt_MinusOneClears()
        {
            g.Text("studio_set_map", new { mapId = 2 });
            Assert.Equal(2, (int)g.Json("studio_get_map")["mapId"]);
            // -1 clears the map, and the getter reports -1.
            g.Text("studio_set_map", new { mapId = -1 });
            Assert.Equal(-1, (int)g.Json("studio_get_map")["mapId"]);
            Assert.Contains("mapId required", g.Error("studio_set_map", new { }));
        }

        [Fact]
        public void SetLight_ChangesTheOciLight_AndRejectsWrongTargets()
        {
            // Adds a light; its detail is read back from object info below.
            int light = (int)g.Json("studio_add_light", new { lightType = 2 })["objectId"];
            g.Text("studio_set_light", new { objectId = light, color = new[] { 1f, 0.5f, 0f }, intensity = 2f, range = 7f, spotAngle = 45f, enable = false });
            // The recursive JSONPath finds lightDetail wherever it sits in the object info.
            var d = g.Json("studio_object_info", new { objectId = light }).SelectToken("$..lightDetail");
            Assert.Equal(new[] { 1f, 0.5f, 0f }, F(d["color"]));
            Assert.Equal(2f, (float)d["intensity"]);
            Assert.Equal(7f, (float)d["range"]);
            Assert.Equal(45f, (float)d["spotAngle"]);
            Assert.False((bool)d["enabled"]);
            int item = AddItem(0);
            Assert.Contains("is not an OCILight", g.Error("studio_set_light", new { objectId = item, intensity = 1f }));
            Assert.Contains("not found", g.Error("studio_set_light", new { objectId = 999999, intensity = 1f }));
            // 200 is outside the allowed spot angle range.
            Assert.Contains("spotAngle must be in", g.Error("studio_set_light", new { objectId = light, spotAngle = 200f }));
        }

        [Fact]
        public void SetAmbientLight_GetEnvironmentReadsIt()
        {
            g.Text("studio_set_ambient_light", new { color = new[] { 0.1f, 0.2f, 0.3f }, intensity = 1.5f });
            var e = g.Json("studio_get_environment");
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, F(e["ambientColor"]));
            Assert.Equal(1.5f, (float)e["ambientIntensity"]);
        }

        [Fact]
        public void SetBackground_GetEnvironmentReadsIt()
        {
            g.Text("studio_set_background", new { color = new[] { 1f, 0f, 0f } });
            Assert.Equal(new[] { 1f, 0f, 0f }, F(g.Json("studio_get_environment")["backgroundColor"]));
            // A colour with one component is rejected.
            Assert.Contains("color [r,g,b] is required", g.Error("studio_set_background", new { color = new[] { 1f } }));
        }

        [Fact]
        public void SetShadow_GetEnvironmentReadsCharaShadow()
        {
            // shadowEnabled is sent as well, but only charaShadow is read back.
            g.Text("studio_set_shadow", new { charaShadow = false, shadowEnabled = false });
            Assert.False((bool)g.Json("studio_get_environment")["charaShadow"]);
            g.Text("studio_set_shadow", new { charaShadow = true });
            Assert.True((bool)g.Json("studio_get_environment")["charaShadow"]);
        }

        [Theory]
        [InlineData("studio_set_dof", "{enable:true,aperture:3.5,focalSize:0.25}", "dof", "{enabled:true,aperture:3.5,focalSize:0.25}")]
        [InlineData("studio_set_bloom", "{enable:true,intensity:1.25,threshold:0.5,blur:3}", "bloom", "{enabled:true,intensity:1.25,threshold:0.5,blur:3}")]
        [InlineData("studio_set_fog", "{enable:true,color:[0.25,0.5,0.75,1],height:2,startDistance:4}", "fog", "{enabled:true,color:[0.25,0.5,0.75,1],height:2,startDistance:4}")]
        [InlineData("studio_set_vignette", "{enable:false,intensity:0.75,chromaticAberration:0.5,blur:0.25}", "vignette", "{enabled:false,intensity:0.75,chromaticAberration:0.5,blur:0.25}")]
        [InlineData("studio_set_sunshafts", "{enable:true,intensity:2,blurRadius:3,maxRadius:0.5,sunColor:[1,0.5,0],sunThreshold:[0.5,0.5,0.5,1]}", "sunShafts", "{enabled:true,intensity:2,blurRadius:3,maxRadius:0.5,sunColor:[1,0.5,0,1],sunThreshold:[0.5,0.5,0.5,1]}")]
        [InlineData("studio_set_ssao", "{enable:false,intensity:0.5,powerExponent:2.5,bias:0.125,blurEnabled:false,blurRadius:3,blurPasses:2}", "ssao", "{enabled:false,intensity:0.5,powerExponent:2.5,bias:0.125,blurEnabled:false,blurRadius:3,blurPasses:2}")]
        public void SetEffect_GetSceneEffectsShowsIt(string tool, string args, string key, string expected)
        {
            g.Text(tool, JObject.Parse(args));
            var got = (JObject)g.Json("studio_get_scene_effects")[key];
            // Each expected field is compared as "key.name=value", so a failing case names the
            // field.
            foreach (var p in JObject.Parse(expected).Properties())
                Assert.Equal(key + "." + p.Name + "=" + N(p.Value), key + "." + p.Name + "=" + N(got[p.Name]));
        }

        [Fact]
        public void SaveInitLoad_RestoresObjectsAndSettings_ImportAdds()
        {
            g.Text("studio_init_scene");
            // Two items, whose ids must come back unchanged after save and load.
            int a = AddItem(0), b = AddItem(1);
            g.Text("studio_set_bloom", new { intensity = 1.75 });
            string path = Path.Combine(g.Root, "scene_env_" + Guid.NewGuid().ToString("N") + ".png");
            // The scene is saved as a PNG file, checked by its first two bytes.
            Assert.True((long)g.Json("studio_save_scene", new { path })["bytes"] > 0);
            Assert.Equal(new byte[] { 0x89, 0x50 }, File.ReadAllBytes(path).Take(2).ToArray());

            g.Text("studio_init_scene");
            Assert.Equal(0, (int)g.Json("tree")["count"]);
            // The reset removes all objects and returns bloom intensity away from 1.75.
            Assert.NotEqual(1.75f, (float)g.Json("studio_get_scene_effects")["bloom"]["intensity"]);

            Assert.Equal("load", (string)g.Json("studio_load_scene", new { path })["mode"]);
            var nodes = (JArray)g.Json("tree")["nodes"];
            // A normal load restores the same two ids and the bloom setting.
            Assert.Equal(new[] { a, b }, nodes.Select(n => (int)n["id"]).OrderBy(i => i).ToArray());
            Assert.Equal(1.75f, (float)g.Json("studio_get_scene_effects")["bloom"]["intensity"]);

            Assert.Equal("import", (string)g.Json("studio_load_scene", new { path, additive = true })["mode"]);
            // Importing additively adds the file's two objects to the two already loaded, giving
            // four.
            Assert.Equal(4, (int)g.Json("tree")["count"]);

            Assert.Contains("file not found", g.Error("studio_load_scene", new { path = Path.Combine(g.Root, "nope.png") }));
            string notScene = Path.Combine(g.Root, "UserData", "chara", "female", "sample_female.png");
            // A character card is not a scene file, so the load reports failure.
            Assert.Contains("LoadScene returned false", g.Error("studio_load_scene", new { path = notScene }));
            Assert.Contains("parent directory does not exist", g.Error("studio_save_scene", new { path = Path.Combine(g.Root, "no", "dir", "s.png") }));
        }

        [Fact]
        public void Screenshot_ReturnsPngOfAskedSize_InTheBackgroundColour()
        {
            // A pure green background, which the top-left pixel must show.
            g.Text("studio_set_background", new { color = new[] { 0f, 1f, 0f } });
            // CallRaw gives the image content block, which holds base64 PNG data.
            var r = g.CallRaw("studio_screenshot", new { width = 96, height = 64 });
            var img = r["result"]["content"][0];
            Assert.Equal("image/png", (string)img["mimeType"]);
            var png = Convert.FromBase64String((string)img["data"]);
            var (w, h, _) = Ihdr(png);
            Assert.Equal((96, 64), (w, h));
            Assert.Equal(new byte[] { 0, 255, 0 }, FirstPixel(png));
        }

        [Fact]
        public void Screenshot_SupersampleTransparentAndPath_AndRangeErrors()
        {
            g.Text("studio_set_background", new { color = new[] { 0f, 0f, 1f } });
            string path = Path.Combine(g.Root, "shot_" + Guid.NewGuid().ToString("N") + ".png");
            // With supersample 2 the reply and the file still report 80x72, so output size follows
            // width and height.
            var j = g.Json("studio_screenshot", new { width = 80, height = 72, supersample = 2, transparent = true, path });
            var (w, h, ct) = Ihdr(File.ReadAllBytes(path));
            Assert.Equal((80, 72, 80, 72), ((int)j["width"], (int)j["height"], w, h));
            Assert.Equal(6, ct); // RGBA: the transparent shot keeps alpha
            // The transparent shot's top-left pixel has every byte 0, alpha included.
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, FirstPixel(File.ReadAllBytes(path)));
            var after = Convert.FromBase64String((string)g.CallRaw("studio_screenshot", new { width = 64, height = 64 })["result"]["content"][0]["data"]);
            Assert.Equal(new byte[] { 0, 0, 255 }, FirstPixel(after)); // background restored after the transparent shot
            // Width 10 is below the allowed range, and so is supersample 9 on the next line.
            Assert.Contains("width must be between", g.Error("studio_screenshot", new { width = 10 }));
            Assert.Contains("supersample must be between", g.Error("studio_screenshot", new { supersample = 9 }));
        }
    }
}
