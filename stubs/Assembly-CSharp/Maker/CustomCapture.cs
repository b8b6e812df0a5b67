// Stand-in for the Maker's card thumbnail capture: renders the Maker camera into a card-sized PNG.
using UnityEngine;

public partial class SaveFrameAssist { }

namespace ChaCustom
{
    public partial class CustomCapture : MonoBehaviour
    {
        public const int CardWidth = 252, CardHeight = 352;
        public Camera camMain;

        private void Awake() { if (camMain == null) camMain = Camera.main; }

        public byte[] CapCharaCard(bool enableBG, SaveFrameAssist saveFrameAssist)
        {
            return Capture(camMain != null ? camMain : Camera.main);
        }

        public byte[] CapCoordinateCard(bool enableBG, SaveFrameAssist saveFrameAssist, Camera main)
        {
            return Capture(main != null ? main : Camera.main);
        }

        private static byte[] Capture(Camera cam)
        {
            if (cam == null) return CardIO.BlankPng(CardWidth, CardHeight, Color.gray);
            var rt = new RenderTexture(CardWidth, CardHeight, 24, RenderTextureFormat.ARGB32);
            RenderTexture prevTarget = cam.targetTexture, prevActive = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                var tex = new Texture2D(CardWidth, CardHeight, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, CardWidth, CardHeight), 0, 0);
                tex.Apply();
                byte[] png = tex.EncodeToPNG();
                Object.Destroy(tex);
                return png;
            }
            finally
            {
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevActive;
                Object.Destroy(rt);
            }
        }
    }
}
