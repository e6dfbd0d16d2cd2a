/*
 * Drives the running program through its import, export and old-database conversion screens, then
 * checks the cloud store that the session records. Each test starts an AppSession and writes input
 * files or a database under its root. It then signs in and acts through menus, clicks, file
 * pickers and alert answers, waiting on shown text before it reads the store. The builders at the
 * end write .tc3 and .tce bytes field by field and build an SQLite database of local rows, so
 * every expected value in the assertions traces back to a number written there. Each test ends by
 * checking the error log or the session log.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelriVan.Tests.Harness;
using Xunit;

namespace PelriVan.Tests;

// Imports, exports and conversions of older data (File > Import, File > Export, the older local database at sync
// start, the unsynced-data popup), run from the program's start on files written here after gaps/E Appendix A.
public class ImportExportTests
{
    [Fact]
    public void Importing_tc3_and_tce_files_and_a_folder_sends_patients_scans_and_breaks_and_the_log_is_saved()
    {
        using var app = AppSession.Start();
        // Creating in/sub and taking its parent leaves dir as the "in" folder with sub already
        // present, so the later folder import can read sub alone.
        string dir = Directory.CreateDirectory(Path.Combine(app.Root, "in", "sub")).Parent!.FullName;
        // Every .tc3 from the builder carries first name Jane and file number F-001, so Doe and
        // Many share a file number; the import still makes three patients, as the count below
        // shows.
        File.WriteAllBytes(Path.Combine(dir, "doe.tc3"), Tc3("Doe", 1));
        File.WriteAllBytes(Path.Combine(dir, "roe.tce"), Tce("TC10"));
        File.WriteAllBytes(Path.Combine(dir, "other.tce"), Tce("TC11"));
        // 101 scans pass the builder's 60-per-day step, so the dates span two days and every scan
        // time stays distinct.
        File.WriteAllBytes(Path.Combine(dir, "sub", "many.tc3"), Tc3("Many", 101));
        // The folder import's log then names only many.tc3, so a file of another extension is
        // passed over.
        File.WriteAllText(Path.Combine(dir, "sub", "notes.txt"), "not an import file");
        app.SignIn();

        app.Menu("File/Import");
        app.WaitFor("name=btnImportFile");
        app.Click("btnImportFile");
        app.PickFile(Path.Combine(dir, "doe.tc3"), Path.Combine(dir, "roe.tce"), Path.Combine(dir, "other.tce"));
        // One Invalid File alert comes from the picked batch and must be answered; the batch adds
        // only Doe and Roe as patients, though other.tce still appears in the Done list.
        app.WaitFor("alert: Error | Invalid File");
        app.Answer("OK");
        // The Done list names the files in the reverse of the picked order, one per line; the
        // escaped \n matches how Show renders newlines in the editor's text.
        Assert.Contains("text=\"Done.\\nother.tce\\nroe.tce\\ndoe.tc3\\n\"", app.ShowUntil(s => s.Contains("Done.")));

        app.Click("btnImportFolder");
        app.PickFile(Path.Combine(dir, "sub"));
        // The log keeps the first batch's text and the second run appends to it; the 30 s wait
        // allows for the 101-scan file.
        app.ShowUntil(s => s.Contains("text=\"Done.\\nmany.tc3\\nDone."), 30000);
        // The log text is captured before saving so it can be compared with the file written next.
        string log = AppSession.Element(app.Show(), "tbLog")!;

        app.Click("btnSaveLog");
        string saved = Path.Combine(app.Root, "import.log");
        app.PickFile(saved);
        app.WaitFor($"alert: Success | Log saved to {saved}");
        app.Answer("OK");
        // The saved file's newlines are escaped the same way, so this checks that the editor held
        // exactly the saved log.
        Assert.Contains($"text=\"{File.ReadAllText(saved).Replace("\n", "\\n")}\"", log);

        var store = app.CloudStore();
        var doe = Patient(store, "Doe");
        // Values trace to the .tc3 header: re-eval frequency 4 is the int after the zero, and
        // "02/01/24" is stored as 2024-02-01.
        Assert.Equal("Jane|F-001|C5|2x/week|Dx|Sx|4|2024-02-01|Dr A|Tech B", string.Join("|",
            new[] { "FirstName", "UserId", "Listing", "Frequency", "Diagnosis", "Symptoms", "ReEvalFreq", "ReEvalDate", "Doctor", "Technician" }
            .Select(k => doe["Dto"]![k]!.ToString())));
        var scan = Assert.Single(Scans(store, doe))["Dto"]!;
        // From the first scan record: comment "scan 0", time "1/2/2024 10:00 AM", pre from the
        // byte 1, listing C5 and note n.
        Assert.Equal("scan 0|2024-01-02T10:00:00|-0.25|true|C5|n", $"{scan["Comment"]}|{scan["ScanDateTime"]}|{scan["Fossa"]}|{scan["Pre"]}|{scan["Listing"]}|{scan["Note"]}");
        // Only the first 40 sample bytes are set, two per column for 20 columns, and the stored
        // data is 40 four-byte values, 160 bytes.
        Assert.Equal(40 * 4, Convert.FromBase64String(scan["Data"]!.GetValue<string>()).Length);
        // The header's break count 2 with values 10 and 20 is expected in each of the three break
        // lists.
        Assert.Equal("[[10,20],[10,20],[10,20]]", Breaks(store, doe));
        var roe = Patient(store, "Roe");
        // This base64 data holds the six floats that Tce writes for its scan.
        Assert.Equal("AAAAQgAAAkIAAARCAAD8QQAAAEIAAAJC", Assert.Single(Scans(store, roe))["Dto"]!["Data"]!.ToString());
        // The .tce break section writes one break at 12.5 for the first list and counts of zero
        // for the other two.
        Assert.Equal("[[12.5],[],[]]", Breaks(store, roe));
        // 101 scans go in two chunks, both to one patient.
        Assert.Equal(101, Scans(store, Patient(store, "Many")).Count);
        Assert.Equal(3, store["Patients"]!.AsArray().Count);

        app.Click("btnImportFolder");
        // A freshly created empty folder holds no import file, so the info alert replaces the
        // import.
        app.PickFile(Directory.CreateDirectory(Path.Combine(app.Root, "empty")).FullName);
        app.WaitFor("alert: Info | No .tc3 or .tce files found in the selected folder.");
        app.Answer("OK");
        app.Click("btnCancel");
        // After closing, the main page shows Many, the last patient imported, with the builder's
        // first name and file number.
        app.WaitFor("text=\"Jane Many: F-001\"");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void The_open_patient_and_all_patients_export_to_TCE_files_that_import_back_to_the_same_scans()
    {
        using var app = AppSession.Start();
        string dir = Directory.CreateDirectory(Path.Combine(app.Root, "in")).FullName;
        // The all subfolder is made up front as the target of the every-patient export; outDir is
        // its parent.
        string outDir = Directory.CreateDirectory(Path.Combine(app.Root, "out", "all")).Parent!.FullName;
        File.WriteAllBytes(Path.Combine(dir, "doe.tc3"), Tc3("Doe", 2));
        File.WriteAllBytes(Path.Combine(dir, "roe.tce"), Tce("TC10"));
        app.SignIn();
        app.Menu("File/Import");
        app.WaitFor("name=btnImportFile");
        app.Click("btnImportFile");
        app.PickFile(Path.Combine(dir, "doe.tc3"), Path.Combine(dir, "roe.tce"));
        app.ShowUntil(s => s.Contains("Done."));
        app.Click("btnCancel");
        // The main page holds Roe after this import, so the single export below writes Roe's file.
        app.WaitFor("text=\"Rick Roe: F-002\"");

        app.Menu("File/Export");
        app.WaitFor("Export All Patients");
        // The scan list shows the .tce scan at 10:30 with pre set, listing C5 and comment c.
        Assert.Single(AppSession.Items(app.Show(), "cvScans"), i => i.Contains("01/02/2024 10:30 Pre L:C5 C:c"));
        app.Click("Export All");
        // The save picker proposes a name built from last name and file number; the test saves
        // under one.TCE instead.
        app.WaitForLine("filepicker: save Roe-F-002.TCE");
        string one = Path.Combine(outDir, "one.TCE");
        app.PickFile(one);
        app.WaitFor($"alert: Saved | Saved to {one}");
        app.Answer("OK");

        app.Menu("File/Export");
        app.WaitFor("Export All Patients");
        app.Click("btnExportAllPatients");
        app.WaitFor("alert: Confirmation | Are you sure you want to export all the patients?");
        app.Answer("yes");
        // Exporting every patient writes one file per patient into the picked folder, named the
        // same way as the single export.
        app.PickFile(Path.Combine(outDir, "all"));
        app.WaitFor("alert: Done | Done with export.", 30000);
        app.Answer("OK");
        Assert.Equal(new[] { "Doe-F-001.TCE", "Roe-F-002.TCE" }, Directory.GetFiles(Path.Combine(outDir, "all")).Select(f => Path.GetFileName(f)).Order());
        app.Click("Cancel");

        app.Menu("File/Import");
        app.WaitFor("name=btnImportFolder");
        app.Click("btnImportFolder");
        // Importing outDir also reads its all subfolder, since the copy counts below include the
        // files from both.
        app.PickFile(outDir);
        app.ShowUntil(s => s.Contains("Done."));

        var store = app.CloudStore();
        // Doe has the original plus its file in all, 2; Roe has the original, one.TCE and its file
        // in all, 3.
        foreach (var (name, copies) in new[] { ("Doe", 2), ("Roe", 3) })
        {
            // Each copy is reduced to its break JSON plus its sorted scan texts, so the order of
            // import doesn't matter, and Distinct then needs every copy of a patient to match.
            var same = store["Patients"]!.AsArray().Where(p => p!["Dto"]!["LastName"]!.ToString() == name)
                .Select(p => Breaks(store, p!) + string.Join(";", Scans(store, p!).Select(s => ScanText(s["Dto"]!)).Order()))
                .ToList();
            Assert.Equal(copies, same.Count);
            Assert.Single(same.Distinct());
        }
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void At_sync_start_the_older_local_database_is_converted_and_its_failing_rows_are_listed_as_unsynced_data()
    {
        using var app = AppSession.Start();
        // The old database file sits under the session's data folder, where the program finds it
        // at sync start.
        string old = Path.Combine(app.DataDir, "Ralmetra Cloud", "TC.data");
        MakeOldDatabase(old);
        app.SignIn();
        // Polls up to 150 times at 200 ms, about 30 s, for the program to remove the file after
        // converting it.
        for (int i = 0; i < 150 && File.Exists(old); i++) Thread.Sleep(200);
        Assert.False(File.Exists(old));

        var store = app.CloudStore();
        var olga = Patient(store, "Old");
        Assert.Equal("Olga|O-1|2024-03-01|Dr O", $"{olga["Dto"]!["FirstName"]}|{olga["Dto"]!["UserId"]}|{olga["Dto"]!["ReEvalDate"]}|{olga["Dto"]!["Doctor"]}");
        // Lone has no scan rows, yet still becomes a patient, which gives the count of two below.
        Assert.Empty(Scans(store, Patient(store, "Lone")));
        var scan = Assert.Single(Scans(store, olga))["Dto"]!;
        // The data is the three floats 32, 31.5 and 32.5 that MakeOldDatabase stores as the blob.
        Assert.Equal("old scan|30001|AAAAQgAA/EEAAAJC", $"{scan["Comment"]}|{scan["ScannerSerial"]}|{scan["Data"]}");
        // The break row on graph 0 at 11.5 becomes one break in the first list and none in the
        // others.
        Assert.Equal("[[11.5],[],[]]", Breaks(store, olga));
        var rom = Assert.Single(store["RomResults"]!.AsArray())!;
        // The ROM result points at Olga's new PatId, not at the old integer id 1.
        Assert.Equal(olga["Dto"]!["PatId"]!.ToString(), rom["PatId"]!.ToString());
        Assert.Equal("rom ok", rom["Dto"]!["ProcedureData"]!["Comment"]!.ToString());
        // The single test row's part1a of 45 carries over.
        Assert.Equal(45, Assert.Single(rom["Dto"]!["TestDataList"]!.AsArray())!["Part1a"]!.GetValue<double>());
        Assert.Equal(2, store["Patients"]!.AsArray().Count);

        app.Click("Unsynced Data");
        app.WaitFor("Unsynced Data (2)");
        var rows = AppSession.Items(app.Show(), "rowsView");
        // Procedure 77 has no match, so ROM row 8 is listed rather than converted; the backslashes
        // are how Show escapes quotes inside item text.
        Assert.Contains(rows, r => r.Contains("| OldDB-OrphanedROM | {\\\"patId\\\":1,\\\"rpId\\\":8,\\\"procId\\\":77"));
        // The scan of patID 99 has no patient row, so it is listed with its old id and comment.
        Assert.Contains(rows, r => r.Contains("| OldDB-OrphanedScans | {\\\"OldPatId\\\":99,") && r.Contains("\\\"Comment\\\":\\\"orphan\\\""));
        Assert.Equal(2, rows.Length);
        app.Click("OK");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Velbevio_and_MyoVision_imports_stop_at_their_connection_error_with_the_programs_message()
    {
        using var app = AppSession.Start();
        app.SignIn();
        app.Menu("File/Import");
        app.WaitFor("name=btnImportFromVelbevio");
        app.Click("btnImportFromVelbevio");
        // No database is reachable here, so the first import stops at its connection error.
        app.WaitFor("alert: Error | Error connecting to Velbevio 2.2 DB.");
        app.Answer("OK");

        // The SQL Server instance finder opens over the import and reports the search's failure.
        app.Click("btnImportMyovision");
        app.WaitFor("alert: Error |");
        // With the search failed, the finder's OK stays disabled, so Cancel is the only way back
        // to the import.
        Assert.Contains("enabled=no", AppSession.Element(app.Show(), "btnOK"));
        app.Answer("OK");
        app.Click("Cancel");
        app.WaitFor("name=btnImportMyovision");
        // Neither failed import wrote anything to the log.
        Assert.Contains("name=tbLog type=Editor text=\"\"", app.Show());
        app.Click("btnCancel");
        app.WaitFor("page: MainPage");
        // Only unhandled exceptions are ruled out here, not error-log entries.
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:"));
    }

    /// <summary>
    /// Single throws unless exactly one patient has that last name; the export test expects copies,
    /// so it filters with Where instead.
    /// </summary>
    static JsonObject Patient(JsonObject store, string lastName) =>
        store["Patients"]!.AsArray().Single(p => p!["Dto"]!["LastName"]!.ToString() == lastName)!.AsObject();

    /// <summary>
    /// A scan belongs to a patient when its PatId string equals the patient's Dto PatId.
    /// </summary>
    static List<JsonNode> Scans(JsonObject store, JsonNode patient) =>
        store["Scans"]!.AsArray().Where(s => s!["PatId"]!.ToString() == patient["Dto"]!["PatId"]!.ToString()).Select(s => s!).ToList();

    /// <summary>
    /// Breaks are kept in an object keyed by PatId, and ToJsonString gives compact text such as
    /// [[12.5],[],[]].
    /// </summary>
    static string Breaks(JsonObject store, JsonNode patient) => store["Breaks"]![patient["Dto"]!["PatId"]!.ToString()]!.ToJsonString();

    /// <summary>
    /// The compared fields leave out ScanId, so reimported copies with new ids still compare equal;
    /// a missing key yields null, which joins as empty.
    /// </summary>
    static string ScanText(JsonNode s) => string.Join("|", new[] { "Comment", "ScanDateTime", "Fossa", "BTT", "Pre", "Pat", "Composite",
        "Listing", "Note", "Data", "Segmental", "ScannerSerial" }.Select(k => s[k]?.ToJsonString()));

    // A .tc3 file (Appendix A.2): 600-byte header, 1592-byte scan records of 20 columns at distinct times.
    static byte[] Tc3(string lName, int scans)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // P writes a fixed-width field of n bytes: a length byte, the Latin-1 text, then zeros, so
        // "Doe" in 31 is 1+3+27 bytes. Text longer than n-1 gives a negative array size and
        // throws.
        void P(string s, int n) { var b = Encoding.Latin1.GetBytes(s); w.Write((byte)b.Length); w.Write(b); w.Write(new byte[n - 1 - b.Length]); }
        // Header fields sum to 600: 67 for type and names, 174 for the six empty fields, 111 for
        // listing through symptoms, 8 for two ints, 10 for the date, 62 for doctor and technician,
        // 8 for two ints, 16 for two doubles and 144 of padding.
        P("TY42", 5); P(lName, 31); P("Jane", 31);
        foreach (int n in new[] { 31, 3, 11, 51, 51, 27 }) P("", n);
        P("C5", 16); P("2x/week", 22); P("F-001", 11); P("Dx", 31); P("Sx", 31);
        w.Write(0); w.Write(4); P("02/01/24", 10); P("Dr A", 31); P("Tech B", 31);
        // Break count 2 and then 0, the two break values, and 18 zero doubles to fill the block.
        w.Write(2); w.Write(0); w.Write(10.0); w.Write(20.0); w.Write(new byte[18 * 8]);
        for (int i = 0; i < scans; i++)
        {
            // i/60 sets the day and i%60 the minute, so i=0 is 1/2/2024 10:00 AM and i=100 is
            // 1/3/2024 10:40 AM. The record is 21+256+3+4+2+1280+16+6+4 = 1592 bytes.
            P($"1/{2 + i / 60}/2024 10:{i % 60:00} AM", 21); P("scan " + i, 256); w.Write(new byte[3]);
            w.Write(26); w.Write((byte)1); w.Write((byte)0);
            var samples = new byte[1280];
            // Only bytes 0 to 39 of the 1280 are set, two per column; the rest stay zero.
            for (int c = 0; c < 20; c++) { samples[2 * c] = (byte)(64 + c); samples[2 * c + 1] = (byte)(60 + c); }
            // The trailing int is 2*20+3 = 43.
            w.Write(samples); P("C5", 16); P("n", 6); w.Write(2 * 20 + 3);
        }
        return ms.ToArray();
    }

    // A .tce file (Appendix A.3) with one scan of three columns; another header makes it a file of another kind.
    static byte[] Tce(string header)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // S writes a ushort length and then the Latin-1 bytes, with no padding.
        void S(string s) { w.Write((ushort)s.Length); w.Write(Encoding.Latin1.GetBytes(s)); }
        // The four header bytes pick the kind: TC10 imports as Roe, and TC11 is the file that
        // raises Invalid File in the first test.
        w.Write(Encoding.ASCII.GetBytes(header));
        // The first three strings give last name Roe, first name Rick and file number F-002.
        foreach (var s in new[] { "Roe", "Rick", "F-002", "", "C5", "Sx", "Dx", "", "Dr A", "Tech B", "2x/week" }) S(s);
        w.Write(0L); w.Write(4);
        // Break lists: count 1 with 12.5, then two counts of 0.
        w.Write(1); w.Write(12.5f); w.Write(0); w.Write(0);
        // Scan count of one.
        w.Write(1);
        // ToBinary keeps the unspecified-kind time, which shows as 01/02/2024 10:30.
        w.Write(new DateTime(2024, 1, 2, 10, 30, 0).ToBinary()); S("c"); S("C5"); S("n");
        w.Write(0UL); w.Write(30001u); w.Write(float.NaN); w.Write(float.NaN);
        // The byte 1 is shown as Pre; the int 6 is the count of floats that follow.
        w.Write((byte)1); w.Write(0); w.Write(6);
        foreach (float f in new[] { 32f, 31.5f, 32.5f, 32f, 33f, 32.5f }) w.Write(f);
        return ms.ToArray();
    }

    // The older local database (Global.oldDBPath) with local rows: a patient with a scan, a break and a ROM result,
    // a patient alone, and rows that can't go: a scan of an unknown patient and a ROM result of an unknown procedure.
    static void MakeOldDatabase(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Sets the native SQLite provider that Microsoft.Data.Sqlite uses, before any connection
        // opens.
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
        // With pooling off, disposing the connection closes the file instead of keeping it pooled,
        // so the program can convert and remove it.
        using var db = new SqliteConnection($"Data Source={path};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE patients(patID INTEGER, local INTEGER, lName TEXT, fName TEXT, userID TEXT, reevalFrequency INTEGER,
              reevalDate TEXT, doctor TEXT, lastUpdate TEXT);
            CREATE TABLE scans(patID INTEGER, local INTEGER, scanDateTime TEXT, comment TEXT, pre INTEGER, listing TEXT,
              data BLOB, scannerSerial INTEGER);
            CREATE TABLE breaks(patID INTEGER, local INTEGER, graph INTEGER, location REAL);
            CREATE TABLE rom_p_r(rom_p_rID INTEGER, patID INTEGER, local INTEGER, procedureID INTEGER, guidelineID INTEGER,
              procedureDateTime TEXT, comment TEXT);
            CREATE TABLE rom_t_r(rom_p_rID INTEGER, testID INTEGER, tripple INTEGER, part1a REAL, part2a REAL);
            INSERT INTO patients VALUES(1, 1, 'Old', 'Olga', 'O-1', 4, '2024-03-01', 'Dr O', '2024-01-01 10:00:00');
            INSERT INTO patients VALUES(2, 1, 'Lone', 'Lou', 'O-2', 0, NULL, '', '2024-01-01 10:00:00');
            INSERT INTO scans VALUES(1, 1, '2024-01-05 09:00:00', 'old scan', 1, 'C5', @data, 30001);
            INSERT INTO scans VALUES(99, 1, '2024-01-06 09:00:00', 'orphan', 1, '', @data, 0);
            INSERT INTO breaks VALUES(1, 1, 0, 11.5);
            INSERT INTO rom_p_r VALUES(7, 1, 1, 1, 1, '2024-01-07 09:00:00', 'rom ok');
            INSERT INTO rom_t_r VALUES(7, 1, 0, 45, 40);
            INSERT INTO rom_p_r VALUES(8, 1, 1, 77, 1, '2024-01-07 09:00:00', 'rom bad');
            """;
        // Both scan inserts use @data; the three floats give 12 bytes in the machine's byte order.
        cmd.Parameters.AddWithValue("@data", new[] { 32f, 31.5f, 32.5f }.SelectMany(BitConverter.GetBytes).ToArray());
        cmd.ExecuteNonQuery();
    }
}
