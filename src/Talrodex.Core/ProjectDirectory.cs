/*
 * Maps one project folder onto a fixed layout of subfolders and result files, then finds, orders
 * and deletes the files in it. The constructor creates the root and its seven subfolders and
 * derives the fixed file paths that the getters and ClearComputeResultFiles rely on. Per-ring
 * images and drawings are recognised only by a mileage-and-number file name, which
 * OrderdSingleRingFiles parses to sort them by station. A scan's companion files are found by
 * swapping its extension, and control points come from a text file in the scan folder.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 项目目录：项目文件夹下的扫描、传感器、影像、轨道、环片、CAD和报表文件夹及成果文件
    /// </summary>
    public class ProjectDirectory
    {
        /// <summary>
        /// Creating folders that already exist does nothing, so opening an existing project reuses
        /// it. The file members are only paths, and no file is created here.
        /// </summary>
        public ProjectDirectory(string projectFolder)
        {
            var root = Directory.CreateDirectory(projectFolder);
            ScanDirectory = root.CreateSubdirectory("Scan");
            SensorDirectory = root.CreateSubdirectory("Sensor");
            ImageDirectory = root.CreateSubdirectory("Image");
            TrackDirectory = root.CreateSubdirectory("Track");
            SliceDirectory = root.CreateSubdirectory("Slice");
            CadDirectory = root.CreateSubdirectory("Cad");
            ReportsDirectory = root.CreateSubdirectory("Reports");
            FeatureFile = new FileInfo(Path.Combine(root.FullName, "feature.json"));
            LasFile = new FileInfo(Path.Combine(ScanDirectory.FullName, "all.las"));
            PotreeFile = new DirectoryInfo(Path.Combine(ScanDirectory.FullName, "all.potree"));
            RingSliceDxf = new FileInfo(Path.Combine(CadDirectory.FullName, "环片断面.dxf"));
            RingDislocationDxf = new FileInfo(Path.Combine(CadDirectory.FullName, "环片错台.dxf"));
        }

        public DirectoryInfo ScanDirectory { get; set; }
        public DirectoryInfo SensorDirectory { get; set; }
        public DirectoryInfo ImageDirectory { get; set; }
        public DirectoryInfo TrackDirectory { get; set; }
        public DirectoryInfo SliceDirectory { get; set; }
        public DirectoryInfo CadDirectory { get; set; }
        public DirectoryInfo ReportsDirectory { get; set; }
        public FileInfo FeatureFile { get; set; }
        public FileInfo LasFile { get; set; }
        public DirectoryInfo PotreeFile { get; set; }
        public FileInfo RingSliceDxf { get; set; }
        public FileInfo RingDislocationDxf { get; set; }
        public ScanOrder ScanOrder { get; set; }

        /// <summary>
        /// 限界轮廓
        /// </summary>
        public PolyLine2D GuagePolyline { get; set; }

        /// <summary>
        /// 扫描目录中的扫描文件(*.zfs)，按文件名排序
        /// </summary>
        public List<ScanDirectoryInfo> ScanFiles => ScanDirectory.GetFiles("*.zfs").OrderBy(f => f.Name)
            .Select(f => new ScanDirectoryInfo { Name = Path.GetFileNameWithoutExtension(f.Name), ScanFilePathName = f }).ToList();

        /// <summary>
        /// 删除上次的计算成果(.rls、环片影像、环片DXF)
        /// </summary>
        public void ClearComputeResultFiles()
        {
            // Ring PNGs and DXFs are gathered through the name pattern, so only mileage-named
            // files are deleted. The two summary DXFs do not match that pattern, so they are added
            // by name.
            var files = SliceDirectory.GetFiles("*.rls").Concat(GetOrderdSingleOrthoImageFiles()).Concat(GetOrderdSingleTrackOrthoImageFiles())
                .Concat(OrderdSingleRingFiles(CadDirectory, ".dxf")).Concat(new[] { RingSliceDxf, RingDislocationDxf });
            foreach (var file in files.Where(f => f.Exists))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// 扫描文件对应的测距标注文件：扫描文件旁的同名.json
        /// </summary>
        public static string FindMatchRangeLable(string scanFilePathName)
        {
            // Only the extension changes, so Scan/line01.zfs gives Scan/line01.json; whether that
            // file exists is not checked.
            return Path.ChangeExtension(scanFilePathName, ".json");
        }

        /// <summary>
        /// 单环正射影像("K0+012.000_0001.png")，按里程排序
        /// </summary>
        public FileInfo[] GetOrderdSingleOrthoImageFiles()
        {
            return OrderdSingleRingFiles(ImageDirectory, ".png");
        }

        public FileInfo[] GetOrderdSingleTrackOrthoImageFiles()
        {
            return OrderdSingleRingFiles(TrackDirectory, ".png");
        }

        private static FileInfo[] OrderdSingleRingFiles(DirectoryInfo directory, string extension)
        {
            // The backslash at the end of the verbatim string escapes the extension's dot, and the
            // rest of the extension goes in as regex text. At least four digits must follow the
            // underscore.
            var pattern = new Regex(@"^(-?)K(\d+)\+([\d.]+)_\d{4,}\" + extension + "$");
            // The sort key is the sign times (kilometres × 1000 + metres). K1+012.500_0003.png
            // sorts at 1012.5 and -K0+020.000_0001.png at -20, so negative stations come first,
            // and names that do not match are dropped.
            return directory.GetFiles("*" + extension).Select(f => (file: f, match: pattern.Match(f.Name))).Where(p => p.match.Success)
                .OrderBy(p => (p.match.Groups[1].Value == "-" ? -1 : 1) * (double.Parse(p.match.Groups[2].Value, CultureInfo.InvariantCulture) * 1000 + double.Parse(p.match.Groups[3].Value, CultureInfo.InvariantCulture)))
                .Select(p => p.file).ToArray();
        }

        public FileInfo GetVideoFileInfo(PerspectiveCameraCode cameraCode)
        {
            // The enum value's name becomes the file name, so each camera code maps to one .avi in
            // the Image folder; the file need not exist yet.
            return new FileInfo(Path.Combine(ImageDirectory.FullName, $"{cameraCode}.avi"));
        }
    }

    public class ScanDirectoryInfo
    {
        public string Name { get; set; }
        public FileInfo ScanFilePathName { get; set; }

        /// <summary>
        /// 扫描文件旁的.las文件
        /// </summary>
        public static string DefaultLasFilePathName(string scanFilePathName)
        {
            return Path.ChangeExtension(scanFilePathName, ".las");
        }
    }

    /// <summary>
    /// 控制点
    /// </summary>
    public class ControlPoint
    {
        public string PointName { get; set; }
        public double Coord3DX { get; set; }
        public double Coord3DY { get; set; }
        public double Coord3DZ { get; set; }

        /// <summary>
        /// 读取扫描目录中的控制点文件(control.txt：每行 名称,X,Y,Z)，无文件时返回null
        /// </summary>
        public static List<ControlPoint> LoadControlPointFile(DirectoryInfo scanDirectory)
        {
            var file = Path.Combine(scanDirectory.FullName, "control.txt");
            // A missing file gives null, while a file without usable lines gives an empty list.
            // Slice.ApplyTargetCoordTransform treats both as no correction.
            if (!File.Exists(file))
            {
                return null;
            }
            // Lines with fewer than four comma-separated fields, such as blank ones, are skipped,
            // and any extra fields are ignored. Numbers need '.' as the decimal mark:
            // "CP1,100.5,200.25,30" gives X 100.5, Y 200.25 and Z 30, and a non-numeric field
            // throws FormatException.
            return File.ReadAllLines(file).Select(l => l.Split(',')).Where(p => p.Length >= 4)
                .Select(p => new ControlPoint { PointName = p[0].Trim(), Coord3DX = double.Parse(p[1], CultureInfo.InvariantCulture), Coord3DY = double.Parse(p[2], CultureInfo.InvariantCulture), Coord3DZ = double.Parse(p[3], CultureInfo.InvariantCulture) }).ToList();
        }
    }
}
