/*
 * Mutable property holders shared across the tunnel-scanning workflow: batch progress, scanner and
 * job settings, lining ring blocks, feature boxes, clearance curve parameters, perspective-video
 * settings, track centre points and ranging marks. None of the classes has behaviour; each only
 * stores values that other code fills and reads. Some mileages are doubles and others are strings,
 * so callers convert between the two forms themselves.
 */
using System;
using System.Collections.Generic;
using Accord.Video.FFMPEG;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 批处理进度
    /// </summary>
    public class Progress
    {
        /// <summary>
        /// Complete and Total are plain counters, so a reader computes the share itself (30 of 120
        /// gives 25%) and must handle a Total of zero.
        /// </summary>
        public int Complete { get; set; }
        public int Total { get; set; }
        public string CurrentFile { get; set; }
    }

    /// <summary>
    /// 扫描仪及作业配置
    /// </summary>
    public class ScannerWorkStatus
    {
        public Scanner ScannerType { get; set; }
        public ScanMode ScanMode { get; set; }
        public ScanOrder ScanOrder { get; set; }
        public MileageOrder MileageOrder { get; set; }
        /// <summary>
        /// 每点角度间隔（度）
        /// </summary>
        public double ScanRadInterval { get; set; }
        public int ColorType { get; set; }
        public bool IsFilterTrackBalt { get; set; }
        public bool SaveTrackBaltImage { get; set; }
        public bool SaveTunnelImage { get; set; }
        public int LeftTrackBaltIndex { get; set; }
        public int RightTrackBaltIndex { get; set; }
        public int RightTrackStartIndex { get; set; }
        public int RightTrackEndIndex { get; set; }
    }

    /// <summary>
    /// 衬砌环块
    /// </summary>
    public class Segment
    {
        public string Name { get; set; }
        /// <summary>
        /// RowIndex addresses a row of a profile's point matrix, so, like the rows given to
        /// Slice.GetCoord, it must lie from 0 to the row count minus one.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 起始角度（度）
        /// </summary>
        public double StartAngle { get; set; }
        /// <summary>
        /// 楔形角（度）
        /// </summary>
        public double WedgeAngle { get; set; }
        /// <summary>
        /// 接缝处中心断面点的行号
        /// </summary>
        public int RowIndex { get; set; }
    }

    /// <summary>
    /// 特征框选（设施调查）
    /// </summary>
    public class StrokeInfo
    {
        /// <summary>
        /// Data is typed object, so the documented "x,y,width,height" text has to be cast and split
        /// into four pixel values; for example "120,40,32,18" is a 32 by 18 box at (120, 40).
        /// </summary>
        public int FileIndex { get; set; }
        /// <summary>
        /// "x,y,width,height"（图像像素）
        /// </summary>
        public object Data { get; set; }
        public string FeatureType { get; set; }
        public string Guid { get; set; }
        public string Side { get; set; }
        public double Height { get; set; }
        public double MinHalfWidth { get; set; }
        public double MaxHeightToTrack { get; set; }
        public double MinHeightToTrack { get; set; }
        public double Depth { get; set; }
        public double Mileage { get; set; }
        public string LocalMileage { get; set; }
        /// <summary>
        /// CoordN, CoordE and CoordH follow the N, E, H order that Slice.ApplyTargetCoordTransform
        /// returns as X, Y and Z.
        /// </summary>
        public double CoordN { get; set; }
        public double CoordE { get; set; }
        public double CoordH { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public DateTime LocalDateTime { get; set; }
        public string CurrentPanoImage { get; set; }
    }

    public class RailwayTrackSideEquipmentFeature
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// 铁路限界曲线参数
    /// </summary>
    public class HorizontalCurveForRailwayClearance
    {
        public string Zone { get; set; }
        public string TunnelOrBridgeName { get; set; }
        public string StartEndMileage { get; set; }
        public double TotalMileage { get; set; }
        public double MinMileage { get; set; }
        public double MaxMileage { get; set; }
        public double LineStartMileage { get; set; }
        public double LineEndMileage { get; set; }
        /// <summary>
        /// Each side has its own curve start and end mileage, minimum radius and outer-rail
        /// superelevation, so one record can describe a curve on either side or on both.
        /// </summary>
        public double LeftCurveStartMileage { get; set; }
        public double LeftCurveEndMileage { get; set; }
        public double LeftMinCurveRadius { get; set; }
        public double LeftCurveOutTrackSuperHeight { get; set; }
        public double RightCurveStartMileage { get; set; }
        public double RightCurveEndMileage { get; set; }
        public double RightMinCurveRadius { get; set; }
        public double RightCurveOutTrackSuperHeight { get; set; }
    }

    /// <summary>
    /// 透视视频参数
    /// </summary>
    public class PerspectiveCameraParameter
    {
        /// <summary>
        /// CameraCode also names the video file: ProjectDirectory.GetVideoFileInfo turns it into
        /// "&lt;code&gt;.avi" in the Image folder, so two parameter sets with the same code write
        /// the same file.
        /// </summary>
        public PerspectiveCameraCode CameraCode { get; set; }
        /// <summary>
        /// These five values match the arguments of VideoFileWriter.Open, which rejects a width or
        /// height that is not positive and even.
        /// </summary>
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        public int FrameRate { get; set; }
        public int BitRate { get; set; }
        public VideoCodec Codec { get; set; }
        /// <summary>
        /// 视场角（度）
        /// </summary>
        public int FOV { get; set; }
        /// <summary>
        /// 远视距（米）
        /// </summary>
        public double FarViewDistance { get; set; }
        /// <summary>
        /// 每帧前进距离（米）
        /// </summary>
        public double FrameSpeed { get; set; }
    }

    public class TrackCenterPoint
    {
        public double Mileage { get; set; }
        public Point3D Point { get; set; }
    }

    /// <summary>
    /// 测距标注点
    /// </summary>
    public class RangingPoint
    {
        /// <summary>
        /// Column and Row select one profile point, and X and Y keep its 2D coordinates, which go
        /// stale if the indices change without them.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 扫描线（列）号
        /// </summary>
        public int Column { get; set; }
        /// <summary>
        /// 断面点（行）号
        /// </summary>
        public int Row { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RangingDistance
    {
        public double Distance { get; set; }
    }
}
