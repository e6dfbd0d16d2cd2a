/*
 * End-to-end tests of the Setup window, the Help menu, saving the screen with key W and Change
 * Password, each starting the program through AppSession and signing in. Seed callbacks edit the
 * cloud service's JSON store before the start, providing clinic settings, Delta-DT presets and a
 * patient with two scans. The checks read the shown screen and the service's store. The Setup test
 * also restarts and uses SignedInAgain to reach a settled main window before checking which
 * settings held.
 */
using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using Xunit;

namespace PelriVan.Tests;

// Setup, the Help menu, screenshots and Change Password, from the program's start.
public class SetupTests
{
    /// <summary>
    /// Clinic is the ClinicId given to the seeded patient. Anna is that patient's id, reused as
    /// PatId on both seeded scans.
    /// </summary>
    const string Clinic = "1779520d-519d-4644-ba2a-ae061d236283";
    const string Anna = "11111111-1111-1111-1111-111111111111";

    [Fact]
    public void Setup_shows_the_settings_and_OK_saves_them_to_the_service_and_locally_so_they_hold_after_a_restart()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                // The clinic's settings are a JSON string inside the clinic record. WordBarGraphDT
                // is not shown by Setup, and later it must come back unchanged.
                seed["Clinics"]![0]!["Settings"] = """{ "RecoupTime1": 12, "HighlightLow": 32.5, "WordBarGraphDT": "Thermal" }""";
                // A single Delta-DT preset named Warm, which the service hands to the picker.
                seed["DeltaDTPresets"] = JsonNode.Parse("""
                    [ { "Name": "Warm", "Cold0": 128, "Cold1": 255, "Cold2": 33023, "Cold3": 65535, "Cold4": 8454143,
                        "Hot0": 8388608, "Hot1": 16711680, "Hot2": 16744448, "Hot3": 16776960, "Hot4": 16777088 } ]
                    """);
            },
        });
        // The recoup sound is a real file from the program's resources. Its path is what the test
        // expects to find again after the restart.
        string sound = Path.Combine(AppSession.RepoRoot, "001_PelriVan", "Resources", "Raw", "recoup.wav");
        string images = Directory.CreateDirectory(Path.Combine(app.Root, "images")).FullName;
        app.SignIn();

        // Key U opens Setup from the main window.
        app.Key("U");
        app.WaitFor("tbClinicName");
        string shown = app.Show();
        Assert.Contains("text=\"Main Street Clinic\"", AppSession.Element(shown, "tbClinicName"));
        Assert.Contains("text=\"Clinic ID: 1001\"", AppSession.Element(shown, "lClinicID"));

        // Section headings are tapped by their shown text, which starts with two spaces.
        app.Tap("  Recoup Suites");
        Assert.Contains("text=\"12\"", AppSession.Element(app.Show(), "nudRecoupTime1"));
        app.Type("nudRecoupTime1", "14");
        app.Click("Browse");
        app.PickFile(sound);

        // °F/°C: the temperature fields are shown again in the other unit.
        app.Tap("  Temperature Range");
        Assert.Contains("text=\"32.5\"", AppSession.Element(app.Show(), "nudHilightLow"));
        app.Check("cbEnglishUnits", true);
        // The stored value is 32.5 °C, shown in °F as 32.5 × 9/5 + 32 = 90.5.
        Assert.Contains("text=\"90.5\"", AppSession.Element(app.Show(), "nudHilightLow"));

        // The colour picker edits the tapped swatch; the detail font helper asks for a size.
        app.Tap("  Colors");
        app.Tap("pbPatternColor");
        // enter: true commits the typed hex value to the tapped swatch.
        app.Type("tbColorHex", "#123456", enter: true);
        app.Click("Detail Font");
        // The answer 20 goes to the font-size prompt; after the restart, the prompt must offer 20
        // as its initial value.
        app.Answer("20");

        // The Delta-DT presets come from the service when the picker opens.
        app.Tap("  Delta DT Colors");
        app.Check("cbDeltaDT", true);
        app.Tap("cbDTPresets");
        // The presets arrive from the service only when the picker opens, so the test waits for
        // Warm before picking it.
        app.WaitFor("\"Warm\"");
        app.Pick("cbDTPresets", "Warm");

        app.Tap("  Clinic Info");
        app.Type("tbClinicName", "North Clinic Yard");
        // The platform passes the typed letters on as key presses: Setup stays open.
        app.Key("Y");
        // Email Server Settings opens its own dialog; the first OK closes only that dialog.
        app.Click("Email Server Settings");
        app.WaitFor("tbEmailServer");
        app.Check("rbOther", true);
        app.Type("tbEmailServer", "smtp.example.org");
        app.Type("nudEmailPort", "2525");
        app.Click("OK");
        // This Browse, on the Clinic Info page, picks the image save folder.
        app.Click("Browse");
        app.PickFile(images);
        app.Check("rbImagePng", true);
        app.Click("OK");

        // The main window's title shows the new clinic name once Setup's OK is done.
        app.WaitFor("\"Ralmetra CloudNext - North Clinic Yard");
        // The recoup label now reads 14 minutes instead of the earlier 15.
        Assert.Contains("text=\"1 14 min\"", AppSession.Element(app.Show(), "lbl15Recoup"));
        var clinic = app.CloudStore()["Clinics"]![0]!;
        Assert.Equal("North Clinic Yard", clinic["Name"]!.GetValue<string>());
        var settings = JsonNode.Parse(clinic["Settings"]!.GetValue<string>())!;
        Assert.Equal(14, settings["RecoupTime1"]!.GetValue<int>());
        Assert.Equal(0x123456, settings["ColorPattern"]!.GetValue<int>());
        // Hot1 of the Warm preset was 16711680, which is 0xFF0000; picking the preset copied it
        // into the clinic settings.
        Assert.Equal(0xFF0000, settings["ColorDeltaDTHot1"]!.GetValue<int>());
        Assert.True(settings["EnglishUnits"]!.GetValue<bool>());
        // Even with English units on, HighlightLow is stored as 32.5; only the display changes to
        // °F.
        Assert.Equal(32.5, settings["HighlightLow"]!.GetValue<double>(), 3);
        Assert.Equal("smtp.example.org", settings["EmailServer"]!.GetValue<string>());
        Assert.Equal(2525, settings["EmailPort"]!.GetValue<int>());
        // A setting that Setup does not show goes back up as it came.
        Assert.Equal("Thermal", settings["WordBarGraphDT"]!.GetValue<string>());

        // After a restart: the service's settings and this computer's (sound, image folder, format, font) hold.
        app.Restart();
        // After a restart the sign-in may come from the stored session or need the gate, and
        // SignedInAgain handles both.
        SignedInAgain(app);
        app.Key("U");
        app.WaitFor("tbClinicName");
        shown = app.Show();
        Assert.Contains("text=\"North Clinic Yard\"", AppSession.Element(shown, "tbClinicName"));
        Assert.Contains("text=\"14\"", AppSession.Element(shown, "nudRecoupTime1"));
        Assert.Contains($"text=\"{sound}\"", AppSession.Element(shown, "tbCustomRecoupSound"));
        Assert.Contains($"text=\"{images}\"", AppSession.Element(shown, "tbImageSaveLocation"));
        Assert.Contains("checked=on", AppSession.Element(shown, "rbImagePng"));
        Assert.Contains("checked=on", AppSession.Element(shown, "cbEnglishUnits"));
        Assert.Contains("text=\"90.5\"", AppSession.Element(shown, "nudHilightLow"));
        app.Tap("  Colors");
        app.Click("Detail Font");
        // initial=20 shows that this computer kept the detail font size.
        Assert.Contains("prompt: Detail Font | Font size: | accept=OK cancel=Cancel initial=20", app.Show());
        app.Answer("20");
        Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:") || l.StartsWith("unhandled:"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void A_blank_clinic_name_gives_its_message_and_Cancel_keeps_the_old_settings()
    {
        using var app = AppSession.Start();
        app.SignIn();

        app.Menu("File/Setup");
        app.WaitFor("tbClinicName");
        // A blank clinic name blocks OK and shows the validation label.
        app.Type("tbClinicName", "");
        app.Click("OK");
        string shown = app.Show();
        Assert.Contains("text=\"Clinic Name is required and cannot be left blank.\"", AppSession.Element(shown, "lValidation"));
        Assert.Contains("visible=yes", AppSession.Element(shown, "lValidation"));

        app.Type("tbClinicName", "Other Name");
        app.Tap("  Recoup Suites");
        app.Type("nudRecoupTime1", "33");
        // Cancel drops every edit: Setup closes, the title and recoup label are unchanged, and no
        // settings request is sent.
        app.Click("btnCancel");
        shown = app.Show();
        Assert.Null(AppSession.Element(shown, "tbClinicName"));
        Assert.Contains("window: 0 \"Ralmetra CloudNext - Main Street Clinic", shown);
        Assert.Contains("text=\"1 15 min\"", AppSession.Element(shown, "lbl15Recoup"));
        Assert.DoesNotContain("POST /api/v1/Settings 200", app.CloudRequests);

        app.Key("U");
        app.WaitFor("tbClinicName");
        Assert.Contains("text=\"Main Street Clinic\"", AppSession.Element(app.Show(), "tbClinicName"));
        // Esc also closes Setup without saving, so the service still holds the old name.
        app.Key("esc");
        Assert.Null(AppSession.Element(app.Show(), "tbClinicName"));
        Assert.Equal("Main Street Clinic", app.CloudStore()["Clinics"]![0]!["Name"]!.GetValue<string>());
    }

    [Fact]
    public void Help_shows_the_hot_keys_the_version_and_release_notes_and_support_links_go_to_the_launcher()
    {
        using var app = AppSession.Start();
        app.SignIn();

        // Key K opens the hot-key list; Esc closes it again.
        app.Key("K");
        app.WaitFor("Load recoup patient");
        Assert.Contains("text=\"Save screen to image\"", app.Show());
        app.Key("esc");
        Assert.DoesNotContain("Load recoup patient", app.Show());

        app.Menu("Help/About");
        app.WaitFor("lVersion");
        // The version text ends with a space, so the match includes it.
        Assert.Contains("text=\"Version 1.0.0.0 \"", AppSession.Element(app.Show(), "lVersion"));
        app.Click("btnTabChangeLog");
        Assert.Contains("release notes", AppSession.Element(app.Show(), "lReleaseNotes"));
        Assert.Contains("visible=yes", AppSession.Element(app.Show(), "lReleaseNotes"));
        app.Click("btnClose");

        app.Menu("Help/Support");
        app.WaitFor("lPortal");
        // Each support link is handed to the launcher, which the log records as a "launched:"
        // line.
        app.Tap("lEmail");
        app.Tap("lPortal");
        app.Tap("lWebsite");
        app.WaitForLine("launched: mailto:support@vendor.example");
        app.WaitForLine("launched: https://portal.vendor.example/");
        app.WaitForLine("launched: https://www.vendor.example/");
        app.Click("btnClose");
        Assert.Null(AppSession.Element(app.Show(), "lPortal"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Key_W_saves_the_screen_as_an_image_named_after_the_patient_in_the_image_folder()
    {
        using var app = AppSession.Start(new() { Seed = SeedAnnaWithScans });
        string images = Directory.CreateDirectory(Path.Combine(app.Root, "images")).FullName;
        app.SignIn();
        app.Key("U");
        app.WaitFor("tbImageSaveLocation");
        app.Click("Browse");
        app.PickFile(images);
        app.Click("OK");
        // btnLoadPatient is shown again once Setup has closed.
        app.WaitFor("btnLoadPatient");

        app.Click("btnLoadPatient");
        app.WaitFor("Smith");
        // The patient is picked from the grid by surname.
        app.Pick("dgPatients", "Smith");
        app.Click("OK");
        app.WaitFor("Anna Smith: U1");
        app.Key("W");
        string first = Path.Combine(images, "Anna Smith - U1_1.jpg");
        // The first image in the folder gets the suffix _1.
        app.WaitFor($"dialog: alert: Information | Saved to {first} |");
        app.Answer("OK");
        // The file starts with the JPEG start marker FF D8.
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(first)[..2]);

        // The same key in the scan window (ViewScans, F1 opens the pattern and all scans).
        app.Key("F1");
        // F1 opens the ViewScans page with the pattern and every scan.
        app.WaitFor("page: ViewScans");
        app.Key("W");
        // The number goes up to _2 because _1 already exists in the folder.
        string second = Path.Combine(images, "Anna Smith - U1_2.jpg");
        app.WaitFor($"dialog: alert: Information | Saved to {second} |");
        Assert.True(File.Exists(second));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Change_password_asks_twice_and_checks_the_length_and_the_match()
    {
        using var app = AppSession.Start();
        app.SignIn();

        app.Menu("File/Change Password");
        Assert.Contains("dialog: prompt: Change Password | Enter your new password:", app.Show());
        // "short" has fewer than 8 characters, so an error alert follows.
        app.Answer("short");
        Assert.Contains("dialog: alert: Error | Password must be at least 8 characters long.", app.Show());
        app.Answer("OK");
        // After the alert's OK, the program asks for the new password again.
        app.Answer("longpassword");
        Assert.Contains("dialog: prompt: Change Password | Re-enter your new password to confirm:", app.Show());
        app.Answer("longpasswordX");
        Assert.Contains("dialog: alert: Error | Passwords do not match. Please try again.", app.Show());
        app.Answer("OK");
        app.Answer("longpassword");
        app.Answer("longpassword");
        // Matching entries of 8 or more characters close every dialog.
        Assert.DoesNotContain("dialog:", app.Show());
        Assert.Equal("", app.ErrorLog);
    }

    // ---- helpers ----

    /// <summary>After a restart the program signs in again by itself (its stored session) or at the gate.</summary>
    static void SignedInAgain(AppSession app)
    {
        // Waits up to 30 seconds for either the main menu or a visible gate, and signs in at the
        // gate only when needed.
        string shown = app.ShowUntil(s => s.Contains("menu: File/Exit enabled=yes") || AppSession.Element(s, "Sign in")?.Contains("visible=yes") == true, 30000);
        if (!shown.Contains("menu: File/Exit enabled=yes")) app.SignIn();
        // Waits until no ActivityIndicator line ends with visible=yes, so loading has finished
        // before the test goes on.
        app.ShowUntil(s => !s.Split('\n').Any(l => l.Contains(" type=ActivityIndicator ") && l.EndsWith("visible=yes")), 30000);
    }

    /// <summary>Anna with a pattern scan and a later scan (two rows of 200 readings each).</summary>
    static void SeedAnnaWithScans(JsonObject seed)
    {
        // One patient in the seeded clinic, with empty details and fixed dates.
        seed["Patients"] = JsonNode.Parse($$"""
            [ { "ClinicId": "{{Clinic}}", "SharedWith": [], "Dto": { "PatId": "{{Anna}}", "LastName": "Smith", "FirstName": "Anna",
                "UserId": "U1", "Email": "", "Listing": "", "Frequency": "", "Diagnosis": "", "Symptoms": "", "ReEvalFreq": 0,
                "ReEvalDate": null, "Doctor": "", "Technician": "", "CSSP": "", "LastUpdate": "2024-01-01T00:00:00Z" } } ]
            """);
        var data = new float[400];
        // Readings follow 3300 + 80·sin(i/10), so every value lies between 3220 and 3380.
        for (int i = 0; i < data.Length; i++) data[i] = 3300 + 80 * MathF.Sin(i / 10f);
        // 400 floats of 4 bytes each give 1600 bytes, copied in the machine's byte order and
        // stored as Base64.
        var bytes = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        var scans = new JsonArray();
        // Two scans with the same data: the first, marked as the pattern, on day 1, and a later
        // ordinary scan on day 2.
        foreach (var (id, pattern, day) in new[] { ("33333333-3333-3333-3333-333333333333", true, 1), ("44444444-4444-4444-4444-444444444444", false, 2) })
            scans.Add(new JsonObject
            {
                ["PatId"] = Anna,
                ["Dto"] = new JsonObject
                {
                    ["ScanId"] = id, ["Comment"] = "", ["ScanDateTime"] = $"2024-05-0{day}T10:00:00Z", ["Fossa"] = null, ["BTT"] = null,
                    ["Pre"] = true, ["Pat"] = pattern, ["Composite"] = false, ["Listing"] = "", ["Note"] = "", ["ScannedBy"] = null,
                    ["Data"] = Convert.ToBase64String(bytes), ["Segmental"] = 0, ["ScannerSerial"] = 30000, ["UserComment"] = "", ["IsDeleted"] = false,
                },
            });
        seed["Scans"] = scans;
    }
}
