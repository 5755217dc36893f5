/*
 * Keeps one shared SQLite connection that holds cached developer-portal records, and offers add,
 * contains, delete, lookup and update operations for each record kind, with most database calls
 * made under a lock on that connection. Initialize must run first. It opens or rebuilds the
 * database in a per-version folder and loads the per-entity counter rows into a shared dictionary.
 * On a fresh database it also copies rows in from the newest older database it can import. Each
 * Add inserts under a savepoint, stores the new primary key as that entity's Max in Z_PRIMARYKEY
 * and then commits, so the record and its counter change together. Change events, for the kinds
 * that have them, fire after the write and outside the lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	/// <summary>
	/// All state is static: the connection that CreateDatabase assigns, and the entities cache.
	/// Most members lock on or use the connection, which stays null until Initialize runs, so they
	/// throw if called earlier.
	/// </summary>
	public static class DeveloperPortal {
		//! WARNING: Don't forget to vacuum the database from time to time
		static SQLiteConnection sqlite;

		/// <summary>
		/// Returns at once when a connection already exists, so repeated calls do nothing. For
		/// version 7.3 the database is Library/VisualStudio/7.3/Developer Portal.db under the
		/// Personal folder.
		/// </summary>
		public static void Initialize (Version version)
		{
			if (sqlite != null)
				return;

			var personal = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			var library = Path.Combine (personal, "Library", "VisualStudio");
			var baseDir = Path.Combine (library, version.ToString ());
			var path = Path.Combine (baseDir, "Developer Portal.db");
			// Set only on the rebuild path below, where it marks a newly built database that
			// should be filled from an older file.
			bool imported = false;

			if (!Directory.Exists (baseDir))
				Directory.CreateDirectory (baseDir);

			// Assigns the shared connection and creates any missing tables, so the Z_METADATA
			// query below always has a table to read.
			CreateDatabase (path);

			var metaData = sqlite.Query<AppleMetaData> ("select * from Z_METADATA").FirstOrDefault ();
			// A newly created file has no Z_METADATA row, so a first run takes this branch, as
			// does a file whose metadata row has no plist. Either way the file is deleted and
			// rebuilt with fresh metadata.
			if (metaData == null || metaData.PList == null) {
				// corrupted database
				sqlite.Dispose ();
				// The connection is disposed before the file is deleted and recreated, and
				// CreateDatabase then opens a new connection on the empty file.
				File.Delete (path);
				CreateDatabase (path);
				CreateMetadata ();
				imported = true;
			}

			// Fills the entities cache from Z_PRIMARYKEY, including rows CreateMetadata has just
			// written. This has to come before any import, because GetEntity inserts a new row for
			// any name that is not cached. A duplicate Name in the table makes Dictionary.Add
			// throw.
			foreach (var primaryKey in sqlite.Query<ApplePrimaryKey>("select * from Z_PRIMARYKEY"))
				entities.Add (primaryKey.Name, primaryKey);

			if (imported) {
				// import existing database (if possible)
				var major = version.Major;
				var minor = version.Minor - 1;

				// Walks older version folders from newest to oldest. For each major version, minor
				// counts down to 0, then restarts at 10 with the next lower major, and the walk
				// ends after major 7. Starting at major 8 with minor 1, it tries 8.1, 8.0, then
				// 7.10 down to 7.0. The first file that imports successfully returns at once,
				// which also skips Vacuum.
				do {
					for (; minor >= 0; minor--) {
						path = Path.Combine (library, string.Format ("{0}.{1}", major, minor), "Developer Portal.db");
						if (File.Exists (path) && Import (path, baseDir))
							return;
					}

					minor = 10;
					major--;
				} while (major >= 7);

				// The older single-file location is tried only when no version folder gave a
				// successful import, and its result is ignored.
				path = Path.Combine (personal, "Library", "Developer", "XamarinStudio", "DeveloperPortal.db");
				if (File.Exists (path))
					Import (path, baseDir);
			} else {
				// An intact existing database is vacuumed instead of being imported into.
				Vacuum ();
			}
		}

		/// <summary>
		/// Reads the Name of the type's TableAttribute; a type without one makes the [0] index
		/// throw.
		/// </summary>
		static string GetTableName (Type type)
		{
			var info = (TableAttribute) type.GetCustomAttributes (typeof (TableAttribute), false) [0];

			return info.Name;
		}

		/// <summary>
		/// Maps a record type to its Z_PRIMARYKEY name by dropping the first character of the table
		/// name and matching case-insensitively against PrimaryKeys. For example, table ZTEAM gives
		/// TEAM, which returns Team. Any name not in PrimaryKeys throws.
		/// </summary>
		static string GetEntityName (Type type)
		{
			var name = GetTableName (type).Substring (1);

			for (int i = 0; i < PrimaryKeys.Length; i++) {
				if (name.Equals (PrimaryKeys[i], StringComparison.OrdinalIgnoreCase))
					return PrimaryKeys[i];
			}

			throw new ArgumentException (string.Format ("Unknown type: {0}", type.Name));
		}

		/// <summary>
		/// Copies every developer row from the old database. It fills keymap from each row's key in
		/// that file to the row as inserted here, so Import&lt;T&gt; can remap developer
		/// references. Returns the row count, 0 for an empty table, or -1 when an insert or the
		/// counter update fails, and leaves the rollback to the caller.
		/// </summary>
		static int ImportDevelopers (SQLiteConnection db, Dictionary<int, AppleDeveloper> keymap)
		{
			var rows = db.Query<AppleDeveloper> ("select * from ZDEVELOPER");
			if (rows.Count == 0)
				return 0;

			var entity = GetEntity ("Developer");

			foreach (var row in rows) {
				// The old file's key is saved before Insert, because the remapping in Import<T>
				// later reads the row's PrimaryKey back after insertion.
				int key = row.PrimaryKey;

				if (sqlite.Insert (row) == 0)
					return -1;

				keymap.Add (key, row);
				// Max ends up as the key of the last inserted row and is written to Z_PRIMARYKEY
				// once, after the loop.
				entity.Max = row.PrimaryKey;
			}

			if (!Update (entity))
				return -1;

			return rows.Count;
		}

		/// <summary>
		/// Follows the same steps as ImportDevelopers for ZTEAM rows and produces the team key map
		/// used to remap ZTeam references.
		/// </summary>
		static int ImportTeams (SQLiteConnection db, Dictionary<int, AppleTeam> keymap)
		{
			var rows = db.Query<AppleTeam> ("select * from ZTEAM");
			if (rows.Count == 0)
				return 0;

			var entity = GetEntity ("Team");

			foreach (var row in rows) {
				int key = row.PrimaryKey;

				if (sqlite.Insert (row) == 0)
					return -1;

				keymap.Add (key, row);
				entity.Max = row.PrimaryKey;
			}

			if (!Update (entity))
				return -1;

			return rows.Count;
		}

		/// <summary>
		/// Generic copy for the remaining tables. It reads every row of T's table, rewrites the
		/// row's developer and team references through the two maps, inserts it into the live
		/// database and tracks the entity's Max. T is expected to have an int PrimaryKey property.
		/// </summary>
		static int Import<T> (SQLiteConnection db, Dictionary<int, AppleDeveloper> developers, Dictionary<int, AppleTeam> teams) where T: new ()
		{
			var rows = db.Query<T> (string.Format ("select * from {0}", GetTableName (typeof (T))));
			var prop = typeof (T).GetProperty ("PrimaryKey", typeof (int));
			var get = prop.GetGetMethod ();

			// An empty table returns 0 before the counter row is fetched or touched.
			if (rows.Count == 0 || prop == null)
				return 0;

			var entity = GetEntity (GetEntityName (typeof (T)));

			foreach (var row in rows) {
				// Developer references are read from ZDeveloper or, if T has no such property,
				// from ZCurrentDeveloper, and private setters are reached through
				// GetSetMethod(true). A row whose value has no entry in developers is skipped by
				// continue, so it is neither inserted nor counted in Max. For example, a
				// ZDeveloper of 4, where old key 4 maps to a row now keyed 1, is rewritten to 1.
				prop = typeof (T).GetProperty ("ZDeveloper", typeof (int)) ?? typeof (T).GetProperty ("ZCurrentDeveloper", typeof (int));

				if (prop != null) {
					var setDev = prop.GetSetMethod (true);
					var getDev = prop.GetGetMethod ();
					int v = (int) getDev.Invoke (row, new object[0]);
					AppleDeveloper dev;

					if (!developers.TryGetValue (v, out dev))
						continue;

					setDev.Invoke (row, new object[] { dev.PrimaryKey });
				}

				// Team references are remapped the same way, and a row that points at a team
				// missing from the map is also skipped.
				if ((prop = typeof (T).GetProperty ("ZTeam", typeof (int))) != null) {
					var setTeam = prop.GetSetMethod (true);
					var getTeam = prop.GetGetMethod ();
					int v = (int) getTeam.Invoke (row, new object[0]);
					AppleTeam team;

					if (!teams.TryGetValue (v, out team))
						continue;

					setTeam.Invoke (row, new object[] { team.PrimaryKey });
				}

				if (sqlite.Insert (row) == 0)
					return -1;

				// Max is read back through the PrimaryKey getter after the insert.
				entity.Max = (int) get.Invoke (row, new object[0]);
			}

			if (!Update (entity))
				return -1;

			// The returned count is the number of rows read from the old table, including any rows
			// skipped above.
			return rows.Count;
		}

		/// <summary>
		/// Imports from a copy of the old file placed in the version folder, so File.Copy is the
		/// only access to the source file. The copy is opened read-write because CreateTable may
		/// add missing tables to it. Returns true only when every table imported and the savepoint
		/// was committed.
		/// </summary>
		static bool Import (string path, string versionDir)
		{
			string tmpFile = Path.Combine (versionDir, "Developer Portal.import");
			string point = null;
			int count;

			try {
				// Overwrites any copy left behind by an earlier attempt.
				File.Copy (path, tmpFile, true);

				using (var db = new SQLiteConnection (tmpFile, SQLiteOpenFlags.ReadWrite, true)) {
					var developers = new Dictionary<int, AppleDeveloper> ();
					var teams = new Dictionary<int, AppleTeam> ();

					// ensure the table(s) exist in case of a corrupted database
					db.CreateTable<AppleApp> ();
					db.CreateTable<AppleAppGroup> ();
					db.CreateTable<AppleCertificate> ();
					db.CreateTable<AppleDatabaseInfo> ();
					db.CreateTable<AppleDeveloper> ();
					db.CreateTable<AppleDevice> ();
					db.CreateTable<AppleMerchant> ();
					db.CreateTable<AppleProvisioningProfile> ();
					db.CreateTable<AppleRole> ();
					db.CreateTable<AppleShoebox> ();
					db.CreateTable<AppleTeam> ();
					db.CreateTable<AppleTeamMember> ();

					// Every insert into the live database shares this one savepoint, so a failure
					// in any table undoes the whole import.
					point = sqlite.SaveTransactionPoint ();

					// Developers and teams are imported first, because the remaining tables need
					// their key maps for remapping.
					if ((count = ImportDevelopers (db, developers)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = ImportTeams (db, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					// The remaining tables are imported one by one; each -1 rolls back to the
					// savepoint and reports failure.
					if ((count = Import<AppleApp> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleAppGroup> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleCertificate> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleDatabaseInfo> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleDevice> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleMerchant> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleProvisioningProfile> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleRole> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleShoebox> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					if ((count = Import<AppleTeamMember> (db, developers, teams)) == -1) {
						sqlite.RollbackTo (point);
						return false;
					}

					// Makes all the inserts since the savepoint permanent.
					sqlite.Commit ();
					point = null;
				}

				return true;
			} catch (UnauthorizedAccessException) {
				RollbackImport (point);
			} catch (DirectoryNotFoundException) {
				RollbackImport (point);
			} catch (FileNotFoundException) {
				RollbackImport (point);
			} catch (SQLiteException) {
				RollbackImport (point);
			} catch (IOException) {
				RollbackImport (point);
			} finally {
				// The temporary copy is deleted after success, after a failed table and after any
				// caught exception.
				if (File.Exists (tmpFile))
					File.Delete (tmpFile);
			}

			// Reached only when one of the listed exceptions was caught.
			return false;
		}

		static void RollbackImport (string point)
		{
			if (point != null)
				sqlite.RollbackTo (point);
		}

		/// <summary>
		/// Creates a table for each record type plus Z_METADATA and Z_PRIMARYKEY. It runs on every
		/// open, so it relies on CreateTable only adding tables that are missing, as the Import
		/// path does.
		/// </summary>
		static void CreateTables ()
		{
			// Create all of the tables!
			sqlite.CreateTable<AppleApp> ();
			sqlite.CreateTable<AppleAppGroup> ();
			sqlite.CreateTable<AppleCertificate> ();
			sqlite.CreateTable<AppleDatabaseInfo> ();
			sqlite.CreateTable<AppleDeveloper> ();
			sqlite.CreateTable<AppleDevice> ();
			sqlite.CreateTable<AppleMerchant> ();
			sqlite.CreateTable<AppleProvisioningProfile> ();
			sqlite.CreateTable<AppleRole> ();
			sqlite.CreateTable<AppleShoebox> ();
			sqlite.CreateTable<AppleTeam> ();
			sqlite.CreateTable<AppleMetaData> ();
			sqlite.CreateTable<ApplePrimaryKey> ();
			sqlite.CreateTable<AppleTeamMember> ();
		}

		static void CreateDatabase (string path)
		{
			sqlite = new SQLiteConnection (path, true);

			// set auto_vacuum pragma ("2" being "incremental")
			sqlite.ExecuteScalar<int> ("pragma auto_vacuum = 2");

			CreateTables ();
		}

		/// <summary>
		/// Entity names that a new database gets as Z_PRIMARYKEY rows and TableVersions entries;
		/// they are also the only names GetEntityName accepts.
		/// </summary>
		static readonly string[] PrimaryKeys = new string[] {
			"AppID", "ApplicationGroup", "Certificate", "DatabaseInfo", "Developer", "Device",
			"Merchant", "ProvisioningProfile", "Role", "ShoeboxID", "Team", "TeamMember"
		};

		/// <summary>
		/// Cache of Z_PRIMARYKEY rows keyed by Name, shared by every counter update. GetEntity
		/// keeps it in step with the table by inserting and caching a row together.
		/// </summary>
		static readonly Dictionary<string, ApplePrimaryKey> entities = new Dictionary<string, ApplePrimaryKey> ();
		/// <summary>
		/// Stored in the metadata plist as the string 1.0.
		/// </summary>
		static readonly Version DatabaseVersion = new Version (1, 0);

		/// <summary>
		/// Writes the single Z_METADATA row for a rebuilt database: a plist with the database
		/// version, an auto-vacuum level of 2 and a version of 1 for each entity name. It then
		/// writes one Z_PRIMARYKEY row per name. It runs before the entities cache is loaded.
		/// </summary>
		static void CreateMetadata ()
		{
			var dict = new PDictionary ();
			dict.Add ("DatabaseVersion", new PString (DatabaseVersion.ToString ()));
			dict.Add ("AutoVacuumLevel", new PNumber (2));

			var tableVersions = new PDictionary ();
			foreach (string name in PrimaryKeys)
				tableVersions.Add (name, new PNumber (1));

			dict.Add ("TableVersions", tableVersions);

			var metaData = new AppleMetaData ();
			metaData.PList = dict.ToByteArray (true);

			sqlite.Insert (metaData);

			foreach (string name in PrimaryKeys) {
				var primary = new ApplePrimaryKey {
					Name = name
				};

				sqlite.Insert (primary);
			}
		}

		/// <summary>
		/// Frees pages only when more than 20% of the file is on the free list. With 30 free pages
		/// out of 100, 30 / 100.0 is 0.3, so incremental_vacuum(30) releases all 30; with 10 free
		/// pages it does nothing. pagecount is a double so the division is not integer division,
		/// which would give 0 for any ratio below 1.
		/// </summary>
		internal static void Vacuum ()
		{
			lock (sqlite) {
				int freecount = sqlite.ExecuteScalar<int> ("pragma freelist_count");
				double pagecount = sqlite.ExecuteScalar<int> ("pragma page_count");

				if ((freecount / pagecount) > 0.2)
					sqlite.ExecuteScalar<object> (string.Format ("pragma incremental_vacuum ({0})", freecount));
			}
		}

		/// <summary>
		/// Returns the cached counter row for name. A name not yet cached gets a new row inserted
		/// and cached, so later calls reuse that row. It takes no lock of its own.
		/// </summary>
		static ApplePrimaryKey GetEntity (string name)
		{
			ApplePrimaryKey entity;

			if (entities.TryGetValue (name, out entity))
				return entity;

			entity = new ApplePrimaryKey {
				Name = name
			};

			sqlite.Insert (entity);
			entities.Add (entity.Name, entity);

			return entity;
		}

		/// <summary>
		/// Gets the EntityType of the named counter row, creating the row if needed, under the
		/// lock.
		/// </summary>
		internal static int GetEntityType (string name)
		{
			lock (sqlite) {
				return GetEntity (name).EntityType;
			}
		}

		/// <summary>
		/// Writes the counter row back and returns false when no row was updated; callers treat
		/// that as a failure and roll back.
		/// </summary>
		static bool Update (ApplePrimaryKey entity)
		{
			return sqlite.Update (entity) > 0;
		}

		/// <summary>
		/// Counts the matches first by turning select * into select count (*), then yields the
		/// results in pages of at most 64 using limit and offset. For 150 matches it queries 64
		/// rows at offset 0, 64 at offset 64 and 22 at offset 128. Nothing runs until enumeration
		/// starts, and the total is fixed before the first page is read.
		/// </summary>
		static IEnumerable<T> EnumerateItems<T> (string query, params object[] args) where T: new ()
		{
			int offset = 0;
			int count;

			lock (sqlite) {
				var cmd = sqlite.CreateCommand (query.Replace ("*", "count (*)"), args);
				count = cmd.ExecuteScalar<int> ();
			}

			while (offset < count) {
				int limit = Math.Min (count - offset, 64);
				List<T> items;

				// Each page takes the lock on its own, and the lock is released before items are
				// yielded, so a caller holding the enumeration open does not keep the connection
				// locked.
				lock (sqlite) {
					var cmd = sqlite.CreateCommand (query + " limit " + limit + " offset " + offset, args);
					items = cmd.ExecuteQuery<T> ();
				}

				foreach (var item in items)
					yield return item;

				offset += limit;
			}
		}

		/// <summary>
		/// Raised with a null sender; handlers receive the app through the event args.
		/// </summary>
		public static event EventHandler<AppleAppEventArgs> AppIdAdded;
		public static event EventHandler<AppleAppEventArgs> AppIdDeleted;
		public static event EventHandler<AppleAppEventArgs> AppIdUpdated;

		static void OnAppIdAdded (AppleApp app)
		{
			// The delegate is copied to a local first, so a handler removed by another thread
			// between the null test and the call cannot lead to invoking null.
			var handler = AppIdAdded;

			if (handler != null)
				handler (null, new AppleAppEventArgs (app));
		}

		static void OnAppIdDeleted (AppleApp app)
		{
			var handler = AppIdDeleted;

			if (handler != null)
				handler (null, new AppleAppEventArgs (app));
		}

		static void OnAppIdUpdated (AppleApp app)
		{
			var handler = AppIdUpdated;

			if (handler != null)
				handler (null, new AppleAppEventArgs (app));
		}

		/// <summary>
		/// Returns false, with no event, if an app with the same Id is already stored or if the
		/// insert or the counter update fails; on failure the savepoint is rolled back so neither
		/// write survives. The Contains test runs under the same lock as the insert, so two threads
		/// cannot both pass it for the same Id.
		/// </summary>
		internal static bool Add (AppleApp app)
		{
			lock (sqlite) {
				if (Contains (app))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (app) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("AppID");

				// app.PrimaryKey, read after the insert, becomes the AppID entity's Max.
				entity.Max = app.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			// Fired after the lock is released.
			OnAppIdAdded (app);

			return true;
		}

		/// <summary>
		/// Matches on the app Id column and returns true only when exactly one row matches.
		/// </summary>
		public static bool Contains (AppleApp app)
		{
			lock (sqlite) {
				return sqlite.Query<AppleApp> ("select 1 from ZAPPID where ZAPPIDID = ?", app.Id).Count == 1;
			}
		}

		public static bool Delete (AppleApp app)
		{
			// A PrimaryKey of 0 marks an object that was never stored, so it is rejected without
			// touching the database.
			if (app.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleApp> (app.PrimaryKey);
			}

			// The event fires only when a row was actually removed.
			if (rows > 0) {
				OnAppIdDeleted (app);
				return true;
			}

			return false;
		}

		internal static AppleApp GetAppIdById (string id)
		{
			lock (sqlite) {
				// limit 1 with FirstOrDefault returns null when no app has this Id.
				return sqlite.Query<AppleApp> ("select * from ZAPPID where ZAPPIDID = ? limit 1", id).FirstOrDefault ();
			}
		}

		internal static AppleApp GetAppIdByPrimaryKey (int pk)
		{
			lock (sqlite) {
				return sqlite.Query<AppleApp> ("select * from ZAPPID where Z_PK = ? limit 1", pk).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleApp> GetAppIds (AppleTeam team, string platform, string bundleId)
		{
			lock (sqlite) {
				// The lock here covers only creating the lazy iterator; EnumerateItems locks again
				// for each query once enumeration starts.
				return EnumerateItems<AppleApp> ("select * from ZAPPID where ZTEAM = ? and ZAPPIDPLATFORM = ? and ZIDENTIFIER = ?", team.PrimaryKey, platform, bundleId);
			}
		}

		public static IEnumerable<AppleApp> GetAppIds (string platform, string bundleId)
		{
			lock (sqlite) {
				return EnumerateItems<AppleApp> ("select * from ZAPPID where ZAPPIDPLATFORM = ? and ZIDENTIFIER = ?", platform, bundleId);
			}
		}

		public static IEnumerable<AppleApp> GetAppIds (AppleTeam team, string platform)
		{
			lock (sqlite) {
				return EnumerateItems<AppleApp> ("select * from ZAPPID where ZTEAM = ? and ZAPPIDPLATFORM = ?", team.PrimaryKey, platform);
			}
		}

		public static IEnumerable<AppleApp> GetAppIds (string platform)
		{
			lock (sqlite) {
				// Only this overload lowercases the platform before binding it; the other
				// overloads bind the value as given.
				return EnumerateItems<AppleApp> ("select * from ZAPPID where ZAPPIDPLATFORM = ?", platform.ToLowerInvariant ());
			}
		}

		public static IEnumerable<AppleApp> GetAppIds (AppleTeam team)
		{
			return EnumerateItems<AppleApp> ("select * from ZAPPID where ZTEAM = ?", team.PrimaryKey);
		}

		/// <summary>
		/// Rewrites the stored row by primary key. Returns false, with no event, for key 0 or when
		/// no row matched.
		/// </summary>
		internal static bool Update (AppleApp app)
		{
			if (app.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (app);
			}

			if (rows > 0) {
				OnAppIdUpdated (app);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleCertificateEventArgs> CertificateAdded;
		public static event EventHandler<AppleCertificateEventArgs> CertificateDeleted;
		public static event EventHandler<AppleCertificateEventArgs> CertificateUpdated;

		static void OnCertificateAdded (AppleCertificate certificate)
		{
			var handler = CertificateAdded;

			if (handler != null)
				handler (null, new AppleCertificateEventArgs (certificate));
		}

		static void OnCertificateDeleted (AppleCertificate certificate)
		{
			var handler = CertificateDeleted;

			if (handler != null)
				handler (null, new AppleCertificateEventArgs (certificate));
		}

		static void OnCertificateUpdated (AppleCertificate certificate)
		{
			var handler = CertificateUpdated;

			if (handler != null)
				handler (null, new AppleCertificateEventArgs (certificate));
		}

		/// <summary>
		/// Same steps as adding an app: the duplicate test by Id, insert and Certificate counter
		/// update all happen under one lock and one savepoint.
		/// </summary>
		internal static bool Add (AppleCertificate certificate)
		{
			lock (sqlite) {
				if (Contains (certificate))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (certificate) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Certificate");

				entity.Max = certificate.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnCertificateAdded (certificate);

			return true;
		}

		public static bool Contains (AppleCertificate certificate)
		{
			lock (sqlite) {
				return sqlite.Query<AppleCertificate> ("select 1 from ZCERTIFICATE where ZCERTIFICATEID = ?", certificate.Id).Count == 1;
			}
		}

		public static bool Delete (AppleCertificate certificate)
		{
			if (certificate.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleCertificate> (certificate.PrimaryKey);
			}

			if (rows > 0) {
				OnCertificateDeleted (certificate);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns null when no certificate has this serial number.
		/// </summary>
		public static AppleCertificate GetCertificateBySerialNumber (string serialNumber)
		{
			lock (sqlite) {
				return sqlite.Query<AppleCertificate> ("select * from ZCERTIFICATE where ZSERIALNUMBER = ? limit 1", serialNumber).FirstOrDefault ();
			}
		}

		public static AppleCertificate GetCertificateById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleCertificate> ("select * from ZCERTIFICATE where ZCERTIFICATEID = ? limit 1", id).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleCertificate> GetCertificates (AppleTeam team)
		{
			return EnumerateItems<AppleCertificate> ("select * from ZCERTIFICATE where ZTEAM = ?", team.PrimaryKey);
		}

		/// <summary>
		/// Adds or updates each certificate, matched by Id. Each one is stamped with the team's
		/// key. One that is already cached takes the cached PrimaryKey, so Update rewrites that row
		/// instead of inserting a new one; the others go through Add. The results of Update and Add
		/// are not checked, and each call locks separately, so the batch does not succeed or fail
		/// as one unit.
		/// </summary>
		public static void AddOrUpdateCertificates (IEnumerable<AppleCertificate> certificates, AppleTeam team)
		{
			foreach (AppleCertificate certificate in certificates) {
				certificate.ZTeam = team.PrimaryKey;
				
				var cachedCertificate = GetCertificateById (certificate.Id);
				if (cachedCertificate != null) {
					certificate.PrimaryKey = cachedCertificate.PrimaryKey;
					Update (certificate);
				} else {
					Add (certificate);
				}
			}
		}

		internal static bool Update (AppleCertificate certificate)
		{
			if (certificate.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (certificate);
			}

			if (rows > 0) {
				OnCertificateUpdated (certificate);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Unlike the other record kinds, there is no duplicate test and no event; only the insert
		/// and the DatabaseInfo counter update run under the savepoint.
		/// </summary>
		internal static bool Add (AppleDatabaseInfo info)
		{
			lock (sqlite) {
				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (info) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("DatabaseInfo");

				entity.Max = info.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			return true;
		}

		internal static bool Delete (AppleDatabaseInfo info)
		{
			if (info.PrimaryKey == 0)
				return false;

			lock (sqlite) {
				return sqlite.Delete<AppleDatabaseInfo> (info.PrimaryKey) > 0;
			}
		}

		/// <summary>
		/// Has no key-0 check and raises no event; returns true when a row was updated.
		/// </summary>
		internal static bool Update (AppleDatabaseInfo info)
		{
			lock (sqlite) {
				return sqlite.Update (info) > 0;
			}
		}

		public static event EventHandler<AppleDeveloperEventArgs> DeveloperAdded;
		public static event EventHandler<AppleDeveloperEventArgs> DeveloperDeleted;
		public static event EventHandler<AppleDeveloperEventArgs> DeveloperUpdated;

		static void OnDeveloperAdded (AppleDeveloper developer)
		{
			var handler = DeveloperAdded;

			if (handler != null)
				handler (null, new AppleDeveloperEventArgs (developer));
		}

		static void OnDeveloperDeleted (AppleDeveloper developer)
		{
			var handler = DeveloperDeleted;

			if (handler != null)
				handler (null, new AppleDeveloperEventArgs (developer));
		}

		static void OnDeveloperUpdated (AppleDeveloper developer)
		{
			var handler = DeveloperUpdated;

			if (handler != null)
				handler (null, new AppleDeveloperEventArgs (developer));
		}

		/// <summary>
		/// Duplicates are detected by developer Id before inserting, under the same lock.
		/// </summary>
		internal static bool Add (AppleDeveloper developer)
		{
			lock (sqlite) {
				if (Contains (developer))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (developer) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Developer");

				entity.Max = developer.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnDeveloperAdded (developer);

			return true;
		}

		public static bool Contains (AppleDeveloper developer)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDeveloper> ("select 1 from ZDEVELOPER where ZDEVELOPERID = ?", developer.Id).Count == 1;
			}
		}

		/// <summary>
		/// Removes the developer and all of its roles under one savepoint, so if the developer
		/// delete fails the roles come back too. The individual role deletes are not checked.
		/// </summary>
		public static bool Delete (AppleDeveloper developer)
		{
			if (developer.PrimaryKey == 0)
				return false;

			List<AppleRole> roles;

			lock (sqlite) {
				var point = sqlite.SaveTransactionPoint ();

				// Note: Delete roles because we won't get teams an individual developer is a member of if we don't
				roles = GetRoles (developer).ToList ();
				// The roles were loaded with ToList above, inside the lock, so deleting them here
				// cannot disturb the paged reads.
				foreach (var role in roles)
					sqlite.Delete<AppleRole> (role.PrimaryKey);

				if (sqlite.Delete<AppleDeveloper> (developer.PrimaryKey) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			// DeveloperDeleted fires first, followed by one RoleDeleted for each removed role, all
			// after the lock is released.
			OnDeveloperDeleted (developer);

			// Send a role deleted msg for each role deleted
			foreach (var role in roles)
				OnRoleDeleted (role);

			return true;
		}

		public static AppleDeveloper GetDeveloperById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDeveloper> ("select * from ZDEVELOPER where ZDEVELOPERID = ? limit 1", id).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Looks a developer up by PersonId, the value GetTeamMember matches against team members.
		/// </summary>
		internal static AppleDeveloper GetDeveloperByPersonId (int person)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDeveloper> ("select * from ZDEVELOPER where ZPERSONID = ? limit 1", person).FirstOrDefault ();
			}
		}

		internal static AppleDeveloper GetDeveloperByPrimaryKey (int pk)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDeveloper> ("select * from ZDEVELOPER where Z_PK = ? limit 1", pk).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Pages through every stored developer.
		/// </summary>
		public static IEnumerable<AppleDeveloper> GetDevelopers ()
		{
			return EnumerateItems<AppleDeveloper> ("select * from ZDEVELOPER");
		}

		public static bool Update (AppleDeveloper developer)
		{
			if (developer.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (developer);
			}

			if (rows > 0) {
				OnDeveloperUpdated (developer);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleTeamMemberEventArgs> TeamMemberAdded;
		public static event EventHandler<AppleTeamMemberEventArgs> TeamMemberDeleted;
		public static event EventHandler<AppleTeamMemberEventArgs> TeamMemberUpdated;

		static void OnTeamMemberAdded (AppleTeamMember teamMember)
		{
			var handler = TeamMemberAdded;

			if (handler != null)
				handler (null, new AppleTeamMemberEventArgs (teamMember));
		}

		static void OnTeamMemberDeleted (AppleTeamMember teamMember)
		{
			var handler = TeamMemberDeleted;

			if (handler != null)
				handler (null, new AppleTeamMemberEventArgs (teamMember));
		}

		static void OnTeamMemberUpdated (AppleTeamMember teamMember)
		{
			var handler = TeamMemberUpdated;

			if (handler != null)
				handler (null, new AppleTeamMemberEventArgs (teamMember));
		}

		/// <summary>
		/// Duplicates are detected by TeamMemberId, not by primary key.
		/// </summary>
		internal static bool Add (AppleTeamMember teamMember)
		{
			lock (sqlite) {
				if (Contains (teamMember))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (teamMember) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("TeamMember");

				entity.Max = teamMember.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnTeamMemberAdded (teamMember);

			return true;
		}

		public static bool Contains (AppleTeamMember teamMember)
		{
			lock (sqlite) {
				// Returns true only when exactly one member row has this TeamMemberId.
				return sqlite.Query<AppleTeamMember> ("select 1 from ZTEAMMEMBER where ZTEAMMEMBERID = ?", teamMember.TeamMemberId).Count == 1;
			}
		}

		public static bool Delete (AppleTeamMember teamMember)
		{
			if (teamMember.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleTeamMember> (teamMember.PrimaryKey);
			}

			if (rows > 0) {
				OnTeamMemberDeleted (teamMember);
				return true;
			}

			return false;
		}

		internal static AppleTeamMember GetTeamMemberById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleTeamMember> ("select * from ZTEAMMEMBER where ZTEAMMEMBERID = ? limit 1", id).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleTeamMember> GetTeamMembers (AppleTeam team)
		{
			return EnumerateItems<AppleTeamMember>("select * from ZTEAMMEMBER where ZTEAM = ?", team.PrimaryKey);
		}

		/// <summary>
		/// Matches the team by its primary key and the developer by PersonId, not by the
		/// developer's primary key, and returns null when there is no such member.
		/// </summary>
		public static AppleTeamMember GetTeamMember (AppleTeam team, AppleDeveloper developer)
		{
			lock (sqlite) {
				return sqlite.Query<AppleTeamMember> ("select * from ZTEAMMEMBER where ZTEAM = ? and ZPERSONID = ? limit 1", team.PrimaryKey, developer.PersonId).FirstOrDefault ();
			}
		}

		internal static bool Update (AppleTeamMember teamMember)
		{
			if (teamMember.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (teamMember);
			}

			if (rows > 0) {
				OnTeamMemberUpdated (teamMember);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleDeviceEventArgs> DeviceAdded;
		public static event EventHandler<AppleDeviceEventArgs> DeviceDeleted;
		public static event EventHandler<AppleDeviceEventArgs> DeviceUpdated;

		static void OnDeviceAdded (AppleDevice device)
		{
			var handler = DeviceAdded;

			if (handler != null)
				handler (null, new AppleDeviceEventArgs (device));
		}

		static void OnDeviceDeleted (AppleDevice device)
		{
			var handler = DeviceDeleted;

			if (handler != null)
				handler (null, new AppleDeviceEventArgs (device));
		}

		static void OnDeviceUpdated (AppleDevice device)
		{
			var handler = DeviceUpdated;

			if (handler != null)
				handler (null, new AppleDeviceEventArgs (device));
		}

		/// <summary>
		/// Duplicates are detected by device Id before the insert and the Device counter update.
		/// </summary>
		internal static bool Add (AppleDevice device)
		{
			lock (sqlite) {
				if (Contains (device))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (device) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Device");

				entity.Max = device.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnDeviceAdded (device);

			return true;
		}

		public static bool Contains (AppleDevice device)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDevice> ("select 1 from ZDEVICE where ZDEVICEID = ?", device.Id).Count == 1;
			}
		}

		public static bool Delete (AppleDevice device)
		{
			if (device.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				// Deletes by primary key; the event fires only when a row was removed.
				rows = sqlite.Delete<AppleDevice> (device.PrimaryKey);
			}

			if (rows > 0) {
				OnDeviceDeleted (device);
				return true;
			}

			return false;
		}

		internal static AppleDevice GetDeviceById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleDevice> ("select * from ZDEVICE where ZDEVICEID = ? limit 1", id).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Pages through the devices whose ZTEAM equals the team's primary key.
		/// </summary>
		public static IEnumerable<AppleDevice> GetDevices (AppleTeam team)
		{
			return EnumerateItems<AppleDevice> ("select * from ZDEVICE where ZTEAM = ?", team.PrimaryKey);
		}

		internal static bool Update (AppleDevice device)
		{
			if (device.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (device);
			}

			if (rows > 0) {
				OnDeviceUpdated (device);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleProvisioningProfileEventArgs> ProvisioningProfileAdded;
		public static event EventHandler<AppleProvisioningProfileEventArgs> ProvisioningProfileDeleted;
		public static event EventHandler<AppleProvisioningProfileEventArgs> ProvisioningProfileUpdated;

		static void OnProvisioningProfileAdded (AppleProvisioningProfile profile)
		{
			var handler = ProvisioningProfileAdded;

			if (handler != null)
				handler (null, new AppleProvisioningProfileEventArgs (profile));
		}

		static void OnProvisioningProfileDeleted (AppleProvisioningProfile profile)
		{
			var handler = ProvisioningProfileDeleted;

			if (handler != null)
				handler (null, new AppleProvisioningProfileEventArgs (profile));
		}

		static void OnProvisioningProfileUpdated (AppleProvisioningProfile profile)
		{
			var handler = ProvisioningProfileUpdated;

			if (handler != null)
				handler (null, new AppleProvisioningProfileEventArgs (profile));
		}

		/// <summary>
		/// Duplicates are detected by profile Id before the insert and the ProvisioningProfile
		/// counter update.
		/// </summary>
		internal static bool Add (AppleProvisioningProfile profile)
		{
			lock (sqlite) {
				if (Contains (profile))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (profile) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("ProvisioningProfile");

				entity.Max = profile.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnProvisioningProfileAdded (profile);

			return true;
		}

		public static bool Contains (AppleProvisioningProfile profile)
		{
			lock (sqlite) {
				return sqlite.Query<AppleProvisioningProfile> ("select 1 from ZPROVISIONINGPROFILE where ZPROVISIONINGPROFILEID = ?", profile.Id).Count == 1;
			}
		}

		public static bool Delete (AppleProvisioningProfile profile)
		{
			if (profile.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleProvisioningProfile> (profile.PrimaryKey);
			}

			if (rows > 0) {
				OnProvisioningProfileDeleted (profile);
				return true;
			}

			return false;
		}

		internal static AppleProvisioningProfile GetProvisioningProfileById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZPROVISIONINGPROFILEID = ? limit 1", id).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Looks a profile up by platform and UUID, returning null when none matches.
		/// </summary>
		public static AppleProvisioningProfile GetProvisioningProfile (string platform, string uuid)
		{
			lock (sqlite) {
				return sqlite.Query<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZPROPROPLATFORM = ? and ZUUID = ? limit 1", platform, uuid).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleProvisioningProfile> GetProvisioningProfiles (string platform, bool includeExpired)
		{
			// Without includeExpired, only profiles whose expiry date is after the current local
			// time, passed as a query parameter, are returned.
			if (!includeExpired)
				return EnumerateItems<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZPROPROPLATFORM = ? and ZDATEEXPIRE > ?", platform, DateTime.Now);

			return EnumerateItems<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZPROPROPLATFORM = ?", platform);
		}

		public static IEnumerable<AppleProvisioningProfile> GetProvisioningProfiles (AppleApp app)
		{
			// Matches on both the app's key and its ZTeam, so only profiles in the app's team are
			// returned.
			return EnumerateItems<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZAPPID = ? and ZTEAM = ?", app.PrimaryKey, app.ZTeam);
		}

		public static IEnumerable<AppleProvisioningProfile> GetProvisioningProfiles (AppleTeam team)
		{
			return EnumerateItems<AppleProvisioningProfile> ("select * from ZPROVISIONINGPROFILE where ZTEAM = ?", team.PrimaryKey);
		}

		/// <summary>
		/// Reads installed profiles from disk, not from the database. It first tries the file named
		/// uuid plus the platform's extension in ProfileDirectory. Failing that, it scans every
		/// installed provision, expired ones included, for a matching Uuid, and returns null if
		/// none matches.
		/// </summary>
		public static MobileProvision GetMobileProvision (MobileProvisionPlatform platform, string uuid)
		{
			string extension = MobileProvision.GetFileExtension (platform);
			string path = Path.Combine (MobileProvision.ProfileDirectory, uuid + extension);

			if (File.Exists (path))
				return MobileProvision.LoadFromFile (path);

			return MobileProvision.GetAllInstalledProvisions (platform, true).FirstOrDefault (x => x.Uuid == uuid);
		}

		public static IList<MobileProvision> GetMobileProvisions (MobileProvisionPlatform platform, bool includeExpired)
		{
			return MobileProvision.GetAllInstalledProvisions (platform, includeExpired);
		}

		public static IList<MobileProvision> GetMobileProvisions (MobileProvisionPlatform platform)
		{
			// Expired profiles are left out.
			return GetMobileProvisions (platform, false);
		}

		internal static bool Update (AppleProvisioningProfile profile)
		{
			if (profile.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (profile);
			}

			if (rows > 0) {
				OnProvisioningProfileUpdated (profile);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleRoleEventArgs> RoleAdded;
		public static event EventHandler<AppleRoleEventArgs> RoleDeleted;
		public static event EventHandler<AppleRoleEventArgs> RoleUpdated;

		static void OnRoleAdded (AppleRole role)
		{
			var handler = RoleAdded;

			if (handler != null)
				handler (null, new AppleRoleEventArgs (role));
		}

		static void OnRoleDeleted (AppleRole role)
		{
			var handler = RoleDeleted;

			if (handler != null)
				handler (null, new AppleRoleEventArgs (role));
		}

		static void OnRoleUpdated (AppleRole role)
		{
			var handler = RoleUpdated;

			if (handler != null)
				handler (null, new AppleRoleEventArgs (role));
		}

		/// <summary>
		/// Duplicates are detected by the developer, team and role-name triple checked in Contains.
		/// </summary>
		internal static bool Add (AppleRole role)
		{
			lock (sqlite) {
				if (Contains (role))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (role) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Role");

				entity.Max = role.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnRoleAdded (role);

			return true;
		}

		public static bool Contains (AppleRole role)
		{
			lock (sqlite) {
				// A role is identified by developer key, team key and role name together.
				return sqlite.Query<AppleRole> ("select 1 from ZROLE where ZDEVELOPER = ? and ZTEAM = ? and ZROLE = ?", role.ZDeveloper, role.ZTeam, role.Role).Count == 1;
			}
		}

		public static bool Delete (AppleRole role)
		{
			if (role.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleRole> (role.PrimaryKey);
			}

			if (rows > 0) {
				OnRoleDeleted (role);
				return true;
			}

			return false;
		}

		public static AppleRole GetRole (AppleDeveloper developer, AppleTeam team, string role)
		{
			lock (sqlite) {
				return sqlite.Query<AppleRole> ("select * from ZROLE where ZDEVELOPER = ? and ZTEAM = ? and ZROLE = ? limit 1", developer.PrimaryKey, team.PrimaryKey, role).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Returns a fully loaded list from a single query instead of a paged enumeration, so the
		/// lock covers the whole read.
		/// </summary>
		public static IEnumerable<AppleRole> GetRoles (AppleDeveloper developer, AppleTeam team)
		{
			lock (sqlite) {
				return sqlite.Query<AppleRole> ("select * from ZROLE where ZDEVELOPER = ? and ZTEAM = ?", developer.PrimaryKey, team.PrimaryKey);
			}
		}

		public static IEnumerable<AppleRole> GetRoles (AppleDeveloper developer)
		{
			// Used by Delete(AppleDeveloper) to find the roles to remove.
			return EnumerateItems<AppleRole> ("select * from ZROLE where ZDEVELOPER = ?", developer.PrimaryKey);
		}

		public static IEnumerable<AppleRole> GetRoles (AppleTeam team)
		{
			return EnumerateItems<AppleRole> ("select * from ZROLE where ZTEAM = ?", team.PrimaryKey);
		}

		internal static bool Update (AppleRole role)
		{
			if (role.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (role);
			}

			if (rows > 0) {
				OnRoleUpdated (role);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleAppGroupEventArgs> AppGroupAdded;
		public static event EventHandler<AppleAppGroupEventArgs> AppGroupDeleted;
		public static event EventHandler<AppleAppGroupEventArgs> AppGroupUpdated;

		static void OnAppGroupAdded (AppleAppGroup group)
		{
			var handler = AppGroupAdded;

			if (handler != null)
				handler (null, new AppleAppGroupEventArgs (group));
		}

		static void OnAppGroupDeleted (AppleAppGroup group)
		{
			var handler = AppGroupDeleted;

			if (handler != null)
				handler (null, new AppleAppGroupEventArgs (group));
		}

		static void OnAppGroupUpdated (AppleAppGroup group)
		{
			var handler = AppGroupUpdated;

			if (handler != null)
				handler (null, new AppleAppGroupEventArgs (group));
		}

		/// <summary>
		/// Duplicates are detected by group Id before the insert.
		/// </summary>
		internal static bool Add (AppleAppGroup group)
		{
			lock (sqlite) {
				if (Contains (group))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (group) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				// GetEntity inserts and caches a counter row named ApplicationGroup the first time, if
				// none was loaded.
				var entity = GetEntity ("ApplicationGroup");

				entity.Max = group.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnAppGroupAdded (group);

			return true;
		}

		public static bool Contains (AppleAppGroup group)
		{
			lock (sqlite) {
				// The ZAPPLICATIONGROUP column is matched against the group's Id.
				return sqlite.Query<AppleAppGroup> ("select 1 from ZAPPLICATIONGROUP where ZAPPLICATIONGROUP = ?", group.Id).Count == 1;
			}
		}

		public static bool Delete (AppleAppGroup group)
		{
			if (group.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleAppGroup> (group.PrimaryKey);
			}

			if (rows > 0) {
				OnAppGroupDeleted (group);
				return true;
			}

			return false;
		}

		internal static AppleAppGroup GetApplicationGroupById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleAppGroup> ("select * from ZAPPLICATIONGROUP where ZAPPLICATIONGROUP = ? limit 1", id).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleAppGroup> GetApplicationGroups (AppleTeam team)
		{
			return EnumerateItems<AppleAppGroup> ("select * from ZAPPLICATIONGROUP where ZTEAM = ?", team.PrimaryKey);
		}

		internal static bool Update (AppleAppGroup group)
		{
			if (group.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (group);
			}

			if (rows > 0) {
				OnAppGroupUpdated (group);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleMerchantEventArgs> MerchantAdded;
		public static event EventHandler<AppleMerchantEventArgs> MerchantDeleted;
		public static event EventHandler<AppleMerchantEventArgs> MerchantUpdated;

		static void OnMerchantAdded (AppleMerchant merchant)
		{
			var handler = MerchantAdded;

			if (handler != null)
				handler (null, new AppleMerchantEventArgs (merchant));
		}

		static void OnMerchantDeleted (AppleMerchant merchant)
		{
			var handler = MerchantDeleted;

			if (handler != null)
				handler (null, new AppleMerchantEventArgs (merchant));
		}

		static void OnMerchantUpdated (AppleMerchant merchant)
		{
			var handler = MerchantUpdated;

			if (handler != null)
				handler (null, new AppleMerchantEventArgs (merchant));
		}

		/// <summary>
		/// Duplicates are detected by merchant Id before the insert and the Merchant counter
		/// update.
		/// </summary>
		internal static bool Add (AppleMerchant merchant)
		{
			lock (sqlite) {
				if (Contains (merchant))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (merchant) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Merchant");

				entity.Max = merchant.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnMerchantAdded (merchant);

			return true;
		}

		public static bool Contains (AppleMerchant merchant)
		{
			lock (sqlite) {
				return sqlite.Query<AppleMerchant> ("select 1 from ZMERCHANT where ZMERCHANTID = ?", merchant.Id).Count == 1;
			}
		}

		public static bool Delete (AppleMerchant merchant)
		{
			if (merchant.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleMerchant> (merchant.PrimaryKey);
			}

			if (rows > 0) {
				OnMerchantDeleted (merchant);
				return true;
			}

			return false;
		}

		internal static AppleMerchant GetMerchantById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleMerchant> ("select * from ZMERCHANT where ZMERCHANTID = ? limit 1", id).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleMerchant> GetMerchants (AppleTeam team)
		{
			// Pages through the merchants whose ZTEAM equals the team's primary key.
			return EnumerateItems<AppleMerchant> ("select * from ZMERCHANT where ZTEAM = ?", team.PrimaryKey);
		}

		internal static bool Update (AppleMerchant merchant)
		{
			if (merchant.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (merchant);
			}

			if (rows > 0) {
				OnMerchantUpdated (merchant);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleShoeboxEventArgs> ShoeboxAdded;
		public static event EventHandler<AppleShoeboxEventArgs> ShoeboxDeleted;
		public static event EventHandler<AppleShoeboxEventArgs> ShoeboxUpdated;

		static void OnShoeboxAdded (AppleShoebox shoebox)
		{
			var handler = ShoeboxAdded;

			if (handler != null)
				handler (null, new AppleShoeboxEventArgs (shoebox));
		}

		static void OnShoeboxDeleted (AppleShoebox shoebox)
		{
			var handler = ShoeboxDeleted;

			if (handler != null)
				handler (null, new AppleShoeboxEventArgs (shoebox));
		}

		static void OnShoeboxUpdated (AppleShoebox shoebox)
		{
			var handler = ShoeboxUpdated;

			if (handler != null)
				handler (null, new AppleShoeboxEventArgs (shoebox));
		}

		/// <summary>
		/// The counter name ShoeboxID matches its PrimaryKeys entry.
		/// </summary>
		internal static bool Add (AppleShoebox shoebox)
		{
			lock (sqlite) {
				if (Contains (shoebox))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (shoebox) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("ShoeboxID");

				entity.Max = shoebox.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnShoeboxAdded (shoebox);

			return true;
		}

		public static bool Contains (AppleShoebox shoebox)
		{
			lock (sqlite) {
				// A shoebox counts as stored per team and Id pair, so the same Id can be added
				// under different teams.
				return sqlite.Query<AppleShoebox> ("select 1 from ZSHOEBOXID where ZTEAM = ? and ZSHOEBOXID = ?", shoebox.ZTeam, shoebox.Id).Count == 1;
			}
		}

		public static bool Delete (AppleShoebox shoebox)
		{
			if (shoebox.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Delete<AppleShoebox> (shoebox.PrimaryKey);
			}

			if (rows > 0) {
				OnShoeboxDeleted (shoebox);
				return true;
			}

			return false;
		}

		internal static AppleShoebox GetShoeboxById (string id)
		{
			lock (sqlite) {
				// Matches the Id alone, so when several teams share an Id it returns whichever row
				// the query yields first.
				return sqlite.Query<AppleShoebox> ("select * from ZSHOEBOXID where ZSHOEBOXID = ? limit 1", id).FirstOrDefault ();
			}
		}

		public static IEnumerable<AppleShoebox> GetShoeboxes (AppleTeam team)
		{
			return EnumerateItems<AppleShoebox> ("select * from ZSHOEBOXID where ZTEAM = ?", team.PrimaryKey);
		}

		public static IEnumerable<AppleShoebox> GetAllShoeboxes ()
		{
			// Pages through the shoeboxes of every team.
			return EnumerateItems<AppleShoebox> ("select * from ZSHOEBOXID");
		}

		internal static bool Update (AppleShoebox shoebox)
		{
			if (shoebox.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (shoebox);
			}

			if (rows > 0) {
				OnShoeboxUpdated (shoebox);
				return true;
			}

			return false;
		}

		public static event EventHandler<AppleTeamEventArgs> TeamAdded;
		public static event EventHandler<AppleTeamEventArgs> TeamDeleted;
		public static event EventHandler<AppleTeamEventArgs> TeamUpdated;

		static void OnTeamAdded (AppleTeam team)
		{
			var handler = TeamAdded;

			if (handler != null)
				handler (null, new AppleTeamEventArgs (team));
		}

		static void OnTeamDeleted (AppleTeam team)
		{
			var handler = TeamDeleted;

			if (handler != null)
				handler (null, new AppleTeamEventArgs (team));
		}

		static void OnTeamUpdated (AppleTeam team)
		{
			var handler = TeamUpdated;

			if (handler != null)
				handler (null, new AppleTeamEventArgs (team));
		}

		/// <summary>
		/// Duplicates are detected by team Id before the insert and the Team counter update.
		/// </summary>
		internal static bool Add (AppleTeam team)
		{
			lock (sqlite) {
				if (Contains (team))
					return false;

				var point = sqlite.SaveTransactionPoint ();
				if (sqlite.Insert (team) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				var entity = GetEntity ("Team");

				entity.Max = team.PrimaryKey;

				if (!Update (entity)) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnTeamAdded (team);

			return true;
		}

		public static bool Contains (AppleTeam team)
		{
			lock (sqlite) {
				return sqlite.Query<AppleTeam> ("select 1 from ZTEAM where ZTEAMID = ?", team.Id).Count == 1;
			}
		}

		/// <summary>
		/// Removes the team and all of its roles under one savepoint, so if the team delete fails
		/// the roles come back too. TeamDeleted fires before the RoleDeleted events, after the lock
		/// is released.
		/// </summary>
		public static bool Delete (AppleTeam team)
		{
			if (team.PrimaryKey == 0)
				return false;

			List<AppleRole> roles;

			lock (sqlite) {
				var point = sqlite.SaveTransactionPoint ();

				// Note: Delete roles because we won't get teams an individual developer is a member of if we don't
				roles = GetRoles (team).ToList ();
				// The roles were loaded with ToList above, inside the lock, before any of them is
				// deleted.
				foreach (var role in roles)
					sqlite.Delete<AppleRole> (role.PrimaryKey);

				if (sqlite.Delete<AppleTeam> (team.PrimaryKey) == 0) {
					sqlite.RollbackTo (point);
					return false;
				}

				sqlite.Commit ();
			}

			OnTeamDeleted (team);

			// Send a role deleted msg for each role deleted
			foreach (var role in roles)
				OnRoleDeleted (role);

			return true;
		}

		public static AppleTeam GetTeamById (string id)
		{
			lock (sqlite) {
				return sqlite.Query<AppleTeam> ("select * from ZTEAM where ZTEAMID = ? limit 1", id).FirstOrDefault ();
			}
		}

		internal static AppleTeam GetTeamByPrimaryKey (int pk)
		{
			lock (sqlite) {
				return sqlite.Query<AppleTeam> ("select * from ZTEAM where Z_PK = ? limit 1", pk).FirstOrDefault ();
			}
		}

		/// <summary>
		/// The lock is held for the whole enumeration, across each yield, until the loop ends or
		/// the enumerator is disposed. A role whose team row is missing yields null.
		/// </summary>
		public static IEnumerable<AppleTeam> GetTeams (IEnumerable<AppleRole> roles)
		{
			lock (sqlite) {
				foreach (var role in roles)
					yield return GetTeamByPrimaryKey (role.ZTeam);
			}
		}

		public static IEnumerable<AppleTeam> GetTeams ()
		{
			// Pages through every stored team.
			return EnumerateItems<AppleTeam> ("select * from ZTEAM");
		}

		/// <summary>
		/// Rewrites the team row by primary key and raises TeamUpdated only when a row changed.
		/// </summary>
		internal static bool Update (AppleTeam team)
		{
			if (team.PrimaryKey == 0)
				return false;

			int rows;

			lock (sqlite) {
				rows = sqlite.Update (team);
			}

			if (rows > 0) {
				OnTeamUpdated (team);
				return true;
			}

			return false;
		}
	}
}
