/*
 * Drives the studio object tools through the shared game fixture and checks both their JSON
 * replies and their error texts. Each test builds its own objects: items picked by group, category
 * and itemId, folders, lights, cameras and a character loaded from the sample card. It then reads
 * them back through studio_object_info and the tree tool. The private helpers wrap the common
 * calls. Item and Id return the new objectId, Info and Node read one object back, Nodes counts the
 * whole tree, and Near compares three floats within 1e-3. Assertions look objects up by the ids
 * the test created, and node counts are only compared before and after a call.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Studio scene objects: tree, info, add/delete/move, folders/lights/cameras, colour, item anime, attach/detach, duplicate, undo/redo, visibility, enable, rename.</summary>
    [Collection("game")]
    public class StudioObjectTests
    {
        /// <summary>
        /// Shared fixture from the "game" collection, so every test in this class talks to the same
        /// running game.
        /// </summary>
        private readonly GameFixture g;
        /// <summary>
        /// xUnit builds a new instance for each test, so Enter("studio") runs at the start of every
        /// test.
        /// </summary>
        public StudioObjectTests(GameFixture g) { this.g = g; g.Enter("studio"); }

        /// <summary>
        /// Adds a catalog item and returns its objectId; extra is an anonymous object whose
        /// properties, such as parentId or parentBone, are merged into the add_item arguments.
        /// </summary>
        private int Item(int grp, int cat, int no, object extra = null)
        {
            var a = new JObject { ["group"] = grp, ["category"] = cat, ["itemId"] = no };
            // JObject.FromObject turns the anonymous object into JSON keys, and Merge adds them
            // next to group, category and itemId.
            if (extra != null) a.Merge(JObject.FromObject(extra));
            // The int cast throws if the reply carries no objectId, so a tool that reports failure
            // in its reply fails the calling test here.
            return (int)g.Json("add_item", a)["objectId"];
        }
        /// <summary>
        /// Same objectId extraction for tools other than add_item; args may be null for tools that
        /// take none, such as studio_add_folder.
        /// </summary>
        private int Id(string tool, object args = null) => (int)g.Json(tool, args)["objectId"];
        private JObject Info(int id) => g.Json("studio_object_info", new { objectId = id });
        /// <summary>
        /// The JSONPath recursive descent $.. finds the node at any depth of the tree, and Single
        /// demands exactly one match, so a missing or repeated id throws.
        /// </summary>
        private JObject Node(int id) => g.Json("tree")["nodes"].SelectTokens("$..[?(@.id == " + id + ")]").Cast<JObject>().Single();
        /// <summary>
        /// Counts every id at any depth, so nested children count too.
        /// </summary>
        private int Nodes() => g.Json("tree")["nodes"].SelectTokens("$..id").Count();
        private int Chara() => Id("studio_load_chara", new { path = Path.Combine(g.Root, "UserData/chara/female/sample_female.png") });
        /// <summary>
        /// Turns a JSON array into floats; a non-array token would throw on Select.
        /// </summary>
        private static float[] V(JToken t) => t.Select(x => (float)x).ToArray();
        /// <summary>
        /// Checks only the first three components, each within ±0.001; got must hold at least three
        /// values.
        /// </summary>
        private static void Near(float[] want, JToken got) { var v = V(got); for (int i = 0; i < 3; i++) Assert.InRange(v[i], want[i] - 1e-3f, want[i] + 1e-3f); }
        /// <summary>
        /// Waits 150 ms of wall-clock time so the running game can update attached transforms
        /// before the next tool call reads them.
        /// </summary>
        private static void Frames() => Thread.Sleep(150);

        [Fact]
        public void Tree_lists_children_under_their_parent()
        {
            int folder = Id("studio_add_folder");
            // The item is created directly under the folder through add_item's parentId argument.
            int item = Item(0, 0, 0, new { parentId = folder });
            JObject node = Node(folder);
            Assert.Equal("Folder", (string)node["objectType"]);
            Assert.Equal(item, (int)node["children"].Single()["id"]);
            // Only the top-level nodes array is searched here, without recursion, so a passing
            // check means the item is listed only under its parent.
            Assert.DoesNotContain(g.Json("tree")["nodes"], n => (int)n["id"] == item);
        }

        [Fact]
        public void Object_info_dumps_item_detail_and_children()
        {
            int folder = Id("studio_add_folder");
            int item = Item(1, 0, 1, new { parentId = folder });
            // Without includeChildren the reply has no children key at all, and a top-level folder
            // has a null parentId.
            JObject info = Info(folder);
            Assert.Null((int?)info["parentId"]);
            Assert.Null(info["children"]);
            JObject child = (JObject)g.Json("studio_object_info", new { objectId = folder, includeChildren = true })["children"].Single();
            Assert.Equal(item, (int)child["id"]);
            Assert.Equal(folder, (int)child["parentId"]);
            // Item 1/0/1 reports the item name Table, which also shows that the child entry
            // carries the full item detail.
            Assert.Equal("Table", (string)child["itemDetail"]["itemName"]);
        }

        [Fact]
        public void Add_item_by_catalog_ids()
        {
            JObject r = g.Json("add_item", new { group = 1, category = 0, itemId = 0 });
            // When the ids resolve, the reply has no matchedByName key.
            Assert.Null(r["matchedByName"]);
            JObject info = Info((int)r["objectId"]);
            Assert.Equal("Item", (string)info["objectType"]);
            Assert.Equal("Chair", (string)info["name"]);
            // Rebuilds the catalog ids from the detail as "group/category/itemId" so a single
            // assertion covers all three.
            Assert.Equal("1/0/0", info["itemDetail"]["group"] + "/" + info["itemDetail"]["category"] + "/" + info["itemDetail"]["itemId"]);
        }

        [Fact]
        public void Add_item_falls_back_to_item_name_only_when_ids_miss()
        {
            // ids present: the name is ignored
            Assert.Null(g.Json("add_item", new { group = 0, category = 0, itemId = 0, itemName = "fan" })["matchedByName"]);
            // case-insensitive substring of the display / file name
            JObject r = g.Json("add_item", new { group = 99, category = 0, itemId = 0, itemName = "FAN" });
            // Group 99 is not in the catalog, so lookup falls back to the name; "FAN" still
            // matches the display name "Electric fan" regardless of case.
            Assert.Equal("Electric fan", (string)r["matchedByName"]);
            Assert.Equal("Electric fan", (string)Info((int)r["objectId"])["itemDetail"]["itemName"]);
            // exact file name; and a longer name that contains a catalog name
            Assert.Equal(1, (int)g.Json("add_item", new { group = 99, category = 0, itemId = 0, itemName = "p_flag" })["itemId"]);
            // Matching works in both directions: here the catalog name Windmill lies inside the
            // longer query "old dutch windmill".
            Assert.Equal("Windmill", (string)g.Json("add_item", new { group = 99, category = 0, itemId = 0, itemName = "old dutch windmill" })["matchedByName"]);
            // On a total miss, the error names the name that was also tried; without an itemName,
            // the error leaves that phrase out.
            Assert.Contains("also tried itemName='zzz'", g.Error("add_item", new { group = 99, category = 0, itemId = 0, itemName = "zzz" }));
            Assert.DoesNotContain("also tried", g.Error("add_item", new { group = 99, category = 0, itemId = 0 }));
        }

        [Fact]
        public void Add_item_under_parent_and_bone_checks_its_arguments()
        {
            int folder = Id("studio_add_folder");
            int chara = Chara();
            // The character comes first because parentBone is only valid when parentId is a
            // character.
            int onBone = Item(0, 0, 0, new { parentId = chara, parentBone = "cf_j_hand_R" });
            Assert.Equal(chara, (int)Info(onBone)["parentId"]);
            // Taken after the valid adds, so the comparison below measures only the failing calls.
            int nodes = Nodes();
            // Each call has a different fault, and together they cover a bone without a parent, a
            // non-character parent, an unknown bone and an unknown parent id.
            Assert.Contains("requires 'parentId'", g.Error("add_item", new { group = 0, category = 0, itemId = 0, parentBone = "cf_j_hand_R" }));
            Assert.Contains("reference a character", g.Error("add_item", new { group = 0, category = 0, itemId = 0, parentId = folder, parentBone = "cf_j_hand_R" }));
            Assert.Contains("bone 'no_bone' not found", g.Error("add_item", new { group = 0, category = 0, itemId = 0, parentId = chara, parentBone = "no_bone" }));
            Assert.Contains("parent object not found", g.Error("add_item", new { group = 0, category = 0, itemId = 0, parentId = 99999 }));
            Assert.Equal(nodes, Nodes()); // a failed parenting leaves no item behind
            Assert.Contains("'itemId' is required", g.Error("add_item", new { group = 0, category = 0 }));
        }

        [Fact]
        public void Delete_object_removes_it_with_its_children()
        {
            int folder = Id("studio_add_folder");
            int item = Item(0, 0, 1, new { parentId = folder });
            // Deleting the folder must take the child item with it; both ids then fail lookup.
            Assert.True((bool)g.Json("delete_object", new { objectId = folder })["deleted"]);
            Assert.Contains("not found", g.Error("studio_object_info", new { objectId = folder }));
            Assert.Contains("not found", g.Error("studio_object_info", new { objectId = item }));
        }

        [Fact]
        public void Move_object_sets_absolute_transform_and_keeps_omitted_channels()
        {
            int item = Item(0, 0, 2);
            // First sets position and scale, then the next call sends only rotation, which must
            // leave the other two channels unchanged.
            g.Json("move_object", new { objectId = item, position = new[] { 1, 2, 3 }, scale = new[] { 2, 2, 2 } });
            JObject r = g.Json("move_object", new { objectId = item, rotation = new[] { 270, 0, 90 } });
            // Euler angles come back normalised into ±180: 270 becomes 270 − 360 = −90, while 0
            // and 90 stay as they are.
            Near(new[] { -90f, 0f, 90f }, r["rotation"]);
            JObject t = (JObject)Info(item)["transform"];
            Near(new[] { 1f, 2f, 3f }, t["pos"]);
            Near(new[] { -90f, 0f, 90f }, t["rot"]);
            Near(new[] { 2f, 2f, 2f }, t["scale"]);
            // A move with no channel at all is rejected rather than treated as a no-op.
            Assert.Contains("at least one", g.Error("move_object", new { objectId = item }));
        }

        [Fact]
        public void Add_folder_light_and_camera()
        {
            Assert.Equal("Folder", (string)Info(Id("studio_add_folder"))["objectType"]);
            // lightType 2 yields a Spot light, whose detail includes spotAngle; type 1 yields a
            // Point light.
            JObject light = Info(Id("studio_add_light", new { lightType = 2 }));
            Assert.Equal("Spot", (string)light["lightDetail"]["lightType"]);
            Assert.NotNull(light["lightDetail"]["spotAngle"].Value<float?>());
            Assert.Equal("Point", (string)Info(Id("studio_add_light", new { lightType = 1 }))["lightDetail"]["lightType"]);
            // An unsupported type such as 7 makes the light creation return null, and the tool
            // reports that as an error.
            Assert.Contains("returned null", g.Error("studio_add_light", new { lightType = 7 }));
            JObject cam = Info(Id("studio_add_camera"));
            Assert.Equal("Camera", (string)cam["objectType"]);
            // The camera detail reports kind 5 for an added camera.
            Assert.Equal(5, (int)cam["cameraDetail"]["kind"]);
        }

        [Fact]
        public void Set_item_color_applies_slots_and_scalars()
        {
            int item = Item(0, 0, 0);
            // Sets slot 0 to red and alpha to 0.5; the reply message spells out exactly how many
            // slots were updated and the alpha value.
            string msg = (string)g.Json("studio_set_item_color", new { objectId = item, colors = new[] { new { slot = 0, color = new[] { 1f, 0f, 0f } } }, alpha = 0.5 })["message"];
            Assert.Equal("Item objectId=" + item + " updated: 1 color slot(s), alpha=0.5.", msg);
            // Reads the material property named Color from the materials listing to confirm the
            // change reached the renderer.
            JToken color = g.Json("studio_list_item_materials", new { objectId = item }).SelectToken("$..properties[?(@.name == 'Color')].value");
            // The stored Color is RGBA with a fourth component of 1, so the alpha argument does
            // not end up in this property.
            Assert.Equal(new[] { 1f, 0f, 0f, 1f }, color.Select(x => (float)x).ToArray());
            // Folders are not items, so the colour tool refuses them.
            Assert.Contains("is not an OCIItem", g.Error("studio_set_item_color", new { objectId = Id("studio_add_folder") }));
        }

        [Fact]
        public void Item_anime_sets_speed_and_seeks()
        {
            // Item 1/1/1 is the animated fan; item 0/0/0 used below reports isAnime=false.
            int fan = Item(1, 1, 1);
            // Speed 0 together with normalizedTime 0.25 pauses the animation at a quarter of its
            // length; the reply's time is checked within ±0.01.
            JObject r = g.Json("studio_item_anime", new { objectId = fan, speed = 0, normalizedTime = 0.25 });
            Assert.True((bool)r["paused"]);
            Assert.InRange((float)r["normalizedTime"], 0.24f, 0.26f);
            // play=true restores a speed of 1.
            r = g.Json("studio_item_anime", new { objectId = fan, play = true });
            Assert.Equal(1f, (float)r["speed"]);
            Assert.Contains("isAnime=false", g.Error("studio_item_anime", new { objectId = Item(0, 0, 0) }));
        }

        [Fact]
        public void Attach_to_an_object_and_detach()
        {
            int folder = Id("studio_add_folder");
            int item = Item(0, 1, 1);
            // The parent is a folder, so the bone name is ignored: nothing is attached to a bone
            // and the call is not routed elsewhere.
            JObject r = g.Json("studio_attach", new { childId = item, parentId = folder, parentBone = "cf_j_hand_R" });
            Assert.False((bool)r["boneAttached"]);
            Assert.Null(r["routedTo"]);
            Assert.Equal(folder, (int)Info(item)["parentId"]);
            r = g.Json("studio_detach", new { objectId = item });
            Assert.True((bool)r["detached"]);
            Assert.Null((int?)Info(item)["parentId"]);
            // After detaching, the folder's children array is still present, but it is empty.
            Assert.Empty(Node(folder)["children"]);
            // detaching what has no parent is a no-op
            Assert.False((bool)g.Json("studio_detach", new { objectId = item })["detached"]);
        }

        [Fact]
        public void Attached_item_follows_the_bone()
        {
            int chara = Chara();
            int a = Item(0, 0, 0);
            // The item is first placed far away at (5,5,5) so that a later position near the hand
            // proves the bone attachment moved it.
            g.Json("move_object", new { objectId = a, position = new[] { 5, 5, 5 } });
            JObject r = g.Json("studio_attach", new { childId = a, parentId = chara, parentBone = "cf_j_hand_R" });
            Assert.True((bool)r["boneAttached"]);
            // Against a character, the attach is routed to a slot, and the requested bone
            // cf_j_hand_R resolves to a_n_hand_R.
            Assert.Equal("slot", (string)r["routedTo"]);
            Assert.Equal("a_n_hand_R", (string)r["resolvedBone"]);
            Assert.Contains(Node(chara)["children"], c => (int)c["id"] == a);
            Frames();
            Assert.True((bool)g.Json("studio_detach", new { objectId = a })["boneAttachRemoved"]);
            float[] hand = V(Info(a)["transform"]["pos"]);
            // Recorded as the reference hand position for the second item below.
            Assert.InRange(hand[1], 0.5f, 4f); // at hand height: neither where it was (5,5,5) nor at the origin
            // a second item on the same bone, then the character moves: the item goes with the bone
            int b = Item(0, 0, 0, new { parentId = chara, parentBone = "cf_j_hand_R" });
            // Moving the character +2 on x must carry an item on the same bone by the same amount;
            // for example, a hand at (0.3,1.2,0.1) expects (2.3,1.2,0.1).
            g.Json("move_object", new { objectId = chara, position = new[] { 2, 0, 0 } });
            Frames();
            g.Json("studio_detach", new { objectId = b });
            Near(new[] { hand[0] + 2f, hand[1], hand[2] }, Info(b)["transform"]["pos"]);
            // attached again without a bone, it stops following the old one
            int c = Item(0, 0, 0, new { parentId = chara, parentBone = "cf_j_hand_R" });
            // Re-attaching the bone-attached item to a folder drops the bone attachment, so the
            // later detach has none left to remove.
            Assert.False((bool)g.Json("studio_attach", new { childId = c, parentId = Id("studio_add_folder") })["boneAttached"]);
            Assert.False((bool)g.Json("studio_detach", new { objectId = c })["boneAttachRemoved"]);
        }

        [Fact]
        public void Duplicate_copies_the_object()
        {
            int item = Item(1, 0, 1);
            g.Json("move_object", new { objectId = item, position = new[] { 4, 0, 1 } });
            JObject r = g.Json("studio_duplicate", new { objectId = item });
            // newObjectIds must hold exactly one id, and it must differ from the source.
            int copy = (int)r["newObjectIds"].Single();
            Assert.NotEqual(item, copy);
            JObject info = Info(copy);
            Assert.Equal("Table", (string)info["name"]);
            // The copy keeps both the name and the position (4,0,1) that was set before
            // duplicating.
            Near(new[] { 4f, 0f, 1f }, info["transform"]["pos"]);
        }

        [Fact]
        public void Undo_reverts_a_move()
        {
            int item = Item(0, 0, 0);
            g.Json("move_object", new { objectId = item, position = new[] { 7, 0, 0 } });
            // A freshly added item sits at the origin, so undoing its move must bring it back to
            // (0,0,0).
            Assert.Equal("undo", (string)g.Json("studio_undo")["operation"]);
            Near(new[] { 0f, 0f, 0f }, Info(item)["transform"]["pos"]);
        }

        [Fact]
        public void Redo_restores_an_undone_add()
        {
            // Item 2/1/0 is named Candle; undoing the add removes it, and redo restores it under
            // the same objectId.
            int item = Item(2, 1, 0);
            g.Json("studio_undo");
            Assert.Contains("not found", g.Error("studio_object_info", new { objectId = item }));
            Assert.Equal("redo", (string)g.Json("studio_redo")["operation"]);
            Assert.Equal("Candle", (string)Info(item)["name"]);
        }

        [Fact]
        public void Set_visibility_hides_the_object()
        {
            int item = Item(0, 0, 0);
            g.Json("studio_set_visibility", new { objectId = item, visible = false });
            Assert.False((bool)Info(item)["visible"]);
            // The hidden state shows both in the object info and in the tree node.
            Assert.False((bool)Node(item)["visible"]);
        }

        [Fact]
        public void Set_enabled_switches_a_light_and_refuses_other_objects()
        {
            int light = Id("studio_add_light", new { lightType = 1 });
            g.Json("studio_set_enabled", new { objectId = light, enable = false });
            // Disabling shows up as lightDetail.enabled; folders have no SetEnable, so the call
            // fails for them.
            Assert.False((bool)Info(light)["lightDetail"]["enabled"]);
            Assert.Contains("has no SetEnable", g.Error("studio_set_enabled", new { objectId = Id("studio_add_folder"), enable = true }));
        }

        [Fact]
        public void Rename_node_changes_the_tree_label()
        {
            int folder = Id("studio_add_folder");
            // Folder, item and light are all renamed through the same tool; the tree label and the
            // info name both change.
            g.Json("studio_rename_node", new { objectId = folder, name = "Props" });
            Assert.Equal("Props", (string)Node(folder)["name"]);
            int item = Item(1, 0, 0), light = Id("studio_add_light", new { lightType = 1 });
            g.Json("studio_rename_node", new { objectId = item, name = "Back wall" });
            g.Json("studio_rename_node", new { objectId = light, name = "Key light" });
            Assert.Equal("Back wall", (string)Node(item)["name"]);
            Assert.Equal("Key light", (string)Info(light)["name"]);
            // An item's catalog name in itemDetail keeps its value after the rename.
            Assert.Equal("Chair", (string)Info(item)["itemDetail"]["itemName"]);
        }

        [Fact]
        public void Unknown_object_or_missing_argument_returns_the_tools_error()
        {
            // Every object-taking tool reports "not found" for an id that does not exist; tools
            // with extra required arguments get them so that the id is the only fault.
            object missing = new { objectId = 99999 };
            foreach (string tool in new[] { "studio_object_info", "delete_object", "studio_detach", "studio_duplicate", "studio_item_anime", "studio_set_item_color" })
                Assert.Contains("not found", g.Error(tool, missing));
            Assert.Contains("not found", g.Error("move_object", new { objectId = 99999, position = new[] { 0, 0, 0 } }));
            Assert.Contains("not found", g.Error("studio_set_visibility", new { objectId = 99999, visible = true }));
            Assert.Contains("not found", g.Error("studio_set_enabled", new { objectId = 99999, enable = true }));
            Assert.Contains("not found", g.Error("studio_rename_node", new { objectId = 99999, name = "x" }));
            // Child id is checked before the parent, so a bad child is reported even with parentId
            // 0.
            Assert.Contains("child object 99999 not found", g.Error("studio_attach", new { childId = 99999, parentId = 0 }));
            int item = Item(0, 0, 0);
            Assert.Contains("parent object 99999 not found", g.Error("studio_attach", new { childId = item, parentId = 99999 }));
            // With an empty argument object, each of these tools reports a required argument
            // rather than failing in another way.
            foreach (string tool in new[] { "studio_object_info", "delete_object", "move_object", "studio_detach", "studio_duplicate", "studio_item_anime", "studio_rename_node", "studio_set_visibility", "studio_set_enabled" })
                Assert.Contains("required", g.Error(tool, new { }));
            Assert.Contains("visible required", g.Error("studio_set_visibility", new { objectId = item }));
            Assert.Contains("lightType required", g.Error("studio_add_light", new { }));
        }
    }
}
