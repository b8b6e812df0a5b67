/*
 * Exposes an MCP tool that selects one Studio object in the workspace tree by its dicKey. Execute
 * validates objectId by hand and runs Apply on the main thread. Apply looks the object up in
 * dicObjectCtrl, selects its tree node through treeNodeCtrl.SelectSingle, and reports the object's
 * runtime type name. Timeline is needed only for the constructor's availability check.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline
{
    /// <summary>
    /// Selects an OCI in Studio's tree so Timeline's Add-Interpolable /
    /// Add-Keyframe flows know what to target.
    /// </summary>
    internal class StudioTimelineSelectObjectTool : ITool
    {
        public StudioTimelineSelectObjectTool()
        {
            if (!Internal.TimelineReflection.Available)
            {
                throw new Exception("Timeline not loaded — studio_timeline_select_object unavailable.");
            }
        }

        public string Name { get { return "studio_timeline_select_object"; } }

        public string Description
        {
            get
            {
                return
                    "Select an OCI in the Studio workspace tree so Timeline's Add-Interpolable "
                    + "flows can target it. Required before some keyframe operations that rely "
                    + "on Timeline's current selection. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["objectId"] = new JObject
                        {
                            ["type"] = "integer",
                            ["minimum"] = 0,
                            ["description"] = "dicKey of the OCI to select."
                        }
                    },
                    ["required"] = new JArray { "objectId" }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // Checked by hand instead of through Args.Parse, which covers absent arguments, a
            // missing key and a JSON null. A negative id is not rejected here and falls through to
            // the not-found error.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                throw new Exception("studio_timeline_select_object: objectId required.");
            }

            // A value that cannot be converted to int makes Newtonsoft throw here, before any work
            // is queued on the main thread.
            int id = arguments["objectId"].Value<int>();

            string result = KKMCPPlugin.RunOnMainThreadSync(() => Apply(id), 5000);
            return MakerContextLike.SuccessResult(result);
        }

        private static string Apply(int objectId)
        {
            // Both the singleton and its object dictionary are checked, so either one being
            // missing gives the same "not active" error.
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                throw new Exception("Studio is not active.");
            }

            ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(objectId, out oci))
            {
                throw new Exception("studio_timeline_select_object: objectId " + objectId + " not found.");
            }

            if (studio.treeNodeCtrl == null || oci.treeNodeObject == null)
            {
                throw new Exception("studio_timeline_select_object: treeNodeCtrl or treeNodeObject is null.");
            }

            // The object's own tree node is passed, so the selected node is the one bound to this
            // dicKey.
            studio.treeNodeCtrl.SelectSingle(oci.treeNodeObject, true);
            // GetType().Name reports the concrete ObjectCtrlInfo subclass, which tells the caller
            // what kind of object was selected.
            return "Selected objectId=" + objectId + " (" + oci.GetType().Name + ").";
        }
    }
}
