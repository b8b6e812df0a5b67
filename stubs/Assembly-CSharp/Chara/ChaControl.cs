// Stand-in for the game's ChaControl: applies the character file to the stand-in body (face, body, hair, clothes, accessories, expression).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ChaControl : ChaInfo
{
    public SkinnedMeshRenderer rendFace;
    public Renderer rendEyebrow, rendEyelineUp, rendEyelineDown, rendHiUp, rendHiDown, rendTears;
    public Renderer[] rendWhite, rendPupil;

    private bool _notBot;
    private int _syncedLoadVersion = -1;
    private readonly Dictionary<string, int> _applied = new Dictionary<string, int>();
    private bool[] _faceColorFlags = new bool[7], _faceTexFlags = new bool[7], _faceLayoutFlags = new bool[3];
    private bool[] _bodyColorFlags = new bool[6], _bodyTexFlags = new bool[5];

    /// <summary>True while a one-piece top suppresses the bottom (kind 1).</summary>
    public bool notBot
    {
        get { return _notBot; }
        set { _notBot = value; UpdateClothesVisibility(); }
    }

    public float skinGloss
    {
        get { return fileBody.skinGlossPower; }
        set { fileBody.skinGlossPower = value; ChangeSettingSkinGloss(); }
    }

    public float wetRate
    {
        get { return fileStatus.skinTuyaRate; }
        set { fileStatus.skinTuyaRate = Mathf.Clamp01(value); if (customMatBody != null) customMatBody.SetFloat("_WetRate", fileStatus.skinTuyaRate); }
    }

    public float cheekGloss
    {
        get { return fileFace.cheekGlossPower; }
        set { fileFace.cheekGlossPower = value; ChangeCheekGloss(); }
    }

    // ------------------------------------------------------------------ setup / reload

    /// <summary>Builds the body for a file (called by Manager.Character.CreateChara).</summary>
    public void Initialize(byte _sex, int id, ChaFileControl file, ChaListControl list)
    {
        sex = _sex;
        chaID = id;
        lstCtrl = list;
        chaFile = file;
        chaFile.beforeSave = PersistNowCoordinate;
        SyncFileRefs();
        BuildBody();
        Reload(false, false, false, false);
    }

    private void SyncFileRefs()
    {
        fileFace = chaFile.custom.face;
        fileBody = chaFile.custom.body;
        fileHair = chaFile.custom.hair;
        fileStatus = chaFile.status;
        fileParam = chaFile.parameter;
        if (nowCoordinate == null || _syncedLoadVersion != chaFile.loadVersion)
        {
            _syncedLoadVersion = chaFile.loadVersion;
            nowCoordinate = new ChaFileCoordinate();
            int t = Mathf.Clamp(fileStatus.coordinateType, 0, chaFile.coordinate.Length - 1);
            if (chaFile.coordinate[t] != null) nowCoordinate.CopyFrom(chaFile.coordinate[t]);
        }
    }

    /// <summary>Writes the live coordinate back into its slot of the file (before the file is saved).</summary>
    public void PersistNowCoordinate()
    {
        if (chaFile == null || nowCoordinate == null || _syncedLoadVersion != chaFile.loadVersion) return;
        int t = fileStatus.coordinateType;
        if (t < 0 || t >= chaFile.coordinate.Length) return;
        if (chaFile.coordinate[t] == null) chaFile.coordinate[t] = new ChaFileCoordinate();
        if (!ReferenceEquals(chaFile.coordinate[t], nowCoordinate)) chaFile.coordinate[t].CopyFrom(nowCoordinate);
    }

    public void Reload(bool noChangeClothes = false, bool noChangeHead = false, bool noChangeHair = false, bool noChangeBody = false)
    {
        SyncFileRefs();
        if (!noChangeBody)
        {
            UpdateShapeBody();
            UpdateBustSoftnessAndGravity();
            for (int i = 0; i < _bodyColorFlags.Length; i++) _bodyColorFlags[i] = true;
            for (int i = 0; i < _bodyTexFlags.Length; i++) _bodyTexFlags[i] = true;
            ChangeSettingUnderhair();
            ChangeSettingUnderhairColor();
            ChangeSettingNipColor();
            ChangeNipRate();
            ChangeSettingSkinGloss();
            wetRate = fileStatus.skinTuyaRate;
            for (int i = 0; i < 5; i++) ApplySiru(i);
        }
        if (!noChangeHead)
        {
            ChangeHead(fileFace.headId, true);
        }
        if (!noChangeHair)
            for (int k = 0; k < objHair.Length; k++) ChangeHair(k, fileHair.parts[k].id, true);
        if (!noChangeClothes)
        {
            ChangeClothes(true);
            ChangeAccessory(true);
            _appliedCoordinate = nowCoordinate;
        }
        LateUpdateForce();
    }

    // ------------------------------------------------------------------ list helpers

    private static readonly ChaListDefine.CategoryNo[] ClothesCategory =
    {
        ChaListDefine.CategoryNo.co_top, ChaListDefine.CategoryNo.co_bot, ChaListDefine.CategoryNo.co_bra,
        ChaListDefine.CategoryNo.co_shorts, ChaListDefine.CategoryNo.co_gloves, ChaListDefine.CategoryNo.co_panst,
        ChaListDefine.CategoryNo.co_socks, ChaListDefine.CategoryNo.co_shoes, ChaListDefine.CategoryNo.co_shoes,
    };

    /// <summary>Looks the id up in the list; an unknown id is put back to the last applied one and rejected.</summary>
    private ListInfoBase Part(ChaListDefine.CategoryNo cat, ref int id, string key)
    {
        ListInfoBase info = lstCtrl != null ? lstCtrl.GetListInfo(cat, id) : null;
        if (info == null)
        {
            int bad = id, prev;
            if (_applied.TryGetValue(key, out prev)) id = prev;
            throw new ArgumentException(key + ": id " + bad + " is not in the part list (category " + (int)cat + " " + cat + ").");
        }
        _applied[key] = id;
        return info;
    }

    private static void SetTex(Renderer r, string prop, string tex)
    {
        if (r != null && r.sharedMaterial != null) r.sharedMaterial.SetTexture(prop, StandInAssets.Tex(tex));
    }

    private static void SetColor(Renderer r, string prop, Color c)
    {
        if (r != null && r.sharedMaterial != null) r.sharedMaterial.SetColor(prop, c);
    }

    private static void SetFloat(Renderer r, string prop, float v)
    {
        if (r != null && r.sharedMaterial != null) r.sharedMaterial.SetFloat(prop, v);
    }

    // ------------------------------------------------------------------ face

    public void UpdateShapeFace()
    {
        if (rendFace == null || rendFace.sharedMesh == null) return;
        float[] v = fileFace.shapeValueFace;
        for (int i = 0; i < v.Length && i < ChaFileDefine.cf_headshapename.Length; i++)
        {
            int idx = rendFace.sharedMesh.GetBlendShapeIndex("shape_" + ChaFileDefine.cf_headshapename[i]);
            if (idx >= 0) rendFace.SetBlendShapeWeight(idx, Mathf.Clamp01(v[i]) * 100f);
        }
    }

    public bool ChangeHead(int _headId, bool forceChange)
    {
        fileFace.headId = _headId;
        Part(ChaListDefine.CategoryNo.bo_head, ref fileFace.headId, "headId");
        customMatFace.SetTexture("_MainTex", StandInAssets.Tex("cf_face_" + fileFace.headId.ToString("00") + "_t"));
        objHead.transform.localScale = new Vector3(1f + 0.03f * (fileFace.headId % 3 - 1), 1f, 1f);
        UpdateShapeFace();
        ChangeSettingEyebrow(); ChangeSettingEyebrowColor();
        ChangeSettingEyelineUp(); ChangeSettingEyelineDown(); ChangeSettingEyelineColor();
        ChangeSettingNose();
        ChangeSettingEye(true, true, true);
        ChangeSettingWhiteOfEye(true, true);
        ChangeSettingEyeHiUp(); ChangeSettingEyeHiUpColor(); ChangeSettingEyeHiDown(); ChangeSettingEyeHiDownColor();
        ChangeSettingEyeHLUpPosY(); ChangeSettingEyeHLDownPosY();
        ChangeSettingEyeHighlight();
        ChangeCheekGloss();
        ChangeTearsRate(fileStatus.tearsLv);
        ChangeHohoAkaRate(fileStatus.hohoAkaRate);
        AddUpdateCMFaceColorFlags(true, true, true, true, true, true, true);
        AddUpdateCMFaceTexFlags(true, true, true, true, true, true, true);
        AddUpdateCMFaceLayoutFlags(true, true, true);
        ApplyExpression();
        return true;
    }

    public void ChangeSettingEyebrow()
    {
        Part(ChaListDefine.CategoryNo.mt_eyebrow, ref fileFace.eyebrowId, "eyebrowId");
        SetTex(rendEyebrow, "_MainTex", "eyebrow_" + fileFace.eyebrowId.ToString("00"));
    }
    public void ChangeSettingEyebrowColor() { SetColor(rendEyebrow, "_Color", fileFace.eyebrowColor); }

    public void ChangeSettingEyelineUp()
    {
        Part(ChaListDefine.CategoryNo.mt_eyeline_up, ref fileFace.eyelineUpId, "eyelineUpId");
        SetTex(rendEyelineUp, "_MainTex", "eyeline_up_" + fileFace.eyelineUpId.ToString("00"));
    }
    public void ChangeSettingEyelineDown()
    {
        Part(ChaListDefine.CategoryNo.mt_eyeline_down, ref fileFace.eyelineDownId, "eyelineDownId");
        SetTex(rendEyelineDown, "_MainTex", "eyeline_down_" + fileFace.eyelineDownId.ToString("00"));
        if (rendEyelineDown != null) rendEyelineDown.enabled = fileFace.eyelineDownId != 0;
    }
    public void ChangeSettingEyelineColor()
    {
        SetColor(rendEyelineUp, "_Color", fileFace.eyelineColor);
        SetColor(rendEyelineDown, "_Color", fileFace.eyelineColor);
    }

    public void ChangeSettingNose()
    {
        Part(ChaListDefine.CategoryNo.mt_nose, ref fileFace.noseId, "noseId");
        customMatFace.SetTexture("_NoseTex", StandInAssets.Tex("nose_" + fileFace.noseId.ToString("00")));
    }

    /// <summary>Flags: the pupil texture, the gradation texture, the colours (with the gradation values and the layout).</summary>
    public void ChangeSettingEye(bool _updateEyeTex, bool _updateGradTex, bool _updateColor)
    {
        for (byte lr = 0; lr < 2; lr++) ChangeSettingEye(lr, _updateEyeTex, _updateGradTex, _updateColor);
    }

    public void ChangeSettingEye(byte lr, bool _updateEyeTex, bool _updateGradTex, bool _updateColor)
    {
        if (lr > 1) throw new ArgumentOutOfRangeException("lr", "eye index must be 0 (left) or 1 (right).");
        ChaFileFace.PupilInfo p = fileFace.pupil[lr];
        Renderer r = rendPupil[lr];
        if (_updateEyeTex)
        {
            Part(ChaListDefine.CategoryNo.mt_eye, ref p.id, "pupil" + lr);
            SetTex(r, "_MainTex", "hitomi_" + p.id.ToString("00"));
        }
        if (_updateGradTex)
        {
            Part(ChaListDefine.CategoryNo.mt_eye_gradation, ref p.gradMaskId, "gradation" + lr);
            SetTex(r, "_GradTex", "hitomi_grad_" + p.gradMaskId.ToString("00"));
        }
        if (_updateColor)
        {
            SetColor(r, "_Color", p.baseColor);
            SetColor(r, "_Color2", p.subColor);
            SetFloat(r, "_GradBlend", p.gradBlend);
            SetFloat(r, "_GradOffsetY", p.gradOffsetY);
            SetFloat(r, "_GradScale", p.gradScale);
            SetFloat(r, "_OffsetX", fileFace.pupilX);
            SetFloat(r, "_OffsetY", fileFace.pupilY);
            SetFloat(r, "_ScaleX", fileFace.pupilWidth);
            SetFloat(r, "_ScaleY", fileFace.pupilHeight);
            if (r != null) r.transform.localScale = new Vector3(0.5f + fileFace.pupilWidth, 0.5f + fileFace.pupilHeight, 1f);
        }
    }

    public void ChangeSettingWhiteOfEye(bool _updateTex, bool _updateColor)
    {
        if (_updateTex) Part(ChaListDefine.CategoryNo.mt_eye_white, ref fileFace.whiteId, "whiteId");
        for (int lr = 0; lr < 2; lr++)
        {
            if (_updateTex) SetTex(rendWhite[lr], "_MainTex", "eye_white_" + fileFace.whiteId.ToString("00"));
            if (_updateColor) { SetColor(rendWhite[lr], "_Color", fileFace.whiteBaseColor); SetColor(rendWhite[lr], "_Color2", fileFace.whiteSubColor); }
        }
    }

    public void ChangeSettingEyeHiUp()
    {
        Part(ChaListDefine.CategoryNo.mt_eye_hi_up, ref fileFace.hlUpId, "hlUpId");
        SetTex(rendHiUp, "_MainTex", "eye_hi_up_" + fileFace.hlUpId.ToString("00"));
    }
    public void ChangeSettingEyeHiUpColor() { SetColor(rendHiUp, "_Color", fileFace.hlUpColor); }
    public void ChangeSettingEyeHiDown()
    {
        Part(ChaListDefine.CategoryNo.mt_eye_hi_down, ref fileFace.hlDownId, "hlDownId");
        SetTex(rendHiDown, "_MainTex", "eye_hi_down_" + fileFace.hlDownId.ToString("00"));
    }
    public void ChangeSettingEyeHiDownColor() { SetColor(rendHiDown, "_Color", fileFace.hlDownColor); }
    public void ChangeSettingEyeHLUpPosY() { SetFloat(rendHiUp, "_OffsetY", fileFace.hlUpY); }
    public void ChangeSettingEyeHLDownPosY() { SetFloat(rendHiDown, "_OffsetY", fileFace.hlDownY); }
    public void ChangeSettingEyePosX() { ChangeSettingEye(false, false, true); }
    public void ChangeSettingEyePosY() { ChangeSettingEye(false, false, true); }
    public void ChangeSettingEyeScaleWidth() { ChangeSettingEye(false, false, true); }
    public void ChangeSettingEyeScaleHeight() { ChangeSettingEye(false, false, true); }

    public void ChangeSettingEyeHighlight()
    {
        bool show = !fileStatus.hideEyesHighlight;
        if (rendHiUp != null) rendHiUp.enabled = show;
        if (rendHiDown != null) rendHiDown.enabled = show;
    }

    public void ChangeCheekGloss() { if (customMatFace != null) customMatFace.SetFloat("_CheekGloss", fileFace.cheekGlossPower); }

    public void ChangeTearsRate(float rate)
    {
        SetFloat(rendTears, "_TearsRate", rate);
        if (rendTears != null) rendTears.enabled = rate > 0f;
    }

    public void ChangeHohoAkaRate(float rate)
    {
        fileStatus.hohoAkaRate = Mathf.Clamp01(rate);
        if (customMatFace != null) customMatFace.SetFloat("_BlushRate", fileStatus.hohoAkaRate);
    }

    public void AddUpdateCMFaceColorFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02, bool inpCheek, bool inpLipLine, bool inpMole)
    {
        bool[] f = { inpBase, inpSub, inpPaint01, inpPaint02, inpCheek, inpLipLine, inpMole };
        for (int i = 0; i < f.Length; i++) _faceColorFlags[i] |= f[i];
    }

    public void AddUpdateCMFaceTexFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02, bool inpCheek, bool inpLipLine, bool inpMole)
    {
        bool[] f = { inpBase, inpSub, inpPaint01, inpPaint02, inpCheek, inpLipLine, inpMole };
        for (int i = 0; i < f.Length; i++) _faceTexFlags[i] |= f[i];
    }

    public void AddUpdateCMFaceLayoutFlags(bool inpPaint01, bool inpPaint02, bool inpMole)
    {
        _faceLayoutFlags[0] |= inpPaint01; _faceLayoutFlags[1] |= inpPaint02; _faceLayoutFlags[2] |= inpMole;
    }

    // ------------------------------------------------------------------ body

    // shape index -> bones it scales, axis mask (x,y,z) and scale range
    private static readonly object[] BodyShapeBones =
    {
        0, new[] { "cf_n_height" }, new Vector3(1f, 1f, 1f), 0.9f, 1.1f,
        1, new[] { "cf_s_head" }, new Vector3(1f, 1f, 1f), 0.85f, 1.15f,
        2, new[] { "cf_s_neck" }, new Vector3(1f, 0f, 0f), 0.8f, 1.2f,
        3, new[] { "cf_s_neck" }, new Vector3(0f, 0f, 1f), 0.8f, 1.2f,
        4, new[] { "cf_s_bust00_L", "cf_s_bust00_R" }, new Vector3(1f, 1f, 1f), 0.6f, 1.4f,
        14, new[] { "cf_s_spine03" }, new Vector3(1f, 0f, 0f), 0.85f, 1.15f,
        16, new[] { "cf_s_spine02" }, new Vector3(1f, 0f, 0f), 0.85f, 1.15f,
        20, new[] { "cf_s_waist01" }, new Vector3(1f, 0f, 0f), 0.8f, 1.2f,
        22, new[] { "cf_s_waist02" }, new Vector3(1f, 0f, 0f), 0.8f, 1.2f,
        26, new[] { "cf_s_thigh01_L", "cf_s_thigh01_R" }, new Vector3(1f, 0f, 1f), 0.8f, 1.2f,
        37, new[] { "cf_s_arm01_L", "cf_s_arm01_R" }, new Vector3(0f, 1f, 1f), 0.8f, 1.2f,
    };

    public void UpdateShapeBody()
    {
        float[] v = fileBody.shapeValueBody;
        var scales = new Dictionary<string, Vector3>();
        for (int i = 0; i < BodyShapeBones.Length; i += 5)
        {
            int idx = (int)BodyShapeBones[i];
            if (idx >= v.Length) continue;
            Vector3 mask = (Vector3)BodyShapeBones[i + 2];
            float s = Mathf.Lerp((float)BodyShapeBones[i + 3], (float)BodyShapeBones[i + 4], Mathf.Clamp01(v[idx]));
            foreach (string b in (string[])BodyShapeBones[i + 1])
            {
                Vector3 cur;
                if (!scales.TryGetValue(b, out cur)) cur = Vector3.one;
                scales[b] = new Vector3(mask.x > 0 ? s : cur.x, mask.y > 0 ? s : cur.y, mask.z > 0 ? s : cur.z);
            }
        }
        foreach (var kv in scales)
        {
            Transform t = GetBone(kv.Key);
            if (t != null) t.localScale = kv.Value;
        }
    }

    public void UpdateBustSoftnessAndGravity()
    {
        if (objBody == null) return;
        foreach (DynamicBone db in objBody.GetComponents<DynamicBone>())
        {
            db.m_Stiffness = Mathf.Lerp(0.8f, 0.05f, fileBody.bustSoftness);
            db.m_Gravity = new Vector3(0f, -0.01f * fileBody.bustWeight, 0f);
        }
    }

    public void ChangeSettingUnderhair()
    {
        Part(ChaListDefine.CategoryNo.mt_underhair, ref fileBody.underhairId, "underhairId");
        customMatBody.SetTexture("_UnderhairTex", StandInAssets.Tex("underhair_" + fileBody.underhairId.ToString("00")));
        customMatBody.SetFloat("_UnderhairVisible", fileStatus.underhair && fileBody.underhairId != 0 ? 1f : 0f);
    }
    public void ChangeSettingUnderhairColor() { customMatBody.SetColor("_UnderhairColor", fileBody.underhairColor); }
    public void ChangeSettingNipColor() { customMatBody.SetColor("_NipColor", fileBody.nipColor); }
    public void ChangeNipRate()
    {
        customMatBody.SetFloat("_NipVisible", fileStatus.nipple ? 1f : 0f);
        customMatBody.SetFloat("_UnderhairVisible", fileStatus.underhair && fileBody.underhairId != 0 ? 1f : 0f);
    }

    public void ChangeSettingSkinGloss()
    {
        if (customMatBody != null) customMatBody.SetFloat("_Glossiness", fileBody.skinGlossPower);
        if (customMatFace != null) customMatFace.SetFloat("_Glossiness", fileBody.skinGlossPower);
    }

    public void AddUpdateCMBodyColorFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02, bool inpSunburn, bool inpNail)
    {
        bool[] f = { inpBase, inpSub, inpPaint01, inpPaint02, inpSunburn, inpNail };
        for (int i = 0; i < f.Length; i++) _bodyColorFlags[i] |= f[i];
    }

    public void AddUpdateCMBodyTexFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02, bool inpSunburn)
    {
        bool[] f = { inpBase, inpSub, inpPaint01, inpPaint02, inpSunburn };
        for (int i = 0; i < f.Length; i++) _bodyTexFlags[i] |= f[i];
    }

    /// <summary>Applies the queued face/body colour, texture and layout updates now.</summary>
    public void LateUpdateForce()
    {
        try
        {
            if (_faceTexFlags[5]) Part(ChaListDefine.CategoryNo.mt_lipline, ref fileFace.lipLineId, "lipLineId");
            if (_faceTexFlags[6]) Part(ChaListDefine.CategoryNo.mt_mole, ref fileFace.moleId, "moleId");
            if (_bodyTexFlags[4]) Part(ChaListDefine.CategoryNo.mt_sunburn, ref fileBody.sunburnId, "sunburnId");
        }
        catch
        {
            ClearFlags();
            throw;
        }
        if (customMatFace != null)
        {
            if (_faceColorFlags[0]) customMatFace.SetColor("_Color", fileBody.skinMainColor);
            if (_faceColorFlags[1]) customMatFace.SetColor("_SubColor", fileBody.skinSubColor);
            if (_faceColorFlags[5]) customMatFace.SetColor("_LipLineColor", fileFace.lipLineColor);
            if (_faceColorFlags[6]) customMatFace.SetColor("_MoleColor", fileFace.moleColor);
            if (_faceTexFlags[5]) customMatFace.SetTexture("_LipLineTex", StandInAssets.Tex("lipline_" + fileFace.lipLineId.ToString("00")));
            if (_faceTexFlags[6]) customMatFace.SetTexture("_MoleTex", StandInAssets.Tex("mole_" + fileFace.moleId.ToString("00")));
            if (_faceLayoutFlags[2]) customMatFace.SetVector("_MoleLayout", fileFace.moleLayout);
        }
        if (customMatBody != null)
        {
            if (_bodyColorFlags[0])
            {
                customMatBody.SetColor("_Color", fileBody.skinMainColor);
                if (customMatFace != null) customMatFace.SetColor("_Color", fileBody.skinMainColor);
            }
            if (_bodyColorFlags[1]) customMatBody.SetColor("_SubColor", fileBody.skinSubColor);
            if (_bodyColorFlags[4]) customMatBody.SetColor("_SunburnColor", fileBody.sunburnColor);
            if (_bodyTexFlags[4]) customMatBody.SetTexture("_SunburnTex", StandInAssets.Tex("sunburn_" + fileBody.sunburnId.ToString("00")));
        }
        ClearFlags();
    }

    private void ClearFlags()
    {
        Array.Clear(_faceColorFlags, 0, _faceColorFlags.Length);
        Array.Clear(_faceTexFlags, 0, _faceTexFlags.Length);
        Array.Clear(_faceLayoutFlags, 0, _faceLayoutFlags.Length);
        Array.Clear(_bodyColorFlags, 0, _bodyColorFlags.Length);
        Array.Clear(_bodyTexFlags, 0, _bodyTexFlags.Length);
    }

    private ChaFileCoordinate _appliedCoordinate;

    /// <summary>Re-applies clothes colours and accessory colours/moves when nowCoordinate was swapped for another object.</summary>
    private void ReapplyCoordinateLooks()
    {
        _appliedCoordinate = nowCoordinate;
        if (nowCoordinate == null) return;
        for (int k = 0; k < objClothes.Length; k++) ChangeCustomClothes(true, k, true, false, false, false, false);
        for (int s = 0; s < objAccessory.Length; s++) { ChangeAccessoryColor(s); UpdateAccessoryMoveFromInfo(s); }
    }

    private void LateUpdate()
    {
        if (!ReferenceEquals(_appliedCoordinate, nowCoordinate)) ReapplyCoordinateLooks();
        bool any = false;
        foreach (bool b in _faceColorFlags) any |= b;
        foreach (bool b in _faceTexFlags) any |= b;
        foreach (bool b in _faceLayoutFlags) any |= b;
        foreach (bool b in _bodyColorFlags) any |= b;
        foreach (bool b in _bodyTexFlags) any |= b;
        if (!any) return;
        try { LateUpdateForce(); }
        catch (Exception e) { Debug.LogWarning("ChaControl: " + e.Message); }
    }

    // ------------------------------------------------------------------ juice

    public byte GetSiruFlags(ChaFileDefine.SiruParts parts)
    {
        int i = (int)parts;
        return i >= 0 && i < fileStatus.siruLv.Length ? fileStatus.siruLv[i] : (byte)0;
    }

    public void SetSiruFlags(ChaFileDefine.SiruParts parts, byte lv)
    {
        int i = (int)parts;
        if (i < 0 || i >= fileStatus.siruLv.Length) throw new ArgumentOutOfRangeException("parts");
        fileStatus.siruLv[i] = (byte)Mathf.Clamp(lv, 0, 2);
        ApplySiru(i);
    }

    private void ApplySiru(int i)
    {
        Material m = i == (int)ChaFileDefine.SiruParts.Face ? customMatFace : customMatBody;
        if (m != null) m.SetFloat("_Siru" + i, fileStatus.siruLv[i]);
    }

    // ------------------------------------------------------------------ expression

    private static void CheckPattern(List<ListInfoBase> list, int ptn, string what)
    {
        if (ptn < 0 || ptn >= list.Count)
            throw new ArgumentOutOfRangeException(what, what + " " + ptn + " is out of range (0.." + (list.Count - 1) + ").");
    }

    /// <summary>
    /// The blend argument is ignored in this stub: the pattern's blend shape jumps straight to full
    /// weight. The game's method passes blend on to its expression controller, which eases into the
    /// new pattern.
    /// </summary>
    public bool ChangeEyebrowPtn(int ptn, bool blend = true)
    {
        CheckPattern(lstCtrl.lstEyebrowPtn, ptn, "eyebrowPtn");
        fileStatus.eyebrowPtn = ptn;
        fileFace.eyebrowPtn = ptn;
        ApplyExpression();
        return true;
    }

    /// <summary>
    /// As with the eyebrows, blend is ignored here and the eye pattern switches at once. The game's
    /// method hands blend to its eye controller.
    /// </summary>
    public bool ChangeEyesPtn(int ptn, bool blend = true)
    {
        CheckPattern(lstCtrl.lstEyesPtn, ptn, "eyesPtn");
        fileStatus.eyesPtn = ptn;
        fileFace.eyesPtn = ptn;
        ApplyExpression();
        return true;
    }

    /// <summary>
    /// As with the eyebrows, blend is ignored here and the mouth pattern switches at once. The
    /// game's method hands blend to its mouth controller.
    /// </summary>
    public bool ChangeMouthPtn(int ptn, bool blend = true)
    {
        CheckPattern(lstCtrl.lstMouthPtn, ptn, "mouthPtn");
        fileStatus.mouthPtn = ptn;
        fileFace.mouthPtn = ptn;
        ApplyExpression();
        return true;
    }

    /// <summary>
    /// This stub only stores the flag and has nothing that blinks. In the game, the flag turns its
    /// eye-blink controller on or off.
    /// </summary>
    public void ChangeEyesBlinkFlag(bool blink) { fileStatus.eyesBlink = blink; }
    public void ChangeEyesOpenMax(float maxValue) { fileStatus.eyesOpenMax = Mathf.Clamp01(maxValue); ApplyExpression(); }
    public void ChangeMouthOpenMax(float maxValue) { fileStatus.mouthOpenMax = Mathf.Clamp01(maxValue); ApplyExpression(); }
    public void ChangeMouthFixed(bool fix) { fileStatus.mouthFixed = fix; }
    public void ChangeLookEyesPtn(int ptn) { fileFace.eyesLookPtn = ptn; }
    public void ChangeLookNeckPtn(int ptn) { fileFace.neckLookPtn = ptn; }

    /// <summary>Drives the face blend shapes from the expression state.</summary>
    public void ApplyExpression()
    {
        if (rendFace == null || rendFace.sharedMesh == null) return;
        Mesh m = rendFace.sharedMesh;
        SetPatternWeights(m, "eyebrow_ptn", lstCtrl.lstEyebrowPtn.Count, fileStatus.eyebrowPtn, 100f);
        SetPatternWeights(m, "eye_ptn", lstCtrl.lstEyesPtn.Count, fileStatus.eyesPtn, 100f * fileStatus.eyesOpenMax);
        SetPatternWeights(m, "mouth_ptn", lstCtrl.lstMouthPtn.Count, fileStatus.mouthPtn, 100f * Mathf.Max(0.2f, fileStatus.mouthOpenMax));
    }

    private void SetPatternWeights(Mesh m, string prefix, int count, int current, float weight)
    {
        for (int i = 0; i < count; i++)
        {
            int idx = m.GetBlendShapeIndex(prefix + i.ToString("00"));
            if (idx >= 0) rendFace.SetBlendShapeWeight(idx, i == current ? weight : 0f);
        }
    }

    // ------------------------------------------------------------------ coordinates

    public bool ChangeCoordinateType(ChaFileDefine.CoordinateType type, bool changeBackCoordinateType = true)
    {
        int t = (int)type;
        if (t < 0 || t >= chaFile.coordinate.Length) throw new ArgumentOutOfRangeException("type", "coordinate type " + t + " out of range (0.." + (chaFile.coordinate.Length - 1) + ").");
        fileStatus.coordinateType = t;
        nowCoordinate = new ChaFileCoordinate();
        if (chaFile.coordinate[t] != null) nowCoordinate.CopyFrom(chaFile.coordinate[t]);
        return true;
    }

    public bool ChangeCoordinateTypeAndReload(ChaFileDefine.CoordinateType type, bool changeBackCoordinateType = true)
    {
        ChangeCoordinateType(type, changeBackCoordinateType);
        ChangeClothes(true);
        ChangeAccessory(true);
        _appliedCoordinate = nowCoordinate;
        return true;
    }
}
