/*
 * Lists the current patient's stored procedure results as grid rows, lets the user start a single
 * or triple test for a configured procedure, and sends up to five compatible selected results to
 * print, preview, PDF or share. On each navigation to the page it attaches a keyboard behavior,
 * registers Close as the global go-back callback, and either connects the BLE device held in
 * Global.ROMDevice or shows the configured serial port. Device state events drive the status label
 * and the enabling of the test buttons. The test and display pages are awaited through static
 * TaskCompletionSource handoffs, and a test reported as accepted rebuilds the rows. Closing
 * signals this page's own completion source with false, disconnects and clears the shared device,
 * and navigates back once.
 */
using Microsoft.Maui.Controls;
using Plugin.Maui.KeyListener;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace PelriVan;

public partial class ROM : ContentPage
{
    /// <summary>
    /// Bound through BindingContext = this; each ROMRow stands for one stored procedure result and
    /// is rebuilt by UpdateList.
    /// </summary>
    public ObservableCollection<ROMRow> Rows { get; } = [];
    /// <summary>
    /// Guards OnCloseClicked so disconnecting and back navigation happen once, even when the Left
    /// key and the go-back callback both call Close.
    /// </summary>
    private bool _closing;
    private bool _printEnabled;
    /// <summary>
    /// Kept in the same order as Global.Settings.ROM_C_Ps, so IndexOf on the selected name gives
    /// the ROM_C_Ps index; with duplicate names IndexOf returns the first match.
    /// </summary>
    private readonly List<string> _procedureNames = [];
    /// <summary>
    /// A single instance that AttachKeyListener adds on each navigation to the page and
    /// OnNavigatedFrom removes.
    /// </summary>
    private readonly KeyboardBehavior keyboardBehavior = new();

    /// <summary>
    /// Static handoff for whoever opened this page to await; OnCloseClicked completes it with
    /// false, and TrySetResult makes repeated closes harmless.
    /// </summary>
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new TaskCompletionSource<bool>();

    public ROM()
    {
        InitializeComponent();
        BindingContext = this;

        // Adds one name per ROM_C_Ps entry by looking up its rom_p_dID in ROM_P_Ds, which keeps
        // the index alignment.
        for (int i = 0; i < Global.Settings.ROM_C_Ps.Count; i++)
            _procedureNames.Add(Global.Settings.ROM_P_Ds[Global.Settings.ROM_C_Ps[i].rom_p_dID].procedureName);

        lvProcedures.ItemsSource = _procedureNames;
        // Preselects the first procedure so the test buttons can enable without a click; with no
        // procedures nothing is selected and UpdateTestButtons keeps them disabled.
        if (_procedureNames.Count > 0)
            lvProcedures.SelectedItem = _procedureNames[0];

        // hide printer picker locations where OS manages printing
        lPrinter.IsVisible = pkPrinter.IsVisible = Global.SupportsPrinterSelection;
        // Printer listing errors are swallowed, so the page still opens with an empty or partly
        // filled picker.
        try
        {
            // Populate printer selection picker
            foreach (string pr in Global.ListPrinters())
                pkPrinter.Items.Add(pr);
            int idx = pkPrinter.Items.IndexOf(Global.Settings.LastPrinter);
            // For example, LastPrinter found at index 2 selects 2; not found among 3 printers
            // selects 0; with no printers it is -1, meaning no selection.
            pkPrinter.SelectedIndex = idx >= 0 ? idx : pkPrinter.Items.Count > 0 ? 0 : -1;
        }
        catch { }
        // Columns are laid out first; if IsChecked actually changes, OnShowAllTestsChanged writes
        // the same value back and applies it again.
        ApplyColumnVisibility(Global.Settings.ROMShowAllTests);
        cbShowAllTests.IsChecked = Global.Settings.ROMShowAllTests;
        // With no current patient UpdateList returns early and the grid stays empty.
        UpdateList();
    }


    /// <summary>
    /// Undoes OnNavigatedTo so a shared device or key listener does not call into this page after
    /// it is left; the device itself stays connected and only OnCloseClicked disconnects it.
    /// </summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs e)
    => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        Behaviors.Remove(keyboardBehavior);
        Global.ReleaseGoBack(Close);

