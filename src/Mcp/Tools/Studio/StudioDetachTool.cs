/*
 * Undoes a studio_attach on the main thread. Execute validates objectId and passes it to Apply
 * through KKMCPPlugin.RunOnMainThreadSync, then wraps Apply's JSON in a single text content item.
 * Apply looks the OCI up in Studio's dicObjectCtrl and destroys any BoneAttachComponent on its
 * guide object's transformTarget. Only when parentInfo is set does it call OnDetach and remove the
 * tree node through the tree control. The result reports these two steps separately, so an
 * unparented OCI can still return boneAttachRemoved=true together with detached=false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KKMCP;
using KKMCP.Components;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Detach a Studio OCI from its parent — the inverse of studio_attach.
    /// Removes any BoneAttachComponent that was installed during attach,
    /// calls OnDetach on the OCI and removes its tree node via TreeNodeCtrl.
    /// </summary>
    internal class StudioDetachTool : ITool
    {
        public string Name { get { return "studio_detach"; } }

        public string Description
        {
            get
            {
                return
                    "Detach a Studio OCI from its parent — the inverse of studio_attach. " +
                    "Removes any BoneAttachComponent that was installed during attach, fires " +
                    "OnDetach on the OCI, and removes the tree node from its parent. " +
                    "Idempotent: succeeds with detached=false when the OCI already has no parent. " +
                    "Studio mode only.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    {
                        "properties", new JObject
                        {
                            {
                                "objectId", new JObject
                                {
                                    { "type", "integer" },
                                    { "minimum", 0 },
                                    { "description", "dicKey of the OCI to detach." }
                                }
                            }
                        }
                    },
                    {
                        "required", new JArray { "objectId" }
                    }
                };
            }
        }

        public JObject Execute(JObject arguments)
        {
            // A missing key and an explicit JSON null are both rejected here, so Value<int> below
            // only ever sees a present token.
            if (arguments == null || arguments["objectId"] == null
                || arguments["objectId"].Type == JTokenType.Null)
            {
                throw new Exception("studio_detach: 'objectId' is required.");
            }

            int objectId = arguments["objectId"].Value<int>();

            // Apply touches Unity objects and the Studio tree, so it runs through
            // RunOnMainThreadSync, and Execute receives Apply's JObject as the return value.
            JObject result = KKMCPPlugin.RunOnMainThreadSync(delegate
            {
                return Apply(objectId);
            }, 5000);

            var content = new JArray();
            content.Add(new JObject
            {
                { "type", "text" },
                { "text", result.ToString(Formatting.None) }
            });
            return new JObject { { "content", content } };
        }

        /// <summary>
        /// Throws when Studio or its dicObjectCtrl is missing or the id is unknown; otherwise
        /// returns objectId, boneAttachRemoved and detached.
        /// </summary>
        private static JObject Apply(int id)
        {
            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            global::Studio.ObjectCtrlInfo oci;
            if (!studio.dicObjectCtrl.TryGetValue(id, out oci))
                throw new Exception("studio_detach: object " + id + " not found.");

            bool boneAttachRemoved = false;

            // Strip BoneAttachComponent first so the OCI's transform no longer
            // follows the bone.
            if (oci.guideObject != null && oci.guideObject.transformTarget != null)
            {
                BoneAttachComponent attachLink =
                    oci.guideObject.transformTarget.GetComponent<BoneAttachComponent>();
                if (attachLink != null)
                {
                    // Unity's Destroy takes effect at the end of the frame, so the component can
                    // still exist for the rest of this frame; the flag records that removal was
                    // requested.
                    UnityEngine.Object.Destroy(attachLink);
                    boneAttachRemoved = true;
                }
            }

            JObject result = new JObject();
            result["objectId"] = id;
            result["boneAttachRemoved"] = boneAttachRemoved;

            // parentInfo is the only test for being attached: with no parent, OnDetach and the
            // tree removal are both skipped and detached is reported false.
            if (oci.parentInfo != null)
            {
                oci.OnDetach();
                // Select the tree node and remove it via the tree control.
                if (oci.treeNodeObject != null)
                {
                    try
                    {
                        global::Studio.TreeNodeCtrl treeCtrl = studio.m_TreeNodeCtrl;
                        // RemoveNode is called without a node argument, so the OCI's node is first
                        // made the single selection; the order of these two calls matters.
                        treeCtrl.SelectSingle(oci.treeNodeObject, true);
                        treeCtrl.RemoveNode();
                    }
                    catch (Exception ex)
                    {
                        // A tree failure is only logged: OnDetach has already run, and detached is
                        // still reported true below.
                        KKMCPPlugin.Logger.LogWarning(
                            "studio_detach: tree update failed: " + ex.Message);
                    }
                }
                result["detached"] = true;
            }
            else
            {
                result["detached"] = false;
            }

            return result;
        }
    }
}
