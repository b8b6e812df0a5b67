// Stand-in for Timeline.Timeline (Timeline mod plug-in): holds the interpolables (animated properties) per object with
// their keyframes, plays them back in the frame loop (looping at the duration) and applies the blended values on each
// frame and seek. It has no window; InterfaceVisible is a plain flag.
using System;
using System.Collections.Generic;
using BepInEx;
using Studio;
using UnityEngine;

namespace Timeline
{
    [BepInPlugin(GUID, "Timeline", "1.0.0")]
    public partial class Timeline : BaseUnityPlugin
    {
        public const string GUID = "kkmcp.standin.timeline";

        private static Timeline _self;

        private float _duration = 10f;
        private float _playbackTime;
        private bool _isPlaying;
        private bool _interfaceVisible;
        private float _frameRate = 60f;
        private SortedDictionary<int, Interpolable> _interpolables = new SortedDictionary<int, Interpolable>();
        private List<InterpolableModel> _interpolableModelsList = new List<InterpolableModel>();
        private ObjectCtrlInfo _selectedOCI;
        private GuideObject _selectedGuideObject;
        private Dictionary<Transform, GuideObject> _allGuideObjects = new Dictionary<Transform, GuideObject>();
        private List<Interpolable> _selectedInterpolables = new List<Interpolable>();
        private List<KeyValuePair<float, Interpolable>> _selectedKeyframes = new List<KeyValuePair<float, Interpolable>>();

        private global::Studio.Studio _studio;
        private ObjectCtrlInfo _lastTreeSelection;
        private GuideObject _lastGuideSelection;

        // ---- static API ----

        public static float playbackTime { get { return _self != null ? _self._playbackTime : 0f; } }
        public static float duration { get { return _self != null ? _self._duration : 0f; } }
        public static bool isPlaying { get { return _self != null && _self._isPlaying; } }

        public static bool InterfaceVisible
        {
            get { return _self != null && _self._interfaceVisible; }
            set { if (_self != null) _self._interfaceVisible = value; }
        }

        public static void Play() { if (_self != null) _self._isPlaying = true; }
        public static void Pause() { if (_self != null) _self._isPlaying = false; }

        public static void Stop()
        {
            if (_self == null) return;
            _self._isPlaying = false;
            _self.SeekInternal(0f);
        }

        public static void Seek(float t) { if (_self != null) _self.SeekInternal(t); }
        public static void NextFrame() { if (_self != null) _self.SeekInternal(_self._playbackTime + 1f / _self._frameRate); }
        public static void PreviousFrame() { if (_self != null) _self.SeekInternal(_self._playbackTime - 1f / _self._frameRate); }

        /// <summary>Every registered interpolable in key order; includeGlobal adds the ones bound to no object (camera).</summary>
        public static IEnumerable<Interpolable> GetAllInterpolables(bool includeGlobal)
        {
            List<Interpolable> list = new List<Interpolable>();
            if (_self == null) return list;
            foreach (Interpolable i in _self._interpolables.Values)
                if (includeGlobal || i.oci != null) list.Add(i);
            return list;
        }

        /// <summary>(time, keyframe) of every keyframe of GetAllInterpolables(includeGlobal).</summary>
        public static IEnumerable<KeyValuePair<float, Keyframe>> GetAllKeyframes(bool includeGlobal)
        {
            List<KeyValuePair<float, Keyframe>> list = new List<KeyValuePair<float, Keyframe>>();
            foreach (Interpolable i in GetAllInterpolables(includeGlobal))
                foreach (KeyValuePair<float, Keyframe> kv in i.keyframes) list.Add(kv);
            return list;
        }

        // ---- plug-in life cycle ----

        private void Awake()
        {
            _self = this;
            RegisterBuiltInModels();
            Logger.LogInfo("Timeline stand-in ready, " + _interpolableModelsList.Count + " interpolable models.");
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(_self, this)) _self = null;
        }

        private void Update()
        {
            SyncScene();
            if (_studio == null) return;
            SyncSelection();
            RefreshGuideObjects();
            DropDeletedTargets();
            if (!_isPlaying) return;
            _playbackTime += Time.deltaTime;
            if (_duration <= 0f) _playbackTime = 0f;
            else if (_playbackTime >= _duration) _playbackTime %= _duration;
            ApplyAt(_playbackTime);
        }

        // ---- instance API ----

