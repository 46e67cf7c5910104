/*
 * Keeps the sync client's local state in password-protected SQLite files: a shared store with one
 * JSON configuration row, and a cache database per client under CACHE_{clientID} holding features,
 * data cells, files, photos, links, folders and a sync log. Each database call opens, uses and
 * closes its own connection. For each kind of child item, a Find method picks stale ids in chunks
 * by comparing remote and local epochstamps, an Update method upserts fresh rows in one
 * transaction, and a Delete method removes rows by id. VerifyLocalClientDB must build the cache
 * schema before the other per-client calls can succeed.
 */
using Telnenia.Norrevan.Api.Models.V1.FeatureModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.FileModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.GeometryModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.LinkModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.PhotoModule.Entities;
using Telnenia.Norrevan.Sync.Lib.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Telnenia.Norrevan.Sync.Lib
{
	/// <summary>
	/// Static and stateless: the connection strings and the CACHE_ folder names are all relative,
	/// so every store and cache file resolves against the process working directory.
	/// </summary>
	public static class LocalDB
	{
		/// <summary>
		/// Passed to SetPassword on every connection this class opens, both for the shared
		/// configuration store and for each client cache, so all database files written here are
		/// keyed alike.
		/// </summary>
		private const string DB_ENCODE_KEY = @"<DB_ENCODE_KEY_PLACEHOLDER>";
		/// <summary>
		/// Relative Data Source, so the shared store is sync.db in the working directory; client
		/// caches use CACHE_{id}\sync.db instead.
		/// </summary>
		private const string LOCAL_DB = "Data Source=sync.db";     
		/// <summary>
		/// Default polling interval written into a fresh configuration when GetConfigurationData
		/// has to recreate it.
		/// </summary>
		public const int WAIT_INTERVAL_IN_MINUTES = 30;

		/// <summary>
		/// Stores the whole configuration as one JSON document in row id 1; INSERT OR REPLACE
		/// overwrites that row on every call, so saving never adds a second row. A null config is
		/// ignored and leaves the stored copy untouched.
		/// </summary>
		public static void SetConfigurationData(ConfigurationData config)
		{
			if (config == null) return;

			using (SQLiteConnection connection = new SQLiteConnection(LOCAL_DB))
			{
				// The password is set before Open, which is when it is applied to the file.
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					// Creating the table first lets a save work even when GetConfigurationData has
					// never run against this file.
					command.CommandText =
						  "CREATE TABLE IF NOT EXISTS configuration (id INTEGER PRIMARY KEY, data CLOB);";
					command.ExecuteNonQuery();

					command.CommandText =
						  "INSERT OR REPLACE INTO main.configuration(id, data) VALUES(1, :data);";
					command.Parameters.Add(new SQLiteParameter(":data",
						Newtonsoft.Json.JsonConvert.SerializeObject(config)));
					command.ExecuteNonQuery();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Reads the configuration and, on any failure, resets it: a missing table, a missing row,
		/// JSON that does not parse or JSON that parses to null all end in the catch, which drops
		/// the table, builds defaults and saves them. The method therefore returns a non-null
		/// object unless the recreation itself throws, and a reset discards whatever was stored
		/// before.
		/// </summary>
		public static ConfigurationData GetConfigurationData()
		{
			ConfigurationData dataconfig;
			using (SQLiteConnection connection = new SQLiteConnection(LOCAL_DB))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						//Try reading configuration
						command.CommandText =
							@"SELECT data FROM main.configuration;";
						// "as string" turns a missing row or a non-text value into null, which
						// reaches the catch either through the deserializer or through the null
						// check below.
						dataconfig =
						  Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigurationData>(
							  command.ExecuteScalar() as string);
						if (dataconfig == null) throw new Exception("Null data");
					}
					catch //Recreate data
					{
						// The table is dropped rather than cleared so a table with an unexpected
						// layout is replaced as well.
						string[] drop = 
						{
							@"DROP TABLE IF EXISTS configuration;",
							@"CREATE TABLE configuration (id INTEGER PRIMARY KEY, data CLOB);"
						};
						foreach (string q in drop)
						{
							command.CommandText = q;
							command.ExecuteNonQuery();
						}

						// Defaults for a fresh store: interval from WAIT_INTERVAL_IN_MINUTES (30),
						// no sync in progress, no sync times recorded and token zero.
						dataconfig = new ConfigurationData()
						{
							WaitIntervalInMinutes = WAIT_INTERVAL_IN_MINUTES,
							SyncStart = null,
							LastStep = null,
							LastSync = null,
							IsSynchronizing = false,
							SyncToken = 0
						};
						// ResetClientStatus runs before saving so the stored copy already carries
						// its effect.
						dataconfig.ResetClientStatus();

						// A plain INSERT is enough here because the table was just recreated
						// empty.
						command.CommandText =
							  "INSERT INTO main.configuration(id, data) VALUES(1, :data);";
						command.Parameters.Add(new SQLiteParameter(":data",
							Newtonsoft.Json.JsonConvert.SerializeObject(dataconfig)));
						command.ExecuteNonQuery();
					}
				}
				connection.Close();
			}
			return dataconfig;
		}

		/// <summary>
		/// Ensures the client's cache folder and database exist with the expected schema. The probe
		/// query selects every expected column of every cache table under WHERE 1&lt;&gt;1, so it
		/// returns no rows but fails to prepare if any table or column is absent, and that failure
		/// rebuilds the whole schema. Example: a file lacking featurelog.sent makes the probe fail,
		/// and all eight tables are dropped and recreated empty, losing that client's cached data
		/// and log.
		/// </summary>
		internal static void VerifyLocalClientDB(int clientID)
		{
			// CreateDirectory does nothing when the folder already exists, and the folder must
			// exist for SQLite to create sync.db inside it.
			Directory.CreateDirectory("CACHE_" + clientID.ToString());
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						//Try querying every column of the cache tables
						command.CommandText =
							  @"SELECT count(*) FROM(SELECT count(*) FROM (SELECT id, name, dataepochstamp, fileepochstamp, photoepochstamp, linkepochstamp, filefolderepochstamp, photofolderepochstamp, data FROM main.features WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, id, epochstamp, data FROM main.featuredata WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, ownerid, id, epochstamp, name, path, data FROM main.featurephoto WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, ownerid, id, epochstamp, name, path, data FROM main.featurefile WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, ownerid, id, epochstamp, name, path, data FROM main.featurelink WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, ownerid, parentid, id, epochstamp, name, data FROM main.featurephotofolder WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, ownerid, parentid, id, epochstamp, name, data FROM main.featurefilefolder WHERE 1<>1) UNION ALL SELECT count(*) FROM (SELECT featureid, id, synctoken, executedate, message, requestdata, sent FROM main.featurelog WHERE 1<>1) )";
						// ExecuteNonQuery still prepares the SELECT, which is where a missing
						// table or column raises the error that triggers the rebuild.
						command.ExecuteNonQuery();
					}
					catch //If not exist, create database to fit client
					{
						// Each DROP precedes its CREATE so every table and index is rebuilt from
						// scratch; featuredata keeps one row per (featureid, id) through its
						// UNIQUE constraint with ON CONFLICT REPLACE, while photos, files, links
						// and folders are keyed by id alone.
						string[] drop =
						{
							@"DROP TABLE IF EXISTS featurelog;",
							@"CREATE TABLE featurelog (id INTEGER PRIMARY KEY AUTOINCREMENT, featureid INTEGER NOT NULL, synctoken INTEGER NOT NULL, executedate DATETIME NOT NULL, message TEXT, requestdata CLOB, sent BOOLEAN DEFAULT FALSE);",

							@"DROP TABLE IF EXISTS features;",
							@"CREATE TABLE features (id INTEGER PRIMARY KEY, name TEXT NOT NULL, dataepochstamp INTEGER NOT NULL, fileepochstamp INTEGER NOT NULL, photoepochstamp INTEGER NOT NULL, linkepochstamp INTEGER NOT NULL, filefolderepochstamp INTEGER NOT NULL, photofolderepochstamp INTEGER NOT NULL, data CLOB);",

							@"DROP TABLE IF EXISTS featuredata;",
							@"CREATE TABLE featuredata (featureid INTEGER NOT NULL, id INTEGER NOT NULL, epochstamp INTEGER NOT NULL, data CLOB, CONSTRAINT uk_featuredata_id UNIQUE(featureid, id) ON CONFLICT REPLACE);",

							@"DROP TABLE IF EXISTS featurephoto;",
							@"CREATE TABLE featurephoto (featureid INTEGER NOT NULL, ownerid INTEGER NOT NULL, id INTEGER PRIMARY KEY, epochstamp INTEGER NOT NULL, name TEXT NOT NULL, path TEXT NOT NULL, data CLOB);",

							@"DROP TABLE IF EXISTS featurefile;",
							@"CREATE TABLE featurefile (featureid INTEGER NOT NULL, ownerid INTEGER NOT NULL, id INTEGER PRIMARY KEY, epochstamp INTEGER NOT NULL, name TEXT NOT NULL, path TEXT NOT NULL, data CLOB);",

							@"DROP TABLE IF EXISTS featurelink;",
							@"CREATE TABLE featurelink (featureid INTEGER NOT NULL, ownerid INTEGER NOT NULL, id INTEGER PRIMARY KEY, epochstamp INTEGER NOT NULL, name TEXT NOT NULL, path TEXT NOT NULL, data CLOB);",

							@"DROP TABLE IF EXISTS featurefilefolder;",
							@"CREATE TABLE featurefilefolder (featureid INTEGER NOT NULL, ownerid INTEGER NOT NULL, parentid INTEGER NOT NULL, id INTEGER PRIMARY KEY, epochstamp INTEGER NOT NULL, name TEXT NOT NULL, data CLOB);",

							@"DROP TABLE IF EXISTS featurephotofolder;",
							@"CREATE TABLE featurephotofolder (featureid INTEGER NOT NULL, ownerid INTEGER NOT NULL, parentid INTEGER NOT NULL, id INTEGER PRIMARY KEY, epochstamp INTEGER NOT NULL, name TEXT NOT NULL, data CLOB);",

							@"DROP INDEX IF EXISTS idx_featurelog_synctoken;",
							@"CREATE INDEX IF NOT EXISTS idx_featurelog_synctoken ON featurelog (synctoken);",

							@"DROP INDEX IF EXISTS idx_featuredata_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featuredata_featureid ON featuredata (featureid);",

							@"DROP INDEX IF EXISTS idx_featurephoto_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featurephoto_featureid ON featurephoto (featureid);",
							@"DROP INDEX IF EXISTS idx_featurephoto_id;",
							@"CREATE INDEX IF NOT EXISTS idx_featurephoto_id ON featurephoto (featureid, ownerid, id);",

							@"DROP INDEX IF EXISTS idx_featurefile_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featurefile_featureid ON featurefile (featureid);",
							@"DROP INDEX IF EXISTS idx_featurefile_id;",
							@"CREATE INDEX IF NOT EXISTS idx_featurefile_id ON featurefile (featureid, ownerid, id);",

							@"DROP INDEX IF EXISTS idx_featurelink_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featurelink_featureid ON featurelink (featureid);",
							@"DROP INDEX IF EXISTS idx_featurelink_id;",
							@"CREATE INDEX IF NOT EXISTS idx_featurelink_id ON featurelink (featureid, ownerid, id);",

							@"DROP INDEX IF EXISTS idx_featurephotofolder_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featurephotofolder_featureid ON featurephotofolder (featureid);",
							@"DROP INDEX IF EXISTS idx_featurephotofolder_id;",
							@"CREATE INDEX IF NOT EXISTS idx_featurephotofolder_id ON featurephotofolder (featureid, ownerid, id);",
							@"DROP INDEX IF EXISTS idx_featurefilefolder_featureid;",
							@"CREATE INDEX IF NOT EXISTS idx_featurefilefolder_featureid ON featurefilefolder (featureid);",
							@"DROP INDEX IF EXISTS idx_featurefilefolder_id;",
							@"CREATE INDEX IF NOT EXISTS idx_featurefilefolder_id ON featurefilefolder (featureid, ownerid, id);"
						};
						// The statements run one by one in listed order without a transaction; an
						// error stops the loop and propagates to the caller.
						foreach (string q in drop)
						{
							command.CommandText = q;
							command.ExecuteNonQuery();
						}
					}
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Each getter reads one sync-progress column of the feature's row in features; the six
		/// wrappers differ only in the column name handed to GetEpochstamp.
		/// </summary>
		internal static long GetFeatureDataEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "dataepochstamp");
		}
		internal static long GetFeaturePhotoEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "photoepochstamp");
		}
		internal static long GetFeatureFileEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "fileepochstamp");
		}
		internal static long GetFeatureLinkEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "linkepochstamp");
		}
		internal static long GetFeaturePhotoFolderEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "photofolderepochstamp");
		}
		internal static long GetFeatureFileFolderEpochstamp(int clientID, int featureID)
		{
			return GetEpochstamp(clientID, featureID, "filefolderepochstamp");
		}

		/// <summary>
		/// targetColumn is formatted into the SQL text, so it must be one of the six column names
		/// the wrappers pass. Returns 0 both when the feature row is absent, because
		/// Convert.ToInt64 turns the null scalar into 0, and when the query throws, so a feature
		/// never seen locally reads as stamp 0.
		/// </summary>
		private static long GetEpochstamp(int clientID, int featureID, string targetColumn)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			long epochstamp = 0;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						command.CommandText =
							  string.Format(
							  @"SELECT {0} FROM main.features WHERE id=:featureid;", targetColumn);
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						epochstamp = Convert.ToInt64(command.ExecuteScalar());
					}
					catch
					{ }
				}
				connection.Close();
			}
			return epochstamp;
		}

		/// <summary>
		/// Setters mirror the getters, each naming one epochstamp column for SetEpochstamp.
		/// </summary>
		internal static void SetFeatureDataEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "dataepochstamp", epochstamp);
		}
		internal static void SetFeaturePhotoEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "photoepochstamp", epochstamp);
		}
		internal static void SetFeatureFileEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "fileepochstamp", epochstamp);
		}
		internal static void SetFeatureLinkEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "linkepochstamp", epochstamp);
		}
		internal static void SetFeaturePhotoFolderEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "photofolderepochstamp", epochstamp);
		}
		internal static void SetFeatureFileFolderEpochstamp(int clientID, int featureID, long epochstamp)
		{
			SetEpochstamp(clientID, featureID, "filefolderepochstamp", epochstamp);
		}
		/// <summary>
		/// A plain UPDATE, so nothing changes when the feature row does not exist; SetFeature must
		/// have inserted the row first for a stamp to be recorded. The column name is again
		/// formatted into the SQL text rather than bound.
		/// </summary>
		private static void SetEpochstamp(int clientID, int featureID, string targetColumn, long epochstamp)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					command.CommandText =
						  string.Format(
						  @"UPDATE main.features SET {0}=:epochstamp WHERE id=:featureid;", targetColumn);
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(new SQLiteParameter(":epochstamp", epochstamp));
					command.ExecuteNonQuery();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Returns the FeatureDTO stored as JSON in the feature's data column, or null when the row
		/// is missing (ToString on the null scalar throws and the catch swallows it) or when the
		/// JSON fails to parse.
		/// </summary>
		internal static FeatureDTO GetFeature(int clientID, int featureID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			FeatureDTO signature = null;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						command.CommandText =
							@"SELECT data FROM main.features WHERE id=:featureid;";
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						signature =
						  Newtonsoft.Json.JsonConvert.DeserializeObject<FeatureDTO>(
							  command.ExecuteScalar().ToString());
					}
					catch
					{ }
				}
				connection.Close();
			}
			return signature;
		}

		/// <summary>
		/// Upserts a feature with two statements sent as one command: INSERT OR IGNORE adds a row
		/// with an empty name and zero epochstamps only if the id is new, then UPDATE writes the
		/// name and the JSON data. Example: an existing feature with dataepochstamp 500 keeps 500,
		/// while a new feature starts with 0 in all six stamp columns.
		/// </summary>
		internal static void SetFeature(int clientID, FeatureDTO signature)
		{
			if (signature == null)
				return;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					command.CommandText =
						@"INSERT OR IGNORE INTO main.features (id, name, dataepochstamp, fileepochstamp, photoepochstamp, linkepochstamp, filefolderepochstamp, photofolderepochstamp) VALUES (:id, '', 0, 0, 0, 0, 0, 0);UPDATE main.features SET name=:name, data=:data WHERE id=:id;";
					command.Parameters.Add(new SQLiteParameter(":id", signature.Id));
					command.Parameters.Add(new SQLiteParameter(":name", signature.Name));
					command.Parameters.Add(new SQLiteParameter(":data",
						Newtonsoft.Json.JsonConvert.SerializeObject(signature)));
					command.ExecuteNonQuery();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Returns one more than the highest synctoken in featurelog. The UNION with a constant 0
		/// keeps the result numeric on an empty table, where MAX over no rows is NULL: an empty log
		/// gives 0 + 1 = 1, and a log whose highest token is 4 gives 5. A failed query leaves
		/// syncToken at 0 and also returns 1.
		/// </summary>
		internal static int GetNextSyncToken(int clientID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			int syncToken = 0;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						command.CommandText =
							  @"SELECT MAX(synctoken) FROM (SELECT 0 synctoken UNION ALL SELECT MAX(synctoken) synctoken FROM main.featurelog);";
						syncToken = Convert.ToInt32(command.ExecuteScalar());
					}
					catch
					{ }
				}
				connection.Close();
			}
			return syncToken + 1;
		}

		/// <summary>
		/// Appends one log row; requestData, null by default, is stored as its JSON serialization
		/// even when null, and sent is left at its column default of false.
		/// </summary>
		internal static void Log(int clientID, int featureID, int syncToken, string message,
			RequestData requestData = null)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					command.CommandText =
						  @"INSERT INTO main.featurelog (featureid, synctoken, executedate, message, requestdata) VALUES (:featureid, :synctoken, :executedate, :message, :requestdata);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(new SQLiteParameter(":synctoken", syncToken));
					// DateTime.Now is local time; GetClientLog later formats this value as
					// dd/MM/yyyy HH:mm:ss.fff.
					command.Parameters.Add(new SQLiteParameter(":executedate", DateTime.Now));
					command.Parameters.Add(new SQLiteParameter(":message", message));
					command.Parameters.Add(new SQLiteParameter(":requestdata",
						Newtonsoft.Json.JsonConvert.SerializeObject(requestData)));
					command.ExecuteNonQuery();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Builds one ClientLog per client listed in the configuration, reading each client's log
		/// from that client's own cache file; because it goes through GetConfigurationData, an
		/// unreadable configuration is reset to defaults before the clients are listed.
		/// </summary>
		public static List<ClientLog> ListFullLog()
		{
			List<ClientLog> result = new List<ClientLog>();
			foreach (ClientData c in GetConfigurationData().Clients)
			{
				ClientLog clientLog = new ClientLog { ClientID = c.ClientID, 
					AdmLogin = c.Login,
					Log = GetClientLog(c.ClientID) };
				result.Add(clientLog);
			}
			return result;
		}

		/// <summary>
		/// Groups log messages by sync token: entry k of the result holds the formatted lines of
		/// token k + 1. Rows come newest first, so the first row's token sets how many lists are
		/// created and each list ends up ordered from newest to oldest. Any failure, such as a
		/// cache without the featurelog table, returns whatever was gathered so far, possibly an
		/// empty list.
		/// </summary>
		private static List<List<string>> GetClientLog(int clientID)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<List<string>> result = new List<List<string>>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							  @"SELECT l.featureid, ifnull(f.name,'') featurename, l.synctoken, l.executedate, l.message FROM main.featurelog l LEFT OUTER JOIN main.features f ON l.featureid=f.id ORDER BY l.id DESC;";
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							try
							{
								if (reader.Read())
								{
									// Example: if the newest row has token 3, three empty lists
									// are added for tokens 1, 2 and 3, at indexes 0 to 2.
									int syncToken = Convert.ToInt32(reader["synctoken"]);
									//Guaranty list will have enough entries for the update
									while (syncToken-- > 0)
										result.Add(new List<string>());
									do
									{
										// Tokens are counted from 1, hence the minus one to reach
										// the list index.
										int lastSyncTokenIndex = Convert.ToInt32(reader["synctoken"]) - 1;
										DateTime executeDate = Convert.ToDateTime(reader["executedate"]);
										string featureID = reader["featureid"].ToString();
										string updateString = executeDate.ToString("dd/MM/yyyy HH:mm:ss.fff");
										// A featureid of -1 marks a sync-wide entry and gets a
										// generic label; any other id is shown with the feature's
										// name in brackets.
										updateString +=
											featureID == "-1" ?
											" - Sincronização: " :
											" - Feição " + featureID + " [" +
												reader["featurename"]?.ToString() + "]: ";
										updateString += reader["message"].ToString();
										result[lastSyncTokenIndex].Add(updateString);
									} while (reader.Read());
								}
							}
							catch
							{ }
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return result;
		}

		/// <summary>
		/// Lists every cached feature as id and name, sorted on a folded key: SQLite's lower() only
		/// changes ASCII letters, so the nested replace calls map both cases of the accented vowels
		/// and of ç to plain letters. Example: "Ávila" folds to "avila", so it sorts after
		/// "avenida" instead of after every unaccented name. Any failure returns the list built so
		/// far.
		/// </summary>
		public static List<FeatureData> ListClientFeatures(int clientID)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<FeatureData> result = new List<FeatureData>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							  @"SELECT id, name, replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace( lower(name), 'á','a'), 'ã','a'), 'â','a'), 'é','e'), 'ê','e'), 'í','i'),'ó','o') ,'õ','o') ,'ô','o'),'ú','u'), 'ç','c'), 'Á','a'), 'Ã','a'), 'Â','a'), 'É','e'), 'Ê','e'), 'Í','i'),'Ó','o') ,'Õ','o') ,'Ô','o'),'Ú','u'), 'Ç','c') simple_name FROM main.features ORDER BY simple_name;";
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								try
								{
									FeatureData fd = new FeatureData();
									// A row whose id cannot be converted is skipped rather than
									// ending the listing.
									fd.FeatureID = Convert.ToInt32(reader["id"]);
									fd.Name = reader["name"].ToString();
									result.Add(fd);
								}
								catch
								{ }
							}
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return result;
		}

		/// <summary>
		/// Removes data cells by id within one transaction; only the first element of each inner
		/// list is used as the id, and the batch commits together or, if a statement throws, is
		/// rolled back when the uncommitted transaction is disposed.
		/// </summary>
		internal static void DeleteFeatureRows(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					// The parameter is created once and only its Value is reassigned per item, so
					// the same command text and bindings serve every delete.
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featuredata WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Each inner list of recentList is an (id, remote epochstamp) pair. Pairs are removed from
		/// the front as they are checked, so the caller's list shrinks and a repeated call resumes
		/// where this one stopped. An id is out of date when its remote stamp exceeds the local
		/// one, a missing row or failed lookup counting as 0. It stops once chunckSize ids are
		/// collected; a chunckSize of 0 or less never matches the count, so the whole list is
		/// checked.
		/// </summary>
		internal static List<long> FindOutOfDateRows(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						  @"SELECT epochstamp FROM main.featuredata WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						// Taking index 0 and removing it each turn consumes the list from the
						// front; count was captured beforehand so the loop runs at most the
						// original length.
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						// Example: pairs [5, 100] and [6, 50] with local row 5 at stamp 100 and no
						// local row 6 give 100 > 100 false and 50 > 0 true, so only id 6 is
						// returned.
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Upserts data cells in one transaction; the UNIQUE(featureid, id) ON CONFLICT REPLACE
		/// constraint makes a repeated cell overwrite its earlier row, and the full ShortCellData
		/// is kept as JSON next to the id and stamp that FindOutOfDateRows compares.
		/// </summary>
		internal static void UpdateFeatureRows(int clientID, int featureID, List<ShortCellData> dataList)
		{
			if (dataList == null || dataList.Count == 0) return;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featuredata (featureid, id, epochstamp, data) values (:featureid, :id, :epochstamp, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramData);
					foreach (ShortCellData t in dataList)
					{
						paramID.Value = t.id;
						paramEpochstamp.Value = t.epochstamp;
						paramData.Value =
							Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same transactional delete pattern as DeleteFeatureRows, using the first element of each
		/// inner list as the id, applied to featurelink; no disk file is touched.
		/// </summary>
		internal static void DeleteFeatureLinks(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featurelink WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same chunked stale check as FindOutOfDateRows, against featurelink stamps, consuming
		/// pairs from the front of recentList.
		/// </summary>
		internal static List<long> FindOutOfDateLinks(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						@"SELECT epochstamp FROM main.featurelink WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Upserts links in one transaction; featurelink is keyed by id alone, so INSERT OR REPLACE
		/// swaps out any row with the same id whatever its feature. RowId goes into ownerid, which
		/// ListClientFeatureLinks sorts by.
		/// </summary>
		internal static void UpdateFeatureLinks(int clientID, int featureID, List<LinkDTO> dataList)
		{
			if (dataList == null || dataList.Count == 0) return;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramOwnerID = new SQLiteParameter(":ownerid", DbType.AnsiString);
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramName = new SQLiteParameter(":name", "");
					SQLiteParameter paramPath = new SQLiteParameter(":path", "");
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featurelink (featureid, ownerid, id, epochstamp, name, path, data) values (:featureid, :ownerid, :id, :epochstamp, :name, :path, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramOwnerID);
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramName);
					command.Parameters.Add(paramPath);
					command.Parameters.Add(paramData);
					foreach (LinkDTO t in dataList)
					{
						paramOwnerID.Value = t.RowId;
						paramID.Value = t.Id;
						paramEpochstamp.Value = t.Epochstamp;
						paramName.Value = t.Name;
						paramData.Value =
							  Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Returns ids of the feature's file rows whose recorded path is not present on disk, so
		/// cache files removed outside this class can be detected.
		/// </summary>
		internal static List<long> FindInvalidFiles(int clientID, int featureID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> missingFileList = new List<long>();
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					command.CommandText =
						  @"SELECT id, path FROM main.featurefile WHERE featureid=:featureid;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							if (!File.Exists(reader["path"].ToString()))
								missingFileList.Add(Convert.ToInt64(reader["id"]));
						}
						reader.Close();
					}
				}
				connection.Close();
			}
			return missingFileList;
		}

		/// <summary>
		/// For each id, first reads the row's path and deletes that cache file, swallowing errors
		/// such as an absent file, then deletes the row. The command text is switched between the
		/// SELECT and the DELETE inside the loop, both reusing the same two parameters. The file
		/// removal is not part of the database transaction, so a rollback does not bring the file
		/// back.
		/// </summary>
		internal static void DeleteFeatureFiles(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featurefile WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						//Clear local cache, too
						command.CommandText =
							@"SELECT path FROM main.featurefile WHERE featureid=:featureid AND id=:id;";
						// ExecuteScalar is null when the id has no row; ToString then throws, the
						// catch skips the file deletion, and the DELETE below still runs and
						// affects nothing.
						try { File.Delete(command.ExecuteScalar().ToString()); } catch { }
						//Remove DB reference
						command.CommandText =
							@"DELETE FROM main.featurefile WHERE featureid=:featureid AND id=:id;";
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same chunked stale check as FindOutOfDateRows, against featurefile stamps.
		/// </summary>
		internal static List<long> FindOutOfDateFiles(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						  @"SELECT epochstamp FROM main.featurefile WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Upserts file rows in one transaction, recording for each the cache path
		/// CACHE_{clientID}\FILES\{id}.TMP, the same path GetFeatureFileCacheUrl and
		/// SaveFeatureFile build. Returns the ids whose cache file is not on disk yet; ids already
		/// cached are left out. A null or empty list returns an empty list without opening the
		/// database.
		/// </summary>
		internal static List<long> UpdateFeatureFiles(int clientID, int featureID, List<FileDTO> dataList)
		{
			List<long> missingFileList = new List<long>();

			if (dataList == null || dataList.Count == 0) return missingFileList;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramOwnerID = new SQLiteParameter(":ownerid", DbType.AnsiString);
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramName = new SQLiteParameter(":name", "");
					SQLiteParameter paramPath = new SQLiteParameter(":path", "");
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featurefile (featureid, ownerid, id, epochstamp, name, path, data) values (:featureid, :ownerid, :id, :epochstamp, :name, :path, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramOwnerID);
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramName);
					command.Parameters.Add(paramPath);
					command.Parameters.Add(paramData);
					foreach (FileDTO t in dataList)
					{
						// Built inline rather than through GetFeatureFileCacheUrl, so both must
						// keep the same format for stored rows and saved files to match.
						string localPath = @"CACHE_" + clientID.ToString() + "\\FILES\\" +
								t.Id.ToString() + ".TMP";
						paramOwnerID.Value = t.RowId;
						paramID.Value = t.Id;
						paramEpochstamp.Value = t.Epochstamp;
						paramName.Value = t.Name;
						paramPath.Value = localPath;
						paramData.Value =
							Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();

						//Report the file as missing if it is not cached yet
						if (!File.Exists(localPath))
							missingFileList.Add(Convert.ToInt64(t.Id));
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
			return missingFileList;
		}

		/// <summary>
		/// Pure path builder with no database access; it must match the path stored by
		/// UpdateFeatureFiles and written by SaveFeatureFile.
		/// </summary>
		internal static string GetFeatureFileCacheUrl(int clientID, long fileID)
		{
			return @"CACHE_" + clientID.ToString() + "\\FILES\\" +
				  fileID.ToString() + ".TMP";
		}
		/// <summary>
		/// Copies the stream into the cache file for fileID, creating the FILES folder first;
		/// File.Create overwrites any earlier copy. On any error the partial file is closed and
		/// deleted before the exception is rethrown, so no half-written file stays at the expected
		/// path. The input stream is read from its current position and is not closed here.
		/// </summary>
		internal static void SaveFeatureFile(int clientID, long fileID, Stream file)
		{
			string partialDir = @"CACHE_" + clientID.ToString() + "\\FILES\\";
			string pathAndDump =
				partialDir + fileID.ToString() + ".TMP";

			Directory.CreateDirectory(partialDir);

			FileStream localStream = null;
			try
			{
				localStream = File.Create(pathAndDump);
				file.CopyTo(localStream);
				localStream.Close();
			}
			catch (Exception)
			{
				if (localStream != null) localStream.Close();
				if (File.Exists(pathAndDump)) File.Delete(pathAndDump);
				throw;
			}
		}

		/// <summary>
		/// Photo counterpart of FindInvalidFiles, checking featurephoto paths against the disk.
		/// </summary>
		internal static List<long> FindInvalidPhotos(int clientID, int featureID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> missingPhotoList = new List<long>();
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					command.CommandText =
						  @"SELECT id, path FROM main.featurephoto WHERE featureid=:featureid;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							if (!File.Exists(reader["path"].ToString()))
								missingPhotoList.Add(Convert.ToInt64(reader["id"]));
						}
						reader.Close();
					}
				}
				connection.Close();
			}
			return missingPhotoList;
		}

		/// <summary>
		/// Photo counterpart of DeleteFeatureFiles: reads each row's path, deletes the cached photo
		/// ignoring errors, then deletes the row, with all row deletions committing together.
		/// </summary>
		internal static void DeleteFeaturePhotos(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featurephoto WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						//Clear local cache, too
						command.CommandText =
							@"SELECT path FROM main.featurephoto WHERE featureid=:featureid AND id=:id;";
						// A missing row makes ToString throw, so the catch skips the disk deletion
						// and the DELETE below matches nothing.
						try { File.Delete(command.ExecuteScalar().ToString()); } catch { }
						//Remove DB reference
						command.CommandText =
							@"DELETE FROM main.featurephoto WHERE featureid=:featureid AND id=:id;";
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same chunked stale check as FindOutOfDateRows, against featurephoto stamps.
		/// </summary>
		internal static List<long> FindOutOfDatePhotos(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						  @"SELECT epochstamp FROM main.featurephoto WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Photo counterpart of UpdateFeatureFiles, storing paths under CACHE_{clientID}\PHOTOS\
		/// and returning the ids whose photo file is not cached yet.
		/// </summary>
		internal static List<long> UpdateFeaturePhotos(int clientID, int featureID, List<PhotoDTO> dataList)
		{
			List<long> missingPhotoList = new List<long>();

			if (dataList == null || dataList.Count == 0) return missingPhotoList;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramOwnerID = new SQLiteParameter(":ownerid", DbType.AnsiString);
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramName = new SQLiteParameter(":name", "");
					SQLiteParameter paramPath = new SQLiteParameter(":path", "");
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featurephoto (featureid, ownerid, id, epochstamp, name, path, data) values (:featureid, :ownerid, :id, :epochstamp, :name, :path, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramOwnerID);
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramName);
					command.Parameters.Add(paramPath);
					command.Parameters.Add(paramData);
					foreach (PhotoDTO t in dataList)
					{
						// Must match GetFeaturePhotoCacheUrl and SaveFeaturePhoto so that stored
						// paths point at saved photos.
						string localPath = @"CACHE_" + clientID.ToString() + "\\PHOTOS\\" +
								t.Id.ToString() + ".TMP";
						paramOwnerID.Value = t.RowId;
						paramID.Value = t.Id;
						paramEpochstamp.Value = t.Epochstamp;
						paramName.Value = t.Name;
						paramPath.Value = localPath;
						paramData.Value =
							Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();

						//Report the photo as missing if it is not cached yet
						if (!File.Exists(localPath))
							missingPhotoList.Add(Convert.ToInt64(t.Id));
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
			return missingPhotoList;
		}

		/// <summary>
		/// Path builder only; same format as the path stored by UpdateFeaturePhotos and written by
		/// SaveFeaturePhoto.
		/// </summary>
		internal static string GetFeaturePhotoCacheUrl(int clientID, long photoID)
		{
			return @"CACHE_" + clientID.ToString() + "\\PHOTOS\\" +
				  photoID.ToString() + ".TMP";
		}
		/// <summary>
		/// Photo counterpart of SaveFeatureFile: creates the PHOTOS folder, overwrites the .TMP
		/// file, and removes it again before rethrowing if the copy fails.
		/// </summary>
		internal static void SaveFeaturePhoto(int clientID, long photoID, Stream file)
		{
			string partialDir = @"CACHE_" + clientID.ToString() + "\\PHOTOS\\";
			string pathAndDump =
				partialDir + photoID.ToString() + ".TMP";

			Directory.CreateDirectory(partialDir);

			FileStream localStream = null;
			try
			{
				localStream = File.Create(pathAndDump);
				file.CopyTo(localStream);
				localStream.Close();
			}
			catch (Exception)
			{
				if (localStream != null) localStream.Close();
				if (File.Exists(pathAndDump)) File.Delete(pathAndDump);
				throw;
			}
		}

		/// <summary>
		/// Deletes file-folder rows by the first element of each inner list in one transaction;
		/// only rows are removed, nothing on disk.
		/// </summary>
		internal static void DeleteFeatureFileFolders(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featurefilefolder WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same chunked stale check as FindOutOfDateRows, against featurefilefolder stamps.
		/// </summary>
		internal static List<long> FindOutOfDateFileFolders(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						  @"SELECT epochstamp FROM main.featurefilefolder WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Upserts file folders in one transaction; the full DTO goes into data as JSON, whose
		/// Parent is what GetFileFolderHierarchy follows, and parentid holds the same value as a
		/// column.
		/// </summary>
		internal static void UpdateFeatureFileFolders(int clientID, int featureID, List<FileFolderDTO> dataList)
		{
			if (dataList == null || dataList.Count == 0) return;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramOwnerID = new SQLiteParameter(":ownerid", DbType.AnsiString);
					SQLiteParameter paramParentID = new SQLiteParameter(":parentid", DbType.AnsiString);
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramName = new SQLiteParameter(":name", "");
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featurefilefolder (featureid, ownerid, parentid, id, epochstamp, name, data) values (:featureid, :ownerid, :parentid, :id, :epochstamp, :name, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramOwnerID);
					command.Parameters.Add(paramParentID);
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramName);
					command.Parameters.Add(paramData);
					foreach (FileFolderDTO t in dataList)
					{
						paramOwnerID.Value = t.RowId;
						paramParentID.Value = t.Parent;
						paramID.Value = t.Id;
						paramEpochstamp.Value = t.Epochstamp;
						paramName.Value = t.Name;
						paramData.Value =
							  Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Photo-folder counterpart of DeleteFeatureFileFolders, removing featurephotofolder rows
		/// in one transaction.
		/// </summary>
		internal static void DeleteFeaturePhotoFolders(int clientID, int featureID, List<List<long>> deleteList)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.Transaction = sqlTran;
					command.CommandText =
						@"DELETE FROM main.featurephotofolder WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					foreach (List<long> t in deleteList)
					{
						paramID.Value = t[0];
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Same chunked stale check as FindOutOfDateRows, against featurephotofolder stamps.
		/// </summary>
		internal static List<long> FindOutOfDatePhotoFolders(int clientID, int featureID, List<List<long>> recentList,
			int chunckSize)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<long> outOfDateList = new List<long>();
			if (recentList == null || recentList.Count == 0) return outOfDateList;
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					command.CommandText =
						  @"SELECT epochstamp FROM main.featurephotofolder WHERE featureid=:featureid AND id=:id;";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramID);
					int count = recentList.Count;
					while (count-- > 0)
					{
						List<long> pair = recentList[0];
						recentList.RemoveAt(0);
						long result = 0;
						try
						{
							paramID.Value = pair[0];
							result = Convert.ToInt64(command.ExecuteScalar());
						}
						catch
						{ }
						if (pair[1] > result)
						{
							outOfDateList.Add(pair[0]);
							if (outOfDateList.Count == chunckSize) break;
						}
					}
				}
				connection.Close();
			}
			return outOfDateList;
		}

		/// <summary>
		/// Photo-folder counterpart of UpdateFeatureFileFolders, storing each PhotoFolderDTO as
		/// JSON along with its owner, parent, stamp and name.
		/// </summary>
		internal static void UpdateFeaturePhotoFolders(int clientID, int featureID, List<PhotoFolderDTO> dataList)
		{
			if (dataList == null || dataList.Count == 0) return;

			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				using (SQLiteTransaction sqlTran = connection.BeginTransaction())
				{
					SQLiteParameter paramOwnerID = new SQLiteParameter(":ownerid", DbType.AnsiString);
					SQLiteParameter paramParentID = new SQLiteParameter(":parentid", DbType.AnsiString);
					SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
					SQLiteParameter paramEpochstamp = new SQLiteParameter(":epochstamp", DbType.AnsiString);
					SQLiteParameter paramName = new SQLiteParameter(":name", "");
					SQLiteParameter paramData = new SQLiteParameter(":data", "");
					command.Transaction = sqlTran;
					command.CommandText =
						@"INSERT OR REPLACE INTO main.featurephotofolder (featureid, ownerid, parentid, id, epochstamp, name, data) values (:featureid, :ownerid, :parentid, :id, :epochstamp, :name, :data);";
					command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
					command.Parameters.Add(paramOwnerID);
					command.Parameters.Add(paramParentID);
					command.Parameters.Add(paramID);
					command.Parameters.Add(paramEpochstamp);
					command.Parameters.Add(paramName);
					command.Parameters.Add(paramData);
					foreach (PhotoFolderDTO t in dataList)
					{
						paramOwnerID.Value = t.RowId;
						paramParentID.Value = t.Parent;
						paramID.Value = t.Id;
						paramEpochstamp.Value = t.Epochstamp;
						paramName.Value = t.Name;
						paramData.Value =
							  Newtonsoft.Json.JsonConvert.SerializeObject(t);
						command.ExecuteNonQuery();
					}
					sqlTran.Commit();
				}
				connection.Close();
			}
		}

		/// <summary>
		/// Returns every cached data cell of the feature, deserialized from its JSON; rows that
		/// fail to parse are skipped, and a database failure returns the cells read so far.
		/// </summary>
		internal static List<ShortCellData> ListClientFeatureData(int clientID, int featureID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<ShortCellData> resultList = new List<ShortCellData>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							@"SELECT data FROM main.featuredata WHERE featureid=:featureid;";
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								try
								{
									ShortCellData item =
										Newtonsoft.Json.JsonConvert.DeserializeObject<ShortCellData>(
											reader["data"].ToString());
									resultList.Add(item);
								}
								catch
								{ }
							}
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return resultList;
		}

		/// <summary>
		/// Reads the feature's links ordered by ownerid, which UpdateFeatureLinks fills from RowId;
		/// rows whose JSON fails to parse are skipped.
		/// </summary>
		internal static List<LinkDTO> ListClientFeatureLinks(int clientID, int featureID)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<LinkDTO> resultList = new List<LinkDTO>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							@"SELECT data FROM main.featurelink WHERE featureid=:featureid ORDER BY ownerid;";
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								try
								{
									LinkDTO item =
										Newtonsoft.Json.JsonConvert.DeserializeObject<LinkDTO>(
											reader["data"].ToString());
									resultList.Add(item);
								}
								catch
								{ }
							}
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return resultList;
		}

		/// <summary>
		/// Reads the feature's files ordered by ownerid, filled from RowId by UpdateFeatureFiles;
		/// unparseable rows are skipped and a failure returns what was read so far.
		/// </summary>
		internal static List<FileDTO> ListClientFeatureFiles(int clientID, int featureID)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<FileDTO> resultList = new List<FileDTO>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							@"SELECT data FROM main.featurefile WHERE featureid=:featureid ORDER BY ownerid;";
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								try
								{
									FileDTO item =
										Newtonsoft.Json.JsonConvert.DeserializeObject<FileDTO>(
											reader["data"].ToString());
									resultList.Add(item);
								}
								catch
								{ }
							}
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return resultList;
		}

		/// <summary>
		/// Reads the feature's photos ordered by ownerid, filled from RowId by UpdateFeaturePhotos;
		/// unparseable rows are skipped and a failure returns what was read so far.
		/// </summary>
		internal static List<PhotoDTO> ListClientFeaturePhotos(int clientID, int featureID)
		{
			string clientDBURL = string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			List<PhotoDTO> resultList = new List<PhotoDTO>();
			try
			{
				using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
				{
					connection.SetPassword(DB_ENCODE_KEY);
					connection.Open();
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText =
							@"SELECT data FROM main.featurephoto WHERE featureid=:featureid ORDER BY ownerid;";
						command.Parameters.Add(new SQLiteParameter(":featureid", featureID));
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								try
								{
									PhotoDTO item =
										Newtonsoft.Json.JsonConvert.DeserializeObject<PhotoDTO>(
											reader["data"].ToString());
									resultList.Add(item);
								}
								catch
								{ }
							}
							reader.Close();
						}
					}
					connection.Close();
				}
			}
			catch
			{ }
			return resultList;
		}

		/// <summary>
		/// Builds a folder's path by walking up through Parent in each folder's stored JSON and
		/// prepending names, so the result reads root first and ends with a backslash. Example:
		/// folder 7 named B with parent 3, and folder 3 named A with parent 0, give "A\B\". The
		/// walk stops at a parent of 0 or below, or at a folder that is its own parent; a missing
		/// folder makes ToString throw and the result becomes "". A folderID of 0 or below returns
		/// "".
		/// </summary>
		internal static string GetFileFolderHierarchy(int clientID, int folderID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			string path = "";
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
						command.CommandText =
							@"SELECT data FROM main.featurefilefolder WHERE id=:id;";
						command.Parameters.Add(paramID);
						try
						{
							while (folderID > 0)
							{
								paramID.Value = folderID;
								FileFolderDTO data =
									Newtonsoft.Json.JsonConvert.DeserializeObject<FileFolderDTO>(
										command.ExecuteScalar().ToString());
								path = data.Name + "\\" + path;
								// A folder listed as its own parent ends the walk like a root,
								// instead of being looked up again.
								folderID = folderID == data.Parent ? 0 : data.Parent;
							}
						}
						catch
						{
							path = "";
						}
					}
					catch
					{ }
				}
				connection.Close();
			}
			return path;
		}
		/// <summary>
		/// Photo-folder counterpart of GetFileFolderHierarchy, following Parent through
		/// featurephotofolder rows with the same stopping rules and the same empty result on
		/// failure.
		/// </summary>
		internal static string GetPhotoFolderHierarchy(int clientID, int folderID)
		{
			string clientDBURL =
				  string.Format("Data Source=CACHE_{0}\\sync.db", clientID);
			string path = "";
			using (SQLiteConnection connection = new SQLiteConnection(clientDBURL))
			{
				connection.SetPassword(DB_ENCODE_KEY);
				connection.Open();
				using (SQLiteCommand command = new SQLiteCommand(connection))
				{
					try
					{
						SQLiteParameter paramID = new SQLiteParameter(":id", DbType.AnsiString);
						command.CommandText =
							@"SELECT data FROM main.featurephotofolder WHERE id=:id;";
						command.Parameters.Add(paramID);
						try
						{
							while (folderID > 0)
							{
								paramID.Value = folderID;
								PhotoFolderDTO data =
									Newtonsoft.Json.JsonConvert.DeserializeObject<PhotoFolderDTO>(
										command.ExecuteScalar().ToString());
								path = data.Name + "\\" + path;
								folderID = folderID == data.Parent ? 0 : data.Parent;
							}
						}
						catch
						{
							path = "";
						}
					}
					catch
					{ }
				}
				connection.Close();
			}
			return path;
		}
	}
}
