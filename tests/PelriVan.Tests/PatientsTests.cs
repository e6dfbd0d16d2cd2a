/*
 * Drives the running program through patient screens, from new, edit, load and close to notes,
 * invite, undelete, the daily report and sharing, and checks the cloud store and request log that
 * the session records. Most tests seed patients and scans through the session's Seed callback and
 * sign in. They then act through keys, menus and dialog answers. Changes are saved in the
 * background, so Until polls the store until it shows the change. The builders at the end give
 * seeded patients and scans the field set the program reads.
 */
using System.Text.Json.Nodes;
using PelriVan.Tests.Harness;
using SkiaSharp;
using Xunit;

namespace PelriVan.Tests;

// Patients: new/edit, load/reload/close with the 8-week strip, notes, portal invite, restoring deleted patients
// and scans, the daily report, sharing in Scan Utilities, and a new patient kept locally in screening mode.
public class PatientsTests
{
    /// <summary>
    /// Seeded patients default to MainClinic, which is also the clinic Cara is shared with;
    /// RiverClinic owns Cara and is the target of the share.
    /// </summary>
    const string MainClinic = "1779520d-519d-4644-ba2a-ae061d236283", RiverClinic = "aa921e38-f511-4b18-8b46-9d0d9c1d50d0";
    /// <summary>
    /// Fixed patient ids let the tests find seeded patients in the store by PatId.
    /// </summary>
    const string Anna = "11111111-1111-1111-1111-111111111111", Ben = "22222222-2222-2222-2222-222222222222",
        Cara = "33333333-3333-3333-3333-333333333333";

