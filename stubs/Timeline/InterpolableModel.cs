// Stand-in for Timeline.InterpolableModel (Timeline mod): a kind of animatable property (owner, id, name) with its
// get/set on a target and the way it reads its target (parameter) from the current selection.
using System;
using Studio;

namespace Timeline
{
    public partial class InterpolableModel
    {
        public string owner;
        public string id;
        public string name;

        /// <summary>True for models that target no object (camera); their interpolables have oci == null.</summary>
        public bool isGlobal;
        /// <summary>Reads the parameter (the concrete target) from the current selection; null = nothing to target.</summary>
        public Func<ObjectCtrlInfo, object> getParameter;
        public Func<ObjectCtrlInfo, object, object> getValue;
        public Action<ObjectCtrlInfo, object, object> setValue;
        /// <summary>Short text naming the parameter in the interpolable's display name (may return null).</summary>
        public Func<object, string> describe;
        public Func<ObjectCtrlInfo, bool> isCompatibleWithTarget;
        /// <summary>Optional blend of two keyed values (default: ValueBlend.Blend).</summary>
        public Func<object, object, float, object> blend;

        public InterpolableModel(string owner, string id, string name)
        {
            this.owner = owner;
            this.id = id;
            this.name = name;
        }
    }
}
