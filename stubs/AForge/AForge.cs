// A minimal replacement of AForge.NET (AForge.Imaging.Filters) for Talrodex, written from its callers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
    /// <summary>Stretches each colour channel's min..max range to 0..255 (8 bpp: grey images, the one channel).</summary>
    public class ContrastStretch
    {
        public ContrastStretch()
        {
        }

        public void ApplyInPlace(Bitmap image)
        {
            int pixelSize;
            switch (image.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    pixelSize = 1;
                    break;
                case PixelFormat.Format24bppRgb:
                    pixelSize = 3;
                    break;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                    pixelSize = 4;
                    break;
                default:
                    // An unsupported format throws ArgumentException in this stub, where
                    // AForge.NET throws its UnsupportedImageFormatException.
                    throw new ArgumentException("ContrastStretch does not support the pixel format " + image.PixelFormat + ".");
            }
            int channels = Math.Min(pixelSize, 3);
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);
            try
            {
                var stride = data.Stride;
                var bytes = new byte[stride * image.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                var min = new int[] { 255, 255, 255 };
                var max = new int[3];
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0, i = y * stride; x < image.Width; x++, i += pixelSize)
                        for (int c = 0; c < channels; c++)
                        {
                            min[c] = Math.Min(min[c], bytes[i + c]);
                            max[c] = Math.Max(max[c], bytes[i + c]);
                        }
                var maps = new byte[channels][];
                for (int c = 0; c < channels; c++)
                {
                    maps[c] = new byte[256];
                    for (int v = 0; v < 256; v++)
                        maps[c][v] = max[c] > min[c] ? (byte)((Math.Min(Math.Max(v, min[c]), max[c]) - min[c]) * 255 / (max[c] - min[c])) : (byte)v;
                }
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0, i = y * stride; x < image.Width; x++, i += pixelSize)
                        for (int c = 0; c < channels; c++)
                            bytes[i + c] = maps[c][bytes[i + c]];
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            }
            finally
            {
                image.UnlockBits(data);
            }
        }
    }
}
