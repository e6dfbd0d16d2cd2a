using System.Globalization;
using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using SkiaSharp;
using Xunit;

namespace PelriVan.Tests;

// The scan grid of the home screen, the View menu, the scan viewer (ViewScans, in its own window), the transparent
// overlay with the congruence popup, the scan context menu and Scan Utilities, on a patient whose scans the cloud
// stand-in holds: a pattern, a segmental scan, a cervical scan and a pre/post pair of one day.
public class ScanViewTests
{
    const string PatId = "11111111-2222-3333-4444-555555555555", OtherId = "22222222-2222-3333-4444-555555555555";
    // The grid shows 5 columns of 240 x 250 in a 1200 x 499 view (one row: in its middle; two rows: from its top).
    const double Row = 200;
    static readonly double[] Column = [120, 360, 600, 840, 1080];

    [Fact]
    public void The_home_grid_draws_the_scans_and_answers_clicks_hover_double_tap_rows_columns_and_scroll_keys()
    {
        using var app = Open();

        // Pattern first, then newest first; each cell shows its scan's detail on hover.
        string[] expected = ["PAT Pre C:pattern", "Pre C:segmental", "Pre C:cervical", "Post C:after", "Pre C:before"];
        for (int i = 0; i < 5; i++) Assert.EndsWith(expected[i], Tip(app, Column[i], Row));
        var cell = Cells(app, "pattern", 0);
        Assert.True(Count(cell, SKColors.Red) > 50);
        Assert.True(Count(Cells(app, "after", 3), SKColors.Lime) > 50);

        // Click selects (the cell's background changes) and clicks again deselects.
        app.Tap("pScanDisplay", Column[0], Row);
        Assert.Contains("menu: View/Overlay/Selected enabled=yes", app.Show());
        Assert.NotEqual(cell.GetPixel(50, 200), Cells(app, "selected", 0).GetPixel(50, 200));
        app.Tap("pScanDisplay", Column[0], Row);
        Assert.Contains("menu: View/Overlay/Selected enabled=no", app.Show());

        // Right click enables the scan menu; Ctrl+click edits the scan.
        app.Tap("pScanDisplay", Column[3], Row, right: true);
        Assert.Contains("context: pScanDisplay/Move Scan enabled=yes", app.Show());
        app.Key("Ctrl", "ctrl");
        app.Tap("pScanDisplay", Column[3], Row);
        Assert.Contains("text=\"after\"", AppSession.Element(app.Show(), "tbComment"));
        app.Click("Cancel");

        // A double tap opens the scan in the viewer's window; Esc closes it.
        app.Send(FormattableString.Invariant($"tap pScanDisplay {Column[1]} {Row} double"));
        Assert.Contains("window: 1 \"Line Graph: Sam Scanner: F100\" ScanWindow top", app.Window());
        app.Key("Escape");
        Assert.DoesNotContain("ScanWindow", app.Window());

        // Rows + and columns - (down to one): the grid scrolls; End shows the last scan, PageUp the one above.
        app.Tap("+");
        Assert.Contains("text=\"3\"", AppSession.Element(app.Show(), "lblRowCount"));
        for (int i = 0; i < 5; i++) app.Tap("-#2");
        Assert.Contains("text=\"1\"", AppSession.Element(app.Show(), "lblColCount"));
        app.Key("End");
        Assert.EndsWith("C:before", Tip(app, 100, 480));
        app.Key("PageUp");
        Assert.EndsWith("C:after", Tip(app, 110, 470));
        Clean(app);
    }

