/*
 * Builds clearance reports from scanned cross-section profiles. BatchExtractProfile walks
 * mileage-interpolated tags and reads one slice per tag through a ScannerReaderFactory. It turns
 * each slice into a Profile whose AddToDxfCurveFit call returns the measured values, writes them
 * into three sheets of a new .xls workbook, and then calls SaveProfileDxf.
 * CreateRailwayPlatformClearanceMeasureReport steps through a curve's mileage range, asks each
 * slice for platform half-widths, and fills a copy of an .xlsx template with the measurements, the
 * applicable limit and any shortfall. Both methods report through the shared OnBatchProcessProfile
 * event and write their files into the project's reports directory.
 */
using Accord.Math;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using netDxf;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Header;
using NetTopologySuite.Densify;
using NetTopologySuite.IO;
using NetTopologySuite.Triangulate;
using NPOI.HSSF.Record;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.Crypt;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Talrodex.Core;
using Talrodex.ScannerService;
using YUI.WPF.YControls;
using Point = System.Windows.Point;
using Point2D = MathNet.Spatial.Euclidean.Point2D;
using Tag = Talrodex.Core.Tag;
using Vector2D = MathNet.Spatial.Euclidean.Vector2D;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;
using VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment;

namespace Talrodex.Models
{
    public partial class Profile
    {
        #region --公共方法--

        /// <summary>
        /// The three lists are read by a shared index: for each k, heightList[k], leftLimitList[k],
        /// rightLimitList[k] and the triple pointsList[3k..3k+2] describe one rail-height level, so
        /// heightList and rightLimitList need at least as many entries as leftLimitList. Lengths
        /// arrive in metres, and the result tables convert them to millimetres.
        /// </summary>
        public static void BatchExtractProfile(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, string profileDescription,
            List<double> heightList, List<string> leftLimitList, List<string> rightLimitList, string valutLimt, double startMileage, double endMileage,
            double intervalOfMileage, double trackCenterX, double trackCenterY, double standardGauge, double leftSpecifiedHeightTolerance, double rightSpecifiedHeightTolerance,
            bool hasCatenary = true, double unit = 15, MathNet.Numerics.LinearAlgebra.Vector<double> defCircle = null, int profilePerRow = 20)
        {
            // Tags are interpolated at intervalOfMileage steps between the two mileages. A null
            // result makes the tag loop run zero times, while an empty list stops with a message
            // before any workbook is built.
            List<Tag> mileageTagList = Tag.InterpolateTagByMileage(Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder), scannerWorkStatus.MileageOrder, startMileage, endMileage, intervalOfMileage);
            if (!(mileageTagList is null) && !mileageTagList.Any())
            {
                YMessageBox.ShowWindow("起止里程设置超出已标记范围！", true);
                return;
            }
            // Resets the shared ProfileCount before any profile of this batch is created.
            ProfileCount = 0;
            var scannerReaderFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, 0);

            // HSSFWorkbook writes the legacy binary .xls format, which matches the extension used
            // when the file is saved.
            var book = new HSSFWorkbook();
            var sheet = book.CreateSheet("定距断面统计表");

            // All three styles use thin borders and centring. headerStyle wraps text for labels,
            // headerDataStyle shows whole numbers for millimetre values, and dataStyle shows three
            // decimals for metre values.
            ICellStyle headerStyle = book.CreateCellStyle();
            headerStyle.BorderBottom = BorderStyle.Thin;
            headerStyle.BorderLeft = BorderStyle.Thin;
            headerStyle.BorderRight = BorderStyle.Thin;
            headerStyle.BorderTop = BorderStyle.Thin;
            headerStyle.VerticalAlignment = VerticalAlignment.Center;
            headerStyle.Alignment = HorizontalAlignment.Center;
            headerStyle.WrapText = true;

