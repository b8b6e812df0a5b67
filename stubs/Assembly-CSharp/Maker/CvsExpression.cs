// Stand-in for the Maker's expression panel: pattern lists (filled once the panel has started) and its widgets.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ChaCustom
{
    public partial class CvsExpression : MonoBehaviour
    {
        public List<ListInfoBase> lstEyebrow = new List<ListInfoBase>();
        public List<ListInfoBase> lstEye = new List<ListInfoBase>();
        public List<ListInfoBase> lstMouth = new List<ListInfoBase>();
        public Dropdown ddEyebrowPtn, ddEyesPtn, ddMouthPtn;
        public Toggle tglBlink;
        public Slider sldEyesOpen, sldMouthOpen;

        private void Awake()
        {
            ddEyebrowPtn = Widget<Dropdown>("ddEyebrowPtn");
            ddEyesPtn = Widget<Dropdown>("ddEyesPtn");
            ddMouthPtn = Widget<Dropdown>("ddMouthPtn");
            tglBlink = Widget<Toggle>("tglBlink");
            sldEyesOpen = Widget<Slider>("sldEyesOpen");
            sldMouthOpen = Widget<Slider>("sldMouthOpen");
            sldEyesOpen.minValue = sldMouthOpen.minValue = 0f;
            sldEyesOpen.maxValue = sldMouthOpen.maxValue = 1f;
        }

        private T Widget<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go.AddComponent<T>();
        }

        private void Start()
        {
            var mgr = Manager.Character.Instance;
            ChaListControl list = mgr != null ? mgr.chaListCtrl : null;
            if (list == null) return;
            lstEyebrow = new List<ListInfoBase>(list.lstEyebrowPtn);
            lstEye = new List<ListInfoBase>(list.lstEyesPtn);
            lstMouth = new List<ListInfoBase>(list.lstMouthPtn);
            var cb = CustomBase.Instance;
            if (cb == null || cb.chaCtrl == null) return;
            ChaFileStatus st = cb.chaCtrl.fileStatus;
            ddEyebrowPtn.value = IndexOf(lstEyebrow, st.eyebrowPtn);
            ddEyesPtn.value = IndexOf(lstEye, st.eyesPtn);
            ddMouthPtn.value = IndexOf(lstMouth, st.mouthPtn);
            tglBlink.isOn = !st.eyesBlink;
            sldEyesOpen.value = st.eyesOpenMax;
            sldMouthOpen.value = st.mouthOpenMax;
        }

        private static int IndexOf(List<ListInfoBase> l, int id)
        {
            for (int i = 0; i < l.Count; i++) if (l[i].Id == id) return i;
            return 0;
        }
    }
}
