// Stand-in for the unserved package NetTopologySuite.IO.ShapeFile: only the members the library calls.
// The .shp, .shx and .dbf files are written by NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace NetTopologySuite.IO
{
    /// <summary>
    /// Writes features with the columns of Header to a shapefile named by a path without extension.
    /// </summary>
    public class ShapefileDataWriter
    {
        private readonly string _shpPath;

        public DbaseFileHeader Header { get; set; }

        public ShapefileDataWriter(string fileName) : this(fileName, new GeometryFactory())
        {
        }

        public ShapefileDataWriter(string fileName, GeometryFactory geometryFactory)
        {
            _shpPath = (Path.GetExtension(fileName).Equals(".shp", StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - 4) : fileName) + ".shp";
        }

        public void Write(IEnumerable<IFeature> features)
        {
            var list = features.ToList();
            if (list.Count == 0) return;
            var columns = Header.Fields;
            var options = new ShapefileWriterOptions(Shapefile.GetShapeType(list[0].Geometry));
            foreach (var column in columns)
            {
                switch (column.DbaseType)
                {
                    case 'N':
                    case 'F':
                        options.Fields.Add(new DbfNumericDoubleField(column.Name, column.Length, column.DecimalCount));
                        break;
                    case 'D':
                        options.AddDateField(column.Name);
                        break;
                    case 'L':
                        options.AddLogicalField(column.Name);
                        break;
                    default:
                        options.AddCharacterField(column.Name, column.Length);
                        break;
                }
            }
            using (var writer = Shapefile.OpenWrite(_shpPath, options))
            {
                foreach (var feature in list)
                {
                    writer.Geometry = feature.Geometry;
                    foreach (var column in columns)
                    {
                        var value = feature.Attributes.Exists(column.Name) ? feature.Attributes[column.Name] : null;
                        var field = writer.Fields[column.Name];
                        switch (field)
                        {
                            case DbfNumericDoubleField number:
                                number.NumericValue = value == null ? (double?)null : Convert.ToDouble(value);
                                break;
                            case DbfDateField date:
                                date.DateValue = value == null ? (DateTime?)null : Convert.ToDateTime(value);
                                break;
                            case DbfLogicalField logical:
                                logical.LogicalValue = value == null ? (bool?)null : Convert.ToBoolean(value);
                                break;
                            default:
                                field.Value = value?.ToString();
                                break;
                        }
                    }
                    writer.Write();
                }
            }
        }

        /// <summary>
        /// Builds a header whose columns follow the feature's attributes and their value types.
        /// </summary>
        public static DbaseFileHeader GetHeader(IFeature feature, int count)
        {
            var header = new DbaseFileHeader { NumRecords = count };
            foreach (var name in feature.Attributes.GetNames())
            {
                var type = feature.Attributes.GetType(name);
                // Any attribute type not tested here becomes a whole-number N column of length 18,
                // and decimal becomes N 18,10; the library's GetHeader throws ArgumentException
                // for unsupported types and does not accept decimal.
                if (type == typeof(bool))
                    header.AddColumn(name, 'L', 1, 0);
                else if (type == typeof(DateTime))
                    header.AddColumn(name, 'D', 8, 0);
                else if (type == typeof(string))
                    header.AddColumn(name, 'C', 254, 0);
                else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                    header.AddColumn(name, 'N', 18, 10);
                else
                    header.AddColumn(name, 'N', 18, 0);
            }
            return header;
        }
    }
}