            ICellStyle headerDataStyle = book.CreateCellStyle();
            headerDataStyle.BorderBottom = BorderStyle.Thin;
            headerDataStyle.BorderLeft = BorderStyle.Thin;
            headerDataStyle.BorderRight = BorderStyle.Thin;
            headerDataStyle.BorderTop = BorderStyle.Thin;
            headerDataStyle.VerticalAlignment = VerticalAlignment.Center;
            headerDataStyle.Alignment = HorizontalAlignment.Center;
            IDataFormat format = book.CreateDataFormat();
            headerDataStyle.DataFormat = format.GetFormat("0");

            ICellStyle dataStyle = book.CreateCellStyle();
            dataStyle.BorderBottom = BorderStyle.Thin;
            dataStyle.BorderLeft = BorderStyle.Thin;
            dataStyle.BorderRight = BorderStyle.Thin;
            dataStyle.BorderTop = BorderStyle.Thin;
            dataStyle.VerticalAlignment = VerticalAlignment.Center;
            dataStyle.Alignment = HorizontalAlignment.Center;
            dataStyle.DataFormat = format.GetFormat("0.000");

            var sheetTitle = sheet.CreateRow(0);
            var cell = sheetTitle.CreateCell(0);
            cell.SetCellValue("序号");
            cell.CellStyle = headerStyle;
            // Column widths are in 1/256 of a character, so 2560 is 10 characters and 3840 is 15.
            sheet.SetColumnWidth(0, 2560);

            cell = sheetTitle.CreateCell(1);
            cell.SetCellValue("里程");
            cell.CellStyle = headerStyle;
            sheet.SetColumnWidth(1, 3840);

            cell = sheetTitle.CreateCell(2);
            cell.SetCellValue("拱顶净高(m)");
            cell.CellStyle = headerStyle;
            sheet.SetColumnWidth(2, 3840);

            cell = sheetTitle.CreateCell(3);
            cell.SetCellValue("触网导高(m)");
            cell.CellStyle = headerStyle;
            sheet.SetColumnWidth(3, 3840);

            cell = sheetTitle.CreateCell(4);
            cell.SetCellValue("触网拉出值(m)");
            cell.CellStyle = headerStyle;
            sheet.SetColumnWidth(4, 3840);
            // Each rail height gets three adjacent columns starting at 5 + 3i: horizontal
            // distance, left half-width and right half-width. For i = 2 these are columns 11, 12
            // and 13, the same layout the data rows use when indexing pointsList.
            for (int i = 0; i < heightList?.Count; i++)
            {
                cell = sheetTitle.CreateCell(5 + i * 3);
                cell.SetCellValue($"平距{i:F0}(H={heightList[i]:F3})");
                sheet.SetColumnWidth(5 + i * 3, 3840);
                cell.CellStyle = headerStyle;

                cell = sheetTitle.CreateCell(6 + i * 3);
                cell.SetCellValue("左半宽" + i);
                sheet.SetColumnWidth(6 + i * 3, 2560);
                cell.CellStyle = headerStyle;

                cell = sheetTitle.CreateCell(7 + i * 3);
                cell.SetCellValue("右半宽" + i);
                sheet.SetColumnWidth(7 + i * 3, 2560);
                cell.CellStyle = headerStyle;
            }

            //限界测量成果表
            var sheet1 = book.CreateSheet("建筑限界测量成果表");
            // sheet1 has a two-row header, and its columns are 20 characters wide (5120). Columns
            // 0 and 1 are merged down both header rows, and the '建筑限界' label spans columns 2 to 4
            // above the control-point, measured and limit columns.
            sheet1.SetColumnWidth(0, 5120);
            sheet1.SetColumnWidth(1, 5120);
            sheet1.SetColumnWidth(2, 5120);
            sheet1.SetColumnWidth(3, 5120);
            sheet1.SetColumnWidth(4, 5120);
            var Title = sheet1.CreateRow(0);

            cell = Title.CreateCell(0);
            cell.SetCellValue("断面及里程");
            cell.CellStyle = headerStyle;
            sheet1.AddMergedRegion(new CellRangeAddress(0, 1, 0, 0));

