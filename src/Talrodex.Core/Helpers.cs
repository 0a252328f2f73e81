/*
 * Provides small helpers: a sample standard deviation, a distinct colour for each index spread
 * around the hue circle, and reading the first light-weight polyline from a DXF file through
 * netDxf.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using netDxf.Blocks;
using netDxf.Entities;

namespace Talrodex.Core
{
    public static class StatisticsExtensions
    {
        /// <summary>
        /// 样本标准差
        /// </summary>
        public static double StdDev(this IEnumerable<double> values)
        {
            var list = values.ToList();
            // Fewer than two values return 0, which avoids dividing by zero in the n−1
            // denominator.
            if (list.Count < 2)
            {
                return 0;
            }
            var mean = list.Average();
            return Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
        }
    }

    public static class ColorHelper
    {
        /// <summary>
        /// 每个序号一种不同的颜色（按黄金角取色相）
        /// </summary>
        public static Color GetDrawingColor(int index)
        {
            // Steps the hue by about 137.5° per index, so neighbouring indices get very different
            // colours at full saturation. Example: index 1 gives hue 137.508, which falls in the
            // 120–180 band, and x = 1 − |0.2918 − 1| = 0.2918, giving (0, 255, 74).
            var hue = (index * 137.508) % 360;
            var x = 1 - Math.Abs(hue / 60 % 2 - 1);
            var (r, g, b) = hue < 60 ? (1d, x, 0d) : hue < 120 ? (x, 1d, 0d) : hue < 180 ? (0d, 1d, x) : hue < 240 ? (0d, x, 1d) : hue < 300 ? (x, 0d, 1d) : (1d, 0d, x);
            return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
        }
    }

    public static class DxfHelper
    {
        /// <summary>
        /// 读取DXF文件中的第一条LwPolyline
        /// </summary>
        public static LwPolyline LoadLwPolylineFromFile(string dxfFileName)
        {
            // FirstOrDefault together with the as cast returns null when the file holds no
            // LwPolyline.
            return Block.Load(dxfFileName).Entities.FirstOrDefault(e => e.Type == EntityType.LwPolyline) as LwPolyline;
        }
    }
}
