/*
 * Drives the studio character tools end to end against the running game through the shared
 * GameFixture. The constructor enters the studio scene, and most tests then load the sample female
 * card to get an objectId. Each test calls tools by name with anonymous-object arguments. It
 * checks either the parsed JSON reply or, through g.Error, the text of a call that must fail. The
 * private helpers build card paths, pick one bone out of a bone listing and round vectors, so
 * float readbacks can be compared with exact arrays. Tests share one game, so they work on fresh
 * objects and unique file or pose names.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Studio characters: cards, animation, poses, bones, face, details, clothes, accessories.</summary>
    [Collection("game")]
    public class StudioCharaTests
    {
        /// <summary>
        /// One fixture instance is shared by every class in the "game" collection, and xUnit
        /// injects it into each constructor.
        /// </summary>
        private readonly GameFixture g;

        public StudioCharaTests(GameFixture g)
        {
            this.g = g;
            // Runs before every test, so each test starts in the studio scene whatever an earlier
            // test left open.
            g.Enter("studio");
        }

        /// <summary>
        /// Sample cards sit at Root/UserData/chara/&lt;sex&gt;/sample_&lt;sex&gt;.png, so "male"
        /// gives .../chara/male/sample_male.png.
        /// </summary>
        private string Card(string sex) => Path.Combine(g.Root, "UserData", "chara", sex, "sample_" + sex + ".png");
        /// <summary>
        /// Loads the sample card of the given sex and returns the id of the new object; the sex
        /// goes along with the path.
        /// </summary>
        private int Chara(string sex = "female") => (int)g.Json("studio_load_chara", new { path = Card(sex), sex })["objectId"];
        private string Msg(string tool, object args) => (string)g.Json(tool, args)["message"];
        /// <summary>
        /// Lists bones with the name filter, then the recursive JSONPath test picks the single node
        /// whose name equals the argument exactly, whether it sits under bones or ikTargets;
        /// Newtonsoft's SelectToken gives null when nothing matches and throws when several do.
        /// </summary>
        private JObject Bone(int id, string name) => (JObject)g.Json("studio_list_bones", new { objectId = id, nameFilter = name })
            .SelectToken("$..[?(@.name == '" + name + "')]");
        /// <summary>
        /// Rounds each component to 3 decimals, so a readback such as 44.99999 compares equal to an
        /// exact array like {0, 45, 0}.
        /// </summary>
        private static double[] V(JToken t) => t.Select(x => Math.Round((double)x, 3)).ToArray();
        /// <summary>
        /// Every call makes a new GUID-named directory under Root, so saved cards from separate
        /// tests or runs never share a path.
        /// </summary>
        private string TempDir() { var d = Path.Combine(g.Root, "chara-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        [Fact]
        public void SavedCardLoadsBackWithItsChanges()
        {
            int id = Chara();
            Assert.Contains("index=1 value=0.25", Msg("studio_chara_set_body_shape", new { objectId = id, shapeIndex = 1, shapeValue = 0.25 }));
            // Slider 1 was just set to 0.25, and the array form now writes sliders 0 and 1 only (2
            // of 44); the 2.0 reads back as 1.0 below.
            Assert.Contains("2/44 sliders", Msg("studio_chara_set_body_shape", new { objectId = id, shapeValues = new[] { 0.1, 2.0 } }));
            string path = Path.Combine(TempDir(), "saved.png");
            // The reply names only the file, not the full path.
            Assert.StartsWith("Character saved to saved.png", Msg("studio_save_chara", new { objectId = id, path }));

            // No sex is passed here, yet the reply reports female, taken from the saved card.
            var loaded = g.Json("studio_load_chara", new { path });
            int copy = (int)loaded["objectId"];
            Assert.NotEqual(id, copy);
            Assert.Equal("female", (string)loaded["sex"]);
            // Index 0 holds 0.1, index 1 holds the 2.0 that reads back as 1.0, and index 2 keeps
            // the card's 0.5; the earlier 0.25 was overwritten.
            Assert.Equal(new[] { 0.1, 1.0, 0.5 }, V(g.Json("studio_chara_detail_get", new { objectId = copy })["shapeValueBody"]).Take(3));
            var detail = g.Json("studio_object_info", new { objectId = copy })["characterDetail"];
            Assert.Equal("Sample Female", (string)detail["name"]);
            // charFilePath holds the bare file name of the card the copy was loaded from.
            Assert.Equal("saved.png", (string)detail["charFilePath"]);
        }

        [Fact]
        public void ReplaceKeepsTheIdForTheSameSexAndRespawnsForTheOther()
        {
            int id = Chara();
            g.Json("studio_chara_set_body_shape", new { objectId = id, shapeIndex = 1, shapeValue = 0.9 });
            var same = g.Json("studio_chara_replace", new { objectId = id, path = Card("female") });
            Assert.Equal(id, (int)same["objectId"]);
            Assert.False((bool)same["sexChanged"]);
            // A same-sex replace reloads the card in place: the id stays, and slider 1 goes from
            // 0.9 back to the card's 0.5.
            Assert.Equal(0.5, (double)g.Json("studio_chara_detail_get", new { objectId = id })["shapeValueBody"][1], 3);

            // This animation is checked again on the respawned male at the end, so it shows that a
            // cross-sex replace carries the animation over.
            g.Json("studio_set_anime", new { objectId = id, group = 1, category = 0, no = 0 });
            // a file that does not spawn leaves the old chara in place
            Assert.Contains("AddObjectMale.Add returned null", g.Error("studio_chara_replace", new { objectId = id, path = Path.Combine(g.Root, "UserData", "coordinate", "sample_coordinate.png"), sex = "male" }));
            // The failed replace left the original object in place, with the same id and still
            // female.
            Assert.Equal("female", (string)g.Json("studio_object_info", new { objectId = id })["characterDetail"]["sex"]);
            // A cross-sex replace spawns a new object with a new id and reports sexChanged.
            var cross = g.Json("studio_chara_replace", new { objectId = id, path = Card("male"), sex = "male" });
            int male = (int)cross["objectId"];
            Assert.True((bool)cross["sexChanged"]);
            Assert.NotEqual(id, male);
            var detail = g.Json("studio_object_info", new { objectId = male })["characterDetail"];
            Assert.Equal("male", (string)detail["sex"]);
            Assert.Equal("Sample Male", (string)detail["name"]);
            Assert.Equal(1, (int)g.Json("studio_get_anime", new { objectId = male })["group"]);
            // The old id has been removed, so object lookups by it fail.
            Assert.Contains("not found", g.Error("studio_object_info", new { objectId = id }));
        }

        [Fact]
        public void AnimeIsLoadedAndDriven()
        {
            int id = Chara();
            // The normalizedTime of 0.25 given at load is overridden by the control call below.
            Assert.Contains("group=0 category=1 no=1", Msg("studio_set_anime", new { objectId = id, group = 0, category = 1, no = 1, normalizedTime = 0.25 }));
            // Speed 0 is reported as paused, time jumps to 0.5 and forceLoop turns on, all in one
            // call.
            var ctl = g.Json("studio_anime_control", new { objectId = id, speed = 0, normalizedTime = 0.5, forceLoop = true });
            Assert.True((bool)ctl["paused"]);
            Assert.Equal(0.5, (double)ctl["normalizedTime"], 3);
            var a = g.Json("studio_get_anime", new { objectId = id });
            Assert.Equal(new[] { 0, 1, 1 }, new[] { (int)a["group"], (int)a["category"], (int)a["no"] });
            Assert.Equal(0.0, (double)a["speed"]);
            Assert.Equal(0.5, (double)a["normalizedTime"], 3);
            Assert.True((bool)a["forceLoop"]);
            // play with no speed given resumes at speed 1.0.
            Assert.Equal(1.0, (double)g.Json("studio_anime_control", new { objectId = id, play = true })["speed"]);
        }

        [Fact]
        public void SavedPoseLoadsBackOntoTheCharacter()
        {
            int id = Chara();
            // FK is switched on first, so the head rotation goes to the FK bone that the pose save
            // records.
            g.Json("studio_set_kinematic_mode", new { objectId = id, mode = "FK" });
            g.Json("studio_set_bone", new { objectId = id, kind = "fk", boneName = "cf_j_head", rot = new[] { 5, 0, 0 } });
            // The GUID-based pose name keeps this file apart from poses saved by other runs.
            string name = "pose-" + Guid.NewGuid().ToString("N");
            var first = g.Json("studio_save_pose", new { objectId = id, name });
            g.Json("studio_set_bone", new { objectId = id, kind = "fk", boneName = "cf_j_head", rot = new[] { 10, 20, 30 } });
            // A second save under the same name reports exists=true and returns a different path,
            // so both poses stay on disk and are loaded separately below.
            var saved = g.Json("studio_save_pose", new { objectId = id, name });
            Assert.True((bool)saved["exists"]);
            Assert.NotEqual((string)first["path"], (string)saved["path"]);
            Assert.Contains(Path.Combine("UserData", "studio", "pose"), (string)saved["path"]);

            // The rotation is reset and kinematics are turned off, so the load must restore both
            // the rotation and the FK mode.
            g.Json("studio_set_bone", new { objectId = id, kind = "fk", boneName = "cf_j_head", rot = new[] { 0, 0, 0 } });
            g.Json("studio_set_kinematic_mode", new { objectId = id, mode = "none" });
            Assert.StartsWith("Pose loaded", Msg("studio_load_pose", new { objectId = id, path = (string)saved["path"] }));
            Assert.Equal(new[] { 10.0, 20.0, 30.0 }, V(Bone(id, "cf_j_head")["rot"]));
            Assert.Equal("FK", (string)g.Json("studio_get_kinematic_state", new { objectId = id })["mode"]);
            // The first file still holds the (5,0,0) head rotation; the second save did not
            // overwrite it.
            Msg("studio_load_pose", new { objectId = id, path = (string)first["path"] });
            Assert.Equal(new[] { 5.0, 0.0, 0.0 }, V(Bone(id, "cf_j_head")["rot"]));
            // a character card is not a pose
            Assert.Contains("PauseCtrl.Load returned false", g.Error("studio_load_pose", new { objectId = id, path = Card("female") }));
        }

        [Fact]
        public void KinematicModeAndGroupsAreSetAndRead()
        {
            int id = Chara();
            // activeIK has two entries, so only the first two IK groups are set, and the message
            // reports that count.
            Assert.Contains("activeIK(2), mode=IK", Msg("studio_set_kinematic_mode", new { objectId = id, mode = "IK", activeIK = new[] { false, true } }));
            var k = g.Json("studio_get_kinematic_state", new { objectId = id });
            Assert.Equal("IK", (string)k["mode"]);
            Assert.True((bool)k["enableIK"]);
            Assert.False((bool)k["enableFK"]);
            // Only the two given flags are compared; the remaining groups are not checked.
            Assert.Equal(new[] { false, true }, k["activeIK"].Take(2).Select(x => (bool)x));
            // A call with neither mode nor activeIK is rejected.
            Assert.Contains("at least one", g.Error("studio_set_kinematic_mode", new { objectId = id }));
            Assert.Contains("mode must be", g.Error("studio_set_kinematic_mode", new { objectId = id, mode = "XX" }));
        }

        [Fact]
        public void BonesAreListedAndSetByIdOrName()
        {
            int id = Chara();
            // The filter "HAND_l" differs in case from cf_j_hand_L yet matches it; exactly one FK
            // bone and one IK target match.
            var list = g.Json("studio_list_bones", new { objectId = id, nameFilter = "HAND_l" });
            Assert.Equal("cf_j_hand_L", (string)list["bones"].Single()["name"]);
            var ik = list["ikTargets"].Single();
            Assert.Equal("cf_t_hand_L", (string)ik["name"]);
            // The listed id is used next in place of the name.
            int fkId = (int)list["bones"][0]["id"];

            // The reply names the bone as fk/<id>.
            Assert.Contains("fk/" + fkId, Msg("studio_set_bone", new { objectId = id, kind = "fk", boneId = fkId, rot = new[] { 0, 45, 0 } }));
            // IK targets take a position, while the FK bone above took a rotation.
            g.Json("studio_set_bone", new { objectId = id, kind = "ik", boneId = (int)ik["id"], pos = new[] { 0.1, 0.2, 0.3 } });
            // Both values are read back through the name-based helper, so a bone set by id and the
            // same bone read by name must agree.
            Assert.Equal(new[] { 0.0, 45.0, 0.0 }, V(Bone(id, "cf_j_hand_L")["rot"]));
            Assert.Equal(new[] { 0.1, 0.2, 0.3 }, V(Bone(id, "cf_t_hand_L")["pos"]));

            // boneId and boneName together are rejected, even though both name real bones.
            Assert.Contains("mutually exclusive", g.Error("studio_set_bone", new { objectId = id, kind = "fk", boneId = 0, boneName = "cf_j_hips" }));
            Assert.Contains("'cf_j_nope' not found", g.Error("studio_set_bone", new { objectId = id, kind = "fk", boneName = "cf_j_nope", rot = new[] { 0, 0, 0 } }));
            // IK id 999 lies past the end of the IK target list.
            Assert.Contains("out of range", g.Error("studio_set_bone", new { objectId = id, kind = "ik", boneId = 999, pos = new[] { 0, 0, 0 } }));
        }

        [Fact]
        public void FkRotationSetOutsideFkModeOutlastsPhysicsAndIsKeptBySwitchingToFk()
        {
            // The bust bones sway under DynamicBone each frame; the rotation studio_set_bone gave must be
            // re-asserted after it (FKApplyComponent), so that switching to FK picks it up from the bone.
            int id = Chara();
            // The rotation is set while no kinematic mode is on, so only the re-assert after
            // physics keeps it on the bone.
            g.Json("studio_set_bone", new { objectId = id, kind = "fk", boneName = "cf_j_bust01_L", rot = new[] { 40, 0, 0 } });
            // Waits about 300 ms, so physics runs over many frames on the bust bone before the
            // mode switch.
            System.Threading.Thread.Sleep(300);
            g.Json("studio_set_kinematic_mode", new { objectId = id, mode = "FK" });
            // Had the physics sway won, FK would have picked up a swayed rotation instead of
            // exactly 40.
            Assert.Equal(new[] { 40.0, 0.0, 0.0 }, V(Bone(id, "cf_j_bust01_L")["rot"]));
        }

        [Fact]
        public void FaceLookExpressionAndHandsAreSetAndRead()
        {
            int id = Chara();
            // One call turns expression category 1 off and sets eye and mouth openness, blush and
            // tears, and disables lip sync and blinking.
            g.Json("studio_set_face_state", new
            {
                objectId = id, expression = new[] { new { category = 1, active = false } }, eyesOpen = 0.4, mouthOpen = 0.6,
                blushRate = 0.3, tearsLv = 7, lipSync = false, blink = false,
            });
            g.Json("studio_chara_set_look", new { objectId = id, eyesPtn = 3, neckPtn = 2, active = true });
            g.Json("studio_chara_set_expression", new { objectId = id, eyesPtn = 2, mouthPtn = 3, eyebrowPtn = 1 });
            g.Json("studio_chara_set_hand_pose", new { objectId = id, leftPattern = 3, rightPattern = 5 });

            var f = g.Json("studio_get_face_state", new { objectId = id });
            Assert.False((bool)f["expression"][1]);
            // tearsLv 7 reads back as 3, while the patterns come back as given; eyesLookPtn and
            // neckLookPtn carry the look call's eyesPtn 3 and neckPtn 2.
            Assert.Equal(new[] { 1, 2, 3, 3, 2, 3 }, new[] { "eyebrowPtn", "eyesPtn", "mouthPtn", "eyesLookPtn", "neckLookPtn", "tearsLv" }.Select(k => (int)f[k]));
            // Float fields are rounded to 3 decimals before the exact comparison.
            Assert.Equal(new[] { 0.4, 0.6, 0.3 }, new[] { "eyesOpen", "mouthOpen", "blushRate" }.Select(k => Math.Round((double)f[k], 3)));
            Assert.False((bool)f["lipSync"]);
            Assert.False((bool)f["blink"]);
            var look = g.Json("studio_get_look", new { objectId = id });
            Assert.True((bool)look["active"]);
            Assert.Equal(new[] { 3, 2 }, new[] { (int)look["eyesPtn"], (int)look["neckPtn"] });
            var hands = g.Json("studio_get_hand_pose", new { objectId = id });
            Assert.Equal(new[] { 3, 5 }, new[] { (int)hands["leftPattern"], (int)hands["rightPattern"] });

            // Setters called with only objectId and no field to change are rejected.
            Assert.Contains("at least one", g.Error("studio_chara_set_look", new { objectId = id }));
            Assert.Contains("at least one", g.Error("studio_chara_set_expression", new { objectId = id }));
        }

        [Fact]
        public void DetailSettersAreReadBackClamped()
        {
            int id = Chara();
            // Only siruFrontTop and siruBackBot are given, so the other two juice slots are
            // expected at 0 below.
            g.Json("studio_chara_set_juice", new { objectId = id, siruFrontTop = 2, siruBackBot = 1, tearsLevel = 3 });
            // skinGloss 1.5 is clamped to 1, and the message already shows the clamped value.
            Assert.Contains("skinGloss=1", Msg("studio_chara_set_skin", new { objectId = id, skinGloss = 1.5, wetRate = 0.3, nippleVisible = false }));
            g.Json("studio_chara_set_eyes", new { objectId = id, eyeHighlight = false });
            g.Json("studio_chara_set_cosmetic", new { objectId = id, cheekGloss = 0.8 });
            // A cosmetic call with no fields is not an error; it replies with a message.
            Assert.Contains("no fields changed", Msg("studio_chara_set_cosmetic", new { objectId = id }));

            var d = g.Json("studio_chara_detail_get", new { objectId = id });
            Assert.Equal(new[] { 2, 0, 0, 1, 3 }, new[] { "siruFrontTop", "siruFrontBot", "siruBackTop", "siruBackBot", "tearsLevel" }.Select(k => (int)d[k]));
            Assert.Equal(new[] { 1.0, 0.3, 0.8 }, new[] { "skinGloss", "wetRate", "cheekGloss" }.Select(k => Math.Round((double)d[k], 3)));
            Assert.False((bool)d["nippleVisible"]);
            // underhairVisible is never set here, so it keeps the card's value.
            Assert.True((bool)d["underhairVisible"]);
            Assert.False((bool)d["eyeHighlight"]);
        }

        [Fact]
        public void ClothesStatesAreSetPerSlotListOrAll()
        {
            int id = Chara();
            // Fetches the full per-slot state list again on each call.
            Func<int[]> states = () => g.Json("studio_get_clothes_state", new { objectId = id })["states"].Select(x => (int)x).ToArray();
            g.Json("studio_chara_set_clothes", new { objectId = id, slot = 1, state = 2 });
            Assert.Equal(new[] { 0, 2, 0, 0 }, states().Take(4));
            // In the list form, null leaves slot 1 at its 2, and the other entries overwrite their
            // slots.
            g.Json("studio_chara_set_clothes", new { objectId = id, states = new int?[] { 1, null, 0, 2 } });
            Assert.Equal(new[] { 1, 2, 0, 2 }, states().Take(4));
            g.Json("studio_chara_set_clothes", new { objectId = id, allState = 1 });
            // allState covers all nine slots.
            Assert.Equal(new[] { 1, 1, 1, 1, 2, 1, 1, 2, 2 }, states()); // gloves and shoes have no half state
            // Only states 0, 1 and 2 are accepted.
            Assert.Contains("state must be 0..2", g.Error("studio_chara_set_clothes", new { objectId = id, slot = 0, state = 3 }));
        }

        [Fact]
        public void CoordinateSwitchAndCoordinateCardChangeTheOutfit()
        {
            // The sample female wears an accessory in slot 0 of her school outfit (0) only; the sample coordinate has none.
            int id = Chara();
            // The bounds tool's ok flag tells whether slot 0 currently holds an accessory.
            Func<bool> acc = () => (bool)g.Json("studio_chara_get_accessory_bounds", new { objectId = id, slot = 0 })["ok"];
            Assert.True(acc());
            Assert.Contains("switched to 1 (casual)", Msg("studio_chara_set_coordinate", new { objectId = id, coordinateType = 1 }));
            Assert.False(acc());
            g.Json("studio_chara_set_coordinate", new { objectId = id, coordinateType = 0 });
            Assert.True(acc());
            // Loading a coordinate card replaces the current outfit (0), and its accessory goes
            // with it.
            g.Json("studio_chara_load_coordinate", new { objectId = id, path = Path.Combine(g.Root, "UserData", "coordinate", "sample_coordinate.png") });
            Assert.False(acc());
            // Coordinate 7 is outside the available outfits.
            Assert.Contains("out of range", g.Error("studio_chara_set_coordinate", new { objectId = id, coordinateType = 7 }));
        }

        [Fact]
        public void AccessoryIsSetMovedAndHidden()
        {
            int id = Chara();
            // Slot 2 gets accessory type 123, id 1, with one color row and one adjustment row that
            // lifts it 0.1 on Y.
            Assert.Contains("type=123, id=1, 1 color(s), 1 adjustment row(s)", Msg("studio_chara_set_accessory", new
            {
                objectId = id, slot = 2, type = 123, id = 1, colors = new[] { new[] { 1, 0, 0, 1 } },
                adjustments = new[] { new { pos = new[] { 0, 0.1, 0 } } },
            }));
            // Local space measures from the accessory's parent, so the 0.1 Y offset shows directly
            // in the center.
            var local = g.Json("studio_chara_get_accessory_bounds", new { objectId = id, slot = 2, space = "local" });
            Assert.Equal(1, (int)local["rendererCount"]);
            Assert.Equal(0.1, (double)local["center"][1], 3);
            // Without a space the center is in world coordinates, and its X under the default
            // parent is the reference for the move.
            double headX = (double)g.Json("studio_chara_get_accessory_bounds", new { objectId = id, slot = 2 })["center"][0];
            g.Json("studio_chara_set_accessory", new { objectId = id, slot = 2, parentKey = "a_n_hand_R" });
            // After reparenting to the right hand, the world X must fall by more than 0.3.
            Assert.True((double)g.Json("studio_chara_get_accessory_bounds", new { objectId = id, slot = 2 })["center"][0] < headX - 0.3);
            // An id with no match for type 123 fails.
            Assert.Contains("id 99 not found", g.Error("studio_chara_set_accessory", new { objectId = id, slot = 2, type = 123, id = 99 }));
            // Setting type 120 with no id leaves the slot reported as empty.
            g.Json("studio_chara_set_accessory", new { objectId = id, slot = 2, type = 120 });
            Assert.Equal("empty slot", (string)g.Json("studio_chara_get_accessory_bounds", new { objectId = id, slot = 2 })["message"]);

            Func<bool[]> vis = () => g.Json("studio_get_accessory_visibility", new { objectId = id })["visibility"].Select(x => (bool)x).ToArray();
            g.Json("studio_chara_set_accessory_visibility", new { objectId = id, index = 2, visible = false });
            // Only index 2 is hidden, and its neighbours stay visible.
            Assert.Equal(new[] { true, true, false, true }, vis().Take(4));
            g.Json("studio_chara_set_accessory_visibility", new { objectId = id, allVisible = false });
            Assert.DoesNotContain(true, vis());
            // Index 25 is past the last accessory slot.
            Assert.Contains("out of range", g.Error("studio_chara_set_accessory_visibility", new { objectId = id, index = 25, visible = true }));
        }

        [Fact]
        public void AnItemOrAMissingFileGivesTheToolsOwnError()
        {
            // A plain item gives an object that is not a character, to trigger the type checks.
            int item = (int)g.Json("add_item", new { group = 0, category = 0, itemId = 0 })["objectId"];
            // The same arguments go to every tool; the path matters only to studio_save_chara, and
            // all five must still fail on the object type with the same message.
            foreach (var t in new[] { "studio_chara_detail_get", "studio_get_anime", "studio_list_bones", "studio_get_face_state", "studio_save_chara" })
                Assert.Contains("objectId " + item + " is not an OCIChar", g.Error(t, new { objectId = item, path = Path.Combine(g.Root, "x.png") }));
            // studio_set_anime also names the actual type.
            Assert.Contains("is not an OCIChar (type=OCIItem)", g.Error("studio_set_anime", new { objectId = item, group = 0, category = 0, no = 0 }));

            int id = Chara();
            string missing = Path.Combine(g.Root, "no-such.png");
            Assert.Contains("file not found", g.Error("studio_load_chara", new { path = missing }));
            // Counts every id in the scene tree before the load with a bad parent.
            int nodes = g.Json("tree")["nodes"].SelectTokens("$..id").Count();
            Assert.Contains("parent object 99999 not found", g.Error("studio_load_chara", new { path = Card("female"), parentId = 99999 }));
            // The count is unchanged, so the failed load left no object behind.
            Assert.Equal(nodes, g.Json("tree")["nodes"].SelectTokens("$..id").Count());
            Assert.Contains("file not found", g.Error("studio_load_pose", new { objectId = id, path = missing }));
            // Replace and load_coordinate word a missing file differently from load_chara and
            // load_pose.
            Assert.Contains("path does not exist", g.Error("studio_chara_replace", new { objectId = id, path = missing }));
            Assert.Contains("path does not exist", g.Error("studio_chara_load_coordinate", new { objectId = id, path = missing }));
            // Saving requires the target directory to exist already.
            Assert.Contains("parent directory does not exist", g.Error("studio_save_chara", new { objectId = id, path = Path.Combine(g.Root, "no-dir", "x.png") }));
            // a file that is not a character card
            Assert.Contains("AddObjectFemale.Add returned null", g.Error("studio_load_chara", new { path = Path.Combine(g.Root, "UserData", "coordinate", "sample_coordinate.png") }));
        }
    }
}
