/*
 * Draws scanned cross-sections one at a time into a shared DXF drawing laid out as a grid. At each
 * requested height it measures the horizontal distance from a track centre to the left and right
 * sides of a resampled outline of the slice, and it marks track, catenary and vault features when
 * gauge data exists. The widths go back to the caller and into a text label. SelectOptimizedArc
 * reduces a list of values to one number by filtering, checking the spread and comparing the two
 * largest. BatchProcessRangeInfo walks the project's scan files, processes those with a matching
 * range label and reports progress; SerializeToDxf writes a left and right slice pair to their own
 * DXF file.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Talrodex.Core;
using Vector = MathNet.Numerics.LinearAlgebra.Vector<double>;
using Matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using Talrodex.ScannerService;
using MathNet.Spatial.Euclidean;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Collections;
using netDxf.Tables;
using MathNet.Numerics.Statistics;
using System.Security.AccessControl;
using System.Security.Policy;
using YUI.WPF.YControls;
using System.Runtime.Remoting.Messaging;
using MathNet.Numerics.Providers.LinearAlgebra;
using System.Net.NetworkInformation;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using System.Windows.Media;

namespace Talrodex.Models
{
    public partial class Profile
    {
        #region private method
        /// <summary>
        /// 向Dxf CAD文档中添加编号处理过的断面点云数据
        /// </summary>
        /// <param name="profilePerRow">一行的断面个数</param>
        /// <param name="unit">单位距离</param>
        /// <param name="defCircle">按指定圆拟合的结果</param>
        private void AddToDxfCurveFit(string middleFormatMileage, List<double> heightList, List<string> leftLimitList, List<string> rightLimitList, int profilePerRow, double unit, Vector defCircle, out List<double> arcLengthList, bool hasCatenary, out double catenaryPullout, out double catenaryVerDistance, out double vaultDistanceToTrack, double trackCenterX, double trackCenterY, double leftSpecifiedHeightTolerance, double rightSpecifiedHeightTolerance)
        {
            // The drawing is created on first use. Each call draws one profile into the grid cell
            // chosen by ProfileCount, so the count must advance once per call: the early return,
            // the success path and the catch block each increment it, and only a completed call
            // saves the document.
            if (ProfileDxfDocument is null)
            {
                InitialProfileDxf(Mileage);
            }
            // The out values are set before any early exit, so a call that returns without a slice
            // still hands back an empty list and zeros.
            arcLengthList = new List<double>();
            string mileageText;
            catenaryPullout = vaultDistanceToTrack = catenaryVerDistance = 0.0;
            // With no slice nothing is drawn or saved, but the count still advances so the next
            // profile keeps its grid position.
            if (ScanSlice == null)
            {
                ProfileCount++;
                return;
            }
            mileageText = $"断面里程 = {middleFormatMileage}";
            try
            {
                // Cell origin example: with profilePerRow = 5 and unit = 10, a count of 7 gives x
                // = 2 × 10 = 20 and, with integer division, y = -(7 / 5) × 10 = -10, so profiles
                // fill rows left to right and later rows stack downward.
                double x = ProfileCount % profilePerRow * unit;
                double y = -1 * (ProfileCount / profilePerRow) * unit;
                // Clip bound for plotted scan points: the third component of the circle when one
                // is given, otherwise the cell size.
                double distance = defCircle is null ? unit : defCircle[2];
                //字体大小
                double textHeight = 0.05;
                double legendLength = 0.2;
                // Layers are found by exact name and a missing name yields null; the catenary
                // layer is dereferenced at once, so if it is absent the call throws into the catch
                // block below.
                Layer scanLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "scan");
                Layer labelLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "lable");
                Layer guageLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "guage");
                Layer trackLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "track");
                Layer catenaryLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "catenary");
                // Catenary annotations added later are still written to the file, but on this
                // hidden layer.
                catenaryLayer.IsVisible = false;
                Layer vaultLayer = ProfileDxfDocument?.Layers.FirstOrDefault(l => l.Name == "vault");
                // Only every fourth point is plotted, and only when both coordinates are within
                // unit and within distance of the origin. A null CoordX makes the loop condition
                // false, so nothing is drawn.
                for (int d = 0; d < CoordX?.Count; d += 4)
                {
                    double coordX = CoordX[d];
                    double coordY = CoordY[d];
                    if (Math.Abs(coordX) < unit && Math.Abs(coordY) < unit && Math.Abs(coordX) < distance && Math.Abs(coordY) < distance)
                    {
                        Point point = new Point(coordX + x, coordY + y, 0);
                        point.Layer = scanLayer;
                        ProfileDxfDocument?.AddEntity(point);
                    }
                }
                // s gathers the total width for each height and becomes the tail of the label
                // written at the end.
                string s = ", 水平横距 = ";
                MTextParagraphOptions paragraphOption = new MTextParagraphOptions()
                {
                    Alignment = MTextParagraphAlignment.Right,
                };
                MTextFormattingOptions formattingOption = new MTextFormattingOptions()
                {
                    FontName = "宋体",
                };

                #region 左右断面轮廓线CacheFilter处理

                // The outline is a densely resampled curve through the filtered slice, used below
                // to find where each measuring height meets the profile.
                Matrix filtered = null;
                var outlineYList = new List<double>();
                var outlineXList = new List<double>();
                if (defCircle != null)
                {
                    filtered = LeastSquareFit.CircleFilter(ScanSlice.Coord2D, defCircle);
                    var thetaList = new List<double>();
                    for (var i = 0; i < filtered.RowCount; i++)
                    {
                        var theta = Math.Atan2(filtered[i, 1], filtered[i, 0]);
                        // Circle mode parameterises filtered points by polar angle. Third-quadrant
                        // angles, which Atan2 returns in (-π, -π/2), are moved by 2π into (π,
                        // 3π/2), so angles run continuously across the negative x-axis and the
                        // wrap lies on the lower side.
                        if (filtered[i, 1] < 0 && filtered[i, 0] < 0)
                        {
                            theta += 2 * Math.PI;
                        }
                        thetaList.Add(theta);
                    }
                    // Two Akima splines map angle to x and to y and are sampled every 0.001 rad
                    // from the smallest angle to just below the largest; an angle span of 4 rad
                    // yields about 4000 outline points.
                    var interpolationX = CubicSpline.InterpolateAkima(thetaList, filtered.Column(0));
                    var interpolationY = CubicSpline.InterpolateAkima(thetaList, filtered.Column(1));

                    var maxTheta = thetaList.Max();
                    var minTheta = thetaList.Min();
                    for (var o = minTheta; o < maxTheta; o += 0.001)
                    {
                        outlineXList.Add(interpolationX.Interpolate(o));
                        outlineYList.Add(interpolationY.Interpolate(o));
                    }
                }
                else
                {
                    // Without a circle the convex hull of the slice is used; its first vertex is
                    // appended again so the polyline closes, and the closed loop is sampled every
                    // 0.01 of length.
                    filtered = LeastSquareFit.ConvexHullFilter(ScanSlice.Coord2D);
                    var pointList = new Point2D[filtered.RowCount + 1];
                    for (var o = 0; o < filtered.RowCount; o++)
                    {
                        pointList[o] = new Point2D(filtered[o, 0], filtered[o, 1]);
                    }
                    pointList[filtered.RowCount] = new Point2D(filtered[0, 0], filtered[0, 1]);

                    var pLine = new PolyLine2D(pointList);
                    var pLineLength = pLine.Length;
                    for (var o = 0.0; o < pLineLength; o += 0.01)
                    {
                        var tempPoint = pLine.GetPointAtLengthFromStart(o);
                        outlineXList.Add(tempPoint.X);
                        outlineYList.Add(tempPoint.Y);
                    }
                }
                #endregion

                Vector coordXTemp = ScanSlice.CoordX;
                Vector coordYTemp = ScanSlice.CoordY;
                // heightList, leftLimitList and rightLimitList are indexed together, so both limit
                // lists need at least as many entries as heightList. Heights are measured from
                // trackCenterY.
                for (int j = 0; j < heightList?.Count; j++)
                {
                    double spAcceptHeight = heightList[j] + trackCenterY;//轨道底部绝对值设为y=0
                    //当前高度的左右限界
                    string leftLimitInMM = leftLimitList[j];
                    string rightLimitInMM = rightLimitList[j];
                    //轨道中心点坐标
                    Point2D trackCenter = new Point2D(trackCenterX, spAcceptHeight);
                    List<double> leftPointList = new List<double>();
                    List<double> rightPointList = new List<double>();

                    // Outline samples within each side's tolerance of the measuring height are
                    // split by which side of trackCenterX they lie on; a sample exactly at
                    // trackCenterX goes to neither side.
                    for (int s0 = 0; s0 < outlineXList.Count; s0++)
                    {
                        if (Math.Abs(outlineYList[s0] - spAcceptHeight) < leftSpecifiedHeightTolerance && outlineXList[s0] < trackCenterX)
                        {
                            leftPointList.Add(outlineXList[s0]);
                        }
                        if (Math.Abs(outlineYList[s0] - spAcceptHeight) < rightSpecifiedHeightTolerance && outlineXList[s0] > trackCenterX)
                        {
                            rightPointList.Add(outlineXList[s0]);
                        }
                    }
                    // A side stays at the origin, meaning no result, unless it has at least two
                    // nearby outline samples and its limit text parses as a number. The result is
                    // the median x, e.g. -1.82, -1.80 and -1.79 give -1.80.
                    Point2D rightAcceptPoint = new Point2D(0, 0);
                    if (rightPointList.Count >= 2)
                    {
                        if (double.TryParse(rightLimitInMM, out double _rtemp))
                        {
                            //求的是分散点的中位数
                            rightAcceptPoint = new Point2D(Statistics.Median(rightPointList), spAcceptHeight);
                        }
                    }
                    Point2D leftAcceptPoint = new Point2D(0, 0);
                    if (leftPointList.Count >= 2)
                    {
                        if (double.TryParse(leftLimitInMM, out double _ltemp))
                        {
                            leftAcceptPoint = new Point2D(Statistics.Median(leftPointList), spAcceptHeight);
                        }
                    }
                    //求的点云离轨道绝对值最近的点坐标
                    for (int r0 = 0; r0 < coordXTemp.Count; r0++)
                    {
                        //容差在10mm之内，按理说不会出现这种情况。
                        if (coordXTemp[r0] < trackCenterX && Math.Abs(coordYTemp[r0] - spAcceptHeight) < leftSpecifiedHeightTolerance && leftSpecifiedHeightTolerance <= 0.01 && coordXTemp[r0] > leftAcceptPoint.X)
                        {
                            // Only with a tolerance of at most 0.01 do raw slice points refine the
                            // result: a qualifying left point replaces the candidate when its x is
                            // larger, so the left result ends at the raw point nearest the track
                            // centre; the right side mirrors this with smaller x.
                            leftAcceptPoint = new Point2D(coordXTemp[r0], spAcceptHeight);
                        }
                        if (coordXTemp[r0] > trackCenterX && Math.Abs(coordYTemp[r0] - spAcceptHeight) < rightSpecifiedHeightTolerance && rightSpecifiedHeightTolerance <= 0.01 && coordXTemp[r0] < rightAcceptPoint.X)
                        {
                            rightAcceptPoint = new Point2D(coordXTemp[r0], spAcceptHeight);
                        }
                    }
                    // A side still within 0.01 of the origin becomes NaN, and NaN carries into the
                    // total. Example: track centre x = 0, left point -1.800 and right point 1.750
                    // give 1.800, 1.750 and a total of 3.550.
                    double lineLeftLength = leftAcceptPoint.Equals(new Point2D(), 0.01) ? double.NaN : Math.Round(trackCenter.X - leftAcceptPoint.X, 3);
                    double lineRightLength = rightAcceptPoint.Equals(new Point2D(), 0.01) ? double.NaN : Math.Round(rightAcceptPoint.X - trackCenter.X, 3);
                    var arcLength = lineLeftLength + lineRightLength;
                    // Three entries per height in the order total, left, right, so height j sits
                    // at indexes 3j, 3j+1 and 3j+2.
                    arcLengthList.Add(arcLength);
                    arcLengthList.Add(lineLeftLength);
                    arcLengthList.Add(lineRightLength);
                    // The total is appended with three decimals and an m suffix, such as 3.550m,
                    // and the trailing comma is trimmed after the loop.
                    s += arcLength.ToString("0.000m") + ",";
                    Text leftText = new Text("L" + j, new Vector3(leftAcceptPoint.X + x - 0.4, leftAcceptPoint.Y + y, 0), textHeight);
                    leftText.Layer = guageLayer;

                    Text rightText = new Text("R" + j, new Vector3(rightAcceptPoint.X + x + 0.2, rightAcceptPoint.Y + y, 0), textHeight);
                    rightText.Layer = guageLayer;

                    Line lineLeft = new Line(new Vector2(leftAcceptPoint.X + x, leftAcceptPoint.Y + y), new Vector2(trackCenter.X + x, trackCenter.Y + y));
                    lineLeft.Layer = guageLayer;
                    // Setting LengthPrecision and TextHeight here changes the library's shared
                    // default dimension style, not only this dimension.
                    AlignedDimension dimensionLeft = new AlignedDimension(lineLeft, legendLength, netDxf.Tables.DimensionStyle.Default);
                    netDxf.Tables.DimensionStyle.Default.LengthPrecision = 3;
                    netDxf.Tables.DimensionStyle.Default.TextHeight = textHeight;
                    dimensionLeft.Layer = guageLayer;

                    // The label, line and dimension for a side are built every time but added only
                    // when that side has a result.
                    if (!leftAcceptPoint.Equals(new Point2D(), 0.01))
                    {
                        ProfileDxfDocument.AddEntity(leftText);
                        ProfileDxfDocument.AddEntity(lineLeft);
                        ProfileDxfDocument.AddEntity(dimensionLeft);
                    }

                    Line lineRight = new Line(new Vector2(trackCenter.X + x, trackCenter.Y + y), new Vector2(rightAcceptPoint.X + x, rightAcceptPoint.Y + y));
                    lineRight.Layer = guageLayer;
                    AlignedDimension dimensionRight = new AlignedDimension(lineRight, legendLength);
                    dimensionRight.Layer = guageLayer;

                    if (!rightAcceptPoint.Equals(new Point2D(), 0.01))
                    {
                        ProfileDxfDocument.AddEntity(rightText);
                        ProfileDxfDocument.AddEntity(lineRight);
                        ProfileDxfDocument.AddEntity(dimensionRight);
                    }
                }

                s = s.TrimEnd(',');
                // Track, catenary, vault and gauge-fit drawing happen only when GuagePolyline has
                // vertices. They use the TrackCenter property, not the trackCenterX and
                // trackCenterY arguments used for the widths above.
                if (GuagePolyline?.VertexCount > 0)
                {
                    Point centerPoint = new Point(TrackCenter.X + x, TrackCenter.Y + y, 0);
                    centerPoint.Layer = trackLayer;
                    ProfileDxfDocument.AddEntity(centerPoint);

                    Point leftPoint = new Point(LeftInTrackPoint.X + x, LeftInTrackPoint.Y + y, 0);
                    leftPoint.Layer = trackLayer;
                    ProfileDxfDocument.AddEntity(leftPoint);

                    Point rightPoint = new Point(RightInTrackPoint.X + x, RightInTrackPoint.Y + y, 0);
                    rightPoint.Layer = trackLayer;
                    ProfileDxfDocument.AddEntity(rightPoint);

                    Line line = new Line(new Vector2(LeftInTrackPoint.X + x, LeftInTrackPoint.Y + y), new Vector2(RightInTrackPoint.X + x, RightInTrackPoint.Y + y));
                    line.Layer = trackLayer;
                    ProfileDxfDocument.AddEntity(line);

                    if (hasCatenary)
                    {
                        // Catenary marks need a catenary point away from the origin: T at the
                        // track centre, C above it at catenary height, P beside the catenary
                        // point, a green vertical line for the height and a red horizontal line
                        // for the offset, each with a dimension.
                        if (!this.CatenaryPoint.Equals(new Point2D(), 0.01))
                        {
                            Text trackCenterText = new Text("T", new Vector3(TrackCenter.X + x, TrackCenter.Y + y, 0), textHeight);
                            trackCenterText.Layer = ProfileDxfDocument.Layers.FirstOrDefault(l => l.Name == "catenary");
                            ProfileDxfDocument.AddEntity(trackCenterText);
                            Text upPointText = new Text("C", new Vector3(TrackCenter.X + x, this.CatenaryPoint.Y + y + 0.2, 0), textHeight);
                            upPointText.Layer = ProfileDxfDocument.Layers.FirstOrDefault(l => l.Name == "catenary");
                            ProfileDxfDocument.AddEntity(upPointText);
                            Text txPointText = new Text("P", new Vector3(CatenaryPoint.X + x - 0.2, CatenaryPoint.Y + y, 0), textHeight);
                            txPointText.Layer = ProfileDxfDocument.Layers.FirstOrDefault(l => l.Name == "catenary");
                            ProfileDxfDocument.AddEntity(txPointText);
                            // legendLength is the dimension offset, so the vertical dimension
                            // stands 0.5 from its line; it is reset to 0.2 for the horizontal one.
                            legendLength = 0.5;
                            Line verticalLine = new Line(new Vector2(TrackCenter.X + x, TrackCenter.Y + y), new Vector2(TrackCenter.X + x, this.CatenaryPoint.Y + y));
                            verticalLine.Layer = catenaryLayer;
                            verticalLine.Color = new AciColor(System.Drawing.Color.Green);
                            ProfileDxfDocument.AddEntity(verticalLine);
                            AlignedDimension dimensionVertical = new AlignedDimension(verticalLine, legendLength);
                            dimensionVertical.Layer = catenaryLayer;
                            ProfileDxfDocument.AddEntity(dimensionVertical);

                            legendLength = 0.2;
                            Line horizontalLine = new Line(new Vector2(TrackCenter.X + x, this.CatenaryPoint.Y + y), new Vector2(CatenaryPoint.X + x, this.CatenaryPoint.Y + y));
                            horizontalLine.Layer = catenaryLayer;
                            horizontalLine.Color = new AciColor(System.Drawing.Color.Red);
                            ProfileDxfDocument.AddEntity(horizontalLine);
                            AlignedDimension dimensionHorizontal = new AlignedDimension(horizontalLine, legendLength);
                            dimensionHorizontal.Layer = catenaryLayer;
                            ProfileDxfDocument.AddEntity(dimensionHorizontal);
                        }
                    }
                    // The vault height falls back to the highest Y of the slice when VaultPoint is
                    // at the origin.
                    double maxHeight = this.VaultPoint.Equals(new Point2D(), 0.01) ? coordYTemp.Max() : this.VaultPoint.Y;
                    //dxf绘制拱顶线
                    legendLength = 5.3;
                    Line lineVault = new Line(new Vector2(TrackCenter.X + x, TrackCenter.Y + y), new Vector2(TrackCenter.X + x, maxHeight + y));
                    lineVault.Layer = vaultLayer;
                    lineVault.Color = new AciColor(System.Drawing.Color.DarkRed);
                    ProfileDxfDocument.AddEntity(lineVault);
                    var textVault = new MText();
                    // The centre-line caption sits 1.5 below the top of the vault line and 0.05 to
                    // its right.
                    textVault.Position = new Vector3(TrackCenter.X + x + 0.05, maxHeight + y - 1.5, 0);
                    textVault.RectangleWidth = 0.12;
                    textVault.Height = 0.15;
                    textVault.Color = AciColor.Green;
                    textVault.StartParagraph(paragraphOption);
                    textVault.Write("轨 道 中 心 线", formattingOption);
                    textVault.EndParagraph();
                    textVault.Layer = vaultLayer;
                    ProfileDxfDocument.AddEntity(textVault);
                    AlignedDimension dimensionVault = new AlignedDimension(lineVault, legendLength);
                    dimensionVault.Layer = vaultLayer;
                    ProfileDxfDocument.AddEntity(dimensionVault);
                    // CalculateGuage returns points, drawn in red, and through its out parameter a
                    // fitted polyline, drawn in green; both are shifted into this profile's cell.
                    var inGuagePoints = CalculateGuage(CoordX, CoordY, GuagePolyline, LeftInTrackPoint, RightInTrackPoint, out var fitPolyline, 5);
                    var polyPoints = new List<netDxf.Entities.LwPolylineVertex>();
                    for (var u = 0; u < fitPolyline.VertexCount; u++)
                    {
                        var tempX = fitPolyline.Vertices.ElementAt(u).X;
                        var tempY = fitPolyline.Vertices.ElementAt(u).Y;
                        polyPoints.Add(new netDxf.Entities.LwPolylineVertex(tempX + x, tempY + y));
                    }
                    var polyLine = new netDxf.Entities.LwPolyline(polyPoints);
                    polyLine.Color = AciColor.Green;
                    polyLine.Layer = guageLayer;
                    ProfileDxfDocument.AddEntity(polyLine);
                    for (var u = 0; u < inGuagePoints.Count; u++)
                    {
                        var tempX = inGuagePoints[u].X;
                        var tempY = inGuagePoints[u].Y;
                        var guagePoint = new netDxf.Entities.Point(tempX + x, tempY + y, 0);
                        guagePoint.Color = AciColor.Red;
                        guagePoint.Layer = guageLayer;
                        ProfileDxfDocument.AddEntity(guagePoint);
                    }
                }
                // The out values are copied from properties only after drawing finishes; an early
                // return leaves them at zero.
                catenaryPullout = CatenaryPullOut;
                catenaryVerDistance = CatenaryVerDistance;
                vaultDistanceToTrack = VaultDistanceToTrack;
                string content = mileageText + s;
                MText mText = new MText();
                // The label is one unit wide and starts half a unit left of and 0.3 × unit + 0.2
                // below the cell origin; with unit = 10 that is 5 left and 3.2 down.
                mText.Position = new Vector3(x - 0.5 * unit, y - 0.3 * unit - 0.2, 0);
                mText.RectangleWidth = unit;
                mText.Height = 0.2;
                mText.StartParagraph(paragraphOption);
                mText.Write(content, formattingOption);
                mText.EndParagraph();
                mText.Layer = labelLayer;
                ProfileDxfDocument.AddEntity(mText);
                // The count advances before the save, so it stays advanced even if saving fails.
                ProfileCount++;
            }
            catch (Exception e)
            {
                // A failed profile still uses up its grid slot; the exception is rethrown and the
                // document is not saved for this call.
                ProfileCount++;
                throw;
            }
            SaveProfileDxf(Mileage);
        }

        /// <summary>
        /// 返回最优化的一个值作为计算摩尔纹的值
        /// </summary>
        /// <param name="arcList"></param>
        /// <param name="minArc"></param>
        /// <param name="acceptStdev">接受的方差</param>
        /// <returns></returns>
        public static double SelectOptimizedArc(List<double> arcList, double minArc = 0.3, double acceptStdev = 0.005)
        {
            // An empty list returns 0. Values below minArc are discarded, NaN included since it
            // fails the comparison, and the rest are sorted largest first.
            double result = 0;
            if (arcList?.Count == 0)
            {
                return result;
            }
            var arcAcceptableList = arcList.Where((arc) => arc >= minArc).OrderByDescending(arc => arc).ToList();
            // A single remaining value is returned as is; with none left the result stays 0.
            if (arcAcceptableList.Count() == 1)
            {
                result = arcAcceptableList.First();
            }
            if (arcAcceptableList.Count() >= 2)
            {
                var avg = arcAcceptableList.Average();
                // Sample standard deviation, dividing by n - 1. When it is below acceptStdev the
                // values agree and their mean is returned.
                var stdev = (Math.Sqrt(arcAcceptableList.Sum((d) => Math.Pow(d - avg, 2)) / (arcAcceptableList.Count() - 1)));
                if (stdev >= acceptStdev)
                {
                    // When they spread, only the two largest decide: a gap below 2·acceptStdev
                    // gives their mean, between 2 and 10 times gives the second, 10 times or more
                    // gives the first. Example with defaults: [3.52, 3.50, 3.40, 0.2] keeps three
                    // values with mean 3.4733 and deviation about 0.064; the top two differ by
                    // 0.02, so 3.50 is returned.
                    var first = arcAcceptableList[0];
                    var second = arcAcceptableList[1];
                    var diff = Math.Abs(first - second);
                    if (diff < 2 * acceptStdev)
                    {
                        result = (first + second) / 2;
                    }
                    if (diff > 2 * acceptStdev && diff < 10 * acceptStdev)
                    {
                        result = second;
                    }
                    if (diff >= 10 * acceptStdev)
                    {
                        result = first;
                    }
                }
                else
                {
                    result = avg;
                }
            }
            // The result is rounded to four decimal places.
            return Math.Round(result, 4);
        }

        /// <summary>
        /// 将数据生成与解算过，可以直接绘图的CAD文件
        /// </summary>
        public static void BatchProcessRangeInfo(ProjectDirectory projectDirectory,
            ScannerWorkStatus scannerWorkStatus,
            MathNet.Numerics.LinearAlgebra.Vector<double> circle,
            int labelColError)
        {
            // One reader factory serves every scan file. Files are handled in order, and a file is
            // processed only when its matching range label file exists; ProcessRangeLable receives
            // the file index, not the path.
            var _readerFactory = new ScannerReaderFactory(projectDirectory.ScanDirectory, scannerWorkStatus);
            for (var i = 0; i < projectDirectory.ScanFiles.Count; i++)
            {
                var scanFile = projectDirectory.ScanFiles[i].ScanFilePathName;
                var pFileLable = Talrodex.Core.ProjectDirectory.FindMatchRangeLable(scanFile.FullName);
                try
                {
                    if (File.Exists(pFileLable))
                    {
                        ProcessRangeLable(projectDirectory, _readerFactory, i, circle, labelColError);
                    }
                }
                catch (Exception e)
                {
                    // The error is shown to the user and the loop moves on, so one bad file does
                    // not stop the batch.
                    YMessageBox.ShowWindow("测线解算出错：\n + " + e.Message);
                }
                // Progress is reported after every file, whether processed, skipped or failed,
                // with a count starting at one.
                OnBatchProcessProfile?.Invoke(new Progress()
                {
                    Complete = i + 1,
                    Total = projectDirectory.ScanFiles.Count,
                    CurrentFile = Path.GetFileNameWithoutExtension(pFileLable),
                });
            }
        }

        /// <summary>
        /// 将range，left，right 点云数据保存为一个CAD文件
        /// </summary>
        public static void SerializeToDxf(string cadFileDirectory, Slice leftSlice, Slice rightSlice, RangingInfo rangeLable)
        {
            // Nothing is written unless both slices exist.
            if (leftSlice is null || rightSlice is null)
            {
                return;
            }
            // The file is named after the label's Remark with a .dxf extension inside
            // cadFileDirectory, in AutoCAD 2010 DXF format.
            string _save = Path.Combine(cadFileDirectory, $"{rangeLable.Remark}.dxf");
            DxfDocument target = new DxfDocument(DxfVersion.AutoCad2010);
            // Left and right slices go on separate layers, green and red, so they can be told
            // apart or toggled in CAD.
            Layer leftLayer = new Layer("左断面")
            {
                Color = new AciColor(System.Drawing.Color.Green)
            };
            target.Layers.Add(leftLayer);

            Layer rightLayer = new Layer("右断面")
            {
                Color = new AciColor(System.Drawing.Color.Red)
            };
            target.Layers.Add(rightLayer);

            var xCoord = leftSlice.CoordX;
            var yCoord = leftSlice.CoordY;
            // Points are read up to ScanPointNumber, so the coordinate vectors must hold at least
            // that many entries; they are written in slice coordinates with no offset.
            for (int i = 0; i < leftSlice.ScanPointNumber; i++)
            {
                Point point = new Point(xCoord[i], yCoord[i], 0);
                point.Layer = leftLayer;
                target.AddEntity(point);
            }
            xCoord = rightSlice.CoordX;
            yCoord = rightSlice.CoordY;
            for (int i = 0; i < rightSlice.ScanPointNumber; i++)
            {
                Point point = new Point(xCoord[i], yCoord[i], 0);
                point.Layer = rightLayer;
                target.AddEntity(point);
            }
            // The whole document is written in one call at the end.
            target.Save(_save);
        }
        #endregion
    }
}