    [Fact]
    public void The_view_menu_and_keys_filter_the_scans_and_switch_the_graphs()
    {
        using var app = Open(breaks: true);

        app.Menu("View/✓ Pre");
        Assert.Equal(["C:pattern", "C:after", "C:before"], Tips(app));
        app.Menu("View/✓ Pre when Post");
        Assert.Equal(["C:pattern", "C:after"], Tips(app));
        app.Menu("View/Pre");
        app.Menu("View/Pre when Post");
        app.Key("F11");
        Assert.Equal(["C:pattern", "C:cervical"], Tips(app));
        app.Key("F11");
        Assert.Equal(["C:pattern", "C:segmental", "C:after", "C:before"], Tips(app));
        app.Key("F11");
        Assert.Equal(["C:pattern", "C:segmental", "C:cervical", "C:after", "C:before"], Tips(app));

        // The graph views are one radio group of the View menu; ←, Ctrl+D and Ctrl+B move in it.
        app.Key("Left");
        Assert.Contains("menu: View/✓ Lines Left", app.Show());
        app.Key("D", "ctrl");
        var dt = Cells(app, "dt", 3);
        app.Key("V");
        Assert.False(Same(dt, Cells(app, "youngblood", 3)));
        var youngblood = Cells(app, "youngblood", 3);
        app.Key("Y");
        Assert.False(Same(youngblood, Cells(app, "deltadt", 3)));
        app.Key("B", "ctrl");
        string shown = app.Show();
        Assert.Contains("menu: View/✓ Bar Graph Delta", shown);
        Assert.Contains("menu: View/   Lines DT", shown);
        Assert.True(Count(Cells(app, "bars", 0), SKColors.Lime) > 50);

        // The statistic of each region between the patient's breaks (T cycles its type); J hides the lines.
        app.Menu("View/Lines Delta");
        var regions = Cells(app, "regions", 3);
        string stat = AppSession.Element(app.Show(), "lStatType")!;
        app.Key("T");
        Assert.NotEqual(stat, AppSession.Element(app.Show(), "lStatType"));
        var none = Cells(app, "stat", 3);
        Assert.False(Same(regions, none));
        app.Key("J");
        Assert.False(Same(none, Cells(app, "hidden", 3)));
        Clean(app);
    }

    [Fact]
    public void The_viewer_places_and_saves_breaks_moves_lines_and_scans_and_saves_a_composite_on_close()
    {
        using var app = Open();
        app.Tap("pScanDisplay", Column[3], Row);
        app.Tap("pScanDisplay", Column[4], Row);
        app.Menu("View/Overlay/Selected");
        Assert.Contains("\"Line Graph: Sam Scanner: F100\" ScanWindow top", app.Window());

        // Hot keys (K) from the program's key list.
        app.Key("K");
        Assert.NotNull(AppSession.Element(app.Show(), "Select scan 1 to 9"));
        app.Key("Escape");

        // Scan 2 selected: a click puts measuring line 1 at the pointer, a right click line 2; dragging moves them.
        app.Key("2");
        app.Tap("sScans", 300, 300);
        app.Tap("sScans", 300, 500, right: true);
        var lines = Draw(app, "sScans", "lines");
        Assert.True(Line(lines, 300) && Line(lines, 500) && !Line(lines, 400));
        app.Send("drag sScans 300 300 300 400");
        app.Send("drag sScans 300 500 300 600 right");
        lines = Draw(app, "sScans", "moved");
        Assert.True(Line(lines, 400) && Line(lines, 600) && !Line(lines, 300) && !Line(lines, 500));

        // Shift + drag moves the selected scan along the spine; R puts it back.
        app.Key("Ctrl", "shift");
        app.Send("drag sScans 300 600 300 500");
        app.Key("Ctrl");
        Assert.False(Same(lines, Draw(app, "sScans", "shifted")));
        app.Key("R");
        Assert.True(Same(lines, Draw(app, "sScans", "reset")));

        // L: left clicks place breaks in the left, delta and right columns; L again saves them.
        app.Key("L");
        foreach (var (x, y) in new[] { (200, 150), (200, 400), (600, 200), (600, 500), (1000, 300) })
            app.Tap("sScans", x, y);
        app.Key("L");
        var breaks = Until(() => app.CloudStore()["Breaks"]?[PatId]?.AsArray());
        Assert.Equal([2, 1, 2], breaks.Select(b => b!.AsArray().Count));
        Assert.True(breaks[0]![0]!.GetValue<float>() < breaks[0]![1]!.GetValue<float>());

        // T cycles the region statistic.
        string stat = AppSession.Element(app.Show(), "lStatType")!;
        app.Key("T");
        Assert.NotEqual(stat, AppSession.Element(app.Show(), "lStatType"));
        Assert.False(Same(lines, Draw(app, "sScans", "regions")));

        // M adds a composite; closing asks how to save it: Cancel keeps nothing, Save as Pattern saves it.
        app.Key("M");
        app.Key("Escape");
        app.Click("Cancel");
        Assert.DoesNotContain("ScanWindow", app.Window());
        Assert.Equal(5, Scans(app).Count);
        app.Menu("View/Overlay/Selected");
        app.Key("M");
        app.Key("Escape");
        app.Click("Save as Pattern");
        var saved = Until(() => Scans(app).FirstOrDefault(s => s["Composite"]!.GetValue<bool>()));
        Assert.True(saved["Pat"]!.GetValue<bool>());
        Assert.Contains("CMP PAT", Tip(app, Column[0], Row));
        Clean(app);
    }

