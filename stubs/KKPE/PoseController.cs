// Stand-in for KKPE's HSPE.PoseController: per-character component holding the pose-editor modules.
using HSPE.AMModules;
using UnityEngine;

namespace HSPE
{
    public partial class PoseController : MonoBehaviour
    {
        // Non-public, as src reads them with BindingFlags.NonPublic.
        internal BonesEditor _bonesEditor;
        internal BlendShapesEditor _blendShapesEditor;
        internal DynamicBonesEditor _dynamicBonesEditor;
        internal BoobsEditor _boobsEditor;
        internal CollidersEditor _collidersEditor;
        internal IKEditor _ikEditor;

        private void Awake()
        {
            _bonesEditor = new BonesEditor();
            _blendShapesEditor = new BlendShapesEditor(this);
            _dynamicBonesEditor = new DynamicBonesEditor(this);
            _boobsEditor = new BoobsEditor(this);
            _collidersEditor = new CollidersEditor();
            _ikEditor = new IKEditor();
        }

        // Re-applies the edited bones after animation, and follows a rebuilt character body.
        private void LateUpdate()
        {
            _dynamicBonesEditor.Refresh(false);
            _boobsEditor.Refresh(false);
            _blendShapesEditor.DropDestroyed();
            _bonesEditor.ApplyDirtyBones();
        }
    }
}
