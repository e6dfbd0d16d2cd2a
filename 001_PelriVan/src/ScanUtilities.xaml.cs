/*
 * Shows the current patient's scans in a list and lets the user view, edit, delete, move and
 * re-flag them, and share, unshare or delete the patient. Each handler runs its work through
 * Global.Safe, calls Global.API first and then changes the in-memory Global.Patient.Scans to
 * match, then rebuilds the Scans rows so the list reflects the change. Edits set _scansChanged and
 * a patient deletion sets _patientDeleted; Close publishes these through the static PatientDeleted
 * and ResultCompletionSource before navigating back. Menu items are enabled from the current
 * selection and turned off in Screening or Demo mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;
using Plugin.Maui.KeyListener;
using RenbeNex.Application.Contracts;

namespace PelriVan
{
    public partial class ScanUtilities : ContentPage
    {
        /// <summary>
        /// Rebuilt in full by UpdateList after every change. ScanRow raises no change
        /// notifications, so an in-place edit to a ScanClass shows up only after the rebuild.
        /// </summary>
        public ObservableCollection<ScanRow> Scans { get; } = [];
        private readonly KeyboardBehavior keyboardBehavior = new();
        private bool _closing;
        /// <summary>
        /// Static result, copied from _patientDeleted in Close so that it can be read after the
        /// page is gone.
        /// </summary>
        public static bool PatientDeleted { get; set; } = false;
        /// <summary>
        /// Completed once by Close with true if any scan changed or the patient was deleted.
        /// </summary>
        public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new TaskCompletionSource<bool>();
        /// <summary>
        /// Scans gathered for "View Any 2". It is null while the mode is off and a new empty list
        /// each time the mode is switched on.
        /// </summary>
        private List<ScanClass>? _any2;
        private bool _any2Mode;
        private bool _patientDeleted;
        private bool _scansChanged;

        /// <summary>
        /// Read-only display wrapper around one ScanClass. Every property is computed from the
        /// wrapped scan on each read, and the same strings are used for the CSV export.
        /// </summary>
        public class ScanRow
        {
            public ScanClass Scan { get; init; } = null!;

            public string DateTimeStr => Scan.ScanDateTime.ToString("yyyy-MM-dd HH:mm");
            public string CompositeDisplay => Scan.Composite ? "CMP" : "";
            public string PatDisplay => Scan.Pat ? "PAT" : "";
            public string Note => Scan.Note;
            public string Listing => Scan.Listing;
            public string FullDisplay => Scan.Full ? "FULL" : "";
            /// <summary>
            /// Composite scans and scans without data show nothing. Otherwise Pre shows "Pre" and
            /// false shows "Post".
            /// </summary>
            public string PrePost => Scan.Composite || Scan.Data.Length == 0 ? "" : Scan.Pre ? "Pre" : "Post";
            public string FossaDisplay => FormatTemp(Scan.Fossa);
            public string MCTDisplay => FormatTemp(Scan.MCT);
            public string Comment => Scan.Comment;

            /// <summary>
            /// NaN gives "None". A value at or below zero is formatted by its magnitude with an "R"
            /// suffix, and a positive value gets "L". For example, -0.5 becomes TempStr(0.5)
            /// followed by "R", 0.5 becomes TempStr(0.5) followed by "L", and 0 is shown with "R".
            /// </summary>
            private static string FormatTemp(float v)
            {
                if (float.IsNaN(v)) return "None";
                return v <= 0 ? $"{Global.TempStr(-v, false, "0.00")}R" : $"{Global.TempStr(v, false, "0.00")}L";
            }
        }

        public ScanUtilities()
        {
            Global.Safe(GetType().Name, async () =>
            {
                InitializeComponent();
                BindingContext = this;

                // Screening or Demo mode turns off every item that changes data.
                // dgScans_ItemSelected later applies the same rule again, combined with the
                // selection.
                bool noScreeningDemo = !Global.Screening && !Global.Demo;
                mniTogglePrePost.IsEnabled = noScreeningDemo;
                mniTogglePattern.IsEnabled = noScreeningDemo;
                mniEdit.IsEnabled = noScreeningDemo;
                mniDelete.IsEnabled = noScreeningDemo;
                mniMove.IsEnabled = noScreeningDemo;
                mniDeletePatient.IsEnabled = noScreeningDemo;

                if (Global.Patient != null)
                {
                    // A patient owned by another clinic can only have this clinic's share removed,
                    // so the delete item is relabelled. The same condition disables all share
                    // management below.
                    if (Global.Patient.ClinicID != Global.Settings.ClinicID)
                        mniDeletePatient.Text = "Remove Share";

                    if (Global.Patient.ClinicID != Global.Settings.ClinicID)
                    {
                        mniShowClinics.IsEnabled = mniUnsharePatient.IsEnabled = 
                            mniSharePatient.IsEnabled = false;
                    }
                    else
                    {
                        bool hasShares = false;
                        // In Screening mode the API is not asked, so hasShares stays false and
                        // both share items stay disabled.
                        if (!Global.Screening && Global.Patient != null)
                            hasShares = await Global.API.CheckPatientShares(Global.Patient.PatID);
                        mniUnsharePatient.IsEnabled = hasShares && noScreeningDemo;
                        mniShowClinics.IsEnabled = hasShares;
                    }
                }
            });
        }

        protected override void OnNavigatedFrom(NavigatedFromEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Undoes the handler and behaviour added in OnNavigatedTo, so the page does not
                // react to keys while another page is shown.
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
                Global.ReleaseGoBack(Close);
            });
        }

        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // add key event handlers
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);

                if (Microsoft.Maui.Controls.Application.Current is { } app)
                {
                    var w = app.Windows[0];
                    w.Title = "Scan Utilities";
                }

                // Registers Close as the go-back action, so the global back path also publishes
                // the results. OnNavigatedFrom hands it back with ReleaseGoBack.
                Global.GoBackCallBack = Close;

                UpdateList();
                // The handler ignores its arguments. Calling it here sets menu enablement for the
                // initial state, in which no row is selected.
                dgScans_ItemSelected(null!, null!);
            });
        }

        private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Keys are ignored while a popup is shown over this page.
                if (!Global.IsTopmostPopup(this)) return;
                switch (args.Key)
                {
                    case KeyboardKeys.F2:
                        var notesPopup = new NotesPopup();
                        await this.ShowPopupAsync(notesPopup);
                        break;

                    case KeyboardKeys.Escape:
                        Close();
                        break;
                }
            });
        }

        /// <summary>
        /// Can run more than once, for example Escape followed by the Close button or the global
        /// back action. TrySetResult does nothing once the task is completed, and _closing keeps it
        /// from navigating back twice.
        /// </summary>
        private void Close()
        {
            Global.Safe(GetType().Name, async () =>
            {
                PatientDeleted = _patientDeleted;
                ResultCompletionSource?.TrySetResult(_scansChanged || _patientDeleted);
                if (!_closing)
                {
                    _closing = true;
                    await Shell.Current.GoToAsync("..");
                }
            });
        }

        private void UpdateList()
        {
            Global.Safe(GetType().Name, async () =>
            {
                Scans.Clear();
                // With no patient the list stays empty.
                if (Global.Patient == null) return;
                foreach (var scan in Global.Patient.Scans)
                    Scans.Add(new ScanRow { Scan = scan });
            });
        }

        private ScanRow? SelectedRow => dgScans.SelectedItem as ScanRow;

        /// <summary>
        /// Position of the selected scan in Global.Patient.Scans. It is -1 when nothing is selected
        /// or there is no patient; TogglePattern treats that as a no-op.
        /// </summary>
        private int SelectedIndex => SelectedRow != null
            ? Global.Patient?.Scans.IndexOf(SelectedRow.Scan) ?? -1
            : -1;

        /// <summary>
        /// The list is copied, so later changes to the caller's list (such as _any2) do not affect
        /// the viewer.
        /// </summary>
        private async Task ShowViewScans(List<ScanClass> scans, ViewType view)
        {
            await Global.ShowScanWindow(new Dictionary<string, object?>
            {
                { "SelectedScans", new List<ScanClass>(scans) },
                { "View", view }
            });
        }

        private void OnViewClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }
                if (row.Scan.Data.Length == 0)
                {
                    await DisplayAlertAsync("Error", "Selected scan has no data.", "OK");
                    return;
                }
                await ShowViewScans([row.Scan], Global.Settings.HomeScreenView);
            });
        }

        private void OnViewWithPatternClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }
                if (row.Scan.Data.Length == 0)
                {
                    await DisplayAlertAsync("Error", "Selected scan has no data.", "OK");
                    return;
                }

                // All Pat scans in list order come first, then the selected scan is appended last.
                var viewScans = new List<ScanClass>();
                foreach (var r in Scans)
                    if (r.Scan.Pat) viewScans.Add(r.Scan);
                viewScans.Add(row.Scan);

                await ShowViewScans(viewScans, Global.Settings.HomeScreenView);
            });
        }

        /// <summary>
        /// Each switch starts or discards a fresh selection. Only OnScanDoubleTapped adds to it.
        /// </summary>
        private void OnViewAny2Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                _any2Mode = !_any2Mode;
                if (_any2Mode)
                {
                    _any2 = [];
                    mniViewAny2.Text = "View Any 2: ON";
                }
                else
                {
                    _any2 = null;
                    mniViewAny2.Text = "View Any 2";
                }
            });
        }

        private void OnScanDoubleTapped(object sender, TappedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                var row = SelectedRow;
                if (row == null) return;

                // In Any 2 mode a double-tap collects the scan instead of opening it. Scans
                // without data are skipped, and a scan already collected is not added twice. When
                // the second distinct scan arrives, the mode ends and both open together. For
                // example, tapping A, A, then B opens [A, B] on the third tap.
                if (_any2Mode && _any2 != null)
                {
                    if (row.Scan.Data.Length > 0)
                    {
                        if (!_any2.Contains(row.Scan))
                            _any2.Add(row.Scan);

                        if (_any2.Count >= 2)
                        {
                            _any2Mode = false;
                            await ShowViewScans(_any2, Global.Settings.HomeScreenView);
                        }
                    }
                }
                else if (row.Scan.Data.Length > 0)
                {
                    await ShowViewScans([row.Scan], Global.Settings.HomeScreenView);
                }
            });
        }

        private void OnEditClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }

                // Captured before the popup because TogglePattern works by position. The row's
                // ScanClass reference is still used for the field updates after any re-sort.
                int idx = SelectedIndex;

                var popup = new EditScanPopup(
                    row.Scan.ScanDateTime.ToString(),
                    row.Scan.Pat,
                    row.Scan.Note,
                    row.Scan.Listing,
                    row.Scan.Pre,
                    row.Scan.Comment,
                    row.Scan.Data.Length > 0);
                // The popup receives whether the scan has data, presumably to limit which fields
                // it offers.
                await Global.AlertPage.ShowPopupAsync(popup);

                if (popup.IsOkResult)
                {
                    // The pattern flag is not part of ScanUpdateDto. It goes through
                    // TogglePattern, which may ask its own confirmation and rebuild the list
                    // before the other fields are saved.
                    if (popup.Pattern != row.Scan.Pat)
                        await TogglePattern(idx);

                    var dto = new ScanUpdateDto(
                        row.Scan.ScanID, popup.Comment, popup.Listing, popup.Note, popup.Pre);
                    await Global.API.ScanUpdate(dto);
                    row.Scan.Note = popup.Note;
                    row.Scan.Listing = popup.Listing;
                    row.Scan.Comment = popup.Comment;
                    row.Scan.Pre = popup.Pre;
                    _scansChanged = true;
                    UpdateList();
                }
            });
        }

        private void OnDeleteClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }
                if (!await DisplayAlertAsync("Confirmation", "Are you sure you want to delete this scan?", "Yes", "No"))
                    return;

                // The server delete comes first. The scan is removed locally only once that call
                // has returned.
                await Global.API.DeleteScan(Global.Patient.PatID, row.Scan.ScanID);
                Global.Patient.Scans.Remove(row.Scan);
                _scansChanged = true;
                UpdateList();
            });
        }

        private void OnTogglePrePostClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }

                await Global.API.TogglePrePost(Global.Patient.PatID, row.Scan.ScanID);
                row.Scan.Pre = !row.Scan.Pre;
                _scansChanged = true;
                UpdateList();
            });
        }

        private void OnTogglePatternClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (SelectedRow == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }
                await TogglePattern(SelectedIndex);
            });
        }

        private async Task TogglePattern(int index)
        {
            if (Global.Patient == null) return;
            if (index < 0 || index >= Global.Patient.Scans.Count) return;

            var scan = Global.Patient.Scans[index];
            // The flag is toggled directly when the setting allows it, when the scan is being
            // un-flagged, when it is the first scan, or when the first scan is not flagged.
            // Otherwise the first scan already carries the pattern, so the user confirms moving
            // it. For example, with scans [A(Pat), B] and the setting off, toggling B asks first.
            // On "Yes", A is cleared and B is set.
            if (Global.Settings.PiercePattern || scan.Pat || index == 0 || !Global.Patient.Scans[0].Pat)
            {
                await Global.API.SetPattern(null, scan.ScanID, !scan.Pat);
                scan.Pat = !scan.Pat;
                // Changing the flag can change the sort order, so the rows are rebuilt only after
                // ReSortScans.
                Global.Patient.ReSortScans();
                _scansChanged = true;
                UpdateList();
            }
            else
            {
                if (await DisplayAlertAsync("Confirmation", "Change Pattern?", "Yes", "No"))
                {
                    // This call passes the patient ID and always sets true, while the local loop
                    // clears every other scan's flag. The direct toggle above passes no patient
                    // ID.
                    await Global.API.SetPattern(Global.Patient.PatID, scan.ScanID, true);
                    foreach (var s in Global.Patient.Scans) s.Pat = false;
                    scan.Pat = true;
                    Global.Patient.ReSortScans();
                    _scansChanged = true;
                    UpdateList();
                }
            }
        }

        private void OnMoveClicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                var row = SelectedRow;
                if (row == null)
                {
                    await DisplayAlertAsync("Error", "No scan selected.", "OK");
                    return;
                }

                var loadPatient = new LoadPatient(true);
                await this.ShowPopupAsync(loadPatient);
                var result = loadPatient.Result;
                // Only a different, real patient is accepted. Cancelling, choosing the same
                // patient or getting an empty ID leaves the scan where it is.
                if (result != null
                    && result.PatID != Global.Patient.PatID
                    && result.PatID != Guid.Empty)
                {
                    await Global.API.MoveScan(result.PatID, row.Scan.ScanID);
                    // Matched by ScanID rather than by the row's object reference.
                    var scanToRemove = Global.Patient.Scans.FirstOrDefault(s => s.ScanID == row.Scan.ScanID);
                    if (scanToRemove != null)
                        Global.Patient.Scans.Remove(scanToRemove);
                    _scansChanged = true;
                    UpdateList();
                }
            });
        }

        private void OnDeletePatientClicked(object sender, EventArgs e)
        {
            // Checked outside Safe so that the lambda can use Global.Patient without re-checking.
            if (Global.Patient == null) return;
            Global.Safe(GetType().Name, async () =>
            {
                // An owned patient needs two confirmations. Its shares are deleted, with no clinic
                // given, before the patient itself is deleted. For a patient shared from another
                // clinic, only this clinic's share is removed.
                if (Global.Settings.ClinicID == Global.Patient.ClinicID)
                {
                    if (!await DisplayAlertAsync("Confirmation", "Are you sure you want to delete this patient?", "Yes", "No"))
                        return;
                    if (!await DisplayAlertAsync("Confirmation", "Are you REALLY REALLY sure?\nThere is no way to recover a deleted patient.", "Yes", "No"))
                        return;
                    await Global.API.DeletePatientShare(Global.Patient.PatID, null);
                    await Global.API.DeletePatient(Global.Patient.PatID);
                }
                else
                {
                    if (!await DisplayAlertAsync("Confirmation", "Do you want to remove this shared patient?", "Yes", "No"))
                        return;
                    await Global.API.DeletePatientShare(Global.Patient.PatID, Global.Settings.ClinicID);
                }
                // Close then reports true through both static results, so the caller can tell the
                // patient is gone.
                _patientDeleted = true;
                Close();
            });
        }

        private void OnUnshareClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                // The API's boolean result decides the message. On success, both share items are
                // disabled because nothing is left to unshare or list.
                if (await Global.API.DeletePatientShare(Global.Patient.PatID, null))
                {
                    await DisplayAlertAsync("Success", "Patient unshared successfully.", "OK");
                    mniUnsharePatient.IsEnabled = false;
                    mniShowClinics.IsEnabled = false;
                }
                else
                {
                    await DisplayAlertAsync("Error", "Failed to unshare patient.", "OK");
                }
            });
        }

        private void OnShowClinicsClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                var clinics = await Global.API.CheckPatientShareList(Global.Patient.PatID);
                string sharedClinics = "";
                // Builds one "ClinicRef - Name" line per clinic. An empty list leaves the string
                // blank, which shows "Not shared.".
                foreach (var c in clinics)
                    sharedClinics += c.ClinicRef + " - " + c.Name + "\n";
                await DisplayAlertAsync("Shared Clinics", string.IsNullOrWhiteSpace(sharedClinics) ? "Not shared." : sharedClinics, "OK");
            });
        }

        private void OnExportClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                using var ms = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the writer is disposed. The rows
                // come from Scans, so the CSV follows the on-screen order and formatting.
                using var sw = new StreamWriter(ms, leaveOpen: true);
                sw.WriteLine("Date/Time,Composite,Pat,Note,Listing,Full,Pre/Post,Fossa,MCT,Comment");
                // Note, Listing and Comment are escaped. The other cells are written as they are.
                foreach (var r in Scans)
                    sw.WriteLine($"{r.DateTimeStr},{r.CompositeDisplay},{r.PatDisplay},{EscapeCsv(r.Note)},{EscapeCsv(r.Listing)},{r.FullDisplay},{r.PrePost},{r.FossaDisplay},{r.MCTDisplay},{EscapeCsv(r.Comment)}");

                // The writer buffers its output, so it must be flushed and the stream rewound.
                // Without that, SaveAsync would read an incomplete or empty stream.
                sw.Flush();
                ms.Position = 0;

                await FileSaver.Default.SaveAsync("scans.csv", ms, CancellationToken.None);
            });
        }

        /// <summary>
        /// Wraps a value in quotes when it contains a comma, quote or newline, doubling any inner
        /// quotes. For example, a,b becomes "a,b", and say "hi" becomes "say ""hi""". Any other
        /// value is returned unchanged.
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private void OnHelpKeysClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                await DisplayAlertAsync("Keys",
                    "Double-click: View scan\nEsc: Close", "OK");
            });
        }

        private void OnCloseClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                Close();
            });
        }

        private void dgScans_ItemSelected(object? sender, SelectionChangedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                bool noScreeningDemo = !Global.Screening && !Global.Demo;
                // Viewing and toggling need a scan with data. Delete, edit and move need only a
                // selected row.
                bool hasScan = SelectedRow != null && SelectedRow.Scan.Data.Length > 0;
                mniView.IsEnabled = hasScan;
                mniViewWithPattern.IsEnabled = hasScan;
                mniTogglePrePost.IsEnabled = hasScan && noScreeningDemo;
                mniTogglePattern.IsEnabled = hasScan && noScreeningDemo;
                mniDelete.IsEnabled = SelectedRow != null && noScreeningDemo;
                mniEdit.IsEnabled = SelectedRow != null && noScreeningDemo;
                mniMove.IsEnabled = SelectedRow != null && noScreeningDemo;
            });
        }

        private void mniSharePatient_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null) return;
                var clinics = await Global.API.GetClinics();
                // Each label is ClinicRef, two tabs, then Name. The chosen label is mapped back to
                // its clinic by position in this array.
                var clinicNames = new string[clinics.Count];
                for (int i = 0; i < clinics.Count; i++)
                    clinicNames[i] = clinics[i].ClinicRef + "\t\t" + clinics[i].Name;

                var selected = await DisplayActionSheetAsync("Clinics", "Cancel",
                    null, clinicNames);
                if (string.IsNullOrEmpty(selected)) return;

                // Cancel or any text not in the array gives -1 and stops here. If two labels are
                // identical, Array.IndexOf resolves to the first one.
                int idx = Array.IndexOf(clinicNames, selected);
                if (idx < 0) return;

                if (await Global.API.SharePatient(Global.Patient.PatID, clinics[idx].Id))
                {
                    await DisplayAlertAsync("Success", "Patient shared successfully.", "OK");
                    // A successful share makes unshare and the clinic list available again.
                    mniUnsharePatient.IsEnabled = true;
                    mniShowClinics.IsEnabled = true;
                }
                else
                {
                    await DisplayAlertAsync("Error", "Failed to share patient.", "OK");
                }
            });
        }
    }
}
