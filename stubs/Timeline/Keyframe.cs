// Stand-in for Timeline.Keyframe (Timeline mod): one keyed value of an interpolable, with the curve that shapes the way to the next key.
using UnityEngine;

namespace Timeline
{
    public partial class Keyframe
    {
        public object value;
        public AnimationCurve curve;
        public Interpolable parent;

        public Keyframe(object value, Interpolable parent, AnimationCurve curve)
        {
            this.value = value;
            this.parent = parent;
            this.curve = curve ?? AnimationCurve.Linear(0f, 0f, 1f, 1f);
        }
    }
}
