using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using ScannerStandIn;
using Talrodex.Core;
using Talrodex.ScannerService;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class RingTests
    {
        /// <summary>360 points a line (1° a point), 0.04 m a line, first ring joint at 0.1 m.</summary>
        private static ProjectDirectory Scan(TunnelModel tunnel, int rings, double noiseMm = 2)
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            ProfileScanner.Scan(tunnel, new ScanRun { PointsPerLine = 360, LinesPerSecond = 25, Rings = rings, NoiseMm = noiseMm }, project.ScanDirectory.FullName);
            return project;
        }

        private static int Grey(string file, int x, int y)
        {
            using (var bitmap = new Bitmap(file))
            {
                return bitmap.GetPixel(x, y).R;
            }
        }

        private static double MedianGrey(string file, int x)
        {
            using (var bitmap = new Bitmap(file))
            {
                var column = Enumerable.Range(0, bitmap.Height).Select(y => (double)bitmap.GetPixel(x, y).R).OrderBy(v => v).ToList();
                return column[column.Count / 2];
            }
        }

        private static Size SizeOf(string file)
        {
            using (var bitmap = new Bitmap(file))
            {
                return bitmap.Size;
            }
        }

        [Fact]
        public void HorseshoeProjectionUnrollsTheWallBetweenTheRowsOneImageARing()
        {
            var arch = Enumerable.Range(0, 13).Select(i => new[] { 2.5 * Math.Cos(i * Math.PI / 12), 1.5 + 2.5 * Math.Sin(i * Math.PI / 12) });
            var outline = new[] { new[] { -2.5, -1.0 }, new[] { 2.5, -1.0 } }.Concat(arch).ToArray();
            //without range noise the reader's denoising drops the same points of every line: the track image needs equal lines
            var project = Scan(new TunnelModel { Outline = outline }, 2, 0);
            var status = new ScannerWorkStatus
            {
                MileageOrder = MileageOrder.Increase, ScanRadInterval = 1, RightTrackBaltIndex = 80, LeftTrackBaltIndex = 280,
                SaveTrackBaltImage = true, RightTrackEndIndex = 70
            };
            var wall = new[] { new Point2D(2.5, -0.55) }.Concat(arch.Select(p => new Point2D(p[0], p[1]))).Concat(new[] { new Point2D(-2.5, -0.55) }).ToList();
            var polyline = new PolyLine2D(wall);
            var projection = new UniversalProjection(polyline, 201, 1, new Point2D(0, 0), 0.01);

            HorseshoeTunnel.BatchProcessUniversalProjection(project, status, projection, new Point2D(0, -0.4), 1.435, 0.1, 2.5, 1.2);

            var images = project.ImageDirectory.GetFiles().Select(f => f.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "K0+000.100.png", "K0+001.300.png" }, images);
            var image = Path.Combine(project.ImageDirectory.FullName, images[1]);
            Assert.Equal(new Size(120, (int)(polyline.Length / 0.01) + 1), SizeOf(image));
            Assert.Equal(0, Grey(image, 60, 0)); //the wall foot, seen by a row before the first one
            Assert.InRange(Grey(image, 60, SizeOf(image).Height / 2), 135, 165); //the crown of the lining
            Assert.Equal(2, project.TrackDirectory.GetFiles("K0+00?.?00_000?.png").Length);
        }

        [Fact]
        public void HighSpeedRailTrackBedImagesFollowTheirOutlinesOneATag()
        {
            var project = Scan(new TunnelModel(), 2);
            var status = new ScannerWorkStatus { ScanRadInterval = 1, LeftTrackBaltIndex = 95, RightTrackBaltIndex = 265 };
            var image = Path.Combine(project.ScanDirectory.FullName, "1.bmp");
            var heights = new List<int>();
            foreach (var job in new Action<DirectoryInfo, ScannerWorkStatus, double>[]
                { HighSpeedRail.BatchCreateMiddleTrackbaltImage, HighSpeedRail.BatchCreateLeftTrackbaltImage, HighSpeedRail.BatchCreateRightTrackbaltImage })
            {
                job(project.ScanDirectory, status, 0.005);
                Assert.True(File.Exists(Path.Combine(project.ScanDirectory.FullName, "2.bmp")));
                Assert.False(File.Exists(Path.Combine(project.ScanDirectory.FullName, "3.bmp")));
                Assert.Equal(240, SizeOf(image).Width);
                Assert.InRange(MedianGrey(image, 120), 140, 160); //the lining above the scanner
                heights.Add(SizeOf(image).Height);
            }
            //outlines of 1.995 m (middle), 1.363 m (left), 1.521 m (right) at 5 mm
            Assert.InRange(heights[0], 399, 400);
            Assert.InRange(heights[1], 272, 273);
            Assert.InRange(heights[2], 304, 305);
        }

        [Fact]
        public void TrackBaltImageOnlyWhenAskedWithTheRailsAtTheGauge()
        {
            var project = Scan(new TunnelModel(), 1);
            var factory = new ScannerReaderFactory(project.ScanDirectory, new ScannerWorkStatus());
            var slices = factory.GetUniformSlices(factory.TagList[0], factory.TagList[1], true, null, null, false, false);
            var status = new ScannerWorkStatus { RightTrackEndIndex = 70 };
            var file = Path.Combine(project.TrackDirectory.FullName, "K0+000.100_0001.png");

            TrackBalt.SaveTrackBaltImage(slices, factory.TagList[0], status, project.TrackDirectory, new Point2D(0, -0.4), 1.435);
            Assert.False(File.Exists(file));

            status.SaveTrackBaltImage = true;
            TrackBalt.SaveTrackBaltImage(slices, factory.TagList[0], status, project.TrackDirectory, new Point2D(0, -0.4), 1.435);

            //each half from the nadir to 0.4·tan70° = 1.099 m at 1 mm, 1.2 m of mileage at 1 mm
            Assert.Equal(new Size(1200, 2 * 1099), SizeOf(file));
            Assert.InRange(Grey(file, 600, 1099 + 750), 200, 240); //the right rail's head, 0.72-0.79 m out
            Assert.InRange(Grey(file, 600, 1099 - 1 - 750), 200, 240); //the left rail's head
            Assert.InRange(Grey(file, 600, 1099 + 300), 75, 105); //the bed
        }
    }
}
