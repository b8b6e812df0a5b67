/*
 * Turns the bytes of a VMD motion file into a VmdData object. Parse wraps a byte array in a
 * read-only stream, and ParseFile reads a path first and then calls Parse; both end in
 * ParseInternal. ParseInternal reads the header, then the bone and morph blocks in file order,
 * then the camera frames and the light, self-shadow and IK counts. Names go through
 * ReadFixedString, and light and self-shadow records are passed over with Skip rather than
 * decoded.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Parsed VMD content: bone keyframes, morph (face shape) keyframes and camera keyframes.
    // Any of these lists may be empty if the VMD doesn't carry them.
    internal class VmdData
    {
        /// <summary>
        /// Taken from the header's fixed 20-byte field, cut at the first NUL.
        /// </summary>
        public string ModelName;
        public System.Collections.Generic.List<BoneFrame> BoneFrames = new System.Collections.Generic.List<BoneFrame>();
        public System.Collections.Generic.List<MorphFrame> MorphFrames = new System.Collections.Generic.List<MorphFrame>();
        public System.Collections.Generic.List<CameraFrame> CameraFrames = new System.Collections.Generic.List<CameraFrame>();
        /// <summary>
        /// Count from the camera block header. It stays 0 when the file ends before that block, and
        /// it keeps the header value even when fewer camera frames could be read.
        /// </summary>
        public int CameraFrameCount;
        /// <summary>
        /// Light, self-shadow and IK frames are only counted, not kept. Each count stays 0 when the
        /// file ends before it.
        /// </summary>
        public int LightFrameCount;
        public int SelfShadowFrameCount;
        public int IkFrameCount;

        /// <summary>
        /// Highest frame number over bone and morph frames only; camera frames are not included.
        /// For example, bone frames at 0 and 120 and a morph frame at 300 give 300, and two empty
        /// lists give 0.
        /// </summary>
        public int MaxFrame
        {
            get
            {
                int max = 0;
                for (int i = 0; i < BoneFrames.Count; i++) if (BoneFrames[i].Frame > max) max = BoneFrames[i].Frame;
                for (int i = 0; i < MorphFrames.Count; i++) if (MorphFrames[i].Frame > max) max = MorphFrames[i].Frame;
                return max;
            }
        }
    }

    // Reads the binary VMD format; names are Shift-JIS encoded, fixed-length and NUL-padded.
    internal static class VmdParser
    {
        private static readonly Encoding ShiftJis = System.Text.Encoding.GetEncoding(932);

        /// <summary>
        /// The stream and reader are disposed as soon as ParseInternal returns, so the returned
        /// VmdData holds no reference to them.
        /// </summary>
        public static VmdData Parse(byte[] bytes)
        {
            if (bytes == null) throw new System.ArgumentNullException("bytes");
            using (MemoryStream stream = new MemoryStream(bytes, writable: false))
            using (BinaryReader br = new BinaryReader(stream))
            {
                return ParseInternal(br);
            }
        }

        /// <summary>
        /// A missing file is reported with FileNotFoundException carrying the path; an existing
        /// file is read whole into memory and handed to Parse.
        /// </summary>
        public static VmdData ParseFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new System.ArgumentException("path is required.");
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("VMD file not found: " + path, path);
            return Parse(System.IO.File.ReadAllBytes(path));
        }

        private static VmdData ParseInternal(BinaryReader br)
        {
            VmdData data = new VmdData();
            // The signature field is 30 bytes long, and only its prefix is compared, so any bytes
            // after that text are ignored.
            string signature = ReadFixedString(br, 30);
            if (!signature.StartsWith("Vocaloid Motion Data"))
            {
                throw new System.Exception("Not a VMD file: signature='" + signature + "'.");
            }
            data.ModelName = ReadFixedString(br, 20);

            // Each bone record is 111 bytes: 15 for the name, 4 for the frame, 12 for the position
            // and 16 for the rotation, then 64 that are skipped.
            uint boneCount = br.ReadUInt32();
            // The list is pre-sized from the header count, clamped to int.MaxValue.
            data.BoneFrames.Capacity = (int)System.Math.Min(boneCount, int.MaxValue);
            for (uint i = 0; i < boneCount; i++)
            {
                BoneFrame frame = new BoneFrame();
                frame.Name = ReadFixedString(br, 15);
                frame.Frame = (int)br.ReadUInt32();
                frame.Position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                frame.Rotation = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // These 64 bytes are read and discarded only to move the stream to the start of
                // the next record.
                br.ReadBytes(64);
                data.BoneFrames.Add(frame);
            }

            // Each morph record is 23 bytes: a 15-byte name, a 4-byte frame and a 4-byte weight.
            // This block is outside the try below, so a file that ends inside it fails the whole
            // parse.
            uint morphCount = br.ReadUInt32();
            data.MorphFrames.Capacity = (int)System.Math.Min(morphCount, int.MaxValue);
            for (uint i = 0; i < morphCount; i++)
            {
                MorphFrame frame = new MorphFrame();
                frame.Name = ReadFixedString(br, 15);
                frame.Frame = (int)br.ReadUInt32();
                frame.Weight = br.ReadSingle();
                data.MorphFrames.Add(frame);
            }

            // Tail frames. Wrap in a try/catch so a truncated VMD that simply
            // ends after the morph block still parses.
            try
            {
                // Each camera record is 61 bytes: frame 4, distance 4, target 12, rotation 12, 24
                // skipped, view angle 4 and an orthographic flag 1.
                uint cameraCount = br.ReadUInt32();
                data.CameraFrameCount = (int)cameraCount;
                data.CameraFrames.Capacity = (int)System.Math.Min(cameraCount, int.MaxValue);
                for (uint i = 0; i < cameraCount; i++)
                {
                    CameraFrame frame = new CameraFrame();
                    frame.Frame = (int)br.ReadUInt32();
                    frame.Distance = br.ReadSingle();
                    frame.TargetPosition = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    // VMD rotation is in radians; convert to degrees for the writer.
                    frame.RotationDegrees = new Vector3(
                        br.ReadSingle() * Mathf.Rad2Deg,
                        br.ReadSingle() * Mathf.Rad2Deg,
                        br.ReadSingle() * Mathf.Rad2Deg);
                    br.ReadBytes(24); // interpolation curves, unused
                    frame.ViewAngle = br.ReadUInt32();
                    // Any nonzero byte counts as orthographic.
                    frame.Orthographic = br.ReadByte() != 0;
                    data.CameraFrames.Add(frame);
                }
                uint lightCount = br.ReadUInt32();
                data.LightFrameCount = (int)lightCount;
                // Light records are 28 bytes each and self-shadow records are 9 each; both are
                // stepped over with Skip. Only the IK count is read, and nothing after it.
                Skip(br, lightCount, 28);
                uint shadowCount = br.ReadUInt32();
                data.SelfShadowFrameCount = (int)shadowCount;
                Skip(br, shadowCount, 9);
                uint ikCount = br.ReadUInt32();
                data.IkFrameCount = (int)ikCount;
            }
            catch (System.IO.EndOfStreamException)
            {
                // Some exporters strip the unused trailing sections; not fatal.
            }

            return data;
        }

        /// <summary>
        /// ReadBytes can return fewer bytes than asked at the end of the stream, so the scan is
        /// bounded by raw.Length. The text stops at the first NUL: a 15-byte field holding "abc"
        /// and then zeros gives "abc", and a field with no NUL uses all 15 bytes.
        /// </summary>
        private static string ReadFixedString(BinaryReader br, int length)
        {
            byte[] raw = br.ReadBytes(length);
            int end = 0;
            while (end < raw.Length && raw[end] != 0) end++;
            return ShiftJis.GetString(raw, 0, end);
        }

        /// <summary>
        /// The size is multiplied as a long so large counts cannot overflow int, and a count of 0
        /// returns without moving. A short stream raises EndOfStreamException, which
        /// ParseInternal's catch absorbs, keeping the counts already set.
        /// </summary>
        private static void Skip(BinaryReader br, uint count, int recordSize)
        {
            long bytes = (long)count * recordSize;
            if (bytes <= 0) return;
            long newPos = br.BaseStream.Position + bytes;
            if (newPos > br.BaseStream.Length)
            {
                throw new System.IO.EndOfStreamException(
                    "VMD truncated while skipping " + count + " records of " + recordSize + " bytes.");
            }
            br.BaseStream.Position = newPos;
        }
    }
}
