// Stand-in for the profile scanner (Z+F / Leica) and its operator: a device that cannot be had here.
// It measures, for each scan line, a range and an intensity at each angle step around the scanner by intersecting
// the beams with a simulated tunnel, writes them to scan files (.zfs, format in the README) with each line's GPS
// time, and writes the tag file of the ring joints as the operator marks them. It stands for the GNSS/IMU unit too:
// it writes the trajectory of its run (straight or on a curve), whose times match the scan lines' GPS times.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ScannerStandIn
{
    /// <summary>
    /// The simulated tunnel and run. Lengths in metres, angles in degrees, the scanner at the origin of the section
    /// (x to the right, y up).
    /// </summary>
    public class TunnelModel
    {
        public double Diameter { get; set; } = 5.5;
        public double CenterX { get; set; }
        public double CenterY { get; set; } = 1.6;
        /// <summary>A horseshoe outline (closed polygon) instead of the circle, when given.</summary>
        public double[][] Outline { get; set; }
        public double RingWidth { get; set; } = 1.2;
        /// <summary>Segment joint angles, counted like the beams: from straight down through the right side.</summary>
        public double[] JointAngles { get; set; } = { 18, 90, 162, 234, 306 };
        /// <summary>Radial step at a joint: (ring index, joint index, step); the segment after the joint stands in by the step.</summary>
        public (int Ring, int Joint, double Step)? JointStep { get; set; }
        /// <summary>Ring-to-ring dislocation: (ring index, centre shift x, centre shift y) of that ring.</summary>
        public (int Ring, double Dx, double Dy)? RingShift { get; set; }
        public double BedY { get; set; } = -0.55;
        public double RailTopY { get; set; } = -0.4;
        public double Gauge { get; set; } = 1.435;
        public double RailHeadWidth { get; set; } = 0.07;
        /// <summary>Catenary wire (x, y), or none.</summary>
        public (double X, double Y)? Catenary { get; set; }
    }

    public class ScanRun
    {
        public int PointsPerLine { get; set; } = 720;
        public double StartAngle { get; set; }
        public double LinesPerSecond { get; set; } = 50;
        public double Speed { get; set; } = 1;
        public double StartMileage { get; set; }
        /// <summary>Mileage of the first ring joint.</summary>
        public double FirstJointMileage { get; set; } = 0.1;
        public int Rings { get; set; } = 3;
        public double NoiseMm { get; set; } = 2;
        public DateTime StartTimeUtc { get; set; } = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        public int Seed { get; set; } = 1;
        /// <summary>The route of the scanner: start position (m), start heading (degrees clockwise from north),
        /// curve radius (m, 0 straight, positive curving right), gradient (per mille), latitude/longitude of the start.</summary>
        public double StartNorthing { get; set; } = 3400000;
        public double StartEasting { get; set; } = 500000;
        public double StartHeight { get; set; } = 20;
        public double Heading { get; set; } = 30;
        public double CurveRadius { get; set; }
        public double Gradient { get; set; }
        public double StartLatitude { get; set; } = 30.7;
        public double StartLongitude { get; set; } = 114.3;
        /// <summary>Offset of the scanner from the trajectory's reference point: right, forward, up (m).</summary>
        public (double Right, double Forward, double Up) LeverArm { get; set; }
        /// <summary>Where the trajectory goes; by default "trajectory.txt" in the Sensor folder beside the scan folder, when there is one.</summary>
        public string TrajectoryFile { get; set; }
    }

    public static class ProfileScanner
    {
        /// <summary>Lines a scan file, as the scanner writes them.</summary>
        private const int LinesPerFile = 5000;

        /// <summary>
        /// Scans the tunnel from the start mileage to one ring past the last ring joint, into scanDirectory:
        /// scan files "scan_0000.zfs", … and the tag file "tags.tag". Returns the scan files.
        /// </summary>
        public static List<string> Scan(TunnelModel tunnel, ScanRun run, string scanDirectory)
        {
            Directory.CreateDirectory(scanDirectory);
            var random = new Random(run.Seed);
            var spacing = run.Speed / run.LinesPerSecond;
            var endMileage = run.FirstJointMileage + tunnel.RingWidth * run.Rings + 0.1;
            var lines = (int)Math.Ceiling((endMileage - run.StartMileage) / spacing);
            var step = 360.0 / run.PointsPerLine;
            var files = new List<string>();
            BinaryWriter writer = null;
            for (var k = 0; k < lines; k++)
            {
                if (k % LinesPerFile == 0)
                {
                    writer?.Dispose();
                    var file = Path.Combine(scanDirectory, $"scan_{k / LinesPerFile:0000}.zfs");
                    files.Add(file);
                    writer = new BinaryWriter(File.Create(file));
                    writer.Write("ZFS1".ToCharArray());
                    writer.Write(run.PointsPerLine);
                    writer.Write(run.StartAngle);
                    writer.Write(step);
                }
                var mileage = run.StartMileage + k * spacing;
                writer.Write(run.StartTimeUtc.AddSeconds(k / run.LinesPerSecond).Ticks);
                var ranges = new float[run.PointsPerLine];
                var intensities = new byte[run.PointsPerLine];
                for (var i = 0; i < run.PointsPerLine; i++)
                {
                    var (range, intensity) = Measure(tunnel, run, mileage, run.StartAngle + i * step);
                    var noise = range > 0 ? Gaussian(random) * run.NoiseMm / 1000 : 0;
                    ranges[i] = (float)(range + noise);
                    intensities[i] = (byte)Math.Max(0, Math.Min(255, intensity + random.Next(-8, 9)));
                }
                foreach (var r in ranges)
                {
                    writer.Write(r);
                }
                writer.Write(intensities);
            }
            writer?.Dispose();
            var tags = Enumerable.Range(0, run.Rings + 1).Select(j =>
            {
                var mileage = run.FirstJointMileage + j * tunnel.RingWidth;
                var line = (int)Math.Round((mileage - run.StartMileage) / spacing);
                return new
                {
                    ColIndex = line % LinesPerFile,
                    FileIndex = line / LinesPerFile,
                    RingNumber = j + 1,
                    Mileage = mileage,
                    DefCenterX = tunnel.CenterX,
                    DefCenterY = tunnel.CenterY,
                    DefDiameter = tunnel.Diameter,
                    DefWidth = tunnel.RingWidth,
                    Valid = true,
                    SegmentInfos = new object[0]
                };
            });
            File.WriteAllText(Path.Combine(scanDirectory, "tags.tag"), JsonConvert.SerializeObject(tags, Formatting.Indented));
            var sensor = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(scanDirectory).TrimEnd(Path.DirectorySeparatorChar)), "Sensor");
            var trajectory = run.TrajectoryFile ?? (Directory.Exists(sensor) ? Path.Combine(sensor, "trajectory.txt") : null);
            if (trajectory != null)
            {
                WriteTrajectory(run, lines / run.LinesPerSecond, trajectory);
            }
            return files;
        }

        /// <summary>
        /// The GNSS/IMU unit's solved trajectory of the run, 20 epochs a second from 1 s before the first line to 1 s after the last:
        /// "UTC time,N,E,H,latitude,longitude,heading,pitch,roll,mileage" (README), of the reference point the lever arm away from the scanner.
        /// </summary>
        private static void WriteTrajectory(ScanRun run, double seconds, string file)
        {
            var text = new System.Text.StringBuilder("# UTC time,N,E,H,latitude,longitude,heading,pitch,roll,mileage\n");
            for (var t = -1.0; t <= seconds + 1; t += 0.05)
            {
                var s = run.Speed * t;
                var h0 = run.Heading * Math.PI / 180;
                var h = run.CurveRadius == 0 ? h0 : h0 + s / run.CurveRadius;
                var n = run.StartNorthing + (run.CurveRadius == 0 ? s * Math.Cos(h0) : run.CurveRadius * (Math.Sin(h) - Math.Sin(h0)));
                var e = run.StartEasting + (run.CurveRadius == 0 ? s * Math.Sin(h0) : -run.CurveRadius * (Math.Cos(h) - Math.Cos(h0)));
                var pitch = Math.Atan(run.Gradient / 1000);
                // the reference point: the scanner minus the lever arm turned by pitch and heading
                var forward = run.LeverArm.Forward * Math.Cos(pitch) - run.LeverArm.Up * Math.Sin(pitch);
                var up = run.LeverArm.Forward * Math.Sin(pitch) + run.LeverArm.Up * Math.Cos(pitch);
                n -= -run.LeverArm.Right * Math.Sin(h) + forward * Math.Cos(h);
                e -= run.LeverArm.Right * Math.Cos(h) + forward * Math.Sin(h);
                var height = run.StartHeight + s * run.Gradient / 1000 - up;
                // Latitude and longitude are offsets on a sphere of 6378137 m radius around the
                // start, not a geodetic solution on the ellipsoid as a real unit gives.
                var latitude = run.StartLatitude + (n - run.StartNorthing) / 6378137 * 180 / Math.PI;
                var longitude = run.StartLongitude + (e - run.StartEasting) / (6378137 * Math.Cos(run.StartLatitude * Math.PI / 180)) * 180 / Math.PI;
                // Roll is always written as 0, where a real GNSS/IMU unit reports the measured
                // roll.
                text.AppendLine(string.Join(",", run.StartTimeUtc.AddSeconds(t).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    n.ToString("F4", CultureInfo.InvariantCulture), e.ToString("F4", CultureInfo.InvariantCulture), height.ToString("F4", CultureInfo.InvariantCulture),
                    latitude.ToString("F9", CultureInfo.InvariantCulture), longitude.ToString("F9", CultureInfo.InvariantCulture),
                    ((h * 180 / Math.PI % 360 + 360) % 360).ToString("F5", CultureInfo.InvariantCulture), (pitch * 180 / Math.PI).ToString("F5", CultureInfo.InvariantCulture),
                    "0.00000", (run.StartMileage + s).ToString("F4", CultureInfo.InvariantCulture)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>Range and intensity of one beam at a mileage; range 0 where nothing returns.</summary>
        private static (double, int) Measure(TunnelModel tunnel, ScanRun run, double mileage, double angle)
        {
            var rad = angle * Math.PI / 180;
            var dx = Math.Sin(rad);
            var dy = -Math.Cos(rad);
            var ring = (int)Math.Floor((mileage - run.FirstJointMileage) / tunnel.RingWidth);
            var inRing = mileage - run.FirstJointMileage - ring * tunnel.RingWidth;
            var nearRingJoint = inRing < 0.01 || inRing > tunnel.RingWidth - 0.01;
            var best = double.MaxValue;
            var intensity = 0;
            void Hit(double distance, int value)
            {
                if (distance > 1e-6 && distance < best)
                {
                    best = distance;
                    intensity = value;
                }
            }

            if (tunnel.Outline != null)
            {
                for (var i = 0; i < tunnel.Outline.Length; i++)
                {
                    var a = tunnel.Outline[i];
                    var b = tunnel.Outline[(i + 1) % tunnel.Outline.Length];
                    Hit(RaySegment(dx, dy, a[0], a[1], b[0], b[1]), nearRingJoint ? 60 : 150);
                }
            }
            else
            {
                var cx = tunnel.CenterX;
                var cy = tunnel.CenterY;
                var radius = tunnel.Diameter / 2;
                if (tunnel.RingShift?.Ring == ring)
                {
                    cx += tunnel.RingShift.Value.Dx;
                    cy += tunnel.RingShift.Value.Dy;
                }
                // the angle of the hit point around the centre, counted like the beams
                var d0 = RayCircle(dx, dy, cx, cy, radius);
                var around = (Math.Atan2(dx * d0 - cx, -(dy * d0 - cy)) * 180 / Math.PI + 360) % 360;
                var joints = tunnel.JointAngles.OrderBy(j => j).ToArray();
                if (tunnel.JointStep is { } step && step.Ring == ring)
                {
                    var from = joints[step.Joint];
                    var to = joints[(step.Joint + 1) % joints.Length];
                    if ((around - from + 360) % 360 < (to - from + 360) % 360)
                    {
                        d0 = RayCircle(dx, dy, cx, cy, radius - step.Step);
                    }
                }
                var nearJoint = joints.Any(j => Math.Abs(((around - j + 540) % 360) - 180) < 0.5);
                Hit(d0, nearRingJoint || nearJoint ? 60 : 150);
            }
            // track bed, rails and catenary
            if (dy < 0)
            {
                Hit(tunnel.BedY / dy, 90);
            }
            foreach (var side in new[] { 1, -1 })
            {
                var inner = side * tunnel.Gauge / 2;
                var outer = side * (tunnel.Gauge / 2 + tunnel.RailHeadWidth);
                Hit(RayBox(dx, dy, Math.Min(inner, outer), tunnel.BedY, Math.Max(inner, outer), tunnel.RailTopY), 220);
            }
            if (tunnel.Catenary is { } wire)
            {
                Hit(RayBox(dx, dy, wire.X - 0.02, wire.Y - 0.02, wire.X + 0.02, wire.Y + 0.02), 240);
            }
            return best == double.MaxValue ? (0, 0) : (best, intensity);
        }

        private static double RayCircle(double dx, double dy, double cx, double cy, double r)
        {
            var b = dx * cx + dy * cy;
            var c = cx * cx + cy * cy - r * r;
            var disc = b * b - c;
            return disc < 0 ? -1 : b + Math.Sqrt(disc);
        }

        private static double RaySegment(double dx, double dy, double ax, double ay, double bx, double by)
        {
            var ex = bx - ax;
            var ey = by - ay;
            var den = dx * ey - dy * ex;
            if (Math.Abs(den) < 1e-12)
            {
                return -1;
            }
            var t = (ax * ey - ay * ex) / den;
            var s = (ax * dy - ay * dx) / den;
            return s >= 0 && s <= 1 ? t : -1;
        }

        private static double RayBox(double dx, double dy, double x0, double y0, double x1, double y1)
        {
            double near = 0, far = double.MaxValue;
            foreach (var (d, lo, hi) in new[] { (dx, x0, x1), (dy, y0, y1) })
            {
                if (Math.Abs(d) < 1e-12)
                {
                    if (lo > 0 || hi < 0)
                    {
                        return -1;
                    }
                    continue;
                }
                var t0 = Math.Min(lo / d, hi / d);
                var t1 = Math.Max(lo / d, hi / d);
                near = Math.Max(near, t0);
                far = Math.Min(far, t1);
            }
            return near <= far ? near : -1;
        }

        private static double Gaussian(Random random)
        {
            return Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        }
    }
}
