/*
 * Drives the running app through the AppSession harness in four end-to-end scenarios, each
 * starting a fresh session with a seeded cloud store, signing in, and then clicking, typing and
 * reading back a text dump of the screen. Assertions check both what the screen shows and what
 * reached the cloud store, the cloud request log or the local SQLite database. Screen actions
 * finish asynchronously, so each step waits with ShowUntil on the screen dump or with the polling
 * Until helper on the cloud side. Each test ends with an empty error log, so a logged error fails
 * it even when the visible flow worked.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelriVan.Tests.Harness;
using SkiaSharp;
using Xunit;

namespace PelriVan.Tests;

// Portal messages (Cloud Portal > Messages), patient images (File > Manage Images) and the background sync between
// the local database and the service (its first run after each sign-in), with screening (offline) work in between.
public class PortalImagesSyncTests
{
    /// <summary>
    /// Fixed ids let seeded messages and scans point at a patient, and let the Message helper
    /// choose the name and sent time by comparing with Jane.
    /// </summary>
    const string Jane = "11111111-1111-1111-1111-111111111111", Rick = "22222222-2222-2222-2222-222222222222",
        JaneScan = "33333333-3333-3333-3333-333333333333";

    [Fact]
    public void Messages_list_the_patients_messages_show_text_and_scan_mark_read_and_send_for_an_enrolled_patient()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                // Only the first patient gets an e-mail; the second is seeded without one so the
                // last part of the test can reach the not-signed-up path.
                seed["Patients"] = new JsonArray(Patient(Jane, "Doe", "Jane", "F-001", "jane@mail.example"), Patient(Rick, "Roe", "Rick", "F-002"));
                seed["Scans"] = new JsonArray(Scan(Jane, JaneScan));
                // Only the first message references JaneScan, so opening it draws a scan.
                seed["Messages"] = new JsonArray(Message(Jane, "Neck pain", "It hurts since Monday.", JaneScan), Message(Rick, "Question", "When is my next visit?"));
            },
        });
        app.SignIn();
        Open(app, "Doe", "Jane Doe: F-001");

        app.Menu("Cloud Portal/Messages");
        // Two items means the list starts unfiltered and shows both patients' messages, not only
        // the open patient's.
        string shown = app.ShowUntil(s => AppSession.Items(s, "cvMessages").Length == 2);
        Assert.Contains("visible=no", AppSession.Element(shown, "lNoSend"));
        Assert.Contains("enabled=yes", AppSession.Element(shown, "btnSendMessage"));
        // Ticking cbThisPatient leaves one item, and Item extracts its quoted text; the date
        // column comes from the seeded SentDateTime.
        app.Check("cbThisPatient", true);
        Assert.Equal("Neck pain | Jane Doe | 03/01/24", Item(app.Show(), "cvMessages"));

        app.Pick("cvMessages", "Neck pain");
        shown = app.ShowUntil(s => s.Contains("text=\"It hurts since Monday.\""));
        Assert.Contains("visible=no", AppSession.Element(shown, "lNoScan"));
        string png = Path.Combine(app.Root, "scan.png");
        // Renders the scan control to a PNG. The assertion needs just one pixel with high red and
        // green and low blue to exist anywhere in it.
        app.Draw("sScan", png);
        using (var drawn = SKBitmap.Decode(png))
            Assert.Contains(drawn.Pixels, p => p.Red > 200 && p.Green > 200 && p.Blue < 60);

        app.Click("btnMarkRead");
        // Marking read is checked on the service: the loop polls the store until the message has a
        // ReadDateTime. With the unread filter still on, the list then empties; clearing cbUnread
        // shows it again with a Read column.
        Until(() => Messages(app).Single(m => (string?)m!["Subject"] == "Neck pain")!["ReadDateTime"] != null);
        Assert.Empty(AppSession.Items(app.Show(), "cvMessages"));
        app.Check("cbUnread", false);
        Assert.Equal("Neck pain | Read | Jane Doe | 03/01/24", Item(app.Show(), "cvMessages"));

        app.Click("btnSendMessage");
        // The To field is prefilled with the open patient's first name.
        Assert.Contains("text=\"Jane\"", AppSession.Element(app.ShowUntil(s => s.Contains("name=tbTo")), "tbTo"));
        app.Click("Send");
        // An empty subject is refused with an alert that must be answered before typing can go on.
        app.WaitFor("dialog: alert: Validation | Subject cannot be empty.");
        app.Answer("OK");
        // The subject has surrounding spaces but the store lookup below matches it without them,
        // so sending must trim the subject while keeping the newline in the body.
        app.Type("tbSubject", "  Your results ");
        app.Type("tbMessage", "All fine.\nSee you.");
        app.Click("Send");
        // Three messages: the two seeded ones plus the one just sent.
        Until(() => Messages(app).Count == 3);
        var sent = Messages(app).Single(m => (string?)m!["Subject"] == "Your results")!;
        Assert.Equal($"{Jane}|false|All fine.\nSee you.", $"{sent["PatId"]}|{sent["ToDoctor"]}|{sent["Text"]}");
        app.Click("rbSent");
        // Only the prefix is compared because the sent time is the current time.
        Assert.StartsWith("Your results | Jane Doe | ", Item(app.ShowUntil(s => AppSession.Items(s, "cvMessages").Length == 1), "cvMessages"));
        app.Click("btnClose");
        app.WaitFor("page: MainPage");

        // A patient with no portal e-mail gets no new message.
        Open(app, "Roe", "Rick Roe: F-002");
        app.Menu("Cloud Portal/Messages");
        // The label text is matched exactly, and the send button must stay disabled.
        shown = app.ShowUntil(s => s.Contains("text=\"This patient has not been signed up for the Patient Portal\""));
        Assert.Contains("enabled=no", AppSession.Element(shown, "btnSendMessage"));
        // An empty error log and no "unhandled:" lines catch failures the screen flow would not
        // show.
        Assert.Equal("", app.ErrorLog);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:"));
    }

    [Fact]
    public void Manage_images_loads_a_file_erases_its_background_saves_the_spine_frame_lists_it_again_and_deletes_it()
    {
        using var app = AppSession.Start(new() { Seed = seed => seed["Patients"] = new JsonArray(Patient(Jane, "Doe", "Jane", "F-001")) });
        // A blue picture with a red square in its middle.
        string file = Path.Combine(app.Root, "xray.png");
        // A 300x200 picture with the red square spanning x 100–200 and y 50–150, so the square
        // sits exactly in its centre.
        using (var picture = new SKBitmap(300, 200))
        {
            picture.Erase(SKColors.Blue);
            using (var canvas = new SKCanvas(picture))
                canvas.DrawRect(100, 50, 100, 100, new SKPaint { Color = SKColors.Red });
            File.WriteAllBytes(file, picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        app.SignIn();
        Open(app, "Doe", "Jane Doe: F-001");

        app.Menu("File/Manage Images");
        app.WaitFor("name=btnLoadImage");
        app.Click("btnLoadImage");
        app.WaitForLine("filepicker: Select Image");
        app.PickFile(file);
        // Loading the file fills tbName with the file name minus its extension.
        string shown = app.ShowUntil(s => s.Contains("name=tbName type=Entry text=\"xray\""));
        // The picture fills the width of the preview's middle two thirds: a tap on its left part is on blue.
        var size = AppSession.Element(shown, "sPreview")!.Split(" size=")[1].Split(' ')[0].Split('x').Select(double.Parse).ToArray();
        app.Click("btnClearArea");
        // x = W/6 + (2W/3)·0.1 is a tenth of the way across the picture. With W = 600 that is 100
        // + 40 = 140, while the red square only starts a third of the way across, so the tap lands
        // on blue for the clear-area tool to erase.
        app.Tap("sPreview", size[0] / 6 + size[0] * 2 / 3 * 0.1, size[1] / 2);

        // An empty name brings up a confirmation; answering no returns to editing without saving.
        app.Type("tbName", "");
        app.Click("btnSave");
        app.WaitFor("dialog: alert: Confirmation | Save with no name?");
        app.Answer("no");
        app.Type("tbName", "Spine front");
        // A Y typed into the name does not save.
        app.Tap("tbName");
        // The stored name must still read "Spine front", so the keypress changes neither the name
        // nor the save count.
        app.Key("Y");
        app.Click("btnSave");
        Until(() => Images(app).Count == 1);
        var image = Images(app).Single()!;
        Assert.Equal($"Spine front|{Jane}", $"{image["Name"]}|{image["PatId"]}");
        // Data holds the saved picture as a base64-encoded image that SKBitmap can decode.
        using (var saved = SKBitmap.Decode(Convert.FromBase64String(image["Data"]!.GetValue<string>())))
        {
            // The spine image's size; the blue is gone and the red square sits in the middle of the frame.
            Assert.Equal((1415, 1439), (saved.Width, saved.Height));
            // A fully transparent pixel left of centre shows the blue background was erased.
            Assert.Equal(0, saved.GetPixel(150, saved.Height / 2).Alpha);
            // Scans all W·H pixel indexes, with i % W as x and i / W as y, and keeps each opaque,
            // strongly red pixel.
            var red = Enumerable.Range(0, saved.Width * saved.Height).Select(i => (x: i % saved.Width, y: i / saved.Width))
                .Where(p => saved.GetPixel(p.x, p.y) is { Alpha: 255, Red: > 200, Blue: < 60 }).ToList();
            // Top margin minus bottom margin within ±3 px means vertically centred; e.g. red rows
            // 600..839 give 600 − (1438 − 839) = 1.
            Assert.InRange(red.Min(p => p.y) - (saved.Height - 1 - red.Max(p => p.y)), -3, 3);
            Assert.InRange(red.Min(p => p.x) - (saved.Width - 1 - red.Max(p => p.x)), -3, 3);
        }
        app.Click("btnClose");
        app.WaitFor("page: MainPage");

        app.Menu("File/Manage Images");
        // Reopening the page lists the image again from the service.
        app.ShowUntil(s => AppSession.Items(s, "lbImages").Length == 1);
        app.Pick("lbImages", "Spine front");
        app.Click("btnDelete");
        // The confirmation names the image being deleted.
        app.WaitFor("dialog: alert: Confirmation | Are you sure you want to delete this image: Spine front?");
        app.Answer("yes");
        // After deletion both the on-screen list and the cloud store must be empty.
        app.ShowUntil(s => AppSession.Items(s, "lbImages").Length == 0);
        Assert.Empty(Images(app));
        Assert.Equal("", app.ErrorLog);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:"));
    }

    [Fact]
    public void Sync_caches_the_services_patients_for_screening_uploads_what_screening_made_and_fetches_later_changes()
    {
        using var app = AppSession.Start(new() { Seed = seed => seed["Patients"] = new JsonArray(Patient(Jane, "Doe", "Jane", "F-001")) });
        app.SignIn();
        // Request counts accumulate over the whole session's log, which is why later waits in this
        // test ask for higher numbers.
        SyncDone(app, "GET /api/v1/Sync/patients 200", 2);
        // The last name is changed directly on the service after the first sync, so only a later
        // sync can carry it into the local cache.
        var changed = Patients(app).Single()!["Dto"]!.DeepClone();
        changed["LastName"] = "Doe-Smith";
        app.CloudApi(HttpMethod.Post, "Patients/update", changed.ToJsonString());

        // Offline: the patient cached by the first run, and a new patient with a scan, a break and a ROM result.
        Screening(app);
        // Screening still lists the old name Doe, showing it reads what the first sync cached
        // rather than the service.
        Assert.Single(LocalPatients(app), i => i.Contains("LastName = Doe,"));
        // In screening mode the N key opens the new-patient form.
        app.Key("N");
        app.WaitFor("name=tbFirstName");
        app.Type("tbFirstName", "Dora");
        app.Type("tbLastName", "Eck");
        app.Click("OK");
        app.WaitFor("Dora Eck");
        // Each insert picks its patID from the local=1 row, which here is only the new patient.
        // @id serves as both the scan id and the ROM test row id, tying the test row to the scan's
        // batch, and @rom links the two ROM tables.
        Local(app, """
            INSERT INTO scans (scanID, patID, comment, scanDateTime, fossa, pre, pat, composite, listing, note, scannedBy, data, segmental, scannerSerial, local, btt, userComment)
              SELECT @id, patID, 'screen scan', '2024-05-01 10:00:00', NULL, 1, 0, 0, 'C5', '', @none, @data, 0, 30001, 1, NULL, '' FROM patients WHERE local=1;
            INSERT INTO breaks (patID, location, graph, local) SELECT patID, 12.5, 0, 1 FROM patients WHERE local=1;
            INSERT INTO rom_p_r (rom_p_rID, patID, rom_p_dID, rom_gID, procedureDateTime, comment, local)
              SELECT @rom, patID, 'b3ef2991-ca28-406d-aee0-51b3e98574a1', 'f6c872aa-25c3-4b6f-b94e-3b66a71e1fd9', '2024-05-01 10:05:00', 'rom c', 1 FROM patients WHERE local=1;
            INSERT INTO rom_t_r (rom_t_rID, rom_t_dID, rom_p_rID, tripple, part1a, part2a) VALUES (@id, '74900ed2-8785-49ce-9409-55a9b92ed776', @rom, 0, 45, 50);
            """);

        app.Menu("File/Logout");
        app.SignIn();
        // The audit import POST is used as the sign that this run's upload has finished.
        SyncDone(app, "POST /api/v1/Audit/import 200", 1);
        var dora = Patients(app).Single(p => (string?)p!["Dto"]!["LastName"] == "Eck")!["Dto"]!["PatId"]!.ToString();
        var store = app.CloudStore();
        Assert.Equal("screen scan", (string?)store["Scans"]!.AsArray().Single(s => (string?)s!["PatId"] == dora)!["Dto"]!["Comment"]);
        // The single break at 12.5 ends up in the first of three lists.
        Assert.Equal("[[12.5],[],[]]", store["Breaks"]![dora]!.ToJsonString());
        var test = store["RomResults"]!.AsArray().Single(r => (string?)r!["PatId"] == dora)!["Dto"]!["TestDataList"]![0]!;
        // The stored tripple 0 must reach the service as false, with both angles unchanged.
        Assert.Equal("false|45|50", $"{test["Tripple"]}|{test["Part1a"]}|{test["Part2a"]}");
        Assert.Contains(store["AuditLog"]!.AsArray(), a => (string?)a!["Method"] == "CREATE" && (string?)a["ResourceId"] == dora);

        // The next run fetches what changed on the service since the last one.
        app.Menu("File/Logout");
        app.SignIn();
        // Four patient-sync GETs in total mark the end of the third run.
        SyncDone(app, "GET /api/v1/Sync/patients 200", 4);
        Screening(app);
        var cached = LocalPatients(app);
        Assert.Equal(2, cached.Length);
        // The new patient is now listed with the PatId the service holds, next to the renamed one.
        Assert.Contains(cached, i => i.Contains($"PatId = {dora}, FirstName = Dora, LastName = Eck,"));
        Assert.Contains(cached, i => i.Contains("LastName = Doe-Smith,"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Local_data_of_another_clinic_is_uploaded_only_when_the_user_agrees()
    {
        using var app = AppSession.Start();
        app.SignIn();
        // Only one sync request is needed here because the session starts with no seed.
        SyncDone(app, "GET /api/v1/Sync/patients 200", 1);
        Screening(app);
        app.Key("N");
        app.WaitFor("name=tbFirstName");
        app.Type("tbFirstName", "Dora");
        app.Type("tbLastName", "Eck");
        app.Click("OK");
        app.WaitFor("Dora Eck");

        // Riverside's user signs in with the password form.
        app.Menu("File/Logout");
        // Waits up to 30 s for the gate's version label; five taps on it reveal the password
        // sign-in option.
        app.ShowUntil(s => AppSession.Element(s, "lGateVersion")?.Contains("visible=yes") == true, 30000);
        for (int i = 0; i < 5; i++) app.Tap("lGateVersion");
        app.Click("Username and Password");
        // If the form opens in create-account mode, it is switched to sign-in first.
        if (AppSession.Element(app.ShowUntil(s => s.Contains("name=lblHeading")), "lblHeading")!.Contains("Create Account"))
            app.Click("btnToggleMode");
        app.Type("entryUsername", "river@clinic.example");
        app.Type("entryPassword", "River#2024");
        app.Click("btnLogin");
        // The sign-in finds a clinic other than the one the local data belongs to, and the user
        // must decide on the upload.
        app.WaitFor("dialog: alert: Warning | Clinic ID does not match.\\nDo you want to upload local data to this clinic?", 30000);
        app.Answer("no");
        // A fixed wait, since the check is that no request happens and there is no event to wait
        // for.
        app.Wait(2000);
        // Neither a patient upload nor an existence check may reach the service, and the local
        // patient stays marked local.
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("POST /api/v1/Patients") || r.StartsWith("GET /api/v1/Patients/exists"));
        Assert.Equal(1L, Local(app, "SELECT count(*) FROM patients WHERE local=1").Single());
        Assert.Equal("", app.ErrorLog);
    }

    // ---- helpers ----

    static void Open(AppSession app, string lastName, string shownAs)
    {
        // Opens the Load Patient popup, waits for a row with that last name, picks it, confirms,
        // and waits for the header text shownAs.
        app.Click("btnLoadPatient");
        app.ShowUntil(s => AppSession.Items(s, "dgPatients").Any(i => i.Contains("LastName = " + lastName)));
        app.Pick("dgPatients", "LastName = " + lastName);
        app.Click("OK");
        app.WaitFor(shownAs);
    }

    /// <summary>Logs out and works offline from the local details the sync wrote.</summary>
    static void Screening(AppSession app)
    {
        app.Menu("File/Logout");
        // Waits up to 30 s for the offline button to be both enabled and visible before clicking
        // it.
        app.ShowUntil(s => AppSession.Element(s, "Work Offline (Screening)")?.Contains("enabled=yes visible=yes") == true, 30000);
        app.Click("Work Offline (Screening)");
        app.WaitFor("Screening (Offline) Mode");
    }

    /// <summary>The local patients the Load Patient popup lists in screening mode.</summary>
    static string[] LocalPatients(AppSession app)
    {
        // L opens the popup; the dump is kept from before Cancel so its items can still be read.
        app.Key("L");
        string shown = app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length > 0);
        app.Click("Cancel");
        return AppSession.Items(shown, "dgPatients");
    }

    /// <summary>Waits for the count-th time the sync made that request, then for its progress label to go.</summary>
    static void SyncDone(AppSession app, string request, int count)
    {
        // Uses ">=" so an extra sync run past the expected count still passes; then waits for the
        // progress label to hide.
        Until(() => app.CloudRequests.Count(r => r == request) >= count, 30000);
        app.ShowUntil(s => AppSession.Element(s, "lSyncProgress")?.Contains("visible=no") == true);
    }

    /// <summary>Runs SQL on the program's local database (its key from the host's secure storage); returns column 0.</summary>
    static List<object?> Local(AppSession app, string sql)
    {
        using var db = app.OpenLocalDb();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // The same four parameters are bound on every call, so any statement may use them; @id and
        // @rom get fresh guids on each call.
        cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("@rom", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("@none", Guid.Empty.ToString());
        // Four floats become 16 bytes via BitConverter, in the machine's byte order.
        cmd.Parameters.AddWithValue("@data", new[] { 31f, 32f, 31.5f, 32.5f }.SelectMany(BitConverter.GetBytes).ToArray());
        var rows = new List<object?>();
        // Only column 0 of the result rows is collected, so a batch of inserts yields an empty
        // list.
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetValue(0));
        return rows;
    }

    /// <summary>The text of the one item of a list.</summary>
    static string Item(string shown, string name)
    {
        string item = AppSession.Items(shown, name).Single();
        // Single throws unless the list holds exactly one item; the text between its first and
        // last double quote is returned.
        return item[(item.IndexOf('"') + 1)..item.LastIndexOf('"')];
    }

    /// <summary>
    /// Each call reads a fresh snapshot of the store, so polling loops see new data.
    /// </summary>
    static JsonArray Patients(AppSession app) => app.CloudStore()["Patients"]!.AsArray();
    static JsonArray Messages(AppSession app) => app.CloudStore()["Messages"]!.AsArray();
    static JsonArray Images(AppSession app) => app.CloudStore()["Images"]!.AsArray();

    /// <summary>
    /// Polls every 200 ms and throws TimeoutException after ms, 15 s by default.
    /// </summary>
    static void Until(Func<bool> done, int ms = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("not done after " + ms + " ms");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Every seeded patient gets the same ClinicId; the e-mail defaults to empty, which the
    /// messages test uses for a patient not on the portal.
    /// </summary>
    static JsonObject Patient(string id, string last, string first, string userId, string email = "") => new()
    {
        ["ClinicId"] = "1779520d-519d-4644-ba2a-ae061d236283",
        ["Dto"] = new JsonObject
        {
            ["PatId"] = id, ["LastName"] = last, ["FirstName"] = first, ["UserId"] = userId, ["Email"] = email, ["Listing"] = "",
            ["Frequency"] = "", ["Diagnosis"] = "", ["Symptoms"] = "", ["ReEvalFreq"] = 0, ["Doctor"] = "", ["Technician"] = "",
            ["CSSP"] = "", ["LastUpdate"] = "2020-01-01T00:00:00Z",
        },
    };

    /// <summary>
    /// A 2×60 float grid, copied row-major by BlockCopy into 480 bytes: row 0 cycles 30, 30.3 …
    /// 31.2 and row 1 cycles 30.5, 30.3, 30.1, 29.9.
    /// </summary>
    static JsonObject Scan(string patId, string scanId)
    {
        var data = new float[2, 60];
        for (int i = 0; i < 60; i++) (data[0, i], data[1, i]) = (30 + i % 5 * 0.3f, 30.5f - i % 4 * 0.2f);
        var bytes = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        return new()
        {
            ["PatId"] = patId,
            ["Dto"] = new JsonObject
            {
                ["ScanId"] = scanId, ["Comment"] = "", ["ScanDateTime"] = "2024-02-01T10:00:00", ["Pre"] = true, ["Pat"] = false,
                ["Composite"] = false, ["Listing"] = "C5", ["Note"] = "", ["Data"] = Convert.ToBase64String(bytes), ["Segmental"] = 0,
                ["ScannerSerial"] = 1, ["UserComment"] = "", ["IsDeleted"] = false,
            },
        };
    }

    /// <summary>
    /// Each message gets a new random id; name and sent time are chosen by comparing patId with
    /// Jane, so any other id gets Rick's values.
    /// </summary>
    static JsonObject Message(string patId, string subject, string text, string? scanId = null) => new()
    {
        ["MessageId"] = Guid.NewGuid().ToString(), ["PatId"] = patId, ["ToDoctor"] = true,
        ["SentDateTime"] = patId == Jane ? "2024-03-01T09:00:00" : "2024-03-02T09:00:00",
        ["PatName"] = patId == Jane ? "Jane Doe" : "Rick Roe", ["Subject"] = subject, ["Text"] = text, ["ScanId"] = scanId,
    };
}
