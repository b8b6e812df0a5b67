/*
 * Tests for the Character Maker tools, which the constructor reaches by switching the shared game
 * into maker mode. Each test writes through one or more maker_* tools over JSON-RPC and then reads
 * the result back through a getter such as maker_get_params, maker_get_clothes or
 * maker_get_accessories. Most tests also check the error text for a bad index, id or argument mix.
 * All tests share one game with MaterialTests, so whatever a test changes stays for later tests.
 * For that reason several tests put values back at the end, such as clothes state 0, top id 1 and
 * coordinate slot 0.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Character Maker tools on the stand-in Maker character.</summary>
    [Collection("game")]
    public class MakerTests
    {
        /// <summary>
        /// The collection-wide fixture: one game process and one HTTP port for every class in the
        /// "game" collection.
        /// </summary>
        private readonly GameFixture g;
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Enter reloads
        /// only when the mode differs, so back-to-back maker tests keep the current character as it
        /// is.
        /// </summary>
        public MakerTests(GameFixture g) { this.g = g; g.Enter("maker"); }

        /// <summary>
        /// Fetches and parses the full parameter dump again on every call, so it must be called
        /// after the writes it is meant to check.
        /// </summary>
        private JObject Params() => g.Json("maker_get_params");
        /// <summary>
        /// Turns a JSON number array into floats for comparing colours and vectors. A
        /// three-component colour comes back with alpha 1, so [1,0,0] reads as [1,0,0,1].
        /// </summary>
        private static float[] F(JToken t) => t.Select(v => (float)v).ToArray();
        /// <summary>
        /// Indexes the "kinds" array by clothes kind. Kind 0 is used as the top and kind 1 as the
        /// bottom.
        /// </summary>
        private JObject Kind(int kind) => (JObject)g.Json("maker_get_clothes")["kinds"][kind];
        /// <summary>
        /// The trailing underscore keeps the name from clashing with System.IO.Path. Paths resolve
        /// under the fixture's temporary game root.
        /// </summary>
        private string Path_(string name) => Path.Combine(g.Root, "UserData", name);

        [Fact]
        public void SetFace_shows_in_params_and_refuses_bad_slider()
        {
            // One call sets a slider, a part id and a colour, so the read-back below checks that
            // none of the three overwrites another.
            g.Text("maker_set_face", new { sliders = new[] { new { index = 3, value = 0.8 } }, headId = 1, eyebrowColor = new[] { 1, 0, 0 } });
            var face = Params()["face"];
            // The third argument is decimal places, which absorbs float rounding on the JSON round
            // trip.
            Assert.Equal(0.8f, (float)face["sliders"][3]["value"], 3);
            Assert.Equal(1, (int)face["headId"]);
            Assert.Equal(new[] { 1f, 0f, 0f, 1f }, F(face["eyebrowColor"]));
            // Index 52 is past the face slider range. Contains is used so the message may carry
            // more wording.
            Assert.Contains("slider index 52 out of range", g.Error("maker_set_face", new { sliders = new[] { new { index = 52, value = 0.5 } } }));
        }

        [Fact]
        public void SetBody_shows_in_params_and_slider_map()
        {
            g.Text("maker_set_body", new { sliders = new[] { new { index = 2, value = 0.1 } }, sunburnId = 1, nipColor = new[] { 0, 1, 0, 1 } });
            var body = Params()["body"];
            Assert.Equal(1, (int)body["sunburnId"]);
            Assert.Equal(new[] { 0f, 1f, 0f, 1f }, F(body["nipColor"]));
            var map = g.Json("maker_get_slider_map", new { part = "body" });
            Assert.Null(map["face"]);
            // The body map has 44 entries, indexed 0–43, which is why index 44 below is the first
            // one rejected. Asking for part "body" leaves "face" out of the map entirely.
            Assert.Equal(44, map["body"].Count());
            Assert.Equal(0.1f, (float)map["body"][2]["value"], 3);
            Assert.False(string.IsNullOrEmpty((string)map["body"][2]["name"]));
            Assert.Contains("slider index 44 out of range", g.Error("maker_set_body", new { sliders = new[] { new { index = 44, value = 0.5 } } }));
        }

        [Fact]
        public void ListParts_filters_by_name_and_refuses_empty_category()
        {
            // Category 105 is the one whose id 99 is refused as a top in the clothes test, so it
            // holds tops.
            var r = g.Json("maker_list_parts", new { categoryNo = 105, nameFilter = "A" });
            var names = r["parts"].Select(p => (string)p["name"]).ToList();
            // totalCount counts the whole category, not just the filtered page, so it must exceed
            // the number of filtered names. At least one name must match.
            Assert.True((int)r["totalCount"] > names.Count && names.Count > 0);
            // The filter "A" matches lowercase "a" too, so the match ignores case.
            Assert.All(names, n => Assert.Contains("a", n.ToLowerInvariant()));
            // The bool? cast makes a part without an onePiece field count as false instead of
            // throwing.
            Assert.Contains(g.Json("maker_list_parts", new { categoryNo = 105 })["parts"], p => (bool?)p["onePiece"] == true);
            Assert.Contains("no parts found", g.Error("maker_list_parts", new { categoryNo = 99999 }));
        }

        [Fact]
        public void SetPart_writes_the_mapped_field_and_refuses_unknown_ids()
        {
            // Category 414 maps to face.noseId and category 101 to the first hair slot's partId.
            // The read-back checks each mapping lands in its own field.
            g.Text("maker_set_part", new { categoryNo = 414, partId = 1 });
            g.Text("maker_set_part", new { categoryNo = 101, partId = 2 });
            var p = Params();
            Assert.Equal(1, (int)p["face"]["noseId"]);
            Assert.Equal(2, (int)p["hair"][0]["partId"]);
            Assert.Contains("id 999 not found in category 101", g.Error("maker_set_part", new { categoryNo = 101, partId = 999 }));
            // Category 122 has no field mapping, which is reported separately from an unknown id.
            Assert.Contains("not mapped", g.Error("maker_set_part", new { categoryNo = 122, partId = 0 }));
        }

        [Fact]
        public void SetHair_and_hair_color_per_slot_or_all()
        {
            g.Text("maker_set_hair", new { hairPartIndex = 2, partId = 1 });
            // Without hairPartIndex the colour goes to every slot. It must come before the slot-1
            // call; in the reverse order it would overwrite slot 1.
            g.Text("maker_set_hair_color", new { color = new[] { 0, 1, 1 } });
            g.Text("maker_set_hair_color", new { hairPartIndex = 1, color = new[] { 0, 0, 1 } });
            var hair = Params()["hair"];
            Assert.Equal(1, (int)hair[2]["partId"]);
            Assert.Equal(new[] { 0f, 0f, 1f, 1f }, F(hair[1]["color"]));
            // Slots 0, 2 and 3 keep the all-slots colour, so the per-slot call touched only slot
            // 1.
            foreach (int i in new[] { 0, 2, 3 }) Assert.Equal(new[] { 0f, 1f, 1f, 1f }, F(hair[i]["color"]));
            g.Error("maker_set_hair", new { hairPartIndex = 2, partId = 77 });
        }

        [Fact]
        public void SetEyeColor_one_eye_and_SetEyes_both_eyes_and_shared_fields()
        {
            // maker_set_eyes writes pupilId to both eyes and also sets the fields shared by both
            // eyes (white colour, pupil X).
            g.Text("maker_set_eyes", new { pupilId = 1, whiteBaseColor = new[] { 0.5, 0.5, 0.5 }, pupilX = 0.3 });
            // eyeIndex 1 limits this colour to the second eye. Eye 0 must keep a different colour,
            // as the second NotEqual checks.
            g.Text("maker_set_eye_color", new { color = new[] { 1, 0, 1 }, eyeIndex = 1 });
            var eyes = Params()["face"]["eyes"];
            Assert.All(eyes["perEye"], e => Assert.Equal(1, (int)e["pupilId"]));
            Assert.Equal(new[] { 1f, 0f, 1f, 1f }, F(eyes["perEye"][1]["pupilColor"]));
            Assert.NotEqual(new[] { 1f, 0f, 1f, 1f }, F(eyes["perEye"][0]["pupilColor"]));
            // the pupils' live materials, as the game shows them
            UnityEngine.Renderer[] pupils = Singleton<ChaCustom.CustomBase>.Instance.chaCtrl.rendPupil;
            Assert.Equal(new UnityEngine.Color(1f, 0f, 1f, 1f), pupils[1].sharedMaterial.GetColor("_Color"));
            Assert.NotEqual(new UnityEngine.Color(1f, 0f, 1f, 1f), pupils[0].sharedMaterial.GetColor("_Color"));
            Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 1f }, F(eyes["whiteBaseColor"]));
            Assert.Equal(0.3f, (float)eyes["pupilX"], 3);
        }

        [Fact]
        public void SetSkinColor_shows_in_params()
        {
            g.Text("maker_set_skin_color", new { color = new[] { 0.5, 0.4, 0.3 } });
            // The three-component input is read back with alpha 1 appended.
            Assert.Equal(new[] { 0.5f, 0.4f, 0.3f, 1f }, F(Params()["body"]["skinMainColor"]));
        }

        [Fact]
        public void SetExpression_reads_back_and_refuses_unknown_pattern()
        {
            // includePatterns adds the name lists. Eyes needs more than two entries so that
            // pattern 2 below exists.
            var pats = g.Json("maker_get_expression", new { includePatterns = true })["patterns"];
            Assert.True(pats["eyes"].Count() > 2);
            g.Text("maker_set_expression", new { eyebrowPtn = 1, eyesPtn = 2, mouthPtn = 1, eyesOpen = 0.4, mouthOpen = 0.7, blink = false });
            var e = g.Json("maker_get_expression");
            Assert.Equal(2, (int)e["eyesPtn"]);
            // The reported name equals entry 2 of the pattern list, so list position and pattern
            // number agree.
            Assert.Equal((string)pats["eyes"][2]["name"], (string)e["eyesPtnName"]);
            Assert.Equal(0.4f, (float)e["eyesOpen"], 3);
            Assert.Equal(0.7f, (float)e["mouthOpen"], 3);
            Assert.False((bool)e["blink"]);
            // mouthFixed reads true after a call that set mouthOpen.
            Assert.True((bool)e["mouthFixed"]);
            Assert.Contains("eyesPtn 99 is not a known pattern", g.Error("maker_set_expression", new { eyesPtn = 99 }));
        }

        [Fact]
        public void SetAccessory_is_listed_then_removed()
        {
            // Slot 7, category 123, id 1, with one colour and one adjustment whose pos x is 0.1.
            // parentKey is left out so the default can be checked.
            g.Text("maker_set_accessory", new { slot = 7, type = 123, id = 1, colors = new[] { new[] { 0, 1, 0, 1 } }, adjustments = new[] { new { pos = new[] { 0.1, 0, 0 } } } });
            var s = g.Json("maker_get_accessories")["slots"][7];
            Assert.Equal(123, (int)s["type"]);
            Assert.Equal(1, (int)s["id"]);
            Assert.Equal("a_n_megane", (string)s["parentKey"]);   // the category's default bone
            Assert.Equal(new[] { 0f, 1f, 0f, 1f }, F(s["colors"][0]));
            Assert.Equal(0.1f, (float)s["adjustments"][0]["pos"][0], 3);
            // loaded reports that the accessory object was actually created, not just recorded.
            Assert.True((bool)s["loaded"]);
            g.Text("maker_remove_accessory", new { slot = 7 });
            // After removal the same slot reports empty.
            Assert.True((bool)g.Json("maker_get_accessories")["slots"][7]["empty"]);
            Assert.Contains("id 77 not found in category 123", g.Error("maker_set_accessory", new { slot = 7, type = 123, id = 77 }));
            // Slot 25 is refused, while slot 7 above was accepted.
            Assert.Contains("slot 25 out of range", g.Error("maker_remove_accessory", new { slot = 25 }));
        }

        [Fact]
        public void SetClothes_color_and_state_read_back()
        {
            g.Text("maker_set_clothes", new { kind = 0, id = 2 });
            g.Text("maker_set_clothes_color", new { kind = 0, layer = 1, color = new[] { 1, 0, 0 } });
            // State 3 is not available for this top, so the tool snaps it down to 2 and says so in
            // its reply.
            Assert.Contains("snapped to 2", g.Text("maker_set_clothes_state", new { kind = 0, state = 3 }));
            var top = Kind(0);
            Assert.Equal(2, (int)top["id"]);
            Assert.Equal(new[] { 1f, 0f, 0f, 1f }, F(top["baseColors"][1]));
            Assert.Equal(2, (int)top["state"]);
            // At state 2 the top is reported as not visible.
            Assert.False((bool)top["visible"]);
            // Resets the state so later tests in the shared game start with the top shown.
            g.Text("maker_set_clothes_state", new { kind = 0, state = 0 });
            Assert.Contains("id 99 not found in category 105", g.Error("maker_set_clothes", new { kind = 0, id = 99 }));
            // Layer 1 was accepted above; layer 4 is out of range.
            Assert.Contains("layer 4 out of range", g.Error("maker_set_clothes_color", new { kind = 0, layer = 4, color = new[] { 1, 0, 0 } }));
        }

        [Fact]
        public void OnePiece_top_hides_bot_and_force_keeps_it_every_frame()
        {
            // Sets a known top and bottom before the one-piece swap, so the hide effect is not
            // left over from an earlier test.
            g.Text("maker_set_clothes", new { kind = 0, id = 1 });
            g.Text("maker_set_clothes", new { kind = 1, id = 1 });
            // Top id 3 is a one-piece. Wearing it hides the bottom, and the reply mentions this.
            Assert.Contains("one-piece", g.Text("maker_set_clothes", new { kind = 0, id = 3 }));
            Assert.False((bool)Kind(1)["visible"]);
            // While the one-piece is worn, setting a bottom is refused unless force:true is
            // passed, and the error names that option.
            Assert.Contains("force:true", g.Error("maker_set_clothes", new { kind = 1, id = 2 }));
            g.Text("maker_set_clothes", new { kind = 1, id = 2, force = true });
            var bot = Kind(1);
            Assert.True((bool)bot["visible"]);
            Assert.Equal(2, (int)bot["id"]);
            // a write on the bot's alpha is undone by the per-frame force on a later frame
            Assert.Equal(0.3f, (float)g.Json("maker_debug_botmask", new { alphaA = 0.3 })["materials"][0]["alpha_a"], 3);
            var mask = g.Json("maker_debug_botmask");
            Assert.True((bool)mask["botForceArmed"]);
            Assert.Equal(1f, (float)mask["materials"][0]["alpha_a"]);
            // a normal clothes change disarms: the write now stays
            g.Text("maker_set_clothes", new { kind = 0, id = 5 });
            g.Text("maker_debug_botmask", new { alphaA = 0.3 });
            mask = g.Json("maker_debug_botmask");
            Assert.False((bool)mask["botForceArmed"]);
            Assert.True((bool)mask["notBot"]);
            Assert.Equal(0.3f, (float)mask["materials"][0]["alpha_a"], 3);
            // Puts top 1 back for later tests.
            g.Text("maker_set_clothes", new { kind = 0, id = 1 });
        }

        [Fact]
        public void ForceBodyAlphaMask_survives_the_games_refresh_until_disarmed()
        {
            g.Text("maker_set_clothes", new { kind = 0, id = 1 });
            var mesh = g.Json("maker_get_clothes_mesh", new { kind = 0 });
            Assert.Equal(0f, (float)mesh["bodyMaterial"]["alpha_a"]);   // the worn top cuts the body
            // ?. skips nodes that have no renderer. One node must draw the top's mesh.
            Assert.Contains(mesh["nodes"], n => (string)n["renderer"]?["sharedMesh"] == "o_top_001");
            g.Text("maker_force_body_alpha_mask", new { alphaA = 0.25 });
            g.Text("maker_set_clothes_state", new { kind = 0, state = 3 });   // the game recomputes the body mask
            // The forced 0.25 outlasts the game's own recompute of the body mask.
            Assert.Equal(0.25f, (float)g.Json("maker_get_clothes_mesh", new { kind = 0 })["bodyMaterial"]["alpha_a"], 3);
            g.Text("maker_force_body_alpha_mask", new { disarm = true });
            g.Text("maker_set_clothes_state", new { kind = 0, state = 0 });
            // After disarming, a fresh recompute restores the 0 cutout.
            Assert.Equal(0f, (float)g.Json("maker_get_clothes_mesh", new { kind = 0 })["bodyMaterial"]["alpha_a"]);
            // Called with no arguments, the tool refuses because there is nothing to apply.
            Assert.Contains("pass alphaA and/or alphaB", g.Error("maker_force_body_alpha_mask"));
            Assert.Contains("mutually exclusive", g.Error("maker_force_body_alpha_mask", new { disarm = true, alphaA = 1 }));
        }

        [Fact]
        public void SaveChara_then_LoadChara_undoes_a_change()
        {
            // Card path under the temporary root, so each fixture run writes to its own folder.
            string card = Path_("chara/female/mk_roundtrip.png");
            g.Text("maker_set_face", new { sliders = new[] { new { index = 5, value = 0.9 } } });
            Assert.Contains("saved", g.Text("maker_save_chara", new { path = card }));
            Assert.True(File.Exists(card));
            // The change made after saving is what the load should undo.
            g.Text("maker_set_face", new { sliders = new[] { new { index = 5, value = 0.1 } } });
            g.Text("maker_load_chara", new { path = card });
            // 0.9 comes from the saved card, not the current 0.1, so the load replaced the live
            // values.
            Assert.Equal(0.9f, (float)Params()["face"]["sliders"][5]["value"], 3);
            Assert.Contains("file not found", g.Error("maker_load_chara", new { path = Path_("chara/female/none.png") }));
        }

        [Fact]
        public void Coordinates_save_load_and_switch_slot()
        {
            string coord = Path_("coordinate/mk_coord.png");
            // Starts on slot 0 so the save and load below act on the worn outfit.
            g.Text("maker_set_coordinate_type", new { coordinateType = 0 });
            g.Text("maker_set_clothes", new { kind = 0, id = 2 });
            g.Text("maker_save_coordinate", new { path = coord });
            g.Text("maker_set_clothes", new { kind = 0, id = 4 });
            g.Text("maker_load_coordinate", new { path = coord });
            Assert.Equal(2, (int)Kind(0)["id"]);
            // into another slot: stored, the worn one stays
            g.Text("maker_set_clothes", new { kind = 0, id = 4 });
            // Loading into slot 5, which isn't worn, stores the outfit there and reports "not
            // active". The worn top stays id 4.
            Assert.Contains("not active", g.Text("maker_load_coordinate", new { path = coord, coordinateType = 5 }));
            Assert.Equal(4, (int)Kind(0)["id"]);
            g.Text("maker_set_coordinate_type", new { coordinateType = 5 });
            // Switching to slot 5 shows the top id 2 stored by the load above.
            Assert.Equal(2, (int)Kind(0)["id"]);
            Assert.Equal(5, (int)g.Json("maker_get_accessories")["coordinateType"]);
            // Returns to slot 0 for later tests. Slot 7 is then out of range.
            g.Text("maker_set_coordinate_type", new { coordinateType = 0 });
            Assert.Contains("out of range", g.Error("maker_set_coordinate_type", new { coordinateType = 7 }));
            // A character card is not a coordinate file, so parsing fails.
            Assert.Contains("failed to parse coordinate", g.Error("maker_load_coordinate", new { path = Path.Combine(g.Root, "UserData/chara/female/sample_female.png") }));
        }

        [Fact]
        public void SetCamera_reads_back_and_dir_overrides_distance()
        {
            g.Text("maker_set_camera", new { targetPos = new[] { 0, 1, 0 }, angle = new[] { 10, 20, 0 }, distance = 3, fov = 40 });
            var c = g.Json("maker_get_camera");
            Assert.Equal(new[] { 0f, 1f, 0f }, F(c["targetPos"]));
            Assert.Equal(new[] { 10f, 20f, 0f }, F(c["angle"]));
            Assert.Equal(3f, (float)c["distance"], 3);
            Assert.Equal(40f, (float)c["fov"], 3);
            // dir wins over distance: the length of (0,0,-2) is 2, so the distance reads 2 and the
            // passed 5 is ignored.
            g.Text("maker_set_camera", new { dir = new[] { 0, 0, -2 }, distance = 5 });
            Assert.Equal(2f, (float)g.Json("maker_get_camera")["distance"], 3);
        }

        [Fact]
        public void Screenshot_and_thumbnail_are_pngs()
        {
            // CallRaw is used because the content holds an image item, not JSON text.
            var shot = g.CallRaw("maker_screenshot", new { width = 128, height = 96 })["result"]["content"];
            AssertPng(shot, 128, 96);
            var thumb = g.CallRaw("maker_get_thumbnail", new { categoryNo = 105, partId = 2 })["result"]["content"];
            // The thumbnail comes back 64x64 here. Its second content item is text naming the
            // part.
            AssertPng(thumb, 64, 64);
            Assert.Contains("Blazer", (string)thumb[1]["text"]);
            // 10 is below the allowed width range.
            Assert.Contains("width must be between 64 and 4096", g.Error("maker_screenshot", new { width = 10 }));
            Assert.Contains("part not found", g.Error("maker_get_thumbnail", new { categoryNo = 105, partId = 77 }));
        }

        /// <summary>
        /// Checks that the first content item is a base64 PNG of the given size.
        /// </summary>
        private static void AssertPng(JToken content, int w, int h)
        {
            Assert.Equal("image/png", (string)content[0]["mimeType"]);
            byte[] png = Convert.FromBase64String((string)content[0]["data"]);
            // Only the first signature byte is checked here.
            Assert.Equal(0x89, png[0]);
            // PNG stores width big-endian at bytes 16–19 and height at 20–23. For example 00 00 00
            // 80 gives 128.
            Assert.Equal(w, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(h, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }
    }
}
