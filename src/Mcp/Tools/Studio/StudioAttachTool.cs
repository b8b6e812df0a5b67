using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using KKMCP;
using KKMCP.Components;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Re-parent one OCI under another. Wraps Studio.ObjectCtrlInfo.OnAttach and
    /// TreeNodeCtrl.SetParent to manage the tree, then installs a
    /// BoneAttachComponent on the OCI's transformTarget when a bone of a chara
    /// parent is supplied, so the child physically follows that bone.
    /// </summary>
    internal class StudioAttachTool : ITool
    {
        /// <summary>
        /// Includes non-public members because the fields and properties looked up with this mask
        /// may be private.
        /// </summary>
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public string Name { get { return "studio_attach"; } }

        public string Description
        {
            get
            {
                return
                    "Re-parent one Studio OCI under another. childId is moved into parentId's tree subtree. " +
                    "When parentBone is supplied AND parentId is a chara, the attachment routes through the " +
                    "chara's accessory slot for that bone (using dicAccessoryPoint / AccessoryParentKey) and " +
                    "installs a BoneAttachComponent on the child so it physically follows the bone in LateUpdate. " +
                    "Studio mode only.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    {
                        "properties", new JObject
                        {
                            {
                                "childId", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", 0 },
                                    { "description", "dicKey of the OCI to re-parent." }
                                }
                            },
                            {
                                "parentId", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", 0 },
                                    { "description", "dicKey of the new parent OCI." }
                                }
                            },
                            {
                                "parentBone", new JObject
                                {
                                    { "type", "string" },
                                    { "description",
                                      "Optional. When parentId is a chara, attach to this bone " +
                                      "(canonical KK names: cf_j_*, cf_n_*, a_n_* slot anchors). Routes the " +
                                      "tree to the matching accessory slot AND installs BoneAttachComponent " +
                                      "for physical tracking." }
                                }
                            }
                        }
                    },
                    {
                        "required", new JArray { "childId", "parentId" }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            if (arguments == null)
            {
                throw new Exception("studio_attach: arguments required.");
            }

            int childId = arguments["childId"].Value<int>();
            int parentId = arguments["parentId"].Value<int>();
            // An absent or JSON-null parentBone becomes null. An empty string is kept and echoed
            // back in the result. Every bone branch below tests IsNullOrEmpty, so an empty string
            // behaves like no bone.
            string parentBone = (arguments["parentBone"] != null
                && arguments["parentBone"].Type != JTokenType.Null)
                ? arguments["parentBone"].Value<string>()
                : null;

            // Studio objects, transforms and components are Unity objects and are only touched on
            // the main thread. The work is handed over there and its result is waited for here.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(childId, parentId, parentBone);
            }, 5000);

            var content = new JArray();
            content.Add(new JObject
            {
                { "type", "text" },
                { "text", result.ToString(Formatting.None) }
            });
            return new JObject { { "content", content } };
        }

        private static JObject Apply(int childId, int parentId, string parentBone)
        {
            return Reparent(childId, parentId, parentBone, "studio_attach");
        }

        /// <summary>
        /// Core reparent logic. Wraps OnAttach + tree update; optionally
        /// installs a BoneAttachComponent on the OCI's transformTarget for the
        /// chosen bone when parentId is a chara.
        /// </summary>
        internal static JObject Reparent(int childId, int parentId, string parentBone, string callerName)
        {
            // callerName only prefixes the not-found messages. The bone warning and the log text
            // always say studio_attach.
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            global::Studio.ObjectCtrlInfo childOci;
            if (!studio.dicObjectCtrl.TryGetValue(childId, out childOci))
                throw new Exception(callerName + ": child object " + childId + " not found.");

            global::Studio.ObjectCtrlInfo parentOci;
            if (!studio.dicObjectCtrl.TryGetValue(parentId, out parentOci))
                throw new Exception(callerName + ": parent object " + parentId + " not found.");

            // Resolve the bone transform (if requested) before we reparent.
            Transform boneTransform = null;
            global::Studio.OCIChar parentChar = parentOci as global::Studio.OCIChar;
            // A bone is only looked up for a chara parent; for any other parent, parentBone is
            // ignored without a warning. If the lookup fails, slot routing below still matches by
            // name, but no BoneAttachComponent is installed.
            if (!string.IsNullOrEmpty(parentBone) && parentChar != null)
            {
                boneTransform = FindBoneTransform(parentChar, parentBone);
                if (boneTransform == null)
                    KKMCPPlugin.Logger.LogWarning(
                        "studio_attach: bone '" + parentBone + "' not found on chara " + parentId +
                        " — falling back to chara root."
                    );
            }

            // By default the parent's own tree node receives the child.
            global::Studio.TreeNodeObject parentTreeNode = parentOci.treeNodeObject;

            // If parentBone is specified on a chara parent, try to resolve a
            // proper accessory slot tree node. When we find one, use it instead
            // of the chara's root node so the tree shows the child nested under
            // the slot anchor (e.g. "a_n_hair_pony"). Physical re-parenting
            // still applies BoneAttachComponent below.
            string routedSlotKind = null;
            string resolvedBoneOut = null;
            // routedTo is reported only when this branch runs. It is "slot" when an accessory slot
            // node was found and "char-root" otherwise. In the char-root case a found bone
            // transform is still tracked physically.
            if (parentChar != null && !string.IsNullOrEmpty(parentBone))
            {
                string anchorBone;
                global::Studio.TreeNodeObject slotTN = FindSlotTreeNode(
                    parentChar, boneTransform, parentBone, out anchorBone);
                if (slotTN != null)
                {
                    parentTreeNode = slotTN;
                    routedSlotKind = "slot";
                    resolvedBoneOut = anchorBone;
                }
                else
                {
                    routedSlotKind = "char-root";
                }
            }

            // OnAttach on the chara parent with the chosen tree node.
            if (parentChar != null)
                parentOci.OnAttach(parentTreeNode, childOci);

            childOci.objectInfo.changeAmount.OnChange();

            // Re-link the tree with TreeNodeCtrl.SetParent, temporarily allowing
            // the parent change on both nodes.
            global::Studio.TreeNodeCtrl treeCtrl = studio.m_TreeNodeCtrl;
            global::Studio.TreeNodeObject childTN = childOci.treeNodeObject;
            // Both flags are forced true so SetParent accepts the move even when either node
            // normally forbids it. The finally block restores the saved values whether or not
            // SetParent throws, so neither node keeps the temporary permission.
            bool wasChangeable = childTN.enableChangeParent;
            bool parentWasAddable = parentTreeNode.enableAddChild;
            childTN.enableChangeParent = true;
            parentTreeNode.enableAddChild = true;
            try
            {
                treeCtrl.SetParent(childTN, parentTreeNode);
            }
            finally
            {
                childTN.enableChangeParent = wasChangeable;
                parentTreeNode.enableAddChild = parentWasAddable;
            }

            // Make the OCI's transform follow the bone if one was requested.
            bool boneAttached = false;
            // Without a guide object or its transformTarget, no component is touched and
            // boneAttached stays false, even if the bone was found.
            if (childOci.guideObject != null
                && childOci.guideObject.transformTarget != null)
            {
                Component target = childOci.guideObject.transformTarget;
                // If a previous attach left a BoneAttachComponent on the same
                // transform, remove it (and replace it when a bone is given).
                BoneAttachComponent existing = target.GetComponent<BoneAttachComponent>();
                // Unity's Destroy is deferred to the end of the frame, so until then the old and
                // new components both sit on the target. When no bone was resolved, the old one is
                // removed and nothing replaces it, which drops any earlier tracking.
                if (existing != null)
                    UnityEngine.Object.Destroy(existing);
                if (boneTransform != null)
                {
                    BoneAttachComponent attachLink = target.gameObject.AddComponent<BoneAttachComponent>();
                    attachLink.boneTransform = boneTransform;
                    boneAttached = true;
                }
            }

            JObject resultValue = new JObject();
            resultValue["childId"] = childId;
            resultValue["parentId"] = parentId;
            // This is checked against null rather than empty, so an empty parentBone is still
            // echoed.
            if (parentBone != null) resultValue["parentBone"] = parentBone;
            resultValue["boneAttached"] = boneAttached;
            if (routedSlotKind != null) resultValue["routedTo"] = routedSlotKind;
            // resolvedBone appears only when a slot node was matched; it is the slot's anchor
            // name, which may differ from the requested bone.
            if (!string.IsNullOrEmpty(resolvedBoneOut)) resultValue["resolvedBone"] = resolvedBoneOut;
            return resultValue;
        }

        /// <summary>
        /// Find a chara's transform by name: first among the guide objects of
        /// listBones, then in the charInfo transform subtree, then in the
        /// subtree of the chara's own transformTarget.
        /// </summary>
        private static Transform FindBoneTransform(global::Studio.OCIChar ociChar, string boneName)
        {
            // Search order decides which transform wins when names repeat: listBones guide targets
            // first, then the charInfo hierarchy, then the chara's transformTarget hierarchy. All
            // comparisons are exact, case-sensitive name matches.
            if (ociChar.listBones != null)
            {
                foreach (global::Studio.OCIChar.BoneInfo bi in ociChar.listBones)
                {
                    if (bi == null) continue;
                    if (bi.guideObject != null
                        && bi.guideObject.transformTarget != null
                        && bi.guideObject.transformTarget.name == boneName)
                    {
                        return bi.guideObject.transformTarget;
                    }
                }
            }

            if (ociChar.charInfo != null && ociChar.charInfo.transform != null)
            {
                Transform viaCharInfo = FindByNameRecursive(ociChar.charInfo.transform, boneName);
                if (viaCharInfo != null)
                    return viaCharInfo;
            }

            Transform root = ociChar.guideObject != null ? ociChar.guideObject.transformTarget : null;
            if (root != null)
            {
                Transform fromTransformTarget = FindByNameRecursive(root, boneName);
                if (fromTransformTarget != null)
                    return fromTransformTarget;
            }

            return null;
        }

        /// <summary>
        /// This is a depth-first, pre-order search over descendants only; the parent itself is
        /// never compared. With duplicate names, the first one in child order wins.
        /// </summary>
        private static Transform FindByNameRecursive(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform nested = FindByNameRecursive(child, name);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Find the Studio TreeNodeObject for an accessory slot matching the
        /// given bone. Does NOT Add or Select on the tree; the node is returned
        /// for reference only.
        ///
        /// When a bone has no matching slot we return null and let the
        /// caller attach to the chara's root node instead.
        /// </summary>
        private static global::Studio.TreeNodeObject FindSlotTreeNode(
            global::Studio.OCIChar ociChar, Transform boneTransform, string boneName,
            out string anchorBone)
        {
            // anchorBone is cleared first so a failed first strategy never leaves a value behind;
            // the fallback overwrites it anyway.
            anchorBone = null;

            // Strategy 1: match the bone against the slot anchors read from
            // dicAccessoryPoint + Info.dicAccessoryPointInfo.
            global::Studio.TreeNodeObject viaDicAccessoryPoint = TryViaDicAccessoryPointInfo(
                ociChar, boneTransform, boneName, out anchorBone);
            if (viaDicAccessoryPoint != null)
                return viaDicAccessoryPoint;

            // Strategy 2: last-resort — match against the canonical
            // AccessoryParentKey names.
            return TryViaEnumMapping(ociChar, boneTransform, boneName, out anchorBone);
        }

        /// <summary>
        /// Primary strategy. Uses OCIChar.dicAccessoryPoint (tree node → slot
        /// index) and Info.dicAccessoryPointInfo (slot index → info with a
        /// .key bone name).
        /// </summary>
        private static global::Studio.TreeNodeObject TryViaDicAccessoryPointInfo(
            global::Studio.OCIChar ociChar, Transform boneTransform, string boneName,
            out string anchorBone)
        {
            anchorBone = null;
            // Any exception from reflection or from the casts inside MatchBoneToSlot (for example
            // a non-int key) makes this strategy return null. The enum fallback then runs instead
            // of the tool failing.
            try
            {
                FieldInfo fapField = ociChar.GetType().GetField(
                    "dicAccessoryPoint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fapField == null) return null;
                IDictionary dicAccessoryPoint = fapField.GetValue(ociChar) as IDictionary;
                if (dicAccessoryPoint == null) return null;

                // dicAccessoryPointInfo lives on the Info singleton, as a field
                // or a property.
                global::Studio.Info infoSingleton = Singleton<global::Studio.Info>.Instance;
                if (infoSingleton == null) return null;
                Type infoType = infoSingleton.GetType();

                IDictionary dicAccessoryPointInfo = null;
                FieldInfo infoField = infoType.GetField("dicAccessoryPointInfo", AllInstance);
                if (infoField != null)
                    dicAccessoryPointInfo = infoField.GetValue(infoSingleton) as IDictionary;
                // The field is tried before the property; the property is read only when no field
                // yields an IDictionary.
                if (dicAccessoryPointInfo == null)
                {
                    PropertyInfo infoProp = infoType.GetProperty("dicAccessoryPointInfo", AllInstance);
                    if (infoProp != null)
                        dicAccessoryPointInfo = infoProp.GetValue(infoSingleton, null) as IDictionary;
                }
                if (dicAccessoryPointInfo == null) return null;

                return MatchBoneToSlot(
                    dicAccessoryPoint, dicAccessoryPointInfo, ociChar, boneTransform, boneName,
                    out anchorBone);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Given the two dictionaries and a target bone name (or resolved transform),
        /// return the TreeNodeObject for the matching accessory slot.
        ///
        /// Exact match: boneName == dicAccessoryPointInfo[slot].key → return it.
        /// Otherwise: pick the slot whose anchor transform is closest to the
        /// resolved bone transform in the hierarchy (above or below it).
        /// </summary>
        private static global::Studio.TreeNodeObject MatchBoneToSlot(
            IDictionary dicAccessoryPoint, IDictionary dicAccessoryPointInfo,
            global::Studio.OCIChar ociChar, Transform boneTransform, string boneName,
            out string anchorBone)
        {
            anchorBone = null;

            // 1. Build slotKey → anchor name mapping from each info's key field.
            Dictionary<int, string> slotToName = new Dictionary<int, string>();
            FieldInfo aiFieldKey = null;
            foreach (DictionaryEntry de in dicAccessoryPointInfo)
            {
                // Keys must be ints. Any other key type throws, and the caller's catch turns that
                // into "no match".
                int slotIdx = (int)de.Key;
                // The key field is looked up once from the first value, so all values are assumed
                // to share that type. If it is missing, no names are collected and the method
                // returns null.
                if (aiFieldKey == null)
                    aiFieldKey = de.Value.GetType().GetField("key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (aiFieldKey != null)
                {
                    string apName = aiFieldKey.GetValue(de.Value) as string;
                    if (!string.IsNullOrEmpty(apName))
                        slotToName[slotIdx] = apName;
                }
            }
            if (slotToName.Count == 0)
                return null;

            // 2. Build slotKey → TreeNodeObject.
            Dictionary<int, global::Studio.TreeNodeObject> slotToTreeNode = new Dictionary<int, global::Studio.TreeNodeObject>();
            // dicAccessoryPoint maps tree node to slot index, so it is inverted here. If two nodes
            // share a slot, the last one enumerated wins.
            foreach (DictionaryEntry kv in dicAccessoryPoint)
            {
                global::Studio.TreeNodeObject tnKey = kv.Key as global::Studio.TreeNodeObject;
                if (tnKey != null)
                    slotToTreeNode[(int)kv.Value] = tnKey;
            }

            // 3. Exact match on dicAccessoryPointInfo[slot].key.
            foreach (KeyValuePair<int, string> kv in slotToName)
            {
                global::Studio.TreeNodeObject matched;
                // An exact name match beats any hierarchy match. Slots without a tree node are
                // skipped.
                if (kv.Value == boneName && slotToTreeNode.TryGetValue(kv.Key, out matched))
                {
                    anchorBone = kv.Value;
                    return matched;
                }
            }

            // 4. Resolved transform match — find each slot's anchor transform
            //    under the chara and pick the one nearest to the bone, either as
            //    an ancestor or as a descendant.
            if (boneTransform != null
                && ociChar.charInfo != null
                && ociChar.charInfo.transform != null)
            {
                // The smallest depth wins, and ties keep the earlier slot because both comparisons
                // are strict. Example: the bone sits two steps below slot A, and slot B sits one
                // step below the bone, so B wins with depth 1. Equal transforms return at once,
                // before any depth is compared.
                int bestDepth = int.MaxValue;
                global::Studio.TreeNodeObject bestTreeNode = null;
                string bestBoneName = null;
                foreach (KeyValuePair<int, string> kv in slotToName)
                {
                    global::Studio.TreeNodeObject slotNode;
                    if (!slotToTreeNode.TryGetValue(kv.Key, out slotNode))
                        continue;
                    string canon = kv.Value;
                    Transform canonTransform = FindByNameRecursive(
                        ociChar.charInfo.transform, canon);
                    if (canonTransform == null)
                        continue;
                    if (canonTransform == boneTransform)
                    {
                        // Direct hit — exit immediately.
                        anchorBone = canon;
                        return slotNode;
                    }
                    // Descendant: bone is inside the slot's subtree (e.g. bone=cf_j_head_J_03).
                    int d = DescendantDepth(boneTransform, canonTransform);
                    // At equal depth the descendant case, checked first, is kept, because the
                    // ancestor test below also needs a strictly smaller depth.
                    if (d >= 0 && d < bestDepth)
                    {
                        bestDepth = d;
                        bestTreeNode = slotNode;
                        bestBoneName = canon;
                    }
                    // Ancestor: bone is above the slot (e.g. bone=cf_j_spine03, slot=cf_j_neck).
                    d = DescendantDepth(canonTransform, boneTransform);
                    if (d >= 0 && d < bestDepth)
                    {
                        bestDepth = d;
                        bestTreeNode = slotNode;
                        bestBoneName = canon;
                    }
                }
                if (bestTreeNode != null)
                {
                    anchorBone = bestBoneName;
                    return bestTreeNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Fallback: match canonical AccessoryParentKey bone names against the
        /// tree nodes found in dicAccessPoint. Used when the primary strategy
        /// finds no slot.
        /// </summary>
        private static global::Studio.TreeNodeObject TryViaEnumMapping(
            global::Studio.OCIChar ociChar, Transform boneTransform, string boneName,
            out string anchorBone)
        {
            anchorBone = null;

            // This strategy reads dicAccessPoint, not dicAccessoryPoint, and takes slot indices
            // from the keys of each value's inner child dictionary.
            Dictionary<int, global::Studio.TreeNodeObject> slotToTreeNode = BuildSlotToTreeNodeMapping(ociChar);
            if (slotToTreeNode.Count == 0)
                return null;

            Dictionary<int, string> slotToBoneName = BuildSlotToBoneMapping();

            // Exact match: the tool's bone name is a slot bone.
            foreach (KeyValuePair<int, string> kv in slotToBoneName)
            {
                global::Studio.TreeNodeObject matched;
                if (kv.Value == boneName && slotToTreeNode.TryGetValue(kv.Key, out matched))
                {
                    anchorBone = kv.Value;
                    return matched;
                }
            }

            // Resolved transform was found under the chara but its exact name
            // doesn't match — pick the slot bone nearest below it.
            if (boneTransform != null
                && ociChar.charInfo != null
                && ociChar.charInfo.transform != null)
            {
                int bestSlot = -1;
                string bestBoneName = null;
                int bestDepth = int.MaxValue;
                // Unlike the first strategy, only slot anchors lying below the requested bone are
                // considered. An anchor above the bone never matches here.
                foreach (KeyValuePair<int, string> kv in slotToBoneName)
                {
                    if (!slotToTreeNode.ContainsKey(kv.Key))
                        continue;
                    Transform canonTransform = FindByNameRecursive(
                        ociChar.charInfo.transform, kv.Value);
                    if (canonTransform == null)
                        continue;
                    // Slot bone is a descendant of the tool's bone; lower depth
                    // number = closer to the tool's bone.
                    int d = DescendantDepth(canonTransform, boneTransform);
                    if (d >= 0 && d < bestDepth)
                    {
                        bestDepth = d;
                        bestSlot = kv.Key;
                        bestBoneName = kv.Value;
                    }
                }
                if (bestSlot >= 0)
                {
                    anchorBone = bestBoneName;
                    return slotToTreeNode[bestSlot];
                }
            }

            return null;
        }

        private static Dictionary<int, global::Studio.TreeNodeObject> BuildSlotToTreeNodeMapping(global::Studio.OCIChar ociChar)
        {
            Dictionary<int, global::Studio.TreeNodeObject> map = new Dictionary<int, global::Studio.TreeNodeObject>();
            try
            {
                FieldInfo dicApField = ociChar.GetType().GetField(
                    "dicAccessPoint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (dicApField == null) return map;
                IDictionary dicAccessPoint = dicApField.GetValue(ociChar) as IDictionary;
                if (dicAccessPoint == null) return map;

                FieldInfo childField = null;
                foreach (DictionaryEntry kv in dicAccessPoint)
                {
                    // The child field is looked up once from the first value, so all values are
                    // assumed to share that type.
                    if (childField == null)
                        childField = kv.Value.GetType().GetField("child", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    IDictionary childDict = (childField != null) ? childField.GetValue(kv.Value) as IDictionary : null;
                    if (childDict == null) continue;
                    foreach (DictionaryEntry child in childDict)
                    {
                        int accId = (int)child.Key;
                        global::Studio.TreeNodeObject tn = child.Value as global::Studio.TreeNodeObject;
                        if (tn != null) map[accId] = tn;
                    }
                }
            }
            catch { }
            // Exceptions are swallowed, so a partly filled map can be returned. An empty map makes
            // the caller give up on this strategy.
            return map;
        }

        /// <summary>
        /// Build a Dictionary&lt;int slotIndex, string canonicalBoneName&gt; from
        /// AccessoryParentKey enum values.
        ///
        /// The enum VALUES are slot indices; the enum constant NAMES are
        /// the canonical bone names. Find the type by scanning all loaded
        /// assemblies; fall back to the hardcoded table.
        /// </summary>
        private static Dictionary<int, string> BuildSlotToBoneMapping()
        {
            Dictionary<int, string> map = new Dictionary<int, string>();
            try
            {
                // The first assembly whose ChaAccessoryDefine.AccessoryParentKey yields at least
                // one non-negative value wins. Later assemblies are not consulted.
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asm in asms)
                {
                    Type defType = null;
                    // An assembly that throws on lookup is skipped rather than aborting the scan.
                    try { defType = asm.GetType("ChaAccessoryDefine"); }
                    catch { continue; }
                    if (defType == null) continue;
                    Type keyEnum = defType.GetNestedType("AccessoryParentKey");
                    if (keyEnum == null || !keyEnum.IsEnum) continue;

                    string[] names = Enum.GetNames(keyEnum);
                    Array vals = Enum.GetValues(keyEnum);
                    for (int i = 0; i < names.Length; i++)
                    {
                        // The enum value is the slot index; the enum constant name is the bone path.
                        int slotIdx = (int)vals.GetValue(i);
                        if (slotIdx < 0) continue; // skip the 'none' sentinel
                        map[slotIdx] = names[i];
                    }
                    if (map.Count > 0) return map;
                }
            }
            catch { }
            // The shared static table itself is returned, not a copy. Callers here only read it,
            // and it must stay unmodified.
            return _hardcodedSlots;
        }

        // Hardcoded fallback table of AccessoryParentKey slot anchors.
        // Used when reflection on ChaAccessoryDefine.AccessoryParentKey fails.
        private static readonly Dictionary<int, string> _hardcodedSlots = new Dictionary<int, string>
        {
            { 0, "a_n_hair_pony" },    { 1, "a_n_hair_twin_L" },  { 2, "a_n_hair_twin_R" },
            { 3, "a_n_hair_pin" },     { 4, "a_n_hair_pin_R" },    { 5, "a_n_headtop" },
            { 6, "a_n_headfront" },    { 7, "a_n_head" },          { 8, "a_n_headside" },
            { 9, "a_n_megane" },       { 10, "a_n_earL" },         { 11, "a_n_earR" },
            { 12, "a_n_mouth" },       { 13, "a_n_neck" },         { 14, "a_n_bust_f" },
            { 15, "a_n_bust_b" },      { 16, "a_n_nip_L" },        { 17, "a_n_nip_R" },
            { 18, "a_n_waist_f" },     { 19, "a_n_waist_b" },      { 20, "a_n_leg_L" },
            { 21, "a_n_knee_L" },      { 22, "a_n_ankle_L" },      { 23, "a_n_leg_R" },
            { 24, "a_n_knee_R" },      { 25, "a_n_ankle_R" },      { 26, "a_n_arm_L" },
            { 27, "a_n_elbo_L" },      { 28, "a_n_arm_R" },        { 29, "a_n_elbo_R" },
            { 30, "a_n_hand_L" },      { 31, "a_n_hand_R" },       { 32, "a_n_kokan" },
            { 33, "a_n_ana" },         { 34, "a_n_dan" },          { 35, "a_n_shoulder_L" },
            { 36, "a_n_shoulder_R" },
        };

        /// <summary>
        /// Number of steps from a child transform up to a potential ancestor.
        /// Returns 0 when they are the same transform, -1 when not an ancestor.
        /// </summary>
        private static int DescendantDepth(Transform child, Transform potentialAncestor)
        {
            Transform cur = child;
            int depth = 0;
            // The walk stops after 30 steps, so an ancestor more than 29 levels up reports -1.
            // Example: the bone's grandparent is the slot anchor, giving 2.
            while (cur != null && depth < 30)
            {
                if (cur == potentialAncestor) return depth;
                cur = cur.parent;
                depth++;
            }
            return -1;
        }
    }
}
