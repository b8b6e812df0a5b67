// Stand-in for the game's Manager.Character: owns the part catalog and creates the stand-in characters.
using System.Collections.Generic;
using UnityEngine;

namespace Manager
{
    public partial class Character : Singleton<Character>
    {
        public ChaListControl chaListCtrl;
        public Dictionary<int, ChaControl> dictEntryChara = new Dictionary<int, ChaControl>();
        private int _nextId;

        protected override void Awake()
        {
            base.Awake();
            if (chaListCtrl == null) chaListCtrl = new ChaListControl();
        }

        /// <summary>Builds a whole stand-in character under parent; chaFile null means a new default file of that sex.</summary>
        public ChaControl CreateChara(byte sex, GameObject parent, int id, ChaFileControl chaFile)
        {
            if (id < 0 || dictEntryChara.ContainsKey(id)) id = _nextId;
            _nextId = Mathf.Max(_nextId, id) + 1;
            var go = new GameObject((sex == 0 ? "chaM_" : "chaF_") + id.ToString("000"));
            if (parent != null) go.transform.SetParent(parent.transform, false);
            var cc = go.AddComponent<ChaControl>();
            cc.Initialize(sex, id, chaFile ?? ChaFileControl.NewDefault(sex), chaListCtrl);
            dictEntryChara[id] = cc;
            return cc;
        }

        public bool DeleteChara(ChaControl cc)
        {
            if (cc == null) return false;
            bool removed = dictEntryChara.Remove(cc.chaID);
            Object.Destroy(cc.gameObject);
            return removed;
        }
    }
}