    [Fact]
    public void The_viewer_shows_bars_browses_the_history_exports_csv_adds_the_normal_example_and_takes_a_screenshot()
    {
        using var app = Open();

        // Pat + All Full: the pattern and one scan of the history at a time; C steps on; O exports what is shown.
        app.Click("btnPatPlusAllFull");
        Assert.Contains("C:segmental", Export(app, "first"));
        // A places breaks where the shown scans run alike (here with a segmental one) and saves them.
        app.Key("A");
        Assert.NotEmpty(Until(() => app.CloudStore()["Breaks"]?[PatId]?.AsArray())[2]!.AsArray());
        app.Key("C");
        string csv = Export(app, "second");
        Assert.Contains("C:pattern,,", csv);
        Assert.Contains("C:cervical", csv);
        Assert.True(csv.Split('\n').Length > 180);

        // N adds the normal example (left and right alike).
        app.Key("N");
        Assert.Contains("Normal example", Export(app, "normal"));

        // B: bar graphs, a tooltip names the scan under the pointer; Esc goes back to lines, then closes.
        app.Key("B");
        Assert.Contains("\"Bar Graph: Sam Scanner: F100\"", app.Window());
        Assert.True(Count(Draw(app, "sScans", "bars"), SKColors.Lime) > 100);
        Assert.Contains("C:pattern", Tip(app, 100, 300, "sScans"));

        // W saves a screenshot for the patient.
        app.Key("W");
        string alert = app.WaitForLine("alert: Information | Saved to ");
        Assert.True(File.Exists(Path.Combine(app.Root, alert.Split("Saved to ")[1].Split(" | ")[0])));
        app.Answer("OK");

        app.Key("Escape");
        Assert.Contains("\"Line Graph: Sam Scanner: F100\" ScanWindow top", app.Window());
        app.Key("Escape");
        Assert.DoesNotContain("ScanWindow", app.Window());
        Assert.Equal(5, Scans(app).Count);
        Clean(app);
    }

    [Fact]
    public void Pat_plus_All_opens_the_viewer_for_a_patient_whose_only_scan_is_a_pattern()
    {
        using var app = Open(patternOnly: true);
        app.Click("btnPatPlusAllFull");
        Assert.Contains("\"Line Graph: Sam Scanner: F100\" ScanWindow top", app.Window());
        Assert.Contains("C:pattern", Export(app, "pattern"));
        Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:"));
        Clean(app);
    }

