/*
 * Turns the laser scans between two adjacent ring tags into measured results for one tunnel lining
 * ring and writes them out as JSON, DXF and PNG. The constructor reads the slices and keeps
 * thinned copies of five sample slices. It then locates catenary, vault and gauge crossings on the
 * raw middle slice, optionally crops the ballast rows, assigns segment rows and prepares filtered
 * edge profiles. Process then fits diameter and ellipse, compares this ring's edge profile with
 * the previous ring's to find the step between rings, and exports. The batch method walks tag
 * pairs in scan order, passes each ring to the next as its neighbour, and shares two static DXF
 * documents and a ring counter across the run, so InitialDxf must run before the first Process
 * call. The merge method later tiles the single-ring images into strip images.
 */
using AForge.Imaging.Filters;
using EnumsNET;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using MathNet.Spatial.Euclidean;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talrodex.Core;
using Talrodex.ScannerService;
using Font = System.Drawing.Font;
using Matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using Vector = MathNet.Numerics.LinearAlgebra.Vector<double>;
using Point = netDxf.Entities.Point;
using StringFormat = System.Drawing.StringFormat;

namespace Talrodex.Models {
    /// <summary>
    /// .rls环片类 使用json序列化
    /// </summary>
    public class MetroCircleRing {
        /// <summary>
        /// 衬砌环块的固有错台,键为环块索引
        /// </summary>
        public Dictionary<int, double> Dislocation { get; set; } = new Dictionary<int, double>();

        /// <summary>
        /// 拟合椭圆的最大直径
        /// </summary>
        public double FitEllipseRa { get; set; } = double.NaN;

        /// <summary>
        /// 拟合椭圆的最小直径
        /// </summary>
        public double FitEllipseRb { get; set; } = double.NaN;

        /// <summary>
        /// 环间错台:起始角度,终止角度,弧长,错台量(mm)
        /// </summary>
        public double[] RingDislocation { get; set; } = { double.NaN, double.NaN, double.NaN, double.NaN };

        /// <summary>
        /// 0-360度逐度的环间错台数值
        /// </summary>
        public double[] RingDislocationVector { get; set; } = new double[360];

        /// <summary>
        /// 最大、最小直径端点
        /// </summary>
        public Point2D[] MaxMinDiameterPoint { get; set; } = new Point2D[4];

        /// <summary>
        /// .rls环片类 使用Json序列化
        /// </summary>
        /// <param name="scannerReaderFactory">扫描仪Reader工厂类</param>
        /// <param name="tagStart">标记环起点标记环</param>
        /// <param name="tagEnd">标记环终点标记环</param>
        /// <param name="projectDirectory">轨道结构扫描项目目录</param>
        /// <param name="trackCenter">轨道中心点</param>
        /// <param name="standardGauge">标称轨距（单位：米）</param>
        /// <param name="defaultSegments">衬砌环块信息配置</param>
        /// <param name="hasCatenary">标记断面是否包含接触网</param>
        public MetroCircleRing(ScannerReaderFactory scannerReaderFactory, Tag tagStart, Tag tagEnd,
            ProjectDirectory projectDirectory, Point2D trackCenter, double standardGauge, Segment[] defaultSegments = null,
            bool hasCatenary = true) {
            // Without both tags the object keeps its default values: TagRecord, TagEnd, Slices and
            // ProjectDirectory all stay null.
            if (tagStart == null || tagEnd == null) {
                return; //无效的标记记录
            }

            // TagRecord always receives a copy of the lower-mileage tag and TagEnd a copy of the
            // higher one, whatever order the caller passes them in. With equal mileage both become
            // copies of tagEnd.
            TagRecord = tagStart.Mileage < tagEnd.Mileage ? tagStart.Clone() : tagEnd.Clone();
            TagEnd = tagStart.Mileage > tagEnd.Mileage ? tagStart.Clone() : tagEnd.Clone();

            //获取当前完整的二维横截面原始坐标数据,不滤波去噪
            var temSlices = scannerReaderFactory.GetUniformSlices(
                tagStart,
                tagEnd,
                true,
                null,
                null,
                false,
                false);
            // Slices first holds the unfiltered slices; ApplyFilterTrackBalt may later replace the
            // list with ballast-cropped copies, while temSlices keeps the raw ones for the
            // sampling and catenary work below.
            Slices = temSlices;
            ProjectDirectory = projectDirectory;
            // FitDiameter starts at the design diameter, so it already has a value if
            // CalculateRingDiameter later returns early.
            FitDiameter = tagStart.DefDiameter;
            CurrentScannerWorkStatus = scannerReaderFactory.CurrentStatus;

            // A null slice list stops construction after the work status, directory and design
            // diameter are set; no sample, catenary or segment data is produced.
            if (Slices == null) {
                return; //获取断面异常
            }

            // The ballast image is made from the raw slices, before any cropping happens further
            // down.
            if (CurrentScannerWorkStatus.SaveTrackBaltImage) {
                TrackBalt.SaveTrackBaltImage(temSlices, TagRecord, CurrentScannerWorkStatus, projectDirectory.TrackDirectory,
                    trackCenter, standardGauge, 0.001, 0);
            }

            // Design circle passed to every fit in this class: index 0 and 1 hold the design
            // centre, index 2 the design diameter, and indices 3 and 4 stay zero.
            var circle = Vector.Build.Dense(5, 0);
            circle[0] = tagStart.DefCenterX; //设计中心X
            circle[1] = tagStart.DefCenterY; //设计中心Y
            circle[2] = tagStart.DefDiameter; //设计直径

            // Sample slices at 10, 35, 50, 65 and 90 percent of the ring; with 40 slices the
            // indices are 4, 14, 20, 26 and 36. CalculateRingDiameter uses the same fractions
            // again, on the possibly cropped list, so SliceCoordXY and SliceFitPara line up by
            // position.
            var slice1 = temSlices[(int)(temSlices.Count * 0.10)];
            var slice2 = temSlices[(int)(temSlices.Count * 0.35)];
            var slice3 = temSlices[(int)(temSlices.Count * 0.50)];
            var slice4 = temSlices[(int)(temSlices.Count * 0.65)];
            var slice5 = temSlices[(int)(temSlices.Count * 0.90)];

            //压缩断面点
            CenterSlice = slice3.Clone();
            // Each sample slice is thinned to at most 600 points that lie at least 0.1 from the
            // scanner origin and within three design diameters of the design centre, which keeps
            // the stored .rls file small.
            var temSliceCoordXy = new List<double[,]>();
            temSliceCoordXy.Add(ZipCoord2D(slice1.Coord2D, circle, 600, 0.1, 3));
            temSliceCoordXy.Add(ZipCoord2D(slice2.Coord2D, circle, 600, 0.1, 3));
            temSliceCoordXy.Add(ZipCoord2D(slice3.Coord2D, circle, 600, 0.1, 3));
            temSliceCoordXy.Add(ZipCoord2D(slice4.Coord2D, circle, 600, 0.1, 3));
            temSliceCoordXy.Add(ZipCoord2D(slice5.Coord2D, circle, 600, 0.1, 3));
            SliceCoordXY = temSliceCoordXy;

            //计算接触网信息和拱顶净空信息
            CalculateCatenaryAndVault(slice3, projectDirectory.GuagePolyline, trackCenter, hasCatenary, standardGauge);

            //应用去道床
            ApplyFilterTrackBalt(temSlices, CurrentScannerWorkStatus);

            //初始化衬砌环块信息,行号按去道床后的断面
            TagRecord = InitialTagRecord(TagRecord, Slices[(int)(Slices.Count * 0.50)], circle, defaultSegments);

            //滤波去噪
            if (TagRecord != null && TagRecord.Valid && Slices != null && Slices.Count > 0) {
                // The 10 percent slice of the possibly cropped list becomes the left edge profile
                // for the comparison with the neighbour ring. It is only built when the
                // lower-mileage tag is still valid after InitialTagRecord.
                LeftSliceXYP = InitialFilterSlice(Slices[(int)(Slices.Count * 0.10)], circle, 0.0001);
            }

            // The right edge profile depends on the validity of the tagEnd argument, not on
            // TagRecord, so one edge profile can exist without the other, and
            // CalculateRingDislocation then returns early for that joint.
            if (tagEnd.Valid && Slices != null && Slices.Count > 0) {
                RightSliceXYP = InitialFilterSlice(Slices[(int)(Slices.Count * 0.9)], circle, 0.0001);
            }
        }

        /// <summary>
        /// 序列化json文本文件对应的文件名（含文件完整文件路径）
        /// </summary>
        [JsonIgnore]
        public string File { get; set; }

        /// <summary>
        /// 工程目录
        /// </summary>
        [JsonIgnore]
        private ProjectDirectory ProjectDirectory { get; }

        /// <summary>
        /// 拟合X
        /// </summary>
        public double FitCenterX { get; set; }

        /// <summary>
        /// 拟合Y
        /// </summary>
        public double FitCenterY { get; set; }

        /// <summary>
        /// 拟合直径
        /// </summary>
        public double FitDiameter { get; set; }

        /// <summary>
        /// 拟合参与度
        /// </summary>
        public double FitValidPercent { get; set; }

        /// <summary>
        /// 实际拟合椭圆的标准方程参数
        /// </summary>
        public double FitEllipseCenterX { get; set; }

        /// <summary>
        /// 实际拟合椭圆的标准方程参数
        /// </summary>
        public double FitEllipseCenterY { get; set; }

        /// <summary>
        /// 实际拟合椭圆的标准方程参数
        /// </summary>
        public double FitEllipseAngle { get; set; }

        /// <summary>
        /// 实际拟合椭圆的标准方程参数
        /// </summary>
        public double FitEllipseScale { get; set; }

        /// <summary>
        /// 直径与设计直径的较差
        /// </summary>
        public double FitDiameterDiff { get; set; }

        /// <summary>
        /// 是否漏水
        /// </summary>
        public bool HasLeakage { get; set; }

        /// <summary>
        /// 是否有裂纹
        /// </summary>
        public bool HasCrack { get; set; }

        /// <summary>
        /// 记录备注
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// 环片的起始标记片
        /// </summary>
        public Tag TagRecord { get; set; }

        /// <summary>
        /// 环片的终止标记片
        /// </summary>
        public Tag TagEnd { get; set; }

        /// <summary>
        /// 低编号的标记号
        /// </summary>
        [JsonIgnore]
        public int LableNumber {
            // Returns the ring number of whichever tag has the lower mileage, or of the one tag
            // that is set, or -9999 when neither is set. With equal mileages the TagEnd number is
            // returned.
            get {
                var lable = -9999;
                if (TagRecord != null && TagEnd != null) {
                    lable = TagRecord.Mileage < TagEnd.Mileage ? TagRecord.RingNumber : TagEnd.RingNumber;
                }

                if (TagRecord == null && TagEnd != null) {
                    lable = TagEnd.RingNumber;
                }

                if (TagRecord != null && TagEnd == null) {
                    lable = TagRecord.RingNumber;
                }

                if (TagRecord == null && TagEnd == null) {
                    lable = -9999;
                }

                return lable;
            }
        }

        /// <summary>
        /// 轨道中心
        /// </summary>
        public Point2D TrackCenter { get; set; }

        /// <summary>
        /// 轨道左侧内轨位置
        /// </summary>
        public Point2D LeftInTrackPoint { get; set; }

        /// <summary>
        /// 轨道右侧内轨道位置
        /// </summary>
        public Point2D RightInTrackPoint { get; set; }

        /// <summary>
        /// 接触网定位点位置
        /// </summary>
        public Point2D CatenaryPoint { get; set; }

        /// <summary>
        /// 拱顶点位置
        /// </summary>
        public Point2D VaultPoint { get; set; }

        /// <summary>
        /// 水平直径的左侧交点,只用于Dxf输出
        /// </summary>
        [JsonIgnore]
        public Point2D DiameterLeftIntersectPoint { get; private set; }

        /// <summary>
        /// 水平直径的右侧交点,只用于Dxf输出
        /// </summary>
        [JsonIgnore]
        public Point2D DiameterRightIntersectPoint { get; private set; }

        /// <summary>
        /// 超限交点列表
        /// </summary>
        public List<Point2D> GuagePoint2Ds { get; private set; }

        /// <summary>
        /// 接触网拉出值
        /// </summary>
        public double CatenaryPullOut { get; set; }

        /// <summary>
        /// 接触网导高数值
        /// </summary>
        public double CatenaryVerDistance { get; set; }

        /// <summary>
        /// 拱顶净空数值
        /// </summary>
        public double VaultDistanceToTrack { get; set; }

        /// <summary>
        /// 各采样断面的拟合参数;
        /// 前若干行为各衬砌环块的等效圆参数及固有错台,
        /// 其后一行为断面拟合圆参数,最后一行为拟合椭圆的参数 中心X,中心Y,最大直径,最小直径,旋转角度
        /// </summary>
        public List<double[,]> SliceFitPara { get; set; }

        /// <summary>
        /// 5个断面压缩后的XY坐标;
        /// 第1列为1/10处断面
        /// 第2列为35/100处断面
        /// 第3列为1/2处断面
        /// 第4列为65/100处断面
        /// 第5列为9/10处断面
        /// </summary>
        public List<double[,]> SliceCoordXY { get; set; }

        /// <summary>
        /// 环片左侧断面的滤波切除结果，用于环间错台计算
        /// </summary>
        [JsonIgnore]
        public Matrix LeftSliceXYP { get; }

        /// <summary>
        /// 环片右侧断面的滤波切除结果，用于环间错台计算
        /// </summary>
        [JsonIgnore]
        public Matrix RightSliceXYP { get; }

        /// <summary>
        /// 回波强度矩阵,数据量大，不序列化
        /// </summary>
        [JsonIgnore]
        public Matrix Reflection {
            // Builds a matrix with one row per scan point and one column per slice, converting the
            // byte intensities to doubles. The row count comes from TagRecord.ScanPointNumber,
            // which ApplyFilterTrackBalt lowers when it crops. A slice whose intensity length
            // differs therefore leaves its column at zero instead of failing. The result is null
            // when Slices is null; Slices is not serialized, so this is also the case for a ring
            // read back from JSON.
            get {
                //获取强度矩阵
                Matrix reflection = null;
                if (Slices != null) {
                    int colCount = Slices.Count;
                    var rowCount = TagRecord.ScanPointNumber;
                    reflection = Matrix.Build.Dense(rowCount, colCount);
                    for (var col = 0; col < colCount; col++) {
                        var temRow = Slices[col].Intensity.Select(x => Convert.ToDouble(x)).ToArray();
                        if (temRow.Length == rowCount) {
                            reflection.SetColumn(col, temRow);
                        }
                    }
                }

                return reflection;
            }
        }

        /// <summary>
        /// 扫描断面数据列表
        /// </summary>
        [JsonIgnore]
        public List<Slice> Slices { get; private set; }


        /// <summary>
        /// 该环片中部的断面数据
        /// </summary>
        [JsonIgnore]
        public Slice CenterSlice { get; }

        /// <summary>扫描状态</summary>
        [JsonIgnore]
        public ScannerWorkStatus CurrentScannerWorkStatus { get; set; }

        /// <summary>
        /// 环片Dxf对象，运算时使用
        /// </summary>
        [JsonIgnore]
        private static DxfDocument SliceDxfDocument { get; set; }

        /// <summary>
        /// 环片数量，Dxf文件输出时使用
        /// </summary>
        [JsonIgnore]
        private static int RingCount { get; set; }


        /// <summary>
        /// 环间错台Dxf对象，运算时使用
        /// </summary>
        [JsonIgnore]
        private static DxfDocument DislocationDxfDocument { get; set; }

        /// <summary>
        /// 限界多段线
        /// </summary>
        [JsonIgnore]
        public PolyLine2D GuagePolyline { get; private set; }

