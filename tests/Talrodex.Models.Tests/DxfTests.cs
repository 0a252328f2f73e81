/*
 * Tests Profile's two DXF jobs by writing input files into a fresh temporary folder, running the
 * job and reading back what it wrote. The polyline test builds an ASCII DXF by hand. It exports a
 * height profile from it forwards and then backwards, and checks sampled heights, grid lines and
 * labels. The horseshoe test feeds two total-station text files and a design outline to the batch
 * job, then checks both the XLS table and the plotted drawing. Each test deletes its folder only
 * as its last step, so a failing assertion leaves the folder in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using NPOI.HSSF.UserModel;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class DxfTests
    {
        /// <summary>
        /// A GUID name gives every call its own empty folder, so tests that write fixed output
        /// names never collide.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>An ASCII DXF as AutoCAD writes a 3D polyline: POLYLINE (66 vertexes follow, 70 flag 8), VERTEXes (flag 32), SEQEND.</summary>
        private static string Polyline3DDxf(params double[][] vertexes)
        {
            // Even entries are group codes and odd ones their values. The LINE on layer 0 keeps
            // the ENTITIES section non-empty even in the error case, where the polyline is renamed
            // to a line.
            var lines = new List<string> { "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1018", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES", "0", "LINE", "5", "2A", "100", "AcDbEntity", "8", "0", "100", "AcDbLine",
                "10", "0.0", "20", "0.0", "30", "0.0", "11", "1.0", "21", "1.0", "31", "0.0",
                "0", "POLYLINE", "5", "2B", "100", "AcDbEntity", "8", "线路", "100", "AcDb3dPolyline", "66", "1",
                "10", "0.0", "20", "0.0", "30", "0.0", "70", "8" };
            foreach (var v in vertexes)
            {
                lines.AddRange(new[] { "0", "VERTEX", "100", "AcDbEntity", "8", "线路", "100", "AcDbVertex", "100", "AcDb3dPolylineVertex" });
                // The "0.0###" format with invariant culture always writes a decimal point and up
                // to four decimals, so 10.05 is written as "10.05" whatever the machine's locale.
                lines.AddRange(new[] { "10", v[0].ToString("0.0###", CultureInfo.InvariantCulture), "20", v[1].ToString("0.0###", CultureInfo.InvariantCulture),
                    "30", v[2].ToString("0.0###", CultureInfo.InvariantCulture), "70", "32" });
            }
            lines.AddRange(new[] { "0", "SEQEND", "8", "线路", "0", "ENDSEC", "0", "EOF" });
            // Only the group codes, at even positions, are right-aligned in three characters.
            // Every line ends with CRLF, the last one included.
            return string.Join("\r\n", lines.Select((l, i) => i % 2 == 0 ? l.PadLeft(3) : l)) + "\r\n";
        }

        [Fact]
        public void ExportPolyline3DToProfileDrawsHeightAlongTheLineFromEitherEnd()
        {
            var folder = NewFolder();
            var source = Path.Combine(folder, "隧道中线.dxf");
            // two legs, 5 m and 6 m long in plan, rising 5 cm then falling 3 cm
            File.WriteAllText(source, Polyline3DDxf(new[] { 0, 0, 10.0 }, new[] { 3, 4, 10.05 }, new[] { 3, 10, 10.02 }));

            // The output is written next to the source under the source's name with a suffix. Both
            // exports below write this same file, so the second replaces the first.
            Profile.ExportPolyline3DToProfile(source);
            var output = Path.Combine(folder, "隧道中线-纵断面.dxf");
            var entities = Block.Load(output).Entities.ToList();
            var profile = Assert.Single(entities.OfType<LwPolyline>());
            Assert.Equal("profile", profile.Layer.Name);
            // Vertexes are grouped by X, the mileage, keeping the first Y, so a mileage that
            // appears twice does not break the dictionary.
            var z = profile.Vertexes.GroupBy(v => v.Position.X).ToDictionary(g => g.Key, g => g.First().Position.Y);
            // The plan length is 5 + 6 = 11 m, so samples every 0.5 m give the 23 keys 0, 0.5, …
            // 11.
            Assert.Equal(Enumerable.Range(0, 23).Select(k => k * 0.5), z.Keys);
            Assert.Equal(10.0, z[0], 3);
            Assert.Equal(10.05, z[5], 3);
            // Mileage 8 is 3 m into the 6 m second leg: 10.05 + (10.02 − 10.05) × 3/6 = 10.035.
            Assert.Equal(10.035, z[8], 3);
            var grid = entities.OfType<Line>().Where(l => l.Layer.Name == "grid").ToList();
            Assert.Equal(24, grid.Count(l => l.Color.Index == AciColor.Cyan.Index)); // a mileage line every 0.5 m over 12 m
            Assert.True(grid.Count(l => l.Color.Index != AciColor.Cyan.Index) >= 9); // a height line every cm from 9.98 to 10.06
            var labels = entities.OfType<Text>().Select(t => t.Value).ToList();
            Assert.Contains("10.05", labels);
            // The last mileage label is at 11.50, past the 11 m line, which matches the 24 cyan
            // lines from 0 to 11.5.
            Assert.Contains("K0+11.50", labels);

            // With true the profile starts from the last vertex. Mileage 6 is then the middle
            // vertex at the end of the 6 m leg, and mileage 8 is 2 m into the 5 m leg: 10.05 −
            // 0.05 × 2/5 = 10.03.
            Profile.ExportPolyline3DToProfile(source, true);
            z = Block.Load(output).Entities.OfType<LwPolyline>().Single().Vertexes.GroupBy(v => v.Position.X).ToDictionary(g => g.Key, g => g.First().Position.Y);
            Assert.Equal(10.02, z[0], 3);
            Assert.Equal(10.05, z[6], 3);
            Assert.Equal(10.03, z[8], 3);

            var empty = Path.Combine(folder, "空.dxf");
            // With no vertexes and POLYLINE renamed, the file holds only lines. "AcDb3dPolyline"
            // is left alone because Replace is case-sensitive. The job must throw a plain
            // Exception carrying exactly this message.
            File.WriteAllText(empty, Polyline3DDxf().Replace("POLYLINE", "LINE"));
            Assert.Equal("文件内不存在图形", Assert.Throws<Exception>(() => Profile.ExportPolyline3DToProfile(empty)).Message);
            Directory.Delete(folder, true);
        }

        /// <summary>A total-station file of a horseshoe tunnel: rails 1.5 m below the station, the vault a circle above the rails' middle.</summary>
        private static string WriteHorseshoeFile(string folder, string name, double radius)
        {
            // The first row holds the station, the second names the columns, and the R row gives a
            // rail point at (1.435, −1.5). The rails' middle, 0.7175, is half of 1.435.
            var lines = new List<string> { "STATION, 0, 0.168, 1.5", "No, Code, X, Y", "R, RAIL, 1.435, -1.5" };
            // 49 points from −30° to 210° in 5° steps trace a circle centred at y 0.5, which is 2
            // m above the rails at −1.5. The vault top is therefore 2 + radius above the rails:
            // 4.7 m for a radius of 2.7.
            for (int k = 0; k <= 48; k++)
            {
                var t = (-30 + k * 5) * Math.PI / 180;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}, P, {1:0.000000}, {2:0.000000}", k + 1, 0.7175 + radius * Math.Cos(t), 0.5 + radius * Math.Sin(t)));
            }
            var file = Path.Combine(folder, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void BatchProcessTotalStationHorseshoeProfileWritesTheTableAndTheDrawing()
        {
            var folder = NewFolder();
            var gauge = new PolyLine2D(new[] { new Point2D(-1.6, 0), new Point2D(1.6, 0), new Point2D(1.6, 3.5), new Point2D(-1.6, 3.5) });
            var tunnelDxf = Path.Combine(folder, "马蹄形.dxf");
            // the design outline as AutoCAD 2000 writes it: walls 2 m high, a half circle over them (bulge -1: clockwise), closed
            File.WriteAllText(tunnelDxf, string.Join("\r\n", ("0 SECTION 2 HEADER 9 $ACADVER 1 AC1015 0 ENDSEC 0 SECTION 2 ENTITIES "
                + "0 LINE 5 2A 100 AcDbEntity 8 0 100 AcDbLine 10 -3.0 20 0.0 30 0.0 11 3.0 21 0.0 31 0.0 "
                + "0 LWPOLYLINE 5 2B 100 AcDbEntity 8 0 100 AcDbPolyline 90 4 70 1 43 0.0 "
                + "10 -2.5 20 0.0 10 -2.5 20 2.0 42 -1.0 10 2.5 20 2.0 10 2.5 20 0.0 0 ENDSEC 0 EOF").Split(' ')) + "\r\n");
            Profile.BatchProcessTotalStationHorseshoeProfile(new string[0], gauge, tunnelDxf); // no files: nothing happens
            var files = new[] { WriteHorseshoeFile(folder, "K1+200.txt", 2.7), WriteHorseshoeFile(folder, "K1+210.txt", 2.75) };
            // Console output is captured so the test can check that the job prints nothing before
            // it throws. The finally block puts the real stream back even when the assertion
            // fails.
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                Assert.Throws<Win32Exception>(() => Profile.BatchProcessTotalStationHorseshoeProfile(files, gauge, tunnelDxf)); // opening the folder
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Equal("", console.ToString()); // no error message

            HSSFWorkbook workbook;
            using (var stream = File.OpenRead(Path.Combine(folder, "马蹄形隧道建筑限界计算成果表.xls")))
                workbook = new HSSFWorkbook(stream);
            var sheet = workbook.GetSheetAt(0);
            // LastRowNum is zero-based, so 17 means 18 rows: 2 header rows plus 8 for each of the
            // two profiles, which start at rows 2 and 10.
            Assert.Equal(17, sheet.LastRowNum); // two header rows, eight a profile
            Assert.Equal("K1+200", sheet.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal("BL", sheet.GetRow(2).GetCell(2).StringCellValue);
            // BL and BR are stored as numeric cells, while the other values, R1 and H included,
            // are text cells.
            Assert.Equal(2700, sheet.GetRow(2).GetCell(3).NumericCellValue); // the vault's circle reaches 2.7 m left of the rails' middle
            Assert.Equal("2858", sheet.GetRow(2).GetCell(4).StringCellValue);
            Assert.Equal("2700", sheet.GetRow(4).GetCell(3).StringCellValue); // R1, the vault's radius
            Assert.Equal("无法测量", sheet.GetRow(8).GetCell(3).StringCellValue);
            Assert.Equal("4700", sheet.GetRow(9).GetCell(3).StringCellValue); // H: the vault's top above the rails' middle
            Assert.Equal("K1+210", sheet.GetRow(10).GetCell(0).StringCellValue);
            Assert.Equal(2750, sheet.GetRow(11).GetCell(3).NumericCellValue); // BR
            Assert.Equal("4750", sheet.GetRow(17).GetCell(3).StringCellValue);

            // The two profiles are drawn side by side, the second shifted 15 m in X. Each gets two
            // rail points on layer track, a cyan closed outline on layer tunnel and a polyline on
            // the layer named guage.
            var entities = Block.Load(Path.Combine(folder, "限界测量展点图.dxf")).Entities.ToList();
            var rails = entities.OfType<netDxf.Entities.Point>().Where(p => p.Layer.Name == "track").ToList();
            Assert.Equal(4, rails.Count);
            var tunnels = entities.OfType<LwPolyline>().Where(p => p.Layer.Name == "tunnel").ToList();
            Assert.Equal(2, tunnels.Count);
            Assert.All(tunnels, t => Assert.Equal(AciColor.Cyan.Index, t.Color.Index));
            // the design outline set on the rails' middle (0.7175, -1.5), the second profile 15 m to the right
            Assert.Equal(0.7175 - 2.5, tunnels[0].Vertexes[0].Position.X, 6);
            Assert.Equal(-1.5 + 2, tunnels[0].Vertexes[1].Position.Y, 6);
            Assert.Equal(15 + 0.7175 + 2.5, tunnels[1].Vertexes[3].Position.X, 6);
            Assert.All(tunnels, t => Assert.Equal(new[] { 0, -1.0, 0, 0 }, t.Vertexes.Select(v => v.Bulge))); // the vault still an arc
            Assert.All(tunnels, t => Assert.True(t.IsClosed));
            Assert.Equal(2, entities.OfType<LwPolyline>().Count(p => p.Layer.Name == "guage"));
            // The K1+210 label carries the second file's values: BL equals its 2.75 m radius, and
            // H is 2 + 2.75 = 4.75 m.
            var label = entities.OfType<MText>().Select(t => t.Value).Single(v => v.Contains("K1+210"));
            Assert.Contains("BL = 2750mm", label);
            Assert.Contains("H = 4750mm", label);
            Directory.Delete(folder, true);
        }
    }
}
