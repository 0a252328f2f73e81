/*
 * Locates ring joints and mileage marks on the scan, converts between a tag's file/column pair and
 * its global scan line, and maps mileage to scan lines. Tags are read from every *.tag JSON file
 * in the scan folder, sorted by global line, and written back as one normalised file.
 * Interpolation places lines linearly between the two surrounding tags, and segment layout picks
 * the slice points nearest each joint angle. Methods that change tags work on clones, so callers'
 * lists stay as they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;

namespace Talrodex.Core
{
    /// <summary>
    /// 标记：扫描线上的环缝或里程标记。全局扫描线号 = FileIndex × 5000 + ColIndex。
    /// </summary>
    public class Tag
    {
        /// <summary>
        /// 每个扫描文件的最大扫描线数
        /// </summary>
        public const int LinesPerFile = 5000;

        public Tag(int colIndex, int fileIndex)
        {
            ColIndex = colIndex;
            FileIndex = fileIndex;
        }

        public int ColIndex { get; set; }
        public int FileIndex { get; set; }
        public int RingNumber { get; set; }
        public double Mileage { get; set; }
        public double DefCenterX { get; set; }
        public double DefCenterY { get; set; }
        public double DefDiameter { get; set; }
        public double DefWidth { get; set; }
        public int LineUpDown { get; set; }
        public string Zone { get; set; }
        public double ScanAngle { get; set; }
        public int ScanPointNumber { get; set; }
        /// <summary>
        /// Defaults to true, so a tag read from JSON without this field counts as valid.
        /// </summary>
        public bool Valid { get; set; } = true;
        public Segment[] SegmentInfos { get; set; }

        /// <summary>
        /// The three mileage strings are derived and kept out of the tag file; middle and end add
        /// half and all of DefWidth, so 100 with width 1.2 gives K0+100.600 and K0+101.200.
        /// </summary>
        [JsonIgnore]
        public string StartMileageFormatString => ConvertFormatMileageString(Mileage, LineUpDown);
        [JsonIgnore]
        public string MiddleMileageFormatString => ConvertFormatMileageString(Mileage + DefWidth * 0.5, LineUpDown);
        [JsonIgnore]
        public string EndMileageFormatString => ConvertFormatMileageString(Mileage + DefWidth, LineUpDown);

        /// <summary>
        /// Example: FileIndex 1 with ColIndex 37 gives 5037; a ColIndex of 5000 or more is allowed
        /// here and simply counts on into the next file.
        /// </summary>
        [JsonIgnore]
        internal int GlobalLine => FileIndex * LinesPerFile + ColIndex;

        public Tag Clone()
        {
            var tag = (Tag)MemberwiseClone();
            // MemberwiseClone would share the segment array, so the segments are copied one by one
            // to keep edits to the clone off the source.
            tag.SegmentInfos = SegmentInfos?.Select(s => new Segment { Name = s.Name, Index = s.Index, StartAngle = s.StartAngle, WedgeAngle = s.WedgeAngle, RowIndex = s.RowIndex }).ToArray();
            return tag;
        }

        /// <summary>
        /// 里程格式化为"K12+345.678"
        /// </summary>
        public static string ConvertFormatMileageString(double mileage, int lineUpDown, int decimals = 3)
        {
            // Rounding first lets a carry reach the kilometre: 999.9996 rounds to 1000.000 and
            // prints K1+000.000, not K0+1000.000; -12345.6784 gives -K12+345.678.
            var value = Math.Round(Math.Abs(mileage), decimals);
            var km = (int)Math.Floor(value / 1000);
            var meters = (value - km * 1000).ToString("000." + new string('0', decimals), CultureInfo.InvariantCulture).TrimEnd('.');
            return $"{(mileage < 0 ? "-" : "")}K{km}+{meters}";
        }

        /// <summary>
        /// 两个标记按里程顺序对应的全局扫描线号范围
        /// </summary>
        public static void CalculateUniformColIndex(MileageOrder mileageOrder, Tag startTag, Tag endTag, out int startColIndex, out int endColIndex)
        {
            // The first tag is the one met first along the mileage order: Increase with mileages
            // 100 and 50 picks endTag, Decrease with the same picks startTag; equal mileages count
            // as increasing.
            var first = (mileageOrder == MileageOrder.Increase) == (startTag.Mileage <= endTag.Mileage) ? startTag : endTag;
            var last = first == startTag ? endTag : startTag;
            startColIndex = first.GlobalLine;
            endColIndex = last.GlobalLine;
        }

        /// <summary>
        /// 读取扫描目录中的标记文件(*.tag)，无标记文件时返回null
        /// </summary>
        public static List<Tag> LoadTagFile(DirectoryInfo scanDirectory, ScanOrder scanOrder)
        {
            // A missing folder or no *.tag file gives null, while files holding no tags give an
            // empty list; a file whose JSON is null adds nothing.
            var files = scanDirectory.Exists ? scanDirectory.GetFiles("*.tag") : new FileInfo[0];
            if (files.Length == 0)
            {
                return null;
            }
            var tags = files.SelectMany(f => JsonConvert.DeserializeObject<List<Tag>>(File.ReadAllText(f.FullName)) ?? new List<Tag>());
            // Only these two scan orders list tags from the highest global line down.
            var descending = scanOrder == ScanOrder.FwdRwdNDescending || scanOrder == ScanOrder.RwdFwdNAscending;
            return (descending ? tags.OrderByDescending(t => t.GlobalLine) : tags.OrderBy(t => t.GlobalLine)).ToList();
        }

        /// <summary>
        /// 将标记写回扫描目录的标记文件
        /// </summary>
        public static void SerializeToTagFile(ProjectDirectory projectDirectory, List<Tag> tags, bool overwrite, int linesPerFile)
        {
            var file = Path.Combine(projectDirectory.ScanDirectory.FullName, "tags.tag");
            if (File.Exists(file) && !overwrite)
            {
                return;
            }
            // Nulls are dropped and the rest cloned, so the normalising below leaves the caller's
            // tags unchanged.
            var list = tags.Where(t => t != null).Select(t => t.Clone()).ToList();
            foreach (var tag in list)
            {
                // Normalising moves overflowing columns into the file index: FileIndex 0 with
                // ColIndex 5200 becomes file 1, column 200.
                var line = tag.GlobalLine;
                tag.FileIndex = line / LinesPerFile;
                tag.ColIndex = line % LinesPerFile;
            }
            // Every tag file is removed, tags.tag included, so the folder ends with just the one
            // rewritten file.
            foreach (var other in projectDirectory.ScanDirectory.GetFiles("*.tag"))
            {
                other.Delete();
            }
            File.WriteAllText(file, JsonConvert.SerializeObject(list.OrderBy(t => t.GlobalLine), Formatting.Indented));
        }

        /// <summary>
        /// 给定里程区间内的标记：按间隔插值扫描线(环号取所在或落在的标记的)；间隔为0时取区间内的标记本身。超出已标记范围时为空。按里程增减方向排序。
        /// </summary>
        public static List<Tag> InterpolateTagByMileage(List<Tag> tags, MileageOrder mileageOrder, double startMileage, double endMileage, double intervalOfMileage = 0)
        {
            if (tags == null)
            {
                return null;
            }
            var sorted = tags.Where(t => t != null).OrderBy(t => t.Mileage).ToList();
            var result = new List<Tag>();
            var min = Math.Min(startMileage, endMileage);
            var max = Math.Max(startMileage, endMileage);
            // A request reaching past the first or last tag by more than 1e-6 gives an empty list
            // rather than null.
            if (sorted.Count == 0 || min < sorted.First().Mileage - 1e-6 || max > sorted.Last().Mileage + 1e-6)
            {
                return result;
            }
            if (intervalOfMileage <= 0)
            {
                result = sorted.Where(t => t.Mileage >= min - 1e-6 && t.Mileage <= max + 1e-6).ToList();
            }
            // Mileages run from the lower bound in whole intervals up to the upper one: 100 to 101
            // by 0.5 gives 100, 100.5 and 101.
            for (var k = 0; intervalOfMileage > 0 && min + k * intervalOfMileage <= max + 1e-6; k++)
            {
                var mileage = min + k * intervalOfMileage;
                var next = sorted.FindIndex(t => t.Mileage >= mileage - 1e-9);
                // A mileage just past the last tag, inside the range tolerance, finds no tag and
                // takes the last one.
                next = next < 0 ? sorted.Count - 1 : next;
                var a = sorted[Math.Max(0, next - 1)];
                var b = sorted[next];
                var ratio = b.Mileage == a.Mileage ? 0 : (mileage - a.Mileage) / (b.Mileage - a.Mileage);
                var line = (int)Math.Round(a.GlobalLine + ratio * (b.GlobalLine - a.GlobalLine));
                var tag = (Math.Abs(b.Mileage - mileage) < 1e-6 ? b : a).Clone();
                tag.FileIndex = line / LinesPerFile;
                tag.ColIndex = line % LinesPerFile;
                tag.Mileage = mileage;
                result.Add(tag);
            }
            if (mileageOrder == MileageOrder.Decrease)
            {
                result.Reverse();
            }
            return result;
        }

        /// <summary>
        /// 衬砌环块布置：各环块接缝角度处中心断面点的行号
        /// </summary>
        /// <param name="slice">环片的中心断面</param>
        /// <param name="circle">设计圆：[0]圆心X,[1]圆心Y,[2]直径；以拟合圆心为准,拟合失败时用设计圆心</param>
        /// <param name="defaultSegments">衬砌环块配置,起始角自X轴正向逆时针(度)</param>
        public Segment[] InitialMetroCircleRingSegmentInfos(Slice slice, Vector<double> circle, Segment[] defaultSegments)
        {
            var fit = LeastSquareFit.CircleFit(slice.Coord2D, circle, out _, true, 4, 5, 5, 1.5) ?? circle;
            var angles = Enumerable.Range(0, slice.Coord2D.RowCount)
                .Select(i => Math.Atan2(slice.Coord2D[i, 1] - fit[1], slice.Coord2D[i, 0] - fit[0]) * 180 / Math.PI).ToArray();
            return defaultSegments.Select(s => new Segment
            {
                Name = s.Name,
                Index = s.Index,
                StartAngle = s.StartAngle,
                WedgeAngle = s.WedgeAngle,
                RowIndex = Enumerable.Range(0, angles.Length).OrderBy(i => Math.Abs((angles[i] - s.StartAngle + 540) % 360 - 180)).First()
            }).ToArray();
        }
    }
}
