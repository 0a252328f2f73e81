/*
 * Turns scanned or surveyed tunnel cross-sections into track-relative measurements, and turns
 * folders of total-station section files into an Excel table and a DXF plot. The constructor takes
 * a slice and a track centre, asks TrackBalt for the catenary and vault points, and derives the
 * pull-out, vertical and vault distances from them. BatchProcessTotalStationCircleProfile sends
 * each file through LoadTotalStationCircleProfile. That method parses the points, fits a circle
 * and then an ellipse, measures the diameter and finds points that fall inside the gauge. Each
 * file gets one sheet row and one cell of a 10-wide drawing grid.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using NPOI.HPSF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Talrodex.Core;

namespace Talrodex.Models
{
    public partial class Profile
    {
        public static event Action<Progress> OnBatchProcessProfile;

        public static event Action<Progress> OnBatchProcessFeature;

#pragma warning disable CA1822 // Mark members as static
        private static DxfDocument ProfileDxfDocument { get; set; }
#pragma warning restore CA1822 // Mark members as static

        /// <summary>
        /// Static, so every constructed Profile overwrites it, and it holds the directory passed to
        /// the most recent constructor call.
        /// </summary>
        private static ProjectDirectory ProjectDirectory { get; set; }

        private static double ZoneStartMileage { get; set; }

        private static double ZoneEndMileage { get; set; }

        private static int ProfileCount { get; set; }

        private Slice ScanSlice { get; set; }

        public double Mileage { get; set; }

        public Vector<double> CoordX { get; set; }

        public Vector<double> CoordY { get; set; }

        public Vector<double> CoordZ { get; set; }

        public PolyLine2D GuagePolyline { get; set; }

        public Point2D TrackCenter { get; }

        public Point2D LeftInTrackPoint { get; set; }

        public Point2D RightInTrackPoint { get; set; }

        public Point2D CatenaryPoint { get; set; }

        /// <summary>
        /// NaN means no catenary point was found; only the constructor replaces it.
        /// </summary>
        public double CatenaryPullOut { get; set; } = double.NaN;

        public double CatenaryVerDistance { get; set; } = double.NaN;

        public Point2D VaultPoint { get; set; }

        /// <summary>
        /// NaN means no vault point was found; only the constructor replaces it.
        /// </summary>
        public double VaultDistanceToTrack { get; set; } = double.NaN;

        /// <summary>
        /// When slice is null, only ProjectDirectory and GuagePolyline are set, so Mileage stays 0,
        /// TrackCenter stays default and the measurements stay NaN.
        /// </summary>
        public Profile(ProjectDirectory projectDirectory, Slice slice, PolyLine2D polyLine2D, Point2D trackCenter, double gauge, bool hasCatenary = true)
        {
            ProjectDirectory = projectDirectory;
            GuagePolyline = polyLine2D;
            if (slice != null)
            {
                Mileage = slice.Mileage;
                ScanSlice = slice;
                CoordX = slice.CoordX;
                CoordY = slice.CoordY;
                CoordZ = null;

                Point2D catenaryPoint, vaultPoint;
                // A point that is not found comes back as the default point, which the tolerance
                // checks below treat as absent.
                TrackBalt.IdentifyCatenaryAndValut(slice,
                    trackCenter, hasCatenary,
                    out catenaryPoint, out vaultPoint);
                TrackCenter = trackCenter;
                // The in-track points sit half the gauge either side of the centre at the same
                // height; gauge 1.435 with centre (0, 0) gives (-0.7175, 0) and (0.7175, 0).
                LeftInTrackPoint = new Point2D(trackCenter.X - gauge * 0.5, trackCenter.Y);
                RightInTrackPoint = new Point2D(trackCenter.X + gauge * 0.5, trackCenter.Y);
                CatenaryPoint = catenaryPoint;
                VaultPoint = vaultPoint;

                // Any point within 0.01 of the origin is treated as absent, so the pull-out and
                // vertical distance stay NaN.
                if (!catenaryPoint.Equals(default(Point2D), 0.01))
                {
                    Point2D horLinePoint = new Point2D(trackCenter.X, catenaryPoint.Y);
                    // Signed horizontal offset, positive when the wire is right of the track
                    // centre; catenary (0.2, 5.3) with centre (0, 0.1) gives a pull-out of 0.2 and
                    // a vertical distance of 5.2.
                    CatenaryPullOut = Math.Round(catenaryPoint.X - trackCenter.X, 3);
                    // horLinePoint shares the centre's X and the catenary's Y, so its distance to
                    // the centre is the pure vertical separation.
                    CatenaryVerDistance = Math.Round(horLinePoint.DistanceTo(trackCenter), 3);
                }

                if (!vaultPoint.Equals(default(Point2D), 0.01))
                {
                    // Straight-line distance from the vault point to the track centre, not a
                    // vertical component.
                    VaultDistanceToTrack = Math.Round(vaultPoint.DistanceTo(trackCenter), 3);
                }
            }
        }

        /// <summary>
        /// Processes every coordinate file into one .xls row and one DXF grid cell, then writes
        /// both outputs beside the first file.
        /// </summary>
        public static void BatchProcessTotalStationCircleProfile(string[] coordFilePathNames, double cx, double cy, double defaultDiameter, PolyLine2D guagePolyline)
        {
            // A null or empty list returns before the try block, so no folder is opened.
            if (coordFilePathNames == null || coordFilePathNames.Length < 1) return;
            // Both outputs go to the folder of the first file, even if other files live elsewhere.
            string dir = Path.GetDirectoryName(coordFilePathNames.FirstOrDefault());

            string xlsFile = Path.Combine(dir, "全断面拟合计算成果表.xls");
            string dxfFile = Path.Combine(dir, "限界测量展点图.dxf");
            try
            {
                // HSSF produces the legacy binary .xls format, matching the file extension above.
                NPOI.HSSF.UserModel.HSSFWorkbook workBook = new NPOI.HSSF.UserModel.HSSFWorkbook();
                NPOI.SS.UserModel.ISheet sheet = workBook.CreateSheet("全站仪全断面拟合成果表");

                DxfDocument totalStationProfileDxf = new DxfDocument(DxfVersion.AutoCad2018);

                //title
                NPOI.SS.UserModel.IRow titleRow = sheet.CreateRow(0);
                // The five title columns match the five cells written for each data row below.
                titleRow.CreateCell(0).SetCellValue("断面编号");
                titleRow.CreateCell(1).SetCellValue("拟合直径(m)");
                titleRow.CreateCell(2).SetCellValue("长轴(m)");
                titleRow.CreateCell(3).SetCellValue("短轴(m)");
                titleRow.CreateCell(4).SetCellValue("椭圆度(‰）");

                //layers
                Layer layer_scan = new Layer("scan");
                // Layers are registered once here; entities created later look them up by name, so
                // the names must match.
                totalStationProfileDxf.Layers.Add(layer_scan);

                Layer layer_track = new Layer("track");
                totalStationProfileDxf.Layers.Add(layer_track);

                Layer layer_lable = new Layer("lable");
                totalStationProfileDxf.Layers.Add(layer_lable);

                Layer layer_guage = new Layer("guage");
                layer_guage.Color = AciColor.Red;
                totalStationProfileDxf.Layers.Add(layer_guage);

                //居中模型
                int xOffsetCount = 10;
                // Lays the sections out 10 per row, 15 drawing units apart.
                double offset = 15.0;
                for (int i = 0; i < coordFilePathNames.Length; i++)
                {
                    string path = coordFilePathNames[i];

                    // Column index is i mod 10 and row index is i div 10, with rows going
                    // downward; i = 23 gives xOffset 45 and yOffset -30.
                    double xOffset = (i % xOffsetCount) * offset;
                    double yOffset = -1.0 * (i / xOffsetCount) * offset;

                    // An exception from any file jumps to the catch, and because the files are
                    // written only after the loop, neither output is produced.
                    LoadTotalStationCircleProfile(path,
                        out double[,] ccord,
                        out PolyLine2D circlePoly, out List<Point2D> vioPoints,
                        out Point2D leftTrackPoint, out Point2D rightTrackPoint,
                        out double fitDiameter, out double ra, out double rb, out double scale,
                        cx, cy, defaultDiameter, guagePolyline);

                    NPOI.SS.UserModel.IRow dataRow = sheet.CreateRow(i + 1);
                    dataRow.CreateCell(0).SetCellValue(Path.GetFileNameWithoutExtension(path));
                    dataRow.CreateCell(1).SetCellValue(fitDiameter);
                    dataRow.CreateCell(2).SetCellValue(ra);
                    dataRow.CreateCell(3).SetCellValue(rb);
                    dataRow.CreateCell(4).SetCellValue(scale);

                    //scan line
                    List<LwPolylineVertex> scanVertices = new List<LwPolylineVertex>();
                    // ccord is n×2, so Length/2 is the point count; when ccord is null the
                    // comparison is false and an empty polyline is still added.
                    for (int k = 0; k < ccord?.Length / 2; k++)
                    {
                        double x = ccord[k, 0] + xOffset;
                        double y = ccord[k, 1] + yOffset;
                        scanVertices.Add(new LwPolylineVertex(x, y));
                    }
                    LwPolyline scanPolyline = new LwPolyline(scanVertices);
                    scanPolyline.Layer = totalStationProfileDxf.Layers.FirstOrDefault(l => l.Name == "scan");
                    totalStationProfileDxf.AddEntity(scanPolyline);

                    //guage line
                    List<LwPolylineVertex> guageVertices = new List<LwPolylineVertex>();
                    // When circlePoly is null the loop is skipped, leaving an empty gauge
                    // polyline.
                    for (int k = 0; k < circlePoly?.VertexCount; k++)
                    {
                        double x = circlePoly.Vertices.ElementAt(k).X + xOffset;
                        double y = circlePoly.Vertices.ElementAt(k).Y + yOffset;
                        guageVertices.Add(new netDxf.Entities.LwPolylineVertex(x, y));
                    }
                    // Repeats the first vertex so the gauge outline is drawn closed.
                    if (guageVertices.Count > 0) guageVertices.Add(guageVertices.FirstOrDefault());
                    LwPolyline guageLwPolyline = new LwPolyline(guageVertices);
                    guageLwPolyline.Layer = totalStationProfileDxf.Layers.FirstOrDefault(l => l.Name == "guage");
                    totalStationProfileDxf.AddEntity(guageLwPolyline);

                    //lable text
                    string lableTextStr = Path.GetFileNameWithoutExtension(path) + ",拟合直径 = " + fitDiameter.ToString("0.000m") +
                        ",长半轴 = " + ra.ToString("0.000m") +
                        ",短半轴 = " + rb.ToString("0.000m") +
                        ",椭圆度 = " + scale.ToString("0.0") + "‰";
                    // Appends either the count of points inside the gauge or a note that no point
                    // exceeds it.
                    if (vioPoints?.Count > 0)
                    {
                        lableTextStr += ", 超限界点数量 = " + vioPoints.Count.ToString();
                    }
                    else
                    {
                        lableTextStr += ", 未超限界";
                    }
                    MText lableText = new MText();
                    // The text box is one cell wide, starts half a cell left of the section's
                    // origin, and sits half a cell plus 0.2 below it, under the drawing.
                    lableText.Position = new netDxf.Vector3(xOffset - 0.5 * offset, yOffset - 0.5 * offset - 0.2, 0.0);
                    lableText.RectangleWidth = offset;
                    lableText.Height = 0.15;

                    MTextParagraphOptions paragraphOption = new MTextParagraphOptions
                    {
                        Alignment = netDxf.Entities.MTextParagraphAlignment.Right
                    };
                    MTextFormattingOptions formatOptions = new MTextFormattingOptions
                    {
                        FontName = "宋体"
                    };

                    lableText.StartParagraph(paragraphOption);
                    lableText.Write(lableTextStr, formatOptions);
                    lableText.EndParagraph();

                    lableText.Layer = totalStationProfileDxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    totalStationProfileDxf.AddEntity(lableText);
                }

                // The workbook is written only after every file has been processed.
                using (FileStream fs = File.Create(xlsFile))
                {
                    workBook.Write(fs);
                }

                // The true argument saves the DXF in binary form.
                totalStationProfileDxf.Save(dxfFile, true);
            }
            catch (Exception e)
            {
                // Errors are reported in a message box instead of being rethrown.
                YUI.WPF.YControls.YMessageBox.ShowWindow(e.Message, true);
            }
            finally
            {
                // Runs in finally, so the output folder is opened even when processing failed.
                System.Diagnostics.Process.Start(dir);
            }
        }

        /// <summary>
        /// Expected file layout: the first line ends with the station height, and the second line
        /// is skipped. When the height is under 2, a third line gives the right rail point; point
        /// lines then follow until a blank line or the end of the file.
        /// </summary>
        public static void LoadTotalStationCircleProfile(string coordFilePathName,
            out double[,] coord,
            out PolyLine2D offsetGuagePolyline, out List<Point2D> inGuagePoints,
            out Point2D leftTrackPoint, out Point2D rightTrackPoint,
            out double fitDiameter, out double ra, out double rb, out double scale,
            double cx = 0, double cy = 0, double defaultDiameter = 5.4, PolyLine2D guagePolyline = null)
        {
            using StreamReader reader = File.OpenText(coordFilePathName);
            List<double> cAx = new List<double>();
            List<double> cAy = new List<double>();
            List<double> cAz = new List<double>();

            // These defaults are what callers receive when the file has fewer than 3 points.
            coord = null;
            offsetGuagePolyline = guagePolyline;
            inGuagePoints = null;
            fitDiameter = defaultDiameter;
            ra = defaultDiameter;
            rb = defaultDiameter;
            scale = 0;

            //站点高度
            string str = reader.ReadLine();
            str = Regex.Replace(str, @"\s+", "");
            string[] split = str.Split(',');
            // Whitespace is stripped before splitting, so "a, b , c" parses; the sign of the
            // height is discarded.
            double height = Math.Abs(Convert.ToDouble(split[split.Length - 1]));

            //轨面坐标
            leftTrackPoint = height >= 2 ? default : new Point2D(0, -1 * height);

            reader.ReadLine();

            // Heights under 2 mean the file carries rail points: left becomes (0, -height) and
            // right comes from columns 3 and 4 of the third line.
            if (height < 2)
            {
                string str3 = reader.ReadLine();
                str3 = Regex.Replace(str3, @"\s+", "");
                string[] split3 = str3.Split(',');
                rightTrackPoint = new Point2D(Convert.ToDouble(split3[2]), Convert.ToDouble(split3[3]));
            }
            else { rightTrackPoint = default; }

            str = reader.ReadLine();
            // Reading stops at the first empty line or at the end of the file.
            while (!string.IsNullOrEmpty(str))
            {
                str = Regex.Replace(str, @"\s+", "");
                string[] split2 = str.Split(',');

                double x, y;
                // With 2 columns they are x,y; with 3 columns the first is skipped; with 4 or
                // more, the third and fourth are used.
                switch (split2.Length)
                {
                    case 0:
                    case 1:
                        throw new Exception("断面坐标列少于2列");
                    case 2:
                        x = Convert.ToDouble(split2[0]);
                        y = Convert.ToDouble(split2[1]);
                        break;
                    case 3:
                        x = Convert.ToDouble(split2[1]);
                        y = Convert.ToDouble(split2[2]);
                        break;
                    default:
                        x = Convert.ToDouble(split2[2]);
                        y = Convert.ToDouble(split2[3]);
                        break;
                }
                cAx.Add(x);
                cAy.Add(y);
                // The constant third column gives each row the form (x, y, 1) in the matrix passed
                // to the fitters.
                cAz.Add(1.0);

                str = reader.ReadLine();
            }

            if (cAx?.Count >= 3)
            {
                Vector<double> cVAx = Vector<double>.Build.DenseOfEnumerable(cAx);
                Vector<double> cVAy = Vector<double>.Build.DenseOfEnumerable(cAy);
                Vector<double> cVAz = Vector<double>.Build.DenseOfEnumerable(cAz);
                Matrix<double> m = Matrix<double>.Build.DenseOfColumnVectors(new Vector<double>[] { cVAx, cVAy, cVAz });

                // A 5-entry starting guess: centre cx, cy and the default diameter, with the other
                // entries zero.
                Vector<double> a0 = Vector<double>.Build.Dense(5, 0);
                a0[0] = cx;
                a0[1] = cy;
                a0[2] = defaultDiameter;

                Matrix<double> iter;
                Vector<double> circle = LeastSquareFit.CircleFit(m, a0,
                    out iter,
                    false,
                    1, 10, 5, 1.5);

                // The circle result seeds the ellipse fit.
                Vector<double> ellipse = LeastSquareFit.EllipseFit(m, circle,
                    1, 20, 0.1, 3);

                ra = Math.Round(ellipse[2], 3);
                rb = Math.Round(ellipse[3], 3);
                // Ovality in per mille of the default diameter; ra 2.720, rb 2.690 and D 5.4 give
                // 0.03 / 5.4 × 1000 ≈ 5.6.
                scale = Math.Round((ra - rb) / defaultDiameter * 1000, 1);

                double fAngle = double.NaN;
                Point2D ip = default;
                Point2D ipMaxOut = default;
                // fAngle, ip and ipMaxOut are filled by reference but not used after this call.
                fitDiameter = Math.Round(LeastSquareFit.CalculateDiameter(m, circle, double.NaN, 2, 0.1, ref fAngle, ref ip, ref ipMaxOut), 3);

                //计算限界距离
                inGuagePoints = CalculateGuage(cVAx, cVAy,
                    guagePolyline, leftTrackPoint, rightTrackPoint,
                    out offsetGuagePolyline, 5);

                // The vectors are rebuilt from the raw lists, so coord holds the coordinates
                // exactly as read.
                cVAx = Vector<double>.Build.DenseOfEnumerable(cAx);
                cVAy = Vector<double>.Build.DenseOfEnumerable(cAy);
                // coord is an n×2 array with x in column 0 and y in column 1.
                coord = Matrix<double>.Build.DenseOfColumnVectors(new Vector<double>[] { cVAx, cVAy }).ToArray();
            }
            reader.Close();
        }
    }
}
