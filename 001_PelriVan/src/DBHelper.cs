using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace PelriVan;

/// <summary>
/// Local SQLite database access. The connection/command/reader live in an
/// ExecutionContext scope (AsyncLocal), so UI-thread sync calls and concurrent
/// background (Task.Run) sync work each get their own isolated state instead of
/// sharing/clobbering a global connection. Wrap DB access in `using (DBHelper.NewScope())`.
/// The database is SQLCipher-encrypted with the password supplied by KeyProvider.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
internal static class DBHelper
{
    public static readonly int curDBVer = 1;

    /// <summary>
    /// Absolute path of the local SQLite file. Must be set before the database is
    /// first used.
    /// </summary>
    public static string DbPath { get; set; } = "";

    /// <summary>
    /// URI parameters that select the SQLCipher 4 scheme of SQLite3 Multiple Ciphers, whose own
    /// default scheme is another one.
    /// </summary>
    private const string CipherUri = "?cipher=sqlcipher&legacy=4";

    static DBHelper()
    {
        // Install the SQLite3 Multiple Ciphers (sqlite3mc) provider, which provides
        // full SQLite plus encryption (Key/PRAGMA key) for Microsoft.Data.Sqlite.
        SQLitePCL.raw.SetProvider(new SQLite3Provider_sqlite3mc());
    }

    /// <summary>Callback for DB errors (avoids DBHelper depending on the logger/UI).</summary>
    public static Action<string>? ErrorSink { get; set; }

    /// <summary>
    /// Supplies the SQLCipher key for the local database. Called every time a
    /// connection is opened; a null/empty key opens the file WITHOUT a key, so the
    /// app can still detect, open and migrate a legacy plaintext database.
    /// </summary>
    public static Func<string?>? KeyProvider { get; set; }

    /// <summary>Current key from <see cref="KeyProvider"/>, or null if none is configured.</summary>
    private static string? Key => KeyProvider?.Invoke();

    /// <summary>
    /// Set when the local-db key had to be discarded. If EnsureInitialized then
    /// finds an existing database it can't open with the fresh key, it quarantines
    /// that file and starts clean rather than crashing.
    /// </summary>
    public static bool KeyWasReset { get; set; }

    /// <summary>
    /// True if the database file did not exist (or had to be quarantined) when
    /// EnsureInitialized() first ran, i.e. a fresh empty schema was created.
    /// </summary>
    public static bool FirstRun { get; private set; }

    /// <summary>
    /// Connection string for this process's database (pooled; the key is applied
    /// as the connection password when one is configured).
    /// </summary>
    private static string ConnectionString
    {
        get
        {
            // A 30-second busy timeout lets a scope wait for another scope's write lock instead of
            // failing at once.
            var b = new SqliteConnectionStringBuilder
            {
                DataSource = "file:" + DbPath + CipherUri,
                DefaultTimeout = 30,
                Pooling = true,
            };
            var key = Key;
            // With an empty or null key, no Password is set and the file opens unencrypted. The
            // key is re-read on every access, so a key change takes effect on the next connection.
            if (!string.IsNullOrEmpty(key))
            {
                b.Password = key;
            }
            return b.ToString();
        }
    }

    #region BASE

    private static void ExceptionHandler(Exception ex,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var subFunction = "DBHelper - " + caller;
        ErrorSink?.Invoke(subFunction + " - " + ex);
    }

