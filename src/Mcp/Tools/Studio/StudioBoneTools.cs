/*
 * Lists and edits the pose of a Studio character: one tool returns every FK bone and IK target
 * with its stored position, rotation and scale as JSON text, the other writes new values to one
 * chosen node. Both look the character up by key in the Studio object dictionary, reject anything
 * that is not an OCIChar, and hand the scene work to KKMCPPlugin.RunOnMainThreadSync, using the
 * value it returns. The listing's ids and names are the handles the setter accepts: FK entries
 * carry boneID, IK entries carry their list index, and both classes derive names with the same
 * BoneName rule. FK edits are also registered with an FKApplyComponent on the character.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Studio;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio
{
    /// <summary>
    /// Read-only tool: it reports ChangeAmount values and never writes to the character.
    /// </summary>
    internal class StudioListBonesTool : ITool
    {
        public string Name { get { return "studio_list_bones"; } }
        public string Description
        {
            get
            {
                return "List an OCIChar's FK bones and IK targets with current pos/rot/scale. Each entry's " +
                       "`id` can be passed to studio_set_bone with the matching kind ('fk' for bones, 'ik' " +
                       "for targets). Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                    {
                        { "objectId", new JObject { { "type", "integer" }, { "minimum", 0 },
                                                     { "description", "dicKey of the OCIChar target." } } },
                        { "nameFilter", new JObject { { "type", "string" },
                                                       { "description", "Optional case-insensitive substring filter on bone name." } } },
                    } },
                    { "required", new JArray("objectId") },
                };
            }
        }

        /// <summary>
        /// Arguments are checked by hand here rather than through a Params class, so objectId that
        /// is missing or JSON null fails before any scene lookup.
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            if (arguments == null || arguments["objectId"] == null || arguments["objectId"].Type == JTokenType.Null)
                throw new Exception("studio_list_bones: objectId required.");

            int objectId = arguments["objectId"].Value<int>();
            string nameFilter = null;
            // The filter is lowercased once here and each name is lowercased per entry, which
            // makes the match case-insensitive; for example "HIPS" becomes "hips" and keeps
            // "cf_j_hips". An empty string is treated as no filter.
            if (arguments["nameFilter"] != null && arguments["nameFilter"].Type != JTokenType.Null)
            {
                string nf = arguments["nameFilter"].Value<string>();
                if (!string.IsNullOrEmpty(nf)) nameFilter = nf.ToLowerInvariant();
            }

            // The snapshot is built inside the delegate, so every read of the Studio objects
            // happens in RunOnMainThreadSync's call; the result is returned as a single compact
            // text content block.
            JObject snapshot = KKMCPPlugin.RunOnMainThreadSync(delegate { return BuildSnapshot(objectId, nameFilter); }, 15000);
            var textBlock = new JObject { { "type", "text" }, { "text", snapshot.ToString(Formatting.None) } };
            return new JObject { { "content", new JArray(textBlock) } };
        }

        /// <summary>
        /// Throws rather than returning an empty result when Studio is inactive, the key is absent
        /// or the object is not a character, so callers can tell these cases apart from "no bones
        /// matched".
        /// </summary>
        private static JObject BuildSnapshot(int objectId, string nameFilter)
        {
            if (Singleton<global::Studio.Studio>.Instance == null || Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            ObjectCtrlInfo info;
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception("studio_list_bones: objectId " + objectId + " not found.");
            OCIChar ociChar = info as OCIChar;
            if (ociChar == null)
                throw new Exception("studio_list_bones: objectId " + objectId + " is not an OCIChar.");

            JArray fkBones = new JArray();
            if (ociChar.listBones != null)
            {
                for (int i = 0; i < ociChar.listBones.Count; i++)
                {
                    OCIChar.BoneInfo bone = ociChar.listBones[i];
                    // Null entries are skipped silently so one missing bone does not abort the
                    // whole listing.
                    if (bone == null) continue;
                    string name = BoneName(bone.guideObject, bone.m_GameObject);
                    if (nameFilter != null && name.ToLowerInvariant().IndexOf(nameFilter) < 0) continue;
                    JObject entry = new JObject
                    {
                        { "kind", "fk" },
                        { "id", bone.boneID },
                        { "name", name },
                    };
                    // group and level are added only when bone.boneInfo exists, so consumers must
                    // treat both keys as optional.
                    if (bone.boneInfo != null)
                    {
                        entry["group"] = bone.boneInfo.group.ToString();
                        entry["level"] = bone.boneInfo.level;
                    }
                    // pos, rot and scale are likewise omitted when the guide or its ChangeAmount
                    // is null.
                    AppendAmount(entry, bone.guideObject);
                    fkBones.Add(entry);
                }
            }

            JArray ikTargets = new JArray();
            if (ociChar.listIKTarget != null)
            {
                // The loop index is the IK id, taken before the filter is applied, so ids stay the
                // list positions that studio_set_bone indexes even when filtering hides earlier
                // entries.
                for (int i = 0; i < ociChar.listIKTarget.Count; i++)
                {
                    OCIChar.IKInfo ik = ociChar.listIKTarget[i];
                    if (ik == null) continue;
                    string name = BoneName(ik.guideObject, ik.m_GameObject);
                    if (nameFilter != null && name.ToLowerInvariant().IndexOf(nameFilter) < 0) continue;
                    JObject entry = new JObject
                    {
                        { "kind", "ik" },
                        { "id", i },
                        { "name", name },
                    };
                    AppendAmount(entry, ik.guideObject);
                    ikTargets.Add(entry);
                }
            }

            return new JObject
            {
                { "objectId", objectId },
                { "bones", fkBones },
                { "ikTargets", ikTargets },
            };
        }

        /// <summary>
        /// Prefers the guide's transform target name and falls back to the bone's own GameObject
        /// name, then "". studio_set_bone matches boneName with a copy of this rule, so the two
        /// must stay identical or listed names stop resolving.
        /// </summary>
        private static string BoneName(GuideObject guide, GameObject fallback)
        {
            if (guide != null && guide.transformTarget != null && !string.IsNullOrEmpty(guide.transformTarget.name))
                return guide.transformTarget.name;
            return fallback != null ? fallback.name : "";
        }

        /// <summary>
        /// Reports the stored ChangeAmount values, which are the same fields studio_set_bone
        /// overwrites.
        /// </summary>
        private static void AppendAmount(JObject entry, GuideObject guide)
        {
            if (guide == null || guide.m_ChangeAmount == null) return;
            ChangeAmount amt = guide.m_ChangeAmount;
            entry["pos"] = Vec3Json(amt.m_Pos);
            entry["rot"] = Vec3Json(amt.m_Rot);
            entry["scale"] = Vec3Json(amt.m_Scale);
        }

        /// <summary>
        /// Serialized as a plain three-number array, matching the [x,y,z] form the setter accepts.
        /// </summary>
        private static JArray Vec3Json(Vector3 v)
        {
            return new JArray(v.x, v.y, v.z);
        }
    }

    /// <summary>
    /// Write tool: resolves exactly one FK bone or IK target, overwrites only the supplied
    /// ChangeAmount fields, then triggers OnChange.
    /// </summary>
    internal class StudioSetBoneTool : ITool
    {
        /// <summary>
        /// Deserialized and checked through Args.Parse; objectId and kind are marked
        /// Required.Always, so JSON without them fails in deserialization.
        /// </summary>
        private sealed class Params : IValidatable
        {
            [JsonProperty("objectId", Required = Required.Always)] public int ObjectId { get; set; }
            [JsonProperty("kind", Required = Required.Always)]     public string Kind { get; set; }
            // Either boneId (FK boneID or IK target list index) or boneName (the string from listBones).
            // Mutually exclusive; one of them must be supplied.
            [JsonProperty("boneId")]   public int? BoneId { get; set; }
            [JsonProperty("boneName")] public string BoneName { get; set; }
            [JsonProperty("pos")]      public float[] Pos { get; set; }
            [JsonProperty("rot")]      public float[] Rot { get; set; }
            [JsonProperty("scale")]    public float[] Scale { get; set; }

            /// <summary>
            /// Passes kind and the three optional vectors to Check with length 3, then enforces
            /// that exactly one of boneId and boneName is given; an empty boneName counts as not
            /// given.
            /// </summary>
            public void Validate(string tool)
            {
                Check.OneOf(tool, "kind", Kind, "fk", "ik");
                Check.Vector(tool, "pos", Pos, 3);
                Check.Vector(tool, "rot", Rot, 3);
                Check.Vector(tool, "scale", Scale, 3);
                if (BoneId == null && string.IsNullOrEmpty(BoneName))
                    throw new Exception(tool + ": provide either boneId or boneName.");
                if (BoneId != null && !string.IsNullOrEmpty(BoneName))
                    throw new Exception(tool + ": boneId and boneName are mutually exclusive.");
            }
        }

        public string Name { get { return "studio_set_bone"; } }
        public string Description
        {
            get
            {
                return "Set pos / rot / scale on a single FK bone or IK target of an OCIChar. kind='fk' addresses " +
                       "bones[]; kind='ik' addresses ikTargets[]. Pick the node by boneId (FK boneID or IK target " +
                       "list index) OR boneName (the string studio_list_bones surfaces, e.g. 'cf_j_hips' or 'Look At " +
                       "Target'). All of pos / rot / scale are optional [x,y,z]; omitted ones keep their current " +
                       "value. Rotation is Euler degrees. Requires Studio mode.";
            }
        }

        public JObject InputSchema
        {
            get
            {
                return new JObject
                {
                    { "type", "object" },
                    { "properties", new JObject
                    {
                        { "objectId", new JObject { { "type", "integer" }, { "minimum", 0 },
                                                     { "description", "dicKey of the OCIChar target." } } },
                        { "kind", new JObject { { "type", "string" },
                                                { "enum", new JArray("fk", "ik") },
                                                { "description", "'fk' for bones[], 'ik' for ikTargets[]." } } },
                        { "boneId", new JObject { { "type", "integer" }, { "minimum", 0 },
                                                   { "description", "FK boneID (from studio_list_bones bones[].id) or IK target list index. Mutually exclusive with boneName." } } },
                        { "boneName", new JObject { { "type", "string" },
                                                     { "description", "Bone / IK target name as surfaced by studio_list_bones (e.g. 'cf_j_hips', 'Look At Target'). Mutually exclusive with boneId. First matching entry wins." } } },
                        { "pos", Vec3Schema("Position [x,y,z]. FK bones usually keep default pos.") },
                        { "rot", Vec3Schema("Rotation Euler degrees [x,y,z].") },
                        { "scale", Vec3Schema("Scale [x,y,z].") },
                    } },
                    { "required", new JArray("objectId", "kind") },
                };
            }
        }

        private static JObject Vec3Schema(string desc)
        {
            return new JObject
            {
                { "type", "array" },
                { "minItems", 3 },
                { "maxItems", 3 },
                { "items", new JObject { { "type", "number" } } },
                { "description", desc },
            };
        }

        /// <summary>
        /// ToVec3 reads indices 0 to 2, so it relies on the arrays having met the length-3 checks
        /// in Validate; absent arrays stay null and mean "leave unchanged".
        /// </summary>
        public JObject Execute(JObject arguments)
        {
            var p = Args.Parse<Params>(arguments, Name);
            Vector3? pos = ToVec3(p.Pos);
            Vector3? rot = ToVec3(p.Rot);
            Vector3? scale = ToVec3(p.Scale);

            // The nullable vectors are captured by the delegate, and the returned message becomes
            // the success result.
            string message = KKMCPPlugin.RunOnMainThreadSync(
                delegate { return Apply(p.ObjectId, p.Kind, p.BoneId, p.BoneName, pos, rot, scale); }, 10000);
            return MakerContextLike.SuccessResult(message);
        }

        /// <summary>
        /// For example [0, 90, 0] becomes Vector3(0, 90, 0); null stays null so Apply can tell an
        /// omitted field from a zero vector.
        /// </summary>
        private static Vector3? ToVec3(float[] v)
        {
            if (v == null) return null;
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>
        /// Resolves the target GuideObject first and applies changes only after a node is found, so
        /// a lookup error leaves the character untouched.
        /// </summary>
        private static string Apply(int objectId, string kind, int? boneId, string boneName,
                                      Vector3? pos, Vector3? rot, Vector3? scale)
        {
            if (Singleton<global::Studio.Studio>.Instance == null || Singleton<global::Studio.Studio>.Instance.dicObjectCtrl == null)
                throw new Exception("Studio is not active.");

            ObjectCtrlInfo info;
            if (!Singleton<global::Studio.Studio>.Instance.dicObjectCtrl.TryGetValue(objectId, out info))
                throw new Exception("studio_set_bone: objectId " + objectId + " not found.");
            OCIChar ociChar = info as OCIChar;
            if (ociChar == null)
                throw new Exception("studio_set_bone: objectId " + objectId + " is not an OCIChar.");

            GuideObject target = null;
            string matchedLabel;
            if (kind == "fk")
            {
                if (ociChar.listBones == null) throw new Exception("studio_set_bone: OCIChar.listBones is null.");
                // FK boneId is matched against each entry's boneID by linear scan, not used as a
                // list index; the first match wins.
                if (boneId != null)
                {
                    for (int i = 0; i < ociChar.listBones.Count; i++)
                    {
                        OCIChar.BoneInfo b = ociChar.listBones[i];
                        if (b != null && b.boneID == boneId.Value) { target = b.guideObject; break; }
                    }
                    if (target == null)
                        throw new Exception("studio_set_bone: FK boneId " + boneId.Value + " not found on objectId=" + objectId + ".");
                    matchedLabel = "fk/" + boneId.Value;
                }
                else
                {
                    // Name matching uses ==, an exact case-sensitive comparison, unlike the
                    // listing's case-insensitive filter, and stops at the first entry with that
                    // name.
                    for (int i = 0; i < ociChar.listBones.Count; i++)
                    {
                        OCIChar.BoneInfo b = ociChar.listBones[i];
                        if (b != null && BoneName(b.guideObject, b.m_GameObject) == boneName)
                        {
                            target = b.guideObject;
                            break;
                        }
                    }
                    if (target == null)
                        throw new Exception("studio_set_bone: FK boneName '" + boneName + "' not found on objectId=" + objectId + ".");
                    matchedLabel = "fk/'" + boneName + "'";
                }
            }
            else if (kind == "ik")
            {
                if (ociChar.listIKTarget == null) throw new Exception("studio_set_bone: OCIChar.listIKTarget is null.");
                if (boneId != null)
                {
                    // For IK, boneId is a position in listIKTarget, so it is bounds-checked before
                    // indexing; with five targets valid ids are 0 to 4.
                    if (boneId.Value < 0 || boneId.Value >= ociChar.listIKTarget.Count)
                        throw new Exception("studio_set_bone: IK target index " + boneId.Value +
                                             " out of range (0.." + (ociChar.listIKTarget.Count - 1) + ").");
                    OCIChar.IKInfo ik = ociChar.listIKTarget[boneId.Value];
                    if (ik == null) throw new Exception("studio_set_bone: IK target " + boneId.Value + " is null.");
                    target = ik.guideObject;
                    matchedLabel = "ik/" + boneId.Value;
                }
                else
                {
                    // The IK name search follows the same first-match exact comparison as the FK
                    // name search.
                    for (int i = 0; i < ociChar.listIKTarget.Count; i++)
                    {
                        OCIChar.IKInfo ik = ociChar.listIKTarget[i];
                        if (ik != null && BoneName(ik.guideObject, ik.m_GameObject) == boneName)
                        {
                            target = ik.guideObject;
                            break;
                        }
                    }
                    if (target == null)
                        throw new Exception("studio_set_bone: IK target '" + boneName + "' not found on objectId=" + objectId + ".");
                    matchedLabel = "ik/'" + boneName + "'";
                }
            }
            else
            {
                throw new Exception("studio_set_bone: kind must be 'fk' or 'ik'.");
            }

            // A matched entry can still carry a null guide object, so this check guards the field
            // writes below.
            if (target == null || target.m_ChangeAmount == null)
                throw new Exception("studio_set_bone: guide object / ChangeAmount is null.");

            ChangeAmount amt = target.m_ChangeAmount;
            // Collects one description per written field for the reply message, in the fixed order
            // pos, rot, scale.
            var changed = new List<string>();
            if (pos != null)
            {
                amt.m_Pos = pos.Value;
                changed.Add("pos=" + VecStr(pos.Value));
            }
            if (rot != null)
            {
                amt.m_Rot = rot.Value;
                changed.Add("rot=" + VecStr(rot.Value));
            }
            if (scale != null)
            {
                amt.m_Scale = scale.Value;
                changed.Add("scale=" + VecStr(scale.Value));
            }

            // With no vectors supplied the method returns here, before OnChange and before any FK
            // registration, so nothing on the character is touched.
            if (changed.Count == 0) return "No bone fields changed for " + matchedLabel + ".";
            // OnChange runs once after all three fields are written, so it sees the complete new
            // state.
            amt.OnChange();
            // Only FK edits are registered with FKApplyComponent; IK edits rely on OnChange alone.
            if (kind == "fk")
            {
                // The component is created on first use and given ociChar only then; later calls
                // reuse it and add each edited guide via Register.
                var fkApply = ociChar.charInfo.gameObject.GetComponent<KKMCP.Components.FKApplyComponent>();
                if (fkApply == null) { fkApply = ociChar.charInfo.gameObject.AddComponent<KKMCP.Components.FKApplyComponent>(); fkApply.ociChar = ociChar; }
                fkApply.Register(target);
            }
            return "Bone " + matchedLabel + " updated on objectId=" + objectId + ": " + string.Join(", ", changed.ToArray()) + ".";
        }

        /// <summary>
        /// Must return the same string as StudioListBonesTool.BoneName so boneName values copied
        /// from the listing resolve here.
        /// </summary>
        private static string BoneName(GuideObject guide, GameObject fallback)
        {
            if (guide != null && guide.transformTarget != null && !string.IsNullOrEmpty(guide.transformTarget.name))
                return guide.transformTarget.name;
            return fallback != null ? fallback.name : "";
        }

        /// <summary>
        /// Formats each axis with two decimals, so 12.345 shows as "12.35"; the stored value keeps
        /// full precision.
        /// </summary>
        private static string VecStr(Vector3 v)
        {
            return "[" + v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2") + "]";
        }
    }
}
