using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    /// <summary>
    /// Tests of ring persistence and the Potree annotation JSON.
    /// </summary>
    public class RlsTests
    {
        private static MetroCircleRing Ring(string file, double mileage, double scale)
        {
            var tag = new Tag(10, 0) { Mileage = mileage, RingNumber = (int)mileage, DefDiameter = 5.5, SegmentInfos = new Segment[2] };
            // Builds the ring by deserialising an anonymous object that holds only these members.
            // All other members keep their deserialised defaults.
            var ring = JsonConvert.DeserializeObject<MetroCircleRing>(JsonConvert.SerializeObject(new { TagRecord = tag, FitEllipseScale = scale, FitEllipseRa = 5.51, FitEllipseRb = 5.49 }));
            ring.File = file;
            return ring;
        }

        [Fact]
        public void SaveAndLoadRingsSkippingAFileThatIsNoRing()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Saved in b, a order. The load below returns them sorted by mileage.
            SliceHelper.SaveToPath(new[] { Ring(Path.Combine(dir, "b.rls"), 2.4, 0.123456), Ring(Path.Combine(dir, "a.rls"), 1.2, 0.5) });
            File.WriteAllText(Path.Combine(dir, "broken.rls"), "not a ring");
            var output = new StringWriter();
            Console.SetOut(output);

            var rings = SliceHelper.LoadFromPath(dir);

            Assert.Equal(new[] { 1.2, 2.4 }, Array.ConvertAll(rings, r => r.TagRecord.Mileage));
            // The scale is stored rounded to 4 places: 0.123456 becomes 0.1235.
            Assert.Equal(0.1235, rings[1].FitEllipseScale);
            Assert.Equal(Path.Combine(dir, "a.rls"), rings[0].File);
            // Json.NET's parse error is printed, and the load goes on with the remaining files.
            Assert.Contains("Unexpected character", output.ToString());
            // A missing folder gives null, not an empty array.
            Assert.Null(SliceHelper.LoadFromPath(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void SerializeToRlsUpdatesTheEllipseFromTheFitParameters()
        {
            var file = Path.GetTempFileName();
            var ring = Ring(file, 1.2, 0);
            var para = new double[4, 5];
            para[3, 0] = 5.52; para[3, 1] = 5.47; para[3, 2] = 5.50; para[3, 3] = 5.48;
            // Only entry 2 is filled. The null entries must not stop the update.
            ring.SliceFitPara = new List<double[,]> { null, null, para };

            MetroCircleRing.SerializeToRls(ring, true);

            var loaded = MetroCircleRing.DeserializeFromRls(file);
            Assert.Equal(5.52, loaded.FitEllipseRa);
            Assert.Equal(5.48, loaded.FitEllipseRb);
            // Ra and Rb are the largest and smallest of the four diameters. The scale is (5.52 -
            // 5.48) / 5.5 = 0.00727, rounded to 0.0073.
            Assert.Equal(Math.Round(0.04 / 5.5, 4), loaded.FitEllipseScale);
            Assert.Equal(5.52, loaded.SliceFitPara[2][3, 2]); //the table keeps the new diameters, not the old 5.51/5.49
            Assert.Equal(5.48, loaded.SliceFitPara[2][3, 3]);
        }

        [Fact]
        public void PotreeAnnotationWritesPotreesKeysAndLeavesOutEmptyOnes()
        {
            var annotation = new PotreeAnnotation(12.5, "K0+012.500", new MathNet.Spatial.Euclidean.Point2D(-0.7, 0), new MathNet.Spatial.Euclidean.Point2D(0.7, 0.2));
            // x and z are the midpoints of the two points, 0 and 0.1, and y is the mileage. Empty
            // keys are absent.
            Assert.Equal("{\"position\":[0.0,12.5,0.1],\"title\":\"K0+012.500\"}", JsonConvert.SerializeObject(annotation));
        }
    }
}
