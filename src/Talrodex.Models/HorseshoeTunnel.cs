/*
 * Produces and assembles tunnel projection images in two batch steps.
 * BatchProcessUniversalProjection interpolates mileage tags over a range and, for each adjacent
 * pair, reads uniform scanner slices, saves a projection PNG named by mileage into the image
 * directory and saves a track ballast image, reporting progress per pair.
 * BatchMergeUniversalProjectionImage takes a set of image files, groups them, stitches each group
 * side by side with margins, labels each strip with the mileage of the tag whose ring number
 * matches the file name, and adds a title, scale bar, operator and date. Each merged sheet can be
 * downscaled and is saved as TIFF, PNG or BMP.
 */
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Talrodex.Core;
using Talrodex.ScannerService;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    /// <summary>
    /// isr
    /// </summary>
    public class HorseshoeTunnel
    {
        public static event Action<Progress> OnBatchProcessHorseshoeTunnel;
        public static void BatchProcessUniversalProjection(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, UniversalProjection projection, Point2D trackCenter, double standardGauge, double startMileage, double endMileage, double intervalOfMileage)
        {
            DirectoryInfo scanDirectory = projectDirectory.ScanDirectory;
            if (!Directory.Exists(scanDirectory.FullName))
            {
                YMessageBox.ShowWindow("未导入扫描文件或无法识别读取！请检查！", true);
                return;
            }
            // Tags are spaced by intervalOfMileage between the start and end mileage, in the
            // scan's mileage order.
            var tagList = Tag.InterpolateTagByMileage(Tag.LoadTagFile(scanDirectory, scannerWorkStatus.ScanOrder), scannerWorkStatus.MileageOrder, startMileage, endMileage, intervalOfMileage);
            // A null list passes this check, but the loop below then runs zero times because
            // comparing i with a null count is false.
            if (tagList != null && !tagList.Any())
            {
                return;
            }
            int rightTrackBaltIndex = scannerWorkStatus.RightTrackBaltIndex;
            int leftTrackBaltIndex = scannerWorkStatus.LeftTrackBaltIndex;
            ScannerReaderFactory scannerReaderFactory = new ScannerReaderFactory(scanDirectory, scannerWorkStatus);
            // Each pass handles the segment between tag i and tag i+1, so N tags yield N-1
            // processed segments.
            for (int i = 0; i < tagList?.Count; i++)
            {
                Tag tagBegin = tagList.ElementAtOrDefault(i);
                Tag tagEnd = tagList.ElementAtOrDefault(i + 1);
                // The last tag has no successor, which ends the loop.
                if (tagBegin == null || tagEnd == null)
                    break;
                try
                {
                    List<Slice> slices = scannerReaderFactory.GetUniformSlices(tagBegin, tagEnd, true, null, null);
                    // With increasing mileage the PNG is named after the segment's first tag,
                    // otherwise after its second tag.
                    string newFile = scannerWorkStatus.MileageOrder == MileageOrder.Increase ? Path.Combine(projectDirectory.ImageDirectory.FullName, $"{tagBegin.StartMileageFormatString}.png") : Path.Combine(projectDirectory.ImageDirectory.FullName, $"{tagEnd.StartMileageFormatString}.png");
                    Orthoprojection.SerializeUniversalProjectionImage(slices, projection, rightTrackBaltIndex, leftTrackBaltIndex, newFile);
                    TrackBalt.SaveTrackBaltImage(slices, tagBegin, scannerWorkStatus, projectDirectory.TrackDirectory, trackCenter, standardGauge);
                }
                catch (Exception ex)
                {
                    // A failing segment only shows a message; the loop goes on to the next pair
                    // and still reports progress.
                    YMessageBox.ShowWindow($"解算{tagBegin?.StartMileageFormatString}-{tagEnd?.EndMileageFormatString}时发生错误：\n{ex.Message}", true);
                }
                OnBatchProcessHorseshoeTunnel?.Invoke(new Progress() { Complete = i + 1, Total = tagList.Count, CurrentFile = tagBegin.EndMileageFormatString });
            }
        }
        public static void BatchMergeUniversalProjectionImage(ProjectDirectory projectDirectory, string imageFileDirectory, FileSystemInfo[] imageFiles, string headText, string worker, DateTime dateTime, int ringsInImage = 20, double imageScale = 1.00, string imageFormat = ".tiff")
        {
            // Loaded once to map ring numbers parsed from file names to mileage labels; a null
            // result just leaves raw file names as labels.
            List<Tag> tags = Tag.LoadTagFile(projectDirectory.ScanDirectory, projectDirectory.ScanOrder);
            List<Image> images = new List<Image>();
            // Images accumulate until the group holds ringsInImage files or the last file is
            // reached, e.g. 45 files with 20 per sheet give sheets of 20, 20 and 5.
            for (int i = 0; i < imageFiles.Count(); i++)
            {
                Image image = Image.FromFile(imageFiles[i].FullName);
                // Overwritten on each image, so at merge time it is the width of the group's last
                // image and sets the scale bar length.
                var ringWidth = image.Width;
                images.Add(image);
                if (images.Count == ringsInImage || i == imageFiles.Count() - 1)
                {
                    // First file of the current group, e.g. i=19 with 20 images gives index 0.
                    string exportFileNameBegin = Path.GetFileNameWithoutExtension(imageFiles[i + 1 - images.Count].FullName);
                    // Default end name is the file after the group, or the last file for the final
                    // group; both defaults are replaced when tags are found for the first or last
                    // strip.
                    string exportFileNameEnd = Path.GetFileNameWithoutExtension(imageFiles[Math.Min(i + 1, imageFiles.Count() - 1)].FullName);

                    //计算图像宽高
                    int imageWidth = 0;
                    int imageHeight = 0;
                    foreach (var ringImage in images)
                    {
                        imageWidth += ringImage.Width;
                        imageHeight = ringImage.Height > imageHeight ? ringImage.Height : imageHeight;
                    }
                    // A short final group is widened to a full sheet so every output has the same
                    // width, e.g. 5 strips of 500 px with 20 per sheet give 10000 px instead of
                    // 2500.
                    if (images.Count < ringsInImage)
                        imageWidth = images.First().Width * ringsInImage;
                    // Adds 100 px side margins and 300 px top and bottom margins, the latter
                    // holding the title and the labels, scale bar and signature.
                    imageWidth = imageWidth + 100 + 100;
                    imageHeight = imageHeight + 300 + 300;
                    // Caps the pixel count at 536,870,912, which at the Bitmap default of 4 bytes
                    // per pixel is 2 GiB; exceeding it frees the loaded images and abandons all
                    // remaining groups.
                    if ((long)imageWidth * imageHeight > 0x20000000L)
                    {
                        YMessageBox.ShowWindow($"拼接后影像文件大于2Gb，请减少单幅影像的标记号数量！", true);
                        images.ForEach(img => img.Dispose());
                        return;
                    }

                    //初始化拼接后图像
                    Bitmap bitmap = new Bitmap(imageWidth, imageHeight);
                    bitmap.SetResolution(96F, 96F);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        #region 拼接影像
                        int sumWidth = 100;
                        for (int j = 0; j < images.Count; j++)
                        {
                            var ringImage = images[j];
                            // Strips are laid left to right starting at the left margin and below
                            // the top margin; the label box sits directly beneath each strip.
                            graphics.DrawImage(ringImage, sumWidth, 300);
                            RectangleF rectangle = new RectangleF(sumWidth, 300 + ringImage.Height, ringImage.Width, 300);

                            //添加标记号
                            string ringNumString = Path.GetFileNameWithoutExtension(imageFiles[i + 1 + j - images.Count].FullName);
                            int.TryParse(ringNumString, out int ringNumber);
                            var tag = (tags != null) ? tags.FirstOrDefault(t => t.RingNumber == ringNumber) : null;
                            if (tag != null)
                            {
                                using (Font ringFont = new Font("微软雅黑", 30))
                                using (StringFormat ringFormat = new StringFormat() { Alignment = StringAlignment.Center })
                                    graphics.DrawString(tag.MiddleMileageFormatString, ringFont, Brushes.Black, rectangle, ringFormat);
                                // The first and last tagged strips rename the sheet with their
                                // start and end mileage.
                                if (j == 0)
                                {
                                    exportFileNameBegin = tag.StartMileageFormatString;
                                }
                                if (j == images.Count - 1)
                                {
                                    exportFileNameEnd = tag.EndMileageFormatString;
                                }
                            }
                            else
                                using (Font ringFont = new Font("微软雅黑", 30))
                                using (StringFormat ringFormat = new StringFormat() { Alignment = StringAlignment.Near })
                                    graphics.DrawString(ringNumString, ringFont, Brushes.Black, rectangle, ringFormat);

                            sumWidth += ringImage.Width;
                        }

                        //添加题字
                        string places = exportFileNameBegin + "-" + exportFileNameEnd;
                        string title = headText + "激光扫描影像图（" + places + "）";
                        // The title spans the middle 80% of the width inside the top margin.
                        RectangleF titleRect = new RectangleF((int)(imageWidth * 0.1), 80, (int)(imageWidth * 0.8), 200);
                        StringFormat centerAlign = new StringFormat();
                        centerAlign.Alignment = StringAlignment.Center;
                        graphics.DrawString(title, new Font("黑体", 100), Brushes.Black, titleRect, centerAlign);

                        //添加比例尺
                        Pen bluePen = new Pen(Brushes.Blue, 3);
                        StringFormat stringFormat = new StringFormat();
                        stringFormat.Alignment = StringAlignment.Center;
                        string scaleString = "比例尺";
                        // The scale bar starts under the last four strips, or all of them if
                        // fewer, e.g. sheet width 10200 with four 500 px strips starts it at 8100.
                        var sub = images.Skip(Math.Max(0, images.Count() - 4));
                        int startDrawScaleWidth = imageWidth - 100 - sub.Sum(img => img.Width);
                        RectangleF scaleRect = new RectangleF(startDrawScaleWidth, imageHeight - 100, ringWidth, 100);
                        stringFormat.Alignment = StringAlignment.Center;
                        graphics.DrawString(scaleString, new Font("宋体", 30), Brushes.Black, scaleRect, stringFormat);
                        // A horizontal bar one strip wide at 200 px above the bottom, split at its
                        // midpoint, with three 50 px ticks rising from its ends and middle.
                        Point p1 = new Point(startDrawScaleWidth, imageHeight - 200);
                        Point p2 = new Point(startDrawScaleWidth + ringWidth / 2, imageHeight - 200);
                        Point p3 = new Point(startDrawScaleWidth + ringWidth, imageHeight - 200);
                        Point p4 = new Point(startDrawScaleWidth, imageHeight - 250);
                        Point p5 = new Point(startDrawScaleWidth + ringWidth / 2, imageHeight - 250);
                        Point p6 = new Point(startDrawScaleWidth + ringWidth, imageHeight - 250);
                        graphics.DrawLine(bluePen, p1, p2);
                        graphics.DrawLine(bluePen, p2, p3);
                        graphics.DrawLine(bluePen, p4, p1);
                        graphics.DrawLine(bluePen, p5, p2);
                        graphics.DrawLine(bluePen, p6, p3);

                        //添加操作员和日期
                        RectangleF rectWorker = new RectangleF((int)(imageWidth * 0.95 - 2000), imageHeight - 200, 2000, 100);
                        StringFormat stringFormatWorker = new StringFormat();
                        stringFormatWorker.Alignment = StringAlignment.Far;
                        graphics.DrawString(worker, new Font("宋体", 40), Brushes.Black, rectWorker, stringFormatWorker);
                        RectangleF rectDateTime = new RectangleF((int)(imageWidth * 0.95 - 600), imageHeight - 100, 600, 100);
                        StringFormat stringFormatDateTime = new StringFormat();
                        stringFormatDateTime.Alignment = StringAlignment.Far;
                        graphics.DrawString(dateTime.ToString("yyyy-MM-dd"), new Font("宋体", 40), Brushes.Black, rectDateTime, stringFormatDateTime);
                        #endregion
                    }

                    // Only downscales; when it does, the full-size bitmap is disposed after being
                    // copied into the smaller one, e.g. scale 0.5 halves both dimensions.
                    if (imageScale < 1.00)
                    {
                        using (Bitmap fullBitmap = bitmap)
                            bitmap = new Bitmap(fullBitmap, new Size((int)(imageWidth * imageScale), (int)(imageHeight * imageScale)));
                        bitmap.SetResolution(96f, 96f);
                    }

                    var newName = exportFileNameBegin + "-" + exportFileNameEnd + imageFormat;
                    var newNameFile = Path.Combine(imageFileDirectory, newName);
                    // Any other extension is still written as TIFF, while the file name keeps the
                    // given extension.
                    switch (imageFormat)
                    {
                        case ".tiff":
                            bitmap.Save(newNameFile, ImageFormat.Tiff);
                            break;
                        case ".png":
                            bitmap.Save(newNameFile, ImageFormat.Png);
                            break;
                        case ".bmp":
                            bitmap.Save(newNameFile, ImageFormat.Bmp);
                            break;
                        default:
                            bitmap.Save(newNameFile, ImageFormat.Tiff);
                            break;
                    }
                    bitmap.Dispose();
                    // Releases the group's images and empties the list so the next group starts
                    // fresh.
                    images.ForEach(img => img.Dispose());
                    images.Clear();
                }
            }
        }
    }
}
