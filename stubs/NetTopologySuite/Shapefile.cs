// A minimal replacement of NetTopologySuite.IO.ShapeFile (not served by NuGet) for Talrodex, written from its callers:
// ShapefileDataWriter hands the writing of the .shp/.shx/.dbf on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace NetTopologySuite.IO
{
    public enum ShapeGeometryType
    {
        PointZ,
        LineStringZ
    }

    /// <summary>
    /// The callers take only its Factory to build geometries and delete the files it would write,
    /// so it writes nothing; the features go through ShapefileDataWriter.
    /// </summary>
    public class ShapefileWriter
    {
        /// <summary>
        /// Filename and geomType are ignored, and Close does nothing. NetTopologySuite's
        /// ShapefileWriter creates the .shp and .shx files here and finishes them on Close.
        /// </summary>
        public ShapefileWriter(GeometryFactory geometryFactory, string filename, ShapeGeometryType geomType)
        {
            Factory = geometryFactory;
        }

        public GeometryFactory Factory { get; set; }

        public void Close()
        {
        }
    }

    public class DbaseFieldDescriptor
    {
        public DbaseFieldDescriptor(string name, char dbaseType, int length, int decimalCount)
        {
            Name = name;
            DbaseType = char.ToUpperInvariant(dbaseType);
            Length = length;
            DecimalCount = decimalCount;
        }

        public string Name { get; }
        public char DbaseType { get; }
        public int Length { get; }
        public int DecimalCount { get; }
    }

    public class DbaseFileHeader
    {
        private readonly List<DbaseFieldDescriptor> fields = new List<DbaseFieldDescriptor>();

        public DbaseFieldDescriptor[] Fields => fields.ToArray();

        public void AddColumn(string fieldName, char fieldType, int fieldLength, int decimalCount)
        {
            fields.Add(new DbaseFieldDescriptor(fieldName, fieldType, fieldLength, decimalCount));
        }
    }

    public class ShapefileDataWriter
    {
        private readonly string fileName;

        public ShapefileDataWriter(string fileName, GeometryFactory geometryFactory)
        {
            this.fileName = fileName;
        }

        public DbaseFileHeader Header { get; set; }

        /// <summary>A header with the given fields; the record count is left to the writer, which counts the features it writes.</summary>
        public static DbaseFileHeader GetHeader(DbaseFieldDescriptor[] dbFields, int count)
        {
            var header = new DbaseFileHeader();
            foreach (var field in dbFields)
                header.AddColumn(field.Name, field.DbaseType, field.Length, field.DecimalCount);
            return header;
        }

        /// <summary>
        /// Writes the features to the .shp/.shx/.dbf; the shape type follows the first non-empty geometry
        /// (with none, an empty Point shapefile: the writer refuses NullShape).
        /// </summary>
        public void Write(IEnumerable<IFeature> featureCollection)
        {
            if (Header == null)
                throw new InvalidOperationException("Header must be set first.");
            var features = featureCollection.ToList();
            var geometry = features.Select(f => f.Geometry).FirstOrDefault(g => g != null && !g.IsEmpty);
            var shapeType = geometry == null ? ShapeType.Point : EsriShapefile.GetShapeType(geometry);
            var options = new ShapefileWriterOptions(shapeType, Header.Fields.Select(ToDbfField).ToArray());
            using (var writer = EsriShapefile.OpenWrite(fileName, options))
            {
                foreach (var feature in features)
                {
                    // set every field: the Esri writer's Write(IFeature) would keep the last record's value for a missing attribute
                    foreach (var field in writer.Fields)
                        field.Value = feature.Attributes?.Exists(field.Name) == true ? feature.Attributes[field.Name] : null;
                    writer.Geometry = feature.Geometry;
                    writer.Write();
                }
            }
        }

        private static DbfField ToDbfField(DbaseFieldDescriptor field)
        {
            switch (field.DbaseType)
            {
                case 'C':
                    return new DbfCharacterField(field.Name, field.Length);
                case 'N':
                    return new DbfNumericDoubleField(field.Name, field.Length, field.DecimalCount);
                case 'F':
                    return new DbfFloatField(field.Name, field.Length, field.DecimalCount);
                case 'L':
                    return new DbfLogicalField(field.Name, field.Length);
                case 'D':
                    return new DbfDateField(field.Name, field.Length);
                default:
                    throw new NotSupportedException($"dBASE field type '{field.DbaseType}' of {field.Name} is not supported.");
            }
        }
    }
}
