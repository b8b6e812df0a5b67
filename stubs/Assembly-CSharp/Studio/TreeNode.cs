// Stand-in for Studio's workspace tree (TreeNodeCtrl, TreeNodeObject): nodes with parent/children, names, visibility, selection.
using System.Collections.Generic;
using UnityEngine;

namespace Studio
{
    public partial class TreeNodeObject
    {
        private TreeNodeObject m_Parent;
        private readonly List<TreeNodeObject> m_Child = new List<TreeNodeObject>();
        private bool m_Visible = true;
        public string m_TextName = "";
        public bool enableAddChild = true;
        public bool enableChangeParent = true;
        /// <summary>Called with the new state when SetVisible changes visibility.</summary>
        public System.Action<bool> onVisible;

        public TreeNodeObject parent { get { return m_Parent; } set { m_Parent = value; } }
        public List<TreeNodeObject> child { get { return m_Child; } }
        public string textName { get { return m_TextName; } set { m_TextName = value ?? ""; } }
        public bool visible { get { return m_Visible; } set { m_Visible = value; } }

        public void SetVisible(bool _visible)
        {
            m_Visible = _visible;
            if (onVisible != null) onVisible(_visible);
        }

        public bool IsDescendantOf(TreeNodeObject node)
        {
            for (TreeNodeObject p = m_Parent; p != null; p = p.m_Parent) if (p == node) return true;
            return false;
        }
    }

    public partial class TreeNodeCtrl : MonoBehaviour
    {
        /// <summary>Root nodes in display order.</summary>
        public List<TreeNodeObject> m_TreeNodeObject = new List<TreeNodeObject>();
        public List<TreeNodeObject> hashSelectNode = new List<TreeNodeObject>();

        public TreeNodeObject selectNode { get { return hashSelectNode.Count > 0 ? hashSelectNode[0] : null; } }
        public TreeNodeObject[] selectNodes { get { return hashSelectNode.ToArray(); } }

        public TreeNodeObject AddNode(string name, TreeNodeObject parent)
        {
            var node = new TreeNodeObject { textName = name };
            Link(node, parent);
            return node;
        }

        /// <summary>Tree-only relink: moves the node under parent (null = root level).</summary>
        public void Link(TreeNodeObject node, TreeNodeObject parent)
        {
            if (node == null) return;
            if (node.parent != null) node.parent.child.Remove(node); else m_TreeNodeObject.Remove(node);
            node.parent = parent;
            if (parent != null) parent.child.Add(node); else m_TreeNodeObject.Add(node);
        }

        public void SelectSingle(TreeNodeObject node, bool deselect = true)
        {
            hashSelectNode.Clear();
            if (node == null) return;
            hashSelectNode.Add(node);
            ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
            if (GuideObjectManager.Instance != null)
                GuideObjectManager.Instance.selectObject = oci != null ? oci.guideObject : null;
        }

        /// <summary>Moves node under parent (null = root), attaching or detaching the objects behind them.</summary>
        public void SetParent(TreeNodeObject node, TreeNodeObject parent)
        {
            if (node == null || node == parent) return;
            if (!node.enableChangeParent) return;
            if (parent != null && (!parent.enableAddChild || parent.IsDescendantOf(node))) return;
            ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
            ObjectCtrlInfo owner = Studio.FindOwner(parent);
            if (oci == null) { Link(node, parent); return; }
            if (owner != null) owner.OnAttach(parent, oci);
            else if (oci.parentInfo != null) oci.OnDetach();
            else Link(node, null);
        }

        /// <summary>Removes the selected nodes from their parents (they go back to the root level).</summary>
        public void RemoveNode()
        {
            foreach (TreeNodeObject node in hashSelectNode.ToArray())
            {
                if (node == null || node.parent == null) continue;
                ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
                if (oci != null && oci.parentInfo != null) oci.OnDetach();
                else Link(node, null);
            }
        }

        /// <summary>Deletes the node, its subtree and the objects behind them.</summary>
        public void DeleteNode(TreeNodeObject node)
        {
            if (node == null) return;
            Studio studio = Studio.Instance;
            ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
            if (studio != null && oci != null) studio.RecordDelete(oci);
            DeleteRecursive(node);
        }

        public void DeleteAllNode()
        {
            foreach (TreeNodeObject node in m_TreeNodeObject.ToArray()) DeleteRecursive(node);
            m_TreeNodeObject.Clear();
            hashSelectNode.Clear();
        }

        internal void DeleteRecursive(TreeNodeObject node)
        {
            foreach (TreeNodeObject c in node.child.ToArray()) DeleteRecursive(c);
            ObjectCtrlInfo oci = Studio.GetCtrlInfo(node);
            if (oci != null) oci.OnDelete();
            hashSelectNode.Remove(node);
            if (node.parent != null) node.parent.child.Remove(node); else m_TreeNodeObject.Remove(node);
            node.parent = null;
        }
    }
}
