/*
 * Reads a GNSS/IMU trajectory text file into poses sorted by time, then interpolates them by UTC
 * time, by mileage or by nearest plan position. A lookup by mileage wraps its pose in a PoseSlice,
 * so that CoordTransform.Apply can accept it as a Slice and turn a 2D section point into world
 * coordinates. CoordTransform first rotates a point by the scanner's mounting angles and adds the
 * mounting offset in cart axes. It then rotates the result by the trajectory's roll, pitch and
 * heading and adds the pose position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// GNSS/IMU解算轨迹。轨迹文件为文本，每行一个历元："UTC时间,N,E,H,纬度,经度,航向,俯仰,横滚,里程"，
    /// 时间为ISO 8601（如2026-01-01T08:00:00.000Z），坐标和里程单位米，角度单位度（航向自北顺时针，俯仰抬头为正，横滚右侧向下为正）；
    /// 以#开头的行为注释。
    /// </summary>
    public class Pos
    {
        /// <summary>
        /// The constructor sorts these by time. PoseAt's index search and the start and end dates
        /// depend on that order.
        /// </summary>
        private readonly List<Pose> poses;

        public Pos(string trajectoryFile)
        {
            // Blank lines and lines starting with # are dropped before parsing. A file with no
            // data lines makes First() throw InvalidOperationException.
            poses = File.ReadLines(trajectoryFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(Pose.Parse).OrderBy(p => p.Time).ToList();
            StartDateTime = poses.First().Time;
            EndDateTime = poses.Last().Time;
            // Vertices are (E, N) in time order, so X is easting and Y is northing.
            RoutePolyline2D = new PolyLine2D(poses.Select(p => new Point2D(p.E, p.N)));
        }

        public DateTime StartDateTime { get; }
        public DateTime EndDateTime { get; }

        /// <summary>
        /// 轨迹平面线，顶点为(E, N)
        /// </summary>
        public PolyLine2D RoutePolyline2D { get; }

        public void InterpolateAtUtcTime(DateTime utcTime, ref double n, ref double e, ref double h, ref double longitude, ref double latitude)
        {
            var pose = PoseAt(utcTime);
            n = pose.N;
            e = pose.E;
            h = pose.H;
            longitude = pose.Longitude;
            latitude = pose.Latitude;
        }

        /// <summary>
        /// 里程处的位姿（供CoordTransform.Apply使用），里程不在轨迹内时为null
        /// </summary>
        public Slice InterpolateAtMileage(double mileage)
        {
            // Walks consecutive pose pairs in time order and returns the first pair whose mileages
            // bracket the target. The product of the two differences is zero or negative only when
            // the mileage lies between them, whichever way mileage runs. Example: a=100, b=110 and
            // mileage 104 give (4)(−6)<0 and a fraction of 0.4.
            for (var i = 0; i < poses.Count - 1; i++)
            {
                var a = poses[i];
                var b = poses[i + 1];
                // Requiring different mileages skips pairs recorded while standing still, which
                // would otherwise divide by zero.
                if ((mileage - a.Mileage) * (mileage - b.Mileage) <= 0 && a.Mileage != b.Mileage)
                {
                    return new PoseSlice(Pose.Lerp(a, b, (mileage - a.Mileage) / (b.Mileage - a.Mileage)));
                }
            }
            return null;
        }

        /// <summary>
        /// UTC时刻的位姿，在相邻历元间线性内插
        /// </summary>
        internal Pose PoseAt(DateTime utcTime)
        {
            // FindLastIndex gives the last epoch not after the time, or −1 before the first epoch.
            // Clamping to [0, Count−2] always leaves a pair, so times outside the trajectory are
            // extrapolated from the first or last pair. This needs at least two epochs.
            var i = poses.FindLastIndex(p => p.Time <= utcTime);
            i = Math.Max(0, Math.Min(poses.Count - 2, i));
            var a = poses[i];
            var b = poses[i + 1];
            // Example: epochs at 08:00:00 and 08:00:02 with a query at 08:00:00.5 give a fraction
            // of 0.25.
            return Pose.Lerp(a, b, (utcTime - a.Time).TotalSeconds / (b.Time - a.Time).TotalSeconds);
        }

        /// <summary>
        /// 平面上离(n, e)最近的轨迹位置
        /// </summary>
        internal Pose ClosestPose(double n, double e)
        {
            // Each segment gets the foot of the perpendicular from (n, e), with the fraction
            // clamped to [0,1] so the foot stays on the segment. A zero-length segment uses its
            // first pose. Squared distances are enough to pick the nearest pose.
            Pose best = null;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < poses.Count - 1; i++)
            {
                var a = poses[i];
                var b = poses[i + 1];
                var dn = b.N - a.N;
                var de = b.E - a.E;
                var length2 = dn * dn + de * de;
                var f = length2 > 0 ? Math.Max(0, Math.Min(1, ((n - a.N) * dn + (e - a.E) * de) / length2)) : 0;
                var pose = Pose.Lerp(a, b, f);
                var distance = Math.Pow(pose.N - n, 2) + Math.Pow(pose.E - e, 2);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = pose;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// 轨迹的一个历元
    /// </summary>
    internal class Pose
    {
        public DateTime Time { get; set; }
        public double N { get; set; }
        public double E { get; set; }
        public double H { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }
        public double Mileage { get; set; }

        /// <summary>
        /// Fields are split on commas with no quoting. The time is read as UTC, and a time with no
        /// zone is taken as UTC. Numbers use the invariant culture, so the decimal sign is a
        /// period. A line with fewer than ten fields throws.
        /// </summary>
        public static Pose Parse(string line)
        {
            var p = line.Split(',');
            double D(int i) => double.Parse(p[i], CultureInfo.InvariantCulture);
            return new Pose
            {
                Time = DateTime.Parse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                N = D(1), E = D(2), H = D(3), Latitude = D(4), Longitude = D(5), Heading = D(6), Pitch = D(7), Roll = D(8), Mileage = D(9)
            };
        }

        /// <summary>
        /// Every field is interpolated linearly by f, which may lie outside [0,1]. Heading instead
        /// follows the shortest signed turn. Example: a=350 and b=10 give (10−350+540)%360−180 =
        /// 20, so f=0.5 yields (350+10+360)%360 = 0.
        /// </summary>
        public static Pose Lerp(Pose a, Pose b, double f)
        {
            double L(double x, double y) => x + (y - x) * f;
            return new Pose
            {
                Time = a.Time.AddTicks((long)((b.Time - a.Time).Ticks * f)),
                N = L(a.N, b.N), E = L(a.E, b.E), H = L(a.H, b.H), Latitude = L(a.Latitude, b.Latitude), Longitude = L(a.Longitude, b.Longitude),
                Heading = (a.Heading + ((b.Heading - a.Heading + 540) % 360 - 180) * f + 360) % 360,
                Pitch = L(a.Pitch, b.Pitch), Roll = L(a.Roll, b.Roll), Mileage = L(a.Mileage, b.Mileage)
            };
        }
    }

    /// <summary>
    /// 携带位姿的断面（Pos.InterpolateAtMileage的结果）
    /// </summary>
    internal class PoseSlice : Slice
    {
        /// <summary>
        /// Passes the pose's mileage and fixed minimal values to the Slice base.
        /// CoordTransform.Apply reads only the pose kept here.
        /// </summary>
        public PoseSlice(Pose pose)
            : base(-1, pose.Mileage, Matrix<double>.Build.Dense(1, 2), new byte[1], 0, 1, null)
        {
            Pose = pose;
            GPSTime = pose.Time;
        }

        public Pose Pose { get; }
    }

    /// <summary>
    /// 扫描仪在小车上的安装参数：扫描仪原点相对轨迹参考点的偏移（米，小车坐标系x向右、y向前、z向上）
    /// 及扫描仪相对小车的横滚、俯仰、偏航角（度，与轨迹姿态同向）
    /// </summary>
    public class CoordTransform
    {
        /// <summary>
        /// Offsets are in metres in cart axes (right, forward, up). The angles are in degrees.
        /// </summary>
        private readonly double offsetX, offsetY, offsetZ, roll, pitch, yaw;

        public CoordTransform(double offsetX, double offsetY, double offsetZ, double roll, double pitch, double yaw)
        {
            this.offsetX = offsetX;
            this.offsetY = offsetY;
            this.offsetZ = offsetZ;
            this.roll = roll;
            this.pitch = pitch;
            this.yaw = yaw;
        }

        /// <summary>
        /// 断面点(x向右、y向上；右手系时x取反)在位姿处的世界坐标,与点云(LAS、CoordXYZ)同序：X=E，Y=N，Z=H
        /// </summary>
        public static Point3D Apply(Point2D point, CoordTransform initialTransform, Slice syncSlice, bool leftHandSystem)
        {
            // The cast only succeeds for slices produced by Pos.InterpolateAtMileage; any other
            // Slice throws InvalidCastException. ToWorld returns (N, E, H), which is reordered
            // here to (E, N, H).
            var p = initialTransform.ToWorld(point.X, point.Y, ((PoseSlice)syncSlice).Pose, leftHandSystem);
            return new Point3D(p.Y, p.X, p.Z);
        }

        internal Point3D ToWorld(double x, double y, Pose pose, bool leftHandSystem)
        {
            // Section x becomes the right axis and y becomes up, with zero forward. x is negated
            // unless leftHandSystem is set. The mounting rotation is applied first, then the
            // offset is added in cart axes, and finally the trajectory attitude rotates into
            // east/north/up.
            var m = Rotate(leftHandSystem ? x : -x, 0, y, roll, pitch, yaw);
            var w = Rotate(m.Right + offsetX, m.Forward + offsetY, m.Up + offsetZ, pose.Roll, pose.Pitch, pose.Heading);
            return new Point3D(pose.N + w.Forward, pose.E + w.Right, pose.H + w.Up);
        }

        /// <summary>
        /// 断面各点的世界坐标，n×3，列为E、N、H
        /// </summary>
        internal Matrix<double> ToWorld(Matrix<double> coord2D, Pose pose, bool leftHandSystem)
        {
            // Row i of the result holds E, N and H for input row i. Only the first two input
            // columns are read.
            var coord = Matrix<double>.Build.Dense(coord2D.RowCount, 3);
            for (var i = 0; i < coord2D.RowCount; i++)
            {
                var p = ToWorld(coord2D[i, 0], coord2D[i, 1], pose, leftHandSystem);
                coord[i, 0] = p.Y;
                coord[i, 1] = p.X;
                coord[i, 2] = p.Z;
            }
            return coord;
        }

        /// <summary>
        /// 依次绕前向轴横滚、绕右向轴俯仰、绕上向轴顺时针偏航；结果(右,前,上)，偏航为航向时即(E,N,H)
        /// </summary>
        private static (double Right, double Forward, double Up) Rotate(double r, double f, double u, double rollDeg, double pitchDeg, double yawDeg)
        {
            // Roll turns right/up about the forward axis, pitch turns forward/up about the right
            // axis, and yaw turns clockwise about up. Example: yaw 90 applied to a forward vector
            // (0,1,0) gives right = sin 90 = 1 and forward = 0, so heading east moves the point
            // east. Roll 90 applied to (1,0,0) gives up = −1, so the right side goes down.
            var a = rollDeg * Math.PI / 180;
            var b = pitchDeg * Math.PI / 180;
            var c = yawDeg * Math.PI / 180;
            var r1 = r * Math.Cos(a) + u * Math.Sin(a);
            var u1 = -r * Math.Sin(a) + u * Math.Cos(a);
            var f2 = f * Math.Cos(b) - u1 * Math.Sin(b);
            var u2 = f * Math.Sin(b) + u1 * Math.Cos(b);
            return (r1 * Math.Cos(c) + f2 * Math.Sin(c), -r1 * Math.Sin(c) + f2 * Math.Cos(c), u2);
        }
    }
}
