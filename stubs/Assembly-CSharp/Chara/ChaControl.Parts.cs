// Stand-in for the game's ChaControl part loading: clothes, hair and accessory objects rebuilt from the list catalog.
using System;
using UnityEngine;

public partial class ChaControl
{
    public static readonly string[] ClothesKindNames = { "top", "bot", "bra", "shorts", "gloves", "panst", "socks", "shoes_inner", "shoes_outer" };
    private static readonly string[] HairKindNames = { "B", "F", "S", "O" };

    // clothes boxes in the character's space: centre, size
    private static readonly Vector3[] ClothesBox =
    {
        new Vector3(0f, 1.25f, 0f), new Vector3(0.4f, 0.36f, 0.27f),
        new Vector3(0f, 0.84f, 0f), new Vector3(0.42f, 0.3f, 0.29f),
        new Vector3(0f, 1.24f, 0.02f), new Vector3(0.36f, 0.14f, 0.25f),
        new Vector3(0f, 0.88f, 0f), new Vector3(0.37f, 0.12f, 0.26f),
        new Vector3(0f, 0.73f, 0f), new Vector3(1.2f, 0.08f, 0.1f),
        new Vector3(0f, 0.5f, 0f), new Vector3(0.32f, 0.8f, 0.2f),
        new Vector3(0f, 0.16f, 0f), new Vector3(0.32f, 0.28f, 0.16f),
        new Vector3(0f, 0.04f, 0.03f), new Vector3(0.31f, 0.08f, 0.25f),
        new Vector3(0f, 0.045f, 0.03f), new Vector3(0.33f, 0.09f, 0.27f),
    };

    private GameObject _clothesRoot;
    private readonly int[] _builtClothes = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    private readonly int[] _builtHair = { -1, -1, -1, -1 };
    private readonly string[] _builtAcc = new string[ChaFileDefine.AccessorySlotCount];

    public static bool IsOnePiece(ListInfoBase info) { return info != null && info.GetInfoInt(ChaListDefine.KeyType.Coordinate) == 2; }

    // ------------------------------------------------------------------ clothes

    public void ChangeClothes(bool forceChange)
    {
        var parts = nowCoordinate.clothes.parts;
        int[] sub = nowCoordinate.clothes.subPartsId;
        for (int k = 0; k < parts.Length && k < objClothes.Length; k++)
        {
            if (lstCtrl.GetListInfo(ClothesCategory[k], parts[k].id) == null) parts[k].id = 0;
            ChangeClothes(k, parts[k].id, sub.Length > 0 ? sub[0] : 0, sub.Length > 1 ? sub[1] : 0, sub.Length > 2 ? sub[2] : 0, forceChange);
        }
    }

    public void ChangeClothes(int kind, int id, int subId01, int subId02, int subId03, bool forceChange)
    {
        if (kind < 0 || kind >= objClothes.Length) throw new ArgumentOutOfRangeException("kind", "clothes kind " + kind + " out of range (0.." + (objClothes.Length - 1) + ").");
        ListInfoBase info = lstCtrl.GetListInfo(ClothesCategory[kind], id);
        if (info == null) throw new ArgumentException("clothes id " + id + " is not in the part list (category " + (int)ClothesCategory[kind] + ").");
        var part = nowCoordinate.clothes.parts[kind];
        part.id = id;
        if (kind == 0) nowCoordinate.clothes.subPartsId = new[] { subId01, subId02, subId03 };
        if (kind == 0) _notBot = IsOnePiece(info);

        bool suppressed = kind == 1 && _notBot && (objClothes[1] == null || _builtClothes[1] != id);
        if (suppressed || id == 0)
        {
            DestroyPart(objClothes, kind);
            _builtClothes[kind] = suppressed ? -1 : 0;
        }
        else if (forceChange || objClothes[kind] == null || _builtClothes[kind] != id)
        {
            DestroyPart(objClothes, kind);
            objClothes[kind] = BuildClothes(kind, info);
            _builtClothes[kind] = id;
        }
        ChangeCustomClothes(true, kind, true, false, false, false, false);
        UpdateClothesVisibility();
    }

