// Stand-in for UnityEngine.UI widgets (Dropdown, Toggle, Slider) as passive MonoBehaviours holding their values.

namespace UnityEngine.UI
{
    public partial class Dropdown : MonoBehaviour
    {
        int m_Value;
        /// <summary>
        /// Stores any value without clamping or firing onValueChanged, unlike Unity.
        /// </summary>
        public int value { get { return m_Value; } set { m_Value = value; } }
    }

    public partial class Toggle : MonoBehaviour
    {
        bool m_IsOn;
        /// <summary>
        /// Stores without firing onValueChanged, unlike Unity.
        /// </summary>
        public bool isOn { get { return m_IsOn; } set { m_IsOn = value; } }
    }

    public partial class Slider : MonoBehaviour
    {
        float m_Min, m_Max = 1f, m_Value;
        public float minValue { get { return m_Min; } set { m_Min = value; Set(m_Value); } }
        public float maxValue { get { return m_Max; } set { m_Max = value; Set(m_Value); } }
        public float value { get { return m_Value; } set { Set(value); } }
        void Set(float v) { m_Value = Mathf.Clamp(v, Mathf.Min(m_Min, m_Max), Mathf.Max(m_Min, m_Max)); }
    }
}
