// Minimal replacement of the netDxf library for Talrodex, written from its callers (not from netDxf's source):
// the DXF writer, ASCII or binary, with what the declared version requires in its plainest form: handles and owners,
// subclass markers, the nine tables, the model and paper space blocks with their records, and the root dictionary.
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
        private readonly Stream target;
        private readonly bool isBinary;
        private BinaryWriter binary;
        private StreamWriter ascii;
        private int dimensionCount;
        private int handles; // the last handle given

        internal DxfWriter(Stream stream, bool isBinary) => (target, this.isBinary) = (stream, isBinary);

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

        /// <summary>
        /// The file is kept minimal. The header holds only $ACADVER, $HANDSEED and the extents,
        /// there is no CLASSES section, and OBJECTS holds only the root dictionary and ACAD_GROUP.
        /// netDxf writes its full set of header variables, the classes, the layouts and its other
        /// standard dictionaries.
        /// </summary>
        internal void WriteDocument(DxfDocument document)
        {
            var entities = document.Entities;
            var dimensions = entities.OfType<Dimension>().ToList();
            var layers = document.Layers.ToList();
            var styles = new[] { TextStyle.Default }.Concat(entities.OfType<Text>().Select(t => t.Style).Where(s => s != null))
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            var points = entities.SelectMany(Extent).ToList();
            Vector3 min = new Vector3(), max = new Vector3();
            if (points.Count > 0)
            {
                min = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                max = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            }
            var body = new MemoryStream(); // written first, for the header's $HANDSEED
            Open(body);

            Begin("SECTION", "TABLES");
            Table("VPORT", "AcDbViewportTableRecord", new[] { "*Active" }, _ =>
            {
                Write(12, new Vector2((min.X + max.X) / 2, (min.Y + max.Y) / 2)); // the view's centre and height: the drawing
                Write(40, Math.Max(Math.Max(max.X - min.X, max.Y - min.Y) * 1.1, 1));
            });
            Table("LTYPE", "AcDbLinetypeTableRecord", new[] { "ByBlock", "ByLayer", "Continuous" }, i =>
            {
                Write(3, i == 2 ? "Solid line" : "");
                Write(72, 65);
                Write(73, 0);
                Write(40, 0.0);
            });
            Table("LAYER", "AcDbLayerTableRecord", layers.Select(l => l.Name), i =>
            {
                var color = layers[i].Color ?? AciColor.Default;
                Write(62, layers[i].IsVisible ? color.Index : -color.Index);
                // Every layer gets the Continuous linetype here, whereas netDxf writes each
                // layer's own linetype.
                Write(6, "Continuous");
                if (color.TrueColor != null)
                    Write(420, color.TrueColor.Value);
            });
            Table("STYLE", "AcDbTextStyleTableRecord", styles.Select(s => s.Name), i =>
            {
                Write(40, 0.0); // no fixed height
                Write(3, styles[i].Font);
            });
            Table("VIEW", "AcDbViewTableRecord", new string[0]);
            Table("UCS", "AcDbUCSTableRecord", new string[0]);
            Table("APPID", "AcDbRegAppTableRecord", new[] { "ACAD" });
            // The DIMSTYLE table holds a single Standard entry with no dimension variables, so a
            // DimensionStyle's settings reach only the text and lines drawn in each dimension's
            // block. netDxf writes each dimension style as its own table entry.
            Table("DIMSTYLE", "AcDbDimStyleTableRecord", new[] { "Standard" });
            var blocks = new[] { "*Model_Space", "*Paper_Space" }.Concat(dimensions.Select((_, i) => "*D" + (i + 1))).ToList();
            var records = Table("BLOCK_RECORD", "AcDbBlockTableRecord", blocks);
            Write(0, "ENDSEC");

            Begin("SECTION", "BLOCKS");
            for (int i = 0; i < records.Count; i++)
            {
                Entity("BLOCK", records[i], "0");
                Write(100, "AcDbBlockBegin");
                Write(2, blocks[i]);
                Write(70, i < 2 ? 0 : 1); // the dimensions' blocks are anonymous
                Write(10, new Vector3(0, 0, 0));
                Write(3, blocks[i]);
                Write(1, "");
                if (i >= 2)
                    WriteDimensionBlock(dimensions[i - 2], records[i]);
                Entity("ENDBLK", records[i], "0");
                Write(100, "AcDbBlockEnd");
            }
            Write(0, "ENDSEC");

            Begin("SECTION", "ENTITIES");
            foreach (var entity in entities.Where(e => e.Type != EntityType.Polyline)) // Polyline is only read
                WriteEntity(entity, records[0]);
            Write(0, "ENDSEC");

            Begin("SECTION", "OBJECTS"); // the root dictionary, with the (empty) dictionary of groups
            string root = Handle(), groups = Handle();
            Write(0, "DICTIONARY");
            Write(5, root);
            Write(330, "0");
            Write(100, "AcDbDictionary");
            Write(3, "ACAD_GROUP");
            Write(350, groups);
            Write(0, "DICTIONARY");
            Write(5, groups);
            Write(330, root);
            Write(100, "AcDbDictionary");
            Write(0, "ENDSEC");
            Write(0, "EOF");
            (binary ?? (IDisposable)ascii).Dispose();

            Open(target);
            binary?.Write(BinarySentinel);
            Begin("SECTION", "HEADER");
            Write(9, "$ACADVER");
            Write(1, Versions[(int)document.Version]);
            Write(9, "$HANDSEED");
            Write(5, (handles + 1).ToString("X"));
            if (points.Count > 0) // LibreOffice shows only what lies within these
            {
                Write(9, "$EXTMIN");
                Write(10, min);
                Write(9, "$EXTMAX");
                Write(10, max);
            }
            Write(0, "ENDSEC");
            (binary ?? (IDisposable)ascii).Dispose();
            body.WriteTo(target);
        }

        // Writes on to the stream (left open).
        private void Open(Stream stream)
        {
            if (isBinary)
                binary = new BinaryWriter(stream, Encoding.UTF8, true);
            else
                ascii = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { NewLine = "\r\n" };
        }

        private string Handle() => (++handles).ToString("X");

        // A table and its entries (0 type, handle, owner, subclass markers, 2 name, 70 flags, then what write writes); their handles.
        private List<string> Table(string type, string subclass, IEnumerable<string> names, Action<int> write = null)
        {
            string table = Handle();
            var list = names.ToList();
            Begin("TABLE", type);
            Write(5, table);
            Write(330, "0");
            Write(100, "AcDbSymbolTable");
            Write(70, list.Count);
            var entries = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                entries.Add(Handle());
                Write(0, type);
                Write(type == "DIMSTYLE" ? 105 : 5, entries[i]);
                Write(330, table);
                Write(100, "AcDbSymbolTableRecord");
                Write(100, subclass);
                Write(2, list[i]);
                Write(70, 0);
                write?.Invoke(i);
            }
            Write(0, "ENDTAB");
            return entries;
        }

        // 0 type, handle, owner (a block record), the AcDbEntity marker and 8 layer.
        private void Entity(string type, string owner, string layer)
        {
            Write(0, type);
            Write(5, Handle());
            Write(330, owner);
            Write(100, "AcDbEntity");
            Write(8, layer);
        }

        private static IEnumerable<Vector3> Extent(EntityObject entity)
        {
            switch (entity)
            {
                case Point point: return new[] { point.Position };
                case Line line: return new[] { line.StartPoint, line.EndPoint };
                case Text text: return new[] { text.Position };
                case MText text: return new[] { text.Position };
                case LwPolyline polyline: // the vertexes and the middle of each arc
                    var vertexes = polyline.Vertexes;
                    return vertexes.SelectMany((v, i) =>
                    {
                        Vector2 p = v.Position, q = vertexes[(i + 1) % vertexes.Count].Position;
                        double mx = (p.X + q.X) / 2 + (q.Y - p.Y) * v.Bulge / 2, my = (p.Y + q.Y) / 2 - (q.X - p.X) * v.Bulge / 2;
                        return new[] { new Vector3(p.X, p.Y, 0), new Vector3(mx, my, 0) };
                    });
                case Ellipse ellipse:
                    double r = Math.Max(ellipse.MajorAxis, ellipse.MinorAxis) / 2, x = ellipse.Center.X, y = ellipse.Center.Y;
                    return new[] { new Vector3(x - r, y - r, 0), new Vector3(x + r, y + r, 0) };
                case Dimension dimension:
                    var (a, b, _, _) = dimension.Geometry();
                    return new[] { dimension.Start, dimension.End, a, b };
                default: return Enumerable.Empty<Vector3>();
            }
        }

        private void WriteEntity(EntityObject entity, string owner)
        {
            Entity(entity.Type.ToString().ToUpperInvariant(), owner, entity.Layer.Name);
            var color = entity.Color ?? AciColor.ByLayer;
            if (color.Index != 256)
                Write(62, color.Index);
            if (color.TrueColor != null)
                Write(420, color.TrueColor.Value);
            if (entity.LinetypeScale != 1)
                Write(48, entity.LinetypeScale);
            Write(100, "AcDb" + (entity is LwPolyline ? "Polyline" : entity.Type.ToString()));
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
                    Write(100, "AcDbText");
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
                    // An MText is always written with the Standard style, whereas netDxf's MText
                    // writes its own Style.
                    Write(7, "Standard");
                    break;
                case LwPolyline polyline:
                    Write(90, polyline.Vertexes.Count);
                    Write(70, polyline.IsClosed ? 1 : 0);
                    foreach (var vertex in polyline.Vertexes)
                    {
                        Write(10, vertex.Position);
                        if (vertex.Bulge != 0)
                            Write(42, vertex.Bulge);
                    }
                    break;
                case Dimension dimension:
                    var (_, b, middle, measurement) = dimension.Geometry();
                    Write(2, "*D" + ++dimensionCount); // blocks are written in the same order
                    Write(10, b);
                    Write(11, middle);
                    Write(70, dimension.Kind);
                    Write(1, Format(measurement, dimension.Style));
                    Write(3, "Standard");
                    Write(42, measurement);
                    Write(100, "AcDbAlignedDimension");
                    Write(13, dimension.Start);
                    Write(14, dimension.End);
                    if (dimension.Kind == 0)
                    {
                        Write(50, dimension.Angle * 180 / Math.PI);
                        Write(100, "AcDbRotatedDimension");
                    }
                    break;
            }
        }

        // The dimension drawn on layer 0 (so it takes the dimension's layer): its line, extension lines, ticks and text.
        private void WriteDimensionBlock(Dimension dimension, string owner)
        {
            var (a, b, middle, measurement) = dimension.Geometry();
            double dx = Math.Cos(dimension.Angle), dy = Math.Sin(dimension.Angle), height = dimension.Style.TextHeight, tick = height * 0.4;
            // Both ends of the dimension line get oblique ticks, whereas netDxf's default
            // dimension style draws filled arrowheads.
            var lines = new List<(Vector3, Vector3)> { (a, b), (dimension.Start, a), (dimension.End, b) };
            foreach (var p in new[] { a, b })
                lines.Add((new Vector3(p.X - (dx - dy) * tick, p.Y - (dy + dx) * tick, p.Z), new Vector3(p.X + (dx - dy) * tick, p.Y + (dy + dx) * tick, p.Z)));
            foreach (var (from, to) in lines)
            {
                Entity("LINE", owner, "0");
                Write(100, "AcDbLine");
                Write(10, from);
                Write(11, to);
            }
            double rotation = (dimension.Angle * 180 / Math.PI % 360 + 360) % 360;
            rotation = rotation > 90 && rotation <= 270 ? rotation - 180 : rotation; // readable
            double r = rotation * Math.PI / 180;
            var position = new Vector3(middle.X - Math.Sin(r) * height / 2, middle.Y + Math.Cos(r) * height / 2, middle.Z);
            Entity("TEXT", owner, "0");
            Write(100, "AcDbText");
            Write(10, position);
            Write(40, height);
            Write(1, Format(measurement, dimension.Style));
            Write(50, rotation);
            Write(7, "Standard");
            Write(72, 1); // centred on group 11
            Write(11, position);
            Write(100, "AcDbText");
        }

        private static string Format(double value, DimensionStyle style) =>
            value.ToString("F" + Math.Max((short)0, style.LengthPrecision), CultureInfo.InvariantCulture);

        private void Begin(string type, string name)
        {
            Write(0, type);
            Write(2, name);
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
