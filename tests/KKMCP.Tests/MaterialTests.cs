/*
 * Tests for the material-editing tools, in a studio flavour and a maker flavour, both in the
 * shared "game" collection. Studio tests load the sample card or add an item in every test and
 * address it by the returned objectId. Maker tests act on the maker's current character. Each
 * write is checked by listing materials or renderers again, or by exporting a texture and reading
 * its PNG header. Error tests pin the message each tool returns for an unknown material, renderer,
 * property or object.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>
    /// Shared by both test classes: PNG header reading, temporary paths and single-material lookup.
    /// </summary>
    internal static class MaterialTestUtil
    {
        /// <summary>Asserts the file is a PNG and returns (width, height) from its IHDR.</summary>
        public static (int W, int H) Png(string path)
        {
            // Reads the whole file. The first eight bytes must be the PNG signature, and the chunk
            // type at offset 12, after its four-byte length, must be IHDR.
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, b.Take(8).ToArray());
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(b, 12, 4));
            // Width and height are big-endian 32-bit values at bytes 16–19 and 20–23. For example
            // 00 00 00 10 gives 16.
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        }

        /// <summary>
        /// A new GUID for each call keeps exports from colliding. The path is absolute, which
        /// export requires.
        /// </summary>
        public static string TempPng() => Path.Combine(Path.GetTempPath(), "kkmcp-mat-" + Guid.NewGuid().ToString("N") + ".png");

        /// <summary>The single material entry (with its renderer's origin) a material list returns for an exact name.</summary>
        public static JObject Mat(JObject list, string name) =>
            list["renderers"].SelectMany(r => r["materials"].Select(m => { var o = (JObject)m.DeepClone(); o["origin"] = r["origin"]; return o; }))
                .Single(m => (string)m["material"] == name);
    }

    /// <summary>
    /// Studio-mode material tests. Each test builds its own objects, so changes to one object don't
    /// reach other tests.
    /// </summary>
    [Collection("game")]
    public class MaterialStudioTests
    {
        private readonly GameFixture g;

        /// <summary>
        /// Enters studio mode. Running after a maker test, this makes the fixture reload the game.
        /// </summary>
        public MaterialStudioTests(GameFixture g)
        {
            this.g = g;
            g.Enter("studio");
        }

        /// <summary>
        /// Each call loads the sample card as a new character in the scene and returns its
        /// objectId.
        /// </summary>
        private int Chara() => (int)g.Json("studio_load_chara", new { path = Path.Combine(g.Root, "UserData/chara/female/sample_female.png") })["objectId"];
        /// <summary>
        /// Adds item 0 of group 1, category 0, which lists a single p_chair material on the
        /// KKStandIn/Item shader.
        /// </summary>
        private int Chair() => (int)g.Json("add_item", new { group = 1, category = 0, itemId = 0 })["objectId"];
        /// <summary>
        /// nameFilter narrows the list, and Single then demands exactly one material with that
        /// exact name, throwing on none or on duplicates.
        /// </summary>
        private JObject Mat(int id, string name) => MaterialTestUtil.Mat(g.Json("studio_list_chara_materials", new { objectId = id, nameFilter = name }), name);
        /// <summary>
        /// Takes the first material of the first renderer, which for the chair is p_chair.
        /// </summary>
        private JObject ItemMat(int id) => (JObject)g.Json("studio_list_item_materials", new { objectId = id })["renderers"][0]["materials"][0];
        /// <summary>
        /// Listed property names have no leading underscore, for example "Glossiness". Single
        /// throws if the name is absent.
        /// </summary>
        private static JToken Prop(JObject mat, string name) => mat["properties"].Single(p => (string)p["name"] == name)["value"];

        [Fact]
        public void ToolsList_HasEveryMaterialToolWithMaterialEditorLoaded()
        {
            // Every name listed below must be registered.
            var names = g.Rpc("tools/list")["result"]["tools"].Select(t => (string)t["name"]).ToList();
            foreach (string t in ("studio_list_chara_materials studio_list_chara_renderers studio_export_chara_material_texture studio_set_chara_material " +
                "studio_set_chara_material_texture studio_set_chara_material_texture_transform studio_set_chara_material_shader studio_set_chara_material_render_queue " +
                "studio_set_chara_renderer_enabled studio_list_item_materials studio_set_item_material studio_set_item_material_shader maker_list_renderers " +
                "maker_list_chara_materials maker_export_chara_material_texture maker_export_uv_map maker_set_renderer_enabled maker_set_chara_material " +
                "maker_set_chara_material_texture maker_set_chara_material_shader maker_set_chara_material_render_queue maker_set_chara_material_texture_transform").Split(' '))
                Assert.Contains(t, names);
        }

        [Fact]
        public void ListCharaMaterials_ReportsShaderQueueOriginAndTextures()
        {
            int id = Chara();
            JObject face = Mat(id, "cf_m_face_00");
            Assert.Equal("KKStandIn/Skin", (string)face["shader"]);
            // The shader's own queue, 2000, is the same value that SetCharaMaterialShader reads
            // back when preserveRenderQueue is false.
            Assert.Equal(2000, (int)face["renderQueue"]);
            Assert.Equal("body", (string)face["origin"]);
            // textureProps use the underscored name, unlike the item property list.
            Assert.Equal(16, (int)face["textureProps"].Single(t => (string)t["property"] == "_MainTex")["width"]);
            var hair = g.Json("studio_list_chara_materials", new { objectId = id, originFilter = "hair" })["renderers"];
            // The sample card has three hair renderers, and each origin is "hair:" followed by the
            // slot.
            Assert.Equal(3, hair.Count());
            Assert.All(hair, r => Assert.StartsWith("hair:", (string)r["origin"]));
        }

        [Fact]
        public void ListCharaRenderers_FiltersByOriginAndName()
        {
            int id = Chara();
            var acc = g.Json("studio_list_chara_renderers", new { objectId = id, originFilter = "accessory" });
            // The card has one accessory, so Single holds.
            Assert.Equal("o_p_ao_head_000", (string)acc["renderers"].Single()["rendererName"]);
            var body = g.Json("studio_list_chara_renderers", new { objectId = id, rendererFilter = "O_BODY" })["renderers"].Single();
            Assert.Equal("body", (string)body["origin"]);
            // A renderer entry reports its material count, not the materials themselves.
            Assert.Equal(1, (int)body["materialCount"]);
        }

        [Fact]
        public void SetCharaRendererEnabled_ListShowsItAndIncludeDisabledHidesIt()
        {
            int id = Chara();
            // The reply names the renderer that was switched.
            Assert.Contains("o_tang", g.Text("studio_set_chara_renderer_enabled", new { objectId = id, rendererName = "o_tang", enabled = false }));
            // A disabled renderer is still listed by default, now with enabled false.
            Assert.False((bool)g.Json("studio_list_chara_renderers", new { objectId = id, rendererFilter = "o_tang" })["renderers"].Single()["enabled"]);
            // includeDisabled false drops it from the list altogether.
            Assert.Empty(g.Json("studio_list_chara_renderers", new { objectId = id, rendererFilter = "o_tang", includeDisabled = false })["renderers"]);
            Assert.Contains("no renderer named 'nope'", g.Error("studio_set_chara_renderer_enabled", new { objectId = id, rendererName = "nope", enabled = false }));
        }

        [Fact]
        public void ExportCharaMaterialTexture_WritesDecodablePng()
        {
            int id = Chara();
            string path = MaterialTestUtil.TempPng();
            // propertyName is accepted without the underscore. The reply gives the texture size,
            // which the file header must match.
            Assert.Contains("16x16", g.Text("studio_export_chara_material_texture", new { objectId = id, materialName = "cf_m_face_00", propertyName = "MainTex", path }));
            Assert.Equal((16, 16), MaterialTestUtil.Png(path));
            // _AlphaMask is a known property with no texture behind it, which differs from an
            // unknown material.
            Assert.Contains("has no texture bound", g.Error("studio_export_chara_material_texture", new { objectId = id, materialName = "cf_m_face_00", propertyName = "_AlphaMask", path }));
            // A relative path is refused before anything is written.
            Assert.Contains("must be absolute", g.Error("studio_export_chara_material_texture", new { objectId = id, materialName = "cf_m_face_00", propertyName = "_MainTex", path = "x.png" }));
        }

        [Fact]
        public void SetCharaMaterialTexture_ListAndExportShowTheNewImage()
        {
            int id = Chara();
            string card = Path.Combine(g.Root, "UserData/chara/female/sample_female.png");
            // The card is itself a PNG, so it can serve as the new texture. Its size is read first
            // for comparison.
            var (w, h) = MaterialTestUtil.Png(card);
            g.Text("studio_set_chara_material_texture", new { objectId = id, materialName = "c_m_eyebrow", propertyName = "MainTex", path = card });
            var tex = Mat(id, "c_m_eyebrow")["textureProps"].Single(t => (string)t["property"] == "_MainTex");
            Assert.Equal(w, (int)tex["width"]);
            string path = MaterialTestUtil.TempPng();
            g.Text("studio_export_chara_material_texture", new { objectId = id, materialName = "c_m_eyebrow", propertyName = "_MainTex", path });
            // The export must match the card in both dimensions, so the texture was really
            // replaced.
            Assert.Equal((w, h), MaterialTestUtil.Png(path));
            // Reuses the export path with text content to reach the decode failure.
            File.WriteAllText(path, "not an image");
            Assert.Contains("failed to decode", g.Error("studio_set_chara_material_texture", new { objectId = id, materialName = "c_m_eyebrow", propertyName = "MainTex", path }));
        }

        [Fact]
        public void SetCharaMaterial_ColourAndFloat_MisspeltPropertyFails()
        {
            int id = Chara();
            // A three-component colour gets alpha 1, and the reply prints each component to two
            // decimals.
            Assert.Contains("[0.10,0.20,0.30,1.00]", g.Text("studio_set_chara_material", new { objectId = id, materialName = "c_m_p_co_top_001", propertyName = "_Color", color = new[] { 0.1, 0.2, 0.3 } }));
            Assert.Contains("0.25", g.Text("studio_set_chara_material", new { objectId = id, materialName = "cf_m_face_00", propertyName = "Glossiness", floatValue = 0.25 }));
            // A misspelt property is not caught up front; the material call returns false and the
            // tool reports that.
            Assert.Contains("SetColor returned false", g.Error("studio_set_chara_material", new { objectId = id, materialName = "cf_m_face_00", propertyName = "Colr", color = new[] { 1, 0, 0 } }));
        }

        [Fact]
        public void SetCharaMaterialTextureTransform_OffsetScaleAndClearRules()
        {
            int id = Chara();
            // The reply echoes offset and scale as passed.
            Assert.Contains("offset=[0.5,0.25] scale=[2,3]", g.Text("studio_set_chara_material_texture_transform", new { objectId = id, materialName = "cf_m_body", propertyName = "MainTex", offset = new[] { 0.5, 0.25 }, scale = new[] { 2, 3 } }));
            Assert.Contains("Cleared", g.Text("studio_set_chara_material_texture_transform", new { objectId = id, materialName = "cf_m_body", propertyName = "MainTex", clear = true }));
            // clear cannot be combined with offset or scale.
            Assert.Contains("exclusive", g.Error("studio_set_chara_material_texture_transform", new { objectId = id, materialName = "cf_m_body", propertyName = "MainTex", clear = true, offset = new[] { 1, 1 } }));
            // With neither clear nor values, the tool asks for one of them.
            Assert.Contains("supply", g.Error("studio_set_chara_material_texture_transform", new { objectId = id, materialName = "cf_m_body", propertyName = "MainTex" }));
        }

        [Fact]
        public void SetCharaMaterialRenderQueue_ListShowsIt()
        {
            int id = Chara();
            g.Text("studio_set_chara_material_render_queue", new { objectId = id, materialName = "c_m_tang", renderQueue = 3100 });
            // The list reflects the queue set just before.
            Assert.Equal(3100, (int)Mat(id, "c_m_tang")["renderQueue"]);
        }

        [Fact]
        public void SetCharaMaterialShader_ListShowsShader_PreserveRenderQueueRule()
        {
            int id = Chara();
            // Sets a queue that is not the shader default so the preserve rule can be seen.
            g.Text("studio_set_chara_material_render_queue", new { objectId = id, materialName = "c_m_hair_F", renderQueue = 3100 });
            g.Text("studio_set_chara_material_shader", new { objectId = id, materialName = "c_m_hair_F", shaderName = "KKStandIn/Skin" });
            JObject m = Mat(id, "c_m_hair_F");
            Assert.Equal("KKStandIn/Skin", (string)m["shader"]);
            // preserveRenderQueue defaults to on, so 3100 survives the swap.
            Assert.Equal(3100, (int)m["renderQueue"]);
            g.Text("studio_set_chara_material_shader", new { objectId = id, materialName = "c_m_hair_F", shaderName = "KKStandIn/Eye", preserveRenderQueue = false });
            m = Mat(id, "c_m_hair_F");
            Assert.Equal("KKStandIn/Eye", (string)m["shader"]);
            // With preservation off, the queue becomes 2000, as read back after the swap.
            Assert.Equal(2000, (int)m["renderQueue"]);
            Assert.Contains("SetShader returned false", g.Error("studio_set_chara_material_shader", new { objectId = id, materialName = "c_m_hair_F", shaderName = "No/Such" }));
        }

        [Fact]
        public void CharaTools_UnknownMaterialOrNonCharaObject_ReturnToolErrors()
        {
            // A character and an item together, so chara tools can be tried on an object that
            // isn't a character.
            int id = Chara(), item = Chair();
            string img = Path.Combine(g.Root, "UserData/chara/female/sample_female.png");
            // The setters for colour, texture and export look up the material first and name it in
            // the error.
            Assert.Contains("material 'nope' not found", g.Error("studio_set_chara_material", new { objectId = id, materialName = "nope", propertyName = "Color", color = new[] { 1, 0, 0 } }));
            Assert.Contains("material 'nope' not found", g.Error("studio_set_chara_material_texture", new { objectId = id, materialName = "nope", propertyName = "MainTex", path = img }));
            Assert.Contains("material 'nope' not found", g.Error("studio_export_chara_material_texture", new { objectId = id, materialName = "nope", propertyName = "MainTex", path = MaterialTestUtil.TempPng() }));
            // Transform, shader and queue instead report that the underlying call returned false
            // for an unknown material.
            Assert.Contains("returned false", g.Error("studio_set_chara_material_texture_transform", new { objectId = id, materialName = "nope", propertyName = "MainTex", offset = new[] { 1, 1 } }));
            Assert.Contains("returned false", g.Error("studio_set_chara_material_shader", new { objectId = id, materialName = "nope", shaderName = "KKStandIn/Skin" }));
            Assert.Contains("returned false", g.Error("studio_set_chara_material_render_queue", new { objectId = id, materialName = "nope", renderQueue = 3000 }));
            // An item id passed to a chara tool is refused by type.
            Assert.Contains("is not an OCIChar", g.Error("studio_set_chara_material", new { objectId = item, materialName = "p_chair", propertyName = "Color", color = new[] { 1, 0, 0 } }));
            Assert.Contains("is not an OCIChar", g.Error("studio_list_chara_materials", new { objectId = item }));
        }

        [Fact]
        public void ListItemMaterials_ShowsRegisteredPropertyValues()
        {
            int id = Chair();
            JObject m = ItemMat(id);
            Assert.Equal("p_chair", (string)m["material"]);
            Assert.Equal("KKStandIn/Item", (string)m["shader"]);
            // The chair's Glossiness starts at 0.5.
            Assert.Equal(0.5, (double)Prop(m, "Glossiness"), 3);
            // Texture properties carry a type field instead of a numeric value.
            Assert.Equal("Texture", (string)m["properties"].Single(p => (string)p["name"] == "MainTex")["type"]);
        }

        [Fact]
        public void SetItemMaterial_ColourAndFloatReadBack_ErrorsForUnknownNames()
        {
            int id = Chair();
            // The item tool uses one "value" field: an array for a colour, a number for a float.
            var r = g.Json("studio_set_item_material", new { objectId = id, materialName = "p_chair", propertyName = "Color", value = new[] { 0.2, 0.4, 0.6 } });
            // Three components come back as four with alpha 1, rounded to three places for
            // comparison.
            Assert.Equal(new[] { 0.2, 0.4, 0.6, 1.0 }, r["after"].Select(v => Math.Round((double)v, 3)));
            // The underscored name works as well as the plain one used above.
            g.Json("studio_set_item_material", new { objectId = id, materialName = "p_chair", propertyName = "_Glossiness", value = 0.9 });
            JObject m = ItemMat(id);
            Assert.Equal(0.4, (double)Prop(m, "Color")[1], 3);
            Assert.Equal(0.9, (double)Prop(m, "Glossiness"), 3);
            Assert.Contains("material 'nope' not found", g.Error("studio_set_item_material", new { objectId = id, materialName = "nope", propertyName = "Color", value = 1 }));
            // The name is given the underscore prefix before lookup, so "Nope" is reported as
            // '_Nope'.
            Assert.Contains("has no property '_Nope'", g.Error("studio_set_item_material", new { objectId = id, materialName = "p_chair", propertyName = "Nope", value = 1 }));
            // A two-element array is neither a colour nor a float.
            Assert.Contains("must be [r,g,b]", g.Error("studio_set_item_material", new { objectId = id, materialName = "p_chair", propertyName = "Color", value = new[] { 1, 2 } }));
        }

        [Fact]
        public void SetItemMaterialShader_SwapsShaderAndQueue_UnknownShaderLeavesItUnchanged()
        {
            int id = Chair();
            // One call swaps the shader and sets a queue. The reply carries the previous shader.
            var r = g.Json("studio_set_item_material_shader", new { objectId = id, materialName = "p_chair", shaderName = "KKStandIn/Skin", renderQueue = 2450 });
            Assert.Equal("KKStandIn/Item", (string)r["shaderBefore"]);
            JObject m = ItemMat(id);
            Assert.Equal("KKStandIn/Skin", (string)m["shader"]);
            Assert.Equal(2450, (int)m["renderQueue"]);
            // The property list follows the new shader, which adds SunburnColor.
            Assert.Contains(m["properties"], p => (string)p["name"] == "SunburnColor");
            // An unknown shader leaves the material unchanged, and the error names the shader
            // still in place.
            Assert.Contains("shader is still 'KKStandIn/Skin'", g.Error("studio_set_item_material_shader", new { objectId = id, materialName = "p_chair", shaderName = "No/Such" }));
            Assert.Equal("KKStandIn/Skin", (string)ItemMat(id)["shader"]);
            Assert.Contains("material 'nope' not found", g.Error("studio_set_item_material_shader", new { objectId = id, materialName = "nope", shaderName = "KKStandIn/Skin" }));
        }
    }

    /// <summary>
    /// Maker-mode material tests. There is no objectId; every call acts on the one character in the
    /// maker, so changes remain for later tests.
    /// </summary>
    [Collection("game")]
    public class MaterialMakerTests
    {
        private readonly GameFixture g;

        public MaterialMakerTests(GameFixture g)
        {
            this.g = g;
            // Enters maker mode, reloading only when studio was active.
            g.Enter("maker");
        }

        /// <summary>
        /// The same exact-name single-match lookup as the studio version, without an object id.
        /// </summary>
        private JObject Mat(string name) => MaterialTestUtil.Mat(g.Json("maker_list_chara_materials", new { nameFilter = name }), name);
        /// <summary>
        /// The filter may return several renderers; Single picks the one whose name matches
        /// exactly.
        /// </summary>
        private JToken Renderer(string name) => g.Json("maker_list_renderers", new { rendererFilter = name })["renderers"].Single(r => (string)r["rendererName"] == name);

        [Fact]
        public void ListRenderersAndMaterials_FilterByOrigin()
        {
            var hair = g.Json("maker_list_chara_materials", new { originFilter = "hair" })["renderers"];
            Assert.NotEmpty(hair);
            Assert.All(hair, r => Assert.StartsWith("hair:", (string)r["origin"]));
            // Each hair renderer's first material uses the KKStandIn/Hair shader.
            Assert.All(hair, r => Assert.Equal("KKStandIn/Hair", (string)r["materials"][0]["shader"]));
            JObject face = Mat("cf_m_face_00");
            Assert.Equal("body", (string)face["origin"]);
            // commonProps lists property names with the underscore.
            Assert.Contains("_Color", face["commonProps"].Select(p => (string)p));
            var body = g.Json("maker_list_renderers", new { originFilter = "body" })["renderers"];
            Assert.Contains(body, r => (string)r["rendererName"] == "o_head");
            Assert.All(body, r => Assert.Equal("body", (string)r["origin"]));
        }

        [Fact]
        public void SetRendererEnabled_ListShowsIt()
        {
            g.Text("maker_set_renderer_enabled", new { rendererName = "o_eyehi_down", enabled = false });
            Assert.False((bool)Renderer("o_eyehi_down")["enabled"]);
            // Turning it back on restores the shared character for later tests.
            g.Text("maker_set_renderer_enabled", new { rendererName = "o_eyehi_down", enabled = true });
            Assert.True((bool)Renderer("o_eyehi_down")["enabled"]);
        }

        [Fact]
        public void ExportCharaMaterialTexture_WritesDecodablePng()
        {
            string path = MaterialTestUtil.TempPng();
            var r = g.Json("maker_export_chara_material_texture", new { materialName = "cf_m_face_00", propertyName = "MainTex", path });
            // The reply names the renderer that owns the material.
            Assert.Equal("o_head", (string)r["renderer"]);
            Assert.Equal((16, 16), MaterialTestUtil.Png(path));
            // The byte count in the reply matches the file on disk.
            Assert.Equal(new FileInfo(path).Length, (long)r["bytes"]);
        }

        [Fact]
        public void ExportUvMap_DrawsUvAndIslandPngs()
        {
            string path = MaterialTestUtil.TempPng(), islandPath = MaterialTestUtil.TempPng();
            // Draws the UV layout to path and the islands to islandPath in one call.
            var r = g.Json("maker_export_uv_map", new { rendererName = "o_head", path, islandPath });
            Assert.Equal(24, (int)r["vertexCount"]);
            Assert.Equal(12, (int)r["triangleCount"]);
            Assert.Equal(6, (int)r["islandCount"]);
            // Both images match the size given in the reply.
            Assert.Equal(((int)r["width"], (int)r["height"]), MaterialTestUtil.Png(path));
            Assert.Equal(((int)r["width"], (int)r["height"]), MaterialTestUtil.Png(islandPath));
            Assert.Contains("renderer 'nope' not found", g.Error("maker_export_uv_map", new { rendererName = "nope", path }));
        }

        [Fact]
        public void SetCharaMaterial_ColourFloatAndOriginFilter()
        {
            // origin limits the lookup to renderers under that origin. c_m_hair_B is found under
            // hair:back.
            Assert.Contains("[1.00,0.00,0.00,1.00]", g.Text("maker_set_chara_material", new { materialName = "c_m_hair_B", propertyName = "_Color", color = new[] { 1, 0, 0 }, origin = "hair:back" }));
            Assert.Contains("0.1", g.Text("maker_set_chara_material", new { materialName = "cf_m_body", propertyName = "Glossiness", floatValue = 0.1 }));
            // Under hair:front it is not found, and the error names the origin.
            Assert.Contains("under origin 'hair:front'", g.Error("maker_set_chara_material", new { materialName = "c_m_hair_B", propertyName = "Color", color = new[] { 1, 0, 0 }, origin = "hair:front" }));
            // color and floatValue together are refused.
            Assert.Contains("exactly one", g.Error("maker_set_chara_material", new { materialName = "c_m_hair_B", propertyName = "Color", color = new[] { 1, 0, 0 }, floatValue = 1 }));
        }

        [Fact]
        public void SetCharaMaterialTexture_ExportShowsTheNewImage()
        {
            string card = Path.Combine(g.Root, "UserData/chara/female/sample_female.png");
            g.Text("maker_set_chara_material_texture", new { materialName = "c_m_eye_hi_up", propertyName = "MainTex", path = card });
            string path = MaterialTestUtil.TempPng();
            g.Json("maker_export_chara_material_texture", new { materialName = "c_m_eye_hi_up", propertyName = "_MainTex", path });
            // The exported image has the card's dimensions, so the texture was replaced.
            Assert.Equal(MaterialTestUtil.Png(card), MaterialTestUtil.Png(path));
        }

        [Fact]
        public void SetCharaMaterialShader_ListShowsIt()
        {
            Assert.Contains("KKStandIn/Skin", g.Text("maker_set_chara_material_shader", new { materialName = "c_m_eyeline_down", shaderName = "KKStandIn/Skin" }));
            Assert.Equal("KKStandIn/Skin", (string)Mat("c_m_eyeline_down")["shader"]);
            // preserveRenderQueue (the default) keeps a clothes material's queue across the swap
            Func<JToken> top = () => g.Json("maker_get_clothes_mesh", new { kind = 0 })["nodes"].First(n => n["renderer"] != null)["renderer"]["materials"][0];
            string clothes = (string)top()["material"];
            // A non-default queue that should survive the shader swap.
            g.Text("maker_set_chara_material_render_queue", new { materialName = clothes, renderQueue = 3050 });
            g.Text("maker_set_chara_material_shader", new { materialName = clothes, shaderName = "Standard" });
            Assert.Equal("Standard", (string)top()["shader"]);
            Assert.Equal(3050, (int)top()["renderQueue"]);
        }

        [Fact]
        public void SetCharaMaterialRenderQueue_ReportsIt()
        {
            // The reply echoes the call with material name and queue.
            Assert.Contains("SetRenderQueue(c_m_tang, 2450)", g.Text("maker_set_chara_material_render_queue", new { materialName = "c_m_tang", renderQueue = 2450 }));
        }

        [Fact]
        public void SetCharaMaterialTextureTransform_OffsetScaleAndClear()
        {
            Assert.Contains("offset=[0.5,0.25] scale=[2,3]", g.Text("maker_set_chara_material_texture_transform", new { materialName = "cf_m_body", propertyName = "MainTex", offset = new[] { 0.5, 0.25 }, scale = new[] { 2, 3 } }));
            Assert.Contains("Cleared", g.Text("maker_set_chara_material_texture_transform", new { materialName = "cf_m_body", propertyName = "MainTex", clear = true }));
            // clear with scale is refused, as with offset in studio.
            Assert.Contains("exclusive", g.Error("maker_set_chara_material_texture_transform", new { materialName = "cf_m_body", propertyName = "MainTex", clear = true, scale = new[] { 1, 1 } }));
        }

        [Fact]
        public void MakerTools_UnknownMaterialOrRenderer_ReturnToolErrors()
        {
            string img = Path.Combine(g.Root, "UserData/chara/female/sample_female.png");
            // In the maker, every setter reports the underlying false result for an unknown
            // material.
            Assert.Contains("returned false", g.Error("maker_set_chara_material", new { materialName = "nope", propertyName = "Color", color = new[] { 1, 0, 0 } }));
            Assert.Contains("returned false", g.Error("maker_set_chara_material_texture", new { materialName = "nope", propertyName = "MainTex", path = img }));
            Assert.Contains("returned false", g.Error("maker_set_chara_material_texture_transform", new { materialName = "nope", propertyName = "MainTex", offset = new[] { 1, 1 } }));
            Assert.Contains("returned false", g.Error("maker_set_chara_material_shader", new { materialName = "nope", shaderName = "KKStandIn/Skin" }));
            Assert.Contains("returned false", g.Error("maker_set_chara_material_render_queue", new { materialName = "nope", renderQueue = 3000 }));
            // Export, unlike the setters, names the missing material.
            Assert.Contains("material 'nope' not found", g.Error("maker_export_chara_material_texture", new { materialName = "nope", propertyName = "MainTex", path = MaterialTestUtil.TempPng() }));
            Assert.Contains("no renderer named 'nope'", g.Error("maker_set_renderer_enabled", new { rendererName = "nope", enabled = false }));
        }
    }
}
