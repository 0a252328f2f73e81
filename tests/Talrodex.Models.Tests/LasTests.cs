/*
 * Tests Las: writing slices to LAS, Potree conversion, and the space and pseudo point cloud
 * exports over a scan from ProfileScanner.Scan. Read parses each written LAS file on its own
 * terms. It checks the header fields at their fixed offsets and decodes every 20-byte point
 * record, so tests can compare the header's count and bounds with the points actually present.
 * Along projects an east, north point onto the route's 30° heading, which lets a test check which
 * stretch of the route a file covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using ScannerStandIn;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class LasTests
    {
        private static readonly DateTime Start = new ScanRun().StartTimeUtc;

        /// <summary>1250 lines (25 s at 0.2 m/s) of 90 points and the trajectory, scanner at the reference point.</summary>
        private static (ProjectDirectory Project, Pos Pos, CoordTransform Transform) Scanned()
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // At 0.2 m/s and 50 lines a second, lines are 4 mm apart. The zero transform puts the
            // scanner on the trajectory's reference point.
            ProfileScanner.Scan(new TunnelModel(), new ScanRun { PointsPerLine = 90, Rings = 4, Speed = 0.2 }, project.ScanDirectory.FullName);
            return (project, new Pos(Path.Combine(project.SensorDirectory.FullName, "trajectory.txt")), new CoordTransform(0, 0, 0, 0, 0, 0));
        }

        private static ScannerWorkStatus Status(Scanner scanner = Scanner.ZF)
        {
            return new ScannerWorkStatus { ScannerType = scanner, ScanMode = ScanMode.ContinuousScanWithImuIns, MileageOrder = MileageOrder.Increase };
        }

        private class LasFile
        {
            public uint Count;
            public double[] Bounds; // max x, min x, max y, min y, max z, min z
            public List<(double X, double Y, double Z, ushort Intensity)> Points = new List<(double, double, double, ushort)>();
        }

        private static LasFile Read(string file)
        {
            var las = new LasFile();
            // In the LAS public header, offset 94 holds the header size and 96 the offset to the
            // point data. Both being 227 means the points follow the header directly.
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                Assert.Equal("LASF", new string(reader.ReadChars(4)));
                reader.BaseStream.Position = 94;
                Assert.Equal(227, reader.ReadUInt16());
                Assert.Equal(227u, reader.ReadUInt32());
                // Offset 105 holds the point record length and 107 the point count. The length
                // must be 20 because the loop below reads three Int32 coordinates, an intensity
                // and six skipped bytes.
                reader.BaseStream.Position = 105;
                Assert.Equal(20, reader.ReadUInt16());
                las.Count = reader.ReadUInt32();
                // From offset 131 come three scale factors, three offsets, and then max and min of
                // X, Y and Z, the order Bounds keeps.
                reader.BaseStream.Position = 131;
                var scale = Enumerable.Range(0, 3).Select(i => reader.ReadDouble()).ToArray();
                var offset = Enumerable.Range(0, 3).Select(i => reader.ReadDouble()).ToArray();
                las.Bounds = Enumerable.Range(0, 6).Select(i => reader.ReadDouble()).ToArray();
                // Records are read until the stream ends, not up to the header's count, so a
                // mismatch between the two shows up in the tests.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    // Each stored integer times its scale plus its offset gives the coordinate.
                    var x = reader.ReadInt32() * scale[0] + offset[0];
                    var y = reader.ReadInt32() * scale[1] + offset[1];
                    var z = reader.ReadInt32() * scale[2] + offset[2];
                    las.Points.Add((x, y, z, reader.ReadUInt16()));
                    reader.ReadBytes(6);
                }
            }
            return las;
        }

        /// <summary>A point's distance along the route (heading 30°) from the start.</summary>
        private static double Along((double X, double Y, double Z, ushort Intensity) p)
        {
            // X is east and Y north, so the heading's unit vector is (sin 30°, cos 30°). Example:
            // a point at E 500001, N 3400001.732 gives 1 × 0.5 + 1.732 × 0.866 ≈ 2.0 m.
            return (p.X - 500000) * Math.Sin(Math.PI / 6) + (p.Y - 3400000) * Math.Cos(Math.PI / 6);
        }

        private static Slice Slice(double mileage, double[,] points, byte[] intensity)
        {
            // Each row of points is a section x, y pair, with one intensity byte per row; the row
            // count is passed as intensity.Length.
            return new Slice(0, mileage, Matrix<double>.Build.DenseOfArray(points), intensity, 1, intensity.Length, null);
        }

        [Fact]
        public void SerializeToLasKeepsThePointsWithinTheLimitsSampledAsAskedAndAHeaderThatAgrees()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".las");
            var slices = new List<Slice>
            {
                // kept, too far aside, too near the scanner, too faint, kept
                Slice(10.0, new[,] { { 0.5, 1.0 }, { 3.0, 0.2 }, { 0.1, 0.1 }, { -1.0, -0.5 }, { -1.5, 0.5 } }, new byte[] { 100, 100, 100, 2, 200 }),
                Slice(10.02, new[,] { { 0.6, 1.1 } }, new byte[] { 50 }),
                Slice(10.04, new[,] { { 1.2, -0.8 } }, new byte[] { 250 })
            };

            // Only the two points marked kept in the first slice survive this call. The expected
            // list holds nothing from the slices at 10.02 and 10.04.
            Las.SerializeToLas(file, slices, 2, 5, 5, 245, colSampleRatio: 2);
            // This call writes to the same file, and the expected list holds points from both
            // calls, so the header's count and bounds must cover all four. With rowSampleRatio 2
            // its first and third rows are kept, including the point 4.5 high.
            Las.SerializeToLas(file, new List<Slice> { Slice(10.06, new[,] { { 0.7, 4.5 }, { 0.7, 1.0 }, { -0.9, -0.6 } }, new byte[] { 30, 40, 70 }) }, 2, 5, 5, 245, rowSampleRatio: 2);

            var las = Read(file);
            // In the written points the section x becomes X, the slice's mileage becomes Y and the
            // section y becomes Z.
            var expected = new[] { (0.5, 10.0, 1.0, 100), (-1.5, 10.0, 0.5, 200), (0.7, 10.06, 4.5, 30), (-0.9, 10.06, -0.6, 70) };
            Assert.Equal(4u, las.Count);
            Assert.Equal(expected.Length, las.Points.Count);
            for (var i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].Item1, las.Points[i].X, 0.0002);
                Assert.Equal(expected[i].Item2, las.Points[i].Y, 0.0002);
                Assert.Equal(expected[i].Item3, las.Points[i].Z, 0.0002);
                Assert.Equal(expected[i].Item4, las.Points[i].Intensity);
            }
            // The bounds are recomputed from the points in the header's max-then-min order and
            // must agree within 0.2 mm.
            var actual = new[] { las.Points.Max(p => p.X), las.Points.Min(p => p.X), las.Points.Max(p => p.Y), las.Points.Min(p => p.Y), las.Points.Max(p => p.Z), las.Points.Min(p => p.Z) };
            for (var i = 0; i < 6; i++)
            {
                Assert.Equal(las.Bounds[i], actual[i], 0.0002);
            }
        }

        [Fact]
        public void ExportPorteeFileConvertsKeepsOrDeletesAsTheFormatSays()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var file = Path.Combine(dir, "x.las");
            var potree = Path.Combine(dir, "x.potree");
            Las.SerializeToLas(file, new List<Slice> { Slice(3, new[,] { { 0.5, 1.0 }, { -1.5, 0.5 } }, new byte[] { 100, 200 }) }, 2, 5, 5, 245);
            Directory.CreateDirectory(potree);
            // A stale Potree folder already exists before the first conversion.
            File.WriteAllText(Path.Combine(potree, "metadata.json"), "stale");

            // The Las format removes the stale x.potree folder and keeps the LAS file.
            Las.ExportPorteeFile(file, LidarFormat.Las);
            Assert.False(Directory.Exists(potree));
            Assert.True(File.Exists(file));

            // LasPotree keeps the LAS file and writes x.potree beside it. Its metadata repeats the
            // two points and the box from (−1.5, 3, 0.5) to (0.5, 3, 1.0), where Y is the slice's
            // mileage of 3.
            Las.ExportPorteeFile(file, LidarFormat.LasPotree);
            Assert.True(File.Exists(file));
            var metadata = JObject.Parse(File.ReadAllText(Path.Combine(potree, "metadata.json")));
            Assert.Equal(2, (int)metadata["points"]);
            Assert.Equal(new[] { -1.5, 3, 0.5 }, metadata["boundingBox"]["min"].Select(v => (double)v));
            Assert.Equal(new[] { 0.5, 3, 1.0 }, metadata["boundingBox"]["max"].Select(v => (double)v));

            Directory.Delete(potree, true);
            // Potree alone writes the folder and deletes the LAS file.
            Las.ExportPorteeFile(file, LidarFormat.Potree);
            Assert.True(File.Exists(Path.Combine(potree, "metadata.json")));
            Assert.False(File.Exists(file));

            var spaced = Path.Combine(dir, "x y.las"); // a name with a space
            Las.SerializeToLas(spaced, new List<Slice> { Slice(3, new[,] { { 0.5, 1.0 }, { -1.5, 0.5 } }, new byte[] { 100, 200 }) }, 2, 5, 5, 245);
            Las.ExportPorteeFile(spaced, LidarFormat.LasPotree);
            // The Potree folder keeps the name with its space.
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(dir, "x y.potree", "metadata.json")))["points"]);
        }

        [Fact]
        public void ExportSpacePointCloudToLasWritesTheGeoreferencedLinesIntoOneFileOrOneAScanFile()
        {
            var (project, pos, transform) = Scanned();
            var output = new StringWriter();
            Console.SetOut(output);

            // The window runs from 10 to 11 s in local time, written to one file rather than one
            // per scan file. At 0.2 m/s it covers 2.0 to 2.2 m of the route.
            Las.ExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.LasPotree, Start.AddSeconds(10).ToLocalTime(), Start.AddSeconds(11).ToLocalTime(), false, true, 10, 10);

            var file = project.ScanDirectory.GetFiles("*.las").Single();
            // The file name starts with the start time's long time string, colons replaced by
            // underscores, followed by "to".
            Assert.StartsWith(Start.AddSeconds(10).ToLocalTime().ToLongTimeString().Replace(':', '_') + "to", file.Name);
            var las = Read(file.FullName);
            Assert.Equal(las.Count, (uint)las.Points.Count);
            Assert.True(las.Count > 1000);
            Assert.InRange(las.Points.Min(Along), 1.999, 2.001); // from the line at the start time
            var h = 30 * Math.PI / 180;
            foreach (var p in las.Points)
            {
                // E, N, H: within the lines' 2.0 to 2.2 m of the route and the tunnel's reach around it
                Assert.InRange((p.X - 500000) * Math.Sin(h) + (p.Y - 3400000) * Math.Cos(h), 1.999, 2.201);
                Assert.InRange(Math.Abs((p.X - 500000) * Math.Cos(h) - (p.Y - 3400000) * Math.Sin(h)), 0, 2.76);
                Assert.InRange(p.Z, 20 - 0.56, 20 + 1.6 + 2.76);
            }
            // The Potree folder is named after the LAS file and reports the same point count.
            var metadata = JObject.Parse(File.ReadAllText(Path.Combine(project.ScanDirectory.FullName, Path.GetFileNameWithoutExtension(file.Name) + ".potree", "metadata.json")));
            Assert.Equal(las.Count, (uint)metadata["points"]);
            Las.ExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.Las, Start.AddSeconds(10).ToLocalTime(), Start.AddSeconds(11).ToLocalTime(), false, true, 10, 10);
            // A count equal to, not double, the first one shows the export rewrote the file rather
            // than adding to it.
            Assert.Equal(las.Count, Read(file.FullName).Count); // the same window again: written anew

            file.Delete();
            // With true, one LAS file is written per scan file, named after it, and a completion
            // message is printed.
            Las.ExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.Las, Start.AddSeconds(10).ToLocalTime(), Start.AddSeconds(11).ToLocalTime(), true, true, 10, 10);

            Assert.Equal("scan_0000.las", project.ScanDirectory.GetFiles("*.las").Single().Name);
            var segment = Read(Path.Combine(project.ScanDirectory.FullName, "scan_0000.las"));
            Assert.True(segment.Count > 1000);
            Assert.InRange(segment.Points.Min(Along), 1.999, 2.001);
            Assert.Contains("导出分段点云完毕!", output.ToString());
        }

        [Fact]
        public void ExportSpacePointCloudToLasBySegmentsWritesEachScanFileToItsLastLineAndKeepsTheOthers()
        {
            // 5100 lines 1 mm apart, 50 a second: scan_0000.zfs holds lines 0-4999, scan_0001.zfs the rest
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            ProfileScanner.Scan(new TunnelModel { RingWidth = 4.9 }, new ScanRun { PointsPerLine = 8, Rings = 1, Speed = 0.05 }, project.ScanDirectory.FullName);
            var pos = new Pos(Path.Combine(project.SensorDirectory.FullName, "trajectory.txt"));
            Console.SetOut(new StringWriter());
            var first = Path.Combine(project.ScanDirectory.FullName, "scan_0000.las");

            Las.ExportSpacePointCloudToLas(project, Status(), pos, new CoordTransform(0, 0, 0, 0, 0, 0), LidarFormat.Las, Start.AddSeconds(99.8).ToLocalTime(), Start.AddSeconds(100.2).ToLocalTime(), true, true, 10, 10);

            var las = Read(first);
            Assert.InRange(las.Points.Min(Along), 4.9895, 4.9905); // line 4990, at the start time
            Assert.InRange(las.Points.Max(Along), 4.9985, 4.9995); // line 4999, the file's last
            Assert.True(File.Exists(Path.Combine(project.ScanDirectory.FullName, "scan_0001.las")));

            Las.ExportSpacePointCloudToLas(project, Status(), pos, new CoordTransform(0, 0, 0, 0, 0, 0), LidarFormat.Las, Start.AddSeconds(101).ToLocalTime(), Start.AddSeconds(101.2).ToLocalTime(), true, true, 10, 10);

            Assert.Equal(las.Count, Read(first).Count); // a window in scan_0001 leaves scan_0000.las
        }

        [Fact]
        public void ExportSpacePointCloudToLasRefusesOtherScannersAndTimesOutsideTheTrajectory()
        {
            var (project, pos, transform) = Scanned();
            var output = new StringWriter();
            Console.SetOut(output);

            // LeicaScanner is refused with the message. The second call's window ends at 30 s,
            // past the trajectory's 25 s, and no file is written by either call.
            Las.ExportSpacePointCloudToLas(project, Status(Scanner.LeicaScanner), pos, transform, LidarFormat.Las, Start.AddSeconds(10).ToLocalTime(), Start.AddSeconds(11).ToLocalTime(), false);
            Las.ExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.Las, Start.AddSeconds(20).ToLocalTime(), Start.AddSeconds(30).ToLocalTime(), false);

            Assert.Contains("仅支持Z+F扫描仪，GNSS+IMU同步观测模式！", output.ToString());
            Assert.Empty(project.ScanDirectory.GetFiles("*.las"));
        }

        [Fact]
        public void BatchExportSpacePointCloudToLasExportsARowOfTheXls()
        {
            var (project, pos, transform) = Scanned();
            var xls = Path.Combine(project.ScanDirectory.FullName, "segments.xls");
            var book = new HSSFWorkbook();
            var sheet = book.CreateSheet("segments");
            var header = sheet.CreateRow(0);
            var row = sheet.CreateRow(1);
            // Local times with seconds, the text the job reads back from cells 3 and 4. Row 0
            // stays empty as the header.
            var times = new[] { Start.AddSeconds(15), Start.AddSeconds(16) }.Select(t => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).ToArray();
            row.CreateCell(0).SetCellValue("A/B");
            row.CreateCell(3).SetCellValue(times[0]);
            row.CreateCell(4).SetCellValue(times[1]);
            using (var stream = File.Create(xls))
            {
                book.Write(stream);
            }

            Las.BatchExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.Las, xls, false, true, 10, 10);

            // The file name is cell 0 with '/' made '_', then both times with spaces and colons
            // made '_', joined by "to".
            var name = "A_B" + times[0].Replace(' ', '_').Replace(':', '_') + "to" + times[1].Replace(' ', '_').Replace(':', '_') + ".las";
            Assert.True(Read(Path.Combine(project.ScanDirectory.FullName, name)).Count > 1000);
            // A missing workbook makes the job throw a plain Exception with this message.
            Assert.Equal("文件不存在!", Assert.Throws<Exception>(() => Las.BatchExportSpacePointCloudToLas(project, Status(), pos, transform, LidarFormat.Las, xls + ".missing")).Message);
        }

        [Fact]
        public void BatchExportPseduoPointCloudToLasWritesTheSectionsBetweenTwoMileages()
        {
            var (project, _, _) = Scanned();

            // With no trajectory or transform the coordinates stay in the section frame with Y as
            // the mileage. The Y bounds therefore equal the mileage range, 1.3 to 2.5.
            Las.BatchExportPseduoPointCloudToLas(project, Status(), null, null, false, LidarFormat.Las, 10, 10, 5, 245, true, 1, 1, 1.3, 2.5);

            var las = Read(project.LasFile.FullName);
            Assert.Equal(las.Count, (uint)las.Points.Count);
            Assert.Equal(2.5, las.Bounds[2], 0.001);
            Assert.Equal(1.3, las.Bounds[3], 0.001);

            // The fifth argument true splits the output by scan file. The single project LAS no
            // longer exists, and scan_0000.las holds the same number of points.
            Las.BatchExportPseduoPointCloudToLas(project, Status(), null, null, true, LidarFormat.Las, 10, 10, 5, 245, true, 1, 1, 1.3, 2.5);

            Assert.False(File.Exists(project.LasFile.FullName));
            Assert.Equal(las.Count, Read(Path.Combine(project.ScanDirectory.FullName, "scan_0000.las")).Count);
        }
    }
}
