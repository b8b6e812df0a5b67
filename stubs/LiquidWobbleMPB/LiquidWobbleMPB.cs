// Stand-in for Clo's LiquidWobbleMPB plug-in: a motion-driven wobble driver for CloXray/Liquid materials, written through MaterialPropertyBlocks.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace LiquidWobbleMPB
{
    [BepInPlugin("Clo.LiquidWobbleMPB", "LiquidWobbleMPB", "1.0")]
    public partial class LiquidWobbleMPBPlugin : BaseUnityPlugin
    {
        public const string LiquidShader = "CloXray/Liquid";

        private static ConfigEntry<bool> _enabled;

        /// <summary>The "Enabled" setting; drivers stand still while it is off.</summary>
        internal static bool CfgEnabled { get { return _enabled == null || _enabled.Value; } }

        private void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true, "Drive the wobble of CloXray/Liquid materials from object motion.");
        }
    }

    public static partial class AutoBodyReveal
    {
        /// <summary>Adds a wobble driver to go unless one is already under it.</summary>
        public static void AttachWobbleTo(GameObject go)
        {
            if (go != null && go.GetComponentInChildren(typeof(LiquidWobbleMPBEffect), true) == null)
                go.AddComponent<LiquidWobbleMPBEffect>();
        }
    }

    /// <summary>Turns the object's motion into _WobbleX/_WobbleZ on its CloXray/Liquid renderers; the tuning values are
    /// re-read from the liquid material every SetupReadPeriod seconds.</summary>
    public partial class LiquidWobbleMPBEffect : MonoBehaviour
    {
        public float MaxWobble { get; set; }
        public float WobbleSpeed { get; set; }
        public float Recovery { get; set; }
        public float ThrustSlosh { get; set; }
        public float ThrustSloshGain { get; set; }
        public float ScaleMultiplier { get; set; }
        public float SetupReadPeriod { get; set; }

        private readonly List<Renderer> _renderers = new List<Renderer>();
        private MaterialPropertyBlock _block;
        private Vector3 _lastPos, _lastVelocity;
        private Vector3 _lastEuler;
        private float _addX, _addZ, _nextRead, _time;
        private bool _seeded;

        public LiquidWobbleMPBEffect()
        {
            MaxWobble = 0.03f; WobbleSpeed = 1f; Recovery = 1f; ThrustSlosh = 1f; ThrustSloshGain = 1f; ScaleMultiplier = 1f; SetupReadPeriod = 1f;
        }

        private void Start()
        {
            _block = new MaterialPropertyBlock();
            _lastPos = transform.position;
            _lastEuler = transform.eulerAngles;
            ReadSetup();
        }

        private void Update()
        {
            if (!LiquidWobbleMPBPlugin.CfgEnabled) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (Time.time >= _nextRead) ReadSetup();
            _time += dt;

            // Recover towards rest, then add what this frame's motion (and its change, the thrust) stirs up.
            float recovery = Mathf.Clamp(dt * Recovery, 0f, 1f);
            _addX = Mathf.Lerp(_addX, 0f, recovery);
            _addZ = Mathf.Lerp(_addZ, 0f, recovery);
            Vector3 velocity = (transform.position - _lastPos) / dt;
            Vector3 thrust = (velocity - _lastVelocity) * (ThrustSlosh * ThrustSloshGain * dt);
            Vector3 euler = transform.eulerAngles;
            Vector3 spin = new Vector3(Mathf.DeltaAngle(_lastEuler.x, euler.x), 0f, Mathf.DeltaAngle(_lastEuler.z, euler.z)) / dt;
            _addX = Mathf.Clamp(_addX + (velocity.x + thrust.x + spin.z * 0.2f) * MaxWobble, -MaxWobble, MaxWobble);
            _addZ = Mathf.Clamp(_addZ + (velocity.z + thrust.z + spin.x * 0.2f) * MaxWobble, -MaxWobble, MaxWobble);
            _lastPos = transform.position;
            _lastVelocity = velocity;
            _lastEuler = euler;

            float wave = Mathf.Sin(2f * Mathf.PI * WobbleSpeed * _time);
            float wobbleX = _addX * wave * ScaleMultiplier;
            float wobbleZ = _addZ * wave * ScaleMultiplier;
            foreach (Renderer r in _renderers)
            {
                if (r == null) continue;
                r.GetPropertyBlock(_block);
                _block.SetFloat("_WobbleX", wobbleX);
                _block.SetFloat("_WobbleZ", wobbleZ);
                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>Finds the liquid renderers and takes the tuning values their material carries.</summary>
        private void ReadSetup()
        {
            _nextRead = Time.time + Mathf.Max(0.1f, SetupReadPeriod);
            _renderers.Clear();
            Material liquid = null;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterials == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null || m.shader.name != LiquidWobbleMPBPlugin.LiquidShader) continue;
                    if (!_renderers.Contains(r)) _renderers.Add(r);
                    if (liquid == null) liquid = m;
                }
            }
            if (liquid == null) return;
            if (!_seeded)
            {
                // A tuning value the material was never given reads 0: start it at the driver's default.
                _seeded = true;
                Seed(liquid, "_MaxWobble", MaxWobble); Seed(liquid, "_WobbleSpeed", WobbleSpeed); Seed(liquid, "_Recovery", Recovery);
                Seed(liquid, "_ThrustSlosh", ThrustSlosh); Seed(liquid, "_ThrustSloshGain", ThrustSloshGain);
                Seed(liquid, "_ScaleMultiplier", ScaleMultiplier); Seed(liquid, "_SetupReadPeriod", SetupReadPeriod);
            }
            MaxWobble = Read(liquid, "_MaxWobble", MaxWobble);
            WobbleSpeed = Read(liquid, "_WobbleSpeed", WobbleSpeed);
            Recovery = Read(liquid, "_Recovery", Recovery);
            ThrustSlosh = Read(liquid, "_ThrustSlosh", ThrustSlosh);
            ThrustSloshGain = Read(liquid, "_ThrustSloshGain", ThrustSloshGain);
            ScaleMultiplier = Read(liquid, "_ScaleMultiplier", ScaleMultiplier);
            SetupReadPeriod = Read(liquid, "_SetupReadPeriod", SetupReadPeriod);
        }

        private static void Seed(Material m, string property, float value)
        {
            if (m.HasProperty(property) && m.GetFloat(property) == 0f) m.SetFloat(property, value);
        }

        private static float Read(Material m, string property, float fallback)
        {
            return m.HasProperty(property) ? m.GetFloat(property) : fallback;
        }
    }
}
