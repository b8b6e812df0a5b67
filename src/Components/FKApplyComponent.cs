/*
 * Keeps a list of registered Studio guide objects and, late in every frame, copies each guide's
 * changeAmount.rot onto its target's local Euler angles, so this value overrides writes made
 * earlier in that frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KKMCP.Components
{
    /// <summary>
    /// Runs in LateUpdate at DefaultExecutionOrder 32000 and re-asserts each
    /// registered guide's target localEulerAngles from changeAmount.rot.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal class FKApplyComponent : MonoBehaviour
    {
        private readonly List<Studio.GuideObject> _guides = new List<Studio.GuideObject>();

        public Studio.OCIChar ociChar;


        public void Register(Studio.GuideObject guide)
        {
            // Null and already-listed guides are ignored, so registering a guide twice still
            // applies it once.
            if (guide == null || _guides.Contains(guide))
                return;
            _guides.Add(guide);
        }


        private void LateUpdate()
        {
            // Walks backwards so that RemoveAt on a null guide does not skip the next entry;
            // guides whose target is missing stay listed and are retried next frame.
            for (int i = _guides.Count - 1; i >= 0; i--)
            {
                Studio.GuideObject guide = _guides[i];
                if (guide == null)
                {
                    _guides.RemoveAt(i);
                    continue;
                }
                if (guide.transformTarget == null)
                    continue;

                guide.transformTarget.localEulerAngles = guide.changeAmount.rot;
            }
        }

        private void OnDestroy()
        {
            _guides.Clear();
            ociChar = null;
        }
    }
}
