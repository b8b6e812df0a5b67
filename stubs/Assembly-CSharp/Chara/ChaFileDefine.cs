// Stand-in for the game's character constants: coordinate/siru enums, list categories, key types, shape-name tables.
using System;

public static partial class ChaFileDefine
{
    public static readonly Version ChaFileCoordinateVersion = new Version("0.0.1");

    public enum CoordinateType { School, Casual, Gym, Swim, Jersey, Pajama, Bath }

    /// <summary>Index 0..3 are what the juice tools call front-top, front-bottom, back-top, back-bottom.</summary>
    public enum SiruParts { FrontTop, FrontBot, BackTop, BackBot, Face }

    public const int ClothesKindCount = 9;
    public const int AccessorySlotCount = 20;
    public const int HairKindCount = 4;
    public const int CoordinateCount = 7;

    /// <summary>One name per entry of ChaFileFace.shapeValueFace (stand-in's own labels).</summary>
    public static readonly string[] cf_headshapename =
    {
        "FaceWidth", "FaceUpperDepth", "FaceUpperHeight", "FaceLowerDepth", "FaceLowerWidth",
        "JawWidth", "JawHeight", "JawDepth", "JawAngle", "ChinHeight",
        "ChinDepth", "ChinTipWidth", "ChinTipHeight", "ChinTipDepth", "CheekLowerHeight",
        "CheekLowerDepth", "CheekLowerWidth", "CheekUpperHeight", "CheekUpperDepth", "CheekUpperWidth",
        "EyebrowHeight", "EyebrowSpacing", "EyebrowAngle", "EyebrowInnerShape", "EyebrowOuterShape",
        "EyeVertical", "EyeSpacing", "EyeDepth", "EyeRotation", "EyeHeight",
        "EyeWidth", "EyeInnerHeight", "EyeOuterHeight", "EyelidShape1", "EyelidShape2",
        "NoseHeight", "NoseDepth", "NoseAngle", "NoseSize", "NoseBridgeHeight",
        "NoseBridgeWidth", "NoseBridgeForm", "NostrilWidth", "NostrilHeight", "NostrilLength",
        "MouthHeight", "MouthWidth", "MouthDepth", "MouthUpperLip", "MouthLowerLip",
        "MouthCorners", "EarSize",
    };

    /// <summary>One name per entry of ChaFileBody.shapeValueBody (stand-in's own labels).</summary>
    public static readonly string[] cf_bodyshapename =
    {
        "Height", "HeadSize", "NeckWidth", "NeckThickness", "BustSize",
        "BustHeight", "BustDirection", "BustSpacing", "BustAngle", "BustLength",
        "AreolaBulge", "NippleWidth", "ShoulderWidth", "ShoulderThickness", "UpperTorsoWidth",
        "UpperTorsoThickness", "LowerTorsoWidth", "LowerTorsoThickness", "WaistPosition", "BellyThickness",
        "WaistWidth", "WaistThickness", "HipWidth", "HipThickness", "ButtSize",
        "ButtAngle", "UpperThighWidth", "UpperThighThickness", "LowerThighWidth", "LowerThighThickness",
        "KneeWidth", "KneeThickness", "CalvesWidth", "CalvesThickness", "AnkleWidth",
        "AnkleThickness", "ShoulderSize", "UpperArmWidth", "UpperArmThickness", "ElbowWidth",
        "ElbowThickness", "ForearmSize", "AreolaSize", "HandSize",
    };
}

public static partial class ChaListDefine
{
    public enum CategoryNo
    {
        bo_head = 100, bo_hair_b = 101, bo_hair_f = 102, bo_hair_s = 103, bo_hair_o = 104,
        co_top = 105, co_bot = 106, co_bra = 107, co_shorts = 108, co_gloves = 109, co_panst = 110, co_socks = 111, co_shoes = 112,
        ao_none = 120, ao_hair = 121, ao_head = 122, ao_face = 123, ao_neck = 124, ao_body = 125,
        ao_waist = 126, ao_leg = 127, ao_arm = 128, ao_hand = 129, ao_kokan = 130,
        mt_lipline = 404, mt_eyebrow = 406, mt_eye_white = 407, mt_eye = 408, mt_eye_gradation = 409,
        mt_eye_hi_up = 410, mt_eye_hi_down = 411, mt_eyeline_up = 412, mt_eyeline_down = 413,
        mt_nose = 414, mt_mole = 415, mt_sunburn = 422, mt_underhair = 424,
    }

    /// <summary>Keys of a list entry's info table. Ordinal 8 (Coordinate) is 2 for a one-piece top.</summary>
    public enum KeyType { ID, Name, MainData, ThumbAB, ThumbTex, Coordinate = 8, Parent }
}

public static partial class ChaAccessoryDefine
{
    /// <summary>Accessory anchor bones: value = anchor slot index, name = the anchor transform's name.</summary>
    public enum AccessoryParentKey
    {
        a_n_hair_pony, a_n_hair_twin_L, a_n_hair_twin_R, a_n_hair_pin, a_n_hair_pin_R,
        a_n_headtop, a_n_headfront, a_n_head, a_n_headside, a_n_megane,
        a_n_earL, a_n_earR, a_n_mouth, a_n_neck, a_n_bust_f,
        a_n_bust_b, a_n_nip_L, a_n_nip_R, a_n_waist_f, a_n_waist_b,
        a_n_leg_L, a_n_knee_L, a_n_ankle_L, a_n_leg_R, a_n_knee_R,
        a_n_ankle_R, a_n_arm_L, a_n_elbo_L, a_n_arm_R, a_n_elbo_R,
        a_n_hand_L, a_n_hand_R, a_n_kokan, a_n_ana, a_n_dan,
        a_n_shoulder_L, a_n_shoulder_R,
    }
}
