/*
 * Tests video export from a temporary project, end to end. Each test builds a fresh project, fills
 * it with scan data from ProfileScanner or with single-colour TIFF images, and then runs
 * BatchExportPerspectiveVideo or one of its frame or label helpers. The videos it produces are
 * checked with the ffprobe and ffmpeg command-line tools, which must be on the path: one counts
 * the frames and the other averages the colour of the first frame. Several tests redirect Console
 * output to a StringWriter and assert on what was written, so the export's messages are part of
 * what is checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using ScannerStandIn;
using Talrodex.Core;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class VideoTests
    {
        /// <summary>
        /// A new GUID-named folder under the system temp path keeps each test's files apart from
        /// every other run; nothing here deletes it afterwards.
        /// </summary>
        private static ProjectDirectory NewProject()
        {
            return new ProjectDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Every test uses these camera settings; the frame counts and pixel positions asserted
        /// below are worked from the 160x120 frame, FOV 90, FarViewDistance 1.7 and FrameSpeed
        /// 0.35.
        /// </summary>
        private static PerspectiveCameraParameter Camera(PerspectiveCameraCode code)
        {
            return new PerspectiveCameraParameter
            {
                CameraCode = code, FrameWidth = 160, FrameHeight = 120, FrameRate = 10, BitRate = 200000,
                FOV = 90, FarViewDistance = 1.7, FrameSpeed = 0.35
            };
        }

        /// <summary>
        /// The ring is built by serialising an anonymous object and deserialising it as
        /// MetroCircleRing, so its values are set through JSON property names. Only the last
        /// RingDislocation element and FitDiameterDiff vary between the rings in these tests.
        /// </summary>
        private static MetroCircleRing Ring(int number, double mileage, double diameterDiff, double dislocation)
        {
            var tag = new Tag(0, 0) { RingNumber = number, Mileage = mileage, DefWidth = 1.5 };
            return JsonConvert.DeserializeObject<MetroCircleRing>(JsonConvert.SerializeObject(new
            {
                TagRecord = tag, FitDiameter = 5.5, FitDiameterDiff = diameterDiff, RingDislocation = new[] { 30.0, 45.0, 0.8, dislocation }
            }));
        }

        /// <summary>Frames ffprobe counts in a video file.</summary>
        private static int CountFrames(string file)
        {
            // -count_frames makes ffprobe decode the first video stream, so nb_read_frames is the
            // number of frames actually read, and csv=p=0 prints that number alone.
            var info = new ProcessStartInfo("ffprobe", $"-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 \"{file}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so the process cannot
                // stall on a full output pipe while the test waits for it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // int.Parse throws if ffprobe printed nothing, so a missing or unreadable video
                // ends the test with an exception rather than a frame count.
                return int.Parse(output.Trim());
            }
        }

        /// <summary>Mean colour (r, g, b) of a video's first frame.</summary>
        private static double[] FirstFrameColour(string file)
        {
            // Only the first frame is decoded, as raw rgb24 written to standard output: three
            // bytes per pixel, in the order red, green, blue.
            var info = new ProcessStartInfo("ffmpeg", $"-v error -i \"{file}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                var bytes = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(bytes);
                process.WaitForExit();
                var data = bytes.ToArray();
                // For each channel c this averages byte c of every pixel triple; a 160x120 frame
                // gives 57600 bytes, so each average covers 19200 pixels. Empty output leaves
                // Average with an empty sequence, and it throws.
                return Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, data.Length / 3).Average(i => (double)data[i * 3 + c])).ToArray();
            }
        }

        private static void SaveTiff(string file, Color colour)
        {
            // The 200x180 size is the one the side-video frame counts in the last test are worked
            // from.
            using (var bitmap = new Bitmap(200, 180))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(colour);
                }
                bitmap.Save(file, ImageFormat.Tiff);
            }
        }

        [Fact]
        public void ForwardVideoHasAFrameForEachStepThroughTheScannedRings()
        {
            var project = NewProject();
            // Scan writes a scan of 1.5 m rings into the project's scan directory, with the first
            // joint at 0.5 m; the tag mileages in the comment below come from these two values.
            ProfileScanner.Scan(new TunnelModel { RingWidth = 1.5 }, new ScanRun { PointsPerLine = 180, FirstJointMileage = 0.5 }, project.ScanDirectory.FullName);
            var output = new StringWriter();
            // Console stays redirected after the test ends, so any later export output in this
            // process also goes to this writer.
            Console.SetOut(output);

            var rings = new[] { Ring(1, 0.5, 0.01, 5), Ring(2, 2.0, 0.05, 12) };
            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 180, Camera(PerspectiveCameraCode.Forward),
                rings, true, "tester", 0, 100, "job", false);

            // An empty capture means this export wrote no message at all.
            Assert.Equal("", output.ToString());
            // tags at 0.5, 2.0, 3.5 and 5.0 m; the view starts 1 m (FOV 90°) before the first, 1.7 m seen ahead, 0.35 m a frame:
            // 2 + 4 + 4 frames while reading the rings, then 4 + 4 through the last two rings, every step from -0.5 m to 5.45 m
            Assert.Equal(18, CountFrames(project.GetVideoFileInfo(PerspectiveCameraCode.Forward).FullName));

            // a frame step longer than a ring: a frame at -0.5, 1.5, 3.5 and 5.5 m, and the export ends
            var fast = Camera(PerspectiveCameraCode.Forward);
            // A 2.0 m step is longer than the 1.5 m ring, so a single frame can pass over a whole
            // ring.
            fast.FrameSpeed = 2.0;
            // The export runs on a background thread joined with a 60 s limit, so an export that
            // never returns fails the assertion below and does not keep the test process alive.
            var export = new System.Threading.Thread(() =>
                PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 180, fast, rings, true, "tester", 0, 100, "job", false)) { IsBackground = true };
            export.Start();
            Assert.True(export.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal(4, CountFrames(project.GetVideoFileInfo(PerspectiveCameraCode.Forward).FullName));
        }

        [Fact]
        public void ForwardVideoWithoutRingsRunsToTheEndTheSameEachTimeAndEitherWay()
        {
            var project = NewProject();
            ProfileScanner.Scan(new TunnelModel { RingWidth = 1.5 }, new ScanRun { PointsPerLine = 180, FirstJointMileage = 0.5 }, project.ScanDirectory.FullName);
            var video = project.GetVideoFileInfo(PerspectiveCameraCode.Forward).FullName;
            var frames = new List<int>();
            var colours = new List<double[]>();
            // Every call exports with no rings and then reads the same video path. Each entry in
            // frames and colours therefore describes the latest export.
            void Export(ScannerWorkStatus status)
            {
                PerspectiveCamera.BatchExportPerspectiveVideo(project, status, 0, 180, Camera(PerspectiveCameraCode.Forward), null, false, "tester", 0, 100, "", false);
                frames.Add(CountFrames(video));
                colours.Add(FirstFrameColour(video));
            }

            Export(new ScannerWorkStatus());
            Export(new ScannerWorkStatus()); // a second export, as the program makes one after another
            // the same scan with its mileage decreasing along the lines
            var tagFile = Path.Combine(project.ScanDirectory.FullName, "tags.tag");
            var tags = JsonConvert.DeserializeObject<List<Tag>>(File.ReadAllText(tagFile));
            tags.ForEach(t => t.Mileage = 10 - t.Mileage);
            File.WriteAllText(tagFile, JsonConvert.SerializeObject(tags));
            // With a ZF scanner the decreasing order is accepted, unlike the Leica case in the
            // next test.
            Export(new ScannerWorkStatus { ScannerType = Scanner.ZF, MileageOrder = MileageOrder.Decrease });

            // tags over 4.5 m, less than the 5 m blocks read without rings
            Assert.InRange(frames[0], 10, 30);
            // All three exports, including the one with reversed mileage, must give the same frame
            // count as the first.
            Assert.Equal(new[] { frames[0], frames[0], frames[0] }, frames);
            // Only the red channel is compared, within 2 of the first export's mean.
            Assert.All(colours, c => Assert.InRange(c[0], colours[0][0] - 2, colours[0][0] + 2)); // the tunnel ahead in each
        }

        [Fact]
        public void ForwardVideoNeedsTwoTagsAndIncreasingMileageOnALeicaScanner()
        {
            var project = NewProject();
            var output = new StringWriter();
            Console.SetOut(output);
            var camera = Camera(PerspectiveCameraCode.Forward);

            // The first export runs with no tag file written at all, and the second with a file
            // holding a single tag. Each run must log the message once, which is why 2 lines are
            // counted.
            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 180, camera, null, false, "", 0, 10);
            File.WriteAllText(Path.Combine(project.ScanDirectory.FullName, "tags.tag"), "[{\"ColIndex\":5,\"FileIndex\":0,\"Mileage\":0.1}]");
            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 180, camera, null, false, "", 0, 10);
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l.Contains("标记文件少于2个，无法渲染前视图漫游视频！")));

            // Two tags pass the count check, so the export goes on to the scanner check. A Leica
            // scanner set to decreasing mileage then logs its message, and no video file is left
            // behind.
            File.WriteAllText(Path.Combine(project.ScanDirectory.FullName, "tags.tag"), "[{\"ColIndex\":5,\"FileIndex\":0,\"Mileage\":0.1},{\"ColIndex\":65,\"FileIndex\":0,\"Mileage\":1.3}]");
            var leica = new ScannerWorkStatus { ScannerType = Scanner.LeicaScanner, MileageOrder = MileageOrder.Decrease };
            PerspectiveCamera.BatchExportPerspectiveVideo(project, leica, 0, 180, camera, null, false, "", 0, 10);
            Assert.Contains("Leica扫描仪仅支持里程递增生成前视图漫游视频！", output.ToString());
            Assert.False(project.GetVideoFileInfo(PerspectiveCameraCode.Forward).Exists);
        }

        [Fact]
        public void ForwardFrameProjectsTheSlicesAheadOfTheViewPoint()
        {
            // a wall of radius 1 m around the view axis, intensity 100, from 1 m to 3 m ahead
            var slices = Enumerable.Range(0, 101).Select(k =>
            {
                // Row i is (sin i°, -cos i°), a unit circle sampled every degree that starts at
                // (0, -1).
                var coord = Matrix<double>.Build.Dense(360, 2, (i, c) => c == 0 ? Math.Sin(i * Math.PI / 180) : -Math.Cos(i * Math.PI / 180));
                // Slice k lies at 1.0 + 0.02k m, so k from 0 to 100 covers 1 m to 3 m ahead of
                // mileage 0.
                return new Slice(k, 1.0 + k * 0.02, coord, Enumerable.Repeat((byte)100, 360).ToArray(), 360, 360, null);
            }).ToList();
            var queue = new Queue<List<Slice>>();
            // The renderer takes a queue of slice batches; here it holds one batch with all 101
            // slices.
            queue.Enqueue(slices);
            var camera = Camera(PerspectiveCameraCode.Forward);

            var frame = PerspectiveCamera.RenderSliceForwardFrame(queue, 0.0, camera, null, "K0+000.00", "", false);
            var moved = PerspectiveCamera.RenderSliceForwardFrame(queue, 2.5, camera, null, "K0+002.50", "", false);

            Assert.Equal(0.0, frame.mileage);
            Assert.Equal(new Size(160, 120), frame.bmp.Size);
            // the wall seen 1 m to 2.7 m ahead lies 80 / distance pixels from the centre (80, 60), nothing inside 29 pixels
            Func<Bitmap, int, int, bool> wall = (bmp, x, y) => bmp.GetPixel(x, y).ToArgb() == Color.FromArgb(100, 100, 100).ToArgb();
            // A slice 2 m ahead has radius 80 / 2 = 40 pixels, so these points lie right, left and
            // above the centre at that radius.
            Assert.True(wall(frame.bmp, 80 + 40, 60));
            Assert.True(wall(frame.bmp, 80 - 40, 60));
            Assert.True(wall(frame.bmp, 80, 60 - 40));
            // x from 60 to 99 on row 60 is within 20 pixels of the centre, inside the 29-pixel
            // radius of the farthest slice seen (80 / 2.7).
            Assert.DoesNotContain(Enumerable.Range(60, 40), x => wall(frame.bmp, x, 60));
            // from 2.5 m the slices left ahead are under 0.5 m away: nothing is drawn
            Assert.DoesNotContain(Enumerable.Range(0, 160 * 90), p => wall(moved.bmp, p % 160, p / 160));
        }

        [Fact]
        public void RingLabelsColourTheRingAtTheViewPointByItsValues()
        {
            // Ring 1 has FitDiameterDiff 0.07 and dislocation 15, while ring 2 has 0.01 and 25.
            // The colours asserted below come from these values.
            var rings = new[] { Ring(1, 0.5, 0.07, 15), Ring(2, 2.0, 0.01, 25) };
            // The bitmap is passed by ref, so the method may replace it; label returns whatever
            // image the variable holds afterwards.
            Func<double, bool, Bitmap> label = (viewZ, isLable) =>
            {
                var image = new Bitmap(320, 240, PixelFormat.Format24bppRgb);
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                }
                PerspectiveCamera.AddMetroCircleRingLabelInPlace(ref image, viewZ, rings, "K0+001.000", "job", isLable, "tester");
                return image;
            };
            // the circles of ring width, dislocation and mileage in the label box, at (201, 68), (201, 98) and (201, 128)
            Func<Bitmap, int[]> circles = image => new[] { 68, 98, 128 }.Select(y => image.GetPixel(201, y).ToArgb()).ToArray();
            int red = Color.Red.ToArgb(), yellow = Color.Yellow.ToArgb(), green = Color.Green.ToArgb(), white = Color.White.ToArgb();

            // At 1.0 m ring 1 gives red for diameter difference 0.07 and yellow for dislocation
            // 15; at 2.6 m ring 2 gives green for 0.01 and red for 25.
            Assert.Equal(new[] { red, yellow, green }, circles(label(1.0, true)));
            Assert.Equal(new[] { green, red, green }, circles(label(2.6, true)));
            Assert.Equal(new[] { green, green, green }, circles(label(9.0, true)));
            // With isLable false the circles are not drawn and the pixels keep the white
            // background.
            Assert.Equal(new[] { white, white, white }, circles(label(1.0, false)));
            // the location bar and the copyright are drawn either way
            Assert.Equal(Color.DimGray.ToArgb(), label(1.0, false).GetPixel(100, 217).ToArgb());
            Assert.Equal(Color.DodgerBlue.ToArgb(), label(1.0, false).GetPixel(300, 212).ToArgb());
        }

        [Fact]
        public void SideVideosPanAcrossTheImagesInScanOrder()
        {
            var project = NewProject();
            // The image directory gets two images, red then blue, and the track directory three:
            // red, blue and lime.
            SaveTiff(Path.Combine(project.ImageDirectory.FullName, "a.tiff"), Color.Red);
            SaveTiff(Path.Combine(project.ImageDirectory.FullName, "b.tiff"), Color.Blue);
            SaveTiff(Path.Combine(project.TrackDirectory.FullName, "a.tiff"), Color.Red);
            SaveTiff(Path.Combine(project.TrackDirectory.FullName, "b.tiff"), Color.Blue);
            SaveTiff(Path.Combine(project.TrackDirectory.FullName, "c.tiff"), Color.Lime);

            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 90, Camera(PerspectiveCameraCode.Left), null, false, "", 0, 0);
            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus { ScanOrder = ScanOrder.FwdRwdNDescending }, 0, 90,
                Camera(PerspectiveCameraCode.Rearward), null, false, "", 0, 0);

            // 200 x 180 images, rows 0-90 (0°-90°) shown 120 pixels wide, 20 pixels a frame:
            // 4 frames within each image and 6 across each joint
            var left = project.GetVideoFileInfo(PerspectiveCameraCode.Left).FullName;
            var rearward = project.GetVideoFileInfo(PerspectiveCameraCode.Rearward).FullName;
            // Two images give 4 + 6 + 4 = 14 frames. Three images give 24, which shows the
            // rearward export reads from the track directory.
            Assert.Equal(4 + 6 + 4, CountFrames(left));
            Assert.Equal(4 + 6 + 4 + 6 + 4, CountFrames(rearward));
            // The left video opens on red, while the rearward video with FwdRwdNDescending opens
            // on lime (green above 200), so its images are read from c down to a.
            Assert.True(FirstFrameColour(left)[0] > 200);
            Assert.True(FirstFrameColour(rearward)[1] > 200);

            // no images, no video
            Directory.GetFiles(project.ImageDirectory.FullName, "*.tiff").ToList().ForEach(File.Delete);
            // With the image directory emptied, the LeftDown export must not create its video
            // file.
            PerspectiveCamera.BatchExportPerspectiveVideo(project, new ScannerWorkStatus(), 0, 90, Camera(PerspectiveCameraCode.LeftDown), null, false, "", 0, 0);
            Assert.False(File.Exists(project.GetVideoFileInfo(PerspectiveCameraCode.LeftDown).FullName));
        }
    }
}
