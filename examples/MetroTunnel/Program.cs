using System;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using ScannerStandIn;
using Talrodex.Core;
using Talrodex.Models;

namespace MetroTunnel
{
    /// <summary>
    /// Scans a simulated metro tunnel with the stand-in scanner into a project folder, computes its rings and merges their
    /// ortho images, then prints what was written.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var project = new ProjectDirectory(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "metro-tunnel"));
            var joints = new[] { 33.75, 101.25, 168.75, 191.25, 258.75, 326.25 };
            var tunnel = new TunnelModel { Diameter = 5.5, JointAngles = joints, JointStep = (0, 2, 0.005), RingShift = (2, 0.02, 0) };
            ProfileScanner.Scan(tunnel, new ScanRun { PointsPerLine = 360, LinesPerSecond = 25, Rings = 4, NoiseMm = 0.5 }, project.ScanDirectory.FullName);

            // segments: start angles from the X axis anticlockwise (the scanner counts from straight down)
            var segments = new[] { "A1", "B1", "K", "B2", "A2", "A3" }.Select((name, i) => new Segment
            {
                Name = name, Index = i, StartAngle = joints[i] - 90, WedgeAngle = (joints[(i + 1) % 6] - joints[i] + 360) % 360
            }).ToArray();
            var status = new ScannerWorkStatus { ScanRadInterval = 1, SaveTrackBaltImage = true, SaveTunnelImage = true, RightTrackEndIndex = 70 };
            Console.SetIn(new StringReader("n\n")); // answers the question on parallel solving
            MetroCircleRing.BatchProcessMetroCircleScanFile(project, status, segments, new Point2D(0, -0.4), 1.435, true, true, false,
                1.5, 0.008, 360, 360, 0.01, 0);
            MetroCircleRing.BatchMergeMetroCircleOrthoImages(project, "example ", "worker", DateTime.Today, 20, 1, "png");

            foreach (var ring in SliceHelper.LoadFromPath(project.SliceDirectory.FullName))
            {
                Console.WriteLine($"ring {ring.TagRecord.RingNumber:0000} at {ring.TagRecord.StartMileageFormatString}: diameter {ring.FitDiameter:0.0000} m, {Path.GetFileName(ring.File)}");
            }
            foreach (var file in project.ImageDirectory.GetFiles().Concat(project.TrackDirectory.GetFiles()).Concat(project.CadDirectory.GetFiles()))
            {
                Console.WriteLine($"{file.Directory.Name}/{file.Name}");
            }
        }
    }
}
