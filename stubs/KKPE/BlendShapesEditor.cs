// Stand-in for KKPE's HSPE.AMModules.BlendShapesEditor: the character's blend-shape renderers and their weights.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HSPE.AMModules
{
    public partial class BlendShapesEditor
    {
        /// <summary>One skinned mesh with blend shapes; weights are written to the character's renderer.</summary>
        public partial class SkinnedMeshRendererWrapper
        {
            public readonly BlendShapesEditor _editor;
            public SkinnedMeshRenderer _renderer;
            public string path;

            public SkinnedMeshRendererWrapper(BlendShapesEditor editor, SkinnedMeshRenderer renderer, string path)
            {
                _editor = editor;
                _renderer = renderer;
                this.path = path;
            }

            public void SetBlendShapeWeight(string blendShapeName, float weight)
            {
                var mesh = _renderer != null ? _renderer.sharedMesh : null;
                int index = mesh != null ? mesh.GetBlendShapeIndex(blendShapeName) : -1;
                if (index < 0) throw new ArgumentException("No blend shape '" + blendShapeName + "' on " + path + ".");
                SetBlendShapeWeight(index, weight);
            }

            public void SetBlendShapeWeight(int index, float weight)
            {
                var mesh = _renderer != null ? _renderer.sharedMesh : null;
                if (mesh == null || index < 0 || index >= mesh.blendShapeCount)
                    throw new ArgumentOutOfRangeException("index", "No blend shape #" + index + " on " + path + ".");
                _renderer.SetBlendShapeWeight(index, weight);
                _editor._skinnedMeshTarget = this;
                _editor._lastEditedBlendShape = index;
            }
        }

        public readonly PoseController _parent;
        /// <summary>Keyed by the renderer's path under the character root.</summary>
        public readonly Dictionary<string, SkinnedMeshRendererWrapper> _blendRenderers = new Dictionary<string, SkinnedMeshRendererWrapper>();
        public SkinnedMeshRendererWrapper _skinnedMeshTarget;
        public int _lastEditedBlendShape = -1;

        public BlendShapesEditor(PoseController parent)
        {
            _parent = parent;
            RefreshSkinnedMeshRendererList();
        }

        /// <summary>Lists every skinned mesh with blend shapes under the character.</summary>
        public void RefreshSkinnedMeshRendererList()
        {
            var root = _parent.transform;
            var old = new Dictionary<string, SkinnedMeshRendererWrapper>(_blendRenderers);
            _blendRenderers.Clear();
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null || smr.sharedMesh.blendShapeCount <= 0) continue;
                string path = RelativePath(root, smr.transform);
                if (_blendRenderers.ContainsKey(path)) continue;
                SkinnedMeshRendererWrapper w;
                if (!old.TryGetValue(path, out w) || w._renderer != smr) w = new SkinnedMeshRendererWrapper(this, smr, path);
                _blendRenderers.Add(path, w);
            }
            if (_skinnedMeshTarget != null && !_blendRenderers.ContainsValue(_skinnedMeshTarget))
            {
                _skinnedMeshTarget = null;
                _lastEditedBlendShape = -1;
            }
        }

        internal void DropDestroyed()
        {
            foreach (var w in _blendRenderers.Values)
            {
                if (w._renderer == null) { RefreshSkinnedMeshRendererList(); return; }
            }
        }

        private static string RelativePath(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (var cur = t; cur != null && cur != root; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
