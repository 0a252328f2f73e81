/*
 * Turns synchronized Z+F scanner slices, pose data and control points into rail and track-centre
 * coordinates, and writes them out as DXF drawings, an XLS table, a mileage-keyed text file,
 * shapefiles and a Potree annotation list. Most exporters first build a ScannerReaderFactory, call
 * Sync on the static CurrentScannerReader and stop with a message box if that fails. They then
 * fetch slices by column index and map chosen 2D slice-plane points into the target frame through
 * Slice.ApplyTargetCoordTransform. InitialPileTag snaps each tag's transformed position onto the
 * pose route to build a pile polyline whose Z holds mileage; BatchCreateRoute draws that polyline,
 * and InverseMileage turns such a polyline into a length-to-mileage spline for reverse lookup. The
 * track centre used throughout is the midpoint of the left and right slice points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using MathNet.Numerics.Statistics;
using Talrodex.Core;
using Talrodex.ScannerService;
using netDxf;
using netDxf.Header;
using YUI.WPF.YControls;
using NetTopologySuite.IO;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using Newtonsoft.Json;
using netDxf.Entities;
using netDxf.Tables;
using MathNet.Numerics.Interpolation;

namespace Talrodex.Models
{
    /// <summary>
    /// 轨道三维几何要素生成
    /// </summary>
    public class Track
    {
        /// <summary>
        /// 批量导出轨道坐标
        /// </summary>
        /// <param name="projectDirectory">工程目录</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="pos">姿态文件</param>
        /// <param name="initialTransform">外业坐标转化关系</param>
        /// <param name="leftTrackPoint2D">左轨待配准点</param>
        /// <param name="rightTrackPoint2D">右轨待配准点</param>
        /// <param name="startDateTime">起始时间</param>
        /// <param name="endDateTime">结束时间</param>
        /// <param name="lineInterval">间隔行数</param>
        /// <param name="leftHandSystem">扫描仪左/右手系</param>
        public static void BatchExportTrackCoordinate
            (ProjectDirectory projectDirectory,
            ScannerWorkStatus scannerWorkStatus,
            Pos pos,
            CoordTransform initialTransform,
            Point2D leftTrackPoint2D,
            Point2D rightTrackPoint2D,
            DateTime startDateTime,
            DateTime endDateTime,
            int lineInterval,
            bool leftHandSystem
            )
        {
            // Out-parameter targets for the transform calls; for the left and right rail calls
            // their values are overwritten and never read, and only the centre-point call's
            // outputs feed the labels and the table.
            double dis = 0;
            double h = 0, v = 0;
            // Control points are loaded once and passed to every transform call below as well as
            // drawn on their own layer.
            List<ControlPoint> ctrlPts = ControlPoint.LoadControlPointFile(projectDirectory.ScanDirectory);
            var dxfDirPath = Path.Combine(projectDirectory.TrackDirectory.FullName, $"轨道坐标展点图.dxf");
            // Every entity of this export goes into one AutoCAD 2010 document that is saved only
            // after the slice loop finishes, so an exception inside the loop leaves no DXF on
            // disk.
            var dxf = new DxfDocument(DxfVersion.AutoCad2010);
            // Six layers separate left rail, right rail, centre line, slope labels, elevation
            // labels and control points; entities below take both layer and colour from these.
            Layer leftLayer = new Layer("左轨");
            leftLayer.Color = AciColor.Cyan;
            dxf.Layers.Add(leftLayer);
            Layer rightLayer = new Layer("右轨");
            rightLayer.Color = AciColor.Blue;
            dxf.Layers.Add(rightLayer);
            Layer centerLayer = new Layer("线路中心");
            centerLayer.Color = AciColor.Red;
            dxf.Layers.Add(centerLayer);
            Layer dimLayer = new Layer("纵横坡标注");
            dimLayer.Color = AciColor.Magenta;
            dxf.Layers.Add(dimLayer);
            Layer heightLayer = new Layer("高程注记");
            heightLayer.Color = AciColor.DarkGray;
            dxf.Layers.Add(heightLayer);
            Layer ctrlLayer = new Layer("控制点");
            ctrlLayer.Color = AciColor.Green;
            dxf.Layers.Add(ctrlLayer);

            // When ctrlPts is null, ctrlPts?.Count - 1 is null and the comparison is false, so the
            // loop draws nothing instead of throwing.
            for (int i = 0; i <= ctrlPts?.Count - 1; i++)
            {
                ControlPoint ctrlPt = ctrlPts[i];
                netDxf.Entities.Point point = new netDxf.Entities.Point(ctrlPt.Coord3DX, ctrlPt.Coord3DY, ctrlPt.Coord3DZ) { Layer = ctrlLayer, Color = ctrlLayer.Color };
                dxf.AddEntity(point);
                // Label text lists the point name and X, Y, Z to four decimals, one value per
                // line.
                string mTextValue = $"控制点 {ctrlPt.PointName}," + $"\nX = {ctrlPt.Coord3DX.ToString("0.0000")}," + $"\nY = {ctrlPt.Coord3DY.ToString("0.0000")}," + $"\nZ = {ctrlPt.Coord3DZ.ToString("0.0000")}";
                // The label is anchored at the control point's plan position with a 6-unit wrap
                // width; the height of 0.1 passed to the constructor is replaced by the Height of
                // 0.2 set in the initializer.
                MText text = new MText(new Vector2(ctrlPt.Coord3DX, ctrlPt.Coord3DY), 0.1) { RectangleWidth = 6, Height = 0.2 };
                MTextParagraphOptions paragraphOptions = new MTextParagraphOptions() { Alignment = MTextParagraphAlignment.Center };
                MTextFormattingOptions formattingOptions = new MTextFormattingOptions() { FontName = "宋体" };
                text.StartParagraph(paragraphOptions);
                text.Write(mTextValue, formattingOptions);
                text.EndParagraph();
                text.Layer = ctrlLayer;
                dxf.AddEntity(text);
            }

            var xlsDirPath = Path.Combine(projectDirectory.TrackDirectory.FullName, "轨道三维坐标.xls");
            // Legacy .xls workbook (HSSF): row 0 holds a title merged across columns 0–12, rows
            // 1–2 form a two-level header, and data rows start at row 3.
            var wk = new NPOI.HSSF.UserModel.HSSFWorkbook();
            var sheet = wk.CreateSheet("轨道三维坐标");
            sheet.DefaultColumnWidth = 18;
            var rowt = sheet.CreateRow(0);
            // NPOI row heights are in twentieths of a point, so 800 is 40 pt and the 400 used
            // below is 20 pt.
            rowt.Height = 800;
            var cs = wk.CreateCellStyle();
            cs.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            cs.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
            var font = wk.CreateFont();
            font.IsBold = true;
            font.FontHeightInPoints = 20;
            font.FontName = "宋体";
            cs.SetFont(font);
            var cell = rowt.CreateCell(0);
            cell.CellStyle = cs;
            cell.SetCellValue("轨道三维坐标");
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 0, 0, 12));
            //分割线
            cs = wk.CreateCellStyle();
            // This second centred 12 pt style is shared by every header cell and every data cell
            // written later.
            cs.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            cs.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
            font = wk.CreateFont();
            font.FontHeightInPoints = 12;
            font.FontName = "宋体";
            cs.SetFont(font);

            var row1 = sheet.CreateRow(1);
            row1.Height = 400;
            // The sequence-number header spans rows 1 and 2 because it has no sub-columns; each
            // coordinate group title spans the three N/E/H columns labelled in row 2.
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 2, 0, 0));
            var cellRow1 = row1.CreateCell(0);
            cellRow1.CellStyle = cs;
            cellRow1.SetCellValue("序号");
            var cellRow2 = row1.CreateCell(1);
            cellRow2.CellStyle = cs;
            cellRow2.SetCellValue("左轨坐标");
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 1, 3));
            var cellRow3 = row1.CreateCell(4);
            cellRow3.CellStyle = cs;
            cellRow3.SetCellValue("中线坐标");
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 4, 6));
            var cellRow4 = row1.CreateCell(7);
            cellRow4.CellStyle = cs;
            cellRow4.SetCellValue("右轨坐标");
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 7, 9));
            var cellRow5 = row1.CreateCell(10);
            cellRow5.CellStyle = cs;
            cellRow5.SetCellValue("坡度");
            // The slope group covers column 10 (cross slope) and column 11 (longitudinal slope);
            // the remark header is merged over columns 12–13.
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 10, 11));
            var cellRow6 = row1.CreateCell(12);
            cellRow6.CellStyle = cs;
            cellRow6.SetCellValue("备注");
            sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 12, 13));

            var row2 = sheet.CreateRow(2);
            row2.Height = 400;
            var cell2_1 = row2.CreateCell(1);
            cell2_1.CellStyle = cs;
            cell2_1.SetCellValue("纵坐标(N)");
            var cell2_2 = row2.CreateCell(2);
            cell2_2.CellStyle = cs;
            cell2_2.SetCellValue("横坐标(E)");
            var cell2_3 = row2.CreateCell(3);
            cell2_3.CellStyle = cs;
            cell2_3.SetCellValue("高程(H)");
            var cell2_4 = row2.CreateCell(4);
            cell2_4.CellStyle = cs;
            cell2_4.SetCellValue("纵坐标(N)");
            var cell2_5 = row2.CreateCell(5);
            cell2_5.CellStyle = cs;
            cell2_5.SetCellValue("横坐标(E)");
            var cell2_6 = row2.CreateCell(6);
            cell2_6.CellStyle = cs;
            cell2_6.SetCellValue("高程(H)");
            var cell2_7 = row2.CreateCell(7);
            cell2_7.CellStyle = cs;
            cell2_7.SetCellValue("纵坐标(N)");
            var cell2_8 = row2.CreateCell(8);
            cell2_8.CellStyle = cs;
            cell2_8.SetCellValue("横坐标(E)");
            var cell2_9 = row2.CreateCell(9);
            cell2_9.CellStyle = cs;
            cell2_9.SetCellValue("高程(H)");
            var cell2_10 = row2.CreateCell(10);
            cell2_10.CellStyle = cs;
            cell2_10.SetCellValue("横坡(‰)");
            var cell2_11 = row2.CreateCell(11);
            cell2_11.CellStyle = cs;
            cell2_11.SetCellValue("纵坡(‰)");
            // The style keeps a reference to this font, so shrinking it to 10 pt here also applies
            // to the header cells already styled with cs.
            font.FontHeightInPoints = 10;

            try
            {
                // Sync must succeed before any slice is requested; on failure the track folder is
                // opened for the user and the method returns before anything is saved.
                var scannerReader = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, 0);
                bool syncFlag = ScannerReaderFactory.CurrentScannerReader.Sync();
                //轨道几何要素生成只支持Z+F扫描仪
                var order = scannerWorkStatus.MileageOrder;
                if (!syncFlag)
                {
                    YMessageBox.ShowWindow("同步出错,当前仅支持Z+F扫描仪导出轨道三维坐标!", "导出轨道坐标", true);
                    System.Diagnostics.Process.Start(projectDirectory.TrackDirectory.FullName);
                    return;
                }


                double azimuth = 0, longitudinalSlope = 0, crossSlope = 0;
                // rowindex starts under the three title and header rows; the sequence number
                // written is rowindex - 2, so the first data row is numbered 1.
                int rowindex = 3;
                //依据GPS时间判断
                int syncIndex = 0;
                while (true)
                {
                    // A null slice ends the scan; the false and leftHandSystem flags pass through
                    // to the reader.
                    Slice slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(syncIndex, pos, initialTransform, order, false, leftHandSystem);
                    if (slice == null)
                        break;
                    // Slices earlier than startDateTime are stepped over without output, and the
                    // first slice later than endDateTime stops the loop, so both window ends are
                    // inclusive.
                    if (slice.GPSTime < startDateTime)
                    {
                        syncIndex += lineInterval;
                        continue;
                    }
                    if (slice.GPSTime > endDateTime)
                        break;

                    // The left rail point is transformed into the target frame and drawn as a 3D
                    // point.
                    var lxyz = slice.ApplyTargetCoordTransform(initialTransform, pos, leftTrackPoint2D, ctrlPts, out dis, out h, out v);
                    netDxf.Entities.Point leftRailpoint = new netDxf.Entities.Point(lxyz.X, lxyz.Y, lxyz.Z);
                    leftRailpoint.Layer = leftLayer;
                    leftRailpoint.Color = leftLayer.Color;
                    dxf.AddEntity(leftRailpoint);

                    var rxyz = slice.ApplyTargetCoordTransform(initialTransform, pos, rightTrackPoint2D, ctrlPts, out v, out h, out dis);
                    netDxf.Entities.Point rightRailpoint = new netDxf.Entities.Point(rxyz.X, rxyz.Y, rxyz.Z);
                    rightRailpoint.Layer = rightLayer;
                    rightRailpoint.Color = rightLayer.Color;
                    dxf.AddEntity(rightRailpoint);

                    // Centre point is the midpoint of the two rail points in the slice plane, e.g.
                    // left (-0.7, 0.1) and right (0.7, 0.1) give (0, 0.1).
                    Point2D centerTrackPoint2D = new Point2D((leftTrackPoint2D.X + rightTrackPoint2D.X) * 0.5, (leftTrackPoint2D.Y + rightTrackPoint2D.Y) * 0.5);
                    // Only this call's azimuth and slope outputs are used for the slope labels and
                    // the table.
                    var mxyz = slice.ApplyTargetCoordTransform(initialTransform, pos, centerTrackPoint2D, ctrlPts, out azimuth, out longitudinalSlope, out crossSlope);
                    netDxf.Entities.Point centerPoint = new netDxf.Entities.Point(mxyz.X, mxyz.Y, mxyz.Z);
                    centerPoint.Layer = centerLayer;
                    centerPoint.Color = centerLayer.Color;
                    dxf.AddEntity(centerPoint);

                    // Slopes come back in degrees and are shown as per mille of rise: a cross
                    // slope of 0.5° gives sin(0.00873)·1000 ≈ 8.7‰, and 0.1° longitudinally gives
                    // 1.7‰.
                    double centerH = Math.Round(Math.Sin(crossSlope / 180 * Math.PI) * 1000, 1);
                    double centerV = Math.Round(Math.Sin(longitudinalSlope / 180 * Math.PI) * 1000, 1);
                    string tempH = "H = " + centerH.ToString("0.0") + "‰";
                    string tempV = "V = " + centerV.ToString("0.0") + "‰";
                    MText mTextH = new MText(tempH + "," + tempV);
                    mTextH.Layer = dimLayer;
                    mTextH.Height = 0.025;
                    // Label rotation is |270 − azimuth| in degrees, e.g. azimuth 30 gives 240 and
                    // azimuth 300 gives 30.
                    mTextH.Rotation = Math.Abs(270 - azimuth);
                    // Labels are placed at z = 0 at the centre point's plan position, while the
                    // points themselves keep their elevation.
                    mTextH.Position = new netDxf.Vector3(mxyz.X, mxyz.Y, 0);
                    dxf.AddEntity(mTextH);

                    // Elevation label with four decimals and a literal "m" suffix, drawn at the
                    // same spot as the slope label.
                    MText mTextD = new MText(mxyz.Z.ToString("0.0000m"));
                    mTextD.Layer = heightLayer;
                    mTextD.Height = 0.025;
                    mTextD.Position = new netDxf.Vector3(mxyz.X, mxyz.Y, 0);
                    dxf.AddEntity(mTextD);

                    // One table row per exported slice, in column order left N/E/H, centre N/E/H,
                    // right N/E/H, cross slope, longitudinal slope, remark.
                    rowt = sheet.CreateRow(rowindex);
                    rowt.Height = 400;
                    var cellrowt1 = rowt.CreateCell(0);
                    cellrowt1.CellStyle = cs;
                    cellrowt1.SetCellValue(rowindex - 2);
                    var cellrowt2 = rowt.CreateCell(1);
                    cellrowt2.CellStyle = cs;
                    cellrowt2.SetCellValue(lxyz.X);
                    var cellrowt3 = rowt.CreateCell(2);
                    cellrowt3.CellStyle = cs;
                    cellrowt3.SetCellValue(lxyz.Y);
                    var cellrowt4 = rowt.CreateCell(3);
                    cellrowt4.CellStyle = cs;
                    cellrowt4.SetCellValue(lxyz.Z);
                    var cellrowt5 = rowt.CreateCell(4);
                    cellrowt5.CellStyle = cs;
                    cellrowt5.SetCellValue(mxyz.X);
                    var cellrowt6 = rowt.CreateCell(5);
                    cellrowt6.CellStyle = cs;
                    cellrowt6.SetCellValue(mxyz.Y);
                    var cellrowt7 = rowt.CreateCell(6);
                    cellrowt7.CellStyle = cs;
                    cellrowt7.SetCellValue(mxyz.Z);
                    var cellrowt8 = rowt.CreateCell(7);
                    cellrowt8.CellStyle = cs;
                    cellrowt8.SetCellValue(rxyz.X);
                    var cellrowt9 = rowt.CreateCell(8);
                    cellrowt9.CellStyle = cs;
                    cellrowt9.SetCellValue(rxyz.Y);
                    var cellrowt10 = rowt.CreateCell(9);
                    cellrowt10.CellStyle = cs;
                    cellrowt10.SetCellValue(rxyz.Z);
                    var cellrowt11 = rowt.CreateCell(10);
                    cellrowt11.CellStyle = cs;
                    cellrowt11.SetCellValue(centerH);
                    var cellrowt12 = rowt.CreateCell(11);
                    cellrowt12.CellStyle = cs;
                    cellrowt12.SetCellValue(centerV);
                    var cellrowt13 = rowt.CreateCell(12);
                    cellrowt13.CellStyle = cs;
                    // The remark cell is written empty so the styled column exists for manual
                    // notes.
                    cellrowt13.SetCellValue("");
                    rowindex++;
                    syncIndex += lineInterval;
                }

                // Both files are written only after the loop, so the DXF and the table always hold
                // the same set of slices.
                dxf.Save(dxfDirPath, true);
                // File.Create overwrites any existing table of the same name.
                using (FileStream fs = File.Create(xlsDirPath))
                {
                    wk.Write(fs);//向打开的这个xls文件中写入数据 
                }

                YMessageBox.ShowWindow("生成轨道坐标文件成功！", true);
                return;
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is shown; the method returns
                // without writing files.
                YMessageBox.ShowWindow("生成轨道三维坐标出错：\n" + ex.ToString(), "导出点云", true);
                return;
            }
        }

        /// <summary>
        /// 实现里程反查
        /// </summary>
        /// <param name="pilePolyline3D">桩位折线,z为里程</param>
        /// <param name="point2D">二维平面坐标点</param>
        /// <returns>坐标点所对应的里程信息</returns>
        public static double InverseMileage(PolyLine3D pilePolyline3D,Point2D point2D)
        {
            // A null polyline or a query point equal to the default Point2D (the origin) yields
            // NaN without any interpolation.
            if ((object)pilePolyline3D == default(PolyLine3D) || point2D.Equals(new Point2D()))
                return double.NaN;

            // Plan geometry and mileage are split: X/Y form the 2D polyline and each vertex's Z
            // becomes the mileage value paired with it by index.
            PolyLine2D pilePolyline2D = new PolyLine2D(pilePolyline3D.Vertices.Select(pile => new Point2D(pile.X, pile.Y)));
            var inverseMileages = new List<double>(pilePolyline3D.Vertices.Select(pile => pile.Z));

            // parameter[k] is the plan length from vertex 0 to vertex k, measured on each growing
            // prefix polyline; for vertices (0,0), (3,4), (3,10) it is 0, 5, 11, one entry per
            // vertex to match inverseMileages.
            var vertices = pilePolyline2D.Vertices.ToList();
            var parameter = new List<double>();
            parameter.Add(0);
            for (int i = 2; i <= vertices.Count; i++)
            {
                double pkLength = new PolyLine2D(vertices.Take(i)).Length;
                parameter.Add(pkLength);
            }
            // Akima spline from plan arc length to mileage, so mileage can vary unevenly between
            // piles instead of following a straight line.
            var interpolation = CubicSpline.InterpolateAkima(parameter, inverseMileages);

            // The query point is projected onto the polyline, then the vertex nearest that
            // projection becomes the pivot p1.
            Point2D closestPoint2D = pilePolyline2D.ClosestPointTo(point2D);
            Point2D closestPkpoint2D = vertices.OrderBy(v => v.DistanceTo(closestPoint2D)).FirstOrDefault();

            // Neighbours are clamped at the ends, so at the first vertex p0 equals p1 and at the
            // last vertex p2 equals p1.
            int idx = vertices.IndexOf(closestPkpoint2D);
            Point2D p0 = vertices.ElementAt(Math.Max(0, idx - 1));
            Point2D p1 = closestPkpoint2D;
            Point2D p2 = vertices.ElementAt(Math.Min(vertices.Count - 1, idx + 1));
            Point2D p = closestPoint2D;

            // Length from vertex 0 up to p0 (vertices 0…idx-1); with fewer than two such vertices
            // it stays 0, which covers idx 0 and 1.
            List<Point2D> precedingVertices = vertices.Take(idx).ToList();             //桩顶点到起算点的子线画
            double precedingLength = 0;
            if (precedingVertices.Count >= 2)
            {
                precedingLength = new PolyLine2D(precedingVertices).Length;
            }

            // The distances test which of the two segments p0–p1 or p1–p2 contains the projected
            // point: a point lies on a segment when the two partial distances add up to the
            // segment length.
            double p0p = p0.DistanceTo(p);
            double p0p1 = p0.DistanceTo(p1);
            double ppp1 = p.DistanceTo(p1);
            double p1p = p1.DistanceTo(p);
            double p1p2 = p1.DistanceTo(p2);
            double pp2 = p.DistanceTo(p2);

            // Tests run in order and each later match overwrites the earlier value, so when
            // several hold the last one decides; a projection within 1e-5 of p2 always ends as
            // NaN.
            double inverseMileage = 0d;
            if(p0p<1e-5)
                inverseMileage = double.NaN;
            // On p0–p1 the arc length is the length up to p0 plus the distance from p0, within a
            // 1e-3 tolerance.
            if (Math.Abs(p0p + ppp1 - p0p1) < 1e-3)
                inverseMileage = interpolation.Interpolate(precedingLength + p0p);
            // Example: vertices (0,0), (10,0), (20,0), (30,0) and query (14,3) project to (14,0)
            // with pivot (10,0); p0p is 14 and ppp1 is 4, which don't add up to 10, but 4 + 6
            // equals 10, so the arc length is 0 + 10 + 4 = 14.
            if (Math.Abs(p1p + pp2 - p1p2) < 1e-3)
                inverseMileage = interpolation.Interpolate(precedingLength + p0p1 + p1p);
            if (pp2 < 1e-5)
                inverseMileage = double.NaN;
            return inverseMileage;
        }

        /// <summary>
        /// 初始转化坐标
        /// </summary>
        /// <param name="projectDirectory">工程目录</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="pos">姿态数据</param>
        /// <param name="initialTransform">初始转换矩阵</param>
        /// <returns></returns>
        public static PolyLine3D InitialPileTag(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, Pos pos, CoordTransform initialTransform)
        {
            // Proceeds only for the ZFImager5016 scanner with a scan mode other than GNSS_IMU; any
            // other setup shows a message and returns null.
            if (scannerWorkStatus.ScannerType != Scanner.ZFImager5016 || scannerWorkStatus.ScanMode == ScanMode.GNSS_IMU)
            {
                YMessageBox.ShowWindow("仅支持Z+F扫描仪，GNSS+IMU同步观测模式！", true);
                return null;
            }

            // Tags are loaded in scan order, and that order becomes the vertex order of the
            // returned polyline.
            List<Tag> tags = Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder);
            List<ControlPoint> ctrlPts = ControlPoint.LoadControlPointFile(projectDirectory.ScanDirectory);

            // The reader must be synchronized before GetSyncSlice is used; on failure the scan
            // folder is opened and null is returned.
            var scannerReader = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, 0);
            bool syncFlag = ScannerReaderFactory.CurrentScannerReader.Sync();
            var order = scannerWorkStatus.MileageOrder;

            //轨道几何要素生成只支持Z+F扫描仪
            if (!syncFlag)
            {
                YMessageBox.ShowWindow("同步出错,当前仅支持Z+F扫描仪!", "3D桩位", true);
                System.Diagnostics.Process.Start(projectDirectory.ScanDirectory.FullName);
                return null;
            }

            List<Point3D> pilePoint = new List<Point3D>();
            // A null tag list makes tags?.Count null, the comparison false, and the result an
            // empty polyline.
            for (int i = 0; i < tags?.Count; i++)
            {
                var tag = tags[i];
                int minColIndex, maxColIndex;
                // Only the lower column index of the tag's range is used to pick the slice.
                Tag.CalculateUniformColIndex(scannerWorkStatus.MileageOrder, tag, tag, out minColIndex, out maxColIndex);
                // Right-handed system is fixed here (last argument true), unlike the exporters
                // that take it as a parameter.
                Slice slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(minColIndex, pos, initialTransform, order, false, true);
                // The median of the first five slice points' X and Y gives one representative 2D
                // point that a single stray point can't move.
                double mx = Statistics.Median(slice.CoordX.Take(5)), my = Statistics.Median(slice.CoordY.Take(5));

                double azimuth = 0, longitudinalSlope = 0, crossSlope = 0;
                var xyz = slice.ApplyTargetCoordTransform(initialTransform, pos, new Point2D(mx, my), ctrlPts, out azimuth, out longitudinalSlope, out crossSlope);

                // Transformed X and Y are swapped before snapping to the route polyline and
                // swapped back when stored, so the result keeps the transform's axis order.
                Point2D p1 = new Point2D(xyz.Y, xyz.X);
                Point2D pilePt = pos.RoutePolyline2D.ClosestPointTo(p1);
                // Each pile vertex is the closest route point to the tag, with the tag's mileage
                // as Z.
                pilePoint.Add(new Point3D(pilePt.Y, pilePt.X, tag.Mileage));
            }

            return new PolyLine3D(pilePoint);
        }

        /// <summary>
        /// 批量生成轨道要素
        /// </summary>
        /// <param name="projectDirectory">工程目录</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="pos">姿态文件</param>
        /// <param name="initialTransform">外业坐标转化关系</param>
        /// <param name="lineUpDown">行走方向：大里程在上标注为0；小里程在上为1</param>
        public static void BatchCreateRoute(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, Pos pos, CoordTransform initialTransform, int lineUpDown)
        {     
            // Output goes to a fixed file name in the track directory and is overwritten on each
            // run.
            var dxfDirPath = Path.Combine(projectDirectory.TrackDirectory.FullName, $"轨迹+桩号展点图.dxf");
            var dxf = new DxfDocument(DxfVersion.AutoCad2010);
            Layer routeLayer = new Layer("轨迹");
            routeLayer.Color = AciColor.Default;
            Layer tagsLayer = new Layer("桩间距标注");
            tagsLayer.Color = AciColor.LightGray;
            // The pile-spacing layer starts hidden; the aligned dimensions below are put on it.
            tagsLayer.IsVisible = false;
            dxf.Layers.Add(routeLayer);
            Layer pkLayer = new Layer("桩号");
            pkLayer.Color = AciColor.Green;
            dxf.Layers.Add(pkLayer);

            // Every route vertex is drawn as a point at z = 0 on the route layer.
            foreach (var pt in pos.RoutePolyline2D.Vertices)
            {
                netDxf.Entities.Point point = new netDxf.Entities.Point(pt.X, pt.Y, 0);
                point.Layer = routeLayer;
                dxf.AddEntity(point);
            }

            // When InitialPileTag rejects the setup or sync fails it has already shown its message
            // and returned null, so this method stops without saving the drawing.
            var pilePolyline3D = InitialPileTag(projectDirectory, scannerWorkStatus,pos, initialTransform);
            if ((object)pilePolyline3D == null)
                return;
            // Consecutive pile pairs drive the labels; the last pile gets neither point nor label
            // because it has no successor.
            for (int i = 0; i < pilePolyline3D.VertexCount - 1; i++)
            {
                var p0 = pilePolyline3D.Vertices.ElementAt(i);
                // X and Y are swapped back so piles land in the same axis order as the route
                // points drawn above.
                p0 = new Point3D(p0.Y, p0.X, p0.Z);
                var p1 = pilePolyline3D.Vertices.ElementAt(i + 1);
                p1 = new Point3D(p1.Y, p1.X, p1.Z);
                double mileage = p0.Z;

                // Label rotation is 270° plus the signed angle from the segment to the +X axis; a
                // segment pointing along +X gives 0°, hence 270°.
                double azimuthAngle = 270 + new Vector2D(p1.X - p0.X, p1.Y - p0.Y).SignedAngleTo(new Vector2D(1, 0), true, true).Degrees;
                netDxf.Entities.Point pk0 = new netDxf.Entities.Point(p0.X, p0.Y, 0) { Layer = pkLayer };
                dxf.AddEntity(pk0);
                // Mileage text is formatted by Tag.ConvertFormatMileageString, using lineUpDown to
                // pick the direction convention, at text height 12.
                MText text = new MText { Position = new netDxf.Vector3(p0.X, p0.Y, 0), Rotation = azimuthAngle, Value = Tag.ConvertFormatMileageString(mileage, lineUpDown, 0), Height = 12 ,Layer = pkLayer };
                dxf.AddEntity(text);
                // Each pile-to-next-pile segment gets an aligned dimension offset 20 units to show
                // its spacing.
                var dimPk = new AlignedDimension(new netDxf.Entities.Line(new netDxf.Vector2(p0.X, p0.Y),new netDxf.Vector2(p1.X,p1.Y)), 20, DimensionStyle.Default);
                dimPk.Layer = tagsLayer;
                dxf.AddEntity(dimPk);
            }

            dxf.Save(dxfDirPath, true);
        }

        /// <summary>
        /// 批量导出轨道几何要素
        /// </summary>
        /// <param name="projectDirectory">工程目录</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="pos">姿态</param>
        /// <param name="initialTransform">初始转换矩阵</param>
        /// <param name="leftTrackPoint2D">左轨点</param>
        /// <param name="rightTrackPoint2D">右轨点</param>
        /// <param name="leftHandSystem">扫描仪左/右手系</param>
        public static void BatchCreateTrackFromPos(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, Pos pos, CoordTransform initialTransform, Point2D leftTrackPoint2D, Point2D rightTrackPoint2D, bool leftHandSystem)
        {
            // Same scanner and mode check as InitialPileTag; rejection returns before any file is
            // touched.
            if (scannerWorkStatus.ScannerType != Scanner.ZFImager5016 || scannerWorkStatus.ScanMode == ScanMode.GNSS_IMU)
            {
                YMessageBox.ShowWindow("仅支持Z+F扫描仪，GNSS+IMU同步观测模式！", true);
                return;
            }

            try
            {
                // Tags, control points and sync run inside the try, so load or sync exceptions
                // reach the catch message rather than escaping.
                List<Tag> tags = Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder);
                List<ControlPoint> ctrlPts = ControlPoint.LoadControlPointFile(projectDirectory.ScanDirectory);

                var scannerReader = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, 0);
                bool syncFlag = ScannerReaderFactory.CurrentScannerReader.Sync();
                var order = scannerWorkStatus.MileageOrder;

                //轨道几何要素生成只支持Z+F扫描仪
                if (!syncFlag)
                {
                    YMessageBox.ShowWindow("同步出错,当前仅支持Z+F扫描仪导出3D点云!", "导出点云", true);
                    System.Diagnostics.Process.Start(projectDirectory.ScanDirectory.FullName);
                    return;
                }

                //3D坐标展点图
                var dxfDirPath = Path.Combine(projectDirectory.TrackDirectory.FullName, $"标记点轨道中线坐标展点图.dxf");
                // Left, right and centre points for each tag go into this drawing, which is saved
                // once after all tags are processed.
                var dxf = new DxfDocument(DxfVersion.AutoCad2010);
                Layer leftLayer = new Layer("左轨");
                leftLayer.Color = AciColor.Cyan;
                dxf.Layers.Add(leftLayer);
                Layer rightLayer = new Layer("右轨");
                rightLayer.Color = AciColor.Blue;
                dxf.Layers.Add(rightLayer);
                Layer centerLayer = new Layer("线路中心");
                centerLayer.Color = AciColor.Red;
                dxf.Layers.Add(centerLayer);

                // Centre points paired with their tag mileage, collected for the
                // mileage-to-coordinate file.
                List<TrackCenterPoint> trackCenterPointsOfMileage = new List<TrackCenterPoint>();
                for (int i = 0; i <= tags?.Count - 1; i++)
                {
                    Tag tag = tags[i];
                    int minColIndex, maxColIndex;
                    Tag.CalculateUniformColIndex(scannerWorkStatus.MileageOrder, tag, tag, out minColIndex, out maxColIndex);
                    // One slice per tag, picked by the lower column index of the tag's range.
                    Slice slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(minColIndex, pos, initialTransform, order, false, leftHandSystem);

                    double azimuth = 0, longitudinalSlope = 0, crossSlope = 0;
                    // The left and right rail calls share the out variables with the centre call,
                    // and the centre call after them overwrites all three.
                    var pl = slice.ApplyTargetCoordTransform(initialTransform, pos, leftTrackPoint2D, ctrlPts, out azimuth, out longitudinalSlope, out crossSlope);
                    netDxf.Entities.Point leftRailpoint = new netDxf.Entities.Point(pl.X, pl.Y, pl.Z);
                    leftRailpoint.Layer = leftLayer;
                    leftRailpoint.Color = leftLayer.Color;
                    dxf.AddEntity(leftRailpoint);

                    var pr = slice.ApplyTargetCoordTransform(initialTransform, pos, rightTrackPoint2D, ctrlPts, out crossSlope, out longitudinalSlope, out azimuth);
                    netDxf.Entities.Point rightRailpoint = new netDxf.Entities.Point(pr.X, pr.Y, pr.Z);
                    rightRailpoint.Layer = rightLayer;
                    rightRailpoint.Color = rightLayer.Color;
                    dxf.AddEntity(rightRailpoint);

                    Point2D centerTrackPoint2D = new Point2D((leftTrackPoint2D.X + rightTrackPoint2D.X) * 0.5, (leftTrackPoint2D.Y + rightTrackPoint2D.Y) * 0.5);
                    // The centre uses the midpoint of the two rail points in the slice plane.
                    var pm = slice.ApplyTargetCoordTransform(initialTransform, pos, centerTrackPoint2D, ctrlPts, out azimuth, out longitudinalSlope, out crossSlope);
                    netDxf.Entities.Point centerPoint = new netDxf.Entities.Point(pm.X, pm.Y, pm.Z);
                    centerPoint.Layer = centerLayer;
                    centerPoint.Color = centerLayer.Color;
                    dxf.AddEntity(centerPoint);

                    TrackCenterPoint trackCenterPointOfMileage = new TrackCenterPoint() { Mileage = tag.Mileage, Point = pm };
                    trackCenterPointsOfMileage.Add(trackCenterPointOfMileage);
                }
                // The DXF is saved before the text file, so a failure while writing the text file
                // still leaves the drawing.
                dxf.Save(dxfDirPath, true);

                //里程-坐标对应关系
                var sortedTrackCenterPointsOfMileage = trackCenterPointsOfMileage.OrderBy(pt => pt.Mileage).ToList();
                // Rows are sorted by mileage whatever the scan order, one line per tag formatted
                // as "mileage,X,Y,Z" with three decimals, e.g. "12.346,1.500,2.250,3.000".
                var sortedTrackCenterPointStrOfMileage = "";
                for (int i = 0; i < sortedTrackCenterPointsOfMileage.Count; i++)
                {
                    var p = sortedTrackCenterPointsOfMileage[i];
                    sortedTrackCenterPointStrOfMileage += $"{p.Mileage:F3},{p.Point.X:F3},{p.Point.Y:F3},{p.Point.Z:F3}\n";
                }

                // Written with StreamWriter's default encoding and overwriting any existing file;
                // lines end with "\n".
                using (var sw = new StreamWriter(Path.Combine(projectDirectory.TrackDirectory.FullName, @"标记点中心里程坐标.trk")))
                    sw.Write(sortedTrackCenterPointStrOfMileage);
                YMessageBox.ShowWindow("生成标记点中线坐标文件成功！", true);
                return;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown here, without the stack trace.
                YMessageBox.ShowWindow("生成轨迹文件失败！\n" + ex.Message, true);
                return;
            }
        }

        /// <summary>
        /// 批量轨道（Shp格式）
        /// </summary>
        /// <param name="projectDirectory">工程目录</param>
        /// <param name="scannerWorkStatus">扫描状态</param>
        /// <param name="pos">姿态文件</param>
        /// <param name="initialTransform">外业坐标转化关系</param>
        /// <param name="startMileage">测量的起始里程</param>
        /// <param name="endMileage">测量的截止里程</param>
        /// <param name="intervalOfMileage">里程间隔</param>
        /// <param name="leftTrackPoint2D">左轨</param>
        /// <param name="rightTrackPoint2D">右轨</param>
        public static void BatchExtrackTrackShp(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, Pos pos, CoordTransform initialTransform,
            double startMileage, double endMileage, double intervalOfMileage, Point2D leftTrackPoint2D, Point2D rightTrackPoint2D)
        {
            // Tags are resampled between startMileage and endMileage at intervalOfMileage; an
            // existing but empty list returns at once, while a null list continues and the loop
            // below then runs zero times.
            var tags = Tag.InterpolateTagByMileage(Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder), scannerWorkStatus.MileageOrder,
                startMileage, endMileage, intervalOfMileage);
            if (tags is not null && !tags.Any())
                return;

            // Centre point is the plan midpoint of the two rail points in the slice plane.
            Point2D centerTrackPoint2D = new Point2D((leftTrackPoint2D.X + rightTrackPoint2D.X) * 0.5, (leftTrackPoint2D.Y + rightTrackPoint2D.Y) * 0.5);      //拟合左右轨道的中心里程坐标

            // Shapefiles go into a "shp" folder under the Potree file location, created if
            // missing.
            var shpPath = Path.Combine(projectDirectory.PotreeFile.FullName, "shp");        //桩记号标注导出路径
            if (!Directory.Exists(shpPath)) Directory.CreateDirectory(shpPath);
            var shpFilePath = Path.Combine(shpPath, $"track.shp");
            // The ShapefileWriter needs a path but only the data writer's output is kept; the .shp
            // and .shx files it makes at this temp path are deleted after writing.
            var path = Path.GetTempFileName();
            // SRID stamped on every geometry the factory creates.
            var srid = 1393;

            //声明一个PrecisionModel和SRID, 为了后面创建factory用
            CoordinateSequenceFactory csFactory = new DotSpatialAffineCoordinateSequenceFactory(Ordinates.XYZ);
            // Floating precision keeps coordinates unrounded, and the XYZ sequence factory keeps
            // the Z ordinate.
            GeometryFactory factory = new GeometryFactory(new PrecisionModel(PrecisionModels.Floating),
                srid, csFactory);
            // PointZ writer whose factory also builds the geometries put into features.
            ShapefileWriter shpWriter = new ShapefileWriter(factory, path, ShapeGeometryType.PointZ);
            ShapefileDataWriter dtWriter = new ShapefileDataWriter(shpFilePath, factory);

            //指定数据的字段
            DbaseFileHeader dbaseFileHeader = new DbaseFileHeader();
            // Three character attribute columns, each 10 wide, for mileage, side and colour.
            dbaseFileHeader.AddColumn("mileage", 'c', 10, 0);
            dbaseFileHeader.AddColumn("side", 'c', 10, 0);
            dbaseFileHeader.AddColumn("color", 'c', 10, 0);

            //用来存储当前的图形实例和属性值
            List<Feature> features = new List<Feature>();

            var attributes = new AttributesTable();

            //创建 属性与点位信息
            List<PotreeAnnotation> markDataToProject=new List<PotreeAnnotation>();
            // Each tag is paired with the next one; output is made only when both exist and are
            // valid, so the last tag never produces features.
            for (int i = 0; i < tags?.Count; i++)
            {
                Tag tag = tags.ElementAtOrDefault(i);
                Tag tag_next = tags.ElementAtOrDefault(i+1);
                if (tag is not null && tag_next is not null && tag.Valid && tag_next.Valid)
                {
                    // One Potree annotation per valid pair is collected even when the geometry
                    // step below throws.
                    PotreeAnnotation markData = new PotreeAnnotation(tag.Mileage, tag.StartMileageFormatString, leftTrackPoint2D, rightTrackPoint2D);
                    markDataToProject.Add(markData);


                    // Failures for one tag are shown in a message box and the loop moves on to the
                    // next tag.
                    try
                    {
                        //左右轨道线
                        double mileage = tag.Mileage;
                        PolyLine2D guagePolyline = projectDirectory.GuagePolyline;
                        // Without pose data the gauge polyline, when it has vertices, is written
                        // once per tag to its own LineStringZ shapefile named by the mileage with
                        // three decimals.
                        if (pos is null && guagePolyline?.VertexCount >= 1)
                        {
                            var shpGuageFilePath = Path.Combine(shpPath, $"guage{(mileage):F3}.shp");
                            var guagepath = Path.GetTempFileName();
                            var shpGuageWriter = new ShapefileWriter(factory, guagepath, ShapeGeometryType.LineStringZ);
                            var shpGuageFeatures = new List<Feature>();
                            // Gauge vertices are placed in the vertical plane at Y = mileage:
                            // polyline X stays X and polyline Y becomes Z, e.g. vertex (0.7, 0.2)
                            // at mileage 100 becomes (0.7, 100, 0.2).
                            var coordSeq = DotSpatialAffineCoordinateSequenceFactory.Instance.
                                Create(guagePolyline.VertexCount, Ordinates.XYZM);
                            var attributes2 = new AttributesTable();
                            attributes2.Add("mileage", mileage.ToString("0.000"));
                            attributes2.Add("color", "#00FF00");
                            for (int li = 0; li < guagePolyline.VertexCount; li++)
                            {
                                //坐标
                                var lp = guagePolyline.Vertices.ElementAtOrDefault(li);
                                coordSeq.SetOrdinate(li, Ordinate.X, lp.X);
                                coordSeq.SetOrdinate(li, Ordinate.Y, mileage);
                                coordSeq.SetOrdinate(li, Ordinate.Z, lp.Y);
                            }
                            LineString lineString = new GeometryFactory().CreateLineString(coordSeq);
                            var lineGeom= shpGuageWriter.Factory.CreateGeometry(lineString);
                            shpGuageFeatures.Add(new Feature(lineGeom, attributes2));

                            var dbaseFileHeader2 = new DbaseFileHeader();
                            dbaseFileHeader2.AddColumn("mileage", 'c', 10, 0);
                            dbaseFileHeader2.AddColumn("color", 'c', 10, 0);
                            var lineFeature2 =
                                new Feature(new GeometryFactory().CreateMultiLineString(new[] { lineString }), attributes2);
                            // The header record count comes from the features actually written, at
                            // least 1.
                            var dtWriter2 = new ShapefileDataWriter(shpGuageFilePath, factory)
                            {
                                Header = ShapefileDataWriter.GetHeader(dbaseFileHeader2.Fields, Math.Max(shpGuageFeatures.Count, 1)),
                            };
                            dtWriter2.Write(shpGuageFeatures);
                            shpGuageWriter.Close();
                            // Only the temp .shp and .shx from the separate writer are removed;
                            // the named gauge shapefile stays.
                            File.Delete(guagepath + ".shp");
                            File.Delete(guagepath + ".shx");
                        }

                        // Without pose data the left, right and centre points use the same layout
                        // as the gauge line: (slice X, mileage, slice Y), with a colour attribute
                        // for each side.
                        if (pos is null)
                        {
                            Coordinate tmp_coordinates;
                            NetTopologySuite.Geometries.Point tmp_pointDtm;
                            Geometry tmp_geometryDtm;
                            IAttributesTable tmp_attributesTable;

                            //添加Feature进入集合
                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "left");
                            tmp_attributesTable.Add("color", "#FF00FF");
                            tmp_coordinates = new CoordinateZ(leftTrackPoint2D.X, mileage, leftTrackPoint2D.Y);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));

                            //添加Feature进入集合
                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "right");
                            tmp_attributesTable.Add("color", "#FF8C00");
                            tmp_coordinates = new CoordinateZ(rightTrackPoint2D.X, mileage, rightTrackPoint2D.Y);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));

                            //添加Feature进入集合
                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "center");
                            tmp_attributesTable.Add("color", "#00FF00");
                            tmp_coordinates = new CoordinateZ(centerTrackPoint2D.X, mileage, centerTrackPoint2D.Y);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));
                        }


                        // With both pose and transform present, the slice-plane points are placed
                        // in real 3D by interpolating the pose at the tag mileage and applying the
                        // transform; these features carry no colour attribute.
                        if (pos is not null && initialTransform is not null)
                        {
                            // One interpolated pose serves all three points of this mileage.
                            var syncSlice = pos.InterpolateAtMileage(mileage);

                            var left = CoordTransform.Apply(leftTrackPoint2D, initialTransform, syncSlice, true);
                            Coordinate tmp_coordinates;
                            NetTopologySuite.Geometries.Point tmp_pointDtm;
                            Geometry tmp_geometryDtm;
                            IAttributesTable tmp_attributesTable;

                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "left");
                            tmp_coordinates = new CoordinateZ(left.X, left.Y, left.Z);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));

                            var right = CoordTransform.Apply(rightTrackPoint2D, initialTransform, syncSlice, true);

                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "right");
                            tmp_coordinates = new CoordinateZ(right.X, right.Y, right.Z);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));

                            var center = CoordTransform.Apply(centerTrackPoint2D, initialTransform, syncSlice, true);

                            tmp_attributesTable = new AttributesTable();
                            tmp_attributesTable.Add("mileage", mileage.ToString("0.000"));
                            tmp_attributesTable.Add("side", "center");
                            tmp_coordinates = new CoordinateZ(center.X, center.Y, center.Z);
                            tmp_pointDtm = factory.CreatePoint(tmp_coordinates);
                            tmp_geometryDtm = shpWriter.Factory.CreateGeometry(tmp_pointDtm);
                            features.Add(new Feature(tmp_geometryDtm, tmp_attributesTable));
                        }
                    }
                    catch (Exception ex)
                    {
                        YMessageBox.ShowWindow("创建轨道文件失败！\n"+ex.Message, true);
                    }
                }
            }

            // The header is rebuilt with the final feature count (at least 1) and has to be set
            // before Write, which emits every collected feature into track.shp.
            dbaseFileHeader = ShapefileDataWriter.GetHeader(dbaseFileHeader.Fields, Math.Max(features.Count, 1));
            dtWriter.Header = dbaseFileHeader;
            dtWriter.Write(features);
            shpWriter.Close();

            // Removes the temp shapefile pieces left by the PointZ writer.
            File.Delete(path + ".shp");
            File.Delete(path + ".shx");

            // Annotations are serialized as one JSON array into all.potree/annotations.json under
            // the scan directory, replacing any earlier file.
            using (var sw = new StreamWriter(Path.Combine(projectDirectory.ScanDirectory.FullName, "all.potree", "annotations.json"), false))
            {
                var annotations = markDataToProject?.ToArray();
                sw.WriteLine(JsonConvert.SerializeObject(annotations));
            }
        }
    }
}