    [Fact]
    public void The_transparent_overlay_shows_its_congruence_over_each_scan_and_opens_the_congruence_popup()
    {
        using var app = Open(twoPatterns: true);

        // Two patterns: O asks which one; dismissing the choice shows nothing and leaves the menu at "Show Pattern".
        app.Key("O");
        Assert.Contains("sheet: Select Scan to Overlay", app.Show());
        app.Answer("cancel");
        string shown = app.Show();
        Assert.Contains("menu: View/Show Pattern", shown);
        Assert.Contains("visible=no", AppSession.Element(shown, "gTO"));

        app.Key("O");
        app.Answer("1");
        Assert.Matches("text=\"\\d+\\.\\d\\d% .*C:pattern", Label(app, "lTO"));
        Assert.Contains("menu: View/Hide Transparent Overlay", app.Show());

        // Dragged by its handle over the pattern itself, then on over the segmental scan to the post scan.
        app.Send("drag gTOHandle 50 10 290 10");
        Assert.StartsWith("type=Label text=\"100.00% ", Label(app, "lTO"));
        app.Send("drag gTOHandle 50 10 530 10");
        string over = Label(app, "lTO");
        Assert.DoesNotContain("100.00%", over);

        // A click on the overlay compares it with the scan under it.
        app.Tap("sTO");
        shown = app.Show();
        Assert.Contains("C:after", AppSession.Element(shown, "lScan2"));
        Assert.Matches("Congruence: \\d+ of \\d+ data points", AppSession.Element(shown, "lDetails"));
        Assert.Contains(over.Split('"')[1].Split(' ')[0], AppSession.Element(shown, "lDetails"));
        Assert.True(Count(Draw(app, "sDisplay", "congruence"), SKColors.Lime) > 50);
        app.Key("Escape");
        app.Click("X");
        Assert.Contains("visible=no", AppSession.Element(app.Show(), "gTO"));
        Clean(app);
    }

    [Fact]
    public void The_scan_menu_of_the_grid_changes_pre_post_pattern_deletes_and_moves_scans_in_the_cloud()
    {
        using var app = Open();

        app.Tap("pScanDisplay", Column[3], Row, right: true);
        app.Menu("pScanDisplay/Toggle Pre/Post");
        Until(() => Scan(app, 4)["Pre"]!.GetValue<bool>());

        // The pattern moves only when confirmed.
        app.Tap("pScanDisplay", Column[2], Row, right: true);
        app.Menu("pScanDisplay/Toggle Pattern");
        app.Answer("no");
        Assert.False(Scan(app, 3)["Pat"]!.GetValue<bool>());
        app.Tap("pScanDisplay", Column[2], Row, right: true);
        app.Menu("pScanDisplay/Toggle Pattern");
        app.Answer("yes");
        Until(() => Scan(app, 3)["Pat"]!.GetValue<bool>());
        Assert.False(Scan(app, 1)["Pat"]!.GetValue<bool>());
        Assert.EndsWith("PAT Pre C:cervical", Tip(app, Column[0], Row));

        // Delete asks first; Move sends the scan to another patient chosen in the patient list.
        app.Tap("pScanDisplay", Column[4], Row, right: true);
        app.Menu("pScanDisplay/Delete Scan");
        app.Answer("no");
        Assert.Equal(5, Scans(app).Count);
        app.Tap("pScanDisplay", Column[4], Row, right: true);
        app.Menu("pScanDisplay/Delete Scan");
        app.Answer("yes");
        Until(() => Scans(app).Count == 4);
        app.Tap("pScanDisplay", Column[1], Row, right: true);
        app.Menu("pScanDisplay/Move Scan");
        Assert.Contains("Move Scan to Patient", app.Show());
        app.Pick("dgPatients", "Other");
        app.Click("OK");
        Until(() => app.CloudStore()["Scans"]!.AsArray().Any(s => s!["PatId"]!.GetValue<string>() == OtherId));
        Assert.Equal(["C:cervical", "C:after", "C:before"], Tips(app));
        Clean(app);
    }

