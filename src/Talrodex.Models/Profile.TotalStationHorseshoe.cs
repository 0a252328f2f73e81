/*
 * Batch-processes total-station survey files of horseshoe tunnel sections into an Excel clearance
 * table and a DXF plot of the measured points. For each coordinate file,
 * LoadTotalStationHorseshoeProfile supplies the section's points, outline, offending points, track
 * points, measured values and label points. The loop then writes eight table rows and draws that
 * section in its own cell of a ten-column grid in one shared DXF document. A horseshoe outline
 * loaded once from a template DXF is cloned and shifted onto each section's track centre. Both
 * outputs are written to the first input file's folder only after every section is processed, and
 * that folder is opened at the end.
 */
using MathNet.Spatial.Euclidean;
using NPOI.HSSF.UserModel;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Talrodex.Models
{
    public partial class Profile
    {
        /// <summary>
        /// Each entry of coordFilePathNames yields one table block and one plot cell in array
        /// order; guagePolyline is only passed through to the loader, and
        /// horseShoeTunnelDxfFileName supplies the template outline drawn on every section.
        /// </summary>
        public static void BatchProcessTotalStationHorseshoeProfile(string[] coordFilePathNames, PolyLine2D guagePolyline, string horseShoeTunnelDxfFileName)
        {
            // A null or empty list returns before any file is created and before the folder is
            // opened.
            if (coordFilePathNames == null || coordFilePathNames.Length < 1)
            {
                return;
            }

            // Both outputs go next to the first input file under fixed names, so File.Create and
            // Save overwrite the results of an earlier run in that folder.
            string folderPath = Path.GetDirectoryName(coordFilePathNames.FirstOrDefault());
            var outExcelFilePathName = Path.Combine(folderPath, "马蹄形隧道建筑限界计算成果表.xls");
            var outDxfFilePathName = Path.Combine(folderPath, "限界测量展点图.dxf");

            // This load sits outside the try block, so a failure here reaches the caller without
            // the message box and without opening the folder.
            var horseshoePolyline = Talrodex.Core.DxfHelper.LoadLwPolylineFromFile(horseShoeTunnelDxfFileName);

            try
            {
                var workbook = new HSSFWorkbook();
                var sheet1 = workbook.CreateSheet("全站仪马蹄形建筑限界成果表"); //接着创建第一个工作薄。

                // Sheet样式设置

                sheet1.SetColumnWidth(0, 80 * 64);
                // NPOI column widths are in 1/256 of a character width, so 80 * 64 = 5120 gives
                // each of the five columns about 20 characters.
                sheet1.SetColumnWidth(1, 80 * 64);
                sheet1.SetColumnWidth(2, 80 * 64);
                sheet1.SetColumnWidth(3, 80 * 64);
                sheet1.SetColumnWidth(4, 80 * 64);

                var style = workbook.CreateCellStyle();
                style.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
                style.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;

                var font = workbook.CreateFont();
                font.FontHeightInPoints = 10;
                font.FontName = "宋体";
                style.SetFont(font);

                // 表头

                var row = sheet1.CreateRow(0);    //新建一行
                // NPOI row height is in twips (1/20 point), so 20 * 20 = 400 is a 20-point header
                // row.
                row.Height = 20 * 20;
                var cell0 = row.CreateCell(0);  //在第一行里创建第一个单元格
                cell0.SetCellValue("断面及里程");
                cell0.CellStyle = style;

                // CellRangeAddress takes firstRow, lastRow, firstCol, lastCol; this merges rows 0
                // and 1 of column 0 so the first two headers span both header rows.
                sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 1, 0, 0));

                var cell1 = row.CreateCell(1);
                cell1.SetCellValue("断面形式");
                cell1.CellStyle = style;

                sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 1, 1, 1));

                var cell2 = row.CreateCell(2);
                cell2.SetCellValue("建筑限界");
                cell2.CellStyle = style;

                // Row 0 columns 2 to 4 are merged into one group heading that sits above the three
                // sub-headers written into row 1.
                sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 0, 2, 4));

                row = sheet1.CreateRow(1);    //新建一行

                var cell3 = row.CreateCell(2);
                cell3.SetCellValue("限界控制点");
                cell3.CellStyle = style;

                var cell4 = row.CreateCell(3);
                cell4.SetCellValue("实测值(mm)");
                cell4.CellStyle = style;

                var cell5 = row.CreateCell(4);
                cell5.SetCellValue("限值(mm)");
                cell5.CellStyle = style;

                // Dxf文档

                var dxf = new netDxf.DxfDocument(DxfVersion.AutoCad2010);

                // Entities are later assigned to layers by looking up these names with
                // FirstOrDefault, so renaming a layer here without changing those lookups leaves
                // the entities with a null layer.
                Layer scanLayer = new Layer("scan");
                dxf.Layers.Add(scanLayer);

                Layer trackLayer = new Layer("track");
                dxf.Layers.Add(trackLayer);

                Layer lableLayer = new Layer("lable");
                dxf.Layers.Add(lableLayer);

                Layer guageLayer = new Layer("guage");
                guageLayer.Color = AciColor.Red;
                dxf.Layers.Add(guageLayer);

                Layer tunnelLayer = new Layer("tunnel");
                tunnelLayer.Color = AciColor.Cyan;
                dxf.Layers.Add(tunnelLayer);

                // 批量绘展点图

                int cols = 10;
                // Sections are laid out in a grid of 10 columns with 15 drawing units between
                // cells, left to right and then downward.
                double pitch = 15;
                for (int i = 0; i < coordFilePathNames.Length; i++)
                {
                    var fn = coordFilePathNames[i];
                    // Integer division gives the grid row; for example i = 13 gives x0 = 3 * 15 =
                    // 45 and y0 = -(13 / 10) * 15 = -15, which is the fourth cell of the second
                    // row.
                    var x0 = i % cols * pitch; //left
                    var y0 = (-1) * (i / cols) * pitch;  //top

                    // Only the outputs of this call feed the rest of the loop body: note carries
                    // the measured values, and horseshoePolylineLabelPoints carries the anchor
                    // points for the dimensions drawn below.
                    LoadTotalStationHorseshoeProfile(fn, out double[,] profile, out PolyLine2D profilePolyline,
                        out List<Point2D> wrongPoints, out Point2D leftTrackPoint, out Point2D rightTrackPoint,
                        out double[] note, out Point2D[] horseshoePolylineLabelPoints,
                        out double staticHorseshoeWidth, guagePolyline);

                    // The midpoint of the two track points is the reference for placing the
                    // template outline, the centre-line texts and the centre-based dimension
                    // lines.
                    var center = new Point2D((leftTrackPoint.X + rightTrackPoint.X) * 0.5, (leftTrackPoint.Y + rightTrackPoint.Y) * 0.5);

                    // 表身

                    int n = i * 8 + 2; // 每个断面占8行，从第2行开始

                    // Rows 0 and 1 hold the header, so section i fills rows i * 8 + 2 to i * 8 +
                    // 9; for example i = 1 uses rows 10 to 17, and columns 0 and 1 are merged over
                    // those eight rows.
                    row = sheet1.CreateRow(n + 0);

                    var cell = row.CreateCell(0);
                    cell.SetCellValue(Path.GetFileNameWithoutExtension(fn));
                    cell.CellStyle = style;

                    sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(n, n + 7, 0, 0));


                    cell = row.CreateCell(1);
                    cell.SetCellValue("马蹄形断面");
                    cell.CellStyle = style;

                    sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(n, n + 7, 1, 1));


                    cell = row.CreateCell(2);
                    cell.SetCellValue("BL");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    // Values in note are multiplied by 1000 to match the millimetre column and
                    // rounded to whole numbers; BL, BR, R3 and R4 are stored as numeric cells.
                    cell.SetCellValue(Math.Round(note[0] * 1000));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    // Each limit in column 4 is a fixed text value, the same for every section.
                    cell.SetCellValue("2858");
                    cell.CellStyle = style;


                    row = sheet1.CreateRow(n + 1);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("BR");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    cell.SetCellValue(Math.Round(note[1] * 1000));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("2522");
                    cell.CellStyle = style;


                    row = sheet1.CreateRow(n + 2);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("R1");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    // R1, R2 and H are formatted with "0" and stored as text cells rather than
                    // numbers.
                    cell.SetCellValue(Math.Round(note[2] * 1000).ToString("0"));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("2650");
                    cell.CellStyle = style;


                    row = sheet1.CreateRow(n + 3);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("R2");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    cell.SetCellValue(Math.Round(note[3] * 1000).ToString("0"));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("2950");
                    cell.CellStyle = style;


                    row = sheet1.CreateRow(n + 4);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("R3");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    cell.SetCellValue(Math.Round(note[4] * 1000));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("5400");
                    cell.CellStyle = style;



                    row = sheet1.CreateRow(n + 5);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("R4");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    cell.SetCellValue(Math.Round(note[5] * 1000));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("1200");
                    cell.CellStyle = style;



                    row = sheet1.CreateRow(n + 6);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("R5");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    // The R5 row always writes the same fixed text in the measured column and
                    // reads nothing from note.
                    cell.SetCellValue("无法测量");
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("8276");
                    cell.CellStyle = style;


                    row = sheet1.CreateRow(n + 7);

                    cell = row.CreateCell(2);
                    cell.SetCellValue("H");
                    cell.CellStyle = style;


                    cell = row.CreateCell(3);
                    // H takes note[7].
                    cell.SetCellValue(Math.Round(note[7] * 1000).ToString("0"));
                    cell.CellStyle = style;


                    cell = row.CreateCell(4);
                    cell.SetCellValue("4750");
                    cell.CellStyle = style;


                    // 1.添加点
                    var index1 = profile.Length / 2 - 2;
                    // With two columns per row, profile.Length / 2 is the row count, so index1 and
                    // index2 are the last two rows, which are drawn as points on the track layer;
                    // for example 102 rows give Length 204, index1 = 100 and index2 = 101.
                    netDxf.Entities.Point point0 = new netDxf.Entities.Point(profile[index1, 0] + x0, profile[index1, 1] + y0, 0);
                    point0.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "track");
                    dxf.AddEntity(point0);

                    var index2 = profile.Length / 2 - 1;
                    netDxf.Entities.Point point1 = new netDxf.Entities.Point(profile[index2, 0] + x0, profile[index2, 1] + y0, 0);
                    point1.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "track");
                    dxf.AddEntity(point1);

                    var scanVertexList = new List<LwPolylineVertex>();
                    // The scan polyline takes every row before the last two; with 102 rows j runs
                    // from 0 to 99.
                    for (var j = 0; j < profile?.Length / 2 - 2; j++)
                    {
                        var x = profile[j, 0] + x0;
                        var y = profile[j, 1] + y0;

                        scanVertexList.Add(new LwPolylineVertex(x, y));
                    }

                    // The scan polyline is left open; every vertex is shifted by the grid offset
                    // so the section lands in its own cell.
                    var scanPolyline = new LwPolyline(scanVertexList);
                    scanPolyline.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "scan");
                    dxf.AddEntity(scanPolyline);

                    // 3. 添加闭合轮廓线

                    var polylineVertexList = new List<LwPolylineVertex>();
                    // ElementAt walks the vertex sequence on each call, so the two calls per
                    // vertex repeat that walk for every j.
                    for (var j = 0; j < profilePolyline.VertexCount; j++)
                    {
                        var x = profilePolyline.Vertices.ElementAt(j).X + x0;
                        var y = profilePolyline.Vertices.ElementAt(j).Y + y0;

                        polylineVertexList.Add(new LwPolylineVertex(x, y));
                    }

                    // Appending the first vertex again makes the outline end where it started, so
                    // it is drawn as a closed ring.
                    polylineVertexList.Add(polylineVertexList.First());

                    var polyline = new LwPolyline(polylineVertexList);
                    polyline.Color = AciColor.Red; //将多段线的颜色设置为红色
                    polyline.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "guage");
                    dxf.AddEntity(polyline);

                    // 4. 添加限界线

                    var horseshoePolylineClone = (LwPolyline)horseshoePolyline.Clone();

                    // The template is cloned for each section, so shifting the vertices below
                    // leaves horseshoePolyline unchanged for the next iteration.
                    for (var j = 0; j < horseshoePolylineClone.Vertexes.Count; j++)
                    {
                        var v = horseshoePolylineClone.Vertexes[j].Position;

                        // Each template vertex is moved by the grid offset plus the track centre,
                        // which puts the template's origin on this section's track midpoint.
                        horseshoePolylineClone.Vertexes[j].Position = new netDxf.Vector2(v.X + x0 + center.X, v.Y + y0 + center.Y);
                    }

                    horseshoePolylineClone.Color = AciColor.Cyan;
                    horseshoePolylineClone.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "tunnel");
                    dxf.AddEntity(horseshoePolylineClone);

                    #region 添加标签

                    // The ?. makes the loop run zero times when there are no label points; these
                    // points get no explicit layer.
                    for (var j = 0; j < horseshoePolylineLabelPoints?.Length; j++)
                    {
                        var profilePolylineLabelPoint = horseshoePolylineLabelPoints[j];
                        var vertex = new netDxf.Entities.Point(profilePolylineLabelPoint.X + x0, profilePolylineLabelPoint.Y + y0, 0);
                        dxf.AddEntity(vertex);
                    }

                    // 马蹄形宽度标记

                    var dimensionOffset = 0.2;
                    // The dimension code below reads label points 0 to 5 and 7 to 11 directly, so
                    // the loader must supply at least 12 of them.
                    var bottomLeftPoint = horseshoePolylineLabelPoints[7];
                    var bottomRightPoint = horseshoePolylineLabelPoints[1];
                    var line_bottom = new Line(new netDxf.Vector2(bottomLeftPoint.X + x0, bottomLeftPoint.Y + y0), new netDxf.Vector2(bottomRightPoint.X + x0, bottomRightPoint.Y + y0));
                    line_bottom.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_bottom.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_bottom);

                    // AlignedDimension measures the true length along the line, drawn 0.2 units
                    // away from it.
                    AlignedDimension dim_bottom = new AlignedDimension(line_bottom, dimensionOffset);
                    dxf.AddEntity(dim_bottom);


                    // 马蹄形上部宽度标记

                    var leftTop1Point = horseshoePolylineLabelPoints[8];
                    var rightTop1Point = horseshoePolylineLabelPoints[9];
                    var rightTop2Point = horseshoePolylineLabelPoints[3];
                    // The upper width line runs from label point 9 to label point 3; label point 8
                    // is used only for its Y value in the height line below.
                    var line_top1 = new Line(new netDxf.Vector2(rightTop1Point.X + x0, rightTop1Point.Y + y0), new netDxf.Vector2(rightTop2Point.X + x0, rightTop2Point.Y + y0));
                    line_top1.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_top1.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_top1);

                    AlignedDimension dim_top1 = new AlignedDimension(line_top1, dimensionOffset);
                    dxf.AddEntity(dim_top1);


                    // 起拱线高度标记

                    var leftTop2Point = horseshoePolylineLabelPoints[10];
                    var rightTop3Point = horseshoePolylineLabelPoints[4];
                    var line_top2 = new Line(new netDxf.Vector2(leftTop2Point.X + x0, leftTop2Point.Y + y0), new netDxf.Vector2(rightTop3Point.X + x0, rightTop3Point.Y + y0));
                    line_top2.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_top2.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_top2);

                    AlignedDimension dim_top2 = new AlignedDimension(line_top2, dimensionOffset);
                    dxf.AddEntity(dim_top2);


                    // 马蹄形高度标记

                    var btPoint = new Point2D(center.X, leftTop1Point.Y);
                    // The height line starts on the track centre's X at the height of label point
                    // 8 and ends at label point 2.
                    var tPoint = horseshoePolylineLabelPoints[2];
                    var line_height = new Line(new netDxf.Vector2(btPoint.X + x0, btPoint.Y + y0), new netDxf.Vector2(tPoint.X + x0, tPoint.Y + y0));
                    line_height.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_height.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_height);

                    // A LinearDimension with rotation 0 draws its dimension line along the X axis,
                    // unlike the aligned ones above.
                    LinearDimension dim_height = new LinearDimension(line_height, dimensionOffset, 0);
                    dxf.AddEntity(dim_height);

                    // 水平线标记 1

                    var ltPoint = horseshoePolylineLabelPoints[5];
                    // This horizontal line shares its start point btPoint with the height line and
                    // ends at label point 5.
                    var line_left_top = new Line(new netDxf.Vector2(btPoint.X + x0, btPoint.Y + y0), new netDxf.Vector2(ltPoint.X + x0, ltPoint.Y + y0));
                    line_left_top.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_left_top.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_left_top);

                    LinearDimension dim_left_top = new LinearDimension(line_left_top, dimensionOffset, 0);
                    dxf.AddEntity(dim_left_top);

                    // 水平线标记 2

                    var bottomPoint = horseshoePolylineLabelPoints[0];
                    // This line runs from the track centre to label point 0, and its dimension
                    // uses rotation 90 with an offset of 4 units.
                    var line_left_right = new Line(new netDxf.Vector2(center.X + x0, center.Y + y0), new netDxf.Vector2(bottomPoint.X + x0, bottomPoint.Y + y0));
                    line_left_right.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_left_right.Color = new AciColor(Color.Green);
                    dxf.AddEntity(line_left_right);

                    LinearDimension dim_left_right = new LinearDimension(line_left_right, 4, 90);
                    dxf.AddEntity(dim_left_right);


                    // 标记左侧限偏值

                    var rightPoint = horseshoePolylineLabelPoints[11];
                    // The red line starts staticHorseshoeWidth to the right of the track centre
                    // and ends at label point 11; no dimension is attached to it.
                    var line_hand_radius = new Line(new netDxf.Vector2(center.X + staticHorseshoeWidth + x0, center.Y + y0), new netDxf.Vector2(rightPoint.X + x0, rightPoint.Y + y0));
                    line_hand_radius.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    line_hand_radius.Color = new AciColor(Color.Red);
                    line_hand_radius.LinetypeScale = 0.5;
                    dxf.AddEntity(line_hand_radius);


                    //标注隧道中心线

                    var mtext1 = new MText();
                    // Both centre-line captions sit 4.5 units above the track centre, the first
                    // shifted left and the second slightly right of the centre's X.
                    mtext1.Position = new Vector3(center.X - 0.168 + x0 - 0.15, center.Y + y0 + 4.5, 0);
                    mtext1.RectangleWidth = 0.12;
                    mtext1.Height = 0.05;
                    mtext1.Color = AciColor.Green;
                    MTextParagraphOptions paragraphOptions = new MTextParagraphOptions
                    {
                        Alignment = MTextParagraphAlignment.VerticalCenter
                    };
                    MTextFormattingOptions formattingOptions = new MTextFormattingOptions()
                    {
                        FontName = "仿宋"
                    };
                    mtext1.StartParagraph(paragraphOptions);
                    mtext1.Write(@"隧道中 心 线", formattingOptions);
                    mtext1.EndParagraph();
                    mtext1.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    dxf.AddEntity(mtext1);

                    // 标注线路中心线

                    var mtext2 = new MText();
                    mtext2.Position = new Vector3(center.X + x0 + 0.05, center.Y + y0 + 4.5, 0);
                    mtext2.RectangleWidth = 0.12;
                    mtext2.Height = 0.05;
                    mtext2.Color = AciColor.Green;
                    paragraphOptions = new MTextParagraphOptions
                    {
                        Alignment = MTextParagraphAlignment.VerticalCenter
                    };
                    formattingOptions = new MTextFormattingOptions()
                    {
                        FontName = "仿宋"
                    };
                    mtext2.StartParagraph(paragraphOptions);
                    mtext2.Write(@"线路中 心 线", formattingOptions);
                    mtext2.EndParagraph();
                    mtext2.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    dxf.AddEntity(mtext2);

                    // 标签各数据

                    var lableText = Path.GetFileNameWithoutExtension(fn);
                    // A null or empty wrongPoints list takes the else branch, so the caption then
                    // reports that nothing exceeds the clearance.
                    if (wrongPoints?.Count > 0)
                    {
                        lableText += ", 超限界点数量 = " + wrongPoints.Count;
                    }
                    else
                    {
                        lableText += ", 未超限界";
                    }

                    var note0 = note[0] * 1000; //左侧限偏值
                    var note1 = note[1] * 1000; //右侧限偏值
                    var note2 = note[2] * 1000;  //上部半宽1
                    var note3 = note[3] * 1000;  //上部半宽2
                    var note4 = note[4] * 1000;  //上部半宽3
                    var note5 = note[5] * 1000;  //上部半宽4

                    var note7 = note[7] * 1000; //高度

                    // The custom format "0mm" rounds to a whole number and appends the literal
                    // text mm, so 0.1234 m becomes 123.4 and prints as "123mm"; D is
                    // staticHorseshoeWidth converted the same way.
                    lableText += @"," + "BL = " + note0.ToString("0mm") + " , " + "BR = " + note1.ToString("0mm") + " , " + "R1 = " + note2.ToString("0mm") +
                                       " , " + "R2 = " + note3.ToString("0mm") + " , " + "R3 = " + note4.ToString("0mm") + " , " + "R4 = " + note5.ToString("0mm") +
                                       " , " + "R5 = " + "无法测量" + "," + "H = " + note7.ToString("0mm") + "," + "D = " + (staticHorseshoeWidth * 1000).ToString("0mm");

                    var mtext = new MText();
                    // The caption box is one pitch wide and starts half a pitch left of and 0.7
                    // pitch below the cell origin; for i = 0 that is (-7.5, -7.7).
                    mtext.Position = new Vector3(x0 - 0.5 * pitch, y0 - 0.5 * pitch - 0.2, 0);
                    mtext.RectangleWidth = pitch;
                    mtext.Height = 0.15;
                    paragraphOptions = new MTextParagraphOptions
                    {
                        Alignment = MTextParagraphAlignment.VerticalCenter
                    };
                    formattingOptions = new MTextFormattingOptions()
                    {
                        FontName = "宋体"
                    };
                    mtext.StartParagraph(paragraphOptions);
                    mtext.Write(lableText, formattingOptions);
                    mtext.EndParagraph();
                    mtext.Layer = dxf.Layers.FirstOrDefault(l => l.Name == "lable");
                    dxf.AddEntity(mtext);

                    #endregion
                }

                // The workbook is written before the DXF, so an exception while writing it skips
                // saving the DXF and goes to the catch block.
                using (FileStream fs = File.Create(outExcelFilePathName))
                {
                    workbook.Write(fs); //向fs里写如xls文件。其中fs可以是MemoryStream或FileStream
                }

                // The true argument asks netDxf to save the document as a binary DXF.
                dxf.Save(outDxfFilePathName, true);
            }
            catch (Exception e)
            {
                // Any exception inside the try block is shown to the user as a message, not
                // rethrown, so the caller cannot tell whether the outputs were written.
                YUI.WPF.YControls.YMessageBox.ShowWindow(e.Message, true);
            }
            finally
            {
                // The finally block opens the output folder after success and after a caught
                // failure alike.
                Process.Start(folderPath);
            }
        }
    }
}
