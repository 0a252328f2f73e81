/*
 * Refits a ranging annotation to a slice: each point takes the slice's coordinates at its row, and
 * a track annotation also gets one distance per point from a fitted circle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Talrodex.Core
{
    /// <summary>
    /// 测距标注
    /// </summary>
    public class RangingInfo
    {
        public RangingType Type { get; set; }
        public string Remark { get; set; }
        public List<RangingPoint> Points { get; set; }
        public List<RangingDistance> Distances { get; set; }

        /// <summary>
        /// 标注与断面匹配时更新标注点坐标，匹配返回true：各标注点的行号都在断面点内。
        /// 轨道标注另需拟合圆（[0]圆心X，[1]圆心Y，[2]直径），各点错台 = 点到圆心距离 - 半径
        /// </summary>
        public bool Update(Slice slice, Vector<double> circle)
        {
            // The check runs before any point is touched, so a rejected slice leaves the old
            // coordinates; an empty point list passes the row check.
            if (Points.Any(p => p.Row < 0 || p.Row >= slice.CoordX.Count) || (Type == RangingType.Track && circle == null))
            {
                return false;
            }
            foreach (var point in Points)
            {
                point.X = slice.CoordX[point.Row];
                point.Y = slice.CoordY[point.Row];
            }
            if (Type == RangingType.Track)
            {
                // Each distance is the radial offset from the circle: centre (0, 0), diameter 5.5
                // and a point at (2.76, 0) give 2.76 - 2.75 = 0.01, and a negative value lies
                // inside the circle.
                Distances = Points.Select(p => new RangingDistance
                {
                    Distance = Math.Sqrt((p.X - circle[0]) * (p.X - circle[0]) + (p.Y - circle[1]) * (p.Y - circle[1])) - circle[2] * 0.5
                }).ToList();
            }
            return true;
        }
    }
}
