// Stand-in for the game's part catalog (ChaListControl / ListInfoBase): a small built-in set per category.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ListInfoBase
{
    public Dictionary<int, string> dictInfo = new Dictionary<int, string>();

    public int Id { get { return GetInfoInt(ChaListDefine.KeyType.ID); } }
    public string Name { get { return GetInfo(ChaListDefine.KeyType.Name); } }

    public ListInfoBase(int id, string name)
    {
        Set(ChaListDefine.KeyType.ID, id.ToString());
        Set(ChaListDefine.KeyType.Name, name);
    }

    public ListInfoBase Set(ChaListDefine.KeyType key, string value)
    {
        dictInfo[(int)key] = value;
        return this;
    }

    public string GetInfo(ChaListDefine.KeyType key)
    {
        string v;
        return dictInfo.TryGetValue((int)key, out v) ? v : "";
    }

    public int GetInfoInt(ChaListDefine.KeyType key)
    {
        int v;
        return int.TryParse(GetInfo(key), out v) ? v : 0;
    }
}

public partial class ChaListControl
{
    public const string ThumbBundle = "chara/thumb/standin.unity3d";

    public Dictionary<int, Dictionary<int, ListInfoBase>> dictListInfo = new Dictionary<int, Dictionary<int, ListInfoBase>>();
    /// <summary>Expression patterns (eyebrow / eyes / mouth) in panel order.</summary>
    public List<ListInfoBase> lstEyebrowPtn = new List<ListInfoBase>();
    public List<ListInfoBase> lstEyesPtn = new List<ListInfoBase>();
    public List<ListInfoBase> lstMouthPtn = new List<ListInfoBase>();

    public ChaListControl() { LoadBuiltIn(); }

    public Dictionary<int, ListInfoBase> GetCategoryInfo(ChaListDefine.CategoryNo type)
    {
        Dictionary<int, ListInfoBase> d;
        return dictListInfo.TryGetValue((int)type, out d) ? d : null;
    }

    public ListInfoBase GetListInfo(ChaListDefine.CategoryNo type, int id)
    {
        var d = GetCategoryInfo(type);
        ListInfoBase info;
        return d != null && d.TryGetValue(id, out info) ? info : null;
    }

    /// <summary>True when a thumbnail asset of that bundle/name exists in the catalog.</summary>
    public bool HasThumbnail(string bundle, string asset)
    {
        if (bundle != ThumbBundle) return false;
        foreach (var cat in dictListInfo.Values)
            foreach (var info in cat.Values)
                if (info.GetInfo(ChaListDefine.KeyType.ThumbTex) == asset) return true;
        return false;
    }

    private ListInfoBase Add(ChaListDefine.CategoryNo cat, int id, string name)
    {
        Dictionary<int, ListInfoBase> d;
        if (!dictListInfo.TryGetValue((int)cat, out d)) dictListInfo[(int)cat] = d = new Dictionary<int, ListInfoBase>();
        var info = new ListInfoBase(id, name);
        info.Set(ChaListDefine.KeyType.MainData, "p_" + cat + "_" + id.ToString("000"));
        info.Set(ChaListDefine.KeyType.ThumbAB, ThumbBundle);
        info.Set(ChaListDefine.KeyType.ThumbTex, "thumb_" + cat + "_" + id.ToString("000"));
        d[id] = info;
        return info;
    }

    private void AddAll(ChaListDefine.CategoryNo cat, params string[] names)
    {
        for (int i = 0; i < names.Length; i++) Add(cat, i, names[i]);
    }

    private void Acc(ChaListDefine.CategoryNo cat, string parent, params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
            Add(cat, i, names[i]).Set(ChaListDefine.KeyType.Parent, parent);
    }

