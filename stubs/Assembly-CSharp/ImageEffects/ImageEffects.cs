// Stand-in for the Standard Assets image effects and Amplify Occlusion on the Studio camera: components holding their settings.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public partial class DepthOfField : MonoBehaviour
    {
        public bool visualizeFocus;
        public float focalLength = 10f;
        public float focalSize = 0.3f;
        public float aperture = 0.6f;
        public Transform focalTransform;
        public float maxBlurSize = 2f;
    }

    public partial class BloomAndFlares : MonoBehaviour
    {
        public float bloomIntensity = 0.4f;
        public float bloomThreshold = 0.25f;
        public float sepBlurSpread = 2.5f;
        public int bloomBlurIterations = 2;
        public float lensflareIntensity;
    }

    public partial class GlobalFog : MonoBehaviour
    {
        public bool distanceFog = true;
        public bool heightFog = true;
        public float height = 1f;
        public float heightDensity = 2f;
        public float startDistance;
    }

    public partial class SunShafts : MonoBehaviour
    {
        public Transform sunTransform;
        public Color sunColor = Color.white;
        public Color sunThreshold = new Color(0.87f, 0.74f, 0.65f, 1f);
        public float sunShaftBlurRadius = 2.5f;
        public float sunShaftIntensity = 1.15f;
        public float maxRadius = 0.75f;
    }

    public partial class VignetteAndChromaticAberration : MonoBehaviour
    {
        public float intensity = 0.3f;
        public float chromaticAberration = 0.2f;
        public float blur;
        public float blurSpread = 0.75f;
    }
}

public partial class AmplifyOcclusionEffect : MonoBehaviour
{
    public float Intensity = 1f;
    public float PowerExponent = 1.8f;
    public float Bias = 0.05f;
    public float Radius = 2f;
    public bool BlurEnabled = true;
    public int BlurRadius = 2;
    public int BlurPasses = 1;
    public float BlurSharpness = 10f;
}
