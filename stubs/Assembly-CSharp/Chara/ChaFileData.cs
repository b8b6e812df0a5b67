// Stand-in for the game's character file blocks (face, body, hair, clothes, accessories, status, parameter): plain data.
using UnityEngine;

public partial class ChaFileFace
{
    public partial class PupilInfo
    {
        public int id;
        public Color baseColor = new Color(0.25f, 0.35f, 0.6f, 1f);
        public Color subColor = new Color(0.1f, 0.15f, 0.3f, 1f);
        public int gradMaskId;
        public float gradBlend = 0.5f;
        public float gradOffsetY;
        public float gradScale = 1f;
    }

    public float[] shapeValueFace = Filled(ChaFileDefine.cf_headshapename.Length, 0.5f);
    public int headId;
    public int eyebrowId;
    public Color eyebrowColor = new Color(0.3f, 0.2f, 0.15f, 1f);
    public int noseId;
    public PupilInfo[] pupil = { new PupilInfo(), new PupilInfo() };
    public float pupilX = 0.5f, pupilY = 0.5f, pupilWidth = 0.5f, pupilHeight = 0.5f;
    public int whiteId;
    public Color whiteBaseColor = new Color(0.95f, 0.95f, 0.95f, 1f);
    public Color whiteSubColor = new Color(0.85f, 0.85f, 0.9f, 1f);
    public int hlUpId, hlDownId;
    public Color hlUpColor = Color.white, hlDownColor = Color.white;
    public float hlUpY = 0.5f, hlDownY = 0.5f;
    public int eyelineUpId, eyelineDownId;
    public Color eyelineColor = new Color(0.1f, 0.08f, 0.08f, 1f);
    public int moleId;
    public Color moleColor = new Color(0.2f, 0.1f, 0.1f, 1f);
    public Vector4 moleLayout = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
    public int lipLineId;
    public Color lipLineColor = new Color(0.8f, 0.45f, 0.45f, 1f);
    public float cheekGlossPower = 0.5f;
    // default expression / look patterns of the face (read by name)
    public int eyebrowPtn, eyesPtn, mouthPtn, eyesLookPtn, neckLookPtn;

    internal static float[] Filled(int n, float v)
    {
        var a = new float[n];
        for (int i = 0; i < n; i++) a[i] = v;
        return a;
    }
}

public partial class ChaFileBody
{
    public float[] shapeValueBody = ChaFileFace.Filled(ChaFileDefine.cf_bodyshapename.Length, 0.5f);
    public Color skinMainColor = new Color(0.96f, 0.84f, 0.76f, 1f);
    public Color skinSubColor = new Color(0.9f, 0.7f, 0.65f, 1f);
    public float skinGlossPower = 0.5f;
    public int sunburnId;
    public Color sunburnColor = new Color(0.75f, 0.55f, 0.4f, 1f);
    public Color nipColor = new Color(0.85f, 0.55f, 0.55f, 1f);
    public int underhairId;
    public Color underhairColor = new Color(0.2f, 0.15f, 0.1f, 1f);
    public float bustSoftness = 0.5f;
    public float bustWeight = 0.5f;
}

public partial class ChaFileHair
{
    public partial class PartsInfo
    {
        public int id;
        public Color baseColor = new Color(0.35f, 0.22f, 0.12f, 1f);
        public Color startColor = new Color(0.4f, 0.26f, 0.15f, 1f);
        public Color endColor = new Color(0.3f, 0.18f, 0.1f, 1f);
        public Color outlineColor = new Color(0.1f, 0.05f, 0.05f, 1f);
    }

    public PartsInfo[] parts = { new PartsInfo(), new PartsInfo(), new PartsInfo(), new PartsInfo() };
}

public partial class ChaFileClothes
{
    public partial class PartsInfo
    {
        public partial class ColorInfo
        {
            public Color baseColor = Color.white;
            public int pattern;
        }

        public int id;
        public ColorInfo[] colorInfo = { new ColorInfo(), new ColorInfo(), new ColorInfo(), new ColorInfo() };
    }

    public PartsInfo[] parts = NewParts();
    public int[] subPartsId = new int[3];

    private static PartsInfo[] NewParts()
    {
        var p = new PartsInfo[ChaFileDefine.ClothesKindCount];
        for (int i = 0; i < p.Length; i++) p[i] = new PartsInfo();
        return p;
    }
}

public partial class ChaFileAccessory
{
    public partial class PartsInfo
    {
        public int type = (int)ChaListDefine.CategoryNo.ao_none;
        public int id;
        public string parentKey = "";
        /// <summary>[row 0..1, column pos/rot/scale]</summary>
        public Vector3[,] addMove = NewMove();
        public Color[] color = { Color.white, Color.white, Color.white, Color.white };

        internal static Vector3[,] NewMove()
        {
            var m = new Vector3[2, 3];
            for (int i = 0; i < 2; i++) m[i, 2] = Vector3.one;
            return m;
        }
    }

    public PartsInfo[] parts = NewParts();

    private static PartsInfo[] NewParts()
    {
        var p = new PartsInfo[ChaFileDefine.AccessorySlotCount];
        for (int i = 0; i < p.Length; i++) p[i] = new PartsInfo();
        return p;
    }
}

public partial class ChaFileStatus
{
    public int coordinateType;
    /// <summary>Per clothes kind: 0 on, 1 half, 2 off.</summary>
    public byte[] clothesState = new byte[ChaFileDefine.ClothesKindCount];
    public bool[] showAccessory = NewShow();
    public int eyebrowPtn, eyesPtn, mouthPtn;
    public float eyesOpenMax = 1f;
    public float mouthOpenMax;
    public bool mouthFixed;
    public bool eyesBlink = true;
    public byte tearsLv;
    public float hohoAkaRate;
    public float skinTuyaRate;
    public float nipStandRate;
    public bool nipple = true;
    public bool underhair = true;
    public bool hideEyesHighlight;
    public byte[] siruLv = new byte[5];

    private static bool[] NewShow()
    {
        var a = new bool[ChaFileDefine.AccessorySlotCount];
        for (int i = 0; i < a.Length; i++) a[i] = true;
        return a;
    }
}

public partial class ChaFileParameter
{
    public byte sex;
    public string fullname = "";
}

public partial class ChaFileCustom
{
    public ChaFileFace face = new ChaFileFace();
    public ChaFileBody body = new ChaFileBody();
    public ChaFileHair hair = new ChaFileHair();
}