    /// <summary>
    /// Creates the database and schema if this is the first run on this machine.
    /// Safe to call repeatedly; does nothing once the database has been initialized.
    /// </summary>
    public static void EnsureInitialized()
    {
        // Double-checked lock: this unlocked read is the fast path once initialization is done,
        // and the check inside the lock stops two first callers from both running setup.
        if (_initialized)
        {
            return;
        }

        lock (_initLock)
        {
            if (_initialized)
            {
                return;
            }

            if (string.IsNullOrEmpty(DbPath))
            {
                throw new InvalidOperationException("DBHelper.DbPath must be set before the database is used.");
            }

            var dir = Path.GetDirectoryName(DbPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            bool isNew = !File.Exists(DbPath);
            var key = Key;

            // The key was discarded: an existing file the new key can't open is unrecoverable.
            if (!isNew && KeyWasReset && !string.IsNullOrEmpty(key) && !CanOpenWithKey(DbPath, key))
            {
                QuarantineUnreadable(DbPath);
                isNew = true;
            }

            // FirstRun is set after quarantine, so a quarantined file also counts as a first run
            // and the caller can trigger a full re-sync.
            FirstRun = isNew;

            // An existing file the key can't open is a legacy plaintext database: encrypt it in place.
            if (!isNew && !string.IsNullOrEmpty(key) && !CanOpenWithKey(DbPath, key))
            {
                // Reached only when the file exists and the current key can't open it, so the file
                // is taken to be plaintext. If the file is instead encrypted with some other key,
                // the export below throws, and the original file stays where it is.
                MigratePlaintextToEncrypted(DbPath, key);
            }

            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            // WAL lets readers continue while a writer commits.
            Exec(conn, "PRAGMA journal_mode=WAL;");

            // CreateSchema uses plain CREATE TABLE, so it must run only on a fresh file; on an
            // existing file it would throw "table already exists".
            if (isNew)
            {
                CreateSchema(conn);
            }

            // Persistent queue of exported data awaiting upload.
            Exec(conn,
                "CREATE TABLE IF NOT EXISTS unsyncedData (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, exportedUtc TEXT NOT NULL, category TEXT NOT NULL, data TEXT NOT NULL)");

            // Offline queue of audit events awaiting delivery to the server.
            Exec(conn,
                "CREATE TABLE IF NOT EXISTS auditLog (id TEXT NOT NULL PRIMARY KEY, occurredUtc TEXT NOT NULL, userId TEXT, userEmail TEXT NOT NULL DEFAULT '', clinicsId TEXT, clientIp TEXT NOT NULL DEFAULT '', method TEXT NOT NULL DEFAULT '', path TEXT NOT NULL DEFAULT '', resourceType TEXT NOT NULL DEFAULT '', resourceId TEXT, statusCode INTEGER NOT NULL DEFAULT 0)");

            // Defaults to 1 when localDetails has no row or the version is NULL.
            int dbVersion = 1;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT dbVersion FROM localDetails";
                using var r = cmd.ExecuteReader();
                if (r.Read() && !r.IsDBNull(0))
                {
                    dbVersion = r.GetInt32(0);
                }
            }

            // This is set only after every step succeeds, so a throw leaves the flag false and the
            // next caller retries the whole setup.
            _initialized = true;
        }
    }

