using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 最小二乘拟合：圆、椭圆、直径、错台
    /// </summary>
    public static class LeastSquareFit
    {
        public static Vector<double> CircleFit(Matrix<double> coord2D, Vector<double> circle, out Matrix<double> filtered, bool rejectOutlier, int outlierMultiple, int iterTimes, int minSample, double threshold)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Vector<double> EllipseFit(Matrix<double> coord2D, Vector<double> circle, int iterTimes, int minSample, double threshold, int outlierMultiple)
        {
            throw new NotImplementedException("issue 4");
        }

        public static double CalculateDiameter(Matrix<double> coord, Vector<double> fit, double angle, double width, double threshold, ref double validPercent, ref Point2D leftIntersectPoint, ref Point2D rightIntersectPoint)
        {
            throw new NotImplementedException("issue 4");
        }

        public static double CalculateSegmentDislocation(Matrix<double> coord, Vector<double> fit, double angle, int count, double width, double threshold)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Vector<double> CalulateMaxDislocationVector(Vector<double> dislocation, int minAngle, int maxAngle, double rateFactor, double radius, double minDislocation, int minCount)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Matrix<double> CircleFilter(Matrix<double> coord2D, Vector<double> circle)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Matrix<double> ConvexHullFilter(Matrix<double> coord2D)
        {
            throw new NotImplementedException("issue 4");
        }
    }

    /// <summary>
    /// 点云处理
    /// </summary>
    public static class PointCloudProcess
    {
        public static Matrix<double> ComputeNormalVector(Matrix<double> points, int neighbours)
        {
            throw new NotImplementedException("issue 4");
        }

        public static double[] FindFarthestPoint(double[][] points, out double[,] pointPairs)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
