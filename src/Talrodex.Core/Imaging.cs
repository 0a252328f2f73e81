/*
 * Turns intensity matrices into images. Grey-value matrices become bitmaps, a half track image is
 * resampled onto metric horizontal offsets, a circular tunnel ring is unrolled along its design
 * circle, and sections are unrolled along any profile. UniversalProjection precomputes, for each
 * resolution step along a profile, the fractional scan-point index that looks at that spot.
 * SerializeUniversalProjectionImage then samples every slice at those indices and interpolates
 * between slices along mileage. Scan angles throughout are counted from straight down through the
 * right side, and resampling uses Bilinear or the same row/column fraction scheme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 影像生成与增强
    /// </summary>
    public static class ImageEnhance
    {
        /// <summary>
        /// 灰度矩阵(0-255,行=影像行)生成位图：Format8bppIndexed为灰度调色板，其余格式各颜色分量取灰度值
        /// </summary>
        public static Bitmap CreateImageFromMatrix(Matrix<double> image, PixelFormat pixelFormat)
        {
            var height = image.RowCount;
            var width = image.ColumnCount;
            var bitmap = new Bitmap(width, height, pixelFormat);
            // Bytes per pixel come from the format's bit size: for example 1 for 8bpp indexed, 3
            // for 24bpp RGB and 4 for 32bpp ARGB.
            var bytesPerPixel = Image.GetPixelFormatSize(pixelFormat) / 8;
            if (pixelFormat == PixelFormat.Format8bppIndexed)
            {
                // The Palette getter returns a copy, so the palette has to be edited and then
                // assigned back for the grey ramp to take effect.
                var palette = bitmap.Palette;
                for (var i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = palette;
            }

            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pixelFormat);
            // A single row buffer of Stride bytes is reused for every row. Stride can be larger
            // than width × bytes because rows are padded, and the padding bytes are never written,
            // so they stay zero.
            var line = new byte[data.Stride];
            for (var row = 0; row < height; row++)
            {
                for (var col = 0; col < width; col++)
                {
                    // Values are rounded and clamped to 0–255, so 300 becomes 255 and −5 becomes
                    // 0.
                    var grey = (byte)Math.Max(0, Math.Min(255, Math.Round(image[row, col])));
                    for (var k = 0; k < bytesPerPixel; k++)
                    {
                        // The fourth byte, which is alpha in 32-bit formats, is set to opaque;
                        // every other channel gets the grey value.
                        line[col * bytesPerPixel + k] = k == 3 ? (byte)255 : grey;
                    }
                }
                Marshal.Copy(line, 0, data.Scan0 + row * data.Stride, line.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// 轨道半幅强度影像(行=自中心点起的扫描点,列=扫描线)按米制分辨率重采样：
        /// 行为距扫描仪正下方的水平距离(仪器高×tan扫描角,自中心点至终点、不超过一个轨距),列为里程；无数据处为255
        /// </summary>
        /// <param name="image">半幅强度影像</param>
        /// <param name="length">里程长度(米)</param>
        /// <param name="trackBaltCenterIndex">影像首行对应的扫描点号</param>
        /// <param name="trackStartIndex">轨道起始扫描点号</param>
        /// <param name="trackEndIndex">轨道终止扫描点号</param>
        /// <param name="resolution">分辨率(米)</param>
        /// <param name="scanAngle">扫描角度(度),盲区对称位于正下方</param>
        /// <param name="trackPointNumber">每线扫描点数</param>
        /// <param name="instrumentHeight">仪器高(米)</param>
        /// <param name="standardGauge">标称轨距(米)</param>
        public static Matrix<double> InterpolateMobile2DImage(Matrix<double> image, double length, int trackBaltCenterIndex, int trackStartIndex, int trackEndIndex,
            double resolution, double scanAngle, int trackPointNumber, double instrumentHeight, double standardGauge)
        {
            // interval is degrees per scan point, and blindAngle is half the unscanned sector, so
            // point 0 lies blindAngle degrees from straight down. Example: scanAngle 360 with 360
            // points gives 1° steps and no blind zone.
            var interval = scanAngle / trackPointNumber;
            var blindAngle = (360 - scanAngle) * 0.5;
            double Offset(int index)
            {
                var angle = blindAngle + index * interval;
                // The horizontal distance from directly below the scanner is height × tan(angle).
                // At 90° or more the beam never reaches the floor, so the distance is infinite.
                return angle < 90 ? instrumentHeight * Math.Tan(angle / 180 * Math.PI) : double.PositiveInfinity;
            }

            var startOffset = Offset(trackBaltCenterIndex);
            // The end offset is capped at the gauge, so an infinite or distant end still gives a
            // finite row count.
            var endOffset = Math.Min(Offset(trackEndIndex), standardGauge);
            // Example: a start of 0, an end of 1.435 and a resolution of 0.01 give 144 rows, and a
            // length of 2 m gives 200 columns.
            var rows = Math.Max(1, (int)((endOffset - startOffset) / resolution) + 1);
            var cols = Math.Max(1, (int)Math.Round(length / resolution));
            var result = Matrix<double>.Build.Dense(rows, cols, 255);
            for (var row = 0; row < rows; row++)
            {
                // Inverts Offset: each output row's distance gives back a scan angle and then a
                // fractional point index relative to the image's first row. Rows that fall outside
                // the source keep the fill value 255.
                var angle = Math.Atan((startOffset + row * resolution) / instrumentHeight) * 180 / Math.PI;
                var k = (angle - blindAngle) / interval - trackBaltCenterIndex;
                if (k < 0 || k > image.RowCount - 1)
                {
                    continue;
                }
                for (var col = 0; col < cols; col++)
                {
                    // Output columns are spread evenly over the source scan lines, so the first
                    // column maps to the first line and the last column to the last line.
                    var c = cols == 1 ? 0 : (double)col * (image.ColumnCount - 1) / (cols - 1);
                    result[row, col] = Bilinear(image, k, c);
                }
            }
            return result;
        }

        /// <summary>
        /// 矩阵在小数行列处的双线性插值
        /// </summary>
        internal static double Bilinear(Matrix<double> image, double row, double col)
        {
            // Expects a non-negative row and column inside the matrix. The int cast floors them,
            // and the upper neighbours are clamped to the last row or column, so the edge values
            // are returned exactly.
            var r0 = (int)row;
            var c0 = (int)col;
            var r1 = Math.Min(r0 + 1, image.RowCount - 1);
            var c1 = Math.Min(c0 + 1, image.ColumnCount - 1);
            var fr = row - r0;
            var fc = col - c0;
            return (image[r0, c0] * (1 - fc) + image[r0, c1] * fc) * (1 - fr) + (image[r1, c0] * (1 - fc) + image[r1, c1] * fc) * fr;
        }
    }

    /// <summary>
    /// 正射投影
    /// </summary>
    public static class Orthoprojection
    {
        /// <summary>
        /// 圆形隧道环片的快速正射展开：强度矩阵(行=断面点,列=断面)投影到设计圆上,
        /// 影像行为沿设计圆的弧长(自首个扫描点起),列为里程(环宽),分辨率单位米。
        /// 扫描点角度自正下方起经右侧递增,扫描仪位于断面坐标原点；去道床时首行为右侧道床点。
        /// </summary>
        public static Matrix<double> MetroCircleQuickOrthoProjection(Matrix<double> reflection, Tag tag, ScannerWorkStatus scannerWorkStatus, double resolution)
        {
            // When the track bed is filtered, firstRow is the scan-point number of reflection row
            // 0, so beam angles are offset by that many intervals.
            var interval = tag.ScanAngle / tag.ScanPointNumber;
            var firstRow = scannerWorkStatus.IsFilterTrackBalt ? Math.Max(0, scannerWorkStatus.RightTrackBaltIndex) : 0;
            var firstBeam = firstRow * interval;
            var lastBeam = (firstRow + reflection.RowCount - 1) * interval;
            var center = new Point2D(tag.DefCenterX, tag.DefCenterY);
            var radius = tag.DefDiameter * 0.5;

            //扫描方向与设计圆的交点在圆上的角度(自正下方起,弧度)
            double AroundAngle(double beam)
            {
                // direction is the beam's unit vector: 0° points down (0,−1) and 90° points right
                // (1,0). The larger root of |t·direction − center| = radius is taken, which is the
                // forward hit when the origin lies inside the circle.
                var direction = new Vector2D(Math.Sin(beam / 180 * Math.PI), -Math.Cos(beam / 180 * Math.PI));
                var b = direction.X * center.X + direction.Y * center.Y;
                var distance = b + Math.Sqrt(b * b - (center.X * center.X + center.Y * center.Y - radius * radius));
                // Gives the hit point's angle seen from the circle centre, measured from straight
                // down towards the right, the same convention as the beams.
                return Math.Atan2(direction.X * distance - center.X, center.Y - direction.Y * distance);
            }

            var startAround = AroundAngle(firstBeam);
            // Adding 4π before the modulo keeps the sweep positive, in [0, 2π). Example: a start
            // of −3.0 rad and an end of 3.0 rad give about 6.0 rad. Equal start and end angles
            // give a sweep of 0 and a single row.
            var sweep = (AroundAngle(lastBeam) - startAround + 4 * Math.PI) % (2 * Math.PI);
            // Rows are the arc length divided by the resolution. Example: radius 2.75 m, sweep π
            // and resolution 0.01 give 864 rows.
            var rows = Math.Max(1, (int)(radius * sweep / resolution) + 1);
            var cols = Math.Max(1, (int)Math.Round(tag.DefWidth / resolution));
            var ortho = Matrix<double>.Build.Dense(rows, cols);
            for (var row = 0; row < rows; row++)
            {
                var around = startAround + row * resolution / radius;
                var x = center.X + radius * Math.Sin(around);
                var y = center.Y - radius * Math.Cos(around);
                // Maps each arc position back to its beam angle from the origin, relative to the
                // first beam, and then to a fractional row. The modulo keeps it non-negative, and
                // Min holds indices past the end at the last row.
                var beam = (Math.Atan2(x, -y) * 180 / Math.PI - firstBeam + 720) % 360;
                var k = Math.Min(beam / interval, reflection.RowCount - 1);
                for (var col = 0; col < cols; col++)
                {
                    var c = cols == 1 ? 0 : (double)col * (reflection.ColumnCount - 1) / (cols - 1);
                    ortho[row, col] = ImageEnhance.Bilinear(reflection, k, c);
                }
            }
            return ortho;
        }

        /// <summary>
        /// 断面的起止行号之间的点沿投影轮廓展开成影像并按扩展名的格式保存(.bmp/.jpg/.tif,其余为.png)：
        /// 行为沿轮廓的长度,列为里程(与轮廓同分辨率),无数据处为0
        /// </summary>
        public static void SerializeUniversalProjectionImage(List<Slice> slices, UniversalProjection projection, int startRowIndex, int endRowIndex, string imageFileName)
        {
            if (slices == null || slices.Count == 0)
            {
                return;
            }
            // Scan-point rows beyond endRowIndex, or beyond startRowIndex + RowNum − 1, are
            // excluded.
            var lastRow = Math.Min(endRowIndex, startRowIndex + projection.RowNum - 1);
            var rows = projection.RowIndexes.Length;
            // Columns follow the mileage span between the first and last slice. Example: 1.5 m at
            // 0.005 m gives 300 columns.
            var cols = Math.Max(1, (int)Math.Round(Math.Abs(slices.Last().Mileage - slices.First().Mileage) / projection.Resolution));
            var image = Matrix<double>.Build.Dense(rows, cols);
            //各断面点的强度按其自身扫描角(自断面坐标)置于扫描点行号处,无回波及剔除的点处为0
            var beams = slices.Select(s =>
            {
                // Each slice is re-binned by the angle of its points around the section origin, so
                // the order of its points does not matter. The array covers 0–360° inclusive, and
                // bins with no point, or holding only points exactly at (0,0), stay 0.
                var intensity = new double[(int)Math.Round(360 / s.ScanInterval) + 1];
                for (var j = 0; j < s.Intensity.Length; j++)
                {
                    if (s.CoordX[j] != 0 || s.CoordY[j] != 0)
                    {
                        // atan2(x, −y) gives 0° for a point straight down and 90° for a point to
                        // the right, matching the scanner's counting.
                        intensity[(int)Math.Round((Math.Atan2(s.CoordX[j], -s.CoordY[j]) * 180 / Math.PI + 360) % 360 / s.ScanInterval)] = s.Intensity[j];
                    }
                }
                return intensity;
            }).ToList();
            for (var col = 0; col < cols; col++)
            {
                // position is a fractional slice index; its floor and the next slice are blended
                // by the fraction, and the last column uses the last slice.
                var position = cols == 1 ? 0 : (double)col * (slices.Count - 1) / (cols - 1);
                var left = beams[(int)position];
                var right = beams[Math.Min((int)position + 1, slices.Count - 1)];
                var weight = position - (int)position;
                for (var row = 0; row < rows; row++)
                {
                    var k = projection.RowIndexes[row];
                    var k0 = (int)k;
                    // Rows whose scan index lies outside the allowed range, or whose upper
                    // neighbour falls beyond either slice's bins, stay 0.
                    if (k < startRowIndex || k > lastRow || k0 + 1 >= left.Length || k0 + 1 >= right.Length)
                    {
                        continue;
                    }
                    var f = k - k0;
                    var a = left[k0] * (1 - f) + left[k0 + 1] * f;
                    var b = right[k0] * (1 - f) + right[k0 + 1] * f;
                    image[row, col] = a * (1 - weight) + b * weight;
                }
            }

            // The extension chooses the encoder. Any other extension saves PNG data under the
            // given file name.
            ImageFormat format;
            switch (Path.GetExtension(imageFileName).ToLowerInvariant())
            {
                case ".bmp":
                    format = ImageFormat.Bmp;
                    break;
                case ".jpg":
                case ".jpeg":
                    format = ImageFormat.Jpeg;
                    break;
                case ".tif":
                case ".tiff":
                    format = ImageFormat.Tiff;
                    break;
                default:
                    format = ImageFormat.Png;
                    break;
            }
            // The using block disposes the bitmap once it has been saved.
            using (var bitmap = ImageEnhance.CreateImageFromMatrix(image, PixelFormat.Format8bppIndexed))
            {
                bitmap.Save(imageFileName, format);
            }
        }
    }

    /// <summary>
    /// 任意断面轮廓的投影面：轮廓按分辨率取样,每个取样点对应扫描仪(原点)指向它的扫描点行号
    /// </summary>
    public class UniversalProjection
    {
        /// <param name="polyLine">投影轮廓(断面坐标)</param>
        /// <param name="rowNum">参与投影的扫描点数</param>
        /// <param name="radInterval">扫描点角度间隔(度)</param>
        /// <param name="originPoint">扫描仪位置</param>
        /// <param name="resolution">分辨率(米)</param>
        public UniversalProjection(PolyLine2D polyLine, int rowNum, double radInterval, Point2D originPoint, double resolution)
        {
            RowNum = rowNum;
            Resolution = resolution;
            // Samples the polyline every resolution metres and clamps the last fraction to 1.
            // Example: a 10 m profile at 0.5 m gives 21 samples.
            var count = (int)(polyLine.Length / resolution) + 1;
            RowIndexes = new double[count];
            for (var i = 0; i < count; i++)
            {
                var point = polyLine.GetPointAtFractionAlongCurve(Math.Min(1, i * resolution / polyLine.Length));
                //扫描角自正下方起经右侧递增
                var beam = (Math.Atan2(point.X - originPoint.X, originPoint.Y - point.Y) * 180 / Math.PI + 360) % 360;
                RowIndexes[i] = beam / radInterval;
            }
        }

        /// <summary>
        /// 参与投影的扫描点数
        /// </summary>
        internal int RowNum { get; }

        /// <summary>
        /// 分辨率(米)
        /// </summary>
        internal double Resolution { get; }

        /// <summary>
        /// 沿轮廓各取样点(影像行)对应的扫描点行号(小数)
        /// </summary>
        internal double[] RowIndexes { get; }
    }
}
