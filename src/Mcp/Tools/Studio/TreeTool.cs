/*
 * Builds a JSON tree of the Studio workspace for the tree tool. Execute runs Build through
 * KKMCPPlugin.RunOnMainThreadSync and wraps the compact JSON in a single text content block. Build
 * takes as roots the dicInfo entries that StudioObjectInfoTool.GetParentId gives no parent, sorts
 * them by dicKey, and turns each into a node with BuildNode. AddChildren walks the tree nodes
 * below each object: it emits Studio objects as child nodes and descends through other nodes. A
 * count passed by reference through the recursion totals every emitted node.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// List the Studio workspace hierarchy so clients can find object ids (dicKey) for
    /// add_item / move_object / delete_object / studio_object_info and the other tools.
    /// Naming, typing and parent lookup are shared with <see cref="StudioObjectInfoTool"/>.
    /// Studio mode only.
    /// </summary>
    internal class TreeTool : ITool
    {
        public string Name { get { return "tree"; } }

        public string Description
        {
            get
            {
                return "List the Studio workspace tree: every object with its id (dicKey, the objectId other tools take), name, objectType (Character/Item/Light/Camera/Folder/Route), visible, and its children (objects attached to it, e.g. items parented to a folder or character). Root objects are listed in id order. Use studio_object_info for one object's full detail. Studio mode only.";
            }
        }

        /// <summary>
        /// No arguments are accepted; the properties object is empty.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject() }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            JObject payload = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Build();
            }, 5000);

            JObject contentBlock = new JObject();
            contentBlock.Add("type", "text");
            // Formatting.None puts the whole payload on one compact line inside the text field.
            contentBlock.Add("text", payload.ToString(Formatting.None));

            JArray content = new JArray();
            content.Add(contentBlock);

            JObject result = new JObject();
            result.Add("content", content);
            return result;
        }

        private static JObject Build()
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            // A null dicInfo is treated the same as no Studio instance.
            if (studio == null || studio.dicInfo == null)
            {
                throw new Exception("Studio is not active.");
            }

            // Roots: objects with no ancestor that is itself a Studio object (the same walk-up
            // studio_object_info uses for parentId, so the two always agree).
            List<ObjectCtrlInfo> roots = new List<ObjectCtrlInfo>();
            // Entries with a null objectInfo are never emitted as roots. Below a parent,
            // AddChildren looks through them as it does through plain nodes.
            foreach (ObjectCtrlInfo oci in studio.dicInfo.Values)
            {
                if (oci == null || oci.objectInfo == null)
                {
                    continue;
                }
                if (!StudioObjectInfoTool.GetParentId(studio, oci).HasValue)
                {
                    roots.Add(oci);
                }
            }
            // Only roots are sorted by dicKey; children keep the order of their tree nodes.
            roots.Sort(delegate (ObjectCtrlInfo a, ObjectCtrlInfo b)
            {
                return a.objectInfo.dicKey.CompareTo(b.objectInfo.dicKey);
            });

            JArray nodes = new JArray();
            int count = 0;
            foreach (ObjectCtrlInfo root in roots)
            {
                // Because count is shared by reference, the payload's count covers nodes at every
                // depth, not just the roots.
                nodes.Add(BuildNode(studio, root, ref count));
            }

            JObject payload = new JObject();
            payload.Add("count", count);
            payload.Add("nodes", nodes);
            return payload;
        }

        private static JObject BuildNode(global::Studio.Studio studio, ObjectCtrlInfo oci, ref int count)
        {
            count++;
            JObject node = new JObject();
            node.Add("id", oci.objectInfo.dicKey);
            node.Add("name", StudioObjectInfoTool.GetObjectName(oci));
            node.Add("objectType", StudioObjectInfoTool.GetObjectType(oci));
            node.Add("visible", StudioObjectInfoTool.IsVisible(oci));

            JArray children = new JArray();
            // An object without a tree node is listed with an empty children array.
            if (oci.treeNodeObject != null)
            {
                AddChildren(studio, oci.treeNodeObject, children, ref count, 0);
            }
            node.Add("children", children);
            return node;
        }

        /// <summary>
        /// Child tree nodes that are Studio objects become child entries; nodes that are not
        /// (e.g. a character's accessory attach points) are looked through, so objects attached
        /// below them still appear under their owner.
        /// </summary>
        private static void AddChildren(global::Studio.Studio studio, TreeNodeObject tnode, JArray children, ref int count, int depth)
        {
            // depth grows only while looking through non-object nodes and restarts at 0 under each
            // emitted object. Objects hidden below more than 31 levels of plain nodes are
            // therefore left out.
            if (tnode.child == null || depth > 30)
            {
                return;
            }
            foreach (TreeNodeObject child in tnode.child)
            {
                if (child == null)
                {
                    continue;
                }

                ObjectCtrlInfo childInfo;
                // The lookup is keyed by the TreeNodeObject itself, so a node counts as an object
                // only if dicInfo holds an entry for it with objectInfo set.
                if (studio.dicInfo.TryGetValue(child, out childInfo) && childInfo != null && childInfo.objectInfo != null)
                {
                    children.Add(BuildNode(studio, childInfo, ref count));
                }
                else
                {
                    AddChildren(studio, child, children, ref count, depth + 1);
                }
            }
        }
    }
}
