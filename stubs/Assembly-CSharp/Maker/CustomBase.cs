// Stand-in for the Character Maker's CustomBase: the edited character and the panels' refresh flags.
using System;
using UnityEngine;

namespace UniRx
{
    /// <summary>Stand-in for UniRx's BoolReactiveProperty: the Maker panels' refresh flag (no panel in the stand-in subscribes to it).</summary>
    public partial class BoolReactiveProperty
    {
        /// <summary>
        /// This stub has an empty body: the flag is neither stored nor sent to subscribers. In
        /// UniRx, SetValueAndForceNotify sets Value and notifies every subscriber even when the
        /// value is unchanged.
        /// </summary>
        public void SetValueAndForceNotify(bool value) { }
    }
}

namespace ChaCustom
{
    public partial class CustomBase : Singleton<CustomBase>
    {
        public ChaControl chaCtrl;
        public bool playSampleVoice;
        public int backEyebrowPtn, backEyesPtn, backMouthPtn;
        public bool backBlink = true, backMouthFix;
        public float backEyesOpen = 1f, backMouthOpen;

        public UniRx.BoolReactiveProperty _updateCvsFaceShapeAll = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsFaceAll = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsEyebrow = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsEye01 = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsEye02 = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsNose = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsMouth = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsMole = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsBodyShapeAll = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsBreast = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsBodyAll = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsUnderhair = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsSunburn = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsHairBack = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsHairFront = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsHairSide = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsHairExtension = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsHairEtc = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosTop = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosBot = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosBra = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosShorts = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosGloves = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosPanst = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosSocks = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosInnerShoes = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty _updateCvsCosOuterShoes = new UniRx.BoolReactiveProperty();
        public UniRx.BoolReactiveProperty[] _updateCvsAccessory = NewAcc();

        private static UniRx.BoolReactiveProperty[] NewAcc()
        {
            var a = new UniRx.BoolReactiveProperty[ChaFileDefine.AccessorySlotCount];
            for (int i = 0; i < a.Length; i++) a[i] = new UniRx.BoolReactiveProperty();
            return a;
        }

        public void SetUpdateCvsAccessory(int slotNo, bool update)
        {
            if (slotNo < 0 || slotNo >= _updateCvsAccessory.Length) throw new ArgumentOutOfRangeException("slotNo");
            _updateCvsAccessory[slotNo].SetValueAndForceNotify(update);
        }
    }
}
