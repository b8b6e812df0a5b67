// Stand-in for the game's character prefab: the named bone hierarchy, body/face renderers and IK targets of a ChaControl.
using System.Collections.Generic;
using UnityEngine;

public partial class ChaControl
{
    /// <summary>Every named transform of the body, by name.</summary>
    public Dictionary<string, Transform> dictBone = new Dictionary<string, Transform>();

    // name, parent, local position (metres; the character faces +z, "_L" is +x)
    private static readonly object[] Skeleton =
    {
        "cf_j_root", null, 0f, 0f, 0f,
        "cf_n_height", "cf_j_root", 0f, 0f, 0f,
        "cf_j_hips", "cf_n_height", 0f, 0.95f, 0f,
        "cf_j_spine01", "cf_j_hips", 0f, 0.08f, 0f,
        "cf_s_spine01", "cf_j_spine01", 0f, 0f, 0f,
        "cf_j_spine02", "cf_j_spine01", 0f, 0.1f, 0f,
        "cf_s_spine02", "cf_j_spine02", 0f, 0f, 0f,
        "cf_j_spine03", "cf_j_spine02", 0f, 0.12f, 0f,
        "cf_s_spine03", "cf_j_spine03", 0f, 0f, 0f,
        "cf_j_neck", "cf_j_spine03", 0f, 0.14f, 0f,
        "cf_s_neck", "cf_j_neck", 0f, 0f, 0f,
        "cf_j_head", "cf_j_neck", 0f, 0.08f, 0f,
        "cf_s_head", "cf_j_head", 0f, 0f, 0f,
        "cf_j_faceroot", "cf_s_head", 0f, 0.08f, 0.02f,
        "cf_j_eye_L", "cf_j_faceroot", 0.032f, 0.01f, 0.07f,
        "cf_j_eye_R", "cf_j_faceroot", -0.032f, 0.01f, 0.07f,
        "cf_j_mouth", "cf_j_faceroot", 0f, -0.05f, 0.07f,
        "a_n_headtop", "cf_s_head", 0f, 0.2f, 0f,
        "a_n_headfront", "cf_s_head", 0f, 0.14f, 0.09f,
        "a_n_head", "cf_s_head", 0f, 0.1f, 0f,
        "a_n_headside", "cf_s_head", 0.09f, 0.12f, 0f,
        "a_n_megane", "cf_s_head", 0f, 0.09f, 0.1f,
        "a_n_earL", "cf_s_head", 0.085f, 0.07f, 0f,
        "a_n_earR", "cf_s_head", -0.085f, 0.07f, 0f,
        "a_n_mouth", "cf_s_head", 0f, 0.03f, 0.09f,
        "a_n_hair_pony", "cf_s_head", 0f, 0.14f, -0.1f,
        "a_n_hair_twin_L", "cf_s_head", 0.08f, 0.14f, -0.06f,
        "a_n_hair_twin_R", "cf_s_head", -0.08f, 0.14f, -0.06f,
        "a_n_hair_pin", "cf_s_head", 0.07f, 0.17f, 0.05f,
        "a_n_hair_pin_R", "cf_s_head", -0.07f, 0.17f, 0.05f,
        "a_n_neck", "cf_j_neck", 0f, 0.03f, 0.05f,
        "cf_d_bust00", "cf_j_spine02", 0f, 0.05f, 0.07f,
        "cf_s_bust00_L", "cf_d_bust00", 0.08f, 0f, 0f,
        "cf_j_bust01_L", "cf_s_bust00_L", 0f, 0f, 0.04f,
        "cf_j_bust02_L", "cf_j_bust01_L", 0f, 0f, 0.03f,
        "cf_s_bust00_R", "cf_d_bust00", -0.08f, 0f, 0f,
        "cf_j_bust01_R", "cf_s_bust00_R", 0f, 0f, 0.04f,
        "cf_j_bust02_R", "cf_j_bust01_R", 0f, 0f, 0.03f,
        "a_n_bust_f", "cf_d_bust00", 0f, 0f, 0.06f,
        "a_n_bust_b", "cf_j_spine02", 0f, 0.05f, -0.1f,
        "a_n_nip_L", "cf_j_bust02_L", 0f, 0f, 0.01f,
        "a_n_nip_R", "cf_j_bust02_R", 0f, 0f, 0.01f,
        "cf_j_shoulder_L", "cf_j_spine03", 0.04f, 0.1f, 0f,
        "cf_j_arm00_L", "cf_j_shoulder_L", 0.1f, 0f, 0f,
        "cf_s_arm01_L", "cf_j_arm00_L", 0.12f, 0f, 0f,
        "cf_j_forearm01_L", "cf_j_arm00_L", 0.25f, 0f, 0f,
        "cf_j_hand_L", "cf_j_forearm01_L", 0.22f, 0f, 0f,
        "cf_j_shoulder_R", "cf_j_spine03", -0.04f, 0.1f, 0f,
        "cf_j_arm00_R", "cf_j_shoulder_R", -0.1f, 0f, 0f,
        "cf_s_arm01_R", "cf_j_arm00_R", -0.12f, 0f, 0f,
        "cf_j_forearm01_R", "cf_j_arm00_R", -0.25f, 0f, 0f,
        "cf_j_hand_R", "cf_j_forearm01_R", -0.22f, 0f, 0f,
        "a_n_shoulder_L", "cf_j_shoulder_L", 0.05f, 0.02f, 0f,
        "a_n_arm_L", "cf_j_arm00_L", 0.12f, 0f, 0f,
        "a_n_elbo_L", "cf_j_forearm01_L", 0f, 0f, 0f,
        "a_n_hand_L", "cf_j_hand_L", 0.05f, 0f, 0f,
        "a_n_shoulder_R", "cf_j_shoulder_R", -0.05f, 0.02f, 0f,
        "a_n_arm_R", "cf_j_arm00_R", -0.12f, 0f, 0f,
        "a_n_elbo_R", "cf_j_forearm01_R", 0f, 0f, 0f,
        "a_n_hand_R", "cf_j_hand_R", -0.05f, 0f, 0f,
        "cf_j_waist01", "cf_j_hips", 0f, -0.02f, 0f,
        "cf_s_waist01", "cf_j_waist01", 0f, 0f, 0f,
        "cf_j_waist02", "cf_j_waist01", 0f, -0.08f, 0f,
        "cf_s_waist02", "cf_j_waist02", 0f, 0f, 0f,
        "a_n_waist_f", "cf_j_waist01", 0f, 0f, 0.1f,
        "a_n_waist_b", "cf_j_waist01", 0f, 0f, -0.1f,
        "a_n_kokan", "cf_j_waist02", 0f, -0.06f, 0.03f,
        "a_n_ana", "cf_j_waist02", 0f, -0.06f, -0.04f,
        "a_n_dan", "cf_j_waist02", 0f, -0.05f, 0.05f,
        "cf_j_thigh00_L", "cf_j_waist02", 0.09f, -0.05f, 0f,
        "cf_s_thigh01_L", "cf_j_thigh00_L", 0f, -0.2f, 0f,
        "cf_j_leg01_L", "cf_j_thigh00_L", 0f, -0.4f, 0f,
        "cf_j_leg03_L", "cf_j_leg01_L", 0f, -0.38f, 0f,
        "cf_j_foot_L", "cf_j_leg03_L", 0f, -0.04f, 0.02f,
        "cf_j_toes_L", "cf_j_foot_L", 0f, -0.03f, 0.1f,
        "cf_j_thigh00_R", "cf_j_waist02", -0.09f, -0.05f, 0f,
        "cf_s_thigh01_R", "cf_j_thigh00_R", 0f, -0.2f, 0f,
        "cf_j_leg01_R", "cf_j_thigh00_R", 0f, -0.4f, 0f,
        "cf_j_leg03_R", "cf_j_leg01_R", 0f, -0.38f, 0f,
        "cf_j_foot_R", "cf_j_leg03_R", 0f, -0.04f, 0.02f,
        "cf_j_toes_R", "cf_j_foot_R", 0f, -0.03f, 0.1f,
        "a_n_leg_L", "cf_j_thigh00_L", 0f, -0.2f, 0f,
        "a_n_knee_L", "cf_j_leg01_L", 0f, 0f, 0.05f,
        "a_n_ankle_L", "cf_j_leg03_L", 0f, 0f, 0f,
        "a_n_leg_R", "cf_j_thigh00_R", 0f, -0.2f, 0f,
        "a_n_knee_R", "cf_j_leg01_R", 0f, 0f, 0.05f,
        "a_n_ankle_R", "cf_j_leg03_R", 0f, 0f, 0f,
    };

