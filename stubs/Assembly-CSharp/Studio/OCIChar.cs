// Stand-in for Studio.OCIChar: a Studio character (ChaControl + OICharInfo) with FK bones, IK targets, accessory points, animation, face and pose state.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public partial class OCIChar : ObjectCtrlInfo
    {
        public partial class BoneInfo
        {
            public GuideObject guideObject;
            public OIBoneInfo boneInfo;
            public GameObject m_GameObject;
            public int boneID { get { return boneInfo != null ? boneInfo.dicKey : -1; } }
            public bool active { get { return guideObject != null && guideObject.isActive; } set { if (guideObject != null) guideObject.SetActive(value); } }
            /// <summary>Index into OICharInfo.activeFK.</summary>
            public int fkPart;
        }

        public partial class IKInfo
        {
            public GuideObject guideObject;
            public OIIKTargetInfo targetInfo;
            public GameObject m_GameObject;
            public int boneID { get { return targetInfo != null ? targetInfo.dicKey : -1; } }
            public bool active { get { return guideObject != null && guideObject.isActive; } set { if (guideObject != null) guideObject.SetActive(value); } }
            /// <summary>Index into OICharInfo.activeIK.</summary>
            public int ikPart;
        }

        /// <summary>An accessory-point group node and its slot nodes (slot index -> node).</summary>
        public partial class AccessPointInfo
        {
            public TreeNodeObject root;
            public Dictionary<int, TreeNodeObject> child = new Dictionary<int, TreeNodeObject>();
        }

        public ChaControl charInfo;
        public OICharInfo oiCharInfo;
        public List<BoneInfo> listBones = new List<BoneInfo>();
        public List<IKInfo> listIKTarget = new List<IKInfo>();
        public LookAtInfo lookAtInfo;
        public CharAnimeCtrl charAnimeCtrl;
        /// <summary>Accessory slot node -> slot index (Info.dicAccessoryPointInfo key).</summary>
        public Dictionary<TreeNodeObject, int> dicAccessoryPoint = new Dictionary<TreeNodeObject, int>();
        /// <summary>Accessory point group -> its nodes.</summary>
        public Dictionary<int, AccessPointInfo> dicAccessPoint = new Dictionary<int, AccessPointInfo>();
        private readonly Dictionary<TreeNodeObject, Transform> m_SlotTransform = new Dictionary<TreeNodeObject, Transform>();

        public float animeSpeed
        {
            get { return oiCharInfo.animeSpeed; }
            set { oiCharInfo.animeSpeed = value; if (charAnimeCtrl != null && charAnimeCtrl.animator != null) charAnimeCtrl.animator.speed = value; }
        }

        public float animePattern
        {
            get { return oiCharInfo.animePattern; }
            set { oiCharInfo.animePattern = Mathf.Clamp01(value); }
        }

        // ---------------------------------------------------------------- build

        /// <summary>Builds the bone/IK guides, accessory point nodes, animation controller and look-at for charInfo.</summary>
        public void InitChara()
        {
            oiCharInfo = (OICharInfo)objectInfo;
            oiCharInfo.charFile = charInfo.chaFile;
            GuideObjectManager gom = GuideObjectManager.Instance;
            int id = 0;
            foreach (Transform t in charInfo.GetFKBones())
            {
                var bi = new OIBoneInfo(id);
                bi.group = GroupOf(t.name);
                bi.level = Depth(t, charInfo.transform);
                bi.changeAmount.transformTarget = t;
                bi.changeAmount.FromTransform();
                var b = new BoneInfo { boneInfo = bi, m_GameObject = t.gameObject, fkPart = FKPart(bi.group) };
                if (gom != null) { b.guideObject = gom.Add(t, objectInfo.dicKey, bi.changeAmount); b.guideObject.enablePos = false; b.guideObject.enableScale = false; }
                listBones.Add(b);
                id++;
            }
            for (int i = 0; i < ChaControl.IKTargets.GetLength(0); i++)
            {
                Transform t = charInfo.GetBone(ChaControl.IKTargets[i, 0]) ?? Find(charInfo.transform, ChaControl.IKTargets[i, 0]);
                if (t == null) continue;
                var ti = new OIIKTargetInfo(i);
                ti.changeAmount.transformTarget = t;
                ti.changeAmount.FromTransform();
                var ik = new IKInfo { targetInfo = ti, m_GameObject = t.gameObject, ikPart = IKPart(t.name) };
                if (gom != null) { ik.guideObject = gom.Add(t, objectInfo.dicKey, ti.changeAmount); ik.guideObject.enableScale = false; }
                listIKTarget.Add(ik);
            }
            BuildAccessoryPoints();
            lookAtInfo = new LookAtInfo(this);
            charAnimeCtrl = charInfo.gameObject.GetComponent<CharAnimeCtrl>() ?? charInfo.gameObject.AddComponent<CharAnimeCtrl>();
            charAnimeCtrl.ociChar = this;
            charAnimeCtrl.animator = charInfo.animBody ?? charInfo.gameObject.GetComponent<Animator>() ?? charInfo.gameObject.AddComponent<Animator>();
            LoadAnime(0, 0, 0, 0f);
            ActiveKinematicMode(OICharInfo.KinematicMode.None, true, true);
        }

        private void BuildAccessoryPoints()
        {
            Info info = Info.Instance;
            Studio studio = Studio.Instance;
            if (info == null || studio == null || studio.treeNodeCtrl == null) return;
            string[] groupNames = { "Head", "Body", "Legs", "Arms" };
            foreach (KeyValuePair<int, Info.AccessoryPointInfo> kv in info.dicAccessoryPointInfo)
            {
                Transform anchor = charInfo.GetBone(kv.Value.key) ?? Find(charInfo.transform, kv.Value.key);
                if (anchor == null) continue;
                AccessPointInfo api;
                if (!dicAccessPoint.TryGetValue(kv.Value.group, out api))
                {
                    api = new AccessPointInfo { root = studio.treeNodeCtrl.AddNode(groupNames[kv.Value.group % groupNames.Length], treeNodeObject) };
                    api.root.enableAddChild = false;
                    api.root.enableChangeParent = false;
                    dicAccessPoint[kv.Value.group] = api;
                }
                TreeNodeObject node = studio.treeNodeCtrl.AddNode(kv.Value.name, api.root);
                node.enableChangeParent = false;
                api.child[kv.Key] = node;
                dicAccessoryPoint[node] = kv.Key;
                m_SlotTransform[node] = anchor;
            }
        }

        public TreeNodeObject GetAccessoryNode(int slot)
        {
            foreach (KeyValuePair<TreeNodeObject, int> kv in dicAccessoryPoint) if (kv.Value == slot) return kv.Key;
            return null;
        }

        public int GetAccessorySlot(TreeNodeObject node)
        {
            int slot;
            return node != null && dicAccessoryPoint.TryGetValue(node, out slot) ? slot : -1;
        }

        public override Transform GetAttachTransform(TreeNodeObject node)
        {
            Transform t;
            if (node != null && m_SlotTransform.TryGetValue(node, out t) && t != null) return t;
            return base.GetAttachTransform(node);
        }

        private static Transform Find(Transform root, string name)
        {
            if (root == null || name == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform f = Find(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        private static int Depth(Transform t, Transform root)
        {
            int d = 0;
            for (Transform p = t; p != null && p != root; p = p.parent) d++;
            return d;
        }

        private static bool Has(string n, params string[] parts)
        {
            foreach (string p in parts) if (n.IndexOf(p, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static OIBoneInfo.BoneGroup GroupOf(string n)
        {
            bool left = n.EndsWith("_L") || n.Contains("_L_") || n.Contains("L0");
            if (Has(n, "hair")) return OIBoneInfo.BoneGroup.Hair;
            if (Has(n, "skirt")) return OIBoneInfo.BoneGroup.Skirt;
            if (Has(n, "bust")) return OIBoneInfo.BoneGroup.Breast;
            if (Has(n, "neck", "head")) return OIBoneInfo.BoneGroup.Neck;
            if (Has(n, "hand", "thumb", "index", "middle", "ring", "little", "finger"))
                return left ? OIBoneInfo.BoneGroup.LeftHand : OIBoneInfo.BoneGroup.RightHand;
            if (Has(n, "shoulder", "arm", "elbo", "forearm", "wrist"))
                return left ? OIBoneInfo.BoneGroup.LeftArm : OIBoneInfo.BoneGroup.RightArm;
            if (Has(n, "thigh", "leg", "knee", "foot", "toes", "ankle"))
                return left ? OIBoneInfo.BoneGroup.LeftLeg : OIBoneInfo.BoneGroup.RightLeg;
            return OIBoneInfo.BoneGroup.Body;
        }

        private static int FKPart(OIBoneInfo.BoneGroup g)
        {
            switch (g)
            {
                case OIBoneInfo.BoneGroup.Hair: return 0;
                case OIBoneInfo.BoneGroup.Neck: return 1;
                case OIBoneInfo.BoneGroup.Breast: return 2;
                case OIBoneInfo.BoneGroup.RightHand: return 4;
                case OIBoneInfo.BoneGroup.LeftHand: return 5;
                case OIBoneInfo.BoneGroup.Skirt: return 6;
                default: return 3;
            }
        }

        private static int IKPart(string n)
        {
            bool left = n.EndsWith("_L");
            if (Has(n, "shoulder", "elbo", "hand")) return left ? 2 : 1;
            if (Has(n, "waist", "knee", "leg", "foot")) return left ? 4 : 3;
            return 0;
        }

        // ---------------------------------------------------------------- lifecycle

        public override void OnDelete()
        {
            GuideObjectManager gom = GuideObjectManager.Instance;
            if (gom != null)
            {
                foreach (BoneInfo b in listBones) gom.Delete(b.guideObject);
                foreach (IKInfo ik in listIKTarget) gom.Delete(ik.guideObject);
            }
            listBones.Clear();
            listIKTarget.Clear();
            if (Manager.Character.Instance != null) Manager.Character.Instance.DeleteChara(charInfo);
            base.OnDelete();
        }

        public override void OnSavePreprocessing()
        {
            if (charAnimeCtrl != null) oiCharInfo.animeNormalizedTime = charAnimeCtrl.normalizedTime;
            for (int i = 0; i < oiCharInfo.siru.Length; i++) oiCharInfo.siru[i] = charInfo.GetSiruFlags((ChaFileDefine.SiruParts)i);
        }

        // ---------------------------------------------------------------- kinematics

        /// <summary>Switches FK / IK / none (active=false turns the given mode off) and shows the matching guides.</summary>
        public void ActiveKinematicMode(OICharInfo.KinematicMode _mode, bool _active, bool _force)
        {
            OICharInfo.KinematicMode mode = _active ? _mode : (oiCharInfo.kinematicMode == _mode ? OICharInfo.KinematicMode.None : oiCharInfo.kinematicMode);
            bool wasFK = oiCharInfo.enableFK;
            oiCharInfo.kinematicMode = mode;
            oiCharInfo.enableFK = mode == OICharInfo.KinematicMode.FK;
            oiCharInfo.enableIK = mode == OICharInfo.KinematicMode.IK;
            if (oiCharInfo.enableFK && !wasFK)
                foreach (BoneInfo b in listBones) b.boneInfo.changeAmount.FromTransform();
            RefreshGuides();
        }

        public void RefreshGuides()
        {
            foreach (BoneInfo b in listBones)
                b.active = oiCharInfo.enableFK && b.fkPart < oiCharInfo.activeFK.Length && oiCharInfo.activeFK[b.fkPart];
            foreach (IKInfo ik in listIKTarget)
                ik.active = oiCharInfo.enableIK && ik.ikPart < oiCharInfo.activeIK.Length && oiCharInfo.activeIK[ik.ikPart];
        }

        /// <summary>Re-asserts FK rotations of the active parts (called after animation each frame).</summary>
        public void ApplyFK()
        {
            if (!oiCharInfo.enableFK) return;
            foreach (BoneInfo b in listBones)
            {
                if (b.fkPart >= oiCharInfo.activeFK.Length || !oiCharInfo.activeFK[b.fkPart]) continue;
                Transform t = b.boneInfo.changeAmount.transformTarget;
                if (t != null) t.localRotation = Quaternion.Euler(b.boneInfo.changeAmount.m_Rot);
            }
        }

        // ---------------------------------------------------------------- animation

        /// <summary>Plays catalog animation (group, category, no) from normalized time; unknown entries change nothing.</summary>
        public void LoadAnime(int _group, int _category, int _no, float _normalizedTime = 0f)
        {
            Info info = Info.Instance;
            Info.AnimeLoadInfo anime = info != null ? info.GetAnime(_group, _category, _no) : null;
            if (anime == null) return;
            oiCharInfo.animeInfo.Set(_group, _category, _no);
            oiCharInfo.animeNormalizedTime = _normalizedTime;
            if (charAnimeCtrl != null && charAnimeCtrl.animator != null)
            {
                charAnimeCtrl.animator.speed = oiCharInfo.animeSpeed;
                charAnimeCtrl.animator.Play(Studio.StateHash(anime.clip), 0, _normalizedTime);
                charAnimeCtrl.animator.Update(0f);
            }
        }

        public void ChangeHandAnime(int _lr, int _no)
        {
            if (_lr < 0 || _lr >= oiCharInfo.handPtn.Length) return;
            oiCharInfo.handPtn[_lr] = Mathf.Max(0, _no);
        }

        // ---------------------------------------------------------------- face

        public void EnableExpressionCategory(int _category, bool _value)
        {
            if (_category >= 0 && _category < oiCharInfo.expression.Length) oiCharInfo.expression[_category] = _value;
        }

        public void ChangeLookEyesPtn(int _ptn, bool _force = false)
        {
            charInfo.ChangeLookEyesPtn(_ptn);
        }

        public void ChangeLookNeckPtn(int _ptn)
        {
            charInfo.ChangeLookNeckPtn(_ptn);
        }

        public void ChangeEyesOpen(float _value) { charInfo.ChangeEyesOpenMax(Mathf.Clamp01(_value)); }
        public void ChangeBlink(bool _value) { charInfo.ChangeEyesBlinkFlag(_value); }
        public void ChangeMouthOpen(float _value)
        {
            oiCharInfo.mouthOpen = Mathf.Clamp01(_value);
            charInfo.ChangeMouthOpenMax(oiCharInfo.mouthOpen);
        }
        public void ChangeLipSync(bool _value) { oiCharInfo.lipSync = _value; }
        public void SetHohoAkaRate(float _value) { charInfo.ChangeHohoAkaRate(_value); }
        public void SetTearsLv(byte _value) { charInfo.fileStatus.tearsLv = (byte)Mathf.Min(_value, 3); charInfo.ChangeTearsRate(charInfo.fileStatus.tearsLv); }
        public void SetNipStand(float _value) { oiCharInfo.nipple = Mathf.Clamp01(_value); charInfo.fileStatus.nipStandRate = oiCharInfo.nipple; }
        public void SetSonLength(float _value) { oiCharInfo.sonLength = _value; }
        public void SetVisibleSon(bool _value) { oiCharInfo.visibleSon = _value; }
        public void SetVisibleSimple(bool _value) { oiCharInfo.visibleSimple = _value; }
        public void SetSimpleColor(Color _color) { oiCharInfo.simpleColor = _color; }

        public void SetSiruFlags(ChaFileDefine.SiruParts _parts, byte _state)
        {
            int i = (int)_parts;
            if (i < 0 || i >= oiCharInfo.siru.Length) return;
            charInfo.SetSiruFlags(_parts, _state);
            oiCharInfo.siru[i] = charInfo.GetSiruFlags(_parts);
        }

        // ---------------------------------------------------------------- clothes / card

        public void SetCoordinateInfo(ChaFileDefine.CoordinateType _type, bool _force = false)
        {
            charInfo.ChangeCoordinateTypeAndReload(_type, _force);
        }

        /// <summary>Loads a coordinate card into the current outfit; a file that is not a coordinate changes nothing.</summary>
        public void LoadClothesFile(string _path)
        {
            var coord = new ChaFileCoordinate();
            if (!coord.LoadFile(_path)) return;
            int type = charInfo.fileStatus.coordinateType;
            if (charInfo.chaFile.coordinate != null && type >= 0 && type < charInfo.chaFile.coordinate.Length)
                charInfo.chaFile.coordinate[type].CopyFrom(coord);
            if (charInfo.nowCoordinate != null) charInfo.nowCoordinate.CopyFrom(coord);
            charInfo.Reload(false, true, true, true);
        }

        /// <summary>Replaces the character's card in place (key, placement, pose, children are kept).</summary>
        public void ChangeChara(string _path)
        {
            var file = new ChaFileControl();
            if (!file.LoadCharaFile(_path, (byte)oiCharInfo.sex, false, false)) return;
            charInfo.chaFile.CopyFrom(file, false, false);
            charInfo.chaFile.charaFileName = file.charaFileName;
            charInfo.Reload(false, false, false, false);
            oiCharInfo.charFile = charInfo.chaFile;
            if (treeNodeObject != null && charInfo.fileParam != null && !string.IsNullOrEmpty(charInfo.fileParam.fullname))
                treeNodeObject.textName = charInfo.fileParam.fullname;
        }

        // ---------------------------------------------------------------- state (pose files and scenes)

        /// <summary>Pose state (kinematics, FK/IK values, animation, hands, look); full adds the face/body extras.</summary>
        public JObject SaveState(bool full)
        {
            OICharInfo oi = oiCharInfo;
            OnSavePreprocessing();
            var fk = new JObject();
            foreach (BoneInfo b in listBones) fk[b.boneID.ToString()] = J.V3(b.boneInfo.changeAmount.m_Rot);
            var ik = new JObject();
            foreach (IKInfo i in listIKTarget)
                ik[i.boneID.ToString()] = new JObject { ["pos"] = J.V3(i.targetInfo.changeAmount.m_Pos), ["rot"] = J.V3(i.targetInfo.changeAmount.m_Rot) };
            var o = new JObject
            {
                ["kinematicMode"] = (int)oi.kinematicMode,
                ["activeFK"] = new JArray(oi.activeFK), ["activeIK"] = new JArray(oi.activeIK),
                ["anime"] = new JArray(oi.animeInfo.group, oi.animeInfo.category, oi.animeInfo.no),
                ["animeNormalizedTime"] = oi.animeNormalizedTime, ["animeSpeed"] = oi.animeSpeed, ["animePattern"] = oi.animePattern,
                ["forceLoop"] = oi.isAnimeForceLoop, ["animeOptionParam"] = new JArray(oi.animeOptionParam), ["animeOptionVisible"] = oi.animeOptionVisible,
                ["handPtn"] = new JArray(oi.handPtn), ["lookAt"] = oi.lookAtActive,
                ["eyesLookPtn"] = charInfo.fileFace != null ? charInfo.fileFace.eyesLookPtn : 0,
                ["neckLookPtn"] = charInfo.fileFace != null ? charInfo.fileFace.neckLookPtn : 0,
                ["fk"] = fk, ["ik"] = ik,
            };
            if (full)
            {
                o["expression"] = new JArray(oi.expression); o["mouthOpen"] = oi.mouthOpen; o["lipSync"] = oi.lipSync;
                o["nipple"] = oi.nipple; o["sonLength"] = oi.sonLength; o["visibleSon"] = oi.visibleSon; o["visibleSimple"] = oi.visibleSimple;
                o["simpleColor"] = J.Col(oi.simpleColor); o["siru"] = new JArray(Array.ConvertAll(oi.siru, b => (int)b));
            }
            return o;
        }

        public void LoadState(JObject o, bool full)
        {
            OICharInfo oi = oiCharInfo;
            Copy(o["activeFK"], oi.activeFK);
            Copy(o["activeIK"], oi.activeIK);
            var anime = o["anime"] as JArray;
            if (o["animeSpeed"] != null) animeSpeed = (float)o["animeSpeed"];
            if (o["animePattern"] != null) animePattern = (float)o["animePattern"];
            if (anime != null && anime.Count == 3) LoadAnime((int)anime[0], (int)anime[1], (int)anime[2], o["animeNormalizedTime"] != null ? (float)o["animeNormalizedTime"] : 0f);
            if (o["forceLoop"] != null) { oi.isAnimeForceLoop = (bool)o["forceLoop"]; if (charAnimeCtrl != null) charAnimeCtrl.isForceLoop = oi.isAnimeForceLoop; }
            Copy(o["animeOptionParam"], oi.animeOptionParam);
            if (o["animeOptionVisible"] != null) oi.animeOptionVisible = (bool)o["animeOptionVisible"];
            var hands = o["handPtn"] as JArray;
            if (hands != null) for (int i = 0; i < hands.Count && i < 2; i++) ChangeHandAnime(i, (int)hands[i]);
            if (o["lookAt"] != null) lookAtInfo.active = (bool)o["lookAt"];
            if (o["eyesLookPtn"] != null) ChangeLookEyesPtn((int)o["eyesLookPtn"], true);
            if (o["neckLookPtn"] != null) ChangeLookNeckPtn((int)o["neckLookPtn"]);
            ActiveKinematicMode(o["kinematicMode"] != null ? (OICharInfo.KinematicMode)(int)o["kinematicMode"] : OICharInfo.KinematicMode.None, true, true);
            var fk = o["fk"] as JObject;
            if (fk != null)
                foreach (BoneInfo b in listBones)
                {
                    JToken r = fk[b.boneID.ToString()];
                    if (r == null) continue;
                    b.boneInfo.changeAmount.m_Rot = J.ToV3(r, b.boneInfo.changeAmount.m_Rot);
                    b.boneInfo.changeAmount.OnChange();
                }
            var ik = o["ik"] as JObject;
            if (ik != null)
                foreach (IKInfo i in listIKTarget)
                {
                    JObject r = ik[i.boneID.ToString()] as JObject;
                    if (r == null) continue;
                    ChangeAmount ca = i.targetInfo.changeAmount;
                    ca.m_Pos = J.ToV3(r["pos"], ca.m_Pos); ca.m_Rot = J.ToV3(r["rot"], ca.m_Rot);
                    ca.OnChange();
                }
            if (!full) return;
            Copy(o["expression"], oi.expression);
            if (o["mouthOpen"] != null) ChangeMouthOpen((float)o["mouthOpen"]);
            if (o["lipSync"] != null) oi.lipSync = (bool)o["lipSync"];
            if (o["nipple"] != null) SetNipStand((float)o["nipple"]);
            if (o["sonLength"] != null) oi.sonLength = (float)o["sonLength"];
            if (o["visibleSon"] != null) oi.visibleSon = (bool)o["visibleSon"];
            if (o["visibleSimple"] != null) oi.visibleSimple = (bool)o["visibleSimple"];
            oi.simpleColor = J.ToCol(o["simpleColor"], oi.simpleColor);
            var siru = o["siru"] as JArray;
            if (siru != null) for (int i = 0; i < siru.Count; i++) SetSiruFlags((ChaFileDefine.SiruParts)i, (byte)(int)siru[i]);
        }

        private static void Copy<T>(JToken t, T[] dst)
        {
            var a = t as JArray;
            if (a == null || dst == null) return;
            for (int i = 0; i < a.Count && i < dst.Length; i++) dst[i] = a[i].ToObject<T>();
        }
    }

    /// <summary>Look-at state of a Studio character.</summary>
    public partial class LookAtInfo
    {
        private readonly OCIChar m_Owner;
        public LookAtInfo(OCIChar owner) { m_Owner = owner; }
        public bool active
        {
            get { return m_Owner.oiCharInfo.lookAtActive; }
            set { m_Owner.oiCharInfo.lookAtActive = value; }
        }
    }

    /// <summary>Drives a Studio character's animator state and re-asserts FK after animation.</summary>
    public partial class CharAnimeCtrl : MonoBehaviour
    {
        public Animator animator;
        public bool isForceLoop;
        public OCIChar ociChar;

        /// <summary>Position in the current clip (0..1; loops wrap).</summary>
        public float normalizedTime
        {
            get
            {
                if (animator == null) return ociChar != null ? ociChar.oiCharInfo.animeNormalizedTime : 0f;
                float t = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                return t - Mathf.Floor(t);
            }
        }

        private void Update()
        {
            if (ociChar == null || ociChar.oiCharInfo == null) return;
            ociChar.oiCharInfo.isAnimeForceLoop = isForceLoop;
            ociChar.oiCharInfo.animeNormalizedTime = normalizedTime;
        }

        private void LateUpdate() { if (ociChar != null) ociChar.ApplyFK(); }
    }
}
