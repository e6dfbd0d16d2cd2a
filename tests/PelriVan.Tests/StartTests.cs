/*
 * Tests that the app starts at a sign-in gate and that signing in there opens the clinic's main
 * window. Each test disposes its AppSession through using, and asserts on the text from Show,
 * ShowUntil and WaitFor, on the cloud request log and on the error log.
 */
using PelriVan.Tests.Harness;
using Xunit;

namespace PelriVan.Tests;

// The start: MauiProgram through the host stand-in up to the sign-in gate, and signing in at the gate through
// the browser stand-in against the cloud stand-in.
public class StartTests
{
    [Fact]
    public void The_program_starts_to_the_sign_in_gate_with_its_local_database()
    {
        using var app = AppSession.Start();

        // The predicate holds only once the Sign in element's text contains visible=yes; a missing
        // element yields null and so counts as false.
        string shown = app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("visible=yes") == true);
        Assert.Contains("window: 0 \"Ralmetra CloudNext\" MainWindow", shown);
        Assert.Contains("page: MainPage", shown);
        Assert.Contains("enabled=yes visible=yes", AppSession.Element(shown, "Work Offline (Screening)"));
        Assert.Contains("visible=yes", AppSession.Element(shown, "First start on this computer: sign in once while online."));
        Assert.Contains("menu: File/New Patient enabled=no", shown);
        // TC.data in the program directory is checked as the local database file.
        Assert.True(File.Exists(Path.Combine(app.ProgramDir, "TC.data")));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void Signing_in_at_the_gate_loads_the_clinic_settings_rom_definitions_and_an_empty_patient_list()
    {
        using var app = AppSession.Start(new()
        {
            Seed = seed => seed["Clinics"]![0]!["Settings"] = """{ "RecoupTime1": 12 }""",
        });

        app.SignIn();
        // The text WaitFor returns is overwritten at once; the assertions read the Show result
        // instead.
        string shown = app.WaitFor("window: 0 \"Ralmetra CloudNext - Main Street Clinic");
        shown = app.Show();
        Assert.Contains("visible=no", AppSession.Element(shown, "Sign in"));
        Assert.Contains("menu: File/New Patient enabled=yes", shown);
        Assert.Contains("text=\"1 12 min\"", AppSession.Element(shown, "lbl15Recoup"));
        Assert.Contains("GET /api/v1/Settings/romsettings 200", app.CloudRequests);

        app.Click("btnLoadPatient");
        shown = app.WaitFor("Load Patient");
        shown = app.Show();
        Assert.Contains("page: PopupPage", shown);
        Assert.NotNull(AppSession.Element(shown, "dgPatients"));
        Assert.Empty(AppSession.Items(shown, "dgPatients"));
        Assert.Contains("GET /api/v1/Sync/patients 200", app.CloudRequests);
        Assert.Equal("", app.ErrorLog);
        Assert.DoesNotContain(app.Log, l => l.StartsWith("unhandled:"));
    }
}