    private static readonly string[] Fingers = { "thumb", "index", "middle", "ring", "little" };

    /// <summary>IK targets and the bone each one starts on.</summary>
    public static readonly string[,] IKTargets =
    {
        { "cf_t_hips", "cf_j_hips" },
        { "cf_t_shoulder_L", "cf_j_arm00_L" }, { "cf_t_elbo_L", "cf_j_forearm01_L" }, { "cf_t_hand_L", "cf_j_hand_L" },
        { "cf_t_shoulder_R", "cf_j_arm00_R" }, { "cf_t_elbo_R", "cf_j_forearm01_R" }, { "cf_t_hand_R", "cf_j_hand_R" },
        { "cf_t_waist_L", "cf_j_thigh00_L" }, { "cf_t_knee_L", "cf_j_leg01_L" }, { "cf_t_leg_L", "cf_j_leg03_L" },
        { "cf_t_waist_R", "cf_j_thigh00_R" }, { "cf_t_knee_R", "cf_j_leg01_R" }, { "cf_t_leg_R", "cf_j_leg03_R" },
    };

    /// <summary>Bones whose rotation the FK system drives (cf_j_* joints, in hierarchy order).</summary>
    public List<Transform> GetFKBones()
    {
        var list = new List<Transform>();
        foreach (var kv in dictBone)
            if (kv.Key.StartsWith("cf_j_") && kv.Key != "cf_j_root" && !kv.Key.StartsWith("cf_j_eye") && kv.Key != "cf_j_faceroot" && kv.Key != "cf_j_mouth")
                list.Add(kv.Value);
        return list;
    }

