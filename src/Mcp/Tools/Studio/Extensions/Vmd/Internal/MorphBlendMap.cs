using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>One morph weight sample at a point in time.</summary>
    internal struct MorphSample
    {
        /// <summary>
        /// Seconds, like the other sample structs, rather than a frame index.
        /// </summary>
        public float TimeSec;
        public float Weight;
    }


}
