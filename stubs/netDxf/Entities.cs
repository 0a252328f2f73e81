// Minimal replacement of the netDxf library for Talrodex, written from its callers (not from netDxf's source):
// the entities. Angles are in degrees; DxfWriter writes them, Block.Load reads them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using netDxf.Tables;

namespace netDxf.Entities
{
    public enum EntityType
    {
        Point, Line, Ellipse, Text, MText, LwPolyline, Polyline, Dimension
    }

    public abstract class EntityObject
    {
        private protected EntityObject(EntityType type) => Type = type;

        public EntityType Type { get; }
        public Layer Layer { get; set; } = new Layer("0");
        public AciColor Color { get; set; } = AciColor.ByLayer;
        public double LinetypeScale { get; set; } = 1;
    }

    public class Point : EntityObject
    {
        public Point(double x, double y, double z) : this(new Vector3(x, y, z))
        {
        }

        public Point(Vector3 position) : base(EntityType.Point) => Position = position;

        internal Vector3 Position { get; }
    }

    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint)
            : this(new Vector3(startPoint.X, startPoint.Y, 0), new Vector3(endPoint.X, endPoint.Y, 0))
        {
        }

        internal Line(Vector3 startPoint, Vector3 endPoint) : base(EntityType.Line) => (StartPoint, EndPoint) = (startPoint, endPoint);

        internal Vector3 StartPoint { get; }
        internal Vector3 EndPoint { get; }
    }

    /// <summary>An ellipse given by its full axis lengths; Rotation turns the major axis.</summary>
    public class Ellipse : EntityObject
    {
        public Ellipse(Vector2 center, double majorAxis, double minorAxis) : base(EntityType.Ellipse)
        {
            Center = center;
            MajorAxis = majorAxis;
            MinorAxis = minorAxis;
        }

        public double Rotation { get; set; }
        internal Vector2 Center { get; }
        internal double MajorAxis { get; }
        internal double MinorAxis { get; }
    }

    public class Text : EntityObject
    {
        public Text() : this(string.Empty, new Vector3(0, 0, 0), 1)
        {
        }

        public Text(string text, Vector2 position, double height) : this(text, new Vector3(position.X, position.Y, 0), height)
        {
        }

        public Text(string text, Vector2 position, double height, TextStyle style) : this(text, position, height) => Style = style;

        public Text(string text, Vector3 position, double height) : base(EntityType.Text) => (Value, Position, Height) = (text, position, height);

        public string Value { get; set; }
        public Vector3 Position { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public TextStyle Style { get; set; } = TextStyle.Default;
    }

    /// <summary>VerticalCenter centres the paragraph like Center.</summary>
    public enum MTextParagraphAlignment
    {
        Center, Right, VerticalCenter
    }

    public class MTextParagraphOptions
    {
        public MTextParagraphAlignment Alignment { get; set; }
    }

    public class MTextFormattingOptions
    {
        public string FontName { get; set; } // null: the style's font
    }

    /// <summary>Text wrapped in a box RectangleWidth wide (0: no wrapping), attached at its top left corner.</summary>
    public class MText : EntityObject
    {
        public MText() : this(string.Empty)
        {
        }

        public MText(string text) : this(text, new Vector3(0, 0, 0), 1)
        {
        }

        public MText(Vector2 position, double height) : this(string.Empty, new Vector3(position.X, position.Y, 0), height)
        {
        }

        public MText(string text, Vector3 position, double height) : base(EntityType.MText) => (Value, Position, Height) = (text, position, height);

        /// <summary>The text with MTEXT formatting codes (\P paragraph end, \pqc; centred, {\fFont|b0|i0;…} font…).</summary>
        public string Value { get; set; }
        public Vector3 Position { get; set; }
        public double Height { get; set; }
        public double RectangleWidth { get; set; }
        public double Rotation { get; set; }

        public void StartParagraph(MTextParagraphOptions options)
        {
            Value += options.Alignment == MTextParagraphAlignment.Right ? @"\pqr;" : @"\pqc;";
        }

        /// <summary>Appends plain text (backslashes and braces escaped, line breaks made \P) in the given font.</summary>
        public void Write(string text, MTextFormattingOptions options)
        {
            text = (text ?? string.Empty).Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}").Replace("\r\n", @"\P").Replace("\n", @"\P");
            Value += string.IsNullOrEmpty(options?.FontName) ? text : @"{\f" + options.FontName + "|b0|i0;" + text + "}";
        }

        public void EndParagraph() => Value += @"\P";
    }

    public class LwPolylineVertex
    {
        public LwPolylineVertex(double x, double y) => Position = new Vector2(x, y);

        public Vector2 Position { get; set; }
        public double Bulge { get; internal set; } // group 42: the tangent of a quarter of the arc to the next vertex, > 0 counterclockwise
    }

    public class LwPolyline : EntityObject
    {
        public LwPolyline(IEnumerable<LwPolylineVertex> vertexes) : base(EntityType.LwPolyline) => Vertexes = new List<LwPolylineVertex>(vertexes);

        public List<LwPolylineVertex> Vertexes { get; }
        public bool IsClosed { get; internal set; } // group 70 bit 1

        /// <summary>A copy with its own vertexes (with their bulges), closed or not, on the same layer, in the same colour.</summary>
        public object Clone() => new LwPolyline(Vertexes.Select(v => new LwPolylineVertex(v.Position.X, v.Position.Y) { Bulge = v.Bulge }))
        {
            IsClosed = IsClosed,
            Layer = Layer,
            Color = Color,
            LinetypeScale = LinetypeScale
        };
    }

    public class PolylineVertex
    {
        internal PolylineVertex(Vector3 position) => Position = position;

        public Vector3 Position { get; set; }
    }

    /// <summary>A 3D polyline, as Block.Load reads it.</summary>
    public class Polyline : EntityObject
    {
        internal Polyline() : base(EntityType.Polyline)
        {
        }

        public ObservableCollection<PolylineVertex> Vertexes { get; } = new ObservableCollection<PolylineVertex>();
    }

    /// <summary>
    /// The length of a reference line measured along Angle; the dimension line runs at Offset from the line's middle, to
    /// the left of that direction. DxfWriter draws it in an anonymous block.
    /// </summary>
    public abstract class Dimension : EntityObject
    {
        private protected Dimension(Line referenceLine, double offset, DimensionStyle style) : base(EntityType.Dimension)
        {
            Start = referenceLine.StartPoint;
            End = referenceLine.EndPoint;
            Offset = offset;
            Style = style ?? DimensionStyle.Default;
        }

        internal Vector3 Start { get; }
        internal Vector3 End { get; }
        internal double Offset { get; }
        internal DimensionStyle Style { get; }
        internal abstract double Angle { get; } // radians
        internal abstract short Kind { get; } // group 70: 0 rotated, 1 aligned

        /// <summary>The dimension line from A (beside Start) to B (beside End), its middle, and the measured length.</summary>
        internal (Vector3 A, Vector3 B, Vector3 Middle, double Measurement) Geometry()
        {
            double dx = Math.Cos(Angle), dy = Math.Sin(Angle), z = Start.Z;
            double mx = (Start.X + End.X) / 2 - dy * Offset, my = (Start.Y + End.Y) / 2 + dx * Offset;
            double ta = (Start.X - mx) * dx + (Start.Y - my) * dy, tb = (End.X - mx) * dx + (End.Y - my) * dy;
            return (new Vector3(mx + dx * ta, my + dy * ta, z), new Vector3(mx + dx * tb, my + dy * tb, z), new Vector3(mx, my, z), Math.Abs(tb - ta));
        }
    }

    /// <summary>Measures the length of the reference line itself.</summary>
    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Line referenceLine, double offset) : this(referenceLine, offset, DimensionStyle.Default)
        {
        }

        public AlignedDimension(Line referenceLine, double offset, DimensionStyle style) : base(referenceLine, offset, style)
        {
        }

        internal override double Angle => Math.Atan2(End.Y - Start.Y, End.X - Start.X);
        internal override short Kind => 1;
    }

    /// <summary>Measures the reference line projected on the direction of rotation (degrees).</summary>
    public class LinearDimension : Dimension
    {
        public LinearDimension(Line referenceLine, double offset, double rotation) : base(referenceLine, offset, DimensionStyle.Default)
        {
            Rotation = rotation;
        }

        internal double Rotation { get; }
        internal override double Angle => Rotation * Math.PI / 180;
        internal override short Kind => 0;
    }
}
