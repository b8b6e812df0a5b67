// Stand-in for UnityEngine animation: Animator (one state per layer advancing with time), AnimatorStateInfo, AnimationCurve, Keyframe, WrapMode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public partial struct Keyframe
    {
        float m_Time, m_Value, m_InTangent, m_OutTangent;
        int m_TangentMode;
        public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; m_TangentMode = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; m_TangentMode = 0; }
        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }
        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
        public int tangentMode { get { return m_TangentMode; } set { m_TangentMode = value; } }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { preWrapMode = WrapMode.ClampForever; postWrapMode = WrapMode.ClampForever; }
        public AnimationCurve(params Keyframe[] keys) : this() { if (keys != null) foreach (var k in keys) AddKey(k); }
        public Keyframe[] keys { get { return m_Keys.ToArray(); } set { m_Keys.Clear(); if (value != null) foreach (var k in value) AddKey(k); } }
        public Keyframe this[int index] { get { return m_Keys[index]; } }
        public int length { get { return m_Keys.Count; } }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float t = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) { return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f)); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) { return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f)); }

        public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time) return -1;
                if (m_Keys[i].time > key.time) { m_Keys.Insert(i, key); return i; }
            }
            m_Keys.Add(key); return m_Keys.Count - 1;
        }
        public int MoveKey(int index, Keyframe key) { m_Keys.RemoveAt(index); int i = AddKey(key); return i < 0 ? index : i; }
        public void RemoveKey(int index) { m_Keys.RemoveAt(index); }
        public void SmoothTangents(int index, float weight) { }

        float Wrap(float t, WrapMode mode, float start, float end)
        {
            float len = end - start; if (len <= 0f) return start;
            if (mode == WrapMode.Loop) return start + Mathf.Repeat(t - start, len);
            if (mode == WrapMode.PingPong) return start + Mathf.PingPong(t - start, len);
            return Mathf.Clamp(t, start, end);
        }
        public float Evaluate(float time)
        {
            int n = m_Keys.Count; if (n == 0) return 0f; if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time;
            if (time < start) time = Wrap(time, preWrapMode, start, end);
            else if (time > end) time = Wrap(time, postWrapMode, start, end);
            int i = 0; while (i < n - 2 && m_Keys[i + 1].time < time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time; if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return t < 1f ? a.value : b.value;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    public partial struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Name;
        internal float m_NormalizedTime, m_Length, m_Speed;
        internal bool m_Loop;
        public int fullPathHash { get { return m_FullPath; } }
        public int shortNameHash { get { return m_Name; } }
        public int nameHash { get { return m_FullPath; } }
        public float normalizedTime { get { return m_NormalizedTime; } }
        public float length { get { return m_Length; } }
        public float speed { get { return m_Speed; } }
        public float speedMultiplier { get { return 1f; } }
        public bool loop { get { return m_Loop; } }
        public int tagHash { get { return 0; } }
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_Name; }
        public bool IsTag(string tag) { return false; }
    }

    public partial class RuntimeAnimatorController : Object { }

    public partial class Animator : Behaviour
    {
        sealed class Layer { public int Hash; public float Time; public float Weight = 1f; }
        readonly List<Layer> m_Layers = new List<Layer> { new Layer() };
        readonly Dictionary<int, float> m_StateLengths = new Dictionary<int, float>();
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        float m_Speed = 1f;
        public float speed { get { return m_Speed; } set { m_Speed = value; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool isInitialized { get { return true; } }
        public bool hasBoundPlayables { get { return true; } }
        public int layerCount { get { return m_Layers.Count; } }
        protected Animator() { }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }
        // Stand-in helper: registers a state's clip length (seconds) so normalizedTime advances at the right rate (default 1 s).
        public void SetStateLength(int stateHash, float lengthSeconds) { m_StateLengths[stateHash] = lengthSeconds; }
        public void SetStateLength(string stateName, float lengthSeconds) { SetStateLength(StringToHash(stateName), lengthSeconds); }
        float LengthOf(int hash) { float l; return m_StateLengths.TryGetValue(hash, out l) && l > 0f ? l : 1f; }
        Layer L(int layer) { while (m_Layers.Count <= layer) m_Layers.Add(new Layer()); return m_Layers[layer < 0 ? 0 : layer]; }

        public void Play(string stateName) { Play(StringToHash(stateName), -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(StringToHash(stateName), layer, float.NegativeInfinity); }
        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var l = L(layer);
            if (l.Hash != stateNameHash) { l.Hash = stateNameHash; l.Time = 0f; }
            if (!float.IsNegativeInfinity(normalizedTime)) l.Time = normalizedTime;
        }
        public void CrossFade(string stateName, float duration) { Play(stateName); }
        public void CrossFade(int stateNameHash, float duration, int layer, float normalizedTime) { Play(stateNameHash, layer, normalizedTime); }
        public void CrossFadeInFixedTime(string stateName, float duration) { Play(stateName); }
        public void Update(float deltaTime)
        {
            foreach (var l in m_Layers) l.Time += deltaTime * m_Speed / LengthOf(l.Hash);
        }
        public void Rebind() { foreach (var l in m_Layers) l.Time = 0f; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = L(layerIndex);
            return new AnimatorStateInfo { m_FullPath = l.Hash, m_Name = l.Hash, m_NormalizedTime = l.Time, m_Length = LengthOf(l.Hash), m_Speed = m_Speed, m_Loop = true };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }
        public bool IsInTransition(int layerIndex) { return false; }
        public float GetLayerWeight(int layerIndex) { return L(layerIndex).Weight; }
        public void SetLayerWeight(int layerIndex, float weight) { L(layerIndex).Weight = weight; }
        public string GetLayerName(int layerIndex) { return "Layer " + layerIndex; }

        public void SetFloat(string name, float value) { m_Floats[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) { m_Floats[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { float v; return m_Floats.TryGetValue(id, out v) ? v : 0f; }
        public void SetInteger(string name, int value) { m_Ints[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { m_Ints[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { int v; return m_Ints.TryGetValue(id, out v) ? v : 0; }
        public void SetBool(string name, bool value) { m_Bools[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { m_Bools[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { bool v; return m_Bools.TryGetValue(id, out v) && v; }
        public void SetTrigger(string name) { SetBool(name, true); }
        public void ResetTrigger(string name) { SetBool(name, false); }
    }
}
