using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Talrodex.Core
{
    /// <summary>
    /// 影像生成与增强
    /// </summary>
    public static class ImageEnhance
    {
        public static Bitmap CreateImageFromMatrix(Matrix<double> image, PixelFormat pixelFormat)
        {
            throw new NotImplementedException("issue 7");
        }

        public static Matrix<double> InterpolateMobile2DImage(Matrix<double> image, double length, int trackBaltCenterIndex, int trackStartIndex, int trackEndIndex,
            double resolution, double scanAngle, int trackPointNumber, double instrumentHeight, double standardGauge)
        {
            throw new NotImplementedException("issue 7");
        }
    }

    /// <summary>
    /// 正射投影
    /// </summary>
    public static class Orthoprojection
    {
        public static Matrix<double> MetroCircleQuickOrthoProjection(Matrix<double> reflection, Tag tag, ScannerWorkStatus scannerWorkStatus, double resolution)
        {
            throw new NotImplementedException("issue 7");
        }

        public static void SerializeUniversalProjectionImage(List<Slice> slices, UniversalProjection projection, int startRowIndex, int endRowIndex, string imageFileName)
        {
            throw new NotImplementedException("issue 7");
        }
    }

    /// <summary>
    /// 任意断面轮廓的投影面
    /// </summary>
    public class UniversalProjection
    {
        public UniversalProjection(PolyLine2D polyLine, int rowNum, double radInterval, Point2D originPoint, double resolution)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
