/*
 * Turns a 3D polyline from a DXF file into a longitudinal profile drawing and saves it as a new
 * DXF beside the source. The horizontal axis is distance along the polyline's 3D path and the
 * vertical axis is the vertex Z value. A grid of height lines and mileage lines, each with a text
 * label, goes under the profile curve. The curve itself is sampled at a fixed mileage interval.
 */
using MathNet.Spatial.Euclidean;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Talrodex.Models
{
    public partial class Profile
    {
        /// <summary>
        /// 将polyline3d实体中顶点的位置导出为纵断面的格式，即z值、mileage值
        /// </summary>
        public static void  ExportPolyline3DToProfile(string sourceDxfFilePathName, bool reverse = false, double heightInterval = 0.01, double mileageInterval = 0.5)
        {
            // Only the first Polyline entity in the file is used, and any other entities are
            // ignored.
            Polyline sourceEntity = Block.Load(sourceDxfFilePathName).Entities.FirstOrDefault<EntityObject>(e => e.Type == EntityType.Polyline) as Polyline;
            if (sourceEntity == null)
            {
                throw new Exception("文件内不存在图形");
            }
            //获取所有的顶点，z值的极值
            var points = from v in sourceEntity.Vertexes select new Point3D(v.Position.X, v.Position.Y, v.Position.Z);
            //如果存在reverse，则对路径进行翻转
            if (reverse)
            {
                // Reversing the vertex order makes mileage zero start at the polyline's last
                // vertex.
                points = points.Reverse();
            }
            double startPosition = 0;
            PolyLine3D line = new PolyLine3D(points);
            DxfDocument dxf = new DxfDocument(DxfVersion.AutoCad2013);
            var label = new Layer("label");
            dxf.Layers.Add(label);
            var track = new Layer("profile");
            track.Color = AciColor.Green;
            dxf.Layers.Add(track);
            var grid = new Layer("grid");
            grid.Color = AciColor.LightGray;
            dxf.Layers.Add(grid);
            // The width is the 3D path length rounded to whole units, plus two mileage intervals
            // of margin.
            double width = Math.Round(line.Length) + 2 * mileageInterval;
            // The top of the grid is the highest vertex Z rounded to 2 decimals, plus two height
            // intervals of margin. The bottom of the grid, set two lines below, uses the lowest Z
            // the same way.
            double height = sourceEntity.Vertexes.Max(_v => _v.Position.Z); height = Math.Round(height, 2) + 2 * heightInterval;
            double maxHeight = height;
            double minHeight = sourceEntity.Vertexes.Min(_v => _v.Position.Z); minHeight = Math.Round(minHeight, 2) - 2 * heightInterval;


            //绘制水平参考线
            for (double hl = minHeight; hl < height; hl += heightInterval)
            {
                var hLine = new Line(new Vector2(0, hl), new Vector2(width, hl));
                hLine.Layer = grid;
                dxf.AddEntity(hLine);
                // Height labels sit 5 height intervals left of mileage zero, and their text is
                // half an interval tall.
                var hLineLabel = new Text(hl.ToString("0.00"), new Vector2(heightInterval * -5, hl), heightInterval * 0.5, TextStyle.Default);
                hLineLabel.Layer = label;
                dxf.AddEntity(hLineLabel);
            }
            //绘制里程参考线
            for (double ml = 0; ml < width; ml += mileageInterval)
            {
                var mLine = new Line(new Vector2(ml, minHeight), new Vector2(ml, height));
                mLine.Layer = grid;
                mLine.Color = AciColor.Cyan;
                mLine.LinetypeScale = 0.3;
                dxf.AddEntity(mLine);

                // This is integer division on the floored mileage, so ml = 1234.5 gives k = 1 and
                // m = 234.50, and the label reads K1+234.50.
                var k = (int)Math.Floor(ml) / 1000;
                var m = Math.Round(ml - 1000 * k, 2);
                var mLineLabel = new Text("K" + k.ToString("") + "+" + m.ToString("0.00"), new Vector2(ml + 0.015, minHeight - 0.3), 0.03, TextStyle.Default);
                mLineLabel.Rotation = 90;
                mLineLabel.Layer = label;
                dxf.AddEntity(mLineLabel);
            }

            List<LwPolylineVertex> vetrices = new List<LwPolylineVertex>();
            var i = 1;
            // The profile is sampled at 0, 1×, 2× and further multiples of mileageInterval.
            // Sampling stops at the last station strictly below the total length. Each station is
            // computed as i × interval, not by repeated addition, so rounding does not build up.
            while (startPosition < line.Length)
            {
                var point = line.GetPointAtLengthFromStart(startPosition);
                // Each vertex maps the mileage to x and the interpolated Z at that point to y.
                LwPolylineVertex vertice = new LwPolylineVertex(startPosition, point.Z);
                vetrices.Add(vertice);
                startPosition = i * mileageInterval;
                i++;
            }
            LwPolyline lwPolyline = new LwPolyline(vetrices);
            lwPolyline.Layer = track;
            dxf.AddEntity(lwPolyline);

            var saveFilePath = Path.Combine(Path.GetDirectoryName(sourceDxfFilePathName), Path.GetFileNameWithoutExtension(sourceDxfFilePathName) + "-纵断面.dxf");
            // Passing true writes the file as binary DXF, named after the source with "-纵断面"
            // appended.
            dxf.Save(saveFilePath, true);
        }

    }
}