            cell = Title.CreateCell(1);
            cell.SetCellValue("断面形式");
            cell.CellStyle = headerStyle;
            sheet1.AddMergedRegion(new CellRangeAddress(0, 1, 1, 1));
            cell = Title.CreateCell(2);
            cell.SetCellValue("建筑限界");
            cell.CellStyle = headerStyle;
            sheet1.AddMergedRegion(new CellRangeAddress(0, 0, 2, 4));
            // Cells 3 and 4 inside the merged span are still created with headerStyle, so every
            // cell under the merged area carries the border style.
            cell = Title.CreateCell(3);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(4);
            cell.CellStyle = headerStyle;

            Title = sheet1.CreateRow(1);
            cell = Title.CreateCell(0);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(1);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(2);
            cell.SetCellValue("限界控制点");
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(3);
            cell.SetCellValue("实测值(mm)");
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(4);
            cell.SetCellValue("限值(mm)");
            cell.CellStyle = headerStyle;

            //限界测量统计表
            var sheet2 = book.CreateSheet("建筑限界测量成果统计表");
            sheet2.SetColumnWidth(0, 5120);
            sheet2.SetColumnWidth(1, 5120);
            sheet2.SetColumnWidth(2, 5120);
            sheet2.SetColumnWidth(3, 5120);
            sheet2.SetColumnWidth(4, 5120);
            sheet2.SetColumnWidth(5, 5120);
            Title = sheet2.CreateRow(0);

            cell = Title.CreateCell(0);
            cell.SetCellValue("部位");
            cell.CellStyle = headerStyle;
            // '部位' is merged over columns 0 and 1 across both header rows. The left-line and
            // right-line labels each span two columns, 2–3 and 4–5.
            sheet2.AddMergedRegion(new CellRangeAddress(0, 1, 0, 1));

            cell = Title.CreateCell(1);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(2);
            cell.SetCellValue("左线");
            cell.CellStyle = headerStyle;
            sheet2.AddMergedRegion(new CellRangeAddress(0, 0, 2, 3));
            cell = Title.CreateCell(3);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(4);
            cell.SetCellValue("右线");
            cell.CellStyle = headerStyle;
            sheet2.AddMergedRegion(new CellRangeAddress(0, 0, 4, 5));
            cell = Title.CreateCell(5);
            cell.CellStyle = headerStyle;
            Title = sheet2.CreateRow(1);

            // Column 0 of the body is merged from row 2 down to row 1 + heightList.Count, one row
            // per height, and later receives profileDescription. With three heights, that merge
            // covers rows 2 to 4.
            sheet2.AddMergedRegion(new CellRangeAddress(2, 1 + heightList.Count, 0, 0));

