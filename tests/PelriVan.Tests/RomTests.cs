/*
 * Drives the whole program through AppSession for range-of-motion work: each test starts it with a
 * seeded cloud store, signs in, clicks and picks controls, then reads the textual screen dump, the
 * cloud store, the log or the local database. RomSensor runs the Devices program as a child
 * process on a pseudo-terminal; tests type commands into it (angles, press, zeroed) and count the
 * lines it echoes from the program. A measuring test needs its helpers in order: Start, SignIn,
 * ChoosePort, OpenRomPage, then StartTest and one Measure per test of the procedure. The waiting
 * helpers poll every 100 to 200 ms until a deadline, and each test ends by requiring an empty
 * error log.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelriVan.Tests.Harness;
using SkiaSharp;
using Xunit;

namespace PelriVan.Tests;

// Range-of-motion jobs from the program's start: Setup's ROM panel, the ROM page (list, show all, select same, print),
// single and triple tests on ROMTestPage with the ROM sensor stand-in (stubs/Devices) saved to the cloud or, in
// screening mode, locally, the dial display, the test-definition panel and the Bluetooth path (no radio here).
public class RomTests
{
    /// <summary>
    /// The one seeded patient; SeedResults files every result under this id, and Start creates the
    /// patient record with it.
    /// </summary>
    const string Patient = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Procedure ids the cloud's RomPD fields are compared with; the remaining constants are group
    /// (RomG) and test (RomTD) ids used the same way.
    /// </summary>
    const string Cervical = "b3ef2991-ca28-406d-aee0-51b3e98574a1", Lumbar = "833cf535-44ec-4e77-b1ba-76bf34a74d44";
    const string Adult = "f6c872aa-25c3-4b6f-b94e-3b66a71e1fd9";
    const string LumbarFE = "d058d545-9976-4887-bde3-70e49d0e29c4", LumbarLF = "9dc51df4-846e-43fe-8386-d3cbb305655c";
    const string CervicalFE = "74900ed2-8785-49ce-9409-55a9b92ed776", CervicalLF = "6f991fe2-afcd-48a2-be4c-4adbbfa4e387";
    const string CervicalRot = "5a8f4d69-5177-405f-9454-dceb432da09f";

    [Fact]
    public void Setup_keeps_a_Linux_ROM_port_and_sends_the_procedures_in_their_new_order()
    {
        using var sensor = new RomSensor();
        using var app = Start(sensor);
        app.SignIn();

        app.Click("btnSetup");
        app.WaitFor("name=panelROM");
        app.Tap("  ROM");
        string shown = app.Show();
        // The program's default selection, while the second list holds what is still offered.
        Assert.Equal(["Adult Cervical", "Adult Lumbar"], Texts(AppSession.Items(shown, "lbROMSelectedProcedures")));
        Assert.Equal(["Over 60 Cervical", "Over 60 Lumbar"], Texts(AppSession.Items(shown, "lbROMProcedures")));
        // The port name Setup lists comes from PELRIVAN_SERIAL_PORTS, which Start sets to the
        // sensor's terminal path.
        app.Pick("cbROMPort", sensor.Port);
        app.Pick("lbROMProcedures", "Over 60 Lumbar");
        app.Click("Add");
        app.Pick("lbROMSelectedProcedures", "Over 60 Lumbar");
        // Add appends Over 60 Lumbar after Adult Lumbar, and Move Up swaps them, giving Adult
        // Cervical, Over 60 Lumbar, Adult Lumbar as OrderNo 0, 1, 2.
        app.Click("Move Up");
        app.Click("OK");
        app.ShowUntil(s => s.Contains("page: MainPage"));
        // RomCP entries are sorted by OrderNo and written as RomPD/RomG, after waiting until the
        // cloud holds all three.
        Assert.Equal([$"{Cervical}/{Adult}", $"{Lumbar}/fb1d97e3-2e64-4cea-bb12-a23fa97bf31d", $"{Lumbar}/{Adult}"],
            CloudUntil(app, s => s["Clinics"]![0]!["RomCP"] is JsonArray { Count: 3 })["Clinics"]![0]!["RomCP"]!.AsArray()
                .OrderBy(p => (int)p!["OrderNo"]!).Select(p => $"{p!["RomPD"]}/{p["RomG"]}"));

        // Reopening Setup must read back the chosen port and the new order.
        app.Click("btnSetup");
        app.WaitFor("name=panelROM");
        shown = app.Show();
        Assert.Contains($"text=\"{sensor.Port}\"", AppSession.Element(shown, "cbROMPort"));
        Assert.Equal(["Adult Cervical", "Over 60 Lumbar", "Adult Lumbar"], Texts(AppSession.Items(shown, "lbROMSelectedProcedures")));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void The_ROM_page_lists_the_results_shows_all_readings_selects_the_same_procedure_and_prints_them()
    {
        using var app = Start(null, SeedResults);
        app.SignIn();
        OpenRomPage(app);

        string shown = app.Show();
        // The three seeded results, one row each.
        Assert.Equal(3, AppSession.Items(shown, "dgvROM").Length);
        // A row joins its test names with newlines, which the screen dump writes as a backslash
        // and n, hence the doubled backslash.
        Assert.NotNull(AppSession.Element(shown, "Lumbar Flexion/Extension\\nLumbar Lateral Flexion"));
        // The triple's three readings, 41, 42, 43 and 24, 25, 26, show as one value each, 42 and
        // 25.
        Assert.NotNull(AppSession.Element(shown, "42\\n25"));
        Assert.NotNull(AppSession.Element(shown, "stiff"));
        // The per-reading column of the triple is collapsed to zero size until Show All is
        // checked.
        Assert.Contains("size=0x", AppSession.Element(shown, "1a"));
        Assert.Contains("text=\"No ROM device configured\"", AppSession.Element(shown, "lDeviceStatus"));

        app.Check("cbShowAllTests", true);
        shown = app.Show();
        Assert.DoesNotContain("size=0x", AppSession.Element(shown, "1a"));
        // With Show All the first readings of the triple, 41 and 24, appear as well.
        Assert.NotNull(AppSession.Element(shown, "41\\n24"));

        Assert.Contains("enabled=no", AppSession.Element(shown, "btnSelectSame"));
        app.Tap("first");
        app.Click("btnSelectSame");
        shown = app.Show();
        // Selecting the Lumbar result commented first and pressing Select Same selects both Lumbar
        // results; the Cervical one sits between them by date, so the middle flag is false.
        Assert.Equal([true, false, true], AppSession.Items(shown, "dgvROM").Select(i => i.EndsWith(" selected")));
        Assert.Contains("enabled=yes", AppSession.Element(shown, "btnView"));
        app.Tap("stiff");
        // With the Cervical result added to the Lumbar pair Print is disabled; the second tap
        // takes it out before printing.
        Assert.Contains("enabled=no", AppSession.Element(app.Show(), "btnPrint"));
        app.Tap("stiff");

        app.Click("btnPrint");
        // Printing is polled for up to 30 s until a PDF shows up in the printer folder.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (Directory.GetFiles(app.PrinterDir, "*.pdf").Length == 0 && DateTime.UtcNow < until) Thread.Sleep(200);
        string pdf = Assert.Single(Directory.GetFiles(app.PrinterDir, "*.pdf"));
        // Only the file's header is checked, from its first eight characters.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..8]);

        // With no device configured the test page says why it has no serial port.
        app.Pick("lvProcedures", "Lumbar");
        app.Click("btnSingleTest");
        // The alert line carries its title before the bar; its text is not checked.
        app.WaitForLine("alert: Serial Port |");
        app.Answer("OK");
        app.Key("Escape");
        app.WaitFor("page: ROM ");
        // Leaving the test page without measuring keeps the three results unchanged.
        Assert.Equal(3, AppSession.Items(app.Show(), "dgvROM").Length);
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void View_shows_the_chosen_results_on_dials_and_Backspace_returns_to_the_ROM_page()
    {
        using var app = Start(null, SeedResults);
        app.SignIn();
        OpenRomPage(app);
        // Selects the newest Lumbar result, the triple, so View shows it with the older Lumbar
        // result behind it.
        app.Tap("second");
        app.Click("btnView");

        app.WaitFor("window: 0 \"Ralmetra CloudNext - ROM Display\"");
        // The newest chosen: its rows, then the older one's, under the normal ranges.
        string shown = app.ShowUntil(s => s.Contains("\"42 | ") && s.Contains("\"40 | "));
        Assert.Equal(["Cervical", "Lumbar"], Texts(AppSession.Items(shown, "cbProcedure")));
        Assert.Contains("text=\"Lumbar\"", AppSession.Element(shown, "cbProcedure"));
        Assert.Equal(2, AppSession.Items(shown, "lvResults").Length);
        Assert.NotNull(AppSession.Element(shown, "Lumbar Flexion/Extension"));
        Assert.NotNull(AppSession.Element(shown, "Lumbar Lateral Flexion"));
        var rows = shown.Split('\n').Where(l => l.StartsWith("item: name=- ")).ToList();
        // Normal rows stay whole, and other rows keep only their first and last columns: the
        // triple's flexion row gives 42 | 21 (part 2 readings 21, 20, 22), the older one 40 | 20.
        Assert.Equal(["60 | Normal | 25", "42 | 21", "40 | 20", "25 | Normal | 25", "25 | 22", "25 | 22"],
            Texts([.. rows]).Select(r => r.Contains("Normal") ? r : r[..r.IndexOf(" | ")] + r[r.LastIndexOf(" | ")..]));

        string png = Path.Combine(app.TmpDir, "dial0.png");
        app.Draw("dial0", png);
        using (var dial = SKBitmap.Decode(png))
        {
            // Distinct pixel colours of the drawn dial; each expected colour must appear exactly
            // on at least one pixel.
            var colours = dial.Pixels.ToHashSet();
            Assert.Contains(new SKColor(31, 183, 19), colours);   // the normal ring
            Assert.Contains(new SKColor(153, 204, 255), colours); // the chosen result
        }

        // Backspace leaves the display window and returns to the ROM page.
        app.Key("Backspace");
        app.WaitFor("page: ROM ");
        Assert.Contains("window: 0 \"Ralmetra CloudNext - ROM\"", app.Show());
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Single_and_triple_tests_with_the_sensor_are_saved_to_the_cloud_with_the_comment_asked_for()
    {
        using var sensor = new RomSensor();
        // The seed's settings for the first clinic are set before the program starts, so sign-in
        // reads them.
        using var app = Start(sensor, seed => seed["Clinics"]![0]!["Settings"] = """{ "SaveMode": 1 }""");
        app.SignIn();
        ChoosePort(app, sensor);
        OpenRomPage(app);
        // With a port chosen, the status label names it instead of saying no device is configured.
        Assert.Contains($"text=\"ROM Serial Port: {sensor.Port}\"", AppSession.Element(app.Show(), "lDeviceStatus"));

        // The first opening of the test page sends one zeroing, hence 1.
        StartTest(app, sensor, "Cervical", "btnSingleTest", 1);
        Measure(app, sensor, 1, [40], [50], "Cervical Lateral Flexion");
        Measure(app, sensor, 2, [30], [35], "Cervical Rotation");
        // After Cervical's third test the page names the procedure complete.
        Measure(app, sensor, 3, [70], [75], "Procedure Complete");
        app.Key("Escape");
        // Escape on a finished procedure asks for a comment before saving.
        app.WaitForLine("prompt: ROM Comment |");
        app.Answer("stiff neck");
        app.WaitFor("text=\"stiff neck\"");
        string shown = app.Show();
        // Part 1 values of the three tests joined by newlines in one cell, part 2 values in the
        // next.
        Assert.NotNull(AppSession.Element(shown, "40\\n30\\n70"));
        Assert.NotNull(AppSession.Element(shown, "50\\n35\\n75"));
        // Waits until the cloud holds the first result; its ProcedureData and TestDataList are
        // then checked field by field.
        var saved = CloudUntil(app, s => s["RomResults"] is JsonArray { Count: 1 })["RomResults"]![0]!["Dto"]!;
        Assert.Equal("stiff neck", (string)saved["ProcedureData"]!["Comment"]!);
        Assert.Equal(Cervical, (string)saved["ProcedureData"]!["RomPD"]!);
        Assert.Equal([$"{CervicalFE} 40 50", $"{CervicalLF} 30 35", $"{CervicalRot} 70 75"],
            saved["TestDataList"]!.AsArray().Select(t => $"{t!["RomTD"]} {t["Part1a"]} {t["Part2a"]}"));

        // sensor.WaitFor counts every "< o" the sensor has printed, so the second test waits for a
        // total of 2.
        StartTest(app, sensor, "Lumbar", "btnTripleTest", 2);
        Measure(app, sensor, 1, [40, 41, 42], [20, 21, 20], "Lumbar Lateral Flexion");
        Measure(app, sensor, 2, [25, 26, 24], [22, 23, 22], "Procedure Complete");
        app.Key("Escape");
        // The first prompt is already in the log, so the second one makes two.
        WaitForLines(app, "prompt: ROM Comment |", 2);
        // Cancel on the prompt still saves the result, with an empty comment.
        app.Answer("Cancel");
        shown = app.ShowUntil(s => AppSession.Items(s, "dgvROM").Length == 2);
        // The triple's part 1 readings 40, 41, 42 and 25, 26, 24 show as 41 and 25.
        Assert.NotNull(AppSession.Element(shown, "41\\n25"));
        Assert.NotNull(AppSession.Element(shown, "20\\n22"));
        saved = CloudUntil(app, s => s["RomResults"] is JsonArray { Count: 2 })["RomResults"]![1]!["Dto"]!;
        Assert.Equal("", (string)saved["ProcedureData"]!["Comment"]!);
        // Each triple test stores its three repetitions as a/b/c pairs under the stored field name
        // Tripple.
        Assert.Equal([$"{LumbarFE} true 40 20 41 21 42 20", $"{LumbarLF} true 25 22 26 23 24 22"],
            saved["TestDataList"]!.AsArray().Select(t => $"{t!["RomTD"]} {t["Tripple"]} {t["Part1a"]} {t["Part2a"]} {t["Part1b"]} {t["Part2b"]} {t["Part1c"]} {t["Part2c"]}"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void In_screening_mode_a_test_is_saved_locally_only_with_a_comment_when_the_save_mode_asks_for_one()
    {
        using var sensor = new RomSensor();
        using var app = Start(sensor);
        app.SignIn();
        // Logout waits until the ROM sync request has succeeded, which may take up to 30 s.
        app.ShowUntil(_ => app.CloudRequests.Contains("GET /api/v1/Sync/rom 200"), 30000);
        app.Menu("File/Logout");
        // The offline button shows on the sign-in screen after logout.
        app.ShowUntil(s => AppSession.Element(s, "Work Offline (Screening)")?.Contains("visible=yes") == true);
        app.Click("Work Offline (Screening)");
        app.WaitFor("Screening (Offline) Mode");
        app.Click("btnSetup");
        app.WaitFor("name=panelROM");
        app.Tap("  Recoup Suites");
        // Save-only-if-comment makes a cancelled comment prompt discard the result.
        app.Check("rbSaveOnlyIfComment", true);
        // Setup is already open on the Recoup Suites tab, so ChoosePort only switches tabs.
        ChoosePort(app, sensor, open: false);
        OpenRomPage(app);

        // Run 1 cancels the comment and saves nothing; run 2 gives one and saves it, so the grid
        // holds run minus one results.
        for (int run = 1; run <= 2; run++)
        {
            // Passing run as the zeroing count works because the sensor's "< o" lines add up over
            // both runs.
            StartTest(app, sensor, "Lumbar", "btnSingleTest", run);
            Measure(app, sensor, 1, [33], [22], "Lumbar Lateral Flexion");
            Measure(app, sensor, 2, [11], [12], "Procedure Complete");
            app.Key("Escape");
            WaitForLines(app, "prompt: ROM Comment |", run);
            app.Answer(run == 1 ? "Cancel" : "offline check");
            app.WaitFor("page: ROM ");
            Assert.Equal(run - 1, AppSession.Items(app.Show(), "dgvROM").Length);
        }

        // The patient loaded again reads the result back from the local database.
        app.Click("Close");
        // Loading the patient again has to read the saved result back from the local database.
        OpenRomPage(app);
        string shown = app.Show();
        Assert.Single(AppSession.Items(shown, "dgvROM"));
        Assert.NotNull(AppSession.Element(shown, "offline check"));
        Assert.NotNull(AppSession.Element(shown, "33\\n11"));
        Assert.NotNull(AppSession.Element(shown, "22\\n12"));
        // Screening mode must not post any result to the cloud.
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("POST /api/v1/Rom"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void The_test_definition_panel_copies_and_shows_the_SQL_it_builds()
    {
        using var sensor = new RomSensor();
        using var app = Start(sensor);
        app.SignIn();
        ChoosePort(app, sensor);
        OpenRomPage(app);
        app.Pick("lvProcedures", "Cervical");
        app.Click("btnSingleTest");
        app.WaitFor("page: ROMTestPage");

        // S opens the test-definition panel on the page.
        app.Key("S");
        string shown = app.Show();
        Assert.Contains("visible=yes", AppSession.Element(shown, "settingsPanel"));
        // Cervical has three tests, and the panel starts on the first.
        Assert.Contains("text=\"1 of 3\"", AppSession.Element(shown, "lrom_t_dIDx"));
        app.Click("▶");
        Assert.Contains("text=\"Cervical Lateral Flexion\"", AppSession.Element(app.Show(), "tbTestName"));
        app.Type("tbTestDescription", "Sensor on the crown, sideways; it's tilted.");
        // An edit stays with its own test: the first test keeps its name, and the second shows the edit again.
        app.Click("◀");
        Assert.Contains("text=\"Cervical Flexion/Extension\"", AppSession.Element(app.Show(), "tbTestName"));
        app.Click("▶");
        Assert.Contains("text=\"Sensor on the crown, sideways; it's tilted.\"", AppSession.Element(app.Show(), "tbTestDescription"));
        app.Check("cbGlasses", true);
        app.Click("UPDATE Test");
        string copied = app.WaitForLine("clipboard: UPDATE rom_t_d SET");
        // The apostrophe in the description is doubled in the SQL literal.
        Assert.Contains("testName='Cervical Lateral Flexion', testDescription='Sensor on the crown, sideways; it''s tilted.'", copied);
        Assert.Contains("a_Axis=1, b_Axis=7,", copied);  // B unit on the glasses: pitch + 6
        // The statement targets the second Cervical test, which the panel was moved to.
        Assert.EndsWith($"WHERE rom_t_dID='{CervicalLF}'", copied);
        // The alert repeats the copied statement without its clipboard prefix.
        Assert.Contains("alert: SQL | " + copied["clipboard: ".Length..], app.WaitForLine("alert: SQL | UPDATE rom_t_d"));
        app.Answer("OK");
        app.Click("UPDATE");
        Assert.EndsWith($"procedureName='Cervical', procedureDescription='Cervical spine range of motion.' WHERE rom_p_dID='{Cervical}'",
            app.WaitForLine("clipboard: UPDATE rom_p_d SET"));
        app.Answer("OK");
        app.Click("← Hide");
        Assert.Contains("visible=no", AppSession.Element(app.Show(), "settingsPanel"));

        app.Key("Escape");
        app.WaitFor("page: ROM ");
        // No measurement was taken, so the ROM page holds no result and nothing was posted.
        Assert.Empty(AppSession.Items(app.Show(), "dgvROM"));
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("POST /api/v1/Rom"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void A_Bluetooth_ROM_device_is_searched_for_and_its_tests_wait_with_no_radio()
    {
        using var app = Start(null);
        app.SignIn();
        // Writes a saved Bluetooth device name into the local settings before Setup reads them.
        SetLocalSetting(app, "ROMBLEDevice", "Ty-tROM 7");

        // With no radio, Setup lists only the saved device, and OK keeps it.
        app.Click("btnSetup");
        app.WaitFor("name=panelROM");
        app.Tap("  ROM");
        // With no radio, Setup still lists the saved device.
        Assert.Contains("visible=yes", AppSession.Element(app.Show(), "Ty-tROM 7"));
        app.Click("OK");
        app.ShowUntil(s => s.Contains("page: MainPage"));
        OpenRomPage(app);
        // The page keeps searching for the saved device, and both test buttons stay disabled
        // meanwhile.
        string shown = app.ShowUntil(s => AppSession.Element(s, "lDeviceStatus")?.Contains("Searching for Ty-tROM 7") == true);
        Assert.Contains("enabled=no", AppSession.Element(shown, "btnSingleTest"));
        Assert.Contains("enabled=no", AppSession.Element(shown, "btnTripleTest"));
        app.Click("Close");
        app.WaitFor("page: MainPage");
        Assert.Equal("", app.ErrorLog);
    }

    // ---- helpers ----

    static AppSession Start(RomSensor? sensor, Action<JsonObject>? seed = null) => AppSession.Start(new()
    {
        Seed = s =>
        {
            // Adds one patient under the first seeded clinic; in the $$ raw string single braces
            // are JSON and double braces interpolate.
            s["Patients"] = new JsonArray(JsonNode.Parse($$"""
                { "ClinicId": "{{s["Clinics"]![0]!["Id"]}}", "Dto": { "PatId": "{{Patient}}", "LastName": "Rover", "FirstName": "Rita",
                  "UserId": "", "Email": "", "Listing": "", "Frequency": "", "Diagnosis": "", "Symptoms": "", "ReEvalFreq": 0,
                  "Doctor": "", "Technician": "", "CSSP": "", "LastUpdate": "2024-01-01T00:00:00Z" } }
                """));
            // The caller's seed runs after the patient is added, so it can add results or replace
            // settings.
            seed?.Invoke(s);
        },
        // The sensor's terminal under its own Linux name, as Setup lists it.
        Host = sensor == null ? new() : new() { ["PELRIVAN_SERIAL_PORTS"] = $"{sensor.Port}={sensor.Port}" },
    });

    /// <summary>Two Lumbar results (a single and a triple) around a Cervical one.</summary>
    static void SeedResults(JsonObject seed)
    {
        // Builds one RomResults entry: one fresh TestIds GUID per test and the given test objects
        // as its TestDataList.
        static string Result(string proc, string date, string comment, params string[] tests) => $$"""
            { "Id": "{{Guid.NewGuid()}}", "PatId": "{{Patient}}", "TestIds": [{{string.Join(",", tests.Select(_ => $"\"{Guid.NewGuid()}\""))}}],
              "Dto": { "ProcedureData": { "RomPD": "{{proc}}", "RomG": "{{Adult}}", "ProcedureDateTime": "{{date}}", "Comment": "{{comment}}" },
                       "TestDataList": [{{string.Join(",", tests)}}] } }
            """;
        // Three results in date order, the Lumbar single first and the Lumbar triple last.
        seed["RomResults"] = JsonNode.Parse("[" + string.Join(",",
            Result(Lumbar, "2024-03-01T10:00:00.5Z", "first",
                $$"""{ "RomTD": "{{LumbarFE}}", "Tripple": false, "Part1a": 40, "Part2a": 20 }""",
                $$"""{ "RomTD": "{{LumbarLF}}", "Tripple": false, "Part1a": 25, "Part2a": 22 }"""),
            Result(Cervical, "2024-03-02T10:00:00.5Z", "stiff",
                $$"""{ "RomTD": "{{CervicalFE}}", "Tripple": false, "Part1a": 45, "Part2a": 55 }""",
                $$"""{ "RomTD": "{{CervicalLF}}", "Tripple": false, "Part1a": 40, "Part2a": 40 }""",
                $$"""{ "RomTD": "{{CervicalRot}}", "Tripple": false, "Part1a": 75, "Part2a": 70 }"""),
            Result(Lumbar, "2024-03-03T10:00:00.5Z", "second",
                $$"""{ "RomTD": "{{LumbarFE}}", "Tripple": true, "Part1a": 41, "Part2a": 21, "Part1b": 42, "Part2b": 20, "Part1c": 43, "Part2c": 22 }""",
                $$"""{ "RomTD": "{{LumbarLF}}", "Tripple": true, "Part1a": 24, "Part2a": 23, "Part1b": 25, "Part2b": 22, "Part1c": 26, "Part2c": 21 }""")) + "]");
    }

    /// <summary>Setup's ROM panel: the sensor's port, then OK.</summary>
    static void ChoosePort(AppSession app, RomSensor sensor, bool open = true)
    {
        // Callers already on Setup pass open: false and only switch to the ROM tab.
        if (open)
        {
            app.Click("btnSetup");
            app.WaitFor("name=panelROM");
        }
        // The leading spaces are part of the tab's label as the dump shows it.
        app.Tap("  ROM");
        app.Pick("cbROMPort", sensor.Port);
        app.Click("OK");
        app.ShowUntil(s => s.Contains("page: MainPage"));
    }

    /// <summary>Loads the seeded patient and opens the ROM page (toolbar ROM).</summary>
    static void OpenRomPage(AppSession app)
    {
        app.Click("btnLoadPatient");
        // Waits until the patient list has loaded its single patient before picking row 0.
        app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 1);
        app.Pick("dgPatients", "0");
        app.Click("OK");
        // The ROM button becomes enabled only once the patient has finished loading.
        app.ShowUntil(s => AppSession.Element(s, "btnROM")?.Contains("enabled=yes") == true);
        app.Click("btnROM");
        app.WaitFor("page: ROM ");
    }

    /// <summary>Opens ROMTestPage for a procedure and waits until the sensor is zeroed (the page turns it on: o).</summary>
    static void StartTest(AppSession app, RomSensor sensor, string procedure, string button, int zeroings)
    {
        sensor.Send("zeroed 0");  // a sensor left zeroed answers Z+ and is not zeroed again
        app.Pick("lvProcedures", procedure);
        app.Click(button);
        // zeroings is the total count of "< o" lines the sensor has seen since it started.
        sensor.WaitFor("< o", zeroings);
    }

    /// <summary>
    /// One test on ROMTestPage: the button at neutral, then per repetition unit A's angle (on the test's axis) turned
    /// to each part 1 reading and back, then the other way for part 2; waits for the next test's name.
    /// </summary>
    static void Measure(AppSession app, RomSensor sensor, int axis, int[] part1, int[] part2, string next)
    {
        void Turn(int angle)
        {
            // Sends six angles with only the test's axis set: axis 2, angle -35 gives "angles 0
            // -35 0 0 0 0".
            sensor.Send("angles " + string.Join(" ", Enumerable.Range(1, 6).Select(a => a == axis ? angle : 0)));
            // Gives the program time to read the new angle before the next command.
            Thread.Sleep(400);
        }
        sensor.Send("press");
        // The first press, at neutral, moves the page from the Neutral part to the first measuring
        // part.
        app.ShowUntil(s => AppSession.Element(s, "lPartName")?.Contains("text=\"Neutral\"") == false);
        Thread.Sleep(300);
        // Part 1 readings are sent as positive angles and part 2 as negative ones, each turned
        // back to 0 after its press.
        foreach (var (readings, sign) in new[] { (part1, 1), (part2, -1) })
            foreach (int reading in readings)
            {
                Turn(sign * reading);
                sensor.Send("press");
                Thread.Sleep(200);
                Turn(0);
            }
        // Waits until the page moves on to the expected next test name.
        app.ShowUntil(s => AppSession.Element(s, "lTestName")?.Contains($"text=\"{next}\"") == true);
    }

    /// <summary>
    /// Polls the cloud store for up to 15 s and returns it even when the condition never holds, so
    /// the following assertion fails on the actual content.
    /// </summary>
    static JsonObject CloudUntil(AppSession app, Func<JsonObject, bool> seen)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var store = app.CloudStore();
            if (seen(store) || DateTime.UtcNow > until) return store;
            Thread.Sleep(200);
        }
    }

    /// <summary>Waits until the program printed a line starting with the text the given number of times.</summary>
    static void WaitForLines(AppSession app, string start, int times)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        // Counts matching lines over the whole log, so a number given must include earlier
        // occurrences.
        while (app.Log.Count(l => l.StartsWith(start)) < times)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException($"no {times} lines \"{start}\"");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Writes a setting into the program's encrypted local database (its key is in the host's secure storage), as a
    /// device chosen on a machine with a Bluetooth radio leaves it.
    /// </summary>
    static void SetLocalSetting(AppSession app, string key, string value)
    {
        using var db = app.OpenLocalDb();
        using var command = db.CreateCommand();
        // An upsert, so an existing key is overwritten instead of failing.
        command.CommandText = "INSERT INTO settings (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value=@value";
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes the text between the first and last quote of each dump line, so an item with text
    /// "Adult Lumbar" gives Adult Lumbar.
    /// </summary>
    static string[] Texts(string[] items) => items.Select(i => i[(i.IndexOf('"') + 1)..i.LastIndexOf('"')]).ToArray();

    /// <summary>The ROM sensor stand-in on a pseudo-terminal (stubs/Devices), driven by its typed commands.</summary>
    sealed class RomSensor : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Written from the output event's thread and read by the test's thread, so every access
        /// locks it.
        /// </summary>
        readonly List<string> lines = [];

        /// <summary>
        /// The pseudo-terminal path the sensor printed, which the program opens as its serial port.
        /// </summary>
        public string Port { get; }

        public RomSensor()
        {
            // The configuration folder above the test's output folder: for bin/Debug/net10.0/ it
            // is Debug, so the Devices build of the same configuration runs.
            string config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppSession.RepoRoot, "stubs", "Devices", "bin", config, "net10.0", "Devices.dll"));
            info.ArgumentList.Add("rom");
            info.ArgumentList.Add(Path.Combine(AppSession.RepoRoot, "stubs", "Devices", "rom.profile"));
            process = Process.Start(info)!;
            // Output lines arrive on another thread and are appended under the lock.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitFor("/dev/pts/", 1, true);
            // The constructor has just waited for a line starting with /dev/pts/, and the first
            // output line is taken as the port.
            lock (lines) Port = lines[0];
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            // Flushed so each command reaches the sensor at once, not when the buffer fills.
            process.StandardInput.Flush();
        }

        /// <summary>Waits until the sensor printed the line (what the program sent) the given number of times.</summary>
        public void WaitFor(string line, int times = 1, bool start = false)
        {
            // Waits up to 20 s; with start set a prefix is enough, otherwise the whole line must
            // match.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                lock (lines)
                    if (lines.Count(l => start ? l.StartsWith(line) : l == line) >= times) return;
                if (DateTime.UtcNow > until) throw new TimeoutException($"the sensor got no \"{line}\" ({times})");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            // Waits up to 5 s for the process to end before releasing it.
            process.WaitForExit(5000);
            process.Dispose();
        }
    }
}