    [Fact]
    public void A_patient_loaded_again_after_Toggle_Pattern_lists_the_new_pattern_first_and_O_overlays_it()
    {
        using var app = Open();
        app.Tap("pScanDisplay", Column[2], Row, right: true);
        app.Menu("pScanDisplay/Toggle Pattern");
        app.Answer("yes");
        Until(() => Scan(app, 3)["Pat"]!.GetValue<bool>());

        app.Click("btnLoadPatient");
        app.WaitFor("Sam");
        app.Pick("dgPatients", "Scanner");
        app.Click("OK");
        app.WaitFor("Sam Scanner: F100");
        Assert.Equal(["C:cervical", "C:segmental", "C:after", "C:before", "C:pattern"], Tips(app));
        app.Key("O");
        Assert.Matches("text=\"\\d+\\.\\d\\d% .*C:cervical", Label(app, "lTO"));
        Clean(app);
    }

    [Fact]
    public void Scan_utilities_edits_toggles_deletes_moves_views_and_exports_the_scans()
    {
        using var app = Open();
        app.Menu("File/Scan Utilities");
        Assert.Contains("page: ScanUtilities", app.Show());
        Assert.Equal(5, AppSession.Items(app.Show(), "dgScans").Length);

        app.Pick("dgScans", "3");
        app.Menu("Scan/Edit Scan");
        app.Type("tbNote", "N1");
        app.Type("tbComment", "edited, here");
        app.Check("cbPre", true);
        app.Click("OK");
        Until(() => Scan(app, 4)["Comment"]!.GetValue<string>() == "edited, here");
        Assert.True(Scan(app, 4)["Pre"]!.GetValue<bool>());
        Assert.Equal("N1", Scan(app, 4)["Note"]!.GetValue<string>());
        Assert.NotNull(AppSession.Element(app.Show(), "edited, here"));

        app.Menu("Scan/Toggle Pre/Post");
        Until(() => !Scan(app, 4)["Pre"]!.GetValue<bool>());
        app.Menu("Scan/Toggle Pattern");
        app.Answer("yes");
        Until(() => Scan(app, 4)["Pat"]!.GetValue<bool>());

        // View with Pattern: the pattern and the selected scan; View Any 2: two double-clicked rows.
        app.Pick("dgScans", "2");
        app.Menu("View/View with Pattern");
        Assert.Contains("C:edited", Export(app, "with-pattern"));
        app.Key("Escape");
        app.Menu("View/View Any 2");
        Assert.Contains("menu: View/View Any 2: ON", app.Show());
        app.Send("tap dgScans 100 60 double");
        app.Send("tap dgScans 100 115 double");
        string csv = Export(app, "any2");
        Assert.Equal(2, csv.Split('\n')[0].Split(",,").Length);
        app.Key("Escape");

        app.Pick("dgScans", "4");
        app.Menu("Scan/Delete Scan");
        app.Answer("yes");
        Until(() => Scans(app).Count == 4);
        app.Pick("dgScans", "1");
        app.Menu("Scan/Move Scan");
        app.Pick("dgPatients", "Other");
        app.Click("OK");
        Until(() => Scans(app).Count == 3);

        app.Menu("File/Export List");
        string file = Path.Combine(app.Root, "list.csv");
        app.PickFile(file);
        string[] rows = File.ReadAllLines(file);
        Assert.Equal("Date/Time,Composite,Pat,Note,Listing,Full,Pre/Post,Fossa,MCT,Comment", rows[0]);
        Assert.Equal(4, rows.Length);
        Assert.Contains(rows, r => r.EndsWith(",PAT,N1,,FULL,Post,None,None,\"edited, here\""));
        app.Key("Escape");
        Assert.Contains("page: MainPage", app.Show());
        Clean(app);
    }

    // ---- helpers ----

