using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Plugin.Maui.KeyListener;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelriVan;

public partial class ImportPopup : Popup
{
    public PatientClass? Patient { get; private set; }
    readonly KeyboardBehavior keyboardBehavior = new();

    private bool cancelImport = false;
    private bool _closing;

    public ImportPopup()
    {
        InitializeComponent();

        btnImportFromVelbevio.IsVisible = true;
        btnImportMyovision.IsVisible = true;
    }

    private void Popup_Opened(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);

            btnImportFile.Focus();
        });
    }

    private void Popup_Closed(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        });
    }

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!Global.IsTopmostPopup(this))
                return;

            if (args.Key == KeyboardKeys.F6 ||
                args.Key == KeyboardKeys.Y ||
                args.Key == KeyboardKeys.Enter)
            {
                args.Handled = true;
                BtnImportFile_Click(sender, EventArgs.Empty);
            }

            if (args.Key == KeyboardKeys.Left)
            {
                args.Handled = true;
                BtnCancel_Click(sender, EventArgs.Empty);
            }
        });
    }

    string ImportTC3File(string f)
    {
        string info = "";

        try
        {
            using var fs = File.Open(f, FileMode.Open, FileAccess.Read);

            var import = new CImportAdapter(fs);

            var header = import.GetString(5);

            if (header == "TY42")
            {
                if (header == "TY42")
                    Patient = new PatientClass(import, f);

                if (Patient == null || Patient.PatID == Guid.Empty)
                    info = "Error importing " + f;
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _ = Global.AlertPage?.DisplayAlertAsync("Error", "Invalid File", "OK");
                });
            }
        }
        catch (Exception E)
        {
            info = E.Message + Environment.NewLine + E.StackTrace;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _ = Global.AlertPage?.DisplayAlertAsync(
                    "Error", E.Message, "OK"
                );
            });
        }

        return info;
    }

    string ImportTCEFile(string FileName)
    {
        string info = "";

        try
        {
            using var fs = File.OpenRead(FileName);

            string header = "";
            for (int i = 0; i < 4; i++)
                header += (char)fs.ReadByte();

            if (header == "TC10")
            {
                Patient = new PatientClass(fs, header);
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _ = Global.AlertPage?.DisplayAlertAsync(
                        "Error",
                        "Invalid File",
                        "OK");
                });
            }

            fs.Close();
        }
        catch (Exception E)
        {
            info = E.Message + Environment.NewLine + E.StackTrace;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _ = Global.AlertPage?.DisplayAlertAsync(
                    "Error",
                    E.Message,
                    "OK");
            });
        }

        return info;
    }

    private async void BtnImportFile_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var options = new PickOptions()
            {
                PickerTitle = @"Exported Files",
                FileTypes = new FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>()
                {
                    { Microsoft.Maui.Devices.DevicePlatform.WinUI, new[] { ".tc3", ".tce" } },
                    { Microsoft.Maui.Devices.DevicePlatform.MacCatalyst, new[] { "public.data" } }
                })
            };

            var result = await FilePicker.PickMultipleAsync(options);

            if (result != null && result.Any())
            {
                foreach (var f in result)
                {
                    string info = "";

                    if (f.FileName.ToUpper().EndsWith("TC3"))
                        info = ImportTC3File(f.FullPath);

                    if (f.FileName.ToUpper().EndsWith("TCE"))
                        info = ImportTCEFile(f.FullPath);

                    if (info != "")
                        tbLog.Text = info + Environment.NewLine + tbLog.Text;
                    else
                        tbLog.Text = f.FileName + Environment.NewLine + tbLog.Text;

                    // Ensure UI updates
                    await Task.Delay(1);
                }

                tbLog.Text = "Done." + Environment.NewLine + tbLog.Text;
            }
        });
    }

    private async void BtnImportFolder_Click(object? sender, EventArgs e)
    {
        var result = await FolderPicker.Default.PickAsync(CancellationToken.None);

        if (!result.IsSuccessful)
            return;

        string folder = result.Folder.Path;

        var files = Directory.GetFiles(
            folder,
            "*.*",
            new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive
            });

        var tcFiles = files.Where(f =>
            f.EndsWith(".tc3", StringComparison.OrdinalIgnoreCase) ||
            f.EndsWith(".tce", StringComparison.OrdinalIgnoreCase)).ToArray();

        if (tcFiles.Length == 0)
        {
            await (Global.AlertPage?.DisplayAlertAsync(
                "Info",
                "No .tc3 or .tce files found in the selected folder.",
                "OK") ?? Task.CompletedTask);
            return;
        }

        cancelImport = false;

        btnCancel.Text = "Cancel";

        // disable editing of log 
        tbLog.IsEnabled = btnImportMyovision.IsEnabled = btnImportFromVelbevio.IsEnabled = btnImportFolder.IsEnabled = btnImportFile.IsEnabled = btnOK.IsEnabled = btnSaveLog.IsEnabled = false;

        foreach (var f in tcFiles)
        {
            if (cancelImport)
                break;

            string info = "";

            if (f.EndsWith(".tc3",
                StringComparison.OrdinalIgnoreCase))
                info = ImportTC3File(f);

            if (f.EndsWith(".tce",
                StringComparison.OrdinalIgnoreCase))
                info = ImportTCEFile(f);

            if (info != "")
                tbLog.Text =
                    info + Environment.NewLine + tbLog.Text;
            else
                tbLog.Text =
                    Path.GetFileName(f) +
                    Environment.NewLine +
                    tbLog.Text;

            // Allow UI refresh
            await Task.Delay(1);
        }

        btnCancel.Text = "Close";

        tbLog.Text =
            "Done." + Environment.NewLine + tbLog.Text;

        // reenable editing of log 
        tbLog.IsEnabled = btnImportMyovision.IsEnabled = btnImportFromVelbevio.IsEnabled = btnImportFolder.IsEnabled = btnImportFile.IsEnabled = btnOK.IsEnabled = btnSaveLog.IsEnabled = true;
    }

    private async void BtnSaveLog_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (tbLog.Text != "")
            {
                try
                {
                    string desktopPath = Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory);

                    using var ms = new MemoryStream(
                        System.Text.Encoding.UTF8.GetBytes(tbLog.Text));

                    var result = await FileSaver.Default.SaveAsync(
                        initialPath: desktopPath,
                        fileName: "CloudClient Import.log",
                        stream: ms,
                        cancellationToken: CancellationToken.None);

                    if (result.IsSuccessful == true)
                    {
                        await (Global.AlertPage?.DisplayAlertAsync(
                            "Success",
                            "Log saved to " + result.FilePath,
                            "OK") ?? Task.CompletedTask);
                    }
                }
                catch (Exception E)
                {
                    await (Global.AlertPage?.DisplayAlertAsync(
                        "Error",
                        E.Message,
                        "OK") ?? Task.CompletedTask);
                }
            }
        });
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (btnCancel.Text == @"Cancel")
                cancelImport = true;
            else
                await CloseAsync();
        });
    }

    private async void BtnImportFromVelbevio_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            bool fTestConnect = false;
            if (Global.Velbevio22DBPath == "")
            {
                Global.Velbevio22DBPath = @"C:\C3000\DB";

#if WINDOWS
                try
                {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Ralmetra\VertaTherm 98\Main");
                    Global.Velbevio22DBPath = key?.GetValue("DBPath") as string ?? Global.Velbevio22DBPath;
                }
                catch (Exception) { }
#endif
            }

            //test connection 
            try
            {
                OleDbConnection sqlCon = new("Provider=Microsoft.Jet.OLEDB.4.0;Extended Properties=Paradox 5.x;Jet OLEDB:Database Password=DB_PASSWORD_PLACEHOLDER;Mode=readwrite;Data Source=" + Global.Velbevio22DBPath);
                sqlCon.Open();
                using OleDbCommand cmd2 = new("SELECT * FROM Patients", sqlCon);
                using OleDbDataReader reader2 = cmd2.ExecuteReader();
                reader2.Read();
                sqlCon.Close();
                fTestConnect = true;
            }
            catch (Exception) { }

            if (!fTestConnect)
            {
                await (Global.AlertPage?.DisplayAlertAsync(@"Error", @"Error connecting to Velbevio 2.2 DB.", @"OK") ?? Task.CompletedTask);
            }
            else
            {
                await (Global.AlertPage?.DisplayAlertAsync(@"Success", @"Your Velbevio 2.2 Database will be imported in the background.", @"OK") ?? Task.CompletedTask);

                Global.Velbevio22Upload = true;

                if (!_closing)
                {
                    _closing = true; 
                    await CloseAsync();
                }
            }
        });
    }

    private async void BtnImportMyovision_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            FindMyoVisionPopup fmv = new();
            await Global.AlertPage!.ShowPopupAsync(fmv);
            if (!fmv.IsOkResult)
                return;

            using (SqlConnection con = new($"Server={fmv.SelectedServerName}\\{fmv.SelectedInstanceName};Database=myovision;Integrated Security=True"))
            {
                SqlCommand cmd = new("SELECT * FROM Patient WHERE LastName NOT LIKE '**DELETED**%'", con);
                try
                {
                    con.Open();
                    DataTable dt = new();
                    SqlDataAdapter sda = new(cmd);
                    sda.Fill(dt);
                    cancelImport = false;

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Patient = new PatientClass(dt.Rows[i], con);
                        tbLog.Text = dt.Rows[i]["LastName"] + "," + dt.Rows[i]["FirstName"] + " " + dt.Rows[i]["MiddleName"] + Environment.NewLine + tbLog.Text;

                        if (cancelImport)
                            break;
                            
                    }
                }
                catch (Exception E)
                {
                    await (Global.AlertPage?.DisplayAlertAsync("Error", E.Message, "OK") ?? Task.CompletedTask);
                }
                finally
                {
                    if (con.State == ConnectionState.Open)
                        con.Close();
                }

                tbLog.Text = "Done." + Environment.NewLine + tbLog.Text;
            }
        });
    }

    private async void BtnOK_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }
}
