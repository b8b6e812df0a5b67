/*
 * Tests that drive mod tools in a running game through the shared GameFixture. Each class joins
 * the "game" collection and enters the studio or maker scene in its constructor. Each test creates
 * characters or items through the ModHelp extensions, calls tools with anonymous-object arguments
 * through g.Json, and checks the returned JSON; failure messages are read through g.Error. Where a
 * tool does not report a bone's resulting transform, a NodesConstraints constraint makes an item
 * copy that bone, and the item's transform is read back instead. Vector results are compared
 * through Near with a 1e-3 tolerance, so float noise from the game does not fail a test.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Helpers shared by the mod tool tests.</summary>
    internal static class ModHelp
    {
        /// <summary>
        /// Loads sample_female.png from UserData/chara/female under the fixture root and returns
        /// the new objectId. Each call adds another character to the scene.
        /// </summary>
        public static int Chara(this GameFixture g) =>
            (int)g.Json("studio_load_chara", new { path = Path.Combine(g.Root, "UserData", "chara", "female", "sample_female.png") })["objectId"];

        /// <summary>
        /// Adds catalog item group 0, category 0, with the given itemId. The tests treat 0, 1 and 2
        /// as distinct items: item 0's transform is p_cube and item 2 carries the p_cylinder
        /// material.
        /// </summary>
        public static int Item(this GameFixture g, int no = 0) =>
            (int)g.Json("add_item", new { group = 0, category = 0, itemId = no })["objectId"];

        /// <summary>
        /// Returns only the "transform" object, whose pos, rot and scale arrays the tests compare.
        /// </summary>
        public static JObject Info(this GameFixture g, int id) => (JObject)g.Json("studio_object_info", new { objectId = id })["transform"];

        /// <summary>
        /// Passes when both vectors have the same length and every pair differs by less than 1e-3.
        /// For example, want [0,30,0] and got [0.0004,29.9995,0] passes. The failure text shows the
        /// received JSON in compact form.
        /// </summary>
        public static void Near(float[] want, JToken got)
        {
            var v = got.Select(x => (float)x).ToArray();
            // The length check comes first because Zip stops at the shorter sequence, so without
            // it a short result would pass.
            Assert.True(want.Length == v.Length && want.Zip(v, (a, b) => Math.Abs(a - b) < 1e-3f).All(x => x),
                "want [" + string.Join(",", want) + "] got " + got.ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    /// <summary>KKPE (pose editor) tools.</summary>
    [Collection("game")]
    public class KkpeTests
    {
        private readonly GameFixture g;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test re-enters the studio before it
        /// runs.
        /// </summary>
        public KkpeTests(GameFixture g) { this.g = g; g.Enter("studio"); }

        /// <summary>
        /// Single makes the test fail if the root filter returns no entry or more than one.
        /// </summary>
        private JObject Db(int id, string root) =>
            (JObject)g.Json("studio_kkpe_get_dynamic_bones", new { objectId = id, dynamicBoneRoot = root })["dynamicBones"].Single();

        [Fact]
        public void State_ListsModulesDynamicBoneRootsAndBlendShapeRenderers()
        {
            var s = g.Json("studio_kkpe_state", new { objectId = g.Chara() });
            Assert.True((bool)s["kkpeAvailable"]);
            // Assert.Equal on sequences checks order, so the module list must come back in exactly
            // this order.
            Assert.Equal(new[] { "bones", "blendshapes", "dynamicbones", "boobs", "colliders", "ik" }, s["availableModules"].Select(x => (string)x));
            Assert.Contains("cf_j_bust01_L", s["dynamicBoneRoots"].Select(x => (string)x));
            // Single requires that the character has exactly one renderer with blend shapes, and
            // that its path ends in /o_head.
            Assert.EndsWith("/o_head", (string)s["blendShapeRenderers"].Single());
        }

        // studio_kkpe_state does not list edited bones and studio_list_bones shows the FK amounts, not the bone:
        // the bone's world rotation is read through a NodesConstraints constraint that makes an item copy it.
        [Fact]
        public void SetBone_RotatesTheBoneAndKeepsIt_ResetBoneRestores()
        {
            int c = g.Chara(), item = g.Item();
            // position = false keeps the item's position unlinked, and the test reads only its
            // rot.
            g.Json("studio_add_constraint", new { parentId = c, parentBone = "cf_j_neck", childId = item, position = false });
            var r = g.Json("studio_kkpe_set_bone", new { objectId = c, boneName = "cf_j_neck", boneRot = new[] { 0f, 30f, 0f } });
            Assert.True((bool)r["dirtyBonesTracked"]);
            // The tool echoes back the rotation it applied.
            ModHelp.Near(new[] { 0f, 30f, 0f }, r["boneRot"]);
            ModHelp.Near(new[] { 0f, 30f, 0f }, g.Info(item)["rot"]);
            // resetBone is sent with no boneRot; the next check relies on the neck's rest world
            // rotation reading (0,0,0).
            g.Json("studio_kkpe_set_bone", new { objectId = c, boneName = "cf_j_neck", resetBone = true });
            ModHelp.Near(new[] { 0f, 0f, 0f }, g.Info(item)["rot"]);
        }

        [Fact]
        public void GetBlendShapes_FiltersByIndex()
        {
            // Filtering by index returns just one shape out of many; the count check below
            // confirms that index 58 lies inside the renderer's range.
            var r = (JObject)g.Json("studio_kkpe_get_blend_shapes", new { objectId = g.Chara(), rendererName = "o_head", blendShapeIndex = 58 })["renderers"].Single();
            Assert.True((int)r["blendShapeCount"] > 58);
            var s = r["blendShapes"].Single();
            Assert.Equal(58, (int)s["index"]);
            Assert.Equal("eye_ptn00", (string)s["name"]);
        }

        [Fact]
        public void SetBlendShape_ByNameOrIndex_GetShowsTheWeight()
        {
            int c = g.Chara();
            // No rendererName is given here, so the tool must search every renderer for the name.
            g.Json("studio_kkpe_set_blend_shape", new { objectId = c, blendShapeName = "eye_ptn03", weight = 75 });
            g.Json("studio_kkpe_set_blend_shape", new { objectId = c, rendererName = "o_head", blendShapeIndex = 62, weight = 30 });
            // renderers[0] is o_head, the single blend-shape renderer found by the state test.
            var shapes = g.Json("studio_kkpe_get_blend_shapes", new { objectId = c })["renderers"][0]["blendShapes"];
            Assert.Equal(75f, (float)shapes.Single(s => (string)s["name"] == "eye_ptn03")["weight"]);
            Assert.Equal(30f, (float)shapes.Single(s => (int)s["index"] == 62)["weight"]);
        }

        [Fact]
        public void GetDynamicBones_ListsEveryRootWithItsPhysics()
        {
            var dbs = g.Json("studio_kkpe_get_dynamic_bones", new { objectId = g.Chara() })["dynamicBones"];
            // Gives the expected roots in order: one hair root, then the left and right breast
            // roots.
            Assert.Equal(new[] { "cf_j_hair_b_00", "cf_j_bust01_L", "cf_j_bust01_R" }, dbs.Select(d => (string)d["rootName"]));
            Assert.True((bool)dbs[0]["enabled"]);
            Assert.Equal(3, dbs[0]["gravity"].Count());
        }

        [Fact]
        public void SetDynamicBone_OnlyThatRootChanges()
        {
            int c = g.Chara();
            // Exactly two fields are supplied, damping and gravity, and updatedFields must count
            // both.
            var r = g.Json("studio_kkpe_set_dynamic_bone", new { objectId = c, dynamicBoneRoot = "cf_j_hair_b_00", damping = 0.7, gravity = new[] { 0, -1, 0 } });
            Assert.Equal(2, (int)r["updatedFields"]);
            var hair = Db(c, "cf_j_hair_b_00");
            Assert.Equal(0.7f, (float)hair["damping"], 4);
            ModHelp.Near(new[] { 0f, -1f, 0f }, hair["gravity"]);
            // The breast root keeps its own damping, which shows the write was scoped to the named
            // root.
            Assert.NotEqual(0.7f, (float)Db(c, "cf_j_bust01_L")["damping"], 4);
        }

        [Fact]
        public void SetBoobs_LeftOnlyOrBoth_ReachTheBreastDynamicBones()
        {
            int c = g.Chara();
            // With side "left", only the left breast root may change, and sidesAffected reports
            // that.
            var r = g.Json("studio_kkpe_set_boobs", new { objectId = c, side = "left", enabled = false, gravity = new[] { 0, -0.5f, 0 } });
            Assert.Equal(new[] { "left" }, r["sidesAffected"].Select(x => (string)x));
            Assert.False((bool)Db(c, "cf_j_bust01_L")["enabled"]);
            ModHelp.Near(new[] { 0f, -0.5f, 0f }, Db(c, "cf_j_bust01_L")["gravity"]);
            // The right breast stays enabled after the left-only call.
            Assert.True((bool)Db(c, "cf_j_bust01_R")["enabled"]);
            // With side "both" and only force given, the same force must reach both breast roots.
            g.Json("studio_kkpe_set_boobs", new { objectId = c, side = "both", force = new[] { 0.1f, 0, 0 } });
            ModHelp.Near(new[] { 0.1f, 0f, 0f }, Db(c, "cf_j_bust01_L")["force"]);
            ModHelp.Near(new[] { 0.1f, 0f, 0f }, Db(c, "cf_j_bust01_R")["force"]);
        }

        [Fact]
        public void Mistakes_ReturnTheToolsErrors()
        {
            int c = g.Chara(), item = g.Item();
            Assert.Contains("bone 'nope' not found", g.Error("studio_kkpe_set_bone", new { objectId = c, boneName = "nope", boneRot = new[] { 1, 2, 3 } }));
            // A call that names a bone but gives no change field is rejected.
            Assert.Contains("provide at least one of bonePos", g.Error("studio_kkpe_set_bone", new { objectId = c, boneName = "cf_j_neck" }));
            Assert.Contains("blendshape not found on any renderer", g.Error("studio_kkpe_set_blend_shape", new { objectId = c, blendShapeName = "nope", weight = 10 }));
            Assert.Contains("renderer 'nope' not found", g.Error("studio_kkpe_set_blend_shape", new { objectId = c, rendererName = "nope", blendShapeIndex = 0, weight = 10 }));
            Assert.Contains("root 'nope'", g.Error("studio_kkpe_set_dynamic_bone", new { objectId = c, dynamicBoneRoot = "nope", damping = 0.5 }));
            // Item ids are rejected by the breast tool.
            Assert.Contains("is not a character", g.Error("studio_kkpe_set_boobs", new { objectId = item, side = "left", enabled = true }));
            // 999999 is used throughout as an id that matches no scene object.
            Assert.Contains("not found", g.Error("studio_kkpe_state", new { objectId = 999999 }));
        }
    }

    /// <summary>KKABMX bone-modifier tools.</summary>
    [Collection("game")]
    public class AbmxTests
    {
        private readonly GameFixture g;
        public AbmxTests(GameFixture g) { this.g = g; g.Enter("studio"); }

        /// <summary>
        /// Returns null when the bone has no modifier entry; SingleOrDefault throws if the tool
        /// lists the bone more than once.
        /// </summary>
        private JToken Mod(int c, string bone) =>
            g.Json("studio_abmx_get", new { objectId = c, boneName = bone })["boneModifiers"].SingleOrDefault();

        [Fact]
        public void State_ListsTheCharactersModifiers()
        {
            int c = g.Chara();
            var s = g.Json("studio_abmx_state", new { objectId = c });
            Assert.True((bool)s["controllerAttached"]);
            // A freshly loaded character starts with no modifiers.
            Assert.Empty(s["boneModifiers"]);
            g.Json("studio_abmx_set", new { objectId = c, boneName = "cf_j_neck", lengthModifier = new[] { 1, 2, 1 } });
            var m = g.Json("studio_abmx_state", new { objectId = c })["boneModifiers"].Single();
            Assert.Equal("cf_j_neck", (string)m["boneName"]);
            ModHelp.Near(new[] { 1f, 2f, 1f }, m["lengthModifier"]);
        }

        [Fact]
        public void Set_GetShowsTheModifier()
        {
            int c = g.Chara();
            // The message echoes each set vector in compact form, for example [2,2,2].
            var msg = (string)g.Json("studio_abmx_set", new { objectId = c, boneName = "cf_j_head", scaleModifier = new[] { 2, 2, 2 }, positionModifier = new[] { 0, 0.1f, 0 } })["message"];
            Assert.Contains("scaleModifier=[2,2,2]", msg);
            // The lookup uses the upper-case name, so the test depends on studio_abmx_get matching
            // bone names without regard to case.
            var m = Mod(c, "CF_J_HEAD");
            ModHelp.Near(new[] { 2f, 2f, 2f }, m["scaleModifier"]);
            ModHelp.Near(new[] { 0f, 0.1f, 0f }, m["positionModifier"]);
            // A vector that was not set reads as zeros.
            ModHelp.Near(new[] { 0f, 0f, 0f }, m["rotationModifier"]);
        }

        [Fact]
        public void Reset_OneBoneOrAll_BackToIdentity()
        {
            int c = g.Chara(), item = g.Item(); // the item copies the neck bone's world scale (the bone itself)
            // Only scale is linked, so the item's scale mirrors the neck bone's world scale.
            g.Json("studio_add_constraint", new { parentId = c, parentBone = "cf_j_neck", childId = item, position = false, rotation = false, scale = true });
            g.Json("studio_abmx_set", new { objectId = c, boneName = "cf_j_head", rotationModifier = new[] { 0, 45, 0 } });
            g.Json("studio_abmx_set", new { objectId = c, boneName = "cf_j_neck", scaleModifier = new[] { 3, 3, 3 } });
            // The item reads 3 on each axis, matching the neck's scale modifier; this holds while
            // the character itself stays at unit scale.
            ModHelp.Near(new[] { 3f, 3f, 3f }, g.Info(item)["scale"]);
            // Resetting one bone keeps its entry with a zero rotation and leaves the neck's
            // modifier untouched.
            g.Json("studio_abmx_reset", new { objectId = c, boneName = "cf_j_head" });
            ModHelp.Near(new[] { 0f, 0f, 0f }, Mod(c, "cf_j_head")["rotationModifier"]);
            ModHelp.Near(new[] { 3f, 3f, 3f }, Mod(c, "cf_j_neck")["scaleModifier"]);
            // Two bones were modified earlier, head and neck, so resetting all reports "(2
            // bones)".
            Assert.Contains("(2 bones)", (string)g.Json("studio_abmx_reset", new { objectId = c, resetAll = true })["message"]);
            ModHelp.Near(new[] { 1f, 1f, 1f }, Mod(c, "cf_j_neck")["scaleModifier"]);
            // The linked item's scale returns to 1, which shows the reset reached the actual bone.
            ModHelp.Near(new[] { 1f, 1f, 1f }, g.Info(item)["scale"]);
        }

        [Fact]
        public void Mistakes_ReturnTheToolsErrors()
        {
            int c = g.Chara(), item = g.Item();
            Assert.Contains("no ABMX modifier found for bone 'nope'", g.Error("studio_abmx_reset", new { objectId = c, boneName = "nope" }));
            // Calling reset with neither a boneName nor resetAll is an error.
            Assert.Contains("provide either boneName or resetAll", g.Error("studio_abmx_reset", new { objectId = c }));
            Assert.Contains("is not an OCIChar", g.Error("studio_abmx_get", new { objectId = item }));
            Assert.Contains("not found", g.Error("studio_abmx_state", new { objectId = 999999 }));
        }
    }

    /// <summary>NodesConstraints tools.</summary>
    [Collection("game")]
    public class ConstraintTests
    {
        private readonly GameFixture g;
        public ConstraintTests(GameFixture g) { this.g = g; g.Enter("studio"); }

        /// <summary>
        /// The (int?) cast yields null for entries without childObjectId instead of throwing. The
        /// method returns null when no constraint has this child.
        /// </summary>
        private JObject Listed(int child) =>
            (JObject)g.Json("studio_list_constraints")["constraints"].SingleOrDefault(x => (int?)x["childObjectId"] == child);

        [Fact]
        public void Add_ListShowsIt_ChildFollowsParent_RemoveDropsIt()
        {
            int p = g.Item(0), c = g.Item(1);
            var a = g.Json("studio_add_constraint", new { parentId = p, childId = c, positionOffset = new[] { 1, 0, 0 }, alias = "link" });
            // The constraint is parented to item 0's transform, named p_cube.
            Assert.Equal("p_cube", (string)a["parentTransform"]);
            var l = Listed(c);
            // The index returned on add matches the listing, and the same index is later used for
            // removal.
            Assert.Equal((int)a["index"], (int)l["index"]);
            Assert.Equal(p, (int)l["parentObjectId"]);
            Assert.Equal("link", (string)l["alias"]);
            ModHelp.Near(new[] { 1f, 0f, 0f }, l["positionOffset"]);

            g.Json("move_object", new { objectId = p, position = new[] { 1, 2, 3 }, rotation = new[] { 0, 90, 0 } });
            // The parent is at (1,2,3) with a 90 degree Y turn, which maps local +x to world -z.
            // So the offset (1,0,0) lands at (1,2,3)+(0,0,-1) = (1,2,2).
            ModHelp.Near(new[] { 1f, 2f, 2f }, g.Info(c)["pos"]); // offset (1,0,0) turned by the parent's 90 degrees
            ModHelp.Near(new[] { 0f, 90f, 0f }, g.Info(c)["rot"]);

            Assert.Contains("removed", (string)g.Json("studio_remove_constraint", new { index = (int)l["index"] })["message"]);
            Assert.Null(Listed(c));
            // With the constraint removed, moving the parent must leave the child at (1,2,2).
            g.Json("move_object", new { objectId = p, position = new[] { 5, 5, 5 } });
            ModHelp.Near(new[] { 1f, 2f, 2f }, g.Info(c)["pos"]);
        }

        [Fact]
        public void Options_DisabledDoesNotMove_ScaleLinkCopiesScale()
        {
            int p = g.Item(0), off = g.Item(1), sc = g.Item(2);
            // A disabled constraint is still listed, but it must not move its child.
            g.Json("studio_add_constraint", new { parentId = p, childId = off, enabled = false });
            Assert.False((bool)Listed(off)["enabled"]);
            g.Json("studio_add_constraint", new { parentId = p, childId = sc, position = false, rotation = false, scale = true });
            g.Json("move_object", new { objectId = p, position = new[] { 4, 0, 0 }, scale = new[] { 2, 2, 2 } });
            // The child of the disabled constraint stays at its spawn point, the origin, while the
            // parent moves.
            ModHelp.Near(new[] { 0f, 0f, 0f }, g.Info(off)["pos"]);
            ModHelp.Near(new[] { 2f, 2f, 2f }, g.Info(sc)["scale"]);
            // The scale-only link copies the scale of 2 but not the parent's move to x=4.
            ModHelp.Near(new[] { 0f, 0f, 0f }, g.Info(sc)["pos"]);
        }

        [Fact]
        public void Mistakes_ReturnTheToolsErrors()
        {
            int ch = g.Chara(), p = g.Item(0), c = g.Item(1);
            g.Json("studio_add_constraint", new { parentId = p, childId = c });
            // The reversed pair counts as an existing constraint.
            Assert.Contains("already exists", g.Error("studio_add_constraint", new { parentId = c, childId = p }));
            Assert.Contains("same Transform", g.Error("studio_add_constraint", new { parentId = p, childId = p }));
            Assert.Contains("parentBone='nope' not found", g.Error("studio_add_constraint", new { parentId = ch, parentBone = "nope", childId = c }));
            // c is an item, so any childBone is rejected.
            Assert.Contains("childBone requires an OCIChar", g.Error("studio_add_constraint", new { parentId = ch, childId = c, childBone = "cf_j_neck" }));
            Assert.Contains("childId=999999 not found", g.Error("studio_add_constraint", new { parentId = p, childId = 999999 }));
            // Constraint indexes are range-checked on removal.
            Assert.Contains("out of range", g.Error("studio_remove_constraint", new { index = 999999 }));
        }
    }

    /// <summary>LiquidWobbleMPB tool: the item's material is switched to CloXray/Liquid first (no catalog item has it).</summary>
    [Collection("game")]
    public class WobbleTests
    {
        private readonly GameFixture g;
        public WobbleTests(GameFixture g) { this.g = g; g.Enter("studio"); }

        [Fact]
        public void Attach_StatusShowsTheDriver_DetachRemovesIt()
        {
            int item = g.Item(2);
            // The shader switch must happen first, because the wobble tool only works on
            // CloXray/Liquid materials.
            g.Json("studio_set_item_material_shader", new { objectId = item, materialName = "p_cylinder", shaderName = "CloXray/Liquid" });
            var s = g.Json("studio_liquid_wobble", new { objectId = item });
            // Querying without an action reports status only: not attached, with the liquid
            // material listed.
            Assert.False((bool)s["attached"]);
            Assert.Equal("p_cylinder", (string)s["liquidMaterials"].Single()["material"]);
            var a = g.Json("studio_liquid_wobble", new { objectId = item, action = "attach" });
            Assert.True((bool)a["attached"]);
            // On attach, the reported driver carries a MaxWobble of 0.03.
            Assert.Equal(0.03f, (float)a["driver"]["MaxWobble"], 4);
            Assert.True((bool)g.Json("studio_liquid_wobble", new { objectId = item })["attached"]);
            Assert.False((bool)g.Json("studio_liquid_wobble", new { objectId = item, action = "detach" })["attached"]);
            // A follow-up status call confirms that the detach persisted.
            Assert.False((bool)g.Json("studio_liquid_wobble", new { objectId = item })["attached"]);
        }

        [Fact]
        public void Mistakes_ReturnTheToolsErrors()
        {
            int item = g.Item(0);
            // Item 0's material was never switched, so attach has no liquid material to drive.
            Assert.Contains("has no CloXray/Liquid material", g.Error("studio_liquid_wobble", new { objectId = item, action = "attach" }));
            // Any action other than the accepted values is rejected.
            Assert.Contains("action must be", g.Error("studio_liquid_wobble", new { objectId = item, action = "shake" }));
            Assert.Contains("not found", g.Error("studio_liquid_wobble", new { objectId = 999999 }));
        }
    }

    /// <summary>ObjImport tool in the Maker: the accessory's mesh is read back with maker_export_uv_map.</summary>
    [Collection("game")]
    public class ObjImportTests
    {
        private readonly GameFixture g;
        public ObjImportTests(GameFixture g) { this.g = g; g.Enter("maker"); }

        private string Obj()
        {
            // Six hex characters of a GUID give each call its own file name. That name becomes the
            // mesh name checked after import, which proves the accessory received this file's
            // mesh.
            string path = Path.Combine(g.Root, "quad" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".obj");
            // Writes one 4-vertex face spanning 1x1 in the XY plane at z=0. The tool splits it
            // into 2 triangles.
            File.WriteAllText(path, "o quad\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\n");
            return path;
        }

        private JObject Import(int slot, object extra = null)
        {
            // Places accessory type 122, id 1, in the slot; its renderer o_p_ao_head_001 is the
            // one read back below.
            g.Text("maker_set_accessory", new { slot, type = 122, id = 1 });
            string obj = Obj();
            var args = JObject.FromObject(new { slot, objPath = obj });
            // Merge adds extra import options, such as scale or flipX, beside slot and objPath.
            if (extra != null) args.Merge(JObject.FromObject(extra));
            Assert.Contains("1 mesh(es), 4 verts", (string)g.Json("maker_import_obj", args)["message"]);
            // Exports a 64x64 UV map of that renderer on the accessory slot. The returned JSON
            // also carries the mesh name, counts and world bounds.
            var uv = g.Json("maker_export_uv_map", new { rendererName = "o_p_ao_head_001", origin = "accessory:" + slot, path = Path.Combine(g.Root, "uv.png"), width = 64, height = 64 });
            Assert.Equal(Path.GetFileNameWithoutExtension(obj), (string)uv["mesh"]);
            return uv;
        }

        [Fact]
        public void Import_AccessoryGetsTheObjMesh()
        {
            var uv = Import(7);
            Assert.Equal(4, (int)uv["vertexCount"]);
            Assert.Equal(2, (int)uv["triangleCount"]);
            // The bounds size equals the quad's 1x1x0 extent, so the accessory is assumed to be at
            // unit world scale.
            ModHelp.Near(new[] { 1f, 1f, 0f }, uv["rendererWorldBounds"]["size"]);
        }

        [Fact]
        public void ScaleAndFlip_ResizeAndMirrorTheMesh()
        {
            // Both imports use slot 8: first plain, then with scale 2 and flipX, so the bounds can
            // be compared.
            var plain = Import(8)["rendererWorldBounds"];
            var b = Import(8, new { scale = 2, flipX = true })["rendererWorldBounds"];
            ModHelp.Near(new[] { 2f, 2f, 0f }, b["size"]);
            float x0 = (float)plain["center"][0], x = (float)b["center"][0];
            // The plain center must lie more than 0.1 from x=0 so a sign change is meaningful;
            // mirroring on X then puts the center on the opposite side.
            Assert.True(Math.Abs(x0) > 0.1f && Math.Sign(x) == -Math.Sign(x0), "center x " + x0 + " -> " + x);
        }

        [Fact]
        public void Mistakes_ReturnTheToolsErrors()
        {
            Assert.Contains("file not found", g.Error("maker_import_obj", new { slot = 7, objPath = Path.Combine(g.Root, "missing.obj") }));
            // Setting type 120, id 0, leaves slot 9 without an accessory, so the import must fail.
            g.Text("maker_set_accessory", new { slot = 9, type = 120, id = 0 });
            Assert.Contains("slot 9 has no accessory", g.Error("maker_import_obj", new { slot = 9, objPath = Obj() }));
            // Omitting slot is an error, even when the file exists.
            Assert.Contains("slot required", g.Error("maker_import_obj", new { objPath = Obj() }));
        }
    }
}
