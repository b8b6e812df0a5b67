/*
 * Handles a tool request that replaces the chara card behind an existing Studio character object.
 * Execute validates the JSON arguments and hands Apply to KKMCPPlugin.RunOnMainThreadSync with a
 * 30000 ms limit, then wraps the returned JSON as a single text content item. Apply compares the
 * requested sex with the object's current sex. Equal sexes reload the card in place with
 * ChangeChara. A different sex goes through ApplyCrossSex, which snapshots the old object, spawns
 * a new one, detaches the children and deletes the old node, then restores the snapshot, children
 * and Timeline data onto the new object. The snapshot and the Timeline capture must both finish
 * before the old node is deleted, because they read from the old object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP.Components;
using KKMCP.Mcp;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Replaces the chara card that an existing OCIChar represents.
    ///
    /// Two strategies, picked automatically based on whether `sex` matches the current character:
    ///
    /// 1. Same sex → OCIChar.ChangeChara in-place. dicKey, transform, parent, visibility, anime,
    ///    kinematic mode and FK/IK flags are preserved.
    ///
    /// 2. Different sex → the existing OCI is deleted and re-spawned through
    ///    AddObjectFemale / AddObjectMale with the chara card. A new dicKey is issued and the
    ///    response carries the new objectId. State carried across the swap: transform, parent,
    ///    visibility, anime, kinematic mode (FK/IK), expression / hand / mouth / look state,
    ///    simple color, attached child OCIs (re-attached to bone slot if matching node is found)
    ///    and Timeline interpolables.
    ///
    /// contract: { objectId: int, path: string, sex?: "female"|"male" }
    /// </summary>
    internal class StudioCharaReplaceTool : ITool
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Identifier reported for the tool; the same text prefixes the error messages that Execute
        /// and Apply throw.
        /// </summary>
        public string Name { get { return "studio_chara_replace"; } }
        public string Description
        {
            get
            {
                // Callers read this text to decide how to call the tool, so it needs to keep
                // matching what ApplyCrossSex restores. For example, RestoreOICharInfo writes no
                // bone-edit data, which is why bone edits appear under the NOT carried list.
                return "Replace the chara card on an existing OCIChar. " +
                       "Same-sex swap uses OCIChar.ChangeChara in place (dicKey, transform, anime, bone edits, attached children all preserved). " +
                       "Cross-sex swap (when 'sex' differs from the current OCI's sex) deletes and re-spawns the OCI via AddObjectFemale/Male.Add: returns a NEW objectId. " +
                       "State carried across a cross-sex swap: transform, parent (incl. bone slot), visibility, anime, kinematic mode (FK/IK), expression / hand / mouth / look state, simple-color, attached child OCIs (re-attached to matching bone slot when available), and Timeline interpolables (re-registered on the new OCI with keyframes copied verbatim; entries targeting bones / blendshapes absent on the new sex's mesh are skipped with a warning). " +
                       "NOT carried: KKPE bone edits, NodesConstraints touching the old chara. " +
                       "path must be an absolute path to a .png chara card. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // objectId and path are listed as required, and sex is an optional two-value enum.
                // Execute checks these same rules itself instead of depending on the schema.
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "dicKey of the OCIChar target." },
                        ["path"] = new JObject { ["type"] = "string", ["description"] = "Absolute path to a .png chara card." },
                        ["sex"] = new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray { "female", "male" },
                            ["description"] = "Optional. Sex of the replacement card. When equal to the current OCI sex (or omitted), uses the fast ChangeChara path. When different, triggers the delete+spawn cross-sex path and the response objectId will differ from objectId."
                        }
                    },
                    ["required"] = new JArray { "objectId", "path" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A null arguments object, a missing objectId or a JSON null objectId all throw before
            // any work starts, and path is checked the same way right after.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_chara_replace: objectId required.");
            if (arguments["path"] == null || arguments["path"].Type == JTokenType.Null)
                throw new Exception("studio_chara_replace: path required.");

            // Value<int> lets Newtonsoft convert the token, so a token that cannot be converted to
            // int throws here, before the main-thread call.
            int objectId = arguments["objectId"].Value<int>();
            string path  = arguments["path"].Value<string>();

            // Only existence is tested here. The card is loaded later on the main thread, inside
            // Apply.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Exception("studio_chara_replace: path does not exist: " + path);

            string sexArg = null;
            // When sex is absent or JSON null, sexArg stays null and Apply keeps the current sex.
            // The comparison is exact and ordinal, so a value such as "Female" is rejected.
            if (arguments["sex"] != null && arguments["sex"].Type != JTokenType.Null)
            {
                sexArg = arguments["sex"].Value<string>();
                if (sexArg != "female" && sexArg != "male")
                    throw new Exception("studio_chara_replace: sex must be 'female' or 'male'.");
            }

            // The whole replacement, including the lookup, the spawn and the restore, runs inside
            // this delegate, with 30000 passed as the wait limit in milliseconds.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(delegate { return Apply(objectId, path, sexArg); }, 30000);
            return WrapPayload(payload);
        }

        // ---------------------------------------------------------------

        private static JObject Apply(int objectId, string path, string sexArg)
        {
            var oci = CharaDetailReflection.FindCharacter(objectId, "studio_chara_replace");
            // A missing oiCharInfo counts as female (1). Example: the current sex is 1 and sexArg
            // is null, so targetSex is 1 and the in-place path runs.
            int currentSex = oci.oiCharInfo != null ? oci.oiCharInfo.sex : 1;  // 0 male, 1 female
            // Example: the current sex is 1 and sexArg is "male", so targetSex is 0, which differs
            // from 1 and leads to ApplyCrossSex.
            int targetSex = sexArg == null ? currentSex : (sexArg == "male" ? 0 : 1);

            if (targetSex == currentSex)
            {
                // ChangeChara reloads the card onto the same object, so the response reports the
                // same value for objectId and oldObjectId, and sexChanged is false.
                oci.ChangeChara(path);
                var ok = new JObject();
                ok["ok"] = true;
                ok["objectId"] = objectId;
                ok["oldObjectId"] = objectId;
                ok["sex"] = currentSex == 0 ? "male" : "female";
                ok["sexChanged"] = false;
                ok["message"] = "Chara replaced in place on objectId=" + objectId + " from '" + Path.GetFileName(path) + "'.";
                return ok;
            }

            return ApplyCrossSex(oci, path, targetSex);
        }

        /// <summary>
        /// The order of steps matters. The snapshot and the Timeline capture come first, then the
        /// spawn, the child detach and the old-node delete. Transform, parent, visibility, anime
        /// and OICharInfo state are restored next, then the children are re-parented, and the
        /// Timeline data is restored last.
        /// </summary>
        private static JObject ApplyCrossSex(global::Studio.OCIChar oldOci, string path, int targetSex)
        {
            var studio = global::Studio.Studio.Instance;
            if (studio == null) throw new Exception("Studio is not active.");

            // The old dicKey is read now because the old object is deleted below, and the response
            // still reports it as oldObjectId.
            int oldDicKey = oldOci.objectInfo.dicKey;
            // The snapshot includes the list of directly attached children, which later drives
            // both the detach loop and the re-attach loop.
            var snap = CaptureSnapshot(studio, oldOci);

            // Capture Timeline interpolables BEFORE the delete so the keyframe data survives.
            // Retarget happens after spawn + parenting + restore.
            var capturedTimeline = KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal.TimelineCharaTransfer.Capture(oldOci);
            snap.timelineInterpolables = capturedTimeline;

            global::Studio.OCIChar newOci;
            // targetSex 0 spawns through AddObjectMale, and any other value spawns through
            // AddObjectFemale, matching the 0 = male, 1 = female encoding used in Apply.
            if (targetSex == 0)
                newOci = global::Studio.AddObjectMale.Add(path);
            else
                newOci = global::Studio.AddObjectFemale.Add(path);

            // Throwing here leaves the old object and its children untouched, since nothing has
            // been detached or deleted yet. The new object, if one exists without objectInfo, is
            // not removed.
            if (newOci == null || newOci.objectInfo == null)
                throw new Exception("studio_chara_replace: AddObject" + (targetSex == 0 ? "Male" : "Female") + ".Add returned null.");

            // Detach child OCIs from the old chara BEFORE deletion so DeleteNode doesn't
            // cascade through them.
            foreach (var child in snap.children)
            {
                // Each captured child is cut loose first, so that deleting the old node does not
                // take the child nodes with it.
                DetachOci(studio, child.childId);
            }

            // Delete the existing OCI's tree-node.
            try { studio.m_TreeNodeCtrl.DeleteNode(oldOci.treeNodeObject); }
            catch (Exception ex) { KKMCPPlugin.Logger.LogWarning("studio_chara_replace: delete old chara failed: " + ex.Message); }

            int newOciId = newOci.objectInfo.dicKey;
            // Failures from here on are collected as text instead of aborting. A partly restored
            // object still returns ok true, with the problems listed under warnings.
            var warnings = new List<string>();

            // Restore transform first so the OCI sits where the user had it before any
            // parenting logic does relative recompute.
            try
            {
                // The captured position, rotation and scale are written into the new object's
                // changeAmount, and OnChange applies them before any re-parenting happens.
                var ca = newOci.objectInfo.changeAmount;
                ca.pos   = snap.pos;
                ca.rot   = snap.rot;
                ca.scale = snap.scale;
                ca.OnChange();
            }
            catch (Exception ex) { warnings.Add("transform: " + ex.Message); }

            // parentId is null when no ancestor node of the old object was registered in dicInfo,
            // in which case the new object stays where the spawn put it. CaptureSnapshot always
            // sets snap.parentBone to null, so this call passes no bone slot.
            if (snap.parentId != null)
            {
                try
                {
                    StudioAttachTool.Reparent(newOciId, snap.parentId.Value, snap.parentBone, "studio_chara_replace");
                }
                catch (Exception ex) { warnings.Add("re-parent: " + ex.Message); }
            }

            // Restore visibility (TreeNodeObject.visible) and the tree-node name.
            try
            {
                if (newOci.treeNodeObject != null)
                {
                    // The visibility flag and the tree-node label are both taken from the
                    // snapshot. An empty captured name leaves the new node's default label in
                    // place.
                    newOci.treeNodeObject.visible = snap.visible;
                    if (!string.IsNullOrEmpty(snap.textName))
                        newOci.treeNodeObject.textName = snap.textName;
                }
                newOci.OnVisible(snap.visible);
            }
            catch (Exception ex) { warnings.Add("visibility: " + ex.Message); }

            // Restore anime (G/C/No) before kinematic mode and FK/IK.
            if (snap.hasAnime)
            {
                // The anime is reloaded by group, category and number at the captured normalized
                // time. Speed and pattern are set afterwards, and their failures are dropped
                // without a warning.
                try { newOci.LoadAnime(snap.animeGroup, snap.animeCategory, snap.animeNo, snap.animeNormalizedTime); }
                catch (Exception ex) { warnings.Add("anime: " + ex.Message); }
                try { newOci.animeSpeed = snap.animeSpeed; } catch { }
                try { newOci.animePattern = snap.animePattern; } catch { }
            }

            // Restore OICharInfo state via the property setters that the UI uses.
            RestoreOICharInfo(newOci, snap, warnings);

            // Re-attach child OCIs to the new chara at their captured bone slot.
            int reattached = 0;
            // Children are re-parented only after the new object has its transform, parent and
            // anime, so each child is attached to a fully placed chara. The reattached counter
            // counts successes only, and each failure adds one warning.
            foreach (var child in snap.children)
            {
                try
                {
                    StudioAttachTool.Reparent(child.childId, newOciId, child.parentBone, "studio_chara_replace");
                    reattached++;
                }
                catch (Exception ex)
                {
                    warnings.Add("re-attach child " + child.childId + ": " + ex.Message);
                }
            }

            // Re-target Timeline interpolables captured for the old chara onto the new one.
            // RemoveOrphans runs first, then the captured set is registered on the new chara;
            // the restored count surfaces in `timelineRestored`.
            int timelineRestored = 0;
            // timelineCaptured is 0 when the capture returned null, and then Restore is skipped.
            // RemoveOrphans still runs either way.
            int timelineCaptured = capturedTimeline != null ? capturedTimeline.Count : 0;
            try
            {
                KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal.TimelineCharaTransfer.RemoveOrphans();
                if (timelineCaptured > 0)
                {
                    timelineRestored = KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal.TimelineCharaTransfer.Restore(
                        newOci, capturedTimeline, warnings);
                }
            }
            catch (Exception ex) { warnings.Add("timeline: " + ex.Message); }

            var result = new JObject();
            result["ok"] = true;
            result["objectId"] = newOciId;
            result["oldObjectId"] = oldDicKey;
            result["sex"] = targetSex == 0 ? "male" : "female";
            result["sexChanged"] = true;
            result["childrenReattached"] = reattached;
            result["childrenTotal"] = snap.children.Count;
            result["timelineRestored"] = timelineRestored;
            result["timelineCaptured"] = timelineCaptured;
            // The warnings key is added only when at least one warning exists, so callers should
            // treat its absence as no warnings.
            if (warnings.Count > 0)
            {
                var arr = new JArray();
                foreach (var w in warnings) arr.Add(w);
                result["warnings"] = arr;
            }
            // Example output: "Cross-sex replace: →male oldId=5 newId=12 (2/3 children, 4/4
            // interpolables re-attached)."
            result["message"] = "Cross-sex replace: " + (targetSex == 0 ? "→male" : "→female") +
                                " oldId=" + oldDicKey + " newId=" + newOciId +
                                " (" + reattached + "/" + snap.children.Count + " children, " +
                                timelineRestored + "/" + timelineCaptured + " interpolables re-attached).";
            return result;
        }

        /// <summary>
        /// One record per directly attached child object. It holds the child's dicKey and the bone
        /// slot name to re-attach it to.
        /// </summary>
        private class ChildCapture
        {
            public int childId;
            public string parentBone;        // bone slot name; null if directly under chara
        }

        /// <summary>
        /// Plain holder for the old object's state. Fields whose capture fails keep their defaults:
        /// visible true, animeSpeed 1, and false or zero for the rest.
        /// </summary>
        private class Snapshot
        {
            public Vector3 pos;
            public Vector3 rot;
            public Vector3 scale;
            public bool visible = true;
            public string textName;

            /// <summary>
            /// Holds the dicKey of the nearest ancestor object registered in dicInfo, or null when
            /// there is none.
            /// </summary>
            public int? parentId;
            public string parentBone;

            public bool hasAnime;
            public int animeGroup, animeCategory, animeNo;
            public float animeNormalizedTime;
            public float animeSpeed = 1f;
            public float animePattern;
            public float[] animeOptionParam;
            public bool animeOptionVisible;
            public bool isAnimeForceLoop;

            public global::Studio.OICharInfo.KinematicMode kinematicMode;
            public bool enableFK, enableIK;
            public bool lipSync;
            public bool[] expression;
            public byte[] eyesByteData;
            public byte[] neckByteData;
            /// <summary>
            /// RestoreOICharInfo applies hand patterns only when the array has at least two
            /// entries, using index 0 and index 1.
            /// </summary>
            public int[] handPtn;            // length 2
            public float mouthOpen;
            public float nipple;
            public float sonLength;
            public bool visibleSimple;
            public bool visibleSon;
            public Color simpleColor;
            /// <summary>
            /// Each index is cast to ChaFileDefine.SiruParts on restore, so the position of each
            /// byte in the array is significant.
            /// </summary>
            public byte[] siru;

            // Timeline interpolable capture, populated before the cross-sex
            // delete and re-registered on the new chara after spawn.
            public List<KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal.TimelineCharaTransfer.CapturedInterpolable> timelineInterpolables;

            /// <summary>
            /// Initialised to an empty list, so the detach, re-attach and count code never has to
            /// check it for null.
            /// </summary>
            public List<ChildCapture> children = new List<ChildCapture>();
        }

        // ---------------------------------------------------------------
        // Snapshot capture
        // ---------------------------------------------------------------

        private static Snapshot CaptureSnapshot(global::Studio.Studio studio, global::Studio.OCIChar oci)
        {
            // Each group of reads has its own try block, so a failure in one group keeps the
            // values already read and leaves the other fields at their defaults.
            var snap = new Snapshot();
            try
            {
                var ca = oci.objectInfo.changeAmount;
                snap.pos = ca.pos;
                snap.rot = ca.rot;
                snap.scale = ca.scale;
            }
            catch { }
            try
            {
                if (oci.treeNodeObject != null)
                {
                    snap.visible = oci.treeNodeObject.visible;
                    snap.textName = oci.treeNodeObject.textName;
                }
            }
            catch { }

            // Walks up the old object's node parents and takes the first node registered in
            // dicInfo as the logical parent.
            snap.parentId = ResolveLogicalParentId(studio, oci);
            // The bone slot of the chara itself is not captured; children captured below
            // carry their own parentBone names.
            snap.parentBone = null;

            // OICharInfo state
            var ci = oci.oiCharInfo;
            // When oiCharInfo is null, every character field stays at its default. hasAnime is
            // then false, and ApplyCrossSex skips the anime reload.
            if (ci != null)
            {
                try
                {
                    if (ci.animeInfo != null)
                    {
                        // hasAnime mirrors animeInfo.exist, so a chara with no anime loaded is not
                        // given one on restore.
                        snap.hasAnime     = ci.animeInfo.exist;
                        snap.animeGroup   = ci.animeInfo.group;
                        snap.animeCategory= ci.animeInfo.category;
                        snap.animeNo      = ci.animeInfo.no;
                    }
                    snap.animeNormalizedTime = ci.animeNormalizedTime;
                    snap.animeSpeed          = ci.animeSpeed;
                    snap.animePattern        = ci.animePattern;
                    // CloneArray gives the snapshot its own arrays, so their contents stay
                    // independent of the old info's arrays after the old node is deleted.
                    snap.animeOptionParam    = CloneArray(ci.animeOptionParam);
                    snap.animeOptionVisible  = ci.animeOptionVisible;
                    snap.isAnimeForceLoop    = ci.isAnimeForceLoop;
                    snap.kinematicMode       = ci.kinematicMode;
                    snap.enableFK            = ci.enableFK;
                    snap.enableIK            = ci.enableIK;
                    snap.lipSync             = ci.lipSync;
                    snap.expression          = CloneArray(ci.expression);
                    snap.eyesByteData        = CloneArray(ci.eyesByteData);
                    snap.neckByteData        = CloneArray(ci.neckByteData);
                    snap.handPtn             = CloneArray(ci.handPtn);
                    snap.mouthOpen           = ci.mouthOpen;
                    snap.nipple              = ci.nipple;
                    snap.sonLength           = ci.sonLength;
                    snap.visibleSimple       = ci.visibleSimple;
                    snap.visibleSon          = ci.visibleSon;
                    snap.simpleColor         = ci.simpleColor;
                    snap.siru                = CloneArray(ci.siru);
                }
                catch (Exception ex) { KKMCPPlugin.Logger.LogWarning("snapshot OICharInfo: " + ex.Message); }
            }

            // Children directly attached to this chara (any descendant whose nearest ancestor
            // OCI is THIS chara). Includes OCIChar children too (attached characters).
            CaptureChildren(studio, oci, snap);

            return snap;
        }

        private static void CaptureChildren(global::Studio.Studio studio, global::Studio.OCIChar oci, Snapshot snap)
        {
            // Attaching may go through intermediate TreeNodeObjects; walk dicInfo and select
            // those whose treeNodeObject chain hits oci.treeNodeObject.
            var rootNode = oci.treeNodeObject;
            // Without a tree node there is nothing to walk, so no children are recorded.
            if (rootNode == null) return;

            // Build a TreeNodeObject → bone-name map by inspecting oci's accessoryPoint
            // dictionaries (best-effort reflection).
            var nodeToBoneName = BuildSlotNodeToBoneMap(oci);

            // dicInfo maps tree nodes to their objects. Every registered object is tested, which
            // makes the scan linear in the number of objects in the scene.
            foreach (var kv in studio.dicInfo)
            {
                var v = kv.Value;
                // Entries that are the chara itself, or that lack objectInfo or a tree node,
                // cannot be re-parented later, so they are skipped.
                if (v == null || v == oci || v.objectInfo == null || v.treeNodeObject == null) continue;
                // Walk parents.
                bool descendant = false;
                global::Studio.TreeNodeObject nodeNear = null;
                var cur = v.treeNodeObject.parent;
                int walk = 0;
                // The walk climbs at most 40 parents. Each slot node met on the way overwrites
                // nodeNear, so nodeNear ends as the mapped slot closest to the chara's node.
                // Example: child → slot → chara node sets nodeNear to the slot, then sets
                // descendant to true.
                while (cur != null && walk++ < 40)
                {
                    if (cur == rootNode) { descendant = true; break; }
                    if (nodeToBoneName != null && nodeToBoneName.ContainsKey(cur))
                    {
                        nodeNear = cur;
                    }
                    cur = cur.parent;
                }
                if (!descendant) continue;
                // Only direct children (nearest OCI ancestor is the chara) get captured here.
                if (!IsDirectOciDescendant(studio, v, oci)) continue;

                var cap = new ChildCapture { childId = v.objectInfo.dicKey };
                // Look up the bone slot if any.
                string boneName = null;
                try
                {
                    // The bone name comes first from a BoneAttachComponent on the child's
                    // transform target. The slot map is used only when no such component or bone
                    // is found.
                    if (v.guideObject != null && v.guideObject.transformTarget != null)
                    {
                        var comp = v.guideObject.transformTarget.GetComponent<BoneAttachComponent>();
                        if (comp != null && comp.boneTransform != null)
                            boneName = comp.boneTransform.name;
                    }
                }
                catch { }
                // nodeToBoneName is non-null here, because nodeNear is only ever set after a
                // successful lookup in that map.
                if (boneName == null && nodeNear != null && nodeToBoneName.TryGetValue(nodeNear, out string mapped))
                    boneName = mapped;
                cap.parentBone = boneName;
                snap.children.Add(cap);
            }
        }

        private static bool IsDirectOciDescendant(global::Studio.Studio studio, global::Studio.ObjectCtrlInfo child, global::Studio.OCIChar chara)
        {
            // The search starts at the child's parent node, not at the child itself. The first
            // node found in dicInfo decides the result, and running past 40 hops or reaching the
            // root returns false.
            var node = child.treeNodeObject != null ? child.treeNodeObject.parent : null;
            int hops = 0;
            while (node != null && hops++ < 40)
            {
                if (studio.dicInfo.TryGetValue(node, out var info) && info != null)
                {
                    return info == chara;
                }
                node = node.parent;
            }
            return false;
        }

        /// <summary>
        /// Reflection scrape for OCIChar.dicAccessoryPoint, mapping each slot node to the
        /// bone-name string held by Info.dicAccessoryPointInfo. Returns TreeNodeObject → bone-name.
        /// </summary>
        private static Dictionary<global::Studio.TreeNodeObject, string> BuildSlotNodeToBoneMap(global::Studio.OCIChar oci)
        {
            try
            {
                var ty = oci.GetType();
                // Every lookup failure returns null instead of throwing. CaptureChildren treats a
                // null map as having no slot nodes and relies on BoneAttachComponent alone.
                var dicField = ty.GetField("dicAccessoryPoint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (dicField == null) return null;
                var dic = dicField.GetValue(oci) as System.Collections.IDictionary;
                if (dic == null) return null;

                // Each accessory point info has a .key field holding the bone name.
                var info = Singleton<global::Studio.Info>.Instance;
                if (info == null) return null;
                var infoTy = info.GetType();
                System.Collections.IDictionary infoDic = null;
                // The Info member is tried as a field first, then as a property, and either one
                // must hold an IDictionary.
                var infoDicField = infoTy.GetField("dicAccessoryPointInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (infoDicField != null) infoDic = infoDicField.GetValue(info) as System.Collections.IDictionary;
                if (infoDic == null)
                {
                    var infoProp = infoTy.GetProperty("dicAccessoryPointInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (infoProp != null) infoDic = infoProp.GetValue(info, null) as System.Collections.IDictionary;
                }
                if (infoDic == null) return null;

                var keyToBone = new Dictionary<int, string>();
                System.Reflection.FieldInfo keyField = null;
                foreach (System.Collections.DictionaryEntry de in infoDic)
                {
                    // The key field is resolved once, from the first entry's value type, and then
                    // reused for every entry. Names that are null or empty are left out of the
                    // map.
                    int key = (int)de.Key;
                    if (keyField == null)
                        keyField = de.Value.GetType().GetField("key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (keyField != null)
                    {
                        string name = keyField.GetValue(de.Value) as string;
                        if (!string.IsNullOrEmpty(name)) keyToBone[key] = name;
                    }
                }

                var nodeToBone = new Dictionary<global::Studio.TreeNodeObject, string>();
                foreach (System.Collections.DictionaryEntry de in dic)
                {
                    var slot = de.Key as global::Studio.TreeNodeObject;
                    if (slot == null) continue;
                    // Each slot node maps to an int key, and that key maps to a bone name through
                    // keyToBone. A key with no name leaves its slot out of the result.
                    int key = (int)de.Value;
                    if (keyToBone.TryGetValue(key, out string bone))
                        nodeToBone[slot] = bone;
                }
                return nodeToBone;
            }
            catch { return null; }
        }

        private static int? ResolveLogicalParentId(global::Studio.Studio studio, global::Studio.ObjectCtrlInfo oci)
        {
            try
            {
                var node = oci.treeNodeObject;
                if (node == null) return null;
                var cur = node.parent;
                int walk = 0;
                // This walk stops after 30 hops, and like the others it returns the first
                // registered ancestor it finds. It returns null for a root-level node or when an
                // exception occurs.
                while (cur != null && walk++ < 30)
                {
                    if (studio.dicInfo.TryGetValue(cur, out var info) && info != null && info.objectInfo != null)
                        return info.objectInfo.dicKey;
                    cur = cur.parent;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Detach an OCI from its logical parent without deleting the chara it was attached to.
        /// Destroys BoneAttachComponent on transformTarget so the OCI doesn't gravitate back to
        /// its old bone, then calls OnDetach and RemoveNode on the selected tree-node.
        /// </summary>
        private static void DetachOci(global::Studio.Studio studio, int childId)
        {
            // An unknown childId, or one mapped to null, is ignored without any warning.
            if (!studio.dicObjectCtrl.TryGetValue(childId, out var ctrl) || ctrl == null) return;

            try
            {
                if (ctrl.guideObject != null && ctrl.guideObject.transformTarget != null)
                {
                    var comp = ctrl.guideObject.transformTarget.GetComponent<BoneAttachComponent>();
                    // Removing the component keeps the child from being pulled back to the old
                    // bone. Unity's Object.Destroy takes effect later in the frame, not at once.
                    if (comp != null) UnityEngine.Object.Destroy(comp);
                }
            }
            catch { }

            // Nothing more to detach when the OCI has no parent info.
            if (ctrl.parentInfo == null) return;

            // OnDetach runs first, then the node is selected, because the RemoveNode call takes no
            // node argument and acts on the selection. Each step only logs its failure, so a
            // partial detach can still reach the old-node delete.
            try { ctrl.OnDetach(); }
            catch (Exception ex) { KKMCPPlugin.Logger.LogWarning("OnDetach " + childId + ": " + ex.Message); }
            try
            {
                if (ctrl.treeNodeObject != null)
                {
                    studio.m_TreeNodeCtrl.SelectSingle(ctrl.treeNodeObject, true);
                    studio.m_TreeNodeCtrl.RemoveNode();
                }
            }
            catch (Exception ex) { KKMCPPlugin.Logger.LogWarning("RemoveNode " + childId + ": " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // OICharInfo restore (post-spawn)
        // ---------------------------------------------------------------

        private static void RestoreOICharInfo(global::Studio.OCIChar newOci, Snapshot s, List<string> notes)
        {
            // If the new object has no oiCharInfo, nothing is restored and no note is added.
            var ci = newOci.oiCharInfo;
            if (ci == null) return;

            // Kinematic + FK/IK — set first so subsequent setters see them.
            try { newOci.ActiveKinematicMode(s.kinematicMode, true, true); }
            catch (Exception ex) { notes.Add("kinematicMode: " + ex.Message); }
            try
            {
                ci.enableFK = s.enableFK;
                ci.enableIK = s.enableIK;
            }
            catch { }

            // Expressions / hands / mouth / lip-sync / look.
            try
            {
                if (s.expression != null && ci.expression != null)
                {
                    // Only the shared prefix is copied. Example: 4 captured flags and 3 slots on
                    // the new chara copy 3, and the fourth captured flag is dropped.
                    int n = Math.Min(s.expression.Length, ci.expression.Length);
                    for (int i = 0; i < n; i++) ci.expression[i] = s.expression[i];
                }
            }
            catch (Exception ex) { notes.Add("expression: " + ex.Message); }
            try
            {
                if (s.eyesByteData != null && ci.eyesByteData != null)
                {
                    int n = Math.Min(s.eyesByteData.Length, ci.eyesByteData.Length);
                    Array.Copy(s.eyesByteData, ci.eyesByteData, n);
                }
                if (s.neckByteData != null && ci.neckByteData != null)
                {
                    int n = Math.Min(s.neckByteData.Length, ci.neckByteData.Length);
                    Array.Copy(s.neckByteData, ci.neckByteData, n);
                }
            }
            catch (Exception ex) { notes.Add("look bytes: " + ex.Message); }
            try
            {
                if (s.handPtn != null && s.handPtn.Length >= 2)
                {
                    // Index 0 and index 1 are restored through ChangeHandAnime rather than by
                    // writing the array directly.
                    newOci.ChangeHandAnime(0, s.handPtn[0]);
                    newOci.ChangeHandAnime(1, s.handPtn[1]);
                }
            }
            catch (Exception ex) { notes.Add("hand: " + ex.Message); }
            // Mouth, lip-sync, color, visibility, nipple and length setters drop their failures
            // without a note.
            try { newOci.ChangeMouthOpen(s.mouthOpen); } catch { }
            try { newOci.ChangeLipSync(s.lipSync); } catch { }

            // Simple color / simple and son visibility / nipple / son length / siru.
            try { newOci.SetSimpleColor(s.simpleColor); } catch { }
            try { newOci.SetVisibleSimple(s.visibleSimple); } catch { }
            try { newOci.SetVisibleSon(s.visibleSon); } catch { }
            try { newOci.SetNipStand(s.nipple); } catch { }
            try { newOci.SetSonLength(s.sonLength); } catch { }
            try
            {
                if (s.siru != null)
                {
                    // Each siru byte is applied on its own, so one bad part does not stop the
                    // remaining parts from being set.
                    for (int i = 0; i < s.siru.Length; i++)
                    {
                        try { newOci.SetSiruFlags((ChaFileDefine.SiruParts)i, s.siru[i]); }
                        catch { }
                    }
                }
            }
            catch { }

            // Anime extras (option params, option visibility, force-loop).
            try
            {
                // The option parameters are copied over the shared prefix, in the same way as the
                // expression flags.
                if (s.animeOptionParam != null && ci.animeOptionParam != null)
                {
                    int n = Math.Min(s.animeOptionParam.Length, ci.animeOptionParam.Length);
                    Array.Copy(s.animeOptionParam, ci.animeOptionParam, n);
                }
                ci.animeOptionVisible = s.animeOptionVisible;
                ci.isAnimeForceLoop   = s.isAnimeForceLoop;
            }
            catch { }
        }

        private static T[] CloneArray<T>(T[] src)
        {
            // A null input returns null. Otherwise the result is a new array of the same length,
            // holding the same element values.
            if (src == null) return null;
            var dst = new T[src.Length];
            Array.Copy(src, dst, src.Length);
            return dst;
        }

        private static JObject WrapPayload(JObject payload)
        {
            // The payload is serialised as compact JSON inside one text item, giving
            // {"content":[{"type":"text","text":"{...}"}]}.
            var content = new JObject();
            content["type"] = "text";
            content["text"] = payload.ToString(Formatting.None);
            var arr = new JArray();
            arr.Add(content);
            return new JObject { ["content"] = arr };
        }
    }
}
