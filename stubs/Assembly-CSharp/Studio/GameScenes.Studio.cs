// Stand-in for CharaStudio's start: builds the Studio scene (managers, camera with image effects, character light, workspace).
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.ImageEffects;

public static partial class GameScenes
{
    public static void LoadStudio()
    {
        SceneManager.LoadScene("Studio");
        EnsureManagers();

        var camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        var cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 23f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        camGo.AddComponent<DepthOfField>();
        camGo.AddComponent<BloomAndFlares>();
        camGo.AddComponent<GlobalFog>();
        camGo.AddComponent<SunShafts>();
        camGo.AddComponent<VignetteAndChromaticAberration>();
        camGo.AddComponent<AmplifyOcclusionEffect>();
        var camCtrl = camGo.AddComponent<Studio.CameraControl>();

        var lightGo = new GameObject("Chara Light");
        lightGo.transform.SetParent(camGo.transform, false);
        lightGo.transform.localRotation = Quaternion.Euler(20f, 10f, 0f);
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Directional;

        var root = new GameObject("StudioScene");
        root.AddComponent<Studio.Info>();
        var tree = root.AddComponent<Studio.TreeNodeCtrl>();
        var guides = new GameObject("GuideObjectManager");
        guides.transform.SetParent(root.transform, false);
        guides.AddComponent<Studio.GuideObjectManager>();
        var objects = new GameObject("CommonSpace");
        var studio = root.AddComponent<Studio.Studio>();
        studio.Init(tree, camCtrl, objects.transform, light);
    }
}
