// Stand-in for the KKABMX plug-in: puts a BoneController on every character (ChaControl).
using BepInEx;
using UnityEngine;

namespace KKABMX.Core
{
    [BepInPlugin(GUID, "KKABMX", Version)]
    public partial class KKABMXPlugin : BaseUnityPlugin
    {
        public const string GUID = "kkmcp.standin.kkabmx";
        public const string Version = "1.0.0";

        // As the mod does on character load: every character gets a BoneController.
        private void Update()
        {
            foreach (var o in Object.FindObjectsOfType(typeof(ChaControl)))
            {
                var chara = o as ChaControl;
                if (chara != null && chara.gameObject.GetComponent<BoneController>() == null)
                    chara.gameObject.AddComponent<BoneController>();
            }
        }
    }
}