        /// <summary>
        /// 判断环片级别大小
        /// </summary>
        [JsonIgnore]
        public string State {
            // Grades the ring as Safe, Alert or Warning. Later checks overwrite earlier ones
            // instead of only raising them. For example, a 30 mm ring step gives Warning, but two
            // segments with 12 mm steps then set Alert.
            get {
                var state = "Safe";

                //直径数值异常
                if (double.IsNaN(FitDiameter) || FitValidPercent <= 0.9) {
                    // A NaN diameter, or a fit that used 90 percent of the points or fewer,
                    // returns Alert before any other rule is read.
                    return "Alert";
                }

                // Diameter deviation from the design: within 0.06 gives Safe, up to 0.08 gives
                // Alert, and anything larger gives Warning. For example, design 5.5 with a fit of
                // 5.57 differs by 0.07 and gives Alert.
                if (Math.Abs(FitDiameter - TagRecord.DefDiameter) <= 0.06) {
                    state = "Safe";
                }
                else if (Math.Abs(FitDiameter - TagRecord.DefDiameter) <= 0.08) {
                    state = "Alert";
                }
                else {
                    state = "Warning";
                }

                // RingDislocation[3] is in millimetres: 15 to 25 gives Alert and 25 or more gives
                // Warning. Exactly 25 matches both rules and ends as Warning. NaN fails every
                // comparison and leaves the state unchanged.
                if (RingDislocation?[3] >= 15 && RingDislocation?[3] <= 25) {
                    state = "Alert";
                }

                if (RingDislocation?[3] >= 25) {
                    state = "Warning";
                }

                // Segment steps in Dislocation are kept in metres, so 0.010 and 0.020 mean 10 and
                // 20 mm. At least two segments must reach the threshold, and NaN entries never
                // count.
                if (Dislocation.Count(idx => idx.Value >= 0.010) >= 2) {
                    state = "Alert";
                }

                if (Dislocation.Count(idx => idx.Value >= 0.020) >= 2) {
                    state = "Warning";
                }

                return state;
            }
        }

        /// <summary>解算当前扫描文件夹</summary>
        public static event Action<Progress> OnBatchProcessMetroCircle;

        /// <summary>初始化环片断面和错台的Dxf文档</summary>
        /// <param name="segments">衬砌环块分布配置</param>
        private static void InitialDxf(Segment[] segments) {
            // Resets the shared export state for a new batch: both DXF documents are rebuilt and
            // the grid position counter goes back to zero.
            SliceDxfDocument = InitialSliceDxf(segments);
            DislocationDxfDocument = InitialDislocationDxf();
            RingCount = 0;
        }

        #region Dxf文件

        /// <summary>初始化衬砌环块扫描断面Dxf文件</summary>
        /// <param name="segments">衬砌环块分布配置</param>
        private static DxfDocument InitialSliceDxf(Segment[] segments) {
            // The drawing code looks these layers up by their exact names, and segment layers by
            // segment Name, so names here and in SerializeRingSliceToDxf must match. Of the layers
            // after the segments, only vault, lable and diameter are visible; ellipse, track,
            // catenary and gauge start hidden.
            var doc = new DxfDocument(DxfVersion.AutoCad2007);

            var lyayer0 = new Layer("scan"); //扫描点
            doc.Layers.Add(lyayer0);

            //根据segments初始化衬砌环块的层
            for (var i = 0; segments != null && i < segments.Length; i++) {
                // Segment layers are hidden and coloured by their position in the array. A null
                // array adds no segment layers, so segment rays drawn later find no layer of their
                // name.
                lyayer0 = new Layer(segments[i].Name) {
                    Color = new AciColor(ColorHelper.GetDrawingColor(i)),
                    IsVisible = false
                };
                doc.Layers.Add(lyayer0);
            }

            var layer1 = new Layer("lable"); //标注文字
            doc.Layers.Add(layer1);

            var layer2 = new Layer("diameter"); //水平直径
            doc.Layers.Add(layer2);

            var layer3 = new Layer("ellipse");
            layer3.Color = AciColor.LightGray;
            doc.Layers.Add(layer3);
            layer3.IsVisible = false;

            var layer4 = new Layer("track");
            doc.Layers.Add(layer4);
            layer4.IsVisible = false;

            var layer5 = new Layer("catenary");
            doc.Layers.Add(layer5);
            layer5.IsVisible = false;

            var layer6 = new Layer("guage");
            doc.Layers.Add(layer6);
            layer6.IsVisible = false;

            var layer7 = new Layer("vault");
            doc.Layers.Add(layer7);
            layer7.IsVisible = true;

            return doc;
        }

        #endregion Dxf文件

        #region 错台Dxf

        /// <summary>初始化衬砌环块错台Dxf文件</summary>
        private static DxfDocument InitialDislocationDxf() {
            // Builds a drawing for the facing edge profiles of two rings.
            // SerializeRingDislocationToDxf looks up forward, backward, lable and
            // segmentDislocation by these names; backward is coloured aqua so the two profiles can
            // be told apart.
            var doc = new DxfDocument(DxfVersion.AutoCad2007);

            var lyayer0 = new Layer("forward");
            doc.Layers.Add(lyayer0);

            var layer1 = new Layer("backward");
            layer1.Color = new AciColor(System.Drawing.Color.Aqua);
            doc.Layers.Add(layer1);

            var layer3 = new Layer("lable"); //标注文字
            doc.Layers.Add(layer3);

            var layer4 = new Layer("segment");
            doc.Layers.Add(layer4);

            var layer5 = new Layer("ringDislocation");
            layer5.Color = AciColor.Cyan;
            doc.Layers.Add(layer5); //环间错台

            var layer6 = new Layer("segmentDislocation");
            layer6.Color = AciColor.Green;
            doc.Layers.Add(layer6); //环块错台

            return doc;
        }

        #endregion 错台Dxf

        #region 基于断面分析开始

        /// <summary>.rls环片克隆</summary>
        public MetroCircleRing Clone() {
            // Makes a shallow copy: the copy shares arrays, lists, dictionaries and tags with the
            // source, so writing into RingDislocation, Dislocation or TagRecord of one also shows
            // in the other.
            return MemberwiseClone() as MetroCircleRing;
        }

        /// <summary>
        /// 计算环片内接触网定位点和拱顶净高
        /// </summary>
        /// <param name="slice">环片内的一个断面</param>
        /// <param name="guagePolyine">限界多段线</param>
        /// <param name="trackCenter">轨道中心点</param>
        /// <param name="hasCatenary">包含接触网</param>
        /// <param name="standardGauge">标称轨距</param>
        private void CalculateCatenaryAndVault(Slice slice, PolyLine2D guagePolyine, Point2D trackCenter, bool hasCatenary, double standardGauge = 1.435) {
            // TagRecord's helper locates catenary and vault on the given slice. The inner rail
            // points are the track centre shifted left and right by half the gauge, at the
            // centre's height; for example, centre X 0 and gauge 1.435 give -0.7175 and 0.7175.
            TrackBalt.IdentifyCatenaryAndValut(slice, trackCenter, hasCatenary, out var catenaryPoint, out var vaultPoint);
            TrackCenter = trackCenter;
            var leftInTrackPoint = new Point2D(trackCenter.X - (standardGauge * 0.5), trackCenter.Y);
            LeftInTrackPoint = leftInTrackPoint;
            var rightInTrackPoint = new Point2D(trackCenter.X + (0.5 * standardGauge), trackCenter.Y);
            RightInTrackPoint = rightInTrackPoint;
            CatenaryPoint = catenaryPoint;
            VaultPoint = vaultPoint;
            // A catenary point counts only if it lies above height 1 and within 0.6 horizontally
            // of the track centre. Pull-out is then its signed X offset and the contact height its
            // Y above the track, both rounded to three decimals. For example, point (0.12, 4.05)
            // over centre (0, -0.1) gives 0.120 and 4.150. Otherwise both values are NaN.
            if (CatenaryPoint.Y > 1d && Math.Abs(catenaryPoint.X - trackCenter.X) < 0.6) {
                CatenaryPullOut = Math.Round(catenaryPoint.X - trackCenter.X, 3);
                CatenaryVerDistance = Math.Round(catenaryPoint.Y - trackCenter.Y, 3);
            }
            else {
                CatenaryPullOut = double.NaN;
                CatenaryVerDistance = double.NaN;
            }

            // Vault clearance is the vertical distance from the track centre to the vault point.
            // It is NaN when the vault point lies at height 1 or below.
            if (VaultPoint.Y > 1d) {
                VaultDistanceToTrack = Math.Round(vaultPoint.Y - trackCenter.Y, 3);
            }
            else {
                VaultDistanceToTrack = double.NaN;
            }

            // The slice is tested against the gauge outline placed by the two rail points. The
            // returned crossings are drawn as red points in the DXF, a non-empty list is reported
            // as exceeding the gauge, and the placed outline is kept for drawing.
            GuagePoint2Ds = Profile.CalculateGuage(slice.CoordX, slice.CoordY, guagePolyine, leftInTrackPoint, rightInTrackPoint, out var guagePolyline, 5);
            GuagePolyline = guagePolyline;
        }

        /// <summary>
        /// 应用不保留道床
        /// </summary>
        /// <param name="srcSlices">原始全扫描完整断面数据</param>
        /// <param name="scannerWorkStatus">当前扫描工作状态</param>
        private void ApplyFilterTrackBalt(List<Slice> srcSlices, ScannerWorkStatus scannerWorkStatus) {
            var slices = new List<Slice>();
            // The right ballast index is raised to at least 0, the left one is lowered to at most
            // the last scan point, and the right one is pulled down to the left one if they cross,
            // so at least one point is kept. For example, with 1000 points, right 100 and left
            // 900, rows 100 to 900 are kept, which is 801 points.
            var tmpRightTrackBaltIndex = Math.Max(0, scannerWorkStatus.RightTrackBaltIndex);
            var tmpLeftTrackBaltIndex = Math.Min(TagRecord.ScanPointNumber - 1, scannerWorkStatus.LeftTrackBaltIndex);
            tmpRightTrackBaltIndex = Math.Min(tmpRightTrackBaltIndex, tmpLeftTrackBaltIndex);
            tmpLeftTrackBaltIndex = Math.Max(tmpRightTrackBaltIndex, tmpLeftTrackBaltIndex);

            var newPointNumber = tmpLeftTrackBaltIndex - tmpRightTrackBaltIndex + 1;
            // The scan angle of a cropped slice is the per-point interval of the first source
            // slice times the number of kept points.
            var newincrementDegree = srcSlices.First().ScanInterval * newPointNumber;
            // Without the crop flag nothing changes: Slices stays the raw list and TagRecord keeps
            // its point count and angle.
            if (scannerWorkStatus.IsFilterTrackBalt) {
                for (var k = 0; k < srcSlices.Count; k++) {
                    var temSlice = srcSlices[k];
                    var temCoordX = temSlice.CoordX;
                    var temCoordY = temSlice.CoordY;
                    var temIntensity = temSlice.Intensity;
                    var temLineIndex = temSlice.LineIndex;
                    var temMileage = temSlice.Mileage;

                    var newCoordXY = Matrix.Build.Dense(newPointNumber, 2);
                    var newIntensity = new byte[newPointNumber];

                    // Rows are copied in order from the right index up to the left index, so row 0
                    // of the new slice is the former right-index point.
                    for (var i = tmpRightTrackBaltIndex; i <= tmpLeftTrackBaltIndex; i++) {
                        var newi = i - tmpRightTrackBaltIndex;
                        newCoordXY[newi, 0] = temCoordX[i];
                        newCoordXY[newi, 1] = temCoordY[i];
                        newIntensity[newi] = temIntensity[i];
                    }

                    var newSlice = new Slice(
                        temLineIndex, //扫描线序号
                        temMileage, //里程
                        newCoordXY, //断面XY坐标
                        newIntensity, //回波强度
                        newincrementDegree,
                        newPointNumber,
                        null);
                    slices.Add(newSlice);
                }

                // TagRecord's point count and angle are updated to match the cropped slices.
                // Reflection takes its row count from this value, and the segment rows assigned
                // next refer to the cropped slices.
                Slices = slices;
                TagRecord.ScanPointNumber = newPointNumber;
                TagRecord.ScanAngle = Math.Round(newincrementDegree, 4);
            }
        }

        /// <summary>
        /// 初始化环片起始标记的衬砌环块断面信息
        /// </summary>
        /// <param name="tag">环片的起始标记</param>
        /// <param name="slice">环块的中心断面</param>
        /// <param name="circle">环片的设计几何参数</param>
        /// <param name="defaultSegments">衬砌环块配置信息</param>
        private Tag InitialTagRecord(Tag tag, Slice slice, Vector circle, Segment[] defaultSegments) {
            //衬砌环块赋值
            if (defaultSegments != null && tag != null && tag.Valid && tag.SegmentInfos != null) {
                // Segment infos are rebuilt from the middle slice and the default layout only when
                // all inputs are present and the tag already has a SegmentInfos array. Otherwise
                // the tag is returned unchanged.
                tag.SegmentInfos = tag.InitialMetroCircleRingSegmentInfos(slice, circle, defaultSegments);
            }

            return tag;
        }

        /// <summary>
        /// 滤波去噪,剔除噪点
        /// </summary>
        /// <param name="slice">完整的某个扫描断面数据</param>
        /// <param name="circle">扫描的目标圆</param>
        /// <param name="minPower">最小回波强度阈值</param>
        private Matrix InitialFilterSlice(Slice slice, Vector circle, double minPower = 0.0001) {
            // Returns null for a null slice, when the circle fit yields no point matrix, or when
            // no point survives the distance filter. Each kept row is a full row of the fit
            // output; CalculateRingDislocation reads its columns 0 and 1 as X and Y and column 2
            // as echo strength.
            Matrix filteredXyp = null;
            if (slice == null) {
                return filteredXyp;
            }

            LeastSquareFit.CircleFit(slice.Coord2D, circle, out var sliceXyp, true, 8, 5, 5, 1.5);
            if (sliceXyp != null && circle != null) {
                //设计圆心和直径
                var circleCenter = new Point2D(circle[0], circle[1]);
                var diameter = circle[2];

                //保留到圆心距离在有效范围内的点
                var effectivePointLists = new List<Vector>();
                for (var i = 0; i < sliceXyp.RowCount; i++) {
                    var row = sliceXyp.Row(i);
                    var point2D = new Point2D(row[0], row[1]);
                    var distanceTo = point2D.DistanceTo(circleCenter);
                    // Points nearer than 0.3 to the design centre, or farther than one full design
                    // diameter from it, are dropped. With a 5.5 design diameter, a lining point
                    // about 2.75 from the centre stays.
                    if (distanceTo > 0.3 &&
                        distanceTo < diameter) {
                        effectivePointLists.Add(row);
                    }
                }

                if (effectivePointLists.Count > 0) {
                    filteredXyp = Matrix.Build.Dense(effectivePointLists.Count, sliceXyp.ColumnCount);
                    for (var i = 0; i < effectivePointLists.Count; i++) {
                        filteredXyp.SetRow(i, effectivePointLists[i]);
                    }
                }
            }

            return filteredXyp;
        }

        #endregion

        #region 序列化

        /// <summary>
        /// 将实例的结果序列化到文本文件
        /// </summary>
        /// <param name="saveRls">保存结果到.rls</param>
        private void SerializeToRls(bool saveRls = true) {
            if (!saveRls) {
                return;
            }

            // The file goes to the slice directory as start mileage, underscore and four-digit
            // ring number with .rls (ring 37 gives _0037.rls), replacing any file of that name.
            // The whole object is written as a single JSON line, which DeserializeFromRls depends
            // on.
            var saveDir = ProjectDirectory.SliceDirectory.FullName;
            var tagName = TagRecord.StartMileageFormatString;
            var tagNumber = TagRecord.RingNumber;
            using (var sw = new StreamWriter(Path.Combine(saveDir, $"{tagName}_{tagNumber:0000}.rls"))) {
                sw.WriteLine(JsonConvert.SerializeObject(this));
            }
        }

        /// <summary>
        /// 解序列化.rls文件
        /// </summary>
        /// <param name="filePathName">.rls文件路径</param>
        public static MetroCircleRing DeserializeFromRls(string filePathName) {
            // Reads only the first line, matching the single-line files written by SerializeToRls.
            // A parse error is shown in a message box and null is returned. File, Slices and the
            // other ignored members are not restored, so File stays unset until a caller assigns
            // the path that the static SerializeToRls writes to.
            MetroCircleRing temRing = null;
            using (var jsonStreamReader = new StreamReader(filePathName)) {
                var json = jsonStreamReader.ReadLine();
                try {
                    temRing = JsonConvert.DeserializeObject<MetroCircleRing>(json);
                }
                catch (Exception ex) {
                    YUI.WPF.YControls.YMessageBox.ShowWindow(ex.Message, true);
                    temRing = null;
                }
            }
            return temRing;
        }

