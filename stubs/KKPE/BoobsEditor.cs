// Stand-in for KKPE's HSPE.AMModules.BoobsEditor: left/right breast physics settings, kept on their DynamicBones.
using System;
using UnityEngine;

namespace HSPE.AMModules
{
    public partial class BoobsEditor
    {
        /// <summary>One side's physics: the side's DynamicBone, when the character has one.</summary>
        public partial class BoobInfo
        {
            public DynamicBone dynamicBone;
        }

        public readonly PoseController _parent;
        public readonly BoobInfo _leftBoob = new BoobInfo();
        public readonly BoobInfo _rightBoob = new BoobInfo();

        public BoobsEditor(PoseController parent)
        {
            _parent = parent;
            Refresh(true);
        }

        public void SetEnabled(BoobInfo info, bool enabled)
        {
            if (info.dynamicBone != null) info.dynamicBone.enabled = enabled;
        }

        public void SetGravity(BoobInfo info, Vector3 gravity)
        {
            if (info.dynamicBone != null) info.dynamicBone.m_Gravity = gravity;
        }

        public void SetForce(BoobInfo info, Vector3 force)
        {
            if (info.dynamicBone != null) info.dynamicBone.m_Force = force;
        }

        /// <summary>Finds each side's breast DynamicBone (root bone named "*bust*" ending "_L" / "_R").</summary>
        internal void Refresh(bool force)
        {
            if (!force && !Destroyed(_leftBoob.dynamicBone) && !Destroyed(_rightBoob.dynamicBone)) return;
            _leftBoob.dynamicBone = Find("_L");
            _rightBoob.dynamicBone = Find("_R");
        }

        private static bool Destroyed(DynamicBone db) { return (object)db != null && db == null; }

        private DynamicBone Find(string suffix)
        {
            foreach (var db in _parent.GetComponentsInChildren<DynamicBone>(true))
            {
                var root = db != null ? db.m_Root : null;
                if (root == null) continue;
                string n = root.name;
                if (n.IndexOf("bust", StringComparison.OrdinalIgnoreCase) >= 0 && n.EndsWith(suffix, StringComparison.Ordinal)) return db;
            }
            return null;
        }
    }
}
