using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using ScannerStandIn;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    /// <summary>
    /// Runs the range and feature jobs on a scan of a modelled tunnel and checks the results
    /// against the wall points worked out in Wall.
    /// </summary>
    public class MeasureTests
    {
        /// <summary>
        /// One ring of the stand-in's tunnel (diameter 5.5 m, centre 1.6 m above the scanner), 360 points a line that the scanner
        /// starts on the right (90°); the reader gives them from straight down, so that row r of a line is the beam at r°.
        /// </summary>
        private static ProjectDirectory ScannedProject(double noiseMm)
        {
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            ProfileScanner.Scan(new TunnelModel(), new ScanRun { PointsPerLine = 360, StartAngle = 90, Rings = 1, NoiseMm = noiseMm }, project.ScanDirectory.FullName);
            return project;
        }

        /// <summary>Where the beam of row r meets the tunnel wall.</summary>
        private static double[] Wall(int row)
        {
            var angle = row * Math.PI / 180;
            var dx = Math.Sin(angle);
            var dy = -Math.Cos(angle);
            // This is the positive root of |range·(dx, dy) − (0, 1.6)| = 2.75, since the scanner
            // lies inside the circle. Row 0 (straight down) gives 2.75 − 1.6 = 1.15, so the point
            // is (0, −1.15). Row 90 gives √(2.75² − 1.6²) ≈ 2.237 to the right, and row 180 gives
            // 4.35 up.
            var range = dy * 1.6 + Math.Sqrt(dy * 1.6 * dy * 1.6 + 2.75 * 2.75 - 1.6 * 1.6);
            return new[] { range * dx, range * dy };
        }

        /// <summary>Entity types in the ENTITIES section of an ASCII DXF file, with their counts.</summary>
        private static Dictionary<string, int> Entities(string file)
        {
            // DXF alternates group-code and value lines, so pairs are read two lines at a time
            // from just after the ENTITIES value. Each code 0 is followed by an entity type. With
            // no ENTITIES line, IndexOf gives −1 and counting starts at the top of the file.
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).ToList();
            var counts = new Dictionary<string, int>();
            var start = lines.IndexOf("ENTITIES");
            for (var i = start + 1; i + 1 < lines.Count && lines[i + 1] != "ENDSEC"; i += 2)
            {
                if (lines[i] == "0")
                {
                    counts[lines[i + 1]] = counts.TryGetValue(lines[i + 1], out var n) ? n + 1 : 1;
                }
            }
            return counts;
        }

        private static object Label(RangingType type, string remark, params int[] rows)
        {
            // Every point is at column 30, so the dislocation label's slices 15 lines either side
            // are columns 15 and 45.
            return new { Type = type, Remark = remark, Points = rows.Select((r, i) => new { Name = "P" + i, Column = 30, Row = r }) };
        }

        [Fact]
        public void RangeLabelsGetTheirSliceCoordinatesAndADrawing()
        {
            var project = ScannedProject(2);
            var labelFile = Talrodex.Core.ProjectDirectory.FindMatchRangeLable(project.ScanFiles[0].ScanFilePathName.FullName);
            File.WriteAllText(labelFile, JsonConvert.SerializeObject(new[]
            {
                Label(RangingType.Relative, "R1", 90, 270),
                Label(RangingType.Orthogonal, "O1", 90, 180, 270, 225),
                Label(RangingType.Indirect, "I1", 110, 180, 250),
                Label(RangingType.Triple, "T1", 100, 140, 180, 220, 260),
                Label(RangingType.Track, "K1", 120, 150, 180, 210, 240),
                Label(RangingType.Dislocation, "D1", 0),
                Label(RangingType.Relative, "X1", 0, 400)
            }));
            // Carries the same 0, 1.6 and 5.5 as the modelled tunnel.
            var designCircle = Vector<double>.Build.DenseOfArray(new[] { 0, 1.6, 5.5, 0, 0 });

            Profile.BatchProcessRangeInfo(project, new ScannerWorkStatus(), designCircle, 3);

            var labels = JsonConvert.DeserializeObject<List<RangingInfo>>(File.ReadAllText(labelFile));
            // Only the first five labels have points on the wall. The 0.01 m tolerance leaves room
            // for the 2 mm noise.
            foreach (var label in labels.Take(5))
            {
                foreach (var point in label.Points)
                {
                    Assert.Equal(Wall(point.Row)[0], point.X, 0.01);
                    Assert.Equal(Wall(point.Row)[1], point.Y, 0.01);
                }
            }
            // the track label's points lie on the fitted circle of the tunnel: no step
            Assert.Equal(5, labels[4].Distances.Count);
            Assert.All(labels[4].Distances, d => Assert.InRange(d.Distance, -0.01, 0.01));
            // no row 400 in a line of 360 points: the label matches no slice and keeps its points
            Assert.Equal(0.0, labels[6].Points[0].X);
            Assert.False(File.Exists(Path.Combine(project.CadDirectory.FullName, "X1.dxf")));
            // nor does a row past the points of a slice of 360 beams with 300 returns
            var returns = new Slice(0, 0, Matrix<double>.Build.Dense(300, 2), new byte[300], 360, 360, null);
            Assert.False(new RangingInfo { Type = RangingType.Relative, Points = new List<RangingPoint> { new RangingPoint { Row = 320 } } }.Update(returns, null));

            var cad = project.CadDirectory.FullName;
            // A type absent from the file counts as 0; a missing file throws.
            Func<string, string, int> count = (remark, type) => Entities(Path.Combine(cad, remark + ".dxf")).TryGetValue(type, out var n) ? n : 0;
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, new[] { "R1", "O1", "I1", "T1", "K1" }.Select(r => count(r, "LINE")));
            Assert.Equal(new[] { 1, 2, 3, 4, 0 }, new[] { "R1", "O1", "I1", "T1", "K1" }.Select(r => count(r, "DIMENSION")));
            Assert.Equal(new[] { 2, 4, 3, 5, 0 }, new[] { "R1", "O1", "I1", "T1", "K1" }.Select(r => count(r, "TEXT")));
            Assert.Equal(5, count("K1", "MTEXT"));
            // the dislocation label: the slices 15 lines either side, as points on two layers
            var dislocation = File.ReadAllText(Path.Combine(cad, "D1.dxf"));
            Assert.Contains("左断面", dislocation);
            Assert.Contains("右断面", dislocation);
            var reader = new Talrodex.ScannerService.ScannerReaderFactory(project.ScanDirectory, new ScannerWorkStatus());
            // Both tags at the same column give a single slice, whose point count is taken.
            Func<int, int> points = column => reader.GetUniformSlices(new Tag(column, 0), new Tag(column, 0))[0].ScanPointNumber;
            Assert.Equal(points(15) + points(45), count("D1", "POINT"));
        }

        [Fact]
        public void RangeLabelFileThatCannotBeReadIsReported()
        {
            var project = ScannedProject(0);
            // The JSON is cut off mid-object, so reading fails, and the job must report it on the
            // console instead of throwing.
            File.WriteAllText(Talrodex.Core.ProjectDirectory.FindMatchRangeLable(project.ScanFiles[0].ScanFilePathName.FullName), "[{\"Type\": 0, \"Remark\": \"R1\"");
            var output = new StringWriter();
            Console.SetOut(output);

            Profile.BatchProcessRangeInfo(project, new ScannerWorkStatus(), null, 3);

            Assert.Contains("测线解算出错", output.ToString());
        }

        [Fact]
        public void FeatureStrokesGetTheirSizeAndHeightsToTheTrack()
        {
            var project = ScannedProject(0);
            var strokes = new[]
            {
                new StrokeInfo { FileIndex = 0, Data = "20,100,20,21", FeatureType = "box" },
                new StrokeInfo { FileIndex = 0, Data = "20,240,20,21", FeatureType = "sign" },
                new StrokeInfo { FileIndex = 0, Data = "500,10,20,21", FeatureType = "past the scan" }
            };
            File.WriteAllText(project.FeatureFile.FullName, JsonConvert.SerializeObject(strokes));

            // Here heights to the track are y + 0.4. Rows 100 and 120 hit the wall at (2.493,
            // 0.440) and (2.750, 1.588). That gives height 1.15, half width 2.49, heights to track
            // 1.99 and 0.84, and depth 2.750 − 2.493 = 0.26.
            Assert.True(Profile.BatchProcessFeatureInfo(project, new ScannerWorkStatus(), 0, -0.4));

            // rows 100-120 are the beams at 100°-120° on the right wall, rows 240-260 those at 240°-260° on the left wall
            var result = JsonConvert.DeserializeObject<List<StrokeInfo>>(File.ReadAllText(project.FeatureFile.FullName));
            Assert.Equal(new object[] { "右侧", 1.15, 2.49, 1.99, 0.84, 0.26 },
                new object[] { result[0].Side, result[0].Height, result[0].MinHalfWidth, result[0].MaxHeightToTrack, result[0].MinHeightToTrack, result[0].Depth });
            Assert.Equal(new object[] { "左侧", 1.15, 2.49, 1.99, 0.84, 0.26 }, // the mirror image, the nearest point as far
                new object[] { result[1].Side, result[1].Height, result[1].MinHalfWidth, result[1].MaxHeightToTrack, result[1].MinHeightToTrack, result[1].Depth });
            // no scan line 30 past the scan: the stroke is left as it was
            Assert.Null(result[2].Side);
            Assert.Equal(0.0, result[2].Height);
        }

        [Fact]
        public void FeatureStrokeWithNoPointInTheDistanceWindowIsLeftAsItWas()
        {
            // the right wall 16 m away, past the 15 m the job reads: rows 90-99 look at it, rows 175-184 at the roof 4 m up
            var project = new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var hall = new TunnelModel { Outline = new[] { new[] { 16.0, -0.55 }, new[] { 16.0, 4.0 }, new[] { -3.0, 4.0 }, new[] { -3.0, -0.55 } } };
            ProfileScanner.Scan(hall, new ScanRun { PointsPerLine = 360, StartAngle = 90, Rings = 1, NoiseMm = 0 }, project.ScanDirectory.FullName);
            var strokes = new[] { new StrokeInfo { FileIndex = 0, Data = "20,90,10,10" }, new StrokeInfo { FileIndex = 0, Data = "20,175,10,10" } };
            File.WriteAllText(project.FeatureFile.FullName, JsonConvert.SerializeObject(strokes));

            Assert.True(Profile.BatchProcessFeatureInfo(project, new ScannerWorkStatus(), 0, -0.4));

            var result = JsonConvert.DeserializeObject<List<StrokeInfo>>(File.ReadAllText(project.FeatureFile.FullName));
            Assert.Null(result[0].Side);
            // The roof at 4 m gives 4.0 + 0.4 = 4.4 to the track.
            Assert.Equal(4.4, result[1].MaxHeightToTrack);
        }

        [Fact]
        public void FeatureSurveyWithoutAFileOrWithABoxPastTheLine()
        {
            var project = ScannedProject(0);
            var output = new StringWriter();
            Console.SetOut(output);

            // With no feature file yet, the job reports failure.
            Assert.False(Profile.BatchProcessFeatureInfo(project, new ScannerWorkStatus(), 0, -0.4));

            // Rows 350-370 run past the 360 points of a line.
            var json = JsonConvert.SerializeObject(new[] { new StrokeInfo { FileIndex = 0, Data = "20,350,20,21" } });
            File.WriteAllText(project.FeatureFile.FullName, json);
            Assert.False(Profile.BatchProcessFeatureInfo(project, new ScannerWorkStatus(), 0, -0.4)); // failed, nothing saved
            Assert.Contains("地物调查计算错误！", output.ToString());
            // The file must be unchanged byte for byte.
            Assert.Equal(json, File.ReadAllText(project.FeatureFile.FullName));
        }
    }
}