            cell = Title.CreateCell(1);
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(2);
            cell.SetCellValue("最小值(mm)");
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(3);
            cell.SetCellValue("限值(mm)");
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(4);
            cell.SetCellValue("最小值(mm)");
            cell.CellStyle = headerStyle;
            cell = Title.CreateCell(5);
            cell.SetCellValue("限值(mm)");
            cell.CellStyle = headerStyle;
            // The start and end labels feed the output file name, and lastMileage is passed to
            // SaveProfileDxf after the loop.
            string startMileageString = "";
            string endMileageString = "";
            var lastMileage = 0.0;
            // begin and end mark the block of sheet1 rows for the current profile. Body rows start
            // at 2, below the two header rows.
            int begin = 2;
            int end = begin;
            // These are running per-height minima of the left and right half-widths across all
            // profiles. They are seeded with double.MaxValue so any measured value replaces the
            // seed, and a height that never gets a value keeps MaxValue and is left blank in
            // sheet2.
            MathNet.Numerics.LinearAlgebra.Vector<double> leftMinGuagePoint = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(heightList.Count, double.MaxValue);
            MathNet.Numerics.LinearAlgebra.Vector<double> rightMinGuagePoint = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(heightList.Count, double.MaxValue);
            for (int i = 0; i < (mileageTagList is null ? 0 : mileageTagList.Count); i++)
            {
                var tag = mileageTagList.ElementAtOrDefault(i);

                // Invalid or missing tags are skipped without touching any sheet and without
                // raising the progress event, so the reported Complete count can jump by more than
                // one.
                if (tag is null || !tag.Valid) continue;
                Tag startTag = new Tag(tag.ColIndex, tag.FileIndex);
                // The slice is read between the tag's column and the next column, with the column
                // index capped at 4999.
                Tag endTag = new Tag(Math.Min(tag.ColIndex + 1, 4999), tag.FileIndex);
                // Any exception for one tag, including a null slice from FirstOrDefault, is caught
                // below and shown together with the tag's mileage; the loop then moves on to the
                // next tag.
                try
                {
                    var slices = scannerReaderFactory.GetUniformSlices(startTag, endTag);

                    Slice slice = slices?.FirstOrDefault();
                    slice.Mileage = tag.Mileage;
                    var mileageFormatString = tag.StartMileageFormatString;
                    // Only index 0 sets the start label, while every tag that reaches this point
                    // overwrites the end label.
                    if (i == 0)
                        startMileageString = mileageFormatString;
                    endMileageString = mileageFormatString;
                    lastMileage = tag.Mileage;
                    Profile profile = new Profile(projectDirectory, slice, projectDirectory.GuagePolyline, new Point2D(trackCenterX, trackCenterY), standardGauge, hasCatenary);
                    // AddToDxfCurveFit returns its results through out parameters. pointsList
                    // holds three values per height (distance, left half-width, right half-width),
                    // and the vault and catenary values feed columns 2 to 4. NaN means no value,
                    // which leaves the cell empty but bordered.
                    profile.AddToDxfCurveFit(mileageFormatString, heightList, leftLimitList, rightLimitList, profilePerRow, unit, defCircle, out var pointsList, hasCatenary, out var catenaryPullOut, out var catenaryVerDistance, out var vaultDistanceToTrack, trackCenterX, trackCenterY, leftSpecifiedHeightTolerance, rightSpecifiedHeightTolerance);
                    // Rows are placed by tag index (1 + i) rather than by a counter, so a skipped
                    // tag leaves its row missing instead of shifting later rows up.
                    var rows = sheet.CreateRow(1 + i);
                    cell = rows.CreateCell(0);
                    cell.SetCellValue(i + 1);
                    cell.CellStyle = headerStyle;

                    cell = rows.CreateCell(1);
                    cell.SetCellValue(mileageFormatString);
                    cell.CellStyle = dataStyle;

                    cell = rows.CreateCell(2);
                    if (!double.IsNaN(vaultDistanceToTrack))
                        cell.SetCellValue(vaultDistanceToTrack);
                    cell.CellStyle = dataStyle;


                    cell = rows.CreateCell(3);
                    // Catenary columns stay empty when hasCatenary is false, even if a number came
                    // back.
                    if (!double.IsNaN(catenaryVerDistance) && hasCatenary)
                        cell.SetCellValue(catenaryVerDistance);
                    cell.CellStyle = dataStyle;


                    cell = rows.CreateCell(4);
                    if (!double.IsNaN(catenaryPullOut) && hasCatenary)
                        cell.SetCellValue(catenaryPullOut);
                    cell.CellStyle = dataStyle;
                    for (int j = 0; j < heightList?.Count; j++)
                    {
                        cell = rows.CreateCell(5 + j * 3);
                        if (!double.IsNaN(pointsList[j * 3]))
                            cell.SetCellValue(pointsList[j * 3]);
                        cell.CellStyle = dataStyle;

                        cell = rows.CreateCell(6 + j * 3);
                        if (!double.IsNaN(pointsList[j * 3 + 1]))
                        {
                            cell.SetCellValue(pointsList[j * 3 + 1]);
                            // Only non-NaN half-widths update the minima, so NaN never enters the
                            // running minimum.
                            leftMinGuagePoint[j] = Math.Min(leftMinGuagePoint[j], pointsList[j * 3 + 1]);
                        }
                        cell.CellStyle = dataStyle;

                        cell = rows.CreateCell(7 + j * 3);
                        if (!double.IsNaN(pointsList[j * 3 + 2]))
                        {
                            cell.SetCellValue(pointsList[j * 3 + 2]);
                            rightMinGuagePoint[j] = Math.Min(rightMinGuagePoint[j], pointsList[j * 3 + 2]);
                        }
                        cell.CellStyle = dataStyle;
                    }
                    // Each profile block has two rows per limit (L and R) plus one vault row. With
                    // three limits and begin = 2, end is 8: rows 2–7 hold L1/R1 to L3/R3, row 8
                    // holds the vault height, and the next block starts at 9.
                    end = begin + leftLimitList.Count * 2;
                    // All rows of the block are created first, with styled columns 0 and 1,
                    // because the merges and GetRow calls below expect those rows to exist.
                    for (int r = begin; r <= end; r++)
                    {
                        var row = sheet1.CreateRow(r);
                        row.CreateCell(0).CellStyle = headerStyle;
                        row.CreateCell(1).CellStyle = headerStyle;
                    }

                    var row1 = sheet1.GetRow(begin);
                    cell = row1.CreateCell(0);
                    // The block label is the first character of the mileage string plus the
                    // 1-based sequence number, followed by the full mileage in parentheses on a
                    // new line. For a mileage string 'K5+100' as the third profile, this gives
                    // 'K3' and then '(K5+100)'.
                    string str = mileageFormatString.Substring(0, 1) + (i + 1).ToString("") + "\n(" + mileageFormatString + ")";
                    cell.SetCellValue(str);
                    cell.CellStyle = headerStyle;
                    sheet1.AddMergedRegion(new CellRangeAddress(begin, end, 0, 0));
                    cell = row1.CreateCell(1);
                    cell.SetCellValue(profileDescription);
                    cell.CellStyle = headerStyle;
                    sheet1.AddMergedRegion(new CellRangeAddress(begin, end, 1, 1));
                    for (int k = 0; k < leftLimitList?.Count; k += 1)
                    {
                        var row2 = sheet1.GetRow(begin + k * 2);
                        var row2cell = row2.CreateCell(2);
                        // Heights are shown in millimetres without decimals, so 1.25 m becomes
                        // '轨面高=1250mm'. Measured half-widths are likewise multiplied by 1000.
                        row2cell.SetCellValue("L" + (k + 1) + "(轨面高=" + (heightList[k] * 1000).ToString("0") + "mm)");
                        row2cell.CellStyle = headerStyle;

                        row2cell = row2.CreateCell(3);
                        if (!double.IsNaN(pointsList[k * 3 + 1]))
                        {
                            row2cell.SetCellValue(pointsList[k * 3 + 1] * 1000);
                        }
                        row2cell.CellStyle = headerDataStyle;

                        row2cell = row2.CreateCell(4);
                        // Limits are written as the caller's strings, not as numbers, so they
                        // appear exactly as given.
                        row2cell.SetCellValue(leftLimitList[k]);
                        row2cell.CellStyle = headerStyle;
                        var row3 = sheet1.GetRow(begin + k * 2 + 1);
                        var row3cell = row3.CreateCell(2);
                        row3cell.SetCellValue("R" + (k + 1) + "(轨面高=" + (heightList[k] * 1000).ToString("0") + "mm)");
                        row3cell.CellStyle = headerStyle;

                        row3cell = row3.CreateCell(3);
                        if (!double.IsNaN(pointsList[k * 3 + 2]))
                        {
                            row3cell.SetCellValue(pointsList[k * 3 + 2] * 1000);
                        }
                        row3cell.CellStyle = headerDataStyle;

                        row3cell = row3.CreateCell(4);
                        row3cell.SetCellValue(rightLimitList[k]);
                        row3cell.CellStyle = headerStyle;

                    }
                    // The last row of the block pairs the vault-to-rail clearance with valutLimt.
                    var row5 = sheet1.GetRow(end);
                    cell = row5.CreateCell(2);
                    cell.SetCellValue("拱顶至轨面净高(mm)");
                    cell.CellStyle = headerStyle;
                    cell = row5.CreateCell(3);
                    if (!double.IsNaN(vaultDistanceToTrack))
                    {
                        cell.SetCellValue(vaultDistanceToTrack * 1000);
                    }
                    cell.CellStyle = headerDataStyle;
                    cell = row5.CreateCell(4);
                    cell.SetCellValue(valutLimt);
                    cell.CellStyle = headerStyle;
                    // begin advances only after the whole block has been written; if an exception
                    // interrupts the block, the next profile starts at the same begin.
                    begin = end + 1;
                }
                catch (Exception e)
                {
                    YMessageBox.ShowWindow("里程 = " + tag.StartMileageFormatString + e.Message, "导出断面出错", true);
                }
                // Progress is raised after every valid tag, whether it succeeded or threw, and
                // Total is the full tag count.
                OnBatchProcessProfile?.Invoke(new Progress
                {
                    Complete = i + 1,
                    Total = mileageTagList.Count,
                    CurrentFile = tag.StartMileageFormatString
                });
            }
            // Statistics rows start at 2, one per limit, and pair the smallest half-width seen for
            // that height with the limit text. The height label keeps three decimals followed by a
            // literal 'm', as in '1.250m'.
            for (int j = 0; j < leftLimitList?.Count; j += 1)
            {
                var row4 = sheet2.CreateRow(2 + j);
                cell = row4.CreateCell(0);
                cell.CellStyle = headerStyle;
                cell = row4.CreateCell(1);
                cell.SetCellValue("L" + (j + 1) + "(轨面高=" + (heightList[j]).ToString("0.000m") + ")");
                cell.CellStyle = headerStyle;
                cell = row4.CreateCell(2);
                // The cell stays blank when no profile produced a value for that height, i.e. the
                // minimum is still MaxValue.
                if (!double.IsNaN(leftMinGuagePoint[j]) && leftMinGuagePoint[j] != double.MaxValue)
                    cell.SetCellValue(leftMinGuagePoint[j] * 1000);
                cell.CellStyle = headerDataStyle;
                cell = row4.CreateCell(3);
                cell.SetCellValue(leftLimitList[j]);
                cell.CellStyle = headerStyle;
                cell = row4.CreateCell(4);
                if (!double.IsNaN(rightMinGuagePoint[j]) && rightMinGuagePoint[j] != double.MaxValue)
                    cell.SetCellValue(rightMinGuagePoint[j] * 1000);
                cell.CellStyle = headerDataStyle;
                cell = row4.CreateCell(5);
                cell.SetCellValue(rightLimitList[j]);
                cell.CellStyle = headerStyle;

            }
            // Row 2 exists only if the loop above created it, which requires at least one entry in
            // leftLimitList. Its first cell receives the description for the merged column 0.
            var row6 = sheet2.GetRow(2);
            cell = row6.GetCell(0);
            cell.SetCellValue(profileDescription);
            cell.CellStyle = headerStyle;
            // The file name carries the first and last mileage labels, as in '定距平距(A至B).xls'.
            // File.Create overwrites an existing file of that name.
            using (var fs = File.Create(Path.Combine
                (projectDirectory.ReportsDirectory.FullName, "定距平距" + "(" + startMileageString + "至" + endMileageString + ")" + ".xls")))
            {
                book.Write(fs);
            }

