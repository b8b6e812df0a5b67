// Stand-in for KKPE's HSPE.AMModules.CollidersEditor and IKEditor: modules src only checks for presence.
namespace HSPE.AMModules
{
    public partial class CollidersEditor
    {
    }

    public partial class IKEditor
    {
    }
}
