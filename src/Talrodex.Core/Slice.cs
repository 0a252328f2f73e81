using System;
using System.Collections.Generic;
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
            throw new NotImplementedException("issue 6");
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
            throw new NotImplementedException("issue 6");
        }

        public Matrix<double> GetCoord(int startRowIndex, int endRowIndex)
        {
            throw new NotImplementedException("issue 6");
        }

        public void CalculateRailwayPlatformHalfWidth(double height, ref double leftHalfWidth, ref double rightHalfWidth, double trackCenterX, double trackCenterY, double minOffset)
        {
            throw new NotImplementedException("issue 6");
        }

        public Point3D ApplyTargetCoordTransform(CoordTransform initialTransform, Pos pos, Point2D point2D, List<ControlPoint> controlPoints, out double azimuth, out double longitudinalSlope, out double crossSlope)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