    /// <summary>
    /// Drops all DBHelper state so a test can point it at a brand-new database.
    /// Production code never resets.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (_initLock)
        {
            _initialized = false;
            FirstRun = false;
            KeyWasReset = false;
        }
        // Pool clearing happens outside the lock. It drops cached connections to the old DbPath so
        // a test's new file isn't shadowed by them.
        SqliteConnection.ClearAllPools();
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            ExceptionHandler(ex);
        }
    }

    /// <summary>
    /// The local-db key was reset and the file at <paramref name="path"/> can't be
    /// opened with the current key. Moves it (and any -wal/-shm sidecar) aside under
    /// a timestamped ".orphaned-" name so a fresh database can be created.
    /// </summary>
    private static void QuarantineUnreadable(string path)
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        try
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var p = path + suffix;
                if (File.Exists(p))
                {
                    // Every sidecar gets the same timestamp so the set stays together. For
                    // example, app.db-wal becomes app.db.orphaned-20240101120000-wal.
                    File.Move(p, path + ".orphaned-" + stamp + suffix);
                }
            }
            ErrorSink?.Invoke(
                $"DBHelper - local DB key was reset; unreadable {Path.GetFileName(path)} quarantined as {Path.GetFileName(path)}.orphaned-{stamp}. A fresh database will be created and re-synced " +
                "from the cloud; any records that had not yet synced are lost with the old key.");
        }
        catch (Exception ex)
        {
            ExceptionHandler(ex);
            // The exception is rethrown because, if the unreadable file can't be moved aside,
            // creating a fresh schema over it would fail anyway.
            throw;
        }
    }

    private static bool CanOpenWithKey(string path, string key)
    {
        // Pooling is off so that a probe that fails (wrong key) leaves no pooled connection bound
        // to this path.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = "file:" + path + CipherUri,
            DefaultTimeout = 30,
            Pooling = false,
            Password = key,
        }.ToString();
        try
        {
            using var c = new SqliteConnection(cs);
            c.Open();
            using var cmd = c.CreateCommand();
            // Opening alone does not prove the key: SQLCipher only fails on the first page read,
            // which is why a query is run.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// In-place migration of a legacy plaintext database to SQLCipher:
    /// VACUUM INTO copies every table, index and the schema version into an
    /// encrypted file, which then replaces the original.
    /// </summary>
    private static void MigratePlaintextToEncrypted(string path, string key)
    {
        // Leftovers from an interrupted earlier migration are cleared first, because VACUUM INTO
        // refuses a target file that is not empty.
        var tmp = path + ".migrating";
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            SafeDelete(tmp + suffix);
        }

        // No password is set, so the plaintext file opens as-is. Pooling is off so that no handle
        // outlives this method.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            DefaultTimeout = 30,
            Pooling = false,
        }.ToString();
        bool originalDeleted = false;
        try
        {
            using (var conn = new SqliteConnection(cs))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // SQLite3 Multiple Ciphers has no sqlcipher_export: the target URI carries the
                    // scheme and the key. It goes in as a parameter rather than being spliced into
                    // the SQL, so quotes in the key can't break the statement.
                    cmd.CommandText = "VACUUM INTO @enc";
                    cmd.Parameters.AddWithValue("@enc", "file:" + tmp + CipherUri + "&key=" + Uri.EscapeDataString(key));
                    cmd.ExecuteNonQuery();
                }
            }
            // Pooled handles to the original file must be released before it is deleted and
            // replaced. On platforms that lock open files, File.Delete would otherwise fail.
            SqliteConnection.ClearAllPools();

            // The old -wal/-shm files belong to the plaintext file. They are removed before the
            // encrypted file takes its name, so SQLite never pairs them with the new file.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                SafeDelete(path + suffix);
            }
            // There is no atomic replace here. If File.Move fails after this delete, only the
            // ".migrating" copy remains, and the catch below keeps it.
            File.Delete(path);
            originalDeleted = true;
            File.Move(tmp, path);
        }
        catch
        {
            // Leave the plaintext original untouched if anything failed.
            if (!originalDeleted)
            {
                foreach (var suffix in new[] { "", "-wal", "-shm" })
                {
                    SafeDelete(tmp + suffix);
                }
            }
            throw;
        }
    }

    /// <summary>Creates the initial schema and the single localDetails row.</summary>
    private static void CreateSchema(SqliteConnection conn)
    {
        Exec(conn,
            "CREATE TABLE patients ("
            + "patID TEXT NOT NULL,"
            + "clinicID TEXT NOT NULL,"
            + "lName varchar(45) NOT NULL,"
            + "fName varchar(45) NOT NULL,"
            + "userID varchar(45) NOT NULL,"
            + "email varchar(45) NOT NULL,"
            + "listing varchar(45) NOT NULL,"
            + "frequency varchar(45) NOT NULL,"
            + "diagnosis varchar(45) NOT NULL,"
            + "symptoms varchar(45) NOT NULL,"
            + "reevalFrequency int NOT NULL,"
            + "reevalDate date NOT NULL,"
            + "doctor varchar(45) NOT NULL,"
            + "technician varchar(45) NOT NULL,"
            + "local BOOLEAN DEFAULT 0,"
            + "lastUpdate TEXT NOT NULL DEFAULT '1900-01-01 00:00:00',"
            + "cervicalScanStart TEXT NOT NULL DEFAULT '')");

        Exec(conn,
            "CREATE TABLE scans ("
            + "scanID TEXT NOT NULL,"
            + "patID TEXT NOT NULL,"
            + "comment varchar(255) NOT NULL,"
            + "composite tinyint NOT NULL,"
            + "scanDateTime datetime NOT NULL,"
            + "fossa float DEFAULT NULL,"
            + "pre tinyint NOT NULL,"
            + "pat tinyint NOT NULL,"
            + "listing varchar(45) NOT NULL,"
            + "note char(4) NOT NULL,"
            + "data blob NOT NULL,"
            + "segmental int NOT NULL DEFAULT '0',"
            + "scannedBy TEXT DEFAULT NULL,"
            + "scannerSerial INT NOT NULL DEFAULT 0,"
            + "local BOOLEAN DEFAULT 0,"
            + "btt REAL,"
            + "userComment  NOT NULL DEFAULT '')");

        Exec(conn,
            "CREATE TABLE localDetails ("
            + "clinicID TEXT NOT NULL,"
            + "lastUpdate TEXT NOT NULL,"
            + "lastRun TEXT NOT NULL,"
            + "code TEXT NOT NULL,"
            + "clinicName TEXT,"
            + "address1 TEXT,"
            + "address2 REAL,"
            + "userID NUMERIC,"
            + "displayName TEXT,"
            + "ROMSchemaVersion TEXT,"
            + "dbVersion INTEGER,"
            + "lastSyncID TEXT NOT NULL)");

        Exec(conn,
            "CREATE TABLE breaks ("
            + "breakID INTEGER NOT NULL,"
            + "patID TEXT NOT NULL,"
            + "location REAL NOT NULL,"
            + "graph INTEGER NOT NULL,"
            + "local BOOLEAN DEFAULT 0,"
            + "PRIMARY KEY(breakID AUTOINCREMENT))");

        // The UNIQUE constraint on Key is what the ON CONFLICT(key) upsert in SetSetting relies
        // on.
        Exec(conn,
            "CREATE TABLE settings ("
            + "settingID INTEGER NOT NULL UNIQUE,"
            + "Key TEXT NOT NULL UNIQUE,"
            + "Value TEXT,"
            + "PRIMARY KEY(settingID AUTOINCREMENT))");

        Exec(conn,
            "CREATE TABLE rom_c_p ("
            + "rom_c_pID INTEGER NOT NULL,"
            + "rom_p_dID TEXT NOT NULL,"
            + "rom_gID TEXT NOT NULL,"
            + "orderNo INTEGER NOT NULL,"
            + "PRIMARY KEY(rom_c_pID AUTOINCREMENT))");

        Exec(conn,
            "CREATE TABLE rom_g ("
            + "rom_gID TEXT NOT NULL,"
            + "guidelineName TEXT NOT NULL,"
            + "details TEXT NOT NULL)");

        Exec(conn,
            "CREATE TABLE rom_p_d ("
            + "rom_p_dID TEXT NOT NULL,"
            + "procedureName TEXT NOT NULL,"
            + "procedureDescription TEXT NOT NULL)");

        Exec(conn,
            "CREATE TABLE rom_p_r ("
            + "rom_p_rID TEXT NOT NULL,"
            + "patID TEXT NOT NULL,"
            + "rom_p_dID TEXT NOT NULL,"
            + "rom_gID TEXT NOT NULL,"
            + "procedureDateTime TEXT NOT NULL,"
            + "comment TEXT,"
            + "local BOOLEAN DEFAULT 0)");

        Exec(conn,
            "CREATE TABLE rom_p_t ("
            + "rom_p_tID INTEGER NOT NULL,"
            + "rom_p_dID TEXT NOT NULL,"
            + "rom_t_dID TEXT NOT NULL,"
            + "orderNo INTEGER NOT NULL,"
            + "PRIMARY KEY(rom_p_tID AUTOINCREMENT))");

        Exec(conn,
            "CREATE TABLE rom_t_d ("
            + "rom_t_dID TEXT NOT NULL,"
            + "testName TEXT NOT NULL,"
            + "testDescription TEXT NOT NULL,"
            + "testAbv TEXT NOT NULL,"
            + "a_Axis INTEGER NOT NULL,"
            + "b_Axis INTEGER NOT NULL,"
            + "neutralName TEXT NOT NULL,"
            + "neutralText TEXT NOT NULL,"
            + "neutralImgURL TEXT NOT NULL,"
            + "neutralAudioURL TEXT NOT NULL,"
            + "part1Name TEXT NOT NULL,"
            + "part1Text TEXT NOT NULL,"
            + "part1ImgURL TEXT NOT NULL,"
            + "part1AudioURL TEXT NOT NULL,"
            + "part2Name TEXT NOT NULL,"
            + "part2Text TEXT NOT NULL,"
            + "part2ImgURL TEXT NOT NULL,"
            + "part2AudioURL TEXT NOT NULL,"
            + "chartImgURL TEXT NOT NULL DEFAULT '')");

        Exec(conn,
            "CREATE TABLE rom_t_n ("
            + "rom_t_nID INTEGER NOT NULL,"
            + "rom_t_dID TEXT NOT NULL,"
            + "rom_gID TEXT NOT NULL,"
            + "part1 INTEGER NOT NULL,"
            + "part2 INTEGER NOT NULL,"
            + "PRIMARY KEY(rom_t_nID AUTOINCREMENT))");

        Exec(conn,
            "CREATE TABLE rom_t_r ("
            + "rom_t_rID TEXT NOT NULL,"
            + "rom_t_dID TEXT NOT NULL,"
            + "rom_p_rID TEXT NOT NULL,"
            + "tripple INTEGER NOT NULL,"
            + "part1a REAL NOT NULL,"
            + "part2a REAL,"
            + "part1b REAL,"
            + "part2b REAL,"
            + "part1c REAL,"
            + "part2c REAL)");

        // DateTime.MinValue is formatted with the current culture, so the stored text depends on
        // the machine's locale. ROMSchemaVersion gets the same placeholder.
        Exec(conn,
            $"INSERT INTO localDetails (clinicID, lastUpdate, lastRun, code, dbVersion, lastSyncID, ROMSchemaVersion) " +
            $"VALUES ('', '{DateTime.MinValue}', '{DateTime.MinValue}', '', {curDBVer},'', '{DateTime.MinValue}')");
    }

    #endregion BASE

    // =============================================================================
    //  Scope + accessors — all statics route to the current ExecutionContext scope, so concurrent
    //  foreground (UI thread) and background sync work never share/clobber a connection.
    // =============================================================================
    #region Scope

    private static readonly Lock _initLock = new();
    private static bool _initialized;

    /// <summary>
    /// Throws unless a NewScope is active in this async flow. The SQLite accessors catch it and
    /// report it to the error sink.
    /// </summary>
    private static DbScope Current =>
        _current.Value ?? throw new InvalidOperationException(
            "No active DBHelper scope. Wrap database access in 'using (DBHelper.NewScope()) { … }'.");

    /// <summary>Opens a NEW connection+command bound to the current async flow, making it the current scope for its lifetime.
    /// A scope is the IDisposable owner of a pool-backed SqliteConnection, so disposal runs
    /// deterministically and returns the connection to the pool.</summary>
    public static IDisposable NewScope() => new DbScope();

    /// <summary>
    /// AsyncLocal flows into awaited continuations and Task.Run, but a value set inside a child
    /// flow never leaks back to the parent.
    /// </summary>
    private static readonly AsyncLocal<DbScope?> _current = new();

    /// <summary>
    /// Scopes nest like a stack: each one remembers the one it replaced and restores it on Dispose.
    /// Scopes must therefore be disposed in reverse order of creation within a flow.
    /// </summary>
    private sealed class DbScope : IDisposable
    {
        private readonly DbScope? _previous;
        internal SqliteConnection Connection { get; } // owned — pool-backed; closed on Dispose to return it to the pool
        internal SqliteCommand Command { get; }
        internal SqliteDataReader? Reader;
        public DbScope()
        {
            // Construction runs initialization first, so the first scope in the process may create
            // the schema or migrate the file.
            EnsureInitialized();
            _previous = _current.Value;
            Connection = new SqliteConnection(ConnectionString);
            Connection.Open();
            Command = Connection.CreateCommand();
            _current.Value = this;
        }
        public void Dispose()
        {
            // Each dispose step is wrapped separately so a failure in one still lets the
            // connection close and return to the pool.
            try { Reader?.Close(); Reader?.Dispose(); } catch (Exception ex) { ExceptionHandler(ex); }
            try { Command.Dispose(); } catch (Exception ex) { ExceptionHandler(ex); }
            // Close the connection and return it to the pool.
            try { Connection.Dispose(); } catch (Exception ex) { ExceptionHandler(ex); }
            // Restoring the previous scope last means that even if a dispose step above throws,
            // the flow doesn't keep pointing at a disposed connection.
            _current.Value = _previous;
        }
    }

    // =============================================================================
    //  GLOBALS  (settings)
    // =============================================================================

    public static class DBSQLite
    {
        // The encrypted local DB has no open/close lifecycle — each scope opens its own
        // pool-backed connection on demand.
        public static bool IsOpen => _current.Value != null;
        /// <summary>
        /// Initialization runs off the caller's thread because migration or schema creation can
        /// take a while.
        /// </summary>
        public static async Task Open()
        {
            await Task.Run(EnsureInitialized);
        }
        /// <summary>
        /// Close and Dispose do nothing: the connection lifetime belongs to each scope, not to this
        /// class.
        /// </summary>
        public static void Close() { }
        public static void Dispose() { }

        public static string GetSetting(string key, string def = "")
        {
            try
            {
                using (NewScope())
                {
                    SQLite.CommandText = "SELECT value FROM settings WHERE key=@key";
                    SQLite.ParametersClear();
                    SQLite.ParametersAddWithValue("@key", key);
                    // A missing row and a NULL value both yield def. A query error is reported to
                    // the sink and the method still returns def, never throws.
                    return SQLite.ExecuteScalar()?.ToString() ?? def;
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
            return def;
        }

        public static void SetSetting(string key, string value)
        {
            try
            {
                using (NewScope())
                {
                    // An upsert keyed on Key, so repeated calls overwrite the value instead of
                    // adding rows.
                    SQLite.CommandText = "INSERT INTO settings (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value=@value";
                    SQLite.ParametersClear();
                    SQLite.ParametersAddWithValue("@key", key);
                    SQLite.ParametersAddWithValue("@value", value);
                    SQLite.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static void RemoveSetting(string key)
        {
            try
            {
                using (NewScope())
                {
                    SQLite.CommandText = "DELETE FROM settings WHERE key=@key";
                    SQLite.ParametersClear();
                    SQLite.ParametersAddWithValue("@key", key);
                    SQLite.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }
    }
    #endregion

    public static class SQLite
    {
        public static string CommandText { get => Current.Command.CommandText ?? ""; set => Current.Command.CommandText = value; }
        public static void Dispose()
        {
            try { Current.Command.Dispose(); }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        /// <summary>
        /// Errors are reported to the sink and turned into -1 instead of thrown, so callers must
        /// check the result.
        /// </summary>
        public static int ExecuteNonQuery()
        {
            try { return Current.Command.ExecuteNonQuery(); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return -1;
        }

        public static int ExecuteNonQueryAddUser()
        {
            try { return Current.Command.ExecuteNonQuery(); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return -1;
        }

        public static void ParametersAddWithValue(string parameterName, object value)
        {
            try
            {
                var scope = Current;
                scope.Command.Parameters.AddWithValue(parameterName, value);
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static void ParametersAddWithType(string parameterName, SqliteType dbType)
        {
            try
            {
                var scope = Current;
                scope.Command.Parameters.Add(parameterName, dbType);
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static void ParametersClear()
        {
            try
            {
                var scope = Current;
                scope.Command.Parameters.Clear();
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static void ParametersSetValue(string parameterName, object value)
        {
            try
            {
                var scope = Current;
                scope.Command.Parameters[parameterName].Value = value;
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static object? ExecuteScalar()
        {
            try { return Current.Command.ExecuteScalar(); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return null;
        }

        public static void ExecuteReader()
        {
            try
            {
                var scope = Current;
                // Only one reader is kept per scope: a new query closes the previous reader first,
                // and the command can't run again while one is open.
                scope.Reader?.Close();
                scope.Reader?.Dispose();
                scope.Reader = scope.Command.ExecuteReader();
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static long GetLastInsert()
        {
            try
            {
                var scope = Current;
                // This overwrites the scope's CommandText, so the caller's last statement has to
                // be set again before it can be reused. It must run on the same connection (same
                // scope) as the insert.
                scope.Command.CommandText = "SELECT last_insert_rowid()";
                var value = scope.Command.ExecuteScalar();
                // Anything other than a long, including an error, yields 0.
                if (value is long num)
                {
                    return num;
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }
    }

    // Read accessors use the current scope's reader.
    public static class ReaderSQLite
    {
        public static SqliteDataReader? GetReader => _current.Value?.Reader;
        public static int FieldCount => _current.Value?.Reader?.FieldCount ?? 0;

        public static bool HasRows
        {
            get
            {
                try { return _current.Value?.Reader?.HasRows ?? false; }
                catch (Exception ex) { ExceptionHandler(ex); }
                return false;
            }
        }

        public static void Close()
        {
            try
            {
                var scope = _current.Value;
                scope?.Reader?.Close();
                scope?.Reader?.Dispose();
                if (scope != null)
                {
                    scope.Reader = null;
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        public static bool Read()
        {
            try { return _current.Value?.Reader?.Read() ?? false; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return false;
        }

        private static SqliteDataReader? R => _current.Value?.Reader;

        public static string? GetString(string column)
        {
            try
            {
                // A NULL column returns null without going through GetString.
                if (R == null || R.IsDBNull(R.GetOrdinal(column)))
                {
                    return null;
                }
                return R?.GetString(R.GetOrdinal(column));
            }
            catch (Exception ex) { ExceptionHandler(ex); }
            return null;
        }

        public static decimal GetDecimal(string column)
        {
            try { return R?.GetDecimal(R.GetOrdinal(column)) ?? 0m; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0m;
        }

        public static double GetDouble(string column)
        {
            // NaN rather than 0 marks "no reader or read failed", so it can be told apart from a
            // stored 0.
            try { return R?.GetDouble(R.GetOrdinal(column)) ?? double.NaN; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return double.NaN;
        }

        public static byte GetByte(string column)
        {
            try { return R?.GetByte(R.GetOrdinal(column)) ?? 0; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static sbyte GetSByte(string column)
        {
            try { return (sbyte)(R?.GetByte(R.GetOrdinal(column)) ?? 0); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static short GetInt16(string column, short def = 0)
        {
            try { return R?.GetInt16(R.GetOrdinal(column)) ?? def; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return def;
        }

        public static int GetInt32(string column)
        {
            try { return R?.GetInt32(R.GetOrdinal(column)) ?? 0; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static long GetInt64(string column)
        {
            if (R == null)
            {
                return 0;
            }
            try { return R.GetInt64(R.GetOrdinal(column)); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static ushort GetUInt16(string column, ushort def)
        {
            // On a failed read this returns def, but with no reader it returns 0 rather than def.
            try { return (ushort)(R?.GetInt16(R.GetOrdinal(column)) ?? 0); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return def;
        }

        public static uint GetUInt32(string column)
        {
            try { return (uint)(R?.GetInt32(R.GetOrdinal(column)) ?? 0); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static ulong GetUInt64(string column)
        {
            try { return (ulong)(R?.GetInt64(R.GetOrdinal(column)) ?? 0); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return 0;
        }

        public static DateTime GetDateTime(string column)
        {
            try { return R?.GetDateTime(R.GetOrdinal(column)) ?? DateTime.MinValue; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return DateTime.MinValue;
        }

        public static float GetFloat(string column, float def)
        {
            // The NULL check runs outside the try, so an unknown column name throws to the caller
            // here, unlike the other getters.
            if (R == null || R.IsDBNull(R.GetOrdinal(column)))
            {
                return def;
            }
            try { return R.GetFloat(R.GetOrdinal(column)); }
            catch (Exception ex) { ExceptionHandler(ex); }
            return def;
        }

        public static bool GetBoolean(string column)
        {
            try { return R?.GetBoolean(R.GetOrdinal(column)) ?? false; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return false;
        }

        public static long GetBytes(string column, long fieldOffset, byte[]? buffer, int offset, int length)
        {
            try { return R?.GetBytes(R.GetOrdinal(column), fieldOffset, buffer, offset, length) ?? -1L; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return -1;
        }

        public static bool IsDBNull(string column)
        {
            try { return R?.IsDBNull(R.GetOrdinal(column)) ?? true; }
            catch (Exception ex) { ExceptionHandler(ex); }
            return true;
        }

        public static int GetValues(object[]? values)
        {
            // This one has no try, so reader errors propagate to the caller.
            return R?.GetValues(values!) ?? 0;
        }

        public static Guid GetGuid(string column)
        {
            try
            {
                // The GUID is stored as text, so unparsable or NULL values give Guid.Empty.
                if (Guid.TryParse(R?.GetString(R.GetOrdinal(column)), out var guid))
                {
                    return guid;
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
            return Guid.Empty;
        }
    }

    // =============================================================================
    //  Audit log queue (offline store-and-forward)
    // =============================================================================

    public static class AuditLog
    {
        /// <summary>
        /// Persists one audit event for later delivery to the server.
        /// Best-effort: failures are reported to the error sink and never thrown.
        /// </summary>
        public static void Write(
            Guid id,
            DateTime occurredUtc,
            Guid? userId,
            string userEmail,
            Guid? clinicsId,
            string clientIp,
            string method,
            string path,
            string resourceType,
            Guid? resourceId,
            int statusCode)
        {
            try
            {
                using (NewScope())
                {
                    SQLite.CommandText = "INSERT INTO auditLog (id, occurredUtc, userId, userEmail, clinicsId, clientIp, method, path, resourceType, resourceId, statusCode) "
                        + "VALUES (@id, @occurredUtc, @userId, @userEmail, @clinicsId, @clientIp, @method, @path, @resourceType, @resourceId, @statusCode)";
                    SQLite.ParametersClear();
                    SQLite.ParametersAddWithValue("@id", id.ToString());
                    // Stored as ISO 8601 round-trip text in UTC, e.g.
                    // "2024-05-01T09:30:00.0000000Z". In that form, text order matches time order,
                    // which the ORDER BY in GetUnsynced depends on.
                    SQLite.ParametersAddWithValue("@occurredUtc", occurredUtc.ToUniversalTime().ToString("O"));
                    // DBNull is passed explicitly because AddWithValue rejects a null value. That
                    // way a missing ID is stored as SQL NULL.
                    SQLite.ParametersAddWithValue("@userId", userId?.ToString() ?? (object)DBNull.Value);
                    SQLite.ParametersAddWithValue("@userEmail", userEmail ?? "");
                    SQLite.ParametersAddWithValue("@clinicsId", clinicsId?.ToString() ?? (object)DBNull.Value);
                    SQLite.ParametersAddWithValue("@clientIp", clientIp ?? "");
                    SQLite.ParametersAddWithValue("@method", method ?? "");
                    SQLite.ParametersAddWithValue("@path", path ?? "");
                    SQLite.ParametersAddWithValue("@resourceType", resourceType ?? "");
                    SQLite.ParametersAddWithValue("@resourceId", resourceId?.ToString() ?? (object)DBNull.Value);
                    SQLite.ParametersAddWithValue("@statusCode", statusCode);
                    SQLite.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        /// <summary>
        /// Oldest-first batch of queued events whose resource actually exists on the
        /// server. Events tied to a patient that is still local (unsynced) are
        /// excluded.
        /// </summary>
        public static List<AuditLogRow> GetUnsynced(int max = 500)
        {
            var rows = new List<AuditLogRow>();
            try
            {
                using (NewScope())
                {
                    SQLite.CommandText = "SELECT id, occurredUtc, userId, userEmail, clinicsId, clientIp, method, path, resourceType, resourceId, statusCode "
                        + "FROM auditLog "
                        + "WHERE resourceId IS NULL OR resourceId NOT IN (SELECT patID FROM patients WHERE local=1) "
                        + "ORDER BY occurredUtc LIMIT @max";
                    SQLite.ParametersClear();
                    SQLite.ParametersAddWithValue("@max", max);
                    SQLite.ExecuteReader();
                    while (ReaderSQLite.Read())
                    {
                        // A row whose id can't be parsed comes back as Guid.Empty, so DeleteSynced
                        // can't remove it by that value.
                        rows.Add(new AuditLogRow(
                            ParseGuid(ReaderSQLite.GetString("id")) ?? Guid.Empty,
                            ParseUtc(ReaderSQLite.GetString("occurredUtc")),
                            ParseGuid(ReaderSQLite.GetString("userId")),
                            ReaderSQLite.GetString("userEmail") ?? "",
                            ParseGuid(ReaderSQLite.GetString("clinicsId")),
                            ReaderSQLite.GetString("clientIp") ?? "",
                            ReaderSQLite.GetString("method") ?? "",
                            ReaderSQLite.GetString("path") ?? "",
                            ReaderSQLite.GetString("resourceType") ?? "",
                            ParseGuid(ReaderSQLite.GetString("resourceId")),
                            ReaderSQLite.GetInt32("statusCode")));
                    }
                    ReaderSQLite.Close();
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
            return rows;
        }

        /// <summary>Removes events the server has acknowledged ingesting.</summary>
        public static void DeleteSynced(IEnumerable<Guid> ids)
        {
            try
            {
                // The input is materialized once, so a lazy sequence isn't enumerated twice (for
                // Count and then in the loop).
                var list = ids as IReadOnlyCollection<Guid> ?? ids.ToList();
                if (list.Count == 0)
                {
                    return;
                }
                // All deletes share one scope and connection but run as separate statements with
                // no transaction, so a failure partway leaves the earlier deletes applied.
                using (NewScope())
                {
                    foreach (var id in list)
                    {
                        SQLite.CommandText = "DELETE FROM auditLog WHERE id=@id";
                        SQLite.ParametersClear();
                        SQLite.ParametersAddWithValue("@id", id.ToString());
                        SQLite.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex) { ExceptionHandler(ex); }
        }

        private static Guid? ParseGuid(string? s)
        {
            return Guid.TryParse(s, out var g) ? g : null;
        }

        private static DateTime ParseUtc(string? s)
        {
            // RoundtripKind keeps the "Z" as DateTimeKind.Utc instead of converting to local time.
            // Unparsable text becomes DateTime.MinValue.
            return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.MinValue;
        }
    }
}
