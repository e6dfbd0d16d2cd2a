/*
 * Handles the main page's recoup suite commands, its File and Cloud Portal menu items, and a
 * draggable transparent overlay that draws one scan over the scan display. Each handler runs its
 * work inside an async lambda passed to Global.Safe. Most handlers open a popup or a shell route,
 * read the result, and then call LoadPat to bring in the chosen patient. The shared state is
 * Global.Patient, Global.Settings and the G.Main fields. The overlay handler sets G.Main.TOShow
 * and G.Main.TOScan before ShowTransparentOverlay places the window. Panning moves the window and
 * repaints it, and each paint finds the scan under the window's centre again to update the
 * congruence label.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Flurl.Http;
using RenbeNex.Application.Contracts;
using dtRoutine = System.Data.DataTable;
using dtRow = System.Data.DataRow;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Platform;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace PelriVan;

public partial class MainPage : ContentPage
{

    /// <summary>
    /// Fills one suite cell of the recoup grid. Each column holds ten suites and is preceded by a
    /// label strip. Example: with suiteIndex 13, a width of 100, a label of 20 and a height of 30,
    /// the cell is in column 1, so x = 1*(100+20)+20 = 140 and y = 3*30 = 90. The cell is drawn 99
    /// by 29, which leaves a one-pixel gap between neighbouring cells.
    /// </summary>
    private static void FillRecoupSpaceSK(SKCanvas canvas, int suiteIndex, SKColor color)
    {
        Global.SafeNoTrace(nameof(MainPage), async () =>
        {
            using var paint = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
            canvas.DrawRect(suiteIndex / 10 * (G.Main.SuiteSize.Width + G.Main.SuiteLabel) + G.Main.SuiteLabel,
                suiteIndex % 10 * G.Main.SuiteSize.Height, G.Main.SuiteSize.Width - 1f, G.Main.SuiteSize.Height - 1f, paint);
        });
    }


    private void DataGridRecoup_ItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (e.CurrentSelection.Count == 1)
            {
                var selectedItem = e.CurrentSelection[0] as MainPageViewModel.RecoupRow;
                // Assumes the selected item is a RecoupRow.
                LoadPat(selectedItem.PatID);
                // Clearing the selection lets the same row raise SelectionChanged again the next
                // time it is tapped.
                DataGridRecoup.SelectedItem = null;
            }
        });
    }

    private void DataGridRecoup_Focused(object sender, FocusEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Focus is sent to the first recoup button so the grid itself never keeps keyboard
            // focus.
            btn0Recoup.Focus();
        });
    }

    /// <summary>
    /// Idx selects the action. 0 clears the loaded patient, 5 clears every patient after
    /// confirmation, and 1 to 4 add or extend the loaded patient's recoup using
    /// Global.Settings.RecoupTimes[Idx-1]. Any other value does nothing.
    /// </summary>
    public void RecoupCommand(int Idx)
    {
        Global.Safe(GetType().Name, async () =>
        {
            int RecoupTimeIndex = -1;
            switch (Idx)
            {
                case 0:// Clear Selected
                    if (Global.Patient != null)
                    {
                        await ClearRecoupTolerant(Global.Patient.PatID);
                        // Asks for the recoup list to be reloaded so the cleared suite is shown as
                        // free.
                        GetRecoupData(true);
                    }
                    break;
                case 5:// Clear All
                    if (await DisplayAlertAsync("Confirmation", "Remove all patients from recoup?", "Yes", "No"))
                    {
                        await ClearRecoupTolerant();
                        GetRecoupData(true);
                    }
                    break;
                case 1:// 2 Pt
                case 2:// 5 Pt
                case 3:// 10 Pt
                case 4:// 20 Pt
                    if (Global.Patient != null)
                    {
                        // Maps the button to a RecoupTimes slot, for example Idx 3 becomes slot 2.
                        // The -1 default skips the add loop for the clear commands.
                        RecoupTimeIndex = Idx - 1;
                    }
                    break;
            }

            if (RecoupTimeIndex >= 0)
            {
                if (Global.Patient == null)
                {
                    return;
                }
                // The first pass may extend an existing recoup. Later passes, after a suite
                // conflict, reuse timeSave so that retrying does not add the extension a second
                // time.
                bool first = true;
                double addTime = Global.Settings.RecoupTimes[RecoupTimeIndex];
                string Comment = "";

                double timeSave = 0;
                int Suite = -1;
                bool recopuOK = false;
                // Loops until the recoup is saved or the popup is cancelled. A save that is
                // rejected because the suite is occupied goes round again.
                while (!recopuOK)
                {

                    //get open rooms
                    List<int> openRooms = [];
                    // Suites are numbered from 1 in the UI, so the candidate list is
                    // 1..RecoupSuites.
                    for (int C = 0; C < Global.Settings.RecoupSuites; C++)
                    {
                        openRooms.Add(C + 1);
                    }
                    foreach (MainPageViewModel.RecoupRow r in ((MainPageViewModel)BindingContext).RecoupList)
                    {
                        // Suites held by other patients are removed. The loaded patient's own
                        // suite stays selectable so it can be kept while the time is changed.
                        if (r.PatID != Global.Patient.PatID)
                        {
                            openRooms.Remove(r.SuiteID);
                        }
                    }
                    RecoupDto getRecoup = await Global.API.GetRecoupPatient(Global.Patient.PatID);
                    if (getRecoup != null)
                    {
                        // The API stores suites from 0 and the popup shows them from 1. SetRecoup
                        // below subtracts the 1 again.
                        Suite = getRecoup.Suite + 1;
                        if (first)
                        {
                            if (getRecoup.CompletedUtc - DateTime.UtcNow > TimeSpan.FromSeconds(0))
                            {
                                // If the current recoup has not finished, the remaining time is
                                // added to the chosen time. Example: 7.5 minutes remaining plus a
                                // 10 minute button gives 17.5, which the popup shows as 17 after
                                // truncation.
                                addTime = (getRecoup.CompletedUtc - DateTime.UtcNow + TimeSpan.FromMinutes(addTime)).TotalMinutes;
                            }
                            // Falls back to the plain button time if the computed total is under
                            // one minute.
                            if (addTime < 1)
                            {
                                addTime = Global.Settings.RecoupTimes[RecoupTimeIndex];
                            }
                        }
                        else
                        {
                            addTime = timeSave;
                        }
                        timeSave = addTime;
                        first = false;

                        Comment = getRecoup.Comment;
                        // update comment and add time
                    }
                    else if (openRooms.Count > 0)
                        Suite = openRooms[0];
                    AddRecoupPopupWindows popup = new AddRecoupPopupWindows(openRooms, Math.Truncate(addTime), Comment, Suite);
                    await ShowPopupSafeAsync(popup);

                    if (popup.IsOkResult)
                    {
                        // The completion time is the current UTC time plus the minutes entered in
                        // the popup. A false result is treated as the suite being taken.
                        recopuOK = await Global.API.SetRecoup(new RecoupDto(Global.Patient.PatID, popup.SelectedSuite - 1, DateTime.UtcNow + TimeSpan.FromMinutes(popup.TimeValue), popup.CommentText, "", "", "", DateTime.MinValue), Global.Settings.RecoupIdx);
                        if (!recopuOK)
                        {
                            await DisplayAlertAsync("error", "Suite is occupied. Select another.", "OK");
                        }
                    }
                    else
                    {
                        // Cancelling the popup ends the loop without saving.
                        recopuOK = true;
                    }
                    // A refresh is requested on every pass, whether the save succeeded, was
                    // rejected or was cancelled.
                    GetRecoupData(true);
                }
            }
        });
    }

    /// <summary>
    /// A null patId clears all patients in the recoup set Global.Settings.RecoupIdx, and any other
    /// id clears only that patient. Guid.Empty is skipped without an API call.
    /// </summary>
    private async Task ClearRecoupTolerant(Guid? patId = null)
    {
        try
        {
            if (patId is null || patId != Guid.Empty)
            {
                // Only exceptions whose message contains "affected 0 row" are caught and logged.
                // Every other failure reaches the caller.
                await Global.API.ClearRecoup(patId, Global.Settings.RecoupIdx);
            }
        }
        catch (Exception exc) when (exc.Message.Contains("affected 0 row"))
        {
            // Patient is no longer in recoup — already cleared
            Global.ErrorLog(GetType().Name + "- ClearRecoupTolerant - recoup already cleared: " + exc.Message, true);
        }
    }


    private void MFileLoadPatient_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            LoadPatient lp = new LoadPatient();
            await ShowPopupSafeAsync(lp);
            var result = lp.Result;
            // The popup's Result is null or has an empty PatID when nothing was chosen.
            if (result != null && result.PatID != Guid.Empty)
            {
                LoadPat(result.PatID, result.lastUpdate);
            }
        });
    }

    private void MFileReloadLastPatient_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // The command-line save path is captured before the reload and written back afterwards
            // when it was non-empty, so a non-empty path is kept across LoadPat.
            var savePath = Global.Settings.CmdLineSavePath;
            if (Global.LastPatient != Guid.Empty)
            {
                LoadPat(Global.LastPatient);
            }
            if (savePath != "")
            {
                Global.Settings.CmdLineSavePath = savePath;
            }
        });
    }

    private void MFileNewPatient_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // New patients cannot be created in demo mode.
            if (!Global.Demo)
            {
                AddEditPatientPopup aep = new AddEditPatientPopup();
                await ShowPopupSafeAsync(aep);
                if (aep.IsOkResult)
                {
                    // new Guid() is Guid.Empty until one of the branches assigns a real id.
                    Guid NewID = new Guid();
                    // Screening mode writes to the local SQLite database. Otherwise the patient is
                    // created through the remote API.
                    if (Global.Screening)
                    {
                        // The scope lives until the end of the screening block and covers both the
                        // duplicate lookup and the insert.
                        using var scope = DBHelper.NewScope();
                        DBHelper.SQLite.CommandText = "SELECT patID from patients WHERE lName=@lName AND fName=@fName AND userID=@userID";
                        DBHelper.SQLite.ParametersClear();
                        DBHelper.SQLite.ParametersAddWithValue("lName", aep.GetLastName());
                        DBHelper.SQLite.ParametersAddWithValue("fName", aep.GetFirstName());
                        DBHelper.SQLite.ParametersAddWithValue("userID", aep.GetUserID());
                        // A patient counts as a duplicate when last name, first name and userID
                        // all match. The stored patID text is parsed back into a Guid to load that
                        // patient.
                        var search = DBHelper.SQLite.ExecuteScalar();
                        if (search != null)
                        {
                            await DisplayAlertAsync("Duplicate", "Duplicate patient. Loading...", "OK");
                            LoadPat(Guid.Parse((string)search));
                            return;
                        }
                        // The row is inserted with local set to 1 and a newly generated patID.
                        DBHelper.SQLite.CommandText = "INSERT INTO patients (patID, clinicID,lName,fName,userID,email,listing,frequency,diagnosis,symptoms,reevalFrequency,reevalDate,doctor,technician,local) VALUES (@patID,@clinicID,@lName,@fName,@userID,@email,@listing,@frequency,@diagnosis,@symptoms,@reeval,@reevalDate,@doctor,@technician,1)";
                        DBHelper.SQLite.ParametersClear();
                        NewID = Guid.NewGuid();
                        DBHelper.SQLite.ParametersAddWithValue("patID", NewID.ToString());
                        DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
                        DBHelper.SQLite.ParametersAddWithValue("reeval", aep.GetReevalFreq());
                        DBHelper.SQLite.ParametersAddWithValue("@lName", aep.GetLastName());
                        DBHelper.SQLite.ParametersAddWithValue("@fName", aep.GetFirstName());
                        DBHelper.SQLite.ParametersAddWithValue("@userID", aep.GetUserID());
                        DBHelper.SQLite.ParametersAddWithValue("email", aep.GetEmail());
                        DBHelper.SQLite.ParametersAddWithValue("@listing", aep.GetListing());
                        DBHelper.SQLite.ParametersAddWithValue("@frequency", aep.GetFrequency());
                        DBHelper.SQLite.ParametersAddWithValue("@diagnosis", aep.GetDiagnosis());
                        DBHelper.SQLite.ParametersAddWithValue("@symptoms", aep.GetSymptoms());
                        DBHelper.SQLite.ParametersAddWithValue("@reevalDate", aep.GetReevalDate());
                        DBHelper.SQLite.ParametersAddWithValue("@doctor", aep.GetDoctor());
                        DBHelper.SQLite.ParametersAddWithValue("@technician", aep.GetTechnician());
                        DBHelper.SQLite.ExecuteNonQuery();
                        Global.LogLocalAccess("Patients", NewID, "CREATE");
                        // DateTime.MaxValue is passed as the last-update value when loading the
                        // new patient.
                        LoadPat(NewID, DateTime.MaxValue);
                    }
                    else
                    {
                        // GetPatientExists returns Guid.Empty when no patient has the same first
                        // name, last name and userID.
                        NewID = await Global.API.GetPatientExists(new PatientSearchDto(aep.GetFirstName(), aep.GetLastName(), aep.GetUserID()));
                        var search = NewID;
                        if (search != Guid.Empty)
                        {
                            await DisplayAlertAsync("Duplicate", "Duplicate patient. Loading...", "OK");
                            LoadPat(search);
                        }
                        else
                        {
                            // The DTO carries Guid.Empty as its id, and the id returned by
                            // AddPatient is the one that gets loaded.
                            NewID = await Global.API.AddPatient(new PatientDto(Guid.Empty, aep.GetLastName(), aep.GetFirstName(), aep.GetUserID(), aep.GetEmail(), aep.GetListing(),
                               aep.GetFrequency(), aep.GetDiagnosis(), aep.GetSymptoms(), aep.GetReevalFreq(), DateOnly.FromDateTime(aep.GetReevalDate()),
                               aep.GetDoctor(), aep.GetTechnician(), aep.GetCSSP(), DateTime.MinValue, false));
                            LoadPat(NewID, DateTime.MaxValue);
                        }
                    }
                }
            }
        });
    }

    private void MFileEditPatient_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Requires a loaded patient with a real id.
            if (Global.Patient != null && Global.Patient.PatID != Guid.Empty)
            {
                AddEditPatientPopup aep = new AddEditPatientPopup(Global.Patient.PatID);
                await ShowPopupSafeAsync(aep);
                if (aep.IsOkResult)
                {
                    // first save DB
                    if (await Global.API.UpdatePatient(new PatientDto(Global.Patient.PatID, aep.GetLastName(), aep.GetFirstName(), aep.GetUserID(), aep.GetEmail(), aep.GetListing(), aep.GetFrequency(), aep.GetDiagnosis(), aep.GetSymptoms(), aep.GetReevalFreq(), DateOnly.FromDateTime(aep.GetReevalDate()), aep.GetDoctor(), aep.GetTechnician(), aep.GetCSSP(), DateTime.MinValue, false)))
                    {
                        // The in-memory patient is changed only after UpdatePatient on the API
                        // reports success, so a failed save leaves the displayed values unchanged.
                        Global.Patient.LName = aep.GetLastName();
                        Global.Patient.FName = aep.GetFirstName();
                        Global.Patient.UserID = aep.GetUserID();
                        Global.Patient.Email = aep.GetEmail();
                        Global.Patient.Listing = aep.GetListing();
                        Global.Patient.Frequency = aep.GetFrequency();
                        Global.Patient.Diagnosis = aep.GetDiagnosis();
                        Global.Patient.Symptoms = aep.GetSymptoms();
                        Global.Patient.ReevalFreq = aep.GetReevalFreq();
                        Global.Patient.ReevalDate = aep.GetReevalDate();
                        Global.Patient.Doctor = aep.GetDoctor();
                        Global.Patient.Tech = aep.GetTechnician();
                        Global.Patient.CSSP = aep.GetCSSP();
                    }
                    else
                    {
                        await DisplayAlertAsync("Error", "Error saving patient", "OK");
                    }
                    // The patient display is refreshed whether the save succeeded or failed.
                    UpdatePatient(false);
                }
            }
        });
    }

    private void MFileImport_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            ImportPopup popup = new ImportPopup();
            await ShowPopupSafeAsync(popup);
            // Velbevio22Upload is a flag that the import popup can set. When it is set, the upload
            // starts and the imported patient is not loaded.
            if (Global.Velbevio22Upload)
            {
                Start22Upload();
            }
            else if (popup.Patient != null)
            {
                // Loads the patient the import popup exposes when no upload was requested.
                LoadPat(popup.Patient.PatID);
            }
        });
    }

    private void MFileScanUtilities_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
            {
                // A fresh completion source is created before navigating, so the await below
                // cannot pick up a result left over from an earlier visit.
                ScanUtilities.ResultCompletionSource = new();
                ScanUtilities.PatientDeleted = false;
                await Shell.Current.GoToAsync("scanUtilities");
                // Waits until the scan utilities page completes the task. Its bool says whether
                // the patient should be reloaded.
                bool load = await ScanUtilities.ResultCompletionSource.Task;
                if (ScanUtilities.PatientDeleted)
                {
                    // A deleted patient is unloaded by passing Guid.Empty.
                    LoadPat(Guid.Empty, DateTime.MinValue);
                }
                else if (load)
                {
                    LoadPat(Global.Patient?.PatID ?? Guid.Empty);
                }
                // These two calls run after every visit, whether or not anything was reloaded.
                InvalidateRecoupLastUpdate();
                UpdatePatient(true);
            }
        });
    }

    private void MFileExport_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            ExportPopup popup = new ExportPopup(G.Main.selectedScans);
            await ShowPopupSafeAsync(popup);
        });
    }

    private void MFileUndelete_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // The flag is true only when the event came from mFileUndeletePatients.
            RestoreDataPopup popup = new RestoreDataPopup(sender == mFileUndeletePatients);
            await ShowPopupSafeAsync(popup);
            if (popup.ScansRestored && Global.Patient != null)
            {
                // Reloads the patient only when scans were actually restored.
                LoadPat(Global.Patient.PatID, DateTime.MaxValue);
            }
        });
    }

    private void MFileDailyReport_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            DailyReportPopup popup = new DailyReportPopup(this);
            await ShowPopupSafeAsync(popup);
            if (popup.SelectedPatID != Guid.Empty)
            {
                LoadPat(popup.SelectedPatID, DateTime.MaxValue);
            }
        });
    }

    private void MFileBatchPrint_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (Global.Patient != null && Global.Patient.PatID != Guid.Empty)
            {
                BatchPrintOptionsPopup bpo = new BatchPrintOptionsPopup(G.Main.selectedScans, G.Main.viewedScans, G.Main.View);
                await ShowPopupSafeAsync(bpo);
                // Printing only starts when the options were not cancelled and at least one page
                // is queued in Printing.pages.
                if (bpo.Result != PrintAction.Cancel && Printing.pages.Count > 0)
                {
                    await Global.HandlePrintResult(bpo.Result, this);
                }
            }
        });
    }

    private void MFileChangePassword_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            string newPassword;
            // A null prompt result means the user cancelled, and the method returns. A password
            // shorter than 8 characters or a confirmation that does not match starts the prompts
            // over.
            while (true)
            {
                newPassword = await DisplayPromptAsync("Change Password", "Enter your new password:", "OK", "Cancel");
                if (newPassword == null) return;

                if (newPassword.Length < 8)
                {
                    await DisplayAlertAsync("Error", "Password must be at least 8 characters long.", "OK");
                    continue;
                }
                string confirmPassword = await DisplayPromptAsync("Change Password", "Re-enter your new password to confirm:", "OK", "Cancel");
                if (confirmPassword == null) return;

                if (newPassword != confirmPassword)
                {
                    await DisplayAlertAsync("Error", "Passwords do not match. Please try again.", "OK");
                    continue;
                }

                //success so break the loop
                break;
            }
        });
    }

    private void MFileSetup_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // The sender is the string "Init" when setup is started from code rather than from the
            // menu. The as-cast keeps a menu item sender from being cast to string.
            bool bInit = (sender as string != null) && (string)sender == "Init";
            await ShowSetupAsync(bInit);
        });
    }

    private void Close()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // 1. Signal workers to stop (non-blocking)
            if (G.Main.WorkerDBSync.IsBusy || G.Main.Worker22Upload.IsBusy)
            {
                // Both workers are asked to cancel if either one is busy.
                G.Main.WorkerDBSync.CancelAsync();
                G.Main.Worker22Upload.CancelAsync();
            }

            // 2. Wait for workers to finish (bounded to avoid hanging on shutdown)
            var closeStart = DateTime.Now;
            // Polls every 100 ms for up to 15 seconds, about 150 checks. After that, shutdown
            // continues even if a worker is still busy.
            while ((G.Main.WorkerDBSync.IsBusy || G.Main.Worker22Upload.IsBusy) &&
                   DateTime.Now - closeStart < TimeSpan.FromSeconds(15))
            {
                await Task.Delay(100);
            }

            // 3. Close database and stop timers — only after workers are done
            DBHelper.DBSQLite.Close();
            G.Main.TRecoupDraw?.Stop();
            G.Main.TScanners?.Stop();
            G.Main.TScansDisplayHover?.Stop();
            G.Main.TDBSync?.Stop();

            // 4. Quit application
            Microsoft.Maui.Controls.Application.Current?.Quit();
        });
    }

    private void MFileExit_Clicked(object sender, EventArgs e)
    {
        // Exit runs the same shutdown sequence as Close.
        Global.Safe(GetType().Name, async () => { Close(); });
    }

    private void MCloudPortalMessages_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Uses the same completion-source handshake as scan utilities: a new source is
            // created, the page is opened, and the handler waits for the page to complete the
            // task.
            TCMessaging.ResultCompletionSource = new();
            await Shell.Current.GoToAsync("tcMessaging");
            await TCMessaging.ResultCompletionSource.Task;
        });
    }

    private void MCloudPortalInvitePatient_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (Global.Patient != null && Global.Patient.PatID != Guid.Empty)
            {
                // A TCP value other than -1 means the patient is already registered, so the user
                // must confirm an update.
                if (Global.Patient.TCP != -1)
                {
                    if (!(await DisplayAlertAsync("Confirmation", "Patient is already Registered with the Cloud Portal. Do you want to update them?", "Yes", "No")))
                    {
                        return;
                    }
                }
                bool checkEmail = false;
                string? email = null;
                while (!checkEmail)
                {
                    // The prompt is prefilled with the stored email, or empty when there is none.
                    email = await DisplayPromptAsync("Invite Patient", "Enter patient's email address:", "Send Invite", "Cancel", "Email@example.com", -1, Keyboard.Email, Global.Patient?.Email ?? "");
                    if (email == null)
                    {
                        return;
                    }
                    checkEmail = email.Contains('@') && email.Contains('.') && email.IndexOf('@') < email.LastIndexOf('.');
                }
                // The wait indicator is shown only around the API call.
                await ShowWait(true);
                // The API is called for every confirmed address, including the stored one, so
                // re-confirming the same address still sends the invite.
                if (Global.Patient != null && email != null)
                {
                    await Global.API.UpdatePatientEmail(Global.Patient.PatID, email);
                    Global.Patient.Email = email;
                }
                await ShowWait(false);
            }
        });
    }

    private void MTransparentOverlayShow_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // The overlay is not offered in the BarDelta or BarDT views, or when no patient with
            // scans is loaded.
            if (G.Main.View == ViewType.BarDelta || G.Main.View == ViewType.BarDT) return;
            if (Global.Patient == null || Global.Patient.PatID == Guid.Empty || Global.Patient.Scans.Count == 0) return;

            G.Main.TOShow = !G.Main.TOShow;
            if (G.Main.TOShow)
            {
                mTransparentOverlayShow.Text = mScansTransparentOverlay.Text = "Hide Transparent Overlay";
                // selection is for Right and Left dual scans
                if (Global.Patient.Scans.Count > 1 && Global.Patient.Scans[1].Pat)
                {
                    List<string> sl = new List<string>();
                    for (int Idx = 0; Idx < Global.Patient.Scans.Count && Global.Patient.Scans[Idx].Pat; Idx++)
                    {
                        sl.Add(Global.Patient.Scans[Idx].GetDetailString());
                    }
                    string r = await DisplayActionSheetAsync("Select Scan to Overlay", null, null, sl.ToArray());
                    // If the sheet is dismissed, r matches no entry and idx is -1, so the toggle
                    // and both menu captions are reset. When two scans share a detail string,
                    // IndexOf picks the first.
                    int idx = sl.IndexOf(r);
                    if (idx < 0)
                    {
                        G.Main.TOShow = false;
                        mTransparentOverlayShow.Text = "Show Pattern";
                        mScansTransparentOverlay.Text = "Transparent Overlay";
                        return;
                    }
                    G.Main.TOScan = Global.Patient.Scans[idx];
                }
                else
                {
                    // With a single scan, or no Pat pair, the first scan is overlaid without
                    // asking.
                    G.Main.TOScan = Global.Patient.Scans[0];
                }
                ShowTransparentOverlay();
            }
            else
            {
                gTO.IsVisible = false;
                mTransparentOverlayShow.Text = "Show Pattern";
                mScansTransparentOverlay.Text = "Transparent Overlay";
            }
        });
    }

    private void ShowTransparentOverlay()
    {
        // Falls back to a density of 1 when PageDensity is not positive, which avoids dividing by
        // zero.
        float kF = PageDensity();
        if (kF <= 0) kF = 1;
        // The canvas is the scan size plus a 2-pixel border on each side, converted from pixels to
        // layout units. Example: ScanWidth 396 at density 2 gives (396+4)/2 = 200.
        sTO.WidthRequest = (G.Main.ScanWidth + 4) / kF;
        sTO.HeightRequest = (G.Main.ScanHeight + 4) / kF;
        gTOHandle.WidthRequest = sTO.WidthRequest;
        var (pageX, pageY) = PageOffset(pScanDisplay);

        gTO.TranslationX = pageX + 4;
        // Moves the window up by the handle's height so that the canvas, not the handle, sits 4
        // units inside the scan display's top-left corner.
        gTO.TranslationY = pageY + 4 - gTOHandle.Height;
        gTO.IsVisible = true;
        sTO.InvalidateSurface();
    }

    /// <summary>
    /// Adds up X, Y and the translation of each ancestor until a Page or a null parent is reached,
    /// giving the element's position relative to the page. Scroll offsets are not included.
    /// </summary>
    private static (double X, double Y) PageOffset(VisualElement v)
    {
        double x = 0, y = 0;
        while (v != null && v is not Page)
        {
            x += v.X + v.TranslationX;
            y += v.Y + v.TranslationY;
            v = v.Parent as VisualElement;
        }
        return (x, y);
    }

    private void TOHandle_PanUpdated(object sender, PanUpdatedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // The start position is recorded because TotalX and TotalY are measured from
                    // where the pan began.
                    _toStartX = gTO.TranslationX;
                    _toStartY = gTO.TranslationY;
                    break;
                case GestureStatus.Running:
                    {
                        // The window is kept inside the page. Example: on an 800-wide page with a
                        // 200-wide window, maxX is 600, so a start of 550 plus a 100 drag is
                        // clamped to 600.
                        double maxX = Math.Max(0, this.Width - gTO.Width);
                        double maxY = Math.Max(0, this.Height - gTO.Height);
                        gTO.TranslationX = Math.Clamp(_toStartX + e.TotalX, 0, maxX);
                        gTO.TranslationY = Math.Clamp(_toStartY + e.TotalY, 0, maxY);
                        // Repainting while dragging updates the congruence label for the scan now
                        // under the window.
                        sTO.InvalidateSurface();
                    }
                    break;
            }
        });
    }

    private void TOClose_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            G.Main.TOShow = false;
            gTO.IsVisible = false;
            mTransparentOverlayShow.Text = "Show Pattern";
            mScansTransparentOverlay.Text = "Transparent Overlay";
        });
    }

    private void STO_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var canvas = e.Surface.Canvas;
            // The canvas is cleared first so the surface is left blank when the overlay is hidden
            // or no scan is chosen.
            canvas.Clear();

            if (!G.Main.TOShow || G.Main.TOScan == null) return;

            int idx = TOScanUnderIndex();
            bool full = G.Main.TOScan.Full;
            string congStr = "No Scan";
            if (idx >= 0 && idx < G.Main.viewedScans.Count)
            {
                // If a scan lies under the window, its Full flag picks the length scale. Otherwise
                // the overlay scan's own flag is used.
                full = G.Main.viewedScans[idx].Full;
                int iMaxR;
                double dMaxR = Congruence.MaxR(ViewType.Delta, out iMaxR, G.Main.TOScan, G.Main.viewedScans[idx]);
                // MaxR is shown as a percentage with two decimals, for example 0.8734 becomes
                // "87.34%".
                congStr = (dMaxR * 100).ToString("0.00") + "%";
            }
            string detail = congStr + " " + G.Main.TOScan.GetDetailString();
            // The label is set only when its text changes, so repaints during a drag do not
            // reassign the same text.
            if (lTO.Text != detail) lTO.Text = detail;

            using var boundPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };
            // A 2-pixel white stroke centred at 1 covers the border of the canvas, which is
            // ScanWidth+4 pixels wide, and the scan itself is drawn at offset 2,2 inside it.
            canvas.DrawRect(1f, 1f, G.Main.ScanWidth + 2f, G.Main.ScanHeight + 2f, boundPaint);
            G.Main.TOScan.DrawScan(G.Main.View, canvas, SKColors.White,
                full ? G.Main.MaxlenF : G.Main.MaxlenC, 2f, 2f,
                G.Main.ScanWidth, G.Main.ScanHeight, false, false, true, 0f, 0f, true, true, 1f);
        });
    }

    /// <summary>
    /// Returns the index (in viewedScans) of the scan whose drawn rect contains the point under the TO canvas,
    /// or -1 if none.
    /// </summary>
    private int TOScanUnderIndex()
    {
        // compute overlay window centre in pScanDisplay coords and hit-test the scan there
        float kF = PageDensity();
        if (kF <= 0) kF = 1;
        // If the handle has not been measured yet, 32 units is assumed for its height.
        double handleH = gTOHandle.Height > 0 ? gTOHandle.Height : 32;
        double cx = gTO.TranslationX + sTO.Width / 2.0;
        // The centre's y is the window top plus the handle plus half the canvas height in layout
        // units.
        double cy = gTO.TranslationY + handleH + (G.Main.ScanHeight + 4) / kF / 2.0;
        var (pageX, pageY) = PageOffset(pScanDisplay);
        // The page coordinates are converted into pScanDisplay's scrolled content and then into
        // pixels. Example: at density 2, centre x 300, display page x 100 and ScrollX 50, dispX is
        // (300-100+50)*2 = 500.
        float dispX = (float)((cx - pageX + pScanDisplay.ScrollX) * kF);
        float dispY = (float)((cy - pageY + pScanDisplay.ScrollY) * kF);
        // GetScanAt performs the hit test in scan display pixels.
        return GetScanAt(new SKPoint(dispX, dispY));
    }

}
