using System.Security.Cryptography;
using System.Text;
using RenbeNex.Application.Contracts;
using Flurl.Http;
using Flurl.Http.Content;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Data.OleDb;
using SkiaSharp;
using Path = System.IO.Path;
using Microsoft.Maui.Controls;
using System.Runtime.InteropServices;
using Plugin.Maui.KeyListener;
using RJCP.IO.Ports;
using Plugin.Maui.Audio;
using System.ComponentModel;
using IOPath = System.IO.Path;
namespace PelriVan;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    private void TDBSync_Tick(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {

            // In screening or demo mode the timer is stopped for good, not just skipped, so it
            // must be restarted elsewhere.
            if (Global.Screening || Global.Demo)
            {
                G.Main.TDBSync?.Stop();
                return;
            }
            // A tick that arrives while a sync is still running is dropped rather than queued.
            if (!G.Main.WorkerDBSync.IsBusy && !Global.Velbevio22Upload)
            {
                G.Main.WorkerDBSync.RunWorkerAsync();
            }

        });

    }

    /// <summary>
    /// Hash DateTime
    /// </summary>
    public static string HashTime(DateTime dt)
    {
        // The string is formatted to whole seconds, so two times in the same second give the same
        // hash, and the result is 64 uppercase hex characters.
        byte[] hashValue = SHA256.HashData(Encoding.UTF8.GetBytes(dt.ToString("yyyy/MM/dd HH:mm:ss")));
        string hs = "";

        // Loop through each byte of the hashed data 
        // and format each one as a hexadecimal string.
        for (int i = 0; i < hashValue.Length; i++)
        {
            hs += hashValue[i].ToString("X2");
        }
        return hs;
    }

    private void WorkerDBSync_DoWork(object? sender, DoWorkEventArgs e)
    {
        // Screening and the Velbevio22 upload both need the worker idle, so no sync is started while
        // either is active.
        if (Global.Screening || Global.Velbevio22Upload)
        { return; }

        // The async body is waited on so the BackgroundWorker stays busy until the sync finishes;
        // Start22Upload relies on IsBusy to know when it has stopped.
        Global.SafeWaitSilent(this.GetType().Name, async () =>
        {

            await ConvertOldDatabase();
            await TWorkerDBSync_Elapsed(sender, null);
        }).Wait();
    }

    /// <summary>
    /// Runs only while the legacy file exists. Local rows go to the API; any that fail are
    /// exported. The file and its -wal and -shm companions are then deleted, so the move happens
    /// only once. An exception before deletion keeps the file, so the next sync retries the whole
    /// move.
    /// </summary>
    private async Task ConvertOldDatabase()
    {
        if (!File.Exists(Global.oldDBPath)) return;

        // These maps turn legacy integer IDs into service GUIDs; a procedure or guideline ID
        // missing from them sends that ROM record to the orphan export.
        var romGIDs = new Dictionary<long, Guid>
        {
            {1, new("1e48e607-a9ee-4318-a3f7-e9c0a330cffe")}};

        var romPDIDs = new Dictionary<long, Guid>
        {
            {1, new("37d28967-ca55-4492-bb20-61350ab12907")},
            {2, new("66008ec9-3d08-4634-841f-c880e3fd54c3")},
            {3, new("6dc74bcb-4a3b-4951-968c-701489411665")},
            {4, new("e915ebcf-128f-4aae-8e75-93c1af2a3891")},
            {5, new("aaf57ff2-b5d7-47d7-af7f-378d58a7b714")},
            {6, new("fd171519-2f22-4f4e-8f8a-411d0ea8fd59")},
            {7, new("6e28270e-7b28-4039-a070-4fc7c02473d1")},
            {8, new("04d12416-ab8c-4436-a6fc-31be866890d9")},
            {9, new("783d73d4-fad7-4cf0-a405-5ddfca7f7a10")},
            {10, new("1a253a31-9d35-4817-81c1-351b0e9be259")},
            {11, new("2d9fa48a-b2cb-4846-9f06-a3cc31a2b7d3")},
            {12, new("054b3d6e-89c1-4481-88d3-77e282897939")},
            {13, new("817d7402-d22f-4eaf-97a2-0a8f9e70563c")},
            {14, new("b8c1c6e0-f919-4020-8247-1ad31bc01659")},
            {15, new("7c02254a-5668-42cf-a820-e03b9b51407c")},
            {16, new("1051cbbc-91d5-41d1-bb9c-8f83b8326fa3")}};

        var romTDIDs = new Dictionary<long, Guid>
        {
            {1, new("3fa0e950-b56d-4fd8-a197-96b5be6eaf99")},
            {2, new("029e7685-4988-4086-aade-ce8d2f2ee1bd")},
            {3, new("47949f1b-887c-4f2d-a9db-832b22f5a8d3")},
            {4, new("c1e73db5-baa0-4ff3-9e99-296b81c59a7d")},
            {5, new("5e12664c-9f20-4971-a9d8-dc69b318f77c")},
            {6, new("454e83c7-f8b1-4714-af7a-5eae8b573685")},
            {7, new("8ed6f957-f5f8-4271-af96-c1a53e1d4935")},
            {8, new("1f1701d9-3094-4642-ad96-e2f4560190ea")},
            {9, new("5ed4e724-8a58-4510-a148-f9598ddad3f2")},
            {10, new("f0edb558-56bf-4d91-91ed-767219769639")},
            {11, new("5b4edb32-fdaf-4cd2-86fc-cc424d5fa12a")},
            {12, new("4ddf7f5f-5502-4a90-991b-de8575ca7da4")},
            {13, new("7f5cf33b-2720-40b7-831c-25fff80b1c6b")},
            {14, new("f04bc46a-eb29-4316-a5e2-e256bd20103a")},
            {15, new("483514cc-20ff-4722-8243-561b59a32b0a")},
            {16, new("90ab9fab-18c6-4bf8-8421-495f1c0edf4a")},
            {17, new("4fc104ee-b745-4a7b-b65b-917aaa732dea")},
            {18, new("bac918e8-3b7f-47b0-81a9-73614cfdde4e")},
            {19, new("997e58ef-cd77-4b28-85bb-ae08dfc61906")},
            {20, new("fb6bac34-e4c5-4d48-bb18-3936184eba65")},
            {21, new("b88f7105-2ce1-46c3-88f8-7783c6d8db7f")},
            {22, new("a85379b7-9ce6-4cc0-ba1c-2f1d5caace5f")},
            {23, new("e2288c24-89f0-4d0a-b499-1689fd6afc44")},
            {24, new("971a9769-ed3b-41ad-bb3f-795c51834d6f")},
            {25, new("0a14f74d-98bc-47cd-bafa-6bec0fa8dcdd")},
            {26, new("793e07f8-0670-4771-a07e-571e11c21b3c")},
            {27, new("32617564-130c-4977-a6d6-721d00f37c77")},
            {28, new("65e25382-00b4-46a5-af09-88cbe47cc31a")},
            {29, new("828e5206-a48d-4ec4-b9f8-5877ad651c97")},
            {30, new("5e3c45f1-c90b-4ccc-b240-d2eb765021a4")},
            {31, new("710c2344-064f-48ca-b23a-3a5bcee5a387")},
            {32, new("8563514c-4c62-439d-8b72-1d028727dd91")},
            {33, new("31951226-0f6e-47dc-8b03-5bb3b99c7b63")},
            {34, new("d5e7d3cc-f118-41dd-b3a2-5fa3f09c2dcd")},
            {35, new("cec5b77f-641f-440c-b721-697f329ec7fc")},
            {36, new("560e40b1-8a90-4368-93f9-1da89d709dcc")},
            {37, new("a22022ea-017e-49f7-b9bc-b53fbc7bd053")},
            {38, new("9a4bef03-d7fa-4097-b959-71af718680af")}};

        try
        {
            var oldCsb = new SqliteConnectionStringBuilder
            {
                DataSource = Global.oldDBPath,
                // Disable pooling so the handle is released before the file is deleted.
                Pooling = false
            };
            using var conn = new SqliteConnection(oldCsb.ToString());
            conn.Open();

            // Only convert when a legacy table still holds rows marked local=1.
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tcmd = conn.CreateCommand())
            {
                tcmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                using var tr = tcmd.ExecuteReader();
                while (tr.Read()) tables.Add(tr.GetString(0));
            }
            // A database with no local=1 row in any checked table is deleted without any upload.
            var migratedFlagSupported = false;
            foreach (var t in new[] { "patients", "scans", "breaks", "rom_p_r" })
            {
                if (!tables.Contains(t)) continue;
                using var pcmd = conn.CreateCommand();
                // The table name comes from the fixed list above, never from the file, so it is
                // placed into the SQL directly.
                pcmd.CommandText = $"SELECT 1 FROM {t} WHERE local=1 LIMIT 1";
                if (pcmd.ExecuteScalar() != null)
                { migratedFlagSupported = true; break; }
            }

            if (migratedFlagSupported)
            {
                // ---------- Patients ----------
                var oldPatients = new Dictionary<long, OldPatient>();
                if (tables.Contains("patients"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT * FROM patients";
                    using var r = cmd.ExecuteReader();
                    var cols = ColumnSet(r);
                    while (r.Read())
                    {
                        var patId = OldLong(r, cols, "patID");
                        oldPatients[patId] = new OldPatient(
                            patId,
                            OldLong(r, cols, "local") == 1,
                            OldStr(r, cols, "lName"),
                            OldStr(r, cols, "fName"),
                            OldStr(r, cols, "userID"),
                            OldStr(r, cols, "email"),
                            OldStr(r, cols, "listing"),
                            OldStr(r, cols, "frequency"),
                            OldStr(r, cols, "diagnosis"),
                            OldStr(r, cols, "symptoms"),
                            (int)OldLong(r, cols, "reevalFrequency"),
                            OldDate(r, cols, "reevalDate"),
                            OldStr(r, cols, "doctor"),
                            OldStr(r, cols, "technician"),
                            OldStr(r, cols, "cervicalScanStart"),
                            OldDateTime(r, cols, "lastUpdate"));
                    }
                }

                var patMap = new Dictionary<long, Guid>();

                // ---------- Scans ----------
                var scansByPat = new Dictionary<long, List<ScanDto>>();
                if (tables.Contains("scans"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT * FROM scans WHERE local=1";
                    using var r = cmd.ExecuteReader();
                    var cols = ColumnSet(r);
                    while (r.Read())
                    {
                        var sd = OldDateTime(r, cols, "scanDateTime");
                        // Dates that are unparseable or before 1900 become 1900-01-01, because
                        // OldDateTime yields DateTime.MinValue on failure.
                        if (sd < new DateTime(1900, 1, 1)) sd = new DateTime(1900, 1, 1);
                        var scan = new ScanDto(
                            Guid.Empty,             // ScanId — assigned by API on save
                            OldStr(r, cols, "comment"),
                            sd,
                            OldFloat(r, cols, "fossa"),
                            OldFloat(r, cols, "btt"),
                            OldLong(r, cols, "pre") == 1,
                            OldLong(r, cols, "pat") == 1,
                            OldLong(r, cols, "composite") == 1,
                            OldStr(r, cols, "listing"),
                            OldStr(r, cols, "note"),
                            null,                   // RomId
                            Convert.ToBase64String(OldBlob(r, cols, "data")),
                            (int)OldLong(r, cols, "segmental"),
                            OldLong(r, cols, "scannerSerial"),
                            OldStr(r, cols, "userComment"),
                            IsDeleted:              false);
                        var scanPatId = OldLong(r, cols, "patID");
                        if (!scansByPat.TryGetValue(scanPatId, out var pl)) scansByPat[scanPatId] = pl = new();
                        pl.Add(scan);
                    }
                }

                foreach (var (patId, scans) in scansByPat)
                {          
                    // Patients are created on first use by scans, breaks or ROM; an empty GUID
                    // means the legacy patient could not be resolved, and the data is archived
                    // instead of dropped.
                    var pid = await GetMigratedPatientID(patMap, oldPatients, patId);
                    if (pid == Guid.Empty)
                    {
                        // Orphaned reference: archive the scan list.
                        Global.ExportUnsyncedData("OldDB-OrphanedScans", new { OldPatId = patId, Scans = scans });
                        continue;
                    }
                    if (!await Global.APISync.SaveScans(pid, scans)) 
                        Global.ExportUnsyncedData("OldDB-Scans", new { PatGuid = pid, Scans = scans });
                }

                // breaks
                var breaksByPat = new Dictionary<long, List<float>[]>();
                if (tables.Contains("breaks"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT * FROM breaks WHERE local=1";
                    using var r = cmd.ExecuteReader();
                    var cols = ColumnSet(r);
                    while (r.Read())
                    {
                        var graph = (int)OldLong(r, cols, "graph");
                        // Only graph slots 0 to 2 exist in the three-list array; other values are
                        // skipped.
                        if (graph < 0 || graph > 2) continue;
                        var patId = OldLong(r, cols, "patID");
                        if (!breaksByPat.TryGetValue(patId, out var slot))
                        {
                            slot = breaksByPat[patId] = new[] { new List<float>(), new List<float>(), new List<float>() };
                        }
                        slot[graph].Add((float)OldDouble(r, cols, "location"));
                    }
                }

                foreach (var (patId, graphs) in breaksByPat)
                {
                    var newPat = await GetMigratedPatientID(patMap, oldPatients, patId);
                    if (newPat == Guid.Empty)
                    {
                        Global.ExportUnsyncedData("OldDB-OrphanedBreaks", new { OldPatId = patId, Graphs = graphs });
                        continue;
                    }
                    if (!await Global.APISync.SaveBreaks(newPat, graphs))
                        Global.ExportUnsyncedData("OldDB-Breaks", new { PatGuid = newPat, Graphs = graphs });
                }

                // ROM tests. No local flag in rom_t_r, so all rows are read and
                // attached to the local procedures below.
                var romTestsByProc = new Dictionary<long, List<(long testId, bool tripple,
                    float part1a, float? part2a, float? part1b, float? part2b, float? part1c, float? part2c)>>();
                if (tables.Contains("rom_t_r"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT * FROM rom_t_r";
                    using var r = cmd.ExecuteReader();
                    var cols = ColumnSet(r);
                    while (r.Read())
                    {
                        var rp = OldLong(r, cols, "rom_p_rID");
                        if (!romTestsByProc.TryGetValue(rp, out var tl))
                        {
                            romTestsByProc[rp] = tl = new();
                        }
                        tl.Add((
                            OldLong(r, cols, "testID"),
                            OldLong(r, cols, "tripple") == 1,
                            OldFloat(r, cols, "part1a") ?? 0,
                            OldFloat(r, cols, "part2a"),
                            OldFloat(r, cols, "part1b"),
                            OldFloat(r, cols, "part2b"),
                            OldFloat(r, cols, "part1c"),
                            OldFloat(r, cols, "part2c")));
                    }
                }

                var romProcs = new List<(long patId, long rpId, long procId, long guideId, DateTime when, string comment)>();
                if (tables.Contains("rom_p_r"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT * FROM rom_p_r WHERE local=1";
                    using var r = cmd.ExecuteReader();
                    var cols = ColumnSet(r);
                    while (r.Read())
                    {
                        romProcs.Add((
                            OldLong(r, cols, "patID"),
                            OldLong(r, cols, "rom_p_rID"),
                            OldLong(r, cols, "procedureID"),
                            OldLong(r, cols, "guidelineID"),
                            OldDateTime(r, cols, "procedureDateTime"),
                            OldStr(r, cols, "comment")));
                    }
                }

                foreach (var proc in romProcs)
                {
                    var newPat = await GetMigratedPatientID(patMap, oldPatients, proc.patId);
                    if (newPat == Guid.Empty
                        || !romPDIDs.TryGetValue(proc.procId, out var romPDID)
                        || !romGIDs.TryGetValue(proc.guideId, out var romGID))
                    {
                        Global.ExportUnsyncedData("OldDB-OrphanedROM", new { proc.patId, proc.rpId, proc.procId, proc.guideId });
                        continue;
                    }

                    var tripleData = new List<RomTestDataDto>();
                    if (romTestsByProc.TryGetValue(proc.rpId, out var tests))
                    {
                        foreach (var tdd in tests)
                        {
                            // Tests with an unmapped test ID are dropped silently, while the
                            // procedure is still saved.
                            if (romTDIDs.TryGetValue(tdd.testId, out var romTDID))
                            {
                                tripleData.Add(new RomTestDataDto(
                                    romTDID, tdd.tripple, tdd.part1a, tdd.part2a, tdd.part1b, tdd.part2b, tdd.part1c, tdd.part2c));
                            };
                        }
                    }

                    var dto = new RomSaveResultsDto(
                        new RomProcedureDataDto(romPDID, romGID, proc.when, proc.comment),
                        tripleData);

                    if (await Global.APISync.SaveRomResults(dto, newPat) == Guid.Empty)
                        Global.ExportUnsyncedData("OldDB-ROM", new { PatGuid = newPat, ROM = dto });
                }

                // Local patients with no scans, breaks or ROM data are created last, so they are
                // not lost.
                foreach (var pp in oldPatients.Values)
                {
                    if (!pp.Local)
                        continue;
                    await GetMigratedPatientID(patMap, oldPatients, pp.PatId);
                }
            }
        }
        catch (Exception ex)
        {
            Global.ErrorLog($"ConvertOldDatabase - {ex}", true);
            return;
        }

        // ---------- Delete the legacy DB so we don't re-convert next launch ----------
        try
        {
            // Drop any pooled connections to the legacy .db before unlinking it.
            SqliteConnection.ClearAllPools();
            foreach (var ext in new[] { "", "-wal", "-shm" })
            {
                if (File.Exists(Global.oldDBPath + ext)) File.Delete(Global.oldDBPath + ext);
            }
        }
        catch (Exception ex) { Global.ErrorLog($"ConvertOldDatabase-delete - {ex}", true); }
    }

    // ========================================================================
    // Legacy DB readers. Missing columns and NULL values yield defaults.
    // ========================================================================
    static HashSet<string> ColumnSet(SqliteDataReader r)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < r.FieldCount; i++) s.Add(r.GetName(i));
        return s;
    }
    /// <summary>
    /// The legacy readers take missing columns and NULL values as defaults: empty string, 0, null,
    /// MinValue or an empty array.
    /// </summary>
    static string OldStr(SqliteDataReader r, HashSet<string> cols, string name)
        => cols.Contains(name) && !r.IsDBNull(r.GetOrdinal(name)) ? Convert.ToString(r.GetValue(r.GetOrdinal(name))) ?? "" : "";
    static long OldLong(SqliteDataReader r, HashSet<string> cols, string name)
        => cols.Contains(name) && !r.IsDBNull(r.GetOrdinal(name)) ? Convert.ToInt64(r.GetValue(r.GetOrdinal(name))) : 0;
    static double OldDouble(SqliteDataReader r, HashSet<string> cols, string name)
        => cols.Contains(name) && !r.IsDBNull(r.GetOrdinal(name)) ? Convert.ToDouble(r.GetValue(r.GetOrdinal(name))) : 0;
    static float? OldFloat(SqliteDataReader r, HashSet<string> cols, string name)
        => cols.Contains(name) && !r.IsDBNull(r.GetOrdinal(name)) ? Convert.ToSingle(r.GetValue(r.GetOrdinal(name))) : null;
    static DateTime OldDateTime(SqliteDataReader r, HashSet<string> cols, string name)
    {
        var s = OldStr(r, cols, name);
        // Legacy times are read as local time and stored as UTC.
        return DateTime.TryParse(s, out var dt) ? DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime() : DateTime.MinValue;
    }
    static DateOnly? OldDate(SqliteDataReader r, HashSet<string> cols, string name)
    {
        var s = OldStr(r, cols, name);
        return DateTime.TryParse(s, out var dt) ? DateOnly.FromDateTime(dt) : null;
    }
    static byte[] OldBlob(SqliteDataReader r, HashSet<string> cols, string name)
    {
        if (!cols.Contains(name)) return [];
        var ord = r.GetOrdinal(name);
        return r.IsDBNull(ord) ? [] : (byte[])r.GetValue(ord);
    }
    private void WorkerDBSync_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            lSyncProgress.IsVisible = false;
            lSyncProgress.Text = "";
        });

    }

    private void WorkerDBSync_ProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Negative progress values are status signals; -1 shows "Sync" and other negatives
            // only show the label.
            if (e.ProgressPercentage < 0)
            {
                lSyncProgress.IsVisible = true;
                if (e.ProgressPercentage == -1)
                    lSyncProgress.Text = "Sync";
            }
            else
            {
                lSyncProgress.IsVisible = true;
                if (e.UserState is string s)
                    lSyncProgress.Text = $"Syncing: {s}: {e.ProgressPercentage}%";
                else
                    lSyncProgress.Text = $"Syncing: {e.ProgressPercentage}%";
            }

        });
    }

    public void Start22Upload()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // The flag is set before cancelling, so the timer and the in-flight sync loop both see
            // it and stop.
            Global.Velbevio22Upload = true;
            G.Main.TDBSync?.Stop();
            G.Main.WorkerDBSync.CancelAsync();
            // Waits for the sync worker to go idle, so the two workers never use the stores at the
            // same time.
            while (G.Main.WorkerDBSync.IsBusy)
                await Task.Delay(100);
            // With no stored path, a default is used, and the registry value replaces it when
            // present.
            if (Global.Velbevio22DBPath == "")
            {
                Global.Velbevio22DBPath = @"C:\C3000\DB";
#if WINDOWS
                using var rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Ralmetra\VertaTherm 98\Main");
                if (rkey != null)
                {
                    Global.Velbevio22DBPath = (string?)rkey.GetValue("DBPath") ?? Global.Velbevio22DBPath;
                }
#endif
            }
            var connection =
        new OleDbConnection(
            @"Provider=Microsoft.Jet.OLEDB.4.0;" +
            @"Extended Properties=Paradox 7.x;Jet OLEDB:Database Password=<DB_PASSWORD>;Mode=readwrite;" +
            @"Data Source=" + Global.Velbevio22DBPath);
            connection.Open();
            // ExecuteScalar returns the first row, so with ascending order this is the smallest
            // SysID; an empty table leaves lowestSysID as it was.
            using (var command = new OleDbCommand("SELECT SysID FROM Patients ORDER BY SysID ASC", connection))
            {
                var result = command.ExecuteScalar();
                if (result != null)
                {
                    lowestSysID = (int)result;
                }
            }
            connection.Close();
            while (G.Main.Worker22Upload.IsBusy)
                await Task.Delay(100);
            // The closed connection is handed to the upload worker, which must open it again.
            G.Main.Worker22Upload.RunWorkerAsync(connection);
        });

    }
}
