/*
 * Exercises the project's image merging, point-cloud clearing and tag routines against throwaway
 * project folders under the temp directory. The helpers build each test's inputs: ring tags placed
 * by a global scan line, flat-coloured 40x60 PNG ring images, and .rls slice records holding a
 * TagRecord. Console output and input are redirected so that messages can be asserted and yes/no
 * prompts answered. Merge tests check output names, canvas sizes and sample pixels. The clearing
 * tests answer no, then yes, and poll for the completion message, while TagRules checks
 * interpolation, mileage formatting and the tag file round trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// Each call gets a fresh folder named by a new GUID, so tests share no files; the tests
        /// write straight into its subdirectories without creating them.
        /// </summary>
        private static ProjectDirectory NewProject()
        {
            return new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        private static Tag RingTag(int ringNumber, double mileage, int line)
        {
            return new Tag(line % Tag.LinesPerFile, line / Tag.LinesPerFile) { RingNumber = ringNumber, Mileage = mileage, DefWidth = 1.2, DefDiameter = 5.5, ScanAngle = 360 };
        }

        private static void WriteImage(string file, Color color)
        {
            // The merge tests compute their expected canvas sizes from this 40x60 size.
            using (var bitmap = new Bitmap(40, 60))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                }
                bitmap.Save(file, ImageFormat.Png);
            }
        }

        private static void WriteRing(ProjectDirectory project, Tag tag)
        {
            // The name is the ring's formatted start mileage plus its four-digit ring number, the
            // same pattern the mileage-named ring images use, so images and records pair up.
            File.WriteAllText(Path.Combine(project.SliceDirectory.FullName, $"{tag.StartMileageFormatString}_{tag.RingNumber:0000}.rls"), JsonConvert.SerializeObject(new { TagRecord = tag }));
        }

        private static Size SizeOf(string file)
        {
            // Disposing the image at once releases the lock GDI+ keeps on a file loaded this way,
            // so later steps can delete or rewrite it.
            using (var image = Image.FromFile(file))
            {
                return image.Size;
            }
        }

        private static StringWriter CaptureConsole(string input)
        {
            var output = new StringWriter();
            // Console is process-wide: everything written after this call, including messages from
            // the code under test, lands in the returned writer, and the input string answers any
            // prompt read from the console.
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            return output;
        }

        private static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 20 s, because the clearing tests do not assume the work
            // is finished when the call returns; the final check fails the test if the condition
            // never came true.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void MergeUniversalProjectionImagesTitledFromTheTagsInEachFormat()
        {
            var project = NewProject();
            // Three rings at 0, 1.2 and 2.4 m, two per merged image, give two outputs: rings 1-2
            // as K0+000.000-K0+002.400 and ring 3 alone as K0+002.400-K0+003.600.
            var tags = new[] { RingTag(1, 0, 0), RingTag(2, 1.2, 60), RingTag(3, 2.4, 120) };
            File.WriteAllText(Path.Combine(project.ScanDirectory.FullName, "tags.tag"), JsonConvert.SerializeObject(tags));
            var files = new List<FileSystemInfo>();
            foreach (var tag in tags)
            {
                // These images are named by ring number only, so the mileages in the titles can
                // come only from the tags.tag file written above.
                var file = Path.Combine(project.ImageDirectory.FullName, $"{tag.RingNumber:0000}.png");
                WriteImage(file, Color.Gray);
                files.Add(new FileInfo(file));
            }
            var output = CaptureConsole("");

            foreach (var format in new[] { ".tiff", ".png", ".bmp" })
            {
                HorseshoeTunnel.BatchMergeUniversalProjectionImage(project, project.ReportsDirectory.FullName, files.ToArray(), "1号线", "张三", new DateTime(2024, 5, 6), 2, 1.0, format);

                // Two 40 px images side by side plus 200 px of border give 280 px; the 60 px
                // height plus 600 px gives 660 px.
                Assert.Equal(new Size(40 * 2 + 200, 60 + 600), SizeOf(Path.Combine(project.ReportsDirectory.FullName, "K0+000.000-K0+002.400" + format)));
                using (var last = new Bitmap(Path.Combine(project.ReportsDirectory.FullName, "K0+002.400-K0+003.600" + format)))
                {
                    Assert.Equal(Color.Gray.ToArgb(), last.GetPixel(120, 330).ToArgb()); //the last ring, alone in the second image
                }
            }
            // Two merged images for each of the three formats, and nothing else in the reports
            // folder.
            Assert.Equal(6, project.ReportsDirectory.GetFiles().Length);
            // An empty console means the merge printed no warning and asked nothing.
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void MergeUniversalProjectionRefusesAnImagePast2Gb()
        {
            var project = NewProject();
            var files = new FileSystemInfo[2];
            for (var i = 0; i < files.Length; i++)
            {
                files[i] = new FileInfo(Path.Combine(project.ImageDirectory.FullName, $"{i + 1:0000}.png"));
                WriteImage(files[i].FullName, Color.Gray);
            }
            var output = CaptureConsole("");

            // A million rings per image is enough for the planned canvas to pass the 2 GB limit,
            // although only two ring images exist.
            HorseshoeTunnel.BatchMergeUniversalProjectionImage(project, project.ReportsDirectory.FullName, files, "", "", DateTime.Now, 1000000);

            Assert.Contains("拼接后影像文件大于2Gb", output.ToString());
            Assert.Empty(project.ReportsDirectory.GetFiles());
        }

        [Fact]
        public void MergeTrackBaltImagesOfTheRingsAndStopWhenTheCountsDiffer()
        {
            var project = NewProject();
            var tags = new[] { RingTag(1, 0, 0), RingTag(2, 1.2, 60), RingTag(3, 2.4, 120) };
            foreach (var tag in tags)
            {
                WriteImage(Path.Combine(project.TrackDirectory.FullName, $"{tag.StartMileageFormatString}_{tag.RingNumber:0000}.png"), Color.DimGray);
            }
            // Only two of the three rings get an .rls record, so the image count (3) and record
            // count (2) differ and the merge must stop with a message and write no .tiff.
            WriteRing(project, tags[0]);
            WriteRing(project, tags[1]);
            var output = CaptureConsole("");

            TrackBalt.BatchMergeTrackBaltImages(project, "1号线", new DateTime(2024, 5, 6), "张三", 2);

            Assert.Contains("影像数量与.rls文件数量不一致", output.ToString());
            Assert.Empty(project.TrackDirectory.GetFiles("*.tiff"));

            WriteRing(project, tags[2]);
            TrackBalt.BatchMergeTrackBaltImages(project, "1号线", new DateTime(2024, 5, 6), "张三", 2);

            // Here the output is .tiff, with the line name in front of the mileage range.
            Assert.Equal(new Size(40 * 2 + 200, 60 + 600), SizeOf(Path.Combine(project.TrackDirectory.FullName, "1号线K0+000.000-K0+002.400.tiff")));
            Assert.Equal(new Size(40 * 2 + 200, 60 + 600), SizeOf(Path.Combine(project.TrackDirectory.FullName, "1号线K0+002.400-K0+003.600.tiff")));

            //the last ring's image missing (another's in its place): the rings before it are merged all the same
            File.Delete(Path.Combine(project.TrackDirectory.FullName, "K0+002.400_0003.png"));
            // Ring 4's image keeps the image count at three, matching the three records, so the
            // count check passes while ring 3 has no image.
            WriteImage(Path.Combine(project.TrackDirectory.FullName, "K0+003.600_0004.png"), Color.DimGray);
            // With three rings per image, the expected output is named for rings 1 and 2 only, yet
            // its canvas is sized for three (40 * 3 + 200 px); the new line name keeps it apart
            // from the earlier files.
            TrackBalt.BatchMergeTrackBaltImages(project, "2号线", new DateTime(2024, 5, 6), "张三", 3);
            Assert.Equal(new Size(40 * 3 + 200, 60 + 600), SizeOf(Path.Combine(project.TrackDirectory.FullName, "2号线K0+000.000-K0+002.400.tiff")));
        }

        [Fact]
        public void MergeMetroCircleOrthoImagesOfTheRings()
        {
            var project = NewProject();
            var tags = new[] { RingTag(1, 0, 0), RingTag(2, 1.2, 60), RingTag(3, 2.4, 120) };
            foreach (var tag in tags)
            {
                WriteImage(Path.Combine(project.ImageDirectory.FullName, $"{tag.StartMileageFormatString}_{tag.RingNumber:0000}.png"), Color.SlateGray);
                WriteRing(project, tag);
            }
            var output = CaptureConsole("");

            MetroCircleRing.BatchMergeMetroCircleOrthoImages(project, "1号线", "张三", new DateTime(2024, 5, 6), 2, 1, "png");

            // Ortho outputs also carry the group's first and last ring numbers in brackets.
            Assert.Equal(new Size(40 * 2 + 200, 60 + 600), SizeOf(Path.Combine(project.ImageDirectory.FullName, "1号线K0+000.000-K0+002.400(0001-0002).png")));
            Assert.Equal(new Size(40 * 2 + 200, 60 + 600), SizeOf(Path.Combine(project.ImageDirectory.FullName, "1号线K0+002.400-K0+003.600(0003-0003).png")));
            // The merged files share the folder with the ring images, but the ordered single-image
            // listing must still find exactly the three ring images.
            Assert.Equal(3, project.GetOrderdSingleOrthoImageFiles().Length);
            Assert.Equal("", output.ToString());

            //the last ring's image missing (another's in its place): the rings before it are merged all the same
            File.Delete(Path.Combine(project.ImageDirectory.FullName, "K0+002.400_0003.png"));
            WriteImage(Path.Combine(project.ImageDirectory.FullName, "K0+003.600_0004.png"), Color.SlateGray);
            MetroCircleRing.BatchMergeMetroCircleOrthoImages(project, "2号线", "张三", new DateTime(2024, 5, 6), 3, 1, "png");
            Assert.True(File.Exists(Path.Combine(project.ImageDirectory.FullName, "2号线K0+000.000-K0+002.400(0001-0002).png")));
        }

        [Fact]
        public void MergeMetroCircleOrthoImagesMarksTheRingDislocationWhereItIs()
        {
            var project = NewProject();
            var tags = new[] { RingTag(1, 0, 0), RingTag(2, 1.2, 60) };
            foreach (var tag in tags)
            {
                tag.DefDiameter = 0.3; //the whole circle is 628 rows at 1.5 mm
                // The new bitmap is left blank, so any DarkOrange pixel found later was drawn by
                // the dislocation mark.
                using (var bitmap = new Bitmap(100, 628))
                {
                    bitmap.Save(Path.Combine(project.ImageDirectory.FullName, $"{tag.StartMileageFormatString}_{tag.RingNumber:0000}.png"), ImageFormat.Png);
                }
                //100°-150° clockwise from the crown: the lower right, rows 352-439 (the right side is the upper half)
                var dislocation = tag.RingNumber == 1 ? new[] { 150.0, 100, 0.5, 20 } : new[] { double.NaN, double.NaN, double.NaN, double.NaN };
                // Ring 2 gets four NaN values instead of a dislocation, and the checks look only
                // at ring 1's part of the canvas.
                File.WriteAllText(Path.Combine(project.SliceDirectory.FullName, $"{tag.StartMileageFormatString}_{tag.RingNumber:0000}.rls"), JsonConvert.SerializeObject(new { TagRecord = tag, RingDislocation = dislocation }));
            }
            CaptureConsole("");

            // Empty line and author names leave the mileage range at the start of the file name;
            // the final true is the argument this test adds over the plain merge.
            MetroCircleRing.BatchMergeMetroCircleOrthoImages(project, "", "", new DateTime(2024, 5, 6), 2, 1, "bmp", true);

            using (var merged = new Bitmap(Path.Combine(project.ImageDirectory.FullName, "K0+000.000-K0+002.400(0001-0002).bmp")))
            {
                Assert.Equal(Color.DarkOrange.ToArgb(), merged.GetPixel(190, 396).ToArgb()); //the mark 10 px before the end of the ring's image
                Assert.NotEqual(Color.DarkOrange.ToArgb(), merged.GetPixel(190, 832).ToArgb()); //not on the left side
            }
        }

        private static ProjectDirectory ProjectWithPointClouds(out string[] clouds, out string annotation)
        {
            var project = NewProject();
            var scan = project.ScanDirectory.FullName;
            // An empty raw scan that neither clearing routine may delete.
            File.WriteAllBytes(Path.Combine(scan, "scan_0000.zfs"), new byte[0]);
            File.WriteAllText(project.LasFile.FullName, "las");
            File.WriteAllText(Path.Combine(scan, "scan_0000.las"), "las");
            // Potree outputs are folders, which is why Exists below accepts files and folders
            // alike.
            Directory.CreateDirectory(Path.Combine(project.PotreeFile.FullName, "data"));
            Directory.CreateDirectory(Path.Combine(scan, "scan_0000.potree"));
            annotation = Path.Combine(scan, "scan_0000.potree", "annotations.json");
            File.WriteAllText(annotation, "[]");
            // The four point-cloud outputs that clearing must remove; the annotation file sits
            // inside the per-scan potree folder.
            clouds = new[] { project.LasFile.FullName, Path.Combine(scan, "scan_0000.las"), project.PotreeFile.FullName, Path.Combine(scan, "scan_0000.potree") };
            return project;
        }

        private static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        [Fact]
        public void ClearLasAndPotreeDeletesThePointCloudsOnlyAfterYes()
        {
            var project = ProjectWithPointClouds(out var clouds, out _);
            // Answering n must leave every cloud in place.
            CaptureConsole("n\n");

            Las.ClearLasAndPotree(project);

            Assert.All(clouds, c => Assert.True(Exists(c)));

            var output = CaptureConsole("y\n");
            Las.ClearLasAndPotree(project);

            WaitFor(() => output.ToString().Contains("清除点云完毕！"));
            Assert.All(clouds, c => Assert.False(Exists(c)));
            Assert.True(File.Exists(Path.Combine(project.ScanDirectory.FullName, "scan_0000.zfs")));
        }

        [Fact]
        public void ClearPotreeAnnotationDeletesTheAnnotationsOnlyAfterYes()
        {
            var project = ProjectWithPointClouds(out var clouds, out var annotation);
            CaptureConsole("n\n");

            Las.ClearPotreeAnnotation(project);

            Assert.True(File.Exists(annotation));

            var output = CaptureConsole("y\n");
            Las.ClearPotreeAnnotation(project);

            WaitFor(() => output.ToString().Contains("清除点云注记完毕！"));
            Assert.False(File.Exists(annotation));
            // Clearing annotations keeps the point clouds, including the potree folder that held
            // the file.
            Assert.All(clouds, c => Assert.True(Exists(c)));
        }

        [Fact]
        public void TagRules()
        {
            var tags = new List<Tag> { RingTag(2, 1.2, 4960), RingTag(1, 0, 4900), RingTag(3, 2.4, 5020) };
            // Prints each tag as mileage@file:column.
            string Lines(List<Tag> list) => string.Join(" ", list.Select(t => $"{t.Mileage:0.0}@{t.FileIndex}:{t.ColIndex}"));

            // 按间隔插值扫描线（跨文件），按里程增减方向排序；无间隔时取标记本身；超出已标记范围时为空
            Assert.Equal("0.0@0:4900 0.6@0:4930 1.2@0:4960 1.8@0:4990 2.4@1:20", Lines(Tag.InterpolateTagByMileage(tags, MileageOrder.Increase, 0, 2.4, 0.6)));
            Assert.Equal("2.4@1:20 1.8@0:4990 1.2@0:4960 0.6@0:4930 0.0@0:4900", Lines(Tag.InterpolateTagByMileage(tags, MileageOrder.Decrease, 2.4, 0, 0.6)));
            Assert.Equal("1.8@0:4990", Lines(Tag.InterpolateTagByMileage(tags, MileageOrder.Increase, 1.8, 1.8, 1)));
            // Without a step only the marked tags inside 0.5-2.4 m come back, so the tag at 0 m is
            // dropped.
            Assert.Equal("1.2@0:4960 2.4@1:20", Lines(Tag.InterpolateTagByMileage(tags, MileageOrder.Increase, 0.5, 2.4)));
            // 3 m lies past the last tag at 2.4 m, so nothing is returned.
            Assert.Empty(Tag.InterpolateTagByMileage(tags, MileageOrder.Increase, 0, 3, 0.6));
            Assert.Null(Tag.InterpolateTagByMileage(null, MileageOrder.Increase, 0, 1));

            // 全局扫描线号范围：先到达的标记在前
            Tag.CalculateUniformColIndex(MileageOrder.Increase, tags[2], tags[1], out var start, out var end);
            // Argument order does not matter: with increasing mileage ring 1's line (4900) comes
            // first and ring 3's (5020) last, and decreasing mileage swaps them.
            Assert.Equal((4900, 5020), (start, end));
            Tag.CalculateUniformColIndex(MileageOrder.Decrease, tags[1], tags[2], out start, out end);
            Assert.Equal((5020, 4900), (start, end));

            // Metres become kilometres plus metres, three decimals by default (12345.6784 gives
            // K12+345.678); metres are padded to three digits (12.4 gives K0+012), and a negative
            // value puts the sign before K.
            Assert.Equal("K12+345.678", Tag.ConvertFormatMileageString(12345.6784, 0));
            Assert.Equal("K12+345.68", Tag.ConvertFormatMileageString(12345.678, 1, 2));
            Assert.Equal("K0+012", Tag.ConvertFormatMileageString(12.4, 0, 0));
            Assert.Equal("-K0+005.5", Tag.ConvertFormatMileageString(-5.5, 0, 1));

            // 标记文件：无文件时为null；写回后按扫描顺序读出
            var project = NewProject();
            Assert.Null(Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNAscending));
            // A null entry and a tag at column 5040 of file 0 test the writer: the null is dropped
            // and, at 5000 lines a file, 5040 comes back as column 40 of file 1.
            tags.Add(null);
            tags.Add(new Tag(5040, 0) { RingNumber = 4, Mileage = 3.6 });
            Tag.SerializeToTagFile(project, tags, true, 5000);
            Assert.Equal("0.0@0:4900 1.2@0:4960 2.4@1:20 3.6@1:40", Lines(Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNAscending)));
            // Descending order returns the same tags reversed.
            Assert.Equal(new[] { 4, 3, 2, 1 }, Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNDescending).Select(t => t.RingNumber));
            // Fields besides ring and mileage, such as DefWidth, survive the round trip.
            Assert.Equal(1.2, Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNAscending)[1].DefWidth);
            // 写回时标记保持其全局扫描线（每文件5000线）
            Tag.SerializeToTagFile(project, tags, true, 1000);
            Assert.Equal("0.0@0:4900 1.2@0:4960 2.4@1:20 3.6@1:40", Lines(Tag.LoadTagFile(project.ScanDirectory, ScanOrder.FwdRwdNAscending)));
        }
    }
}