        /// <summary>
        /// 将MetroCircleRing结果保存到Json序列化文本文件
        /// </summary>
        /// <param name="ring">环片</param>
        /// <param name="updateEllipseScale">重新计算椭圆的最大、最小直径和椭圆度</param>
        public static void SerializeToRls(MetroCircleRing ring, bool updateEllipseScale = false) {
            try {
                // Recomputes major and minor diameters from the ellipse row, at index segment
                // count + 1, of the third sample's table. It writes them back into that row and
                // onto the ring, then derives ellipticity as (major - minor) / design, rounded to
                // four places. For example, 5.52 and 5.48 with design 5.5 give 0.0073.
                if (updateEllipseScale) {
                    double[,] sliceFitPara = ring.SliceFitPara[2];
                    var segmentCount = ring.TagRecord.SegmentInfos.Count();
                    var fitEllipseRa = Math.Max(sliceFitPara[segmentCount + 1, 2], sliceFitPara[segmentCount + 1, 0]);
                    var fitEllipseRb = Math.Max(sliceFitPara[segmentCount + 1, 3], sliceFitPara[segmentCount + 1, 1]);
                    var designDiameter = ring.TagRecord.DefDiameter;
                    var scale = Math.Round((fitEllipseRa - fitEllipseRb) / designDiameter, 4);
                    ring.SliceFitPara[2][segmentCount + 1, 2] = fitEllipseRa;
                    ring.SliceFitPara[2][segmentCount + 1, 3] = fitEllipseRb;
                    ring.FitEllipseRa = fitEllipseRa;
                    ring.FitEllipseRb = fitEllipseRb;
                    ring.FitEllipseScale = scale;
                }

                // Any exception, including a null File path, is shown in a message box and the
                // method returns normally; nothing is rethrown.
                System.IO.File.WriteAllText(ring.File, JsonConvert.SerializeObject(ring));
            }
            catch (Exception ex) {
                YUI.WPF.YControls.YMessageBox.ShowWindow(ex.Message, true);
            }
        }

        #endregion 序列化

        #region 离散点压缩

        /// <summary>
        /// 离散点压缩算法
        /// </summary>
        /// <param name="matrix">断面的原始数据</param>
        /// <param name="fitCircle">圆参数</param>
        /// <param name="zipPointNumber">压缩后的点个数</param>
        /// <param name="minRange">到原点的最小距离</param>
        /// <param name="maxRangeOfDiamter">到圆心的最大距离与直径的倍数</param>
        private double[,] ZipCoord2D(Matrix matrix, Vector fitCircle, int zipPointNumber = 600, double minRange = 0.1,
            double maxRangeOfDiamter = 3) {
            // Returns null for missing input or a non-positive point count. A design diameter
            // under 0.01 is treated as 20 for the distance filter.
            if (matrix == null || zipPointNumber <= 0 || fitCircle == null) {
                return null;
            }

            var origin = new Point2D(0, 0);
            var designPoint = new Point2D(fitCircle[0], fitCircle[1]);
            double diameter = fitCircle[2] < 0.01 ? 20 : fitCircle[2];
            var newCoords = new List<Point2D>();
            // The count is capped at the row count, so shrink is never below 1 and rows are picked
            // evenly. For example, 2400 rows reduced to 600 points gives shrink 4 and rows 0, 4,
            // up to 2396; 300 rows keep all 300.
            zipPointNumber = Math.Min(matrix.RowCount, zipPointNumber);
            var shrink =
                matrix.RowCount < zipPointNumber
                    ? 1.0
                    : matrix.RowCount * 1.0 / zipPointNumber;
            for (var i = 0; i < zipPointNumber; i++) {
                var row = (int)(i * shrink);
                // Coordinates are rounded to four decimals before the distance tests. Points too
                // close to the scanner origin or too far from the design centre are dropped after
                // the even pick, so fewer than zipPointNumber points may remain; if none remain
                // the result is null.
                var x = Math.Round(matrix[row, 0], 4);
                var y = Math.Round(matrix[row, 1], 4);
                var newPoint = new Point2D(x, y);
                if (newPoint.DistanceTo(origin) >= minRange
                    && newPoint.DistanceTo(designPoint) <= maxRangeOfDiamter * diameter) {
                    newCoords.Add(newPoint);
                }
            }

            double[,] matrixCoordXY = null;
            var pointNumber = newCoords.Count;
            if (pointNumber > 0) {
                matrixCoordXY = new double[pointNumber, 2];
                for (var i = 0; i < pointNumber; i++) {
                    matrixCoordXY[i, 0] = newCoords[i].X;
                    matrixCoordXY[i, 1] = newCoords[i].Y;
                }
            }

            return matrixCoordXY;
        }

        #endregion 离散点压缩

        #region 封装断面信息

        /// <summary>
        /// 导出衬砌断面
        /// </summary>
        /// <param name="labelSegmentDislocationAndCatenary">标注接触网和限界信息</param>
        /// <param name="unit">单个断面占用的宽度</param>
        /// <param name="ringPerRow">每行断面数</param>
        private void SerializeRingSliceToDxf(bool labelSegmentDislocationAndCatenary, double unit = 15, int ringPerRow = 20) {
            // Grid cell of this ring in the shared drawing: column RingCount mod ringPerRow, and
            // row RingCount div ringPerRow going downward. For example, ring 23 with 20 per row
            // and unit 15 sits at (45, -15).
            double offsetX = (RingCount % ringPerRow) * unit;
            double offsetY = -1 * (RingCount / ringPerRow) * unit;
            // The shared drawing receives the thinned middle slice and is not saved here, because
            // the path is empty; the batch saves it after the last ring.
            double[,] coordXY = CenterSlice?.ZipCoord2D?.ToArray();
            SerializeRingSliceToDxf(SliceDxfDocument, coordXY, "", offsetX, offsetY, labelSegmentDislocationAndCatenary, unit);

            // A separate drawing per ring, with its own segment layers, holds the full raw middle
            // slice at the origin. It is saved to the CAD folder as middle mileage, underscore and
            // four-digit ring number, or without the number when the ring number is negative.
            DxfDocument ringDxfDocument = InitialSliceDxf(TagRecord?.SegmentInfos);
            double[,] fullCoordXY = CenterSlice?.Coord2D.ToArray();
            string outSectionFile = TagRecord.RingNumber >= 0
                ? $"{TagRecord.MiddleMileageFormatString}_{TagRecord.RingNumber:0000}.dxf"
                : $"{TagRecord.MiddleMileageFormatString}.dxf";
            string outSectionFilePath = Path.Combine(ProjectDirectory.CadDirectory.FullName, outSectionFile);
            SerializeRingSliceToDxf(ringDxfDocument, fullCoordXY, outSectionFilePath, 0, 0, labelSegmentDislocationAndCatenary, unit);
            // RingCount advances only after both drawings. SerializeRingDislocationToDxf uses
            // RingCount - 1 to land in the same cell, so it must run after this method for the
            // same ring.
            RingCount++;
        }

        /// <summary>
        /// 导出衬砌断面
        /// </summary>
        /// <param name="dxfDocument">Dxf导出文档</param>
        /// <param name="coordXY">断面XY坐标</param>
        /// <param name="filePathName">文件路径,为空时不保存</param>
        /// <param name="offsetX">X偏移量</param>
        /// <param name="offsetY">Y偏移量</param>
        /// <param name="labelSegmentDislocationAndCatenary">标注接触网和限界信息</param>
        /// <param name="unit">单个断面占用的宽度</param>
        private DxfDocument SerializeRingSliceToDxf(DxfDocument dxfDocument, double[,] coordXY, string filePathName,
            double offsetX, double offsetY, bool labelSegmentDislocationAndCatenary, double unit = 15) {
            // Nothing is drawn without a document or coordinates, and the document is returned
            // unchanged.
            if (dxfDocument == null || coordXY == null) {
                return dxfDocument;
            }

            // Layers are looked up by name and are null when the document has no layer of that
            // name.
            var pointLayer = dxfDocument.Layers.FirstOrDefault(l => l.Name == "scan");
            var trackLayer = dxfDocument.Layers.FirstOrDefault(l => l.Name == "track");
            var layerLable = dxfDocument.Layers.FirstOrDefault(l => l.Name == "lable");
            var layerDia = dxfDocument.Layers.FirstOrDefault(l => l.Name == "diameter");
            var layerEll = dxfDocument.Layers.FirstOrDefault(l => l.Name == "ellipse");
            var layerCat = dxfDocument.Layers.FirstOrDefault(l => l.Name == "catenary");
            var layerVault = dxfDocument.Layers.FirstOrDefault(l => l.Name == "vault");
            var layerGuage = dxfDocument.Layers.FirstOrDefault(l => l.Name == "guage");

            var dimScale = 0.5; //尺寸样式
            var txtHeight = 0.15; //文字高度
            for (var j = 0; j < coordXY?.GetLength(0); j++) {
                var pointEntity = new Point(coordXY[j, 0] + offsetX, coordXY[j, 1] + offsetY, 0)
                    { Layer = pointLayer };
                dxfDocument.AddEntity(pointEntity);
            }

            // Indices 0 and 1 hold the major-axis end points set by CalculateRingDiameter; every
            // entity below is shifted into this ring's grid cell by offsetX and offsetY.
            var maxDiameterStart = MaxMinDiameterPoint[0];
            var maxDiameterEnd = MaxMinDiameterPoint[1];
            var minDiameterStart = MaxMinDiameterPoint[2];
            var minDiameterEnd = MaxMinDiameterPoint[3];

            #region 标记直径和椭圆

            var ellipseDiameter =
                new Line(new Vector2(maxDiameterStart.X + offsetX, maxDiameterStart.Y + offsetY),
                    new Vector2(maxDiameterEnd.X + offsetX, maxDiameterEnd.Y + offsetY))
                { Layer = layerEll, Color = AciColor.Red };
            dxfDocument.AddEntity(ellipseDiameter);

            var ellipseDiameterDim = new AlignedDimension(ellipseDiameter, dimScale) { Layer = layerEll };
            dxfDocument.AddEntity(ellipseDiameterDim);

            // The ellipse is drawn from the stored major and minor values and turned by
            // FitEllipseAngle + 90. CalculateFitEllipseAngle gives 270 for a major axis pointing
            // along +X and 0 for a vertical one, so the rotation becomes 360 or 90.
            var fitEllipse =
                new Ellipse(
                    new Vector2(offsetX + FitEllipseCenterX, offsetY + FitEllipseCenterY),
                    FitEllipseRa, FitEllipseRb)
                {
                    Rotation = FitEllipseAngle + 90,
                    Layer = layerEll
                };
            dxfDocument.AddEntity(fitEllipse);

            // The horizontal diameter line and its dimension appear only when a diameter was
            // fitted. Its ends are the intersection points of the sample slice that was selected.
            if (!double.IsNaN(FitDiameter)) {
                var lineDiameter = new Line(
                    new Vector2(DiameterLeftIntersectPoint.X + offsetX,
                        DiameterLeftIntersectPoint.Y + offsetY),
                    new Vector2(DiameterRightIntersectPoint.X + offsetX,
                        DiameterRightIntersectPoint.Y + offsetY)) {
                    Layer = layerDia,
                    Color = new AciColor(Color.Green)
                };
                dxfDocument.AddEntity(lineDiameter);

                var dimDiameter = new AlignedDimension(lineDiameter, dimScale) { Layer = layerDia };
                dxfDocument.AddEntity(dimDiameter);
            }

            string outCat = "", outBreakPoint = "";
            // Track, catenary, vault and gauge graphics, and their caption text, need a gauge
            // outline with vertices. A ring whose gauge check produced no outline shows none of
            // them.
            if (GuagePolyline?.VertexCount > 0) {
                var pointCenter = new Point(TrackCenter.X + offsetX, TrackCenter.Y + offsetY, 0)
                    { Layer = trackLayer };
                dxfDocument.AddEntity(pointCenter);

                var pointLeft = new Point(LeftInTrackPoint.X + offsetX, LeftInTrackPoint.Y + offsetY, 0)
                    { Layer = trackLayer };
                dxfDocument.AddEntity(pointLeft);

                var pointRight = new Point(RightInTrackPoint.X + offsetX, RightInTrackPoint.Y + offsetY, 0)
                    { Layer = trackLayer };
                dxfDocument.AddEntity(pointRight);

                var lineTrack = new Line(
                        new Vector2(LeftInTrackPoint.X + offsetX, LeftInTrackPoint.Y + offsetY),
                        new Vector2(RightInTrackPoint.X + offsetX, RightInTrackPoint.Y + offsetY))
                    { Layer = trackLayer, Color = new AciColor(Color.Green) };
                dxfDocument.AddEntity(lineTrack);

                var textTrack = new Text("T",
                    new Vector3(TrackCenter.X + offsetX, TrackCenter.Y + offsetY, 0), txtHeight) {
                    Layer = trackLayer
                };
                dxfDocument.AddEntity(textTrack);


                // Catenary marks are drawn when the catenary point is at height 1 or more: a C at
                // track-centre X, a P at the point, a vertical line with a height dimension, and a
                // horizontal pull-out line with its own dimension.
                if (CatenaryPoint.Y >= 1) {
                    var textCatenary = new Text("C",
                        new Vector3(TrackCenter.X + offsetX, CatenaryPoint.Y + offsetY, 0), txtHeight) {
                        Layer = layerCat
                    };
                    dxfDocument.AddEntity(textCatenary);

                    var textPoint = new Text("P",
                        new Vector3(CatenaryPoint.X + offsetX, CatenaryPoint.Y + offsetY, 0), txtHeight) {
                        Layer = layerCat
                    };
                    dxfDocument.AddEntity(textPoint);

                    //轨道中心到接触网定位点高度的铅垂线
                    var lineCatenary = new Line(
                        new Vector2(TrackCenter.X + offsetX, TrackCenter.Y + offsetY),
                        new Vector2(TrackCenter.X + offsetX, CatenaryPoint.Y + offsetY)) {
                        Layer = layerCat,
                        Color = new AciColor(Color.Green)
                    };
                    dxfDocument.AddEntity(lineCatenary);

                    dimScale = 0.8;
                    var dimCatenary = new AlignedDimension(lineCatenary, dimScale) { Layer = layerLable };
                    dxfDocument.AddEntity(dimCatenary);

                    //拉出值水平线
                    dimScale = 0.2;
                    var pullOutCat = new Line(
                        new Vector2(TrackCenter.X + offsetX, CatenaryPoint.Y + offsetY),
                        new Vector2(CatenaryPoint.X + offsetX, CatenaryPoint.Y + offsetY)) {
                        Layer = layerCat,
                        Color = new AciColor(Color.Red)
                    };
                    dxfDocument.AddEntity(pullOutCat);

                    var pullOutCatDim = new AlignedDimension(pullOutCat, dimScale) { Layer = layerLable };
                    dxfDocument.AddEntity(pullOutCatDim);
                }

                // The vault dimension is offset by half the fitted diameter plus 0.3, for example
                // 3.05 for a 5.5 diameter.
                dimScale = FitDiameter * 0.5 + 0.3;
                //轨道中心到拱顶的铅垂线
                var lineVault = new Line(
                    new Vector2(TrackCenter.X + offsetX, TrackCenter.Y + offsetY),
                    new Vector2(TrackCenter.X + offsetX, VaultPoint.Y + offsetY)) {
                    Layer = layerVault,
                    Color = new AciColor(Color.DarkRed)
                };
                dxfDocument.AddEntity(lineVault);

                //拱顶净高尺寸线
                var dimVault = new AlignedDimension(lineVault, dimScale) { Layer = layerLable };
                dxfDocument.AddEntity(dimVault);

                // The caption lists pull-out, contact height and vault clearance with three
                // decimals, but only when labelling is requested.
                if (labelSegmentDislocationAndCatenary) {
                    outCat = $"\n拉出值 ={CatenaryPullOut:F3}m,导高 ={CatenaryVerDistance:F3}m,拱顶净高 ={VaultDistanceToTrack:F3}m";
                }

                // The gauge outline is copied vertex by vertex into this cell and closed by
                // repeating its first vertex. Each gauge crossing is drawn as a red point, and any
                // crossing marks the caption as exceeding the gauge.
                var points = GuagePoint2Ds;
                var breakPoints = new List<LwPolylineVertex>();
                for (var i = 0; i < GuagePolyline.VertexCount; i++) {
                    var x = GuagePolyline.Vertices.ElementAt(i).X;
                    var y = GuagePolyline.Vertices.ElementAt(i).Y;
                    breakPoints.Add(new LwPolylineVertex(x + offsetX, y + offsetY));
                }

                breakPoints.Add(breakPoints.First()); //首点=尾点 闭合多段线
                var lwPolyline = new LwPolyline(breakPoints) {
                    Color = AciColor.Green,
                    Layer = layerGuage
                };
                dxfDocument.AddEntity(lwPolyline);

                for (var i = 0; i < points.Count; i++) {
                    var xValue = points[i].X;
                    var yValue = points[i].Y;
                    var breakPoint = new Point(xValue + offsetX, yValue + offsetY, 0)
                        { Color = AciColor.Red, Layer = layerGuage };
                    dxfDocument.AddEntity(breakPoint);
                }

                if (labelSegmentDislocationAndCatenary) {
                    outBreakPoint = points.Count > 0 ? ", 是否超过限界 = 是" : ", 是否超过限界 = 否";
                }
            }

            #endregion

            // Each segment gets a ray from the fitted centre to its mid-angle on the design-radius
            // circle, with its name at the end. Angles run counter-clockwise from +X. For example,
            // a segment starting at 30 with a 60 wedge points at 60 degrees, so its end X is the
            // centre X plus half the radius.
            for (var i = 0; i < TagRecord.SegmentInfos?.Length; i++) {
                var item = TagRecord.SegmentInfos[i];
                var layerSegment = dxfDocument.Layers.FirstOrDefault(l => l.Name == item.Name);
                var x = FitCenterX + TagRecord.DefDiameter * 0.5 * Math.Cos((item.StartAngle + (0.5 * item.WedgeAngle)) / 180 * Math.PI) + offsetX;
                var y = FitCenterY + TagRecord.DefDiameter * 0.5 * Math.Sin((item.StartAngle + (0.5 * item.WedgeAngle)) / 180 * Math.PI) + offsetY;

                var line = new Line(new Vector2(FitCenterX + offsetX, FitCenterY + offsetY), new Vector2(x, y)) {
                    Layer = layerSegment
                };
                dxfDocument.AddEntity(line);
                var text = new Text(item.Name, new Vector2(x, y), 0.2) {
                    Style = new TextStyle("宋体", netDxf.Tables.FontStyle.Regular),
                    Layer = layerSegment
                };
                dxfDocument.AddEntity(text);
            }

            // The caption holds mileage, four-digit ring number, horizontal, major and minor
            // diameters, and ellipticity in per mille; a scale of 0.0058 prints as 5.8.
            string ellipseLable = $"里程={TagRecord.MiddleMileageFormatString},环号={TagRecord.RingNumber:D4},水平直径={FitDiameter:F4}m,最大直径={FitEllipseRa:F4}m,最小直径={FitEllipseRb:F4},椭圆度={FitEllipseScale * 1000:F1}‰";
            if (GuagePolyline?.VertexCount > 0) {
                ellipseLable += outCat;
                ellipseLable += outBreakPoint;
            }

            // The caption box is one cell wide and starts half a cell left of the fitted centre
            // and half a cell plus 0.2 below it; the text is right aligned.
            var ellText = new MText {
                Position = new Vector3(FitCenterX + offsetX - (0.5 * unit), FitCenterY + offsetY - (0.5 * unit) - 0.2, 0),
                RectangleWidth = unit,
                Height = 0.15
            };

            var paragraph = new MTextParagraphOptions { Alignment = MTextParagraphAlignment.Right };

            var charOptions = new MTextFormattingOptions {
                FontName = "宋体",
            };
            ellText.StartParagraph(paragraph);
            ellText.Write(ellipseLable, charOptions);
            ellText.EndParagraph();
            ellText.Layer = dxfDocument.Layers.FirstOrDefault(l => l.Name == "lable");
            dxfDocument.AddEntity(ellText);

            // Only the per-ring call passes a path and is saved here; with an empty path, saving
            // is left to the caller.
            if (filePathName != "") {
                dxfDocument.Save(filePathName, true);
            }

            return dxfDocument;
        }

