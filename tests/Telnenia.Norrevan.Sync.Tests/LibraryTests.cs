/*
 * Checks three library parts without the map service: turning cell geometries into WKT text, the
 * local configuration store in sync.db, and a shapefile round trip through ShapeBus. Each test
 * runs in its own fresh working folder, so the configuration test starts with no sync.db.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Telnenia.Norrevan.Api.Models.V1.GeometryModule.Business;
using Telnenia.Norrevan.Api.Models.V1.GeometryModule.Entities;
using Telnenia.Norrevan.Sync.Lib;
using Telnenia.Norrevan.Sync.Lib.Entities;
using Telnenia.Norrevan.Sync.Lib.ShapeModule.Business;
using Xunit;

namespace Telnenia.Norrevan.Sync.Tests
{
    public class LibraryTests : WorkingFolder
    {
        [Fact]
        public void WktFromCellGeomWritesEachGeometryTypeAsReadableWkt()
        {
            var reader = new WKTReader();
            // Coordinates are one flat list of x, y pairs per line or ring, so the point is x
            // -47.5, y -15.25.
            var point = new ShortCellGeom { geomtype = "POINT", coordinates = new List<List<double>> { new List<double> { -47.5, -15.25 } } };
            var line = new ShortCellGeom { geomtype = "POLYLINE", coordinates = new List<List<double>> { new List<double> { 0, 0, 1, 0.5, 2, 1 } } };
            // The first list is the 10 by 10 outer ring and the second a 2 by 2 hole; both close
            // on their first point.
            var polygon = new ShortCellGeom
            {
                geomtype = "POLYGON",
                coordinates = new List<List<double>>
                {
                    new List<double> { 0, 0, 10, 0, 10, 10, 0, 10, 0, 0 },
                    new List<double> { 2, 2, 4, 2, 4, 4, 2, 4, 2, 2 }
                }
            };

            Assert.Equal("POINT (-47.5 -15.25)", GCGeomService.WktFromCellGeom(point));
            Assert.Equal("LINESTRING (0 0, 1 0.5, 2 1)", GCGeomService.WktFromCellGeom(line));
            // The polygon is parsed back rather than compared as text; its area of 96 is the outer
            // 100 less the hole's 4.
            var read = (Polygon)reader.Read(GCGeomService.WktFromCellGeom(polygon));
            Assert.Equal(1, read.NumInteriorRings);
            Assert.Equal(96, read.Area);
        }

        [Fact]
        public void ConfigurationIsStoredEncryptedAndRebuiltWhenMissing()
        {
            // In a fresh folder the configuration comes back rebuilt with defaults: the constant
            // wait interval, -1 for the feature total and no clients.
            var config = LocalDB.GetConfigurationData();
            Assert.Equal(LocalDB.WAIT_INTERVAL_IN_MINUTES, config.WaitIntervalInMinutes);
            Assert.Equal(-1, config.ActiveClientFeaturesTotal);
            Assert.Empty(config.Clients);

            config.WaitIntervalInMinutes = 12;
            config.Clients.Add(new ClientData { ClientID = 7, Login = "adm", Password = "senha" });
            LocalDB.SetConfigurationData(config);

            var read = LocalDB.GetConfigurationData();
            Assert.Equal(12, read.WaitIntervalInMinutes);
            Assert.Equal("adm", Assert.Single(read.Clients).Login);

            // A connection opened without any password cannot read the table, which shows the
            // stored file is not plain SQLite.
            using (var plain = new SQLiteConnection("Data Source=sync.db"))
            {
                plain.Open();
                var ex = Assert.ThrowsAny<SQLiteException>(() => new SQLiteCommand("SELECT data FROM configuration;", plain).ExecuteScalar());
                Assert.Contains("not a database", ex.Message);
            }
        }

        [Fact]
        public void ShapeWriterOutputIsReadByShapeReader()
        {
            ShapeBus.ShapeWriter();
            foreach (var ext in new[] { ".shp", ".shx", ".dbf" })
            {
                // The test expects ShapeReader to open these copies of the three shapefile parts
                // that ShapeWriter produced.
                File.Copy(@"D:\syncwriter" + ext, @"D:\gis\incra\rodoviasbrasil" + ext);
            }
            var output = new StringWriter();
            var console = Console.Out;
            // ShapeReader reports through the console, so its output is captured, and the real
            // writer is restored in finally even if reading throws.
            Console.SetOut(output);
            try { ShapeBus.ShapeReader(); }
            finally { Console.SetOut(console); }

            var text = output.ToString();
            Assert.Contains("Ok!", text);
            Assert.Contains("NumRecords: 1", text);
            Assert.Contains("NumFields: 4", text);
            Assert.Contains("ShapeColumnName: CAMPO3", text);
            Assert.Contains("DBF RequestType: L", text);
            Assert.Contains("Valor", text);
            Assert.Contains("123", text);
        }
    }
}
