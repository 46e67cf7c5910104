/*
 * Maps a source column, by field and name, to a shapefile column with a name, one-character type
 * code, length and decimal count.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    internal class ShapefileHeaderColumn
    {
        public string SourceColumnField { get; set; }
        public string SourceColumnName { get; set; }
        public string ShapeColumnName { get; set; }
        public char ShapeColumnType { get; set; }
        public int ShapeColumnLength { get; set; }
        public int ShapeColumnDecimalCount { get; set; }
    }
}