        /// <summary>
        /// 导出衬砌断面之间的错台
        /// </summary>
        /// <param name="prevRing">沿着扫描方向的前一片</param>
        /// <param name="ringPerRow">每行断面数</param>
        /// <param name="unit">单个断面占用的宽度</param>
        private void SerializeRingDislocationToDxf(MetroCircleRing prevRing, int ringPerRow = 20,
            double unit = 15) {
            if (prevRing == null) {
                return;
            }

            // Chooses the two profiles that face each other across the joint. If the previous ring
            // has the lower mileage, its right (90 percent) edge meets this ring's left (10
            // percent) edge; otherwise this ring's right edge meets the previous ring's left edge.
            // CalculateRingDislocation makes the same choice.
            var leftMatrix = prevRing.TagRecord.Mileage < TagRecord.Mileage ? prevRing.RightSliceXYP : RightSliceXYP;
            var rightMatrix = prevRing.TagRecord.Mileage < TagRecord.Mileage ? LeftSliceXYP : prevRing.LeftSliceXYP;

            if (leftMatrix == null || rightMatrix == null) {
                return;
            }

            // Uses the cell of the ring just drawn by SerializeRingSliceToDxf, because RingCount
            // was already incremented there.
            double offsetX = ((RingCount - 1) % ringPerRow) * unit;
            double offsetY = -1 * ((RingCount - 1) / ringPerRow) * unit;

            // rightMatrix points go to the forward layer and leftMatrix points to the backward
            // layer, in the same cell and unrotated, so the gap between the two outlines shows the
            // step.
            for (var i = 0; i < rightMatrix.RowCount; i++) {
                double x = rightMatrix[i, 0] + offsetX;
                double y = rightMatrix[i, 1] + offsetY;
                var z = 0.0d;
                var entity = new Point(new Vector3(x, y, z)) {
                    Layer = DislocationDxfDocument.Layers.FirstOrDefault(l => l.Name == "forward")
                };
                DislocationDxfDocument.AddEntity(entity);
            }

            for (var i = 0; i < leftMatrix.RowCount; i++) {
                double x = leftMatrix[i, 0] + offsetX;
                double y = leftMatrix[i, 1] + offsetY;
                var z = 0.0d;
                var entity = new Point(new Vector3(x, y, z)) {
                    Layer = DislocationDxfDocument.Layers.FirstOrDefault(l => l.Name == "backward")
                };
                DislocationDxfDocument.AddEntity(entity);
            }

            // The caption pairs the previous and current ring numbers and gives this ring's end
            // mileage, start and end angle, arc length and step in millimetres, exactly as stored
            // in RingDislocation.
            var dislocationLabel =
                $"环号={prevRing.TagRecord.RingNumber:D4}-{TagRecord.RingNumber:D4},里程={TagRecord.EndMileageFormatString},起始角度={RingDislocation[0]:F0}°-{RingDislocation[1]:F0}°,弧长={RingDislocation[2]:F2}m,错台量={RingDislocation[3]:F1}mm";
            var text = new MText {
                Position = new Vector3(FitCenterX + offsetX - (0.5 * unit), FitCenterY + offsetY - (0.5 * unit) - 0.2, 0),
                RectangleWidth = unit,
                Height = 0.1
            };

            var paragraph = new MTextParagraphOptions { Alignment = MTextParagraphAlignment.Right };

            var charOptions = new MTextFormattingOptions {
                FontName = "宋体"
            };
            text.StartParagraph(paragraph);
            text.Write(dislocationLabel, charOptions);
            text.EndParagraph();
            text.Layer = DislocationDxfDocument.Layers.FirstOrDefault(l => l.Name == "lable");
            DislocationDxfDocument.AddEntity(text);

            //每5度取中位数标注错台
            var dislocationVector = Vector.Build.DenseOfArray(RingDislocationVector);
            for (var i = 0; i < RingDislocationVector.Length - 5; i += 5) {
                var item = dislocationVector.SubVector(i, 5);
                var value = item.Median() * 1000;
                if (!double.IsNaN(value)) {
                    var dislocationValue = new Text {
                        Height = 0.05,
                        Color = AciColor.Green,
                        Value = $"{value:0.0}mm"
                    };
                    // Labels between 90 and 270 degrees sit 0.3 outside the fitted radius and are
                    // turned a further 180, so 120 gets rotation 300. The others sit 0.05 outside,
                    // with rotation equal to their angle.
                    if (i >= 90 && i < 270) {
                        var x = FitCenterX + offsetX + ((FitDiameter + 0.6) * 0.5 * Math.Cos(i / 180.0 * Math.PI));
                        var y = FitCenterY + offsetY + ((FitDiameter + 0.6) * 0.5 * Math.Sin(i / 180.0 * Math.PI));
                        dislocationValue.Rotation = (i + 180) % 360;
                        dislocationValue.Position = new Vector3(x, y, 0);
                    }
                    else {
                        var x = FitCenterX + offsetX +
                                ((FitDiameter + 0.1) * 0.5 * Math.Cos(i / 180.0 * Math.PI));
                        var y = FitCenterY + offsetY +
                                ((FitDiameter + 0.1) * 0.5 * Math.Sin(i / 180.0 * Math.PI));
                        dislocationValue.Rotation = i;
                        dislocationValue.Position = new Vector3(x, y, 0);
                    }

                    dislocationValue.Layer = DislocationDxfDocument.Layers.FirstOrDefault(l => l.Name == "segmentDislocation");
                    DislocationDxfDocument.AddEntity(dislocationValue);
                }
            }
        }

        #endregion 封装断面信息

        #region 封装正射影像

        /// <summary>导出正射影像</summary>
        private void SerializeOrthoProjectionImage(bool saveImage = true, bool labelSegmentDislocation = true, double resolution = 0.0015, bool labelMileage = true) {
            if (!saveImage) {
                return;
            }

            //正射影像图，包含标记号和里程等信息
            var orthoFile = Path.Combine(ProjectDirectory.ImageDirectory.FullName, $"{TagRecord.StartMileageFormatString}_{TagRecord.RingNumber:0000}.png");
            // Builds the ortho projection from the intensity matrix at the given resolution. The
            // bitmap is as large as that matrix, one pixel per element.
            var newOrtho = Orthoprojection.MetroCircleQuickOrthoProjection(Reflection, TagRecord, CurrentScannerWorkStatus, resolution);

            var width = newOrtho.ColumnCount;
            var height = newOrtho.RowCount;
            var bmp = new Bitmap(width, height);
            bmp.SetResolution(96.0f, 96.0f);
            using (var g = Graphics.FromImage(bmp)) {
                var orthoImage = ImageEnhance.CreateImageFromMatrix(newOrtho, PixelFormat.Format8bppIndexed);
                g.DrawImage(orthoImage, 0, 0);
                orthoImage.Dispose();

                // The label table starts at 5 percent of the width and 96 percent of the height.
                // Each segment column gets 90 percent of the width divided by the segment count,
                // and the info row is split into six cells, each a sixth of the table. For
                // example, width 1000 with 6 segments gives 150-pixel columns and cells, a
                // 900-pixel table, and font size 15.
                var lableX = (int)(width * 0.05);
                var lableY = (int)(height * 0.96);
                var lableWidth = (int)(width * 0.9) / TagRecord.SegmentInfos.Length;

                var lableHeight = (int)(lableWidth * 0.1);

                var lableTagWidth = lableWidth * TagRecord.SegmentInfos.Length / 6;
                var labelTitleWidth = lableWidth * TagRecord.SegmentInfos.Length;
                var labelTitleHeight = 30;

                var lableTagHeight = (int)(lableTagWidth * 0.1);

                var stringF = new StringFormat();
                stringF.Alignment = StringAlignment.Center;
                stringF.LineAlignment = StringAlignment.Center;
                var p = new Pen(Brushes.Red);
                var tagFont = new Font("微软雅黑", lableTagHeight);
                var segmentFont = new Font("微软雅黑", lableHeight);

                ///影像标题
                var rectTitle = new Rectangle(lableX, lableY, labelTitleWidth, (labelTitleHeight * 5));
                // The table is five rows of 30 pixels. Row 1 holds the zone and line, row 2 tag,
                // mileage and diameter, rows 3 and 4 segment names and steps, and row 5 the ring
                // step.
                g.DrawRectangle(p, rectTitle);
                var brushMessage = new SolidBrush(Color.FromArgb(255, 233, 60, 7));
                g.FillRectangle(Brushes.White, rectTitle);

                ///绘制左线右线
                var rectTitleOne = new Rectangle(lableX, lableY, labelTitleWidth, labelTitleHeight);
                g.DrawRectangle(p, rectTitleOne);
                // The line text is the description attribute of the line-direction enum value,
                // written after the zone.
                var lineUpDown = (LineCode)TagRecord.LineUpDown;
                string titleOne = $"{TagRecord.Zone}{lineUpDown.AsString(EnumFormat.Description)}";
                g.DrawString(titleOne, tagFont, brushMessage, rectTitleOne, stringF);

                ///绘制标记号
                var rectTagNumberLable = new Rectangle(lableX, lableY + labelTitleHeight, lableTagWidth, labelTitleHeight);
                g.DrawRectangle(p, rectTagNumberLable);
                string tagNumberLable = "标记号 = ";
                g.DrawString(tagNumberLable, tagFont, brushMessage, rectTagNumberLable, stringF);

                ///绘制标记号的值
                var rectTagNumberValue = new Rectangle(lableX + lableTagWidth, lableY + labelTitleHeight, lableTagWidth, labelTitleHeight);
                g.DrawRectangle(p, rectTagNumberValue);
                string tagNumberValue = TagRecord.RingNumber.ToString("0000");
                g.DrawString(tagNumberValue, tagFont, brushMessage, rectTagNumberValue, stringF);

                ///绘制里程
                var rectMileageLable = new Rectangle(lableX + (2 * lableTagWidth), lableY + labelTitleHeight, lableTagWidth, labelTitleHeight);
                g.DrawRectangle(p, rectMileageLable);
                string labelMileageTitle = $"里程 = ";
                g.DrawString(labelMileageTitle, tagFont, brushMessage, rectMileageLable, stringF);

                //绘制里程值
                var rectMileageValue = new Rectangle(lableX + (3 * lableTagWidth), lableY + labelTitleHeight, lableTagWidth, labelTitleHeight);
                g.DrawRectangle(p, rectMileageValue);
                string labelMileageValue = TagRecord.MiddleMileageFormatString;
                // The mileage cell frame is drawn either way; only its value depends on
                // labelMileage.
                if (labelMileage) {
                    g.DrawString(labelMileageValue, tagFont, brushMessage, rectMileageValue, stringF);
                }

                //绘制直径
                var rectDiameterLable = new Rectangle(lableX + (4 * lableTagWidth), lableY + labelTitleHeight, lableTagWidth, labelTitleHeight);
                g.DrawRectangle(p, rectDiameterLable);
                string labelDiameterTitle = $"直径 = ";
                g.DrawString(labelDiameterTitle, tagFont, brushMessage, rectDiameterLable, stringF);

                //绘制直径值
                var rectDiameterValue = new Rectangle(lableX + (5 * lableTagWidth), lableY + labelTitleHeight, labelTitleWidth - (5 * lableTagWidth), labelTitleHeight);
                g.DrawRectangle(p, rectDiameterValue);
                // The diameter uses the custom format 0.000m, so 5.4987 prints as 5.499m. The last
                // cell stretches to the table's right edge.
                string labelDiameterValue = $"{FitDiameter:0.000m}";
                g.DrawString(labelDiameterValue, tagFont, brushMessage, rectDiameterValue, stringF);
                // Segment names pair each segment with the next one and wrap around, giving A-B,
                // B-C, C-A. Below each pair is the step for segment i's index in whole
                // millimetres, or the unmeasurable text when the stored value is NaN. There is no
                // text when the index is missing or labelling is off.
                for (var i = 0; i < TagRecord.SegmentInfos.Length; i++) {
                    ///绘制环块名称
                    var rectSegmentLable = new Rectangle(lableX + (lableWidth * i), lableY + (labelTitleHeight * 2), lableWidth, labelTitleHeight);
                    g.DrawRectangle(p, rectSegmentLable);
                    string labelSegmentName = $"{TagRecord.SegmentInfos[i].Name}-{TagRecord.SegmentInfos[(i + 1) % TagRecord.SegmentInfos.Length].Name}";
                    g.DrawString(labelSegmentName, segmentFont, brushMessage, rectSegmentLable, stringF);

                    ///绘制环块错台信息
                    var rectSegmentDislocation = new Rectangle(lableX + (lableWidth * i), lableY + (labelTitleHeight * 3), lableWidth, labelTitleHeight);
                    g.DrawRectangle(p, rectSegmentDislocation);

                    var index = TagRecord.SegmentInfos[i].Index;
                    if (labelSegmentDislocation && Dislocation.TryGetValue(index, out var value)) {
                        var temFixDislocation = value * 1000;
                        var labelSegmentDislocationValue = "无法测量";
                        if (!double.IsNaN(value)) {
                            labelSegmentDislocationValue = $"{temFixDislocation:0mm}";
                        }

                        g.DrawString(labelSegmentDislocationValue, segmentFont, brushMessage, rectSegmentDislocation, stringF);
                    }
                }

                //绘制环间错台

                var rectDislocation = new Rectangle(lableX, lableY + (labelTitleHeight * 4), labelTitleWidth, labelTitleHeight);
                g.DrawRectangle(p, rectDislocation);
                // Row 5 shows ellipticity and the ring step only when an arc length was found. The
                // angles print as three-digit integers, so 45.3 shows as 045.
                if (!double.IsNaN(RingDislocation[2])) {
                    var line5 = $"椭圆度 = {Math.Round(FitEllipseScale * 1000, 1):0.0}‰，环间最大错台位置： {RingDislocation[0]:000}-{RingDislocation[1]:000}°， 弧长= {RingDislocation[2]:0.00}m， 错台量= {RingDislocation[3]:0}mm";
                    g.DrawString(line5, tagFont, brushMessage, rectDislocation, stringF);
                }

                tagFont.Dispose();
                segmentFont.Dispose();
                p.Dispose();
                brushMessage.Dispose();
                stringF.Dispose();
            }

            // The image is saved as PNG in the image folder, named with start mileage and
            // four-digit ring number; the merge step matches images to rings by these name parts.
            bmp.Save(orthoFile, ImageFormat.Png);
            bmp.Dispose();
        }

