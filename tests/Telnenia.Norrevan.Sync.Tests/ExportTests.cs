/*
 * Runs SyncManager.Export for client 7 after a full synchronization and checks the files it
 * writes. The checks cover a whole-feature shapefile read back with its typed columns, PostgreSQL
 * scripts, one shapefile and one KML per row, the lone notice of a feature with no rows, and
 * exports that must wait for a running synchronization. Each test calls AddAndSynchronize first,
 * and Output builds the expected paths the way the library names them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetTopologySuite.IO.Esri;
using Newtonsoft.Json.Linq;
using Telnenia.Norrevan.Sync.Lib;
using Telnenia.Norrevan.Sync.Lib.Entities;
using Xunit;

namespace Telnenia.Norrevan.Sync.Tests
{
    /// <summary>
    /// Export as the "Exportar" panel calls it. The library builds Windows paths, so on Linux each
    /// output is one file named with backslashes beside the export folder.
    /// </summary>
    public class ExportTests : ServiceTest
    {
        private string ExportFolder { get { return Path.Combine(Folder, "export"); } }

        private string Output(string feature, string file)
        {
            return ExportFolder + "\\" + feature + "\\" + file;
        }

        /// <summary>
        /// Fixes the folder and client 7, and passes false for the three flags between postgreSql
        /// and rowShapefile, which no test here turns on.
        /// </summary>
        private async Task<bool> Export(int featureID, bool shapefile, bool postgreSql, bool rowShapefile, bool kml)
        {
            return await SyncManager.Export(ExportFolder, 7, featureID, shapefile, postgreSql, false, false, false, rowShapefile, kml);
        }

        public ExportTests()
        {
            Directory.CreateDirectory(ExportFolder);
        }

        [Fact]
        public async Task WholeFeatureShapefileHoldsEveryRowWithTypedColumns()
        {
            await AddAndSynchronize();
            Assert.True(await Export(1, true, false, false, false));

            foreach (var ext in new[] { ".shp", ".shx", ".dbf", ".prj" })
                Assert.True(File.Exists(Output("Postes [ID 1]", "Postes [ID 1]" + ext)), ext);
            Assert.False(File.Exists(Output("Postes [ID 1]", "Postes [ID 1].sql")));
            // Rows are sorted by ID because the assertions below pick them by position.
            var rows = Shapefile.ReadAllFeatures(Output("Postes [ID 1]", "Postes [ID 1].shp")).OrderBy(f => f.Attributes["ID"]).ToList();
            Assert.Equal(2, rows.Count);
            // dBASE field names hold at most ten characters, so 'Altura (m)' becomes Altura_m, and
            // two date columns whose shortened names would clash get the suffixes 1 and 2.
            Assert.Equal(new[] { "ID", "Descricao", "Altura_m", "Data_de_I1", "Ativo", "Data_de_I2" }, rows[0].Attributes.GetNames());
            Assert.Equal("POINT (-47.8825 -15.7942)", rows[0].Geometry.AsText());
            Assert.Equal("Poste 'A' da praça", rows[0].Attributes["Descricao"]);
            Assert.Equal(9.5, rows[0].Attributes["Altura_m"]);
            Assert.Equal(new DateTime(2020, 3, 15), rows[0].Attributes["Data_de_I1"]);
            Assert.Equal(true, rows[0].Attributes["Ativo"]);
            // In the second row, missing number and date values come back as null, while a false
            // boolean comes back as false rather than null.
            Assert.Null(rows[1].Attributes["Altura_m"]);
            Assert.Null(rows[1].Attributes["Data_de_I2"]);
            Assert.Equal(false, rows[1].Attributes["Ativo"]);
        }

        [Fact]
        public async Task WholeFeaturePostgreSqlCreatesTheTableAndOneInsertPerRow()
        {
            await AddAndSynchronize();
            Assert.True(await Export(-1, false, true, false, false));

            // The table name is the folder name in lower case, and the columns keep their full
            // names ('Altura (m)', 'Data de Instalacao') instead of the shortened dBASE ones.
            var postes = File.ReadAllText(Output("Postes [ID 1]", "Postes [ID 1].sql"));
            Assert.Contains("CREATE TABLE \"postes [id 1]\" (", postes);
            Assert.Contains("\"ID\"\t\t\tinteger NOT NULL PRIMARY KEY,", postes);
            Assert.Contains("\"Descricao\"\t\t\ttext,", postes);
            Assert.Contains("\"Altura (m)\"\t\t\tdouble precision,", postes);
            Assert.Contains("\"Data de Instalacao\"\t\t\tdate,", postes);
            Assert.Contains("\"Ativo\"\t\t\tboolean,", postes);
            Assert.Contains("SELECT AddGeometryColumn('postes [id 1]','the_geom', 4326, 'POINT', 2 );", postes);
            // Single quotes inside text are doubled, dates are written as yyyy-MM-dd, and the
            // geometry goes through ST_GeomFromText with SRID 4326.
            Assert.Contains("values (101, 'Poste ''A'' da praça', 9.5, '2020-03-15', TRUE, '2023-01-10', ST_GeomFromText('POINT (-47.8825 -15.7942)',4326));", postes);
            Assert.Contains("values (102, 'Poste B', NULL, '2021-12-01', FALSE, NULL, ST_GeomFromText(", postes);
            // Split gives one more piece than there are separators, so subtracting one counts the
            // two insert statements, one per row.
            Assert.Equal(2, postes.Split(new[] { "insert into" }, StringSplitOptions.None).Length - 1);
            Assert.False(File.Exists(Output("Postes [ID 1]", "Postes [ID 1].shp")));

            var redes = File.ReadAllText(Output("Redes Elétricas [ID 2]", "Redes Elétricas [ID 2].sql"));
            Assert.Contains("'LINESTRING', 2 );", redes);
            Assert.Contains("ST_GeomFromText('LINESTRING (-47.88 -15.79, -47.87 -15.78, -47.86 -15.78)',4326)", redes);
        }

        [Fact]
        public async Task RowsAreExportedAsOneShapefileAndKmlEach()
        {
            await AddAndSynchronize();
            // The export runs under pt-BR, whose decimal separator is a comma, to check that KML
            // coordinates are still written with dots; the finally block restores the culture for
            // the other tests.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
                Assert.True(await Export(-1, false, false, true, true));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var row = Output("Postes [ID 1]", "REGISTROS\\ID 102\\Registro 102 - Postes [ID 1]");
            // Each row gets its own one-feature shapefile, and the numeric ID column reads back as
            // the double 102.0.
            Assert.Equal(102.0, Assert.Single(Shapefile.ReadAllFeatures(row + ".shp")).Attributes["ID"]);
            var point = File.ReadAllText(row + ".kml");
            Assert.Contains("<name>Registro 102 - Postes [ID 1]</name>", point);
            Assert.Contains("<Point><coordinates>-47.8901,-15.801,0</coordinates></Point>", point);
            // Non-ASCII letters in the KML descriptions are written as numeric character
            // references, such as &#231; for ç.
            Assert.Contains("<tr><td width=\"100\"><em>Descri&#231;&#227;o:</em></td><td>Poste B</td></tr>", point);
            Assert.Contains("<tr><td width=\"100\"><em>Ativo:</em></td><td>Falso</td></tr>", point);

            var line = File.ReadAllText(Output("Redes Elétricas [ID 2]", "REGISTROS\\ID 201\\Registro 201 - Redes Elétricas [ID 2].kml"));
            Assert.Contains("<LineString>", line);
            Assert.Contains("\t\t\t\t-47.86,-15.78,0\n", line);
            var polygon = File.ReadAllText(Output("Áreas de Preservação [ID 3]", "REGISTROS\\ID 251\\Registro 251 - Áreas de Preservação [ID 3].kml"));
            Assert.Contains("<outerBoundaryIs>", polygon);
            // The polygon's first ring becomes outerBoundaryIs and the next ring becomes an
            // innerBoundaryIs, following the ring order of the service's geometry.
            Assert.Contains("<innerBoundaryIs>\n\t\t\t\t<LinearRing>\n\t\t\t\t\t<coordinates>\n\t\t\t\t\t\t-47.87,-15.77,0\n", polygon);
        }

        [Fact]
        public async Task AFeatureWithoutRowsWritesOnlyItsNotice()
        {
            lock (Store)
            {
                Feature(3)["Data"] = new JArray();
            }
            await AddAndSynchronize();
            Assert.True(await Export(3, true, true, true, true));

            Assert.Equal("A feição não possui dados!", File.ReadAllText(Output("Áreas de Preservação [ID 3]", "Áreas de Preservação [ID 3].txt")));
            // All four output kinds were asked for, yet this pattern, which on Linux matches every
            // backslash-named output beside the export folder, finds only the notice.
            Assert.Single(Directory.GetFiles(Folder, "export\\*"));
        }

        [Fact]
        public async Task ASelectedFeatureExportWaitsForTheSyncAndRefusesASecondExport()
        {
            await AddAndSynchronize();
            var config = LocalDB.GetConfigurationData();
            // Marking the stored configuration as synchronizing makes the next export wait instead
            // of running.
            config.IsSynchronizing = true;
            LocalDB.SetConfigurationData(config);

            // Polls every 50 ms for up to 30 seconds until the export reports WaitingSyncStop; the
            // assertion that follows fails if the deadline ran out first.
            void WaitForWaitingSyncStop()
            {
                var deadline = DateTime.Now.AddSeconds(30);
                while (SyncManager.GetExportStatus().CurrentStatus != CurrentExportStatus.WaitingSyncStop && DateTime.Now < deadline)
                    Thread.Sleep(50);
            }

            // The first export is started but not awaited, so it is still pending when the second
            // call is refused with false.
            var first = Export(2, false, true, false, false);
            WaitForWaitingSyncStop();
            Assert.Equal(CurrentExportStatus.WaitingSyncStop, SyncManager.GetExportStatus().CurrentStatus);
            Assert.False(await Export(-1, true, false, false, false));

            // Stopping and then restarting synchronization releases the waiting export, which must
            // then return true.
            SyncManager.StopSynchronization();
            SyncManager.Synchronize(true);
            Assert.True(await first);
            WaitForSync();

            Assert.Equal(CurrentExportStatus.Inactive, SyncManager.GetExportStatus().CurrentStatus);
            Assert.True(File.Exists(Output("Redes Elétricas [ID 2]", "Redes Elétricas [ID 2].sql")));
            Assert.Single(Directory.GetFiles(Folder, "export\\*"));

            config = LocalDB.GetConfigurationData();
            config.IsSynchronizing = true;
            LocalDB.SetConfigurationData(config);
            // This time synchronization is only stopped, not restarted, and the export must still
            // finish: WhenAny returns afterStop only if it completes before the 30-second delay.
            var afterStop = Export(3, true, false, false, false);
            WaitForWaitingSyncStop();
            SyncManager.StopSynchronization();
            Assert.Same(afterStop, await Task.WhenAny(afterStop, Task.Delay(30000)));
            Assert.True(await afterStop);
            Assert.True(File.Exists(Output("Áreas de Preservação [ID 3]", "Áreas de Preservação [ID 3].shp")));
        }
    }
}
