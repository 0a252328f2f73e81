/*
 * Turns tunnel scan data into walkthrough videos written through the Accord FFMPEG
 * VideoFileWriter. For the forward view, each pair of neighbouring tags yields a group of
 * cross-section slices, and these groups are queued in the static ProcessSliceQueue. A viewpoint
 * mileage then moves along the queued groups, and every frame projects their points onto a pixel
 * matrix before ring labels are drawn onto the bitmap. The other camera codes instead slide a
 * window across a sorted sequence of TIFF images, joining two images where the window straddles
 * them. Progress is raised through the static ProgressChanged event after each tag pair, drain
 * step or image.
 */
using Talrodex.Core;
using Talrodex.ScannerService;
using Accord.Video.FFMPEG;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    /// <summary>
    /// All members are static, so the progress event and the slice queue are shared by every
    /// caller; ProcessSliceQueue holds the slice groups still in front of the forward camera, with
    /// the oldest group at the front.
    /// </summary>
    public class PerspectiveCamera
    {

        #region Properties

        /// <summary>
        /// 漫游进度变化事件
        /// </summary>
        public static event Action<Progress> ProgressChanged;

        /// <summary>
        /// 断面数据处理队列
        /// </summary>
        private static Queue<List<Slice>> ProcessSliceQueue { get; set; } = null;

        #endregion

        /// <summary>
        /// 批量导出漫游视频
        /// </summary>
        /// <param name="projectDirectory">项目目录</param>
        /// <param name="scannerWorkStatus">扫描仪工作状态</param>
        /// <param name="startAngle">起始角角度</param>
        /// <param name="endAngle">终止角角度</param>
        /// <param name="cameraParameter">视频渲染设置参数</param>
        /// <param name="rings">隧道环片集合</param>
        /// <param name="isLable">是否启用隧道标识</param>
        /// <param name="startMileage">起始里程（m）</param>
        /// <param name="endMileage">终止里程（m）</param>
        /// <param name="worker">作业人</param>
        public static void BatchExportPerspectiveVideo(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, double startAngle, double endAngle,
            PerspectiveCameraParameter cameraParameter, MetroCircleRing[] rings, bool isLable, string worker, double startMileage,
            double endMileage, string jobDescription = "", bool parallelComputing = true)
        {
            // Only the forward view uses rings, labels, mileages, job description and the parallel
            // flag. The five side and rear codes use only the angle band, and any other code
            // writes no video.
            switch (cameraParameter.CameraCode)
            {
                case PerspectiveCameraCode.Forward: //前视图
                    BatchExportForwardVideo(projectDirectory, scannerWorkStatus, cameraParameter, rings, isLable, worker, startMileage,
                                            endMileage, jobDescription, parallelComputing);
                    break;
                case PerspectiveCameraCode.Left: //左视图
                case PerspectiveCameraCode.LeftDown: //左下视图
                case PerspectiveCameraCode.Rearward: //后视图
                case PerspectiveCameraCode.RightDown: //右下视图
                case PerspectiveCameraCode.Right: //右视图
                    BatchExportVideoFromSequenceImage(projectDirectory, scannerWorkStatus, cameraParameter, startAngle, endAngle);
                    break;
            }
        }

        /// <summary>
        /// 批量导出前视图渲染视频
        /// </summary>
        /// <param name="projectDirectory">项目目录</param>
        /// <param name="scannerWorkStatus">扫描仪工作状态</param>
        /// <param name="cameraParameter">视频渲染设置参数</param>
        /// <param name="rings">隧道环片集合</param>
        /// <param name="isLable">是否启用隧道标识</param>
        /// <param name="worker">作业人</param>
        /// <param name="startMileage">起始里程（m）</param>
        /// <param name="endMileage">终止里程（m）</param>
        public static void BatchExportForwardVideo(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, PerspectiveCameraParameter cameraParameter,
            MetroCircleRing[] rings, bool isLable, string worker, double startMileage, double endMileage,
            string jobDescription = "", bool parallelComputing = true)
        {
            List<Tag> tagList, readTagList;
            ScannerReaderFactory scannerReaderFactory;

            VideoFileWriter videoFileWriter = null;
            string videoFilePath;

            // Tags mark positions along the tunnel, and two neighbouring tags bound one slice
            // reading, so fewer than two leaves nothing to read.
            tagList = Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder); //载入标记文件
            if (tagList == null || tagList.Count < 2)
            {
                YMessageBox.ShowWindow("标记文件少于2个，无法渲染前视图漫游视频！", true);
                return;
            }

            // Leica data with decreasing mileage is refused before any file is opened.
            if (scannerWorkStatus.ScannerType == Scanner.LeicaScanner && scannerWorkStatus.MileageOrder == MileageOrder.Decrease)
            {
                YMessageBox.ShowWindow("Leica扫描仪仅支持里程递增生成前视图漫游视频！", true);
                return;
            }

            // Clamps the requested range to the mileages the tags cover, e.g. a request of 0 to
            // 500 with tags from 12 to 480 becomes 12 to 480.
            startMileage = Math.Max(startMileage, tagList.Min(tag => tag.Mileage));
            endMileage = Math.Min(endMileage, tagList.Max(tag => tag.Mileage));
            // Progress total in metres: after the last tag the viewpoint keeps moving through the
            // far view distance, so that distance is added to the range.
            var videoTotalMileage = endMileage - startMileage + cameraParameter.FarViewDistance;
            // The first ring's default width sets the interpolation spacing when at least two
            // rings are given; otherwise 5.0 is used.
            var defaultWidth = rings != null && rings.Count() >= 2 ? rings.FirstOrDefault().TagRecord.DefWidth : 5.0;
            readTagList = Tag.InterpolateTagByMileage(tagList, scannerWorkStatus.MileageOrder, startMileage, endMileage, defaultWidth); //在给定的里程区间内按环宽插值或等间距截取标记
            // Only a non-null empty list ends the export here. If every tag then lies at least one
            // FrameSpeed short of endMileage, one extra tag interpolated at endMileage is added,
            // at the front for decreasing mileage and at the end otherwise.
            if (readTagList != null && readTagList.Any() == false)
            {
                return;
            }
            //终止里程前不足一个间距的剩余区域也读入
            if (readTagList.All(tag => endMileage - tag.Mileage >= cameraParameter.FrameSpeed))
                readTagList.Insert(scannerWorkStatus.MileageOrder == MileageOrder.Decrease ? 0 : readTagList.Count,
                    Tag.InterpolateTagByMileage(tagList, scannerWorkStatus.MileageOrder, endMileage, endMileage, defaultWidth).FirstOrDefault());
            // viewZ is the viewpoint mileage passed by ref to every frame call; this start value
            // is replaced when the first slice group initialises the queue, and it is the mileage
            // reported if an exception occurs.
            double viewZ = startMileage;

            try
            {
                // The reader factory supplies slices between two tags, and its TagList also feeds
                // the zone and line values in each frame's location text.
                scannerReaderFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);

                videoFileWriter = new VideoFileWriter();
                videoFilePath = projectDirectory.GetVideoFileInfo(cameraParameter.CameraCode).FullName;

                //创建视频文件
                videoFileWriter.Open(videoFilePath, cameraParameter.FrameWidth, cameraParameter.FrameHeight, cameraParameter.FrameRate,
                        cameraParameter.Codec, cameraParameter.BitRate);

                // ExportForwardViewFrame sets the first viewpoint only when it finds the queue
                // null, so clearing it here keeps groups and viewpoint from a previous export out
                // of this one. After the tag loop, calls with null tags keep moving the viewpoint
                // through the queued groups until the method returns true.
                ProcessSliceQueue = null; //每次导出从空队列开始
                //从起始标记到终止标记
                for (int idx = 0; idx < readTagList?.Count; idx++)
                {
                    // Neighbouring entries form one reading interval, and ElementAtOrDefault
                    // yields null past the end. With three tags, increasing order gives pairs
                    // (0,1), (1,2), (2,null), while decreasing order walks from the end, giving
                    // (2,null), (1,2), (0,1).
                    Tag tagStart = null, tagEnd = null;
                    switch (scannerWorkStatus.MileageOrder)
                    {
                        case MileageOrder.Increase:
                            tagStart = readTagList.ElementAtOrDefault(idx);
                            tagEnd = readTagList.ElementAtOrDefault(idx + 1);
                            break;
                        case MileageOrder.Decrease:
                            int reverseIdx = readTagList.Count - 1 - idx;
                            tagStart = readTagList.ElementAtOrDefault(reverseIdx);
                            tagEnd = readTagList.ElementAtOrDefault(reverseIdx + 1);
                            break;
                    }
                    //渲染前视图帧
                    ExportForwardViewFrame(scannerReaderFactory, tagStart, tagEnd, ref viewZ, rings, isLable, videoFileWriter, cameraParameter, jobDescription, parallelComputing, worker);
                    //汇报渲染进度
                    ProgressChanged?.Invoke(new Progress() { Complete = (int)(viewZ - startMileage), Total = (int)videoTotalMileage, CurrentFile = tagStart?.StartMileageFormatString }); //汇报渲染进度

                }
                //终止标记后剩余区域
                while (ExportForwardViewFrame(scannerReaderFactory, null, null, ref viewZ, rings, isLable, videoFileWriter, cameraParameter, jobDescription, parallelComputing, worker) == false)
                {
                    //汇报渲染进度
                    ProgressChanged?.Invoke(new Progress() { Complete = (int)(viewZ - startMileage), Total = (int)videoTotalMileage, CurrentFile = "导出视野内剩余视频" }); //汇报渲染进度
                }

                //关闭视频文件
                videoFileWriter.Close();
            }
            catch (Exception ex)
            {
                // The message includes the viewpoint mileage reached, showing where rendering
                // stopped.
                YMessageBox.ShowWindow(string.Format("导出前视图渲染视频出错\n{0}\n出错里程 = {1}", ex.Message, viewZ.ToString("0.000")), true);
            }
            finally
            {
                // Closing in the finally block covers the error path as well as normal completion.
                videoFileWriter?.Close(); //出错时也关闭视频文件
            }
        }

        /// <summary>
        /// 渲染前视图并将导出图像写入视频
        /// </summary>
        /// <param name="scannerReaderFactory">扫描仪数据文件工厂</param>
        /// <param name="tagStart">起始标记</param>
        /// <param name="tagEnd">终止标记</param>
        /// <param name="viewZ">视点里程（m）</param>
        /// <param name="rings">环片参数集合</param>
        /// <param name="isLable">是否启用隧道标识</param>
        /// <param name="writer">视频文件写入器</param>
        /// <param name="cameraParameter">视频渲染设置参数</param>
        /// <param name="jobDescription">工程描述</param>
        /// <param name="parallelComputing">并行计算</param>
        /// <param name="worker">作业人</param>
        /// <returns>已到视频末尾返回true</returns>
        private static bool ExportForwardViewFrame(ScannerReaderFactory scannerReaderFactory, Tag tagStart, Tag tagEnd, ref double viewZ, MetroCircleRing[] rings,
            bool isLable, VideoFileWriter writer, PerspectiveCameraParameter cameraParameter, string jobDescription, bool parallelComputing, string worker)
        {
            //读取断面文件
            List<Slice> slices = scannerReaderFactory.GetUniformSlices(tagStart, tagEnd, true);
            // Returns true when no new slices arrive and the queue is empty, or after frames are
            // rendered from newly read slices, and false otherwise. The tag loop ignores the
            // result; the drain loop stops on true, which with null slices comes from the early
            // return once dequeues have emptied the queue.
            bool isFinish = false;

            // With no new slices, rendering can only continue from groups already queued; if none
            // are left, the video is complete.
            if (slices == null || slices.Count == 0) //已经到了终止标记
            {
                if (ProcessSliceQueue == null || ProcessSliceQueue.Count == 0)
                {
                    return true;
                }
            }
            else
            {
                if (ProcessSliceQueue == null) //初始化队列
                {
                    int cameraFOV = cameraParameter.FOV;
                    // Negative tangent of half the field of view: for FOV 90 it is -1, so the
                    // first viewpoint sits 1 m below the lowest mileage of the first group.
                    double viewFrustum = -1 * Math.Tan((cameraFOV * 0.5) * (Math.PI / 180.0));
                    viewZ = slices.Min(slice => slice.Mileage) + viewFrustum;
                    ProcessSliceQueue = new Queue<List<Slice>>();
                }
                // Each call adds the slices of one tag interval as a new group at the back.
                ProcessSliceQueue.Enqueue(slices);
            }
            // The oldest group bounds the stretch that may be dropped after this call, while the
            // last slice of the newest group is the farthest mileage loaded.
            double viewStartMileage = ProcessSliceQueue.Peek().Min(slice => slice.Mileage);
            double viewEndMileage = ProcessSliceQueue.Peek().Max(slice => slice.Mileage);
            double viewMaxMileage = ProcessSliceQueue.LastOrDefault().LastOrDefault().Mileage;
            // When new slices arrived, frames are rendered only while the far view distance stays
            // covered by loaded data. For example, viewMax 112, viewZ 99, FarViewDistance 10 and
            // FrameSpeed 0.5 give (112 - 99 - 10) / 0.5 = 6 frames. A zero or negative count
            // renders nothing and waits for the next group.
            int frameCount = slices == null ? Math.Max(1, (int)((viewEndMileage - viewStartMileage) / cameraParameter.FrameSpeed)) : //最后一个标记：至少一帧，断面组短于一帧步长时视点也前移
                (int)((viewMaxMileage - viewZ - cameraParameter.FarViewDistance) / cameraParameter.FrameSpeed); //不是最后一个标记

            if (frameCount > 0)
            {
                var viewPointMileage = viewZ; //视点里程（m）
                // Zone and line direction come from the first tag and are the same on every frame
                // of this batch.
                string zone = scannerReaderFactory.TagList?.FirstOrDefault()?.Zone;
                int lineUpDown = (int)(scannerReaderFactory.TagList?.FirstOrDefault()?.LineUpDown);
                IOrderedEnumerable<PerspectiveFrame> frameArray;
                // Frames of one batch depend only on their own mileage, so they can be rendered
                // concurrently. The queue is only read inside the loop; enqueuing and dequeuing
                // happen outside it.
                if (parallelComputing) //并行计算
                {
                    ConcurrentBag<PerspectiveFrame> frames = new ConcurrentBag<PerspectiveFrame>();
                    Parallel.For(0, frameCount, idx =>
                    {
                        double mileage = viewPointMileage + idx * cameraParameter.FrameSpeed;
                        string locationDescription = "区间 = " + zone + "  ,  里程 = " + Tag.ConvertFormatMileageString(mileage, lineUpDown, 2); //工程位置
                        PerspectiveFrame frame = RenderSliceForwardFrame(ProcessSliceQueue, mileage, cameraParameter, rings, locationDescription, jobDescription, isLable, worker);
                        frames.Add(frame);
                    });
                    // ConcurrentBag returns items in no fixed order, so frames are sorted by
                    // mileage before writing to keep the video in sequence.
                    frameArray = frames.OrderBy(x => x.mileage);
                }
                else
                {
                    List<PerspectiveFrame> frames = new List<PerspectiveFrame>();
                    for (int idx = 0; idx < frameCount; idx++)
                    {
                        double mileage = viewPointMileage + idx * cameraParameter.FrameSpeed;
                        string locationDescription = "区间 = " + zone + "  ,  里程 = " + Tag.ConvertFormatMileageString(mileage, lineUpDown, 2); //工程位置
                        PerspectiveFrame frame = RenderSliceForwardFrame(ProcessSliceQueue, mileage, cameraParameter, rings, locationDescription, jobDescription, isLable, worker);
                        frames.Add(frame);
                    }
                    frameArray = frames.OrderBy(x => x.mileage);
                }
                // Each bitmap is disposed right after it is written, so no frame outlives this
                // batch.
                foreach (var item in frameArray)
                {
                    writer.WriteVideoFrame(item.bmp);
                    item.bmp.Dispose();
                }
                //移动视点
                viewZ = viewZ + frameCount * cameraParameter.FrameSpeed;
                //检查渲染完成量
                if (viewZ > viewEndMileage) //超出一定区域即移除断面组
                {
                    // Once the viewpoint has passed the oldest group's largest mileage, that group
                    // is behind the camera and is dropped; at most one group leaves per call.
                    ProcessSliceQueue.Dequeue();
                }
                if (slices != null)
                {
                    isFinish = true;
                }
                else if (ProcessSliceQueue == null)
                {
                    isFinish = true;
                }
            }
            return isFinish;
        }

        #region 渲染前视图

        public static void AddMetroCircleRingLabelInPlace(ref Bitmap sourceImage, double viewZ, MetroCircleRing[] rings,
                string locationDescription = "", string jobDescription = "",bool isLable = true, string worker = "")
        {
            int width = sourceImage.Width;
            int height = sourceImage.Height;
            // The ring whose span, from its tag mileage to that mileage plus its default width,
            // contains the absolute viewpoint mileage supplies the panel values. With no match,
            // text fields stay blank and indicators stay green.
            var templateRing = rings?.FirstOrDefault(x => Math.Abs(viewZ) >= x.TagRecord.Mileage && Math.Abs(viewZ) <= x.TagRecord.Mileage + x.TagRecord.DefWidth);
            using (Graphics graphics = Graphics.FromImage(sourceImage))
            {
                // The panel starts at 60% of the width and 10% of the height and spans five
                // font-width columns by four 30-pixel rows. At width 1280, for example, each
                // column is 76 pixels and the panel runs from x 768 to 1148.
                var rectBorder = new System.Drawing.Rectangle((int)(width * 0.6), (int)(height * 0.1),
                    (int)(width * 0.06) * 5, 30 * 4);
                int fontWidth = (int)(width * 0.06);

                //标注参数
                int fontSize = 12;
                int borderHeight = 30;
                int circleWidth = 25;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                  
                using Pen pen = new Pen(Brushes.Gray, 2);
                using Font font = new Font("微软雅黑", fontSize, FontStyle.Regular);
                using StringFormat format = new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };

                //标记底部
                Rectangle rectBottom = new Rectangle((int)(width * 0.3), (int)(height * 0.9), (int)(width * 0.4), borderHeight);
                // The location bar covers the middle 40% of the width, starting at 90% of the
                // height.
                graphics.FillRectangle(Brushes.DimGray, rectBottom);
                graphics.DrawString(locationDescription, font, Brushes.GhostWhite, rectBottom, format);

                //①外界线
                if (isLable)
                {
                    // Row one holds the job description across all five columns. Rows two to four
                    // each hold an indicator circle in the first column, a short value in the
                    // second, and a wide value over the last three.
                    graphics.DrawRectangle(pen, rectBorder);
                    graphics.FillRectangle(Brushes.Transparent, rectBorder);


                    //②工程描述
                    Rectangle rectJobDesc = new Rectangle((int)(width * 0.6), (int)(height * 0.1), fontWidth * 5, borderHeight);
                    graphics.DrawRectangle(pen, rectJobDesc);

                    graphics.DrawString(jobDescription, font, Brushes.Red, rectJobDesc, format);

                    // ③环宽
                    Rectangle rectRingWidth = new Rectangle((int)(width * 0.6), (int)(height * 0.1) + borderHeight, fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectRingWidth);

                    // Each circle is centred in its row's first column: half a column across and
                    // half a row down, less half the 25-pixel diameter.
                    Rectangle rectRingWidthEllipse = new Rectangle((int)(width * 0.6 + 0.5 * fontWidth - 0.5 * circleWidth),
                        (int)(height * 0.1 + 1.5 * borderHeight - 0.5 * circleWidth), circleWidth, circleWidth);
                    var ringWidthBrush = Brushes.Green;
                    if (templateRing != null)
                    {
                        // Fit diameter difference sets the colour: 0.06 or more is red, 0.04 up to
                        // 0.06 is yellow, and below 0.04 is green. A value that matches none of
                        // these, such as NaN, keeps the green default.
                        if (templateRing.FitDiameterDiff >= 0.06)
                        {
                            ringWidthBrush = Brushes.Red;
                        }
                        if (templateRing.FitDiameterDiff >= 0.04 && templateRing.FitDiameterDiff < 0.06)
                        {
                            ringWidthBrush = Brushes.Yellow;
                        }
                        if (templateRing.FitDiameterDiff < 0.04)
                        {
                            ringWidthBrush = Brushes.Green;
                        }
                    }
                    graphics.FillEllipse(ringWidthBrush, rectRingWidthEllipse);

                    //④环号
                    Rectangle rectRingNumber = new Rectangle((int)(width * 0.6) + fontWidth, (int)(height * 0.1) + borderHeight, fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectRingNumber);
                    // The ring number is padded to four digits, with the suffix taken from the
                    // format string.
                    string strRingNumber = templateRing == null ? "" : templateRing.TagRecord.RingNumber.ToString("0000环");
                    graphics.DrawString(strRingNumber, font, Brushes.Red, rectRingNumber, format);

                    //⑤拟合内径
                    Rectangle rectFitDiameter = new Rectangle((int)(width * 0.6) + fontWidth * 2, (int)(height * 0.1) + borderHeight, fontWidth * 3, borderHeight);
                    graphics.DrawRectangle(pen, rectFitDiameter);
                    string strFitDiameter = templateRing == null ? "" : templateRing.FitDiameter.ToString("0.0000（m）");
                    graphics.DrawString(strFitDiameter, font, Brushes.Red, rectFitDiameter, format);

                    //⑥环片后错台
                    Rectangle rectRingDislocation = new Rectangle((int)(width * 0.6), (int)(height * 0.1) + (2 * borderHeight), fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectRingDislocation);
                    Rectangle rectRingDislocationEllipse = new Rectangle((int)(width * 0.6 + 0.5 * fontWidth - 0.5 * circleWidth),
                        (int)(height * 0.1 + 2.5 * borderHeight - 0.5 * circleWidth), circleWidth, circleWidth);
                    var ringDislocationBrush = Brushes.Green;
                    if (templateRing != null)
                    {
                        // Element 3 of RingDislocation is the dislocation amount in mm shown
                        // below: 20 or more is red, 10 up to 20 is yellow, and under 10 is green.
                        if (templateRing.RingDislocation[3] >= 20)
                        {
                            ringDislocationBrush = Brushes.Red;
                        }
                        if (templateRing.RingDislocation[3] >= 10 && templateRing.RingDislocation[3] < 20)
                        {
                            ringDislocationBrush = Brushes.Yellow;
                        }
                        if (templateRing.RingDislocation[3] < 10)
                        {
                            ringDislocationBrush = Brushes.Green;
                        }
                    }
                    graphics.FillEllipse(ringDislocationBrush, rectRingDislocationEllipse);

                    Rectangle rectRingDislocationAngle = new Rectangle((int)(width * 0.6) + fontWidth, (int)(height * 0.1) + (2 * borderHeight), fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectRingDislocationAngle);
                    // Elements 0 and 1 give the angle range in degrees; element 2 is the arc
                    // length in m.
                    string strRingDislocationAngle = templateRing == null ? "" : templateRing.RingDislocation[0].ToString("000") + "-" + templateRing.RingDislocation[1].ToString("000") + "°";
                    graphics.DrawString(strRingDislocationAngle, font, Brushes.Red, rectRingDislocationAngle, format);

                    Rectangle rectRingDislocationValue = new Rectangle((int)(width * 0.6) + (2 * fontWidth), (int)(height * 0.1) + (2 * borderHeight), fontWidth * 3, borderHeight);
                    graphics.DrawRectangle(pen, rectRingDislocationValue);
                    string strRingDislocationValue = templateRing == null ? "" : "弧长 = " + templateRing.RingDislocation[2].ToString("0.0000（m）, ") + "错台量 = " + templateRing.RingDislocation[3].ToString("00 (mm）");
                    graphics.DrawString(strRingDislocationValue, font, Brushes.Red, rectRingDislocationValue, format);

                    //⑦里程
                    Rectangle rectMileage = new Rectangle((int)(width * 0.6), (int)(height * 0.1) + (3 * borderHeight), fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectMileage);
                    Rectangle rectMileageEllipse = new Rectangle((int)(width * 0.6 + 0.5 * fontWidth - 0.5 * circleWidth),
                        (int)(height * 0.1 + 3.5 * borderHeight - 0.5 * circleWidth), circleWidth, circleWidth);
                    // The mileage row draws a fixed green circle and two boxes with no text.
                    var mileageBrush = Brushes.Green;
                    graphics.FillEllipse(mileageBrush, rectMileageEllipse);

                    Rectangle rectMileageDislocationAngle = new Rectangle((int)(width * 0.6) + fontWidth, (int)(height * 0.1) + (3 * borderHeight), fontWidth, borderHeight);
                    graphics.DrawRectangle(pen, rectMileageDislocationAngle);

                    Rectangle rectMileageValue = new Rectangle((int)(width * 0.6) + (2 * fontWidth), (int)(height * 0.1) + (3 * borderHeight), fontWidth * 3, borderHeight);
                    graphics.DrawRectangle(pen, rectMileageValue);
                }
                //版权
                Rectangle rectCopyright = new Rectangle(width - 5 * fontWidth, height - borderHeight, fontWidth * 5, borderHeight);
                var copyRightStr = "©" + DateTime.Now.Year.ToString() + " " + worker + ". 版权所有.";
                graphics.FillRectangle(Brushes.DodgerBlue, rectCopyright);
                using Font copyrightFont = new Font("黑体", 8);
                graphics.DrawString(copyRightStr, copyrightFont, Brushes.GhostWhite, rectCopyright, format);
            }
        }

        /// <summary>
        /// 返回可视的数据集合
        /// </summary>
        /// <returns></returns>
        public static PerspectiveFrame RenderSliceForwardFrame(Queue<List<Slice>> sliceQueue, double viewZ, PerspectiveCameraParameter cameraParameter, MetroCircleRing[] rings
            ,string locationDescription = "",string jobDescription = "", bool isLable = true,string worker = "" )
        {
            int cameraFOV = cameraParameter.FOV;
            double viewFarFrustum = cameraParameter.FarViewDistance;
            // A point at forward distance d = slice mileage - viewZ projects when d lies between
            // tan(FOV/2) and tan(FOV/2) + FarViewDistance. viewSideFrustumZ and viewSideFrustumX
            // hold the negatives of those bounds, e.g. FOV 90 and FarViewDistance 10 give -1 and
            // -11.
            double viewSideFrustumZ = -1 * Math.Tan((cameraFOV * 0.5) * (Math.PI / 180));
            double viewSideFrustumX = viewSideFrustumZ - viewFarFrustum;

            int width = cameraParameter.FrameWidth;
            int height = cameraParameter.FrameHeight;

            //实例化像素图
            Matrix<double> image = Matrix<double>.Build.Dense(height, width, 255.0);//满矩阵

            // The matrix starts filled with 255, so pixels hit by no point stay white. Projection
            // is centred on the image middle, and both scales use the half width, so rows and
            // columns share one scale.
            double originU = width * 0.5;
            double originV = height * 0.5;
            // Since viewZ - mileage equals -d, a point at lateral x lands x / d * tan(FOV/2) *
            // width / 2 pixels from the centre. With FOV 90, width 1280, x = 2 m and d = 4 m, that
            // is 320, giving column 960.
            double ratioU = 1.0 * viewSideFrustumZ * width * 0.5; //ratioUIndex值
            double ratioV = viewSideFrustumZ * width * 0.5; //ratioV值

            //渲染像素
            int queueCount = sliceQueue.Count;
            int queueStep = 1;

            //背景墙断面的间距阈值（m）
            double backPlaneDistanceThreadHold = 15.0;
            // Reference value: the pixel half-width of a 15 m span seen at the far view distance,
            // truncated, e.g. 960 for FOV 90, FarViewDistance 10 and width 1280. Slices more than
            // 4 m ahead are drawn only while their own span value differs from it by at least 1,
            // and it grows by one per drawn slice.
            double backPlaneScanPointsCount = (int)Math.Abs(backPlaneDistanceThreadHold / viewFarFrustum * viewSideFrustumZ * width * 0.5);

            // Groups are visited from newest to oldest, and slices from the last index down to 1.
            // Each write replaces any earlier value at that pixel, so slices visited later win
            // where points overlap.
            for (var queueIndex = queueCount - 1; queueIndex >= 0; queueIndex--) //从后往前，从（i + n)到i
            {
                //当前断面组
                int slicesCount = sliceQueue.ElementAt(queueIndex).Count;
                // tempMileage is reset for every group; it tracks the stepped position at which a
                // near slice is redrawn.
                double tempMileage = double.NaN; //暂存远端里程
                int sliceIndex = slicesCount - 1;
                // Index 0 is never drawn directly, because each step compares a slice with the one
                // before it.
                while (sliceIndex >= 1)
                {
                    double currMileage = sliceQueue.ElementAt(queueIndex).ElementAt(sliceIndex).Mileage; //近端里程
                    double lastMileage = sliceQueue.ElementAt(queueIndex).ElementAt(sliceIndex - 1).Mileage; //远端里程 
                    int backPlaneStep = (int)Math.Abs(backPlaneDistanceThreadHold / (currMileage - viewZ) * viewSideFrustumZ * width * 0.5); //背景墙步长（点）
                    Slice slice;
                    //渲染1点/断面
                    if (currMileage - viewZ >= 4.0) //背景墙1 断面能看到点数小于阈值
                    {
                        // Beyond 4 m the stride is 1.1^d truncated, e.g. 2 at d = 10 and 6 at d =
                        // 20. It both skips slices and thins the points drawn within a slice.
                        queueStep = (int)Math.Pow(1.1, currMileage - viewZ);
                        if (Math.Abs(backPlaneStep - backPlaneScanPointsCount) >= 1) //背景墙判断②
                        {
                            slice = sliceQueue.ElementAt(queueIndex).ElementAt(sliceIndex); //
                            sliceIndex -= queueStep;
                        }
                        else
                        {
                            // A slice whose span value matches the reference is skipped, moving
                            // one index at a time.
                            sliceIndex--;
                            continue;
                        }
                    }
                    //渲染1点/视野
                    else
                    {
                        // Within 4 m every point of the slice is drawn.
                        queueStep = 1;
                        tempMileage = Double.IsNaN(tempMileage) ? currMileage : tempMileage; //tempMileage为近端断面，若其近端断面里程不存在，其值等于currMileage
                        //是否存在滞后断面
                        if (tempMileage - viewZ < 4.0 && tempMileage - viewZ >= 0.5)
                        {
                            // Between 0.5 m and 4 m, the same slice is redrawn at positions
                            // stepped down from its mileage by 0.1% of the current distance (0.002
                            // m at 2 m), without moving sliceIndex. This continues until it comes
                            // within 0.001 m of the previous slice's mileage, so copies cover the
                            // space between the two mileages.
                            if (tempMileage - lastMileage >= 0.001)
                            {
                                tempMileage -= 0.001 * (tempMileage - viewZ);
                                slice = sliceQueue.ElementAt(queueIndex).ElementAt(sliceIndex);
                                currMileage = tempMileage; //修改近端断面里程数
                            }
                            else
                            {
                                // The stepping then restarts from the next slice down.
                                tempMileage = Double.NaN;
                                sliceIndex--;
                                continue;
                            }
                        }
                        //跳过
                        else
                        {
                            // A slice closer than 0.5 m, or behind the viewpoint, ends the scan of
                            // this whole group, not just this slice.
                            break;
                        }
                    }

                    if (slice == null)
                    {
                        continue;
                    }
                    //处理断面
                    Vector<double> coordX = slice.CoordX;
                    // Y is negated because image rows grow downward, so larger y values end up
                    // higher in the frame.
                    Vector<double> coordY = slice.CoordY * -1;
                    byte[] gray = slice.Intensity;
                    int scanPintNumber = slice.ScanPointNumber;
                    // Only slices inside the projecting depth range are drawn; stepped near copies
                    // are tested at their shifted mileage.
                    if (viewZ - currMileage >= viewSideFrustumX && viewZ - currMileage <= viewSideFrustumZ)
                    {
                        for (var idx = 0; idx < scanPintNumber; idx += queueStep)
                        {
                            double x = coordX[idx];
                            double y = coordY[idx];

                            //判断断面点是否在区域内
                            if (Math.Abs(x) > 0.3 || Math.Abs(y) > 0.3)
                            {
                                // Points inside a 0.3 m square around the axis were skipped above.
                                // The rest are divided by the negative distance and scaled, so
                                // offsets shrink as distance grows.
                                double offsetU = x / (viewZ - currMileage) * ratioU;
                                double offsetV = y / (viewZ - currMileage) * ratioV;

                                // Indices are rounded half away from zero, and points projecting
                                // outside the frame are dropped.
                                int indexI = (int)Math.Round(offsetU + originU, MidpointRounding.AwayFromZero);
                                int indexJ = (int)Math.Round(offsetV + originV, MidpointRounding.AwayFromZero);

                                if (indexJ >= 0 && indexJ < height && indexI >= 0 && indexI < width)
                                {
                                    // The pixel takes the point's intensity byte, replacing any
                                    // earlier point at that position.
                                    image[indexJ, indexI] = gray[idx]; //赋值
                                }
                            }

                        }
                        // The counter rises for each slice drawn in the depth range, which shifts
                        // the comparison made at the far-slice test.
                        backPlaneScanPointsCount++;
                    }
                }
            }

            //将matrix导出为bmp
            Bitmap sourceImage =  ImageEnhance.CreateImageFromMatrix(image, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            //标注与版权
            AddMetroCircleRingLabelInPlace(ref sourceImage, viewZ, rings, locationDescription, jobDescription, isLable, worker);

            // The frame carries its viewpoint mileage so that parallel results can be put back in
            // order.
            return new PerspectiveFrame()
            {
                mileage = viewZ,
                bmp = sourceImage
            };
        }

        #endregion

        #region 渲染左视、右视、左下视、右下视、后视套视频

        /// <summary>
        /// 批量导出隧道左视图漫游视频
        /// </summary>
        /// <param name="projectDirectory">项目属性</param>
        /// <param name="scannerWorkStatus">扫描仪工作状态</param>
        /// <param name="cameraParameter">漫游视图参数</param>
        /// <param name="startAngle">起始角</param>
        /// <param name="endAngle">终止角</param>

        public static void BatchExportVideoFromSequenceImage(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus,
            PerspectiveCameraParameter cameraParameter, double startAngle, double endAngle)
        {
            DirectoryInfo directory;
            Queue<FileSystemInfo> fileQueue;
            List<FileSystemInfo> list;

            // Rearward reads from the track directory; the left, left-down, right-down and right
            // views all read the image directory, so within this method they differ only in output
            // path.
            switch (cameraParameter.CameraCode)
            {
                case PerspectiveCameraCode.Forward: //前视图
                    return;
                case PerspectiveCameraCode.Left:    //左视图
                case PerspectiveCameraCode.LeftDown: //左下视图
                    directory = projectDirectory.ImageDirectory;
                    break;
                case PerspectiveCameraCode.Rearward: //后视图
                    directory = projectDirectory.TrackDirectory;
                    break;
                case PerspectiveCameraCode.RightDown: //右下视图 
                    directory = projectDirectory.ImageDirectory;
                    break;
                case PerspectiveCameraCode.Right: //右视图
                    directory = projectDirectory.ImageDirectory;
                    break;
                default:
                    return;
            }

            fileQueue = new Queue<FileSystemInfo>();
            list = new List<FileSystemInfo>();
            // Files are sorted by full path: ascending for FwdRwdNAscending and RwdFwdNDescending,
            // descending for the other two. Any other scan order leaves the list empty, and
            // nothing is written.
            switch (scannerWorkStatus.ScanOrder)
            {
                case ScanOrder.FwdRwdNAscending:
                    list = directory.GetFileSystemInfos("*.tiff", SearchOption.TopDirectoryOnly).OrderBy(f => f.FullName).ToList();
                    break;
                case ScanOrder.FwdRwdNDescending:
                    list = directory.GetFileSystemInfos("*.tiff", SearchOption.TopDirectoryOnly).OrderByDescending(f => f.FullName).ToList();
                    break;
                case ScanOrder.RwdFwdNAscending:
                    list = directory.GetFileSystemInfos("*.tiff", SearchOption.TopDirectoryOnly).OrderByDescending(f => f.FullName).ToList();
                    break;
                case ScanOrder.RwdFwdNDescending:
                    list = directory.GetFileSystemInfos("*.tiff", SearchOption.TopDirectoryOnly).OrderBy(f => f.FullName).ToList();
                    break;
            }
            foreach (var file in list)
            {
                fileQueue.Enqueue(file);
            }
            if (fileQueue.Count == 0)
            {
                return;
            }
            // The first image sets the row band and window size used for all later images.
            Bitmap image = new Bitmap(fileQueue.Peek().FullName);

            // The full image height is treated as 180 degrees: height 3600 with angles 30 and 150
            // gives rows 600 to 3000, a band 2400 rows tall.
            int startHeight = (int)Math.Ceiling(image.Height * startAngle / 180.0);
            int endHeight = (int)Math.Ceiling(image.Height * endAngle / 180.0);

            // The window moves 20 source pixels per frame.
            int step = 20;
            int frameWidth = cameraParameter.FrameWidth;
            int frameHeight = cameraParameter.FrameHeight;
            Bitmap bitmap = new Bitmap(frameWidth, frameHeight);
            RectangleF desRect = new RectangleF(0f, 0f, frameWidth, frameHeight);
            int imageHeight = endHeight - startHeight;
            // Window width keeps the frame's aspect ratio: a 1280 by 720 frame with a 2400-row
            // band gives 4266 source columns, which are scaled into the frame.
            int imageWidth = (int)(1.0 * frameWidth / frameHeight * imageHeight);

            //创建视频文件
            string path = projectDirectory.GetVideoFileInfo(cameraParameter.CameraCode).FullName;
            VideoFileWriter videoFileWriter = new VideoFileWriter();
            videoFileWriter.Open(path, cameraParameter.FrameWidth, cameraParameter.FrameHeight, cameraParameter.FrameRate,
                cameraParameter.Codec, cameraParameter.BitRate);

            //开始
            int startWidth = 0;
            Bitmap nextImage = null;
            int totalCount = fileQueue.Count;
            try
            {
                // image always holds the file just dequeued; the following file is opened only
                // when the window reaches the join between images.
                while (fileQueue.Count > 0)
                {
                    string currentFileName = fileQueue.Dequeue().FullName;
                    string nextFileName = fileQueue.Count > 0 ? fileQueue.Peek().FullName : null;

                    int currentImageWidth = image.Width;
                    // These frames lie wholly inside the current image; one frame buffer is
                    // redrawn for every frame.
                    while (startWidth+ imageWidth < currentImageWidth)
                    {
                        var rect = new RectangleF(startWidth, startHeight, imageWidth, imageHeight);
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.DrawImage(image, desRect, rect, GraphicsUnit.Pixel);
                        }

                        videoFileWriter.WriteVideoFrame(bitmap);
                        startWidth += step;
                    }
                    // For the last file the loop stops here, so no frame is made for a tail
                    // narrower than one window.
                    if (nextFileName == null)
                    {
                        break;
                    }
                    nextImage = new Bitmap(nextFileName);
                    while (startWidth < currentImageWidth)
                    {
                        // Here the window straddles two images: rect1 takes the remaining columns
                        // of the current image, and rect2 takes the rest from the next image,
                        // starting at column 1.
                        var rect1 = new Rectangle(startWidth, startHeight, currentImageWidth - startWidth, imageHeight);
                        var rect2 = new Rectangle(1, startHeight, imageWidth - (currentImageWidth - startWidth), imageHeight);
                        //两个图片拼接一起
                        double rat = (currentImageWidth - startWidth) * 1.0 / imageWidth;

                        // The destination is split by the window's share in the current image,
                        // e.g. 1000 columns left of a 4266-column window puts about 23% of the
                        // frame width on the left.
                        var desRect1 = new RectangleF(0, 0, (float)(frameWidth * rat), frameHeight);
                        var desRect2 = new RectangleF((float)(frameWidth * rat), 0, (float)(frameWidth * (1 - rat)), frameHeight);

                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.DrawImage(image, desRect1, rect1, GraphicsUnit.Pixel);
                            graphics.DrawImage(nextImage, desRect2, rect2, GraphicsUnit.Pixel);
                        }
                        videoFileWriter.WriteVideoFrame(bitmap);
                        startWidth += step;
                    }
                    // The overshoot past the current width becomes the starting offset in the next
                    // image, e.g. startWidth 10010 with width 10000 starts at column 10.
                    startWidth -= currentImageWidth;
                    image.Dispose();
                    // The next image's width becomes the limit on the following pass.
                    image = nextImage; //本次循环完成后，重新开始循环
                    ProgressChanged?.Invoke(new Progress() { Complete = totalCount - fileQueue.Count, Total = totalCount, CurrentFile = Path.GetFileName(currentFileName) }); //汇报渲染进度
                }
            }
            finally
            {
                // Cleanup runs on both success and error, and the last opened nextImage is
                // disposed through image.
                image.Dispose();
                bitmap.Dispose();
                videoFileWriter.Close(); //关闭视频文件，出错时也关闭
            }
        }

        #endregion

    }
}