        #endregion 封装正射影像

        #region 开始解算

        /// <summary>解算单个环片并输出结果</summary>
        /// <param name="parallel">是否开启并发解算</param>
        /// <param name="colorType">扫描仪类型</param>
        /// <param name="distanceCorrection">距离的修正值</param>
        /// <param name="prevRing">沿扫描方向的前一环片</param>
        /// <param name="labelSegmentDislocationAndCatenary">标注环块错台和接触网高度</param>
        /// <param name="labelMileage">标注里程</param>
        /// <param name="saveRls">保存结果到.rls文件</param>
        /// <param name="saveTunnelImage">生成正射影像图</param>
        /// <param name="minArcLength">最小的连续弧长值</param>
        /// <param name="minDislocationValue">最小的错台量</param>
        /// <param name="resolution">成像分辨率</param>
        public void Process(bool parallel = true, int colorType = 0, double distanceCorrection = 0, MetroCircleRing prevRing = null
            , bool labelSegmentDislocationAndCatenary = false, bool labelMileage = true, bool saveRls = false, bool saveTunnelImage = false, double minArcLength = 1.0, double minDislocationValue = 0.015, double resolution = 0.0015) {
            //计算直径和椭圆度
            CalculateRingDiameter(parallel, colorType, distanceCorrection, labelSegmentDislocationAndCatenary, 5);

            //计算环间错台
            CalculateRingDislocation(prevRing, true, minArcLength, minDislocationValue, 0.005, 0.0001);

            //序列化到dxf文件
            double unit = Math.Max(TagRecord.DefDiameter * 1.5, 15);
            // The steps must keep this order. The diameter fit sets FitCenterX and FitCenterY,
            // which the step calculation and both drawings use, and the slice drawing advances
            // RingCount before the dislocation drawing reads RingCount - 1. The slice cell is
            // max(1.5 × design diameter, 15) wide, which is 15 for 5.5 and 18 for 12, while the
            // dislocation drawing is always called with 15. The labelling flag also switches
            // segment-step measurement on in CalculateRingDiameter.
            SerializeRingSliceToDxf(labelSegmentDislocationAndCatenary, unit, 20);

            //序列化到DislocationDxf文件
            SerializeRingDislocationToDxf(prevRing, 20, 15);

            //序列化到Rls文件
            SerializeToRls(saveRls);

            //序列化正射影像
            SerializeOrthoProjectionImage(saveTunnelImage, labelSegmentDislocationAndCatenary, resolution, labelMileage);
        }

        /// <summary>
        /// 拟合环片直径和椭圆,调试时使用单线程,上线使用多线程模式
        /// </summary>
        /// <param name="parallel">是否开启并发解算</param>
        /// <param name="colorType">扫描仪类型</param>
        /// <param name="distanceCorrection">距离的修正值</param>
        /// <param name="calculateSegmentDislocation">检测衬砌环块错台</param>
        /// <param name="slicePerRing">每环采样的断面数量</param>
        private void CalculateRingDiameter(bool parallel = true,
            int colorType = 0, double distanceCorrection = 0d, bool calculateSegmentDislocation = true, int slicePerRing = 5) {
            // Nothing is fitted without slices or with an invalid start tag. The fit results then
            // keep their earlier values (FitDiameter stays the design diameter from the
            // constructor) and SliceFitPara stays unset.
            if (Slices == null || Slices.Count == 0 || !TagRecord.Valid) {
                return; //获取断面异常
            }

            var sampleSliceList = new List<Slice>();
            // Five samples use the constructor's fixed fractions. Any other count is spread evenly
            // by an integer step; for example, 100 slices and 4 samples give step 20 and slices
            // 20, 40, 60 and 80.
            if (slicePerRing == 5) {
                var slice1 = Slices[(int)(Slices.Count * 0.10)];
                var slice2 = Slices[(int)(Slices.Count * 0.35)];
                var slice3 = Slices[(int)(Slices.Count * 0.50)];
                var slice4 = Slices[(int)(Slices.Count * 0.65)];
                var slice5 = Slices[(int)(Slices.Count * 0.90)];
                sampleSliceList.Add(slice1);
                sampleSliceList.Add(slice2);
                sampleSliceList.Add(slice3);
                sampleSliceList.Add(slice4);
                sampleSliceList.Add(slice5);
            }
            else {
                var sliceStep = Slices.Count / (slicePerRing + 1);
                for (var i = 0; i < slicePerRing; i++) {
                    var j = (i + 1) * sliceStep;
                    sampleSliceList.Add(Slices[j]);
                }
            }

            // Each sample gets a (segment count + 2) by 5 table. Rows 0 to n-1 hold each segment's
            // own circle values in columns 0 to 3 and its step in column 4. Row n holds the
            // whole-slice centre X and Y, diameter, valid share and mileage. Row n+1 is for the
            // ellipse and is filled only for the selected sample. defaultSliceNumber is the middle
            // sample, 2 of 5.
            var sliceFitParaTmp = new double[sampleSliceList.Count][,];
            var sliceCoordXyTmp = new Matrix[sampleSliceList.Count];
            var leftIntersectPointArray = new Point2D[sampleSliceList.Count];
            var rightIntersectPointArray = new Point2D[sampleSliceList.Count];
            var defaultSliceNumber = sampleSliceList.Count / 2;
            var circle = Vector.Build.Dense(5);
            circle[0] = TagRecord.DefCenterX; //设计中心X
            circle[1] = TagRecord.DefCenterY; //设计中心Y
            circle[2] = TagRecord.DefDiameter; //设计直径

            var segmentCount = TagRecord.SegmentInfos == null ? 0 : TagRecord.SegmentInfos.Length;

            //对多个断面进行拟合直径和环块错台
            if (parallel) {
                // Each parallel iteration writes only slot iSlice of the four result arrays and
                // only reads TagRecord and the sample list.
                Parallel.For(0, sampleSliceList.Count, iSlice => {
                    var sliceFitPara = new double[segmentCount + 2, 5];
                    var slice = sampleSliceList[iSlice];
                    // Fits a circle to the whole slice against the design circle. If the fit
                    // fails, row n stays zero, and its zero valid share later excludes the sample
                    // from selection.
                    var sliceCircle = LeastSquareFit.CircleFit(slice.Coord2D, circle, out var sliceCoordXy, true, 4, 5, 5, 1.5);
                    if (sliceCircle != null) {
                        double validPercent = 0;
                        Point2D leftIntersectPoint = default, rightIntersectPoint = default;
                        // Computes the horizontal diameter of the fitted profile, with its left
                        // and right intersection points and the share of points that agreed with
                        // the fit, and stores them in row n.
                        var fitDiameter = LeastSquareFit.CalculateDiameter(sliceCoordXy, sliceCircle,
                            double.NaN, 0.7, 0.03, ref validPercent, ref leftIntersectPoint,
                            ref rightIntersectPoint);
                        var mileage = sliceCircle[3];
                        //该断面与水平直径交点的坐标
                        leftIntersectPointArray[iSlice] = leftIntersectPoint;
                        rightIntersectPointArray[iSlice] = rightIntersectPoint;

                        //直径分量
                        sliceFitPara[segmentCount, 0] = Math.Round(sliceCircle[0], 4);
                        sliceFitPara[segmentCount, 1] = Math.Round(sliceCircle[1], 4);
                        sliceFitPara[segmentCount, 2] = Math.Round(fitDiameter, 4);
                        sliceFitPara[segmentCount, 3] = Math.Round(validPercent, 2);
                        sliceFitPara[segmentCount, 4] = Math.Round(mileage, 2);
                    }

                    if (calculateSegmentDislocation && segmentCount >= 1) {
                        //对当前断面拟合各衬砌环块的等效圆
                        for (var i = 0; i < segmentCount; i++) {
                            var tmpSegment = TagRecord.SegmentInfos[i];
                            var nextSegment = TagRecord.SegmentInfos[(i + 1) % segmentCount];
                            var segmentCircle = LeastSquareFit.CircleFit(slice.GetCoord(tmpSegment.RowIndex, nextSegment.RowIndex), circle, out var segmentCoordXy, false, 8, 5, 5, 1.5);
                            if (segmentCircle != null) {
                                sliceFitPara[i, 0] = Math.Round(segmentCircle[0], 4);
                                sliceFitPara[i, 1] = Math.Round(segmentCircle[1], 4);
                                sliceFitPara[i, 2] = Math.Round(segmentCircle[2], 4);
                                sliceFitPara[i, 3] = Math.Round(segmentCircle[3], 2);
                            }

                            // Each sample probes the segment step at a different place along the
                            // segment: StartAngle + (iSlice + 0.5) / count × WedgeAngle. A 72
                            // wedge starting at 0 gives 7.2 for sample 0 and 36 for sample 2. Only
                            // the selected sample's values are kept later.
                            var angle = tmpSegment.StartAngle + (iSlice + 0.5) / sampleSliceList.Count * tmpSegment.WedgeAngle;
                            var dislocation =
                                LeastSquareFit.CalculateSegmentDislocation(sliceCoordXy,
                                    sliceCircle, angle, 2, 6.0d, 0.002);
                            sliceFitPara[i, 4] = Math.Round(dislocation, 4);
                        }
                    }

                    sliceFitParaTmp[iSlice] = sliceFitPara;
                    sliceCoordXyTmp[iSlice] = sliceCoordXy;
                });
            }
            else {
                // This is the sequential form of the parallel loop above with identical
                // parameters; any change to one branch has to be repeated in the other.
                for (var iSlice = 0; iSlice < sampleSliceList.Count; iSlice++) {
                    var sliceFitPara = new double[segmentCount + 2, 5];
                    var slice = sampleSliceList[iSlice];

                    var sliceCircle = LeastSquareFit.CircleFit(slice.Coord2D, circle, out var sliceCoordXy, true, 4, 5, 5, 1.5);
                    if (sliceCircle != null) {
                        double validPercent = 0;
                        Point2D leftIntersectPoint = default, rightIntersectPoint = default;
                        var fitDiameter = LeastSquareFit.CalculateDiameter(sliceCoordXy, sliceCircle,
                            double.NaN, 0.7, 0.03, ref validPercent, ref leftIntersectPoint, ref rightIntersectPoint);
                        var mileage = sliceCircle[3];
                        //该断面与水平直径交点的坐标
                        leftIntersectPointArray[iSlice] = leftIntersectPoint;
                        rightIntersectPointArray[iSlice] = rightIntersectPoint;

                        //直径分量
                        sliceFitPara[segmentCount, 0] = Math.Round(sliceCircle[0], 4);
                        sliceFitPara[segmentCount, 1] = Math.Round(sliceCircle[1], 4);
                        sliceFitPara[segmentCount, 2] = Math.Round(fitDiameter, 4);
                        sliceFitPara[segmentCount, 3] = Math.Round(validPercent, 2);
                        sliceFitPara[segmentCount, 4] = Math.Round(mileage, 2);
                    }

                    if (calculateSegmentDislocation && segmentCount >= 1) {
                        //对当前断面拟合各衬砌环块的等效圆
                        for (var i = 0; i < segmentCount; i++) {
                            var tmpSegment = TagRecord.SegmentInfos[i];
                            var nextSegment = TagRecord.SegmentInfos[(i + 1) % segmentCount];
                            var segmentCircle = LeastSquareFit.CircleFit(slice.GetCoord(tmpSegment.RowIndex, nextSegment.RowIndex), circle, out var segmentCoordXy, false, 8, 5, 5, 1.5);
                            if (segmentCircle != null) {
                                sliceFitPara[i, 0] = Math.Round(segmentCircle[0], 4);
                                sliceFitPara[i, 1] = Math.Round(segmentCircle[1], 4);
                                sliceFitPara[i, 2] = Math.Round(segmentCircle[2], 4);
                                sliceFitPara[i, 3] = Math.Round(segmentCircle[3], 2);
                            }

                            var angle = tmpSegment.StartAngle + (iSlice + 0.5) / sampleSliceList.Count * tmpSegment.WedgeAngle;
                            var temDislocation =
                                LeastSquareFit.CalculateSegmentDislocation(sliceCoordXy, sliceCircle, angle, 2, 6.0d, 0.002);
                            sliceFitPara[i, 4] = Math.Round(temDislocation, 4);
                        }
                    }

                    sliceFitParaTmp[iSlice] = sliceFitPara;
                    sliceCoordXyTmp[iSlice] = sliceCoordXy;
                }
            }

            //选择输出的断面
            var selectIndex = -1;
            var maxDiameter = 0.0;
            //中间断面拟合度好时直接使用
            if (sliceFitParaTmp[defaultSliceNumber][segmentCount, 3] > 0.99) {
                selectIndex = defaultSliceNumber;
            }
            //否则从拟合度较好的断面中选择
            if (selectIndex == -1) {
                for (var i = 0; i < sampleSliceList.Count; i++) {
                    var fitPara = sliceFitParaTmp[i];
                    var validPercent = fitPara[segmentCount, 3];
                    var diameter = fitPara[segmentCount, 2];
                    if (validPercent > 0.99 && diameter >= maxDiameter) {
                        selectIndex = i;
                        maxDiameter = diameter;
                    }
                }
            }
            //否则从拟合度较差的断面中选择
            if (selectIndex == -1) {
                for (var i = 0; i < sampleSliceList.Count; i++) {
                    var fitPara = sliceFitParaTmp[i];
                    var validPercent = fitPara[segmentCount, 3];
                    var diameter = fitPara[segmentCount, 2];
                    if (validPercent >= 0.9 && diameter >= maxDiameter) {
                        selectIndex = i;
                        maxDiameter = diameter;
                    }
                }
            }

            // With no usable sample, diameters and ellipticity become NaN, centre, share, angle
            // and difference become 0, the intersection points are reset, and each segment's step
            // becomes NaN.
            if (selectIndex == -1) {
                FitEllipseRa = FitEllipseRb = FitEllipseScale = FitDiameter = double.NaN;
                FitCenterX = FitCenterY = FitValidPercent = FitEllipseAngle = FitDiameterDiff = 0;
                DiameterLeftIntersectPoint = new Point2D();
                DiameterRightIntersectPoint = new Point2D();
                for (var i = 0; i < segmentCount; i++) {
                    var tmpSegment = TagRecord?.SegmentInfos?[i];
                    Dislocation[tmpSegment.Index] = double.NaN;
                }
            }
            else {
                var selectSlice = sliceFitParaTmp[selectIndex];
                //拟合直径取其余有效断面直径的均值
                var diameterList = new List<double>();
                // The other samples with share at least 0.9 and a numeric diameter are averaged,
                // and at least two are needed. If that average lies within 0.004 of the selected
                // diameter the two are averaged; otherwise the selected diameter stands. For
                // example, 5.502 selected and others averaging 5.499 give 5.5005. With fewer than
                // two others the NaN average fails the test.
                for (var i = 0; i < sliceFitParaTmp.Length; i++) {
                    var fitPara = sliceFitParaTmp[i];
                    var diameter = fitPara[segmentCount, 2];
                    var validPercent = fitPara[segmentCount, 3];
                    if (validPercent >= 0.9 && i != selectIndex && !double.IsNaN(diameter)) {
                        diameterList.Add(diameter);
                    }
                }

                var middleDiameter = diameterList.Count >= 2 ? diameterList.Average() : double.NaN;
                FitCenterX = Math.Round(selectSlice[segmentCount, 0], 3);
                FitCenterY = Math.Round(selectSlice[segmentCount, 1], 3);
                if (Math.Abs(middleDiameter - selectSlice[segmentCount, 2]) < 0.004) {
                    FitDiameter = (middleDiameter + selectSlice[segmentCount, 2]) * 0.5;
                }
                else {
                    FitDiameter = selectSlice[segmentCount, 2];
                }

                //输出修正值
                FitDiameter =
                    double.IsNaN(FitDiameter) || Math.Abs(FitDiameter - TagRecord.DefDiameter) >= 0.3
                        ? double.NaN
                        : Math.Round(FitDiameter + distanceCorrection, 4);
                // A diameter 0.3 or more from the design became NaN above; otherwise
                // distanceCorrection was added and the result rounded to four decimals.
                // FitDiameterDiff follows it and is NaN in the first case.
                FitValidPercent = Math.Round(selectSlice[segmentCount, 3], 3);
                FitDiameterDiff = Math.Round(FitDiameter - TagRecord.DefDiameter, 4);
                DiameterLeftIntersectPoint = leftIntersectPointArray[selectIndex];
                DiameterRightIntersectPoint = rightIntersectPointArray[selectIndex];
                //衬砌环块的固有错台取所选断面的结果
                for (var i = 0; calculateSegmentDislocation && i < segmentCount; i++) {
                    // Segment steps come only from the selected sample and only when measurement
                    // is on; otherwise Dislocation keeps its previous entries.
                    Dislocation[TagRecord.SegmentInfos[i].Index] = selectSlice[i, 4];
                }

                // The ellipse input is the selected sample's fitted profile, limited to points
                // with echo strength (column 2) of at least 0.03.
                var coordXy = sliceCoordXyTmp[selectIndex];
                List<double> xList = new(), yList = new();
                for (var i = 0; i < coordXy.RowCount; i++) {
                    var x = coordXy[i, 0];
                    var y = coordXy[i, 1];
                    var power = coordXy[i, 2];
                    //过滤掉低强度
                    if (power >= 0.03) {
                        xList.Add(x);
                        yList.Add(y);
                    }
                }

                // The remaining X and Y values form a two-column matrix for normal estimation from
                // 5 neighbours.
                var insideAxis = new DenseMatrix(xList.Count, 2);
                insideAxis.SetColumn(0, xList.ToArray());
                insideAxis.SetColumn(1, yList.ToArray());

                //点的法向量
                var normalAxis = PointCloudProcess.ComputeNormalVector(insideAxis, 5);
                var fitX = selectSlice[segmentCount, 0];
                var fitY = selectSlice[segmentCount, 1];

                //保留法向量与径向接近平行的点
                var pointList = new List<double[]>();
                // Keeps a point only when its local normal lies within 10 degrees of the radial
                // direction from the fitted centre, in either sense. Points on a round lining
                // pass; points where the surface turns away from the radial direction are dropped.
                for (var i = 0; i < insideAxis.RowCount; i++) {
                    var radialVector = new Vector2D(insideAxis[i, 0] - fitX, insideAxis[i, 1] - fitY);
                    var normalVector = new Vector2D(normalAxis[i, 0], normalAxis[i, 1]);
                    var angle = radialVector.AngleTo(normalVector).Degrees;
                    if (Math.Abs(angle) < 10 || Math.Abs(angle - 180) < 10) {
                        pointList.Add(new[] { insideAxis[i, 0], insideAxis[i, 1] });
                    }
                }

                // The kept points feed both the angle spline and the ellipse fit below.
                var matrixDots = DenseMatrix.OfRows(pointList);
                var vectorAngle = new List<double>();
                for (var i = 0; i < matrixDots.RowCount; i++) {
                    // Polar angles are measured at the scanner origin, not at the fitted centre.
                    // Atan2 gives -π to π; points with negative X and Y get 2π added, so angles
                    // run from -π/2 to 3π/2 with the cut straight down. For example, (-1, -1)
                    // gives -2.356 + 6.283 = 3.927.
                    var angle = Math.Atan2(matrixDots[i, 1], matrixDots[i, 0]);
                    if (matrixDots[i, 1] < 0 && matrixDots[i, 0] < 0) {
                        angle += (2 * Math.PI); //计算角度差修正
                    }
                    vectorAngle.Add(angle);
                }

                //按角度插值
                var splineX = CubicSpline.InterpolateAkima(vectorAngle, matrixDots.Column(0));
                var splineY = CubicSpline.InterpolateAkima(vectorAngle, matrixDots.Column(1));
                var maxAngle = vectorAngle.Max();
                var axisSpline = new List<double[]>();
                for (var angle = vectorAngle.Min(); angle < maxAngle; angle = angle + 0.001) //使用0.001步长插值
                {
                    axisSpline.Add(new[] { splineX.Interpolate(angle), splineY.Interpolate(angle) });
                }

                insideAxis = DenseMatrix.OfRowArrays(axisSpline);

                // Finds the farthest point pairs over the resampled curve. Instead of the absolute
                // maximum, the sorted distance at the 90th percentile is used (70th when colorType
                // is not 0), so index 4500 of 5000. IndexOf then returns the first pair with that
                // distance.
                var distance = PointCloudProcess.FindFarthestPoint(insideAxis.ToRowArrays(), out var pointPairs);
                var distanceList = distance.ToList();
                distanceList.Sort();
                var distanceRatio = colorType == 0 ? 0.9 : 0.7;
                var distanceValue = distanceList[(int)(distanceList.Count * distanceRatio)];
                //最大直径
                var pointTempIndex = Accord.Math.Matrix.IndexOf(distance, distanceValue);
                var pointLeft = new Point2D(pointPairs[pointTempIndex, 0], pointPairs[pointTempIndex, 1]);
                var pointRight = new Point2D(pointPairs[pointTempIndex, 2], pointPairs[pointTempIndex, 3]);
                // The minor diameter weights the ellipse fit's value at index 3 by 30 percent and
                // the design diameter by 70 percent; a fit of 5.46 with design 5.5 gives 1.638 +
                // 3.85 = 5.488.
                var diameterFit = LeastSquareFit.EllipseFit(matrixDots, circle, 1, 8, 0.1, 3)[3] * 0.3 + TagRecord.DefDiameter * 0.7;
                //最大直径不小于水平直径
                if (distanceValue < FitDiameter)
                {
                    // If the percentile value is below the horizontal diameter, the major diameter
                    // is raised to it along with its end points, and the minor diameter is capped
                    // at it below. With a NaN FitDiameter neither comparison holds, so both values
                    // stay unclamped.
                    distanceValue = FitDiameter;
                    pointLeft = DiameterLeftIntersectPoint;
                    pointRight = DiameterRightIntersectPoint;
                }

                if (diameterFit > FitDiameter) {
                    diameterFit = FitDiameter;
                }

                // The ellipse centre is the midpoint of the major-axis ends. Ellipticity is (major
                // - minor) / design; for example, (5.52 - 5.488) / 5.5 = 0.0058, shown as 5.8 per
                // mille.
                FitEllipseCenterX = Math.Round(((pointLeft.X + pointRight.X) * 0.5), 3);
                FitEllipseCenterY = Math.Round(((pointLeft.Y + pointRight.Y) * 0.5), 3);
                MaxMinDiameterPoint[0] = new Point2D(pointLeft.X, pointLeft.Y);
                MaxMinDiameterPoint[1] = new Point2D(pointRight.X, pointRight.Y);
                FitEllipseRa = Math.Round(distanceValue, 4);
                FitEllipseRb = Math.Round(diameterFit, 4);
                FitEllipseScale = (FitEllipseRa - FitEllipseRb) / TagRecord.DefDiameter;
                // MaxMinDiameterPoint[0] must be set before this call, because
                // CalculateFitEllipseAngle reads its first point from there; the other major-axis
                // end is passed as the reference point.
                FitEllipseAngle = CalculateFitEllipseAngle(pointLeft.X, pointLeft.Y, pointRight.X, pointRight.Y);
                // The selected sample's ellipse row stores centre, major, minor and angle.
                // SliceFitPara then keeps every sample's table in sample order.
                sliceFitParaTmp[selectIndex][segmentCount + 1, 0] = Math.Round(FitEllipseCenterX, 3);
                sliceFitParaTmp[selectIndex][segmentCount + 1, 1] = Math.Round(FitEllipseCenterY, 3);
                sliceFitParaTmp[selectIndex][segmentCount + 1, 2] = Math.Round(FitEllipseRa, 4);
                sliceFitParaTmp[selectIndex][segmentCount + 1, 3] = Math.Round(FitEllipseRb, 4);
                sliceFitParaTmp[selectIndex][segmentCount + 1, 4] = Math.Round(FitEllipseAngle, 1);
            }

            //转换回列表结构到最后输出
            SliceFitPara = sliceFitParaTmp.ToList();
        }

