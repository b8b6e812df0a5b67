/*
 * Duplicates one Studio object by key and reports the keys of the objects that appear afterwards.
 * Execute checks the argument. Then, on the main thread, TriggerDuplicate finds and selects the
 * target, records every current dicKey and fires the first duplication route that runs without
 * throwing. Execute then polls FindNewIds on the main thread, diffing dicInfo against that
 * recorded set. It returns the original key, the new keys and their count as one text content
 * item. A route counts as successful as soon as a method returns normally, so the list of new keys
 * can still be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Duplicate a Studio OCI via Studio's copy/paste plumbing.
    /// </summary>
    internal class StudioDuplicateTool : ITool
    {
        public string Name => "studio_duplicate";
        public string Description =>
            "Duplicate a Studio OCI via the Studio's copy/paste plumbing. " +
            "Returns {originalId, newObjectIds[]}. The new OCI may take up to a few frames " +
            "to land in dicInfo; this tool polls and waits internally. Studio mode only.";

        public JObject InputSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["objectId"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "dicKey of the OCI to duplicate."
                }
            },
            ["required"] = new JArray { "objectId" }
        };

        public JObject Execute(JObject arguments)
        {
            // A missing argument object, a missing key and an explicit JSON null are all rejected
            // before any main-thread work is queued.
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_duplicate: 'objectId' is required.");
            // A token that cannot be converted to int throws here, before Studio is touched.
            int id = arguments["objectId"].Value<int>();

            // Snapshot dicInfo keys BEFORE the trigger so we can diff after.
            HashSet<int> existing = KKMCPPlugin.RunOnMainThreadSync(() => TriggerDuplicate(id), 5000);

            // Poll for new entries — Studio sometimes spreads the paste across
            // a frame or two depending on its internal queueing.
            List<int> newIds = null;
            // There are up to four checks with a 16 ms sleep between them, so at most three sleeps
            // run. For example, if the copy shows up on the third check, two sleeps have run. The
            // loop stops at the first non-empty result.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                newIds = KKMCPPlugin.RunOnMainThreadSync(() => FindNewIds(existing), 5000);
                if (newIds.Count > 0) break;
                if (attempt < 3) System.Threading.Thread.Sleep(16);
            }
            if (newIds == null) newIds = new List<int>();

            // count always equals the length of newObjectIds.
            var payload = new JObject
            {
                ["originalId"] = id,
                ["newObjectIds"] = new JArray(newIds),
                ["count"] = newIds.Count
            };
            // The result object is serialized compactly into the text field of a single content
            // entry.
            var content = new JObject { ["type"] = "text", ["text"] = payload.ToString(Newtonsoft.Json.Formatting.None) };
            return new JObject { ["content"] = new JArray { content } };
        }

        /// <summary>
        /// Runs on the main thread. The target is selected before any route runs, since the
        /// no-argument routes receive no object and can only work from Studio's own state.
        /// </summary>
        private static HashSet<int> TriggerDuplicate(int id)
        {
            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicInfo == null)
                throw new Exception("Studio is not active.");

            // Matches on objectInfo.dicKey rather than on the dictionary key, and skips entries
            // without objectInfo. The first match wins.
            var target = studio.dicInfo.Values.FirstOrDefault(info =>
                info != null && info.objectInfo != null && info.objectInfo.dicKey == id);
            if (target == null)
                throw new Exception("studio_duplicate: object " + id + " not found.");

            // Select the target via TreeNodeCtrl (highlights the node, mirrors Studio's UI flow).
            var treeCtrl = studio.m_TreeNodeCtrl;
            treeCtrl.SelectSingle(target.treeNodeObject, true);

            // Collects every key present now, including the target's, so FindNewIds reports only
            // objects added afterwards.
            var existing = new HashSet<int>();
            foreach (var info in studio.dicInfo.Values)
            {
                if (info != null && info.objectInfo != null) existing.Add(info.objectInfo.dicKey);
            }

            // Try paths in priority order:
            //  1. Studio.Instance.Duplicate() (no-arg)
            //  2. TreeNodeCtrl Copy/Paste
            //  3. TreeNodeCtrl AddCopy(treeNodeObject)
            //  4. TreeNodeCtrl Duplicate() (no-arg)
            //  5. Reflection sweep for any *copy*/*duplicate* method
            if (TryDuplicate(studio, treeCtrl, target))
            {
                return existing;
            }
            throw new Exception("studio_duplicate: no duplication entry point found on this Studio build.");
        }

        private static bool TryDuplicate(global::Studio.Studio studio, TreeNodeCtrl treeCtrl, global::Studio.ObjectCtrlInfo oci)
        {
            // 1) Studio.Instance.Duplicate()
            if (TryNoArgMethod(studio, "Duplicate")) return true;

            // 2) TreeNodeCtrl.Copy() + Paste()
            if (TryCopyPaste(treeCtrl)) return true;

            // 3) TreeNodeCtrl.AddCopy(treeNodeObject)
            if (TryOneArgMethod(treeCtrl, "AddCopy", oci.treeNodeObject)) return true;

            // 4) TreeNodeCtrl.Duplicate() no-arg
            if (TryNoArgMethod(treeCtrl, "Duplicate")) return true;

            // 5) Reflection sweep
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Last resort: the first parameterless instance method whose lower-cased name contains
            // copy or duplicate and runs without throwing counts as success. Reflection's
            // enumeration order decides which method that is.
            foreach (var m in treeCtrl.GetType().GetMethods(all))
            {
                if (m.GetParameters().Length != 0) continue;
                string nm = m.Name.ToLower();
                if (!nm.Contains("copy") && !nm.Contains("duplicate")) continue;
                try { m.Invoke(treeCtrl, null); return true; }
                catch { /* try next */ }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a parameterless method of that exact name exists and its call
        /// returns normally. An overloaded name makes GetMethod throw AmbiguousMatchException;
        /// that, like an exception from the call itself, becomes false.
        /// </summary>
        private static bool TryNoArgMethod(object target, string methodName)
        {
            try
            {
                var method = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(target, null);
                    return true;
                }
            }
            catch { /* fall through */ }
            return false;
        }

        /// <summary>
        /// Same contract as TryNoArgMethod, but requires exactly one parameter. If the argument
        /// does not fit that parameter, Invoke throws and the result is false.
        /// </summary>
        private static bool TryOneArgMethod(object target, string methodName, object arg)
        {
            try
            {
                var method = target.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null && method.GetParameters().Length == 1)
                {
                    method.Invoke(target, new object[] { arg });
                    return true;
                }
            }
            catch { /* fall through */ }
            return false;
        }

        /// <summary>
        /// Both methods must exist, but their parameter counts are not checked, so a Copy or Paste
        /// that needs arguments throws on invoke and yields false. If Copy runs and Paste throws,
        /// the result is still false and the next route is tried.
        /// </summary>
        private static bool TryCopyPaste(TreeNodeCtrl treeCtrl)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                var copy = treeCtrl.GetType().GetMethod("Copy", flags);
                var paste = treeCtrl.GetType().GetMethod("Paste", flags);
                if (copy != null && paste != null)
                {
                    copy.Invoke(treeCtrl, null);
                    paste.Invoke(treeCtrl, null);
                    return true;
                }
            }
            catch { /* try next */ }
            return false;
        }

        /// <summary>
        /// Read-only diff against the recorded keys. When Studio is gone it returns an empty list,
        /// which Execute treats the same as nothing new yet.
        /// </summary>
        private static List<int> FindNewIds(HashSet<int> existing)
        {
            var newIds = new List<int>();
            var studio = global::Studio.Studio.Instance;
            if (studio == null || studio.dicInfo == null) return newIds;
            foreach (var info in studio.dicInfo.Values)
            {
                if (info == null || info.objectInfo == null) continue;
                int key = info.objectInfo.dicKey;
                if (!existing.Contains(key)) newIds.Add(key);
            }
            return newIds;
        }
    }
}