        // Unsubscribe all BLE events for this page's device instance
        if (Global.ROMDevice is not null) Global.ROMDevice.StateChanged -= OnROMDeviceStateChanged;
    }, nameof(OnNavigatedFrom));

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        // With no Application.Current the title, go-back callback and device setup are skipped,
        // but the key listener is still attached.
        Global.Safe(GetType().Name, AttachKeyListener, nameof(OnNavigatedTo));
        Application? app = Application.Current;
        if (app is null)
            return;

        app.Windows[0].Title = "Ralmetra CloudNext - ROM";
        Global.GoBackCallBack = Close;
        // Runs on every return to the page, for example after the test page closes, which is why
        // the event subscription is made idempotent.
        SetupROMDevice();
    }

    private void SetupROMDevice()
        => Global.Safe(GetType().Name, async () =>
        {
            if (ROMCalInterface.UseBLE)
            {
                // Reuses the existing device when its name matches the configured one; otherwise
                // the old one is disconnected and replaced.
                if (Global.ROMDevice is null || Global.ROMDevice.DeviceName != ROMCalInterface.BLEDevice)
                {
                    Global.ROMDevice?.Disconnect();
                    Global.ROMDevice = new ROMBLE(ROMCalInterface.BLEDevice);
                }
                // Removing before adding keeps exactly one subscription from this page across
                // repeated navigations.
                Global.ROMDevice.StateChanged -= OnROMDeviceStateChanged;
                Global.ROMDevice.StateChanged += OnROMDeviceStateChanged;
                Global.ROMDevice.Connect();
                // Shows the current state at once, since no StateChanged may fire if the device is
                // already connected.
                UpdateDeviceStatus(Global.ROMDevice.State);
            }
            else
            {
                // The serial path has no connection state, so test readiness depends only on the
                // procedure selection.
                lDeviceStatus.TextColor = Colors.White;
                lDeviceStatus.Text = string.IsNullOrEmpty(ROMCalInterface.SerialPort) ? "No ROM device configured" : "ROM Serial Port: " + ROMCalInterface.SerialPort;
                UpdateTestButtons();
            }
        }, nameof(SetupROMDevice));

    private void OnROMDeviceStateChanged(object? sender, ROMBLE.ConnectionState st)
        => Global.Safe(GetType().Name, async () => UpdateDeviceStatus(st), nameof(OnROMDeviceStateChanged));

    private void UpdateDeviceStatus(ROMBLE.ConnectionState st)
    => Global.Safe(GetType().Name, async () =>
    {
        lDeviceStatus.Text = st switch
        {
            ROMBLE.ConnectionState.Connected => "Connected: " + ROMCalInterface.BLEDevice,
            ROMBLE.ConnectionState.NotFound => "Searching for " + ROMCalInterface.BLEDevice + "…",
            ROMBLE.ConnectionState.Found => "Device found…",
            ROMBLE.ConnectionState.Connecting => "Connecting…",
            ROMBLE.ConnectionState.Initializing => "Initializing…",
            ROMBLE.ConnectionState.Zeroing => "Zeroing device…",
            ROMBLE.ConnectionState.Disconnected => "Disconnected — reconnecting…",
            _ => "…"
        };
        // Only Connected is shown green; every other state, including searching and zeroing, is
        // orange.
        lDeviceStatus.TextColor = st == ROMBLE.ConnectionState.Connected ? Colors.LightGreen : Colors.Orange;
        UpdateTestButtons();
    }, nameof(UpdateDeviceStatus));

    private void UpdateTestButtons()
        => Global.Safe(GetType().Name, async () =>
        {
            bool procedureSelected = lvProcedures.SelectedItem != null;
            // Without BLE the device always counts as ready; with BLE only Connected does, so
            // during Zeroing both test buttons stay disabled.
            bool deviceReady = !ROMCalInterface.UseBLE || (Global.ROMDevice?.State == ROMBLE.ConnectionState.Connected);
            btnSingleTest.IsEnabled = btnTripleTest.IsEnabled = procedureSelected && deviceReady;
        }, nameof(UpdateTestButtons));

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        => Global.Safe(GetType().Name, async () =>
        {
            // Ignores keys while another page or popup is on top.
            if (!Global.IsTopmostPopup(this)) return;
            // D or Y starts whichever test ROMSingleTestDefault chooses, but only if that button
            // is enabled, so the key follows the same rules as a click.
            if (args.Key == KeyboardKeys.D || args.Key == KeyboardKeys.Y)
            {
                args.Handled = true;
                var testButton = Global.Settings.ROMSingleTestDefault ? btnSingleTest : btnTripleTest;
                if (testButton.IsEnabled)
                    OnTestClicked(testButton, EventArgs.Empty);
            }
            if (args.Key == KeyboardKeys.Left)
            {
                args.Handled = true;
                Close();
            }
        }, nameof(OnKeyUp));

    /// <summary>Called when navigating back or the Left key is pressed.</summary>
    private void Close() => Global.Safe(GetType().Name, async () => OnCloseClicked(null, EventArgs.Empty), nameof(Close));

    private void UpdateList()
        => Global.Safe(GetType().Name, async () =>
        {
            if (Global.Patient is null)
                return;
            
            // Rows are cleared and rebuilt from Patient.ROMResults in list order, so the
            // newest-first insert in OnRandomClicked shows at the top.
            Rows.Clear();
            for (int i = 0; i < Global.Patient.ROMResults.Count; i++)
            {
                ROMProcedureResult proc = Global.Patient.ROMResults[i];
                ROM_P_D procDef = Global.Settings.ROM_P_Ds[proc.rom_p_dID];
                string prec = Global.Settings.ROMPrec;
                bool triple = proc.tripple;

                // Parallel per-test lists; each is joined with newlines so line k of every grid
                // cell belongs to test k.
                var testNames = new List<string>();
                var guideNames = new List<string>();
                var p2Names = new List<string>();
                var r1Vals = new List<string>();
                var r2Vals = new List<string>();
                var p1a = new List<string>();
                var p1b = new List<string>();
                var p1c = new List<string>();
                var p2a = new List<string>();
                var p2b = new List<string>();
                var p2c = new List<string>();

                for (int t = 0; t < proc.testResults.Count; t++)
                {
                    ROM_T_D testDef = Global.Settings.ROM_T_Ds[proc.testResults[t].rom_t_dID];
                    ROMTestResult result = proc.testResults[t];

                    // A non-positive part result is shown as "N/A"; for example r0 = 0 gives "N/A"
                    // in Result1 and, for triple results, in all three part 1 columns.
                    float r0 = result.Result(0), r1 = result.Result(1);
                    testNames.Add(testDef.testName);
                    guideNames.Add(testDef.part1Name);
                    p2Names.Add(testDef.part2Name);
                    // ROMPrec from settings is used as the numeric format string for every value.
                    r1Vals.Add(r0 <= 0 ? "N/A" : r0.ToString(prec));
                    r2Vals.Add(r1 <= 0 ? "N/A" : r1.ToString(prec));

                    // Non-triple results still append six empty strings so the line counts stay
                    // aligned with the other columns.
                    string v1a = "", v1b = "", v1c = "", v2a = "", v2b = "", v2c = "";
                    if (triple)
                    {
                        if (r0 <= 0) { v1a = v1b = v1c = "N/A"; }
                        else
                        {
                            // Row 0 of data holds the three part 1 values, row 1 the three part 2
                            // values.
                            v1a = result.data[0, 0].ToString(prec);
                            v1b = result.data[0, 1].ToString(prec);
                            v1c = result.data[0, 2].ToString(prec);
                        }
                        if (r1 <= 0) { v2a = v2b = v2c = "N/A"; }
                        else
                        {
                            v2a = result.data[1, 0].ToString(prec);
                            v2b = result.data[1, 1].ToString(prec);
                            v2c = result.data[1, 2].ToString(prec);
                        }
                    }
                    p1a.Add(v1a); p1b.Add(v1b); p1c.Add(v1c);
                    p2a.Add(v2a); p2b.Add(v2b); p2c.Add(v2c);
                }

                // "g" formats the date as short date plus short time in the current culture.
                Rows.Add(new ROMRow
                {
                    RomPrID = proc.procedureResultsID,
                    DateTimeStr = proc.procedureDateTime.ToString("g"),
                    ProcedureName = procDef.procedureName,
                    rom_p_dID = proc.rom_p_dID,
                    TestName = string.Join("\n", testNames),
                    Guideline = Global.Settings.ROM_Gs[proc.rom_gID].guidelineName,
                    rom_gID = proc.rom_gID,
                    Part1Name = string.Join("\n", guideNames),
                    Part2Name = string.Join("\n", p2Names),
                    Result1 = string.Join("\n", r1Vals),
                    Result2 = string.Join("\n", r2Vals),
                    Triple = triple,
                    Part1a = string.Join("\n", p1a),
                    Part1b = string.Join("\n", p1b),
                    Part1c = string.Join("\n", p1c),
                    Part2a = string.Join("\n", p2a),
                    Part2b = string.Join("\n", p2b),
                    Part2c = string.Join("\n", p2c),
                    Comment = proc.comment
                });
            }
        }, nameof(UpdateList));

    /// <summary>
    /// Show-all collapses the triple flag column to zero width and gives the six value columns one
    /// star each; otherwise the triple column gets half a star and the value columns collapse.
    /// </summary>
    private void ApplyColumnVisibility(bool showAll)
        => Global.Safe(GetType().Name, async () =>
        {
            colTriple.Width = showAll ? 0 : new GridLength(0.5, GridUnitType.Star);
            colPart1a.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
            colPart1b.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
            colPart1c.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
            colPart2a.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
            colPart2b.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
            colPart2c.Width = showAll ? new GridLength(1, GridUnitType.Star) : 0;
        }, nameof(ApplyColumnVisibility));

    //--- UI Event Handlers ---
    private void OnProcedureSelectionChanged(object? sender, SelectionChangedEventArgs e)
    => Global.Safe(GetType().Name, async () => UpdateTestButtons(), nameof(OnProcedureSelectionChanged));

    private void OnTestClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            // A null selection is replaced by "" so IndexOf can run; an unmatched name gives -1
            // and nothing starts.
            int procIdx = _procedureNames.IndexOf((string?)lvProcedures.SelectedItem ?? "");
            if (procIdx < 0)
                return;

            // The static fields are read by the test page, so they must be set before navigating;
            // a fresh completion source stops an already completed one from being reused.
            ROMTestPage.ProcIdx = procIdx;
            // Decided by sender identity; the key handler passes the button itself, so the
            // keyboard path picks the same type.
            ROMTestPage.Triple = sender == btnTripleTest;
            ROMTestPage.ResultCompletionSource = new TaskCompletionSource<bool>();
            await Shell.Current.GoToAsync("romTestPage");
            // Waits until the test page completes; only a true result rebuilds the list.
            bool accepted = await ROMTestPage.ResultCompletionSource.Task;
            if (accepted)
                UpdateList();
        }, nameof(OnTestClicked));

    /// <summary>
    /// Enables the print and view actions only for 1 to 5 rows sharing ProcedureName and rom_gID;
    /// for example 3 matching rows enable them, while 6 rows or one row with another guideline
    /// disable them.
    /// </summary>
    private void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Check: all selected rows have same ProcedureName and same rom_gID,
        //        at least one and <= 5 rows selected
        bool allSame = true;
        // Each row is compared with the first; with zero or one row selected the check reduces to
        // whether anything is selected.
        if (dgvROM.SelectedItems.Count > 1)
        {
            for (int i = 1; i < dgvROM.SelectedItems.Count; i++)
                allSame &= ((ROMRow)dgvROM.SelectedItems[i]).ProcedureName == ((ROMRow)dgvROM.SelectedItems[0]).ProcedureName
                    && ((ROMRow)dgvROM.SelectedItems[i]).rom_gID == ((ROMRow)dgvROM.SelectedItems[0]).rom_gID;
        }
        else
            allSame = dgvROM.SelectedItems.Count > 0;
        // The limit of five matches the page size used by OnPrintClicked.
        _printEnabled = allSame && dgvROM.SelectedItems.Count <= 5;
        btnPreview.IsEnabled =
        btnPrint.IsEnabled =
        btnShare.IsEnabled =
        btnSavePdf.IsEnabled =
        btnSelectSame.IsEnabled =
        btnView.IsEnabled = _printEnabled;
    }

    private void OnPrintClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            if (dgvROM.SelectedItems.Count == 0)
                return;

            // Build the list of ROMProcedureResult for all selected rows
            var results = new List<ROMProcedureResult>();
            // Each row's RomPrID is resolved back to the stored result; rows that cannot be found
            // are skipped.
            foreach (ROMRow row in dgvROM.SelectedItems.Cast<ROMRow>())
            {
                ROMProcedureResult? proc = Global.GetROMProcedureResult(row.RomPrID);
                if (proc != null) results.Add(proc);
            }
            if (results.Count == 0)
                return;

            // Shared Printing lists are cleared so earlier jobs do not carry over; pagesROM and
            // PagePrintModes stay parallel, one mode per page.
            Printing.pages.Clear();
            Printing.pagesROM.Clear();
            Printing.PagePrintModes.Clear();
            // One result uses the single layout; more are split into pages of five, so 7 results
            // give pages of 5 and 2, both ROMMulti.
            if (results.Count == 1)
            {
                Printing.pagesROM.Add(results);
                Printing.PagePrintModes.Add(Printing.PrintModes.ROMSingle);
            }
            else
            {
                // Group into pages of up to 5
                for (int i = 0; i < results.Count; i += 5)
                {
                    int chunk = Math.Min(5, results.Count - i);
                    Printing.pagesROM.Add(results.GetRange(i, chunk));
                    Printing.PagePrintModes.Add(Printing.PrintModes.ROMMulti);
                }
            }

            // Maps the sender to its PrintAction: Preview, Save PDF, Share, and anything else,
            // including Print, prints.
            PrintAction action = sender == btnPreview ? PrintAction.Preview : sender == btnSavePdf ? PrintAction.SavePDF : sender == btnShare ? PrintAction.Share : PrintAction.Print;
            // LastPrinter is updated only for an actual print to a printer other than the saved
            // one, and the constructor preselects it next time.
            if (action == PrintAction.Print && pkPrinter.SelectedItem is not null && pkPrinter.SelectedItem.ToString() != Global.Settings.LastPrinter)
                Global.Settings.LastPrinter = (string?)pkPrinter.SelectedItem;
            await Global.HandlePrintResult(action, this);
        }, nameof(OnPrintClicked));

    private void OnShowAllTestsChanged(object? sender, CheckedChangedEventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            // The choice is stored in settings so the constructor restores it on the next visit.
            Global.Settings.ROMShowAllTests = e.Value;
            ApplyColumnVisibility(e.Value);
        }, nameof(OnShowAllTestsChanged));

    private void OnSelectSameClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            if (dgvROM.SelectedItems.Count == 0)
                return;

            // Adds rows with the first selected row's rom_p_dID and rom_gID, in Rows order and
            // skipping rows already selected, until five are selected; this matches by ID, while
            // OnRowSelected compares ProcedureName.
            for (int i = 0; i < Rows.Count && dgvROM.SelectedItems.Count < 5; i++)
            {
                if (Rows[i].ProcedureName != "" && Rows[i].rom_p_dID == ((ROMRow)dgvROM.SelectedItems[0]).rom_p_dID
                    && Rows[i].rom_gID == ((ROMRow)dgvROM.SelectedItems[0]).rom_gID
                    && !dgvROM.SelectedItems.Contains(Rows[i]))
                    dgvROM.SelectedItems.Add(Rows[i]);
            }
        }, nameof(OnSelectSameClicked));

    private void OnViewClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            if (dgvROM.SelectedItems.Count == 0)
                return;

            // Only the first selected row is passed to the display page, through static fields set
            // before navigation.
            ROMDisplay.ProcID = ((ROMRow)dgvROM.SelectedItems[0]).rom_p_dID;
            ROMDisplay.GuideID = ((ROMRow)dgvROM.SelectedItems[0]).rom_gID;
            ROMDisplay.ProcRID = ((ROMRow)dgvROM.SelectedItems[0]).RomPrID;
            ROMDisplay.ResultCompletionSource = new TaskCompletionSource<bool>();
            await Shell.Current.GoToAsync("romDisplay");
            // The display result is awaited but ignored; the list is not rebuilt.
            await ROMDisplay.ResultCompletionSource.Task;
        }, nameof(OnViewClicked));

    private void OnRandomClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            if (Global.Patient is null) return;
            if (lvProcedures.SelectedItem is null) return;
            int idx = _procedureNames.IndexOf((string)lvProcedures.SelectedItem);
            if (idx < 0) return;

            // idx indexes ROM_C_Ps because _procedureNames shares its order.
            Guid procID = Global.Settings.ROM_C_Ps[idx].rom_p_dID;
            Guid guidID = Global.Settings.ROM_C_Ps[idx].rom_gID;
            // maxs[t][n] is the maximum for test t and part n and scales the random values below.
            Global.GetROMTests(procID, guidID, out List<ROM_T_D> tests, out List<float[]> maxs);

            ROMProcedureResult proc = new()
            {
                tripple = true,
                procedureDateTime = DateTime.Now,
                rom_p_dID = procID,
                rom_gID = guidID,
                comment = DateTime.Now.ToString()
            };

            Random r = new();
            for (int t = 0; t < tests.Count; t++)
            {
                ROMTestResult result = new(proc.tripple) { rom_t_dID = tests[t].rom_t_dID };
                for (int p = 0; p < 3; p++)
                    for (int n = 0; n < 2; n++)
                        result.data[n, p] = (float)Math.Round(r.NextDouble() * maxs[t][n] * 2, 0);
                proc.testResults.Add(result);
            }
            // Save returns the ID kept in procedureResultsID, which later lets print and view find
            // this result.
            proc.procedureResultsID = proc.Save();
            // Inserted at index 0 so the new result is listed first.
            Global.Patient.ROMResults.Insert(0, proc);
            UpdateList();
        }, nameof(OnRandomClicked));

    private void OnCloseClicked(object? sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            // Signals the opener on every call, even when the page is already closing.
            _ = ResultCompletionSource?.TrySetResult(false);

            // _closing is never reset, so later calls only repeat the signal.
            if (!_closing)
            {
                _closing = true;
                // The shared device is disconnected and cleared so the next SetupROMDevice creates
                // a new one.
                if (Global.ROMDevice is not null)
                {
                    Global.ROMDevice.StateChanged -= OnROMDeviceStateChanged;
                    Global.ROMDevice.Disconnect();
                    Global.ROMDevice = null;
                }
                await Shell.Current.GoToAsync("..");
            }
        }, nameof(OnCloseClicked));

    //--- Data row ---
    public class ROMRow
    {
        /// <summary>
        /// Key used by OnPrintClicked and OnViewClicked to find the stored result.
        /// </summary>
        public Guid RomPrID { get; init; }
        public Guid rom_p_dID { get; init; }
        public Guid rom_gID { get; init; }
        public bool Triple { get; init; }
        /// <summary>
        /// Shown in the triple column, which is collapsed when all test values are shown.
        /// </summary>
        public string TripleStr => Triple ? "T" : "";
        public string DateTimeStr { get; init; } = "";
        public string ProcedureName { get; init; } = "";
        /// <summary>
        /// This and the other per-test text fields hold one newline-separated line per test.
        /// </summary>
        public string TestName { get; init; } = "";
        public string Guideline { get; init; } = "";
        public string Part1Name { get; init; } = "";
        public string Result1 { get; init; } = "";
        public string Part2Name { get; init; } = "";
        public string Result2 { get; init; } = "";
        public string Part1a { get; init; } = "";
        public string Part1b { get; init; } = "";
        public string Part1c { get; init; } = "";
        public string Part2a { get; init; } = "";
        public string Part2b { get; init; } = "";
        public string Part2c { get; init; } = "";
        public string Comment { get; init; } = "";
    }

    private async Task AttachKeyListener() {
        // Removing before adding keeps one KeyUp subscription; the behavior is added on each
        // navigation and removed in OnNavigatedFrom.
        keyboardBehavior.KeyUp -= OnKeyUp;
        keyboardBehavior.KeyUp += OnKeyUp;
        Behaviors.Add(keyboardBehavior);
    }
}
