// Stand-in for KKABMX's KKABMX.Core.BoneController: a character's bone modifiers, applied to its bones every LateUpdate.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KKABMX.Core
{
    public partial class BoneController : MonoBehaviour
    {
        private readonly List<BoneModifier> _modifiers = new List<BoneModifier>();
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private int _bonesFrame = -1;

        public List<BoneModifier> Modifiers { get { return _modifiers; } }

        public BoneModifier GetModifier(string boneName)
        {
            foreach (var m in _modifiers)
                if (string.Equals(m.BoneName, boneName, StringComparison.Ordinal)) return m;
            return null;
        }

        public void AddModifier(BoneModifier modifier)
        {
            _modifiers.Add(modifier);
        }

        /// <summary>Takes the bones back to their baselines and re-reads the baselines on the next LateUpdate.</summary>
        public void NeedsBaselineUpdate()
        {
            foreach (var m in _modifiers)
            {
                if (m._hasBaseline && m._bone != null && m.BoneStillAsApplied()) m.RestoreBaseline();
                m._hasBaseline = false;
            }
        }

        /// <summary>Applies every modifier to its bone: scale, length and position on top of the baseline, then rotation.</summary>
        public void LateUpdate()
        {
            foreach (var m in _modifiers)
            {
                var bone = FindBone(m.BoneName);
                if (bone == null) { m._bone = null; m._hasBaseline = false; continue; }
                if (bone != m._bone) { m._bone = bone; m._hasBaseline = false; }
                // A bone moved by something else since the last apply gets that as its new baseline.
                if (!m._hasBaseline || !m.BoneStillAsApplied()) m.CaptureBaseline();
                m.Apply();
            }
        }

        private Transform FindBone(string name)
        {
            Transform t;
            if (string.IsNullOrEmpty(name)) return null;
            if (_bones.TryGetValue(name, out t) && t != null) return t;
            if (_bonesFrame == Time.frameCount) return null; // re-list the hierarchy at most once a frame
            _bonesFrame = Time.frameCount;
            _bones.Clear();
            foreach (var c in GetComponentsInChildren<Transform>(true))
                if (c != null && !_bones.ContainsKey(c.name)) _bones.Add(c.name, c);
            return _bones.TryGetValue(name, out t) ? t : null;
        }
    }
}
