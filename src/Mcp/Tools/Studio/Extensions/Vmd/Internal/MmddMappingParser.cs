using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    /// <summary>
    /// MMDD mapping INI.
    /// </summary>
    internal class BoneMapping
    {
        /// <summary>
        /// Result of MmddMappingParser.Parse. Content problems are collected in SkippedReasons
        /// rather than thrown, though some malformed input is dropped without a reason.
        /// </summary>
        public string Description;
        public string HeightBone;
        /// <summary>
        /// Stays 1 when [General] has no parseable AxisScale.
        /// </summary>
        public float AxisScale = 1f;
        public Dictionary<string, BoneMapEntry> VmdToKk = new Dictionary<string, BoneMapEntry>(StringComparer.Ordinal);
        /// <summary>Blend-channel morph defs keyed by post-flip VMD morph name (lite).</summary>
        public Dictionary<string, MorphMapEntry> VmdMorphToMmdd = new Dictionary<string, MorphMapEntry>(StringComparer.Ordinal);
        /// <summary>Bone-transform morph defs (real-MMD `type=bone`) keyed by post-flip VMD morph name (lite).</summary>
        public Dictionary<string, BoneMorphMapEntry> VmdBoneMorphToMmdd = new Dictionary<string, BoneMorphMapEntry>(StringComparer.Ordinal);
        /// <summary>Legacy-channel morph defs (real-MMD `eye` / `mouth` / `eyebrow` type) keyed by post-flip VMD morph name (lite).
        /// Each selects the eye, mouth or eyebrow channel with a Pattern and an optional Range.</summary>
        public Dictionary<string, LegacyMorphMapEntry> VmdLegacyMorphToMmdd = new Dictionary<string, LegacyMorphMapEntry>(StringComparer.Ordinal);
        public List<string> SkippedReasons = new List<string>();
    }

    /// <summary>One morph definition: MMDD morph id → VMD (post-flip) morph name, with its
    /// blend-channel list collected from the matching `[Morph_&lt;id&gt;]` section.</summary>
    internal class MorphMapEntry
    {
        public string MmddId;
        public string VmdName;
        public List<MorphBlendChannel> Blends = new List<MorphBlendChannel>();
    }

    /// <summary>One bone-transform morph definition (ini `type=bone`): MMDD morph id → VMD (post-flip)
    /// morph name, with its bone-target list collected from the matching `[Morph_&lt;id&gt;]` section.</summary>
    internal class BoneMorphMapEntry
    {
        public string MmddId;
        public string VmdName;
        public List<BoneMorphTarget> Targets = new List<BoneMorphTarget>();
    }

    /// <summary>One legacy-channel morph definition (ini `type=eye` / `type=mouth` / `type=eyebrow`): MMDD morph id → VMD
    /// (post-flip) morph name, with its channel selector (Eyes / Mouth / Eyebrow), default Pattern, and Range collected
    /// from the matching `[Morph_&lt;id&gt;]` section (`Pattern=` and `Range=low,high` lines).</summary>
    internal class LegacyMorphMapEntry
    {
        public string MmddId;
        public string VmdName;
        public LegacyMorphChannel Channel;
        public int Pattern = 0;
        public float RangeMin = 0f;
        public float RangeMax = 1f;
        public bool HasRange = false;
    }

    /// <summary>
    /// One [BoneDefine] line, with data from [BonePosition] and [BoneRotAxisAdjust] lines for the
    /// same id laid over it.
    /// </summary>
    internal class BoneMapEntry
    {
        public string MmddId;          // e.g. "BD345"
        public string VmdBoneName;     // e.g. "センター"
        public string KkTransformName; // e.g. "N_move_P"
        public bool HasRotation;       // flag "r"
        public bool HasPosition;       // flag "p"
        public bool HasIk;             // flag "i"
        public bool HasTrack;          // flag "t"
        public bool HasLimit;          // flag "l"
        public bool HasLocalAxis;      // flag "a"
        public LimitAxisData LimitAxis;   // from ":l,<6 floats>"
        public LocalAxisData LocalAxis;   // from ":a,<6 floats>"
        public bool IsBbsPosition;     // [BonePosition] type "bbs"
        /// <summary>
        /// MmddMappingParser never sets this, so every parsed entry keeps this default.
        /// </summary>
        public Vector3 Sign = new Vector3(-1, 1, -1); // per-axis VMD->KK inversion
        public bool HasRotAdjust;
        public Vector3 RotAdjustEuler = Vector3.zero; // [BoneRotAxisAdjust] "r,x,y,z"
        public bool HasRotAxisAdjust;
        public Vector3 RotAxisAdjustEuler = Vector3.zero; // [BoneRotAxisAdjust] "a,x,y,z"
        public float RotationScale = 1f;
    }

    internal static class MmddMappingParser
    {
        /// <summary>
        /// Throws ArgumentException for a null or empty path and FileNotFoundException for a
        /// missing file. The content is handled by Parse.
        /// </summary>
        public static BoneMapping ParseFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path is required.");
            if (!File.Exists(path))
                throw new FileNotFoundException("Mapping ini not found: " + path, path);
            string text = ReadAutoEncoding(path);
            return Parse(text);
        }

        /// <summary>
        /// A single pass over the lines, followed by resolution into the VMD-keyed dictionaries.
        /// Only a null text throws.
        /// </summary>
        public static BoneMapping Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            var mapping = new BoneMapping();
            var entryById = new Dictionary<string, BoneMapEntry>(StringComparer.Ordinal);
            var morphById = new Dictionary<string, MorphMapEntry>(StringComparer.Ordinal);
            var boneMorphById = new Dictionary<string, BoneMorphMapEntry>(StringComparer.Ordinal);
            var legacyMorphById = new Dictionary<string, LegacyMorphMapEntry>(StringComparer.Ordinal);
            var morphTypeById = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = null;

            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = StripComment(line).Trim();
                    if (trimmed.Length == 0)
                        continue;
                    // Both brackets must sit at the ends of the trimmed line. "[General] x" is not
                    // a header and falls through to key=value parsing.
                    if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                    {
                        section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }

                    int eq = trimmed.IndexOf('=');
                    // Skips lines with no '=' and lines whose key is empty.
                    if (eq <= 0) continue;
                    string key = trimmed.Substring(0, eq).Trim();
                    string value = trimmed.Substring(eq + 1).Trim();

                    // Section names are compared case-sensitively. Lines in unrecognised sections,
                    // or before any header, are dropped without a skip reason.
                    if (section == "General")
                        ApplyGeneral(mapping, key, value);
                    else if (section == "BoneDefine")
                    {
                        // A repeated [BoneDefine] id replaces the earlier entry, and any
                        // [BonePosition] or [BoneRotAxisAdjust] data already applied to the old
                        // entry is lost with it.
                        BoneMapEntry e = ParseBoneDefine(key, value, mapping);
                        if (e != null)
                            entryById[key] = e;
                    }
                    else if (section == "BonePosition")
                    {
                        // The lookup uses only entries built so far, so a [BonePosition] line
                        // binds only if its [BoneDefine] line came earlier in the file. The order
                        // of sections in the ini matters.
                        if (!entryById.TryGetValue(key, out var e))
                        {
                            mapping.SkippedReasons.Add(key + ": [BonePosition] without matching [BoneDefine]");
                            continue;
                        }
                        ApplyBonePosition(e, value, mapping);
                    }
                    else if (section == "BoneRotAxisAdjust")
                    {
                        // Unknown ids here are dropped silently, unlike in [BonePosition].
                        if (entryById.TryGetValue(key, out var e))
                            ApplyRotAxisAdjust(e, value, mapping);
                    }
                    else if (section == "MorphDefine")
                    {
                        ParseMorphDefine(key, value, morphById, boneMorphById, legacyMorphById, morphTypeById, mapping);
                    }
                    else if (section != null && section.StartsWith("Morph_", StringComparison.Ordinal))
                    {
                        string mmddMorphId = section.Substring("Morph_".Length);
                        // Dispatch on the morph's declared type (from the matching [MorphDefine] entry).
                        if (morphTypeById.TryGetValue(mmddMorphId, out var mtype))
                        {
                            if (mtype == "blend")
                            {
                                if (morphById.TryGetValue(mmddMorphId, out var mentry))
                                    ApplyMorphBlendLine(mentry, key, value, mapping);
                            }
                            else if (mtype == "bone")
                            {
                                if (boneMorphById.TryGetValue(mmddMorphId, out var bentry))
                                    ApplyBoneMorphLine(bentry, key, value, entryById, mapping);
                            }
                            else if (mtype == "eye" || mtype == "mouth" || mtype == "eyebrow")
                            {
                                if (legacyMorphById.TryGetValue(mmddMorphId, out var lentry))
                                    ApplyLegacyMorphLine(lentry, key, value, mapping);
                            }
                            // future morph types (material... ) are skipped silently here
                        }
                    }
                }
            }

            // Resolve symbolic bone names -> concrete KK transform names, and key by VMD name.
            // Duplicate same-named ini bones can map back to the same VMD name
            // in some imported sets. Keep the first mapping; skipping the rest is safer
            // than failing with an exception during parsing.
            foreach (var kv in entryById)
            {
                BoneMapEntry e = kv.Value;
                if (string.IsNullOrEmpty(e.VmdBoneName))
                    continue; // synthetic/IK-only bone; nothing addressable

                if (string.IsNullOrEmpty(e.KkTransformName))
                {
                    mapping.SkippedReasons.Add(e.MmddId + " ('" + e.VmdBoneName + "'): no [BonePosition] type=b");
                    continue;
                }
                // "First" here means first as entryById is enumerated, not necessarily first in
                // the file.
                if (mapping.VmdToKk.ContainsKey(e.VmdBoneName))
                {
                    mapping.SkippedReasons.Add(e.MmddId + " ('" + e.VmdBoneName + "'): duplicate VMD name (already mapped to " + mapping.VmdToKk[e.VmdBoneName].KkTransformName + ")");
                    continue;
                }
                mapping.VmdToKk[e.VmdBoneName] = e;
            }

            // Resolve morphs: keep only type=blend defs with at least one blend channel and a VMD
            // name. Duplicate VMD names (two morph ids sharing a name) keep the first mapping and
            // skip the rest, mirroring the bone-name dedupe above.
            foreach (KeyValuePair<string, MorphMapEntry> kv in morphById)
            {
                MorphMapEntry me = kv.Value;
                // A later [MorphDefine] line that reuses the id with another type overwrites
                // morphTypeById but leaves the earlier blend entry in morphById. This check drops
                // that stale entry.
                if (!morphTypeById.TryGetValue(me.MmddId, out string mtype) || mtype != "blend")
                    continue;
                if (me.Blends.Count == 0)
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + " ('" + me.VmdName + "'): no blend channels in [Morph_" + me.MmddId + "]");
                    continue;
                }
                if (string.IsNullOrEmpty(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + ": [MorphDefine] missing VMD name");
                    continue;
                }
                if (mapping.VmdMorphToMmdd.ContainsKey(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + " ('" + me.VmdName + "'): duplicate VMD name");
                    continue;
                }
                mapping.VmdMorphToMmdd[me.VmdName] = me;
            }

            // Resolve bone morphs: keep only type=bone defs with at least one parsed bone target and a
            // VMD name. A [Morph_<id>] with no parsed bone targets is reported but not registered.
            // Duplicate VMD names follow the same first-wins policy as above.
            foreach (KeyValuePair<string, BoneMorphMapEntry> kv in boneMorphById)
            {
                BoneMorphMapEntry me = kv.Value;
                if (me.Targets.Count == 0)
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + " ('" + me.VmdName + "'): no bone targets in [Morph_" + me.MmddId + "]");
                    continue;
                }
                if (string.IsNullOrEmpty(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + ": [MorphDefine] missing VMD name");
                    continue;
                }
                if (mapping.VmdBoneMorphToMmdd.ContainsKey(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + " ('" + me.VmdName + "'): duplicate VMD name");
                    continue;
                }
                mapping.VmdBoneMorphToMmdd[me.VmdName] = me;
            }

            // Resolve legacy-channel morphs (type=eye / mouth / eyebrow): the per-morph Channel field was already
            // set in ParseMorphDefine from the type, Pattern + Range overlaid from the section's Pattern / Range lines.
            // Keep all that registered, with VMD name non-empty and first-wins on duplicates.
            foreach (KeyValuePair<string, LegacyMorphMapEntry> kv in legacyMorphById)
            {
                LegacyMorphMapEntry me = kv.Value;
                if (string.IsNullOrEmpty(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + ": [MorphDefine] missing VMD name");
                    continue;
                }
                if (mapping.VmdLegacyMorphToMmdd.ContainsKey(me.VmdName))
                {
                    mapping.SkippedReasons.Add("Morph " + me.MmddId + " ('" + me.VmdName + "'): duplicate VMD name");
                    continue;
                }
                mapping.VmdLegacyMorphToMmdd[me.VmdName] = me;
            }

            return mapping;
        }

        private static void ParseMorphDefine(string mmddId, string value, Dictionary<string, MorphMapEntry> blendById, Dictionary<string, BoneMorphMapEntry> boneById, Dictionary<string, LegacyMorphMapEntry> legacyById,
            Dictionary<string, string> typeById, BoneMapping mapping)
        {
            // vmd_name:type  (further colon fields after the type are ignored)
            int colon = value.IndexOf(':');
            // Both a missing colon and an empty name before it (colon at index 0) are rejected
            // here. The later "missing VMD name" checks catch only names that trim to empty, e.g.
            // " :blend".
            if (colon <= 0)
            {
                mapping.SkippedReasons.Add("Morph " + mmddId + ": [MorphDefine] expects vmd_name:type, got '" + value + "'");
                return;
            }
            string vmdName = value.Substring(0, colon).Trim();
            string rest = value.Substring(colon + 1).Trim();
            int restColon = rest.IndexOf(':');
            // The type is case-insensitive and ends at the next colon, so "Blend:x" gives "blend".
            string morphType = (restColon > 0 ? rest.Substring(0, restColon) : rest).Trim().ToLowerInvariant();
            // Recorded even for unsupported types, so their [Morph_<id>] lines reach the dispatch
            // in Parse and are dropped there.
            typeById[mmddId] = morphType;
            if (morphType == "blend")
            {
                blendById[mmddId] = new MorphMapEntry { MmddId = mmddId, VmdName = vmdName };
            }
            else if (morphType == "bone")
            {
                boneById[mmddId] = new BoneMorphMapEntry { MmddId = mmddId, VmdName = vmdName };
            }
            else if (morphType == "eye" || morphType == "mouth" || morphType == "eyebrow")
            {
                var legacyChannel = morphType == "eye" ? LegacyMorphChannel.Eye
                    : morphType == "mouth" ? LegacyMorphChannel.Mouth
                    : LegacyMorphChannel.Eyebrow;
                legacyById[mmddId] = new LegacyMorphMapEntry { MmddId = mmddId, VmdName = vmdName, Channel = legacyChannel };
                // Pattern / Range live in the [Morph_<id>] section flat lines (Pattern=N / Range=lo,hi);
                // ApplyLegacyMorphLine fills them in when those lines are parsed.
            }
            else
            {
                mapping.SkippedReasons.Add("Morph " + mmddId + " ('" + vmdName + "'): type '" + morphType + "' not supported (only blend / bone / eye / mouth / eyebrow)");
            }
        }

        // Legacy-channel morphs (ini `type=eye` / `type=mouth` / `type=eyebrow`) carry `Pattern=N` and/or `Range=lo,hi`
        // lines in their `[Morph_<id>]` section. Pattern must be an integer; Range must be two numbers. Other keys are ignored.
        private static void ApplyLegacyMorphLine(LegacyMorphMapEntry entry, string key, string value, BoneMapping mapping)
        {
            // Keys are case-insensitive. Later Pattern or Range lines overwrite earlier ones, and
            // a failing line leaves the previous value.
            string kl = key.Trim().ToLowerInvariant();
            if (kl == "pattern")
            {
                if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                {
                    mapping.SkippedReasons.Add("Morph " + entry.MmddId + ": [Morph_" + entry.MmddId + "] non-integer Pattern '" + value + "'");
                    return;
                }
                entry.Pattern = p;
                return;
            }
            if (kl == "range")
            {
                // Example: "0,0.5" gives RangeMin 0, RangeMax 0.5 and HasRange true. The values
                // are stored as given.
                List<string> parts = SplitComma(value);
                if (parts.Count != 2)
                {
                    mapping.SkippedReasons.Add("Morph " + entry.MmddId + ": [Morph_" + entry.MmddId + "] Range expects min,max, got '" + value + "'");
                    return;
                }
                if (!TryParseFloat(parts[0], out float lo) || !TryParseFloat(parts[1], out float hi))
                {
                    mapping.SkippedReasons.Add("Morph " + entry.MmddId + ": [Morph_" + entry.MmddId + "] non-numeric Range '" + value + "'");
                    return;
                }
                entry.RangeMin = lo;
                entry.RangeMax = hi;
                entry.HasRange = true;
            }
        }

        // Bone-bending morph (ini `type=bone`) — each `[Morph_<id>]` section carries one or more
        // `<mmdd_bone_id>=<clauses>` lines. `<clauses>` is a colon-separated list of key / vector pairs, parsed in order:
        //   r:<rx>,<ry>,<rz>   — per-axis euler rotation target.
        //   p:<px>,<py>,<pz>   — position offset.
        //   s:<sx>,<sy>,<sz>   — per-axis local scale target.
        // Bone ids unknown to the `[BoneDefine]` section, or without a `[BonePosition]` transform, are reported and
        // skipped. Unparseable vectors and unknown clause keys are reported and skipped clause-by-clause, never thrown.
        private static void ApplyBoneMorphLine(BoneMorphMapEntry entry, string mmddBoneId, string value, Dictionary<string, BoneMapEntry> defineByMmddId, BoneMapping mapping)
        {
            // KkTransformName is read when this line is parsed, so the bone's [BonePosition] line
            // must come before this [Morph_<id>] section, or the target is reported as having no
            // transform.
            if (!defineByMmddId.TryGetValue(mmddBoneId, out BoneMapEntry def))
            {
                mapping.SkippedReasons.Add("Morph " + entry.MmddId + " (" + mmddBoneId + "): bone-morph references undefined [BoneDefine] id");
                return;
            }
            if (string.IsNullOrEmpty(def.KkTransformName))
            {
                mapping.SkippedReasons.Add("Morph " + entry.MmddId + " (" + mmddBoneId + "): no [BonePosition] type=b for bone-morph target");
                return;
            }

            var target = new BoneMorphTarget { MmddBoneId = mmddBoneId, KkBoneName = def.KkTransformName };
            // Walk colon-separated clauses in pairs: [key, value, key, value, ...]
            List<string> clauses = SplitColon(value);
            int i = 0;
            // Clauses are consumed as key/value pairs, and a trailing key with no value is dropped
            // without a skip reason. Example: "r:10,0,0:p:0,1,0" gives rotation (10,0,0) and
            // position offset (0,1,0).
            while (i + 1 < clauses.Count)
            {
                string k = clauses[i].Trim().ToLowerInvariant();
                string v = clauses[i + 1].Trim();
                // The vector is parsed before the key is checked, so an unknown key with a bad
                // vector is reported as an unparseable vector.
                if (!TryParseVec3(v, out Vector3 vec))
                {
                    mapping.SkippedReasons.Add("Morph " + entry.MmddId + " (" + mmddBoneId + "): unparseable vector '" + v + "' in '" + value + "'");
                    i += 2;
                    continue;
                }
                // A repeated key in one line overwrites the earlier value. Each line adds its own
                // target, so two lines for one bone give two targets.
                if (k == "r")
                {
                    target.RotationEuler = vec;
                    target.HasRotation = true;
                }
                else if (k == "p")
                {
                    target.PositionOffset = vec;
                    target.HasPosition = true;
                }
                else if (k == "s")
                {
                    target.ScaleTarget = vec;
                    target.HasScale = true;
                }
                else
                {
                    mapping.SkippedReasons.Add("Morph " + entry.MmddId + " (" + mmddBoneId + "): unknown bone-morph clause '" + k + "' in '" + value + "'");
                }
                i += 2;
            }
            if (!target.HasRotation && !target.HasPosition && !target.HasScale)
            {
                // No usable r / p / s clause; nothing to register.
                return;
            }
            entry.Targets.Add(target);
        }

        // Three comma-separated floats (no parens). Trims whitespace per part. Used for r / p / s clauses.
        private static bool TryParseVec3(string s, out Vector3 v)
        {
            // v is zero on every false return.
            v = Vector3.zero;
            if (string.IsNullOrEmpty(s)) return false;
            // Tolerate optional surrounding parens so "(1,2,3)" still parses.
            string t = s.Trim();
            if (t.Length >= 2 && t[0] == '(' && t[t.Length - 1] == ')')
                t = t.Substring(1, t.Length - 2);
            List<string> parts = SplitComma(t);
            if (parts.Count != 3) return false;
            if (!TryParseFloat(parts[0], out float x)) return false;
            if (!TryParseFloat(parts[1], out float y)) return false;
            if (!TryParseFloat(parts[2], out float z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        // One blend channel per key: `Blend1` … `BlendN`, value `renderer:blendShape:rangeMin:rangeMax`.
        // Channels are collected in the order the lines appear. Malformed lines
        // (too few colon fields, non-numeric range) are skipped line-by-line, never thrown.
        private static void ApplyMorphBlendLine(MorphMapEntry entry, string key, string value, BoneMapping mapping)
        {
            // The key match is case-insensitive and prefix-only, so "Blend1" and "BLEND_x" both
            // count. Any other key in the section is ignored.
            if (!key.ToLowerInvariant().StartsWith("blend"))
                return;
            // Fields past the fourth are ignored, and neither name can contain ':'. Example:
            // "body:mouth_a:0:100" gives renderer "body", blend shape "mouth_a" and range 0..100.
            List<string> parts = SplitColon(value);
            if (parts.Count < 4)
            {
                mapping.SkippedReasons.Add("Morph " + entry.MmddId + " " + key + ": expects renderer:blendShape:rangeMin:rangeMax, got '" + value + "'");
                return;
            }
            if (!TryParseFloat(parts[2], out float rmin) || !TryParseFloat(parts[3], out float rmax))
            {
                mapping.SkippedReasons.Add("Morph " + entry.MmddId + " " + key + ": non-numeric rangeMin/rangeMax in '" + value + "'");
                return;
            }
            entry.Blends.Add(new MorphBlendChannel
            {
                RendererName = parts[0].Trim(),
                BlendShapeName = parts[1].Trim(),
                RangeMin = rmin,
                RangeMax = rmax,
            });
        }

        private static void ApplyGeneral(BoneMapping mapping, string key, string value)
        {
            // Keys are case-sensitive and unknown keys are ignored. An unparseable AxisScale
            // leaves the previous value.
            switch (key)
            {
                case "Description":
                    mapping.Description = value;
                    break;
                case "HeightBone":
                    mapping.HeightBone = value;
                    break;
                case "AxisScale":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
                        mapping.AxisScale = s;
                    break;
            }
        }

        private static BoneMapEntry ParseBoneDefine(string mmddId, string value, BoneMapping mapping)
        {
            // parent:vmd_bone_name:flags[:l,...][:a,...]
            List<string> colon = SplitColon(value);
            // The parent field (index 0) is not used. An empty VMD name is accepted here, and such
            // entries are left out of VmdToKk during resolution.
            if (colon.Count < 3)
            {
                mapping.SkippedReasons.Add(mmddId + ": [BoneDefine] expects parent:vmd_name:flags, got '" + value + "'");
                return null;
            }
            var e = new BoneMapEntry
            {
                MmddId = mmddId,
                VmdBoneName = colon[1].Trim(),
            };
            string flags = colon[2].Trim();
            // Flags are tested by character presence in any order: "rp" sets rotation and position
            // only. Unrecognised characters are ignored.
            e.HasRotation = flags.IndexOf('r') >= 0;
            e.HasPosition = flags.IndexOf('p') >= 0;
            e.HasIk = flags.IndexOf('i') >= 0;
            e.HasTrack = flags.IndexOf('t') >= 0;
            e.HasLimit = flags.IndexOf('l') >= 0;
            e.HasLocalAxis = flags.IndexOf('a') >= 0;

            // Optional limit/local-axis data segments follow the flags field.
            for (int i = 3; i < colon.Count; i++)
            {
                string seg = colon[i].Trim();
                // Segment tags are case-sensitive. Only the first six numbers are read. If any of
                // them fails to parse, LimitAxis keeps its default while HasLimit still follows
                // the flag.
                if (seg.StartsWith("l,", StringComparison.Ordinal))
                {
                    List<string> nums = SplitComma(seg.Substring(2));
                    if (nums.Count >= 6)
                    {
                        var lx = new LimitAxisData { HasValue = false };
                        if (TryParseFloat(nums[0], out float a) && TryParseFloat(nums[1], out float b) && TryParseFloat(nums[2], out float c) && TryParseFloat(nums[3], out float d) && TryParseFloat(nums[4], out float ee) && TryParseFloat(nums[5], out float f))
                        {
                            lx.RefAxis = new Vector3(a, b, c);
                            lx.LimitAxis = new Vector3(d, ee, f);
                            lx.HasValue = true;
                            e.LimitAxis = lx;
                        }
                    }
                }
                else if (seg.StartsWith("a,", StringComparison.Ordinal))
                {
                    List<string> nums = SplitComma(seg.Substring(2));
                    if (nums.Count >= 6)
                    {
                        var ax = new LocalAxisData { HasValue = false };
                        if (TryParseFloat(nums[0], out float a) && TryParseFloat(nums[1], out float b) && TryParseFloat(nums[2], out float c) && TryParseFloat(nums[3], out float d) && TryParseFloat(nums[4], out float ee) && TryParseFloat(nums[5], out float f))
                        {
                            ax.LocalX = new Vector3(a, b, c);
                            ax.LocalZ = new Vector3(d, ee, f);
                            ax.HasValue = true;
                            e.LocalAxis = ax;
                        }
                    }
                }
            }
            return e;
        }

        private static void ApplyRotAxisAdjust(BoneMapEntry entry, string value, BoneMapping mapping)
        {
            List<string> parts = SplitComma(value);
            int i = 0;
            while (i < parts.Count)
            {
                string tok = parts[i].Trim();
                // Parses a token stream, e.g. "r,0,90,0,s,0.5" sets RotAdjustEuler (0,90,0) and
                // RotationScale 0.5. An "r" or "a" with fewer than three following values falls to
                // the unknown-token branch, which resumes one token later.
                if (tok == "r" && i + 3 < parts.Count)
                {
                    if (TryParseFloat(parts[i + 1], out float a)
                        && TryParseFloat(parts[i + 2], out float b)
                        && TryParseFloat(parts[i + 3], out float c))
                    {
                        entry.RotAdjustEuler = new Vector3(a, b, c);
                        entry.HasRotAdjust = true;
                    }
                    // Advances past the three values even when they fail to parse, so bad numbers
                    // are dropped without a skip reason.
                    i += 4;
                }
                else if (tok == "s" && i + 1 < parts.Count)
                {
                    if (TryParseFloat(parts[i + 1], out float s))
                        entry.RotationScale = s;
                    i += 2;
                }
                else if (tok == "a" && i + 3 < parts.Count)
                {
                    if (TryParseFloat(parts[i + 1], out float a)
                        && TryParseFloat(parts[i + 2], out float b)
                        && TryParseFloat(parts[i + 3], out float c))
                    {
                        entry.RotAxisAdjustEuler = new Vector3(a, b, c);
                        entry.HasRotAxisAdjust = true;
                    }
                    i += 4;
                }
                else
                {
                    mapping.SkippedReasons.Add(entry.MmddId + ": [BoneRotAxisAdjust] unknown token '" + tok + "' in '" + value + "'");
                    i += 1;
                }
            }
        }

        private static void ApplyBonePosition(BoneMapEntry entry, string value, BoneMapping mapping)
        {
            int colon = value.IndexOf(':');
            if (colon <= 0)
            {
                mapping.SkippedReasons.Add(entry.MmddId + ": [BonePosition] expects type:spec, got '" + value + "'");
                return;
            }
            string type = value.Substring(0, colon).Trim();
            string spec = value.Substring(colon + 1).Trim();

            // The type is case-sensitive. A later [BonePosition] line for the same id overwrites
            // KkTransformName.
            switch (type)
            {
                case "b":
                    entry.KkTransformName = spec;
                    break;
                case "bo":
                {
                    int boneEnd = spec.IndexOf(':');
                    // "bo" and "br" keep only the text before the next colon as the transform. The
                    // remainder is not stored.
                    entry.KkTransformName = (boneEnd > 0) ? spec.Substring(0, boneEnd).Trim() : spec;
                    break;
                }
                case "br":
                {
                    int boneEnd = spec.IndexOf(':');
                    entry.KkTransformName = (boneEnd > 0) ? spec.Substring(0, boneEnd).Trim() : spec;
                    break;
                }
                case "bbs":
                {
                    // bbs:<first bone>:<second bone>[:...]  — the second bone is used as the KK transform.
                    int c1 = spec.IndexOf(':');
                    // Example: spec "A:B:x" gives "B". With no colon after the first bone, nothing
                    // is set.
                    if (c1 > 0)
                    {
                        string rest = spec.Substring(c1 + 1);
                        int c2 = rest.IndexOf(':');
                        string secondBone = (c2 > 0) ? rest.Substring(0, c2).Trim() : rest.Trim();
                        if (!string.IsNullOrEmpty(secondBone))
                        {
                            entry.KkTransformName = secondBone;
                            entry.IsBbsPosition = true;
                        }
                    }
                    // This checks the entry as a whole. If an earlier [BonePosition] line already
                    // set a transform, a malformed bbs line leaves it in place and adds no skip
                    // reason.
                    if (string.IsNullOrEmpty(entry.KkTransformName))
                        mapping.SkippedReasons.Add(entry.MmddId + " ('" + entry.VmdBoneName + "'): [BonePosition] type=bbs missing second bone in '" + spec + "'");
                    break;
                }
                default:
                    mapping.SkippedReasons.Add(entry.MmddId + ": [BonePosition] unknown type '" + type + "'");
                    break;
            }
        }

        private static List<string> SplitColon(string s)
        {
            // Empty fields are kept: "a::b" gives ["a","","b"] and "" gives [""], so the count is
            // always at least one.
            var o = new List<string>();
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ':')
                {
                    o.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            o.Add(s.Substring(start));
            return o;
        }

        private static List<string> SplitComma(string s)
        {
            // Same rules as SplitColon: empty fields are kept and the count is always at least
            // one.
            var o = new List<string>();
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ',')
                {
                    o.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            o.Add(s.Substring(start));
            return o;
        }

        private static string StripComment(string line)
        {
            // Everything after the first ';' is cut, including inside values, so names and specs
            // cannot contain ';'.
            int s = line.IndexOf(';');
            if (s < 0) return line;
            return line.Substring(0, s);
        }

        private static bool TryParseFloat(string s, out float v)
        {
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static string ReadAutoEncoding(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // A leading UTF-8 or UTF-16 LE byte order mark is stripped before decoding.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            // Try strict UTF-8 first, then fall back to Shift-JIS (CP932) for Japanese.
            try
            {
                // throwOnInvalidBytes is true, so invalid UTF-8 throws and triggers the code page
                // 932 fallback. A file that is valid as both is read as UTF-8.
                var utf8 = new UTF8Encoding(false, true);
                return utf8.GetString(data);
            }
            catch
            {
                // GetEncoding(932) can throw where that code page is unavailable. The last resort
                // decodes as lenient UTF-8, which replaces invalid bytes.
                try { return Encoding.GetEncoding(932).GetString(data); }
                catch { return Encoding.UTF8.GetString(data); }
            }
        }
    }
}