            // SaveProfileDxf runs only after the workbook has been written, and it receives the
            // mileage of the last processed tag.
            SaveProfileDxf(lastMileage, false);
        }
        /// <summary>
        /// Heights, limits and offsets are in metres, while the sheet receives millimetres. The
        /// template's row count decides how many stations fit, because the loop stops at the first
        /// missing row.
        /// </summary>
        public static void CreateRailwayPlatformClearanceMeasureReport(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, HorizontalCurveForRailwayClearance curveForRailwayClearance,
            double trackCenterX, double trackCenterY, double intervalOfMileage = 5, double height = 1.25, double limit = 1.75, double minOffset = 0.1)
        {
            var scannerReaderFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus, 0);
            // At least two marked tags are required; with fewer, the method throws instead of
            // showing a message.
            if ((Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder)?.Count ?? 0) < 2)
                throw new Exception("里程未标记，请先标记里程再进行定距解算！");
            // The template is read from ReportTemplates under the application base directory, and
            // File.OpenRead throws if the file is missing.
            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportTemplates", "铁路站台限界测量记录表.xlsx");


            var curCount = 0;
            // allcount is only a progress total, computed from the starting interval. For example,
            // a 1000 m range at 5 m gives 200, with any fraction truncated toward zero.
            var allcount = (int)(curveForRailwayClearance.TotalMileage / intervalOfMileage);
            // Both results are filled by reference from each slice.
            double leftMeasureResult = 0, rightMeasureResult = 0;

            using (var fsTemplate = File.OpenRead(templatePath))
            {
                var workbook = new XSSFWorkbook(fsTemplate);

                var sheetMain = workbook.GetSheetAt(0);
                // Header cells this method has no data for are cleared to empty strings. The
                // template must already contain these rows and cells, since GetRow and GetCell
                // return null for ones that don't exist.
                sheetMain.GetRow(1).GetCell(1).SetCellValue("");
                var row3 = sheetMain.GetRow(2);
                row3.GetCell(1).SetCellValue(curveForRailwayClearance.Zone);
                row3.GetCell(4).SetCellValue(curveForRailwayClearance.TunnelOrBridgeName);
                row3.GetCell(6).SetCellValue("");
                row3.GetCell(5).SetCellValue("");

                var row4 = sheetMain.GetRow(3);
                row4.GetCell(1).SetCellValue("");
                row4.GetCell(3).SetCellValue(curveForRailwayClearance.TotalMileage);
                row4.GetCell(6).SetCellValue("");
                row4.GetCell(10).SetCellValue("");

                // cur is the station number and also offsets the target row from template row 6
                // (zero-based), so station 0 goes to row 6 and station 3 to row 9.
                int cur = 0;
                // The increment uses intervalOfMileage, which the loop body reassigns, so the step
                // length follows the segment type of the last station that matched a segment.
                for (double curMileage = curveForRailwayClearance.MinMileage; curMileage < curveForRailwayClearance.MaxMileage; curMileage += intervalOfMileage, cur++)
                {
                    var slice = scannerReaderFactory.GetUniformSliceAtMileage(curMileage);
                    var row = sheetMain.GetRow(6 + cur);
                    // Running out of template rows ends the report early rather than adding new
                    // rows.
                    if (row is null)
                    {
                        break;
                    }
                    // A station without a slice leaves its row untouched but still counts toward
                    // progress.
                    if (slice != null)
                    {
                        slice.CalculateRailwayPlatformHalfWidth(height, ref leftMeasureResult, ref rightMeasureResult, trackCenterX, trackCenterY, minOffset);
                        // A NaN left result skips the row. Because continue jumps straight to the
                        // loop increment, it also skips the progress counter for that station.
                        if (double.IsNaN(leftMeasureResult))
                        {
                            continue;
                        }
                        row.GetCell(0).SetCellValue(curMileage);
                        row.GetCell(1).SetCellValue(cur);
                        row.GetCell(2).SetCellValue(Math.Round(leftMeasureResult * 1000, 0));
                        row.GetCell(3).SetCellValue(Math.Round(rightMeasureResult * 1000, 0));
                        ICell LimitCell = row.GetCell(4);
                        double limitValue = double.NaN;

                        ICell useStateCell2 = row.GetCell(6);
                        useStateCell2.SetCellValue("");

                        ICell curveRadiusCell = row.GetCell(7);
                        ICell offsetCell = row.GetCell(8);
                        ICell curveTypeCell = row.GetCell(9);


                        // On a straight segment the limit is the plain value in millimetres, so
                        // 1.75 m gives 1750, and the step becomes 10 m.
                        if (curMileage >= curveForRailwayClearance.LineStartMileage && curMileage < curveForRailwayClearance.LineEndMileage)
                        {
                            //直线段的计算方法与曲线段的计算方法
                            intervalOfMileage = 10;
                            limitValue = limit * 1000;
                        }
                        // A curve segment widens the limit by 40500 / R plus OutTrackSuperHeight
                        // in mm divided by 1500 times the height in mm. With R = 1000,
                        // OutTrackSuperHeight 0.1 m and height 1.25 m: 1750 + 40.5 + 100 / 1500 *
                        // 1250 ≈ 1873.8, written as 1874. The step becomes 5 m.
                        if (curMileage >= curveForRailwayClearance.LeftCurveStartMileage && curMileage < curveForRailwayClearance.LeftCurveEndMileage)
                        {
                            intervalOfMileage = 5;
                            curveRadiusCell.SetCellValue(curveForRailwayClearance.LeftMinCurveRadius);
                            curveTypeCell.SetCellValue("曲线");
                            limitValue = limit * 1000 + 40500 / curveForRailwayClearance.LeftMinCurveRadius + curveForRailwayClearance.LeftCurveOutTrackSuperHeight * 1000 / 1500 * height * 1000;
                            offsetCell.SetCellValue(Math.Round(curveForRailwayClearance.LeftCurveOutTrackSuperHeight * 1000, 0));
                        }
                        // This test runs after the left-curve test, so a mileage inside both
                        // ranges takes the right-curve radius, offset and limit.
                        if (curMileage >= curveForRailwayClearance.RightCurveStartMileage && curMileage < curveForRailwayClearance.RightCurveEndMileage)
                        {
                            intervalOfMileage = 5;
                            curveRadiusCell.SetCellValue(curveForRailwayClearance.RightMinCurveRadius);
                            curveTypeCell.SetCellValue("曲线");
                            limitValue = limit * 1000 + 40500 / curveForRailwayClearance.RightMinCurveRadius + curveForRailwayClearance.RightCurveOutTrackSuperHeight * 1000 / 1500 * height * 1000;
                            offsetCell.SetCellValue(Math.Round(curveForRailwayClearance.RightCurveOutTrackSuperHeight * 1000, 0));
                        }
                        // If no segment matched, limitValue stays NaN, so the shortfall test below
                        // is false and column 5 stays empty.
                        LimitCell.SetCellValue(Math.Round(limitValue, 0));
                        // Column 5 gets the shortfall only when the left measurement is below the
                        // limit. For example, a limit of 1874 with a measured 1.860 m gives 14.
                        // Math.Round rounds exact halves to even.
                        if (leftMeasureResult * 1000 < limitValue)
                        {
                            row.GetCell(5).SetCellValue(Math.Round(limitValue - leftMeasureResult * 1000, 0));
                        }


                    }

                    curCount++;
                    // Progress is raised on every tenth counted station, so the final stations may
                    // not be reported.
                    if (curCount % 10 == 0)
                    {
                        OnBatchProcessProfile?.Invoke(new Progress
                        {
                            Complete = curCount,
                            Total = allcount,
                            CurrentFile = $"里程={curMileage:F3}",
                        });
                    }
                }
                // The file is written into the reports directory with the curve's StartEndMileage
                // in its name, and FileMode.Create overwrites an existing file.
                using (var fs = new FileStream(Path.Combine(projectDirectory.ReportsDirectory.FullName, "站台限界测量记录表" + "(" + curveForRailwayClearance.StartEndMileage + ")" + ".xlsx"), FileMode.Create)) // 写入到项目报表目录中
                {
                    workbook.Write(fs);
                }
            }
        }






        #endregion
    }
}
