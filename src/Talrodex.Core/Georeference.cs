using System;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// GNSS/IMU解算轨迹
    /// </summary>
    public class Pos
    {
        public Pos(string trajectoryFile)
        {
            throw new NotImplementedException("issue 8");
        }

        public DateTime StartDateTime { get; }
        public DateTime EndDateTime { get; }
        public PolyLine2D RoutePolyline2D { get; }

        public void InterpolateAtUtcTime(DateTime utcTime, ref double n, ref double e, ref double h, ref double longitude, ref double latitude)
        {
            throw new NotImplementedException("issue 8");
        }

        public Slice InterpolateAtMileage(double mileage)
        {
            throw new NotImplementedException("issue 8");
        }
    }

    /// <summary>
    /// 扫描仪在小车上的安装转换参数
    /// </summary>
    public class CoordTransform
    {
        public static Point3D Apply(Point2D point, CoordTransform initialTransform, Slice syncSlice, bool leftHandSystem)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
