// Stand-in for the DynamicBone physics component: holds its settings; sways its chain a little with gravity/force.
using System.Collections.Generic;
using UnityEngine;

public partial class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_Damping = 0.1f;
    public float m_Elasticity = 0.1f;
    public float m_Stiffness = 0.1f;
    public float m_Inert;
    public float m_Radius;
    public float m_Weight = 1f;
    public Vector3 m_Gravity;
    public Vector3 m_Force;

    private readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();

    private void LateUpdate()
    {
        if (m_Root == null) return;
        Vector3 pull = m_Gravity + m_Force;
        if (pull.sqrMagnitude < 1e-8f && _rest.Count == 0) return;
        float k = Mathf.Clamp01(m_Weight) * Mathf.Clamp01(1f - m_Stiffness);
        for (Transform t = m_Root; t != null; t = t.childCount > 0 ? t.GetChild(0) : null)
        {
            if (!_rest.ContainsKey(t)) _rest[t] = t.localRotation;
            Quaternion rest = _rest[t];
            // tilt each link towards the pull, about the axis perpendicular to it
            Vector3 local = t.parent != null ? t.parent.InverseTransformDirection(pull) : pull;
            Quaternion tilt = Quaternion.Euler(local.z * 30f * k, 0f, -local.x * 30f * k);
            t.localRotation = rest * tilt;
        }
    }
}
