// Stand-in for Studio's saved per-object state (ObjectInfo and its OI*Info kinds, ChangeAmount): plain data holders.
using UnityEngine;

namespace Studio
{
    /// <summary>Position / rotation / scale of a guided transform; setters push to the target at once.</summary>
    public partial class ChangeAmount
    {
        public Vector3 m_Pos = Vector3.zero;
        public Vector3 m_Rot = Vector3.zero;
        public Vector3 m_Scale = Vector3.one;
        /// <summary>Transform the values are pushed to (local space).</summary>
        public Transform transformTarget;
        /// <summary>dicKey of the owning object when this is an object's own amount (undo recording); -1 otherwise.</summary>
        public int ownerKey = -1;

        public Vector3 pos { get { return m_Pos; } set { Set(value, m_Rot, m_Scale); } }
        public Vector3 rot { get { return m_Rot; } set { Set(m_Pos, value, m_Scale); } }
        public Vector3 scale { get { return m_Scale; } set { Set(m_Pos, m_Rot, value); } }

        private void Set(Vector3 p, Vector3 r, Vector3 s)
        {
            if (ownerKey >= 0 && Studio.Instance != null) Studio.Instance.RecordMove(ownerKey, m_Pos, m_Rot, m_Scale, p, r, s);
            m_Pos = p; m_Rot = r; m_Scale = s;
            OnChange();
        }

        /// <summary>Pushes pos/rot/scale to the target transform's local values.</summary>
        public void OnChange()
        {
            if (transformTarget == null) return;
            transformTarget.localPosition = m_Pos;
            transformTarget.localRotation = Quaternion.Euler(m_Rot);
            transformTarget.localScale = m_Scale;
        }

        /// <summary>Reads the target's current local values without pushing.</summary>
        public void FromTransform()
        {
            if (transformTarget == null) return;
            m_Pos = transformTarget.localPosition;
            m_Rot = transformTarget.localEulerAngles;
            m_Scale = transformTarget.localScale;
        }

    }

    public partial class ObjectInfo
    {
        public int dicKey;
        public ChangeAmount changeAmount = new ChangeAmount();
        private readonly int m_Kind;
        /// <summary>0 character, 1 item, 2 light, 3 folder, 4 route, 5 camera.</summary>
        public int kind { get { return m_Kind; } }

        public ObjectInfo(int kind, int key)
        {
            m_Kind = kind;
            dicKey = key >= 0 ? key : (Studio.Instance != null ? Studio.Instance.NewIndex() : 0);
        }
    }

    public partial class OIBoneInfo
    {
        public enum BoneGroup { Body = 1, RightLeg = 2, LeftLeg = 4, RightArm = 8, LeftArm = 16, RightHand = 32, LeftHand = 64, Hair = 128, Neck = 256, Breast = 512, Skirt = 1024 }
        public int dicKey;
        public BoneGroup group;
        public int level;
        public ChangeAmount changeAmount = new ChangeAmount();
        public OIBoneInfo(int key) { dicKey = key; }
    }

    public partial class OIIKTargetInfo
    {
        public int dicKey;
        public ChangeAmount changeAmount = new ChangeAmount();
        public OIIKTargetInfo(int key) { dicKey = key; }
    }

    public partial class OICharInfo : ObjectInfo
    {
        public enum KinematicMode { None, FK, IK }

        public partial class AnimeInfo
        {
            public int group = -1;
            public int category = -1;
            public int no = -1;
            public bool exist { get { return group >= 0 && category >= 0 && no >= 0; } }
            public void Set(int g, int c, int n) { group = g; category = c; no = n; }
        }

        public int sex;
        public ChaFileControl charFile;
        public KinematicMode kinematicMode = KinematicMode.None;
        public bool enableFK;
        public bool enableIK;
        /// <summary>FK part switches: hair, neck, breast, body, right hand, left hand, skirt.</summary>
        public bool[] activeFK = new bool[] { false, true, false, true, false, false, false };
        /// <summary>IK part switches: body, right arm, left arm, right leg, left leg.</summary>
        public bool[] activeIK = new bool[] { true, true, true, true, true };
        public AnimeInfo animeInfo = new AnimeInfo();
        public float animeSpeed = 1f;
        public float animePattern;
        public float animeNormalizedTime;
        public bool isAnimeForceLoop;
        public float[] animeOptionParam = new float[2];
        public bool animeOptionVisible = true;
        public int[] handPtn = new int[2];
        public bool[] expression = new bool[] { true, true, true, true };
        public byte[] eyesByteData = new byte[0];
        public byte[] neckByteData = new byte[0];
        public float mouthOpen;
        public bool lipSync = true;
        public bool lookAtActive;
        public float nipple;
        public float sonLength = 1f;
        public bool visibleSimple;
        public bool visibleSon = true;
        public Color simpleColor = Color.blue;
        public byte[] siru = new byte[5];

        public OICharInfo(ChaFileControl file, int key) : base(0, key) { charFile = file; }
    }

    public partial class OIItemInfo : ObjectInfo
    {
        public int group;
        public int category;
        public int no;
        public float animeSpeed = 1f;
        public Color[] colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
        public float alpha = 1f;
        public Color lineColor = Color.black;
        public float lineWidth = 1f;
        public Color emissionColor = Color.black;
        public float emissionPower;
        public OIItemInfo(int g, int c, int n, int key) : base(1, key) { group = g; category = c; no = n; }
    }

    public partial class OILightInfo : ObjectInfo
    {
        public int no;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public bool shadow = true;
        public bool enable = true;
        public OILightInfo(int no, int key) : base(2, key) { this.no = no; }
    }

    public partial class OIFolderInfo : ObjectInfo
    {
        public string name = "Folder";
        public OIFolderInfo(int key) : base(3, key) { }
    }

    public partial class OICameraInfo : ObjectInfo
    {
        public string name = "Camera";
        public bool active;
        public OICameraInfo(int key) : base(5, key) { }
    }
}
