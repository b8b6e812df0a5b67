/*
 * Answers the studio_object_info tool call by finding the one Studio object whose
 * objectInfo.dicKey matches the requested id and turning it into JSON. Execute parses the
 * arguments on the calling thread, runs Apply on Unity's main thread through
 * KKMCPPlugin.RunOnMainThreadSync, and wraps the result as a single text content block. Apply
 * finds the object by scanning studio.dicInfo. BuildDetail adds the common fields, then a block
 * chosen by runtime type, and recurses through tree-node children when asked. The name, type,
 * visibility and parent helpers are internal static and need only the object, plus the Studio
 * instance for the parent lookup.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Deep-dump one OCI by dicKey. Returns objectType-discriminated detail block
    /// so the agent can understand "what is this thing?" without follow-up calls.
    /// Studio mode only.
    /// </summary>
    internal class StudioObjectInfoTool : ITool
    {
        public string Name { get { return "studio_object_info"; } }

        public string Description
        {
            get
            {
                return "Return a detailed dump for one Studio OCI by dicKey: id, name, objectType (Character/Item/Light/Camera/Folder/Route), pos/rot/scale, parentId, visible, plus a type-specific block (itemDetail / lightDetail / characterDetail / cameraDetail). Pass includeChildren=true to recurse into the tree node's children. Studio mode only.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // JSON Schema for the arguments: objectId is required and must be a non-negative
                // integer, and includeChildren is optional.
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                        {
                            { "objectId", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", 0 },
                                    { "description", "dicKey of the OCI to inspect (from tree)." }
                                }
                            },
                            { "includeChildren", new JObject
                                {
                                    { "type", "boolean" },
                                    { "description", "When true, also return each descendant's detail recursively. Default false." }
                                }
                            }
                        }
                    },
                    { "required", new JArray { "objectId" } }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing objectId and an explicit JSON null are both rejected here, before any
            // main-thread work is queued.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_object_info: 'objectId' is required.");
            }
            int id = arguments["objectId"].Value<int>();
            // includeChildren defaults to false when it is absent or null; short-circuiting means
            // Value<bool> only runs on a present, non-null token.
            bool includeChildren = arguments["includeChildren"] != null
                && arguments["includeChildren"].Type != JTokenType.Null
                && arguments["includeChildren"].Value<bool>();

            // Studio's object dictionary and tree are read only inside this delegate, which runs
            // on the main thread; 5000 is passed as the second argument, where the screenshot tool
            // passes 20000 for its heavier capture.
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(id, includeChildren);
            }, 5000);

            // The detail JSON is serialised compactly into one string, so clients receive the dump
            // as content[0].text rather than as structured JSON.
            JObject contentBlock = new JObject();
            contentBlock.Add("type", "text");
            contentBlock.Add("text", payload.ToString(Formatting.None));

            JArray content = new JArray();
            content.Add(contentBlock);

            JObject result = new JObject();
            result.Add("content", content);
            return result;
        }

        private static JObject Apply(int id, bool includeChildren)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            // A null Singleton instance or a null dictionary is treated as Studio not being
            // active.
            if (studio == null || studio.dicInfo == null)
            {
                throw new Exception("Studio is not active.");
            }

            // dicInfo is keyed by TreeNodeObject, not by dicKey, so finding an id takes a linear
            // scan of its values; FirstOrDefault returns the first match, and entries with a null
            // info or objectInfo are skipped.
            ObjectCtrlInfo oci = studio.dicInfo.Values.FirstOrDefault(info => info != null && info.objectInfo != null && info.objectInfo.dicKey == id);
            if (oci == null)
            {
                throw new Exception("studio_object_info: object with id " + id + " not found.");
            }

            return BuildDetail(studio, oci, includeChildren);
        }

        private static JObject BuildDetail(global::Studio.Studio studio, ObjectCtrlInfo oci, bool includeChildren)
        {
            JObject detail = new JObject();
            detail.Add("id", oci.objectInfo.dicKey);
            detail.Add("name", GetObjectName(oci));
            detail.Add("objectType", GetObjectType(oci));
            detail.Add("visible", IsVisible(oci));

            // The transform block reports changeAmount values as [x, y, z] arrays for position,
            // rotation and scale.
            ChangeAmount change = oci.objectInfo.changeAmount;
            JObject transform = new JObject();
            transform.Add("pos", new JArray(change.pos.x, change.pos.y, change.pos.z));
            transform.Add("rot", new JArray(change.rot.x, change.rot.y, change.rot.z));
            transform.Add("scale", new JArray(change.scale.x, change.scale.y, change.scale.z));
            detail.Add("transform", transform);

            // parentId is always present in the output; it is JSON null for root objects and when
            // no ancestor maps to an object.
            int? parentId = GetParentId(studio, oci);
            if (parentId.HasValue)
            {
                detail.Add("parentId", parentId.Value);
            }
            else
            {
                // The JToken cast picks the Add overload that stores an explicit null value, so
                // the key still appears.
                detail.Add("parentId", (JToken)null);
            }

            // Each type block is tested separately with an as-cast, so an object gets a block for
            // every type it matches; Folder and Route objects get no type block at all.
            OCIItem ociItem = oci as OCIItem;
            if (ociItem != null)
            {
                JObject item = new JObject();
                item.Add("group", ociItem.itemInfo.group);
                item.Add("category", ociItem.itemInfo.category);
                item.Add("itemId", ociItem.itemInfo.no);
                item.Add("itemName", GetItemName(ociItem));
                detail.Add("itemDetail", item);
            }

            OCILight light = oci as OCILight;
            if (light != null)
            {
                JObject ld = new JObject();
                ld.Add("lightType", light.lightType.ToString());
                Color c = light.lightInfo.color;
                ld.Add("color", new JArray(c.r, c.g, c.b));
                ld.Add("intensity", light.lightInfo.intensity);
                ld.Add("range", light.lightInfo.range);
                // spotAngle is only read for spot lights; other light types emit null, so the key
                // is always present.
                if (light.lightType == LightType.Spot)
                {
                    ld.Add("spotAngle", light.lightInfo.spotAngle);
                }
                else
                {
                    ld.Add("spotAngle", (JToken)null);
                }
                ld.Add("enabled", light.lightInfo.enable);
                detail.Add("lightDetail", ld);
            }

            OCICamera camera = oci as OCICamera;
            if (camera != null)
            {
                JObject cd = new JObject();
                // Camera fields are read inside a try; if a read throws, the block keeps only the
                // keys added before the failure, possibly none, and is still attached.
                try
                {
                    OICameraInfo ci = camera.cameraInfo;
                    cd.Add("name", ci != null ? ci.name : null);
                    // The JToken casts give both branches of the conditional the same type, so a
                    // null cameraInfo yields JSON null values.
                    cd.Add("active", ci != null ? (JToken)ci.active : JValue.CreateNull());
                    cd.Add("kind", ci != null ? (JToken)ci.kind : JValue.CreateNull());
                }
                catch { }
                detail.Add("cameraDetail", cd);
            }

            OCIChar chara = oci as OCIChar;
            if (chara != null)
            {
                JObject cd = new JObject();
                // Each character field has its own try and default, so one failing read does not
                // lose the others: name falls back to "Unknown", sex to 1, and file path to an
                // empty string.
                string name = "Unknown";
                try
                {
                    if (chara.charInfo != null && chara.charInfo.fileParam != null)
                    {
                        name = chara.charInfo.fileParam.fullname ?? "Unknown";
                    }
                }
                catch { }
                cd.Add("name", name);

                int sex = 1;
                try { sex = chara.oiCharInfo != null ? chara.oiCharInfo.sex : 1; } catch { }
                // sex 0 maps to "male"; every other value, including the default 1, maps to
                // "female".
                cd.Add("sex", sex == 0 ? "male" : "female");

                string charFilePath = "";
                try
                {
                    if (chara.oiCharInfo != null && chara.oiCharInfo.charFile != null)
                    {
                        charFilePath = chara.oiCharInfo.charFile.charaFileName ?? "";
                    }
                }
                catch { }
                cd.Add("charFilePath", charFilePath);

                detail.Add("characterDetail", cd);
            }

            // Each child TreeNodeObject is looked up in dicInfo; a child with no entry is skipped
            // rather than walked through, so its own descendants are not reported either.
            if (includeChildren && oci.treeNodeObject != null && oci.treeNodeObject.child != null)
            {
                JArray children = new JArray();
                foreach (TreeNodeObject child in oci.treeNodeObject.child)
                {
                    if (child == null)
                    {
                        continue;
                    }

                    ObjectCtrlInfo childInfo;
                    if (studio.dicInfo.TryGetValue(child, out childInfo) && childInfo != null)
                    {
                        // The recursion passes true so the whole subtree is dumped; depth is
                        // limited only by the tree itself.
                        children.Add(BuildDetail(studio, childInfo, true));
                    }
                }

                // When no child resolves, the children key is left out instead of being emitted as
                // an empty array.
                if (children.Count > 0)
                {
                    detail.Add("children", children);
                }
            }

            return detail;
        }

        /// <summary>
        /// Uses the tree node's label first and falls back to a type-based name only when that
        /// label is null or empty; for example, a light with an empty textName returns "Light".
        /// </summary>
        internal static string GetObjectName(ObjectCtrlInfo oci)
        {
            if (oci.treeNodeObject != null && !string.IsNullOrEmpty(oci.treeNodeObject.textName))
                return oci.treeNodeObject.textName;
            try
            {
                OCIChar chara = oci as OCIChar;
                if (chara != null)
                {
                    string fullname = (chara.charInfo != null && chara.charInfo.fileParam != null)
                        ? chara.charInfo.fileParam.fullname
                        : null;
                    return fullname ?? "Character";
                }

                OCIItem item = oci as OCIItem;
                if (item != null)
                {
                    return GetItemName(item);
                }

                if (oci is OCILight) return "Light";
                if (oci is OCICamera) return "Camera";

                OCIFolder folder = oci as OCIFolder;
                if (folder != null)
                {
                    return folder.name ?? "Folder";
                }

                if (oci is OCIRoute) return "Route";
            }
            catch { }

            // Reached when no listed type matched or a read above threw; an empty textName is
            // returned as is here, because ?? only replaces null.
            if (oci.treeNodeObject != null)
            {
                return oci.treeNodeObject.textName ?? "Unknown";
            }
            return "Unknown";
        }

        /// <summary>
        /// The checks run in order and the first match wins; any type not listed gives "Unknown".
        /// </summary>
        internal static string GetObjectType(ObjectCtrlInfo oci)
        {
            if (oci is OCIChar) return "Character";
            if (oci is OCIItem) return "Item";
            if (oci is OCILight) return "Light";
            if (oci is OCICamera) return "Camera";
            if (oci is OCIFolder) return "Folder";
            if (oci is OCIRoute) return "Route";
            return "Unknown";
        }

        /// <summary>
        /// Looks up the display name in the three-level dicItemLoadInfo table, keyed group then
        /// category then no, checking each level with ContainsKey before indexing; it then falls
        /// back to the tree label, then to "Item_" plus the number, so no 42 gives "Item_42".
        /// </summary>
        private static string GetItemName(OCIItem ociItem)
        {
            try
            {
                int group = ociItem.itemInfo.group;
                int category = ociItem.itemInfo.category;
                int no = ociItem.itemInfo.no;

                global::Studio.Info info = Singleton<global::Studio.Info>.Instance;
                if (info != null && info.dicItemLoadInfo != null && info.dicItemLoadInfo.ContainsKey(group)
                    && info.dicItemLoadInfo[group].ContainsKey(category)
                    && info.dicItemLoadInfo[group][category].ContainsKey(no))
                {
                    global::Studio.Info.LoadCommonInfo loadedInfo = info.dicItemLoadInfo[group][category][no];
                    // ?? binds more loosely than +, so a null loaded name yields "Item_" followed
                    // by the number.
                    return loadedInfo.name ?? "Item_" + no;
                }

                if (ociItem.treeNodeObject != null)
                {
                    return ociItem.treeNodeObject.textName ?? "Item_" + no;
                }
                return "Item_" + no;
            }
            catch
            {
                return "Item_" + ociItem.itemInfo.no;
            }
        }

        /// <summary>
        /// Objects with no tree node, and objects whose read throws, are reported as visible.
        /// </summary>
        internal static bool IsVisible(ObjectCtrlInfo oci)
        {
            try
            {
                return oci.treeNodeObject != null ? oci.treeNodeObject.visible : true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// TreeNodeObject.parent is itself a TreeNodeObject.
        /// Walk up (at most 30 levels) until we find a node whose dicInfo entry
        /// has an objectInfo, and return its dicKey.
        /// </summary>
        internal static int? GetParentId(global::Studio.Studio studio, ObjectCtrlInfo oci)
        {
            try
            {
                TreeNodeObject tnode = oci.treeNodeObject;
                if (tnode == null)
                {
                    return null;
                }

                // Starts at the immediate parent and passes over tree nodes that have no object
                // entry, so an object under a non-object node reports its nearest object ancestor.
                TreeNodeObject parentNode = tnode.parent;
                int safety = 0;
                // safety++ < 30 compares before incrementing, which allows at most 30 lookups; a
                // parent cycle also ends here and returns null.
                while (parentNode != null && safety++ < 30)
                {
                    ObjectCtrlInfo parentInfo;
                    if (studio.dicInfo.TryGetValue(parentNode, out parentInfo) && parentInfo != null
                        && parentInfo.objectInfo != null)
                    {
                        return parentInfo.objectInfo.dicKey;
                    }
                    parentNode = parentNode.parent;
                }
            }
            catch { }
            return null;
        }
    }
}