    private GameObject BuildClothes(int kind, ListInfoBase info)
    {
        if (_clothesRoot == null)
        {
            _clothesRoot = new GameObject("ct_clothes");
            _clothesRoot.transform.SetParent(transform, false);
        }
        string kn = ClothesKindNames[kind];
        var go = new GameObject("ct_" + kn);
        go.transform.SetParent(_clothesRoot.transform, false);
        string asset = info.GetInfo(ChaListDefine.KeyType.MainData);
        var mat = StandInAssets.NewMaterial("c_m_" + asset, StandInAssets.ClothesShader, Color.white, "t_" + asset);
        mat.SetFloat("_alpha_a", 1f);
        mat.SetFloat("_alpha_b", 1f);
        mat.SetFloat("_Cutoff", 0.5f);
        mat.SetTexture("_AlphaMask", StandInAssets.Tex("t_" + asset + "_mask"));
        mat.EnableKeyword("_ALPHA_A_ON");
        mat.EnableKeyword("_ALPHA_B_ON");
        Mesh mesh = StandInAssets.Box("o_" + kn + "_" + info.Id.ToString("000"), ClothesBox[kind * 2], ClothesBox[kind * 2 + 1]);
        StandInAssets.MakeRenderer("o_" + kn + "_a", go.transform, mesh, mat, true, GetFKBones().ToArray(), dictBone["cf_j_hips"]);
        return go;
    }

