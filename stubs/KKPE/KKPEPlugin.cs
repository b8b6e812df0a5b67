// Stand-in for the KKPE (HSPE pose editor) plug-in: puts a PoseController on every Studio character.
using BepInEx;
using Studio;
using UnityEngine;

namespace HSPE
{
    [BepInPlugin(GUID, "KKPE", Version)]
    public partial class KKPEPlugin : BaseUnityPlugin
    {
        public const string GUID = "kkmcp.standin.kkpe";
        public const string Version = "1.0.0";

        // As the mod does on character load: every Studio character's guide target gets a PoseController.
        private void Update()
        {
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null) return;
            foreach (var oci in studio.dicObjectCtrl.Values)
            {
                var chara = oci as OCIChar;
                if (chara == null || chara.guideObject == null) continue;
                var target = chara.guideObject.transformTarget;
                if (target == null || target.GetComponent<PoseController>() != null) continue;
                target.gameObject.AddComponent<PoseController>();
            }
        }
    }
}
