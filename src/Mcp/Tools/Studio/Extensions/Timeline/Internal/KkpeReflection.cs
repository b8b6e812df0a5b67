/*
 * Finds the HSPE pose-editor plugin's types, fields and methods by name across the loaded
 * assemblies and caches them in public static fields. It then uses them to point HSPE's bone and
 * blendshape editors at targets chosen by name. EnsureInit runs Resolve once under a lock. The
 * Available and BlendShapeAvailable properties and several helpers call it before reading the
 * cache, so callers check those properties first. The setters walk from an ObjectCtrlInfo's
 * guideObject.transformTarget to its PoseController component, then to the editor held in one of
 * its fields, and report missing pieces through an out detail string. The other helpers match
 * renderer names by path suffix, read blendshape parameter objects without compile-time types, and
 * build name or path lookups over a hierarchy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Reflection helpers for HSPE (Koikatu Pose Editor) integration.
    /// Its internals are accessed directly when the plugin is present.
    ///
    /// All lookups are lazy and cached. Every method returns a status string when something's missing
    /// instead of throwing, so the animation tool surfaces a useful "KKPE not installed" detail rather
    /// than a stack-trace.
    /// </summary>
    internal static class KkpeReflection
    {
        /// <summary>
        /// Set once Resolve has been attempted, whether it succeeded or threw. After that the
        /// lookups are never retried, so types from an assembly loaded later are not picked up.
        /// </summary>
        private static bool _initialised;
        /// <summary>
        /// Lock used by EnsureInit's second check, so only one thread runs Resolve.
        /// </summary>
        private static readonly object _gate = new object();

        // HSPE classes
        public static Type PoseControllerType;
        public static Type BonesEditorType;
        public static Type BlendShapesEditorType;
        public static Type DynamicBonesEditorType;
        public static Type BoobsEditorType;

        // Fields on PoseController
        public static FieldInfo PoseCtrl_BonesEditor;
        public static FieldInfo PoseCtrl_BlendShapesEditor;
        public static FieldInfo PoseCtrl_DynamicBonesEditor;
        public static FieldInfo PoseCtrl_BoobsEditor;
        public static FieldInfo PoseCtrl_CollidersEditor;
        public static FieldInfo PoseCtrl_IkEditor;

        // BonesEditor methods
        public static MethodInfo BonesEditor_ChangeBoneTarget;
        public static MethodInfo BonesEditor_SetBoneNotDirtyIf;
        /// <summary>
        /// The second generic argument of this field's type is what ResolveTransformDataType
        /// returns.
        /// </summary>
        public static FieldInfo BonesEditor_DirtyBones;

        // BlendShapesEditor
        public static FieldInfo BlendShapesEditor_BlendRenderers;
        public static FieldInfo BlendShapesEditor_SkinnedMeshTarget;
        public static FieldInfo BlendShapesEditor_LastEditedBlendShape;
        /// <summary>
        /// SetBlendShapeTarget and GetBlendRenderers invoke this when _blendRenderers is null or
        /// empty, then read the field once more.
        /// </summary>
        public static MethodInfo BlendShapesEditor_RefreshSkinnedMeshRendererList;

        // DynamicBonesEditor
        public static FieldInfo DynamicBonesEditor_DynamicBones;
        public static MethodInfo DynamicBonesEditor_CalculateRoot;
        public static MethodInfo DynamicBonesEditor_SearchDynamicBone;

        /// <summary>
        /// Covers only what SetBoneTarget needs to reach the bones editor. ChangeBoneTarget is
        /// checked separately there, so true here does not guarantee that a bone target can be set.
        /// </summary>
        public static bool Available
        {
            get
            {
                EnsureInit();
                return PoseControllerType != null && BonesEditorType != null && PoseCtrl_BonesEditor != null;
            }
        }

        /// <summary>True when HSPE's BlendShapesEditor type, the PoseController field holding it and its
        /// renderer dictionary field could all be resolved.</summary>
        public static bool BlendShapeAvailable
        {
            get
            {
                EnsureInit();
                return BlendShapesEditorType != null
                    && PoseCtrl_BlendShapesEditor != null
                    && BlendShapesEditor_BlendRenderers != null;
            }
        }

        // ---------------------------------------------------------------------
        // Public helpers used by the animation tool
        // ---------------------------------------------------------------------

        public static bool IsBoneModel(string owner, string id)
        {
            // Owner and id are compared ordinally and case-sensitively, so "kkpe" or "BonePos" are
            // not recognised.
            return owner == "KKPE" && (id == "bonePos" || id == "boneRot" || id == "boneScale");
        }

        public static bool IsBlendShapeModel(string owner, string id)
        {
            // Uses the same exact-match rule as IsBoneModel, over the four blendshape model ids.
            return owner == "KKPE" && (
                id == "lastBlendShape" ||
                id == "groupBlendShape" ||
                id == "groupBlendShapeLink" ||
                id == "groupBlendShapeNameLink");
        }

        /// <summary>
        /// Any other id with owner "KKPE" returns false here.
        /// </summary>
        public static bool IsKkpeModel(string owner, string id)
        {
            return IsBoneModel(owner, id) || IsBlendShapeModel(owner, id);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets detail and returns false: plugin
        /// state, arguments, the OCI's root transform, its PoseController, the bones editor, the
        /// bone by name, then the resolved ChangeBoneTarget method. ChangeBoneTarget is invoked
        /// with the bone Transform only when all of them pass, and detail stays null on success.
        /// Exceptions raised inside the invoked method are not caught here.
        /// </summary>
        public static bool SetBoneTarget(ObjectCtrlInfo oci, string boneName, out string detail)
        {
            detail = null;
            if (!Available)
            {
                detail = "KKPE not loaded.";
                return false;
            }
            if (oci == null)
            {
                detail = "oci is null.";
                return false;
            }
            if (string.IsNullOrEmpty(boneName))
            {
                detail = "boneName is required for KKPE bone models.";
                return false;
            }

            // transformTarget is the root that every lookup below searches. The PoseController
            // must sit on that exact object, since GetComponent does not search children.
            var rootObj = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            if (rootObj == null)
            {
                detail = "OCI has no guideObject.transformTarget.";
                return false;
            }

            var poseCtrl = rootObj.GetComponent(PoseControllerType);
            if (poseCtrl == null)
            {
                detail = "KKPE PoseController not found on OCI.";
                return false;
            }

            var editor = PoseCtrl_BonesEditor.GetValue(poseCtrl);
            if (editor == null)
            {
                detail = "PoseController._bonesEditor is null.";
                return false;
            }

            // The bone is searched from the root, first as a Find path and then by exact name
            // among all descendants, including inactive ones.
            var boneTransform = FindTransformByName(rootObj, boneName);
            if (boneTransform == null)
            {
                detail = $"Bone '{boneName}' not found under OCI.";
                return false;
            }

            if (BonesEditor_ChangeBoneTarget == null)
            {
                detail = "BonesEditor.ChangeBoneTarget not resolvable.";
                return false;
            }

            BonesEditor_ChangeBoneTarget.Invoke(editor, new object[] { boneTransform });
            return true;
        }

        /// <summary>
        /// Runs the same guard chain as SetBoneTarget, then resolves the renderer through the
        /// editor's own _blendRenderers dictionary rather than the hierarchy. It points
        /// _skinnedMeshTarget at the matched entry's value and records blendShapeIndex in
        /// _lastEditedBlendShape. blendShapeIndex is not range-checked here. Each editor field is
        /// written only when it was resolved, so a true result may have changed neither.
        /// </summary>
        public static bool SetBlendShapeTarget(ObjectCtrlInfo oci, string rendererName, int blendShapeIndex, out string detail)
        {
            detail = null;
            if (!BlendShapeAvailable)
            {
                detail = "KKPE BlendShapesEditor not loaded / not introspectable.";
                return false;
            }
            if (oci == null)
            {
                detail = "oci is null.";
                return false;
            }
            if (string.IsNullOrEmpty(rendererName))
            {
                detail = "rendererName is required for KKPE blendshape models.";
                return false;
            }

            var rootObj = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            if (rootObj == null)
            {
                detail = "OCI has no guideObject.transformTarget.";
                return false;
            }

            var poseCtrl = rootObj.GetComponent(PoseControllerType);
            if (poseCtrl == null)
            {
                detail = "KKPE PoseController not found on OCI.";
                return false;
            }

            var editor = PoseCtrl_BlendShapesEditor != null ? PoseCtrl_BlendShapesEditor.GetValue(poseCtrl) : null;
            if (editor == null)
            {
                detail = "PoseController._blendShapesEditor is null.";
                return false;
            }

            // An empty dictionary is treated like a missing one. The editor is asked to rebuild
            // its list once, any exception from that call is swallowed, and the field is read
            // again.
            var rendererDict = BlendShapesEditor_BlendRenderers.GetValue(editor) as IDictionary;
            if (rendererDict == null || rendererDict.Count == 0)
            {
                // Try refreshing the renderer list once.
                if (BlendShapesEditor_RefreshSkinnedMeshRendererList != null)
                {
                    try { BlendShapesEditor_RefreshSkinnedMeshRendererList.Invoke(editor, null); } catch { }
                    rendererDict = BlendShapesEditor_BlendRenderers.GetValue(editor) as IDictionary;
                }
            }

            if (rendererDict == null || rendererDict.Count == 0)
            {
                detail = "KKPE _blendRenderers is empty (no skinned-mesh renderers tracked).";
                return false;
            }

            object matchedValue = null;
            string matchedKey = null;
            // Keys are reduced to names with RendererKeyName and matched case-insensitively on the
            // whole key, on its last slash segment, or on a slash-bounded suffix. The first entry
            // in enumeration order wins. For example, the queries "Mesh" and "Body/Mesh" both
            // match the key "Root/Body/Mesh", but "ody/Mesh" does not.
            foreach (DictionaryEntry entry in rendererDict)
            {
                var key = RendererKeyName(entry.Key);
                // Keys that yield no name are skipped.
                if (string.IsNullOrEmpty(key)) continue;
                var trailing = key.IndexOf('/') >= 0
                    ? key.Substring(key.LastIndexOf('/') + 1)
                    : key;
                if (string.Equals(key, rendererName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trailing, rendererName, StringComparison.OrdinalIgnoreCase) ||
                    key.EndsWith("/" + rendererName, StringComparison.OrdinalIgnoreCase))
                {
                    matchedValue = entry.Value;
                    matchedKey = key;
                    break;
                }
            }

            if (matchedValue == null)
            {
                // The failure detail lists at most six keys through JoinKeys, so the caller can
                // see which names are valid.
                detail = $"KKPE renderer '{rendererName}' not found. Available: {JoinKeys(rendererDict)}";
                return false;
            }

            if (BlendShapesEditor_SkinnedMeshTarget != null)
            {
                BlendShapesEditor_SkinnedMeshTarget.SetValue(editor, matchedValue);
            }

            if (BlendShapesEditor_LastEditedBlendShape != null)
            {
                // The field may be an int (index only) or a KeyValuePair<string, int>
                // (renderer path + index). Handle both.
                var fieldType = BlendShapesEditor_LastEditedBlendShape.FieldType;
                if (fieldType == typeof(int))
                {
                    BlendShapesEditor_LastEditedBlendShape.SetValue(editor, blendShapeIndex);
                }
                else if (fieldType.IsGenericType &&
                         fieldType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    // The pair holds the matched key's name, not the caller's query. Querying
                    // "Mesh" against key "Root/Body/Mesh" with index 3 stores ("Root/Body/Mesh",
                    // 3). Any other field type leaves the field untouched.
                    var kvp = Activator.CreateInstance(fieldType, new object[] { matchedKey, blendShapeIndex });
                    BlendShapesEditor_LastEditedBlendShape.SetValue(editor, kvp);
                }
            }

            return true;
        }

        /// <summary>
        /// Try to extract (rendererName, index) from a KKPE BlendShapeParameter via reflection so the
        /// caller can match against captured live parameters without typing against HSPE.dll.
        /// </summary>
        public static bool TryReadBlendShapeParameter(object param, out string rendererName, out int blendShapeIndex)
        {
            // -1 and null mark values that could not be read. Reflection errors are swallowed and
            // keep whatever was read before them.
            rendererName = null;
            blendShapeIndex = -1;
            if (param == null) return false;
            try
            {
                var t = param.GetType();
                var idxField = FindFieldOnHierarchy(t, "index");
                if (idxField != null)
                {
                    var v = idxField.GetValue(param);
                    if (v is int i) blendShapeIndex = i;
                }
                // ReadRendererPath may return a path or a bare renderer name. Only the last slash
                // segment is kept, so "Root/Body/Mesh" becomes "Mesh".
                var rendererPath = ReadRendererPath(t, param);
                if (!string.IsNullOrEmpty(rendererPath))
                {
                    rendererName = rendererPath.IndexOf('/') >= 0
                        ? rendererPath.Substring(rendererPath.LastIndexOf('/') + 1)
                        : rendererPath;
                }
            }
            catch { }
            // Succeeds when either part was read, so callers must check each out value. An index
            // of 0 counts as read.
            return blendShapeIndex >= 0 || !string.IsNullOrEmpty(rendererName);
        }

        /// <summary>
        /// Rejects a parameter only on a positive mismatch. No criteria, a missing or non-int index
        /// field, an unreadable renderer path, or any reflection exception all count as a match.
        /// For example, with blendShapeIndex 2, a parameter whose index field holds 5 returns
        /// false, while one without an index field goes on to the renderer check.
        /// </summary>
        public static bool MatchBlendShapeParameter(object param, string rendererName, int? blendShapeIndex)
        {
            if (param == null) return false;
            if (string.IsNullOrEmpty(rendererName) && !blendShapeIndex.HasValue) return true;
            try
            {
                var t = param.GetType();
                if (blendShapeIndex.HasValue)
                {
                    var idxField = FindFieldOnHierarchy(t, "index");
                    if (idxField != null)
                    {
                        var v = idxField.GetValue(param);
                        if (v is int i && i != blendShapeIndex.Value) return false;
                    }
                }
                if (!string.IsNullOrEmpty(rendererName))
                {
                    var rendererPath = ReadRendererPath(t, param);
                    if (!string.IsNullOrEmpty(rendererPath))
                    {
                        var trailing = rendererPath.IndexOf('/') >= 0
                            ? rendererPath.Substring(rendererPath.LastIndexOf('/') + 1)
                            : rendererPath;
                        // Applies the same three-way case-insensitive name test as
                        // SetBlendShapeTarget and MatchesRendererName.
                        if (!(string.Equals(rendererPath, rendererName, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(trailing, rendererName, StringComparison.OrdinalIgnoreCase) ||
                              rendererPath.EndsWith("/" + rendererName, StringComparison.OrdinalIgnoreCase)))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>Resolves the KKPE PoseController component sitting on an OCI's root, if present.</summary>
        public static Component GetPoseController(ObjectCtrlInfo oci)
        {
            // Unlike SetBoneTarget, this needs only the PoseController type rather than Available,
            // and it returns null at every missing step.
            EnsureInit();
            if (PoseControllerType == null || oci == null) return null;
            var rootObj = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            if (rootObj == null) return null;
            return rootObj.GetComponent(PoseControllerType);
        }

        /// <summary>Reads a named non-public editor field off a PoseController (e.g. "_bonesEditor").</summary>
        public static object GetEditor(Component poseController, string fieldName)
        {
            if (poseController == null || string.IsNullOrEmpty(fieldName)) return null;
            var t = poseController.GetType();
            // Searches only non-public instance fields declared on the component's runtime type
            // and uses fieldName as given. No cached member is read, so EnsureInit is not needed.
            var f = t.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            return f?.GetValue(poseController);
        }

        /// <summary>Resolves an OCI bone Transform by name in the OCI's hierarchy.</summary>
        public static Transform FindBone(ObjectCtrlInfo oci, string boneName)
        {
            // A null root or an empty name reaches FindTransformByName, which returns null for
            // both.
            if (oci == null) return null;
            var rootObj = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            return FindTransformByName(rootObj, boneName);
        }

        /// <summary>Returns the live BlendShapesEditor._blendRenderers IDictionary, or null when missing.</summary>
        public static IDictionary GetBlendRenderers(object bsEditor)
        {
            // Uses the same one-retry refresh rule as SetBlendShapeTarget. After the refresh the
            // dictionary is returned even if it is still empty, so callers must check Count. It
            // does not call EnsureInit, so it returns null until something has triggered
            // initialisation.
            if (bsEditor == null || BlendShapesEditor_BlendRenderers == null) return null;
            var dict = BlendShapesEditor_BlendRenderers.GetValue(bsEditor) as IDictionary;
            if (dict != null && dict.Count > 0) return dict;
            if (BlendShapesEditor_RefreshSkinnedMeshRendererList != null)
            {
                try { BlendShapesEditor_RefreshSkinnedMeshRendererList.Invoke(bsEditor, null); } catch { }
                dict = BlendShapesEditor_BlendRenderers.GetValue(bsEditor) as IDictionary;
            }
            return dict;
        }

        /// <summary>
        /// Coerce a `_blendRenderers` entry into a SkinnedMeshRenderer. The key is used when it is itself
        /// a SkinnedMeshRenderer; otherwise the value is used directly, or a renderer is read from one of
        /// a few common wrapper field/property names, without compile-time dependency on HSPE.dll.
        /// </summary>
        public static SkinnedMeshRenderer ExtractSkinnedMeshRenderer(object value, object key)
        {
            if (key is SkinnedMeshRenderer byKey) return byKey;
            if (value is SkinnedMeshRenderer direct) return direct;
            if (value == null) return null;
            var t = value.GetType();
            // Candidate wrapper field/property names.
            var fieldNames = new[] { "_renderer", "renderer", "_skinnedMeshRenderer", "skinnedMeshRenderer", "_smr", "smr" };
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (var fname in fieldNames)
            {
                var f = t.GetField(fname, flags);
                if (f != null)
                {
                    var v = f.GetValue(value) as SkinnedMeshRenderer;
                    if (v != null) return v;
                }
                var p = t.GetProperty(fname, flags);
                if (p != null && p.CanRead)
                {
                    var v = p.GetValue(value, null) as SkinnedMeshRenderer;
                    if (v != null) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Build a name → SkinnedMeshRenderer index for the OCI's hierarchy, so a renderer query can be
        /// resolved into a live SMR without going through BlendShapesEditor._blendRenderers.
        /// Includes both the leaf name and the root-relative path so callers can disambiguate
        /// when two meshes share a leaf name.
        /// </summary>
        public static Dictionary<string, SkinnedMeshRenderer> BuildSmrPathMap(ObjectCtrlInfo oci)
        {
            var result = new Dictionary<string, SkinnedMeshRenderer>();
            if (oci == null) return result;
            var rootObj = oci.guideObject != null ? oci.guideObject.transformTarget : null;
            if (rootObj == null) return result;
            try
            {
                // Passing true includes renderers on inactive objects.
                var smrs = rootObj.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (var smr in smrs)
                {
                    if (smr == null) continue;
                    // A later renderer with the same leaf name overwrites this key, so only the
                    // path key reliably picks one renderer. For example, two meshes named "Mesh"
                    // under "A" and "B" give keys "A/Mesh" and "B/Mesh", plus one "Mesh" entry for
                    // whichever came last.
                    result[smr.name] = smr;
                    var rel = GetRelativePath(rootObj, smr.transform);
                    // A renderer on the root itself gets an empty relative path and is stored
                    // under its name only.
                    if (!string.IsNullOrEmpty(rel)) result[rel] = smr;
                }
            }
            catch { }
            return result;
        }

        /// <summary>A `_blendRenderers` key as a renderer name: a Unity object's name, else its string form.</summary>
        public static string RendererKeyName(object key)
        {
            // A null key becomes the empty string, which SetBlendShapeTarget skips.
            return key is UnityEngine.Object keyObj ? keyObj.name : (key != null ? key.ToString() : "");
        }

        /// <summary>True when `path` equals `query` or ends with a slash-delimited segment equal to it (case-insensitive).</summary>
        public static bool MatchesRendererName(string path, string query)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(query)) return false;
            if (string.Equals(path, query, StringComparison.OrdinalIgnoreCase)) return true;
            // The trailing-segment test catches queries without slashes, and the suffix test
            // catches multi-segment queries. For example, "Body/Mesh" matches "Root/Body/Mesh"
            // only through EndsWith.
            var trailing = path.IndexOf('/') >= 0 ? path.Substring(path.LastIndexOf('/') + 1) : path;
            return string.Equals(trailing, query, StringComparison.OrdinalIgnoreCase)
                || path.EndsWith("/" + query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up from a transform to the given root and joins names with '/'.
        /// </summary>
        public static string GetRelativePath(Transform root, Transform target)
        {
            if (root == null || target == null) return null;
            var parts = new List<string>();
            var cur = target;
            // The loop stops at root or at the top of the hierarchy. A target outside root
            // therefore yields its full scene path, and a target equal to root yields "".
            while (cur != null && cur != root)
            {
                parts.Add(cur.name);
                cur = cur.parent;
            }
            // Names are collected leaf-first, and reversing them gives root-to-leaf order:
            // ["Mesh","Body"] becomes "Body/Mesh".
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>TransformData inner type used by DirtyBones. Resolved from the DirtyBones dictionary's value type.</summary>
        public static Type ResolveTransformDataType()
        {
            EnsureInit();
            if (BonesEditor_DirtyBones == null) return null;
            var dictType = BonesEditor_DirtyBones.FieldType;
            // When the field type is generic with at least two type arguments, the second one is
            // taken. A non-generic or single-argument type falls through to the assembly scan.
            if (dictType.IsGenericType)
            {
                var args = dictType.GetGenericArguments();
                if (args.Length >= 2) return args[1];
            }
            // Fallback: scan loaded assemblies for HSPE.AMModules.BonesEditor+TransformData.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // The '+' separates a nested type from its declaring type in a reflection type
                    // name.
                    var t = asm.GetType("HSPE.AMModules.BonesEditor+TransformData");
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Set a private/public field or property by name; quiet no-op when it isn't accessible.</summary>
        public static void SetFieldOrProperty(object target, string name, object value)
        {
            if (target == null) return;
            var t = target.GetType();
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // A field wins over a property of the same name. Once a field is found, the property
            // is never tried, even if setting the field throws.
            var f = t.GetField(name, flags);
            if (f != null)
            {
                try { f.SetValue(target, value); } catch { }
                return;
            }
            var p = t.GetProperty(name, flags);
            if (p != null && p.CanWrite)
            {
                // Type mismatches and setter exceptions are swallowed, so the caller cannot tell
                // whether the write happened.
                try { p.SetValue(target, value, null); } catch { }
            }
        }

        // ---------------------------------------------------------------------
        // Internals
        // ---------------------------------------------------------------------

        private static void EnsureInit()
        {
            // Double-checked locking: the unlocked read skips the lock once resolution has run,
            // and the read inside the lock stops a thread that waited from resolving again.
            if (_initialised) return;
            lock (_gate)
            {
                if (_initialised) return;
                try { Resolve(); } catch { /* never fatal */ }
                // Set even after a failed Resolve, so missing pieces stay null for the rest of the
                // process instead of being looked up on every call.
                _initialised = true;
            }
        }

        private static void Resolve()
        {
            // Scans every loaded assembly and keeps the first match for each full type name.
            // GetType returns null for an absent name, and exceptions from one assembly are
            // ignored.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (PoseControllerType == null) PoseControllerType = asm.GetType("HSPE.PoseController");
                    if (BonesEditorType == null) BonesEditorType = asm.GetType("HSPE.AMModules.BonesEditor");
                    if (BlendShapesEditorType == null) BlendShapesEditorType = asm.GetType("HSPE.AMModules.BlendShapesEditor");
                    if (DynamicBonesEditorType == null) DynamicBonesEditorType = asm.GetType("HSPE.AMModules.DynamicBonesEditor");
                    if (BoobsEditorType == null) BoobsEditorType = asm.GetType("HSPE.AMModules.BoobsEditor");
                }
                catch { }
            }
            // Without PoseController none of the member lookups run, so every field and method
            // slot stays null and both availability properties are false.
            if (PoseControllerType == null) return;

            // Covers public and non-public instance members, so private fields such as
            // _bonesEditor are found. A name that is not found leaves its slot null.
            var bindFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            PoseCtrl_BonesEditor = PoseControllerType.GetField("_bonesEditor", bindFlags);
            PoseCtrl_BlendShapesEditor = PoseControllerType.GetField("_blendShapesEditor", bindFlags);
            PoseCtrl_DynamicBonesEditor = PoseControllerType.GetField("_dynamicBonesEditor", bindFlags);
            PoseCtrl_BoobsEditor = PoseControllerType.GetField("_boobsEditor", bindFlags);
            PoseCtrl_CollidersEditor = PoseControllerType.GetField("_collidersEditor", bindFlags);
            PoseCtrl_IkEditor = PoseControllerType.GetField("_ikEditor", bindFlags);

            if (BonesEditorType != null)
            {
                BonesEditor_ChangeBoneTarget = BonesEditorType.GetMethod("ChangeBoneTarget", bindFlags);
                BonesEditor_SetBoneNotDirtyIf = BonesEditorType.GetMethod("SetBoneNotDirtyIf", bindFlags);
                BonesEditor_DirtyBones = BonesEditorType.GetField("_dirtyBones", bindFlags);
            }

            if (BlendShapesEditorType != null)
            {
                BlendShapesEditor_BlendRenderers = BlendShapesEditorType.GetField("_blendRenderers", bindFlags);
                BlendShapesEditor_SkinnedMeshTarget = BlendShapesEditorType.GetField("_skinnedMeshTarget", bindFlags);
                BlendShapesEditor_LastEditedBlendShape = BlendShapesEditorType.GetField("_lastEditedBlendShape", bindFlags);
                BlendShapesEditor_RefreshSkinnedMeshRendererList =
                    BlendShapesEditorType.GetMethod("RefreshSkinnedMeshRendererList", bindFlags);
            }

            if (DynamicBonesEditorType != null)
            {
                DynamicBonesEditor_DynamicBones = DynamicBonesEditorType.GetField("_dynamicBones", bindFlags);
                // These two methods are looked up among public instance methods only.
                DynamicBonesEditor_CalculateRoot = DynamicBonesEditorType.GetMethod(
                    "CalculateRoot", BindingFlags.Public | BindingFlags.Instance);
                DynamicBonesEditor_SearchDynamicBone = DynamicBonesEditorType.GetMethod(
                    "SearchDynamicBone", BindingFlags.Public | BindingFlags.Instance);
            }
        }

        private static Transform FindTransformByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            // Transform.Find looks at direct children or follows a slash path relative to root, so
            // a name like "Body/Head" resolves here.
            var direct = root.Find(name);
            if (direct != null) return direct;
            // As a fallback, searches root and all its descendants, including inactive ones, and
            // returns the first exact case-sensitive name match.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == name) return t;
            }
            return null;
        }

        private static FieldInfo FindFieldOnHierarchy(Type t, string name)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Walks the base types explicitly because GetField with NonPublic does not return
            // private fields declared on a base class.
            while (t != null)
            {
                var f = t.GetField(name, flags);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        private static string ReadRendererPath(Type t, object param)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // At each level of the type hierarchy, a non-empty string field named rendererPath is
            // preferred. Otherwise the object in a field named _renderer is unwrapped through its
            // own _renderer field, and that Unity object's name is returned, which is a bare name
            // rather than a path.
            while (t != null)
            {
                var f = t.GetField("rendererPath", flags);
                if (f != null)
                {
                    var v = f.GetValue(param) as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
                var rendererField = t.GetField("_renderer", flags);
                if (rendererField != null)
                {
                    var renderer = rendererField.GetValue(param);
                    if (renderer != null)
                    {
                        var rt = renderer.GetType();
                        // Try to dig the SMR out of the wrapper class.
                        var smrField = rt.GetField("_renderer", flags);
                        if (smrField != null)
                        {
                            var smr = smrField.GetValue(renderer) as UnityEngine.Object;
                            // Unity's overloaded null check also treats a destroyed object as null
                            // here.
                            if (smr != null) return smr.name;
                        }
                    }
                }
                // Nothing usable was found at this level, so the base type is tried next. The loop
                // ends after object.
                t = t.BaseType;
            }
            return null;
        }

        private static string JoinKeys(IDictionary dict)
        {
            var sb = new System.Text.StringBuilder();
            var i = 0;
            foreach (var k in dict.Keys)
            {
                // Up to six keys are written, and a seventh key appends ", ..." and stops; eight
                // keys give "k1, k2, k3, k4, k5, k6, ...". Keys are rendered with ToString, not
                // RendererKeyName.
                if (i++ > 0) sb.Append(", ");
                if (i > 6) { sb.Append("..."); break; }
                sb.Append(k != null ? k.ToString() : "<null>");
            }
            return sb.ToString();
        }
    }
}