        /// <summary>
        /// 计算拟合椭圆旋转角度
        /// </summary>
        /// <param name="maxPointX">长轴端点的X,以MaxMinDiameterPoint[0]为准</param>
        /// <param name="maxPointY">长轴端点的Y,以MaxMinDiameterPoint[0]为准</param>
        /// <param name="centerX">参考点X</param>
        /// <param name="centerY">参考点Y</param>
        /// <returns>拟合椭圆旋转角度</returns>
        private double CalculateFitEllipseAngle(double maxPointX, double maxPointY, double centerX, double centerY) {
            // Returns the major-axis direction folded so that opposite directions share a value.
            // The first point is always taken from MaxMinDiameterPoint[0], whatever is passed in.
            // Each Atan2 quadrant is shifted into degrees, and results between 90 and 270 are
            // moved by 180, which leaves 0 to 90 or 270 to 360. Direction 0 gives 270, π/2 and
            // -π/2 both give 0, and 0.3 and 0.3 - π both give 287.2.
            maxPointX = MaxMinDiameterPoint[0].X;
            maxPointY = MaxMinDiameterPoint[0].Y;
            var angle = Math.Atan2(maxPointY - centerY, maxPointX - centerX);
            if (angle >= 0 && angle < Math.PI * 0.5) //第一象限
            {
                angle = ((angle + 1.5 * Math.PI) / Math.PI) * 180.0;
            }

            if (angle >= Math.PI * 0.5 && angle < Math.PI) //第二象限
            {
                angle = ((angle - 0.5 * Math.PI) / Math.PI) * 180.0;
            }

            if (angle >= -Math.PI && angle < -Math.PI * 0.5) //第三象限
            {
                angle = ((angle + 1.5 * Math.PI) / Math.PI) * 180.0;
            }

            if (angle >= -Math.PI * 0.5 && angle < 0) //第四象限
            {
                angle = ((angle + 1.5 * Math.PI) / Math.PI) * 180.0;
            }

            if (angle >= 90 && angle < 180) {
                angle += 180;
            }

            if (angle >= 180 && angle < 270) {
                angle -= 180;
            }

            return Math.Round(angle, 1);
        }

        /// <summary>
        /// 更新椭圆拟合偏转角
        /// </summary>
        public void UpdateFitEllipseAngle() {
            // Fills in the angle only when it is below 0.0001, meaning zero or negative, using the
            // ellipse centre as reference. The centre lies midway on the major axis, so the
            // direction matches the one computed in CalculateRingDiameter. A NaN angle is left
            // unchanged, and errors are shown in a message box.
            var fitEllipseAngle = FitEllipseAngle;

            if (fitEllipseAngle < 0.0001d
                && MaxMinDiameterPoint != null
                && !double.IsNaN(FitCenterX)
                && !double.IsNaN(FitCenterY)) {
                try {
                    var maxPointX = MaxMinDiameterPoint[0].X;
                    var maxPointY = MaxMinDiameterPoint[0].Y;
                    var centerX = FitEllipseCenterX;
                    var centerY = FitEllipseCenterY;
                    fitEllipseAngle = CalculateFitEllipseAngle(maxPointX, maxPointY, centerX, centerY);
                    FitEllipseAngle = fitEllipseAngle;
                }
                catch (Exception ex) {
                    YUI.WPF.YControls.YMessageBox.ShowWindow("更新椭圆拟合偏转角失败！"+ex.Message, true);
                }
            }
        }

