// Stand-in for UnityEngine animation: Animator (one state per layer advancing with time), AnimatorStateInfo, AnimationCurve, Keyframe, WrapMode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { ClampForever = 8 }

    public partial struct Keyframe
    {
        float m_Time, m_Value, m_InTangent, m_OutTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; }
        public float time { get { return m_Time; } }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { preWrapMode = WrapMode.ClampForever; postWrapMode = WrapMode.ClampForever; }
        public AnimationCurve(params Keyframe[] keys) : this() { if (keys != null) foreach (var k in keys) AddKey(k); }
        public Keyframe[] keys { get { return m_Keys.ToArray(); } }
        public int length { get { return m_Keys.Count; } }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float t = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time) return -1;
                if (m_Keys[i].time > key.time) { m_Keys.Insert(i, key); return i; }
            }
            m_Keys.Add(key); return m_Keys.Count - 1;
        }
    }

    public partial struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal float m_NormalizedTime;
        public int fullPathHash { get { return m_FullPath; } }
        public float normalizedTime { get { return m_NormalizedTime; } }
    }

    public partial class Animator : Behaviour
    {
        sealed class Layer { public int Hash; public float Time; }
        readonly List<Layer> m_Layers = new List<Layer> { new Layer() };
        float m_Speed = 1f;
        public float speed { get { return m_Speed; } set { m_Speed = value; } }
        protected Animator() { }
        Layer L(int layer) { while (m_Layers.Count <= layer) m_Layers.Add(new Layer()); return m_Layers[layer < 0 ? 0 : layer]; }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var l = L(layer);
            if (l.Hash != stateNameHash) { l.Hash = stateNameHash; l.Time = 0f; }
            if (!float.IsNegativeInfinity(normalizedTime)) l.Time = normalizedTime;
        }
        public void Update(float deltaTime)
        {
            foreach (var l in m_Layers) l.Time += deltaTime * m_Speed;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = L(layerIndex);
            // normalizedTime here is seconds of play scaled by speed, not time divided by the
            // state's length as in Unity, so it passes 1 after one second whatever the clip;
            // fullPathHash is just the hash given to Play, where Unity reports the full path hash
            // even when Play got a short name hash.
            return new AnimatorStateInfo { m_FullPath = l.Hash, m_NormalizedTime = l.Time };
        }
    }
}
