/*
 * Reads a surveyed tunnel profile from a comma-separated text file, gets the two rail points from
 * its header, and passes the profile points through two calculations. CalculateGuage turns a gauge
 * template to match the rail tilt and keeps the sampled points that fall inside it.
 * CalculateHorseShoeGuage fits circles to the top and side points and returns fixed-order arrays
 * of distances and points. The winding-angle point-in-polygon test, the convexity check and the
 * cross and dot helpers support those calculations. InitialProfileDxf and SaveProfileDxf share the
 * static ProfileDxfDocument and zone mileages: a document must be created before it can be saved,
 * and each save clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Spatial.Euclidean;
using netDxf;
using netDxf.Collections;
using netDxf.Header;
using netDxf.Tables;
using Talrodex.Core;
using YUI.WPF.YControls;
using DxfVersion = netDxf.Header.DxfVersion;
using Point = MathNet.Spatial.Euclidean.Point2D;

namespace Talrodex.Models
{
    public partial class Profile
    {
        #region 轮廓界面

        #region BIM扫描轮廓

        /// <summary>
        /// 加载徕卡TPS采集的轮廓线
        /// </summary>
        /// <param name="coordFilePathName"></param>
        /// <param name="coord"></param>
        /// <param name="offsetGuagePolyline"></param>
        /// <param name="inGuagePoints"></param>
        /// <param name="leftTrackPoint"></param>
        /// <param name="rightTrackPoint"></param>
        /// <param name="rArray"></param>
        /// <param name="point2DArray"></param>
        /// <param name="offsetD"></param>
        /// <param name="guagePolyline"></param>
        public static void LoadTotalStationHorseshoeProfile(string coordFilePathName,
                                                     out double[,] coord,
                                                     out PolyLine2D offsetGuagePolyline,
                                                     out List<Point> inGuagePoints,
                                                     out Point leftTrackPoint,
                                                     out Point rightTrackPoint,
                                                     out double[] rArray, out Point[] point2DArray, out double offsetD, PolyLine2D guagePolyline)
        {
            // The file is read in this order: a header line, a skipped second line, a third line
            // holding the right rail point when height is below 2, then profile points up to the
            // first blank line or the end of the file.
            using var file = System.IO.File.OpenText(coordFilePathName);
            List<double> px = new List<double>();
            List<double> py = new List<double>();
            List<double> pw = new List<double>();

            // The outputs are preset so that with fewer than three profile points the caller gets
            // nulls and the passed gauge polyline unchanged.
            rArray = null;
            point2DArray = null;
            coord = null;
            offsetGuagePolyline = guagePolyline;
            inGuagePoints = null;

            // ReSharper disable once AssignNullToNotNullAttribute
            string[] firstLineStrArray = Regex.Replace(file.ReadLine(), @"\s+", "").Split(',');
            // The first line has all whitespace removed and is split on commas. Its last field is
            // height and its second-to-last is offsetD, both taken as absolute values. An empty
            // file makes ReadLine return null, and Regex.Replace then throws.
            var height = Math.Abs(Convert.ToDouble(firstLineStrArray[firstLineStrArray.Length - 1]));
            offsetD = Math.Abs(Convert.ToDouble(firstLineStrArray[firstLineStrArray.Length - 2]));

            // A height below 2 puts the left rail directly below the origin: height 1.2 gives (0,
            // -1.2). Otherwise both rail points stay (0,0), and CalculateGuage then returns an
            // empty list and a null offset polyline.
            leftTrackPoint = height >= 2 ? new Point() : new Point(0, -1 * height);
            // Because the parsed value is absolute, -0.168 is the only negative value offsetD can
            // take.
            offsetD = offsetD > 2 ? -0.168 : offsetD;

            file.ReadLine();
            if (height < 2)
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                string[] thirdLineStrArray = Regex.Replace(file.ReadLine(), @"\s+", "").Split(',');
                // The third and fourth fields of the third line give the right rail point. That
                // line is not added to the profile points.
                rightTrackPoint = new Point(Convert.ToDouble(thirdLineStrArray[2]), Convert.ToDouble(thirdLineStrArray[3]));
            }
            else
            {
                rightTrackPoint = new Point();
            }
            string line = file.ReadLine();
            // Each line before the first blank one must have at least four comma fields. Fields 2
            // and 3 are x and y.
            while (!String.IsNullOrEmpty(line))
            {
                line = Regex.Replace(line, @"\s+", "");
                string[] strarr = line.Split(',');

                double dx = Convert.ToDouble(strarr[2]);
                double dy = Convert.ToDouble(strarr[3]);
                px.Add(dx);
                py.Add(dy);
                pw.Add(1);
                line = file.ReadLine();
            }

            // Three points is the least CalculateHorseShoeGuage can work with, since it takes the
            // three highest points and three points around each side.
            if (px?.Count >= 3)
            {
                var vectorx = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(px);
                var vectory = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(py);

                // The vectors are built before the rail points are appended, so the rail points
                // are never tested as profile points.
                inGuagePoints = CalculateGuage(vectorx, vectory, guagePolyline, leftTrackPoint, rightTrackPoint, out offsetGuagePolyline);

                CalculateHorseShoeGuage(vectorx, vectory, leftTrackPoint, rightTrackPoint, out rArray, out point2DArray);

                // 将轨道中心点左右两点加入进去
                px.Add(leftTrackPoint.X);
                py.Add(leftTrackPoint.Y);
                px.Add(rightTrackPoint.X);
                py.Add(rightTrackPoint.Y);
                // The vectors are rebuilt so that the matrix holds the n profile points followed
                // by the left rail point at row n and the right rail point at row n+1.
                vectorx = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(px);
                vectory = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(py);

                // x goes in column 0 and y in column 1, so 50 profile points give a 52×2 array.
                coord = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfColumnVectors(vectorx, vectory).ToArray();
            }
            file.Close();
        }

        public static void CalculateHorseShoeGuage(Vector<double> coordX, Vector<double> coordY, Point leftTrackPoint, Point rightTrackPoint, out double[] rArray, out Point[] point2DArray, double O1_O2_Y = 0.15, double O2_Y = 1.95, double O1_O3_X = 2.71, double O1_O4_X = 1.233, double O2_O4_Y = -1.448)
        {
            // ptO1 is the rail midpoint. Rails at (0,-1.2) and (1.435,-1.2) give (0.7175,-1.2).
            double trackCenterX = (leftTrackPoint.X + rightTrackPoint.X) * 0.5;
            double trackCenterY = (leftTrackPoint.Y + rightTrackPoint.Y) * 0.5;
            Point ptO1 = new Point(trackCenterX, trackCenterY);

            List<MathNet.Spatial.Euclidean.Point2D> coords = new List<MathNet.Spatial.Euclidean.Point2D>();
            for (int i = 0; i < coordX.Count; i++)
            {
                coords.Add(new MathNet.Spatial.Euclidean.Point2D(coordX[i], coordY[i]));
            }

            // The circle passes through the three highest points, so those three points must not
            // be collinear.
            var outPoints = coords.OrderByDescending(pt => pt.Y).ToList();
            var point1 = outPoints.ElementAt(0);
            var point2 = outPoints.ElementAt(1);
            var point3 = outPoints.ElementAt(2);
            Circle2D circleOuter = Circle2D.FromPoints(point1, point2, point3);

            double radiusO3 = circleOuter.Radius;
            // topY is the upper crossing of the outer circle with the vertical line x = ptO1.X.
            // O3_O2 is the rise from the rail midpoint to that crossing. With centre (0,0.5),
            // radius 2.5 and ptO1 (0,-1.2), topY is 3.0 and O3_O2 is 4.2. If ptO1.X lies more than
            // a radius from the centre, the square root gives NaN.
            double topY = Math.Sqrt(circleOuter.Radius * circleOuter.Radius - (ptO1.X - circleOuter.Center.X) * (ptO1.X - circleOuter.Center.X)) + circleOuter.Center.Y;
            var ptO1_O2 = new MathNet.Spatial.Euclidean.Point2D(ptO1.X, topY);
            double O3_O2 = ptO1.DistanceTo(ptO1_O2);

            // ptO3_B is the upper point of the outer circle at R·sin(60.065°) to the left of its
            // centre.
            double x1 = circleOuter.Center.X - circleOuter.Radius * Math.Sin(60.065 * (Math.PI / 180));
            double y1 = Math.Sqrt(circleOuter.Radius * circleOuter.Radius - (x1 - circleOuter.Center.X) * (x1 - circleOuter.Center.X)) + circleOuter.Center.Y;
            var centerO3 = circleOuter.Center;
            var ptO3_B = new MathNet.Spatial.Euclidean.Point2D(x1, y1);


            // Index 0 of the distance-sorted list is the leftmost point itself, at distance 0, so
            // indices 1 and 2 are its two nearest neighbours. A duplicate of the leftmost point
            // would land at index 1 and leave only two distinct points for the circle.
            var outXpts = coords.OrderBy(pt => pt.X).ToList();
            var outLPoint1 = outXpts.ElementAt(0);
            var outLpts = coords.OrderBy(pt => pt.DistanceTo(outLPoint1)).ToList();
            var outLPoint2 = outLpts.ElementAt(1);
            var ortLPoint3 = outLpts.ElementAt(2);

            Circle2D circleOuterLeftB = Circle2D.FromPoints(outLPoint1, outLPoint2, ortLPoint3);
            // O1_E_OL is the horizontal span from the rail midpoint to the left circle's leftmost
            // x (centre X minus radius). O5_OL measures the same span between two points at equal
            // Y, so it equals the absolute value of O1_E_OL.
            double O1_E_OL = ptO1.X - (circleOuterLeftB.Center.X - circleOuterLeftB.Radius);
            var ptBL_O5 = new MathNet.Spatial.Euclidean.Point2D(circleOuterLeftB.Center.X - circleOuterLeftB.Radius, circleOuterLeftB.Center.Y);
            var ptO1_O5 = new MathNet.Spatial.Euclidean.Point2D(ptO1.X, circleOuterLeftB.Center.Y);
            double O5_OL = ptO1_O5.DistanceTo(ptBL_O5);


            var outRpts = coords.OrderByDescending(pt => pt.X).ToList();
            var outRPoint1 = outRpts.ElementAt(0);
            var outRoundPts = coords.OrderBy(pt => pt.DistanceTo(outRPoint1)).ToList();
            var outRoundPoint2 = outRoundPts.ElementAt(1);
            var outRoundPoint3 = outRoundPts.ElementAt(2);

            Circle2D circleOuterRightB = Circle2D.FromPoints(outRPoint1, outRoundPoint2, outRoundPoint3);
            double O1_E_OR = (circleOuterRightB.Center.X + circleOuterRightB.Radius) - ptO1.X;
            // The right extreme point takes the left circle's centre Y, so ptBL_O5 and ptBR_O5 lie
            // on one horizontal line. ptOR is the same point.
            var ptBR_O5 = new MathNet.Spatial.Euclidean.Point2D(circleOuterRightB.Center.X + circleOuterRightB.Radius, ptO1_O5.Y);


            var ptOR = ptBR_O5;

            // With the default arguments, ptO4 sits 1.233 right of the outer circle's centre and
            // 1.95 - 1.448 = 0.502 above the rail midpoint.
            MathNet.Spatial.Euclidean.Point2D ptO4 = new MathNet.Spatial.Euclidean.Point2D(centerO3.X + O1_O4_X, ptO1.Y + O2_Y + O2_O4_Y);


            // The X tests compare against x = 0, not against the rail midpoint. Point2D is a
            // struct, so when no point matches, FirstOrDefault yields (0,0), and the distances
            // below are then measured from the origin.
            MathNet.Spatial.Euclidean.Point2D ptOS = coords.Where(pt => pt.X > 0 && pt.DistanceTo(ptO4) > 1.1).OrderBy(pt => pt.Y).FirstOrDefault();
            var ptO5 = coords.Where(pt => pt.X < 0 && pt.Y > trackCenterY).OrderBy(pt => pt.Y).FirstOrDefault();
            double O5_ORX = ptO5.DistanceTo(ptOR);
            double O4_OSX = ptOS.DistanceTo(ptO4);
            double O1_F = double.NaN;

            var pCenter = new MathNet.Spatial.Euclidean.Point2D(circleOuter.Center.X, circleOuter.Center.Y + 5.825);
            var pO6 = pCenter;

            // Callers read these arrays by position. rArray holds O1_E_OL, O1_E_OR, radiusO3,
            // O5_OL, O5_ORX, O4_OSX, O1_F (always NaN) and O3_O2. In point2DArray, pCenter and pO6
            // are the same point, 5.825 above the outer circle's centre, and ptBR_O5 and ptOR are
            // also the same point.
            rArray = new double[] { O1_E_OL, O1_E_OR, radiusO3, O5_OL, O5_ORX, O4_OSX, O1_F, O3_O2 };
            point2DArray = new Point[] { ptO1_O2, ptO3_B, ptBL_O5, ptO5, ptOS, ptBR_O5, pCenter, centerO3, ptO1_O5, ptOR, ptO4, pO6 };
        }


        /// <summary>
        /// 计算轨距
        /// </summary>
        /// <param name="coordX"></param>
        /// <param name="coordY"></param>
        /// <param name="guagePolyine"></param>
        /// <param name="leftTrackPoint"></param>
        /// <param name="rightTrackPoint"></param>
        /// <param name="offsetGuagePolyline"></param>
        /// <param name="sampleInterval"></param>
        /// <returns></returns>
        public static List<MathNet.Spatial.Euclidean.Point2D> CalculateGuage(Vector<double> coordX, Vector<double> coordY, PolyLine2D guagePolyine, Point leftTrackPoint, Point rightTrackPoint, out PolyLine2D offsetGuagePolyline, int sampleInterval = 5)
        {
            List<MathNet.Spatial.Euclidean.Point2D> insidePoint = new List<MathNet.Spatial.Euclidean.Point2D>();
            offsetGuagePolyline = guagePolyine;
            // A rail point at exactly (0,0) counts as missing. When any check fails, the result is
            // an empty list and a null offset polyline.
            if (coordX == null || coordY == null || (object)guagePolyine == null || guagePolyine.VertexCount == 0 ||
                coordX?.Count != coordY?.Count || leftTrackPoint.Equals(new Point()) || rightTrackPoint.Equals(new Point()))
            {
                offsetGuagePolyline = null;
                return insidePoint;
            }

            double trackMidX = (leftTrackPoint.X + rightTrackPoint.X) * 0.5;
            double trackMidY = (leftTrackPoint.Y + rightTrackPoint.Y) * 0.5;

            // ang is the signed tilt of the rail line. Rails at (-0.75,0.05) and (0.75,-0.05) give
            // asin(0.1/1.5033), about 0.0666 rad. Coinciding rail points give 0/0 and a NaN angle.
            double ang = Math.Asin((leftTrackPoint.Y - rightTrackPoint.Y) / leftTrackPoint.DistanceTo(rightTrackPoint));

            List<MathNet.Spatial.Euclidean.Point2D> guagePoints = new List<MathNet.Spatial.Euclidean.Point2D>();
            for (int i = 0; i < guagePolyine.VertexCount; i++)
            {
                // Template vertices are taken as coordinates relative to a level rail midpoint.
                // Each is lowered by 0.02 before it is turned and moved.
                double x1 = guagePolyine.Vertices.ElementAt(i).X;
                // 轨道面比轨道中心线面高2公分
                double y1 = guagePolyine.Vertices.ElementAt(i).Y - 0.02;

                // This turns the point clockwise by ang and then moves it to the rail midpoint.
                // With ang 0.0666, the template point (1,0) maps to (0.9978,-0.0666) plus the
                // midpoint, so the right side drops when the left rail is higher.
                double x2 = x1 * Math.Cos(ang) + y1 * Math.Sin(ang) + trackMidX;
                double y2 = x1 * -1 * Math.Sin(ang) + y1 * Math.Cos(ang) + trackMidY;
                guagePoints.Add(new MathNet.Spatial.Euclidean.Point2D(x2, y2));
            }

            // This polyline is left open. PointInPolygon adds the last-to-first edge itself, so
            // the test still sees a closed shape.
            PolyLine2D guagePolyLineR = new PolyLine2D(guagePoints);

            double minY = guagePoints.Min(pt => pt.Y);

            // Only every sampleInterval-th point is checked, which by default is indexes 0, 5, 10
            // and so on. sampleInterval must be positive for the loop to advance.
            for (int i = 0; i < coordX?.Count; i += sampleInterval)
            {
                double x = Math.Round(coordX[i], 4);
                double y = Math.Round(coordY[i], 4);
                // Coordinates are rounded to four decimals before the test and stored that way. A
                // point is kept only if it lies inside the template, at least 1 from (0,0), not
                // below the template's lowest vertex, and at least 0.2 from each rail point.
                MathNet.Spatial.Euclidean.Point2D polyLinePoint = new MathNet.Spatial.Euclidean.Point2D(x, y);
                // 判断点是否在多段线内，并将点加入到集合中
                if (PointInPolygon(polyLinePoint, guagePolyLineR) && polyLinePoint.DistanceTo(new MathNet.Spatial.Euclidean.Point2D(0, 0)) >= 1 && polyLinePoint.Y >= minY && polyLinePoint.DistanceTo(leftTrackPoint) >= 0.2 && polyLinePoint.DistanceTo(rightTrackPoint) >= 0.2)
                    insidePoint.Add(polyLinePoint);

            }

            // The returned polyline is closed by repeating the first vertex.
            guagePoints.Add(guagePoints.FirstOrDefault());
            offsetGuagePolyline = new PolyLine2D(guagePoints);
            return insidePoint;
        }





        #endregion

        /// <summary>
        /// 判断点是否在多段线内
        /// </summary>
        /// <param name="point"></param>
        /// <param name="polyLine2D"></param>
        /// <returns></returns>
        public static bool PointInPolygon(Point point, PolyLine2D polyLine2D)
        {
            // Sums the signed angle that each edge subtends at the point, including the closing
            // edge from the last vertex back to the first. Inside a simple polygon the sum is
            // about ±2π and outside it is about 0, and the threshold of 1 separates the two. For
            // the point (0,0) and the square (1,1), (-1,1), (-1,-1), (1,-1), each edge adds π/2,
            // giving 2π, so the result is true. An empty vertex list throws on the index -1.
            var pointX = point.X;
            var pointY = point.Y;

            var points = polyLine2D.Vertices.ToList();
            //首尾
            int pCount = points.Count - 1;
            double sum = GetAngle(points[pCount].X, points[pCount].Y, pointX, pointY, points[0].X, points[0].Y);
            //但前点 记后点
            for (int i = 0; i < pCount; i++)
            {
                sum += GetAngle(points[i].X, points[i].Y, pointX, pointY, points[i + 1].X, points[i + 1].Y);
            }

            // Taking the absolute value means either vertex order works.
            return Math.Abs(sum) > 1;
        }


        /// <summary>
        /// 遍历判断点是否在轨距线里
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        public static bool PointInPolygon(double x, double y, List<System.Windows.Point> points)
        {
            // Runs the same winding-angle test over WPF points.
            int pCount = points.Count - 1;//首尾
            double sum = GetAngle(points[pCount].X, points[pCount].Y, x, y, points[0].X, points[0].Y);
            for (int i = 0; i < pCount; i++)//但前点 记后点
            {
                sum += GetAngle(points[i].X, points[i].Y, x, y, points[i + 1].X, points[i + 1].Y);
            }
            return Math.Abs(sum) > 1;
        }

        /// <summary>
        /// 计算夹角
        /// </summary>
        /// <param name="Ax">第一个点的x</param>
        /// <param name="Ay">第一个点的y</param>
        /// <param name="Bx">基点的x</param>
        /// <param name="By">基点的y</param>
        /// <param name="Cx">第二个点的x</param>
        /// <param name="Cy">第二个点的y</param>
        /// <returns></returns>
        public static double GetAngle(double Ax, double Ay, double Bx, double By, double Cx, double Cy)
        {
            //计算点积
            double dotProduct = DotProduct(Ax, Ay, Bx, By, Cx, Cy);
            //叉积
            return Math.Atan2(CrossProductLength(Ax, Ay, Bx, By, Cx, Cy), dotProduct);
        }

        /// <summary>
        /// 计算点积
        /// </summary>
        /// <param name="Ax">第一个点的x</param>
        /// <param name="Ay">第一个点的y</param>
        /// <param name="Bx">基点的x</param>
        /// <param name="By">基点的y</param>
        /// <param name="Cx">第二个点的x</param>
        /// <param name="Cy">第二个点的y</param>
        /// <returns></returns>
        private static double DotProduct(double Ax, double Ay, double Bx, double By, double Cx, double Cy)
        {
            //向量BA
            double BAx = Ax - Bx;
            double BAy = Ay - By;
            //向量BC
            double BCx = Cx - Bx;
            // A zero-length BA or BC makes this 0 and the cross product 0. Atan2(0,0) in GetAngle
            // is then 0, which is why a repeated closing vertex adds nothing to the winding sum.
            double BCy = Cy - By;
            //计算点积
            return BAx * BCx + BAy * BCy;
        }

        /// <summary>
        /// 判断是否为凸多边形 （关键点是外积）
        /// </summary>
        /// <param name="polyLine2D"></param>
        /// <returns></returns>
        public bool PolygonIsConvex(PolyLine2D polyLine2D)
        {
            //标记
            bool counterClockwise = false, clockwise = false;
            // Each step takes the cross product at the middle vertex l of three consecutive
            // vertices, wrapping with modulo. For (0,0), (1,0), (1,1), the cross product at (1,0)
            // is -1, which sets the counterclockwise flag. Zero, meaning collinear or repeated
            // vertices, sets neither flag. The method returns false at the first change of sign,
            // and an empty polygon returns true.
            var points = polyLine2D.Vertices.ToList();
            int length = points.Count;//点的数量
            for (int i = 0; i < length; i++)
            {
                int l = (i + 1) % length;
                int ll = (l + 1) % length;//坐标  三个点  根据他们的坐标 确定他们的关系
                double CrossProduct = CrossProductLength(points[i].X, points[i].Y, points[l].X, points[l].Y,
                    points[ll].X, points[ll].Y);
                if (CrossProduct < 0)
                    counterClockwise = true;         //标记为真  此时逆时针
                else if (CrossProduct > 0)
                    clockwise = true;         //标记为真  此时顺时针
                //不能标记相反
                if (counterClockwise && clockwise)
                {
                    return false;      //结果为凹多边形
                }
            }

            return true;
        }

        /// <summary>
        /// 计算叉积 =|P1|*|P2|*sin（P1,P2）
        /// </summary>
        /// <param name="Ax">第一个点的x</param>
        /// <param name="Ay">第一个点的y</param>
        /// <param name="Bx">基点的x</param>
        /// <param name="By">基点的y</param>
        /// <param name="Cx">第二个点的x</param>
        /// <param name="Cy">第二个点的y</param>
        /// <returns></returns>
        public static double CrossProductLength(double Ax, double Ay, double Bx, double By, double Cx, double Cy)
        {
            //向量BA
            double BAx = Ax - Bx;
            double BAy = Ay - By;
            //向量BC
            double BCx = Cx - Bx;
            // Gives the z part of BA×BC, which is positive when C lies counterclockwise of A as
            // seen from B. A=(1,0), B=(0,0), C=(0,1) gives 1.
            double BCy = Cy - By;
            //计算叉积
            return BAx * BCy - BAy * BCx;
        }


        /// <summary>
        /// 初始化轮廓的DXF
        /// </summary>
        private static void InitialProfileDxf(double mileage)
        {
            // Replaces any existing document, dropping whatever it held. The scan and guage layers
            // keep the default colour, and the other layers get fixed ACI colours.
            ProfileDxfDocument = new DxfDocument(DxfVersion.AutoCad2010);
            var layerScan = new Layer("scan");
            ProfileDxfDocument.Layers.Add(layerScan);
            var layerLable = new Layer("lable")
            {
                Color = AciColor.Green
            };
            ProfileDxfDocument.Layers.Add(layerLable);
            var layerTrack = new Layer("track")
            {
                Color = AciColor.Yellow
            };
            ProfileDxfDocument.Layers.Add(layerTrack);
            var layerCatenary = new Layer("catenary")
            {
                Color = AciColor.Blue
            };
            ProfileDxfDocument.Layers.Add(layerCatenary);
            var layerGuage = new Layer("guage")
            {
                Color = AciColor.Default
            };
            ProfileDxfDocument.Layers.Add(layerGuage);
            var layerVault = new Layer("vault")
            {
                Color = AciColor.Cyan
            };
            ProfileDxfDocument.Layers.Add(layerVault);
            // 设置开始里程
            ZoneStartMileage = mileage;
        }

        /// <summary>
        /// 保存扫描区域的轮廓DXF
        /// </summary>
        private static void SaveProfileDxf(double mileage, bool autoSave = true, int profilePerDxf = 100)
        {
            // With no document, nothing happens, and ZoneEndMileage is not updated either.
            if (ProfileDxfDocument == null) return;
            // 设置结束里程
            ZoneEndMileage = mileage;

            // When autoSave is false, the document is always saved. Otherwise it is saved only
            // when ProfileCount is a multiple of profilePerDxf, including 0. profilePerDxf must be
            // nonzero, because the modulo sits outside the try block.
            if (!autoSave || (autoSave && ProfileCount % profilePerDxf == 0))
            {
                try
                {
                    // Mileage is split into kilometres and metres. 12345.678 truncates to 12345,
                    // integer division gives 12, and the remainder is 345.678, so the name part is
                    // K12+345.678.
                    int startKilo = (int)Math.Truncate(ZoneStartMileage) / 1000;
                    int endKilo = (int)Math.Truncate(ZoneEndMileage) / 1000;
                    double startmeter = ZoneStartMileage - startKilo * 1000;
                    double endmeter = ZoneEndMileage - endKilo * 1000;
                    string filename = "定距断面K" + startKilo.ToString("0") + "+" + startmeter.ToString("000.000") + "-" + "K" + endKilo.ToString("0") + "+" + endmeter.ToString("000.000") + ".dxf";
                    string filepath = System.IO.Path.Combine(ProjectDirectory.CadDirectory.FullName, filename);
                    // The true argument asks netDxf for binary DXF output.
                    ProfileDxfDocument.Save(filepath, true);
                    // The document is cleared only after a successful save, so InitialProfileDxf
                    // must run before the next zone. If saving fails, the document stays and is
                    // saved again the next time the condition holds.
                    ProfileDxfDocument = null;
                }
                catch (Exception ex)
                {
                    // The failure is shown to the user with the full exception text and is not
                    // rethrown.
                    YMessageBox.ShowWindow("保存DXF文件失败！" + ex.ToString(), "定距断面", true);
                }
            }
        }

        #endregion
    }
}
