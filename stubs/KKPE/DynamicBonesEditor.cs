// Stand-in for KKPE's HSPE.AMModules.DynamicBonesEditor: the character's DynamicBone components and their physics settings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HSPE.AMModules
{
    public partial class DynamicBonesEditor
    {
        public readonly PoseController _parent;
        public readonly List<DynamicBone> _dynamicBones = new List<DynamicBone>();

        public DynamicBonesEditor(PoseController parent)
        {
            _parent = parent;
            Refresh(true);
        }

        /// <summary>The name a DynamicBone is known by: its root bone's name (its own object's when it has no root).</summary>
        public string CalculateRoot(DynamicBone dynamicBone)
        {
            if (dynamicBone == null) return null;
            return dynamicBone.m_Root != null ? dynamicBone.m_Root.name : dynamicBone.name;
        }

        /// <summary>The first tracked DynamicBone whose root is <paramref name="root"/>, or null.</summary>
        public DynamicBone SearchDynamicBone(string root, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(root)) return null;
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var db in _dynamicBones)
                if (db != null && string.Equals(CalculateRoot(db), root, cmp)) return db;
            return null;
        }

        public void SetDynamicBoneEnabled(DynamicBone db, bool enabled) { db.enabled = enabled; }
        public void SetDynamicBoneGravity(DynamicBone db, Vector3 gravity) { db.m_Gravity = gravity; }
        public void SetDynamicBoneForce(DynamicBone db, Vector3 force) { db.m_Force = force; }
        public void SetDynamicBoneWeight(DynamicBone db, float weight) { db.m_Weight = weight; }

        // The bool applies the value to every tracked DynamicBone instead of only this one.
        public void SetDynamicBoneDamping(DynamicBone db, float value, bool applyToAll) { ForEach(db, applyToAll, d => d.m_Damping = value); }
        public void SetDynamicBoneElasticity(DynamicBone db, float value, bool applyToAll) { ForEach(db, applyToAll, d => d.m_Elasticity = value); }
        public void SetDynamicBoneStiffness(DynamicBone db, float value, bool applyToAll) { ForEach(db, applyToAll, d => d.m_Stiffness = value); }
        public void SetDynamicBoneInertia(DynamicBone db, float value, bool applyToAll) { ForEach(db, applyToAll, d => d.m_Inert = value); }
        public void SetDynamicBoneRadius(DynamicBone db, float value, bool applyToAll) { ForEach(db, applyToAll, d => d.m_Radius = value); }

        private void ForEach(DynamicBone db, bool all, Action<DynamicBone> set)
        {
            if (!all) { set(db); return; }
            foreach (var d in _dynamicBones) if (d != null) set(d);
        }

        /// <summary>Re-lists the character's DynamicBones (always when forced, else when one was destroyed).</summary>
        internal void Refresh(bool force)
        {
            if (!force)
            {
                foreach (var db in _dynamicBones) if (db == null) { force = true; break; }
                if (!force) return;
            }
            _dynamicBones.Clear();
            foreach (var db in _parent.GetComponentsInChildren<DynamicBone>(true))
                if (db != null) _dynamicBones.Add(db);
        }
    }
}
