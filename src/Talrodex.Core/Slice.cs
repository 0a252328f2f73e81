/*
 * Holds one scan profile's 2D points with their per-point attributes and answers geometric
 * questions about it. The constructor splits the point matrix into X and Y vectors, derives the
 * angle per point and builds a thinned copy, and Clone deep-copies all of these. GetCoord and
 * CalculateRailwayPlatformHalfWidth treat the profile as a closed ring whose last point joins the
 * first. GPSTime must be set before ApplyTargetCoordTransform, because the constructor leaves it
 * at its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 一条扫描线（断面）
    /// </summary>
    public class Slice
    {
        public Slice(int lineIndex, double mileage, Matrix<double> coord2D, byte[] intensity, double scanAngle, int scanPointNumber, byte[] classification)
        {
            LineIndex = lineIndex;
            Mileage = mileage;
            Coord2D = coord2D;
            CoordX = coord2D.Column(0);
            CoordY = coord2D.Column(1);
            Intensity = intensity;
            ScanAngle = scanAngle;
            ScanPointNumber = scanPointNumber;
            SrcScanPointNumber = coord2D.RowCount;
            // ScanPointNumber is the caller's nominal count, while SrcScanPointNumber is the real
            // row count. For example, 360 degrees over 3600 points gives 0.1 per point, and zero
            // points gives 0.
            ScanInterval = scanPointNumber > 0 ? scanAngle / scanPointNumber : 0;
            Classification = classification;
            PseudoColor = Vector<double>.Build.Dense(coord2D.RowCount);
            // This keeps every step-th row: 2000 rows give a step of 3 and 666 rows (0, 3, …
            // 1995), while fewer than 1200 rows give a step of 1 and a full copy.
            var step = Math.Max(1, coord2D.RowCount / 600);
            ZipCoord2D = Matrix<double>.Build.Dense(coord2D.RowCount / step, 2, (r, c) => coord2D[r * step, c]);
        }

        public int LineIndex { get; set; }
        public double Mileage { get; set; }
        public DateTime GPSTime { get; set; }
        public Matrix<double> Coord2D { get; set; }
        public Vector<double> CoordX { get; set; }
        public Vector<double> CoordY { get; set; }
        public Matrix<double> CoordXYZ { get; set; }
        public Matrix<double> ZipCoord2D { get; set; }
        public byte[] Intensity { get; set; }
        public byte[] Classification { get; set; }
        public Vector<double> PseudoColor { get; set; }
        public double ScanAngle { get; set; }
        public double ScanInterval { get; set; }
        public int ScanPointNumber { get; set; }
        public int SrcScanPointNumber { get; set; }

        public Slice Clone()
        {
            // MemberwiseClone shares the arrays and matrices, so each one is replaced with its own
            // copy below; null members stay null.
            var slice = (Slice)MemberwiseClone();
            slice.Coord2D = Coord2D?.Clone();
            slice.CoordX = CoordX?.Clone();
            slice.CoordY = CoordY?.Clone();
            slice.CoordXYZ = CoordXYZ?.Clone();
            slice.ZipCoord2D = ZipCoord2D?.Clone();
            slice.Intensity = (byte[])Intensity?.Clone();
            slice.Classification = (byte[])Classification?.Clone();
            slice.PseudoColor = PseudoColor?.Clone();
            return slice;
        }

        /// <summary>
        /// 从起始行到终止行（含）的断面点，终止行小于起始行时跨过最后一点回到首点
        /// </summary>
        public Matrix<double> GetCoord(int startRowIndex, int endRowIndex)
        {
            // Rows wrap round. With 100 rows, start 95 and end 4 give (4 - 95 + 100) % 100 + 1 =
            // 10 rows, 95 to 99 and then 0 to 4, and equal indices give one row. Both indices must
            // lie in 0..RowCount-1.
            var count = (endRowIndex - startRowIndex + Coord2D.RowCount) % Coord2D.RowCount + 1;
            return Matrix<double>.Build.DenseOfRowVectors(Enumerable.Range(startRowIndex, count).Select(i => Coord2D.Row(i % Coord2D.RowCount)));
        }

        /// <summary>
        /// 轨道中心以上给定高度处，轨道中心到左右断面的水平距离；该高度处无断面点时为NaN
        /// </summary>
        public void CalculateRailwayPlatformHalfWidth(double height, ref double leftHalfWidth, ref double rightHalfWidth, double trackCenterX, double trackCenterY, double minOffset)
        {
            // NaN means no crossing. Since !(NaN <= v) is true, the first crossing is always taken
            // and later ones only if wider, so each side ends with its farthest crossing.
            leftHalfWidth = double.NaN;
            rightHalfWidth = double.NaN;
            var y = trackCenterY + height;
            for (var i = 0; i < Coord2D.RowCount; i++)
            {
                var a = Coord2D.Row(i);
                var b = Coord2D.Row((i + 1) % Coord2D.RowCount);
                // Skipped segments are those wholly above or below the line, flat ones (which
                // would divide by zero) and those spanning more than minOffset horizontally. An
                // endpoint exactly on the line still counts, and an offset of exactly 0 fits
                // neither side.
                if ((a[1] - y) * (b[1] - y) > 0 || a[1] == b[1] || Math.Abs(a[0] - b[0]) > minOffset)
                {
                    continue;
                }
                // Linear interpolation: a = (1, 2), b = (1.5, 4) and y = 3 give x = 1.25, from
                // which the track centre X is then subtracted.
                var offset = a[0] + (y - a[1]) / (b[1] - a[1]) * (b[0] - a[0]) - trackCenterX;
                if (offset < 0 && !(leftHalfWidth <= -offset))
                {
                    leftHalfWidth = -offset;
                }
                else if (offset > 0 && !(rightHalfWidth <= offset))
                {
                    rightHalfWidth = offset;
                }
            }
        }

        /// <summary>
        /// 断面点在本断面GPS时刻的世界坐标(X=N，Y=E，Z=H)，输出该时刻的航向角、纵坡角、横坡角（度）；
        /// 给出控制点时，按平面上最近控制点与该处轨迹位置之差改正
        /// </summary>
        public Point3D ApplyTargetCoordTransform(CoordTransform initialTransform, Pos pos, Point2D point2D, List<ControlPoint> controlPoints, out double azimuth, out double longitudinalSlope, out double crossSlope)
        {
            var pose = pos.PoseAt(GPSTime);
            azimuth = pose.Heading;
            longitudinalSlope = pose.Pitch;
            crossSlope = pose.Roll;
            var point = initialTransform.ToWorld(point2D.X, point2D.Y, pose, true);
            // The nearest control point is chosen by squared planar distance between its X and Y
            // and the point's N and E. A null or empty list leaves the point uncorrected.
            var control = controlPoints?.OrderBy(c => Math.Pow(c.Coord3DX - point.X, 2) + Math.Pow(c.Coord3DY - point.Y, 2)).FirstOrDefault();
            if (control == null)
            {
                return point;
            }
            var station = pos.ClosestPose(control.Coord3DX, control.Coord3DY);
            // The whole point shifts by the control point minus the trajectory position nearest
            // it, so control X 100.00 against station N 99.95 adds 0.05 to X.
            return new Point3D(point.X + control.Coord3DX - station.N, point.Y + control.Coord3DY - station.E, point.Z + control.Coord3DZ - station.H);
        }
    }
}
