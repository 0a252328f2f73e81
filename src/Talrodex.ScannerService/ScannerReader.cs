/*
 * Reads laser profile lines from .zfs scan files by global line number and turns tagged intervals
 * into slices. ZfsReader reads only each file's header when built and later seeks straight to a
 * requested line, returning null outside the scanned range. The factory loads the tags, builds the
 * reader and stores it in the static CurrentScannerReader, which each new factory replaces. Slices
 * between two tags get mileages interpolated from the tags, while GetSyncSlice takes mileage and
 * world coordinates from a trajectory at the line's GPS time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Talrodex.Core;

namespace Talrodex.ScannerService
{
    /// <summary>
    /// 扫描数据读取
    /// </summary>
    public abstract class ScannerReader
    {
        public abstract bool Sync();

        public abstract Slice GetSyncSlice(int lineIndex, Pos pos, CoordTransform initialTransform, MileageOrder mileageOrder, bool with3D = true, bool leftHandSystem = true);
    }

    /// <summary>
    /// Z+F扫描文件(.zfs)读取：文件头为"ZFS1"、每线点数(int)、起始角(double,度)、角度间隔(double,度)；
    /// 其后每条扫描线为GPS时间(UTC Ticks,long)、各点距离(float,米)、各点强度(byte)。每个文件最多5000条扫描线。
    /// </summary>
    public class ZfsReader : ScannerReader
    {
        /// <summary>
        /// 24 bytes: magic, point count, start angle and angle step.
        /// </summary>
        private const int HeaderBytes = 4 + 4 + 8 + 8;
        private readonly List<(string File, int Points, double StartAngle, double Step, int Lines)> files = new List<(string, int, double, double, int)>();

        public ZfsReader(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus)
        {
            Status = scannerWorkStatus;
            // Files are taken in name order, which fixes each file's index and so every global
            // line number.
            foreach (var file in scanDirectory.GetFiles("*.zfs").OrderBy(f => f.Name))
            {
                using (var reader = new BinaryReader(file.OpenRead()))
                {
                    reader.ReadChars(4);
                    var points = reader.ReadInt32();
                    var startAngle = reader.ReadDouble();
                    var step = reader.ReadDouble();
                    // Each line is 8 bytes of ticks plus 5 per point (a float range and a byte
                    // intensity): 360 points make 1808 bytes, and a partial last line is not
                    // counted.
                    var lines = (int)((file.Length - HeaderBytes) / (8 + 5L * points));
                    files.Add((file.FullName, points, startAngle, step, lines));
                }
            }
            // Counts every file but the last as full: three files with 1200 lines in the last give
            // 11200.
            Lines = files.Count == 0 ? 0 : (files.Count - 1) * Tag.LinesPerFile + files.Last().Lines;
        }

        /// <summary>
        /// 所有扫描文件的扫描线总数（全局线号上限）
        /// </summary>
        public int Lines { get; }

        private ScannerWorkStatus Status { get; }

        /// <summary>
        /// 按GPS时间与轨迹同步：仅Z+F扫描仪在GNSS+IMU同步扫描模式下、且各扫描文件的扫描线带GPS时间时可同步
        /// </summary>
        public override bool Sync()
        {
            var zf = Status.ScannerType == Scanner.ZF || Status.ScannerType == Scanner.ZFImager5016;
            var withImu = Status.ScanMode == ScanMode.ContinuousScanWithImuIns || Status.ScanMode == ScanMode.StaticIntervalContinuousScanWithImuIns;
            return zf && withImu && files.Count > 0
                && Enumerable.Range(0, files.Count).All(i => ReadSlice(i * Tag.LinesPerFile, 0, true, false, false).GPSTime.Ticks > 0);
        }

        /// <summary>
        /// 全局扫描线及其GPS时间，里程取轨迹在该时刻的里程；with3D时CoordXYZ为各点世界坐标(E,N,H)。超出扫描线范围时为null
        /// </summary>
        public override Slice GetSyncSlice(int lineIndex, Pos pos, CoordTransform initialTransform, MileageOrder mileageOrder, bool with3D = true, bool leftHandSystem = true)
        {
            // Mileage starts as NaN and stays so when no trajectory is given.
            var slice = ReadSlice(lineIndex, double.NaN, leftHandSystem, true, false);
            if (slice == null || pos == null)
            {
                return slice;
            }
            var pose = pos.PoseAt(slice.GPSTime);
            slice.Mileage = pose.Mileage;
            if (with3D && initialTransform != null)
            {
                slice.CoordXYZ = initialTransform.ToWorld(slice.Coord2D, pose, leftHandSystem);
            }
            return slice;
        }

        /// <summary>
        /// 读取全局扫描线,各点自正下方起按扫描角排列：filter去除无回波及超出量程的点，denoise去除孤立点；超出扫描线范围时为null
        /// </summary>
        internal Slice ReadSlice(int lineIndex, double mileage, bool leftHandSystem, bool filter, bool denoise)
        {
            var fileIndex = lineIndex / Tag.LinesPerFile;
            // Negative lines, files past the last, and columns past a file's own line count all
            // give null.
            if (lineIndex < 0 || fileIndex >= files.Count || lineIndex % Tag.LinesPerFile >= files[fileIndex].Lines)
            {
                return null;
            }
            var file = files[fileIndex];
            var ranges = new float[file.Points];
            byte[] intensities;
            long ticks;
            using (var reader = new BinaryReader(File.OpenRead(file.File)))
            {
                reader.BaseStream.Position = HeaderBytes + (lineIndex % Tag.LinesPerFile) * (8 + 5L * file.Points);
                ticks = reader.ReadInt64();
                for (var i = 0; i < file.Points; i++)
                {
                    ranges[i] = reader.ReadSingle();
                }
                intensities = reader.ReadBytes(file.Points);
            }
            // Points are ordered by angle mod 360; rounding first makes an angle that lands on 360
            // within float error sort as 0. The filter keeps ranges between 0.1 and 100 m,
            // dropping the zero ranges of beams with no return.
            var keep = Enumerable.Range(0, file.Points).OrderBy(i => Math.Round(file.StartAngle + i * file.Step, 6) % 360)
                .Where(i => !filter || (ranges[i] > 0.1 && ranges[i] < 100)).ToList();
            if (denoise)
            {
                // A point survives denoising when a neighbour in the filtered order lies within
                // max(0.05 m, 10% of its range), so 3 m allows 0.3 m; neighbours are read from the
                // list as it was before this pass.
                keep = keep.Where((i, k) => Neighbour(i, k - 1) || Neighbour(i, k + 1)).ToList();
            }
            // Angle 0 points straight down to (0, -r) and 90 to (r, 0) in the left-handed system;
            // the right-handed one mirrors X.
            double X(int i) => (leftHandSystem ? 1 : -1) * ranges[i] * Math.Sin((file.StartAngle + i * file.Step) * Math.PI / 180);
            double Y(int i) => -ranges[i] * Math.Cos((file.StartAngle + i * file.Step) * Math.PI / 180);
            bool Neighbour(int i, int k) => k >= 0 && k < keep.Count && Math.Abs(ranges[keep[k]] - ranges[i]) < Math.Max(0.05, 0.1 * ranges[i]);
            var coord = Matrix<double>.Build.Dense(keep.Count, 2, (r, c) => c == 0 ? X(keep[r]) : Y(keep[r]));
            return new Slice(lineIndex, mileage, coord, keep.Select(i => intensities[i]).ToArray(), file.Step * keep.Count, keep.Count, null)
            {
                GPSTime = new DateTime(ticks, DateTimeKind.Utc)
            };
        }
    }

    public class ScannerReaderFactory
    {
        public ScannerReaderFactory(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, int fileIndex = 0)
        {
            CurrentStatus = scannerWorkStatus;
            // TagList is null when the scan folder has no tag file, and mileage lookups then give
            // null.
            TagList = Tag.LoadTagFile(scanDirectory, scannerWorkStatus.ScanOrder);
            CurrentScannerReader = Reader = new ZfsReader(scanDirectory, scannerWorkStatus);
        }

        public static ScannerReader CurrentScannerReader { get; private set; }
        public ScannerWorkStatus CurrentStatus { get; }
        public List<Tag> TagList { get; }

        private ZfsReader Reader { get; }

        /// <summary>
        /// 两个标记之间的扫描线，自小里程至大里程(与扫描方向无关)，里程在两个标记的里程间线性插值
        /// </summary>
        public List<Slice> GetUniformSlices(Tag tagStart, Tag tagEnd, bool leftHandSystem = true, Pos pos = null, CoordTransform initialTransform = null, bool filter = true, bool denoise = true)
        {
            if (tagStart == null || tagEnd == null)
            {
                return null;
            }
            // Swapping puts the lower mileage first; the global lines may then run either way.
            if (tagStart.Mileage > tagEnd.Mileage)
            {
                (tagStart, tagEnd) = (tagEnd, tagStart);
            }
            var start = tagStart.GlobalLine;
            var end = tagEnd.GlobalLine;
            // Direction is -1 when the scan ran against the mileage, and 0 for a single line,
            // which the loop reads once before breaking.
            var direction = Math.Sign(end - start);
            var slices = new List<Slice>();
            for (var line = start; ; line += direction)
            {
                var mileage = end == start ? tagStart.Mileage : tagStart.Mileage + (tagEnd.Mileage - tagStart.Mileage) * (line - start) / (end - start);
                var slice = Reader.ReadSlice(line, mileage, leftHandSystem, filter, denoise);
                // Lines beyond the scan are skipped, so the list can be shorter than the line
                // span.
                if (slice != null)
                {
                    if (pos != null && initialTransform != null)
                    {
                        slice.CoordXYZ = initialTransform.ToWorld(slice.Coord2D, pos.PoseAt(slice.GPSTime), leftHandSystem);
                    }
                    slices.Add(slice);
                }
                if (line == end)
                {
                    break;
                }
            }
            return slices;
        }

        /// <summary>
        /// 给定里程处的扫描线，超出已标记范围时为null
        /// </summary>
        public Slice GetUniformSliceAtMileage(double mileage)
        {
            // Equal bounds with interval 1 yield at most one tag; outside the tags the list is
            // null or empty, so the slice is null there.
            var tags = Tag.InterpolateTagByMileage(TagList, CurrentStatus.MileageOrder, mileage, mileage, 1);
            var tag = tags?.FirstOrDefault();
            // Always read left-handed, filtered and denoised.
            return tag == null ? null : Reader.ReadSlice(tag.GlobalLine, mileage, true, true, true);
        }
    }
}
