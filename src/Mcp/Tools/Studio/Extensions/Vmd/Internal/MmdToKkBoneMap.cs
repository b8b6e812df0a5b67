/*
 * Two value holders for per-bone axis vectors, each with a HasValue flag that marks whether its
 * vectors were filled in.
 */
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    internal struct LocalAxisData
    {
        public Vector3 LocalX;
        public Vector3 LocalZ;
        public bool HasValue;
    }


    internal struct LimitAxisData
    {
        public Vector3 RefAxis;
        public Vector3 LimitAxis;
        public bool HasValue;
    }


}