    [Fact]
    public void New_patient_is_checked_saved_to_the_service_and_opened_and_edit_changes_it()
    {
        using var app = AppSession.Start();
        app.SignIn();

        app.Click("btnNewPatient");
        Popup(app, "Add Patient");
        app.Type("tbFirstName", "Anna");
        app.Click("OK");
        // A first name alone fails the check before anything is sent.
        app.WaitFor("dialog: alert: Validation Error | You must enter a first and last name.");
        app.Answer("OK");
        app.Click("Cancel");

        app.Menu("File/New Patient");
        Popup(app, "Add Patient");
        app.Type("tbFirstName", "Anna");
        app.Type("tbLastName", "Berg");
        app.Type("tbUserID", "F-100");
        app.Pick("cbFrequency", "2x/week");
        app.Click("OK");
        // The new patient opens at once, and the store then holds exactly one patient.
        app.WaitFor("Anna Berg: F-100");
        var patient = Patients(app).Single()!["Dto"]!;
        Assert.Equal("Berg", (string?)patient["LastName"]);
        Assert.Equal("2x/week", (string?)patient["Frequency"]);

        app.Key("N");
        Popup(app, "Add Patient");
        app.Type("tbFirstName", "Ben");
        app.Type("tbLastName", "Cole");
        app.Type("tbUserID", "F-100");
        app.Click("OK");
        // The second patient reuses F-100, so the file number check rejects it.
        app.WaitFor("dialog: alert: Validation Error | Duplicate File Number");
        app.Answer("OK");
        app.Click("Cancel");

        app.Click("btnEditPatient");
        Popup(app, "Edit Patient");
        Assert.Contains("text=\"F-100\"", AppSession.Element(app.Show(), "tbUserID"));
        app.Type("tbDiagnosis", "Lumbar strain");
        app.Click("OK");
        app.WaitFor("Diagnosis: Lumbar strain");
        // The update reaches the store asynchronously, so this polls until the diagnosis shows up.
        Until(() => (string?)Patients(app).Single()!["Dto"]!["Diagnosis"] == "Lumbar strain");
        Assert.Contains("POST /api/v1/Patients/update 200", app.CloudRequests);
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Load_patient_searches_the_service_opens_the_patient_with_its_8_week_strip_reload_and_escape()
    {
        // With one minute added, today's scans sit just after midnight, at 00:01 and 00:06.
        DateTime today = DateTime.Today.AddMinutes(1);
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100"), Patient(Ben, "Cole", "Ben", "F-200"));
                seed["Scans"] = new JsonArray(Scan(Anna, today, true), Scan(Anna, today.AddMinutes(5), false), Scan(Anna, today.AddDays(-3), true));
                // One Escape closes the patient (the default asks for two within half a second).
                seed["Clinics"]![0]!["Settings"] = """{ "DoubleEscape": false }""";
            },
        });
        app.SignIn();

        app.Key("L");
        Popup(app, "Load Patient");
        Assert.Equal(2, AppSession.Items(app.Show(), "dgPatients").Length);
        app.Type("txtSearch", "col");
        // The search matches "col" against Cole and narrows the grid to that one row; clearing the
        // text brings both rows back.
        app.ShowUntil(s => AppSession.Items(s, "dgPatients") is [var only] && only.Contains("LastName = Cole"));
        app.Type("txtSearch", "");
        app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 2);
        app.Pick("dgPatients", "Berg");
        app.Click("OK");
        app.WaitFor("Anna Berg: F-100");
        Assert.Contains("GET /api/v1/Patients/page 200", app.CloudRequests);

        string png = Path.Combine(app.Root, "8week.png");
        app.Draw("s8Week", png);
        using (var strip = SKBitmap.Decode(png))
        {
            // The strip drawn from the seeded scans must contain both red and lime pixels.
            var colours = strip.Pixels.ToHashSet();
            Assert.Contains(SKColors.Red, colours);
            Assert.Contains(SKColors.Lime, colours);
        }

        app.Key("Escape");
        // Closing the patient disables edit and removes the name from the screen.
        string shown = app.ShowUntil(s => AppSession.Element(s, "btnEditPatient")!.Contains("enabled=no"));
        Assert.DoesNotContain("Anna Berg", shown);
        // F12 reopens the last closed patient, the same as the Reload Last Patient menu further
        // down.
        app.Key("F12");
        app.WaitFor("Anna Berg: F-100");
        app.Key("Escape");
        app.ShowUntil(s => !s.Contains("Anna Berg"));
        app.Menu("File/Reload Last Patient");
        app.WaitFor("Anna Berg: F-100");

        app.Key("I");
        Popup(app, "Load Patient");
        app.Click("Cancel");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Patient_notes_are_read_from_and_saved_to_the_service()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100"));
                seed["Notes"] = new JsonArray(new JsonObject
                {
                    ["PatId"] = Anna,
                    ["Dto"] = new JsonObject { ["NoteId"] = Guid.NewGuid().ToString(), ["NoteDateTime"] = "2026-01-02T10:00:00.5Z", ["Title"] = "Intake", ["Body"] = "Seeded body" },
                });
            },
        });
        app.SignIn();
        Open(app, "Berg", "Anna Berg: F-100");

        app.Key("Z");
        app.WaitFor("Notes for patient Anna Berg");
        app.Pick("cvNotes", "Intake");
        // Picking the note loads its seeded body into the editor.
        app.ShowUntil(s => AppSession.Element(s, "edNote")!.Contains("text=\"Seeded body\""));
        app.Type("edNote", "Changed body");
        app.Click("Close");
        // Closing with an edited body asks to save, and yes writes it to the service.
        app.WaitFor("dialog: alert: Save | Save changes?");
        app.Answer("yes");
        Until(() => (string?)Notes(app).Single()!["Dto"]!["Body"] == "Changed body");

        app.Click("btnNotes");
        app.WaitFor("Notes for patient Anna Berg");
        app.Click("btnNewNote");
        app.WaitFor("dialog: prompt: New Note");
        app.Answer("Second visit");
        // The prompt's answer becomes the title of a new note, so the list grows to two.
        app.ShowUntil(s => AppSession.Items(s, "cvNotes").Length == 2);
        Assert.Contains(Notes(app), n => (string?)n!["Dto"]!["Title"] == "Second visit");
        app.Key("Escape");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Invite_patient_checks_the_e_mail_and_sends_it_to_the_service()
    {
        using var app = AppSession.Start(new() { Seed = seed => seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100")) });
        app.SignIn();
        Open(app, "Berg", "Anna Berg: F-100");

        app.Menu("Cloud Portal/Invite Patient");
        app.WaitFor("dialog: prompt: Invite Patient");
        app.Answer("anna.example");
        // The invalid address re-opens the prompt without any request to the e-mail endpoint.
        app.WaitFor("dialog: prompt: Invite Patient");
        Assert.DoesNotContain(app.CloudRequests, r => r.Contains("Patients/email"));
        app.Answer("anna@example.com");
        Until(() => (string?)Patients(app).Single()!["Dto"]!["Email"] == "anna@example.com");
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Undelete_lists_the_deleted_patients_and_scans_from_the_service_and_restores_the_chosen_one()
    {
        DateTime day = DateTime.Today.AddDays(-2);
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100"), Patient(Ben, "Cole", "Ben", "F-200", deleted: true));
                seed["Scans"] = new JsonArray(Scan(Anna, day, true), Scan(Anna, day.AddHours(1), false, deleted: true));
            },
        });
        app.SignIn();

        app.Menu("File/Undelete/Patients");
        app.WaitFor("\"Cole, Ben - F-200\"");
        app.Click("Restore");
        // Restore with no selection only raises an error.
        app.WaitFor("dialog: alert: Error | Nothing selected");
        app.Answer("OK");
        app.Pick("cvDeleted", "Cole");
        app.Click("Restore");
        // The restored patient leaves the deleted list, and the store then shows Deleted false.
        app.ShowUntil(s => AppSession.Items(s, "cvDeleted").Length == 0);
        Until(() => Patients(app).Single(p => (string?)p!["Dto"]!["PatId"] == Ben)!["Dto"]!["Deleted"]!.GetValue<bool>() == false);
        app.Click("Close");

        Open(app, "Berg", "Anna Berg: F-100");
        app.Menu("File/Undelete/Scans");
        // The deleted scan is listed by its local time, one hour after the seeded day.
        app.WaitFor($"\"{day.AddHours(1):yyyy-MM-dd HH:mm}");
        app.Pick("cvDeleted", "0");
        app.Click("Restore");
        // Restoring clears IsDeleted on every scan in the store.
        Until(() => app.CloudStore()["Scans"]!.AsArray().All(s => !s!["Dto"]!["IsDeleted"]!.GetValue<bool>()));
        int loads = app.CloudRequests.Count(r => r == "GET /api/v1/Scans 200");
        app.Click("Close");
        // Closing reloads the patient's scans, so the count of scan GETs must grow past the count
        // taken before.
        Until(() => app.CloudRequests.Count(r => r == "GET /api/v1/Scans 200") > loads);
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Daily_report_lists_the_patients_scanned_on_the_chosen_day_and_opens_the_chosen_one()
    {
        DateTime today = DateTime.Today.AddMinutes(1);
        using var app = AppSession.Start(new()
        {
            Seed = seed =>
            {
                seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100"), Patient(Ben, "Cole", "Ben", "F-200"));
                seed["Scans"] = new JsonArray(Scan(Anna, today, true), Scan(Anna, today.AddMinutes(5), false), Scan(Ben, today.AddDays(-3), true));
            },
        });
        app.SignIn();

        app.Key("R");
        app.WaitFor("name=dpDay");
        // The report opens on today; Anna's two scans today give a single row for Berg.
        string shown = app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 1);
        Assert.NotNull(AppSession.Element(shown, "Berg"));
        app.Type("dpDay", today.AddDays(-2).ToString("yyyy-MM-dd"));
        shown = app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 0);
        // A day without scans leaves the grid empty and Print disabled.
        Assert.Contains("enabled=no", AppSession.Element(shown, "btnPrint"));
        app.Type("dpDay", today.AddDays(-3).ToString("yyyy-MM-dd"));
        // Three days back only Ben was scanned.
        shown = app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 1 && AppSession.Element(s, "Cole") != null);
        app.Pick("dgPatients", "0");
        app.Click("OK");
        app.WaitFor("Ben Cole: F-200");
        Assert.Contains("GET /api/v1/Patients/daily 200", app.CloudRequests);
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Scan_utilities_share_unshare_and_list_the_clinics_delete_the_own_patient_and_remove_a_share()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed => seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100"),
                Patient(Cara, "Dunn", "Cara", "R-1", RiverClinic, sharedWith: MainClinic)),
        });
        app.SignIn();
        Open(app, "Berg", "Anna Berg: F-100");

        app.Click("btnScanUtilities");
        app.WaitFor("menu: Patient Sharing/Share Patient enabled=yes");
        app.Menu("Patient Sharing/Share Patient");
        app.WaitFor("dialog: sheet: Clinics");
        // Answer 0 picks the first clinic in the sheet, which the next assertion shows is
        // RiverClinic.
        app.Answer("0");
        app.WaitFor("dialog: alert: Success | Patient shared successfully.");
        app.Answer("OK");
        Assert.Equal(RiverClinic, (string?)Shares(app, Anna).Single());
        app.Menu("Patient Sharing/Show Clinics");
        // The listed clinic is the one the patient was just shared with.
        app.WaitFor("dialog: alert: Shared Clinics | 1002 - Riverside Clinic");
        app.Answer("OK");
        app.Menu("Patient Sharing/Unshare Patient");
        app.WaitFor("dialog: alert: Success | Patient unshared successfully.");
        app.Answer("OK");
        Assert.Empty(Shares(app, Anna));
        app.Menu("File/Delete Patient");
        app.WaitFor("dialog: alert: Confirmation | Are you sure you want to delete this patient?");
        app.Answer("yes");
        // Deleting asks twice; both yes answers mark the patient Deleted in the store.
        app.WaitFor("dialog: alert: Confirmation | Are you REALLY REALLY sure?");
        app.Answer("yes");
        app.ShowUntil(s => s.Contains("page: MainPage") && !s.Contains("Anna Berg"));
        Until(() => Patients(app).Single(p => (string?)p!["Dto"]!["PatId"] == Anna)!["Dto"]!["Deleted"]!.GetValue<bool>());

        Open(app, "Dunn", "Cara Dunn: R-1");
        app.WaitFor("Shared from Riverside Clinic");
        // Cara belongs to RiverClinic and is only shared with MainClinic, so the shared label is
        // visible.
        Assert.Contains("visible=yes", AppSession.Element(app.Show(), "lSharedPatient"));
        app.Click("btnScanUtilities");
        app.WaitFor("menu: File/Remove Share enabled=yes");
        string shown = app.Show();
        // A shared patient can't be shared on, while Remove Share is enabled.
        Assert.Contains("menu: Patient Sharing/Share Patient enabled=no", shown);
        app.Menu("File/Remove Share");
        app.WaitFor("dialog: alert: Confirmation | Do you want to remove this shared patient?");
        app.Answer("yes");
        app.ShowUntil(s => s.Contains("page: MainPage") && !s.Contains("Cara Dunn"));
        // Removing the share drops MainClinic from Cara's SharedWith list.
        Assert.Empty(Shares(app, Cara));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void In_screening_mode_a_new_patient_is_kept_in_the_local_database()
    {
        using var app = AppSession.Start(new() { Seed = seed => seed["Patients"] = new JsonArray(Patient(Anna, "Berg", "Anna", "F-100")) });
        app.SignIn();
        // The first sync writes the clinic's details for screening mode and keeps the patients locally.
        Until(() => app.CloudRequests.Contains("GET /api/v1/Sync/patients 200"), 30000);
        app.Menu("File/Logout");
        // Logout goes back to sign-in, where the offline button becomes visible once screening
        // data exists; this may take up to 30 s.
        app.ShowUntil(s => AppSession.Element(s, "Work Offline (Screening)")?.Contains("visible=yes") == true, 30000);
        app.Click("Work Offline (Screening)");
        app.WaitFor("Screening (Offline) Mode");

        app.Key("N");
        Popup(app, "Add Patient");
        // In screening mode the file number box is disabled, so only names are entered.
        Assert.Contains("enabled=no", AppSession.Element(app.Show(), "tbUserID"));
        app.Type("tbFirstName", "Dora");
        app.Type("tbLastName", "Eck");
        app.Click("OK");
        app.WaitFor("Dora Eck");

        app.Key("N");
        Popup(app, "Add Patient");
        app.Type("tbFirstName", "Dora");
        app.Type("tbLastName", "Eck");
        app.Click("OK");
        // Without file numbers, the same first and last name is the duplicate check.
        app.WaitFor("dialog: alert: Validation Error | Duplicate Name.");
        app.Answer("OK");
        app.Click("Cancel");

        app.Key("L");
        Popup(app, "Load Patient");
        // The list holds the synced Anna and the local Dora.
        string shown = app.ShowUntil(s => AppSession.Items(s, "dgPatients").Length == 2);
        Assert.Contains(AppSession.Items(shown, "dgPatients"), i => i.Contains("FirstName = Dora, LastName = Eck"));
        app.Click("Cancel");
        // No patient POST was sent and the service still holds only Anna, so Dora exists only
        // locally.
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("POST /api/v1/Patients"));
        Assert.Single(Patients(app));
        Assert.Equal("", app.ErrorLog);
    }

    // ---- helpers ----

    /// <summary>Waits until the popup with that title is shown.</summary>
    static void Popup(AppSession app, string title) => app.WaitFor($"name=lblTitle type=Label text=\"{title}\"");

    /// <summary>
    /// Waits for the patient's row first, since the list fills asynchronously, then picks it by
    /// last name and waits until shownAs appears.
    /// </summary>
    static void Open(AppSession app, string lastName, string shownAs)
    {
        app.Click("btnLoadPatient");
        Popup(app, "Load Patient");
        app.ShowUntil(s => AppSession.Items(s, "dgPatients").Any(i => i.Contains("LastName = " + lastName)));
        app.Pick("dgPatients", "LastName = " + lastName);
        app.Click("OK");
        app.WaitFor(shownAs);
    }

    static JsonArray Patients(AppSession app) => app.CloudStore()["Patients"]!.AsArray();
    static JsonArray Notes(AppSession app) => app.CloudStore()["Notes"]!.AsArray();
    static JsonArray Shares(AppSession app, string patId) =>
        Patients(app).Single(p => (string?)p!["Dto"]!["PatId"] == patId)!["SharedWith"]!.AsArray();

    /// <summary>
    /// Polls every 200 ms and throws TimeoutException once ms has passed without done returning
    /// true; the default is 15 s.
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
    /// sharedWith is a params array after optional parameters, so callers pass it by name; with no
    /// clinics it gives an empty SharedWith array.
    /// </summary>
    static JsonObject Patient(string id, string last, string first, string userId, string clinic = MainClinic, bool deleted = false,
        params string[] sharedWith) => new()
    {
        ["ClinicId"] = clinic,
        ["SharedWith"] = new JsonArray(sharedWith.Select(s => (JsonNode)s).ToArray()),
        ["Dto"] = new JsonObject
        {
            ["PatId"] = id, ["LastName"] = last, ["FirstName"] = first, ["UserId"] = userId, ["Email"] = "", ["Listing"] = "",
            ["Frequency"] = "", ["Diagnosis"] = "", ["Symptoms"] = "", ["ReEvalFreq"] = 0, ["Doctor"] = "", ["Technician"] = "",
            ["CSSP"] = "", ["LastUpdate"] = "2020-01-01T00:00:00Z", ["Deleted"] = deleted,
        },
    };

    /// <summary>A scan at a local time, kept as the program saves it (UTC with a sub-second part).</summary>
    static JsonObject Scan(string patId, DateTime local, bool pre, bool deleted = false)
    {
        // Two rows of 60 samples: row 0 rises from 30 to 32.95 and row 1 falls from 30.5 to 28.73.
        var data = new float[2, 60];
        for (int i = 0; i < 60; i++) (data[0, i], data[1, i]) = (30 + i * 0.05f, 30.5f - i * 0.03f);
        var bytes = new byte[data.Length * 4];
        // BlockCopy copies the array row by row, so the 480 bytes hold row 0's 60 floats before
        // row 1's.
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        return new()
        {
            ["PatId"] = patId,
            ["Dto"] = new JsonObject
            {
                ["ScanId"] = Guid.NewGuid().ToString(), ["Comment"] = "", ["ScanDateTime"] = local.AddMilliseconds(500).ToUniversalTime().ToString("o"),
                ["Pre"] = pre, ["Pat"] = false, ["Composite"] = false, ["Listing"] = "", ["Note"] = "", ["Data"] = Convert.ToBase64String(bytes),
                ["Segmental"] = 0, ["ScannerSerial"] = 0, ["UserComment"] = "", ["IsDeleted"] = deleted,
            },
        };
    }
}
