/*
 * Reads a project's measurement-label and feature JSON files, works out real coordinates for each
 * entry from scanner slices, and writes the updated entries back into the same JSON file.
 * ProcessRangeLable loads the labels for one scan file and searches slices near each label's
 * column. It can refit the track circle on each slice, and the first slice that RangingInfo.Update
 * accepts is drawn by SerializeToDxf into a DXF named after the label's Remark.
 * BatchProcessFeatureInfo takes the slice at each feature box's centre column and derives the
 * feature's size and position from the points inside the box, measured against the given track
 * centre. Both methods rewrite their JSON only after the loop over all entries has finished.
 */
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using YUI.WPF.YUtil;
using Talrodex.Core;
using YUI.WPF.YControls;
using Talrodex.ScannerService;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Models
{
    public partial class Profile
    {
        /// <summary>
        /// 反算坐标保存为CAD文件";DXF格式
        /// </summary>
        /// <param name="cadFileDirectory"></param>
        /// <param name="slice"></param>
        /// <param name="rangeLable"></param>
        /// <param name="circle"></param>
        private static void SerializeToDxf(string cadFileDirectory, Slice slice, RangingInfo rangeLable, Vector<double> circle)
        {
            // The output name is the label's Remark plus ".dxf" inside the CAD directory, so two
            // labels with the same Remark target the same file.
            string cadFileName = Path.Combine(cadFileDirectory, rangeLable.Remark + ".dxf");
            // The document is created in the AutoCAD 2010 DXF format; the layers and entities
            // below are added to it before the single Save at the end.
            DxfDocument doc = new DxfDocument(DxfVersion.AutoCad2010);

            // 添加图层 y,z, 测量值
            var scanLayer = new netDxf.Tables.Layer("scan");
            // The "scan" layer holds the raw slice points and the fitted circle centre. The points
            // are later looked up by name, so this name must stay in step with the lookups below.
            doc.Layers.Add(scanLayer);

            // The "lable" layer holds every measurement line, dimension and text, so they can be
            // shown or hidden separately from the scan points.
            var lableLayer = new netDxf.Tables.Layer("lable");
            lableLayer.Color = new AciColor(Color.Green);
            doc.Layers.Add(lableLayer);

            // 扫描坐标点
            int n = slice.ScanPointNumber;
            // CoordX and CoordY are indexed in parallel up to ScanPointNumber, so both must hold
            // at least that many values.
            var xValues = slice.CoordX;
            var yValues = slice.CoordY;
            netDxf.Entities.Point p;
            for (int i = 0; i < n; i++)
            {
                p = new netDxf.Entities.Point(xValues[i], yValues[i], 0);
                // The lookup by name returns the scanLayer added above; each point is drawn at z =
                // 0 because only the 2D cross-section is exported.
                p.Layer = doc.Layers.FirstOrDefault(l => l.Name == "scan");
                doc.AddEntity(p);
            }

            // 拟合圆心和半径
            if (circle != null)
            {
                // circle[0] and circle[1] are read as the centre X and Y, and only the centre is
                // drawn, not the radius.
                p = new netDxf.Entities.Point(circle[0], circle[1], 0);
                p.Layer = doc.Layers.FirstOrDefault(l => l.Name == "scan");
                doc.AddEntity(p);
            }

            // 量测结果
            double textHeight = 0.2, distance = 0.05;
            // The label type sets how many entries of Points are read: Relative needs 2, Indirect
            // 3, Orthogonal 4, and Triple and Track 5 each. A shorter list throws an index
            // exception here.
            if (rangeLable.Type == RangingType.Relative)   // 相对里程
            {
                RangingPoint p1 = rangeLable.Points[0];
                RangingPoint p2 = rangeLable.Points[1];

                // The line between the two points is also the base of the aligned dimension, so
                // the drawing shows the distance between them.
                var line = new Line(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p2.X, p2.Y));
                line.Layer = lableLayer;
                line.Color = new AciColor(Color.Green);
                doc.AddEntity(line);

                // 线性标注
                var dim = new netDxf.Entities.AlignedDimension(line, distance);
                doc.AddEntity(dim);

                var tR = new netDxf.Entities.Text("R", new Vector3(p1.X, p1.Y, 0), textHeight);
                tR.Layer = lableLayer;
                doc.AddEntity(tR);

                var tL = new netDxf.Entities.Text("L", new Vector3(p2.X, p2.Y, 0), textHeight);
                tL.Layer = lableLayer;
                doc.AddEntity(tL);
            }
            else if (rangeLable.Type == RangingType.Orthogonal)
            {
                // The points are paired across the array: Points[0] and Points[2] form the
                // horizontal line, and Points[1] and Points[3] form the vertical one.
                RangingPoint p1 = rangeLable.Points[0];
                RangingPoint p2 = rangeLable.Points[2];
                RangingPoint p3 = rangeLable.Points[1];
                RangingPoint p4 = rangeLable.Points[3];

                var lineH = new Line(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p2.X, p2.Y));
                var lineV = new Line(new netDxf.Vector2(p3.X, p3.Y), new netDxf.Vector2(p4.X, p4.Y));
                lineH.Layer = lableLayer;
                lineV.Color = new AciColor(Color.Green);
                doc.AddEntity(lineH);
                lineV.Layer = lableLayer;
                lineV.Color = new AciColor(Color.Red);
                doc.AddEntity(lineV);

                // 线性标注
                var dimH = new netDxf.Entities.AlignedDimension(lineH, distance);
                doc.AddEntity(dimH);

                var dimV = new netDxf.Entities.AlignedDimension(lineV, distance);
                doc.AddEntity(dimV);

                // The labels R and L mark the ends of the horizontal line, and T and B mark the
                // ends of the vertical line.
                var tR = new netDxf.Entities.Text("R", new Vector3(p1.X, p1.Y, 0), textHeight);
                tR.Layer = lableLayer;
                doc.AddEntity(tR);

                var tL = new netDxf.Entities.Text("L", new Vector3(p2.X, p2.Y, 0), textHeight);
                tL.Layer = lableLayer;
                doc.AddEntity(tL);

                var tT = new netDxf.Entities.Text("T", new Vector3(p3.X, p3.Y, 0), textHeight);
                tT.Layer = lableLayer;
                doc.AddEntity(tT);

                var tB = new netDxf.Entities.Text("B", new Vector3(p4.X, p4.Y, 0), textHeight);
                tB.Layer = lableLayer;
                doc.AddEntity(tB);
            }
            else if (rangeLable.Type == RangingType.Indirect)  // 三角
            {
                // The three points form a closed triangle: Points[0] to Points[2], Points[1] to
                // Points[2], and Points[1] back to Points[0]. Each side gets its own colour and
                // dimension.
                RangingPoint p1 = rangeLable.Points[0];
                RangingPoint p2 = rangeLable.Points[1];
                RangingPoint p3 = rangeLable.Points[2];

                var lineH = new Line(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p3.X, p3.Y));
                var lineV = new Line(new netDxf.Vector2(p2.X, p2.Y), new netDxf.Vector2(p3.X, p3.Y));
                var lineH2 = new Line(new netDxf.Vector2(p2.X, p2.Y), new netDxf.Vector2(p1.X, p1.Y));
                lineH.Layer = lableLayer;
                lineV.Color = new AciColor(Color.Green);
                doc.AddEntity(lineH);
                lineV.Layer = lableLayer;
                lineV.Color = new AciColor(Color.Red);
                doc.AddEntity(lineV);
                lineH2.Layer = lableLayer;
                lineH2.Color = new AciColor(Color.Blue);
                doc.AddEntity(lineH2);

                // 线性标注
                var dimH = new netDxf.Entities.AlignedDimension(lineH, distance);
                doc.AddEntity(dimH);

                var dimV = new netDxf.Entities.AlignedDimension(lineV, distance);
                doc.AddEntity(dimV);

                var dimH2 = new netDxf.Entities.AlignedDimension(lineH2, distance);
                doc.AddEntity(dimH2);

                var tR = new netDxf.Entities.Text("R", new Vector3(p1.X, p1.Y, 0), textHeight);
                tR.Layer = lableLayer;
                doc.AddEntity(tR);

                // L is placed at the third point and T at the second, matching the end points of
                // the lines above rather than the order in the array.
                var tL = new netDxf.Entities.Text("L", new Vector3(p3.X, p3.Y, 0), textHeight);
                tL.Layer = lableLayer;
                doc.AddEntity(tL);

                var tT = new netDxf.Entities.Text("T", new Vector3(p2.X, p2.Y, 0), textHeight);
                tT.Layer = lableLayer;
                doc.AddEntity(tT);
            }
            else if (rangeLable.Type == RangingType.Triple)   // 轨距错牙
            {
                // Points[0] and Points[4] are joined as one line and Points[1] and Points[3] as
                // another, and Points[2] is joined to both Points[0] and Points[4]. That gives
                // four dimensioned lines in total.
                RangingPoint p1 = rangeLable.Points[0];
                RangingPoint p2 = rangeLable.Points[1];
                RangingPoint p3 = rangeLable.Points[2];
                RangingPoint p4 = rangeLable.Points[3];
                RangingPoint p5 = rangeLable.Points[4];

                var line1 = new Line(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p5.X, p5.Y));
                var line2 = new Line(new netDxf.Vector2(p2.X, p2.Y), new netDxf.Vector2(p4.X, p4.Y));
                var line3 = new Line(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p3.X, p3.Y));
                var line4 = new Line(new netDxf.Vector2(p5.X, p5.Y), new netDxf.Vector2(p3.X, p3.Y));
                line1.Layer = lableLayer;
                line1.Color = new AciColor(Color.Red);
                doc.AddEntity(line1);

                line2.Layer = lableLayer;
                line2.Color = new AciColor(Color.Blue);
                doc.AddEntity(line2);

                line3.Layer = lableLayer;
                line3.Color = new AciColor(Color.Yellow);
                doc.AddEntity(line3);

                line4.Layer = lableLayer;
                line4.Color = new AciColor(Color.Green);
                doc.AddEntity(line4);

                // 线性标注
                var dim1 = new netDxf.Entities.AlignedDimension(line1, distance);
                doc.AddEntity(dim1);

                var dim2 = new netDxf.Entities.AlignedDimension(line2, distance);
                doc.AddEntity(dim2);

                var dim3 = new netDxf.Entities.AlignedDimension(line3, distance);
                doc.AddEntity(dim3);

                var dim4 = new netDxf.Entities.AlignedDimension(line4, distance);
                doc.AddEntity(dim4);

                // The text labels follow the point order R1, R2, T, L2, L1, so R1 and L1 mark the
                // ends of the first line.
                var t1 = new netDxf.Entities.Text("R1", new Vector3(p1.X, p1.Y, 0), textHeight);
                t1.Layer = lableLayer;
                doc.AddEntity(t1);

                var t2 = new netDxf.Entities.Text("R2", new Vector3(p2.X, p2.Y, 0), textHeight);
                t2.Layer = lableLayer;
                doc.AddEntity(t2);

                var tT = new netDxf.Entities.Text("T", new Vector3(p3.X, p3.Y, 0), textHeight);
                tT.Layer = lableLayer;
                doc.AddEntity(tT);

                var tL2 = new netDxf.Entities.Text("L2", new Vector3(p4.X, p4.Y, 0), textHeight);
                tL2.Layer = lableLayer;
                doc.AddEntity(tL2);

                var tL1 = new netDxf.Entities.Text("L1", new Vector3(p5.X, p5.Y, 0), textHeight);
                tL1.Layer = lableLayer;
                doc.AddEntity(tL1);
            }
            else if (rangeLable.Type == RangingType.Track)
            {
                // The centre comes from the fitted circle, so this branch needs a non-null circle.
                // Every one of the five points is joined to that centre by a line.
                Vector2 center = new Vector2((double)circle?.ElementAt(0), (double)circle?.ElementAt(1));
                // A smaller text height is used here because five multi-line texts sit close
                // together around the section.
                textHeight = 0.1;
                for (int i = 0; i < 5; i++)
                {
                    RangingPoint pt = rangeLable.Points[i];
                    var line = new Line(new netDxf.Vector2(pt.X, pt.Y), center);
                    line.Layer = lableLayer;
                    doc.AddEntity(line);

                    // Distances is indexed in step with Points, so it must also have five entries.
                    // A null entry is shown as NaN instead of a number.
                    var disPoint = rangeLable.Distances[i];
                    // The distance is converted to millimetres and rounded to one decimal; for
                    // example, 0.01234 becomes 12.3 and is printed as "12.3mm".
                    double dis = disPoint == null ? double.NaN : Math.Round(disPoint.Distance * 1000, 1);
                    var mtext = new netDxf.Entities.MText(pt.Name + "， 错台 = " + dis.ToString("0.0mm"), new Vector3(pt.X, pt.Y, 0), textHeight);
                    mtext.Layer = lableLayer;
                    doc.AddEntity(mtext);
                }

            }

            // Saving happens once, after every entity has been added. The directory has to exist
            // already for the write to succeed.
            doc.Save(cadFileName);
        }

        /// <summary>
        /// 测量标签反算坐标
        /// </summary>
        /// <param name="projectDirectory">项目结构类</param>
        /// <param name="scannerReaderFactory">扫描数据读取类</param>
        /// <param name="fileIndex">文件索引号</param>
        /// <param name="circle">拟合轨道圆的圆心和半径</param>
        /// <param name="labelColError">测量标签列号偏差</param>
        /// <returns></returns>
        private static bool ProcessRangeLable(ProjectDirectory projectDirectory, ScannerReaderFactory scannerReaderFactory, int fileIndex,
            Vector<double> circle, int labelColError)
        {
            // The method returns false only when no label file matches the scan file. If labels
            // are found and processed, it returns true.
            bool isRes = false;
            string cadFileDirectory = projectDirectory.CadDirectory.FullName;
            // The label file is found from the scan file's full path at fileIndex, so fileIndex
            // has to be a valid index into ScanFiles.
            string rangeLableFile = Talrodex.Core.ProjectDirectory.FindMatchRangeLable(projectDirectory.ScanFiles[fileIndex].ScanFilePathName.FullName);
            if (File.Exists(rangeLableFile))
            {
                try
                {
                    // Dates in the JSON use the "yyyy-MM-dd HH:mm:ss" pattern, and the same
                    // pattern is used when the file is written back below.
                    List<RangingInfo> features = YJsonHelper.DeserializeToList<RangingInfo>(File.ReadAllText(rangeLableFile), "yyyy-MM-dd HH:mm:ss")?.ToList();
                    // An empty or unreadable list returns true at once, and the label file is left
                    // untouched.
                    if (features == null || features.Count <= 0) return true;
                    // 逐个处理
                    for (int i = 0; i < features.Count; i++)
                    {
                        var feat = features[i];

                        if (feat.Type != RangingType.Dislocation)
                        {
                            // The search covers columns from the label's first point to that
                            // column plus labelColError. With column 100 and labelColError 3, for
                            // example, the slices between 100 and 103 are tried.
                            Tag tagBegin = new Tag(feat.Points[0].Column, fileIndex);
                            Tag tagEnd = new Tag(feat.Points[0].Column + labelColError, fileIndex);
                            var slices = scannerReaderFactory.GetUniformSlices(tagBegin, tagEnd);
                            for (int j = 0; j < slices?.Count; j++)
                            {
                                var slice = slices[j];
                                // 拟合轨道圆心，保存到文件
                                if (circle != null)
                                {
                                    // When a seed circle is given, it is refitted on every slice
                                    // with outlier rejection. The refitted value replaces circle,
                                    // so it seeds the next slice and also the later labels in this
                                    // file.
                                    circle = LeastSquareFit.CircleFit(slice.Coord2D, circle, out Matrix<double> p, rejectOutlier: true, outlierMultiple: 8, iterTimes: 5, minSample: 5, threshold: 1.5);
                                }

                                // 比较测区里程差
                                if (feat.Update(slice, circle) == true)
                                {
                                    // 反算测量点坐标序列化到CAD 
                                    SerializeToDxf(cadFileDirectory, slice, feat, circle);
                                    // The search stops at the first slice the label accepts, so at
                                    // most one DXF is written per label. If no slice is accepted,
                                    // no DXF is written.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // 拟合轨道圆，以拉线交点左右各15切片进行扫描
                            int foot = 15;
                            Tag tagBeginLeft = new Tag(feat.Points[0].Column - foot, fileIndex);
                            Tag tagBeginRight = new Tag(feat.Points[0].Column - foot + labelColError, fileIndex);
                            Tag tagEndLeft = new Tag(feat.Points[0].Column + foot, fileIndex);
                            Tag tagEndRight = new Tag(feat.Points[0].Column + foot + labelColError, fileIndex);
                            var leftSlice = scannerReaderFactory.GetUniformSlices(tagBeginLeft, tagBeginRight)?.FirstOrDefault();
                            var rightSlice = scannerReaderFactory.GetUniformSlices(tagEndLeft, tagEndRight)?.FirstOrDefault();
                            // The two slices and the label are passed to the four-argument
                            // SerializeToDxf overload. Either slice may be null if its window
                            // returned nothing.
                            SerializeToDxf(cadFileDirectory, leftSlice, rightSlice, feat);
                        }
                    }

                    // 保存
                    string info = YJsonHelper.SerializeObjectToFormatJson(features, "yyyy-MM-dd HH:mm:ss");
                    // All labels are written back, including any that Update changed, and the file
                    // is replaced with formatted JSON.
                    File.WriteAllText(rangeLableFile, info);
                }
                catch (Exception)
                {
                    // Exceptions are passed to the caller unchanged, so the label file is not
                    // rewritten and isRes is never set to true.
                    throw;
                }
                isRes = true;
            }
            return isRes;
        }

        /// <summary>
        /// 批量反算测量结果中地物坐标
        /// </summary>
        /// <param name="projectDirectory">项目类</param>
        /// <param name="scannerWorkStatus">扫描相机参数</param>
        /// <param name="trackCenterX">拟合轨道圆心X坐标</param>
        /// <param name="trackCenterY">拟合轨道圆心Y坐标</param>
        /// <param name="gapDepth">地物凹陷与环境间隙深度</param>
        /// <param name="labelColError">侧面小棱镜列间隙，用于搜索反算范围</param>
        /// <returns></returns>
        public static bool BatchProcessFeatureInfo(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus,
            double trackCenterX, double trackCenterY, double gapDepth = 0.15, int labelColError = 3)
        {
            // The result is false when the feature file is missing or an error occurs, and true
            // otherwise, including when the list is empty.
            bool isRes = false;
            string featureFile = projectDirectory.FeatureFile.FullName;
            // The reader is built before the file check, so it is created even when there is no
            // feature file.
            var scannerReaderFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);
            if (File.Exists(featureFile))
            {
                try
                {
                    List<StrokeInfo> features = YJsonHelper.DeserializeToList<StrokeInfo>(File.ReadAllText(featureFile), "yyyy-MM-dd HH:mm:ss")?.ToList();
                    if (features == null || features.Count <= 0) return true;
                    // 逐个处理
                    for (int i = 0; i < features.Count; i++)
                    {
                        var feat = features[i];
                        // Data is a comma-separated box "x,y,width,height" in slice pixel units: x
                        // is a column and y is a row. Fewer than four fields, or a value that is
                        // not a number, ends in the catch below.
                        string[] data = feat.Data.ToString().Split(',');
                        double x = Convert.ToDouble(data[0]);
                        double y = Convert.ToDouble(data[1]);
                        double width = Convert.ToDouble(data[2]);
                        double height = Convert.ToDouble(data[3]);
                        int fileIndex = feat.FileIndex;

                        // The box's centre column is both the start and the end, so a single slice
                        // is requested; for example, x = 100 and width = 9 give column 104,
                        // because the cast truncates 104.5.
                        Tag tagBegin = new Tag((int)(x + width * 0.5), fileIndex);
                        Tag tagEnd = new Tag((int)(x + width * 0.5), fileIndex);
                        var slices = scannerReaderFactory.GetUniformSlices(tagBegin, tagEnd);
                        var slice = slices?.FirstOrDefault();
                        if (slice != null)
                        {
                            // The rows from y to y + height - 1 of the slice are cut out, so y =
                            // 20 and height = 10 keep indices 20 to 29. A box that runs past the
                            // end of the slice throws.
                            var coordX = slice.CoordX.SubVector((int)y, (int)height);
                            var coordY = slice.CoordY.SubVector((int)y, (int)height);

                            Point2D trackCenter = new Point2D(0.0, 0.0);
                            List<Point2D> coordList = new List<Point2D>();
                            for (int j = 0; j < coordX.Count; j++)
                            {
                                var pt = new Point2D(coordX[j], coordY[j]);
                                var dis = pt.DistanceTo(trackCenter);
                                // Only points between 0.5 and 15 units from the origin are kept,
                                // which drops points at the scanner origin and points far beyond
                                // the section.
                                if (dis < 0.5 || dis >= 15.0) continue;
                                coordList.Add(pt);
                            }

                            // 框内无有效点时保留原值
                            if (coordList.Count > 0)
                            {
                                // The results are taken from the bounding box of the kept points.
                                // X is the horizontal axis and Y the vertical axis in the track
                                // centre's frame.
                                double minX = coordList.Min(pt => pt.X);
                                double maxX = coordList.Max(pt => pt.X);
                                double minY = coordList.Min(pt => pt.Y);
                                double maxY = coordList.Max(pt => pt.Y);

                                // 保存
                                feat.Side = (minX < trackCenterX ? "左侧" : "右侧");
                                feat.Height = Math.Round(maxY - minY, 2);
                                // The half-width is the smallest horizontal offset of any point
                                // from the track centre. Depth is the horizontal extent of the
                                // points and Height is their vertical extent, all rounded to two
                                // decimals.
                                feat.MinHalfWidth = Math.Round(coordList.Min(pt => Math.Abs(pt.X - trackCenterX)), 2);
                                // The heights to the track are the top and bottom of the points
                                // relative to the track centre Y, so a value below the centre
                                // comes out negative.
                                feat.MaxHeightToTrack = Math.Round(maxY - trackCenterY, 2);
                                feat.MinHeightToTrack = Math.Round(minY - trackCenterY, 2);
                                feat.Depth = Math.Round(maxX - minX, 2);
                            }

                        }
                        // 每张显示进度
                        OnBatchProcessFeature?.Invoke(new Talrodex.Core.Progress() { Complete = i + 1, Total = features.Count, CurrentFile = projectDirectory.ScanFiles[fileIndex].Name });
                    }

                    // 保存
                    string info = YJsonHelper.SerializeObjectToFormatJson(features, "yyyy-MM-dd HH:mm:ss");
                    // The updated feature list is written back over the original file, in the same
                    // date format it was read with.
                    File.WriteAllText(featureFile, info);
                }
                catch (Exception ex)
                {
                    // On any error the user sees a message box with the error text. The method
                    // then returns false and the feature file keeps its earlier contents.
                    YMessageBox.ShowWindow("地物调查计算错误！" + "\n" + ex.Message, twoButton: true);
                    return false;
                }
                isRes = true;
            }
            return isRes;
        }
    }
}
