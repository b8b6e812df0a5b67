// Stand-in for the MaterialEditor plug-in (KK_MaterialEditor.dll): its shader property catalog and the controllers it attaches.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using KK_Plugins.MaterialEditor;
using UnityEngine;

namespace MaterialEditorAPI
{
    public enum ShaderPropertyType { Texture, Color, Float }

    public abstract partial class MaterialEditorPluginBase : BaseUnityPlugin
    {
        /// <summary>Shader name -> property name (no leading underscore) -> row; "default" holds rows for every shader.</summary>
        public static Dictionary<string, Dictionary<string, ShaderPropertyData>> XMLShaderProperties = new Dictionary<string, Dictionary<string, ShaderPropertyData>>();

        public partial class ShaderPropertyData
        {
            public string Name;
            public ShaderPropertyType Type;
            public bool Hidden;
            public float? MinValue;
            public float? MaxValue;
            public string Category;

            public ShaderPropertyData(string name, ShaderPropertyType type, float? min, float? max, string category, bool hidden)
            {
                Name = name; Type = type; MinValue = min; MaxValue = max; Category = category; Hidden = hidden;
            }
        }

        /// <summary>Rows are "Name:Type[:min:max][:Category]" (Type T/C/F); a leading '!' marks a hidden row.</summary>
        protected static void AddShader(string shaderName, params string[] rows)
        {
            var props = new Dictionary<string, ShaderPropertyData>();
            foreach (string row in rows)
            {
                bool hidden = row.StartsWith("!");
                string[] f = (hidden ? row.Substring(1) : row).Split(':');
                ShaderPropertyType type = f[1] == "T" ? ShaderPropertyType.Texture : f[1] == "C" ? ShaderPropertyType.Color : ShaderPropertyType.Float;
                float? min = f.Length > 3 ? float.Parse(f[2], CultureInfo.InvariantCulture) : (float?)null;
                float? max = f.Length > 3 ? float.Parse(f[3], CultureInfo.InvariantCulture) : (float?)null;
                string category = f.Length == 3 ? f[2] : f.Length > 4 ? f[4] : null;
                props[f[0]] = new ShaderPropertyData(f[0], type, min, max, category, hidden);
            }
            XMLShaderProperties[shaderName] = props;
        }
    }
}

namespace KK_Plugins.MaterialEditor
{
    [BepInPlugin(GUID, "Material Editor", "3.0")]
    public partial class MaterialEditorPlugin : MaterialEditorAPI.MaterialEditorPluginBase
    {
        public const string GUID = "com.deathweasel.bepinex.materialeditor";
        public static MaterialEditorPlugin Instance;

        private void Awake()
        {
            Instance = this;
            XMLShaderProperties.Clear();
            // A fixed handful of shaders; the real plug-in fills this catalog from an XML resource
            // it ships with.
            AddShader("default", "MainTex:T:Main", "Color:C:Main");
            AddShader("KKStandIn/Skin", "MainTex:T:Main", "Color:C:Main", "SubColor:C:Main", "Glossiness:F:0:1:Gloss", "alpha_a:F:0:1:Alpha",
                "alpha_b:F:0:1:Alpha", "AlphaMask:T:Alpha", "Cutoff:F:0:1:Alpha", "SunburnTex:T:Skin", "SunburnColor:C:Skin", "NipColor:C:Skin",
                "UnderhairColor:C:Skin", "WetRate:F:0:1:Skin", "CheekGloss:F:0:1:Gloss", "BlushRate:F:0:1:Skin", "!NipVisible:F:0:1",
                "!UnderhairVisible:F:0:1", "!Siru0:F:0:1", "!Siru1:F:0:1", "!Siru2:F:0:1", "!Siru3:F:0:1", "!Siru4:F:0:1");
            AddShader("KKStandIn/Clothes", "MainTex:T:Main", "Color:C:Main", "Color2:C:Main", "Color3:C:Main", "Color4:C:Main",
                "alpha_a:F:0:1:Alpha", "alpha_b:F:0:1:Alpha", "AlphaMask:T:Alpha", "Cutoff:F:0:1:Alpha", "Glossiness:F:0:1:Gloss");
            AddShader("KKStandIn/Hair", "MainTex:T:Main", "Color:C:Main", "Color2:C:Main", "Color3:C:Main", "LineColor:C:Line", "Glossiness:F:0:1:Gloss");
            AddShader("KKStandIn/Item", "MainTex:T:Main", "Color:C:Main", "Color2:C:Main", "Color3:C:Main", "Color4:C:Main", "Glossiness:F:0:1:Gloss");
            AddShader("KKStandIn/Eye", "MainTex:T:Main", "Color:C:Main", "Color2:C:Main", "GradTex:T:Gradation", "GradBlend:F:0:1:Gradation",
                "GradOffsetY:F:-1:1:Gradation", "GradScale:F:0:2:Gradation", "OffsetX:F:-1:1:Layout", "OffsetY:F:-1:1:Layout",
                "ScaleX:F:0:2:Layout", "ScaleY:F:0:2:Layout", "TearsRate:F:0:1:Tears", "Glossiness:F:0:1:Gloss");
            AddShader("Standard", "MainTex:T:Main", "Color:C:Main", "BumpMap:T:Normal", "BumpScale:F:0:2:Normal", "Glossiness:F:0:1:Gloss",
                "Metallic:F:0:1:Gloss", "EmissionColor:C:Emission", "EmissionMap:T:Emission", "OcclusionMap:T:Occlusion", "Cutoff:F:0:1:Alpha");
            AddShader("CloXray/Liquid", "MainTex:T:Main", "Tint:C:Liquid", "TopColor:C:Liquid", "FoamColor:C:Liquid", "RimColor:C:Liquid",
                "FillAmount:F:-2:2:Liquid", "Rim:F:0:1:Liquid", "MaxWobble:F:0:0.1:Wobble", "WobbleSpeed:F:0:10:Wobble",
                "Recovery:F:0:10:Wobble", "ThrustSlosh:F:0:5:Wobble", "ThrustSloshGain:F:0:5:Wobble", "ScaleMultiplier:F:0:5:Wobble",
                "SetupReadPeriod:F:0:10:Wobble", "!WobbleX:F", "!WobbleZ:F");
            // CloXray/Liquid comes from a shader zipmod in a real install: make it known to Shader.Find.
            var liquid = new List<string>();
            foreach (string prop in XMLShaderProperties["CloXray/Liquid"].Keys) liquid.Add("_" + prop);
            Shader.Register("CloXray/Liquid", liquid.ToArray()).renderQueue = 3000;
        }

        /// <summary>As on character load: every character gets its MaterialEditorCharaController.</summary>
        private void Update()
        {
            // Scans the scene every frame; the real plug-in instead attaches the controller once,
            // as each character loads.
            foreach (Object o in FindObjectsOfType(typeof(ChaControl)))
            {
                var cc = (ChaControl)o;
                if (cc != null && cc.gameObject.GetComponent<MaterialEditorCharaController>() == null)
                    cc.gameObject.AddComponent<MaterialEditorCharaController>();
            }
        }
    }
}
