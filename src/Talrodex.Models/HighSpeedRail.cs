/*
 * Builds track-area images from folders of scan files and derives per-slice colours and track
 * measurements. The three public batch methods each fix a polyline cross-section and a row range
 * from ScannerWorkStatus, wrap them in a UniversalProjection, and pass it to
 * BatchProcessUniversalProjection. That method walks the tag list in consecutive pairs and writes
 * one bmp per ring number. InitialHighRailSlice replaces slice.PseudoColor with band-based
 * colours, then calls the three Identify methods, which overwrite parts of that array to mark what
 * they find. The colouring step must therefore run before the Identify calls, or their marks are
 * lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using Talrodex.Core;
using Talrodex.ScannerService;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Interpolation;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    /// <summary>
    /// 高铁工程专有模型类
    /// </summary>
    public class HighSpeedRail
    {
        /// <summary>
        /// 高铁项目的物体类别标识
        /// </summary>
        private enum HighSpeedRailClassification
        {
            [System.ComponentModel.Description("轨道")]
            Track,//轨道
            [System.ComponentModel.Description("道床")]
            TrackBallast,//道床
            [System.ComponentModel.Description("接触网")]
            Catenary,//接触网
            [System.ComponentModel.Description("电杆")]
            Pole,
            [System.ComponentModel.Description("侵线植物")]
            Plant,//侵限植物
            [System.ComponentModel.Description("天空")]
            Sky,//天空
            [System.ComponentModel.Description("未分类对象")]
            Unclassified//未分类
        }
        /// <summary>
        /// 高铁项目的扫描仪位置标识
        /// </summary>
        private enum ScannerLocation
        {
            [System.ComponentModel.Description("左侧扫描仪")]
            LeftScanner,//左侧扫描仪
            [System.ComponentModel.Description("右侧扫描仪")]
            RightScanner,//右侧扫描仪 
            [System.ComponentModel.Description("中间扫描仪")]
            MiddleScanner//中间扫描仪
        }
        /// <summary>
        /// 批量生成扫描文件的高分辨率轨道静影像
        /// </summary>
        /// <param name="scanDirectory">扫描文件目录</param>
        /// <param name="scannerWorkStatus">扫描仪工作状态</param>
        /// <param name="resolution">静影像分辨率</param>
        public static void BatchCreateMiddleTrackbaltImage(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, double resolution = 0.5e-3)
        {
            int startRowIndex = scannerWorkStatus.LeftTrackBaltIndex;
            int endRowIndex = scannerWorkStatus.RightTrackBaltIndex;
            // The row range is inclusive at both ends, so LeftTrackBaltIndex 100 and
            // RightTrackBaltIndex 399 give 300 rows.
            int rowNum = endRowIndex - startRowIndex + 1;
            double radInterval = scannerWorkStatus.ScanRadInterval;
            Point2D originPoint = new Point2D(0, 0);
            //中间部分
            List<Point2D> middlePts = new List<Point2D>()
            {
                new Point2D(0.7575,0.16),
                new Point2D(0.7175,0.16),
                new Point2D(0.7175,0.4),
                new Point2D(-0.7175,0.4),
                new Point2D(-0.7175,0.16),
                new Point2D(-0.7575,0.16),
            };
            // The six vertices mirror each other about X = 0, so the section steps from height
            // 0.16 up to 0.4 on one side, crosses, and comes back down on the other.
            PolyLine2D polyLineMiddle = new PolyLine2D(middlePts);
            // One projection object, built from the polyline, row count, angular step, origin
            // (0,0) and resolution (default 0.5e-3), is shared by every file in the batch.
            UniversalProjection middleProj = new UniversalProjection(polyLineMiddle, rowNum, radInterval, originPoint, resolution);
            BatchProcessUniversalProjection(scanDirectory, scannerWorkStatus, middleProj, startRowIndex, endRowIndex);
        }
        /// <summary>
        /// 批量生成扫描文件的高分辨率轨道静影像
        /// </summary>
        /// <param name="scanDirectory">扫描文件目录</param>
        /// <param name="scannerWorkStatus">扫描仪工作状态</param>
        /// <param name="resolution">静影像分辨率</param>
        public static void BatchCreateLeftTrackbaltImage(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, double resolution = 0.5e-3)
        {
            //左
            List<Point2D> tcs = new List<Point2D>();
            int startRowIndex = scannerWorkStatus.LeftTrackBaltIndex;
            int endRowIndex = scannerWorkStatus.RightTrackBaltIndex;
            int rowNum = endRowIndex - startRowIndex + 1;
            double radInterval = scannerWorkStatus.ScanRadInterval;
            Point2D originPoint = new Point2D(0, 0);
            // The five vertices follow the order in which the polyline is traversed; changing
            // their order changes the path the projection follows.
            tcs.Add(new Point2D(0.7475, 0.1601));
            tcs.Add(new Point2D(0.7382, 0.4302));
            tcs.Add(new Point2D(0.1093, 0.4189));
            tcs.Add(new Point2D(0.1123, 0.6646));
            tcs.Add(new Point2D(-0.1056, 0.6692));
            PolyLine2D polyLineTransfer = new PolyLine2D(tcs);
            UniversalProjection leftProj = new UniversalProjection(polyLineTransfer, rowNum, radInterval, originPoint, resolution);
            BatchProcessUniversalProjection(scanDirectory, scannerWorkStatus, leftProj, startRowIndex, endRowIndex);
        }
        /// <summary>
        /// Same steps as the left variant, with the same row range, but with a six-vertex polyline
        /// whose points are described by the inline comments.
        /// </summary>
        public static void BatchCreateRightTrackbaltImage(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, double resolution = 0.5e-3)
        {
            //右
            List<Point2D> tcs = new List<Point2D>();
            int startRowIndex = scannerWorkStatus.LeftTrackBaltIndex;
            int endRowIndex = scannerWorkStatus.RightTrackBaltIndex;
            int rowNum = endRowIndex - startRowIndex + 1;
            double radInterval = scannerWorkStatus.ScanRadInterval;
            Point2D originPoint = new Point2D(0, 0);
            tcs.Add(new Point2D(0.145, 0.8453));//钢轨右上角
            tcs.Add(new Point2D(0.0791, 0.6733));//道床右上角
            tcs.Add(new Point2D(-0.1075, 0.6733));//道床左上角
            tcs.Add(new Point2D(-0.1079, 0.4257));//道床左下角
            tcs.Add(new Point2D(-0.7392, 0.4291));//天空线入口 
            tcs.Add(new Point2D(-0.7301, 0.1578));//转移线终点1
            PolyLine2D polyLineTransfer = new PolyLine2D(tcs);
            UniversalProjection rightProj = new UniversalProjection(polyLineTransfer, rowNum, radInterval, originPoint, resolution);
            BatchProcessUniversalProjection(scanDirectory, scannerWorkStatus, rightProj, startRowIndex, endRowIndex);
        }
        /// <summary>
        /// 批量将大量扫描文件解算为正射投影影像
        /// </summary>
        /// <param name="scanDirectory"></param>
        /// <param name="scannerWorkStatus"></param>
        /// <param name="projection"></param>
        /// <param name="startRowIndex"></param>
        /// <param name="endRowIndex"></param>
        private static void BatchProcessUniversalProjection(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, UniversalProjection projection, int startRowIndex, int endRowIndex)
        {
            // Directory.Exists queries the disk again instead of relying on the DirectoryInfo
            // object's cached state. If the folder is absent, a message is shown and nothing is
            // written.
            if (Directory.Exists(scanDirectory.FullName) == false)
            {
                YMessageBox.ShowWindow("未导入扫描文件或无法识别读取！请检查！", true);
                return;
            }
            ScannerReaderFactory scannerReaderFactory = new ScannerReaderFactory(scanDirectory, scannerWorkStatus, 0);
            List<Tag> tags = Tag.LoadTagFile(scanDirectory, scannerWorkStatus.ScanOrder);
            // If LoadTagFile returns null, Count is null and the loop never starts.
            for (int i = 0; (tags?.Count != null && i < tags?.Count); i++)
            {
                Tag tag = tags?.ElementAtOrDefault(i);
                // For the last tag, ElementAtOrDefault returns null, so the final ring is
                // requested with no following tag.
                Tag tagNext = tags?.ElementAtOrDefault(i + 1);
                if (tag == null) break;
                // A failure on one ring is reported, and the loop then moves on to the next tag,
                // so one bad segment does not stop the batch.
                try
                {
                    List<Slice> slices = scannerReaderFactory.GetUniformSlices(tag, tagNext);
                    // The image is written into the scan folder and named after the ring number in
                    // default format, for example 125.bmp.
                    string imageFileName = Path.Combine(scanDirectory.FullName, tag.RingNumber.ToString("") + ".bmp");
                    Orthoprojection.SerializeUniversalProjectionImage(slices, projection, startRowIndex, endRowIndex, imageFileName);

                }
                catch (Exception ex)
                {
                    YMessageBox.ShowWindow("解算" + tag?.RingNumber.ToString("") + "-" + tagNext?.RingNumber.ToString("") + "时发生错误：\n" + ex.Message, true);
                }
            }
        }
        /// <summary>
        /// 高铁标段正射影像数据的右侧轨道点识别方法
        /// </summary>
        /// <param name="slice"></param>
        public static Point2D IdentifyRightTrack(Core.Slice slice, int index = 0, int count = 10)
        {
            Point2D rightPt = new Point2D(0, 0);
            Point2D originPt = new Point2D(0, 0);
            // The window must end strictly before the last point. With 8600 points, index 8589 and
            // count 10 passes because 8599 < 8600. Any failed check returns (0,0).
            if (index >= 0 && index < slice.ScanPointNumber && (index + count) < slice.ScanPointNumber && count >= 1)
            {
                double[] tempX = slice.CoordX.SubVector(index, count).ToArray();
                double[] tempY = slice.CoordY.SubVector(index, count).ToArray();
                List<Point2D> pts = new List<Point2D>();
                List<int> ids = new List<int>();//pts各点在窗口内的序号
                for (int i = 0; i < count; i++)
                {
                    Point2D pt = new Point2D(tempX[i], tempY[i]);
                    // Points closer than 0.05 to the origin are discarded, including any left at
                    // (0,0). ids keeps each survivor's offset in the window.
                    if (pt.DistanceTo(originPt) >= 0.05)
                    {
                        pts.Add(pt);
                        ids.Add(i);
                    }
                }
                if (pts.Count == 0) return rightPt;
                // The first and last points within 0.003 of the highest Y bound the top run. For
                // Ys 0.840, 0.842, 0.8415, 0.835, topY is 0.842, the start is the first point and
                // the end is the third.
                double topY = pts.Max(pt => pt.Y);
                Point2D startPoint = pts.FirstOrDefault(pt => Math.Abs(pt.Y - topY) <= 0.003);
                Point2D endPoint = pts.LastOrDefault(pt => Math.Abs(pt.Y - topY) <= 0.003);
                // FindIndex returns the first list entry within 0.003 of the chosen point, and ids
                // converts that list position back to its offset in the window.
                int startIndex = ids[pts.FindIndex(pt => pt.DistanceTo(startPoint) <= 0.003)];
                int endIndex = ids[pts.FindIndex(pt => pt.DistanceTo(endPoint) <= 0.003)];
                // BitConverter packs the bytes in machine order; on little-endian hardware
                // {0,0,255,0} becomes 0x00FF0000.
                byte[] cl = new byte[] { 0, 0, 255, 0 };
                int color = BitConverter.ToInt32(cl, 0);
                // The upper bound is exclusive, so the end point keeps its colour, and nothing is
                // written when both ends resolve to the same offset. The writes go straight into
                // the caller's slice.
                for (int i = index + startIndex; i < index + endIndex; i++)
                {
                    slice.PseudoColor[i] = color;
                }
                // The first point of the top run is returned, whereas the left-track method
                // returns the last one.
                rightPt = startPoint;
            }
            return rightPt;
        }
        /// <summary>
        /// 高铁标段正射影像数据的左侧轨道点识别方法
        /// </summary>
        /// <param name="slice"></param>
        public static Point2D IdentifyLeftTrack(Core.Slice slice, int index = 8503, int count = 30)
        {
            Point2D leftPt = new Point2D(0, 0);
            Point2D originPt = new Point2D(0, 0);
            if (index >= 0 && index < slice.ScanPointNumber && (index + count) < slice.ScanPointNumber && count >= 1)
            {
                double[] tempX = slice.CoordX.SubVector(index, count).ToArray();
                double[] tempY = slice.CoordY.SubVector(index, count).ToArray();
                List<Point2D> pts = new List<Point2D>();
                List<int> ids = new List<int>();//pts各点在窗口内的序号
                for (int i = 0; i < count; i++)
                {
                    Point2D pt = new Point2D(tempX[i], tempY[i]);
                    if (pt.DistanceTo(originPt) >= 0.05)
                    {
                        pts.Add(pt);
                        ids.Add(i);
                    }
                }
                if (pts.Count == 0) return leftPt;
                double topY = pts.Max(pt => pt.Y);
                Point2D startPoint = pts.FirstOrDefault(pt => Math.Abs(pt.Y - topY) <= 0.003);
                Point2D endPoint = pts.LastOrDefault(pt => Math.Abs(pt.Y - topY) <= 0.003);
                int startIndex = ids[pts.FindIndex(pt => pt.DistanceTo(startPoint) <= 0.003)];
                int endIndex = ids[pts.FindIndex(pt => pt.DistanceTo(endPoint) <= 0.003)];
                // This value differs from the right-track colour by one in the same byte, so the
                // two marks stay distinguishable.
                byte[] cl = new byte[] { 0, 0, 254, 0 };
                int color = BitConverter.ToInt32(cl, 0);
                for (int i = index + startIndex; i < index + endIndex; i++)
                {
                    slice.PseudoColor[i] = color;
                }
                // The last point of the top run is returned.
                leftPt = endPoint;
            }
            return leftPt;
        }
        public static Point2D IdentifyCatenary(Core.Slice slice)
        {
            Point2D catenaryPt = new Point2D(0, 0);
            Point2D originPt = new Point2D(0, 0);
            //接触网识别
            int index = (int)(slice.SrcScanPointNumber * 0.45);
            int count = (int)(slice.SrcScanPointNumber * 0.1);
            double[] tempX = slice.CoordX.SubVector(index, count).ToArray();
            double[] tempY = slice.CoordY.SubVector(index, count).ToArray();
            List<Point2D> pts = new List<Point2D>();
            List<int> ids = new List<int>();//pts各点在窗口内的序号
            for (int i = 0; i < count; i++)
            {
                Point2D pt = new Point2D(tempX[i], tempY[i]);
                // Only points at least 4.0 from the origin are kept for this search.
                if (pt.DistanceTo(originPt) >= 4.0)
                {
                    pts.Add(pt);
                    ids.Add(i);
                }
            }
            if (pts.Count == 0) return catenaryPt;
            // The search targets the lowest Y instead of the highest. Points within 0.05 of it
            // form the run, and points are mapped back to window offsets with a 0.01 tolerance.
            double bottomY = pts.Min(pt => pt.Y);
            Point2D startPoint = pts.FirstOrDefault(pt => Math.Abs(pt.Y - bottomY) <= 0.05);
            Point2D endPoint = pts.LastOrDefault(pt => Math.Abs(pt.Y - bottomY) <= 0.05);
            int startIndex = ids[pts.FindIndex(pt => pt.DistanceTo(startPoint) <= 0.01)];
            int endIndex = ids[pts.FindIndex(pt => pt.DistanceTo(endPoint) <= 0.01)];

            byte[] cl = new byte[] { 0, 0, 0, 254 };
            int color = BitConverter.ToInt32(cl, 0);
            catenaryPt = startPoint;

            // Colouring extends 30 points past each end. With index 4500, start 120 and end 125,
            // points 4590 through 4654 are marked.
            int leftIndex = index + startIndex - 30;
            int rightIndex = index + endIndex + 30;

            for (int i = leftIndex; i < rightIndex; i++)
            {
                slice.PseudoColor[i] = color;
            }
            return catenaryPt;
        }
        /// <summary>
        /// 根据正射影像进行轨距测量
        /// </summary>
        /// <param name="slice"></param>
        public static void InitialHighRailSlice(Core.Slice slice, out double trackSpacing, out double trackSuperHeight, out double catenary)
        {
            // All three outputs stay NaN when the slice is null or has no points.
            trackSpacing = double.NaN;
            trackSuperHeight = double.NaN;
            catenary = double.NaN;
            if (slice == null || slice.ScanPointNumber <= 0) return;
            int pointNumber = slice.ScanPointNumber;
            // A fresh vector is filled here and assigned to slice.PseudoColor only after all bands
            // are coloured.
            Vector<double> pseudoColor = Vector<double>.Build.Dense(pointNumber);
            byte[] colorBytes = new byte[4];
            colorBytes[0] = 0;//该路条纹的激光发射端其实z轴坐标
            byte[] intensity = slice.Intensity;
            Vector<double> vec_CoordY = slice.CoordY;

            // The fixed row bands are 0–49, 50–249, 250–8299, 8300–8499, and 8500 to the end. The
            // bands therefore assume at least 8500 points.
            int leftBedEnd = 50;
            int leftRailEnd = 250;
            int rightBedEnd = 8300;
            int rightRailEnd = 8500;

            //现场路条顺序：左一-右二-左二-右一-中,所在位置：扫描行：最开始-276-477-9175-9376~最末尾
            #region 将左侧扫描仪的道床激光点染色
            for (int i = 0; i < leftBedEnd; i++)
            {
                // colorBytes is reused across loops; byte 0 stays 0, and every loop sets bytes 1–3
                // itself so that no value carries over from a previous band.
                colorBytes[1] = 0;
                colorBytes[2] = intensity[i];
                colorBytes[3] = 254;//BGR
                pseudoColor[i] = BitConverter.ToInt32(colorBytes, 0);
            }
            #endregion
            #region 将左侧扫描仪的轨道激光点染色
            for (int i = leftBedEnd; i < leftRailEnd; i++)
            {
                pseudoColor[i] = EnhanceTrackBalt(intensity[i], vec_CoordY[i]);
            }
            #endregion
            //----以上行号均为左侧扫描仪拍摄到的扫描行  
            #region 将右侧扫描仪的道床激光点染色
            for (int i = leftRailEnd; i < rightBedEnd; i++)
            {
                // Equal values in bytes 1–3 give a grey level equal to the point's intensity.
                colorBytes[1] = intensity[i];
                colorBytes[2] = intensity[i];
                colorBytes[3] = intensity[i];
                pseudoColor[i] = BitConverter.ToInt32(colorBytes, 0);
            }
            #endregion
            #region 将右侧扫描仪的轨道激光点染色
            for (int i = rightBedEnd; i < rightRailEnd; i++)
            {
                pseudoColor[i] = EnhanceTrackBalt(intensity[i], vec_CoordY[i]);
            }
            #endregion
            #region 将天空线染色
            for (int i = rightRailEnd; i < pointNumber; i++)
            {
                colorBytes[1] = intensity[i];
                colorBytes[2] = intensity[i];
                colorBytes[3] = intensity[i];
                pseudoColor[i] = BitConverter.ToInt32(colorBytes, 0);
            }
            #endregion
            slice.PseudoColor = pseudoColor;
            //根据正射影像计算气隙
            Point2D rightTrack = IdentifyRightTrack(slice, 0, 10);
            Point2D leftTrack = IdentifyLeftTrack(slice, pointNumber - 11, 10);
            Point2D cat = IdentifyCatenary(slice);
            // When an Identify method finds nothing, it returns (0,0), and that point enters the
            // formulas below unchanged.
            double centerCoordX = (leftTrack.X + rightTrack.X) / 2.0;
            double centerCoordY = (leftTrack.Y + rightTrack.Y) / 2.0;
            Point2D center = new Point2D(centerCoordX, centerCoordY);
            trackSpacing = leftTrack.DistanceTo(rightTrack);
            // For a distance of 0.002, this gives 1.435002. After multiplying by 1000 and rounding
            // to two decimals, the result is 1435.0.
            trackSpacing = 1.435 + trackSpacing / 1000.0;
            trackSuperHeight = (rightTrack.Y - leftTrack.Y);
            // A height difference of 0.01 becomes 0.0005 here and 0.5 after the scaling below.
            trackSuperHeight = trackSuperHeight / 20.0;
            catenary = cat.DistanceTo(center);
            trackSpacing = Math.Round(trackSpacing * 1000, 2);
            trackSuperHeight = Math.Round(trackSuperHeight * 1000, 2);
            // The catenary distance is rounded to a whole number; 5.3 becomes 5300.
            catenary = Math.Round(catenary * 1000, 0);
        }
        /// <summary>
        /// 染色强度
        /// </summary>
        /// <param name="intensity"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private static int EnhanceTrackBalt(Byte intensity, double height)
        {
            Byte[] colorBytes = new Byte[4];
            colorBytes[0] = 0;//该路条纹的激光发射端其实z轴坐标
            // Intensity falls into four bands of 64, and each band ramps one byte between about 0
            // and 254. For example, 30 gives 120 in byte 2; 100 gives 110 in byte 3; 150 gives 90
            // in byte 1; 200 gives 220 in byte 2. At the band edges, the ramps stay within 2–254,
            // so the byte casts do not wrap.
            if (intensity < 64)
            {
                colorBytes[1] = PseduoHColor(height);
                colorBytes[2] = (Byte)(4 * intensity);
                colorBytes[3] = 254;//BGR
            }
            else if (intensity < 128)
            {
                colorBytes[1] = PseduoHColor(height);
                colorBytes[2] = 254;
                colorBytes[3] = (Byte)(-4 * intensity + 510);
            }
            else if (intensity < 192)
            {
                colorBytes[1] = (Byte)(4 * intensity - 510);
                colorBytes[2] = 254;
                colorBytes[3] = 0;
            }
            else
            {
                colorBytes[1] = 254;
                colorBytes[2] = (Byte)(-4 * intensity + 1020);
                colorBytes[3] = PseduoHColor(height);
            }
            return BitConverter.ToInt32(colorBytes, 0);
        }
        /// <summary>
        /// 伪彩色，转换
        /// </summary>
        /// <param name="height"></param>
        /// <returns></returns>
        private static byte PseduoHColor(double height)
        {
            // Heights run downward from -1.26 to -1.53. Those strictly between the ends are
            // interpolated; for example, -1.45 lies midway between -1.42 (220) and -1.48 (150),
            // which gives 185.
            double[] hs = new double[] { -1.26, -1.42, -1.48, -1.49, -1.51, -1.53 };
            double[] cs = new double[] { 254, 220, 150, 90, 30, 00 };
            LinearSpline ls = LinearSpline.Interpolate(hs, cs);
            // Heights at or above -1.26, or at or below -1.53, give 0.
            if (height >= hs[0] || height <= hs[5])
            {
                return 0;
            }
            else
            {
                return (Byte)ls.Interpolate(height);
            }
        }
        /// <summary>
        /// 高度伪彩色，置绿
        /// </summary>
        /// <param name="vecY"></param>
        /// <param name="intensity"></param>
        /// <param name="lowH"></param>
        /// <param name="upH"></param>
        /// <returns></returns>
        private static Byte[] YToGreenByte(Vector<double> vecY, byte[] intensity, double lowH = -2.0, double upH = 10.0)
        {
            // A null or empty height vector returns null instead of an empty array.
            if (vecY == null || vecY.Count <= 0) return null;
            Byte[] result = new Byte[vecY.Count];
            for (int i = 0; i < vecY.Count; i++)
            {
                double h = vecY[i];
                // Heights below lowH give 0 and heights above upH give 255. Heights within the
                // inclusive range copy the point's intensity.
                if (h < lowH)
                {
                    result[i] = 0;
                }
                if (h > upH)
                {
                    result[i] = 255;
                }
                if (h >= lowH && h <= upH)
                {
                    result[i] = intensity[i];
                }
            }
            return result;
        }
    }
}
