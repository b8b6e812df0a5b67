// Stand-in for the game's scene loading: builds the Title and Character Maker scenes and the managers.
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameScenes
{
    /// <summary>Creates the DontDestroyOnLoad managers once (Manager.Character with its list catalog).</summary>
    public static void EnsureManagers()
    {
        if (Manager.Character.Instance != null) return;
        var go = new GameObject("Manager");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<Manager.Character>();
    }

    public static void LoadTitle()
    {
        SceneManager.LoadScene("Title");
        EnsureManagers();
        new GameObject("TitleScene").AddComponent<TitleScene>();
        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
    }

    /// <summary>Character Maker scene: camera, CustomBase with a fresh character of the given sex, panels.</summary>
    public static void LoadMaker(byte sex)
    {
        SceneManager.LoadScene("CustomScene");
        EnsureManagers();

        var camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        var cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 23f;
        camGo.AddComponent<CameraControl_Ver2>();

        var root = new GameObject("CustomScene");
        var baseGo = new GameObject("CustomControl");
        baseGo.transform.SetParent(root.transform, false);
        var custom = baseGo.AddComponent<ChaCustom.CustomBase>();
        var charaRoot = new GameObject("CustomChara");
        charaRoot.transform.SetParent(root.transform, false);
        custom.chaCtrl = Manager.Character.Instance.CreateChara(sex, charaRoot, 0, null);

        var exprGo = new GameObject("CvsExpression");
        exprGo.transform.SetParent(root.transform, false);
        exprGo.AddComponent<ChaCustom.CvsExpression>();
        var capGo = new GameObject("CustomCapture");
        capGo.transform.SetParent(root.transform, false);
        capGo.AddComponent<ChaCustom.CustomCapture>();
    }
}
