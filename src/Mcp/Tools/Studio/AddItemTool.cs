/*
 * Implements the add_item tool. Execute validates the JSON arguments, then passes a single
 * callback to KKMCPPlugin.RunOnMainThreadSync that looks up the catalog entry, creates the object
 * and optionally parents it. It returns the new object's dicKey as a compact JSON text payload.
 * Lookup first tries the exact (group, category, itemId) triple in Info.dicItemLoadInfo. Only when
 * the triple is missing and a name was given does it scan the whole catalog with SearchItemByName.
 * Parenting checks the parent and any bone before attaching, and if it throws, the freshly created
 * object is deleted again before the error is rethrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using KKMCP.Components;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Exposes the tool through the ITool members: Name, Description and InputSchema are fixed
    /// metadata, and Execute performs the call.
    /// </summary>
    internal class AddItemTool : ITool
    {
        public string Name => "add_item";

        public string Description =>
            "Add an item to the Studio scene by catalog (group, category, itemId). " +
            "Returns the dicKey (objectId) of the newly-created object, suitable for subsequent " +
            "tree / move / delete calls. Optional 'itemName' is used as a catalog-name fallback " +
            "when (group, category, itemId) is not found. Optional 'parentId' attaches the new " +
            "item under an existing object, and 'parentBone' attaches to a bone on a character parent.";

        /// <summary>
        /// A new schema object is built on every read of this property. Only the catalog triple is
        /// required. Execute repeats the &gt;= 0 checks itself rather than relying on the schema
        /// minimums.
        /// </summary>
        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["group"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Item group ID."
                },
                ["category"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Item category ID within the group."
                },
                ["itemId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Item ID within the category."
                },
                ["itemName"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional catalog name used as a fallback when (group, category, itemId) is not found. " +
                        "Tries exact name / fileName match first, then case-insensitive substring match."
                },
                ["parentId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Optional dicKey of an existing object to attach the new item under as a child."
                },
                ["parentBone"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional bone name on the parent character to attach to. Only valid when 'parentId' refers to a character (OCIChar)."
                }
            },
            ["required"] = new JArray { "group", "category", "itemId" }
        };

        public JObject Execute(JObject arguments)
        {
            // Null arguments are rejected before any key lookup, because the helpers below index
            // into args without a null check of their own.
            if (arguments == null)
            {
                throw new Exception("add_item: arguments missing (group, category, itemId required).");
            }

            // RequireInt throws on a missing or JSON-null key. All three keys are read before the
            // range check, so a missing key is reported ahead of a negative one.
            int group = RequireInt(arguments, "group");
            int category = RequireInt(arguments, "category");
            int itemId = RequireInt(arguments, "itemId");
            if (group < 0 || category < 0 || itemId < 0)
            {
                throw new Exception("add_item: group, category, itemId must be >= 0.");
            }

            // itemName and parentBone come back null when absent, and the IsNullOrEmpty checks
            // below treat an empty string the same as absent.
            string itemName = OptionalString(arguments, "itemName");
            int? parentId = OptionalInt(arguments, "parentId");
            if (parentId.HasValue && parentId.Value < 0)
            {
                throw new Exception("add_item: 'parentId' must be >= 0.");
            }
            string parentBone = OptionalString(arguments, "parentBone");
            // A bone is only meaningful relative to a parent, so a bone without parentId fails
            // here, before anything is created.
            if (!string.IsNullOrEmpty(parentBone) && !parentId.HasValue)
            {
                throw new Exception("add_item: 'parentBone' requires 'parentId' to be set.");
            }

            // All scene work happens inside this one callback, with 5000 passed to the runner
            // alongside it. The AddResult it returns feeds the payload.
            AddResult result = KKMCPPlugin.RunOnMainThreadSync(() =>
                AddItem(group, category, itemId, itemName, parentId, parentBone), 5000);

            // The payload echoes the triple actually used, which differs from the request whenever
            // the name fallback picked another catalog entry.
            JObject payload = new JObject
            {
                ["objectId"] = result.objectId,
                ["group"] = result.group,
                ["category"] = result.category,
                ["itemId"] = result.itemId
            };
            // matchedByName is present only when the name fallback produced the match. It can be
            // an empty string when the matched entry has no name and matched on its fileName
            // instead.
            if (result.matchedByName != null)
            {
                payload["matchedByName"] = result.matchedByName;
            }
            if (parentId.HasValue)
            {
                payload["parentId"] = parentId.Value;
            }
            if (!string.IsNullOrEmpty(parentBone))
            {
                payload["parentBone"] = parentBone;
            }

            // The result is wrapped as a single text content entry that holds the payload
            // serialized on one line.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = payload.ToString(Formatting.None)
                    }
                }
            };
        }

        /// <summary>
        /// Carries values out of the main-thread callback back to Execute. matchedByName stays null
        /// unless the name fallback was used.
        /// </summary>
        private struct AddResult
        {
            public int objectId;
            public int group;
            public int category;
            public int itemId;
            public string matchedByName;
        }

        /// <summary>
        /// One catalog hit from SearchItemByName. displayName is the entry's name, or an empty
        /// string when the entry has none.
        /// </summary>
        private struct ItemMatch
        {
            public int group;
            public int category;
            public int itemId;
            public string displayName;
        }

        /// <summary>
        /// Runs inside the callback from Execute, reading Studio singletons and creating the scene
        /// object. Returns the created object's dicKey together with the triple that was actually
        /// used.
        /// </summary>
        private static AddResult AddItem(
            int group,
            int category,
            int itemId,
            string itemName,
            int? parentId,
            string parentBone)
        {
            // Fails early when the Studio singleton is null, before the catalog is touched.
            if (Singleton<global::Studio.Studio>.Instance == null)
            {
                throw new Exception("Studio is not active (add_item is only available in Studio mode).");
            }

            Info info = Singleton<Info>.Instance;
            if (info == null || info.dicItemLoadInfo == null)
            {
                throw new Exception("Studio item catalog (Singleton<Info>) is not initialized.");
            }

            // Resolve target (group, category, itemId)
            int resolvedGroup = group;
            int resolvedCategory = category;
            int resolvedItemId = itemId;
            string matchedByName = null;

            // Each level is checked with ContainsKey before indexing, so a missing group or
            // category yields false instead of a KeyNotFoundException.
            bool exact = info.dicItemLoadInfo.ContainsKey(resolvedGroup)
                && info.dicItemLoadInfo[resolvedGroup].ContainsKey(resolvedCategory)
                && info.dicItemLoadInfo[resolvedGroup][resolvedCategory].ContainsKey(resolvedItemId);

            // The name fallback is consulted only when the triple is absent. A valid triple always
            // wins, even if itemName names a different item.
            if (!exact && !string.IsNullOrEmpty(itemName))
            {
                ItemMatch? match = SearchItemByName(info, itemName);
                if (match.HasValue)
                {
                    resolvedGroup = match.Value.group;
                    resolvedCategory = match.Value.category;
                    resolvedItemId = match.Value.itemId;
                    matchedByName = match.Value.displayName;
                    // Setting exact to true lets name matches pass the shared not-found check
                    // below.
                    exact = true;
                    KKMCPPlugin.Logger.LogInfo(
                        $"add_item: name fallback '{itemName}' -> ({resolvedGroup},{resolvedCategory},{resolvedItemId}) {matchedByName}");
                }
            }

            if (!exact)
            {
                // The message reports the originally requested triple, and mentions itemName only
                // when one was supplied.
                throw new Exception(
                    $"Item not found in catalog: group={group}, category={category}, itemId={itemId}" +
                    (string.IsNullOrEmpty(itemName) ? "" : $" (also tried itemName='{itemName}')") + ".");
            }

            // Creation happens only after the triple is confirmed to be in dicItemLoadInfo. A null
            // result or a missing objectInfo is treated as failure, because the dicKey is read
            // from objectInfo when building the result.
            global::Studio.OCIItem ociItem = AddObjectItem.Add(resolvedGroup, resolvedCategory, resolvedItemId);
            if (ociItem == null || ociItem.objectInfo == null)
            {
                throw new Exception(
                    $"global::Studio.AddObjectItem.Add returned null for group={resolvedGroup}, category={resolvedCategory}, itemId={resolvedItemId}.");
            }

            // Optional parenting
            if (parentId.HasValue)
            {
                // Parenting runs after creation because SetObjectParent needs the new object's
                // tree node and objectInfo.
                try
                {
                    SetObjectParent(ociItem, parentId.Value, parentBone);
                }
                catch
                {
                    // Remove the just-added item so a failed parenting leaves no orphan in the scene.
                    Singleton<global::Studio.Studio>.Instance.m_TreeNodeCtrl.DeleteNode(ociItem.treeNodeObject);
                    // A bare throw rethrows the original exception with its stack, so after the
                    // cleanup the caller still gets the parenting error message.
                    throw;
                }
            }

            // objectId is the dicKey that delete_object and move_object use to find the object.
            return new AddResult
            {
                objectId = ociItem.objectInfo.dicKey,
                group = resolvedGroup,
                category = resolvedCategory,
                itemId = resolvedItemId,
                matchedByName = matchedByName
            };
        }

        /// <summary>
        /// Scans every catalog entry in dictionary enumeration order. An exact match on name or
        /// fileName returns at once. Otherwise the first loose match seen is kept and returned
        /// after the full scan, so a later exact match still beats an earlier loose one. Returns
        /// null when nothing matches or when the inputs are missing.
        /// </summary>
        private static ItemMatch? SearchItemByName(global::Studio.Info info, string targetName)
        {
            if (info == null || info.dicItemLoadInfo == null || string.IsNullOrEmpty(targetName))
            {
                return null;
            }

            ItemMatch? bestMatch = null;

            foreach (KeyValuePair<int, Dictionary<int, Dictionary<int, Info.ItemLoadInfo>>> groupEntry in info.dicItemLoadInfo)
            {
                int group = groupEntry.Key;
                foreach (KeyValuePair<int, Dictionary<int, Info.ItemLoadInfo>> categoryEntry in groupEntry.Value)
                {
                    int category = categoryEntry.Key;
                    foreach (KeyValuePair<int, Info.ItemLoadInfo> itemEntry in categoryEntry.Value)
                    {
                        int itemId = itemEntry.Key;
                        Info.ItemLoadInfo loadInfo = itemEntry.Value;
                        if (loadInfo == null)
                        {
                            continue;
                        }

                        // Null names become empty strings so the comparisons below never
                        // dereference null. An empty targetName was already rejected above, so two
                        // empty strings cannot produce an exact match.
                        string displayName = loadInfo.name ?? "";
                        string fileName = loadInfo.fileName ?? "";

                        // Exact name / file name match wins immediately.
                        if (displayName == targetName || fileName == targetName)
                        {
                            return new ItemMatch
                            {
                                group = group,
                                category = category,
                                itemId = itemId,
                                displayName = displayName
                            };
                        }

                        // Substring fallback (case-insensitive). Store first one only.
                        if (bestMatch == null)
                        {
                            // Three loose tests are tried in order, all ignoring case: the name
                            // contains the target, the fileName contains the target, or the target
                            // contains the name.
                            bool matched = false;
                            if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf(targetName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                matched = true;
                            }
                            else if (!string.IsNullOrEmpty(fileName) && fileName.IndexOf(targetName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                matched = true;
                            }
                            else if (displayName.Length > 3 && targetName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The reverse test requires a name longer than three characters.
                                // For the target 'Big Chair Red', a name 'Chair' (5 characters)
                                // matches, while 'Cup' (3 characters) is skipped even if it
                                // appears inside the target.
                                matched = true;
                            }

                            if (matched)
                            {
                                bestMatch = new ItemMatch
                                {
                                    group = group,
                                    category = category,
                                    itemId = itemId,
                                    displayName = displayName
                                };
                            }
                        }
                    }
                }
            }

            // Null here means no entry matched in any way, which AddItem reports as item not
            // found.
            return bestMatch;
        }

        /// <summary>
        /// Attach child ObjectCtrlInfo to the parent (by dicKey), optionally onto a specific
        /// bone on an OCIChar. Refuses if parent missing or bone not found.
        /// </summary>
        private static void SetObjectParent(global::Studio.ObjectCtrlInfo child, int parentId, string parentBone)
        {
            // Linear scan over every object in dicInfo, comparing objectInfo.dicKey. An unknown id
            // yields null rather than an exception.
            global::Studio.ObjectCtrlInfo parent = Singleton<global::Studio.Studio>.Instance.dicInfo.Values
                .FirstOrDefault(info => info.objectInfo.dicKey == parentId);

            if (parent == null)
            {
                throw new Exception($"add_item: parent object not found (parentId={parentId}).");
            }

            // Resolve bone target if requested
            Transform boneTransform = null;
            // The bone is checked before any attach call, so an unknown bone or a non-character
            // parent throws while the child is still unparented, and AddItem's catch then deletes
            // it.
            if (!string.IsNullOrEmpty(parentBone))
            {
                OCIChar parentChar = parent as OCIChar;
                if (parentChar == null)
                {
                    throw new Exception(
                        $"add_item: 'parentBone' requires parentId to reference a character (parentId={parentId} is {parent.GetType().Name}).");
                }

                boneTransform = FindBoneTransform(parentChar, parentBone);
                if (boneTransform == null)
                {
                    throw new Exception($"add_item: bone '{parentBone}' not found on character {parentId}.");
                }
            }

            // Attach via Studio's tree/guide machinery
            parent.OnAttach(parent.treeNodeObject, child);
            // OnAttach receives the parent's own tree node and the child. The child's changeAmount
            // is then notified, and only after that is the child's tree node moved under the
            // parent's node.
            child.objectInfo.changeAmount.OnChange();

            Singleton<global::Studio.Studio>.Instance.m_TreeNodeCtrl.SetParent(child.treeNodeObject, parent.treeNodeObject);

            // Optional bone binding on the child's guideObject so it parents to the bone transform
            if (boneTransform != null && child.guideObject != null && child.guideObject.transformTarget != null)
            {
                Component target = child.guideObject.transformTarget;
                // Replaces any BoneAttachComponent already on the guide target with a new one that
                // holds the resolved bone.
                BoneAttachComponent existing = target.GetComponent<BoneAttachComponent>();
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing);
                }
                BoneAttachComponent attach = target.gameObject.AddComponent<BoneAttachComponent>();
                attach.boneTransform = boneTransform;
            }
        }

        /// <summary>
        /// Tries three lookups in order and stops at the first hit: guide targets in listBones by
        /// exact name, then a depth-first search under charInfo.transform, then one under the
        /// character's own guide target. Returns null if all three miss, which SetObjectParent
        /// turns into a bone-not-found error.
        /// </summary>
        private static Transform FindBoneTransform(OCIChar ociChar, string boneName)
        {
            // Reuse Studio's known bone lookup via listBones (fast) and fall back to recursive name search.
            if (ociChar.listBones != null)
            {
                for (int i = 0; i < ociChar.listBones.Count; i++)
                {
                    OCIChar.BoneInfo info = ociChar.listBones[i];
                    // Entries without a guide object or target are skipped rather than failing the
                    // whole lookup.
                    if (info == null || info.guideObject == null || info.guideObject.transformTarget == null)
                    {
                        continue;
                    }
                    if (info.guideObject.transformTarget.name == boneName)
                    {
                        return info.guideObject.transformTarget;
                    }
                }
            }

            // Fallback: recursive search under the character's root transform.
            if (ociChar.charInfo != null && ociChar.charInfo.transform != null)
            {
                Transform found = FindTransformRecursive(ociChar.charInfo.transform, boneName);
                if (found != null)
                {
                    return found;
                }
            }

            if (ociChar.guideObject != null && ociChar.guideObject.transformTarget != null)
            {
                return FindTransformRecursive(ociChar.guideObject.transformTarget, boneName);
            }

            return null;
        }

        /// <summary>
        /// Depth-first pre-order search: each child is compared, then its whole subtree is
        /// searched, before moving to the next sibling. When names repeat, the first match in that
        /// order wins. The starting transform itself is never compared.
        /// </summary>
        private static Transform FindTransformRecursive(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name)
                {
                    return child;
                }
                Transform sub = FindTransformRecursive(child, name);
                if (sub != null)
                {
                    return sub;
                }
            }
            return null;
        }

        /// <summary>
        /// Value&lt;int&gt; converts the token, so a token that cannot be converted to int makes
        /// this call throw.
        /// </summary>
        private static int RequireInt(JObject args, string key)
        {
            JToken token = args[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new Exception($"add_item: '{key}' is required.");
            }
            return token.Value<int>();
        }

        /// <summary>
        /// Absent keys and JSON-null keys both return null, so callers need only one null test.
        /// </summary>
        private static string OptionalString(JObject args, string key)
        {
            JToken token = args[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            return token.Value<string>();
        }

        /// <summary>
        /// Returns a nullable int so callers can tell a missing parentId from an explicit 0, which
        /// is a valid dicKey.
        /// </summary>
        private static int? OptionalInt(JObject args, string key)
        {
            JToken token = args[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            return token.Value<int>();
        }
    }
}
