/*
 * Exports synchronized scanner lines to LAS point-cloud files and optionally converts them to
 * Potree folders through an external converter. Three export paths end in the shared
 * SerializeToLas: a time window (ExportSpacePointCloudToLas), a list of time windows read from an
 * .xls sheet (BatchExportSpacePointCloudToLas), and a mileage range walked tag by tag
 * (BatchExportPseduoPointCloudToLas). SerializeToLas writes the header only when the target file
 * is missing and otherwise appends and patches counts and bounds, so callers delete old files
 * before the first write of a run. The static TotalLasFileCount, reset by two of the export paths,
 * chooses the part-file name. Two async helpers delete exported LAS files, Potree folders and
 * Potree annotation files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MathNet.Numerics.LinearAlgebra;
using NPOI.HSSF.UserModel;
using Talrodex.Core;
using Talrodex.ScannerService;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    /// <summary>
    /// Static helper with no instance state; progress events and the part counter are shared by
    /// every caller.
    /// </summary>
    public class Las
    {                                           

        /// <summary>
        /// Raised before an export loop begins; the matching ProgressEnded is raised from a finally
        /// block in each export path that raises this one.
        /// </summary>
        static public event Action ProgressStarted;          

        /// <summary>
        /// Carries Complete and Total in seconds for time-based exports and in mileage units for
        /// the mileage-based export.
        /// </summary>
        static public event Action<Progress> ProgressChanged; 

        static public event Action ProgressEnded;

        /// <summary>
        /// Runs one time-window export per data row of the first sheet, naming each output from the
        /// row's name and time cells.
        /// </summary>
        static public void BatchExportSpacePointCloudToLas(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus
            , Pos pos, CoordTransform initialTransform, LidarFormat format, string xlsFilePathName,bool segmentation = true, bool leftHandSystem = true, double maxHorDistance = 0.1, double maxVerDistance = 100
            , byte minIntensity = 5, byte maxIntensity = 245, int colSampleRatio = 1, int rowSampleRatio = 1)
        {
            // Fails before opening the workbook, so a bad path never reaches NPOI.
            if (!File.Exists(xlsFilePathName))
            {
                throw new Exception("文件不存在!");
            }
            // HSSFWorkbook reads the legacy binary .xls format only.
            var workbook =new HSSFWorkbook(new FileStream(xlsFilePathName, FileMode.Open));
            var sheet = workbook.GetSheetAt(0);
            var rows = sheet.LastRowNum + 1;
            // Row 0 is treated as a header and skipped; LastRowNum is zero-based, hence the +1.
            for (int i = 1; i < rows; i++)
            {
                var row = sheet.GetRow(i);
                // Column 0 holds the name, columns 3 and 4 the start and end times as text; a
                // missing row or cell throws here, outside the per-row try, and ends the whole
                // batch.
                var name = row.GetCell(0).StringCellValue;
                var sTime = row.GetCell(3).StringCellValue;
                var eTime = row.GetCell(4).StringCellValue;
                // Characters not allowed in Windows file names, plus space, are all replaced by
                // '_', so a name such as "K1 A/B" becomes "K1_A_B".
                List<char> invalids = new List<char>(){'\\', '/', '*', '?', '"', '<', '>', '|', ':',' ' };
                string new_name = invalids.Aggregate(name, (current, c) => current.Replace(c, '_'));
                string new_sTime = invalids.Aggregate(sTime, (current, c) => current.Replace(c, '_'));
                string new_eTime = invalids.Aggregate(eTime, (current, c) => current.Replace(c, '_'));
                // Rows whose time text cannot be parsed are skipped without any message.
                if (DateTime.TryParse(sTime,out var stdatetime)&& DateTime.TryParse(eTime, out var etdatetime))
                {
                    try
                    {
                        var lasfile = new_name + new_sTime + "to" + new_eTime;
                        // The window is widened by 5 s on each side, so a row from 10:00:00 to
                        // 10:01:00 exports 09:59:55 to 10:01:05.
                        stdatetime = stdatetime.AddSeconds(-5);
                        etdatetime = etdatetime.AddSeconds(5);
                        // The file name only takes effect when segmentation is false; with the
                        // default true, output goes to the per-scan-file LAS paths instead.
                        ExportSpacePointCloudToLas(projectDirectory, scannerWorkStatus, pos, initialTransform, format,
                            stdatetime, etdatetime, segmentation, leftHandSystem, maxHorDistance, maxVerDistance, minIntensity,
                            maxIntensity, colSampleRatio, rowSampleRatio, lasfile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }

        /// <summary>
        /// Exports every synchronized line whose GPS time, in local time, falls in the window,
        /// either into one LAS file or into one LAS file per scan file.
        /// </summary>
        static public void ExportSpacePointCloudToLas(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus
            ,Pos pos, CoordTransform initialTransform,LidarFormat format, DateTime startDateTime,DateTime endDateTime, bool segmentation = true, bool leftHandSystem = true, double maxHorDistance = 0.1, double maxVerDistance = 100
            , byte minIntensity = 5, byte maxIntensity = 245, int colSampleRatio = 1, int rowSampleRatio = 1
            ,string lasFileName = "")
        {
            // Only the Z+F scanner in one of the two IMU/INS continuous modes passes; anything
            // else gets a message and no output.
            if (scannerWorkStatus.ScannerType != Scanner.ZF || (scannerWorkStatus.ScanMode != ScanMode.ContinuousScanWithImuIns
                                        && scannerWorkStatus.ScanMode != ScanMode.StaticIntervalContinuousScanWithImuIns))
            {
                YMessageBox.ShowWindow("仅支持Z+F扫描仪，GNSS+IMU同步观测模式！",true);
                return;
            }

            // POS times are converted to local time before comparison, so the requested window
            // must lie inside the POS record or the method returns silently.
            if (pos.StartDateTime.ToLocalTime() > startDateTime|| pos.EndDateTime.ToLocalTime() < endDateTime)
            {
                return;
            } 
            MileageOrder mileageOrder = scannerWorkStatus.MileageOrder;
            // Zero keeps SerializeToLas on the plain file name until the point limit has been
            // reached twice.
            TotalLasFileCount = 0;
            try
            {
                // The ZfsReader is used only for its line count; line slices come from the reader
                // reached through ScannerReaderFactory.CurrentScannerReader.
                var zfs = new ZfsReader(projectDirectory.ScanDirectory, scannerWorkStatus);
                var readerFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);
                // When synchronization fails, the scan folder is opened in the shell so the user
                // can inspect it.
                if (!ScannerReaderFactory.CurrentScannerReader.Sync())
                {
                    YMessageBox.ShowWindow("同步出错,当前仅支持Z+F扫描仪导出3D点云!", "导出点云", true);
                    Process.Start(projectDirectory.ScanDirectory.FullName);
                    return;
                }
                if (!segmentation)
                {
                    // Overwritten below, since every branch builds the path inside the scan
                    // directory.
                    var lasFilePathName = projectDirectory.LasFile.FullName;
                    try
                    {
                        ProgressStarted?.Invoke();
                        var totalTimeSpan = endDateTime - startDateTime;
                        // Colons from the long time strings are replaced by '_' in the file name.
                        var timeRangeLasFileName = startDateTime.ToLongTimeString() + "to" + endDateTime.ToLongTimeString();
                        if (lasFileName== "")
                        {
                            lasFilePathName = Path.Combine(projectDirectory.ScanDirectory.FullName, timeRangeLasFileName.Replace(':', '_') + ".las");
                        }
                        else
                        {
                            lasFilePathName = Path.Combine(projectDirectory.ScanDirectory.FullName,  lasFileName+".las");
                        } 
                        try
                        {
                            // The old file must go because SerializeToLas appends to an existing
                            // file instead of rewriting it.
                            File.Delete(lasFilePathName);
                        }
                        catch (Exception ex)
                        {
                            YMessageBox.ShowWindow("无法删除文件：\n" + lasFilePathName + "\n" + ex.Message, "导出点云", true);
                            return;
                        }

                        var sliceList = new List<Slice>();
                        var slice1 = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(500, pos, initialTransform, mileageOrder, true, leftHandSystem);
                        var slice2 = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(zfs.Lines - 500, pos, initialTransform, mileageOrder, true, leftHandSystem);
                        var sampledSeconds = (slice2.GPSTime - slice1.GPSTime).TotalSeconds; 
                        var estimateLines = zfs.Lines - 500-500; 
                        for (int i = (int)((startDateTime.ToUniversalTime()-slice1.GPSTime).TotalSeconds/sampledSeconds*estimateLines); i < zfs.Lines; i++)
                        {
                            var slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(i, pos, initialTransform, mileageOrder, true, leftHandSystem);
                            // A null slice ends the scan; the slices gathered so far are still
                            // written after the loop.
                            if (slice == null)
                            {
                                YMessageBox.ShowWindow("扫描线为空！导出3D点云失败！",true);
                                break;
                            }

                            var sliceGpsTime = slice.GPSTime.ToLocalTime();
                            if (sliceGpsTime < startDateTime)
                            {
                                //其后第50条扫描线仍早于起始时间时才跳过这50条
                                if (ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(i + 50, pos, initialTransform, mileageOrder, false, leftHandSystem)?.GPSTime.ToLocalTime() < startDateTime) i += 50;
                                continue;
                            }

                            // Lines are read in time order, so the first line past the end stops
                            // the loop.
                            if (sliceGpsTime > endDateTime)
                            {
                                break;
                            }


                            sliceList.Add(slice); 
                            // Slices are flushed every 5000 to bound memory; each flush appends to
                            // the same file.
                            if (sliceList.Count == 5000)
                            {
                                SerializeToLas(lasFilePathName, sliceList, maxHorDistance, maxVerDistance, minIntensity, maxIntensity, colSampleRatio, rowSampleRatio);
                                sliceList.Clear();
                            }
                            // The count passes 500 once per 5000-slice batch, so progress is
                            // reported about once per batch, in seconds elapsed since the start
                            // time.
                            if (sliceList.Count == 500)
                            {
                                var span = slice.GPSTime.ToLocalTime() - startDateTime;
                                ProgressChanged?.Invoke(new Progress { Complete = (int)span.TotalSeconds, Total = (int)totalTimeSpan.TotalSeconds, CurrentFile = lasFilePathName });
                            }
                        }
                        // Writes the remainder; SerializeToLas returns at once on an empty list.
                        SerializeToLas(lasFilePathName, sliceList, maxHorDistance, maxVerDistance, minIntensity, maxIntensity, colSampleRatio, rowSampleRatio);
                        ExportPorteeFile(lasFilePathName, format);
                        sliceList.Clear();
                    }
                    finally
                    {
                        ProgressEnded?.Invoke();
                    }

                }

                if (segmentation)
                {
                    try
                    {
                        ProgressStarted?.Invoke();
                        // Holds the time of the last line read, used for progress and to detect
                        // the window end after each file.
                        var datetime =startDateTime;
                        var totalTimeSpan = endDateTime -startDateTime;
                        // A null ScanFiles makes the comparison false and the loop does not run.
                        for (var j = 0; j < projectDirectory.ScanFiles?.Count; j++)
                        {

                            // Scan file j is taken to cover lines j*5000 to j*5000+4999 of the
                            // synchronized stream.
                            var startIndex = j * 5000;
                            var endIndex = (j + 1) * 5000 - 1;
                            var sliceList = new List<Slice>();
                            for (var i = startIndex; i <= endIndex; i++)
                            {
                                 
                                var slice = ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(i, pos, initialTransform, mileageOrder, true, leftHandSystem);
                                if (slice == null)
                                {
                                    YMessageBox.ShowWindow("扫描线为空！导出3D点云失败！",true);
                                    break;
                                }
                                datetime = slice.GPSTime.ToLocalTime();
                                if (datetime < startDateTime)
                                {
                                    //其后第50条扫描线仍早于起始时间时才跳过这50条
                                    if (ScannerReaderFactory.CurrentScannerReader.GetSyncSlice(i + 50, pos, initialTransform, mileageOrder, false, leftHandSystem)?.GPSTime.ToLocalTime() < startDateTime) i += 50;
                                    continue;
                                }
                                if (datetime > endDateTime)
                                {
                                    // Forcing i to the last index ends the inner loop after this
                                    // slice is added, so the first line past the end is kept.
                                    i = endIndex;
                                }
                                sliceList.Add(slice);
 
                            }
                            // Files with no line in the window are skipped before deletion, so
                            // their earlier LAS output stays on disk.
                            if (sliceList.Count == 0)
                            {
                                continue; //该扫描文件无时间段内的扫描线，保留其点云文件
                            }
                            // Each scan file gets its own default LAS path, deleted first because
                            // SerializeToLas appends.
                            var lasFilePathName = ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[j].ScanFilePathName.FullName);
                            try
                            {
                                File.Delete(lasFilePathName);
                            }
                            catch 
                            {
                                YMessageBox.ShowWindow("无法删除文件：\n" + lasFilePathName, "导出点云", true);
                                return;
                            }
                            SerializeToLas(lasFilePathName, sliceList, maxHorDistance, maxVerDistance, minIntensity, maxIntensity, colSampleRatio, rowSampleRatio);
                            ExportPorteeFile(lasFilePathName, format);
                            sliceList.Clear();
                            var span = datetime - startDateTime;
                            ProgressChanged?.Invoke(new Progress { Complete = (int)span.TotalSeconds, Total = (int)totalTimeSpan.TotalSeconds, CurrentFile = datetime.ToLongTimeString() });
                            // Once a file has passed the end time, no later file can hold lines in
                            // the window, so the loop stops with a completion message.
                            if (datetime > endDateTime)
                            {
                                YMessageBox.ShowWindow("导出分段点云完毕!\n" + startDateTime.ToString("yyyy-M-d HH:mm:ss") + "到" + endDateTime.ToString("yyyy-M-d HH:mm:ss"), true);

                                break;
                            }
                        }
                    }
                    finally
                    {
                        ProgressEnded?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from any step above, including reader construction, and shows
                // the full exception text.
                YMessageBox.ShowWindow("导出点云出错：\n" + ex.ToString(), "导出点云", true);
            }
        }

        /// <summary>
        /// Exports the range between two mileages by walking consecutive interpolated tags and
        /// writing the uniform slices between each pair.
        /// </summary>
        static public void BatchExportPseduoPointCloudToLas(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus
            , Pos pos, CoordTransform initialTransform, bool segmentation, LidarFormat format, double maxHorDistance, double maxVerDistance
            , double minIntensity, double maxIntensity, bool leftHandSystem, int colSampleRatio = 1, int rowSampleRatio = 1
            , double startMileage = double.MinValue, double endMileage = double.MaxValue)
        {
            // The project-wide LAS file is deleted in every mode, even when segmentation writes
            // only per-file outputs.
            var lasFilePathName = projectDirectory.LasFile.FullName;
            // Zero keeps the plain file name until the point limit has been reached twice.
            TotalLasFileCount = 0;
            try
            {
                File.Delete(lasFilePathName);
            }
            catch
            {
                YMessageBox.ShowWindow( "无法删除文件：\n" + lasFilePathName
                    , "导出点云", true);
                return;
            }

            var readerFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);
            try
            {
                ProgressStarted?.Invoke();
                // An empty tag list makes Min throw here; ProgressEnded still fires from the
                // finally block.
                var tagList = Tag.LoadTagFile(projectDirectory.ScanDirectory, scannerWorkStatus.ScanOrder);
                // The requested range is clipped to the mileages the tags actually cover.
                startMileage = Math.Max(startMileage, tagList.Min(tag => tag.Mileage));
                endMileage = Math.Min(endMileage, tagList.Max(tag => tag.Mileage));
                var interpolatedTags = Tag.InterpolateTagByMileage(tagList, scannerWorkStatus.MileageOrder, startMileage, endMileage);
                if (interpolatedTags == null || interpolatedTags.Any() == false)
                {
                    return;
                }

                // Clears the LAS file of the scan file holding the first tag, since writing starts
                // there and SerializeToLas appends.
                File.Delete(ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[interpolatedTags.First().FileIndex].ScanFilePathName.FullName));
                for (var i = 0; i < interpolatedTags.Count; i++)
                {
                    var firstTag = interpolatedTags.ElementAtOrDefault(i);
                    // ElementAtOrDefault yields null past the end, so the last tag pairs with null
                    // and ends the loop below.
                    var lastTag = interpolatedTags.ElementAtOrDefault(i + 1);
                    try
                    {
                        if (firstTag == null || lastTag == null)
                        {
                            // At the last tag, the scan file still open in segmented mode gets its
                            // Potree conversion before the loop ends.
                            if (segmentation)
                            {
                                ExportPorteeFile(ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[firstTag.FileIndex].ScanFilePathName.FullName), format);
                            }
                            break;
                        }
                        // A continue here skips the file-change handling and progress report for
                        // this pair.
                        if (firstTag.Mileage < startMileage)
                        {
                            continue;
                        }
                        if (lastTag.Mileage > endMileage)
                        {
                            break;
                        }

                        // Slices between two tags land in the scan file of the first tag when
                        // segmented.
                        var sliceList = readerFactory.GetUniformSlices(firstTag,lastTag, leftHandSystem, pos, initialTransform);
                        if (segmentation)
                        {
                            SerializeToLas(ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[firstTag.FileIndex].ScanFilePathName.FullName), sliceList, maxHorDistance, maxVerDistance, minIntensity, maxIntensity, colSampleRatio, rowSampleRatio);
                        }
                        else
                        {
                            SerializeToLas(lasFilePathName, sliceList, maxHorDistance, maxVerDistance, minIntensity, maxIntensity, colSampleRatio, rowSampleRatio);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing pair is reported with its ring numbers and the loop goes on to
                        // the next pair.
                        YMessageBox.ShowWindow("导出点云时发生错误:"+ firstTag?.RingNumber.ToString("") + "-" + lastTag?.RingNumber.ToString("") + "\n" + ex.Message);
                    }

                    // When the next tag sits in another scan file, that file's old LAS is cleared
                    // before it receives slices, and the finished file is converted.
                    if (firstTag.FileIndex != lastTag.FileIndex)
                    {
                        File.Delete(ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[lastTag.FileIndex].ScanFilePathName.FullName));
                        if (segmentation)
                        {
                            ExportPorteeFile(ScanDirectoryInfo.DefaultLasFilePathName(projectDirectory.ScanFiles[firstTag.FileIndex].ScanFilePathName.FullName), format);
                        }
                    }
                    // With start 100, end 300 and a first tag at 250 in a non-Decrease order,
                    // Complete is 50 of a Total of 200.
                    var span = scannerWorkStatus.MileageOrder == MileageOrder.Decrease ? lastTag.Mileage - startMileage : endMileage - firstTag.Mileage;
                    ProgressChanged?.Invoke(new Progress { Complete = (int)span, Total = (int)(endMileage - startMileage), CurrentFile = firstTag.MiddleMileageFormatString });
                }
                if (!segmentation)
                {
                    // A plain Las format skips the call, so no stale Potree folder is removed for
                    // the project-wide file.
                    if (format == LidarFormat.LasPotree || format == LidarFormat.Potree)
                    {
                        ExportPorteeFile(lasFilePathName, format);
                    }
                }
            }
            finally
            {
                ProgressEnded?.Invoke();
            }
        }

        /// <summary>
        /// Appends the filtered points of the slices to a LAS 1.1 point format 0 file, creating the
        /// 227-byte header first when the file is missing, then patches the point count and
        /// bounding box.
        /// </summary>
        static public void SerializeToLas(string lasFilePathName, List<Slice> sliceList, double maxHorDistance, double maxVerDistance
            , double minIntensity, double maxIntensity, int colSampleRatio = 1, int rowSampleRatio = 1, double minRangeSquare = 0.09
            , long maxPointNumberOfLasFile = 4000000000)
        {
            if (sliceList == null || sliceList.Count == 0)
            {
                return;
            }
            // Only the first slice decides between 3D output and 2D mileage output for the whole
            // list and for the header tag.
            var has3DInf = sliceList.FirstOrDefault()?.CoordXYZ != null;
            // With the counter above 1, output goes to a sibling such as name.part2.las; at 0 or 1
            // the given name is used.
            lasFilePathName = TotalLasFileCount <= 1 ? lasFilePathName : Path.Combine(Path.GetDirectoryName(lasFilePathName), Path.GetFileNameWithoutExtension(lasFilePathName) + ".part" + TotalLasFileCount + ".las");
            // The header is written only for a new file; an existing file keeps its scale, offsets
            // and running totals.
            if (!File.Exists(lasFilePathName))
            {
                BinaryWriter writer = null;
                try
                {
                    var dir = Path.GetDirectoryName(lasFilePathName);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    writer = new BinaryWriter(File.Open(lasFilePathName, FileMode.Create, FileAccess.Write),
                        System.Text.Encoding.ASCII);
                    string lasFileSignature = "LASF";
                    // Fields go out little-endian from BinaryWriter; their sizes sum to the 227
                    // bytes given as header size below.
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(lasFileSignature)); // 文件签名，4个字节，正常应该为LASF字符串
                    ushort fileSourceId = 0;
                    writer.Write(fileSourceId); // 文件源ID，2个字节，对于点云数据来说，g反映的是航带号,但是后期观测独立地物的点云数据的时候，也会使用，g代表该点云数据对应的模块类型
                    ushort globalEncoding = 0;
                    writer.Write(globalEncoding); // branch.globalEncoding，2个字节，点云全局特征参数，第 0位： 表示GPSTime1表示 GPS Week Time,0表示Adjusted Standard GPS Time;
                                                  // 第 1位：1表示波形数据包是以内部数据包（Internal Waveform data）写入文件;
                                                  // 第 2位：1表示使用浮沉波形位置;0的时候表示使用偏移波形位置;
                                                  // 第 3位：- 1表示使用外部波形包；0表示波形包存储在同一LAS文件中
                    uint projectId1 = 0;
                    writer.Write(projectId1); // Project ID 工程ID 数字编码 4个字节 安置了点云的工程代码 没有的话置0
                    ushort projectId2 = 0;
                    writer.Write(projectId2);
                    ushort projectId3 = 0;
                    writer.Write(projectId3);
                    // These 8 ASCII bytes fill the last part of the project ID and mark the file
                    // as 3D or 2D data.
                    string projectId4 = has3DInf ? "MOBILE3D" : "MOBILE2D";
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(projectId4));
                    // Version 1.1 is written as two single bytes.
                    byte versionBig = 1;
                    writer.Write(versionBig); //BIG版本
                    byte verSionSmall = 1;
                    writer.Write(verSionSmall); //Small版本
                    string systemId = "TALRODEX SOFTWARE CONTOSO GEOSPATIAL";
                    // Only the first 32 bytes are written, so the string must be at least 32
                    // characters or Write throws.
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(systemId), 0, 32);
                    string softWareId = "TALRODEX SOFTWARE CONTOSO GEOSPATIAL";
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(softWareId), 0, 32);
                    ushort creationDay = (ushort)(DateTime.Now.DayOfYear);
                    writer.Write(creationDay);
                    ushort creationYear = (ushort)DateTime.Now.Year;
                    writer.Write(creationYear);
                    // With no variable-length records, point data starts right after the header,
                    // so the offset equals the header size.
                    ushort headerSize = 227;
                    writer.Write(headerSize);
                    int offsetTopointdata = 227;
                    writer.Write(offsetTopointdata);
                    int numOfVariableLengthRecord = 0;
                    writer.Write(numOfVariableLengthRecord);
                    // Point format 0 has a 20-byte record: XYZ as three ints, intensity, one flag
                    // byte, classification, scan angle, user data and point source ID.
                    byte pointType = 0;
                    writer.Write(pointType);
                    ushort pointDataRecordLength = 20; //点记录长度
                    writer.Write(pointDataRecordLength);
                    // Declared as int, so it fills 4 bytes at offset 107, where the count is read
                    // back and patched.
                    var numofPointRecords = 0; //总的点数
                    writer.Write(numofPointRecords);
                    int numOfPointsByReturn1 = 0;
                    int numOfPointsByReturn2 = 0;
                    int numOfPointsByReturn3 = 0;
                    int numOfPointsByReturn4 = 0;
                    int numOfPointsByReturn5 = 0;
                    writer.Write(numOfPointsByReturn1);
                    writer.Write(numOfPointsByReturn2);
                    writer.Write(numOfPointsByReturn3);
                    writer.Write(numOfPointsByReturn4);
                    writer.Write(numOfPointsByReturn5);

                    // Coordinates are stored as integers in units of 0.0001, so the rounded
                    // offsets below keep them within int range for about ±214 km.
                    var xScaleFactor0 = 0.0001;
                    var yScaleFactor0 = 0.0001;
                    var zScaleFactor0 = 0.0001;
                    var xOffset0 = 0.0;
                    var yOffset0 = 0.0;
                    var zOffset0 = 0.0;
                    if (!has3DInf)
                    {
                        xOffset0 = 0;
                        // In 2D mode Y holds mileage, so its offset is the first slice's mileage
                        // truncated to whole thousands: 12345.6 becomes 12000.
                        yOffset0 = ((int)sliceList.FirstOrDefault().Mileage) / 1000 * 1000;
                        zOffset0 = 0;
                    }
                    else
                    {
                        // Offsets are the first slice's mean coordinate truncated to whole
                        // hundreds: a mean X of 512345.6 gives 512300.
                        xOffset0 = ((int)sliceList.FirstOrDefault().CoordXYZ.Column(0).Average()) / 100 * 100;
                        yOffset0 = ((int)sliceList.FirstOrDefault().CoordXYZ.Column(1).Average()) / 100 * 100;
                        zOffset0 = ((int)sliceList.FirstOrDefault().CoordXYZ.Column(2).Average()) / 100 * 100;
                    }
                    writer.Write(xScaleFactor0);
                    writer.Write(yScaleFactor0);
                    writer.Write(zScaleFactor0);
                    writer.Write(xOffset0); //尺度因子和偏移量6*8
                    writer.Write(yOffset0);
                    writer.Write(zOffset0);

                    // Inverted sentinels make the first appended point replace each bound.
                    var maximumX0 = double.MinValue;
                    var minimumX0 = double.MaxValue;
                    var maximumY0 = double.MinValue;
                    var minimumY0 = double.MaxValue;
                    var maximumZ0 = double.MinValue;
                    var minimumZ0 = double.MaxValue;
                    writer.Write(maximumX0);
                    writer.Write(minimumX0);
                    writer.Write(maximumY0);
                    writer.Write(minimumY0);
                    writer.Write(maximumZ0);
                    writer.Write(minimumZ0);

                    writer.Close(); //关闭文件流
                }
                catch (Exception)
                {
                    writer?.Close();
                    throw;
                }
            }

            // Reading the header back lets repeated calls on one file keep adding to the same
            // count and bounds.
            var reader = new BinaryReader(File.OpenRead(lasFilePathName), System.Text.Encoding.ASCII);
            // 107 is the byte count of the fields written before the point count, from the
            // signature through the record length.
            reader.ReadBytes(107); //前107个字节跳过
            var myNumofPointRecords = reader.ReadUInt32(); //总的点数
            reader.ReadBytes(20); //跳过按回波统计的点数
            double xScaleFactor = reader.ReadDouble();
            double yScaleFactor = reader.ReadDouble();
            double zScaleFactor = reader.ReadDouble();
            double xOffset = reader.ReadDouble();
            double yOffset = reader.ReadDouble();
            double zOffset = reader.ReadDouble(); //尺度因子和偏移量6*8
            double maximumX = reader.ReadDouble();
            double minimumX = reader.ReadDouble();
            double maximumY = reader.ReadDouble();
            double minimumY = reader.ReadDouble();
            double maximumZ = reader.ReadDouble();
            double minimumZ = reader.ReadDouble(); //边界盒6*8                          
            reader.Close(); //关闭文件流


            // Points are appended after any existing records, so several slice batches can share
            // one file.
            var writer2 = new BinaryWriter(File.Open(lasFilePathName, FileMode.Append, FileAccess.Write));

            // colSampleRatio keeps every n-th slice and rowSampleRatio every n-th point within a
            // slice; 1 keeps all.
            for (var i = 0; i < sliceList.Count; i += colSampleRatio)
            {
                var slice = sliceList[i];
                Vector<double> x, y, z;
                if (!has3DInf)
                {
                    // In 2D mode the profile's horizontal coordinate becomes X, its vertical
                    // coordinate becomes Z, and every point of a slice gets the slice mileage as
                    // Y.
                    x = slice.CoordX;
                    y = Vector<double>.Build.Dense(slice.ScanPointNumber, slice.Mileage);
                    z = slice.CoordY;
                }
                else
                {
                    x = slice.CoordXYZ?.Column(0) ;
                    y = slice.CoordXYZ?.Column(1);
                    z = slice.CoordXYZ?.Column(2);
                }
                // Slices without coordinates are skipped rather than failing the batch.
                if(x != null && y!=null && z != null)
                {
                    var cordX = slice.CoordX;
                    var cordY = slice.CoordY;
                    var intensity = slice.Intensity;
                    // Missing classification yields class 0 for every point.
                    var type = slice.Classification == null ? new byte[slice.ScanPointNumber] : slice.Classification;
                    for (var j = 0; j < slice.ScanPointNumber; j += rowSampleRatio)
                    {
                        // Filtering uses the slice's own profile coordinates, not the output
                        // coordinates.
                        var horDistance = cordX[j];
                        var verDistance = cordY[j];
                        var square = (horDistance * horDistance) + (verDistance * verDistance);
                        // Points outside the distance limits or within 0.3 m of the origin (0.3
                        // squared is the default 0.09) are dropped.
                        if (Math.Abs(horDistance) > maxHorDistance || Math.Abs(verDistance) > maxVerDistance || square < minRangeSquare)
                        {
                            continue;
                        }
                        // Intensity is truncated to ushort before the range check and is stored in
                        // that form.
                        var intensity2 = (ushort)intensity[j];
                        if (intensity2 < minIntensity || intensity2 > maxIntensity)
                        {
                            continue;
                        }
                        myNumofPointRecords++;
                        var x2 = x[j];
                        var y2 = y[j];
                        var z2= z[j];
                        // Bounds track real-world coordinates before quantization, as LAS stores
                        // them.
                        maximumX = x2 > maximumX ? x2 : maximumX;
                        minimumX = x2 < minimumX ? x2 : minimumX;
                        maximumY = y2 > maximumY ? y2 : maximumY;
                        minimumY = y2 < minimumY ? y2 : minimumY;
                        maximumZ = z2 > maximumZ ? z2 : maximumZ;
                        minimumZ = z2 < minimumZ ? z2 : minimumZ;
                        // A point at X 512350.1234 with offset 512300 and scale 0.0001 is stored
                        // as 501234.
                        var geoX2 = (int)(((x2 - xOffset) / xScaleFactor));  //第1个字节，4个字节长,二进制整数
                        var geoY2 = (int)(((y2 - yOffset) / yScaleFactor));  //第2个字节，4个字节长,二进制整数
                        var geoZ2 = (int)(((z2 - zOffset) / zScaleFactor));  //第3个字节，4个字节长,二进制整数
                        // The space char is 1 byte with this writer's default encoding and the int
                        // is 4, so 4+4+4+2+1+1+4 gives the 20-byte record declared in the header.
                        char reserved = ' '; //第7个字节，1个字节长，属性信息
                        var joinNm2 = 0; //第8个字节，1个字节长，属性信息
                        writer2.Write(geoX2);
                        writer2.Write(geoY2);
                        writer2.Write(geoZ2);
                        writer2.Write(intensity2);
                        writer2.Write(reserved);
                        writer2.Write(type[j] );
                        writer2.Write(joinNm2);
                    }

                }
            }
            writer2.Close(); //关闭文件流

            // Patches the header in place: the point count at byte 107 and the bounds at byte 179,
            // which is 107 plus 4 for the count, 20 for the return counts and 48 for scales and
            // offsets.
            var stream = File.OpenWrite(lasFilePathName);
            stream.Seek(107, SeekOrigin.Begin);
            stream.Write(BitConverter.GetBytes(myNumofPointRecords), 0, 4);
            stream.Seek(179, SeekOrigin.Begin);
            stream.Write(BitConverter.GetBytes(maximumX), 0, 8);
            stream.Write(BitConverter.GetBytes(minimumX), 0, 8);
            stream.Write(BitConverter.GetBytes(maximumY), 0, 8);
            stream.Write(BitConverter.GetBytes(minimumY), 0, 8);
            stream.Write(BitConverter.GetBytes(maximumZ), 0, 8);
            stream.Write(BitConverter.GetBytes(minimumZ), 0, 8);
            stream.Close();

            // Reaching the limit raises the shared counter, which changes the name SerializeToLas
            // picks on its next call.
            if (myNumofPointRecords >= maxPointNumberOfLasFile) //点数(LAS头中为32位无符号整数)达到上限后写入下一分块文件
            {
                TotalLasFileCount++;
            }
        }

        /// <summary>
        /// Applies the chosen output format to an already written LAS file; the Potree folder sits
        /// beside it, named after the file with .potree.
        /// </summary>
        static public void ExportPorteeFile(string lasFilePathName, LidarFormat format)
        {
            var path = Path.GetDirectoryName(lasFilePathName);
            var outFile = Path.Combine(path,Path.GetFileNameWithoutExtension(lasFilePathName) + ".potree");
            switch (format)
            {
                case LidarFormat.Las:
                    // A Las-only export removes any Potree folder left from an earlier run.
                    if (Directory.Exists(outFile)) Directory.Delete(outFile, true);
                    return;
                case LidarFormat.LasPotree:
                    CreatePotree(lasFilePathName, outFile);
                    return;
                case LidarFormat.Potree:
                    CreatePotree(lasFilePathName, outFile);
                    // For Potree-only output the LAS is removed after conversion and kept for
                    // LasPotree.
                    File.Delete(lasFilePathName);
                    return; 
            }
        }

        /// <summary>
        /// Runs the bundled converter synchronously; both paths are passed relative to a working
        /// directory set to the LAS file's folder.
        /// </summary>
        static private void CreatePotree(string  file, string outFile)
        {

            // The converter is expected in a potree subfolder of the application base directory.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "potree", "PotreeConverter.exe");

            var arguments = "\"./" + Path.GetFileName(file) + "\" -o \"./" + Path.GetFileName(outFile) + "\"";

            var psi = new ProcessStartInfo(exe, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(file),
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };

            using (Process process = new Process())
            {
                process.OutputDataReceived += ProcessOnOutputDataReceived;
                process.ErrorDataReceived += ProcessOnErrorDataReceived;
                process.Exited += ProcessOnExited;
                process.StartInfo = psi;
                try
                {
                    process.Start();
                }
                catch (Exception e)
                {
                    // A start failure is shown and the caller continues as if conversion had
                    // finished.
                    YMessageBox.ShowWindow("生成三维点云失败！\n" + e.Message, true);
                    return;
                }

                // Blocks the calling export until the converter exits, so callers can delete the
                // LAS file right after.
                process?.WaitForExit();
            }
        }

        /// <summary>
        /// Asks for confirmation, then on a worker task deletes the project LAS and Potree folder
        /// followed by each scan file's LAS and Potree folder.
        /// </summary>
        static public async void ClearLasAndPotree(ProjectDirectory projectDirectory)
        {
            var viewResult = YMessageBox.ShowWindow("请确认：删除所有.las文件？", "清除点云", MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (viewResult == true)
            {
                await Task.Run(()=>
                {
                    var allLasPathName = projectDirectory.LasFile.FullName;
                    var potreeDir = projectDirectory.PotreeFile;
                    // Each deletion has its own try, so one failure is reported and the rest still
                    // run.
                    try
                    {
                        if (File.Exists(allLasPathName))
                        {
                            File.Delete(allLasPathName);
                        }
                        if (potreeDir != null && potreeDir.Exists)
                        {
                            potreeDir.Delete(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        YMessageBox.ShowWindow("删除all.las和all.potree文件夹失败！\n"
                                                              + "文件位置=" + projectDirectory.ScanDirectory.FullName
                                                              + "\n" + ex.Message, true);
                    }
                    for (var i = 0; i < projectDirectory?.ScanFiles.Count; i++)
                    {
                        var tlsScanFilePath = projectDirectory.ScanFiles[i].ScanFilePathName.FullName;
                        var lasPathName = ScanDirectoryInfo.DefaultLasFilePathName(tlsScanFilePath);

                        // The folder name mirrors the one ExportPorteeFile builds from the LAS
                        // path.
                        var potreeDirName = Path.Combine(Path.GetDirectoryName(lasPathName), Path.GetFileNameWithoutExtension(lasPathName) + ".potree");

                        try
                        {
                            if (File.Exists(lasPathName))
                            {
                                File.Delete(lasPathName);
                            }
                        }
                        catch (Exception ex)
                        {
                            YMessageBox.ShowWindow("删除点云las文件失败！\n"
                                                                  + "文件位置=" + lasPathName
                                                                  + "\n" + ex.Message, true);
                        }
                        try
                        {
                            if (Directory.Exists(potreeDirName))
                            {
                                var di = new DirectoryInfo(potreeDirName);
                                di.Delete(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            YMessageBox.ShowWindow("删除点云potree文件夹失败！\n"
                                                                  + "文件位置=" + potreeDirName
                                                                  + "\n" + ex.Message, true);
                        }
                    }
                    // Shown after the loop even if some deletions failed.
                    YMessageBox.ShowWindow("清除点云完毕！", true);

                });
            }
        }

        /// <summary>
        /// Asks for confirmation, then on a worker task deletes annotations.json inside each scan
        /// file's Potree folder.
        /// </summary>
        static public async void ClearPotreeAnnotation(ProjectDirectory projectDirectory)
        {
            var viewResult = YMessageBox.ShowWindow("请确认：删除所有点云注记文件？", "清除点云注记", MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (viewResult == true)
            {
                await Task.Run(() =>
                {
                    var path = projectDirectory.PotreeFile;
                    for (var i = 0; i < projectDirectory?.ScanFiles.Count; i++)
                    {
                        var scanFile = projectDirectory.ScanFiles[i];
                        var tlsScanFilePath = scanFile.ScanFilePathName.FullName;
                        var scanFileName = scanFile.Name;
                        // Here the folder is built from the scan file's Name, not from its default
                        // LAS path.
                        var annotFilePath = Path.Combine(Path.Combine(Path.GetDirectoryName(tlsScanFilePath), scanFileName + ".potree"), "annotations.json");
                        var fileInfo = new FileInfo(annotFilePath);
                        try
                        {
                            if (fileInfo.Exists)
                            {
                                File.Delete(fileInfo.FullName);
                            }
                        }
                        catch (Exception ex)
                        {
                            YMessageBox.ShowWindow("删除点云注记文件失败！\n"
                                                                  + "文件位置=" + annotFilePath
                                                                  + "\n" + ex.Message, true);
                        }
                    }
                    YMessageBox.ShowWindow("清除点云注记完毕！", true);
                });
            }
        }

        /// <summary>
        /// Writes a blank console line when the converter process exits.
        /// </summary>
        static private void ProcessOnExited(object sender, EventArgs e)
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Echoes converter error output lines to the console.
        /// </summary>
        static private void ProcessOnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }
        /// <summary>
        /// Echoes converter standard output lines to the console.
        /// </summary>
        static private void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }
        /// <summary>
        /// Part counter shared by all export calls; SerializeToLas reads it for naming and raises
        /// it when a file reaches the point limit.
        /// </summary>
        static private uint TotalLasFileCount { get; set; } = 1;
    }
}
