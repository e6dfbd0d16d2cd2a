/*
 * Shows a support popup with email, portal and website links, plus a troubleshooting panel that
 * launches a bundled repair executable with elevation. The constructor decides once whether that
 * panel shows, based on a Device Guard registry value. Opening the popup attaches a keyboard
 * behavior whose key-up handler can close it, and closing the popup detaches it again. Every
 * handler runs its body through Global.Safe under the type's name, and all close paths go through
 * OnClose_Clicked, which guards against closing twice.
 */
using System.Diagnostics;
using System.Text.Json;
using RenbeNex.Application.Contracts;
using Plugin.Maui.KeyListener;

namespace PelriVan;

public partial class SupportPopup : CommunityToolkit.Maui.Views.Popup
{
    private const string SupportEmail = "support@vendor.example";
    private const string PortalUrl    = "https://portal.vendor.example";
    private const string WebsiteUrl   = "https://www.vendor.example";

    /// <summary>
    /// Set on the first close request and never cleared, so later clicks or key presses on the same
    /// instance do nothing.
    /// </summary>
    private bool _closing;

    private readonly Plugin.Maui.KeyListener.KeyboardBehavior keyboardBehavior = new();

    public SupportPopup()
    {
        InitializeComponent();

        // Only show the troubleshooting option on PCs that report memory integrity enabled.
        try
        {
            // If the key is absent, the panel keeps its XAML visibility. A missing Enabled value
            // counts as 1, which makes the panel visible. Any failure, such as a non-integer value
            // making the cast throw, is swallowed and also leaves the default.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
            if (key != null)
                pnlTroubleshoot.IsVisible = (int)(key.GetValue("Enabled") ?? 1) == 1;
        }
        catch { }
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing the handler before adding it keeps a single subscription if Opened fires
            // more than once.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);

            btnClose.Focus();
        });
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        });
    }

    private void OnKeyUp(object sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Stops a key press from closing this popup while another popup sits above it.
            if (!Global.IsTopmostPopup(this)) return;
            // E, Y, At or Left each close the popup, just as the Close button does.
            if (args.Key == KeyboardKeys.E || args.Key == KeyboardKeys.Y ||
                args.Key == KeyboardKeys.At || args.Key == KeyboardKeys.Left)
            {
                args.Handled = true;
                OnClose_Clicked(sender, EventArgs.Empty);
            }
        });
    }

    private void OnEmail_Tapped(object sender, TappedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new System.Uri($"mailto:{SupportEmail}"));
        });
    }

    private void OnPortal_Tapped(object sender, TappedEventArgs e) => OpenUrl(PortalUrl);
    private void OnWebsite_Tapped(object sender, TappedEventArgs e) => OpenUrl(WebsiteUrl);

    private void OpenUrl(string url)
    {
        Global.Safe(GetType().Name, async () =>
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new System.Uri(url));
        });
    }

    private void OnFix39_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            string exe = System.IO.Path.Combine(AppContext.BaseDirectory, "FixCode39.exe");
            if (!System.IO.File.Exists(exe))
            {
                // With no alert page, the await completes at once and the method simply returns.
                await (Global.AlertPage?.DisplayAlertAsync("Error", "Missing File. You may need to reinstall.", "OK")
                       ?? Task.CompletedTask);
                return;
            }

            // A missing alert page yields false, which is treated the same as Cancel.
            if (!await (Global.AlertPage?.DisplayAlertAsync(
                    "Fix Code 39",
                    "This changes a Windows security setting so the scanner driver can load, and requires administrator approval.\n\nOnly continue if Ralmetra support asked you to run it.",
                    "Continue", "Cancel") ?? Task.FromResult(false)))
                return;

            // Stays disabled until the finally block, so the fix cannot be launched twice at once.
            btnFix39.IsEnabled = false;
            lFix39Status.IsVisible = true;
            lFix39Status.Text = "Running…";

            try
            {
                // Elevation through runas needs shell execute. Declining the consent prompt makes
                // Process.Start throw, which lands in the catch below.
                var psi = new System.Diagnostics.ProcessStartInfo(exe)
                {
                    Verb = "runas",        // triggers the UAC consent prompt
                    UseShellExecute = true
                };
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc == null)
                {
                    lFix39Status.Text = "Could not start the fix.";
                    Global.TraceLog("FixCode39 - Process.Start returned null", true);
                    return;
                }
                await proc.WaitForExitAsync();   // keep the popup open until it finishes

                // Only exit code 0 counts as success. For example, exit code 5 shows "code 5" and
                // asks the user to contact support.
                bool ok = proc.ExitCode == 0;
                lFix39Status.Text = ok
                    ? "Finished. Restart the computer, then reconnect the scanner."
                    : $"The fix reported an error (code {proc.ExitCode}). Please contact support.";
                Global.TraceLog($"FixCode39 - ran elevated, exit code {proc.ExitCode}", true);
            }
            catch (Exception ex)
            {
                lFix39Status.Text = "The fix was cancelled or could not run.";
                Global.TraceLog("FixCode39 - " + ex.Message, true);
            }
            finally
            {
                btnFix39.IsEnabled = true;
            }
        });
    }

    private void OnClose_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (_closing) return;
            _closing = true;
            await CloseAsync();
        });
    }
}
