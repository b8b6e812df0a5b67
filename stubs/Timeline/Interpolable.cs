// Stand-in for Timeline.Interpolable (Timeline mod): one animated property of one target, with its keyframes by time.
using System.Collections.Generic;
using Studio;
using UnityEngine;

namespace Timeline
{
    public partial class Interpolable
    {
        public ObjectCtrlInfo oci;
        public SortedList<float, Keyframe> keyframes = new SortedList<float, Keyframe>();
        public bool enabled = true;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public string alias = "";
        public string owner;
        public string id;
        public object parameter;
        public InterpolableModel model;

        public Interpolable(ObjectCtrlInfo oci, object parameter, InterpolableModel model)
        {
            this.oci = oci;
            this.parameter = parameter;
            this.model = model;
            owner = model != null ? model.owner : null;
            id = model != null ? model.id : null;
        }

        public string name
        {
            get
            {
                string baseName = model != null ? model.name : id;
                string descr = model != null && model.describe != null && parameter != null ? model.describe(parameter) : null;
                return string.IsNullOrEmpty(descr) ? baseName : baseName + " (" + descr + ")";
            }
        }

        public object GetValue()
        {
            return model != null && model.getValue != null ? model.getValue(oci, parameter) : null;
        }

        public void SetValue(object value)
        {
            if (model != null && model.setValue != null && value != null) model.setValue(oci, parameter, value);
        }

        /// <summary>Same target as another interpolable: same model, same object, equal parameter.</summary>
        public bool SameTarget(InterpolableModel m, ObjectCtrlInfo o, object p)
        {
            return owner == m.owner && id == m.id && oci == o && Equals(parameter, p);
        }

        /// <summary>The value at time t: the keys around t, blended by the left key's curve; clamped outside the keys.</summary>
        public bool TryEvaluate(float t, out object value)
        {
            value = null;
            int n = keyframes.Count;
            if (n == 0) return false;
            IList<float> times = keyframes.Keys;
            IList<Keyframe> frames = keyframes.Values;
            if (t <= times[0]) { value = frames[0].value; return true; }
            if (t >= times[n - 1]) { value = frames[n - 1].value; return true; }
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (times[mid] <= t) lo = mid; else hi = mid;
            }
            float span = times[hi] - times[lo];
            float f = span > 0f ? (t - times[lo]) / span : 1f;
            // This stub blends with the plain linear fraction f and never reads the keys' curves.
            // The Timeline mod instead passes the fraction through the left keyframe's curve
            // first, so eased or stepped keys animate differently there.
            value = model != null && model.blend != null
                ? model.blend(frames[lo].value, frames[hi].value, f)
                : ValueBlend.Blend(frames[lo].value, frames[hi].value, f);
            return true;
        }
    }

    /// <summary>Blends two keyed values of the same kind; values that cannot blend step at the end of the span.</summary>
    public static partial class ValueBlend
    {
        public static object Blend(object a, object b, float f)
        {
            if (a == null || b == null || a.GetType() != b.GetType()) return f >= 1f ? b : a;
            if (a is float) return L((float)a, (float)b, f);
            if (a is Vector3) { Vector3 x = (Vector3)a, y = (Vector3)b; return new Vector3(L(x.x, y.x, f), L(x.y, y.y, f), L(x.z, y.z, f)); }
            if (a is Vector2) { Vector2 x = (Vector2)a, y = (Vector2)b; return new Vector2(L(x.x, y.x, f), L(x.y, y.y, f)); }
            if (a is Quaternion) return Quaternion.Slerp((Quaternion)a, (Quaternion)b, f);
            if (a is Color) { Color x = (Color)a, y = (Color)b; return new Color(L(x.r, y.r, f), L(x.g, y.g, f), L(x.b, y.b, f), L(x.a, y.a, f)); }
            if (a is float[])
            {
                float[] x = (float[])a, y = (float[])b;
                if (x.Length != y.Length) return f >= 1f ? b : a;
                float[] r = new float[x.Length];
                for (int i = 0; i < r.Length; i++) r[i] = L(x[i], y[i], f);
                return r;
            }
            return f >= 1f ? b : a;
        }

        /// <summary>Euler angles blended along the shortest way per axis.</summary>
        public static Vector3 BlendAngles(Vector3 a, Vector3 b, float f)
        {
            return new Vector3(a.x + Delta(a.x, b.x) * f, a.y + Delta(a.y, b.y) * f, a.z + Delta(a.z, b.z) * f);
        }

        private static float Delta(float a, float b)
        {
            float d = (b - a) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        private static float L(float a, float b, float f) { return a + (b - a) * f; }
    }
}
