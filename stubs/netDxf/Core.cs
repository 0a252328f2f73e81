// Minimal replacement of the netDxf library for Talrodex, written from its callers (not from netDxf's source):
// vectors, ACI colours, the document, its version and its layer, text and dimension styles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y) => (X, Y) = (x, y);

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3
    {
        public Vector3(double x, double y, double z) => (X, Y, Z) = (x, y, z);

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>An AutoCAD Color Index (1..255, 256 = ByLayer), with the true colour it was made from, if any.</summary>
    public class AciColor
    {
        private static readonly int[] Palette = BuildPalette();

        internal AciColor(short index, int? trueColor = null) => (Index, TrueColor) = (index, trueColor);

        /// <summary>Takes the nearest index and keeps the colour itself (written as group 420).</summary>
        public AciColor(Color color) : this(NearestIndex(color), color.ToArgb() & 0xFFFFFF)
        {
        }

        public static AciColor Default { get; } = new AciColor(7);
        public static AciColor Red { get; } = new AciColor(1);
        public static AciColor Yellow { get; } = new AciColor(2);
        public static AciColor Green { get; } = new AciColor(3);
        public static AciColor Cyan { get; } = new AciColor(4);
        public static AciColor Blue { get; } = new AciColor(5);
        public static AciColor Magenta { get; } = new AciColor(6);
        public static AciColor DarkGray { get; } = new AciColor(8);
        public static AciColor LightGray { get; } = new AciColor(9);
        internal static AciColor ByLayer { get; } = new AciColor(256);
        public short Index { get; }
        internal int? TrueColor { get; } // 0xRRGGBB

        // 1..9 named colours; 10..249 24 hues 15° apart, each in 5 values at full and half saturation; 250..255 greys.
        private static int[] BuildPalette()
        {
            var palette = new int[256];
            new[] { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 }.CopyTo(palette, 0);
            double[] values = { 255, 165, 127, 76, 38 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i / 10 - 1) * 15.0, value = values[i % 10 / 2], chroma = i % 2 == 0 ? value : value / 2;
                int Channel(double n)
                {
                    double k = (n + hue / 60) % 6;
                    return (int)(value - chroma * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)));
                }
                palette[i] = Channel(5) << 16 | Channel(3) << 8 | Channel(1);
            }
            int[] greys = { 51, 80, 105, 130, 190, 255 };
            for (int i = 250; i < 256; i++)
                palette[i] = greys[i - 250] * 0x010101;
            return palette;
        }

        // Black and white map to 7 (black on white paper, white on a black screen); other greys only to grey indexes.
        private static short NearestIndex(Color color)
        {
            bool grey = color.R == color.G && color.G == color.B;
            if (grey && (color.R == 0 || color.R == 255))
                return 7;
            short best = 1;
            int bestDistance = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                int r = Palette[i] >> 16, g = Palette[i] >> 8 & 0xFF, b = Palette[i] & 0xFF;
                int distance = (r - color.R) * (r - color.R) + (g - color.G) * (g - color.G) + (b - color.B) * (b - color.B);
                if (i != 7 && (!grey || r == g && g == b) && distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }

    public class DxfDocument
    {
        private readonly List<EntityObject> entities = new List<EntityObject>();

        public DxfDocument(DxfVersion version) => Version = version;

        public Layers Layers { get; } = new Layers();
        internal DxfVersion Version { get; }
        internal IReadOnlyList<EntityObject> Entities => entities;

        /// <summary>Adds the entity; its layer joins the table, or is replaced by the table's layer of that name.</summary>
        public void AddEntity(EntityObject entity)
        {
            entities.Add(entity);
            AdoptLayer(entity);
        }

        public bool Save(string file) => Save(file, false);

        /// <summary>Writes an ASCII or a binary DXF; I/O errors are thrown.</summary>
        public bool Save(string file, bool isBinary)
        {
            entities.ForEach(AdoptLayer); // layers set after AddEntity
            using (var stream = File.Create(file))
                new DxfWriter(stream, isBinary).WriteDocument(this);
            return true;
        }

        private void AdoptLayer(EntityObject entity) => entity.Layer = Layers.Add(entity.Layer ?? new Layer("0"));
    }
}

namespace netDxf.Header
{
    /// <summary>Written as $ACADVER AC1021, AC1024, AC1027, AC1032.</summary>
    public enum DxfVersion
    {
        AutoCad2007,
        AutoCad2010,
        AutoCad2013,
        AutoCad2018
    }
}

namespace netDxf.Collections
{
    /// <summary>The layer table; it starts with layer "0".</summary>
    public class Layers : IEnumerable<Layer>
    {
        private readonly List<Layer> layers = new List<Layer> { new Layer("0") };

        internal Layers()
        {
        }

        /// <summary>Adds the layer and returns it, or returns the table's layer of the same name.</summary>
        public Layer Add(Layer layer)
        {
            var existing = layers.FirstOrDefault(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
            layers.Add(layer);
            return layer;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace netDxf.Tables
{
    public class Layer
    {
        public Layer(string name) => Name = name;

        public string Name { get; }
        public AciColor Color { get; set; } = AciColor.Default;
        public bool IsVisible { get; set; } = true; // written as a negative colour when false
    }

    public enum FontStyle
    {
        Regular
    }

    /// <summary>A text style named after its font: a font file such as "simplex.shx" or a family such as "宋体".</summary>
    public class TextStyle
    {
        public TextStyle(string font, FontStyle style) : this(Path.GetFileNameWithoutExtension(font), font)
        {
        }

        private TextStyle(string name, string font) => (Name, Font) = (name, font);

        public static TextStyle Default => new TextStyle("Standard", "simplex.shx");
        internal string Name { get; }
        internal string Font { get; }
    }

    /// <summary>What dimensions take their text from; Default is a new instance on each get.</summary>
    public class DimensionStyle
    {
        private DimensionStyle()
        {
        }

        public static DimensionStyle Default => new DimensionStyle();
        public short LengthPrecision { get; set; } = 2;
        public double TextHeight { get; set; } = 0.18;
    }
}
