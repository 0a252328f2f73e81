using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using NPOI.HSSF.UserModel;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    /// <summary>
    /// Tests of the profile loader, the batch run and the circle, ellipse and segment fits, on
    /// synthetic points with fixed seeds.
    /// </summary>
    public class NumericsTests
    {
        /// <summary>Points of a circle (angle in degrees from +x, counter-clockwise) with uniform noise; radius per angle.</summary>
        private static List<double[]> Circle(double cx, double cy, Func<double, double> radius, int count, double noise, int seed)
        {
            // The seed fixes the noise, so the tight ranges asserted on the fits give the same
            // result on every run.
            var random = new Random(seed);
            return Enumerable.Range(0, count).Select(k =>
            {
                // The angle steps evenly in degrees. For example, count 180 gives one point every
                // 2°.
                var t = k * 360.0 / count;
                // The noise is uniform in [-noise, noise) on the radius only, so points move along
                // their ray and never sideways.
                var r = radius(t) + (random.NextDouble() * 2 - 1) * noise;
                return new[] { cx + r * Math.Cos(t * Math.PI / 180), cy + r * Math.Sin(t * Math.PI / 180) };
            }).ToList();
        }

        /// <summary>
        /// The first three entries are the centre and the diameter, followed by two zeros.
        /// </summary>
        private static Vector<double> Design(double cx, double cy, double diameter)
        {
            return Vector<double>.Build.DenseOfArray(new[] { cx, cy, diameter, 0, 0 });
        }

        [Fact]
        public void LoadTotalStationCircleProfileFitsTheCircleAndFindsTheInGaugePoints()
        {
            // A fresh folder per test keeps runs from sharing or deleting each other's files.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "K1+200.csv");
            // The station line's last value is its height. Here 0.6 puts the rails at y = -0.6,
            // which matches the asserted tracks.
            var lines = new List<string> { "STATION, 0, 0, 0.6", "No, Code, X, Y", "R, RAIL, 1.435, -0.6" };
            // A radius of 2.7 gives the 5.4 m diameter passed to the loader below.
            var points = Circle(0.1, 1.9, t => 2.7, 180, 0.002, 7);
            // One far outlier. Row 181 of the coordinates is this point, so the loader keeps it
            // rather than dropping it.
            points.Add(new[] { 8.0, 8.0 });
            // The invariant culture keeps '.' as the decimal separator on any machine. Point
            // numbers start at 1.
            lines.AddRange(points.Select((p, i) => string.Format(CultureInfo.InvariantCulture, "{0}, P, {1:0.0000}, {2:0.0000}", i + 1, p[0], p[1])));
            File.WriteAllLines(file, lines);
            var gauge = new PolyLine2D(new[] { new Point2D(-1.6, 0), new Point2D(1.6, 0), new Point2D(1.6, 3.5), new Point2D(-1.6, 3.5) });

            Profile.LoadTotalStationCircleProfile(file, out var coord, out var offsetGauge, out var inGauge, out var leftTrack, out var rightTrack,
                out var fitDiameter, out var ra, out var rb, out var scale, 0, 2, 5.4, gauge);

            Assert.Equal(181, coord.GetLength(0));
            Assert.Equal(new Point2D(0, -0.6), leftTrack);
            Assert.Equal(new Point2D(1.435, -0.6), rightTrack);
            Assert.InRange(fitDiameter, 5.395, 5.405);
            Assert.True(ra >= rb);
            Assert.InRange(ra, 5.39, 5.41);
            Assert.InRange(rb, 5.39, 5.41);
            Assert.InRange(scale, 0, 2);
            // the gauge stands on the rails' middle (0.7175, -0.62): only the lower right of the lining reaches into it
            Assert.Equal(5, offsetGauge.VertexCount);
            Assert.NotEmpty(inGauge);
            // The bounds follow from the geometry: x from the circle centre 0.1 to 0.7175 + 1.6 =
            // 2.3175, the gauge's right edge.
            Assert.All(inGauge, p => Assert.True(p.X > 0.1 && p.X < 2.3175 && p.Y > -0.62 && p.Y < 0.4, p.ToString()));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BatchProcessTotalStationCircleProfileWritesFilesWithoutRailsOrOfTooFewPoints()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var head = new[] { "STATION, 0, 0, 0.6", "No, Code, X, Y", "R, RAIL, 1.435, -0.6" };
            var full = Path.Combine(folder, "K1+200.csv"); // station 3 m above the rails: no rail line, no gauge
            // 36 points, one every 10°.
            File.WriteAllLines(full, new[] { "STATION, 0, 0, 3", head[1] }.Concat(Circle(0.1, 1.9, t => 2.7, 36, 0.002, 7).Select((p, i) => string.Format(CultureInfo.InvariantCulture, "{0}, P, {1:0.0000}, {2:0.0000}", i + 1, p[0], p[1]))));
            var few = Path.Combine(folder, "K1+210.csv");
            // Only two lining points. The run still writes this file, and it fills row 2 of the
            // table.
            File.WriteAllLines(few, head.Concat(new[] { "1, P, 2.8, 1.9", "2, P, -2.6, 1.9" }));
            var gauge = new PolyLine2D(new[] { new Point2D(-1.6, 0), new Point2D(1.6, 0), new Point2D(1.6, 3.5), new Point2D(-1.6, 3.5) });
            // The console is swapped in and restored in the finally, so a throw cannot leave other
            // tests writing into this writer.
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                // The throw comes after the outputs are written, so the asserts below still see
                // the files.
                Assert.Throws<Win32Exception>(() => Profile.BatchProcessTotalStationCircleProfile(new[] { full, few }, 0, 2, 5.4, gauge)); // opening the folder
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Equal("", console.ToString()); // no error message
            using (var stream = File.OpenRead(Path.Combine(folder, "全断面拟合计算成果表.xls")))
                Assert.Equal("K1+210", new HSSFWorkbook(stream).GetSheetAt(0).GetRow(2).GetCell(0).StringCellValue);
            Assert.True(File.Exists(Path.Combine(folder, "限界测量展点图.dxf")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CircleEllipseAndSegmentFitsRecoverTheShapes()
        {
            // circle with a flat track bed inside: rejection drops the bed, without it the bed pulls the fit
            var ring = Circle(0.3, 1.7, t => 2.75, 360, 0.002, 1);
            // The bed is 60 points at 0.04 m steps, from x = -1.2 to 1.16, all at y = -0.55.
            var bed = Enumerable.Range(0, 60).Select(k => new[] { -1.2 + k * 0.04, -0.55 }).ToList();
            var withBed = Matrix<double>.Build.DenseOfRowArrays(ring.Concat(bed));
            var fit = LeastSquareFit.CircleFit(withBed, Design(0.25, 1.65, 5.45), out var filtered, true, 4, 5, 5, 1.5);
            Assert.Equal(0.3, fit[0], 3);
            Assert.Equal(1.7, fit[1], 3);
            Assert.InRange(fit[2], 5.498, 5.502);
            // fit[3] is the share of points kept: 360 ring points out of 360 + 60 = 420.
            Assert.Equal(360.0 / 420, fit[3], 6);
            Assert.Equal(360, filtered.RowCount);
            Assert.Equal(3, filtered.ColumnCount);
            Assert.Equal(1, filtered[0, 2]);
            // The same points without rejection, so the bed is fitted too.
            var biased = LeastSquareFit.CircleFit(withBed, Design(0.25, 1.65, 5.45), out _, false, 4, 5, 5, 1.5);
            Assert.True(Math.Abs(biased[2] - 5.5) > 0.01);
            var clean = LeastSquareFit.CircleFit(Matrix<double>.Build.DenseOfRowArrays(ring), Design(0.25, 1.65, 5.45), out _, false, 8, 5, 5, 1.5);
            Assert.InRange(clean[2], 5.498, 5.502);
            // Without rejection every point counts, so the share is exactly 1.
            Assert.Equal(1, clean[3]);
            // Four points are too few. The fit returns null and the filtered output is null as
            // well.
            Assert.Null(LeastSquareFit.CircleFit(Matrix<double>.Build.DenseOfRowArrays(ring.Take(4)), Design(0.3, 1.7, 5.5), out var none, true, 4, 5, 5, 1.5));
            Assert.Null(none);

            // ellipse of axes 5.56 and 5.44, major axis at 30°
            var phi = 30 * Math.PI / 180;
            var random = new Random(3);
            var ellipse = Enumerable.Range(0, 360).Select(k =>
            {
                var t = k * Math.PI / 180;
                // The semi-axes 2.78 and 2.72 give diameters of 5.56 and 5.44. The same noise e is
                // added to both coordinates.
                double u = 2.78 * Math.Cos(t), v = 2.72 * Math.Sin(t), e = (random.NextDouble() * 2 - 1) * 0.001;
                return new[] { 0.2 + u * Math.Cos(phi) - v * Math.Sin(phi) + e, 1.5 + u * Math.Sin(phi) + v * Math.Cos(phi) + e };
            });
            // The result holds the two diameters at [2] and [3] and the major-axis angle in
            // degrees at [4].
            var axes = LeastSquareFit.EllipseFit(Matrix<double>.Build.DenseOfRowArrays(ellipse), Design(0.2, 1.5, 5.5), 1, 8, 0.1, 3);
            Assert.InRange(axes[2], 5.558, 5.562);
            Assert.InRange(axes[3], 5.438, 5.442);
            Assert.InRange(axes[4], 29, 31);

            // the segment from 90° to 162° stands 5 mm in: a step at its joint, none on a smooth circle or mid-segment
            var stepped = Matrix<double>.Build.DenseOfRowArrays(Circle(0, 1.6, t => t > 90 && t < 162 ? 2.745 : 2.75, 720, 0.001, 2));
            var smooth = Matrix<double>.Build.DenseOfRowArrays(Circle(0, 1.6, t => 2.75, 720, 0.001, 2));
            var steppedFit = LeastSquareFit.CircleFit(stepped, Design(0, 1.6, 5.5), out _, false, 8, 5, 5, 1.5);
            var smoothFit = LeastSquareFit.CircleFit(smooth, Design(0, 1.6, 5.5), out _, false, 8, 5, 5, 1.5);
            Assert.InRange(LeastSquareFit.CalculateSegmentDislocation(stepped, steppedFit, 90, 2, 6.0, 0.002), 0.004, 0.006);
            Assert.InRange(LeastSquareFit.CalculateSegmentDislocation(stepped, steppedFit, 162, 2, 6.0, 0.002), 0.004, 0.006);
            // 126° lies mid-segment, 36° from either joint, so no step is expected there.
            Assert.Equal(0, LeastSquareFit.CalculateSegmentDislocation(stepped, steppedFit, 126, 2, 6.0, 0.002));
            Assert.Equal(0, LeastSquareFit.CalculateSegmentDislocation(smooth, smoothFit, 90, 2, 6.0, 0.002));
        }
    }
}