    private void LoadBuiltIn()
    {
        AddAll(ChaListDefine.CategoryNo.bo_head, "Standard Face", "Round Face", "Sharp Face");
        AddAll(ChaListDefine.CategoryNo.bo_hair_b, "Long Straight", "Ponytail", "Short Bob", "Twin Tails");
        AddAll(ChaListDefine.CategoryNo.bo_hair_f, "Straight Bangs", "Side-swept Bangs", "Parted Bangs");
        AddAll(ChaListDefine.CategoryNo.bo_hair_s, "Side Locks", "Short Sides", "Long Sides");
        AddAll(ChaListDefine.CategoryNo.bo_hair_o, "None", "Ahoge", "Braid Extension");

        AddAll(ChaListDefine.CategoryNo.co_top, "None", "Sailor Top", "Blazer", "One-piece Dress", "T-shirt", "Swimsuit");
        GetListInfo(ChaListDefine.CategoryNo.co_top, 3).Set(ChaListDefine.KeyType.Coordinate, "2");
        GetListInfo(ChaListDefine.CategoryNo.co_top, 5).Set(ChaListDefine.KeyType.Coordinate, "2");
        AddAll(ChaListDefine.CategoryNo.co_bot, "None", "Pleated Skirt", "Jeans", "Shorts");
        AddAll(ChaListDefine.CategoryNo.co_bra, "None", "Plain Bra", "Sports Bra");
        AddAll(ChaListDefine.CategoryNo.co_shorts, "None", "Plain Shorts", "Striped Shorts");
        AddAll(ChaListDefine.CategoryNo.co_gloves, "None", "White Gloves", "Fingerless Gloves");
        AddAll(ChaListDefine.CategoryNo.co_panst, "None", "Black Tights", "Sheer Tights");
        AddAll(ChaListDefine.CategoryNo.co_socks, "None", "Knee Socks", "Ankle Socks");
        AddAll(ChaListDefine.CategoryNo.co_shoes, "None", "Loafers", "Sneakers", "Indoor Shoes");

        AddAll(ChaListDefine.CategoryNo.ao_none, "None");
        Acc(ChaListDefine.CategoryNo.ao_hair, "a_n_hair_pony", "Hair Tie", "Scrunchie", "Hair Ribbon");
        Acc(ChaListDefine.CategoryNo.ao_head, "a_n_headtop", "Ribbon", "Beret", "Cat Ears", "Flower Pin");
        GetListInfo(ChaListDefine.CategoryNo.ao_head, 3).Set(ChaListDefine.KeyType.Parent, "a_n_hair_pin");
        Acc(ChaListDefine.CategoryNo.ao_face, "a_n_megane", "Glasses", "Sunglasses", "Eye Patch");
        Acc(ChaListDefine.CategoryNo.ao_neck, "a_n_neck", "Choker", "Necklace", "Scarf");
        Acc(ChaListDefine.CategoryNo.ao_body, "a_n_bust_f", "Brooch", "Backpack");
        GetListInfo(ChaListDefine.CategoryNo.ao_body, 1).Set(ChaListDefine.KeyType.Parent, "a_n_bust_b");
        Acc(ChaListDefine.CategoryNo.ao_waist, "a_n_waist_f", "Belt", "Tail");
        GetListInfo(ChaListDefine.CategoryNo.ao_waist, 1).Set(ChaListDefine.KeyType.Parent, "a_n_waist_b");
        Acc(ChaListDefine.CategoryNo.ao_leg, "a_n_ankle_L", "Anklet", "Leg Garter");
        GetListInfo(ChaListDefine.CategoryNo.ao_leg, 1).Set(ChaListDefine.KeyType.Parent, "a_n_leg_L");
        Acc(ChaListDefine.CategoryNo.ao_arm, "a_n_arm_L", "Armband", "Wristband");
        GetListInfo(ChaListDefine.CategoryNo.ao_arm, 1).Set(ChaListDefine.KeyType.Parent, "a_n_hand_L");
        Acc(ChaListDefine.CategoryNo.ao_hand, "a_n_hand_R", "Ring", "Bracelet");
        Acc(ChaListDefine.CategoryNo.ao_kokan, "a_n_kokan", "Charm", "Chain");

        AddAll(ChaListDefine.CategoryNo.mt_lipline, "None", "Thin Lip Line", "Full Lip Line");
        AddAll(ChaListDefine.CategoryNo.mt_eyebrow, "Straight", "Arched", "Thick", "Thin");
        AddAll(ChaListDefine.CategoryNo.mt_eye_white, "Standard White", "Soft White");
        AddAll(ChaListDefine.CategoryNo.mt_eye, "Round Pupil", "Star Pupil", "Heart Pupil", "Slit Pupil");
        AddAll(ChaListDefine.CategoryNo.mt_eye_gradation, "None", "Top Gradation", "Bottom Gradation");
        AddAll(ChaListDefine.CategoryNo.mt_eye_hi_up, "None", "Round Highlight", "Star Highlight");
        AddAll(ChaListDefine.CategoryNo.mt_eye_hi_down, "None", "Small Highlight", "Crescent Highlight");
        AddAll(ChaListDefine.CategoryNo.mt_eyeline_up, "Standard Upper", "Long Lashes", "Thin Line");
        AddAll(ChaListDefine.CategoryNo.mt_eyeline_down, "None", "Standard Lower", "Thick Lower");
        AddAll(ChaListDefine.CategoryNo.mt_nose, "Standard Nose", "Small Nose", "No Nose");
        AddAll(ChaListDefine.CategoryNo.mt_mole, "None", "Under Eye Mole", "Mouth Mole");
        AddAll(ChaListDefine.CategoryNo.mt_sunburn, "None", "Swimsuit Tan", "Bikini Tan");
        AddAll(ChaListDefine.CategoryNo.mt_underhair, "None", "Trimmed", "Natural");

        string[] brows = { "Normal", "Angry", "Sad", "Surprised", "Troubled", "Smug" };
        string[] eyes = { "Normal", "Smile", "Closed Smile", "Angry", "Sad", "Surprised", "Wink L", "Wink R", "Sleepy", "Closed" };
        string[] mouths = { "Normal", "Smile", "Open Smile", "Frown", "Pout", "Surprised O", "Grin", "Cat Mouth", "Tongue Out", "Gritted", "Small Open", "Wide Open" };
        for (int i = 0; i < brows.Length; i++) lstEyebrowPtn.Add(new ListInfoBase(i, brows[i]));
        for (int i = 0; i < eyes.Length; i++) lstEyesPtn.Add(new ListInfoBase(i, eyes[i]));
        for (int i = 0; i < mouths.Length; i++) lstMouthPtn.Add(new ListInfoBase(i, mouths[i]));
    }
}
