// Stand-in for KKPE's HSPE.AMModules.CollidersEditor and IKEditor: modules src only checks for presence.
namespace HSPE.AMModules
{
    public partial class CollidersEditor
    {
        public readonly PoseController _parent;
        public CollidersEditor(PoseController parent) { _parent = parent; }
    }

    public partial class IKEditor
    {
        public readonly PoseController _parent;
        public IKEditor(PoseController parent) { _parent = parent; }
    }
}
