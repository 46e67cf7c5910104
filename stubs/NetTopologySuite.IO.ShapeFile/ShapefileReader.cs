// Stand-in for the unserved package NetTopologySuite.IO.ShapeFile: only the members the library calls.
// The .shp and .dbf files are read by NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections;
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;

namespace NetTopologySuite.IO
{
    /// <summary>
    /// Reads the shapes of a .shp file.
    /// </summary>
    public class ShapefileReader
    {
        private readonly string _path;

        public ShapefileReader(string filename)
        {
            _path = filename;
        }

        public GeometryCollection ReadAll()
        {
            return new GeometryCollection(Shapefile.ReadAllGeometries(_path));
        }
    }

    /// <summary>
    /// Reads the header and the records of a .dbf file.
    /// </summary>
    public class DbaseFileReader : IEnumerable
    {
        private readonly string _path;

        public DbaseFileReader(string filename)
        {
            _path = filename;
        }

        public DbaseFileHeader GetHeader()
        {
            using (var reader = new DbfReader(_path))
            {
                var header = new DbaseFileHeader { NumRecords = reader.RecordCount, LastUpdateDate = reader.LastUpdateDate };
                for (var i = 0; i < reader.Fields.Count; i++)
                {
                    var field = reader.Fields[i];
                    header.AddColumn(field.Name, (char)field.FieldType, field.Length, field.NumericScale);
                }
                return header;
            }
        }

        /// <summary>
        /// Yields one ArrayList of values per record, in column order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var records = new List<ArrayList>();
            using (var reader = new DbfReader(_path))
            {
                while (reader.Read())
                {
                    records.Add(new ArrayList(reader.Fields.GetValues()));
                }
            }
            return records.GetEnumerator();
        }
    }
}
