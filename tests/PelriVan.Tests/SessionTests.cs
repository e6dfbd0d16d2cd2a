/*
 * End-to-end tests of signing in, offline work, the first-run Welcome, updates, leaving the
 * program, window bounds and the command line. Each test starts the program through AppSession and
 * reads its screen as text lines such as "name … enabled=yes visible=yes". It acts through clicks,
 * keys and menu paths, then checks both the screen and what the cloud service recorded: its
 * request log as "METHOD path status" strings and its JSON store. Work happens in the background,
 * so ShowUntil, WaitFor and WaitForRequest poll until a condition holds, and the asserts after
 * them see settled state. Restart keeps the same data, which lets the tests check what survives
 * from one start to the next.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelriVan.Tests.Harness;
using Xunit;

namespace PelriVan.Tests;

// Sign-in, first run, updates, the session (log out, exit, window bounds) and the command line, from the program's
// start through the host stand-in against the cloud stand-in.
public class SessionTests
{
    /// <summary>
    /// The exact gate message for offline work without usable local clinic details. The offline
    /// test expects it twice: before any online run, and again after the details have aged past
    /// their limit.
    /// </summary>
    const string NoLocalData = "No local clinic data to work from. Sign in once while online first.";

    [Fact]
    public void A_refused_browser_sign_in_shows_its_error_on_the_gate_from_Sign_in_and_from_Enter_Credentials()
    {
        // With CLOUD_LOGIN_REFUSE set in the cloud configuration, the test expects the browser
        // sign-in to come back refused.
        using var app = AppSession.Start(new() { Cloud = { ["CLOUD_LOGIN_REFUSE"] = "true" } });

        // The wait is for enabled and visible together, not only for presence; a click before then
        // could land on a control that is still disabled.
        app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        app.Click("Sign in");
        app.WaitFor("The sign-in was refused.");
        string shown = app.Show();
        Assert.Contains("visible=yes", AppSession.Element(shown, "The sign-in was refused."));
        Assert.Contains("visible=yes", AppSession.Element(shown, "Sign in"));
        // New Patient stays disabled, so a refused sign-in unlocks nothing in the main menu.
        Assert.Contains("menu: File/New Patient enabled=no", shown);

        // "▾" opens the drop-down beside Sign in that holds Enter Credentials….
        app.Click("▾");
        Assert.Contains("visible=yes", AppSession.Element(app.Show(), "Enter Credentials…"));
        // Click returns what the program launched. The login address must carry prompt=login, so
        // the browser asks for credentials again instead of reusing its session.
        string launched = app.Click("Enter Credentials…");
        Assert.Contains("&prompt=login&", launched);
        // The wait needs both conditions: the drop-down has closed, and the refusal message is
        // shown again for this second attempt.
        shown = app.ShowUntil(s => AppSession.Element(s, "Enter Credentials…")?.Contains("visible=no") == true
            && AppSession.Element(s, "The sign-in was refused.")?.Contains("visible=yes") == true);
        Assert.Contains("menu: File/New Patient enabled=no", shown);
        // No user lookup was requested, so a refusal stops the flow before any user is loaded.
        Assert.DoesNotContain(app.CloudRequests, r => r.StartsWith("GET /api/v1/Users"));
    }

    [Fact]
    public void Log_out_revokes_the_token_and_returns_to_the_gate_Enter_Credentials_signs_in_and_Log_out_and_Exit_ends()
    {
        using var app = AppSession.Start();
        app.SignIn();
        // A sign-in leaves exactly one refresh token in the service's store.
        Assert.Single(RefreshTokens(app));

        app.Menu("File/Logout");
        string shown = app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        Assert.Contains("menu: File/New Patient enabled=no", shown);
        // The revoke runs in the background. Waiting for its request comes before checking the
        // store, or the token could still be there.
        WaitForRequest(app, "POST /oauth/revoke 200");
        Assert.Empty(RefreshTokens(app));

        app.Click("▾");
        Assert.Contains("&prompt=login&", app.Click("Enter Credentials…"));
        app.WaitFor("menu: File/Exit enabled=yes", 30000);
        // The count is 2 because WaitForRequest counts over the whole session, and the first
        // sign-in already made one user lookup.
        WaitForRequest(app, "GET /api/v1/Users 200", 2);
        Assert.Contains("visible=no", AppSession.Element(app.Show(), "Sign in"));
        app.Menu("Help/About");
        Assert.Contains("page: PopupPage", app.Show());
        // Outside taps outside the About popup to close it, so the next menu command reaches the
        // main window.
        app.Outside();

        app.Menu("File/Logout and Exit");
        app.WaitForLine("window: closed", 30000);
        // Logout and Exit both revokes and closes; this is the second revoke of the session, hence
        // the count of 2.
        WaitForRequest(app, "POST /oauth/revoke 200", 2);
        Assert.Empty(RefreshTokens(app));
    }

    [Fact]
    public void Exit_ends_the_program_and_keeps_the_sign_in_for_the_next_start()
    {
        using var app = AppSession.Start();
        app.SignIn();

        app.Menu("File/Exit");
        app.WaitForLine("window: closed", 30000);
        // Exit closes the window without revoking, so the single token stays for the next start.
        Assert.Single(RefreshTokens(app));

        app.Restart();
        app.WaitFor("menu: File/Exit enabled=yes", 30000);
        Assert.Contains("visible=no", AppSession.Element(app.Show(), "Sign in"));
        Assert.Single(app.Log, l => l.StartsWith("launched:"));
        Assert.Equal("", app.ErrorLog);
    }

    [Fact]
    public void The_password_form_keeps_typed_letters_gives_its_messages_signs_in_and_creates_an_account()
    {
        using var app = AppSession.Start();
        // With no account created before, the hidden form opens in account-creation mode.
        OpenPasswordForm(app);
        // A first start opens the form on account creation.
        Assert.Contains("text=\"Create Account\"", AppSession.Element(app.Show(), "lblHeading"));

        app.Type("entryUsername", "yej@");
        // These letters go to the program as key presses while the popup is open. The popup must
        // stay, and the entry must still read "yej@", so the keys act as no hot keys here.
        app.Key("Y");
        app.Key("E");
        app.Key("J");
        string shown = app.Show();
        Assert.Contains("page: PopupPage", shown);
        Assert.Contains("text=\"yej@\"", AppSession.Element(shown, "entryUsername"));
        // With the password empty, the form asks for both fields.
        app.Click("btnLogin");
        Assert.Contains("text=\"Enter your email and password.\"", AppSession.Element(app.Show(), "lblError"));
        // "abcdefgh" has 8 letters and is still refused. The assertion matches only the start of
        // the message, so the rule is more than a length check.
        app.Type("entryPassword", "abcdefgh");
        app.Click("btnLogin");
        Assert.Contains("text=\"Password must be at least 8 characters", AppSession.Element(app.Show(), "lblError"));
        app.Type("entryPassword", "Fresh#2025");
        app.Type("entryConfirmPassword", "Other#2025");
        app.Click("btnLogin");
        Assert.Contains("text=\"Passwords don't match.\"", AppSession.Element(app.Show(), "lblError"));

        // btnToggleMode switches the form from creating an account to signing in.
        app.Click("btnToggleMode");
        app.Type("entryUsername", "doctor@clinic.example");
        app.Type("entryPassword", "Wrong#2024");
        app.Click("btnLogin");
        shown = app.ShowUntil(s => AppSession.Element(s, "lblError")?.Contains("text=\"Wrong email or password.\"") == true);
        // A wrong password also clears the password entry.
        Assert.Contains("text=\"\"", AppSession.Element(shown, "entryPassword"));
        app.Type("entryPassword", "Doctor#2024");
        // Enter again while the sign-in waits for the service starts no second one.
        app.PauseCloud(true);
        app.Key("enter");
        app.Key("enter");
        app.PauseCloud(false);
        app.WaitFor("menu: File/Exit enabled=yes", 30000);
        app.WaitFor("window: 0 \"Ralmetra CloudNext - Main Street Clinic");
        // Exactly one token request shows that the second Enter was ignored.
        Assert.Single(app.CloudRequests, r => r == "POST /oauth/token 200");

        app.Menu("File/Logout");
        // After a logout the form opens in creation mode again, so no toggle is needed before
        // signing up.
        OpenPasswordForm(app);
        app.Type("entryUsername", "fresh@clinic.example");
        app.Type("entryPassword", "Fresh#2025");
        app.Type("entryConfirmPassword", "Fresh#2025");
        app.Click("btnLogin");
        // The new account has no clinic yet: the first-run Welcome follows.
        app.WaitFor("Enter New Clinic Info", 30000);
        WaitForRequest(app, "POST /dbconnections/signup 200");
        // The new account is now in the service's Users store.
        Assert.Contains(app.CloudStore()["Users"]!.AsArray(), u => (string?)u!["Email"] == "fresh@clinic.example");
    }

    [Fact]
    public void Work_offline_needs_local_clinic_details_from_an_online_run_within_the_14_day_expiry()
    {
        using var app = AppSession.Start();
        // Before any online run, the offline button is usable but leads only to the no-local-data
        // message.
        app.ShowUntil(s => AppSession.Element(s, "Work Offline (Screening)")?.Contains("enabled=yes visible=yes") == true);
        app.Click("Work Offline (Screening)");
        string shown = app.ShowUntil(s => AppSession.Element(s, NoLocalData)?.Contains("visible=yes") == true);
        Assert.Contains("menu: File/New Patient enabled=no", shown);

        // The online run's background sync writes the local clinic details before it asks for changed patients.
        app.SignIn();
        // Waiting for the patients sync guarantees that the local clinic details are already
        // written.
        WaitForRequest(app, "GET /api/v1/Sync/patients 200");
        app.Menu("File/Logout");
        app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        app.Click("Work Offline (Screening)");
        // Offline entry now succeeds from the details that the online run wrote.
        app.WaitFor("Main Street Clinic -  - Screening (Offline) Mode");
        Assert.Contains("visible=no", AppSession.Element(app.Show(), "Work Offline (Screening)"));

        app.Menu("File/Logout");
        app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        // 15 days is past the 14-day limit, so the same details are now refused with the
        // no-local-data message.
        AgeLocalDetails(app, TimeSpan.FromDays(15));
        app.Click("Work Offline (Screening)");
        shown = app.ShowUntil(s => AppSession.Element(s, NoLocalData)?.Contains("visible=yes") == true);
        Assert.DoesNotContain("Screening (Offline) Mode", shown);
        Assert.Contains("menu: File/New Patient enabled=no", shown);
    }

    [Fact]
    public void A_user_without_a_clinic_gets_the_Welcome_where_Quit_ends_and_create_new_makes_the_clinic_and_opens_Setup()
    {
        // The browser sign-in returns this address, which the test treats as a user without a
        // clinic, so the Welcome appears.
        using var app = AppSession.Start(new() { Cloud = { ["CLOUD_LOGIN_EMAIL"] = "new@clinic.example" } });
        app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        app.Click("Sign in");
        app.WaitFor("Enter New Clinic Info", 30000);
        // Quit on the Welcome closes the window without creating a clinic.
        app.Click("Quit");
        app.WaitForLine("window: closed", 30000);

        // The next start signs in with the kept token and welcomes the user again.
        app.Restart();
        app.WaitFor("Enter New Clinic Info", 30000);
        // The clinic count before the click is the baseline for checking that exactly one clinic
        // is added.
        int clinics = app.CloudStore()["Clinics"]!.AsArray().Count;
        // btnEnterInfo creates the clinic in the service and then opens Setup on its clinic info
        // panel.
        app.Click("btnEnterInfo");
        app.WaitFor("name=tbClinicName", 30000);
        string shown = app.Show();
        Assert.Contains("visible=yes", AppSession.Element(shown, "panelClinicInfo"));
        WaitForRequest(app, "POST /api/v1/Admin/clinics 200");
        var store = app.CloudStore();
        Assert.Equal(clinics + 1, store["Clinics"]!.AsArray().Count);
        var user = store["Users"]!.AsArray().First(u => (string?)u!["Email"] == "new@clinic.example")!;
        // The user is now tied to the new clinic by a non-empty GUID.
        Assert.NotEqual(Guid.Empty, Guid.Parse((string)user["Clinic"]!));
    }

    [Fact]
    public void A_newer_version_offers_the_update_with_its_notes_and_fetches_the_installer_and_with_none_sign_in_goes_on()
    {
        // This temp folder is given to the cloud service as CLOUD_UPDATES. It starts empty, so the
        // first start offers no update.
        string updates = Directory.CreateTempSubdirectory("pelrivan-updates-").FullName;
        try
        {
            using var app = AppSession.Start(new() { Cloud = { ["CLOUD_UPDATES"] = updates } });
            app.ShowUntil(s => AppSession.Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
            // With no version.json present, no alert is raised and the gate appears.
            Assert.DoesNotContain(app.Log, l => l.StartsWith("alert:"));

            byte[] installer = "MZ installer of 9.1.0"u8.ToArray();
            File.WriteAllBytes(Path.Combine(updates, "SetupPelriVan.exe"), installer);
            // The feed advertises 9.1.0, which is newer than the running 1.0.0.0. Its windowsUrl
            // points back at the cloud service's /app path, which serves the installer file.
            File.WriteAllText(Path.Combine(updates, "version.json"), $$"""
                { "version": "9.1.0", "windowsUrl": "{{app.CloudUrl}}/app/SetupPelriVan.exe", "notes": "Faster scans." }
                """);
            app.Restart();
            // The log records the alert text with its line breaks escaped as "\n", which is why
            // the expected text contains literal backslashes.
            string alert = app.WaitForLine("alert: Update |");
            Assert.Contains("Version 9.1.0 is available. Do you want to update now?\\n\\nFaster scans.", alert);
            // The gate stays hidden while the update question is open.
            Assert.Contains("visible=no", AppSession.Element(app.Show(), "Sign in"));
            app.Answer("yes");
            WaitForRequest(app, "GET /app/SetupPelriVan.exe 200");
            string saved = Path.Combine(app.TmpDir, "SetupPelriVan.exe");
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!(File.Exists(saved) && File.ReadAllBytes(saved).SequenceEqual(installer)) && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.Equal(installer, File.ReadAllBytes(saved));
        }
        finally
        {
            Directory.Delete(updates, true);
        }
    }

    [Fact]
    public void PIC_lines_open_the_patient_creating_it_and_a_second_start_hands_its_lines_to_the_running_one()
    {
        string save = Directory.CreateTempSubdirectory("pelrivan-pic-").FullName;
        try
        {
            // The command line reads PIC, first name, last name, id and save folder. The program
            // opens that patient after sign-in and creates it in the service if needed.
            using var app = AppSession.Start(new() { Args = ["PIC", "Ann", "Lee", "42", save] });
            app.SignIn();
            app.WaitFor("Ann Lee: 42", 30000);
            WaitForRequest(app, "POST /api/v1/Patients 200");
            // The PIC save path takes the screen images of that patient.
            app.Key("W");
            // The saved image is named "first last - id_n.jpg" in the PIC save folder; _1 marks
            // the first image.
            string saved = Path.Combine(save, "Ann Lee - 42_1.jpg");
            Assert.Contains($"alert: Information | Saved to {saved}", app.WaitForLine("alert: Information"));
            Assert.True(File.Exists(saved));
            app.Answer("OK");

            // StartAgain starts a second process on the same folders, which hands its lines to the
            // running program. A patient without an id is created, which makes the second POST.
            StartAgain(app, "PIC", "Bo", "Park");
            app.WaitFor("Bo Park", 30000);
            WaitForRequest(app, "POST /api/v1/Patients 200", 2);
            StartAgain(app, "PIC", "Ann", "Lee", "42");
            app.WaitFor("Ann Lee: 42", 30000);
            // The first patient's lines again make no third POST, because the existing patient is
            // opened.
            Assert.Equal(2, app.CloudRequests.Count(r => r == "POST /api/v1/Patients 200"));
            Assert.Equal("", app.ErrorLog);
        }
        finally
        {
            Directory.Delete(save, true);
        }
    }

    [Fact]
    public void The_main_window_size_and_position_are_kept_between_starts()
    {
        using var app = AppSession.Start();
        // A first start uses a 1200x800 window at 0,0.
        Assert.Contains("size=1200x800 at=0,0", app.Window());

        // The test moves and resizes window 0 to 900x600 at 40,30, as the assertion after the
        // restart reads it back.
        app.Send("window 0 900 600 40 30");
        app.Restart();
        Assert.Contains("MainWindow top size=900x600 at=40,30", app.Window());
    }

    // ---- helpers ----

    static JsonObject RefreshTokens(AppSession app) => app.CloudStore()["RefreshTokens"]!.AsObject();

    // Waits until the cloud stand-in has answered the request that many times.
    static void WaitForRequest(AppSession app, string request, int times = 1)
    {
        // The deadline is 30 seconds; on timeout, the message lists every request seen, to show
        // what did arrive.
        var until = DateTime.UtcNow.AddSeconds(30);
        // Counts are cumulative over the whole session, so callers pass the running total, such as
        // 2 for a second revoke.
        while (app.CloudRequests.Count(r => r == request) < times)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException(request + " not requested:\n" + string.Join("\n", app.CloudRequests));
            Thread.Sleep(100);
        }
    }

    // The hidden password form: five taps on the gate's version text, then its button.
    static void OpenPasswordForm(AppSession app)
    {
        app.ShowUntil(s => AppSession.Element(s, "lGateVersion")?.Contains("visible=yes") == true);
        // Five taps on the version text reveal the Username and Password button.
        for (int i = 0; i < 5; i++) app.Tap("lGateVersion");
        app.Click("Username and Password");
        app.WaitFor("name=lblHeading");
    }

    // Makes the local clinic details an online run wrote that old, with their code still matching.
    static void AgeLocalDetails(AppSession app, TimeSpan age)
    {
        // The program's local SQLite database, opened from its data folder.
        using var db = app.OpenLocalDb();
        using var command = db.CreateCommand();
        // Local time in the "yyyy/MM/dd HH:mm:ss" form the row holds. With an age of 15 days,
        // lastRun becomes now minus 15 days.
        DateTime lastRun = DateTime.Now - age;
        command.CommandText = "UPDATE localDetails SET lastRun=@lastRun, code=@code";
        command.Parameters.AddWithValue("@lastRun", lastRun.ToString("yyyy/MM/dd HH:mm:ss"));
        // The code is recomputed with MainPage.HashTime from the new lastRun, so only the age of
        // the details changes.
        command.Parameters.AddWithValue("@code", MainPage.HashTime(lastRun));
        // Exactly one details row must exist and be updated.
        Assert.Equal(1, command.ExecuteNonQuery());
    }

    // A second start of the program with the running one's folders (its single-instance pipe lives in TMPDIR).
    static void StartAgain(AppSession app, params string[] args)
    {
        // The configuration name comes from the test's own output path: the base directory is
        // bin/<configuration>/<target>/, so the parent of the target folder gives, for example,
        // "Debug".
        string configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = app.Root, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppSession.RepoRoot, "stubs", "Host", "bin", configuration, "net10.0", "PelriVan.Host.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        // The same data folder, TMPDIR and HOME as the running program, so the second start finds
        // the running program's pipe.
        info.Environment["PELRIVAN_DATA"] = app.DataDir;
        info.Environment["TMPDIR"] = app.TmpDir;
        info.Environment["HOME"] = Path.Combine(app.Root, "home");
        using var second = Process.Start(info)!;
        second.StandardInput.Close();
        // The process gets up to 30 seconds to hand over its lines and end; if it does not, it is
        // killed and the test fails.
        bool ended = second.WaitForExit(30000);
        if (!ended) second.Kill(true);
        Assert.True(ended, "the second start did not end");
        // No "ready" in its output means the second start never came up as a program of its own.
        Assert.DoesNotContain("ready", second.StandardOutput.ReadToEnd());
    }
}