        public void AddInterpolable(InterpolableModel model)
        {
            if (model == null) return;
            SyncScene();
            SyncSelection();
            ObjectCtrlInfo oci = model.isGlobal ? null : _selectedOCI;
            if (!model.isGlobal && oci == null) return;
            if (model.isCompatibleWithTarget != null && !model.isCompatibleWithTarget(oci)) return;
            object parameter = model.getParameter != null ? model.getParameter(oci) : null;
            if (!model.isGlobal && parameter == null) return;

            foreach (Interpolable existing in _interpolables.Values)
            {
                if (!existing.SameTarget(model, oci, parameter)) continue;
                SelectInterpolable(existing);
                return;
            }
            Interpolable created = new Interpolable(oci, parameter, model);
            int key = 0;
            foreach (int k in _interpolables.Keys) if (k >= key) key = k + 1;
            _interpolables[key] = created;
            SelectInterpolable(created);
        }

        public void RemoveInterpolable(Interpolable interpolable)
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, Interpolable> kv in _interpolables)
                if (ReferenceEquals(kv.Value, interpolable)) keys.Add(kv.Key);
            foreach (int k in keys) _interpolables.Remove(k);
            UpdateInterpolablesView();
            UpdateGrid();
        }

        /// <summary>Keys the current value of every selected interpolable (or, with none selected, of the selected object's) at the playback time.</summary>
        public void AddKeyframe()
        {
            List<Interpolable> targets = new List<Interpolable>();
            foreach (Interpolable i in _selectedInterpolables)
                if (_interpolables.ContainsValue(i)) targets.Add(i);
            if (targets.Count == 0)
                foreach (Interpolable i in _interpolables.Values)
                    if (i.oci != null && i.oci == _selectedOCI) targets.Add(i);
            _selectedKeyframes.Clear();
            foreach (Interpolable i in targets) KeyCurrentValue(i, _playbackTime);
        }

        /// <summary>Keys the interpolable's current value at the given time (replacing a key there, keeping its curve).</summary>
        public void AddKeyframe(Interpolable interpolable, float time)
        {
            if (interpolable == null) return;
            _selectedKeyframes.Clear();
            KeyCurrentValue(interpolable, time);
        }

        public void DeleteSelectedKeyframes()
        {
            foreach (KeyValuePair<float, Interpolable> kv in _selectedKeyframes)
                kv.Value.keyframes.Remove(kv.Key);
            _selectedKeyframes.Clear();
        }

        /// <summary>Takes a new _duration into use: keeps it positive and the playback time inside it.</summary>
        public void UpdateDuration()
        {
            if (_duration < 0f) _duration = 0f;
            if (_playbackTime > _duration) SeekInternal(_duration);
        }

        /// <summary>Refreshes the keyframe view state: drops selected keyframes that no longer exist.</summary>
        public void UpdateGrid()
        {
            _selectedKeyframes.RemoveAll(kv => !_interpolables.ContainsValue(kv.Value) || !kv.Value.keyframes.ContainsKey(kv.Key));
        }

        /// <summary>Refreshes the interpolable list state: drops selected interpolables that are no longer registered.</summary>
        public void UpdateInterpolablesView()
        {
            _selectedInterpolables.RemoveAll(i => !_interpolables.ContainsValue(i));
        }

        // ---- internals ----

        private void KeyCurrentValue(Interpolable interpolable, float time)
        {
            object value = interpolable.GetValue();
            if (value == null) throw new InvalidOperationException("interpolable '" + interpolable.name + "' has no current value (target gone?).");
            Keyframe old;
            AnimationCurve curve = interpolable.keyframes.TryGetValue(time, out old) && old.curve != null ? old.curve : AnimationCurve.Linear(0f, 0f, 1f, 1f);
            interpolable.keyframes[time] = new Keyframe(value, interpolable, curve);
            _selectedKeyframes.Add(new KeyValuePair<float, Interpolable>(time, interpolable));
        }

        private void SelectInterpolable(Interpolable interpolable)
        {
            _selectedInterpolables.Clear();
            _selectedInterpolables.Add(interpolable);
        }

        private void SeekInternal(float t)
        {
            if (t < 0f) t = 0f;
            if (t > _duration) t = _duration;
            _playbackTime = t;
            ApplyAt(t);
        }

        /// <summary>Applies the blended value of every enabled interpolable at time t to its target.</summary>
        private void ApplyAt(float t)
        {
            foreach (Interpolable i in new List<Interpolable>(_interpolables.Values))
            {
                if (!i.enabled) continue;
                object value;
                if (!i.TryEvaluate(t, out value)) continue;
                try { i.SetValue(value); }
                catch (Exception e) { Logger.LogWarning("Timeline: could not apply '" + i.name + "': " + e.Message); }
            }
        }

        /// <summary>A new (or no) Studio scene drops the previous scene's interpolables, as a scene reset does.</summary>
        private void SyncScene()
        {
            global::Studio.Studio s = Singleton<global::Studio.Studio>.Instance;
            if (ReferenceEquals(s, _studio)) return;
            if (!ReferenceEquals(_studio, null))
            {
                _interpolables.Clear();
                _selectedInterpolables.Clear();
                _selectedKeyframes.Clear();
                _allGuideObjects.Clear();
                _selectedOCI = null;
                _selectedGuideObject = null;
                _isPlaying = false;
                _playbackTime = 0f;
            }
            _studio = s;
            _lastTreeSelection = null;
            _lastGuideSelection = null;
        }

        /// <summary>Objects deleted from the scene (or swapped out) take their interpolables with them.</summary>
        private void DropDeletedTargets()
        {
            if (_studio.dicObjectCtrl == null) return;
            List<int> gone = null;
            foreach (KeyValuePair<int, Interpolable> kv in _interpolables)
            {
                ObjectCtrlInfo oci = kv.Value.oci, live;
                if (oci == null) continue;
                if (oci.objectInfo != null && _studio.dicObjectCtrl.TryGetValue(oci.objectInfo.dicKey, out live) && live == oci) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(kv.Key);
            }
            if (gone == null) return;
            foreach (int k in gone) _interpolables.Remove(k);
            UpdateInterpolablesView();
            UpdateGrid();
            if (_selectedOCI != null && !_studio.dicObjectCtrl.ContainsValue(_selectedOCI)) _selectedOCI = null;
        }

        /// <summary>Follows the Studio selection: a newly selected tree node becomes _selectedOCI (and its guide object
        /// _selectedGuideObject); a newly selected guide object becomes _selectedGuideObject.</summary>
        private void SyncSelection()
        {
            if (_studio == null) return;
            ObjectCtrlInfo tree = ReadTreeSelection();
            if (tree != _lastTreeSelection)
            {
                _lastTreeSelection = tree;
                if (tree != null)
                {
                    _selectedOCI = tree;
                    if (tree.guideObject != null) _selectedGuideObject = tree.guideObject;
                }
            }
            GuideObjectManager manager = GuideObjectManager.Instance;
            GuideObject guide = manager != null ? manager.selectObject : null;
            if (guide != _lastGuideSelection)
            {
                _lastGuideSelection = guide;
                if (guide != null) _selectedGuideObject = guide;
            }
        }

        /// <summary>The object of the selected Studio tree node, through Studio.dicInfo.</summary>
        private ObjectCtrlInfo ReadTreeSelection()
        {
            TreeNodeCtrl ctrl = _studio.treeNodeCtrl;
            if (ctrl == null || _studio.dicInfo == null) return null;
            TreeNodeObject node = ctrl.selectNode;
            ObjectCtrlInfo oci;
            return node != null && _studio.dicInfo.TryGetValue(node, out oci) ? oci : null;
        }

        /// <summary>Every guide object of the scene's objects (object, FK bones, IK targets) by its target transform.</summary>
        private void RefreshGuideObjects()
        {
            _allGuideObjects.Clear();
            if (_studio.dicObjectCtrl == null) return;
            foreach (ObjectCtrlInfo oci in _studio.dicObjectCtrl.Values)
            {
                if (oci == null) continue;
                AddGuide(oci.guideObject);
                OCIChar chara = oci as OCIChar;
                if (chara == null) continue;
                if (chara.listBones != null) foreach (OCIChar.BoneInfo b in chara.listBones) if (b != null) AddGuide(b.guideObject);
                if (chara.listIKTarget != null) foreach (OCIChar.IKInfo ik in chara.listIKTarget) if (ik != null) AddGuide(ik.guideObject);
            }
            // Plus any other guide the guide manager keeps.
            GuideObjectManager manager = GuideObjectManager.Instance;
            if (manager != null) foreach (GuideObject g in manager.dicGuideObject.Values) AddGuide(g);
        }

        private void AddGuide(GuideObject g)
        {
            if (g == null || g.transformTarget == null || _allGuideObjects.ContainsKey(g.transformTarget)) return;
            _allGuideObjects[g.transformTarget] = g;
        }
    }
}
