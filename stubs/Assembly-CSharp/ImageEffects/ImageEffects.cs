// Stand-in for the Standard Assets image effects and Amplify Occlusion on the Studio camera: components holding their settings.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public partial class DepthOfField : MonoBehaviour
    {
        /// <summary>
        /// Every component in this file only holds settings; unlike the real image effects, which
        /// draw onto the camera image, these render nothing.
        /// </summary>
        public float focalSize = 0.05f;
        public float aperture = 11.5f;
    }

    public partial class BloomAndFlares : MonoBehaviour
    {
        public float bloomIntensity = 0.6f;
        public float bloomThreshold = 0.7f;
        public float sepBlurSpread = 2.5f;
    }

    public partial class GlobalFog : MonoBehaviour
    {
        public float height = 0f;
        public float startDistance;
    }

    public partial class SunShafts : MonoBehaviour
    {
        public Color sunColor = Color.white;
        public Color sunThreshold = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float sunShaftBlurRadius = 2.5f;
        public float sunShaftIntensity = 1f;
        public float maxRadius = 0.75f;
    }

    public partial class VignetteAndChromaticAberration : MonoBehaviour
    {
        public float intensity = 0.3f;
        public float chromaticAberration = 0f;
        public float blur;
    }
}

public partial class AmplifyOcclusionEffect : MonoBehaviour
{
    public float Intensity = 1f;
    public float PowerExponent = 1.8f;
    public float Bias = 0f;
    public bool BlurEnabled = true;
    public int BlurRadius = 2;
    public int BlurPasses = 1;
}