        /// <summary>
        /// 计算环间错台
        /// </summary>
        /// <param name="prevRing">相邻的前一环片</param>
        /// <param name="calculateSegmentDislocation">是否计算</param>
        /// <param name="minArcLength">最小的连续弧长值</param>
        /// <param name="minDislocation">判定错台的最小值</param>
        /// <param name="tolerance">最小值的宽容度</param>
        /// <param name="minAcceptPower">最小回波强度阈值</param>
        private void CalculateRingDislocation(
            MetroCircleRing prevRing, bool calculateSegmentDislocation = false, double minArcLength = 1.0,
            double minDislocation = 0.015, double tolerance = 0.005, double minAcceptPower = 0.0001) {
            // Per-degree steps start as NaN, meaning not measured. Without a neighbour, without
            // the request, or with a missing edge profile, the method returns before changing
            // RingDislocation or RingDislocationVector.
            var ringDislocation = Vector.Build.Dense(360, double.NaN);

            if (prevRing == null || calculateSegmentDislocation == false) {
                return;
            }

            var leftMatrix = prevRing.TagRecord.Mileage < TagRecord.Mileage ? prevRing.RightSliceXYP : RightSliceXYP;
            var rightMatrix = prevRing.TagRecord.Mileage < TagRecord.Mileage ? LeftSliceXYP : prevRing.LeftSliceXYP;
            if (leftMatrix == null || rightMatrix == null) {
                return;
            }

            // For each whole degree, the target point lies on the design-radius circle around the
            // fitted centre, counter-clockwise from +X. R = 2.75 gives 0.048 of arc per degree.
            double rateFactor = (Math.PI * 2) / 360;
            var radius = TagRecord.DefDiameter * 0.5;
            var arcPerDegree = radius * rateFactor;
            for (var i = 0; i < 360; i++) {
                var angle = i * rateFactor;
                var insideAxisX = (FitCenterX + (radius * Math.Cos(angle)));
                var insideAxisY = (FitCenterY + (radius * Math.Sin(angle)));

                var pointCenter = new Point2D(FitCenterX, FitCenterY);
                var circlePoint = new Point2D(insideAxisX, insideAxisY);
                var line2d = new Line2D(pointCenter, circlePoint);
                // Both sides start with 0.1 as the best distance, so a point farther than 0.1 from
                // the target is never chosen.
                var leftMinDistance = 0.1d;
                var rightMinDistance = 0.1d;
                var leftIndex = -1;
                var rightIndex = -1;
                Point2D leftPoint = default;
                Point2D rightPoint = default;
                var leftLowPowerCount = 0;
                var rightLowPowerCount = 0;
                // Keeps the nearest point whose strength is at least minAcceptPower. Weaker points
                // closer than the best distance so far are counted, and once five are counted the
                // side is rejected for this degree, even if a strong point follows.
                for (var j = 0; j < leftMatrix.RowCount; j++) {
                    var point = new Point2D(leftMatrix[j, 0], leftMatrix[j, 1]);
                    var distance = point.DistanceTo(circlePoint);
                    var power = leftMatrix[j, 2];
                    if (distance < leftMinDistance && power < minAcceptPower) {
                        leftLowPowerCount++;
                    }

                    if (distance < leftMinDistance && power >= minAcceptPower) {
                        leftIndex = j;
                        leftPoint = point;
                        leftMinDistance = distance;
                    }

                    if (leftLowPowerCount >= 5) {
                        leftIndex = -1;
                    }
                }

                for (var j = 0; j < rightMatrix.RowCount; j++) {
                    var point = new Point2D(rightMatrix[j, 0], rightMatrix[j, 1]);
                    var distance = point.DistanceTo(circlePoint);
                    var power = rightMatrix[j, 2];
                    if (distance < rightMinDistance && power < minAcceptPower) {
                        rightLowPowerCount++;
                    }

                    if (distance < rightMinDistance && power >= minAcceptPower) {
                        rightIndex = j;
                        rightPoint = point;
                        rightMinDistance = distance;
                    }

                    if (rightLowPowerCount >= 5) {
                        rightIndex = -1;
                    }
                }

                // Both points are projected onto the radial line through the target, and the step
                // is the distance between the projections, the radial offset. For example,
                // projections at 2.750 and 2.762 from the centre give 0.012. It is kept only if
                // the two points are less than 0.06 apart and the step is under 0.06.
                if (leftIndex != -1 && rightIndex != -1) {
                    var pointLine1 = line2d.ClosestPointTo(leftPoint, false);
                    var pointLine2 = line2d.ClosestPointTo(rightPoint, false);
                    var interval = leftPoint.DistanceTo(rightPoint);
                    var dislocation = Math.Round(pointLine1.DistanceTo(pointLine2), 4);

                    if (interval < 0.06 && dislocation < 0.06) {
                        ringDislocation[i] = dislocation;
                    }
                }
            }

            //确定有效错台数据的角度区间
            var minCircle = -90;
            // Finds the covered span without crossing straight down at 270. minCircle is the first
            // measured degree going counter-clockwise from 270, written between -90 and 269;
            // maxCircle is the first measured degree going back clockwise from 270. Values at 280
            // to 359 and 0 to 250 give -80 and 250. With no values at all, the defaults -90 and
            // 270 stay and the lists below come out empty.
            var maxCircle = 270;
            for (var i = 270; i < 630; i++) {
                var newAngle = i % 360;
                if (!double.IsNaN(ringDislocation[newAngle])) {
                    if (newAngle >= 270) {
                        minCircle = i - 360;
                        break;
                    }

                    minCircle = newAngle;
                    break;
                }
            }

            for (var i = 270; i > -90; i--) {
                var newAngle = i;
                if (newAngle < 0) {
                    newAngle += 360;
                }

                if (!double.IsNaN(ringDislocation[newAngle])) {
                    maxCircle = i;
                    break;
                }
            }

            var inputAngleList = new List<double>();
            var inputErrorList = new List<double>();
            // Collected angles rise monotonically, as LinearSpline.InterpolateSorted requires.
            // More than two measured degrees are needed; otherwise the method ends without
            // changing the results.
            for (var i = minCircle; i < maxCircle; i++) {
                var tempIndex = (i + 360) % 360;
                var value = ringDislocation[tempIndex];
                if (!double.IsNaN(value)) {
                    inputAngleList.Add(i);
                    inputErrorList.Add(value);
                }
            }

            var xAngle = inputAngleList.ToArray();
            var yErr = inputErrorList.ToArray();
            if (xAngle.Length <= 2) {
                return;
            }

            var spline = LinearSpline.InterpolateSorted(xAngle, yErr);
            // Gaps inside the span are filled linearly. Degrees outside the span stay 0, so they
            // never count as a step.
            var interpolatedDislocation = Vector.Build.Dense(360, 0);
            for (var i = minCircle; i <= maxCircle; i++) {
                var tempIndex = (i + 360) % 360;
                interpolatedDislocation[tempIndex] = spline.Interpolate(i);
            }

            //返回最大错台结果
            var outputHasDislocation = LeastSquareFit.CalulateMaxDislocationVector(interpolatedDislocation, minCircle, maxCircle, rateFactor, arcPerDegree, minDislocation, 4);
            // As used here, result 0 and 1 are start and end in radians, 2 the arc length and 3
            // the step. If the run found is shorter than minArcLength, the search is repeated with
            // the threshold lowered by tolerance, for example from 0.015 to 0.010.
            if (outputHasDislocation[2] < minArcLength) {
                //降低阈值重新计算
                outputHasDislocation = LeastSquareFit.CalulateMaxDislocationVector(interpolatedDislocation, minCircle, maxCircle, rateFactor, arcPerDegree, minDislocation - tolerance, 4);
            }

            if (outputHasDislocation[2] >= minArcLength) {
                //角度修正
                var angle1 = ((outputHasDislocation[0] / Math.PI) * 180);
                var angle2 = ((outputHasDislocation[1] / Math.PI) * 180);
                var startAngle = (angle1 - 90) * -1;
                var endAngle = (angle2 - 90) * -1;
                if (startAngle < 0) {
                    startAngle = (startAngle + 360);
                }

                if (startAngle > 360) {
                    startAngle = (startAngle - 360);
                }

                if (endAngle < 0) {
                    endAngle = (endAngle + 360);
                }

                if (endAngle > 360) {
                    endAngle = (endAngle - 360);
                }

                // Angles are rounded to 0.1 degree and arc length to three decimals.
                RingDislocation[0] = Math.Round(startAngle, 1);
                RingDislocation[1] = Math.Round(endAngle, 1);
                RingDislocation[2] = Math.Round(outputHasDislocation[2], 3);
                // The step is stored in millimetres after rounding to four decimals in metres, so
                // 0.01834 becomes 18.3.
                RingDislocation[3] = Math.Round(outputHasDislocation[3], 4) * 1000;
            }
            else {
                RingDislocation[0] = double.NaN;
                RingDislocation[1] = double.NaN;
                RingDislocation[2] = double.NaN;
                RingDislocation[3] = double.NaN;
            }

            // The stored vector is the raw per-degree result, not the interpolated one; the DXF
            // labels take medians of it.
            RingDislocationVector = ringDislocation.ToArray();
        }

        /// <summary>开始解算扫描目录下的断面数据</summary>
        /// <param name="projectDirectory">工程目录类</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="defaultSegments">衬砌环块配置</param>
        /// <param name="trackCenter">轨道中心的位置坐标</param>
        /// <param name="standardGauge">标称轨距</param>
        /// <param name="labelSegmentDislocationAndCatenary">标注环块错台和接触网高度</param>
        /// <param name="labelMileage">标注里程</param>
        /// <param name="hasCatenary">断面是否包含接触网</param>
        /// <param name="minArcLength">最小的连续弧长值</param>
        /// <param name="minDislocation">最小的错台量</param>
        /// <param name="scanPointNumber">断面点数</param>
        /// <param name="scanAngle">断面扫描角度</param>
        /// <param name="resolution">成像分辨率</param>
        /// <param name="distanceCorrection">距离的修正值</param>
        public static void BatchProcessMetroCircleScanFile(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, Segment[] defaultSegments
            , Point2D trackCenter, double standardGauge, bool labelSegmentDislocationAndCatenary, bool labelMileage, bool hasCatenary
            , double minArcLength, double minDislocation, int scanPointNumber, double scanAngle
            , double resolution, double distanceCorrection) {
            // With no scan files, the user is told, the scan folder is opened, and nothing is
            // computed.
            var files = projectDirectory.ScanFiles;
            if (files.Count == 0) {
                YUI.WPF.YControls.YMessageBox.ShowWindow("未导入扫描文件或无法识别读取！请检查！", true);
                System.Diagnostics.Process.Start(projectDirectory.ScanDirectory.FullName);
                return;
            }

            // Old results are cleared first, and the user then chooses between parallel and
            // single-threaded fitting.
            projectDirectory.ClearComputeResultFiles();
            var paralell = false;
            var dr = YUI.WPF.YControls.YMessageBox.ShowWindow("并行解算(高配计算机,更快)=是，单核解算(低配计算机,稍慢)=否?", "计算方式", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk, false);
            if (dr == true) {
                paralell = true;
            }

            MetroCircleRing preRing = null;
            var newTagList = new List<Tag>();

            var colorType = scannerWorkStatus.ColorType;
            // The shared export state is reset before the loop; every ring drawn in this batch
            // writes into it.
            RingCount = 0;
            InitialDxf(defaultSegments);
            var tagList = Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder);
            //相邻两个标记组成一个环片
            for (var i = 0; i < (tagList?.Count ?? 0) - 1; i++) {
                // Consecutive tags form a ring, tag i to tag i+1. A missing tag, or a mileage gap
                // above the design width plus 0.01, skips the pair and clears preRing, so the next
                // ring has no neighbour for the step check. A width of 1.2 accepts a gap of 1.205
                // but not 2.4.
                var tagStart = tagList.ElementAtOrDefault(i);
                var tagEnd = tagList.ElementAtOrDefault(i + 1);
                //标记不连续时跳过
                if (tagStart == null || tagEnd == null || Math.Abs(tagStart.Mileage - tagEnd.Mileage) > (tagStart.DefWidth + 0.01)) {
                    preRing = null;
                    continue;
                }

                // The caller's point count and angle overwrite both tags before the ring is built;
                // the constructor may then lower its own copy when it crops the ballast.
                tagStart.ScanPointNumber = scanPointNumber;
                tagStart.ScanAngle = scanAngle;
                tagEnd.ScanPointNumber = scanPointNumber;
                tagEnd.ScanAngle = scanAngle;
                // Each ring gets its own reader starting at the start tag's file index. Results
                // are always saved to .rls here, and the finished ring becomes the neighbour of
                // the next one.
                var ring = new MetroCircleRing(new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, tagStart.FileIndex), tagStart, tagEnd, projectDirectory, trackCenter, standardGauge, defaultSegments, hasCatenary);
                ring.Process(paralell, colorType, distanceCorrection, preRing, labelSegmentDislocationAndCatenary, labelMileage, true, scannerWorkStatus.SaveTunnelImage, minArcLength, minDislocation, resolution);
                preRing = ring;
                newTagList.Add(ring.TagRecord);

                // Progress counts tag pairs, so Total is tagList.Count - 1. Skipped pairs report
                // nothing, so Complete can jump.
                Progress progress = new() {
                    Complete = i + 1,
                    Total = tagList.Count - 1,
                    CurrentFile = tagStart.RingNumber.ToString("标记号=0000")
                };
                OnBatchProcessMetroCircle?.Invoke(progress);
            }

            // Both shared drawings are saved once after all rings are done, then dropped.
            SliceDxfDocument.Save(projectDirectory.RingSliceDxf.FullName, true);
            DislocationDxfDocument.Save(projectDirectory.RingDislocationDxf.FullName, true);

            SliceDxfDocument = null;
            DislocationDxfDocument = null;

