/*
 * Drives the real program end to end through AppSession against a separate scanner stub process,
 * covering scanner setup, scanning, saving and calibration flows. Each test first builds a Device,
 * which starts the stub on a pseudo-terminal and waits for it to come up. It then passes the
 * Device to Start, which seeds two calibrations and one patient and maps COM7 and COM8 to the
 * device link and COM9 to /dev/null. Scans need a registered scanner (OpenScanners, AddScanner)
 * and a loaded patient (LoadPatient). Results are read from UI dumps, the stub's output log, or
 * the cloud store file through WaitForScan.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using Xunit;

namespace PelriVan.Tests;

// Serial scanners: Setup's scanner panel, the scanner's button, taking a scan (C5ScanPage, ViewScans), NCM/Fossa/MCT
// (NCMPage), calibration adjustments and the XBee test page, with the serial scanner stand-in (stubs/Devices) on a
// pseudo-terminal that the program reaches as COM7 (and COM8; COM9 is no serial device).
public class ScannerTests
{
    /// <summary>
    /// Same id as the seeded patient's PatId; internal so other test classes can load the same
    /// patient.
    /// </summary>
    internal const string Patient = "0b9f4c1e-7a43-4a39-9a1e-4c7d8e5f6a70";
    /// <summary>
    /// Matches the dialog's title label line in the UI dump, so waiting on it means the Add dialog
    /// is open rather than the Setup panel's button of the same text.
    /// </summary>
    const string AddTitle = "name=lblTitle type=Label text=\"Add Scanner\"";

    [Fact]
    public void Setup_adds_edits_port_and_serial_of_and_removes_a_serial_scanner()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();

        OpenScanners(app);
        app.Click("Add Scanner");
        app.WaitFor(AddTitle);
        string shown = app.Show();
        // Exactly three matching picker items means every mapped port is listed, including COM9
        // even though it points at /dev/null.
        Assert.Equal(3, AppSession.Items(shown, "pickerPort").Count(i => i.Contains("(COM7)") || i.Contains("(COM8)") || i.Contains("(COM9)")));
        app.Type("entrySerial", "31234");
        app.Pick("pickerPort", "COM7");
        app.Click("btnOK");
        app.WaitFor("Scanner #31234");
        shown = app.Show();
        // The label uses the seeded CalibratedUtc of scanner 31234 formatted with the current
        // culture's short date pattern, so building the expected text the same way keeps the check
        // culture-independent.
        Assert.NotNull(AppSession.Element(shown, $"Calibrated {new DateTime(2024, 1, 1):d}"));
        Assert.NotNull(AppSession.Element(shown, "COM7"));

        app.Click("Edit");
        app.WaitFor("Edit Scanner");
        app.Pick("pickerPort", "COM8");
        app.Click("btnOK");
        // The quoted text attribute matches a label whose whole text is COM8, not a picker item
        // that only contains "(COM8)".
        app.WaitFor("text=\"COM8\"");

        app.Click("Edit");
        app.WaitFor("Edit Scanner");
        app.Type("entrySerial", "31235");
        app.Click("btnOK");
        app.WaitFor("Scanner #31235");
        shown = app.Show();
        // Changing the serial to 31235 makes the panel show the second seeded calibration's
        // factors and offsets, which proves the calibration is looked up by serial.
        Assert.NotNull(AppSession.Element(shown, "SF0: 1010  SF2: 990  OS0: 5  OS1: -5  OS2: 0"));
        Assert.Null(AppSession.Element(shown, "Scanner #31234"));

        app.Click("Remove");
        app.WaitFor("Are you sure you want to remove this scanner?");
        app.Answer("Yes");
        // ShowUntil keeps taking dumps until the row is gone, because removal is not reflected at
        // once.
        app.ShowUntil(s => AppSession.Element(s, "Scanner #31235") == null);
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Setup_refuses_a_serial_out_of_range_unknown_or_taken_and_keeps_the_old_port_when_a_new_one_fails()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);

        app.Click("Add Scanner");
        app.WaitFor(AddTitle);
        app.Pick("pickerPort", "COM7");
        app.Type("entrySerial", "29999");
        // A serial of 29999 leaves OK disabled, so out-of-range serials are refused before submit;
        // 31236 below passes that check but has no seeded calibration.
        Assert.Contains("enabled=no", AppSession.Element(app.Show(), "btnOK"));
        app.Type("entrySerial", "31236");
        app.Click("btnOK");
        app.WaitFor("Scanner #31236 not found in database.");
        app.Answer("OK");

        // Registers 31234 on COM7 so that adding 31234 again on COM8 hits the duplicate check
        // instead of the lookup.
        AddScanner(app, 31234);
        app.Click("Add Scanner");
        app.WaitFor(AddTitle);
        app.Type("entrySerial", "31234");
        app.Pick("pickerPort", "COM8");
        app.Click("btnOK");
        app.WaitFor("Duplicate Scanner.");
        app.Answer("OK");

        app.Click("Edit");
        app.WaitFor("Edit Scanner");
        app.Pick("pickerPort", "COM9");
        app.Click("btnOK");
        // COM9 maps to /dev/null, which the program fails to open as a serial port, so the edit
        // keeps COM7.
        app.WaitFor("Error opening COM9. Using old port.");
        app.Answer("OK");
        string shown = app.Show();
        Assert.NotNull(AppSession.Element(shown, "COM7"));
        // Exactly one visible scanner row shows that neither the refused duplicate nor the failed
        // edit added a scanner.
        Assert.Single(shown.Split('\n'), l => l.Contains("text=\"Scanner #") && l.EndsWith("visible=yes"));
    }

    [Fact]
    public void The_scanners_button_opens_the_scan_window_for_the_open_patient_only()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        // Closing Setup opens the configured port; this status text confirms the scanner answered
        // before any press is sent.
        app.WaitFor("Detected #31234 Open");

        dev.Send("press");
        app.Wait(1500);
        Assert.DoesNotContain("window: 1", app.Window());
        // With no patient loaded, the press must neither open a window nor make the program send
        // the scan command that the stub would log as a "< G" line.
        Assert.DoesNotContain(dev.Log, l => l.StartsWith("< G"));

        LoadPatient(app);
        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
        dev.WaitFor("< G: scan");
        // The scan streams from the stub for a while, hence the 20 s timeout instead of the
        // default.
        app.WaitFor("window: 1 \"Line Graph: Jane Doe: 77\" ScanWindow", 20000);
        Assert.Contains("page: ViewScans", app.Show());
    }

    [Fact]
    public void Key_S_takes_a_scan_that_Enter_saves_to_the_service_and_the_home_grid_shows()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        LoadPatient(app);

        app.Key("S");
        app.WaitFor("page: ViewScans");
        // A scan page left with Escape before the scanner's press lets the next press scan.
        app.Click("btnSegmental");
        app.WaitFor("page: C5ScanPage");
        app.Key("Escape");
        app.WaitFor("page: ViewScans");
        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
        app.WaitFor("page: ViewScans", 20000);
        app.Key("Enter");
        var scan = WaitForScan(app);
        Assert.Equal(31234, (long)scan["ScannerSerial"]!);
        var data = Convert.FromBase64String((string)scan["Data"]!);
        // Data is a packed array of 4-byte floats in machine byte order; the first half is the
        // left side and the second half the right, e.g. 500 floats give 250 per side.
        var temps = Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToSingle(data, i * 4)).ToArray();
        var (left, right) = (temps[..(temps.Length / 2)], temps[(temps.Length / 2)..]);
        // The expected count and temperature ranges come from the scanner.profile the stub plays.
        Assert.InRange(left.Length, 240, 260);
        Assert.InRange(left.Max(), 34.1f, 34.3f);
        Assert.InRange(right.Max(), 33.8f, 34.0f);
        Assert.InRange(right.Min(), 32.4f, 32.6f);

        app.Key("Escape");
        app.WaitFor("page: MainPage");
        // The home grid's button becoming enabled shows the patient now has a saved scan.
        Assert.Contains("enabled=yes", AppSession.Element(app.Show(), "btnPatPlusAllFull"));
        Assert.Equal("", app.ErrorLog);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:") || l.StartsWith("alert:"));

        // After a Fossa reading taken from the scan window, the scanner's press starts the next scan.
        app.Key("S");
        app.WaitFor("page: ViewScans");
        app.Click("btnFossa");
        app.WaitFor("\"Fossa\" ScanWindow");
        // Device.WaitFor counts matches over the whole log, so n waits for the nth "F: NCM"
        // command, one per press.
        for (int n = 1; n <= 2; n++)
        {
            dev.Send("press");
            dev.WaitFor("< F: NCM", n);
        }
        // This press closes the Fossa window, and the next one must start an ordinary scan.
        dev.Send("press");
        app.ShowUntil(s => !s.Contains("\"Fossa\" ScanWindow"));
        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
    }

    [Fact]
    public void The_infant_scan_keeps_the_first_pass_on_the_right_and_the_second_on_the_left()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        LoadPatient(app);

        app.Key("S");
        app.WaitFor("page: ViewScans");
        app.Click("btnInfant");
        app.WaitFor("page: C5ScanPage");
        dev.Send("press");
        // Waits for the stub's line reporting the first pass, then loads a flat 31.0 profile so
        // the second pass is distinguishable from the first.
        dev.WaitFor("< G (no press");
        app.Wait(1500);
        string flat = Path.Combine(app.Root, "flat.profile");
        // Two points at 31.0 on both sides give a constant 31.0 trace over the profile's range.
        File.WriteAllText(flat, "point 0 31.0 31.0\npoint 40 31.0 31.0\n");
        dev.Send("load " + flat);
        dev.Send("press");
        app.WaitFor("page: ViewScans", 20000);
        app.Key("Enter");
        var data = Convert.FromBase64String((string)WaitForScan(app)["Data"]!);
        var temps = Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToSingle(data, i * 4)).ToArray();
        var (left, right) = (temps[..(temps.Length / 2)], temps[(temps.Length / 2)..]);
        // Every left value near 31.0 means the second, flat pass landed on the left; the right
        // maximum near 34.2 comes from the first pass on the default profile.
        Assert.All(left, t => Assert.InRange(t, 30.9f, 31.1f));
        Assert.InRange(right.Max(), 34.1f, 34.3f);
        Assert.Contains("page: ViewScans", app.Show());
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void In_screening_mode_the_scanner_works_from_its_kept_calibration_and_scans_are_saved_locally()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        // Logging out after a normal session is what leaves the scanner's calibration stored
        // locally for the offline start that follows.
        LogoutAndExit(app);
        app.Restart();
        Screening(app);
        LoadPatient(app);
        app.WaitFor("Detected #31234 Open  - Screening (Offline) Mode");

        app.Key("S");
        app.WaitFor("page: ViewScans");
        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
        app.WaitFor("page: ViewScans", 20000);
        app.Key("Enter");
        app.Wait(500);
        app.Key("Escape");
        app.WaitFor("page: MainPage");
        Assert.Contains("enabled=yes", AppSession.Element(app.Show(), "btnPatPlusAllFull"));
        // No POST to the scans endpoint shows the offline scan was not sent to the service.
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("POST /api/v1/Scans"));
        Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:"));

        LogoutAndExit(app);
        app.Restart();
        Screening(app);
        LoadPatient(app);
        // After a second offline start the button is still enabled, so the scan was kept locally
        // across restarts.
        Assert.Contains("enabled=yes", AppSession.Element(app.Show(), "btnPatPlusAllFull"));
    }

    [Fact]
    public void NCM_Fossa_and_MCT_show_the_scanners_readings_and_Fossa_is_saved_with_the_patient()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        LoadPatient(app);

        app.Key("M");
        app.WaitFor("window: 1 \"NCM\"");
        dev.Send("press");
        // The shown difference matches the left and right readings checked below: 33.00 minus
        // 32.50 gives 0.50.
        app.WaitFor("text=\"0.50°C\"");
        string shown = app.Show();
        Assert.Contains("text=\"33.00°C\"", AppSession.Element(shown, "lLeftDT"));
        Assert.Contains("text=\"32.50°C\"", AppSession.Element(shown, "lRightDT"));
        Assert.Contains("text=\"Ambient: 22.0", AppSession.Element(shown, "lAmbient"));
        app.Key("Escape");
        app.WaitFor("page: MainPage");

        app.Key("F");
        app.WaitFor("window: 1 \"Fossa\"");
        dev.Send("press");
        dev.WaitFor("< F: NCM", 2);
        app.WaitFor("text=\"32.50°C\"");
        dev.Send("press");
        dev.Send("ncm 33.0 33.4");
        app.WaitFor("text=\"0.90°C\"");
        dev.Send("press");
        app.WaitFor("Save Fossa?");
        app.Answer("Yes");
        var scan = WaitForScan(app);
        // The stored Fossa value must match the 0.90 shown on screen, within rounding.
        Assert.InRange((float)scan["Fossa"]!, 0.85f, 0.95f);
        Assert.Equal(31234, (long)scan["ScannerSerial"]!);

        app.Click("btnMCT");
        app.WaitFor("window: 1 \"MCT\"");
        dev.Send("press");
        // The count is cumulative over the stub's whole log, so 4 includes the Fossa commands sent
        // earlier in this test.
        dev.WaitFor("< F: NCM", 4);
        app.WaitFor("text=\"33.40°C\"");
        app.Key("Escape");
        app.WaitFor("Save MCT?");
        app.Answer("No");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Setup_adjusts_a_scanners_calibration_and_the_adjustment_is_applied_at_the_next_start()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);

        app.Click("Adjust Calibration");
        app.WaitFor("This may seriously change");
        app.Answer("OK");
        app.WaitFor("Adjust Calibration for scanner #31234");
        app.Click("Warmer");
        app.Click("Right");
        // One Warmer and one Right step give the setting label "R10 W10".
        Assert.Contains("text=\"R10 W10\"", AppSession.Element(app.Show(), "lblSetting"));
        app.Click("OK");
        app.WaitFor("SF0: 1000  SF2: 990  OS0: 0  OS1: 10  OS2: 0");
        // The panel marks the scanner as adjusted next to its changed values.
        Assert.Contains("Adjusted Calibration", app.Show());
        app.Click("OK");

        app.Restart();
        app.WaitFor("menu: File/Exit enabled=yes", 30000);
        OpenScanners(app);
        // The same values after a restart show the adjustment was stored, not only held in memory.
        app.WaitFor("SF0: 1000  SF2: 990  OS0: 0  OS1: 10  OS2: 0");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Key_Q_on_a_new_scan_adjusts_it_live_and_Reset_makes_the_scanner_plain_again()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();
        OpenScanners(app);
        AddScanner(app, 31234);
        app.Click("OK");
        LoadPatient(app);
        dev.Send("press");
        app.WaitFor("page: C5ScanPage");
        app.WaitFor("page: ViewScans", 20000);

        app.Key("Q");
        app.WaitFor("Adjust Calibration for scanner #31234");
        app.Click("Warmer");
        app.Click("Reset");
        // Reset returns the setting label to "B B" regardless of the Warmer step before it.
        Assert.Contains("text=\"B B\"", AppSession.Element(app.Show(), "lblSetting"));
        app.Click("OK");
        app.WaitFor("Do you want to make these adjustments permanent?");
        app.Answer("Yes");
        app.Key("Enter");
        WaitForScan(app);
        app.Key("Escape");
        app.WaitFor("page: MainPage");

        OpenScanners(app);
        // Making the reset permanent restores the seeded values of 31234 and removes the adjusted
        // mark.
        app.WaitFor("SF0: 1000  SF2: 1000  OS0: 0  OS1: 0  OS2: 0");
        Assert.DoesNotContain("Adjusted Calibration", app.Show());
    }

    [Fact]
    public void The_XBee_test_page_talks_to_a_serial_port_and_reports_that_no_Bluetooth_radio_is_there()
    {
        using var dev = new Device();
        using var app = Start(dev);
        app.SignIn();

        app.Click("XBee Test");
        app.WaitFor("page: XBeeTestPage");
        app.Pick("portPicker", "COM7");
        app.Pick("baudPicker", "38400");
        app.Click("serialConnectButton");
        app.WaitFor("Connected to COM7");
        app.Type("serialEntry", "F");
        app.Click("serialSendButton");
        // The program reports the scanner's reply to the F command sent at 38400 baud.
        app.WaitFor("Power = 0800");
        dev.Send("press");
        // The double backslash matches a literal \n in the dump, which escapes newlines in the
        // received-text box.
        app.WaitFor("\\nT\\n");

        app.Click("scanButton");
        // The test host has no usable radio, so the scan reports it as off or unavailable.
        app.WaitFor("Bluetooth is off or unavailable");
    }

    // ---- helpers ----

    internal static AppSession Start(Device dev) => AppSession.Start(new()
    {
        Seed = seed =>
        {
            // Two calibrations keyed by DeviceSerial: 31234 is neutral and 31235 has non-zero
            // offsets, which the edit test relies on.
            seed["Calibrations"] = JsonNode.Parse("""
                [{ "DeviceSerial": 31234, "CalibratedUtc": "2024-01-01T12:00:00Z", "SF0": 1000, "SF2": 1000, "OS0": 0, "OS1": 0, "OS2": 0 },
                 { "DeviceSerial": 31235, "CalibratedUtc": "2024-02-01T12:00:00Z", "SF0": 1010, "SF2": 990, "OS0": 5, "OS1": -5, "OS2": 0 }]
                """);
            // The $$ raw string interpolates {{Patient}} while keeping the JSON's single braces
            // literal.
            seed["Patients"] = JsonNode.Parse($$"""
                [{ "ClinicId": "1779520d-519d-4644-ba2a-ae061d236283", "Dto": { "PatId": "{{Patient}}", "LastName": "Doe",
                   "FirstName": "Jane", "UserId": "77", "Email": "", "Listing": "", "Frequency": "", "Diagnosis": "", "Symptoms": "",
                   "ReEvalFreq": 0, "ReEvalDate": null, "Doctor": "", "Technician": "", "CSSP": "", "LastUpdate": "2024-01-01T00:00:00Z" } }]
                """);
        },
        Host = { ["PELRIVAN_SERIAL_PORTS"] = $"COM7={dev.Link};COM8={dev.Link};COM9=/dev/null" },
    });

    internal static void OpenScanners(AppSession app)
    {
        app.Click("btnSetup");
        app.WaitFor("Add Scanner");
        // The two leading spaces are part of the list item's text and must match exactly.
        app.Tap("  Scanners");
    }

    internal static void AddScanner(AppSession app, long serial)
    {
        app.Click("Add Scanner");
        app.WaitFor(AddTitle);
        app.Type("entrySerial", serial.ToString());
        app.Pick("pickerPort", "COM7");
        app.Click("btnOK");
        app.WaitFor($"Scanner #{serial}");
    }

    internal static void LoadPatient(AppSession app)
    {
        app.Click("btnLoadPatient");
        // Waits until the grid has its first row, since picking index 0 earlier would find
        // nothing.
        app.WaitFor("item: name=dgPatients 0");
        app.Pick("dgPatients", "0");
        app.Click("OK");
        app.WaitFor("Jane Doe: 77");
    }

    static void LogoutAndExit(AppSession app)
    {
        try { app.Menu("File/Logout and Exit"); }
        catch (InvalidOperationException) { }  // the program ended before it answered
    }

    static void Screening(AppSession app)
    {
        // The offline button only becomes visible once the program has finished starting, which
        // can take up to 30 s.
        app.ShowUntil(s => AppSession.Element(s, "Work Offline (Screening)")?.Contains("visible=yes") == true, 30000);
        app.Click("Work Offline (Screening)");
        app.WaitFor("Screening (Offline) Mode");
    }

    /// <summary>The scan the cloud stand-in holds for the patient (the newest), once it has one.</summary>
    static JsonObject WaitForScan(AppSession app)
    {
        // Polls every 200 ms for up to 15 s and throws TimeoutException if the store file never
        // holds a non-empty Scans array.
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            if (File.Exists(app.CloudStoreFile) && app.CloudStore()["Scans"] is JsonArray { Count: > 0 } scans)
                return scans[^1]!["Dto"]!.AsObject();
            if (DateTime.UtcNow > until) throw new TimeoutException("the cloud holds no scan");
            Thread.Sleep(200);
        }
    }

    /// <summary>The serial scanner stand-in (stubs/Devices) on a pseudo-terminal linked from a temp folder.</summary>
    internal sealed class Device : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// The temp folder holds the link to the pseudo-terminal and is deleted on Dispose.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pelrivan-scanner-").FullName;
        readonly List<string> log = new();

        public string Link => Path.Combine(dir, "ttyScanner");
        /// <summary>
        /// Returns a copy taken under the lock, because the output handler appends lines from
        /// another thread.
        /// </summary>
        public string[] Log { get { lock (log) return log.ToArray(); } }

        public Device()
        {
            // Takes the build configuration name from the folder above the test output folder,
            // e.g. bin/Debug/net10.0 gives Debug, so the stub from the same configuration is run.
            string config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
            string stubs = Path.Combine(AppSession.RepoRoot, "stubs", "Devices");
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            foreach (var a in new[] { Path.Combine(stubs, "bin", config, "net10.0", "Devices.dll"), "scanner",
                Path.Combine(stubs, "scanner.profile"), "--link", Link })
                info.ArgumentList.Add(a);
            process = Process.Start(info)!;
            // The handler is attached before BeginOutputReadLine so no early output line is lost.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            process.BeginOutputReadLine();
            Send("interval 5");
            // The constructor returns only after the stub printed a /dev/ path, so the link exists
            // before the program tries to open it.
            WaitFor("/dev/");
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Waits until the stand-in has printed a line with the text (so many times).</summary>
        public void WaitFor(string text, int times = 1)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            // Counts every logged line containing the text, so repeated output is compared with
            // times cumulatively.
            while (Log.Count(l => l.Contains(text)) < times)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException($"the scanner stand-in printed no \"{text}\" ({times})");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Asks the stub to quit and waits up to 5 s; an IOException means its input is already
            // closed, and a stub still running is then killed.
            try { Send("quit"); process.WaitForExit(5000); } catch (IOException) { }
            if (!process.HasExited) process.Kill();
            process.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
