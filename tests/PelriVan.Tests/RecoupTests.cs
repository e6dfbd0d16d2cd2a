/*
 * Each test starts the app through AppSession with a seeded store of patients and suite bookings
 * for one clinic, signs in, and checks the recoup grid, the board drawn to a PNG, the log and the
 * service's store. Rows turns the shown text into grid rows, and Seconds turns a time column into
 * signed seconds. Other stations are played by CloudApi posts to "Recoup?SuiteSet=0". Booking and
 * WaitForBooking read the service's store, the second one polling until a booking matches. Seeded
 * end times are counted from DateTime.UtcNow, so every countdown is relative to the moment of
 * seeding.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using SkiaSharp;
using Xunit;

namespace PelriVan.Tests;

// Recoup (suite timers) from the program's start: the board and grid from the service with their countdown, alarm and
// minute refresh; booking and extending a suite; clearing, the A-E keys and the grid sort kept across a restart.
public class RecoupTests
{
    /// <summary>
    /// Every seeded patient and booking carries this clinic ID, and AddRecoups keys the suite set's
    /// update time as this ID plus "/0".
    /// </summary>
    const string Clinic = "1779520d-519d-4644-ba2a-ae061d236283";
    const string Anna = "11111111-1111-1111-1111-111111111111", Bob = "22222222-2222-2222-2222-222222222222";
    /// <summary>
    /// This patient is seeded with an empty first name, which gives the initials ". N." in the
    /// grid.
    /// </summary>
    const string Nameless = "55555555-5555-5555-5555-555555555555";

    [Fact]
    public void The_board_and_grid_count_down_sound_the_alarm_once_and_refresh_from_the_service_each_minute()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                // Replacing the clinic's settings with RecoupInitials on is what makes the name
                // column show "A. S." instead of full names.
                seed["Clinics"]![0]!["Settings"] = """{ "RecoupInitials": true }""";
                AddPatients(seed, (Anna, "Anna", "Smith", "U1"), (Bob, "Bob", "Jones", "U2"), (Nameless, "", "Nobody", "U5"));
                // Suites are 0-based in the store, so Anna's suite 0 and the nameless patient's
                // suite 1 are shown as "1" and "2" (checked two lines below).
                AddRecoups(seed, (Anna, 0, 45), (Nameless, 1, 600));
            },
        });
        app.SignIn();

        var rows = Rows(app.Show());
        // Initials, also of a patient without a first name (that refresh used to fail and leave the board empty).
        Assert.Equal(["A. S.", ". N."], rows.Select(r => r[2]));
        Assert.Equal(["1", "2"], rows.Select(r => r[1]));
        // Anna's booking was seeded to end 45 s ahead, so a positive value up to 45 shows the
        // countdown has started but not yet run out.
        int left = Seconds(rows[0][4]);
        Assert.InRange(left, 1, 45);
        string png = Path.Combine(app.Root, "board.png");
        // Each suite row is 12 px high, so y = row * 12 + 6 samples the middle of a row: y 6 for
        // Anna's filled suite 1, and y 30 and 42 for the empty suites 3 and 4.
        app.Draw("sRecoup", png);
        using (var board = SKBitmap.Decode(png))
        {
            // One column of suites, 12 high, the suite cells right of their numbers: filled suites differ from empty ones.
            int x = board.Width - 20;
            Assert.NotEqual(board.GetPixel(x, 3 * 12 + 6), board.GetPixel(x, 0 * 12 + 6));
            Assert.Equal(board.GetPixel(x, 3 * 12 + 6), board.GetPixel(x, 2 * 12 + 6));
        }

        // Another station books Bob: the grid shows him after the next refresh, within the minute.
        app.CloudApi(HttpMethod.Post, "Recoup?SuiteSet=0", RecoupJson(Bob, 2, 900));

        // A leading '-' on the first row means Anna's 45 s have run out; the wait may last up to
        // 60 s.
        rows = Rows(app.ShowUntil(s => Rows(s) is [var first, ..] && first[4].StartsWith('-'), 60000));
        Assert.Equal(["A. S.", ". N."], rows.Select(r => r[2]));
        // The alarm gets 2.5 s to play after the expiry, and it must play exactly once.
        app.Wait(2500);
        Assert.Single(app.Log, l => l.StartsWith("sound: played "));

        // Bob was posted with suite index 2, so his row shows suite "3". The sound count stays at
        // one after this refresh, so the refresh does not sound the alarm again.
        rows = Rows(app.ShowUntil(s => Rows(s).Length == 3, 75000));
        Assert.Contains(rows, r => r[2] == "B. J." && r[1] == "3");
        Assert.Single(app.Log, l => l.StartsWith("sound: played "));
        Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:") || l.StartsWith("unhandled:"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Adding_and_extending_a_recoup_books_the_suite_on_the_service()
    {
        // No bookings are seeded here, so every booking the test finds on the service was made by
        // the popup.
        using var app = AppSession.Start(new() { Seed = seed => AddPatients(seed, (Anna, "Anna", "Smith", "U1"), (Bob, "Bob", "Jones", "U2")) });
        app.SignIn();
        LoadAnna(app);

        // Button "Add" of the first time: suite, minutes and comment; another station takes suite 1 meanwhile.
        app.Click("btn15Recoup");
        app.WaitFor("nudTime");
        string shown = app.Show();
        // Each item's text sits between its first pair of quotes, so Split('"')[1] takes the suite
        // label.
        Assert.Equal(["1", "2", "3", "4"], AppSession.Items(shown, "cbSuite").Select(i => i.Split('"')[1]));
        Assert.Contains("text=\"15\"", AppSession.Element(shown, "nudTime"));
        // Bob takes suite index 0, the "1" the popup offers first, while the popup is still open,
        // so the first OK must fail with the occupied message.
        app.CloudApi(HttpMethod.Post, "Recoup?SuiteSet=0", RecoupJson(Bob, 0, 900));
        app.Type("tbComment", "Yes quick");
        // The platform passes the typed letters on as key presses: they neither submit nor cancel.
        app.Key("Y");
        app.Key("Q");
        Assert.NotNull(AppSession.Element(app.Show(), "tbComment"));
        app.Click("OK");
        app.WaitFor("dialog: alert: error | Suite is occupied. Select another.");
        app.Answer("OK");
        app.WaitFor("nudTime");
        app.Pick("cbSuite", "2");
        app.Type("tbComment", "ice");
        app.Click("OK");
        var booking = WaitForBooking(app, Anna, b => b["Comment"]!.GetValue<string>() == "ice");
        // Picking the label "2" stores Suite 1, because the store's suite numbers are 0-based.
        Assert.Equal(1, booking["Suite"]!.GetValue<int>());
        // The window from 14.5 to 15.1 allows for the time between the click and this read.
        Assert.InRange(MinutesLeft(booking), 14.5, 15.1);
        app.WaitFor("Anna Smith\"");

        // Key 2 extends: the time left plus the second time; wrong minutes give the popup's message.
        app.Key("2");
        app.WaitFor("nudTime");
        shown = app.Show();
        Assert.Contains("text=\"ice\"", AppSession.Element(shown, "tbComment"));
        Assert.Contains("text=\"2\"", AppSession.Element(shown, "cbSuite"));
        int minutes = int.Parse(AppSession.Element(shown, "nudTime")!.Split('"')[1]);
        // The range leaves room for the extension's sum to come out a little lower as the
        // booking's time runs down.
        Assert.InRange(minutes, 33, 35);
        app.Type("nudTime", "abc");
        app.Click("OK");
        Assert.Contains("dialog: alert: Validation Error | Please select a suite and enter a valid time.", app.Show());
        app.Answer("OK");
        app.Type("nudTime", "40");
        app.Key("enter");
        // The condition "more than 30 minutes" tells the extended booking apart from the earlier
        // 15-minute one. The typed 40 replaces the total time, giving 39.5 to 40.1 minutes.
        booking = WaitForBooking(app, Anna, b => MinutesLeft(b) > 30);
        Assert.InRange(MinutesLeft(booking), 39.5, 40.1);

        // The Recoup menu opens the same popup; Escape cancels and nothing changes.
        app.Menu("Recoup/4 Add 45 min");
        app.WaitFor("nudTime");
        app.Key("esc");
        Assert.Null(AppSession.Element(app.Show(), "nudTime"));
        // Comparing the whole JSON, LastUpdate included, shows that Escape sent nothing to the
        // service.
        Assert.Equal(booking.ToJsonString(), Booking(app, Anna)!.ToJsonString());
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Clearing_suites_the_A_to_E_keys_and_the_grid_sort_kept_across_a_restart()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                AddPatients(seed, (Anna, "Anna", "Smith", "U1"), (Bob, "Bob", "Jones", "U2"));
                // In the default order Anna, in suite index 0, comes first and gets key A.
                AddRecoups(seed, (Anna, 0, 600), (Bob, 2, 1200));
            },
        });
        app.SignIn();
        Assert.Equal(["A", "Anna Smith"], KeyAndName(Rows(app.Show())[0]));

        // A click on the Name header sorts ascending, a second one descending; the keys follow the shown order.
        app.Tap("Name");
        // After the first tap the header reads "Name ▲", so the second tap must use that text.
        app.Tap("Name ▲");
        Assert.Equal(["A", "Bob Jones"], KeyAndName(Rows(app.Show())[0]));

        app.Restart();
        // After a restart the app may come back signed in or at the sign-in form, so the wait
        // accepts either one and signs in only when needed.
        app.ShowUntil(s => s.Contains("menu: File/Exit enabled=yes") || AppSession.Element(s, "Sign in")?.Contains("visible=yes") == true, 30000);
        if (!app.Show().Contains("menu: File/Exit enabled=yes")) app.SignIn();
        string shown = app.ShowUntil(s => Rows(s).Length == 2);
        // The header "Name ▼" shows the descending sort came back from before the restart.
        Assert.NotNull(AppSession.Element(shown, "Name ▼"));
        Assert.Equal(["A", "Bob Jones"], KeyAndName(Rows(shown)[0]));

        app.Key("A");
        app.WaitFor("Bob Jones: U2");
        // Key 0 is pressed with Bob's patient open and clears his suite, so one row is left.
        app.Key("0");
        app.ShowUntil(s => Rows(s).Length == 1);
        Assert.Null(Booking(app, Bob));
        Assert.NotNull(Booking(app, Anna));

        // A row of the grid opens its patient; Clear All asks first.
        app.Pick("DataGridRecoup", "0");
        app.WaitFor("Anna Smith: U1");
        app.Click("btnClearRecoup");
        Assert.Contains("dialog: alert: Confirmation | Remove all patients from recoup?", app.Show());
        app.Answer("yes");
        app.ShowUntil(s => Rows(s).Length == 0);
        // Clear All must also empty the service's store, not only the grid.
        Assert.Empty(app.CloudStore()["Recoups"]!.AsArray());
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void After_Logout_the_board_asks_the_service_nothing_and_counts_down_again_after_the_next_sign_in()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                AddPatients(seed, (Anna, "Anna", "Smith", "U1"));
                AddRecoups(seed, (Anna, 0, 600));
            },
        });
        app.SignIn();
        app.Menu("File/Logout");
        app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        // The wait is longer than one minute, so a minute refresh would have fallen due. Only the
        // absence of alert lines and error-log text is checked.
        app.Wait(65000);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:"));
        Assert.Equal("", app.ErrorLog);

        app.SignIn();
        int left = Seconds(Rows(app.ShowUntil(s => Rows(s).Length == 1))[0][4]);
        // A second reading lower than the first shows the countdown runs again after signing in.
        app.ShowUntil(s => Rows(s) is [var row] && Seconds(row[4]) < left);
    }

    [Fact]
    public void A_new_scan_saved_with_Enter_clears_the_patients_suite_on_the_service_and_the_board()
    {
        using var dev = new ScannerTests.Device();
        using var app = ScannerTests.Start(dev);
        // The booking is posted before signing in, for suite index 1, which is shown as "2".
        app.CloudApi(HttpMethod.Post, "Recoup?SuiteSet=0", RecoupJson(ScannerTests.Patient, 1, 600));
        app.SignIn();
        ScannerTests.OpenScanners(app);
        ScannerTests.AddScanner(app, 31234);
        app.Click("OK");
        ScannerTests.LoadPatient(app);
        Assert.Equal(["A", "2", "Jane Doe"], Rows(app.ShowUntil(s => Rows(s).Length == 1))[0][..3]);

        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
        app.WaitFor("page: ViewScans", 20000);
        // Enter saves the new scan and Escape leaves ViewScans. Saving must remove the patient's
        // booking, which the next lines check both on the grid and on the service.
        app.Key("Enter");
        app.Key("Escape");
        app.WaitFor("page: MainPage");
        app.ShowUntil(s => Rows(s).Length == 0);
        Assert.Empty(app.CloudStore()["Recoups"]!.AsArray());
        Assert.Single(app.CloudStore()["Scans"]!.AsArray());
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:") || l.StartsWith("alert:"));
    }

    // ---- helpers ----

    static void AddPatients(JsonObject seed, params (string Id, string First, string Last, string UserId)[] patients)
    {
        // AddPatients replaces any Patients list the seed already has, and every patient gets a
        // fixed LastUpdate.
        var list = new JsonArray();
        foreach (var p in patients)
            list.Add(JsonNode.Parse($$"""
                { "ClinicId": "{{Clinic}}", "SharedWith": [], "Dto": { "PatId": "{{p.Id}}", "LastName": "{{p.Last}}", "FirstName": "{{p.First}}",
                  "UserId": "{{p.UserId}}", "Email": "", "Listing": "", "Frequency": "", "Diagnosis": "", "Symptoms": "", "ReEvalFreq": 0,
                  "ReEvalDate": null, "Doctor": "", "Technician": "", "CSSP": "", "LastUpdate": "2024-01-01T00:00:00Z" } }
                """));
        seed["Patients"] = list;
    }

    /// <summary>Bookings of the first suite set: patient, suite (0-based) and seconds from now until the end.</summary>
    static void AddRecoups(JsonObject seed, params (string PatId, int Suite, int Seconds)[] recoups)
    {
        // One timestamp serves as LastUpdate for all bookings and for the suite set's update
        // entry, while each end time is counted from now separately.
        string now = DateTime.UtcNow.ToString("O");
        var list = new JsonArray();
        foreach (var r in recoups)
            list.Add(new JsonObject
            {
                ["ClinicId"] = Clinic, ["SuiteSet"] = 0, ["PatId"] = r.PatId, ["Suite"] = r.Suite,
                ["CompletedUtc"] = DateTime.UtcNow.AddSeconds(r.Seconds).ToString("O"), ["Comment"] = "heat", ["LastUpdate"] = now,
            });
        seed["Recoups"] = list;
        seed["RecoupUpdates"] = new JsonObject { [Clinic + "/0"] = now };
    }

    /// <summary>
    /// The payload posted to the service leaves the name fields and UserId blank and names the
    /// patient under "PatientId".
    /// </summary>
    static string RecoupJson(string patId, int suite, int seconds) => new JsonObject
    {
        ["PatientId"] = patId, ["Suite"] = suite, ["CompletedUtc"] = DateTime.UtcNow.AddSeconds(seconds).ToString("O"), ["Comment"] = "heat",
        ["LastName"] = "", ["FirstName"] = "", ["UserId"] = "", ["LastUpdate"] = DateTime.UtcNow.ToString("O"),
    }.ToJsonString();

    static void LoadAnna(AppSession app)
    {
        app.Click("btnLoadPatient");
        app.WaitFor("Smith");
        app.Pick("dgPatients", "Smith");
        app.Click("OK");
        app.WaitFor("Anna Smith: U1");
    }

    /// <summary>
    /// Reads the service's store fresh on every call and returns the first booking of the patient,
    /// or null when there is none.
    /// </summary>
    static JsonNode? Booking(AppSession app, string patId) =>
        app.CloudStore()["Recoups"]!.AsArray().FirstOrDefault(r => r!["PatId"]!.GetValue<string>() == patId);

    static JsonNode WaitForBooking(AppSession app, string patId, Func<JsonNode, bool> seen)
    {
        // Polls every 200 ms and tests the booking before the deadline check, so one last look
        // happens after the 15 s run out. The timeout message carries the store's bookings.
        for (var until = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(200))
        {
            if (Booking(app, patId) is { } b && seen(b)) return b;
            if (DateTime.UtcNow > until) throw new TimeoutException("no such booking: " + app.CloudStore()["Recoups"]);
        }
    }

    /// <summary>
    /// Gives minutes until the end, negative once the end has passed; a booking ending 15 minutes
    /// ahead and read 30 s later gives 14.5.
    /// </summary>
    static double MinutesLeft(JsonNode booking) => (booking["CompletedUtc"]!.GetValue<DateTime>().ToUniversalTime() - DateTime.UtcNow).TotalMinutes;

    /// <summary>"m:ss" or "-m:ss" of the time column as seconds.</summary>
    static int Seconds(string time)
    {
        // For "-0:07" the sign is -1 and the parts are "0" and "07", giving -(0 * 60 + 7) = -7;
        // "1:05" gives 65.
        int sign = time.StartsWith('-') ? -1 : 1;
        var parts = time.TrimStart('-').Split(':');
        return sign * (int.Parse(parts[0], CultureInfo.InvariantCulture) * 60 + int.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Takes the key and the name, skipping the suite column between them.
    /// </summary>
    static string[] KeyAndName(string[] row) => [row[0], row[2]];

    /// <summary>The recoup grid's rows as shown: key, suite, name, ID, time left, comment (none of them empty).</summary>
    static string[][] Rows(string shown)
    {
        // Rows keeps the quoted text of the labels named "-" that directly follow the body
        // element, up to the first other line. Each run of six labels forms one row. If no body
        // line exists, FindIndex returns -1 and the scan starts at the first line.
        var lines = shown.Split('\n');
        int body = Array.FindIndex(lines, l => l.StartsWith("el: name=body "));
        return lines.Skip(body + 1).TakeWhile(l => l.StartsWith("el: name=- type=Label "))
            .Select(l => l.Split('"')[1]).Chunk(6).ToArray();
    }
}
