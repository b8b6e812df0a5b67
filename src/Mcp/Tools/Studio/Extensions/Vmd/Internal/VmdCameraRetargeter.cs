using System;
using System.Collections.Generic;
using UnityEngine;

namespace KKMCP.Mcp.Tools.Studio.Extensions.Vmd.Internal
{
    // Convert VMD camera frames into Studio Camera Origin + FOV samples.
    //
    // VMD camera semantics:
    //   position   = world look-at target
    //   rotation   = (pitch, yaw, roll) Euler in degrees, camera's local angles
    //   distance   = signed scalar, scaled as-is into the zoom value
    //   viewAngle  = vertical FOV in degrees
    //
    // Studio Camera Origin semantics (Studio.CameraControl.CameraData):
    //   cameraData.pos     = world-space origin point (the look-at target IS the origin;
    //                        the camera orbits that point)
    //   cameraData.rotate  = Euler angles in DEGREES for the Camera Origin object
    //   cameraData.distance = Vector3 (we use .z as the zoom-from-origin scalar)
    //   cameraCtrl.fieldOfView = vertical FOV in degrees
    //
    // Mirroring (RHS→LHS):
    //   Position is mirrored by negating X and Z; Y is kept. Position is
    //   multiplied by positionScale, distance by distanceScale.

    internal static class VmdCameraRetargeter
    {
        public const float VmdFps = 30f;

        public static List<CameraSample> Build(VmdData vmd, float positionScale, float distanceScale, out CameraRetargetReport report)
        {
            if (vmd == null) throw new ArgumentNullException("vmd");
            report = new CameraRetargetReport();
            report.SourceFrameCount = vmd.CameraFrames.Count;

            var samples = new List<CameraSample>(vmd.CameraFrames.Count);
            int lastFrame = -1;
            int dedupCount = 0;

            // Sort by frame so consecutive dedup and last-write-wins work cleanly.
            var ordered = new List<CameraFrame>(vmd.CameraFrames);
            // Sorting a copy leaves vmd.CameraFrames in its source order.
            ordered.Sort(CompareByFrame);

            for (int i = 0; i < ordered.Count; i++)
            {
                CameraFrame c = ordered[i];
                CameraSample s = Convert(c, positionScale, distanceScale);

                // Repeated frame numbers keep one sample, the later one in sorted order. lastFrame
                // starts at -1, so a first frame of 0 is kept.
                if (c.Frame == lastFrame)
                {
                    samples[samples.Count - 1] = s;
                    dedupCount++;
                    continue;
                }
                lastFrame = c.Frame;
                samples.Add(s);
            }

            report.DedupedFrames = dedupCount;
            // WrittenFrames plus DedupedFrames always equals SourceFrameCount. Empty input gives
            // an empty list and zero counts.
            report.WrittenFrames = samples.Count;
            return samples;
        }

        private static CameraSample Convert(CameraFrame c, float positionScale, float distanceScale)
        {
            CameraSample s = new CameraSample();
            // Example: frame 45 maps to 1.5 s.
            s.TimeSec = c.Frame / VmdFps;

            // Example: target (1, 2, 3) with positionScale 0.1 gives (-0.1, 0.2, -0.3).
            s.OriginPosition = new Vector3(
                -c.TargetPosition.x * positionScale,
                c.TargetPosition.y * positionScale,
                -c.TargetPosition.z * positionScale);

            // MMD rotation (RHS) translates to Studio's LHS frame as Unity-Euler
            // with pitch and roll negated and yaw negated and turned by 180°.
            s.OriginRotationEuler = new Vector3(
                 -c.RotationDegrees.x,
                 -c.RotationDegrees.y + 180f,
                 -c.RotationDegrees.z);

            // Example: VMD rotation (10, 30, 5) becomes Euler (-10, 150, -5) before this
            // conversion.
            s.OriginRotation = Quaternion.Euler(s.OriginRotationEuler);

            // The sign of distance is kept; no absolute value is taken.
            s.Zoom = c.Distance * distanceScale;
            s.Fov  = c.ViewAngle;
            return s;
        }

        private static int CompareByFrame(CameraFrame a, CameraFrame b)
        {
            if (a.Frame < b.Frame) return -1;
            if (a.Frame > b.Frame) return 1;
            return 0;
        }
    }

    internal sealed class CameraRetargetReport
    {
        public int SourceFrameCount;
        public int WrittenFrames;
        public int DedupedFrames;
    }
}
