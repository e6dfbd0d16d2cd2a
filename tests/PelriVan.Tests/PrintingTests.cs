using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using UglyToad.PdfPig;
using Xunit;

namespace PelriVan.Tests;

// Reports: the print options of ViewScans (key P), batch print, the daily report and ROM print make their PDF pages
// (read back with PdfPig), and each action delivers the PDF: Print to the chosen printer stand-in, Preview to the
// host's launcher, Save PDF where the user picks, Share to the share stand-in.
public class PrintingTests
{
    const string PatId = "11111111-2222-3333-4444-555555555555";

    [Fact]
    public void Print_options_in_ViewScans_make_the_chosen_pages_and_print_to_the_chosen_printer()
    {
        using var app = AppSession.Start(new() { Seed = seed => Patient(seed, 1) });
        OpenPatient(app);
        app.Menu("View/Overlay/Pattern + All");
        app.WaitFor("page: ViewScans");
        app.Key("B");
        app.Key("D");
        app.Key("P");
        app.WaitFor("el: name=cbInfoReport");
        foreach (var box in new[] { "cbBarGraphNarrative", "cbBarGraph", "cb2BarGraph", "cbBargraphHistory", "cbLinesNarrative",
            "cbLineOverlay", "cbLineHistory", "cbUtilization", "cbInfoReport" })
            app.Check(box, true);
        app.Click("Preview");
        string[] pages = Pages(Lines(app, "launched: file ", 1)[0]["launched: file ".Length..]);

        // Bar graph + narrative, bar graph, 2 bar graphs, history, lines + narrative, overlay, line history, info,
        // utilization: the bar pages of the DT view in DT, each footer counting all pages.
        Assert.Equal(11, pages.Length);
        for (int i = 0; i < pages.Length; i++)
            Assert.Contains($"Page {i + 1} of 11", pages[i]);
        foreach (int i in new[] { 0, 2, 3 })
        {
            Assert.Contains("Spinal Thermography Report", pages[i]);
            Assert.Contains($" {DateTime.Today.Year} DT ", pages[i]);
        }
        Assert.Contains("findings on this examination", pages[1]);
        Assert.Contains("findings on this examination", pages[6]);
        Assert.Equal("landscape landscape portrait portrait landscape", string.Join(" ", new[] { 3, 4, 5, 7, 8 }.Select(i => pages[i].Split(' ')[0])));
        Assert.Contains("Velbevio Thermography", pages[9]);
        Assert.Contains("Velbevio Utilization Report", pages[10]);

        // Print goes to the printer picked, which the next print offers first; without a page kind nothing happens.
        Directory.CreateDirectory(Path.Combine(app.PrinterDir, "Office"));
        app.Key("A");
        app.Key("P");
        string shown = app.ShowUntil(s => s.Contains("BarGraph with Chart"));
        Assert.Contains("checked=on", AppSession.Element(shown, "cb2BarGraph"));
        Assert.Contains("item: name=pkPrinter 1 \"Office\"", shown);
        app.Check("cb2BarGraph", false);
        app.Click("Print");
        Assert.Contains("page: PopupPage", app.Show());
        app.Check("cb2BarGraph", true);
        app.Pick("pkPrinter", "Office");
        app.Click("Print");
        pages = Pages(Printed(app, "Office", 1)[0]);
        Assert.Matches(@"^landscape .* DT .*Page 1 of 1$", Assert.Single(pages));
        app.Key("P");
        Assert.Contains("item: name=pkPrinter 1 \"Office\" selected", app.ShowUntil(s => s.Contains("BarGraph with Chart")));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Batch_print_saves_its_pages_where_the_user_picks_and_the_daily_report_is_shared_after_it()
    {
        using var app = AppSession.Start(new() { Seed = seed =>
        {
            Patient(seed, 3);
            seed["Clinics"]![0]!["Settings"] = """{ "PrintHistoryColumns": 1, "PrintHistoryRows": 1 }""";
        } });
        OpenPatient(app);
        app.Key("P");
        app.WaitFor("el: name=rbLineOverlay");
        app.Check("rbLineOverlay", true);
        app.Type("nudOverlayScans", "2");
        app.Check("cbPatternEveryPage", true);
        app.Type("edComment", "Batch comment");
        Assert.Contains("text=\"Total: 3 scans. 2 pages.\"", app.Show());
        app.Click("Save PDF");
        app.WaitForLine("filepicker: save Report.pdf");
        string saved = Path.Combine(app.Root, "home", "Batch.pdf");
        app.PickFile(saved);

        // Two overlay pages of two scans, the pattern on each.
        string[] pages = Pages(saved);
        Assert.Equal(2, pages.Length);
        for (int i = 0; i < 2; i++)
        {
            Assert.Matches($"^portrait .*PAT-Pre .*Batch comment .*Page {i + 1} of 2$", pages[i]);
            Assert.Equal(2, pages[i].Split(" Scan ").Length - 1);
        }

        // A history grid of one cell still takes the repeated pattern and one scan a page.
        app.Key("P");
        app.WaitFor("el: name=rbLineHistory");
        app.Check("rbLineHistory", true);
        app.Check("cbPatternEveryPage", true);
        app.Click("Print");
        Assert.Equal(2, Pages(Printed(app, "", 1)[0]).Length);

        // The daily report's Share, after the batch print left its two pages behind.
        app.Menu("File/Daily Report");
        app.WaitFor("el: name=btnShare");
        app.Click("btnShare");
        string shared = Lines(app, "shared: file Ralmetra CloudNext Report | ", 1)[0].Split(" | ")[1];
        Assert.Matches(@"^portrait .*Daily Scan Report .*Doe, Jane - F-100 1 0 1 Page 1 of 1$", Assert.Single(Pages(shared)));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void ROM_print_makes_a_single_result_page_and_a_page_of_several_results()
    {
        using var app = AppSession.Start(new() { Seed = seed => Patient(seed, 3, 2) });
        OpenPatient(app);
        app.Menu("File/Batch Print");
        app.WaitFor("el: name=rbLineOverlay");
        app.Check("rbLineOverlay", true);
        app.Type("nudOverlayScans", "1");
        app.Click("Print");
        string batch = Printed(app, "", 1)[0];
        Assert.Equal(3, Pages(batch).Length);

        app.Click("btnROM");
        app.WaitFor("page: ROM");
        app.Pick("dgvROM", "0");
        app.Click("btnPreview");
        Assert.Matches(@"^landscape .*Range of Motion Report .*Cervical Flexion/Extension .*ROM 1 .*Page 1 of 1$",
            Assert.Single(Pages(Lines(app, "launched: file ", 1)[0]["launched: file ".Length..])));
        app.Click("btnSelectSame");
        app.Click("btnPrint");
        Assert.Matches($@"^landscape .*Range of Motion Report .* {DateTime.Today.AddDays(-1):d} .* {DateTime.Today.AddDays(-2):d} .*Percent of Change .*Page 1 of 1$",
            Assert.Single(Pages(Printed(app, "", 2).Single(f => f != batch))));
        Assert.Equal("", app.ErrorLog);
    }

    /// <summary>Adds a patient with scans a day apart (the first a pattern when there are more) and ROM results.</summary>
    static void Patient(JsonObject seed, int scans, int roms = 0)
    {
        string clinic = seed["Clinics"]![0]!["Id"]!.GetValue<string>();
        DateTime noon = DateTime.Today.AddHours(12).ToUniversalTime();
        seed["Patients"] = new JsonArray(JsonNode.Parse($$"""
            { "ClinicId": "{{clinic}}", "Dto": { "PatId": "{{PatId}}", "LastName": "Doe", "FirstName": "Jane", "UserId": "F-100",
              "Email": "", "Listing": "", "Frequency": "", "Diagnosis": "", "Symptoms": "", "ReEvalFreq": 0, "Doctor": "",
              "Technician": "", "CSSP": "", "LastUpdate": "{{noon:O}}" } }
            """));
        var list = new JsonArray();
        for (int k = 0; k < scans; k++)
        {
            var data = new float[2, 120];
            for (int i = 0; i < 120; i++)
            {
                data[0, i] = 32 + 1.5f * MathF.Sin(i / 12f + k);
                data[1, i] = data[0, i] + 0.6f * MathF.Sin(i / 7f + 2 * k);
            }
            var bytes = new byte[2 * 120 * 4];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            list.Add(JsonNode.Parse($$"""
                { "PatId": "{{PatId}}", "Dto": { "ScanId": "{{Guid.NewGuid()}}", "Comment": "Scan {{k + 1}}",
                  "ScanDateTime": "{{noon.AddDays(k + 1 - scans):O}}", "Fossa": 0.3, "Pre": {{(k % 2 == 0 ? "true" : "false")}},
                  "Pat": {{(k == 0 && scans > 1 ? "true" : "false")}}, "Composite": false, "Listing": "", "Note": "",
                  "Data": "{{Convert.ToBase64String(bytes)}}", "Segmental": 40, "ScannerSerial": 12345, "UserComment": "" } }
                """));
        }
        seed["Scans"] = list;
        var results = new JsonArray();
        for (int k = 0; k < roms; k++)
            results.Add(JsonNode.Parse($$"""
                { "Id": "{{Guid.NewGuid()}}", "PatId": "{{PatId}}", "TestIds": ["{{Guid.NewGuid()}}", "{{Guid.NewGuid()}}"],
                  "Dto": { "ProcedureData": { "RomPD": "b3ef2991-ca28-406d-aee0-51b3e98574a1", "RomG": "f6c872aa-25c3-4b6f-b94e-3b66a71e1fd9",
                    "ProcedureDateTime": "{{noon.AddDays(-k - 1):O}}", "Comment": "ROM {{k + 1}}" },
                    "TestDataList": [
                      { "RomTD": "74900ed2-8785-49ce-9409-55a9b92ed776", "Tripple": false, "Part1a": {{40 + k}}, "Part2a": {{50 - k}} },
                      { "RomTD": "6f991fe2-afcd-48a2-be4c-4adbbfa4e387", "Tripple": false, "Part1a": 30, "Part2a": {{35 + k}} } ] } }
                """));
        seed["RomResults"] = results;
    }

    static void OpenPatient(AppSession app)
    {
        app.SignIn();
        app.Click("btnLoadPatient");
        app.WaitFor("item: name=dgPatients 0");
        app.Pick("dgPatients", "0");
        app.Click("OK");
        app.WaitFor("Jane Doe: F-100");
    }

    /// <summary>Waits until the program printed at least n lines that start with the text; returns them.</summary>
    static string[] Lines(AppSession app, string start, int n)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100))
            if (app.Log.Where(l => l.StartsWith(start)).ToArray() is { } found && found.Length >= n) return found;
        throw new TimeoutException($"fewer than {n} lines \"{start}\":\n{string.Join("\n", app.Log.TakeLast(30))}");
    }

    /// <summary>Waits until the printer stand-in's folder (or a printer's subfolder) holds n PDFs; returns them.</summary>
    static string[] Printed(AppSession app, string printer, int n)
    {
        string dir = Path.Combine(app.PrinterDir, printer);
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100))
            if (Directory.GetFiles(dir, "*.pdf") is { } found && found.Length >= n) return found;
        throw new TimeoutException($"fewer than {n} PDFs in {dir}:\n{string.Join("\n", app.Log.TakeLast(30))}");
    }

    /// <summary>Each page of a PDF as "portrait|landscape" and its words, once the file is whole.</summary>
    static string[] Pages(string pdf)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                using var document = PdfDocument.Open(pdf);
                return document.GetPages().Select(p => string.Join(" ",
                    [p.Width > p.Height ? "landscape" : "portrait", .. p.GetWords().Select(w => w.Text)])).ToArray();
            }
            catch (Exception) when (DateTime.UtcNow < until) { }
        }
    }
}
