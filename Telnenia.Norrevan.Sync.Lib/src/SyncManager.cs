/*
 * Copies server-side features into a local per-client store (geometry rows, links, file folders,
 * files, photo folders and photos) and exports that local data to disk as shapefiles, PostgreSQL
 * scripts, KML and copied attachments. A sync run is a chain of calls: Synchronize writes a new
 * run token into the stored configuration, SyncNextClient picks each client whose token differs,
 * ExecuteClientSync opens a session and lists features, and SyncNextFeature handles one feature
 * and then calls itself, handing back to SyncNextClient when the list is empty. UpdateSyncStep
 * runs between steps so that StopSynchronization, which changes the token, ends the chain at its
 * next check. Export and sync share _exportStatus: a waiting export asks sync to give way, and
 * each sync step blocks in ExportIsFinished until the export is back to Inactive.
 */
using Telnenia.Norrevan.Sync.Lib.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Telnenia.Norrevan.Sync.Lib
{
    /// <summary>
    /// All state lives in static fields, so there is one sync chain and one export per process;
    /// methods on different threads coordinate only through these fields and the configuration
    /// stored by LocalDB.
    /// </summary>
    public static class SyncManager
    {
        /// <summary>
        /// WKT definition of the WGS 84 geographic coordinate system, written as the .prj companion
        /// of every shapefile the export produces; it agrees with SRID 4326 used in the PostgreSQL
        /// script, so both outputs describe coordinates the same way.
        /// </summary>
        private const String WKT_PRJ = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]]";
        /// <summary>
        /// Retry budget for ExecuteClientSync; SyncNextClient resets _remainingTries to it for each
        /// client. Because the catch tests _remainingTries-- &gt; 0, a value of 3 retries when the
        /// counter is 3, 2 and 1 and gives up when the test sees 0, which is four attempts in all.
        /// </summary>
        private const int MAX_TRIES = 3;
        /// <summary>
        /// Number of geometry rows requested per batch for lines and polygons; SyncNextFeature uses
        /// 100 for POINT features, and the link, folder, file and photo loops use a fixed 250.
        /// </summary>
        private const int CHUNCK_SIZE = 25;

        /// <summary>
        /// Used to control feature sync priority
        /// </summary>
        private static ConfigurationData _activeConfig = null;
        /// <summary>
        /// Session opened by ExecuteClientSync for the client being synced; its Client.Id is the
        /// key for every LocalDB read and write in SyncNextFeature, so it must be set before that
        /// method runs.
        /// </summary>
        private static Api.Models.V1.UserModule.Entities.SessionInfo _activeClientSession = null;
        /// <summary>
        /// Features the current client still has to sync; SyncNextFeature consumes it from index 0,
        /// and UpdateSyncStep and StopSynchronization set it to null, which SyncNextFeature treats
        /// as no features left.
        /// </summary>
        private static List<Api.Models.V1.FeatureModule.Entities.FeatureSTO> _remainingFeatures = null;
        /// <summary>
        /// Feature fetched by the previous SyncNextFeature call; a non-null value on entry means a
        /// feature has just finished, so it is counted in ActiveClientFeaturesSynchronized before
        /// being replaced.
        /// </summary>
        private static Api.Models.V1.FeatureModule.Entities.FeatureDTO _activeFeature = null;
        /// <summary>
        /// Token from LocalDB.GetNextSyncToken attached to every log entry of this client's run;
        /// ExecuteClientSync sets it to -1 first so its catch can tell whether a token exists to
        /// log under.
        /// </summary>
        private static int _activeSyncToken;
        /// <summary>
        /// Attempts left for ExecuteClientSync on the current client, counted down in its catch.
        /// </summary>
        private static int _remainingTries;

        /// <summary>
        /// True after a free-space check failed during sync or stop; Synchronize uses it to call
        /// StopSynchronization before starting again, which clears the IsSynchronizing flag a
        /// halted chain leaves behind in the stored config.
        /// </summary>
        public static Boolean StoppedByLackOfFreeSpace { get { return _stoppedByLackOfFreeSpace; } }
        public static Boolean HasEnoughFreeSpace
        {
            get
            {
                // The drive checked is the root of the current directory, where the relative
                // CACHE_ paths used by export also resolve. GetAvailableFreeSpace returns -1 when
                // no ready drive has that name, so the property is then false and sync refuses to
                // start.
                var root = System.IO.Directory.GetDirectoryRoot(System.IO.Directory.GetCurrentDirectory());
                var space = GetAvailableFreeSpace(root);
                //At Least 1MB
                return space>=1048576;
            }
        }

        /// <summary>
        /// Scans the system drives and returns the free bytes of the ready drive whose Name equals
        /// driveName exactly; the comparison is case-sensitive, which is why Export upper-cases its
        /// root first. Returns -1 when no drive matches or the matching drive is not ready.
        /// </summary>
        private static Int64 GetAvailableFreeSpace(String driveName)
        {
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                if (d.IsReady == true)
                {
                    if (d.Name == driveName)
                    {
                        return d.AvailableFreeSpace;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Turns a byte count into text by dividing by 1024 up to three times and taking the unit
        /// of the step where the value fell below 1024. Example: 1536 gives "1.50 KB";
        /// 5,000,000,000 passes three divisions and gives "4.66 GB". Anything still at 1024 or more
        /// stays in GB, negative values such as -1 print as bytes, and the "0.00" format follows
        /// the current culture's decimal separator.
        /// </summary>
        private static String FormatBytes(float bytes)
        {
            var unit = new List<String>() { " bytes", " KB", " MB", " GB" };
            for (var i = 0; i < 3; i++)
            {
                if (bytes < 1024)
                {
                    return $"{bytes:0.00}" + unit[i];
                }
                else
                    bytes /= 1024;
            }
            return $"{bytes:0.00}" + unit[3];
        }

        /// <summary>
        /// Used to control export priority
        /// </summary>
        private static async System.Threading.Tasks.Task<Boolean> ExportIsFinished()
        {
            // Lets a sync step give way to an export. If Export is waiting for sync to stop,
            // switching the status to WaitingExportStart ends Export's wait loop so it can start;
            // this task then polls every 200 ms until Export's finally block sets Inactive. There
            // is no timeout, so the sync step is held for the whole export, and the result is
            // always true.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                if (_exportStatus.CurrentStatus == CurrentExportStatus.WaitingSyncStop)
                {
                    _exportStatus.CurrentStatus = CurrentExportStatus.WaitingExportStart;
                    _exportStatus.ExportStart = DateTime.Now;
                }
                // The wait blocks a thread-pool thread rather than the caller, since the whole
                // body runs inside Task.Run.
                while (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                {
                    System.Threading.Thread.Sleep(200);
                }
                return true;
            });
        }

        /// <summary>
        /// Copies every field of the live _exportStatus into a new object, so callers such as a
        /// progress display hold a value the export thread will not change afterwards. Totals of -1
        /// mean the matching list has not been loaded yet.
        /// </summary>
        public static ExportStatus GetExportStatus()
        {
            return new ExportStatus()
            {
                CurrentStatus = _exportStatus.CurrentStatus,
                ExportStart = _exportStatus.ExportStart,
                ActiveClientID = _exportStatus.ActiveClientID,
                ActiveClientFeatureID = _exportStatus.ActiveClientFeatureID,
                ActiveClientFeatureName = _exportStatus.ActiveClientFeatureName,
                ActiveClientFeaturesExported = _exportStatus.ActiveClientFeaturesExported,
                ActiveClientFeaturesTotal = _exportStatus.ActiveClientFeaturesTotal,
                ExportFeatureRowsGeometryAsShapefile = _exportStatus.ExportFeatureRowsGeometryAsShapefile,
                ExportFeatureRowsGeometryAsKml = _exportStatus.ExportFeatureRowsGeometryAsKml,
                ExportFeatureRowsFiles = _exportStatus.ExportFeatureRowsFiles,
                ExportFeatureRowsPhotos = _exportStatus.ExportFeatureRowsPhotos,
                ExportFeatureRowsLinks = _exportStatus.ExportFeatureRowsLinks,
                ActiveClientFeatureRowsGeometryExported = _exportStatus.ActiveClientFeatureRowsGeometryExported,
                ActiveClientFeatureRowsGeometryTotal = _exportStatus.ActiveClientFeatureRowsGeometryTotal,
                ActiveClientFeatureRowsFilesExported = _exportStatus.ActiveClientFeatureRowsFilesExported,
                ActiveClientFeatureRowsFilesTotal = _exportStatus.ActiveClientFeatureRowsFilesTotal,
                ActiveClientFeatureRowsPhotosExported = _exportStatus.ActiveClientFeatureRowsPhotosExported,
                ActiveClientFeatureRowsPhotosTotal = _exportStatus.ActiveClientFeatureRowsPhotosTotal,
                ActiveClientFeatureRowsLinksExported = _exportStatus.ActiveClientFeatureRowsLinksExported,
                ActiveClientFeatureRowsLinksTotal = _exportStatus.ActiveClientFeatureRowsLinksTotal
            };
        }

        /// <summary>
        /// Used to control export process status
        /// </summary>
        private static readonly ExportStatus _exportStatus = new ExportStatus()
        {
            CurrentStatus = CurrentExportStatus.Inactive,
            ActiveClientID = 0,
            ActiveClientFeatureID = 0,
            ActiveClientFeatureName = "",
            ActiveClientFeaturesExported = 0,
            ActiveClientFeaturesTotal = -1,
            ExportFeatureRowsGeometryAsShapefile = false,
            ExportFeatureRowsGeometryAsKml = false,
            ExportFeatureRowsFiles = false,
            ExportFeatureRowsPhotos = false,
            ExportFeatureRowsLinks = false,
            ActiveClientFeatureRowsGeometryExported = 0,
            ActiveClientFeatureRowsGeometryTotal = -1,
            ActiveClientFeatureRowsFilesExported = 0,
            ActiveClientFeatureRowsFilesTotal = -1,
            ActiveClientFeatureRowsPhotosExported = 0,
            ActiveClientFeatureRowsPhotosTotal = -1,
            ActiveClientFeatureRowsLinksExported = 0,
            ActiveClientFeatureRowsLinksTotal = -1
        };

        private static Boolean _stoppedByLackOfFreeSpace = false;
        /// <summary>
        /// Flag of 0 or 1 taken with Interlocked.Exchange so only one Export call can pass its
        /// guard even if two read an Inactive status at the same moment; it is cleared at the very
        /// end of Export's finally block.
        /// </summary>
        private static Int32 _exportRunning = 0;

        /// <summary>
        /// Writes the chosen outputs for one client under saveDirectory: one folder per feature
        /// holding the feature as a shapefile and/or a PostgreSQL script, plus REGISTROS row
        /// folders with per-row shapefiles, KML, links, files and photos. A featureID of 0 or less
        /// exports every feature. The task returns false when another export is active or the wait
        /// for sync ends in an unexpected status, and true when the export ran; exceptions such as
        /// the disk-space error reach the awaiting caller after the finally block resets the
        /// status.
        /// </summary>
        public static async System.Threading.Tasks.Task<Boolean> Export(String saveDirectory, Int32 clientID, Int32 featureID, Boolean exportFeatureAsShapefile, Boolean exportFeatureAsPostgreSQL, Boolean exportFiles, Boolean exportPhotos, Boolean exportLinks, Boolean exportGeometryShapefile, Boolean exportGeometryKML)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                // The status test short-circuits, so a call that sees a non-Inactive status never
                // touches _exportRunning; a call that gets 1 back from Exchange leaves the flag
                // set for the export that owns it.
                if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive || System.Threading.Interlocked.Exchange(ref _exportRunning, 1) == 1)
                {
                    return false;
                }
                // Resets every counter for the new run; totals stay -1 until the matching list is
                // loaded, and the flags record which row outputs were requested so GetExportStatus
                // can report them.
                _exportStatus.ActiveClientID = clientID;
                _exportStatus.ExportStart = DateTime.Now;
                _exportStatus.ActiveClientFeatureID = 0;
                _exportStatus.ActiveClientFeatureName = "";
                _exportStatus.ActiveClientFeaturesExported = 0;
                _exportStatus.ActiveClientFeaturesTotal = -1;
                _exportStatus.ExportFeatureRowsGeometryAsShapefile = exportGeometryShapefile;
                _exportStatus.ExportFeatureRowsGeometryAsKml = exportGeometryKML;
                _exportStatus.ExportFeatureRowsFiles = exportFiles;
                _exportStatus.ExportFeatureRowsPhotos = exportPhotos;
                _exportStatus.ExportFeatureRowsLinks = exportLinks;
                _exportStatus.ActiveClientFeatureRowsGeometryExported = 0;
                _exportStatus.ActiveClientFeatureRowsGeometryTotal = -1;
                _exportStatus.ActiveClientFeatureRowsFilesExported = 0;
                _exportStatus.ActiveClientFeatureRowsFilesTotal = -1;
                _exportStatus.ActiveClientFeatureRowsPhotosExported = 0;
                _exportStatus.ActiveClientFeatureRowsPhotosTotal = -1;
                _exportStatus.ActiveClientFeatureRowsLinksExported = 0;
                _exportStatus.ActiveClientFeatureRowsLinksTotal = -1;

                // While sync is running the export announces WaitingSyncStop and polls every 200
                // ms. The loop ends when a sync step calls ExportIsFinished, which sets
                // WaitingExportStart, or when sync stops on its own; any other status found
                // afterwards is treated as a cancelled request.
                if (LocalDB.GetConfigurationData().IsSynchronizing)
                {
                    _exportStatus.CurrentStatus = CurrentExportStatus.WaitingSyncStop;
                    _exportStatus.ExportStart = DateTime.Now;
                    while (_exportStatus.CurrentStatus == CurrentExportStatus.WaitingSyncStop && LocalDB.GetConfigurationData().IsSynchronizing)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                    if (_exportStatus.CurrentStatus != CurrentExportStatus.WaitingExportStart && _exportStatus.CurrentStatus != CurrentExportStatus.WaitingSyncStop)
                    {
                        return false;
                    }
                }
                // From here every sync step that reaches ExportIsFinished blocks until the finally
                // block below sets Inactive again.
                _exportStatus.CurrentStatus = CurrentExportStatus.Exporting;
                _exportStatus.ExportStart = DateTime.Now;

                // The try/finally returns the status to Inactive and _exportRunning to 0 whether
                // the export completes or throws, which is what releases sync threads waiting in
                // ExportIsFinished.
                try {
                    // Upper-casing matches the drive names DriveInfo reports, so "d:\" becomes
                    // "D:\"; otherwise GetAvailableFreeSpace would find no drive and return -1.
                    var root = System.IO.Directory.GetDirectoryRoot(saveDirectory).ToUpper();
                    var freeSpace = GetAvailableFreeSpace(root);
                    // The estimate is the cached sync.db size plus the cached photos and files
                    // when those outputs are requested; a file that cannot be read is skipped and
                    // simply not counted. Example: a 10 MB sync.db and 200 MB of photos with
                    // exportPhotos set need 210 MB free. The cache paths are relative to the
                    // current directory.
                    float estimativeSpace = 0;
                    if (System.IO.File.Exists($"CACHE_{clientID}\\sync.db"))
                    {
                        try
                        {
                            estimativeSpace += new System.IO.FileInfo($"CACHE_{clientID}\\sync.db").Length;
                        }
                        catch { }
                    }
                    if(exportPhotos && System.IO.Directory.Exists($"CACHE_{clientID}\\PHOTOS\\"))
                    {
                        foreach (var item in System.IO.Directory.GetFiles($"CACHE_{clientID}\\PHOTOS\\", "*", System.IO.SearchOption.AllDirectories))
                        {
                            try
                            {
                                var file = new System.IO.FileInfo(item);
                                estimativeSpace += file.Length;
                            }
                            catch { }
                        }
                    }
                    if (exportFiles && System.IO.Directory.Exists($"CACHE_{clientID}\\FILES\\"))
                    {
                        foreach (var item in System.IO.Directory.GetFiles($"CACHE_{clientID}\\FILES\\", "*", System.IO.SearchOption.AllDirectories))
                        {
                            try
                            {
                                var file = new System.IO.FileInfo(item);
                                estimativeSpace += file.Length;
                            }
                            catch { }
                        }
                    }
                    // If the drive was not found freeSpace is -1, so any positive estimate raises
                    // the error, while an estimate of 0 never does.
                    if (freeSpace < estimativeSpace)
                    {
                        // The user-facing message reports the expected size, the free space and
                        // the difference to release, all formatted by FormatBytes.
                        throw new Exception($"Espaço em Disco Insuficiente!\n\nÉ previsto o uso de {FormatBytes(estimativeSpace)} mas o disco somente dispõe de {FormatBytes(freeSpace)}. \nLibere {FormatBytes(estimativeSpace - freeSpace)} para efetuar o export ou altere o Drive de destino.");
                    }
                    var features = LocalDB.ListClientFeatures(clientID);  
                    // Ensures exactly one trailing backslash: "D:\out" and "D:\out\" both become
                    // "D:\out\". The Replace also collapses any other doubled backslash in the
                    // path, including a leading one.
                    saveDirectory = (saveDirectory + "\\").Replace("\\\\", "\\");
                    _exportStatus.ActiveClientFeaturesExported = 0;
                    // With a featureID the total is set to 1 up front; the counter below is raised
                    // only when a listed feature has that ID.
                    _exportStatus.ActiveClientFeaturesTotal = featureID > 0 ? 1 : features.Count;
                    foreach (var f in features)
                    {
                        if (featureID <= 0 || featureID == f.FeatureID)
                        {
                            _exportStatus.ActiveClientFeatureID = f.FeatureID;
                            _exportStatus.ActiveClientFeatureName = f.Name;
                            _exportStatus.ActiveClientFeaturesExported += 1;
                            _exportStatus.ActiveClientFeatureRowsGeometryExported = 0;
                            _exportStatus.ActiveClientFeatureRowsGeometryTotal = -1;
                            _exportStatus.ActiveClientFeatureRowsFilesExported = 0;
                            _exportStatus.ActiveClientFeatureRowsFilesTotal = -1;
                            _exportStatus.ActiveClientFeatureRowsPhotosExported = 0;
                            _exportStatus.ActiveClientFeatureRowsPhotosTotal = -1;
                            _exportStatus.ActiveClientFeatureRowsLinksExported = 0;
                            _exportStatus.ActiveClientFeatureRowsLinksTotal = -1;
                            // Dots become spaces and the ID is appended, so a feature "Rede v1.2"
                            // with ID 7 gives "Rede v1 2 [ID 7]"; the same string names the
                            // folder, shapefile, .prj, .sql and text note and, lower-cased, the
                            // SQL table.
                            var outerFeatureFolderName = $"{f.Name.Replace(".", " ")} [ID {f.FeatureID}]";
                            var featureSaveFolder = $"{saveDirectory}{outerFeatureFolderName}\\";
                            // An existing folder for the feature is removed with all its content,
                            // so each export replaces earlier output rather than merging with it.
                            if (System.IO.Directory.Exists(featureSaveFolder))
                            {
                                System.IO.Directory.Delete(featureSaveFolder, true);
                            }
                            System.IO.Directory.CreateDirectory(featureSaveFolder);

                            var geomData = LocalDB.ListClientFeatureData(clientID, f.FeatureID);
                            // A feature with no rows gets only a text note; its links, files and
                            // photos are not exported either, because all of that work sits in the
                            // else branch.
                            if (geomData.Count == 0)
                            {
                                System.IO.File.WriteAllText($"{featureSaveFolder}{outerFeatureFolderName}.txt", $"A feição não possui dados!");
                            }
                            else
                            {
                                // Feature definition from the local store; its Columns drive the
                                // attribute layout and its GeomType the PostGIS geometry type.
                                var signature = LocalDB.GetFeature(clientID, f.FeatureID);
                                // Column list with dBase names of at most 10 characters, unique
                                // within the feature, shared by the feature shapefile, the per-row
                                // shapefiles, the SQL script and the KML attribute table, always
                                // in the same order.
                                var shapefileHeaderColumns = GenerateShapefileColumns(signature);
                                var pgsqlOuput = "";
                                var pgsqlOutputInsertColumns = "";
                                // Separate alias registry for SQL column names, which may be up to
                                // 60 characters. "the_geom" is registered first so an attribute
                                // with that name is renamed: CreateColumnAlias finds it taken and
                                // returns "the_geom1".
                                var columnAliases = new Dictionary<String, Int32>();
                                CreateColumnAlias(60, "the_geom", columnAliases);

                                //Create PGSQL Schemma
                                if (exportFeatureAsPostgreSQL)
                                {
                                    pgsqlOuput = $"--Create Table\n";
                                    pgsqlOuput += $"CREATE TABLE \"{outerFeatureFolderName.ToLower()}\" (";
                                    foreach (var header in shapefileHeaderColumns)
                                    {
                                        // SQL column names come from the original alias with
                                        // accents removed, made unique within 60 characters, and
                                        // wrapped in double quotes with any embedded double quote
                                        // doubled, which is how PostgreSQL escapes quoted
                                        // identifiers.
                                        var columnName = CreateColumnAlias(60, RemoveNonEnglishChars(header.SourceColumnName), columnAliases);
                                        columnName = $"\"{columnName.Replace("\"", "\"\"")}\"";
                                        pgsqlOutputInsertColumns += columnName + ", ";
                                        // The test is on the quoted, upper-cased name, so a column
                                        // named id, Id or ID becomes the integer primary key
                                        // whatever its declared type.
                                        if (columnName.ToUpper() == "\"ID\"")
                                        {
                                            pgsqlOuput += $"\n\t\t{columnName}\t\t\tinteger NOT NULL PRIMARY KEY,";
                                        }
                                        else
                                        {
                                            // Maps the dBase type letters set by
                                            // GenerateShapefileColumns: D to date, C to text, L to
                                            // boolean, and anything else, which there means N, to
                                            // double precision.
                                            switch (header.ShapeColumnType)
                                            {
                                                case 'D':
                                                    pgsqlOuput += $"\n\t\t{columnName}\t\t\tdate,";
                                                    break;
                                                case 'C':
                                                    pgsqlOuput += $"\n\t\t{columnName}\t\t\ttext,";
                                                    break;
                                                case 'L':
                                                    pgsqlOuput += $"\n\t\t{columnName}\t\t\tboolean,";
                                                    break;
                                                default:
                                                    pgsqlOuput += $"\n\t\t{columnName}\t\t\tdouble precision,";
                                                    break;
                                            }
                                        }
                                    }
                                    // The geometry column goes last in the insert column list,
                                    // matching the ST_GeomFromText expression appended last to
                                    // each values list.
                                    pgsqlOutputInsertColumns += "the_geom";
                                    // Drops the comma left after the last column definition before
                                    // the table definition is closed.
                                    pgsqlOuput = pgsqlOuput.Substring(0, pgsqlOuput.Length - 1); //Remove last char
                                    pgsqlOuput += "\n\t) WITH (";
                                    pgsqlOuput += "\n\t\tOIDS = FALSE";
                                    pgsqlOuput += "\n\t);";
                                    pgsqlOuput += "\n\n\n--Create Geometry Field";
                                    // Adds the geometry column with SRID 4326 and 2 dimensions;
                                    // POLYLINE is renamed LINESTRING because that is the PostGIS
                                    // type name, and the table name is written as a string literal
                                    // with single quotes doubled.
                                    pgsqlOuput += $"\nSELECT AddGeometryColumn('{outerFeatureFolderName.ToLower().Replace("'", "''")}','the_geom', 4326, '{signature.GeomType.Replace("POLYLINE","LINESTRING")}', 2 );";
                                    // A GiST index on the_geom, the index type PostGIS uses for
                                    // spatial queries on geometry columns.
                                    pgsqlOuput += $"\nCREATE INDEX \"idx_{outerFeatureFolderName.ToLower()}_{"the_geom".ToLower()}\" ON \"{outerFeatureFolderName.ToLower()}\" USING GIST(the_geom);";
                                    pgsqlOuput += "\n\n\n--Insert Data\n";
                                }
                                // Features are added in geomData order, so geoms[i] belongs to
                                // geomData[i]; the per-row shapefile export below relies on that
                                // pairing.
                                var geoms = new List<NetTopologySuite.Features.IFeature>();
                                var wktReader = new NetTopologySuite.IO.WKTReader(new NetTopologySuite.Geometries.GeometryFactory());
                                foreach (var gd in geomData)
                                {
                                    // The stored cell geometry is turned into WKT once; the same
                                    // text is parsed into a NetTopologySuite geometry for the
                                    // shapefile and embedded in the SQL insert.
                                    var wkt = Api.Models.V1.GeometryModule.Business.GCGeomService.WktFromCellGeom(gd.the_geom);
                                    var geom = wktReader.Read(wkt);

                                    NetTopologySuite.Features.AttributesTable attributes = new NetTopologySuite.Features.AttributesTable();
                                    // Builds a name-to-value lookup from the row's two parallel
                                    // lists; a repeated attribute name makes Dictionary.Add throw,
                                    // which ends the export.
                                    var gdAttrValues = new Dictionary<string, object>();
                                    var numAttributes = gd.attributeNames.Count;
                                    for (int j = 0; j < numAttributes; j++)
                                    {
                                        gdAttrValues.Add(gd.attributeNames[j], gd.attributeValues[j]);
                                    }
                                    var pgsqlOutputInsertValues = "";
                                    foreach (var header in shapefileHeaderColumns)
                                    {
                                        Object val = null;
                                        // Columns with no value in the row stay null in both the
                                        // shapefile and the SQL.
                                        if (gdAttrValues.ContainsKey(header.SourceColumnField))
                                        {
                                            val = gdAttrValues[header.SourceColumnField];
                                            if (val != null && header.ShapeColumnType == 'D')
                                            {
                                                // Dates arrive as text in day/month/year form, such
                                                // as "25/12/2020", and are parsed with the invariant
                                                // culture; text in any other form throws
                                                // FormatException, which ends the whole export.
                                                val = DateTime.ParseExact(val.ToString(), "dd/MM/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                            }
                                            if (val != null && header.ShapeColumnType == 'N' && Double.IsNaN(Convert.ToDouble(val)))
                                            {
                                                val = null;
                                            }
                                        }
                                        // The attribute key is the short dBase name, which must
                                        // match the column added to the DbaseFileHeader when the
                                        // shapefile is written.
                                        attributes.Add(header.ShapeColumnName, val);

                                        if (exportFeatureAsPostgreSQL)
                                        {
                                            if (val == null)
                                            {
                                                pgsqlOutputInsertValues += "NULL";
                                            }
                                            else
                                            {
                                                // SQL literals per type: dates as 'yyyy-MM-dd', text
                                                // in single quotes with embedded quotes doubled,
                                                // booleans as TRUE or FALSE, and numbers through
                                                // ToString with commas turned into dots so a
                                                // comma-decimal culture still gives valid SQL, e.g.
                                                // 3,5 becomes 3.5.
                                                switch (header.ShapeColumnType)
                                                {
                                                    case 'D':
                                                        pgsqlOutputInsertValues += $"'{Convert.ToDateTime(val).ToString("yyyy-MM-dd")}'";
                                                        break;
                                                    case 'C':
                                                        pgsqlOutputInsertValues += $"'{val.ToString().Replace("'", "''")}'";
                                                        break;
                                                    case 'L':
                                                        pgsqlOutputInsertValues += Convert.ToBoolean(val) ? "TRUE" : "FALSE";
                                                        break;
                                                    default:
                                                        pgsqlOutputInsertValues += val.ToString().Replace(',', '.');
                                                        break;
                                                }
                                            }
                                            // Every value is followed by ", " because the geometry
                                            // expression is appended after the last one.
                                            pgsqlOutputInsertValues += ", ";
                                        }

                                    }
                                    geoms.Add(new NetTopologySuite.Features.Feature(geom, attributes));

                                    if (exportFeatureAsPostgreSQL)
                                    {
                                        // One insert per row, using the lower-cased folder name as
                                        // the table and SRID 4326 for the WKT.
                                        pgsqlOuput += $"insert into \"{outerFeatureFolderName.ToLower()}\" ({pgsqlOutputInsertColumns}) values ({pgsqlOutputInsertValues}" +
                                            $"ST_GeomFromText('{ wkt}',4326));\n\n";
                                    }
                                }
                                //Create Shapefles
                                if (exportFeatureAsShapefile)
                                {
                                    // The writer takes the base path without extension; the
                                    // header's NumRecords must equal the number of features
                                    // written, and columns are added in the same order and with
                                    // the same names used as attribute keys above.
                                    System.IO.File.WriteAllText($"{featureSaveFolder}{outerFeatureFolderName}.prj", WKT_PRJ);
                                    var fileDataWriter = new NetTopologySuite.IO.ShapefileDataWriter($"{featureSaveFolder}{outerFeatureFolderName}")
                                    {
                                        Header = new NetTopologySuite.IO.DbaseFileHeader()
                                        {
                                            NumRecords = geoms.Count
                                        }
                                    };
                                    foreach (var header in shapefileHeaderColumns)
                                    {
                                        fileDataWriter.Header.AddColumn(header.ShapeColumnName, header.ShapeColumnType, header.ShapeColumnLength, header.ShapeColumnDecimalCount);
                                    }
                                    fileDataWriter.Write(geoms);
                                }

                                //Create PGSQL Data
                                if (exportFeatureAsPostgreSQL)
                                {
                                    // The whole script for the feature, table creation first and
                                    // inserts after, goes to one .sql file.
                                    System.IO.File.WriteAllText($"{featureSaveFolder}{outerFeatureFolderName}.sql", pgsqlOuput);
                                }

                                //Create Rows ShapeFiles and KML
                                if (exportGeometryShapefile | exportGeometryKML)
                                {
                                    // Per-row output goes to REGISTROS\ID {row id}\ under the
                                    // feature folder, the same row folders the links, files and
                                    // photos sections write into. The counter counts rows, not
                                    // files, so a row exported as both shapefile and KML counts
                                    // once.
                                    var numRows = geomData.Count;
                                    _exportStatus.ActiveClientFeatureRowsGeometryTotal = numRows;
                                    for (int i = 0; i < numRows; i++)
                                    {
                                        var rowSaveFolder = $"{featureSaveFolder}REGISTROS\\ID {geomData[i].id}\\";
                                        var rowFileName = $"Registro {geomData[i].id} - " + outerFeatureFolderName;
                                        System.IO.Directory.CreateDirectory(rowSaveFolder);

                                        if (exportGeometryShapefile)
                                        {
                                            System.IO.File.WriteAllText($"{rowSaveFolder}{rowFileName}.prj", WKT_PRJ);
                                            // A one-record shapefile built from geoms[i], with the
                                            // same columns and .prj as the feature shapefile.
                                            var fileDataWriter = new NetTopologySuite.IO.ShapefileDataWriter($"{rowSaveFolder}{rowFileName}")
                                            {
                                                Header = new NetTopologySuite.IO.DbaseFileHeader()
                                                {
                                                    NumRecords = 1
                                                }
                                            };
                                            foreach (var header in shapefileHeaderColumns)
                                            {
                                                fileDataWriter.Header.AddColumn(header.ShapeColumnName, header.ShapeColumnType, header.ShapeColumnLength, header.ShapeColumnDecimalCount);
                                            }
                                            fileDataWriter.Write(new List<NetTopologySuite.Features.IFeature>() { geoms[i] });
                                        }

                                        if (exportGeometryKML)
                                        {
                                            // The KML is assembled as text; only the placemark
                                            // name and the attribute labels and values are
                                            // escaped, everything else is fixed markup.
                                            var attributesDict = new Dictionary<string, object>();
                                            var numAttributes = geomData[i].attributeNames.Count;
                                            for (int j = 0; j < numAttributes; j++)
                                            {
                                                attributesDict.Add(geomData[i].attributeNames[j], geomData[i].attributeValues[j]);
                                            }


                                            var kml = new StringBuilder();
                                            kml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
                                            kml.Append("<kml xmlns=\"http://www.opengis.net/kml/2.2\"\n");
                                            kml.Append(" xmlns:gx=\"http://www.google.com/kml/ext/2.2\">\n");
                                            kml.Append("\t<Placemark>\n");
                                            // POINT rows get no Style element; POLYGON and
                                            // POLYLINE get fixed styles whose colours use KML's
                                            // aabbggrr hexadecimal form.
                                            switch (geomData[i].the_geom.geomtype)
                                            {
                                                case "POLYGON":
                                                    kml.Append("\t\t<Style>\n");
                                                    kml.Append("\t\t\t<LineStyle>\n");
                                                    kml.Append("\t\t\t\t<color>ffffffff</color>\n");
                                                    kml.Append("\t\t\t\t<width>2</width>\n");
                                                    kml.Append("\t\t\t</LineStyle>\n");
                                                    kml.Append("\t\t\t<PolyStyle>\n");
                                                    kml.Append("\t\t\t\t<color>66000000</color>\n");
                                                    kml.Append("\t\t\t\t<colorMode>normal</colorMode>\n");
                                                    kml.Append("\t\t\t</PolyStyle>\n");
                                                    kml.Append("\t\t</Style>\n");
                                                    break;
                                                case "POLYLINE":
                                                    kml.Append("\t\t<Style>\n");
                                                    kml.Append("\t\t\t<LineStyle>\n");
                                                    kml.Append("\t\t\t\t<color>ddffff00</color>\n");
                                                    kml.Append("\t\t\t\t<width>3</width>\n");
                                                    kml.Append("\t\t\t</LineStyle>\n");
                                                    kml.Append("\t\t</Style>\n");
                                                    break;
                                            }
                                            kml.Append($"\t\t<name>{System.Security.SecurityElement.Escape(rowFileName)}</name>\n");
                                            kml.Append($"\t\t<description>\n");
                                            kml.Append($"\t\t\t<hr />\n");
                                            kml.Append($"\t\t\t<dl>\n");
                                            kml.Append($"\t\t\t\t<dt><b><em>ATRIBUTOS</em></b></dt>\n");
                                            kml.Append($"\t\t\t\t<dd>\n");
                                            kml.Append($"\t\t\t\t\t<table width=\"320\">\n");
                                            // The description table walks the same columns as the
                                            // shapefile: booleans become fixed words, other types
                                            // print through ToString, and missing or null values
                                            // show as empty cells.
                                            foreach (var header in shapefileHeaderColumns)
                                            {
                                                var value = "";
                                                if (attributesDict.ContainsKey(header.SourceColumnField))
                                                {
                                                    var val = attributesDict[header.SourceColumnField];
                                                    if (val != null)
                                                    {
                                                        switch (header.ShapeColumnType)
                                                        {
                                                            case 'C':
                                                                value = val.ToString();
                                                                break;
                                                            case 'N':
                                                                value = val.ToString();
                                                                break;
                                                            case 'D':
                                                                value = val.ToString();
                                                                break;
                                                            case 'L':
                                                                value = Convert.ToBoolean(val) ? "Verdadeiro" : "Falso";
                                                                break;
                                                        }
                                                    }
                                                }
                                                // Both the label, which is the original alias rather
                                                // than the dBase name, and the value are
                                                // HTML-encoded because they sit inside the HTML
                                                // table of the description.
                                                kml.Append($"\t\t\t\t\t\t<tr><td width=\"100\"><em>{System.Web.HttpUtility.HtmlEncode(header.SourceColumnName)}:</em></td><td>{System.Web.HttpUtility.HtmlEncode(value)}</td></tr>\n");
                                            }
                                            kml.Append($"\t\t\t\t\t</table>\n");
                                            kml.Append($"\t\t\t\t</dd>\n");
                                            kml.Append($"\t\t\t</dl>\n");
                                            kml.Append($"\t\t\t<hr />\n");
                                            kml.Append($"\t\t</description>\n");
                                            // A gx extension element, from the namespace declared
                                            // at the top, asking the viewer to show the balloon
                                            // open.
                                            kml.Append($"\t\t<gx:balloonVisibility>1</gx:balloonVisibility>\n");
                                            // KmlGeomFromCellGeom returns an empty string for any
                                            // type other than POINT, POLYGON and POLYLINE, which
                                            // leaves the placemark without geometry.
                                            kml.Append(KmlGeomFromCellGeom(geomData[i].the_geom));
                                            kml.Append("\t</Placemark>\n");
                                            kml.Append("</kml>");
                                            System.IO.File.WriteAllText($"{rowSaveFolder}{rowFileName}.kml", kml.ToString());
                                        }
                                        _exportStatus.ActiveClientFeatureRowsGeometryExported += 1;
                                    }
                                }

                                //Export Links
                                if (exportLinks)
                                {
                                    // Links become .url files under each row's LINKS folder. A
                                    // folder is created only when RowId changes from the previous
                                    // link, so links of one row that arrive out of order only cost
                                    // another Exists check.
                                    var links = LocalDB.ListClientFeatureLinks(clientID, f.FeatureID);
                                    _exportStatus.ActiveClientFeatureRowsLinksTotal = links.Count;
                                    var lastRowId = -1;
                                    var rowLinkFolder = "";
                                    foreach (var l in links)
                                    {
                                        if (lastRowId != l.RowId)
                                        {
                                            lastRowId = l.RowId;
                                            rowLinkFolder = $"{featureSaveFolder}REGISTROS\\ID {l.RowId}\\LINKS\\";
                                            if (!System.IO.Directory.Exists(rowLinkFolder))
                                            {
                                                System.IO.Directory.CreateDirectory(rowLinkFolder);
                                            }
                                        }
                                        // The link name is part of the file name and may contain
                                        // path separators; IsInsideFolder skips any link whose
                                        // resolved path leaves the row's LINKS folder, and skipped
                                        // links are not counted, so Exported can end below Total.
                                        var exportFile = $"Link {l.Id} - {l.Name}";
                                        var exportLinkPath = $"{rowLinkFolder}{exportFile}.url";
                                        if (!IsInsideFolder(rowLinkFolder, exportLinkPath))
                                        {
                                            continue;
                                        }
                                        // Standard Internet Shortcut text format read by Windows;
                                        // the URL is written as stored.
                                        System.IO.File.WriteAllText(exportLinkPath, $"[InternetShortcut]\nURL={l.Url}");
                                        _exportStatus.ActiveClientFeatureRowsLinksExported += 1;
                                    }
                                }

                                //Export Files
                                if (exportFiles)
                                {
                                    // Files are copied from the local cache; an entry whose cache
                                    // file does not exist is skipped without being counted, so
                                    // Exported can end below Total.
                                    var files = LocalDB.ListClientFeatureFiles(clientID, f.FeatureID);
                                    _exportStatus.ActiveClientFeatureRowsFilesTotal = files.Count;
                                    var lastRowId = -1;
                                    var rowFileBaseFolder = "";
                                    foreach (var file in files)
                                    {
                                        var cacheUrl = LocalDB.GetFeatureFileCacheUrl(clientID, file.Id);
                                        if (System.IO.File.Exists(cacheUrl))
                                        {
                                            if (lastRowId != file.RowId)
                                            {
                                                lastRowId = file.RowId;
                                                rowFileBaseFolder = $"{featureSaveFolder}REGISTROS\\ID {file.RowId}\\ARQUIVOS\\";
                                                if (!System.IO.Directory.Exists(rowFileBaseFolder))
                                                {
                                                    System.IO.Directory.CreateDirectory(rowFileBaseFolder);
                                                }
                                            }
                                            var exportFileName = $"Arquivo {file.Id} - {file.Name}";
                                            // The file's folder chain from the local store is
                                            // placed between ARQUIVOS and the file name,
                                            // rebuilding the server-side folder tree; the
                                            // containment check covers that chain too, so a folder
                                            // name that climbs out of ARQUIVOS skips the file.
                                            var fileRealFolder = LocalDB.GetFileFolderHierarchy(clientID, file.Parent);
                                            if (!IsInsideFolder(rowFileBaseFolder, rowFileBaseFolder + fileRealFolder + exportFileName))
                                            {
                                                continue;
                                            }
                                            if (!System.IO.Directory.Exists(rowFileBaseFolder + fileRealFolder))
                                            {
                                                System.IO.Directory.CreateDirectory(rowFileBaseFolder + fileRealFolder);
                                            }
                                            // File.Copy without overwrite throws if the target
                                            // exists; the file ID in each name keeps names apart
                                            // inside the freshly created feature folder.
                                            System.IO.File.Copy(cacheUrl, rowFileBaseFolder + fileRealFolder + exportFileName);
                                            _exportStatus.ActiveClientFeatureRowsFilesExported += 1;
                                        }
                                    }
                                }

                                //Export Photos
                                if (exportPhotos)
                                {
                                    // Photos follow the same rules as files, under the row's FOTOS
                                    // folder and with the photo folder chain from the local store.
                                    var photos = LocalDB.ListClientFeaturePhotos(clientID, f.FeatureID);
                                    _exportStatus.ActiveClientFeatureRowsPhotosTotal = photos.Count;
                                    var lastRowId = -1;
                                    var rowPhotoBaseFolder = "";
                                    foreach (var photo in photos)
                                    {
                                        var cacheUrl = LocalDB.GetFeaturePhotoCacheUrl(clientID, photo.Id);
                                        if (System.IO.File.Exists(cacheUrl))
                                        {
                                            if (lastRowId != photo.RowId)
                                            {
                                                lastRowId = photo.RowId;
                                                rowPhotoBaseFolder = $"{featureSaveFolder}REGISTROS\\ID {photo.RowId}\\FOTOS\\";
                                                if (!System.IO.Directory.Exists(rowPhotoBaseFolder))
                                                {
                                                    System.IO.Directory.CreateDirectory(rowPhotoBaseFolder);
                                                }
                                            }
                                            var exportPhotoName = $"Foto {photo.Id} - {photo.Name}";
                                            var photoRealFolder = LocalDB.GetPhotoFolderHierarchy(clientID, photo.Parent);
                                            if (!IsInsideFolder(rowPhotoBaseFolder, rowPhotoBaseFolder + photoRealFolder + exportPhotoName))
                                            {
                                                continue;
                                            }
                                            if (!System.IO.Directory.Exists(rowPhotoBaseFolder + photoRealFolder))
                                            {
                                                System.IO.Directory.CreateDirectory(rowPhotoBaseFolder + photoRealFolder);
                                            }
                                            System.IO.File.Copy(cacheUrl, rowPhotoBaseFolder + photoRealFolder + exportPhotoName);
                                            _exportStatus.ActiveClientFeatureRowsPhotosExported += 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Restores the same values as the field initializer; Inactive is set first,
                    // and that alone is what lets waiting sync threads continue.
                    _exportStatus.CurrentStatus = CurrentExportStatus.Inactive;
                    _exportStatus.ActiveClientID = 0;
                    _exportStatus.ActiveClientFeatureID = 0;
                    _exportStatus.ActiveClientFeatureName = "";
                    _exportStatus.ActiveClientFeaturesExported = 0;
                    _exportStatus.ActiveClientFeaturesTotal = -1;
                    _exportStatus.ExportFeatureRowsGeometryAsShapefile = false;
                    _exportStatus.ExportFeatureRowsGeometryAsKml = false;
                    _exportStatus.ExportFeatureRowsFiles = false;
                    _exportStatus.ExportFeatureRowsPhotos = false;
                    _exportStatus.ExportFeatureRowsLinks = false;
                    _exportStatus.ActiveClientFeatureRowsGeometryExported = 0;
                    _exportStatus.ActiveClientFeatureRowsGeometryTotal = -1;
                    _exportStatus.ActiveClientFeatureRowsFilesExported = 0;
                    _exportStatus.ActiveClientFeatureRowsFilesTotal = -1;
                    _exportStatus.ActiveClientFeatureRowsPhotosExported = 0;
                    _exportStatus.ActiveClientFeatureRowsPhotosTotal = -1;
                    _exportStatus.ActiveClientFeatureRowsLinksExported = 0;
                    _exportStatus.ActiveClientFeatureRowsLinksTotal = -1;
                    // Cleared last so a new Export cannot pass its guard while the fields above
                    // are still being reset.
                    _exportRunning = 0;
                }
                return true;
            });
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which collapses ".." segments and anchors relative
        /// paths at the current directory, then compares the prefix case-insensitively. The
        /// trailing separator keeps "...\LINKS" from matching "...\LINKS2\a.url". Example: a link
        /// named "x\..\..\..\y" gives "...\ID 5\LINKS\Link 3 - x\..\..\..\y.url", which resolves to
        /// "...\REGISTROS\y.url", so the result is false.
        /// </summary>
        private static Boolean IsInsideFolder(String baseFolder, String path)
        {
            var fullBase = System.IO.Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += System.IO.Path.DirectorySeparatorChar;
            }
            var fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each entry of coordinates is one ring or line stored as a flat list x0, y0, x1, y1, ...,
        /// read two values at a time and written as "x,y,0". For POLYGON the first list is the
        /// outer boundary and every further list a hole; POINT uses only the first two values.
        /// FormattableString.Invariant keeps a dot as decimal separator, as KML requires, so
        /// [-46.6, -23.5] gives "-46.6,-23.5,0". Other types produce an empty string.
        /// </summary>
        private static String KmlGeomFromCellGeom(Api.Models.V1.GeometryModule.Entities.ShortCellGeom cellGeom)
        {
            var kml = new StringBuilder();
            switch (cellGeom.geomtype)
            {
                case "POINT":
                    kml.Append(FormattableString.Invariant($"\t\t<Point><coordinates>{ cellGeom.coordinates[0][0]},{cellGeom.coordinates[0][1]},0</coordinates></Point>"));
                    break;
                case "POLYGON":
                    //Start of Polygon
                    kml.Append("\t\t<Polygon>\n");
                    //Start of OuterBoundary
                    kml.Append("\t\t\t<outerBoundaryIs>\n");
                    kml.Append("\t\t\t\t<LinearRing>\n");
                    kml.Append("\t\t\t\t\t<coordinates>\n");
                    var numCoords = cellGeom.coordinates[0].Count;
                    for (int j = 0; j < numCoords; j += 2)
                    {
                        kml.Append(FormattableString.Invariant($"\t\t\t\t\t\t{cellGeom.coordinates[0][j]},{cellGeom.coordinates[0][j + 1]},0\n"));
                    }
                    kml.Append("\t\t\t\t\t</coordinates>\n");
                    kml.Append("\t\t\t\t</LinearRing>\n");
                    kml.Append("\t\t\t</outerBoundaryIs>\n");
                    //End of OutterBoundary
                    //Start of Holes
                    var totalCount = cellGeom.coordinates.Count;
                    for (int i = 1; i < totalCount; i++)
                    {
                        kml.Append("\t\t\t<innerBoundaryIs>\n");
                        kml.Append("\t\t\t\t<LinearRing>\n");
                        kml.Append("\t\t\t\t\t<coordinates>\n");
                        numCoords = cellGeom.coordinates[i].Count;
                        for (int j = 0; j < numCoords; j += 2)
                        {
                            kml.Append(FormattableString.Invariant($"\t\t\t\t\t\t{cellGeom.coordinates[i][j]},{cellGeom.coordinates[i][j + 1]},0\n"));
                        }
                        kml.Append("\t\t\t\t\t</coordinates>\n");
                        kml.Append("\t\t\t\t</LinearRing>\n");
                        kml.Append("\t\t\t</innerBoundaryIs>\n");
                    }
                    //End of Holes
                    kml.Append("\t\t</Polygon>");
                    //End of Polygon
                    break;
                case "POLYLINE":
                    //Start of Polyline
                    kml.Append("\t\t<LineString>\n");
                    //Start of Coordinates
                    kml.Append("\t\t\t<tessellate>1</tessellate>\n");
                    kml.Append("\t\t\t<coordinates>\n");
                    numCoords = cellGeom.coordinates[0].Count;
                    for (int j = 0; j < numCoords; j += 2)
                    {
                        kml.Append(FormattableString.Invariant($"\t\t\t\t{cellGeom.coordinates[0][j]},{cellGeom.coordinates[0][j + 1]},0\n"));
                    }
                    kml.Append("\t\t\t</coordinates>\n");
                    //End of Coordinates
                    kml.Append("\t\t</LineString>");
                    //End of Polyline
                    break;
            }
            return kml.ToString();
        }
        /// <summary>
        /// Maps the listed accented Latin letters (acute, grave, circumflex, tilde, cedilla and ñ)
        /// and superscript two to plain ASCII; any other character, including letters such as ä or
        /// ü, passes through unchanged. Example: "Área m²" becomes "Area m2".
        /// </summary>
        private static String RemoveNonEnglishChars(String text)
        {
            text = text.Replace("Á", "A");
            text = text.Replace("Ã", "A");
            text = text.Replace("Â", "A");
            text = text.Replace("À", "A");

            text = text.Replace("á", "a");
            text = text.Replace("ã", "a");
            text = text.Replace("â", "a");
            text = text.Replace("à", "a");

            text = text.Replace("É", "E");
            text = text.Replace("Ê", "E");
            text = text.Replace("È", "E");

            text = text.Replace("é", "e");
            text = text.Replace("ê", "e");
            text = text.Replace("è", "e");

            text = text.Replace("Í", "I");
            text = text.Replace("Ì", "I");
            text = text.Replace("Î", "I");

            text = text.Replace("í", "i");
            text = text.Replace("ì", "i");
            text = text.Replace("î", "i");

            text = text.Replace("Ó", "O");
            text = text.Replace("Ò", "O");
            text = text.Replace("Õ", "O");
            text = text.Replace("Ô", "O");

            text = text.Replace("ó", "o");
            text = text.Replace("ò", "o");
            text = text.Replace("õ", "o");
            text = text.Replace("ô", "o");

            text = text.Replace("Ú", "U");
            text = text.Replace("Ù", "U");
            text = text.Replace("Û", "U");

            text = text.Replace("ú", "u");
            text = text.Replace("ù", "u");
            text = text.Replace("û", "u");

            text = text.Replace("Ñ", "N");
            text = text.Replace("ñ", "n");
            text = text.Replace("Ç", "C");
            text = text.Replace("ç", "c");

            text = text.Replace("²", "2");

            return text;
        }
        /// <summary>
        /// Builds a dBase field name, which the format limits to 10 characters: spaces become
        /// underscores, parentheses are dropped, accents are stripped, then CreateColumnAlias
        /// enforces length and uniqueness. Example: "Área (m²)" becomes "Área_(m²)", then
        /// "Área_m²", then "Area_m2", which has seven characters and is kept.
        /// </summary>
        private static String CreateShapefileColumnAlias(String columnAlias, Dictionary<String, Int32> aliasDictionary)
        {
            columnAlias = columnAlias.Replace(' ', '_').Replace('(', ' ').Replace(')', ' ').Replace(" ", "");
            columnAlias = RemoveNonEnglishChars(columnAlias);
            return CreateColumnAlias(10, columnAlias, aliasDictionary);
        }

        /// <summary>
        /// Returns a name of at most columnMaxSize characters that is not yet in aliasDictionary,
        /// and registers it. Keys are every name handed out plus each base name, whose value is the
        /// last suffix used. With a maximum of 10, a second "ESTRUTURA" becomes "ESTRUTURA1" and a
        /// third "ESTRUTURA2". A name too long for a suffix is cut: "COMPRIMENTO" tries
        /// "COMPRIMENTO1", 12 characters, so the base becomes "COMPRIMEN" and the result
        /// "COMPRIMEN1"; the bare cut name is never returned.
        /// </summary>
        private static String CreateColumnAlias(Int32 columnMaxSize, String columnAlias, Dictionary<String, Int32> aliasDictionary)
        {
            if (columnAlias.Length <= columnMaxSize && !aliasDictionary.ContainsKey(columnAlias))
            {
                aliasDictionary.Add(columnAlias, 1);
                return columnAlias;
            }
            var orderNumber = 1;
            while (true)
            {
                // After a cut, the search resumes from the suffix stored for the shortened base,
                // or from 1 when it has none.
                if ((columnAlias + orderNumber.ToString()).Length > columnMaxSize)
                {
                    columnAlias = columnAlias.Substring(0, columnMaxSize - orderNumber.ToString().Length);
                    orderNumber = aliasDictionary.ContainsKey(columnAlias) ? aliasDictionary[columnAlias] : 1;
                }
                else if (!aliasDictionary.ContainsKey(columnAlias + orderNumber.ToString()))
                {
                    if (aliasDictionary.ContainsKey(columnAlias))
                    {
                        aliasDictionary[columnAlias] = orderNumber;
                    }
                    else
                    {
                        aliasDictionary.Add(columnAlias, 1);
                    }
                    aliasDictionary.Add(columnAlias + orderNumber.ToString(), 1);
                    return columnAlias + orderNumber;
                }
                else
                {
                    orderNumber += 1;
                }
            }
        }
        /// <summary>
        /// Walks the feature's columns by Order and maps each type code to a dBase column: S to C
        /// of 254 characters, N to N of width 18 with 10 decimals, D to an 8-character date, B to a
        /// one-character logical. Any other code produces no column, but its alias is registered
        /// before the switch, so it still takes up a name. The alias dictionary is local, so names
        /// are unique only within one feature.
        /// </summary>
        private static List<ShapefileHeaderColumn> GenerateShapefileColumns(Api.Models.V1.FeatureModule.Entities.FeatureDTO signature)
        {
            var shapefileHeaderColumns = new List<ShapefileHeaderColumn>();
            var aliasDictionary = new Dictionary<string, int>();
            foreach (var attrHeader in signature.Columns.OrderBy((Api.Models.V1.FeatureModule.Entities.FeatureColumnDTO input) => { return input.Order; }))
            {
                var colName = CreateShapefileColumnAlias(attrHeader.Alias, aliasDictionary);

                switch (attrHeader.Type)
                {
                    case "S":
                        shapefileHeaderColumns.Add(new ShapefileHeaderColumn()
                        {
                            SourceColumnField = attrHeader.Name,
                            SourceColumnName = attrHeader.Alias,
                            ShapeColumnName = colName,
                            ShapeColumnType = 'C',
                            ShapeColumnLength = 254,
                            ShapeColumnDecimalCount = 0
                        });
                        break;
                    case "N":
                        shapefileHeaderColumns.Add(new ShapefileHeaderColumn()
                        {
                            SourceColumnField = attrHeader.Name,
                            SourceColumnName = attrHeader.Alias,
                            ShapeColumnName = colName,
                            ShapeColumnType = 'N',
                            ShapeColumnLength = 18,
                            ShapeColumnDecimalCount = 10
                        });
                        break;
                    case "D":
                        shapefileHeaderColumns.Add(new ShapefileHeaderColumn()
                        {
                            SourceColumnField = attrHeader.Name,
                            SourceColumnName = attrHeader.Alias,
                            ShapeColumnName = colName,
                            ShapeColumnType = 'D',
                            ShapeColumnLength = 8,
                            ShapeColumnDecimalCount = 0
                        });
                        break;
                    case "B":
                        shapefileHeaderColumns.Add(new ShapefileHeaderColumn()
                        {
                            SourceColumnField = attrHeader.Name,
                            SourceColumnName = attrHeader.Alias,
                            ShapeColumnName = colName,
                            ShapeColumnType = 'L',
                            ShapeColumnLength = 1,
                            ShapeColumnDecimalCount = 0
                        });
                        break;
                }
            }
            return shapefileHeaderColumns;
        }

        /// <summary>
        /// Logs in with the given credentials and accepts only a session whose user role is admin.
        /// The session's client ID decides whether an existing entry is updated or a new one added,
        /// and a client that is currently synchronizing cannot be changed. New clients start with
        /// SyncToken 0, so SyncNextClient picks them up in any run whose token is not 0.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> AddSyncLogin(String login, String password)
        {
            var session = await Telnenia.Norrevan.Sync.Lib.WebAPI.GetStandAloneSessionInfo(login, password);

            if (session.User.Role != "admin")
            {
                throw new Exception("Usuário não é Administrador!");
            }
            var config = LocalDB.GetConfigurationData();
            var clientCount = config.Clients.Count;
            for (var i = 0; i < clientCount; i++)
            {
                if (config.Clients[i].ClientID == session.Client.Id)
                {
                    if (config.Clients[i].IsSynchronizing)
                    {
                        throw new Exception($"Cliente {config.Clients[i].ClientID.ToString()} está em syncronização e não pode ser alterado!");
                    }
                    config.Clients[i].Login = login;
                    config.Clients[i].Password = password;
                    LocalDB.SetConfigurationData(config);
                    // _activeConfig is replaced only while a sync holds one, so the chain's next
                    // SetConfigurationData(_activeConfig) writes the new client list rather than
                    // its older copy.
                    if (_activeConfig != null)
                    {
                        _activeConfig = config;
                    }
                    return true;
                }
            }
            config.Clients.Add(new ClientData()
            {
                ClientID = session.Client.Id,
                IsSynchronizing = false,
                LastSync = null,
                Login = login,
                Password = password,
                SyncStart = null,
                SyncToken = 0
            });
            LocalDB.SetConfigurationData(config);
            if (_activeConfig != null)
            {
                _activeConfig = config;
            }
            return true;
        }

        /// <summary>
        /// Matches the login case-insensitively by upper-casing both sides and removes the first
        /// match; an unknown login changes nothing. When the last client is removed SyncStart is
        /// cleared, so a later Synchronize is not held back by the interval check.
        /// </summary>
        public static void RemoveSyncLogin(String login)
        {
            login = login.ToUpper();
            var config = LocalDB.GetConfigurationData();
            var clientCount = config.Clients.Count;
            for (var i = 0; i < clientCount; i++)
            {
                if (config.Clients[i].Login.ToUpper() == login)
                {
                    if (config.Clients[i].IsSynchronizing)
                    {
                        throw new Exception($"Cliente {config.Clients[i].ClientID.ToString()} está em syncronização e não pode ser removido!");
                    }
                    config.Clients.RemoveAt(i);
                    if (config.Clients.Count == 0)
                    {
                        config.SyncStart = null;
                    }
                    LocalDB.SetConfigurationData(config);
                    if (_activeConfig != null)
                    {
                        _activeConfig = config;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Any server version that differs from the running one, not only a higher one, triggers a
        /// download. The installer goes to a fixed file name in the current directory, replacing an
        /// older copy; on failure the partial file is removed and the exception rethrown, and the
        /// download stream is disposed in every case. Returns true when a new installer was saved.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> CheckForNewerVersion()
        {
            var serverVersion = await WebAPI.GetLastInstallVersion();
            if (serverVersion == EnvironmentSettings.GetVersion())
            {
                return false;
            }
            var stream = await WebAPI.DownloadInstaller();
            System.IO.FileStream fs = null;
            try
            {
                if (System.IO.File.Exists("NorrevanSyncInstall.exe"))
                {
                    System.IO.File.Delete("NorrevanSyncInstall.exe");
                }
                fs = System.IO.File.Create("NorrevanSyncInstall.exe");
                stream.CopyTo(fs);
                fs.Close();
            }
            catch (Exception)
            {
                if (fs != null) { fs.Close(); }
                if (System.IO.File.Exists("NorrevanSyncInstall.exe"))
                {
                    System.IO.File.Delete("NorrevanSyncInstall.exe");
                }
                throw;
            }
            finally
            {
                stream.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Starts a sync run: checks disk space, rejects a run while one is active or, unless force
        /// is set, too soon after the last start, raises the run token, saves the config and hands
        /// control to SyncNextClient.
        /// </summary>
        public static void Synchronize(Boolean force)
        {
            if (!HasEnoughFreeSpace)
            {
                _stoppedByLackOfFreeSpace = true;
                throw new Exception($"Espaço em Disco Insuficiente! Libere Espaço para que a Aplicação Execute Normalmente.");
            }
            // A run halted for lack of space leaves IsSynchronizing set in the stored config; now
            // that space is available, StopSynchronization clears it so the check below does not
            // reject this run.
            if (_stoppedByLackOfFreeSpace)
            {
                StopSynchronization();
                _stoppedByLackOfFreeSpace = false;
            }
            var config = LocalDB.GetConfigurationData();
            var currentTime = DateTime.Now;
            if (config.IsSynchronizing)
            {
                _activeConfig = null;
                throw new Exception("Already synchronizing!");
            }
            if (!force)
            {
                // Without force, a run may start only within the first five minutes of each wait
                // interval counted from the last start. With a 60-minute interval: 30 minutes is
                // too soon, 62 passes (62 % 60 = 2), 90 fails (remainder 30) and 121 passes
                // (remainder 1).
                if (config.SyncStart != null)
                {
                    var minutesDiff = currentTime.Subtract(config.SyncStart.Value).TotalMinutes;
                    if (minutesDiff < config.WaitIntervalInMinutes || minutesDiff % config.WaitIntervalInMinutes > 5)
                    {
                        throw new Exception("Too soon to synchronize!");
                    }
                }
            }
            if (config.Clients.Count == 0)
            {
                throw new Exception("No clients to synchronize!");
            }

            // Raising SyncToken makes every client's stored token differ from it, so
            // SyncNextClient treats them all as pending, and a chain still running under the old
            // token stops at its next UpdateSyncStep. Saving first matters because SyncNextClient
            // reloads the config through UpdateSyncStep.
            config.SyncStart = currentTime;
            config.LastStep = currentTime;
            config.IsSynchronizing = true;
            config.SyncToken += 1;

            LocalDB.SetConfigurationData(config);
            _activeConfig = config;
            // Runs synchronously only until ExecuteClientSync reaches its first awaited call; the
            // rest of the chain continues through async void methods, so Synchronize returns
            // before the run ends.
            SyncNextClient("");
        }

        /// <summary>
        /// Stops a run by clearing IsSynchronizing and raising SyncToken in the stored config; the
        /// running chain notices at its next UpdateSyncStep and ends. Clients caught mid-sync are
        /// marked with a closing message. With too little free space it only sets the flag and
        /// writes nothing, leaving Synchronize to call it again later.
        /// </summary>
        public static void StopSynchronization()
        {
            if (!HasEnoughFreeSpace)
            {
                _stoppedByLackOfFreeSpace = true;
                return;
            }
            var config = LocalDB.GetConfigurationData();
            var currentTime = DateTime.Now;
            if (!config.IsSynchronizing)
            {
                return;
            }

            config.LastStep = currentTime;
            config.SyncStart = null;
            config.IsSynchronizing = false;
            config.SyncToken += 1;
            foreach (var c in config.Clients)
            {
                if (c.IsSynchronizing)
                {
                    c.IsSynchronizing = false;
                    c.LastSyncMessage = "Application Closed!!!";
                }
            }

            LocalDB.SetConfigurationData(config);
            _activeConfig = null;
            _remainingFeatures = null;
        }

        /// <summary>
        /// Moves the run to the next client. It first closes the client still marked as
        /// synchronizing, giving it LastSync, the run token and currentClientLog as its message;
        /// because its token now equals the run token it is not picked again. The first client with
        /// a different token then becomes active with a fresh retry budget and ExecuteClientSync
        /// starts; with no such client the run ends and IsSynchronizing is cleared.
        /// </summary>
        private static void SyncNextClient(String currentClientLog)
        {
            try
            {
                // Returns early if the run was stopped or replaced; on success _activeConfig is a
                // fresh copy of the stored config.
                if (!UpdateSyncStep())
                {
                    return;
                }

                var currentTime = DateTime.Now;
                ClientData nextClientData = null;
                foreach (var c in _activeConfig.Clients)
                {
                    if (c.IsSynchronizing)
                    {
                        c.IsSynchronizing = false;
                        c.LastSync = currentTime;
                        c.SyncToken = _activeConfig.SyncToken;
                        c.LastSyncMessage = currentClientLog;
                    }
                    else if (nextClientData == null && c.SyncToken != _activeConfig.SyncToken)
                    {
                        nextClientData = c;
                    }
                }

                if (nextClientData != null)
                {
                    _activeConfig.LastStep = currentTime;

                    nextClientData.IsSynchronizing = true;
                    nextClientData.SyncStart = currentTime;
                    nextClientData.SyncToken = _activeConfig.SyncToken;
                    nextClientData.LastSyncMessage = "";

                    _activeConfig.ResetClientStatus();

                    LocalDB.SetConfigurationData(_activeConfig);
                    // Each client starts with the full retry budget, whatever the previous client
                    // used.
                    _remainingTries = MAX_TRIES;
                    ExecuteClientSync(nextClientData);
                }
                else
                {
                    _activeConfig.LastStep = currentTime;
                    _activeConfig.LastSync = currentTime;
                    _activeConfig.IsSynchronizing = false;
                    LocalDB.SetConfigurationData(_activeConfig);
                }
            }
            catch (Exception e)
            {
                // A failure with the disk nearly full ends the chain without touching the config;
                // otherwise the error message becomes the log of the client being closed and the
                // run moves on.
                if (!HasEnoughFreeSpace)
                {
                    _stoppedByLackOfFreeSpace = true;
                    return;
                }
                SyncNextClient(e.Message);
            }
        }

        /// <summary>
        /// Prepares one client and starts its feature loop: checks the local database, takes a sync
        /// token, opens a session and lists the features. Being async void, its errors never reach
        /// the caller, so the catch handles them: it retries on a new thread after two seconds,
        /// repeating every step including a new token, and once retries run out it logs under the
        /// token if one exists and moves to the next client with the error message.
        /// </summary>
        private static async void ExecuteClientSync(ClientData clientData)
        {
            try
            {
                _activeSyncToken = -1;
                if (!UpdateSyncStep())
                {
                    return;
                }

                LocalDB.VerifyLocalClientDB(clientData.ClientID);
                _activeSyncToken = LocalDB.GetNextSyncToken(clientData.ClientID);
                _activeFeature = null;
                // Each server call is preceded by this wait so an export that started meanwhile
                // finishes first; the same check repeats before every request in SyncNextFeature.
                if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                {
                    await ExportIsFinished();
                }
                _activeClientSession = await WebAPI.StartSession(clientData.Login, clientData.Password);
                if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                {
                    await ExportIsFinished();
                }
                _remainingFeatures = await WebAPI.GetFeatures();
                // A null list is left as is; SyncNextFeature then sees no features and closes the
                // client with "Success!!!".
                if (_remainingFeatures != null)
                {
                    //prepare first feature import
                    _activeConfig.ResetClientStatus();
                    _activeConfig.ActiveClientFeaturesTotal = _remainingFeatures.Count;
                    LocalDB.SetConfigurationData(_activeConfig);
                }
                SyncNextFeature("");
            }
            catch (Exception e)
            {
                if (_remainingTries-- > 0)
                {
                    new System.Threading.Thread(() =>
                    {
                        System.Threading.Thread.Sleep(2000);
                        ExecuteClientSync(clientData);
                    }).Start();
                    return;
                }
                try
                {
                    if (_activeSyncToken > -1)
                    {
                        LocalDB.Log(clientData.ClientID, -1, _activeSyncToken, e.Message, (e is WebAPIException) ? (e as WebAPIException).RequestData : null);
                    }
                }
                catch { }
                SyncNextClient(e.Message);
            }
        }

        /// <summary>
        /// Syncs the feature at the front of _remainingFeatures through six sections in order
        /// (geometry rows, links, file folders, files, photo folders, photos), then calls itself
        /// for the next feature. Errors inside a section are appended to currentClientLog, which
        /// grows across the client's features and becomes the client's message when SyncNextClient
        /// is finally called.
        /// </summary>
        private static async void SyncNextFeature(String currentClientLog)
        {
            try
            {
                if (!UpdateSyncStep())
                {
                    return;
                }

                if (_remainingFeatures == null || _remainingFeatures.Count == 0)
                {
                    SyncNextClient(currentClientLog.Length > 0 ? currentClientLog : "Success!!!");
                    return;
                }
                if (_activeFeature != null)
                {
                    ++_activeConfig.ActiveClientFeaturesSynchronized;
                    LocalDB.SetConfigurationData(_activeConfig);
                }
                _activeFeature = null;
                // Fetches and stores the definition of the front feature; a failure is logged,
                // counted as synchronized and the feature dropped, and the loop tries the next
                // one. The feature is removed from the list in both cases, so _activeFeature is
                // never still in the list.
                while (_activeFeature == null && _remainingFeatures.Count > 0)
                {
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        _activeFeature = await WebAPI.GetFeature(_remainingFeatures[0].Id);
                        LocalDB.SetFeature(_activeClientSession.Client.Id, _activeFeature);
                    }
                    catch (Exception e)
                    {
                        currentClientLog += $"\nFalha ao buscar feição {_remainingFeatures[0].Id} [{_remainingFeatures[0].Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _remainingFeatures[0].Id, _activeSyncToken, e.Message, (e is WebAPIException) ? (e as WebAPIException).RequestData : null);
                        ++_activeConfig.ActiveClientFeaturesSynchronized;
                        LocalDB.SetConfigurationData(_activeConfig);
                    }
                    _remainingFeatures.RemoveAt(0);
                }

                // Reached when every remaining feature failed to load.
                if (_activeFeature == null)
                {
                    //End of Feature
                    SyncNextClient(currentClientLog.Length > 0 ? currentClientLog : "Success!!!");
                    return;
                }

                //Synchronizing the Geometry
                {
                    // Each section follows one pattern: read the stored epochstamp, fetch
                    // tombstones since it and delete them locally, fetch changes since it and
                    // refresh out-of-date items in batches, then store the new epochstamp only if
                    // no error occurred, so a failed section is fetched again in full on the next
                    // run. Changes are [id, stamp] pairs and the new epochstamp is the highest
                    // stamp seen, or the old value if none came back: stored 1000 with stamps 1005
                    // and 1010 gives 1010.
                    var epochstamp = LocalDB.GetFeatureDataEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetDataChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeatureRows(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }
                    // If deleting failed, the refresh is skipped for this section and the stored
                    // epochstamp stays as it was.
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetDataChanges(_activeFeature.Id, epochstamp, tombstones: false);
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            _activeConfig.ResetFeatureStatus();
                            _activeConfig.ActiveFeatureDataTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);

                            // Points are fetched 100 per batch, other geometry types CHUNCK_SIZE
                            // per batch.
                            var chunckSize = _activeFeature.GeomType == "POINT" ? 100 : CHUNCK_SIZE;
                            while (recentList.Count > 0)
                            {
                                // recentList is shortened here only by the fallback below, so any
                                // other shrinking comes from LocalDB.FindOutOfDateRows, the one
                                // call it is passed to; progress is measured by that shrinking.
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    var idsForRefresh = LocalDB.FindOutOfDateRows(_activeClientSession.Client.Id, _activeFeature.Id, recentList, chunckSize);
                                    var rows = await WebAPI.GetData(_activeFeature.Id, idsForRefresh);
                                    LocalDB.UpdateFeatureRows(_activeClientSession.Client.Id, _activeFeature.Id, rows);

                                    if (!UpdateSyncStep())
                                    {
                                        return;
                                    }
                                    // Progress is total minus what remains, so 120 changes with 70
                                    // left shows 50.
                                    _activeConfig.ActiveFeatureDataSynchronized = _activeConfig.ActiveFeatureDataTotal - recentList.Count;
                                    LocalDB.SetConfigurationData(_activeConfig);
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }

                                // When a pass removes nothing, through an error or because no
                                // entry was consumed, up to one batch is dropped so the loop
                                // always ends: 60 entries with a batch of 25 fall to 35. If an
                                // error caused it, errorMessage is set and the epochstamp will not
                                // advance.
                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, chunckSize));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar dados da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeatureDataEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }

                //Synchronizing the Links
                {
                    // Links follow the same pattern as geometry rows, with batches of 250.
                    var epochstamp = LocalDB.GetFeatureLinkEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetLinkChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeatureLinks(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetLinkChanges(_activeFeature.Id, epochstamp, tombstones: false);
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            _activeConfig.ActiveFeatureLinksTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);

                            while (recentList.Count > 0)
                            {
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    // FindOutOfDateLinks receives recentList, so it is the call
                                    // whose shrinking of the list shows progress here.
                                    var links = await WebAPI.GetLinks(LocalDB.FindOutOfDateLinks(_activeClientSession.Client.Id, _activeFeature.Id, recentList, 250));
                                    LocalDB.UpdateFeatureLinks(_activeClientSession.Client.Id, _activeFeature.Id, links);

                                    if (!UpdateSyncStep())
                                    {
                                        return;
                                    }
                                    _activeConfig.ActiveFeatureLinksSynchronized = _activeConfig.ActiveFeatureLinksTotal - recentList.Count;
                                    LocalDB.SetConfigurationData(_activeConfig);
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }

                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, 250));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar links da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeatureLinkEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }

                //Synchronizing the File Folders
                {
                    // File folders follow the same pattern with batches of 250 and are synced
                    // before the files section.
                    var epochstamp = LocalDB.GetFeatureFileFolderEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetFileFolderChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeatureFileFolders(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetFileFolderChanges(_activeFeature.Id, epochstamp, tombstones: false);
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            _activeConfig.ActiveFeatureFileFoldersTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);

                            while (recentList.Count > 0)
                            {
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    var folders = await WebAPI.GetFileFolders(LocalDB.FindOutOfDateFileFolders(_activeClientSession.Client.Id, _activeFeature.Id, recentList, 250));
                                    LocalDB.UpdateFeatureFileFolders(_activeClientSession.Client.Id, _activeFeature.Id, folders);

                                    if (!UpdateSyncStep())
                                    {
                                        return;
                                    }
                                    _activeConfig.ActiveFeatureFileFoldersSynchronized = _activeConfig.ActiveFeatureFileFoldersTotal - recentList.Count;
                                    LocalDB.SetConfigurationData(_activeConfig);
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }

                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, 250));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar diretorios de arquivo da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeatureFileFolderEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }

                //Synchronizing the Files
                {
                    // Files add two steps to the pattern: entries reported by
                    // LocalDB.FindInvalidFiles are forced into the refresh, and after each batch
                    // the IDs returned by UpdateFeatureFiles are downloaded one at a time.
                    var epochstamp = LocalDB.GetFeatureFileEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetFileChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeatureFiles(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }

                    List<Int64> downloadList;
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetFileChanges(_activeFeature.Id, epochstamp, tombstones: false);

                            var invalidIds = LocalDB.FindInvalidFiles(_activeClientSession.Client.Id, _activeFeature.Id);
                            // newEpochstamp is taken before the forcing below writes
                            // Int64.MaxValue into entries, so forced stamps never become the
                            // stored epochstamp.
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            var numMissing = invalidIds.Count;
                            // Invalid IDs already in recentList get the stamp Int64.MaxValue and
                            // the rest are appended with it. Example: invalid [7, 9] and
                            // recentList [[7, 1200], [8, 1300]] give [[7, Max], [8, 1300], [9,
                            // Max]].
                            if (numMissing > 0)
                            {
                                foreach (var change in recentList)
                                {
                                    var index = invalidIds.IndexOf(change[0]);
                                    if (index >= 0)
                                    {
                                        //Get invalid registers and force install
                                        change[1] = Int64.MaxValue; //because of item[1] == 0 is considered deleted, but we need 0 to sinalize, no previous file (empty folder, or first time folder content flag)
                                        invalidIds.RemoveAt(index);
                                        if (--numMissing == 0)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            recentList.AddRange(invalidIds.Select((invalidId) => { return new List<Int64>(){ invalidId, Int64.MaxValue }; }));


                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            // The total includes the forced entries appended above.
                            _activeConfig.ActiveFeatureFilesTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);
                            while (recentList.Count > 0)
                            {
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    var files = await WebAPI.GetFiles(LocalDB.FindOutOfDateFiles(_activeClientSession.Client.Id, _activeFeature.Id, recentList, 250));
                                    // UpdateFeatureFiles returns the IDs whose content must be
                                    // downloaded; they are handled one at a time in the loop
                                    // below.
                                    downloadList = LocalDB.UpdateFeatureFiles(_activeClientSession.Client.Id, _activeFeature.Id, files);
                                    while (true)
                                    {
                                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                        {
                                            await ExportIsFinished();
                                        }
                                        if (!UpdateSyncStep())
                                        {
                                            return;
                                        }
                                        // Progress counts both pending lists, so a total of 300
                                        // with 50 changes left and 10 downloads pending shows 240.
                                        _activeConfig.ActiveFeatureFilesSynchronized = _activeConfig.ActiveFeatureFilesTotal - (recentList.Count + downloadList.Count);
                                        LocalDB.SetConfigurationData(_activeConfig);

                                        if (downloadList.Count == 0)
                                        {
                                            break;
                                        }
                                        // A failed download is logged and added to
                                        // currentClientLog only, not to errorMessage, so it does
                                        // not hold back the epochstamp; the ID is removed from the
                                        // list either way.
                                        try
                                        {
                                            var stream = await WebAPI.DownloadFile(downloadList[0]);
                                            LocalDB.SaveFeatureFile(_activeClientSession.Client.Id, downloadList[0], stream);
                                        }
                                        catch (WebAPIException e)
                                        {
                                            currentClientLog += $"\nFalha ao baixar o arquivo {downloadList[0]}: {e.Message}";
                                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                        }
                                        catch (Exception e)
                                        {
                                            currentClientLog += $"\nFalha ao baixar o arquivo {downloadList[0]}: {e.Message}";
                                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                        }
                                        downloadList.RemoveAt(0);
                                    }
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }

                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, 250));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar arquivos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeatureFileEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }

                //Synchronizing the Photo Folders
                {
                    // Photo folders mirror file folders, with batches of 250, and are synced
                    // before the photos section.
                    var epochstamp = LocalDB.GetFeaturePhotoFolderEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetPhotoFolderChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeaturePhotoFolders(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetPhotoFolderChanges(_activeFeature.Id, epochstamp, tombstones: false);
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            _activeConfig.ActiveFeaturePhotoFoldersTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);

                            while (recentList.Count > 0)
                            {
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    var folders = await WebAPI.GetPhotoFolders(LocalDB.FindOutOfDatePhotoFolders(_activeClientSession.Client.Id, _activeFeature.Id, recentList, 250));
                                    LocalDB.UpdateFeaturePhotoFolders(_activeClientSession.Client.Id, _activeFeature.Id, folders);

                                    if (!UpdateSyncStep())
                                    {
                                        return;
                                    }
                                    _activeConfig.ActiveFeaturePhotoFoldersSynchronized = _activeConfig.ActiveFeaturePhotoFoldersTotal - recentList.Count;
                                    LocalDB.SetConfigurationData(_activeConfig);
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }
                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, 250));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar diretorios de foto da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeaturePhotoFolderEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }

                //Synchronizing the Photos
                {
                    // Photos mirror files: invalid photos reported by LocalDB.FindInvalidPhotos
                    // are forced into the refresh and the IDs returned by UpdateFeaturePhotos are
                    // downloaded one at a time.
                    var epochstamp = LocalDB.GetFeaturePhotoEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id);
                    var newEpochstamp = epochstamp;
                    var errorMessage = "";
                    
                    try
                    {
                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                        {
                            await ExportIsFinished();
                        }
                        var deletedChanges = await WebAPI.GetPhotoChanges(_activeFeature.Id, epochstamp, tombstones: true);

                        newEpochstamp = deletedChanges.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();
                        LocalDB.DeleteFeaturePhotos(_activeClientSession.Client.Id, _activeFeature.Id, deletedChanges);
                    }
                    catch (WebAPIException e)
                    {
                        errorMessage = $"Falha ao deletar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Falha ao deletar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                        LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                    }
                    
                    List<Int64> downloadList;
                    if (errorMessage == "")
                    {
                        try
                        {
                            if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                            {
                                await ExportIsFinished();
                            }
                            var recentList = await WebAPI.GetPhotoChanges(_activeFeature.Id, epochstamp, tombstones: false);
                            var invalidIds = LocalDB.FindInvalidPhotos(_activeClientSession.Client.Id, _activeFeature.Id);
                            // Taken before the forcing below, so Int64.MaxValue never becomes the
                            // stored photo epochstamp.
                            newEpochstamp = recentList.Select(change => change[1]).Concat(new[] { newEpochstamp }).Max();

                            var numMissing = invalidIds.Count;
                            if (numMissing > 0)
                            {
                                foreach (var change in recentList)
                                {
                                    var index = invalidIds.IndexOf(change[0]);
                                    if (index >= 0)
                                    {
                                        //Get invalid registers and force install
                                        change[1] = Int64.MaxValue; //because of item[1] == 0 is considered deleted, but we need 0 to sinalize, no previous file (empty folder, or first time folder content flag)
                                        invalidIds.RemoveAt(index);
                                        if (--numMissing == 0)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            recentList.AddRange(invalidIds.Select((invalidId) => { return new List<Int64>() { invalidId, Int64.MaxValue }; }));

                            if (!UpdateSyncStep())
                            {
                                return;
                            }
                            _activeConfig.ActiveFeaturePhotosTotal = recentList.Count;
                            LocalDB.SetConfigurationData(_activeConfig);
                            while (recentList.Count > 0)
                            {
                                var lastCount = recentList.Count;
                                try
                                {
                                    if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                    {
                                        await ExportIsFinished();
                                    }
                                    var photos = await WebAPI.GetPhotos(LocalDB.FindOutOfDatePhotos(_activeClientSession.Client.Id, _activeFeature.Id, recentList, 250));
                                    downloadList = LocalDB.UpdateFeaturePhotos(_activeClientSession.Client.Id, _activeFeature.Id, photos);
                                    while (true)
                                    {
                                        if (_exportStatus.CurrentStatus != CurrentExportStatus.Inactive)
                                        {
                                            await ExportIsFinished();
                                        }
                                        if (!UpdateSyncStep())
                                        {
                                            return;
                                        }
                                        // Progress counts changes still to fetch plus photos still
                                        // to download.
                                        _activeConfig.ActiveFeaturePhotosSynchronized = _activeConfig.ActiveFeaturePhotosTotal - (recentList.Count + downloadList.Count);
                                        LocalDB.SetConfigurationData(_activeConfig);

                                        if (downloadList.Count == 0)
                                        {
                                            break;
                                        }
                                        try
                                        {
                                            var stream = await WebAPI.DownloadPhoto(downloadList[0]);
                                            LocalDB.SaveFeaturePhoto(_activeClientSession.Client.Id, downloadList[0], stream);
                                        }
                                        catch (WebAPIException e)
                                        {
                                            currentClientLog += $"\nFalha ao baixar a foto {downloadList[0]}: {e.Message}";
                                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                        }
                                        catch (Exception e)
                                        {
                                            currentClientLog += $"\nFalha ao baixar a foto {downloadList[0]}: {e.Message}";
                                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                        }
                                        downloadList.RemoveAt(0);
                                    }
                                }
                                catch (WebAPIException e)
                                {
                                    errorMessage += $"\nFalha ao atualizar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                                }
                                catch (Exception e)
                                {
                                    errorMessage += $"\nFalha ao atualizar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                                    LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                                }

                                if (lastCount == recentList.Count)
                                {
                                    //no change or error, lets go to next item inorder to avoid sync loop
                                    recentList.RemoveRange(0, Math.Min(recentList.Count, 250));
                                }
                            }
                        }
                        catch (WebAPIException e)
                        {
                            errorMessage += $"\nFalha ao atualizar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message, e.RequestData);
                        }
                        catch (Exception e)
                        {
                            errorMessage += $"\nFalha ao atualizar fotos da feição {_activeFeature.Id} [{_activeFeature.Name}]: {e.Message}";
                            LocalDB.Log(_activeClientSession.Client.Id, _activeFeature.Id, _activeSyncToken, e.Message);
                        }
                    }

                    if (errorMessage != "")
                    {
                        currentClientLog += errorMessage;
                    }
                    else
                    {
                        LocalDB.SetFeaturePhotoEpochstamp(_activeClientSession.Client.Id, _activeFeature.Id, newEpochstamp);
                    }
                }
                // _activeFeature is still set, so the next call first counts this feature as
                // synchronized.
                SyncNextFeature(currentClientLog);
            }
            catch (Exception e)
            {
                // As in SyncNextClient, a failure with the disk nearly full ends the chain;
                // otherwise the message is appended and the next feature starts.
                if (!HasEnoughFreeSpace)
                {
                    _stoppedByLackOfFreeSpace = true;
                    return;
                }
                SyncNextFeature(currentClientLog + "\n" + e.Message);
            }
        }

        /// <summary>
        /// Heartbeat and cancellation check run before each step. It reloads the stored config; if
        /// the run is no longer synchronizing or its token differs from the one held in
        /// _activeConfig, it clears the shared state and returns false so the caller stops.
        /// Otherwise the fresh copy becomes _activeConfig with LastStep set to now and is saved, so
        /// counters changed afterwards apply to the latest stored state.
        /// </summary>
        private static Boolean UpdateSyncStep()
        {
            var config = LocalDB.GetConfigurationData();
            // When _activeConfig is already null the token comparison is skipped and only
            // IsSynchronizing decides.
            if (!config.IsSynchronizing || (_activeConfig != null && _activeConfig.SyncToken != config.SyncToken))
            {
                _activeConfig = null;
                _remainingFeatures = null;
                return false;
            }
            var currentTime = DateTime.Now;
            _activeConfig = config;
            config.LastStep = currentTime;

            LocalDB.SetConfigurationData(config);

            return true;
        }
    }
}
