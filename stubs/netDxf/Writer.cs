// Minimal replacement of the netDxf library for Talrodex, written from its callers (not from netDxf's source):
// the DXF writer, ASCII or binary, in the R12 manner (no handles, no subclass markers, no OBJECTS section).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf
{
    internal enum GroupType
    {
        String, Double, Int16, Int32, Int64, Byte, Binary
    }

    internal sealed class DxfWriter
    {
        internal static readonly byte[] BinarySentinel = Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x1a\0");
        private static readonly string[] Versions = { "AC1021", "AC1024", "AC1027", "AC1032" };
        private readonly BinaryWriter binary;
        private readonly StreamWriter ascii;
        private int dimensionCount;

        internal DxfWriter(Stream stream, bool isBinary)
        {
            if (isBinary)
                (binary = new BinaryWriter(stream)).Write(BinarySentinel);
            else
                ascii = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" };
        }

        /// <summary>The type of a group's value, which sets its size in a binary DXF.</summary>
        internal static GroupType TypeOf(int code)
        {
            bool In(int from, int to) => code >= from && code <= to;
            if (In(310, 319) || code == 1004)
                return GroupType.Binary;
            if (In(10, 59) || In(110, 149) || In(210, 239) || In(460, 469) || In(1010, 1059))
                return GroupType.Double;
            if (In(60, 79) || In(170, 179) || In(270, 289) || In(370, 389) || In(400, 409) || In(1060, 1070))
                return GroupType.Int16;
            if (In(90, 99) || In(420, 429) || In(440, 459) || code == 1071)
                return GroupType.Int32;
            return In(160, 169) ? GroupType.Int64 : In(290, 299) ? GroupType.Byte : GroupType.String;
        }

        internal void WriteDocument(DxfDocument document)
        {
            var entities = document.Entities;
            var dimensions = entities.OfType<Dimension>().ToList();
            var styles = new[] { TextStyle.Default }.Concat(entities.OfType<Text>().Select(t => t.Style).Where(s => s != null))
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            var points = entities.SelectMany(Extent).ToList();

            Begin("SECTION", "HEADER");
            Write(9, "$ACADVER");
            Write(1, Versions[(int)document.Version]);
            if (points.Count > 0) // LibreOffice shows only what lies within these
            {
                Write(9, "$EXTMIN");
                Write(10, new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)));
                Write(9, "$EXTMAX");
                Write(10, new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
            Write(0, "ENDSEC");

            Begin("SECTION", "TABLES");
            Begin("TABLE", "LTYPE", 1);
            Begin("LTYPE", "CONTINUOUS", 0);
            Write(3, "Solid line");
            Write(72, 65);
            Write(73, 0);
            Write(40, 0.0);
            Write(0, "ENDTAB");
            Begin("TABLE", "LAYER", document.Layers.Count());
            foreach (var layer in document.Layers)
            {
                var color = layer.Color ?? AciColor.Default;
                Begin("LAYER", layer.Name, 0);
                Write(62, layer.IsVisible ? color.Index : -color.Index);
                Write(6, "CONTINUOUS");
                if (color.TrueColor != null)
                    Write(420, color.TrueColor.Value);
            }
            Write(0, "ENDTAB");
            Begin("TABLE", "STYLE", styles.Count);
            foreach (var style in styles)
            {
                Begin("STYLE", style.Name, 0);
                Write(40, 0.0); // no fixed height
                Write(3, style.Font);
            }
            Write(0, "ENDTAB");
            Write(0, "ENDSEC");

            Begin("SECTION", "BLOCKS");
            for (int i = 0; i < dimensions.Count; i++)
            {
                Begin("BLOCK", "*D" + (i + 1), 1, "0");
                Write(10, new Vector3(0, 0, 0));
                Write(3, "*D" + (i + 1));
                WriteDimensionBlock(dimensions[i]);
                Write(0, "ENDBLK");
                Write(8, "0");
            }
            Write(0, "ENDSEC");

            Begin("SECTION", "ENTITIES");
            foreach (var entity in entities.Where(e => e.Type != EntityType.Polyline)) // Polyline is only read
                WriteEntity(entity);
            Write(0, "ENDSEC");
            Write(0, "EOF");
            (binary ?? (IDisposable)ascii).Dispose();
        }

        private static IEnumerable<Vector3> Extent(EntityObject entity)
        {
            switch (entity)
            {
                case Point point: return new[] { point.Position };
                case Line line: return new[] { line.StartPoint, line.EndPoint };
                case Text text: return new[] { text.Position };
                case MText text: return new[] { text.Position };
                case LwPolyline polyline: return polyline.Vertexes.Select(v => new Vector3(v.Position.X, v.Position.Y, 0));
                case Ellipse ellipse:
                    double r = Math.Max(ellipse.MajorAxis, ellipse.MinorAxis) / 2, x = ellipse.Center.X, y = ellipse.Center.Y;
                    return new[] { new Vector3(x - r, y - r, 0), new Vector3(x + r, y + r, 0) };
                case Dimension dimension:
                    var (a, b, _, _) = dimension.Geometry();
                    return new[] { dimension.Start, dimension.End, a, b };
                default: return Enumerable.Empty<Vector3>();
            }
        }

        private void WriteEntity(EntityObject entity)
        {
            Write(0, entity.Type.ToString().ToUpperInvariant());
            Write(8, entity.Layer.Name);
            var color = entity.Color ?? AciColor.ByLayer;
            if (color.Index != 256)
                Write(62, color.Index);
            if (color.TrueColor != null)
                Write(420, color.TrueColor.Value);
            if (entity.LinetypeScale != 1)
                Write(48, entity.LinetypeScale);
            switch (entity)
            {
                case Point point:
                    Write(10, point.Position);
                    break;
                case Line line:
                    Write(10, line.StartPoint);
                    Write(11, line.EndPoint);
                    break;
                case Ellipse ellipse:
                    bool swap = ellipse.MinorAxis > ellipse.MajorAxis; // the axis ratio must not exceed 1
                    double major = Math.Max(ellipse.MajorAxis, ellipse.MinorAxis), minor = Math.Min(ellipse.MajorAxis, ellipse.MinorAxis);
                    double angle = (ellipse.Rotation + (swap ? 90 : 0)) * Math.PI / 180;
                    Write(10, new Vector3(ellipse.Center.X, ellipse.Center.Y, 0));
                    Write(11, new Vector3(major / 2 * Math.Cos(angle), major / 2 * Math.Sin(angle), 0));
                    Write(40, major > 0 ? minor / major : 1);
                    Write(41, 0.0);
                    Write(42, 2 * Math.PI);
                    break;
                case Text text:
                    Write(10, text.Position);
                    Write(40, text.Height);
                    Write(1, text.Value);
                    Write(50, text.Rotation);
                    Write(7, (text.Style ?? TextStyle.Default).Name);
                    break;
                case MText text:
                    Write(10, text.Position);
                    Write(40, text.Height);
                    Write(41, text.RectangleWidth);
                    Write(50, text.Rotation);
                    Write(71, 1); // attached at the top left corner
                    string value = (text.Value ?? string.Empty).Replace("\r\n", @"\P").Replace("\n", @"\P");
                    for (; value.Length > 250; value = value.Substring(250))
                        Write(3, value.Substring(0, 250));
                    Write(1, value);
                    Write(7, "Standard");
                    break;
                case LwPolyline polyline:
                    Write(90, polyline.Vertexes.Count);
                    Write(70, 0);
                    polyline.Vertexes.ForEach(v => Write(10, v.Position));
                    break;
                case Dimension dimension:
                    var (_, b, middle, measurement) = dimension.Geometry();
                    Write(2, "*D" + ++dimensionCount); // blocks are written in the same order
                    Write(10, b);
                    Write(11, middle);
                    Write(70, dimension.Kind);
                    Write(1, Format(measurement, dimension.Style));
                    Write(3, "Standard");
                    Write(13, dimension.Start);
                    Write(14, dimension.End);
                    Write(42, measurement);
                    if (dimension.Kind == 0)
                        Write(50, dimension.Angle * 180 / Math.PI);
                    break;
            }
        }

        // The dimension drawn on layer 0 (so it takes the dimension's layer): its line, extension lines, ticks and text.
        private void WriteDimensionBlock(Dimension dimension)
        {
            var (a, b, middle, measurement) = dimension.Geometry();
            double dx = Math.Cos(dimension.Angle), dy = Math.Sin(dimension.Angle), height = dimension.Style.TextHeight, tick = height * 0.4;
            var lines = new List<(Vector3, Vector3)> { (a, b), (dimension.Start, a), (dimension.End, b) };
            foreach (var p in new[] { a, b })
                lines.Add((new Vector3(p.X - (dx - dy) * tick, p.Y - (dy + dx) * tick, p.Z), new Vector3(p.X + (dx - dy) * tick, p.Y + (dy + dx) * tick, p.Z)));
            foreach (var (from, to) in lines)
            {
                Begin("LINE", null, null, "0");
                Write(10, from);
                Write(11, to);
            }
            double rotation = (dimension.Angle * 180 / Math.PI % 360 + 360) % 360;
            rotation = rotation > 90 && rotation <= 270 ? rotation - 180 : rotation; // readable
            double r = rotation * Math.PI / 180;
            var position = new Vector3(middle.X - Math.Sin(r) * height / 2, middle.Y + Math.Cos(r) * height / 2, middle.Z);
            Begin("TEXT", null, null, "0");
            Write(10, position);
            Write(40, height);
            Write(1, Format(measurement, dimension.Style));
            Write(50, rotation);
            Write(7, "Standard");
            Write(72, 1); // centred on group 11
            Write(11, position);
        }

        private static string Format(double value, DimensionStyle style) =>
            value.ToString("F" + Math.Max((short)0, style.LengthPrecision), CultureInfo.InvariantCulture);

        // 0 type, then 8 layer, 2 name and 70 flags as given.
        private void Begin(string type, string name, int? flags = null, string layer = null)
        {
            Write(0, type);
            if (layer != null)
                Write(8, layer);
            if (name != null)
                Write(2, name);
            if (flags != null)
                Write(70, flags.Value);
        }

        private void Write(int code, string value)
        {
            value = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            if (binary == null)
            {
                WriteAscii(code, value);
                return;
            }
            binary.Write((short)code);
            binary.Write(Encoding.UTF8.GetBytes(value));
            binary.Write((byte)0);
        }

        private void Write(int code, double value)
        {
            if (binary == null)
            {
                WriteAscii(code, value.ToString("0.0###############", CultureInfo.InvariantCulture));
                return;
            }
            binary.Write((short)code);
            binary.Write(value);
        }

        private void Write(int code, int value)
        {
            if (binary == null)
            {
                WriteAscii(code, value.ToString(CultureInfo.InvariantCulture));
                return;
            }
            binary.Write((short)code);
            if (TypeOf(code) == GroupType.Int32)
                binary.Write(value);
            else
                binary.Write((short)value);
        }

        private void Write(int code, Vector2 value)
        {
            Write(code, value.X);
            Write(code + 10, value.Y);
        }

        private void Write(int code, Vector3 value)
        {
            Write(code, value.X);
            Write(code + 10, value.Y);
            Write(code + 20, value.Z);
        }

        private void WriteAscii(int code, string value)
        {
            ascii.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            ascii.WriteLine(value);
        }
    }
}
