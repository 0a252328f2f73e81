/*
 * Fits circles and ellipses to 2D section points and measures diameters and offsets around the
 * fitted centre. CircleFit repeats a select-then-fit cycle: points whose residual to the current
 * circle passes the band and robust-spread tests are refit by FitCircle. The cycle stops when the
 * selection no longer changes or the iteration count runs out, and CircleFilter wraps it with
 * fixed settings. When a third coordinate column is present it is a weight, used by the fits and
 * kept in the filtered output. PointCloudProcess adds point normals from neighbour scatter and
 * brute-force farthest-point pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 最小二乘拟合：圆、椭圆、直径、错台
    /// </summary>
    public static class LeastSquareFit
    {
        /// <summary>
        /// 最小二乘拟合圆（第三列为权重）。每次迭代取到当前圆残差小于threshold的点，
        /// rejectOutlier时再剔除残差超过outlierMultiple倍残差离散度（1.4826×中位数）的点
        /// </summary>
        /// <param name="circle">初值：[0]圆心X，[1]圆心Y，[2]直径</param>
        /// <param name="filtered">参与拟合的点：X，Y，权重</param>
        /// <returns>[0]圆心X，[1]圆心Y，[2]直径，[3]参与拟合的点占全部点的比例，[4]残差均方根；点数少于minSample或拟合失败时为null</returns>
        public static Vector<double> CircleFit(Matrix<double> coord2D, Vector<double> circle, out Matrix<double> filtered, bool rejectOutlier, int outlierMultiple, int iterTimes, int minSample, double threshold)
        {
            // filtered stays null whenever null is returned.
            filtered = null;
            // Only the first three entries change inside the loop; the ratio and RMS are filled in
            // after it.
            var fit = Vector<double>.Build.DenseOfArray(new[] { circle[0], circle[1], circle[2], 0, 0 });
            List<int> keep = null;
            for (var iter = 0; iter < iterTimes; iter++)
            {
                // Residuals are measured against the current fit, so each pass selects its points
                // afresh. Without rejectOutlier, only the threshold band applies.
                var kept = Select(CircleResiduals(coord2D, fit), threshold, rejectOutlier ? outlierMultiple : double.PositiveInfinity);
                // Select returns indices in ascending order, so an identical list means the next
                // fit would repeat the last one, and the loop ends early.
                if (keep != null && kept.SequenceEqual(keep))
                {
                    break;
                }
                keep = kept;
                if (keep.Count < minSample)
                {
                    return null;
                }
                var next = FitCircle(coord2D, keep);
                if (next == null)
                {
                    return null;
                }
                next.CopySubVectorTo(fit, 0, 0, 3);
            }
            // keep stays null only when iterTimes is zero or negative.
            if (keep == null)
            {
                return null;
            }
            var residuals = CircleResiduals(coord2D, fit);
            // Example: keeping 300 of 360 points gives a ratio of 0.8333. The RMS is unweighted
            // and uses the kept points' residuals against the final circle.
            fit[3] = (double)keep.Count / coord2D.RowCount;
            fit[4] = Math.Sqrt(keep.Average(i => residuals[i] * residuals[i]));
            // Rows are the kept points in ascending index order, and the weight is 1 when coord2D
            // has only two columns.
            filtered = Matrix<double>.Build.Dense(keep.Count, 3, (r, c) => c < 2 ? coord2D[keep[r], c] : Weight(coord2D, keep[r]));
            return fit;
        }

        /// <summary>
        /// 最小二乘拟合椭圆：先取到圆残差小于threshold的点，剔除残差超过outlierMultiple倍离散度的点后拟合，迭代iterTimes次
        /// </summary>
        /// <returns>[0]中心X，[1]中心Y，[2]长轴，[3]短轴，[4]长轴方向角（度，自X轴逆时针，0-180）；点数少于minSample或不成椭圆时为null</returns>
        public static Vector<double> EllipseFit(Matrix<double> coord2D, Vector<double> circle, int iterTimes, int minSample, double threshold, int outlierMultiple)
        {
            // Residuals start from the given circle. After each pass they become approximate
            // geometric distances to the new conic: its value divided by the length of its
            // gradient.
            var residuals = CircleResiduals(coord2D, circle);
            Vector<double> ellipse = null;
            List<int> keep = null;
            for (var iter = 0; iter < iterTimes; iter++)
            {
                // Unlike CircleFit, outlier rejection always applies here.
                var kept = Select(residuals, threshold, outlierMultiple);
                if (keep != null && kept.SequenceEqual(keep))
                {
                    break;
                }
                keep = kept;
                if (keep.Count < minSample)
                {
                    return null;
                }
                // 以圆心为原点拟合 A u² + B uv + C v² + D u + E v = 1
                double x0 = circle[0], y0 = circle[1];
                // Coordinates are shifted to the circle centre to keep the system well
                // conditioned. Each row and its right-hand side are scaled by the square root of
                // the weight, which gives weighted least squares.
                var a = Matrix<double>.Build.Dense(keep.Count, 5, (r, c) =>
                {
                    double u = coord2D[keep[r], 0] - x0, v = coord2D[keep[r], 1] - y0;
                    return Math.Sqrt(Weight(coord2D, keep[r])) * new[] { u * u, u * v, v * v, u, v }[c];
                });
                var b = Vector<double>.Build.Dense(keep.Count, r => Math.Sqrt(Weight(coord2D, keep[r])));
                var p = a.QR().Solve(b);
                var m = Matrix<double>.Build.DenseOfArray(new[,] { { p[0], p[1] / 2 }, { p[1] / 2, p[2] } });
                // The conic's centre is where its gradient vanishes, M·c = −(D, E)/2. f0 is the
                // conic's value there, so the ellipse reads (u−c)ᵀM(u−c) = −f0.
                var centre = m.Solve(Vector<double>.Build.DenseOfArray(new[] { -p[3] / 2, -p[4] / 2 }));
                var f0 = -1 + (p[3] * centre[0] + p[4] * centre[1]) / 2;
                var evd = m.Evd();
                // Each axis is a full length, 2√(−f0/λ), taken along the eigenvector of λ. A conic
                // that is not an ellipse gives a negative value under the root, which yields NaN
                // and a null result.
                var axes = evd.EigenValues.Select(l => 2 * Math.Sqrt(-f0 / l.Real)).ToArray();
                if (axes.Any(d => double.IsNaN(d) || double.IsInfinity(d)))
                {
                    return null;
                }
                var major = axes[0] >= axes[1] ? 0 : 1;
                // The major axis's eigenvector angle is folded into [0,180) because an axis has no
                // sign.
                var angle = Math.Atan2(evd.EigenVectors[1, major], evd.EigenVectors[0, major]) * 180 / Math.PI;
                ellipse = Vector<double>.Build.DenseOfArray(new[] { x0 + centre[0], y0 + centre[1], axes[major], axes[1 - major], (angle + 360) % 180 });
                residuals = Vector<double>.Build.Dense(coord2D.RowCount, i =>
                {
                    double u = coord2D[i, 0] - x0, v = coord2D[i, 1] - y0;
                    var q = p[0] * u * u + p[1] * u * v + p[2] * v * v + p[3] * u + p[4] * v - 1;
                    return q / Math.Sqrt(Math.Pow(2 * p[0] * u + p[1] * v + p[3], 2) + Math.Pow(p[1] * u + 2 * p[2] * v + p[4], 2));
                });
            }
            // Holds the ellipse from the last pass; it is null when iterTimes is zero or less.
            return ellipse;
        }

        /// <summary>
        /// 过拟合圆心、沿angle方向（度，NaN为水平）的直径：取两侧方向角在±width度内的点，
        /// 到拟合圆残差不超过threshold的为有效点，各侧有效点到圆心的平均距离之和为直径
        /// </summary>
        /// <param name="validPercent">两侧窗口内有效点的比例</param>
        /// <param name="leftIntersectPoint">直径与断面在反方向（左）的交点</param>
        /// <param name="rightIntersectPoint">直径与断面在正方向（右）的交点</param>
        /// <returns>直径；某侧无有效点时为NaN</returns>
        public static double CalculateDiameter(Matrix<double> coord, Vector<double> fit, double angle, double width, double threshold, ref double validPercent, ref Point2D leftIntersectPoint, ref Point2D rightIntersectPoint)
        {
            var theta = double.IsNaN(angle) ? 0 : angle * Math.PI / 180;
            var window = width * Math.PI / 180;
            var left = new List<double>();
            var right = new List<double>();
            var count = 0;
            for (var i = 0; i < coord.RowCount; i++)
            {
                double dx = coord[i, 0] - fit[0], dy = coord[i, 1] - fit[1];
                var d = Math.Sqrt(dx * dx + dy * dy);
                // delta is the absolute angular distance from theta, in [0, π]. Points within the
                // window of theta go right, points within the window of theta+π go left, and all
                // others are skipped. Example: with theta 0 and width 5°, a point at 178° has
                // delta 3.107 rad, more than π−window = 3.054, so it counts on the left.
                var delta = Math.Abs(Math.IEEERemainder(Math.Atan2(dy, dx) - theta, 2 * Math.PI));
                if (delta > window && delta < Math.PI - window)
                {
                    continue;
                }
                count++;
                // A point is valid only when its distance from the centre is within threshold of
                // the fitted radius.
                if (Math.Abs(d - fit[2] / 2) <= threshold)
                {
                    (delta <= window ? right : left).Add(d);
                }
            }
            // The percentage counts only points inside the two windows; with none at all it is 0.
            validPercent = count == 0 ? 0 : (double)(left.Count + right.Count) / count;
            if (left.Count == 0 || right.Count == 0)
            {
                return double.NaN;
            }
            var direction = new Vector2D(Math.Cos(theta), Math.Sin(theta));
            var centre = new Point2D(fit[0], fit[1]);
            // The intersection points lie at each side's mean distance along the direction. When
            // NaN is returned they are left unchanged.
            leftIntersectPoint = centre - left.Average() * direction;
            rightIntersectPoint = centre + right.Average() * direction;
            // Example: side means of 2.751 and 2.749 give 5.500.
            return left.Average() + right.Average();
        }

        /// <summary>
        /// 衬砌环块接缝处（angle，度，自X轴逆时针）的错台：接缝两侧width度内的点到拟合圆心的平均距离之差
        /// </summary>
        /// <param name="minCount">每侧最少点数，不足时为NaN</param>
        /// <param name="threshold">小于该值的差视为无错台（0）</param>
        public static double CalculateSegmentDislocation(Matrix<double> coord, Vector<double> fit, double angle, int minCount, double width, double threshold)
        {
            var before = new List<double>();
            var after = new List<double>();
            for (var i = 0; i < coord.RowCount; i++)
            {
                double dx = coord[i, 0] - fit[0], dy = coord[i, 1] - fit[1];
                // The signed offset from the joint in degrees lies in [−180,180]. Negative values
                // are clockwise of the joint and go to before; the rest go to after.
                var delta = Math.IEEERemainder(Math.Atan2(dy, dx) * 180 / Math.PI - angle, 360);
                if (Math.Abs(delta) <= width)
                {
                    (delta < 0 ? before : after).Add(Math.Sqrt(dx * dx + dy * dy));
                }
            }
            if (before.Count < minCount || after.Count < minCount)
            {
                return double.NaN;
            }
            // Example: a before mean of 2.748 and an after mean of 2.752 give 0.004, which becomes
            // 0 when threshold is 0.005.
            var dislocation = Math.Abs(after.Average() - before.Average());
            return dislocation < threshold ? 0 : dislocation;
        }

        /// <summary>
        /// 环间错台（按度，0-359）中不小于minDislocation、至少minCount度连续的最长一段
        /// </summary>
        /// <param name="rateFactor">每度的弧度</param>
        /// <param name="radius">每度的弧长（m）</param>
        /// <returns>[0]起始角（弧度），[1]终止角（弧度），[2]弧长（m），[3]平均错台量（m）；无此段时全为0</returns>
        public static Vector<double> CalulateMaxDislocationVector(Vector<double> dislocation, int minAngle, int maxAngle, double rateFactor, double radius, double minDislocation, int minCount)
        {
            var result = Vector<double>.Build.Dense(4);
            var start = minAngle;
            // The loop runs one index past maxAngle so that a run reaching maxAngle is closed.
            // Indices wrap modulo 360, so the range may cross 0°. Each index below the limit ends
            // the current run at i−1, and the next run starts at i+1.
            for (var i = minAngle; i <= maxAngle + 1; i++)
            {
                if (i <= maxAngle && dislocation[(i % 360 + 360) % 360] >= minDislocation)
                {
                    continue;
                }
                var length = i - start;
                // The arc counts length−1 steps between the first and last degree, and only a
                // strictly longer arc replaces the result. Example: degrees 10–14 above the limit
                // with radius 0.048 give an arc of 0.192 m. A single-degree run has an arc of 0
                // and never replaces the initial zeros.
                if (length >= minCount && (length - 1) * radius > result[2])
                {
                    result[0] = start * rateFactor;
                    result[1] = (i - 1) * rateFactor;
                    result[2] = (length - 1) * radius;
                    result[3] = Enumerable.Range(start, length).Average(j => dislocation[(j % 360 + 360) % 360]);
                }
                start = i + 1;
            }
            return result;
        }

        /// <summary>
        /// 保留设计圆附近的点：以设计圆为初值稳健拟合圆后参与拟合的点；拟合失败时为null
        /// </summary>
        public static Matrix<double> CircleFilter(Matrix<double> coord2D, Vector<double> circle)
        {
            // Uses fixed settings: outlier rejection at 8 times the spread, 5 iterations, at least
            // 5 points, and a band of 1.5 around the given circle.
            CircleFit(coord2D, circle, out var filtered, true, 8, 5, 5, 1.5);
            return filtered;
        }

        /// <summary>
        /// 断面点的凸包（逆时针顶点，n×2）
        /// </summary>
        public static Matrix<double> ConvexHullFilter(Matrix<double> coord2D)
        {
            // Points sorted by X and then Y give the lower chain in the forward pass and the upper
            // chain in the reversed pass. A non-positive cross product pops the last vertex, so
            // collinear points are dropped.
            var points = coord2D.ToRowArrays().OrderBy(p => p[0]).ThenBy(p => p[1]).ToList();
            var hull = new List<double[]>();
            double Cross(double[] o, double[] a, double[] b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            foreach (var pass in new[] { points, Enumerable.Reverse(points).ToList() })
            {
                // lower marks where the current chain starts, so the upper pass never pops
                // vertices belonging to the lower chain.
                var lower = hull.Count;
                foreach (var p in pass)
                {
                    while (hull.Count >= lower + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // Dropping each pass's last point keeps the shared endpoints from appearing twice.
                hull.RemoveAt(hull.Count - 1);
            }
            return Matrix<double>.Build.DenseOfRowArrays(hull.Select(p => new[] { p[0], p[1] }));
        }

        private static double Weight(Matrix<double> coord, int row)
        {
            return coord.ColumnCount > 2 ? coord[row, 2] : 1;
        }

        /// <summary>
        /// The residual is the distance from the centre minus the radius, positive outside the
        /// circle.
        /// </summary>
        private static Vector<double> CircleResiduals(Matrix<double> coord, Vector<double> circle)
        {
            return Vector<double>.Build.Dense(coord.RowCount, i => Math.Sqrt(Math.Pow(coord[i, 0] - circle[0], 2) + Math.Pow(coord[i, 1] - circle[1], 2)) - circle[2] / 2);
        }

        /// <summary>
        /// 残差绝对值小于threshold、且不超过multiple倍离散度（1.4826×残差绝对值中位数）的点的行号
        /// </summary>
        private static List<int> Select(Vector<double> residuals, double threshold, double multiple)
        {
            // Example: band residuals of 0.01, 0.02 and 0.10 with multiple 3 give a median of
            // 0.02, a spread of 0.0297 and a limit of 0.089, so the 0.10 point is dropped.
            var band = Enumerable.Range(0, residuals.Count).Where(i => Math.Abs(residuals[i]) < threshold).ToList();
            if (double.IsInfinity(multiple) || band.Count == 0)
            {
                return band;
            }
            var spread = 1.4826 * MathNet.Numerics.Statistics.Statistics.Median(band.Select(i => Math.Abs(residuals[i])));
            return band.Where(i => Math.Abs(residuals[i]) <= multiple * spread).ToList();
        }

        /// <summary>
        /// 加权拟合圆：代数解（x²+y²+Dx+Ey+F=0）为初值，高斯-牛顿迭代几何距离；返回圆心X、Y和直径，失败时为null
        /// </summary>
        private static Vector<double> FitCircle(Matrix<double> coord, List<int> rows)
        {
            // Centring on the mean keeps the algebraic system well conditioned. Its solution gives
            // D, E and F, with centre (−D/2, −E/2) and radius √(cx²+cy²−F).
            var w = rows.Select(i => Math.Sqrt(Weight(coord, i))).ToArray();
            double mx = rows.Average(i => coord[i, 0]), my = rows.Average(i => coord[i, 1]);
            var x = rows.Select(i => coord[i, 0] - mx).ToArray();
            var y = rows.Select(i => coord[i, 1] - my).ToArray();
            var a = Matrix<double>.Build.Dense(rows.Count, 3, (r, c) => w[r] * (c == 0 ? x[r] : c == 1 ? y[r] : 1));
            var s = a.QR().Solve(Vector<double>.Build.Dense(rows.Count, r => -w[r] * (x[r] * x[r] + y[r] * y[r])));
            double cx = -s[0] / 2, cy = -s[1] / 2, radius = Math.Sqrt(cx * cx + cy * cy - s[2]);
            // Gauss–Newton on the weighted geometric residual d−r. It stops after 20 steps, or
            // once the step norm is 1e-10 or below, or is NaN.
            for (var iter = 0; iter < 20; iter++)
            {
                var d = Enumerable.Range(0, rows.Count).Select(r => Math.Sqrt(Math.Pow(x[r] - cx, 2) + Math.Pow(y[r] - cy, 2))).ToArray();
                var j = Matrix<double>.Build.Dense(rows.Count, 3, (r, c) => -w[r] * (c == 0 ? (x[r] - cx) / d[r] : c == 1 ? (y[r] - cy) / d[r] : 1));
                var step = j.QR().Solve(Vector<double>.Build.Dense(rows.Count, r => -w[r] * (d[r] - radius)));
                cx += step[0];
                cy += step[1];
                radius += step[2];
                if (!(step.L2Norm() > 1e-10))
                {
                    break;
                }
            }
            var fit = Vector<double>.Build.DenseOfArray(new[] { cx + mx, cy + my, 2 * radius });
            // The centre is shifted back by the mean. A NaN or infinite value, or a radius that is
            // not positive, gives null.
            return fit.All(v => !double.IsNaN(v) && !double.IsInfinity(v)) && radius > 0 ? fit : null;
        }
    }

    /// <summary>
    /// 点云处理
    /// </summary>
    public static class PointCloudProcess
    {
        /// <summary>
        /// 各点的二维单位法向量：该点与最近neighbours个邻点协方差最小特征值的特征向量
        /// </summary>
        public static Matrix<double> ComputeNormalVector(Matrix<double> points, int neighbours)
        {
            var normals = Matrix<double>.Build.Dense(points.RowCount, 2);
            for (var i = 0; i < points.RowCount; i++)
            {
                // Finds neighbours by brute force: every point is sorted by squared distance, and
                // the point itself comes first, so neighbours+1 points are taken. Only the first
                // two columns are used.
                var near = Enumerable.Range(0, points.RowCount)
                    .OrderBy(j => Math.Pow(points[j, 0] - points[i, 0], 2) + Math.Pow(points[j, 1] - points[i, 1], 2))
                    .Take(neighbours + 1).Select(j => points.Row(j).SubVector(0, 2)).ToList();
                var mean = near.Aggregate((a, b) => a + b) / near.Count;
                var covariance = near.Select(p => (p - mean).OuterProduct(p - mean)).Aggregate((a, b) => a + b);
                // The normal is column 0 of the eigenvectors of the neighbourhood's 2×2 scatter
                // matrix about its mean. An eigenvector's sign is not fixed, so normals may point
                // either way.
                normals.SetRow(i, covariance.Evd().EigenVectors.Column(0));
            }
            return normals;
        }

        /// <summary>
        /// 各点到其最远点的距离
        /// </summary>
        /// <param name="pointPairs">各行：该点X、Y，最远点X、Y</param>
        public static double[] FindFarthestPoint(double[][] points, out double[,] pointPairs)
        {
            // distances holds squared values during the search and is square-rooted afterwards. A
            // lone point pairs with itself at distance 0.
            var distances = new double[points.Length];
            pointPairs = new double[points.Length, 4];
            for (var i = 0; i < points.Length; i++)
            {
                var farthest = i;
                for (var j = 0; j < points.Length; j++)
                {
                    double dx = points[j][0] - points[i][0], dy = points[j][1] - points[i][1];
                    if (dx * dx + dy * dy > distances[i])
                    {
                        distances[i] = dx * dx + dy * dy;
                        farthest = j;
                    }
                }
                distances[i] = Math.Sqrt(distances[i]);
                pointPairs[i, 0] = points[i][0];
                pointPairs[i, 1] = points[i][1];
                pointPairs[i, 2] = points[farthest][0];
                pointPairs[i, 3] = points[farthest][1];
            }
            return distances;
        }
    }
}
