/*
 * Each LateUpdate, puts this object at localOffset in the bone's local space and turns it to the
 * bone's rotation times localRotationOffset (Euler degrees); with no bone set it is left alone.
 */
using UnityEngine;

namespace KKMCP.Components
{
    internal class BoneAttachComponent : MonoBehaviour
    {
        public Transform boneTransform;
        public Vector3 localOffset = Vector3.zero;
        public Vector3 localRotationOffset = Vector3.zero;

        private void LateUpdate()
        {
            if (boneTransform == null)
                return;

            transform.position = boneTransform.TransformPoint(localOffset);
            transform.rotation = boneTransform.rotation * Quaternion.Euler(localRotationOffset);
        }

        private void OnDestroy()
        {
            boneTransform = null;
        }
    }
}
