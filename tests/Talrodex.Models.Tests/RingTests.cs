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
    /// <summary>
    /// Ring, projection and track bed tests on simulated scans. Each test uses its own temporary
    /// project.
    /// </summary>
    public class RingTests
    {
        /// <summary>360 points a line (1° a point), 0.04 m a line, first ring joint at 0.1 m.</summary>
        private static ProjectDirectory Scan(TunnelModel tunnel, int rings, double noiseMm = 2, double startAngle = 0)
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // The run's 1° spacing is the ScanRadInterval of 1 in the statuses below.
            ProfileScanner.Scan(tunnel, new ScanRun { PointsPerLine = 360, StartAngle = startAngle, LinesPerSecond = 25, Rings = rings, NoiseMm = noiseMm }, project.ScanDirectory.FullName);
            return project;
        }

        private static int Grey(string file, int x, int y)
        {
            // The bitmap is disposed right away so the image file is not held open for later tests
            // or deletion.
            using (var bitmap = new Bitmap(file))
            {
                return bitmap.GetPixel(x, y).R;
            }
        }

        /// <summary>
        /// Sorts one column's red values and takes the element at Count/2, the upper middle for an
        /// even count.
        /// </summary>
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

        /// <summary>Three standard (A), two adjacent (B) and a key segment (K) at the crown; joints counted like the beams.</summary>
        private static readonly double[] Joints = { 33.75, 101.25, 168.75, 191.25, 258.75, 326.25 };

        /// <summary>The same layout as the ring's segments: start angles from the X axis anticlockwise.</summary>
        private static Segment[] Segments()
        {
            var names = new[] { "A1", "B1", "K", "B2", "A2", "A3" };
            return names.Select((name, i) => new Segment
            {
                Name = name, Index = i, StartAngle = Joints[i] - 90, WedgeAngle = (Joints[(i + 1) % 6] - Joints[i] + 360) % 360
            }).ToArray();
        }

        /// <summary>
        /// Rings of 1.2 m, diameter 5.5 m: the key segment of the first ring stands in by 5 mm, the third ring is shifted 20 mm to the right.
        /// Range noise 0.5 mm: at 1° a point a joint's ±6° window holds only a few points a side.
        /// The project has a clearance outline.
        /// </summary>
        private static ProjectDirectory ScanMetroRings()
        {
            var tunnel = new TunnelModel { JointAngles = Joints, JointStep = (0, 2, 0.005), RingShift = (2, 0.02, 0) };
            var project = Scan(tunnel, 3, 0.5);
            project.GuagePolyline = new PolyLine2D(new[] { new Point2D(-1.6, 0), new Point2D(-1.6, 3.5), new Point2D(1.6, 3.5), new Point2D(1.6, 0) });
            return project;
        }

        private static ScannerWorkStatus MetroStatus()
        {
            // ScanRadInterval 1 matches the 1° point spacing of the scans.
            return new ScannerWorkStatus { ScanRadInterval = 1, SaveTrackBaltImage = true, SaveTunnelImage = true, RightTrackEndIndex = 70 };
        }

        private static void ProcessMetro(ProjectDirectory project, string parallel, ScannerWorkStatus status = null)
        {
            // Console input answers the parallel prompt: "y" for parallel, "n" for one core.
            Console.SetIn(new StringReader(parallel));
            MetroCircleRing.BatchProcessMetroCircleScanFile(project, status ?? MetroStatus(), Segments(), new Point2D(0, -0.4), 1.435, true, true, false,
                1.5, 0.008, 360, 360, 0.01, 0);
        }

        [Fact]
        public void MetroRingsFromScansFindTheStepAndTheDislocationTheSameEitherWay()
        {
            var project = ScanMetroRings();
            // Silences the batch output.
            Console.SetOut(new StringWriter());

            ProcessMetro(project, "y\n");

            var rls = project.SliceDirectory.GetFiles("*.rls").OrderBy(f => f.Name).ToArray();
            // Names start at 0.100 and step by the 1.2 m ring length, with the ring number after
            // the underscore.
            Assert.Equal(new[] { "K0+000.100_0001.rls", "K0+001.300_0002.rls", "K0+002.500_0003.rls" }, rls.Select(f => f.Name));
            var rings = rls.Select(f => MetroCircleRing.DeserializeFromRls(f.FullName)).ToArray();
            Assert.All(rings, r => Assert.InRange(r.FitDiameter, 5.496, 5.504));
            //the key segment's joints are seen by the first and last sample slices of the first ring only
            Assert.InRange(rings[0].SliceFitPara[0][2, 4], 0.002, 0.005);
            Assert.InRange(rings[0].SliceFitPara[4][2, 4], 0.002, 0.005);
            // The second ring has no joint step, so its first sample slice reads 0.
            Assert.Equal(0, rings[1].SliceFitPara[0][2, 4]);
            //the shifted ring against the one before it, not the first two
            Assert.True(double.IsNaN(rings[1].RingDislocation[3]));
            // The shift is 20 mm, and the reading is expected at or below it.
            Assert.InRange(rings[2].RingDislocation[3], 8, 20);
            Assert.True(rings[2].RingDislocation[2] >= 1.5);
            Assert.True(File.Exists(project.RingSliceDxf.FullName) && File.Exists(project.RingDislocationDxf.FullName));
            Assert.Equal(3, project.GetOrderdSingleOrthoImageFiles().Length);
            Assert.Equal(3, project.GetOrderdSingleTrackOrthoImageFiles().Length);
            var ortho = project.GetOrderdSingleOrthoImageFiles()[0].FullName;
            Assert.Equal(120, SizeOf(ortho).Width); //1.2 m at 1 cm
            // 5.5π / 0.01 ≈ 1727 rows for the full circle. The lower bound leaves out one of the
            // 360 beams.
            Assert.InRange(SizeOf(ortho).Height, (int)(5.5 * Math.PI * 359 / 360 / 0.01), (int)(5.5 * Math.PI / 0.01)); //the circle but the last beam's gap
            //the tag file now holds the segments, the key segment starting at the point seen at 173° from straight down
            var tags = Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNAscending);
            // Three rings are bounded by four tags.
            Assert.Equal(4, tags.Count);
            Assert.InRange(tags[0].SegmentInfos[2].RowIndex, 172, 174);
            Assert.Equal("K", tags[0].SegmentInfos[2].Name);

            //the same scans solved on one core
            var again = ScanMetroRings();
            ProcessMetro(again, "n\n");
            // The rls text must match byte for byte, so running in parallel must not change any
            // result.
            Assert.Equal(rls.Select(f => File.ReadAllText(f.FullName)), again.SliceDirectory.GetFiles("*.rls").OrderBy(f => f.Name).Select(f => File.ReadAllText(f.FullName)));
        }

        [Fact]
        public void MetroRingsWithoutTheTrackBedAndTheLowerRightWallStillFindTheDislocation()
        {
            var project = ScanMetroRings();
            var status = MetroStatus();
            status.IsFilterTrackBalt = true;
            status.RightTrackBaltIndex = 125; //the wall from just above the right end of the horizontal diameter
            status.LeftTrackBaltIndex = 288; //to the left end of the track bed
            var factory = new ScannerReaderFactory(project.ScanDirectory, status);
            // The batch sets this, and the ring built directly here would not have it.
            factory.TagList[0].ScanPointNumber = 360; //as the batch sets it
            var ring = new MetroCircleRing(factory, factory.TagList[0], factory.TagList[1], project, new Point2D(0, -0.4), 1.435, Segments());
            // Both indices are inclusive: 288 - 125 + 1 = 164 rows.
            Assert.Equal(288 - 125 + 1, ring.Slices[0].Coord2D.RowCount);
            Assert.NotEqual(0, ring.Slices[0].Intensity.Last()); //the beam at the left index, not an empty point
            Console.SetOut(new StringWriter());

            ProcessMetro(project, "n\n", status);

            var rings = project.SliceDirectory.GetFiles("*.rls").OrderBy(f => f.Name).Select(f => MetroCircleRing.DeserializeFromRls(f.FullName)).ToArray();
            Assert.InRange(rings[2].RingDislocation[3], 8, 20);
            Assert.True(rings[2].RingDislocation[2] >= 1.5);
        }

        [Fact]
        public void MetroRingsWithoutScanFilesSayWhatIsMissing()
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var output = new StringWriter();
            Console.SetOut(output);

            // The throw comes at the end of the batch, after the message has been written.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => ProcessMetro(project, "y\n"));

            Assert.Contains("未导入扫描文件或无法识别读取", output.ToString());
            // Without scans no slice file is written.
            Assert.Empty(project.SliceDirectory.GetFiles());
        }

        [Fact]
        public void RingBuiltFromTwoTagsProcessesUpdatesItsEllipseAngleAndClones()
        {
            var project = ScanMetroRings();
            var status = MetroStatus();
            status.SaveTrackBaltImage = false;
            var factory = new ScannerReaderFactory(project.ScanDirectory, status);
            // Tags 1 and 2 bound the second ring.
            var ring = new MetroCircleRing(factory, factory.TagList[1], factory.TagList[2], project, new Point2D(0, -0.4), 1.435, Segments());

            ring.Process(false, 0, 0.01);

            Assert.InRange(ring.FitDiameter, 5.506, 5.514); //with the distance correction
            // Process writes one dxf to the CAD folder and no rls file.
            Assert.Single(project.CadDirectory.GetFiles("*.dxf"));
            Assert.Empty(project.SliceDirectory.GetFiles());
            ring.FitEllipseAngle = 12.3;
            ring.UpdateFitEllipseAngle();
            // A non-zero angle is kept as set. Only 0 leads to a recompute.
            Assert.Equal(12.3, ring.FitEllipseAngle);
            ring.FitEllipseAngle = 0;
            ring.UpdateFitEllipseAngle();
            Assert.InRange(ring.FitEllipseAngle, 0.0001, 360); //recomputed from the end of the largest diameter
            var clone = ring.Clone();
            Assert.NotSame(ring, clone);
            Assert.Equal(ring.FitDiameter, clone.FitDiameter);
            // The clone shares the tag object and does not copy it.
            Assert.Same(ring.TagRecord, clone.TagRecord);
        }

        [Fact]
        public void RingWhoseMiddleSliceFitsBadlyTakesTheWidestWellFittedSliceAndItsSegmentSteps()
        {
            var project = Scan(new TunnelModel { JointAngles = Joints, JointStep = (0, 2, 0.005) }, 1, 0);
            var status = MetroStatus();
            status.SaveTrackBaltImage = false;
            var factory = new ScannerReaderFactory(project.ScanDirectory, status);
            var ring = new MetroCircleRing(factory, factory.TagList[0], factory.TagList[1], project, new Point2D(0, -0.4), 1.435, Segments());
            // Zero coordinates stand for beams that return nothing.
            void NoReturns(Slice slice, Func<double, double, bool> where)
            {
                for (var i = 0; i < slice.Coord2D.RowCount; i++)
                {
                    if (where(slice.Coord2D[i, 0], slice.Coord2D[i, 1]))
                    {
                        slice.Coord2D[i, 0] = slice.Coord2D[i, 1] = 0;
                    }
                }
            }
            //the first sample slice (1/10) reads 4.7 mm wider and has no returns low on the right wall (fewer points fitted);
            //the middle one has none at its horizontal diameter
            var first = ring.Slices[(int)(ring.Slices.Count * 0.1)];
            // Scaling every coordinate by 1 + 0.0047/5.5 widens the 5.5 m circle to 5.5047 m.
            first.Coord2D = first.Coord2D * (1 + 0.0047 / 5.5);
            NoReturns(first, (x, y) => x > 0 && y > -0.3 && y < 0.5);
            NoReturns(ring.Slices[(int)(ring.Slices.Count * 0.5)], (x, y) => Math.Abs(y - 1.6) < 0.2);

            ring.Process(false, 0, 0, null, true);

            Assert.InRange(ring.FitDiameter, 5.504, 5.5055); //that slice alone: 4.7 mm off the mean of the others
            Assert.InRange(ring.Dislocation[2], 0.002, 0.006); //the key segment's step seen by that slice
        }

        [Fact]
        public void HorseshoeProjectionUnrollsTheWallBetweenTheRowsOneImageARing()
        {
            // 13 points at 15° steps from 0° to 180°, radius 2.5, centre height 1.5.
            var arch = Enumerable.Range(0, 13).Select(i => new[] { 2.5 * Math.Cos(i * Math.PI / 12), 1.5 + 2.5 * Math.Sin(i * Math.PI / 12) });
            var outline = new[] { new[] { -2.5, -1.0 }, new[] { 2.5, -1.0 } }.Concat(arch).ToArray();
            var project = Scan(new TunnelModel { Outline = outline }, 2);
            var status = new ScannerWorkStatus
            {
                MileageOrder = MileageOrder.Increase, ScanRadInterval = 1, RightTrackBaltIndex = 80, LeftTrackBaltIndex = 280,
                SaveTrackBaltImage = true, RightTrackEndIndex = 70
            };
            // Length: two walls of 1.5 + 0.55 = 2.05 m each, plus 12 chords of 5·sin 7.5° ≈ 0.6526
            // m, about 11.93 m in all. That gives (int)(11.93/0.01) + 1 = 1194 image rows.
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
            Assert.Equal(new[] { "K0+000.100_0001.png", "K0+001.300_0002.png" }, project.TrackDirectory.GetFiles().Select(f => f.Name).OrderBy(n => n)); //each named by the tag it starts on
        }

        [Fact]
        public void HighSpeedRailTrackBedImagesFollowTheirOutlinesOneATag()
        {
            var project = Scan(new TunnelModel(), 2);
            var status = new ScannerWorkStatus { ScanRadInterval = 1, LeftTrackBaltIndex = 95, RightTrackBaltIndex = 265 };
            var image = Path.Combine(project.ScanDirectory.FullName, "1.bmp");
            var heights = new List<int>();
            // Each job overwrites 1.bmp and 2.bmp, so every check runs right after its own job.
            foreach (var job in new Action<DirectoryInfo, ScannerWorkStatus, double>[]
                { HighSpeedRail.BatchCreateMiddleTrackbaltImage, HighSpeedRail.BatchCreateLeftTrackbaltImage, HighSpeedRail.BatchCreateRightTrackbaltImage })
            {
                job(project.ScanDirectory, status, 0.005);
                // Two rings give one image per pair of tags, so 2.bmp exists and 3.bmp does not.
                Assert.True(File.Exists(Path.Combine(project.ScanDirectory.FullName, "2.bmp")));
                Assert.False(File.Exists(Path.Combine(project.ScanDirectory.FullName, "3.bmp")));
                // 1.2 m at 5 mm is 240 pixels.
                Assert.Equal(240, SizeOf(image).Width);
                Assert.InRange(MedianGrey(image, 120), 140, 160); //the lining above the scanner
                heights.Add(SizeOf(image).Height);
            }
            //outlines of 1.995 m (middle), 1.363 m (left), 1.521 m (right) at 5 mm
            Assert.InRange(heights[0], 399, 400);
            Assert.InRange(heights[1], 272, 273);
            Assert.InRange(heights[2], 304, 305);

            //a box tunnel, and the same open above 3 m: the reader leaves out the beams that return nothing
            var walls = new[] { new[] { -3.0, 3 }, new[] { -3.0, -0.55 }, new[] { 3.0, -0.55 }, new[] { 3.0, 3 } };
            // The second outline appends the floor corners in reverse, so it ends on the floor and
            // not at the right top corner.
            var images = new[] { walls, walls.Concat(walls.Skip(1).Take(2).Reverse()).ToArray() }.Select(outline =>
            {
                var box = Scan(new TunnelModel { Outline = outline }, 1, 0.5);
                HighSpeedRail.BatchCreateMiddleTrackbaltImage(box.ScanDirectory, status, 0.005);
                using (var bitmap = new Bitmap(Path.Combine(box.ScanDirectory.FullName, "1.bmp")))
                {
                    // Each value is the mean red level of one image row.
                    return Enumerable.Range(0, bitmap.Height).Select(y => Enumerable.Range(0, bitmap.Width).Average(x => bitmap.GetPixel(x, y).R)).ToArray();
                }
            }).ToArray();
            //the rows where the open line has returns show what the closed one does there, but three either side of the edge
            Assert.InRange(images[1].Count(grey => grey == 0), 150, 160);
            // Counts rows where the open image has data yet differs from the closed one by 12 grey
            // levels or more.
            Assert.InRange(images[0].Zip(images[1], (closed, open) => open != 0 && Math.Abs(open - closed) >= 12).Count(wrong => wrong), 0, 6);
        }

        [Fact]
        public void TrackBaltImageOnlyWhenAskedWithTheRailsAtTheGauge()
        {
            // Start angle 90°, while the image below is still laid out from straight down.
            var project = Scan(new TunnelModel(), 1, 2, 90); //the reader gives each line from straight down, whatever its start angle
            var factory = new ScannerReaderFactory(project.ScanDirectory, new ScannerWorkStatus());
            var slices = factory.GetUniformSlices(factory.TagList[0], factory.TagList[1], true, null, null, false, false);
            var status = new ScannerWorkStatus { RightTrackEndIndex = 70 };
            var file = Path.Combine(project.TrackDirectory.FullName, "K0+000.100_0001.png");

            TrackBalt.SaveTrackBaltImage(slices, factory.TagList[0], status, project.TrackDirectory, new Point2D(0, -0.4), 1.435);
            // The flag is off, so nothing is written.
            Assert.False(File.Exists(file));

            status.SaveTrackBaltImage = true;
            TrackBalt.SaveTrackBaltImage(slices, factory.TagList[0], status, project.TrackDirectory, new Point2D(0, -0.4), 1.435);

            //each half from the nadir to 0.4·tan70° = 1.099 m at 1 mm, 1.2 m of mileage at 1 mm
            Assert.Equal(new Size(1200, 2 * 1099), SizeOf(file));
            Assert.InRange(Grey(file, 600, 1099 + 750), 200, 240); //the right rail's head, 0.72-0.79 m out
            // The left half mirrors the right about row 1099, hence the extra -1.
            Assert.InRange(Grey(file, 600, 1099 - 1 - 750), 200, 240); //the left rail's head
            Assert.InRange(Grey(file, 600, 1099 + 300), 75, 105); //the bed

            //an end index past the line's points: the failure is told
            var output = new StringWriter();
            Console.SetOut(output);
            status.RightTrackEndIndex = 400;
            TrackBalt.SaveTrackBaltImage(slices, factory.TagList[1], status, project.TrackDirectory, new Point2D(0, -0.4), 1.435);
            // The bad index is reported on the console and nothing is thrown.
            Assert.Contains("制作轨道影像失败", output.ToString());
        }
    }
}
