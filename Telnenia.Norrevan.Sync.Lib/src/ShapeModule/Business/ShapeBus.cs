/*
 * Exercises NetTopologySuite shapefile support through three methods that share no state. One
 * feeds four line strings to a polygonizer and sets up a shapefile writer, a feature collection
 * and a feature. One reads a shapefile's geometries and its dBase attribute file, then prints the
 * header, each field's layout and each record's values to the console. One writes a single line
 * feature with four attributes of different types to a new shapefile.
 */
using System;
using System.Collections.Generic;
using NetTopologySuite.IO;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;

namespace Telnenia.Norrevan.Sync.Lib.ShapeModule.Business
{
    public class ShapeBus
    {
        public void Test1()
        {
            GeometryFactory gFactory = new GeometryFactory();
            var list = new List<Geometry>();
            WKTReader r = new WKTReader(gFactory);
            // The four segments join end to end, (0,0) to (10,0) to (10,10) to (0,10) and back to
            // (0,0), so they close one ring that the polygonizer can form into a single 10 by 10
            // polygon.
            list.Add(r.Read("LINESTRING (0 0, 10 0)"));
            list.Add(r.Read("LINESTRING (10 0, 10 10)"));
            list.Add(r.Read("LINESTRING (10 10, 0 10)"));
            list.Add(r.Read("LINESTRING (0 10, 0 0)"));
            Polygonizer polygonizer = new Polygonizer();
            polygonizer.Add(list);
            polygonizer.GetPolygons();

            ShapefileDataWriter sdw = new ShapefileDataWriter("shapefile.shp", gFactory);

            FeatureCollection fc = new FeatureCollection();

            Feature ft = new Feature();
        }

        public static void ShapeReader()        {
            // The path has no extension; the .shp and .dbf suffixes are appended below, so both
            // files must share this base name.
            string shapePath = @"D:\gis\incra\rodoviasbrasil";
            ShapefileReader shapeFileReader = new ShapefileReader(shapePath+".shp");
            GeometryCollection features = shapeFileReader.ReadAll();
            if(features.Count>0)
            {
                Console.WriteLine("Ok!");
            }
            DbaseFileReader dbaseFileReader = new DbaseFileReader(shapePath + ".dbf");
            DbaseFileHeader dbaseFileHeader = dbaseFileReader.GetHeader();
            Console.WriteLine("HeaderLength: " + dbaseFileHeader.HeaderLength);
            Console.WriteLine("RecordLength: " + dbaseFileHeader.RecordLength);
            Console.WriteLine("NumFields: " + dbaseFileHeader.NumFields);
            Console.WriteLine("NumRecords: " + dbaseFileHeader.NumRecords);
            Console.WriteLine("LastUpdateDate: " + dbaseFileHeader.LastUpdateDate.ToString());
            foreach (DbaseFieldDescriptor dbaseFieldDescriptor in dbaseFileHeader.Fields)
            {
                Console.WriteLine("ShapeColumnName: " + dbaseFieldDescriptor.Name);
                Console.WriteLine("DBF RequestType: " + dbaseFieldDescriptor.DbaseType);
                Console.WriteLine("CLR RequestType: " + dbaseFieldDescriptor.Type);
                Console.WriteLine("Length: " + dbaseFieldDescriptor.Length.ToString());
                Console.WriteLine("ShapeColumnDecimalCount: " + dbaseFieldDescriptor.DecimalCount.ToString());
                Console.WriteLine("DataAddress: " + dbaseFieldDescriptor.DataAddress.ToString());
            }
            var enumerator = dbaseFileReader.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Each record comes back as an ArrayList with one value per field, and each value
                // is printed on its own line.
                foreach (object obj in (System.Collections.ArrayList)enumerator.Current)
                {
                    Console.WriteLine(obj);
                }
            }
            (enumerator as IDisposable)?.Dispose();

        }

        public static void ShapeWriter()
        {
            GeometryFactory gFactory = new GeometryFactory();
            ShapefileDataWriter shapeFileWriter = new ShapefileDataWriter(@"D:\syncwriter");
            // Three coordinates make an open two-segment line from (0,0) to (1,0) to (0,1).
            LineString l1 = new LineString(new[] { new Coordinate(0,0), new Coordinate(1,0), new Coordinate(0,1) });
            IAttributesTable at = new AttributesTable();
            // The four attributes hold a string, an int, a bool and a DateTime, so the dBase
            // header built from them gets one column of each kind.
            at.Add("CAMPO1","Valor");
            at.Add("CAMPO2", 123);
            at.Add("CAMPO3", false);
            at.Add("CAMPO4", DateTime.Now);
            Feature f1 = new Feature(l1, at);
            Feature[] features = new Feature[1];
            features[0] = f1;
            // The dBase header is built from the first feature's attribute names and values plus a
            // record count of 1, and is assigned before Write so the writer has the field layout.
            shapeFileWriter.Header = ShapefileDataWriter.GetHeader(features[0], features.Length);
            shapeFileWriter.Write(features);
        }

    }
}
