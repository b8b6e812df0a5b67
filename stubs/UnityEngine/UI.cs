// Stand-in for UnityEngine.UI widgets (Dropdown, Toggle, Slider, Button) as passive MonoBehaviours holding their values.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() { return isActiveAndEnabled; }
    }
}

namespace UnityEngine.UI
{
    public partial class Selectable : EventSystems.UIBehaviour
    {
        bool m_Interactable = true;
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public bool IsInteractable() { return m_Interactable; }
    }

    public partial class Button : Selectable
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }
    }

    public partial class Dropdown : Selectable
    {
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }
        public partial class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        List<OptionData> m_Options = new List<OptionData>();
        DropdownEvent m_OnValueChanged = new DropdownEvent();
        int m_Value;
        public List<OptionData> options { get { return m_Options; } set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public int value
        {
            get { return m_Value; }
            set
            {
                int v = m_Options.Count == 0 ? value : Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (v == m_Value) return;
                m_Value = v; m_OnValueChanged.Invoke(v);
            }
        }
        public void RefreshShownValue() { if (m_Options.Count > 0 && m_Value >= m_Options.Count) m_Value = m_Options.Count - 1; }
        public void AddOptions(List<string> opts) { foreach (var o in opts) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<OptionData> opts) { m_Options.AddRange(opts); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
    }

    public partial class Toggle : Selectable
    {
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }
        ToggleEvent m_OnValueChanged = new ToggleEvent();
        bool m_IsOn;
        public ToggleEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public bool isOn { get { return m_IsOn; } set { if (m_IsOn == value) return; m_IsOn = value; m_OnValueChanged.Invoke(value); } }
    }

    public partial class Slider : Selectable
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }
        SliderEvent m_OnValueChanged = new SliderEvent();
        float m_Min, m_Max = 1f, m_Value;
        bool m_Whole;
        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public float minValue { get { return m_Min; } set { m_Min = value; Set(m_Value, false); } }
        public float maxValue { get { return m_Max; } set { m_Max = value; Set(m_Value, false); } }
        public bool wholeNumbers { get { return m_Whole; } set { m_Whole = value; Set(m_Value, false); } }
        public float value { get { return m_Value; } set { Set(value, true); } }
        public float normalizedValue { get { return Mathf.Approximately(m_Min, m_Max) ? 0f : Mathf.InverseLerp(m_Min, m_Max, m_Value); } set { value = Mathf.Lerp(m_Min, m_Max, value); this.value = value; } }
        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, Mathf.Min(m_Min, m_Max), Mathf.Max(m_Min, m_Max));
            if (m_Whole) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) m_OnValueChanged.Invoke(v);
        }
    }
}
