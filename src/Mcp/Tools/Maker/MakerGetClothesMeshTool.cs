/*
 * Builds a JSON diagnostic snapshot of one clothing slot's live GameObject hierarchy for the Maker
 * character. Execute checks the kind argument, runs BuildSnapshot through the plugin's main-thread
 * helper (Unity objects must be touched from the main thread), and wraps the JObject with
 * MakerContext.TextResult. BuildSnapshot first records the body material's alpha state and then
 * range-checks kind against objClothes. DumpNode then walks the slot's transform tree depth-first
 * into a flat array of nodes keyed by slash-joined paths. For every material,
 * AddMaterialAlphaProps reads the alpha-related shader properties, and for _MainTex it calls
 * GetTextureAvgColor, which averages a 16x16 downsample of the texture.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Maker
{
    /// <summary>Diagnostic: dump the live mesh of one clothing kind.</summary>
    internal class MakerGetClothesMeshTool : ITool
    {
        public string Name { get { return "maker_get_clothes_mesh"; } }

        public string Description
        {
            get
            {
                return
                    "Diagnostic: dump the live mesh of one clothing kind (0..8) — every GameObject under "
                    + "objClothes[kind] with activeSelf/activeInHierarchy, and per renderer the enabled flag, "
                    + "world bounds size, and material internals (shader, _AlphaMask texture, _alpha_a/_alpha_b "
                    + "floats, _Cutoff). Also reports the body material's alpha-mask state. Use when "
                    + "maker_get_clothes says loaded/visible but the mesh does not render. Requires Maker mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                // The schema's 0..8 bounds are advisory only; BuildSnapshot checks kind again
                // against the real objClothes length.
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject();
                props["kind"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 8,
                    ["description"] = "Clothing kind 0..8.",
                };
                schema["properties"] = props;
                var required = new JArray();
                required.Add("kind");
                schema["required"] = required;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing kind and an explicit JSON null are both rejected before any main-thread
            // work is queued; a value that cannot convert to int throws from Value<int> below.
            if (arguments == null || arguments["kind"] == null || arguments["kind"].Type == JTokenType.Null)
            {
                throw new Exception("maker_get_clothes_mesh: kind required.");
            }
            int kind = arguments["kind"].Value<int>();
            JObject result = KKMCPPlugin.RunOnMainThreadSync(() => BuildSnapshot(kind), 5000);
            return MakerContext.TextResult(result);
        }

        private static JObject BuildSnapshot(int kind)
        {
            ChaControl chaCtrl = MakerContext.RequireChaCtrl();
            var result = new JObject();
            result["kind"] = kind;
            result["notBot"] = chaCtrl.notBot;

            // Body material state: the presence of its AlphaMask decides which clothing
            // areas are cut out of the body.
            var bodyMat = chaCtrl.customMatBody;
            var body = new JObject();
            // With no body material, bodyMaterial is still emitted, as an empty object rather than
            // an absent key.
            if (bodyMat != null)
            {
                body["shader"] = bodyMat.shader != null ? bodyMat.shader.name : null;
                AddMaterialAlphaProps(body, bodyMat);
            }
            result["bodyMaterial"] = body;

            // The body section is filled before this check, but an out-of-range kind or a null
            // objClothes throws, so the caller never gets a partial snapshot.
            if (chaCtrl.objClothes == null || kind < 0 || kind >= chaCtrl.objClothes.Length)
            {
                throw new Exception(string.Format("maker_get_clothes_mesh: kind {0} out of range.", kind));
            }
            GameObject root = chaCtrl.objClothes[kind];
            result["rootLoaded"] = root != null;
            // An unloaded slot returns early with rootLoaded false, so rootActive and nodes are
            // absent.
            if (root == null)
            {
                return result;
            }
            // activeInHierarchy is false whenever any parent is inactive, even if the root's own
            // activeSelf is true.
            result["rootActive"] = root.activeInHierarchy;

            var nodes = new JArray();
            DumpNode(root.transform, "", nodes);
            result["nodes"] = nodes;
            return result;
        }

        private static void DumpNode(Transform t, string parentPath, JArray outNodes)
        {
            // The root gets its bare name, and children are joined with "/", so a root A with
            // child B yields the paths "A" and "A/B".
            string path = parentPath.Length == 0 ? t.name : parentPath + "/" + t.name;
            var node = new JObject();
            node["path"] = path;
            node["activeSelf"] = t.gameObject.activeSelf;
            node["activeInHierarchy"] = t.gameObject.activeInHierarchy;
            node["layer"] = t.gameObject.layer;
            // Unity's Vector3 inequality is approximate, so a scale within rounding of one is
            // omitted along with exact unit scales.
            if (t.localScale != Vector3.one)
            {
                node["localScale"] = new JArray { t.localScale.x, t.localScale.y, t.localScale.z };
            }

            // Only the first Renderer on this exact GameObject is inspected; renderers on children
            // are reported on their own nodes.
            Renderer r = t.GetComponent<Renderer>();
            if (r != null)
            {
                var rend = new JObject();
                rend["type"] = r.GetType().Name;
                rend["enabled"] = r.enabled;
                rend["isVisible"] = r.isVisible;
                rend["shadowCastingMode"] = r.shadowCastingMode.ToString();
                // A MaterialPropertyBlock overrides a material's properties per instance
                // without being visible in sharedMaterials. Probe only.
                try
                {
                    var mpb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(mpb);
                    // If probing throws, the catch leaves hasPropertyBlock absent rather than
                    // false.
                    rend["hasPropertyBlock"] = !mpb.isEmpty;
                }
                catch
                {
                }

                // Mesh and bone details are only reported for skinned renderers; other renderer
                // types carry just the common fields.
                var smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    rend["sharedMesh"] = smr.sharedMesh != null ? smr.sharedMesh.name : null;
                    Transform rootBone = smr.rootBone;
                    rend["rootBone"] = rootBone != null ? rootBone.name : null;
                    rend["boneCount"] = smr.bones != null ? smr.bones.Length : 0;
                }

                try
                {
                    // bounds is the world-space box; if reading it throws, both boundsSize and
                    // boundsCenter are left out.
                    Bounds b = r.bounds;
                    rend["boundsSize"] = new JArray { b.size.x, b.size.y, b.size.z };
                    rend["boundsCenter"] = new JArray { b.center.x, b.center.y, b.center.z };
                }
                catch
                {
                    // bounds may be unavailable; not fatal
                }

                var mats = new JArray();
                // sharedMaterials is read instead of materials, which would create per-renderer
                // material copies as a side effect of the dump.
                Material[] materials = r.sharedMaterials;
                for (int i = 0; materials != null && i < materials.Length; i++)
                {
                    Material m = materials[i];
                    // Null slots are skipped, so a material's position in the output array can
                    // differ from its slot index on the renderer.
                    if (m == null)
                    {
                        continue;
                    }
                    var mat = new JObject();
                    mat["material"] = m.name;
                    mat["shader"] = m.shader != null ? m.shader.name : null;
                    mat["renderQueue"] = m.renderQueue;
                    string[] keywords = m.shaderKeywords;
                    if (keywords != null && keywords.Length > 0)
                    {
                        mat["keywords"] = string.Join(" ", keywords);
                    }
                    AddMaterialAlphaProps(mat, m);
                    mats.Add(mat);
                }
                rend["materials"] = mats;
                node["renderer"] = rend;
            }

            // Each node is added before its children, so in the flat array a parent always comes
            // before all of its descendants.
            outNodes.Add(node);

            for (int i = 0; i < t.childCount; i++)
            {
                DumpNode(t.GetChild(i), path, outNodes);
            }
        }

        private static void AddMaterialAlphaProps(JObject target, Material m)
        {
            try
            {
                // Each property is guarded by HasProperty, so a shader that lacks one simply omits
                // that key; an exception stops the remaining reads but keeps the keys already
                // written and adds propError.
                if (m.HasProperty("_AlphaMask"))
                {
                    Texture tex = m.GetTexture("_AlphaMask");
                    target["alphaMaskTex"] = tex != null ? tex.name : null;
                }
                if (m.HasProperty("_alpha_a")) target["alpha_a"] = m.GetFloat("_alpha_a");
                if (m.HasProperty("_alpha_b")) target["alpha_b"] = m.GetFloat("_alpha_b");
                if (m.HasProperty("_Cutoff")) target["cutoff"] = m.GetFloat("_Cutoff");
                if (m.HasProperty("_MainTex"))
                {
                    Texture main = m.GetTexture("_MainTex");
                    target["mainTex"] = main != null ? main.name : null;
                    if (main != null)
                    {
                        // A null result means the sampling failed, and mainTexAvg is then omitted.
                        float[] avgColor = GetTextureAvgColor(main);
                        if (avgColor != null)
                        {
                            target["mainTexAvg"] = new JArray { avgColor[0], avgColor[1], avgColor[2], avgColor[3] };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                target["propError"] = e.Message;
            }
        }

        private static float[] GetTextureAvgColor(Texture tex)
        {
            RenderTexture rt = null;
            Texture2D tex2d = null;
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored in finally.
            RenderTexture oldRT = RenderTexture.active;
            try
            {
                // Blit scales the whole texture into 16x16, so the average is taken over 256
                // filtered samples, not over every source pixel.
                rt = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                tex2d = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                tex2d.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
                tex2d.Apply();
                Color[] colors = tex2d.GetPixels();
                float r = 0f, g = 0f, b = 0f, a = 0f;
                for (int i = 0; i < colors.Length; i++)
                {
                    r += colors[i].r;
                    g += colors[i].g;
                    b += colors[i].b;
                    a += colors[i].a;
                }
                float len = colors.Length;
                // colors always holds 256 entries here, so there is no division by zero; a texture
                // that is solid (1,0,0,1) gives [1,0,0,1].
                return new float[] { r / len, g / len, b / len, a / len };
            }
            catch
            {
                return null;
            }
            finally
            {
                // This runs on both the success path and the failure path, so the active target is
                // restored and neither the temporary render texture nor the Texture2D is leaked.
                RenderTexture.active = oldRT;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (tex2d != null) UnityEngine.Object.Destroy(tex2d);
            }
        }
    }
}
