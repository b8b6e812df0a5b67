/*
 * Finds one Timeline interpolable in the list returned by invoking
 * TimelineReflection.GetAllInterpolables, either by its position or as the first entry that passes
 * name, owner and parameter filters. FormatNoMatch enumerates the same list again to build an
 * error message that repeats the criteria, gives the live count and lists up to five owner ids of
 * entries with the requested name. The private helpers read the interpolable's fields through the
 * members cached by TimelineReflection and treat a member that was not found as absent. Each call
 * takes a fresh enumeration, so a returned Index describes the list only as it was during that
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Timeline.Internal
{
    /// <summary>
    /// Selector-based lookup of a Timeline.Interpolable in the live interpolable
    /// list. Supports lookup by:
    /// <list type="bullet">
    ///   <item><description><c>interpolableIndex</c> — position in the list returned by GetAllInterpolables.</description></item>
    ///   <item><description><c>name</c> — Interpolable.name / alias / id.</description></item>
    ///   <item><description><c>ownerObjectId</c> — restricts name matches to one owning object.</description></item>
    ///   <item><description><c>boneName</c> + <c>rendererName</c> + <c>blendShapeIndex</c> — fingerprint matching the underlying parameter.</description></item>
    /// </list>
    /// </summary>
    internal static class InterpolableLookup
    {
        /// <summary>
        /// Pairs the matched interpolable object with its position in the enumeration that found
        /// it.
        /// </summary>
        internal class Result
        {
            public object Target;
            public int    Index;
        }

        /// <summary>
        /// When byIndex is set it takes precedence and every other criterion is ignored. Returns
        /// null if the reflected method or list is missing, the index is out of range, or no name
        /// matches. For example, byIndex=2 over [a, null, c] returns c with Index 2, because null
        /// entries still take up positions.
        /// </summary>
        public static Result Resolve(
            int?   byIndex,
            string byName,
            int?   ownerId,
            string boneName,
            string rendererName,
            int?   blendShapeIndex)
        {
            var getAll = TimelineReflection.GetAllInterpolables;
            if (getAll == null) return null;

            // The result is read as a non-generic IEnumerable because its element type is known
            // only through reflection.
            var listObj = getAll.Invoke(null, new object[] { true }) as System.Collections.IEnumerable;
            if (listObj == null) return null;

            object result = null;
            int candidateIndex = -1;

            int i = 0;
            foreach (var entry in listObj)
            {
                // A null entry still advances i, so each position matches the entry's place in the
                // list.
                if (entry == null) { ++i; continue; }

                // In index mode the loop returns on the first position hit and never applies the
                // name or fingerprint filters.
                if (byIndex.HasValue)
                {
                    if (i == byIndex.Value)
                        return new Result { Target = entry, Index = i };
                    ++i;
                    continue;
                }

                // Without an index a name is required: if only owner or fingerprint values are
                // given, nothing matches and Resolve returns null.
                if (string.IsNullOrEmpty(byName)) { ++i; continue; }
                if (!NameMatches(entry, byName)) { ++i; continue; }
                if (ownerId.HasValue && !OwnerMatches(entry, ownerId.Value)) { ++i; continue; }
                if (!ParamMatches(entry, boneName, rendererName, blendShapeIndex)) { ++i; continue; }

                // Only the first entry that passes every filter is kept. When several match, list
                // order decides, so callers pass ownerId or a fingerprint to reach a later one.
                if (result == null) { result = entry; candidateIndex = i; }
                ++i;
            }

            if (result != null)
                return new Result { Target = result, Index = candidateIndex };

            return null;
        }

        /// <summary>
        /// Produces text such as "no matching interpolable (name='x', ownerObjectId=3). Live
        /// interpolable count: 12. Same-name candidates: [ownerObjectId=5]." and always ends with a
        /// period.
        /// </summary>
        public static string FormatNoMatch(
            int?   byIndex,
            string byName,
            int?   ownerId,
            string boneName,
            string rendererName,
            int?   blendShapeIndex)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("no matching interpolable (");
            bool first = true;
            // The lambda captures first, so a ", " separator goes only between criteria and never
            // before the first one.
            Action<string, string> add = (k, v) =>
            {
                if (!first) sb.Append(", ");
                sb.Append(k).Append('=').Append(v);
                first = false;
            };
            if (byIndex.HasValue)             add("interpolableIndex", byIndex.Value.ToString());
            if (!string.IsNullOrEmpty(byName))add("name", "'" + byName + "'");
            if (ownerId.HasValue)             add("ownerObjectId", ownerId.Value.ToString());
            if (!string.IsNullOrEmpty(boneName))    add("boneName", "'" + boneName + "'");
            if (!string.IsNullOrEmpty(rendererName))add("rendererName", "'" + rendererName + "'");
            if (blendShapeIndex.HasValue)           add("blendShapeIndex", blendShapeIndex.Value.ToString());
            if (first) sb.Append("no criteria supplied");
            sb.Append(')');

            // The list is enumerated again here, independently of Resolve, so the count reflects
            // the state when the message is built.
            var getAll = TimelineReflection.GetAllInterpolables;
            int total = -1;
            var sameName = new List<string>();
            if (getAll != null)
            {
                var listObj = getAll.Invoke(null, new object[] { true }) as System.Collections.IEnumerable;
                if (listObj != null)
                {
                    // total stays -1 when the list cannot be obtained, and that suppresses the
                    // count sentence below. Null entries are still counted.
                    total = 0;
                    foreach (var entry in listObj)
                    {
                        ++total;
                        if (entry == null) continue;
                        if (!string.IsNullOrEmpty(byName) && NameMatches(entry, byName))
                        {
                            // -1 marks an interpolable that has no oci or no objectInfo.
                            int ownerKey = -1;
                            var oci = TimelineReflection.InterpOci != null
                                ? TimelineReflection.InterpOci.GetValue(entry) as global::Studio.ObjectCtrlInfo
                                : null;
                            if (oci != null && oci.objectInfo != null) ownerKey = oci.objectInfo.dicKey;
                            sameName.Add("ownerObjectId=" + ownerKey.ToString());
                            // At most five same-name owners are collected before the loop stops.
                            if (sameName.Count >= 5) break;
                        }
                    }
                }
            }

            if (total >= 0)
                sb.Append(". Live interpolable count: ").Append(total);
            if (sameName.Count > 0)
            {
                sb.Append(". Same-name candidates: [");
                for (int k = 0; k < sameName.Count; ++k)
                {
                    if (k > 0) sb.Append(", ");
                    sb.Append(sameName[k]);
                }
                sb.Append(']');
            }
            else if (!string.IsNullOrEmpty(byName) && total > 0)
            {
                // This hint appears only when a name was given, no entry matched it and the list
                // was not empty.
                sb.Append(". No interpolable with that name is registered — ")
                  .Append("call studio_timeline_register_interpolable first, or check ownerObjectId.");
            }
            sb.Append('.');
            return sb.ToString();
        }

        /// <summary>
        /// Uses ordinal, case-sensitive equality against the name property, the alias field and the
        /// id field. A match on any one of them is enough, and a member that reflection did not
        /// resolve is skipped.
        /// </summary>
        private static bool NameMatches(object interp, string byName)
        {
            string nm    = TimelineReflection.InterpName   != null ? (string)TimelineReflection.InterpName.GetValue(interp, null) : null;
            string alias = TimelineReflection.InterpAlias  != null ? (string)TimelineReflection.InterpAlias.GetValue(interp)       : null;
            string id    = TimelineReflection.InterpId     != null ? (string)TimelineReflection.InterpId.GetValue(interp)          : null;
            if (nm    != null && nm    == byName) return true;
            if (alias != null && alias == byName) return true;
            if (id    != null && id    == byName) return true;
            return false;
        }

        /// <summary>
        /// Matches when the oci's objectInfo.dicKey equals ownerId. A missing oci or objectInfo
        /// never matches.
        /// </summary>
        private static bool OwnerMatches(object interp, int ownerId)
        {
            var oci = TimelineReflection.InterpOci != null
                ? TimelineReflection.InterpOci.GetValue(interp) as global::Studio.ObjectCtrlInfo
                : null;
            return oci != null && oci.objectInfo != null && oci.objectInfo.dicKey == ownerId;
        }

        /// <summary>
        /// With no fingerprint criteria every entry passes. If the parameter field itself was not
        /// resolved the filter is skipped and the entry passes. A null parameter fails once any
        /// criterion is given.
        /// </summary>
        private static bool ParamMatches(object interp, string boneName, string rendererName, int? blendShapeIndex)
        {
            bool wantBone      = !string.IsNullOrEmpty(boneName);
            bool wantRenderer  = !string.IsNullOrEmpty(rendererName);
            bool wantBs        = blendShapeIndex.HasValue;
            if (!wantBone && !wantRenderer && !wantBs) return true;

            if (TimelineReflection.InterpParameter == null) return true;
            object param = TimelineReflection.InterpParameter.GetValue(interp);
            if (param == null) return false;

            // Renderer and blend-shape checks go together to
            // KkpeReflection.MatchBlendShapeParameter, which receives both values even when only
            // one was supplied.
            if ((wantBs || wantRenderer) &&
                !KkpeReflection.MatchBlendShapeParameter(param, rendererName, blendShapeIndex))
                return false;

            if (wantBone)
            {
                string bone = ReadParameterBoneName(param);
                // Both sides are normalised with InterpolableRegistrar.NormalizeBoneName before
                // comparison, so the stored and requested spellings only need to agree after
                // normalisation.
                if (InterpolableRegistrar.NormalizeBoneName(bone) != InterpolableRegistrar.NormalizeBoneName(boneName)) return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a bone name from a parameter: a GameObject / Transform directly,
        /// then a `transformTarget` field, then the first non-null GameObject /
        /// Transform field found while walking the type hierarchy.
        /// A trailing "(work)" is stripped from Transform names.
        /// </summary>
        private static string ReadParameterBoneName(object param)
        {
            if (param == null) return null;
            if (param is UnityEngine.GameObject go) return go.name;
            if (param is UnityEngine.Transform tr)  return tr.name;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            // FKSkirtBoneParameter direct field.
            var ttField = param.GetType().GetField("transformTarget", flags);
            if (ttField != null)
            {
                var t = ttField.GetValue(param) as UnityEngine.Transform;
                if (t != null)
                {
                    string tn = t.name;
                    // "(work)" is six characters, so a name like "Bone(work)" becomes "Bone".
                    if (tn != null && tn.EndsWith("(work)")) tn = tn.Substring(0, tn.Length - 6);
                    return tn;
                }
            }

            // The walk starts from the parameter's own type again and then moves up through base
            // types. The first non-null GameObject or Transform field, in the order reflection
            // returns the fields, supplies the name.
            for (var t = param.GetType(); t != null; t = t.BaseType)
            {
                foreach (var f in t.GetFields(flags))
                {
                    if (typeof(UnityEngine.GameObject).IsAssignableFrom(f.FieldType))
                    {
                        // GameObject names are returned as they are, without the "(work)"
                        // stripping that Transform names get.
                        var go2 = f.GetValue(param) as UnityEngine.GameObject;
                        if (go2 != null) return go2.name;
                    }
                    if (typeof(UnityEngine.Transform).IsAssignableFrom(f.FieldType))
                    {
                        var tr2 = f.GetValue(param) as UnityEngine.Transform;
                        if (tr2 != null) {
                            string n = tr2.name;
                            if (n != null && n.EndsWith("(work)")) n = n.Substring(0, n.Length - 6);
                            return n;
                        }
                    }
                }
            }
            return null;
        }
    }
}
