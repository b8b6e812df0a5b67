using Newtonsoft.Json;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Shared selector fields for tools that target a specific interpolable.
    ///
    /// `interpolableIndex` is the position in the live interpolable list.
    ///
    /// `name` looks up by Interpolable.name / alias / id.
    ///
    /// `ownerObjectId` + fingerprint (boneName / rendererName / blendShapeIndex)
    /// disambiguate when multiple interpolables share a name.
    /// </summary>
    internal abstract class InterpolableSelectorArgs
    {
        /// <summary>
        /// Nullable so an omitted index can be told apart from index 0.
        /// </summary>
        [JsonProperty("interpolableIndex")]
        public int? InterpolableIndex { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("ownerObjectId")]
        public int? OwnerObjectId { get; set; }

        [JsonProperty("boneName")]
        public string BoneName { get; set; }

        [JsonProperty("rendererName")]
        public string RendererName { get; set; }

        [JsonProperty("blendShapeIndex")]
        public int? BlendShapeIndex { get; set; }

        /// <summary>
        /// Call before resolving; the message is prefixed with the tool name.
        /// </summary>
        protected void RequireSelector(string tool)
        {
            // An empty name counts as absent, and ownerObjectId or the fingerprint fields alone
            // never satisfy this check.
            if (!InterpolableIndex.HasValue && string.IsNullOrEmpty(Name))
                throw new System.Exception(tool + ": interpolableIndex or name required.");
        }
    }
}
