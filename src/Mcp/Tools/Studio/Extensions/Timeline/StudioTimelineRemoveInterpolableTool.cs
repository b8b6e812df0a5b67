/*
 * MCP tool that deletes one Timeline interpolable, picked by index or by name plus optional
 * disambiguators. Execute parses and validates the selector arguments, then runs Apply on the main
 * thread with a 10-second timeout. Apply resolves the target through InterpolableLookup and first
 * calls Timeline's own RemoveInterpolable. If that method is missing or throws, it falls back to
 * deleting the entry from the _interpolables dictionary directly. It then re-reads the dictionary
 * to confirm the object is gone before asking the panel to redraw, and its message reports the
 * index, the name and whether the fallback was used.
 */
using System;
using System.Collections;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    // e.g. studio_timeline_remove_interpolable { "name": "Accessory/...", "ownerObjectId": 1234 }
    //  or  studio_timeline_remove_interpolable { "interpolableIndex": 7 }
    internal class StudioTimelineRemoveInterpolableTool : ITool
    {
        /// <summary>
        /// Both the fallback removal and the post-removal check read this dictionary, so the tool
        /// is not created without it.
        /// </summary>
        public StudioTimelineRemoveInterpolableTool()
        {
            if (!TimelineReflection.Available)
                throw new Exception("Timeline not loaded — studio_timeline_remove_interpolable unavailable.");

            if (TimelineReflection.InterpolablesField == null)
                throw new Exception("Timeline._interpolables not resolvable.");
        }

        public string Name => "studio_timeline_remove_interpolable";

        public string Description
            => "Remove one Interpolable from Timeline (the inverse of register_interpolable). " +
               "Pick it by interpolableIndex OR name (+optional ownerObjectId). Any " +
               "keyframes on that track are dropped. Requires Studio mode and Timeline mod.";

        public JObject InputSchema
        {
            get
            {
                var schema = new JObject { ["type"] = "object" };
                var props = new JObject
                {
                    ["interpolableIndex"] = new JObject
                    {
                        ["type"] = "integer", ["minimum"] = 0,
                        ["description"] = "Index into Timeline.GetAllInterpolables(true). Takes precedence over name.",
                    },
                    ["name"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Interpolable name (matched against Interpolable.name OR alias).",
                    },
                    ["ownerObjectId"] = new JObject
                    {
                        ["type"] = "integer", ["minimum"] = 0,
                        ["description"] = "When matching by name, restrict to this OCI dicKey.",
                    },
                    ["boneName"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Disambiguator: when name+ownerObjectId is ambiguous, match the interpolable whose target bone has this name (FK / IK / KKPE).",
                    },
                    ["rendererName"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Disambiguator for KKPE blendshape interpolables — renderer name.",
                    },
                    ["blendShapeIndex"] = new JObject
                    {
                        ["type"] = "integer", ["minimum"] = 0,
                        ["description"] = "Disambiguator for KKPE blendshape interpolables — zero-based index.",
                    },
                };
                schema["properties"] = props;
                return schema;
            }
        }

        /// <summary>
        /// Inherits the selector fields from InterpolableSelectorArgs and validates them through
        /// RequireSelector using this tool's name.
        /// </summary>
        private sealed class Params : InterpolableSelectorArgs, IValidatable
        {
            public void Validate(string tool) => RequireSelector(tool);
        }

        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);

            // The string returned by Apply becomes the success message.
            var message = KKMCPPlugin.RunOnMainThreadSync(
                () => Apply(p.InterpolableIndex, p.Name, p.OwnerObjectId,
                            p.BoneName, p.RendererName, p.BlendShapeIndex),
                timeoutMs: 10_000);

            return MakerContextLike.SuccessResult(message);
        }

        private static string Apply(int? byIndex, string byName, int? ownerId,
                                    string boneName, string rendererName,
                                    int? blendShapeIndex)
        {
            // Checked before lookup, so nothing is resolved or removed while Timeline is not
            // ready.
            object instance = TimelineReflection.TimelineInstance;
            if (instance == null)
                throw new Exception("Timeline singleton instance not available yet.");

            // Returns null when nothing matches; FormatNoMatch builds the reason from the same
            // arguments.
            var resolved = InterpolableLookup.Resolve(byIndex, byName, ownerId,
                                                      boneName, rendererName, blendShapeIndex);
            if (resolved == null)
                throw new Exception("studio_timeline_remove_interpolable: "
                    + InterpolableLookup.FormatNoMatch(byIndex, byName, ownerId,
                                                       boneName, rendererName, blendShapeIndex));

            object target = resolved.Target;
            int idx = resolved.Index;
            // Read before removal so the message can still name the track after it is gone.
            string interpName = (string)TimelineReflection.InterpName.GetValue(target, null);

            // True only when the fallback ran and actually deleted a key.
            bool removedViaFallback = false;
            if (TimelineReflection.RemoveInterpolableInstance != null)
            {
                try
                {
                    // Exceptions from the invoked method arrive wrapped by reflection, which is
                    // why the log prefers InnerException's message.
                    TimelineReflection.RemoveInterpolableInstance.Invoke(instance, new[] { target });
                }
                catch (Exception e)
                {
                    KKMCPPlugin.Logger.LogWarning(
                        "Timeline.RemoveInterpolable threw: "
                        + (e.InnerException != null ? e.InnerException.Message : e.Message));
                    // fall back to manual dict removal
                    removedViaFallback = RemoveFromDict(instance, target);
                }
            }
            else
            {
                removedViaFallback = RemoveFromDict(instance, target);
            }

            // Defensive verification: even if RemoveInterpolable didn't throw,
            // re-fetch the dictionary and confirm the interpolable is gone.
            var dict = TimelineReflection.InterpolablesField.GetValue(instance) as IDictionary;
            bool stillPresent = false;
            if (dict != null)
            {
                foreach (var entry in dict.Values)
                {
                    if (ReferenceEquals(entry, target)) { stillPresent = true; break; }
                }
            }
            if (stillPresent)
            {
                throw new Exception(
                    "studio_timeline_remove_interpolable: failed to remove interpolable " +
                    "(neither RemoveInterpolable nor dict removal succeeded).");
            }

            // Refresh the UI so the row disappears from the Timeline panel.
            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                // Refresh failures are swallowed so that a completed removal is not reported as an
                // error.
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(instance, null); }
                catch { }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(instance, null); }
                catch { }
            }

            // Example: "Removed interpolable index=7 name='Foo'." where the index is the one
            // resolved before removal.
            return "Removed interpolable index=" + idx + " name='"
                + (interpName ?? "?") + "'"
                + (removedViaFallback ? " (via dict fallback)." : ".");
        }

        private static bool RemoveFromDict(object instance, object target)
        {
            // Returns false when the dictionary is unavailable or no value is the target, leaving
            // the caller's check to report the failure.
            var dict = TimelineReflection.InterpolablesField.GetValue(instance) as IDictionary;
            if (dict == null) return false;

            // Find the (first) key whose value is the target reference by
            // enumerating the entries.
            object key = null;
            foreach (DictionaryEntry entry in dict)
            {
                if (ReferenceEquals(entry.Value, target)) { key = entry.Key; break; }
            }
            if (key == null) return false;

            // Removes by the key that was found, so only this one entry is dropped.
            dict.Remove(key);
            return true;
        }
    }
}
