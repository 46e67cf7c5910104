// Stand-in for the unserved package NetTopologySuite.IO.ShapeFile: only the members the library calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetTopologySuite.IO
{
    /// <summary>
    /// Describes one column of a .dbf file.
    /// </summary>
    public class DbaseFieldDescriptor
    {
        public string Name { get; set; }
        /// <summary>
        /// dBASE type code: C, N, D or L.
        /// </summary>
        public char DbaseType { get; set; }
        public int Length { get; set; }
        public int DecimalCount { get; set; }
        /// <summary>
        /// Offset of the field inside a record; the first byte of a record is the deletion flag.
        /// </summary>
        public int DataAddress { get; set; }

        /// <summary>
        /// The CLR type that values of this column are read as.
        /// </summary>
        public Type Type
        {
            get
            {
                switch (DbaseType)
                {
                    case 'N':
                    case 'F':
                        return typeof(double);
                    case 'D':
                        return typeof(DateTime);
                    case 'L':
                        return typeof(bool);
                    default:
                        return typeof(string);
                }
            }
        }
    }

    /// <summary>
    /// Header of a .dbf file: its columns and record count.
    /// </summary>
    public class DbaseFileHeader
    {
        private readonly List<DbaseFieldDescriptor> _fields = new List<DbaseFieldDescriptor>();

        public int NumRecords { get; set; }
        public DateTime LastUpdateDate { get; set; } = DateTime.Now;
        public DbaseFieldDescriptor[] Fields { get { return _fields.ToArray(); } }
        public int NumFields { get { return _fields.Count; } }
        /// <summary>
        /// 32 bytes of file header, 32 per field descriptor and the terminator byte.
        /// </summary>
        public int HeaderLength { get { return 32 + 32 * _fields.Count + 1; } }
        public int RecordLength { get { return 1 + _fields.Sum(f => f.Length); } }

        public void AddColumn(string fieldName, char fieldType, int fieldLength, int decimalCount)
        {
            _fields.Add(new DbaseFieldDescriptor
            {
                Name = fieldName,
                DbaseType = char.ToUpperInvariant(fieldType),
                Length = fieldLength,
                DecimalCount = decimalCount,
                DataAddress = RecordLength
            });
        }
    }
}
