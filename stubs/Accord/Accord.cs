// A minimal replacement of Accord.NET (Accord.Math, Accord.Video.FFMPEG) for Talrodex, written from its callers:
// VideoFileWriter hands the encoding on to the ffmpeg program on PATH, fed with raw bgr24 frames through its standard input.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Accord.Math
{
    public static class Matrix
    {
        public static int IndexOf<T>(this T[] data, T value)
        {
            return Array.IndexOf(data, value);
        }
    }
}

namespace Accord.Video.FFMPEG
{
    public enum VideoCodec
    {
        /// <summary>
        /// Only Default exists here, while Accord's enum also names specific codecs such as MPEG4
        /// and H264.
        /// </summary>
        Default
    }

    public class VideoFileWriter
    {
        private Process ffmpeg;
        private Stream input;
        private readonly StringBuilder errors = new StringBuilder();
        private int width, height;

        public VideoFileWriter()
        {
        }

        /// <summary>
        /// Unlike Accord, which uses the codec argument, this stub ignores it and always encodes
        /// mpeg4.
        /// </summary>
        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec, int bitRate)
        {
            if (width <= 0 || height <= 0 || width % 2 != 0 || height % 2 != 0)
                throw new ArgumentException("Video width and height must be positive and even.");
            this.width = width;
            this.height = height;
            var arguments = $"-y -loglevel error -f rawvideo -pix_fmt bgr24 -s {width}x{height} -r {frameRate} -i - "
                + $"-c:v mpeg4 -b:v {bitRate} -pix_fmt yuv420p \"{fileName}\"";
            ffmpeg = new Process
            {
                StartInfo = new ProcessStartInfo("ffmpeg", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true
                }
            };
            ffmpeg.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (errors)
                        errors.AppendLine(e.Data);
            };
            ffmpeg.Start();
            ffmpeg.BeginErrorReadLine();
            input = ffmpeg.StandardInput.BaseStream;
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            if (ffmpeg == null)
                throw new InvalidOperationException("The video file is not open.");
            var source = frame;
            // A frame of another size is scaled to the video size here, whereas Accord throws
            // ArgumentException on a size mismatch.
            if (frame.Width != width || frame.Height != height || frame.PixelFormat != PixelFormat.Format24bppRgb)
            {
                source = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                using (var graphics = Graphics.FromImage(source))
                    graphics.DrawImage(frame, 0, 0, width, height);
            }
            try
            {
                var data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var rowLength = width * 3;
                var bytes = new byte[rowLength * height];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * rowLength, rowLength);
                source.UnlockBits(data);
                input.Write(bytes, 0, bytes.Length);
            }
            catch (IOException ex)
            {
                throw new IOException("ffmpeg stopped taking frames: " + Errors(), ex);
            }
            finally
            {
                if (source != frame)
                    source.Dispose();
            }
        }

        public void Close()
        {
            if (ffmpeg == null)
                return;
            try
            {
                input.Close();
            }
            catch (IOException)
            {
                // ffmpeg has already stopped; its exit code tells why
            }
            ffmpeg.WaitForExit();
            var exitCode = ffmpeg.ExitCode;
            ffmpeg.Dispose();
            ffmpeg = null;
            if (exitCode != 0)
                throw new IOException($"ffmpeg failed with exit code {exitCode}: " + Errors());
        }

        private string Errors()
        {
            lock (errors)
                return errors.ToString().Trim();
        }
    }
}