    public Transform GetBone(string name)
    {
        Transform t;
        return name != null && dictBone.TryGetValue(name, out t) && t != null ? t : null;
    }

    private void BuildBody()
    {
        var objBodyBone = new GameObject("BodyTop");
        objBodyBone.transform.SetParent(transform, false);
        animBody = objBodyBone.AddComponent<Animator>();
        for (int i = 0; i < Skeleton.Length; i += 5)
        {
            string name = (string)Skeleton[i], parent = (string)Skeleton[i + 1];
            AddBone(name, parent == null ? objBodyBone.transform : dictBone[parent], new Vector3((float)Skeleton[i + 2], (float)Skeleton[i + 3], (float)Skeleton[i + 4]));
        }
        foreach (string side in new[] { "L", "R" })
        {
            float sx = side == "L" ? 1f : -1f;
            for (int f = 0; f < Fingers.Length; f++)
            {
                string prev = "cf_j_hand_" + side;
                for (int seg = 1; seg <= 3; seg++)
                {
                    string n = "cf_j_" + Fingers[f] + "0" + seg + "_" + side;
                    Vector3 p = seg == 1 ? new Vector3(sx * (f == 0 ? 0.03f : 0.08f), 0f, 0.035f - f * 0.0175f) : new Vector3(sx * 0.025f, 0f, 0f);
                    AddBone(n, dictBone[prev], p);
                    prev = n;
                }
            }
        }
        for (int i = 0; i < IKTargets.GetLength(0); i++)
        {
            Transform t = AddBone(IKTargets[i, 0], dictBone["cf_n_height"], Vector3.zero);
            t.position = dictBone[IKTargets[i, 1]].position;
        }

        // body and face renderers
        objBody = new GameObject("p_cf_body_00");
        objBody.transform.SetParent(transform, false);
        var bones = GetFKBones().ToArray();
        customMatBody = StandInAssets.NewMaterial("cf_m_body", StandInAssets.SkinShader, fileBody.skinMainColor, "cf_body_00_t");
        customMatBody.SetTexture("_AlphaMask", StandInAssets.Tex("cf_body_00_mask"));
        customMatBody.SetFloat("_alpha_a", 1f);
        customMatBody.SetFloat("_alpha_b", 1f);
        customMatBody.SetFloat("_Cutoff", 0.5f);
        customMatBody.EnableKeyword("_ALPHA_A_ON");
        customMatBody.EnableKeyword("_ALPHA_B_ON");
        Mesh bodyMesh = StandInAssets.Box("o_body_a", new Vector3(0f, 0.85f, 0f), new Vector3(0.42f, 1.5f, 0.24f));
        StandInAssets.MakeRenderer("o_body_a", objBody.transform, bodyMesh, customMatBody, true, bones, dictBone["cf_j_hips"]);

        objHead = new GameObject("p_cf_head_00");
        objHead.transform.SetParent(dictBone["cf_s_head"], false);
        Transform head = objHead.transform;
        customMatFace = StandInAssets.NewMaterial("cf_m_face_00", StandInAssets.SkinShader, fileBody.skinMainColor, "cf_face_00_t");
        Mesh face = StandInAssets.Box("o_head", new Vector3(0f, 0.09f, 0.01f), new Vector3(0.17f, 0.2f, 0.18f));
        for (int i = 0; i < ChaFileDefine.cf_headshapename.Length; i++)
            StandInAssets.AddShape(face, "shape_" + ChaFileDefine.cf_headshapename[i], 0.002f + 0.0001f * i, 0f);
        for (int i = 0; i < lstCtrl.lstEyebrowPtn.Count; i++) StandInAssets.AddShape(face, "eyebrow_ptn" + i.ToString("00"), 0.001f, 0.002f);
        for (int i = 0; i < lstCtrl.lstEyesPtn.Count; i++) StandInAssets.AddShape(face, "eye_ptn" + i.ToString("00"), 0.001f, -0.002f);
        for (int i = 0; i < lstCtrl.lstMouthPtn.Count; i++) StandInAssets.AddShape(face, "mouth_ptn" + i.ToString("00"), 0.001f, -0.004f);
        rendFace = (SkinnedMeshRenderer)StandInAssets.MakeRenderer("o_head", head, face, customMatFace, true, new[] { dictBone["cf_j_head"] }, dictBone["cf_j_head"]);

        rendEyebrow = MakeFacePart("o_eyebrow", new Vector3(0f, 0.13f, 0.1f), new Vector3(0.11f, 0.015f, 0.005f), "c_m_eyebrow", StandInAssets.EyeShader);
        rendEyelineUp = MakeFacePart("o_eyelashes", new Vector3(0f, 0.105f, 0.1f), new Vector3(0.12f, 0.008f, 0.005f), "c_m_eyeline_up", StandInAssets.EyeShader);
        rendEyelineDown = MakeFacePart("o_eyeline_down", new Vector3(0f, 0.085f, 0.1f), new Vector3(0.12f, 0.005f, 0.005f), "c_m_eyeline_down", StandInAssets.EyeShader);
        rendWhite = new Renderer[2];
        rendPupil = new Renderer[2];
        for (int lr = 0; lr < 2; lr++)
        {
            string s = lr == 0 ? "L" : "R";
            float x = lr == 0 ? 0.032f : -0.032f;
            rendWhite[lr] = MakeFacePart("o_eyebase_" + s, new Vector3(x, 0.095f, 0.095f), new Vector3(0.03f, 0.02f, 0.004f), "c_m_eye_white_" + s, StandInAssets.EyeShader);
            rendPupil[lr] = MakeFacePart("cf_Ohitomi_" + s, new Vector3(x, 0.095f, 0.098f), new Vector3(0.016f, 0.018f, 0.002f), "c_m_hitomi_" + s, StandInAssets.EyeShader);
        }
        rendHiUp = MakeFacePart("o_eyehi_up", new Vector3(0f, 0.1f, 0.1f), new Vector3(0.08f, 0.004f, 0.002f), "c_m_eye_hi_up", StandInAssets.EyeShader);
        rendHiDown = MakeFacePart("o_eyehi_down", new Vector3(0f, 0.09f, 0.1f), new Vector3(0.08f, 0.004f, 0.002f), "c_m_eye_hi_down", StandInAssets.EyeShader);
        rendTears = MakeFacePart("o_namida", new Vector3(0f, 0.085f, 0.101f), new Vector3(0.1f, 0.01f, 0.002f), "c_m_namida", StandInAssets.EyeShader);
        MakeFacePart("o_tang", new Vector3(0f, 0.03f, 0.08f), new Vector3(0.03f, 0.005f, 0.03f), "c_m_tang", StandInAssets.SkinShader);

        // a little bust physics
        for (int lr = 0; lr < 2; lr++)
        {
            var db = objBody.AddComponent<DynamicBone>();
            db.m_Root = dictBone[lr == 0 ? "cf_j_bust01_L" : "cf_j_bust01_R"];
            db.m_Damping = 0.2f; db.m_Elasticity = 0.15f; db.m_Stiffness = 0.5f; db.m_Radius = 0.03f;
        }
    }

    private Transform AddBone(string name, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        dictBone[name] = go.transform;
        return go.transform;
    }

    private Renderer MakeFacePart(string name, Vector3 c, Vector3 s, string matName, string shader)
    {
        var mat = StandInAssets.NewMaterial(matName, shader, Color.white, matName + "_t");
        return StandInAssets.MakeRenderer(name, objHead.transform, StandInAssets.Box(name, c, s), mat, false, null, null);
    }
}
