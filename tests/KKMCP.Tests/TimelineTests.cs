/*
 * Tests the studio Timeline tools and the VMD motion import through the shared game fixture.
 * TimelineTests covers transport, duration and UI toggling, the listing of interpolable models,
 * and registering interpolables on items and characters. It then adds, sets, deletes, lists and
 * removes keyframes, and checks how selectors made of index, name, owner, bone, renderer and blend
 * shape resolve to one interpolable. Its static helpers spawn objects and compare floats within
 * 1e-3, and VmdTests reuses them. VmdTests writes small VMD files byte by byte, then checks the
 * info reader, the installed mapping list and the conversion of bone, morph and camera frames into
 * keyframes at 30 frames per second, so frame 15 lands at 0.5 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>Timeline tools on the stand-in Timeline mod: transport, interpolables and keyframes.</summary>
    [Collection("game")]
    public class TimelineTests
    {
        private readonly GameFixture g;

        public TimelineTests(GameFixture g)
        {
            this.g = g;
            // Every test starts in the studio scene.
            g.Enter("studio");
        }

        /// <summary>
        /// Adds the item with group, category and itemId 0 and returns its id; VmdTests reuses this
        /// helper.
        /// </summary>
        internal static int Item(GameFixture g) => (int)g.Json("add_item", new { group = 0, category = 0, itemId = 0 })["objectId"];

        /// <summary>
        /// Loads the sample female card; each call spawns a separate character.
        /// </summary>
        internal static int Chara(GameFixture g) =>
            (int)g.Json("studio_load_chara", new { path = Path.Combine(g.Root, "UserData", "chara", "female", "sample_female.png") })["objectId"];

        internal static void Near(JToken actual, params double[] expected)
        {
            // A scalar token is wrapped in a one-element array, so the same check serves both
            // times and vectors.
            double[] a = actual.Type == JTokenType.Array ? actual.Select(v => (double)v).ToArray() : new[] { (double)actual };
            // The lengths must match and each component must lie within 1e-3; on failure the
            // message shows the expected values and the actual JSON.
            Assert.True(a.Length == expected.Length && a.Zip(expected, (x, y) => Math.Abs(x - y) < 1e-3).All(b => b),
                "expected [" + string.Join(",", expected) + "] got " + actual.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void Playback_PlayMovesTime_SeekAndStopPlaceIt()
        {
            // A 30 s duration leaves room for the 300 ms of playback below.
            g.Text("studio_timeline_set_duration", new { duration = 30 });
            // Stops first, so play starts from time 0 whatever an earlier test left.
            g.Json("studio_timeline_playback", new { action = "stop" });
            Assert.True((bool)g.Json("studio_timeline_playback", new { action = "play" })["isPlaying"]);
            Thread.Sleep(300);
            JObject s = g.Json("studio_timeline_playback", new { action = "status" });
            Assert.True((bool)s["isPlaying"]);
            // The range is wide because real frame timing varies; it only shows that time moved
            // forward.
            Assert.InRange((float)s["playbackTime"], 0.05f, 5f);
            Assert.False((bool)g.Json("studio_timeline_playback", new { action = "pause" })["isPlaying"]);
            Near(g.Json("studio_timeline_playback", new { action = "seek", time = 1.25 })["playbackTime"], 1.25);
            // Stop puts the time back at 0.
            Near(g.Json("studio_timeline_playback", new { action = "stop" })["playbackTime"], 0);
            // seek without a time fails.
            Assert.Contains("requires `time`", g.Error("studio_timeline_playback", new { action = "seek" }));
        }

        [Fact]
        public void SetDuration_ReadBackByStatus_RejectsZero()
        {
            g.Text("studio_timeline_set_duration", new { duration = 12.5 });
            // The new duration is read back through status.
            Near(g.Json("studio_timeline_playback", new { action = "status" })["duration"], 12.5);
            // A duration of 0 is rejected.
            Assert.Contains("must be > 0", g.Error("studio_timeline_set_duration", new { duration = 0 }));
        }

        [Fact]
        public void ToggleUi_ExplicitThenToggle()
        {
            Assert.True((bool)g.Json("studio_timeline_toggle_ui", new { visible = true })["visible"]);
            // With no argument the call flips the current visibility, from true to false.
            Assert.False((bool)g.Json("studio_timeline_toggle_ui")["visible"]);
        }

        [Fact]
        public void SelectObject_SelectsKnownObject_UnknownIdFails()
        {
            int id = Item(g);
            // The reply names the id and its type.
            Assert.Contains("Selected objectId=" + id + " (OCIItem)", g.Text("studio_timeline_select_object", new { objectId = id }));
            Assert.Contains("not found", g.Error("studio_timeline_select_object", new { objectId = 987654 }));
        }

        [Fact]
        public void ListInterpolableModels_FiltersByOwnerAndId()
        {
            // The lowercase owner "kkpe" still returns models owned by "KKPE", and the id filter
            // "bone" yields both boneRot and bonePos.
            JObject r = g.Json("studio_timeline_list_interpolable_models", new { owner = "kkpe", id = "bone" });
            string[] ids = r["models"].Select(m => (string)m["id"]).ToArray();
            Assert.Contains("boneRot", ids);
            Assert.Contains("bonePos", ids);
            Assert.All(r["models"], m => Assert.Equal("KKPE", (string)m["owner"]));
            // returned equals the number of models listed.
            Assert.Equal(ids.Length, (int)r["returned"]);
        }

        [Fact]
        public void ItemInterpolable_AddTwoKeyframes_SetOne_DeleteOne()
        {
            int id = Item(g);
            // The item is fresh, so registration reports newlyCreated, and the returned index
            // identifies the interpolable afterwards.
            JObject reg = g.Json("studio_timeline_register_interpolable", new { owner = "Timeline", id = "guideObjectPos", objectId = id });
            Assert.True((bool)reg["newlyCreated"]);
            int index = (int)reg["index"];
            g.Text("studio_timeline_add_keyframe", new { interpolableIndex = index, time = 1 });
            // The second key is added by name and owner instead of by index; the read below finds
            // both keys on the same interpolable.
            g.Text("studio_timeline_add_keyframe", new { name = "guideObjectPos", ownerObjectId = id, time = 2 });
            JArray keys = (JArray)g.Json("studio_timeline_get_keyframes", new { interpolableIndex = index })["keyframes"];
            Assert.Equal(new[] { 1.0, 2.0 }, keys.Select(k => (double)k["time"]));
            // A keyframe added without a value holds (0,0,0) for this item.
            Near(keys[0]["value"], 0, 0, 0);

            // The value at time 2 is overwritten.
            g.Text("studio_timeline_set_keyframe", new { interpolableIndex = index, time = 2, value = new[] { 1, 2, 3 } });
            // Targeted mode removes just the key at time 1.
            g.Text("studio_timeline_delete_keyframe", new { mode = "targeted", interpolableIndex = index, time = 1 });
            keys = (JArray)g.Json("studio_timeline_get_keyframes", new { name = "guideObjectPos", ownerObjectId = id })["keyframes"];
            Assert.Single(keys);
            Near(keys[0]["time"], 2);
            Near(keys[0]["value"], 1, 2, 3);
        }

        [Fact]
        public void ListInterpolablesAndKeyframes_ThenRemove()
        {
            int id = Item(g);
            g.Json("studio_timeline_register_interpolable", new { owner = "Timeline", id = "guideObjectPos", objectId = id });
            g.Json("studio_timeline_register_interpolable", new { owner = "Timeline", id = "guideObjectScale", objectId = id });
            g.Text("studio_timeline_add_keyframe", new { name = "guideObjectScale", ownerObjectId = id, time = 0.5 });

            JArray list = (JArray)g.Json("studio_timeline_list_interpolables", new { ownerObjectId = id })["interpolables"];
            // List order is not relied on, so the ids are sorted before the comparison.
            Assert.Equal(new[] { "guideObjectPos", "guideObjectScale" }, list.Select(i => (string)i["id"]).OrderBy(s => s));
            // The filter "scale" matches only guideObjectScale, which holds the single key.
            JObject all = g.Json("studio_timeline_list_all_keyframes", new { ownerObjectId = id, nameFilter = "scale" });
            Assert.Equal(1, (int)all["totalKeyframes"]);
            // The added key holds (1,1,1).
            Near(all["interpolables"][0]["keyframes"][0]["value"], 1, 1, 1);

            // The interpolable is removed by name and owner, leaving only the position one.
            g.Text("studio_timeline_remove_interpolable", new { name = "guideObjectScale", ownerObjectId = id });
            list = (JArray)g.Json("studio_timeline_list_interpolables", new { ownerObjectId = id })["interpolables"];
            Assert.Equal("guideObjectPos", (string)list.Single()["id"]);
        }

        [Fact]
        public void CaptureKeyframe_SetsBoneRotationAndKeysIt()
        {
            int id = Chara(g);
            // The rotation (0,0,90) in degrees becomes the quaternion (0, 0, sin45°, cos45°) ≈ (0,
            // 0, 0.7071, 0.7071), which is returned as capturedValue.
            JObject r = g.Json("studio_timeline_capture_keyframe", new { objectId = id, boneName = "cf_j_forearm01_L", timeSec = 1.5, rotation = new[] { 0, 0, 90 } });
            Near(r["capturedValue"], 0, 0, 0.7071, 0.7071);
            // The key is stored on the KKPE boneRot interpolable for that bone, at 1.5 s.
            JObject k = g.Json("studio_timeline_get_keyframes", new { name = "boneRot", ownerObjectId = id, boneName = "cf_j_forearm01_L" });
            Near(k["keyframes"].Single()["time"], 1.5);
            Near(k["keyframes"].Single()["value"], 0, 0, 0.7071, 0.7071);
        }

        /// <summary>InterpolableLookup: index, id, owner and bone / renderer / blend-shape fingerprints pick the right interpolable.</summary>
        [Fact]
        public void Selectors_PickTheMatchingInterpolable()
        {
            // Two characters give the owner filter something to tell apart.
            int chara = Chara(g), other = Chara(g);
            foreach (string bone in new[] { "cf_j_hand_L", "cf_j_hand_R" })
                g.Json("studio_timeline_register_interpolable", new { owner = "KKPE", id = "boneRot", objectId = chara, boneName = bone });
            // Two blend-shape interpolables differ only in blendShapeIndex.
            foreach (int shape in new[] { 3, 4 })
                g.Json("studio_timeline_register_interpolable", new { owner = "KKPE", id = "lastBlendShape", objectId = chara, rendererName = "o_head", blendShapeIndex = shape });
            // The other character has only the right-hand boneRot.
            int otherIndex = (int)g.Json("studio_timeline_register_interpolable", new { owner = "KKPE", id = "boneRot", objectId = other, boneName = "cf_j_hand_R" })["index"];
            // a "(work)" suffix or a path prefix names the same bone
            Assert.False((bool)g.Json("studio_timeline_register_interpolable", new { owner = "KKPE", id = "boneRot", objectId = chara, boneName = "cf_j_hand_L(work)" })["newlyCreated"]);

            Func<object, JObject> get = sel => g.Json("studio_timeline_get_keyframes", sel);
            // An exact bone name selects the right hand rather than the left.
            Assert.Equal("Bone Rotation (cf_j_hand_R)", (string)get(new { name = "boneRot", ownerObjectId = chara, boneName = "cf_j_hand_R" })["name"]);
            // A bone path ending in the bone's name selects the same interpolable.
            Assert.Equal("Bone Rotation (cf_j_hand_R)", (string)get(new { name = "boneRot", ownerObjectId = chara, boneName = "cf_j_arm00_R/cf_j_hand_R" })["name"]);
            // The display name with an owner is enough.
            Assert.Equal(chara, (int)get(new { name = "Bone Rotation (cf_j_hand_L)", ownerObjectId = chara })["ownerObjectId"]);
            // Name and owner alone resolve on the other character, which has one boneRot.
            Assert.Equal(other, (int)get(new { name = "boneRot", ownerObjectId = other })["ownerObjectId"]);
            // The index wins even though the name matches nothing.
            Assert.Equal(otherIndex, (int)get(new { interpolableIndex = otherIndex, name = "nothing-by-this-name" })["index"]);
            // blendShapeIndex 4 picks the second shape, whose display name ends with that shape
            // label.
            Assert.EndsWith("/" + "shape_" + "FaceLowerWidth)", (string)get(new { name = "lastBlendShape", ownerObjectId = chara, rendererName = "o_head", blendShapeIndex = 4 })["name"]);

            // A call with neither index nor name is rejected.
            Assert.Contains("interpolableIndex or name required", g.Error("studio_timeline_get_keyframes", new { ownerObjectId = chara }));
            // The other character has no left-hand boneRot, so the lookup fails and the error
            // lists same-name candidates.
            string miss = g.Error("studio_timeline_get_keyframes", new { name = "boneRot", ownerObjectId = other, boneName = "cf_j_hand_L" });
            Assert.Contains("no matching interpolable", miss);
            Assert.Contains("Same-name candidates", miss);
        }
    }

    /// <summary>VMD import: the parser, the MMDD mapping stand-in and the retargeting onto Timeline keyframes.</summary>
    [Collection("game")]
    public class VmdTests
    {
        private readonly GameFixture g;
        /// <summary>
        /// R = √0.5 ≈ 0.7071, so (R,0,0,R) is a 90° rotation about X in xyzw order.
        /// </summary>
        private static readonly float R = (float)Math.Sqrt(0.5);

        public VmdTests(GameFixture g)
        {
            this.g = g;
            g.Enter("studio");
        }

        /// <summary>Writes a VMD: bones (name, frame, position, quaternion xyzw), morphs (name, frame, weight),
        /// cameras (frame, distance, target, rotation radians, view angle), then empty light/shadow/IK blocks.</summary>
        private string WriteVmd(string file, (string name, int frame, float[] pos, float[] rot)[] bones,
            (string name, int frame, float weight)[] morphs = null, (int frame, float dist, float[] target, float[] rot, int fov)[] cams = null)
        {
            // Names are encoded with code page 932 (Shift-JIS).
            Encoding sjis = Encoding.GetEncoding(932);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Writes the encoded string, then pads it with zeros to n bytes; the encoded string
            // must not exceed n bytes.
            Action<string, int> fixedStr = (s, n) => { byte[] b = sjis.GetBytes(s); w.Write(b); w.Write(new byte[n - b.Length]); };
            Action<float[]> floats = a => { foreach (float f in a) w.Write(f); };
            // The header takes 30 bytes and the model name 20.
            fixedStr("Vocaloid Motion Data 0002", 30);
            fixedStr("テスト", 20);
            w.Write((uint)bones.Length);
            // Each bone record is 111 bytes: a 15-byte name, the frame, 3 position floats, 4
            // rotation floats and 64 zeroed interpolation bytes.
            foreach (var b in bones) { fixedStr(b.name, 15); w.Write((uint)b.frame); floats(b.pos); floats(b.rot); w.Write(new byte[64]); }
            morphs = morphs ?? new (string, int, float)[0];
            w.Write((uint)morphs.Length);
            // Each morph record is 23 bytes: name, frame and weight.
            foreach (var m in morphs) { fixedStr(m.name, 15); w.Write((uint)m.frame); w.Write(m.weight); }
            cams = cams ?? new (int, float, float[], float[], int)[0];
            w.Write((uint)cams.Length);
            // Each camera record is 61 bytes: frame, distance, target xyz, rotation xyz, 24 zeroed
            // interpolation bytes, the view angle and a zero byte.
            foreach (var c in cams) { w.Write((uint)c.frame); w.Write(c.dist); floats(c.target); floats(c.rot); w.Write(new byte[24]); w.Write((uint)c.fov); w.Write((byte)0); }
            // The light, self-shadow and IK blocks are written as zero counts.
            w.Write(0u); w.Write(0u); w.Write(0u);
            string path = Path.Combine(g.Root, file);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        private static readonly float[] Zero = { 0, 0, 0 }, Identity = { 0, 0, 0, 1 };

        /// <summary>
        /// Single throws unless exactly one of the owner's interpolables has that display name.
        /// </summary>
        private JArray Keys(int owner, string interpolableName) =>
            (JArray)((JArray)g.Json("studio_timeline_list_all_keyframes", new { ownerObjectId = owner })["interpolables"])
                .Single(i => (string)i["name"] == interpolableName)["keyframes"];

        [Fact]
        public void Info_ReadsCraftedFile_RejectsOthers()
        {
            // Three bone frames use one name twice, one morph sits at frame 90, and two camera
            // frames sit at 120 and 150.
            string path = WriteVmd("info.vmd",
                new[] { ("センター", 40, Zero, Identity), ("左腕", 10, Zero, Identity), ("センター", 5, Zero, Identity) },
                new[] { ("あ", 90, 1f) },
                new[] { (120, -10f, Zero, Zero, 30), (150, -10f, Zero, Zero, 30) });
            JObject r = g.Json("studio_vmd_info", new { vmdPath = path, includeBoneNames = true });
            Assert.Equal("テスト", (string)r["modelName"]);
            Assert.Equal(3, (int)r["boneFrameCount"]);
            Assert.Equal(1, (int)r["morphFrameCount"]);
            Assert.Equal(2, (int)r["cameraFrameCount"]);
            Assert.Equal(90, (int)r["maxFrame"]); // bone and morph frames only
            // 90 frames at 30 fps give 3 s.
            Near(r["durationSec"], 3);
            // The duplicate name appears once, in order of first appearance.
            Assert.Equal(new[] { "センター", "左腕" }, r["uniqueBoneNames"].Select(t => (string)t));

            // A PNG card lacks the VMD header.
            Assert.Contains("Not a VMD file", g.Error("studio_vmd_info", new { vmdPath = Path.Combine(g.Root, "UserData", "chara", "female", "sample_female.png") }));
            Assert.Contains("VMD file not found", g.Error("studio_vmd_info", new { vmdPath = Path.Combine(g.Root, "missing.vmd") }));
        }

        [Fact]
        public void ListMappings_FindsTheInstalledMmddIni()
        {
            // Exactly one mapping ini is found.
            JObject e = (JObject)g.Json("studio_vmd_list_mappings")["entries"].Single();
            Assert.EndsWith(Path.Combine("Console", "Lib", "mmdd", "chara_default_2.0.ini"), (string)e["path"]);
            Assert.Equal(3, (int)e["mappedBones"]);
            Near(e["axisScale"], 0.1);
        }

        /// <summary>Rest-pose correction: q' = (-x, y, -z, w) * Euler(ini r-adjust 0,90,0); position = rest + (-x, y, -z) * AxisScale.</summary>
        [Fact]
        public void ToTimeline_RetargetsBonesOntoKkpeKeyframes()
        {
            int id = TimelineTests.Chara(g);
            // Four frames: the first carries position (1,2,3) at frame 15, the second a 90° turn
            // about X, the third names an IK bone and the fourth a bone the ini leaves unmapped.
            string path = WriteVmd("bones.vmd", new[]
            {
                ("センター", 15, new float[] { 1, 2, 3 }, Identity),
                ("左腕", 15, Zero, new[] { R, 0, 0, R }),
                ("左足ＩＫ", 0, Zero, Identity),
                ("右腕", 0, Zero, Identity),
            });
            JObject r = g.Json("studio_vmd_to_timeline", new { objectId = id, vmdPath = path });
            // The IK bone is skipped, one bone is unmapped, and one rotation key and one position
            // key are written.
            Assert.Equal(1, (int)r["skippedIkBoneCount"]);
            Assert.Equal(1, (int)r["unmappedVmdBoneCount"]);
            Assert.Equal(1, (int)r["writtenKeyframes"]);
            Assert.Equal(1, (int)r["writtenPositionKeyframes"]);

            JArray rot = Keys(id, "Bone Rotation (cf_j_arm00_L)");
            // Frame 15 becomes 0.5 s.
            Near(rot.Single()["time"], 0.5);
            // (R,0,0,R) becomes (-R,0,0,R), and multiplied by Euler(0,90,0) = (0,R,0,R) it gives
            // (-0.5, 0.5, -0.5, 0.5).
            Near(rot.Single()["value"], -0.5, 0.5, -0.5, 0.5);
            // (1,2,3) becomes (-1,2,-3) × 0.1 = (-0.1, 0.2, -0.3), and added to the rest hip
            // position it gives a Y of 0.95 + 0.2.
            Near(Keys(id, "Bone Position (cf_j_hips)").Single()["value"], -0.1, 0.95 + 0.2, -0.3);
            // a second bake starts again from the rest pose
            g.Json("studio_vmd_to_timeline", new { objectId = id, vmdPath = path });
            // The value is still 1.15, not 1.35, so the second bake did not add onto the first.
            Near(Keys(id, "Bone Position (cf_j_hips)").Single()["value"], -0.1, 0.95 + 0.2, -0.3);

            // a mapping with two spellings for one KK bone takes the spelling the motion uses
            string ini = Path.Combine(g.Root, "two-spellings.ini");
            // BD1 and BD2 map two VMD spellings onto the same cf_j_arm00_L.
            File.WriteAllText(ini, "[BoneDefine]\nBD1=:左腕:r\nBD2=:左腕２:r\n[BonePosition]\nBD1=b:cf_j_arm00_L\nBD2=b:cf_j_arm00_L\n");
            // The motion uses only the second spelling and goes onto a fresh character.
            r = g.Json("studio_vmd_to_timeline", new { objectId = TimelineTests.Chara(g), vmdPath = WriteVmd("spelling.vmd", new[] { ("左腕２", 0, Zero, Identity) }), mappingIniPath = ini });
            // One key is written, so the spelling found in the motion was used.
            Assert.Equal(1, (int)r["writtenKeyframes"]);

            Assert.Contains("VMD file not found", g.Error("studio_vmd_to_timeline", new { objectId = id, vmdPath = Path.Combine(g.Root, "missing.vmd") }));
            // An item is rejected as the target.
            Assert.Contains("not an OCIChar", g.Error("studio_vmd_to_timeline", new { objectId = TimelineTests.Item(g), vmdPath = path }));
        }

        /// <summary>Without rest-pose correction: raw q * Euler(boneCorrections); opposite-sign neighbours are flipped; wide steps get slerped keys.</summary>
        [Fact]
        public void ToTimeline_RawRotation_CorrectionSignFlipAndSubdivision()
        {
            int id = TimelineTests.Chara(g);
            // Frames 0, 30 and 60 hold identity, its negation and a 90° turn about X.
            string path = WriteVmd("raw.vmd", new[]
            {
                ("左腕", 0, Zero, Identity),
                ("左腕", 30, Zero, new float[] { 0, 0, 0, -1 }),
                ("左腕", 60, Zero, new[] { R, 0, 0, R }),
            });
            JObject r = g.Json("studio_vmd_to_timeline", new { objectId = id, vmdPath = path, applyRestPoseCorrection = false });
            // (0,0,0,-1) has a dot product of -1 with identity, so it is flipped to (0,0,0,1),
            // which gives one flip.
            Assert.Equal(1, (int)r["signFlippedKeyframes"]);
            Assert.Equal(3, (int)r["subdividedKeyframes"]); // 90 deg step, keys at most acos(0.97) apart: 4 segments
            JArray keys = Keys(id, "Bone Rotation (cf_j_arm00_L)");
            // Identity to identity over 0–1 s needs no extra keys, while the 90° step over 1–2 s
            // gets three inserted keys at quarter steps.
            Assert.Equal(new[] { 0, 1, 1.25, 1.5, 1.75, 2 }, keys.Select(k => Math.Round((double)k["time"], 3)));
            Near(keys[1]["value"], 0, 0, 0, 1);
            // Halfway in time is halfway in angle between identity and 90°.
            Near(keys[3]["value"], 0.38268, 0, 0, 0.92388); // 45 deg about X

            int id2 = TimelineTests.Chara(g);
            // Corrects the left arm by (0,90,0) and adds a key that matches no bone.
            r = g.Json("studio_vmd_to_timeline", new { objectId = id2, vmdPath = WriteVmd("corr.vmd", new[] { ("左腕", 0, Zero, new[] { R, 0, 0, R }) }),
                applyRestPoseCorrection = false, boneCorrections = new Dictionary<string, float[]> { ["左腕"] = new float[] { 0, 90, 0 }, ["typo"] = new float[] { 1, 0, 0 } } });
            // The key with no matching bone is reported back.
            Assert.Equal("typo", (string)r["unmatchedCorrectionKeys"].Single());
            // With no axis flip, (R,0,0,R) × (0,R,0,R) = (0.5, 0.5, 0.5, 0.5).
            Near(Keys(id2, "Bone Rotation (cf_j_arm00_L)").Single()["value"], 0.5, 0.5, 0.5, 0.5);
        }

        /// <summary>Blend morph: weight w maps to rangeMin + (rangeMax - rangeMin) * w on the ini's renderer/shape, with a rest key at 0.</summary>
        [Fact]
        public void MorphToTimeline_WritesBlendShapeKeys()
        {
            int id = TimelineTests.Chara(g);
            // There are no bone frames; one mapped morph has weight 0.5 at frame 30, and one morph
            // has no mapping.
            string path = WriteVmd("morph.vmd", new (string, int, float[], float[])[0], new[] { ("あ", 30, 0.5f), ("まばたき", 0, 1f) });
            JObject r = g.Json("studio_vmd_morph_to_timeline", new { objectId = id, vmdPath = path });
            Assert.Equal("まばたき", (string)r["unmappedMorphNamesSample"].Single());
            JArray keys = Keys(id, "Blend Shape (o_head/mouth_ptn01)");
            // A rest key at 0 s comes first, then frame 30 at 1 s.
            Assert.Equal(new[] { 0.0, 1.0 }, keys.Select(k => (double)k["time"]));
            Near(keys[0]["value"], 0);
            // The rest key's 0 and this 50 for weight 0.5 fit a mapped range of 0 to 100.
            Near(keys[1]["value"], 50);
            Assert.Contains("file not found", g.Error("studio_vmd_morph_to_timeline", new { objectId = id, vmdPath = Path.Combine(g.Root, "missing.vmd") }));
        }

        /// <summary>Camera: origin = (-x, y, -z) * positionScale, rotation = (-rx, 180 - ry, -rz) degrees, zoom = distance * distanceScale.</summary>
        [Fact]
        public void CameraToTimeline_WritesCameraKeys()
        {
            // One camera frame at 60 has distance -20, target (10,20,30), a rotation of π/2 about
            // Y and a view angle of 40.
            string path = WriteVmd("cam.vmd", new (string, int, float[], float[])[0], null,
                new[] { (60, -20f, new float[] { 10, 20, 30 }, new float[] { 0, (float)(Math.PI / 2), 0 }, 40) });
            // Frame 60 is 2 s, plus the 7 s offset gives 9 s.
            JObject r = g.Json("studio_vmd_camera_to_timeline", new { vmdPath = path, positionScale = 0.1, distanceScale = 0.1, frameOffsetSec = 7 });
            // One key each goes on origin position, origin rotation, zoom and FOV.
            Assert.Equal(4, (int)r["writtenKeyframes"]);
            // Picks the value of the key at 9 s from the named camera interpolable.
            Func<string, JToken> at9 = n => ((JArray)g.Json("studio_timeline_list_all_keyframes", new { nameFilter = "Camera" })["interpolables"]).Single(i => (string)i["name"] == n)["keyframes"].Single(k => Math.Abs((double)k["time"] - 9) < 1e-3)["value"];
            // (10,20,30) becomes (-10,20,-30) × 0.1.
            Near(at9("Camera Origin Position"), -1, 2, -3);
            // π/2 rad is 90°, and 180 - 90 gives 90 on Y.
            Near(at9("Camera Origin Rotation"), 0, 90, 0);
            // -20 × 0.1.
            Near(at9("Camera Zoom"), -2);
            Near(at9("Camera FOV"), 40);
            // replacing a chara keeps these interpolables, which belong to no object
            int chara = TimelineTests.Chara(g);
            // A cross-sex replace respawns the character under a new id.
            g.Json("studio_chara_replace", new { objectId = chara, path = Path.Combine(g.Root, "UserData", "chara", "male", "sample_male.png"), sex = "male" });
            // The camera key at 9 s is still there.
            Near(at9("Camera Zoom"), -2);
        }

        /// <summary>
        /// Uses the shared helper from TimelineTests.
        /// </summary>
        private static void Near(JToken actual, params double[] expected) => TimelineTests.Near(actual, expected);
    }
}
