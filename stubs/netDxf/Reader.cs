// Minimal replacement of the netDxf library for Talrodex, written from its callers (not from netDxf's source):
// Block.Load, which reads the entities of an ASCII or binary DXF.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf.Blocks
{
    public class Block
    {
        private Block(List<EntityObject> entities) => Entities = entities;

        public IEnumerable<EntityObject> Entities { get; }

        /// <summary>
        /// Reads the ENTITIES section of a DXF file: POINT, LINE, TEXT, MTEXT, LWPOLYLINE, and POLYLINE with its VERTEXes
        /// (as a 3D Polyline); other entities are skipped.
        /// </summary>
        public static Block Load(string file) => new Block(new DxfReader(File.ReadAllBytes(file)).ReadEntities());
    }
}

namespace netDxf
{
    internal sealed class DxfReader
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591); // holds a string's bytes until decoded
        private readonly List<(int Code, object Value)> groups = new List<(int Code, object Value)>();
        /// <summary>
        /// Layers are made from the names on entities alone, so each keeps the default colour and
        /// stays visible. The file's LAYER table is not read, whereas netDxf gives entities the
        /// layers as the file defines them.
        /// </summary>
        private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        private Encoding encoding = Encoding.UTF8;

        internal DxfReader(byte[] data)
        {
            int start = DxfWriter.BinarySentinel.Length;
            if (data.Length > start && data.Take(18).SequenceEqual(DxfWriter.BinarySentinel.Take(18)))
                ReadBinary(data, start, data[start + 1] != 0);
            else
                ReadAscii(Latin1.GetString(data));
        }

        internal List<EntityObject> ReadEntities()
        {
            var entities = new List<EntityObject>();
            string section = null;
            Polyline polyline = null;
            for (int start = 0, end; start < groups.Count; start = end)
            {
                end = start + 1;
                while (end < groups.Count && groups[end].Code != 0)
                    end++;
                var record = groups.GetRange(start, end - start); // a 0 group and those up to the next 0 group
                string type = record[0].Code == 0 ? ((string)record[0].Value).Trim() : null;
                if (type == "SECTION")
                {
                    section = (Value(record, 2) as string)?.Trim();
                    int i = record.FindIndex(g => g.Code == 9 && ((string)g.Value).Trim() == "$ACADVER");
                    // $DWGCODEPAGE is not read: a file older than AC1021 is decoded in the
                    // system's code page, whereas netDxf takes the encoding that $DWGCODEPAGE
                    // names.
                    if (i >= 0 && i + 1 < record.Count && string.CompareOrdinal(((string)record[i + 1].Value).Trim(), "AC1021") < 0)
                        encoding = Encoding.Default; // before AutoCAD 2007: the system's code page
                }
                else if (section != "ENTITIES" || type == null)
                    continue;
                else if (type == "VERTEX" && polyline != null)
                {
                    if ((Convert.ToInt32(Value(record, 70) ?? 0, CultureInfo.InvariantCulture) & 192) != 128) // not a mesh face
                        polyline.Vertexes.Add(new PolylineVertex(Vector(record, 10)));
                }
                else
                {
                    var entity = ReadEntity(type, record);
                    polyline = entity as Polyline;
                    if (entity != null)
                        entities.Add(entity);
                }
            }
            return entities;
        }

        private EntityObject ReadEntity(string type, List<(int Code, object Value)> record)
        {
            EntityObject entity;
            switch (type)
            {
                case "POINT":
                    entity = new Point(Vector(record, 10));
                    break;
                case "LINE":
                    entity = new Line(Vector(record, 10), Vector(record, 11));
                    break;
                case "TEXT":
                    // Group 7 is not read, so every text keeps TextStyle.Default, whereas netDxf
                    // gives it the file's text style of that name.
                    entity = new Text(Text(record, 1), Vector(record, 10), Number(record, 40)) { Rotation = Number(record, 50) };
                    break;
                case "MTEXT":
                    string value = string.Concat(record.Where(g => g.Code == 3).Select(g => Decode((string)g.Value))) + Text(record, 1);
                    entity = new MText(value, Vector(record, 10), Number(record, 40)) { RectangleWidth = Number(record, 41), Rotation = Number(record, 50) };
                    break;
                case "LWPOLYLINE": // each vertex: 10, 20, and 42 its bulge
                    var vertexes = new List<LwPolylineVertex>();
                    LwPolylineVertex last = null;
                    foreach (var (code, group) in record.Where(g => g.Code == 10 || g.Code == 20 || g.Code == 42))
                    {
                        double number = Convert.ToDouble(group, CultureInfo.InvariantCulture);
                        if (code == 10)
                            vertexes.Add(last = new LwPolylineVertex(number, 0));
                        else if (code == 20 && last != null)
                            last.Position = new Vector2(last.Position.X, number);
                        else if (last != null)
                            last.Bulge = number;
                    }
                    entity = new LwPolyline(vertexes) { IsClosed = (Convert.ToInt32(Value(record, 70) ?? 0, CultureInfo.InvariantCulture) & 1) == 1 };
                    break;
                case "POLYLINE":
                    entity = new Polyline();
                    break;
                default:
                    return null;
            }
            string layer = Text(record, 8) ?? "0";
            if (!layers.TryGetValue(layer, out var known))
                layers.Add(layer, known = new Layer(layer));
            entity.Layer = known;
            object index = Value(record, 62), trueColor = Value(record, 420);
            short aci = index == null ? (short)256 : Convert.ToInt16(index, CultureInfo.InvariantCulture);
            entity.Color = trueColor != null ? new AciColor(aci, Convert.ToInt32(trueColor, CultureInfo.InvariantCulture)) : index != null ? new AciColor(aci) : AciColor.ByLayer;
            entity.LinetypeScale = Value(record, 48) == null ? 1 : Number(record, 48);
            return entity;
        }

        private static object Value(List<(int Code, object Value)> record, int code) => record.FirstOrDefault(g => g.Code == code).Value;

        private static double Number(List<(int Code, object Value)> record, int code) =>
            Convert.ToDouble(Value(record, code) ?? 0.0, CultureInfo.InvariantCulture);

        private static Vector3 Vector(List<(int Code, object Value)> record, int code) =>
            new Vector3(Number(record, code), Number(record, code + 10), Number(record, code + 20));

        private string Text(List<(int Code, object Value)> record, int code) => Decode(Value(record, code) as string);

        // The bytes in the file's encoding, and \U+XXXX escapes as the characters.
        private string Decode(string raw) => raw == null ? null : Regex.Replace(encoding.GetString(Latin1.GetBytes(raw)),
            @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

        private void ReadAscii(string text)
        {
            var lines = text.Split('\n');
            if (lines[0].StartsWith("\u00EF\u00BB\u00BF")) // UTF-8 byte order mark
                lines[0] = lines[0].Substring(3);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                string value = lines[i + 1].TrimEnd('\r');
                groups.Add((code, DxfWriter.TypeOf(code) == GroupType.String ? value : value.Trim()));
                if (code == 0 && value.Trim() == "EOF")
                    break;
            }
        }

        // Group codes take 2 bytes, or 1 byte in AutoCAD R12 files (with 255 before a 2-byte code); values as TypeOf says.
        private void ReadBinary(byte[] data, int position, bool shortCodes)
        {
            while (position < data.Length)
            {
                bool oneByte = shortCodes && data[position] != 255;
                int code = oneByte ? data[position] : BitConverter.ToInt16(data, shortCodes ? position + 1 : position);
                position += oneByte ? 1 : shortCodes ? 3 : 2;
                object value;
                switch (DxfWriter.TypeOf(code))
                {
                    case GroupType.Double: value = BitConverter.ToDouble(data, position); position += 8; break;
                    case GroupType.Int16: value = BitConverter.ToInt16(data, position); position += 2; break;
                    case GroupType.Int32: value = BitConverter.ToInt32(data, position); position += 4; break;
                    case GroupType.Int64: value = BitConverter.ToInt64(data, position); position += 8; break;
                    case GroupType.Byte: value = data[position++]; break;
                    case GroupType.Binary: value = null; position += 1 + data[position]; break;
                    default:
                        int end = Array.IndexOf(data, (byte)0, position);
                        end = end < 0 ? data.Length : end;
                        value = Latin1.GetString(data, position, end - position);
                        position = end + 1;
                        break;
                }
                groups.Add((code, value));
                if (code == 0 && (string)value == "EOF")
                    break;
            }
        }
    }
}
