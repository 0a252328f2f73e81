/*
 * Tests the Track and Highway jobs on a scan made by ProfileScanner.Scan along a straight, rising
 * route, with the trajectory file it writes loaded through Pos. Each test scans into its own
 * temporary project and runs a job whose CoordTransform repeats the scan's lever arm. It then
 * compares the results with World, the test's own computation of north, east and height for
 * section points. Job messages are read by redirecting Console.Out. The assembly-wide disabled
 * parallelism keeps these redirections, and the static current scanner reader, from clashing
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using ScannerStandIn;
using Talrodex.Core;
using Talrodex.ScannerService;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class GeoTests
    {
        // the stand-in's route: straight, heading 30°, 5 ‰ up, scanner 0.1 m right, 0.3 m behind and 0.5 m above the trajectory's reference point
        private const double Heading = 30, Gradient = 5;
        /// <summary>
        /// Taken from a fresh ScanRun so the tests share its default start time. Scanned passes
        /// this start to the scan unless a test gives another.
        /// </summary>
        private static readonly DateTime Start = new ScanRun().StartTimeUtc;
        /// <summary>
        /// Section coordinates of the rails: 0.7175 m on either side of the axis and 0.4 m below
        /// it. Their midpoint, (0, −0.4), is what the tests hand World for the track centre.
        /// </summary>
        private static readonly Point2D LeftRail = new Point2D(-0.7175, -0.4), RightRail = new Point2D(0.7175, -0.4);

        /// <summary>
        /// Pos reads the trajectory.txt that Scan writes into the sensor folder, so the scan must
        /// run first. The transform repeats the lever arm (0.1, −0.3, 0.5) with zero rotations, so
        /// the jobs' georeferencing should reproduce World's positions.
        /// </summary>
        private static (ProjectDirectory Project, Pos Pos, CoordTransform Transform) Scanned(DateTime? startUtc = null)
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var run = new ScanRun { PointsPerLine = 90, Rings = 4, Heading = Heading, Gradient = Gradient, LeverArm = (0.1, -0.3, 0.5), StartTimeUtc = startUtc ?? Start };
            ProfileScanner.Scan(new TunnelModel(), run, project.ScanDirectory.FullName);
            var pos = new Pos(Path.Combine(project.SensorDirectory.FullName, "trajectory.txt"));
            return (project, pos, new CoordTransform(0.1, -0.3, 0.5, 0, 0, 0));
        }

        /// <summary>
        /// The defaults are the scanner and synchronised mode the jobs accept; the refusal test
        /// overrides one of them.
        /// </summary>
        private static ScannerWorkStatus Status(Scanner scanner = Scanner.ZFImager5016, ScanMode mode = ScanMode.ContinuousScanWithImuIns)
        {
            return new ScannerWorkStatus { ScannerType = scanner, ScanMode = mode, MileageOrder = MileageOrder.Increase, ScanOrder = ScanOrder.FwdRwdNAscending };
        }

        /// <summary>World (N, E, H) of a section point of the scanner s metres along the route (the test's own reckoning).</summary>
        private static double[] World(double s, double x, double y)
        {
            // The section plane is pitched by the gradient's angle p = atan(0.005), so a point y
            // above the axis moves −y·sin p along the route and y·cos p up. For s = 1, x = 0, y =
            // −0.4 this gives forward = 0.002, N ≈ 3400000 + 1.002·cos 30° ≈ 3400000.868, E ≈
            // 500000.501 and H ≈ 20 + 0.005 − 0.4 = 19.605. Positive x lies to the right of the
            // heading.
            var h = Heading * Math.PI / 180;
            var p = Math.Atan(Gradient / 1000);
            var forward = -y * Math.Sin(p);
            var up = y * Math.Cos(p);
            return new[] { 3400000 + s * Math.Cos(h) - x * Math.Sin(h) + forward * Math.Cos(h), 500000 + s * Math.Sin(h) + x * Math.Cos(h) + forward * Math.Sin(h), 20 + s * Gradient / 1000 + up };
        }

        private static StringWriter CaptureConsole()
        {
            // The returned writer holds everything printed after this call, until another call
            // replaces the console stream.
            var output = new StringWriter();
            Console.SetOut(output);
            return output;
        }

        [Fact]
        public void BatchExportTrackCoordinateWritesTheRailsEveryTenLinesAdjustedToTheControlPoint()
        {
            var (project, pos, transform) = Scanned();
            double n = 0, e = 0, h = 0, lon = 0, lat = 0;
            // The trajectory position 1.5 s after the start becomes control point CP1, with 1 cm
            // added to its height. The expected values below add the same 0.01 m to every height,
            // so the export must shift its heights onto the control point.
            pos.InterpolateAtUtcTime(Start.AddSeconds(1.5), ref n, ref e, ref h, ref lon, ref lat);
            File.WriteAllText(Path.Combine(project.ScanDirectory.FullName, "control.txt"), $"CP1,{n:F4},{e:F4},{h + 0.01:F4}");
            var xls = new FileInfo(Path.Combine(project.TrackDirectory.FullName, "轨道三维坐标.xls"));
            // A step of 1 writes every line of the window, giving a longer workbook; the sparser
            // export that follows must leave a file smaller than this one.
            Track.BatchExportTrackCoordinate(project, Status(), pos, transform, LeftRail, RightRail, Start.AddSeconds(1), Start.AddSeconds(2), 1, true); // an earlier export, every line
            var earlier = new FileInfo(xls.FullName).Length;
            var output = CaptureConsole();

            Track.BatchExportTrackCoordinate(project, Status(), pos, transform, LeftRail, RightRail, Start.AddSeconds(1), Start.AddSeconds(2), 10, true);

            Assert.Contains("生成轨道坐标文件成功", output.ToString());
            Assert.True(File.Exists(Path.Combine(project.TrackDirectory.FullName, "轨道坐标展点图.dxf")));
            HSSFWorkbook book;
            using (var stream = File.OpenRead(Path.Combine(project.TrackDirectory.FullName, "轨道三维坐标.xls")))
            {
                book = new HSSFWorkbook(stream);
            }
            var sheet = book.GetSheetAt(0);
            Assert.Equal(8, sheet.LastRowNum); // lines 50, 60, … 100 in rows 3 to 8
            Assert.True(new FileInfo(xls.FullName).Length < earlier); // nothing left of the earlier, longer file
            var row = sheet.GetRow(3);
            var left = World(1.0, LeftRail.X, LeftRail.Y);
            var center = World(1.0, 0, -0.4);
            var right = World(1.0, RightRail.X, RightRail.Y);
            var expected = new[] { left[0], left[1], left[2] + 0.01, center[0], center[1], center[2] + 0.01, right[0], right[1], right[2] + 0.01 };
            for (var i = 0; i < 9; i++)
            {
                Assert.Equal(expected[i], row.GetCell(i + 1).NumericCellValue, 0.002);
            }
            Assert.Equal(0, row.GetCell(10).NumericCellValue);
            Assert.Equal(5, row.GetCell(11).NumericCellValue);
        }

        [Fact]
        public void InverseMileageInterpolatesAlongThePiles()
        {
            // Five piles along X from 100 to 140 at Y 200, with their Z holding the mileage 1000
            // to 1040.
            var piles = new PolyLine3D(Enumerable.Range(0, 5).Select(i => new Point3D(100 + i * 10, 200, 1000 + i * 10)));

            // (125, 201) lies 1 m off the line, with its foot at X 125, halfway between the piles
            // at 120 and 130, so the mileage is 1020 + 5 = 1025.
            Assert.Equal(1025, Track.InverseMileage(piles, new Point2D(125, 201)), 6);
            // A default polyline, and the origin lying far off the piles, both give NaN rather
            // than a mileage.
            Assert.True(double.IsNaN(Track.InverseMileage(default(PolyLine3D), new Point2D(125, 201))));
            Assert.True(double.IsNaN(Track.InverseMileage(piles, new Point2D())));
        }

        [Fact]
        public void BatchCreateRouteDrawsTheRouteAndThePilesAtTheTags()
        {
            var (project, pos, transform) = Scanned();

            // The route drawing is written first. InitialPileTag then returns the piles with each
            // pile's mileage in Z.
            Track.BatchCreateRoute(project, Status(), pos, transform, 0);
            var piles = Track.InitialPileTag(project, Status(), pos, transform);

            Assert.True(File.Exists(Path.Combine(project.TrackDirectory.FullName, "轨迹+桩号展点图.dxf")));
            Assert.Equal(new[] { 0.1, 1.3, 2.5, 3.7, 4.9 }, piles.Vertices.Select(p => Math.Round(p.Z, 6)));
            var h = Heading * Math.PI / 180;
            // Each pile's offset from the route origin (3400000, 500000) is projected onto the
            // heading (cos 30°, sin 30°) in N, E. For the pile at 1.3 this needs an offset of
            // about 1.126 m north and 0.65 m east.
            foreach (var pile in piles.Vertices)
            {
                // along the route from the start, the pile lies at its mileage (the route runs beside the scanner by the lever arm)
                Assert.Equal(pile.Z, (pile.X - 3400000) * Math.Cos(h) + (pile.Y - 500000) * Math.Sin(h), 2);
            }
        }

        [Fact]
        public void BatchCreateTrackFromPosWritesTheCentreOfEachTag()
        {
            var (project, pos, transform) = Scanned();
            var output = CaptureConsole();

            Track.BatchCreateTrackFromPos(project, Status(), pos, transform, LeftRail, RightRail, true);

            Assert.Contains("生成标记点中线坐标文件成功", output.ToString());
            Assert.True(File.Exists(Path.Combine(project.TrackDirectory.FullName, "标记点轨道中线坐标展点图.dxf")));
            // Five tags at mileages 0.1 to 4.9, one line each, every line holding mileage, N, E
            // and H separated by commas.
            var lines = File.ReadAllLines(Path.Combine(project.TrackDirectory.FullName, "标记点中心里程坐标.trk"));
            Assert.Equal(5, lines.Length);
            var first = lines[0].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // The first tag is at 0.1 m, and its centre is the rails' midpoint (0, −0.4) in
            // section coordinates.
            var center = World(0.1, 0, -0.4);
            Assert.Equal(0.1, first[0]);
            for (var i = 0; i < 3; i++)
            {
                Assert.Equal(center[i], first[i + 1], 0.002);
            }
        }

        [Fact]
        public void BatchExtrackTrackShpWritesTheTrackWithAndWithoutATrajectoryAndTheAnnotations()
        {
            var (project, pos, transform) = Scanned();
            // A triangular gauge outline in section coordinates. With it set, the job also writes
            // a gauge shapefile for each mileage, named with three decimals as in guage1.300.shp.
            project.GuagePolyline = new PolyLine2D(new[] { new Point2D(-2, -0.4), new Point2D(0, 4), new Point2D(2, -0.4) });
            var shp = Path.Combine(project.PotreeFile.FullName, "shp", "track.shp");

            // Rings every 1.2 m from 0.1 to 4.9 give four rings, annotated at 0.1 to 3.7; no
            // annotation is written at 4.9.
            Track.BatchExtrackTrackShp(project, Status(), pos, transform, 0.1, 4.9, 1.2, LeftRail, RightRail);

            var features = NetTopologySuite.IO.Esri.Shapefile.ReadAllFeatures(shp);
            Assert.Equal(12, features.Length); // left, right and centre of the 4 rings
            var center = World(1.3, 0, -0.4);
            // Features come three to a ring, so index 5 is the centre of the second ring, at
            // mileage 1.3.
            Assert.Equal("center", features[5].Attributes["side"]);
            var point = Point(features[5]).ToArray(); // E, N, H like the point clouds
            // The shapefile's X is east and Y north, the reverse of World's N, E order.
            Assert.Equal(center[1], point[0], 0.002);
            Assert.Equal(center[0], point[1], 0.002);
            Assert.Equal(center[2], point[2], 0.002);
            var annotations = JsonConvert.DeserializeObject<List<PotreeAnnotation>>(File.ReadAllText(Path.Combine(project.PotreeFile.FullName, "annotations.json")));
            Assert.Equal(new[] { "K0+000.100", "K0+001.300", "K0+002.500", "K0+003.700" }, annotations.Select(a => a.Title));

            // Without a trajectory or transform the coordinates stay in the section frame: X
            // lateral, Y the mileage and Z the height. The first feature, the left rail at 0.1,
            // therefore reads (−0.7175, 0.1, −0.4).
            Track.BatchExtrackTrackShp(project, Status(), null, null, 0.1, 4.9, 1.2, LeftRail, RightRail);

            features = NetTopologySuite.IO.Esri.Shapefile.ReadAllFeatures(shp);
            Assert.Equal(12, features.Length);
            Assert.Equal(new[] { -0.7175, 0.1, -0.4 }, Point(features[0]).Select(v => Math.Round(v, 4)));
            Assert.True(File.Exists(Path.Combine(project.PotreeFile.FullName, "shp", "guage1.300.shp")));
        }

        private static IEnumerable<double> Point(NetTopologySuite.Features.Feature feature)
        {
            var c = feature.Geometry.Coordinate;
            return new[] { c.X, c.Y, c.Z };
        }

        [Fact]
        public void BatchProcessFeatureInfoPlacesTheStrokesAndCodesThem()
        {
            var (project, pos, transform) = Scanned();
            // The stroke with the higher mileage is listed first. The codes asserted below follow
            // mileage, so the first stroke gets 00002 and the second 00001.
            var strokes = new[]
            {
                new StrokeInfo { FileIndex = 0, Data = "95,10,10,4", FeatureType = "信号机", Mileage = 2.0 },
                new StrokeInfo { FileIndex = 0, Data = "45,10,10,4", FeatureType = "信号机", Mileage = 1.0 }
            };
            // The job reads the strokes from the project's feature file and writes them back with
            // positions filled in, which is why the result is read back from the same file.
            File.WriteAllText(project.FeatureFile.FullName, JsonConvert.SerializeObject(strokes));
            var features = new List<RailwayTrackSideEquipmentFeature> { new RailwayTrackSideEquipmentFeature { Name = "信号机", Code = "XHJ" } };

            Assert.True(Highway.BatchProcessFeatureInfo(project, Status(), pos, transform, LineCode.有轨电车线, features));

            var result = JsonConvert.DeserializeObject<List<StrokeInfo>>(File.ReadAllText(project.FeatureFile.FullName));
            var stroke = result[0];
            // Constructing the factory sets the static CurrentScannerReader used on the next line;
            // the object itself is not kept.
            new ScannerReaderFactory(project.ScanDirectory, Status());
            var section = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(100, null, null, MileageOrder.Increase).Coord2D.Row(12);
            var world = World(2.0, section[0], section[1]);
            Assert.Equal(world[0], stroke.CoordN, 0.002);
            Assert.Equal(world[1], stroke.CoordE, 0.002);
            Assert.Equal(world[2], stroke.CoordH, 0.002);
            double n = 0, e = 0, h = 0, lon = 0, lat = 0;
            pos.InterpolateAtUtcTime(Start.AddSeconds(2), ref n, ref e, ref h, ref lon, ref lat);
            // Longitude and latitude are stored rounded to eight decimals.
            Assert.Equal(Math.Round(lon, 8), stroke.Longitude);
            Assert.Equal(Math.Round(lat, 8), stroke.Latitude);
            Assert.Equal(Start.AddSeconds(2).ToLocalTime(), stroke.LocalDateTime);
            Assert.Equal($"{Start.AddSeconds(2).ToLocalTime():yyyyMMddHHmmss}.jpg", stroke.CurrentPanoImage);
            // LocalMileage starts with a three-character prefix, and the number after it is the
            // mileage, 2.0 here.
            Assert.Equal(2.0, double.Parse(stroke.LocalMileage.Substring(3), CultureInfo.InvariantCulture), 1);
            Assert.Equal(new[] { "XHJ00002S", "XHJ00001S" }, result.Select(s => s.Guid));

            var output = CaptureConsole();
            // Without a trajectory the job prints its message and then throws.
            Assert.Throws<Win32Exception>(() => Highway.BatchProcessFeatureInfo(project, Status(), null, null, LineCode.有轨电车线, features));
            Assert.Contains("请先加载IE解算轨迹文件", output.ToString());
        }

        [Fact]
        public void BatchProcessFeatureInfoNamesThePanoImageOnTheTwentyFourHourClock()
        {
            // The start is 15:00 local time converted to UTC. A 12-hour format would print the
            // hour as 03, while the expected name has 15.
            var (project, pos, transform) = Scanned(new DateTime(2026, 1, 1, 15, 0, 0, DateTimeKind.Local).ToUniversalTime());
            File.WriteAllText(project.FeatureFile.FullName, JsonConvert.SerializeObject(new[] { new StrokeInfo { FileIndex = 0, Data = "95,10,10,4", FeatureType = "信号机" } }));
            var features = new List<RailwayTrackSideEquipmentFeature> { new RailwayTrackSideEquipmentFeature { Name = "信号机", Code = "XHJ" } };

            Assert.True(Highway.BatchProcessFeatureInfo(project, Status(), pos, transform, LineCode.有轨电车线, features));

            // line 100, two seconds after 15:00 local time
            Assert.Equal("20260101150002.jpg", JsonConvert.DeserializeObject<List<StrokeInfo>>(File.ReadAllText(project.FeatureFile.FullName))[0].CurrentPanoImage);
        }

        [Fact]
        public void TheTrackJobsRefuseScannersAndModesTheyCannotSynchronise()
        {
            var (project, pos, transform) = Scanned();
            var output = CaptureConsole();

            // ZF, GNSS_IMU and ContinuousScan each fail the scanner or mode check, and
            // InitialPileTag returns null instead of piles.
            Assert.Null(Track.InitialPileTag(project, Status(Scanner.ZF), pos, transform));
            Track.BatchCreateRoute(project, Status(Scanner.ZF), pos, transform, 0); // ends with the message
            Track.BatchCreateTrackFromPos(project, Status(mode: ScanMode.GNSS_IMU), pos, transform, LeftRail, RightRail, true);
            Track.BatchExportTrackCoordinate(project, Status(mode: ScanMode.ContinuousScan), pos, transform, LeftRail, RightRail, Start, Start.AddSeconds(1), 10, true);

            // Splitting on the message and subtracting one counts its occurrences: three across
            // the four calls. The second message also appears at least once.
            Assert.Equal(3, output.ToString().Split(new[] { "仅支持Z+F扫描仪，GNSS+IMU同步观测模式！" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("同步出错,当前仅支持Z+F扫描仪导出轨道三维坐标!", output.ToString());
            // The refused jobs must leave no file at all in the track folder.
            Assert.Empty(project.TrackDirectory.GetFiles());
        }
    }
}
