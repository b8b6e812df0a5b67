using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor.Internal;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Centralizes the auto-register-interpolable flow shared by the property-write
    /// tools. Instead of relying on the GUI's current selection, each call explicitly
    /// sets the target OCI / bone / blendshape / material and then invokes
    /// <c>AddInterpolable(model)</c> for the model the caller picked.
    ///
    /// Modes:
    ///   • Strict — sets up OCI + KKPE / Material Editor targets + GuideObject,
    ///     calls <c>AddInterpolable(model)</c>; if that populates <c>_interpolables</c>
    ///     we're done.
    ///   • Fallback — when nothing was added and a GuideObject was resolved, the
    ///     interpolable is constructed directly and added to <c>_interpolables</c>.
    ///     If that also fails, a structured "no entry created" error is returned.
    /// </summary>
    internal static class InterpolableRegistrar
    {
        // ------------------------------------------------------------------
        //   Result
        // ------------------------------------------------------------------

        public class RegisterResult
        {
            /// <summary>Index in <c>TimelineGetAll(true)</c> output where the entry can be
            /// located after this call. -1 if not found.</summary>
            public int Index;

            /// <summary>True if the call created a new <c>_interpolables</c> entry;
            /// false if it found an existing one with the same (oci, owner, id, target).</summary>
            public bool NewlyCreated;

            /// <summary>True if the strict <c>AddInterpolable(model)</c> path failed to
            /// create the entry, and we recovered via the constructor + dict-add
            /// fallback.</summary>
            public bool UsedFallback;

            /// <summary>The runtime <c>TimelineInterpolable</c> instance, or null if it
            /// could not be located.</summary>
            public object Interpolable;
        }

        // ------------------------------------------------------------------
        //   Public API
        // ------------------------------------------------------------------

        /// <summary>
        /// Idempotent register-or-locate for an <c>(oci, owner, modelId, parameters)</c>
        /// interpolable.
        /// </summary>
        /// <param name="targetOci">The OCI the new entry should target. The Timeline's
        /// selected OCI and the tree-node selection are set to it BEFORE invoking
        /// <c>AddInterpolable</c>.</param>
        /// <param name="owner">"<c>KKPE</c>" for KKPE-protected models.</param>
        /// <param name="id">Model id (e.g. "guideObjectPos", "guideObjectRot").</param>
        /// <param name="boneName">FK/IK bone name (with or without "(work)" suffix);
        /// pass null for blendshape / OCI models that don't need one.</param>
        /// <param name="rendererName">Optional blendshape / Material Editor renderer name;
        /// used for targeting and matching. Pass null for fk_bone / OCI models.</param>
        /// <param name="blendShapeIndex">Optional blendshape index; used for targeting and
        /// matching. Pass null for non-blendshape models.</param>
        public static RegisterResult Register(
            ObjectCtrlInfo targetOci,
            string owner,
            string id,
            string boneName,
            string rendererName,
            int? blendShapeIndex,
            out string errorDetail,
            string materialName = null,    // Material Editor only
            string propertyName = null)    // Material Editor only
        {
            // Every null return sets errorDetail. Exceptions from reflection calls outside the
            // guarded blocks still propagate.
            errorDetail = null;

            if (!TimelineReflection.Available)
            {
                errorDetail = "Timeline not loaded.";
                return null;
            }

            var modelsField = TimelineReflection.InterpolableModelsListField;
            var interpsField = TimelineReflection.InterpolablesField;
            var addInterp = TimelineReflection.AddInterpolableInstance;
            if (modelsField == null || interpsField == null || addInterp == null)
            {
                errorDetail = "Timeline reflection bindings unavailable.";
                return null;
            }

            object tlInstance = TimelineReflection.TimelineInstance;
            if (tlInstance == null)
            {
                errorDetail = "Timeline singleton not available.";
                return null;
            }

            global::Studio.Studio studio = Singleton<global::Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                errorDetail = "Studio is not active.";
                return null;
            }

            // ---- 1) Locate the InterpolableModel by (owner, modelId) ------------

            object model = FindInterpolableModel(tlInstance, owner, id);
            if (model == null)
            {
                errorDetail = "model '" + owner + "." + id + "' not found.";
                return null;
            }

            bool isBoneModel = KkpeReflection.IsBoneModel(owner, id);
            bool isBlendShapeModel = KkpeReflection.IsBlendShapeModel(owner, id);
            bool isMaterialEditor = MaterialEditorTimelineBridge.IsMaterialEditorModel(owner);

            // Validate the per-tool args before doing destructive work.
            if (isBlendShapeModel)
            {
                if (string.IsNullOrEmpty(rendererName) || !blendShapeIndex.HasValue)
                {
                    errorDetail = "KKPE blendshape model needs rendererName + blendShapeIndex.";
                    return null;
                }
            }
            if (isBoneModel && string.IsNullOrEmpty(boneName))
            {
                errorDetail = "KKPE bone model needs boneName.";
                return null;
            }
            if (isMaterialEditor)
            {
                // Material Editor models need their material / property / renderer
                // targeting validated before AddInterpolable.
                string meError = MaterialEditorTimelineBridge.Validate(
                    id,
                    materialName: materialName,
                    propertyName: propertyName,
                    rendererName: rendererName);
                if (meError != null)
                {
                    errorDetail = meError;
                    return null;
                }
            }

            // ---- 2) Pre-check for an existing entry on this (oci, owner, id, param) -

            var interpsDict = interpsField.GetValue(tlInstance) as IDictionary;
            // The count comparison in step 5 reads this same dictionary object. It detects only
            // entries added to it in place, and an add that also removed an entry would read as no
            // change.
            if (interpsDict == null)
            {
                errorDetail = "_interpolables dict is null.";
                return null;
            }

            int existingIdx = FindExistingInterpolable(
                interpsDict, targetOci, owner, id, boneName, rendererName, blendShapeIndex,
                materialName, propertyName);
            if (existingIdx >= 0)
            {
                // existingIdx is a position in this dictionary's enumeration, not a key, and not
                // the GetAll index returned below. It only points at the right entry because
                // nothing has modified the dictionary since FindExistingInterpolable walked it.
                object existing = FindByIndex(interpsDict, existingIdx);
                return new RegisterResult
                {
                    Index = LocateIndexInGetAll(
                        targetOci, owner, id, boneName, rendererName, blendShapeIndex,
                        materialName, propertyName),
                    NewlyCreated = false,
                    UsedFallback = false,
                    Interpolable = existing
                };
            }

            // ---- 3) Set the GUI's OCI selection + KKPE targets BEFORE AddInterpolable ------

            if (TimelineReflection.SelectedOciField != null)
            {
                TimelineReflection.SelectedOciField.SetValue(tlInstance, targetOci);
            }
            // targetOci is dereferenced here, so it must be non-null for a call that gets past the
            // existing-entry check.
            if (studio.treeNodeCtrl != null && targetOci.treeNodeObject != null)
            {
                studio.treeNodeCtrl.SelectSingle(targetOci.treeNodeObject, true);
            }

            if (isBoneModel)
            {
                string err;
                if (!KkpeReflection.SetBoneTarget(targetOci, boneName, out err))
                {
                    errorDetail = "KKPE SetBoneTarget: " + err;
                    return null;
                }
            }
            else if (isBlendShapeModel)
            {
                string err;
                // The earlier blendshape validation guarantees blendShapeIndex has a value at this
                // point.
                if (!KkpeReflection.SetBlendShapeTarget(targetOci, rendererName, blendShapeIndex.Value, out err))
                {
                    errorDetail = "KKPE SetBlendShapeTarget: " + err;
                    return null;
                }
            }

            // Non-bone, non-blendshape models with a bone name consume the
            // GuideObject's selection rather than a KKPE target: select the OCI's
            // real guide-object in both Timeline and the GuideObjectManager.
            object worldObj = null;
            // Only models that are neither bone nor blendshape, and that have a bone name, take
            // this GuideObject path.
            if (!isBoneModel && !isBlendShapeModel && !string.IsNullOrEmpty(boneName))
            {
                worldObj = ResolveGuideObject(tlInstance, targetOci, boneName);
                if (worldObj != null)
                {
                    if (TimelineReflection.SelectedGuideObjectField != null)
                    {
                        TimelineReflection.SelectedGuideObjectField.SetValue(tlInstance, worldObj);
                    }
                    SetGuideObjectManagerSelection(worldObj);
                    // Set the matching enablePos/Rot/Scale flag on the GuideObject.
                    EnableGuideObjectFlagForId(worldObj, id);
                }
            }

            // ---- 3a) For Material Editor models, set the selections BEFORE
            //          AddInterpolable; the previous selections are restored in
            //          the finally block below.
            object meSelections = null;
            if (isMaterialEditor)
            {
                string err;
                meSelections = MaterialEditorTimelineBridge.Select(
                    targetOci, id,
                    materialName,
                    propertyName,
                    rendererName,
                    out err);
                // Returning here leaves the OCI, tree-node and KKPE selections from step 3 in
                // place.
                if (err != null)
                {
                    errorDetail = err;
                    return null;
                }
            }

            // ---- 4) Primary: call AddInterpolable(model) -----------------------

            int countBefore = interpsDict.Count;

            // The playback-time field is cleared only for the duration of AddInterpolable, then
            // written back in the finally block. saveTimeChanged becomes true only after both the
            // read and the clear succeed. If either throws, the field is left alone and nothing is
            // restored.
            object saveTime = null;
            bool saveTimeChanged = false;
            if (TimelineReflection.PlaybackTimeField != null)
            {
                try
                {
                    saveTime = TimelineReflection.PlaybackTimeField.GetValue(tlInstance);
                    TimelineReflection.PlaybackTimeField.SetValue(tlInstance, null);
                    saveTimeChanged = true;
                }
                catch { saveTimeChanged = false; }
            }

            try
            {
                // Reflection wraps exceptions thrown by the target in TargetInvocationException,
                // which is why the inner message is logged when present.
                addInterp.Invoke(tlInstance, new object[] { model });
            }
            catch (Exception ex)
            {
                // Don't abort — let the post-checks decide whether anything happened.
                KKMCPPlugin.Logger.LogWarning(
                    "InterpolableRegistrar.AddInterpolable threw: " +
                    (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
            finally
            {
                if (saveTimeChanged)
                {
                    try { TimelineReflection.PlaybackTimeField.SetValue(tlInstance, saveTime); }
                    catch { }
                }
                // Material Editor selections are restored whether AddInterpolable returned or
                // threw. The selections made in step 3 are not restored and stay on targetOci
                // after Register returns.
                if (isMaterialEditor)
                {
                    MaterialEditorTimelineBridge.Restore(meSelections);
                }
            }

            // ---- 5) Validate: did the count go up? -----------------------------

            bool usedFallback = false;
            if (interpsDict.Count == countBefore)
            {
                // Without a resolved GuideObject there is nothing to build a
                // fallback entry from.
                if (worldObj == null)
                {
                    errorDetail = "AddInterpolable did not create a new entry (no fallback path).";
                    return null;
                }

                // ---- 6) Fallback: construct + dict-add ---------------------

                Type interpType = TimelineReflection.InterpolableType;
                BindingFlags ci = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                ConstructorInfo ctor = interpType.GetConstructor(
                    ci, null,
                    new Type[] { typeof(ObjectCtrlInfo), typeof(object), TimelineReflection.InterpolableModelType },
                    null);
                if (ctor != null)
                {
                    // worldObj is passed as the constructor's object argument. Exceptions from the
                    // constructor are not caught here and propagate out of Register.
                    object newInterp = ctor.Invoke(new object[] { targetOci, worldObj, model });
                    // The new key is the largest int key plus one, so existing keys are never
                    // overwritten. For example, keys {0, 3, 7} give 8, an empty dictionary gives
                    // 0, and non-int keys are ignored.
                    int nextKey = NextDictKey(interpsDict);
                    interpsDict[nextKey] = newInterp;
                    usedFallback = true;
                }

                // This second check covers the case where no matching constructor was found and
                // nothing was added.
                if (interpsDict.Count == countBefore)
                {
                    errorDetail = "AddInterpolable did not create a new entry (no fallback path).";
                    return null;
                }
            }

            // ---- 7) Best-effort UpdateInterpolablesView / UpdateGrid -----------

            if (TimelineReflection.UpdateInterpolablesViewInstance != null)
            {
                try { TimelineReflection.UpdateInterpolablesViewInstance.Invoke(tlInstance, null); }
                catch { }
            }
            if (TimelineReflection.UpdateGridInstance != null)
            {
                try { TimelineReflection.UpdateGridInstance.Invoke(tlInstance, null); }
                catch { }
            }

            // ---- 8) Locate the new entry's GetAll index ------------------------

            int foundIdx = LocateIndexInGetAll(
                targetOci, owner, id, boneName, rendererName, blendShapeIndex,
                materialName, propertyName);
            // This runs a second GetAll enumeration and picks the entry at the found position. It
            // assumes GetAll returns the same order on both calls.
            object foundInterp = LocateInGetAll(
                targetOci, owner, id, boneName, rendererName, blendShapeIndex,
                materialName, propertyName);

            // NewlyCreated is true even when the new entry cannot be located afterwards. In that
            // case Index is -1 and Interpolable is null.
            return new RegisterResult
            {
                Index = foundIdx,
                NewlyCreated = true,
                UsedFallback = usedFallback,
                Interpolable = foundInterp
            };
        }

        // ------------------------------------------------------------------
        //   Discovery / matching helpers
        // ------------------------------------------------------------------

        public static object FindInterpolableModel(object instance, string owner, string id)
        {
            // InterpolableModelsListField is dereferenced without a check. Register verifies it is
            // non-null before calling.
            System.Collections.IList list = TimelineReflection.InterpolableModelsListField.GetValue(instance) as System.Collections.IList;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                object m = list[i];
                if (m == null) continue;
                string o = TimelineReflection.ModelOwnerField != null ? TimelineReflection.ModelOwnerField.GetValue(m) as string : null;
                string mid = TimelineReflection.ModelIdField != null ? TimelineReflection.ModelIdField.GetValue(m) as string : null;
                // String equality is ordinal and case-sensitive. When the owner or id binding is
                // missing the read value is null, so only a null owner or id can match.
                if (o == owner && mid == id) return m;
            }
            return null;
        }

        /// <summary>
        /// Walks <paramref name="dict"/>. Returns the enumeration position of the first
        /// entry whose <c>TimelineInterpolable.OCI</c>/<c>Owner</c>/<c>Id</c> tuple matches
        /// AND whose per-id parameter discriminator also matches. Discriminator depends on owner/id:
        /// <list type="bullet">
        /// <item>Material Editor: use
        ///   <see cref="MaterialEditorTimelineBridge.MatchParameter"/> with
        ///   <paramref name="id"/> + <paramref name="materialName"/> +
        ///   <paramref name="propertyName"/> + <paramref name="rendererName"/>.</item>
        /// <item>KKPE blendshape: use <see cref="KkpeReflection.MatchBlendShapeParameter"/>.</item>
        /// <item>With a <paramref name="boneName"/>: compare via <see cref="GetInterpolableParameterBoneName"/>.</item>
        /// <item>Otherwise the first (oci, owner, id) hit wins.</item>
        /// </list>
        /// Returns -1 if nothing matches.
        /// </summary>
        public static int FindExistingInterpolable(
            IDictionary dict,
            ObjectCtrlInfo oci,
            string owner,
            string id,
            string boneName,
            string rendererName,
            int? blendShapeIndex,
            string materialName = null,
            string propertyName = null)
        {
            bool isBlendShape = KkpeReflection.IsBlendShapeModel(owner, id);
            bool isMaterialEditor = MaterialEditorTimelineBridge.IsMaterialEditorModel(owner);
            int idx = 0;
            foreach (DictionaryEntry de in dict)
            {
                object interp = de.Value;
                // The counter advances for skipped entries too, so the returned value is a plain
                // enumeration position over every entry, null ones included. FindByIndex counts
                // the same way, and Register relies on the two positions lining up.
                if (interp == null) { idx++; continue; }

                FieldInfo fOci = TimelineReflection.InterpOci;
                FieldInfo fOwner = TimelineReflection.InterpOwner;
                FieldInfo fId = TimelineReflection.InterpId;
                // Without these bindings no entry can match, so the result is -1 and Register goes
                // on to create a new entry.
                if (fOci == null || fOwner == null || fId == null) { idx++; continue; }

                ObjectCtrlInfo thisOci = fOci.GetValue(interp) as ObjectCtrlInfo;
                string thisOwner = fOwner.GetValue(interp) as string;
                string thisId = fId.GetValue(interp) as string;
                if (thisOci != oci || thisOwner != owner || thisId != id) { idx++; continue; }

                // Material Editor entries are decided entirely by MatchParameter and never fall
                // through to the bone or first-hit rules below.
                if (isMaterialEditor)
                {
                    // Material Editor entries on the same OCI with the same id but a
                    // different material/property/renderer are distinct targets.
                    object parameter = TimelineReflection.InterpParameter != null
                        ? TimelineReflection.InterpParameter.GetValue(interp)
                        : null;
                    if (MaterialEditorTimelineBridge.MatchParameter(
                            parameter, id, materialName, propertyName, rendererName))
                    {
                        return idx;
                    }
                    idx++;
                    continue;
                }

                bool match;
                if (isBlendShape)
                {
                    object parameter = TimelineReflection.InterpParameter != null
                        ? TimelineReflection.InterpParameter.GetValue(interp)
                        : null;
                    // When the parameter binding is missing, any blendshape entry on the same
                    // (oci, owner, id) counts as a match. That means a second blendshape on the
                    // same object is reported as already existing.
                    match = TimelineReflection.InterpParameter == null
                        || KkpeReflection.MatchBlendShapeParameter(parameter, rendererName, blendShapeIndex);
                }
                else if (!string.IsNullOrEmpty(boneName))
                {
                    string paramBoneName = GetInterpolableParameterBoneName(interp);
                    match = (NormalizeBoneName(paramBoneName) == NormalizeBoneName(boneName));
                }
                else
                {
                    // With no bone name and no parameter discriminator, the first (oci, owner, id)
                    // entry is treated as the existing one.
                    match = true;
                }

                if (match) return idx;
                idx++;
            }
            return -1;
        }

        // ------------------------------------------------------------------
        //   Parameter inspection helpers (GameObject reference extraction)
        // ------------------------------------------------------------------

        /// <summary>
        /// Resolves a TimelineInterpolable's parameter to a bone NAME (no path) via
        /// reflection:
        ///   1. Direct <c>GameObject</c> / <c>Transform</c> parameters.
        ///   2. A <c>transformTarget</c> field on the parameter's type.
        ///   3. Last-resort first non-null GameObject / Transform field on the
        ///      parameter's class hierarchy.
        /// A trailing "(work)" suffix is stripped from Transform names.
        /// </summary>
        public static string GetInterpolableParameterBoneName(object interp)
        {
            if (TimelineReflection.InterpParameter == null) return null;
            object parameter = TimelineReflection.InterpParameter.GetValue(interp);
            if (parameter == null) return null;

            // Direct GameObject or Transform parameters are returned without "(work)" stripping.
            // Callers compare through NormalizeBoneName, which strips it.
            if (parameter is GameObject goAsParam) return goAsParam.name;
            if (parameter is Transform tAsParam) return tAsParam.name;

            BindingFlags fieldFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

            // transformTarget on BoneInfo / GuideObject wrappers.
            FieldInfo tField = parameter.GetType().GetField("transformTarget", fieldFlags);
            // GetField matches only a field named transformTarget on the runtime type, including
            // inherited non-private fields.
            if (tField != null)
            {
                Transform t2 = tField.GetValue(parameter) as Transform;
                if (t2 != null)
                {
                    string bn = t2.name;
                    if (bn != null && bn.EndsWith("(work)"))
                    {
                        // 6 is the length of "(work)".
                        bn = bn.Substring(0, bn.Length - 6);
                    }
                    return bn;
                }
            }

            // Last-resort scan: walk the hierarchy and grab the first non-null
            // GameObject or Transform field.
            Type probeType = parameter.GetType();
            // Derived types are scanned before their bases, and for each field a GameObject match
            // is checked before a Transform match.
            while (probeType != null)
            {
                foreach (FieldInfo fi in probeType.GetFields(fieldFlags))
                {
                    if (typeof(GameObject).IsAssignableFrom(fi.FieldType))
                    {
                        GameObject go2 = fi.GetValue(parameter) as GameObject;
                        if (go2 != null) return go2.name;
                    }
                    if (typeof(Transform).IsAssignableFrom(fi.FieldType))
                    {
                        Transform tf = fi.GetValue(parameter) as Transform;
                        if (tf != null)
                        {
                            string bn = tf.name;
                            if (bn != null && bn.EndsWith("(work)"))
                            {
                                bn = bn.Substring(0, bn.Length - 6);
                            }
                            return bn;
                        }
                    }
                }
                probeType = probeType.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Calls <c>TimelineGetAll(includeTarget: true)</c> and returns the position of
        /// the interpolable matching the (oci, owner, id, parameter) tuple.
        ///
        /// Parameter discriminator:
        /// <list type="bullet">
        /// <item>For Material Editor: match via
        ///   <see cref="MaterialEditorTimelineBridge.MatchParameter"/> with
        ///   <paramref name="id"/> + <paramref name="materialName"/> +
        ///   <paramref name="propertyName"/> + <paramref name="rendererName"/>.</item>
        /// <item>For KKPE blendshape: match via
        ///   <see cref="KkpeReflection.MatchBlendShapeParameter"/>.</item>
        /// <item>With a boneName: match via
        ///   <see cref="GetInterpolableParameterBoneName"/>.</item>
        /// </list>
        /// When no parameter matches, the position of the last (oci, owner, id) match is
        /// returned. Returns -1 if nothing matches.
        /// </summary>
        public static int LocateIndexInGetAll(
            ObjectCtrlInfo oci,
            string owner,
            string id,
            string boneName,
            string rendererName,
            int? blendShapeIndex,
            string materialName = null,
            string propertyName = null)
        {
            bool isBlendShape = KkpeReflection.IsBlendShapeModel(owner, id);
            bool isMaterialEditor = MaterialEditorTimelineBridge.IsMaterialEditorModel(owner);
            // The method is invoked statically with includeTarget = true, so the returned
            // positions refer to that variant of the list.
            System.Collections.IEnumerable enumerable = TimelineReflection.GetAllInterpolables.Invoke(null, new object[] {
                // includeTarget = true
                true }) as System.Collections.IEnumerable;
            if (enumerable == null) return -1;

            int idx = 0;
            int matchNoParam = -1;
            System.Collections.IEnumerator en = enumerable.GetEnumerator();
            try
            {
                while (en.MoveNext())
                {
                    object interp = en.Current;
                    // Null items still advance idx, so positions match what LocateInGetAll counts
                    // when it walks the same sequence.
                    if (interp == null) { idx++; continue; }

                    ObjectCtrlInfo thisOci = TimelineReflection.InterpOci != null
                        ? TimelineReflection.InterpOci.GetValue(interp) as ObjectCtrlInfo
                        : null;
                    string thisOwner = TimelineReflection.InterpOwner != null
                        ? TimelineReflection.InterpOwner.GetValue(interp) as string
                        : null;
                    string thisId = TimelineReflection.InterpId != null
                        ? TimelineReflection.InterpId.GetValue(interp) as string
                        : null;

                    if (thisOci != oci || thisOwner != owner || thisId != id)
                    {
                        idx++;
                        continue;
                    }

                    if (isMaterialEditor)
                    {
                        // ME always needs the full 4-tuple match.
                        object parameter = TimelineReflection.InterpParameter != null
                            ? TimelineReflection.InterpParameter.GetValue(interp)
                            : null;
                        if (!MaterialEditorTimelineBridge.MatchParameter(
                                parameter, id, materialName, propertyName, rendererName))
                        {
                            idx++;
                            continue;
                        }
                        return idx;
                    }

                    if (isBlendShape)
                    {
                        object parameter = TimelineReflection.InterpParameter != null
                            ? TimelineReflection.InterpParameter.GetValue(interp)
                            : null;
                        if (TimelineReflection.InterpParameter != null
                            && KkpeReflection.MatchBlendShapeParameter(parameter, rendererName, blendShapeIndex))
                        {
                            return idx;
                        }
                        // An OCI/owner/id hit with a non-matching blendshape is remembered, but
                        // scanning continues in case a later entry matches exactly.
                        matchNoParam = idx;
                    }
                    else if (!string.IsNullOrEmpty(boneName))
                    {
                        string paramBoneName = GetInterpolableParameterBoneName(interp);
                        if (NormalizeBoneName(paramBoneName) == NormalizeBoneName(boneName)) return idx;
                        matchNoParam = idx;
                    }
                    else
                    {
                        matchNoParam = idx;
                    }

                    idx++;
                }
            }
            finally
            {
                // The enumerator is driven by hand rather than with foreach, so it is disposed
                // explicitly here.
                IDisposable disp = en as IDisposable;
                if (disp != null) disp.Dispose();
            }

            // matchNoParam holds the last (oci, owner, id) hit whose parameter did not match, or
            // -1. Material Editor entries never set it, so a Material Editor lookup without a full
            // match always returns -1.
            return matchNoParam;
        }

        public static object LocateInGetAll(
            ObjectCtrlInfo oci,
            string owner,
            string id,
            string boneName,
            string rendererName,
            int? blendShapeIndex,
            string materialName = null,
            string propertyName = null)
        {
            int idx = LocateIndexInGetAll(
                oci, owner, id, boneName, rendererName, blendShapeIndex,
                materialName, propertyName);
            if (idx < 0) return null;
            // The index comes from a separate GetAll call made inside LocateIndexInGetAll. The
            // result is only correct if the order is unchanged between the two enumerations.
            System.Collections.IEnumerable enumerable = TimelineReflection.GetAllInterpolables.Invoke(null, new object[] { true }) as System.Collections.IEnumerable;
            if (enumerable == null) return null;
            int i = 0;
            foreach (object o in enumerable)
            {
                if (i == idx) return o;
                i++;
            }
            return null;
        }

        private static object FindByIndex(IDictionary dict, int idx)
        {
            int i = 0;
            foreach (DictionaryEntry de in dict)
            {
                if (i == idx) return de.Value;
                i++;
            }
            return null;
        }

        public static string NormalizeBoneName(string name)
        {
            if (name == null) return null;
            // Only the last path segment is kept. For example, "root/arm/hand(work)" becomes
            // "hand", and a trailing slash yields an empty string.
            if (name.Contains("/")) { string[] parts = name.Split('/'); name = parts[parts.Length - 1]; }
            if (name.EndsWith("(work)")) name = name.Substring(0, name.Length - 6);
            return name;
        }

        public static int NextDictKey(IDictionary dict)
        {
            int max = -1;
            foreach (object k in dict.Keys)
            {
                if (k is int) { int v = (int)k; if (v > max) max = v; }
            }
            return max + 1;
        }

        // ------------------------------------------------------------------
        //   GuideObject discovery
        // ------------------------------------------------------------------

        /// <summary>
        /// Resolves the GuideObject to select for the (oci, boneName) pair.
        ///
        /// The bone name is reduced to its last path segment and any "(work)" suffix
        /// is stripped. Then:
        ///
        /// 1. For names starting with <c>cf_t_</c>, search all registered
        ///    GuideObjects for an exact name match below the OCI's own
        ///    guide-object transform.
        /// 2. Otherwise walk the OCI's <see cref="OCIChar.listBones"/> and return
        ///    the first BoneInfo whose guide-object target name matches.
        /// 3. If nothing was found, search all registered GuideObjects again,
        ///    also accepting the unstripped "(work)" name.
        /// </summary>
        public static object ResolveGuideObject(object instance, ObjectCtrlInfo oci, string boneName)
        {
            // Strip any path prefix and "(work)" suffix.
            string target = NormalizeBoneName(boneName);

            // boneName must be non-null, because a null name would reach StartsWith. Register only
            // calls this with a non-empty name.
            bool isHairPE = target.StartsWith("cf_t_");
            // Use the OCI's own guideObject.transformTarget as the descendant root.
            Transform root = oci.guideObject != null ? oci.guideObject.transformTarget : null;

            if (isHairPE)
            {
                // On a miss, the hair path falls through to the non-exact global scan, which also
                // accepts the unstripped name.
                object hit = SearchAllGuideObjects(instance, target, root, /*exactName*/ true);
                if (hit != null) return hit;
            }
            else
            {
                // For non-hair targets (FK bones, etc.), first try the bone list.
                OCIChar ociChar = oci as OCIChar;
                if (ociChar != null && ociChar.listBones != null)
                {
                    foreach (OCIChar.BoneInfo bi in ociChar.listBones)
                    {
                        if (bi == null || bi.guideObject == null) continue;
                        if (bi.guideObject.transformTarget == null) continue;
                        string bname = bi.guideObject.transformTarget.name;
                        // This compares the raw transform name with the already stripped target. A
                        // bone whose transform is named with a "(work)" suffix never matches here
                        // and is left to the global scan below.
                        if (bname == target) return bi.guideObject;
                    }
                }
            }

            // Not found yet: global scan as a last resort.
            return SearchAllGuideObjects(instance, target, root, /*exactName*/ false);
        }

        /// <summary>
        /// Walks the Timeline's collection of registered <c>GuideObject</c>s and returns
        /// the first one whose target Transform's <c>name</c> matches
        /// <paramref name="target"/> AND which is a descendant of
        /// <paramref name="ociRoot"/> (when non-null).
        /// </summary>
        private static object SearchAllGuideObjects(object instance, string target, Transform ociRoot, bool exactName)
        {
            if (TimelineReflection.AllGuideObjectsField == null) return null;
            System.Collections.IDictionary dict = TimelineReflection.AllGuideObjectsField.GetValue(instance) as System.Collections.IDictionary;
            if (dict == null) return null;

            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                object g = entry.Value;
                if (g == null) continue;
                FieldInfo tf = g.GetType().GetField("transformTarget", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (tf == null) continue;
                Transform t2 = tf.GetValue(g) as Transform;
                if (t2 == null) continue;

                // OCI-root descendant filter
                if (ociRoot != null && !t2.IsChildOf(ociRoot)) continue;

                string name = t2.name;
                if (name == null) continue;
                // Strip "(work)" suffix when comparing so callers can pass EITHER form
                string stripped = name.EndsWith("(work)") ? name.Substring(0, name.Length - 6) : name;
                // target arrives already normalized, so the stripped comparison is the one that
                // normally decides.
                if (exactName ? stripped == target : (stripped == target || name == target))
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the matching enablePos/Rot/Scale property on a GuideObject based on the
        /// caller-supplied <c>modelId</c> ("guideObjectPos" / "guideObjectRot" /
        /// "guideObjectScale"). Other model ids leave the GuideObject untouched.
        /// </summary>
        public static void EnableGuideObjectFlagForId(object guideObject, string modelId)
        {
            string flag = null;
            if (modelId == "guideObjectPos") flag = "enablePos";
            else if (modelId == "guideObjectRot") flag = "enableRot";
            else if (modelId == "guideObjectScale") flag = "enableScale";
            if (flag == null) return;
            // Only a public instance property that is writable is set, and failures are ignored.
            PropertyInfo prop = guideObject.GetType().GetProperty(flag, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) return;
            try { prop.SetValue(guideObject, true, null); }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Sets <c>GuideObjectManager.Instance.selectObject</c> to the given
        /// <c>guideObject</c>. The manager instance is taken from the static
        /// <c>Instance</c> property of <c>Studio.GuideObjectManager</c> or, if that
        /// yields null, from the first base type whose <c>Instance</c> resolves.
        /// <c>selectObject</c> is written as a field if present, otherwise as a
        /// writable property.
        /// </summary>
        public static void SetGuideObjectManagerSelection(object guideObject)
        {
            // The manager type is looked up by name in the Studio assembly. If it is absent, the
            // selection is silently skipped.
            Type goManagerType = typeof(global::Studio.Studio).Assembly.GetType("Studio.GuideObjectManager");
            if (goManagerType == null) return;

            object goManager = null;

            // First try the straightforward `Instance` static property.
            PropertyInfo instanceProp = goManagerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            if (instanceProp != null)
            {
                goManager = instanceProp.GetValue(null, null);
            }

            // Otherwise walk up the inheritance chain until a base's `Instance` resolves.
            if (goManager == null)
            {
                Type walk = goManagerType.BaseType;
                while (walk != null && goManager == null)
                {
                    PropertyInfo iprop = walk.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (iprop != null) goManager = iprop.GetValue(null, null);
                    walk = walk.BaseType;
                }
            }

            if (goManager == null) return;

            // Use reflection on either the field or the property.
            FieldInfo selField = goManagerType.GetField("selectObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The field takes precedence over the property. Once the field exists, the method
            // returns even if the write failed, without trying the property.
            if (selField != null)
            {
                try { selField.SetValue(goManager, guideObject); } catch { /* best-effort */ }
                return;
            }
            PropertyInfo selProp = goManagerType.GetProperty("selectObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (selProp != null && selProp.CanWrite)
            {
                try { selProp.SetValue(goManager, guideObject, null); } catch { /* best-effort */ }
            }
        }
    }
}