            //更新.tag文件
            try {
                // The tag file is rewritten with the processed TagRecord copies first, followed by
                // the original tags whose ring number matches none of them. A failure is shown in
                // a message box.
                var unprocessedTags = tagList.Where(p => !newTagList.Select(g => g?.RingNumber).Contains(p?.RingNumber)).ToList();
                newTagList.AddRange(unprocessedTags);

                Tag.SerializeToTagFile(projectDirectory, newTagList, true, 5000);
            }
            catch (Exception ex) {
                YUI.WPF.YControls.YMessageBox.ShowWindow($"更新.tag文件失败！\n{ex.Message}", true);
            }
        }

        #endregion

        #region 文件合并

        /// <summary>
        /// Tiles the single-ring ortho images, in mileage order, into strip images of up to
        /// ringsInImage rings. Each strip gets a title, per-ring mileage and ring labels, position
        /// marks, optional ring-step marks, a scale bar, the worker name and the date.
        /// </summary>
        public static void BatchMergeMetroCircleOrthoImages(ProjectDirectory projectDirectory, string headText, string worker, DateTime dateTime, int ringsInImage = 20, double imageScale = 1, string imageFormat = "bmp", bool lableRingDislocation = false, double labelScale = 1.0) {
            //开始拼接合并图片
            string imageDir = projectDirectory.ImageDirectory.FullName;
            var images = projectDirectory.GetOrderdSingleOrthoImageFiles();
            var rings = SliceHelper.LoadFromPath(projectDirectory.SliceDirectory.FullName);
            var sortedRings = rings.OrderBy(ring => ring.TagRecord.Mileage).ToArray();

            // Stops with a message when either list is empty or the counts differ. Images are
            // matched to rings by file name, not by position.
            if (images == null || images.Count() == 0 || rings == null || rings.Count() == 0 || images?.Count() != rings?.Count()) {
                YUI.WPF.YControls.YMessageBox.ShowWindow($"合并正射影像失败！影像文件数量为空，或影像数量与.rls文件数量不一致！", "合并失败", true);
                return;
            }

            var tmpImageList = new List<System.Drawing.Image>();
            var tmpTagList = new List<Tag>();
            var tmpRingList = new List<MetroCircleRing>();
            for (var i = 0; i < sortedRings.Count(); i++) {
                // Each ring is a shallow copy from Clone, so it shares its tag and arrays with the
                // loaded ring.
                var sourceRing = sortedRings[i].Clone();
                //查找影像
                var filePath = images.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.FullName).Contains(sourceRing.TagRecord.StartMileageFormatString)
                || Path.GetFileNameWithoutExtension(f.FullName).Contains(sourceRing.TagRecord.RingNumber.ToString("0000")))?.FullName;
                // An image matches when its name contains the ring's start mileage text or its
                // four-digit ring number; the first match in the ordered list wins. A ring without
                // an image is skipped while the group is empty; once a group is open, it still
                // runs the end-of-group test below and can close the group.
                if (filePath == null && tmpImageList.Count == 0) {//如果当前环片正射影像图片不存在且无待合并影像则跳过
                    continue;
                }

                if (filePath != null) {//无影像的环也可结束一组
                    System.Drawing.Image ringImage = System.Drawing.Image.FromFile(filePath);
                    tmpImageList.Add(ringImage);
                    tmpTagList.Add(sourceRing.TagRecord);
                    tmpRingList.Add(sourceRing);
                }
                var isContinuous = true;
                if (i < (sortedRings.Count() - 1)) {
                    var next = sortedRings[i + 1];
                    // Continuity uses the batch rule: the next ring's mileage must lie within the
                    // design width plus 0.01.
                    isContinuous = Math.Abs(sourceRing.TagRecord.Mileage - next.TagRecord.Mileage) < (sourceRing.TagRecord.DefWidth + 0.01);
                }

                // A group is written when the next ring is not continuous, the group is full, or
                // this is the last ring.
                if (isContinuous == false || tmpImageList.Count == ringsInImage || i == (sortedRings.Count() - 1)) {
                    var realWidth = 0; var realHeight = 0;
                    var startTag = tmpTagList.FirstOrDefault();
                    var endTag = tmpTagList.LastOrDefault();
                    var halfWidth = startTag?.DefWidth * 0.5;
                    var scanAngle = rings.First().TagRecord.ScanAngle;
                    foreach (System.Drawing.Image item in tmpImageList) {
                        realWidth += item.Width;
                        if (item.Height > realHeight) {
                            realHeight = item.Height;
                        }
                    }
                    // A short group keeps the width of a full one (first image width ×
                    // ringsInImage), so every page has the same width. Margins add 100 on each
                    // side and 300 above and below.
                    if (tmpImageList.Count < ringsInImage) {
                        realWidth = tmpImageList.First().Width * ringsInImage;
                    }
                    //添加侧边距
                    realWidth = realWidth + 100 + 100;
                    //添加上边距 数据 下边距
                    realHeight = realHeight + 300 + 300;

                    // Left-edge marks, top to bottom: image top, a row at ((scanAngle - 180) / 2)
                    // / scanAngle of the height, the middle, the middle plus 90 / scanAngle of the
                    // height, and the image bottom. They are labelled right ballast, right side
                    // wall, crown, left side wall and left ballast. The first ring's scan angle is
                    // used. With 300 and height 2000 the rows are 300, 700, 1300, 1900 and 2300.
                    var rectInforMileage = 300;
                    var rectInforLeak = 300 + (int)(((scanAngle - 180) / 2.0 / scanAngle) * tmpImageList.First().Height);
                    var rectInforCrack = 300 + (int)(0.5 * tmpImageList.First().Height);
                    var rectInforValue = rectInforCrack + (int)((90 / scanAngle) * tmpImageList.First().Height);
                    var rectInforDislocation = 300 + tmpImageList.First().Height;

                    var bitmap = new System.Drawing.Bitmap(realWidth, realHeight);
                    bitmap.SetResolution(96, 96);
                    using (var g = Graphics.FromImage(bitmap)) {
                        //1,绘制正射影像
                        int temImageBgLeft = 100;
                        // Images are placed side by side from x = 100 at y = 300. Below each goes
                        // its middle mileage and ring number in a 200-high box, and a large ring
                        // number is drawn over the image area.
                        foreach (System.Drawing.Image item in tmpImageList) {
                            g.DrawImage(item, temImageBgLeft, 300);
                            //绘制正射影像下的里程和环号
                            var ltLable = tmpTagList[tmpImageList.IndexOf(item)];
                            string storryTitle = ltLable.MiddleMileageFormatString + "," + ltLable.RingNumber.ToString("0000");
                            var rectLable = new System.Drawing.RectangleF(temImageBgLeft, 300 + item.Height, item.Width, 200);
                            var stringFormat = new StringFormat();
                            stringFormat.Alignment = StringAlignment.Center;
                            g.DrawString(storryTitle, new Font("宋体", (int)(40 * labelScale)), Brushes.Black, rectLable, stringFormat);

                            //绘制正射影像上的环号
                            var storyNumber = new System.Drawing.RectangleF(temImageBgLeft, (float)(item.Height * 0.97 - 300), item.Width, 300);
                            g.DrawString(ltLable.RingNumber.ToString("0000"), new Font("微软雅黑", (int)(120 * labelScale)), Brushes.GhostWhite, storyNumber, stringFormat);

                            temImageBgLeft += item.Width;
                        }
                        //2,绘制正射影像上的环间错台

                        temImageBgLeft = 100;
                        // Ring-step marks are drawn only when requested, for rings with an arc
                        // length and a step of 15 mm or more. The x position is the right edge of
                        // ring j, because the width is added before the tests. The two bars sit 10
                        // percent of an image width to either side.
                        for (var j = 0; j < tmpImageList.Count; j++) {
                            var lt = tmpTagList[j];
                            var lr = tmpRingList[j];
                            var image = tmpImageList[j];
                            temImageBgLeft += image.Width;

                            if (!lableRingDislocation) {
                                continue;
                            }

                            if (double.IsNaN(lr.RingDislocation[2])) {
                                continue;
                            }

                            if (lr.RingDislocation[3] < 15) {
                                continue;
                            }

                            //错台弧段的起止角度
                            var cirAngleB = (lr.RingDislocation[0] <= 180) ? lr.RingDislocation[0] : (lr.RingDislocation[0] - 360);
                            var cirAngleE = (lr.RingDislocation[1] <= 180) ? lr.RingDislocation[1] : (lr.RingDislocation[1] - 360);
                            var newX = (int)(temImageBgLeft - image.Width * 0.1);
                            var newXEnd = (int)(temImageBgLeft + image.Width * 0.1);
                            var newXCenter = temImageBgLeft;

                            // Angles over 180 become negative, so 300 becomes -60. Each angle
                            // becomes a pixel row: its arc length on the design circle divided by
                            // 0.0015 per pixel (Process's default resolution), measured up from
                            // the image middle and clamped to the image. With diameter 5.5, 30
                            // degrees is 1.44 of arc, 960 rows above the middle.
                            var beginY = Math.Max((int)(300 + (image.Height * 0.5) - ((cirAngleB / 180.0) * Math.PI * lt.DefDiameter * 0.5 / 0.0015)), 300);
                            var endY = Math.Min((int)(300 + (image.Height * 0.5) - ((cirAngleE / 180.0) * Math.PI * lt.DefDiameter * 0.5 / 0.0015)), image.Height + 300);
                            var beginPoint = new System.Drawing.Point(newX, beginY);
                            var beginPointBottom = new System.Drawing.Point(newX, endY);
                            var endPoint = new System.Drawing.Point(newXEnd, beginY);
                            var endPointBottom = new System.Drawing.Point(newXEnd, endY);

                            var dislocationLabel = new System.Drawing.Rectangle(new System.Drawing.Point(newXCenter, ((beginY + endY) / 2) - 200), new System.Drawing.Size(50, 500));
                            g.DrawLine(new System.Drawing.Pen(Brushes.DarkOrange, 8), beginPoint, beginPointBottom);
                            g.DrawLine(new System.Drawing.Pen(Brushes.DodgerBlue, 8), endPoint, endPointBottom);
                            g.DrawString(lr.RingDislocation[2].ToString("弧长 = 0.00m") + lr.RingDislocation[3].ToString(", 平均错台量 = 0 mm"), new System.Drawing.Font("微软雅黑", 20), Brushes.Red, dislocationLabel, new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.DirectionVertical));
                        }

                        //3,绘制标题
                        var ringNumber = $"{tmpTagList.First().RingNumber:0000} - {tmpTagList.Last().RingNumber:0000}";
                        // The title takes the ring range and mileage range from the group's first
                        // and last tags and places them after headText.
                        var ringMilages = $"{tmpTagList.First().StartMileageFormatString}-{tmpTagList.Last().EndMileageFormatString}";
                        var text = $"{headText}激光扫描影像图（{ringNumber}，{ringMilages}）";
                        var rectText = new System.Drawing.RectangleF((int)(realWidth * 0.1), 80, (int)(realWidth * 0.8), 200);
                        var stringFormatText = new System.Drawing.StringFormat();
                        stringFormatText.Alignment = StringAlignment.Center;
                        g.DrawString(text, new Font("黑体", 100), Brushes.Black, rectText, stringFormatText);
                        //绘制角标
                        Pen blackPen = new(Brushes.Blue, 3);
                        System.Drawing.StringFormat f = new();
                        f.Alignment = StringAlignment.Center;
                        System.Drawing.Point firstCorner = new(100, rectInforMileage);
                        System.Drawing.Point firstCornerBottom = new(50, rectInforMileage);
                        System.Drawing.Point secondCorner = new(100, rectInforLeak);
                        System.Drawing.Point secondCornerBottom = new(50, rectInforLeak);
                        System.Drawing.Point thirdCorner = new(100, rectInforCrack);
                        System.Drawing.Point thirdCornerBottom = new(50, rectInforCrack);
                        var forthCorner = new System.Drawing.Point(100, rectInforValue);
                        var forthCornerBottom = new System.Drawing.Point(50, rectInforValue);
                        var fifthCorner = new System.Drawing.Point(100, rectInforDislocation);
                        var fifthCornerBottom = new System.Drawing.Point(50, rectInforDislocation);

                        g.DrawLine(blackPen, firstCorner, firstCornerBottom);
                        g.DrawLine(blackPen, secondCorner, secondCornerBottom);
                        g.DrawLine(blackPen, thirdCorner, thirdCornerBottom);
                        g.DrawLine(blackPen, forthCorner, forthCornerBottom);
                        g.DrawLine(blackPen, fifthCorner, fifthCornerBottom);
                        g.DrawLine(blackPen, firstCorner, fifthCorner);

                        var rectDislocationLab1 = new System.Drawing.Rectangle(new System.Drawing.Point(firstCornerBottom.X - 40, firstCornerBottom.Y + 10), new System.Drawing.Size(100, 100));
                        var rectDislocationLab2 = new System.Drawing.Rectangle(new System.Drawing.Point(secondCornerBottom.X - 40, secondCornerBottom.Y + 10), new System.Drawing.Size(100, 100));
                        var rectDislocationLab3 = new System.Drawing.Rectangle(new System.Drawing.Point(thirdCornerBottom.X - 40, thirdCornerBottom.Y + 10), new System.Drawing.Size(100, 100));
                        var rectDislocationLab4 = new System.Drawing.Rectangle(new System.Drawing.Point(forthCornerBottom.X - 40, forthCornerBottom.Y + 10), new System.Drawing.Size(100, 100));
                        var rectDislocationLab5 = new System.Drawing.Rectangle(new System.Drawing.Point(fifthCornerBottom.X - 40, fifthCornerBottom.Y + 10), new System.Drawing.Size(100, 100));
                        stringFormatText.Alignment = StringAlignment.Near;
                        var posLableDislocation1 = $"右侧道床\n";
                        var posLableDislocation2 = $"右侧腰部\n";
                        var posLableDislocation3 = $"顶部\n";
                        var posLableDislocation4 = $"左侧腰部\n";
                        var posLableDislocation5 = $"左侧道床\n";

                        g.DrawString(posLableDislocation1, new Font("宋体", 15), Brushes.Black, rectDislocationLab1, stringFormatText);
                        g.DrawString(posLableDislocation2, new Font("宋体", 15), Brushes.Black, rectDislocationLab2, stringFormatText);
                        g.DrawString(posLableDislocation3, new Font("宋体", 15), Brushes.Black, rectDislocationLab3, stringFormatText);
                        g.DrawString(posLableDislocation4, new Font("宋体", 15), Brushes.Black, rectDislocationLab4, stringFormatText);
                        g.DrawString(posLableDislocation5, new Font("宋体", 15), Brushes.Black, rectDislocationLab5, stringFormatText);

                        //绘制比例尺
                        var scaleName = $"比例尺";

                        // The scale bar sits left of the right margin by the total width of the
                        // group's last up to six images. It is one image wide and is labelled 0,
                        // half and full design width, so one image stands for one ring width.
                        var scaleRect = new System.Drawing.RectangleF(
                            (int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)), realHeight - 100, tmpImageList.First().Width, 100);
                        stringFormatText.Alignment = StringAlignment.Center;
                        g.DrawString(scaleName, new Font("宋体", (int)(50 * labelScale)), Brushes.Black, scaleRect, stringFormatText);

                        var scaleFirstCorner = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)), realHeight - 200);
                        var scaleSecondCorner = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)) + tmpImageList.First().Width / 2, realHeight - 200);
                        var scaleThirdCorner = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)) + tmpImageList.First().Width, realHeight - 200);
                        var scaleFirstCornerBottom = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)), realHeight - 250);
                        var scaleSecondCornerBottom = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)) + tmpImageList.First().Width / 2, realHeight - 250);
                        var scaleThirdCornerBottom = new System.Drawing.Point((int)(realWidth - 100 - tmpImageList
                            .Skip(Math.Max(0, tmpImageList.Count() - 6))
                            .Sum(image => image.Width)) + tmpImageList.First().Width, realHeight - 250);

                        //绘制比例尺的横线
                        g.DrawLine(blackPen, scaleFirstCorner, scaleSecondCorner);
                        g.DrawLine(blackPen, scaleSecondCorner, scaleThirdCorner);

                        //绘制比例尺的竖线
                        g.DrawLine(blackPen, scaleFirstCornerBottom, scaleFirstCorner);
                        g.DrawLine(blackPen, scaleSecondCornerBottom, scaleSecondCorner);
                        g.DrawLine(blackPen, scaleThirdCornerBottom, scaleThirdCorner);

                        //绘制比例尺的值

                        var scaleDigitalLable = new System.Drawing.Rectangle(
                            new System.Drawing.Point(scaleFirstCorner.X, scaleFirstCorner.Y + 50),
                            new System.Drawing.Size(150, 50));
                        var scaleHalfDigitalLable = new System.Drawing.Rectangle(
                            new System.Drawing.Point(scaleSecondCorner.X, scaleSecondCorner.Y + 50),
                            new System.Drawing.Size(150, 50));
                        var scaleValueLable = new System.Drawing.Rectangle(
                            new System.Drawing.Point(scaleThirdCorner.X, scaleThirdCorner.Y + 50),
                            new System.Drawing.Size(150, 50));

                        stringFormatText.Alignment = StringAlignment.Near;
                        g.DrawString("0", new Font("宋体", 30), Brushes.Black, scaleDigitalLable, stringFormatText);
                        g.DrawString($"{halfWidth:0.00}", new Font("宋体", 30), Brushes.Black, scaleHalfDigitalLable, stringFormatText);
                        g.DrawString($"{startTag?.DefWidth:0.00m}", new Font("宋体", 30), Brushes.Black, scaleValueLable, stringFormatText);

                        // The worker name is right aligned in a 2000-wide box ending at 92 percent
                        // of the page width; below it is the date in yyyy-MM-dd.
                        var workerRect = new System.Drawing.RectangleF(
                            (int)(realWidth * 0.92 - 2000), realHeight - 200, 2000, 100);
                        StringFormat sformat = new();
                        sformat.Alignment = StringAlignment.Far;
                        g.DrawString(worker, new Font("宋体", (int)(50 * labelScale)), Brushes.Black, workerRect, sformat);

                        var dateRect = new System.Drawing.RectangleF(
                            (int)(realWidth * 0.92 - 600), realHeight - 100, 600, 100);
                        sformat = new StringFormat();
                        sformat.Alignment = StringAlignment.Far;
                        g.DrawString(dateTime.ToString("yyyy-MM-dd"), new Font("宋体", (int)(50 * labelScale)), Brushes.Black, dateRect, sformat);
                    }
                    // When imageScale is below 1, the page is replaced by a resized copy and the
                    // full-size page is disposed; larger values leave the page unchanged.
                    if (imageScale < 1) {
                        using (var fullBitmap = bitmap) {
                            bitmap = new Bitmap(fullBitmap, new Size((int)(realWidth * imageScale), (int)(realHeight * imageScale)));
                        }
                        bitmap.SetResolution(96, 96);
                    }
                    // bmp and png are saved in those formats, png after an in-place contrast
                    // stretch. Any other format string becomes the file extension, but the data is
                    // written as TIFF. File names join headText, the mileage range and the ring
                    // range.
                    if (imageFormat.Equals("bmp")) {
                        var newFile = $"{headText}{startTag?.StartMileageFormatString}-{endTag?.EndMileageFormatString}({startTag?.RingNumber:0000}-{endTag?.RingNumber:0000}).bmp";
                        string imageFullFile = Path.Combine(imageDir, newFile);
                        bitmap.Save(imageFullFile, ImageFormat.Bmp);
                    }
                    if (imageFormat.Equals("png")) {
                        new ContrastStretch().ApplyInPlace(bitmap);//对比度拉伸
                        var newFile = $"{headText}{startTag?.StartMileageFormatString}-{endTag?.EndMileageFormatString}({startTag?.RingNumber:0000}-{endTag?.RingNumber:0000}).png";
                        string imageFullFile = Path.Combine(imageDir, newFile);
                        bitmap.Save(imageFullFile, ImageFormat.Png);
                    }
                    if (!imageFormat.Equals("bmp") && !imageFormat.Equals("png")) {
                        var newFile = $"{headText}{startTag?.StartMileageFormatString}-{endTag?.EndMileageFormatString}({startTag?.RingNumber:0000}-{endTag?.RingNumber:0000}).{imageFormat}";
                        string imageFullFile = Path.Combine(imageDir, newFile);
                        bitmap.Save(imageFullFile, ImageFormat.Tiff);
                    }
                    // The page and the group's images are disposed and the group lists cleared, so
                    // the next group starts empty.
                    bitmap.Dispose();
                    tmpImageList.ForEach(image => image.Dispose());
                    tmpImageList.Clear();
                    tmpTagList.Clear();
                    tmpRingList.Clear();
                }
            }
        }

        #endregion 文件合并
    }
}
