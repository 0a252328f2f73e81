/*
 * Finds the two inner rail points and the track centre in one scan slice by sliding 8-point
 * windows outward from half the gauge. It then finds a catenary point and a vault point above that
 * centre. It builds a per-ring intensity strip from a list of slices and saves it as a PNG, and
 * later stitches saved ring images into annotated TIFF sheets. IdentifyCatenaryAndValut and
 * SaveTrackBaltImage take a track centre such as the one IdentifyTrackParameter returns, and
 * SaveTrackBaltImage uses its Y as the instrument height. The static EmptyTrackImage is set inside
 * CreateTrackBaltImage on its first successful build, and SaveTrackBaltImage never disposes it.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using MathNet.Spatial.Euclidean;
using NetTopologySuite.Features;
using NetTopologySuite.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Talrodex.Core;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    /// <summary>
    /// 轨道腰部识别
    /// </summary>
    public class TrackBalt
    {
        /// <summary>
        /// 如果轨道影像合并出错,创建一张空图片返回
        /// </summary>
        public static Bitmap EmptyTrackImage { get; private set; }

        /// <summary>
        /// 识别轨道参数
        /// </summary>
        /// <param name="slice"></param>
        /// <param name="trackCenter"></param>
        /// <param name="leftInTrackPoint"></param>
        /// <param name="rightInTrackPoint"></param>
        /// <param name="gauge"></param>
        public static void IdentifyTrackParameter(Slice slice, out Point2D trackCenter, out Point2D leftInTrackPoint, out Point2D rightInTrackPoint, double gauge = 1.435)
        {
            // All outputs start at the origin, so an invalid slice or a side whose search never
            // triggers leaves that point at (0,0).
            trackCenter = new Point2D(0, 0);
            leftInTrackPoint = new Point2D(0, 0);
            rightInTrackPoint = new Point2D(0, 0);

            //切片无效
            if (slice == null || slice.SrcScanPointNumber <= 0)
                return;


            //原始点云
            var xPts = slice.CoordX;
            var yPts = slice.CoordY;
            List<Point2D> srcPts = new List<Point2D>();
            // The loop bound comes from Coord2D.RowCount while the values come from CoordX and
            // CoordY, so those arrays need at least that many entries.
            for (int pi = 0; pi < slice.Coord2D.RowCount; pi++)
            {
                srcPts.Add(new Point2D(xPts[pi], yPts[pi]));
            }


            //滑动窗口步长
            int stepLength = 8;

            //设置窗口初始值
            double halfGauge = 0.48 * gauge;
            // The right search is seeded by the first point with X at least 0.48 of the gauge;
            // with the default 1.435 that threshold is about 0.689. If no point qualifies,
            // FirstOrDefault gives the default value.
            var extremePoint = srcPts.FirstOrDefault(pt => pt.X >= halfGauge);

            //上阈值
            double maxInGauge = extremePoint.X;
            double prevY = extremePoint.Y;
            // Windows start at 0, 8, 16, … and each covers 8 consecutive points; stopping below
            // count − 9 keeps GetRange inside the list.
            for (int i = 0; i < slice.SrcScanPointNumber - stepLength - 1; i += stepLength)
            {
                //窗口内位于半轨距以外的点
                var curPts = srcPts.GetRange(i, stepLength).Where(pt => Math.Abs(pt.X) >= halfGauge)?.ToList();
                // A window counts only if at least 4 of its 8 points lie outside half the gauge;
                // otherwise it is skipped and the reference X and Y stay unchanged.
                if (curPts.Count >= stepLength / 2)
                {
                    //当前窗口内接近与钢轨区域的最大点
                    double currentMax = curPts.Select(pt => pt.X).Max();
                    //邻轨高度特征
                    var currentMaxToDownY = curPts.Select(pt => pt.Y).Min();

                    //窗口内，y高度噪声
                    double yNoise = curPts.Select(pt => pt.Y).ToList().StdDev();


                    //窗口内增量
                    var difference = currentMax - maxInGauge;
                    // This is positive when the window's lowest Y lies below the previous
                    // reference Y; e.g. prevY −0.90 and window minimum −1.05 give 0.15.
                    var diffHeight = prevY - currentMaxToDownY;

                    //增量判定规则：水平增量与高度差均不小于10cm
                    if (difference >= 0.10 && diffHeight >= 0.1 && yNoise <= 0.2)              {
                        //做高度限定，和上一个窗口的高度相近(粗略判定相同轨道)
                        //确定轨道内点
                        var rightInGauge = srcPts.GetRange(0, i).Where(pt => pt.X >= halfGauge && Math.Abs(pt.Y - prevY) <= 0.016 ).OrderBy(point => point.X).FirstOrDefault();

                        rightInTrackPoint = new Point2D(Math.Round(rightInGauge.X, 4), Math.Round(rightInGauge.Y, 4));

                        break;
                    }
                    //窗口高度不低于下阈值，停止搜索
                    else if (currentMaxToDownY >= -0.3)
                    {
                        break;
                    }

                    // The next window is compared against this window's smallest X and smallest Y.
                    maxInGauge = curPts.Select(pt => pt.X).Min();
                    prevY = curPts.Select(pt => pt.Y).Min();
                }
            }

            //左轨从后往前搜索
            //设置窗口初始值
            var lExtremePoint = srcPts.LastOrDefault(pt => pt.X <= -1* halfGauge);
            maxInGauge = lExtremePoint.X;
            prevY = lExtremePoint.Y;
            // The first window starts at SrcScanPointNumber − 9 and each step moves back 8; window
            // i covers indices i to i+7.
            for (int i = slice.SrcScanPointNumber - stepLength - 1; i >= 0; i -= stepLength)
            {
                //窗口内位于半轨距以外的点
                var curPts = srcPts.GetRange(i, stepLength).Where(pt => Math.Abs(pt.X) >= halfGauge)?.ToList();
                // Here the test is strict, so at least 5 of the 8 points must lie outside half the
                // gauge.
                if (curPts.Count > stepLength / 2)
                {
                    //当前窗口内接近与钢轨区域的最大点
                    double currentMax = curPts.Select(pt => pt.X).Min();
                    //邻轨高度特征
                    var currentMaxToDownY = curPts.Select(pt => pt.Y).Min();


                    //窗口内，y高度噪声
                    double yNoise = curPts.Select(pt => pt.Y).ToList().StdDev();


                    //窗口内增量
                    var difference = maxInGauge - currentMax;
                    // difference grows as the window reaches further left; e.g. reference −0.70
                    // and window minimum −0.85 give 0.15.
                    var diffHeight = prevY - currentMaxToDownY;

                    //增量判定规则：水平增量与高度差均不小于10cm
                    if (difference >= 0.1 && diffHeight >= 0.1 && yNoise <= 0.2)
                    {
                        //做高度限定，和上一个窗口的高度相近(粗略判定相同轨道)
                        //确定轨道内点

                        var leftInGauge = srcPts.Skip(i).Where(pt => pt.X < -1 * halfGauge && Math.Abs(pt.Y - prevY) <= 0.016).OrderByDescending(point => point.X).FirstOrDefault();

                        leftInTrackPoint = new Point2D(Math.Round(leftInGauge.X, 4), Math.Round(leftInGauge.Y, 4));

                        break;
                    }
                    //窗口高度不低于下阈值，停止搜索
                    else if (currentMaxToDownY >= -0.3)
                    {
                        break;
                    }



                    // On the left, the reference becomes this window's largest X and largest Y.
                    maxInGauge = curPts.Select(pt => pt.X).Max();
                    prevY = curPts.Select(pt => pt.Y).Max();
                }

            }

            // The centre is the rounded midpoint of both inner points; e.g. (−0.7175, −1.2) and
            // (0.7185, −1.2) give (0.0005, −1.2). A side left at (0,0) pulls the centre toward the
            // origin.
            trackCenter = new Point2D(Math.Round((leftInTrackPoint.X + rightInTrackPoint.X) * 0.5, 4), Math.Round((leftInTrackPoint.Y + rightInTrackPoint.Y) * 0.5, 4));

        }

        /// <summary>
        /// 识别接触网与拱顶
        /// </summary>
        /// <param name="slice"></param>
        /// <param name="trackCenter"></param>
        /// <param name="hasCatenay"></param>
        /// <param name="catenaryPoint"></param>
        /// <param name="vaultPoint"></param>
        public static void IdentifyCatenaryAndValut(Slice slice, Point2D trackCenter, bool hasCatenay, out Point2D catenaryPoint, out Point2D vaultPoint)
        {
            // Both outputs stay (0,0) when the slice is invalid or no window qualifies.
            catenaryPoint = new Point2D(0, 0);
            vaultPoint = new Point2D(0, 0);

            //切片无效
            if (slice == null || slice.SrcScanPointNumber <= 0)
                return;

            //轨道中心上方的点
            List<Point2D> topPts = new List<Point2D>();
            var xPts = slice.CoordX;
            var yPts = slice.CoordY;
            // This loop is bounded by ScanPointNumber, not SrcScanPointNumber as in the rail
            // search.
            for (int pi = 0; pi < slice.ScanPointNumber; pi++)
            {
                double x = xPts[pi];
                double y = yPts[pi];
                // Candidates lie within 0.5 horizontally of the track centre and have absolute Y
                // above 1, not Y relative to the centre.
                if (Math.Abs(x - trackCenter.X) <= 0.5 && y > 1)
                {
                    topPts.Add(new Point2D(x, y));
                }
            }

            //接触网
            if (hasCatenay)
            {
                // Points are sorted by rising height, and each 10-point run is split into a lower
                // and an upper five. The first run whose median gap is at most 0.05 yields the
                // lowest point of its upper five. With fewer than 10 candidates the loop never
                // runs.
                var orderedPts = topPts.OrderBy(pt => pt.Y).ToList();
                for (int i = 0; i <= orderedPts.Count - 10; i++)
                {
                    var lowerPts = orderedPts.GetRange(i, 5);
                    var upperPts = orderedPts.GetRange(i + 5, 5);
                    if (upperPts.Select(pt => pt.Y).Median() - lowerPts.Select(pt => pt.Y).Median() <= 0.05)
                    {
                        catenaryPoint = orderedPts[i + 5];
                        break;
                    }
                }
                // Rounding to 4 decimals also applies to the unchanged (0,0) default when nothing
                // matched.
                catenaryPoint = new Point2D(Math.Round(catenaryPoint.X, 4), Math.Round(catenaryPoint.Y, 4));
            }

            //拱顶
            var vaultPts = topPts.OrderByDescending(pt => pt.Y - Math.Abs(pt.X - trackCenter.X)).ToList();
            if (vaultPts?.Count >= 6)
            {
                // Windows of 5 ranked points are tried while i < Count − 6; the first whose Y
                // spread is at most 0.05 gives its top-ranked point. With exactly 6 candidates
                // only i = 0 is tried.
                for (int i = 0; i < vaultPts.Count - 6; i++)
                {
                    var windowPts = vaultPts.GetRange(i, 5);
                    if (windowPts.Max(pt => pt.Y) - windowPts.Min(pt => pt.Y) <= 0.05)
                    {
                        vaultPoint = vaultPts[i];
                        break;
                    }
                }
                vaultPoint = new Point2D(Math.Round(vaultPoint.X, 4), Math.Round(vaultPoint.Y, 4));
            }
        }


        /// <summary>
        /// 保存隧道腰带展开图，DPI 96
        /// </summary>
        /// <param name="slices"></param>
        /// <param name="trackBaltCenterIndex">弓网腰部中心索引</param>
        /// <param name="trackStartIndex">起始点np 左轨开始点</param>
        /// <param name="trackEndIndex">结束点np</param>
        /// <param name="resolution"></param>
        private static Bitmap CreateTrackBaltImage(List<Slice> slices, int trackBaltCenterIndex, int trackStartIndex, int trackEndIndex, double resolution, double instrumentHeight, double standardGauge)
        {
            // The method returns null if any step inside the try throws.
            Bitmap outputImg = null;

            //切片为空
            if (slices is null)
            {
                // For a null list it returns EmptyTrackImage, which is still null until one build
                // has succeeded.
                return EmptyTrackImage;
            }
            //制作轨道影像
            try
            {
                // Scan angle and point count come from the first slice, and length is the absolute
                // mileage span from the first slice to the last.
                double scanAngle = slices.First().ScanAngle;
                int trackPointNumber = slices.First().ScanPointNumber;
                double length = Math.Abs(slices.Last().Mileage - slices.First().Mileage);
                int images_line = slices.Count;

                //左轨
                var imgArrayL = Matrix<double>.Build.Dense(trackEndIndex - trackBaltCenterIndex + 1, images_line);
                //右轨
                var imgArrayR = Matrix<double>.Build.Dense(trackEndIndex - trackBaltCenterIndex + 1, images_line);

                //搜素结束点前一点,索引起点
                int index = trackPointNumber - trackEndIndex - 1;
                int trackBaltCenterIndex_r = trackPointNumber - trackBaltCenterIndex - 1;
                for (int i = 0; i < images_line; i++)
                {
                    var lineArray = slices[i].Intensity;
                    for (int j = trackBaltCenterIndex; j < trackEndIndex; j++)
                    {
                        imgArrayL[j - trackBaltCenterIndex, i] = lineArray[j];
                    }
                    for (int j = trackBaltCenterIndex_r; j > index; j--)
                    {
                        imgArrayR[trackBaltCenterIndex_r - j, i] = lineArray[j];
                    }
                }

                // Both halves are interpolated with the same geometry parameters, so their row
                // counts come out from the same settings.
                var imgL = ImageEnhance.InterpolateMobile2DImage(imgArrayL, length, trackBaltCenterIndex, trackStartIndex, trackEndIndex, resolution, scanAngle, trackPointNumber, instrumentHeight, standardGauge);
                var imgR = ImageEnhance.InterpolateMobile2DImage(imgArrayR, length, trackBaltCenterIndex, trackStartIndex, trackEndIndex, resolution, scanAngle, trackPointNumber, instrumentHeight, standardGauge);

                //扫描盲区对应的行数
                int blindRows = (int)(instrumentHeight * Math.Atan((360 - scanAngle) * 0.5 / 180 * Math.PI) * 2 / resolution);
                var output_row = imgR.RowCount;

                // The output stacks the right half on top, then the blind gap, then the left half.
                int rows = imgL.RowCount + blindRows + output_row;
                int cols = imgL.ColumnCount;

                // Filling with 255 leaves the blind gap at that value.
                var rgImage = Matrix<double>.Build.Dense(rows, cols, 255);

                // The first successful build stores this all-255 matrix as an image, and that
                // image is reused later as the fallback.
                if (EmptyTrackImage is null)
                {
                    EmptyTrackImage = ImageEnhance.CreateImageFromMatrix(rgImage, PixelFormat.Format8bppIndexed);
                }

                //右轨
                for (int i = 0; i < output_row; i++)
                {
                    var rowVector = imgR.Row(i);
                    // The right half is flipped vertically: row i lands at output_row − 1 − i.
                    rgImage.SetRow(output_row - i - 1, rowVector);
                }

                //轨道腰带左轨
                rgImage.SetSubMatrix(output_row + blindRows, 0, imgL);
                outputImg = ImageEnhance.CreateImageFromMatrix(rgImage, PixelFormat.Format8bppIndexed);
            }
            catch (Exception e)
            {
                // Failures are shown in a message box and the method then returns null.
                YMessageBox.ShowWindow($"制作轨道影像失败！\n{e.Message}", true);
            }
            return outputImg;
        }

        /// <summary>
        /// 保存轨道腰带影像
        /// </summary>
        /// <param name="srcSlices"></param>
        /// <param name="tagRecord"></param>
        /// <param name="scannerWorkStatus"></param>
        /// <param name="trackDirectory"></param>
        /// <param name="trackCenter"></param>
        /// <param name="standardGauge"></param>
        /// <param name="resolution"></param>
        /// <param name="trackBaltCenterIndex"></param>
        public static void SaveTrackBaltImage(List<Slice> srcSlices, Tag tagRecord, ScannerWorkStatus scannerWorkStatus, DirectoryInfo trackDirectory, Point2D trackCenter, double standardGauge, double resolution = 0.001, int trackBaltCenterIndex = 0)
        {
            // Both halves use the RightTrack start and end indices from the work status.
            int trackStartIndex = scannerWorkStatus.RightTrackStartIndex;
            int trackEndIndex = scannerWorkStatus.RightTrackEndIndex;
            // The instrument height is the absolute Y of the track centre.
            double instrumentHeight = Math.Abs(trackCenter.Y);

            if (scannerWorkStatus.SaveTrackBaltImage)
            {
                var outputImg = CreateTrackBaltImage(srcSlices, trackBaltCenterIndex, trackStartIndex, trackEndIndex, resolution, instrumentHeight, standardGauge);
                // The name is the start-mileage string, an underscore, and the ring number padded
                // to four digits; ring 37 gives "…_0037.png".
                var outputPath = Path.Combine(trackDirectory.FullName, $"{tagRecord.StartMileageFormatString}_{tagRecord.RingNumber.ToString("0000")}.png");

                //如果影像出现空，返回函数
                if (outputImg is null)
                {
                    // A null image means nothing is written.
                    return;
                }
                //影像保存
                outputImg.Save(outputPath, ImageFormat.Png);
                // The shared EmptyTrackImage is saved but not disposed, because later calls return
                // and reuse it.
                if (outputImg != EmptyTrackImage)
                    outputImg.Dispose();
            }
        }


        /// <summary>
        /// 合并轨道腰带影像图
        /// </summary>
        /// <param name="projectDirectory"></param>
        /// <param name="headText"></param>
        /// <param name="dateTime"></param>
        /// <param name="worker"></param>
        /// <param name="ringsInImage"></param>
        public static void BatchMergeTrackBaltImages(ProjectDirectory projectDirectory, string headText, DateTime dateTime, string worker, int ringsInImage = 20)
        {
            string outputFolder = projectDirectory.TrackDirectory.FullName;

            var ringScanFiles = projectDirectory.GetOrderdSingleTrackOrthoImageFiles();
            // Rings are sorted by mileage, and their count must equal the image file count or
            // nothing is merged.
            var circleRings = SliceHelper.LoadFromPath(projectDirectory.SliceDirectory.FullName).OrderBy(ring => ring.TagRecord.Mileage).ToArray();
            if (ringScanFiles.Count() != circleRings.Count())
            {
                YMessageBox.ShowWindow("合并轨道影像失败！影像文件数量为空，或影像数量与.rls文件数量不一致！", "合并失败", true);
                return;
            }

            List<Image> images = new List<Image>();
            List<Tag> tags = new List<Tag>();
            for (int i = 0; i < circleRings.Count(); i++)
            {
                var circleRing = circleRings[i];
                //寻找配对文件
                var imgPath = ringScanFiles.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.FullName).Contains(circleRing.TagRecord.StartMileageFormatString) ||
                Path.GetFileNameWithoutExtension(f.FullName).Equals(circleRing.TagRecord.RingNumber.ToString("0000")))?.FullName;
                if (imgPath != null)
                {
                    //读取影像
                    var img = Image.FromFile(imgPath);
                    images.Add(img);
                    tags.Add(circleRing.TagRecord);
                }
                //无配对影像的环也可结束一组
                if (images.Count > 0)
                {
                    bool isContinuous = true;
                    if (i < circleRings.Count() - 1)
                    {
                        var nextRing = circleRings[i + 1];
                        // Rings are contiguous when their mileage gap is below DefWidth + 0.01;
                        // with DefWidth 1.5, a gap of 1.5 continues the group and 1.52 breaks it.
                        isContinuous = Math.Abs(circleRing.TagRecord.Mileage - nextRing.TagRecord.Mileage) < circleRing.TagRecord.DefWidth + 0.01;
                    }
                    //判断是否读完
                    if (!isContinuous || images.Count == ringsInImage || i == circleRings.Count() - 1)
                    {
                        //创建空白底图
                        int width = 0;
                        int height = 0;

                        int ringWidth = images.First().Width;
                        int ringHeight = images.First().Height;

                        foreach (var ringImage in images)
                        {
                            width += ringImage.Width;
                            height = (ringImage.Height > height) ? ringImage.Height : height;
                        }

                        // Short groups are widened to a full group's width. A margin of 100 pixels
                        // is added on each side and 300 pixels at top and bottom.
                        if (images.Count < ringsInImage)
                        {
                            width = images.First().Width * ringsInImage;
                        }
                        width = width + 100 + 100;
                        height = height + 300 + 300;

                        // These tick rows are fixed pixel positions and do not depend on the image
                        // height.
                        var y_top = 428;
                        var y_buttom = 2228;



                        var firstTag = tags[0];
                        var lastTag = tags[tags.Count - 1];

                        var composite = new Bitmap(width, height);

                        //设置分辨率为96
                        composite.SetResolution(96, 96);
                        using (Graphics g = Graphics.FromImage(composite))
                        {
                            //依次放图片
                            int start_width = 100;


                            for (int j = 0; j < images.Count; j++)
                            {
                                var image = images[j];
                                var tag = tags[j];

                                // Images are drawn at y = 300 from x = 100, each following the
                                // previous one's actual width.
                                g.DrawImage(image, start_width, 300);

                                start_width += image.Width;

                                //里程标注
                                var rectangleF_zoom = new RectangleF(100 + j * ringWidth, 300 + ringHeight, 600, 100);

                                var zoomP1 = new Point(100 + j * ringWidth, 300 + ringHeight);
                                var zoomP2 = new Point(100 + j * ringWidth, 330 + ringHeight);
                                using (var zoomPen = new Pen(Brushes.Blue, 3))
                                    g.DrawLine(zoomPen, zoomP1, zoomP2);

                                var zoomSF = new StringFormat();
                                zoomSF.Alignment = StringAlignment.Near;
                                using (zoomSF)
                                using (var zoomFont = new Font("宋体", 20))
                                    g.DrawString(tag.MiddleMileageFormatString, zoomFont, Brushes.Black, rectangleF_zoom, zoomSF);

                            }

                            //拼接文字头
                            var top_number = firstTag.RingNumber.ToString() + " - " + lastTag.RingNumber.ToString();
                            var top_mileage = firstTag.StartMileageFormatString + '-' + lastTag.EndMileageFormatString;
                            var top_text = $"{headText}轨道激光扫描影像图 （ {top_number} , {top_mileage} ）";

                            // The title box spans 40% to 70% of the sheet width at the top.
                            RectangleF rectangle = new RectangleF((int)(width * 0.4), 80, (int)(width * 0.3), 200);
                            var topSf = new StringFormat();
                            topSf.Alignment = StringAlignment.Center;
                            g.DrawString(top_text, new Font("黑体", 100), Brushes.Black, rectangle, topSf);

                            var pen = new Pen(Brushes.Blue, 3);
                            var mainSf = new StringFormat();
                            mainSf.Alignment = StringAlignment.Center;

                            var y_top_point = new Point(100, y_top);
                            var y_top_point_t = new Point(50, y_top);

                            var y_bottom_point = new Point(100, y_buttom);
                            var y_bottom_point_t = new Point(50, y_buttom);

                            g.DrawLine(pen, y_bottom_point, y_bottom_point_t);
                            g.DrawLine(pen, y_top_point, y_top_point_t);

                            // The text under the lower tick reads 右轨 and the text under the upper
                            // tick reads 左轨.
                            var rectangle_right = new Rectangle(new Point(y_bottom_point_t.X - 40, y_bottom_point_t.Y + 10), new Size(100, 100));
                            var rectangle_left = new Rectangle(new Point(y_top_point_t.X - 40, y_top_point_t.Y + 10), new Size(100, 100));
                            mainSf.Alignment = StringAlignment.Near;
                            g.DrawString("右轨", new Font("宋体", 15), Brushes.Black, rectangle_right, mainSf);
                            g.DrawString("左轨", new Font("宋体", 15), Brushes.Black, rectangle_left, mainSf);


                            //比例尺
                            string zoom_text = $"比例尺";
                            // The scale bar starts at 0.8 of a full group's width plus 100. Its
                            // three ticks are 750 pixels apart and are labelled 0, 0.75 and 1.50m.
                            RectangleF rectangleF_1 = new RectangleF((int)(ringWidth * ringsInImage * 0.8 + 100), height - 100, 1500, 100);

                            mainSf.Alignment = StringAlignment.Center;
                            g.DrawString(zoom_text, new Font("宋体", 50), Brushes.Black, rectangleF_1, mainSf);

                            var point_1 = new Point((int)(ringWidth * ringsInImage * 0.8) + 100, height - 200);
                            var point_2 = new Point((int)(ringWidth * ringsInImage * 0.8) + 850, height - 200);
                            var point_3 = new Point((int)(ringWidth * ringsInImage * 0.8) + 1600, height - 200);
                            var point_4 = new Point((int)(ringWidth * ringsInImage * 0.8) + 100, height - 250);
                            var point_5 = new Point((int)(ringWidth * ringsInImage * 0.8) + 850, height - 250);
                            var point_6 = new Point((int)(ringWidth * ringsInImage * 0.8) + 1600, height - 250);
                            g.DrawLine(pen, point_1, point_2);
                            g.DrawLine(pen, point_2, point_3);
                            g.DrawLine(pen, point_4, point_1);
                            g.DrawLine(pen, point_5, point_2);
                            g.DrawLine(pen, point_6, point_3);


                            var rectangle_model_1 = new Rectangle(new Point(point_1.X, point_1.Y + 50), new Size(150, 50));
                            var rectangle_model_2 = new Rectangle(new Point(point_2.X, point_2.Y + 50), new Size(150, 50));
                            var rectangle_model_3 = new Rectangle(new Point(point_3.X, point_3.Y + 50), new Size(150, 50));
                            mainSf.Alignment = StringAlignment.Near;


                            g.DrawString("0", new Font("宋体", 30), Brushes.Black, rectangle_model_1, mainSf);
                            g.DrawString("0.75", new Font("宋体", 30), Brushes.Black, rectangle_model_2, mainSf);
                            g.DrawString("1.50m", new Font("宋体", 30), Brushes.Black, rectangle_model_3, mainSf);

                            //记录者

                            var worker_rf = new RectangleF((int)(width * 0.95 - 2000), height - 200, 2000, 100);
                            var worker_sf = new StringFormat();
                            worker_sf.Alignment = StringAlignment.Far;
                            g.DrawString(worker, new Font("宋体", 60), Brushes.Black, worker_rf, worker_sf);

                            var date_rf = new RectangleF((int)(width * 0.95 - 600), height - 100, 600, 100);
                            var date_sf = new StringFormat();
                            date_sf.Alignment = StringAlignment.Far;
                            g.DrawString(dateTime.ToString("yyyy-MM-dd"), new Font("宋体", 60), Brushes.Black, date_rf, date_sf);
                        }

                        //保存文件
                        string startMileageString = firstTag.StartMileageFormatString;
                        string endMileageString = lastTag.EndMileageFormatString;
                        string outputName = $"{headText}{startMileageString}-{endMileageString}.tiff";

                        string outputPath = Path.Combine(outputFolder, outputName);

                        // The contrast stretch is applied to the whole composite, margins and text
                        // included, before the sheet is saved as TIFF.
                        new AForge.Imaging.Filters.ContrastStretch().ApplyInPlace(composite);
                        composite.Save(outputPath, System.Drawing.Imaging.ImageFormat.Tiff);
                        composite.Dispose();

                        // Disposing the loaded images releases the files Image.FromFile holds
                        // open. Clearing both lists starts the next group empty.
                        images.ForEach(image => image.Dispose());
                        images.Clear();
                        tags.Clear();
                    }
                }
            }
        }

    }



}