    /// <summary>Signs in and loads the patient Sam Scanner, whose scans the seed holds.</summary>
    static AppSession Open(bool twoPatterns = false, bool breaks = false, bool patternOnly = false)
    {
        var app = AppSession.Start(new() { Seed = seed =>
        {
            Seed(seed, twoPatterns, breaks);
            if (patternOnly) seed["Scans"] = new JsonArray(seed["Scans"]![0]!.DeepClone());
        } });
        try
        {
            app.SignIn();
            app.Click("btnLoadPatient");
            app.WaitFor("Sam");
            app.Pick("dgPatients", "Scanner");
            app.Click("OK");
            app.WaitFor("Sam Scanner: F100");
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }

    static void Seed(JsonObject seed, bool twoPatterns, bool breaks)
    {
        var clinic = seed["Clinics"]![0]!["Id"]!.GetValue<string>();
        JsonObject Patient(string id, string last, string first, string userId, string listing) => new()
        {
            ["ClinicId"] = clinic,
            ["Dto"] = new JsonObject
            {
                ["PatId"] = id, ["LastName"] = last, ["FirstName"] = first, ["UserId"] = userId, ["Email"] = "", ["Listing"] = listing,
                ["Frequency"] = "", ["Diagnosis"] = "", ["Symptoms"] = "", ["ReEvalFreq"] = 0, ["Doctor"] = "", ["Technician"] = "",
                ["CSSP"] = "", ["LastUpdate"] = "2025-01-01T00:00:00Z",
            },
        };
        // Data is the scan's float[2, columns] (left row, then right row) as the program keeps it, in base 64.
        JsonObject Scan(int n, string when, bool pre, bool pat, int columns, Func<double, (double L, double R)> f, int segmental, string comment)
        {
            var data = new float[2 * columns];
            for (int i = 0; i < columns; i++) (data[i], data[columns + i]) = ((float)f((double)i / columns).L, (float)f((double)i / columns).R);
            var bytes = new byte[data.Length * 4];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return new JsonObject
            {
                ["PatId"] = PatId,
                ["Dto"] = new JsonObject
                {
                    ["ScanId"] = $"aaaaaaaa-0000-0000-0000-00000000000{n}", ["Comment"] = comment, ["ScanDateTime"] = when, ["Pre"] = pre,
                    ["Pat"] = pat, ["Composite"] = false, ["Listing"] = "", ["Note"] = "", ["Data"] = Convert.ToBase64String(bytes),
                    ["Segmental"] = segmental, ["ScannerSerial"] = 30001, ["UserComment"] = "", ["IsDeleted"] = false,
                },
            };
        }
        seed["Patients"] = new JsonArray(Patient(PatId, "Scanner", "Sam", "F100", "L1"), Patient(OtherId, "Other", "Olive", "F200", ""));
        seed["Scans"] = new JsonArray(
            Scan(1, "2025-03-03T10:00:00Z", true, true, 180, t => (32 + Math.Sin(t * 6) * 0.8, 32.2 + Math.Cos(t * 5) * 0.6), 0, "pattern"),
            Scan(2, "2025-03-24T10:00:00Z", true, false, 160, t => (31 + Math.Sin(t * 9) * 0.7, 31.4 + t), 80, "segmental"),
            Scan(3, "2025-03-17T10:00:00Z", true, twoPatterns, 60, t => (33 + t, 33.3 + t * 0.5), 0, "cervical"),
            Scan(4, "2025-03-10T10:30:00Z", false, false, 180, t => (31.7 + Math.Sin(t * 7) * 0.5, 31.8 + Math.Cos(t * 4) * 0.4), 0, "after"),
            Scan(5, "2025-03-10T10:00:00Z", true, false, 180, t => (31.5 + Math.Sin(t * 7) * 0.9, 31.9 + Math.Cos(t * 4) * 0.7), 0, "before"));
        // Break lines (cm) of the left, right and delta columns.
        if (breaks) seed["Breaks"] = new JsonObject { [PatId] = JsonNode.Parse("[[3, 9, 12, 20], [6], [4, 14]]") };
    }

    /// <summary>The pointer rests on a point of a view: the tooltip's text, or null when nothing is under it.</summary>
    static string? Tip(AppSession app, double x, double y, string view = "pScanDisplay")
    {
        if (!app.Try(FormattableString.Invariant($"hover {view} {x} {y}")).Ok) return null;
        string line = AppSession.Element(app.ShowUntil(s => AppSession.Element(s, "lToolTip")!.EndsWith("visible=yes"), 5000), "lToolTip")!;
        return line.Split('"')[1];
    }

    /// <summary>The comments of the scans in the grid's row, left to right.</summary>
    static string[] Tips(AppSession app) =>
        Column.Select((x, i) => Tip(app, x, Row + i)).TakeWhile(t => t != null).Select(t => "C:" + t!.Split("C:")[1]).ToArray();

    static SKBitmap Cells(AppSession app, string name, int column) => Draw(app, "pScanDisplay", name, Column[column], Row);

    static SKBitmap Draw(AppSession app, string view, string name, double? x = null, double? y = null)
    {
        string file = Path.Combine(app.Root, name + ".png");
        app.Send($"draw {view} \"{file}\"" + (x == null ? "" : FormattableString.Invariant($" {x} {y}")));
        return SKBitmap.Decode(file);
    }

    static int Count(SKBitmap png, Func<SKColor, bool> match) => png.Pixels.Count(match);

    /// <summary>The opaque pixels near a colour (lines are drawn smoothed).</summary>
    static int Count(SKBitmap png, SKColor near) => Count(png, c => c.Alpha > 200
        && Math.Abs(c.Red - near.Red) < 40 && Math.Abs(c.Green - near.Green) < 40 && Math.Abs(c.Blue - near.Blue) < 40);

    static bool Same(SKBitmap a, SKBitmap b) => a.Pixels.SequenceEqual(b.Pixels);

    /// <summary>Whether a line is drawn across the graph near a height (most of the row painted).</summary>
    static bool Line(SKBitmap png, int y) =>
        Enumerable.Range(y - 2, 5).Any(r => Enumerable.Range(0, png.Width).Count(x => png.GetPixel(x, r).Alpha > 0) > png.Width * 0.8);

    /// <summary>O in the viewer: the CSV of the shown scans, saved through the file dialog.</summary>
    static string Export(AppSession app, string name)
    {
        string file = Path.Combine(app.Root, name + ".csv");
        app.Key("O");
        app.PickFile(file);
        return File.ReadAllText(file);
    }

    static string Label(AppSession app, string name) => AppSession.Element(app.Show(), name)!["el: name=".Length..].Split(' ', 2)[1];

    static List<JsonNode> Scans(AppSession app) => app.CloudStore()["Scans"]!.AsArray()
        .Where(s => s!["PatId"]!.GetValue<string>() == PatId && !s["Dto"]!["IsDeleted"]!.GetValue<bool>()).Select(s => s!["Dto"]!).ToList();

    static JsonNode Scan(AppSession app, int n) => app.CloudStore()["Scans"]!.AsArray()
        .First(s => s!["Dto"]!["ScanId"]!.GetValue<string>().EndsWith(n.ToString(CultureInfo.InvariantCulture)))!["Dto"]!;

    /// <summary>Waits until the cloud (or the program) has done what was asked: the value once it is there.</summary>
    static T Until<T>(Func<T?> value) where T : class
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(200))
        {
            try { if (value() is { } v) return v; } catch (IOException) { }
            if (DateTime.UtcNow > end) throw new TimeoutException("not done after 15 s");
        }
    }

    static void Until(Func<bool> done) => Until<object>(() => done() ? done : null);

    static void Clean(AppSession app)
    {
        Assert.Equal("", app.ErrorLog);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:"));
    }
}
