/*
 * Fills in position, time, mileage and an identifier for each stroke entry already saved in the
 * project's feature JSON file, then writes the list back to the same file. It first requires a
 * synchronised scanner reader and a loaded trajectory with its initial transform. A first pass
 * maps each stroke's image box to a scanner slice and fills coordinates, longitude and latitude,
 * local time, back-computed mileage and a default panorama name, raising a progress event per
 * stroke. A second pass numbers strokes by type and mileage to build each Guid.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Talrodex.Core;
using Talrodex.ScannerService;
using YUI.WPF.YControls;
using YUI.WPF.YUtil;

namespace Talrodex.Models
{
    /// <summary>
    /// isr+g+h
    /// </summary>
    public class Highway
    {
        public static event Action<Progress> OnBatchProcessFeature;
        /// <summary>
        /// 批量处理已经构建好的.3dhighway文件.将<see cref="StrokeInfo"/>序列保存到文件。
        /// </summary>
        public static bool BatchProcessFeatureInfo(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus,Pos pos,CoordTransform initialTransform, LineCode lineCode, List<RailwayTrackSideEquipmentFeature> railwayTrackSideEquipmentFeatures)
        {
            // Stays false when the feature file does not exist, so a missing file returns false
            // while an empty or null list returns true.
            bool result=false;
            string strokeJsonFileName = projectDirectory.FeatureFile.FullName;
            // The factory is built before CurrentScannerReader is used, and the reader is reached
            // only through that static property below.
            ScannerReaderFactory scannerReaderFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);
            var sync = ScannerReaderFactory.CurrentScannerReader.Sync();
            MileageOrder mileageOrder = scannerWorkStatus.MileageOrder;
            if (!sync)
            {
                YMessageBox.ShowWindow("同步出错,当前仅支持Z+F扫描仪导出3D道路设施调查!", "3D设施调查");
                Process.Start(projectDirectory.ScanDirectory.FullName);
                return false;
            }
            if (pos == null || initialTransform == null)
            {
                YMessageBox.ShowWindow("同步出错,请先加载IE解算轨迹文件!", "3D设施调查");
                Process.Start(projectDirectory.SensorDirectory.FullName);
                return false;
            }
            if (File.Exists(strokeJsonFileName))
            {
                try
                {
                    // Any read, parse or later per-stroke failure inside this try lands in the
                    // catch, which shows the message and returns false without writing the file.
                    List<StrokeInfo> strokeInfos = YJsonHelper.DeserializeToList<StrokeInfo>(File.ReadAllText(strokeJsonFileName))?.ToList();
                    if (strokeInfos == null || strokeInfos.Count <= 0)
                    {
                        return true;
                    }
                    // The reference line is built once and reused for every stroke's mileage
                    // back-calculation.
                    var referenceLine = Track.InitialPileTag(projectDirectory, scannerWorkStatus, pos, initialTransform);
                    for (int i = 0; i < strokeInfos.Count; i++)
                    {
                        var featureInfo = strokeInfos[i];
                        // Data holds "x,y,width,height" of the stroke's box in the scan image; the
                        // box centre picks the column and row, e.g. x=100, width=50 gives column
                        // 125.
                        string[] strings = featureInfo.Data.ToString().Split(',');
                        double x = Convert.ToDouble(strings[0]); var y = Convert.ToDouble(strings[1]); var width = Convert.ToDouble(strings[2]); var height = Convert.ToDouble(strings[3]);
                        var fileIndex = featureInfo.FileIndex;
                        var startTag = new Tag((int)(x + (width * 0.5)), fileIndex);
                        // Start and end tags are identical, so the midpoint of the two uniform
                        // indices below is the single centre column mapped into the synced scan.
                        var endTag = new Tag((int)(x + (width * 0.5)), fileIndex);
                        int _startIndex = 0, _endIndex = 0;
                        Tag.CalculateUniformColIndex(mileageOrder, startTag, endTag, out _startIndex, out _endIndex);
                        var currentIndex = (_startIndex + _endIndex) / 2;
                        var slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(currentIndex, pos, initialTransform, mileageOrder);
                        if (slice != null)
                        {
                            //更新N\E\H坐标
                            var index = Math.Min((int)(y + (height * 0.5)), slice.CoordXYZ.RowCount - 1);
                            Vector<double> vector = slice.CoordXYZ.Row(index);
                            // Column 0 of the slice row is stored as E and column 1 as N, each
                            // rounded to 4 decimals.
                            featureInfo.CoordN = Math.Round(vector[1], 4);
                            featureInfo.CoordE = Math.Round(vector[0], 4);
                            featureInfo.CoordH = Math.Round(vector[2], 4);
                            //更新经纬度坐标
                            double posN = 0, posE = 0, posH = 0, lon = 0, lat = 0;
                            // Only the interpolated longitude and latitude are kept; the N, E, H
                            // outputs from the trajectory are discarded in favour of the slice
                            // point.
                            pos.InterpolateAtUtcTime(slice.GPSTime, ref posN, ref posE, ref posH, ref lon, ref lat);
                            featureInfo.Longitude = Math.Round(lon, 8); featureInfo.Latitude = Math.Round(lat, 8);
                            //更新本地时间属性
                            featureInfo.LocalDateTime = slice.GPSTime.ToLocalTime();
                            //更新反算里程属性
                            featureInfo.LocalMileage = Tag.ConvertFormatMileageString(Track.InverseMileage(referenceLine, new Point2D(featureInfo.CoordN, featureInfo.CoordE)), (int)lineCode);
                            //如果当前全景影像为空，则将其设为本地时间字符串又加上jpg后缀,如20210101010101.jpg
                            if (string.IsNullOrEmpty(featureInfo.CurrentPanoImage))
                                featureInfo.CurrentPanoImage = $"{slice.GPSTime.ToLocalTime().ToString("yyyyMMddHHmmss")}.jpg";
                        }
                        // Progress is reported for every stroke, including those whose slice came
                        // back null and were left unchanged.
                        OnBatchProcessFeature?.Invoke(new Progress() { Complete = i + 1, Total = strokeInfos.Count, CurrentFile = projectDirectory.ScanFiles[fileIndex].Name });
                    }
                    for (int i = 0; i < strokeInfos.Count; i++)
                    {
                        var featureInfo = strokeInfos[i];
                        // A feature type with no matching entry makes FirstOrDefault return null,
                        // and the Code access throws into the catch below.
                        string code = railwayTrackSideEquipmentFeatures.FirstOrDefault(feature => feature.Name == featureInfo.FeatureType).Code;
                        // Rank among strokes of the same type with strictly smaller Mileage, plus
                        // one; mileages 10, 20, 20 give ranks 1, 2, 2, so equal mileages share a
                        // number.
                        int index = strokeInfos.Where(feature => feature.FeatureType == featureInfo.FeatureType && feature.Mileage < featureInfo.Mileage).Count() + 1;
                        string suffix = lineCode == LineCode.速滑试验跑道 || lineCode == LineCode.有轨电车线 || lineCode == LineCode.隧道内的曲线半径 ? "S" : "X";
                        // Zero-padded to five digits, e.g. code "AB", rank 3, suffix X gives
                        // "AB00003X".
                        featureInfo.Guid = $"{code}{index.ToString("00000")}{suffix}";
                    }

                    //序列化操作的脚本，另存为文件
                    var jsonString = YJsonHelper.SerializeObjectToFormatJson(strokeInfos, "yyyy-MM-dd HH:mm:ss");
                    // Overwrites the same feature file that was read.
                    File.WriteAllText(strokeJsonFileName, jsonString);
                }
                catch (Exception ex)
                {
                    YMessageBox.ShowWindow($"道路设施调查计算错误！\n{ex.Message}", true);
                    return false;
                }
                result = true;
            }
            return result;
        }
    }
}