    public void ChangeCustomClothes(bool main, int kind, bool updateColor, bool updateTex01, bool updateTex02, bool updateTex03, bool updateTex04)
    {
        if (kind < 0 || kind >= objClothes.Length) throw new ArgumentOutOfRangeException("kind");
        GameObject go = objClothes[kind];
        if (go == null) return;
        var ci = nowCoordinate.clothes.parts[kind].colorInfo;
        string[] props = { "_Color", "_Color2", "_Color3", "_Color4" };
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                for (int i = 0; i < ci.Length && i < props.Length; i++)
                {
                    if (updateColor) m.SetColor(props[i], ci[i].baseColor);
                    bool tex = i == 0 ? updateTex01 : i == 1 ? updateTex02 : i == 2 ? updateTex03 : updateTex04;
                    if (tex) m.SetTexture("_PatternMask" + (i + 1), StandInAssets.Tex("pattern_" + ci[i].pattern.ToString("00")));
                }
            }
    }

    public void SetClothesState(int clothesKind, byte state, bool next = true)
    {
        byte[] st = fileStatus.clothesState;
        if (clothesKind < 0 || clothesKind >= st.Length) throw new ArgumentOutOfRangeException("clothesKind");
        byte s = state > 2 ? (byte)2 : state;
        // gloves and shoes have no half-off state
        if (s == 1 && (clothesKind == 4 || clothesKind == 7 || clothesKind == 8)) s = 2;
        st[clothesKind] = s;
        UpdateClothesVisibility();
    }

    public void SetClothesStateAll(byte state)
    {
        for (int k = 0; k < fileStatus.clothesState.Length; k++) SetClothesState(k, state, false);
    }

    /// <summary>Shows/hides clothes per clothesState and notBot, and recomputes the body alpha mask floats.</summary>
    public void UpdateClothesVisibility()
    {
        byte[] st = fileStatus.clothesState;
        for (int k = 0; k < objClothes.Length; k++)
        {
            GameObject go = objClothes[k];
            if (go == null) continue;
            byte s = k < st.Length ? st[k] : (byte)0;
            go.SetActive(s < 2 && !(k == 1 && _notBot));
            go.transform.localScale = s == 1 ? new Vector3(1f, 0.6f, 1f) : Vector3.one;
        }
        if (customMatBody == null) return;
        float a = Worn(0) ? 0f : 1f;
        float b = Worn(1) || (Worn(0) && _notBot) ? 0f : 1f;
        customMatBody.SetFloat("_alpha_a", a);
        customMatBody.SetFloat("_alpha_b", b);
        if (a > 0f) customMatBody.EnableKeyword("_ALPHA_A_ON"); else customMatBody.DisableKeyword("_ALPHA_A_ON");
        if (b > 0f) customMatBody.EnableKeyword("_ALPHA_B_ON"); else customMatBody.DisableKeyword("_ALPHA_B_ON");
    }

    private bool Worn(int kind)
    {
        GameObject go = objClothes[kind];
        return go != null && go.activeSelf && fileStatus.clothesState[kind] == 0;
    }

    private static void DestroyPart(GameObject[] arr, int i)
    {
        if (arr[i] != null) UnityEngine.Object.Destroy(arr[i]);
        arr[i] = null;
    }

    // ------------------------------------------------------------------ hair

    public bool ChangeHair(int kind, int id, bool forceChange)
    {
        if (kind < 0 || kind >= objHair.Length) throw new ArgumentOutOfRangeException("kind", "hair kind " + kind + " out of range (0.." + (objHair.Length - 1) + ").");
        var cat = (ChaListDefine.CategoryNo)((int)ChaListDefine.CategoryNo.bo_hair_b + kind);
        fileHair.parts[kind].id = id;
        ListInfoBase info = Part(cat, ref fileHair.parts[kind].id, "hair" + kind);
        if (!forceChange && objHair[kind] != null && _builtHair[kind] == id) return true;
        DestroyPart(objHair, kind);
        _builtHair[kind] = id;
        if (kind == 3 && id == 0) return true;   // option hair 0 = none
        objHair[kind] = BuildHair(kind, info);
        ChangeSettingHairColor(kind, true, true, true);
        return true;
    }

    private GameObject BuildHair(int kind, ListInfoBase info)
    {
        string asset = info.GetInfo(ChaListDefine.KeyType.MainData);
        var go = new GameObject("ct_hair" + HairKindNames[kind]);
        go.transform.SetParent(dictBone["cf_s_head"], false);
        var mat = StandInAssets.NewMaterial("c_m_hair_" + HairKindNames[kind], StandInAssets.HairShader, Color.white, "t_" + asset);
        Vector3 c = kind == 0 ? new Vector3(0f, 0.05f - 0.05f * (info.Id % 3), -0.08f) : kind == 1 ? new Vector3(0f, 0.16f, 0.08f)
            : kind == 2 ? new Vector3(0f, 0.08f, 0.02f) : new Vector3(0f, 0.22f, 0f);
        Vector3 s = kind == 0 ? new Vector3(0.2f, 0.3f + 0.1f * (info.Id % 2), 0.08f) : kind == 1 ? new Vector3(0.18f, 0.08f, 0.05f)
            : kind == 2 ? new Vector3(0.22f, 0.15f, 0.05f) : new Vector3(0.03f, 0.06f, 0.03f);
        StandInAssets.MakeRenderer("o_hair_" + asset, go.transform, StandInAssets.Box("o_hair_" + asset, c, s), mat, false, null, null);
        if (kind == 0)
        {
            // a short bone chain that sways
            Transform prev = go.transform;
            for (int i = 0; i < 3; i++)
            {
                var b = new GameObject("cf_j_hair_b_0" + i);
                b.transform.SetParent(prev, false);
                b.transform.localPosition = i == 0 ? new Vector3(0f, 0.1f, -0.1f) : new Vector3(0f, -0.08f, 0f);
                prev = b.transform;
            }
            var db = go.AddComponent<DynamicBone>();
            db.m_Root = go.transform.GetChild(1);
            db.m_Damping = 0.1f; db.m_Elasticity = 0.05f; db.m_Stiffness = 0.3f; db.m_Radius = 0.02f;
        }
        return go;
    }

    public void ChangeSettingHairColor(int parts, bool c00, bool c01, bool c02)
    {
        if (parts < 0 || parts >= objHair.Length) throw new ArgumentOutOfRangeException("parts");
        GameObject go = objHair[parts];
        if (go == null) return;
        var p = fileHair.parts[parts];
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (c00) SetColor(r, "_Color", p.baseColor);
            if (c01) SetColor(r, "_Color2", p.startColor);
            if (c02) SetColor(r, "_Color3", p.endColor);
            SetColor(r, "_LineColor", p.outlineColor);
        }
    }

    // ------------------------------------------------------------------ accessories

    public string GetAccessoryDefaultParentStr(int type, int id)
    {
        ListInfoBase info = lstCtrl.GetListInfo((ChaListDefine.CategoryNo)type, id);
        return info != null ? info.GetInfo(ChaListDefine.KeyType.Parent) : "";
    }

    public ChaAccessoryComponent GetAccessoryComponent(int parts)
    {
        if (parts < 0 || parts >= objAccessory.Length || objAccessory[parts] == null) return null;
        return objAccessory[parts].GetComponent<ChaAccessoryComponent>();
    }

    /// <summary>Rebuilds every slot whose type/id/parent changed (all of them when forced), then colours, moves and visibility.</summary>
    public void ChangeAccessory(bool forceChange)
    {
        var parts = nowCoordinate.accessory.parts;
        for (int s = 0; s < parts.Length && s < objAccessory.Length; s++)
        {
            var p = parts[s];
            string key = p.type + "/" + p.id + "/" + p.parentKey;
            if (!forceChange && _builtAcc[s] == key && (objAccessory[s] != null || IsEmptyAcc(p.type))) continue;
            try { BuildAccessory(s, p.type, p.id, p.parentKey); }
            catch (ArgumentException e)
            {
                Debug.LogWarning("ChaControl.ChangeAccessory slot " + s + ": " + e.Message);
                DestroyPart(objAccessory, s);
                _builtAcc[s] = key;
            }
        }
        UpdateAccessoryVisibility();
    }

    public bool ChangeAccessory(int slotNo, int type, int id, string parentKey, bool forceChange = false)
    {
        if (slotNo < 0 || slotNo >= objAccessory.Length) throw new ArgumentOutOfRangeException("slotNo", "accessory slot " + slotNo + " out of range (0.." + (objAccessory.Length - 1) + ").");
        var p = nowCoordinate.accessory.parts[slotNo];
        if (IsEmptyAcc(type)) { type = (int)ChaListDefine.CategoryNo.ao_none; id = 0; parentKey = ""; }
        else
        {
            ListInfoBase info = lstCtrl.GetListInfo((ChaListDefine.CategoryNo)type, id);
            if (info == null || type < (int)ChaListDefine.CategoryNo.ao_hair || type > (int)ChaListDefine.CategoryNo.ao_kokan)
                throw new ArgumentException("accessory type " + type + " id " + id + " is not in the part list.");
            if (string.IsNullOrEmpty(parentKey)) parentKey = info.GetInfo(ChaListDefine.KeyType.Parent);
            if (GetBone(parentKey) == null) throw new ArgumentException("accessory parent '" + parentKey + "' is not a bone of this character.");
        }
        bool changedItem = p.type != type || p.id != id;
        p.type = type; p.id = id; p.parentKey = parentKey ?? "";
        if (changedItem) p.addMove = ChaFileAccessory.PartsInfo.NewMove();
        string key = p.type + "/" + p.id + "/" + p.parentKey;
        if (forceChange || _builtAcc[slotNo] != key) BuildAccessory(slotNo, p.type, p.id, p.parentKey);
        UpdateAccessoryVisibility();
        return true;
    }

    private static bool IsEmptyAcc(int type) { return type == (int)ChaListDefine.CategoryNo.ao_none || type == 0; }

    private void BuildAccessory(int slot, int type, int id, string parentKey)
    {
        DestroyPart(objAccessory, slot);
        _builtAcc[slot] = type + "/" + id + "/" + parentKey;
        if (IsEmptyAcc(type)) return;
        ListInfoBase info = lstCtrl.GetListInfo((ChaListDefine.CategoryNo)type, id);
        if (info == null) throw new ArgumentException("accessory type " + type + " id " + id + " is not in the part list.");
        Transform anchor = GetBone(string.IsNullOrEmpty(parentKey) ? info.GetInfo(ChaListDefine.KeyType.Parent) : parentKey);
        if (anchor == null) throw new ArgumentException("accessory parent '" + parentKey + "' is not a bone of this character.");
        string asset = info.GetInfo(ChaListDefine.KeyType.MainData);
        var go = new GameObject("ca_slot" + slot.ToString("00"));
        go.transform.SetParent(anchor, false);
        var cmp = go.AddComponent<ChaAccessoryComponent>();
        var m1 = new GameObject("N_move").transform;
        m1.SetParent(go.transform, false);
        var m2 = new GameObject("N_move2").transform;
        m2.SetParent(m1, false);
        var mat = StandInAssets.NewMaterial("c_m_" + asset, StandInAssets.ItemShader, Color.white, "t_" + asset);
        float size = 0.03f + 0.01f * (id % 3);
        Renderer r = StandInAssets.MakeRenderer("o_" + asset, m2, StandInAssets.Box("o_" + asset, Vector3.zero, new Vector3(size * 2f, size, size)), mat, false, null, null);
        cmp.rendNormal = new[] { r };
        cmp.trfMove01 = m1;
        cmp.trfMove02 = m2;
        objAccessory[slot] = go;
        ChangeAccessoryColor(slot);
        UpdateAccessoryMoveFromInfo(slot);
    }

    public bool ChangeAccessoryParent(int slotNo, string parentStr)
    {
        if (slotNo < 0 || slotNo >= objAccessory.Length) throw new ArgumentOutOfRangeException("slotNo");
        var p = nowCoordinate.accessory.parts[slotNo];
        Transform anchor = GetBone(parentStr);
        if (anchor == null)
        {
            // keep the file on the parent the object really hangs from
            string built = _builtAcc[slotNo];
            if (built != null && objAccessory[slotNo] != null) p.parentKey = built.Substring(built.IndexOf('/', built.IndexOf('/') + 1) + 1);
            throw new ArgumentException("accessory parent '" + parentStr + "' is not a bone of this character.");
        }
        p.parentKey = parentStr;
        _builtAcc[slotNo] = p.type + "/" + p.id + "/" + p.parentKey;
        if (objAccessory[slotNo] != null) objAccessory[slotNo].transform.SetParent(anchor, false);
        return true;
    }

    public bool ChangeAccessoryColor(int slotNo)
    {
        ChaAccessoryComponent cmp = GetAccessoryComponent(slotNo);
        if (cmp == null) return false;
        Color[] c = nowCoordinate.accessory.parts[slotNo].color;
        string[] props = { "_Color", "_Color2", "_Color3", "_Color4" };
        foreach (Renderer r in cmp.rendNormal)
            for (int i = 0; i < props.Length && c != null && i < c.Length; i++) SetColor(r, props[i], c[i]);
        return true;
    }

    public bool UpdateAccessoryMoveFromInfo(int slotNo)
    {
        ChaAccessoryComponent cmp = GetAccessoryComponent(slotNo);
        if (cmp == null) return false;
        Vector3[,] mv = nowCoordinate.accessory.parts[slotNo].addMove;
        Transform[] t = { cmp.trfMove01, cmp.trfMove02 };
        for (int i = 0; i < 2 && mv != null && i < mv.GetLength(0); i++)
        {
            if (t[i] == null) continue;
            t[i].localPosition = mv[i, 0];
            t[i].localEulerAngles = mv[i, 1];
            t[i].localScale = mv[i, 2];
        }
        return true;
    }

    public void UpdateAccessoryVisibility()
    {
        bool[] show = fileStatus.showAccessory;
        for (int s = 0; s < objAccessory.Length; s++)
            if (objAccessory[s] != null) objAccessory[s].SetActive(s >= show.Length || show[s]);
    }
}
