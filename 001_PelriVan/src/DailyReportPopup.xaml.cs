/*
 * Shows a popup listing the patients that the API reports for a chosen day, with Pre, Post and
 * days-since columns that the user can switch on with two checkboxes whose state is saved to
 * Global.Settings. The constructor restores settings, fills the printer picker, sets column
 * visibility and starts the first load. UpdateList tags each load with a version number so that
 * only the newest request fills Patients. OK, double-tap, Enter or Y records the selected row's
 * PatID and closes the popup, and _closing makes sure CloseAsync runs at most once. The print,
 * share and preview buttons copy the rows into Printing's shared lists and pass them to
 * Global.HandlePrintResult.
 */
using CommunityToolkit.Maui.Views;
using Maui.DataGrid;
using Plugin.Maui.KeyListener;
using System.Collections.ObjectModel;
using static PelriVan.Global;

namespace PelriVan;

[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class DailyReportPopup : Popup
{
    /// <summary>
    /// One grid row, copied from an API report entry in UpdateList and copied out again in
    /// OnPrintClicked.
    /// </summary>
    public class DailyReportRow
    {
        public Guid PatID { get; set; }
        public string LName { get; set; } = "";
        public string FName { get; set; } = "";
        public string UserID { get; set; } = "";
        public int Pre { get; set; }
        public int Post { get; set; }
        /// <summary>
        /// A negative value means there is no count, so DaysDisplay shows an empty cell: -1 gives
        /// "" and 3 gives "3".
        /// </summary>
        public long DaysSince { get; set; } = -1;
        public string DaysDisplay => DaysSince < 0 ? "" : DaysSince.ToString();
    }

    /// <summary>
    /// Stays Guid.Empty when the popup closes by Cancel or Left, or when no row was selected.
    /// </summary>
    public Guid SelectedPatID { get; private set; } = Guid.Empty;
    public ObservableCollection<DailyReportRow> Patients { get; } = new();

    private Microsoft.Maui.Controls.ContentPage? context;
    private bool _closing;
    /// <summary>
    /// Incremented on every load; a load whose number is no longer current when its await returns
    /// drops its results.
    /// </summary>
    private int _loadVersion;
    private readonly KeyboardBehavior keyboardBehavior = new();
    /// <summary>
    /// Set only at the end of the constructor, so checkbox events raised while the constructor
    /// restores the checkboxes do not write the same values back to Settings.
    /// </summary>
    private readonly bool initDone;

    public DailyReportPopup(Microsoft.Maui.Controls.ContentPage Context)
    {
        InitializeComponent();
        BindingContext = this;
        context = Context;
        cbPrePost.IsChecked = Global.Settings.DailyPrePost;
        cbDays.IsChecked = Global.Settings.DailySincePost;
        dpDay.Date = DateTime.Today;

        // Printer row, shown only when printer selection is supported
        grdPrinter.IsVisible = SupportsPrinterSelection;
        try
        {
	        foreach (string s in Global.ListPrinters())
	        {
		        pkPrinter.Items.Add(s);
	        }
	        int i = pkPrinter.Items.IndexOf(Global.Settings.LastPrinter);
	        // Falls back to the first printer when the saved one is not listed, and to no
	        // selection (-1) when the list is empty.
	        pkPrinter.SelectedIndex = (i < 0) ? ((pkPrinter.Items.Count > 0) ? 0 : -1) : i;
        }
        catch { /* printer enumeration can fail silently */ }

        UpdateColumnVisibility();
        UpdateList();
        initDone = true;
    }

    private void Popup_Opened(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Removing the handler before adding it keeps the popup from subscribing twice if Opened
        // fires again.
        keyboardBehavior.KeyUp -= OnKeyUp;
        keyboardBehavior.KeyUp += OnKeyUp;
        this.Behaviors.Add(keyboardBehavior);
    });

    private void Popup_Closed(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        this.Behaviors.Remove(keyboardBehavior);
    });

    /// <summary>
    /// Handle key presses for the popup.
    /// </summary>
    /// <param name="args">KeyPressedEventArgs that contains the keyboard key</param>
    private void OnKeyUp(object? sender, KeyPressedEventArgs args) => Global.Safe(GetType().Name, async () =>
    {
        // Keys are ignored while another popup is stacked above this one.
        if (!Global.IsTopmostPopup(this)) return;
        if (args.Key == KeyboardKeys.Enter || args.Key == KeyboardKeys.NumPadEnter || args.Key == KeyboardKeys.Y)
        {
            args.Handled = true;
            OnOkClicked(sender!, EventArgs.Empty);
        }
        if (args.Key == KeyboardKeys.Left)
        {
            args.Handled = true;
            OnCancelClicked(sender!, EventArgs.Empty);
        }
    });

    /// <summary>
    /// Columns 4-6 (Pre, Post, Days) are only shown when their matching filter checkbox is ticked.
    /// </summary>
    private void UpdateColumnVisibility() => Global.Safe(GetType().Name, async () =>
    {
        // The column indexes below assume at least seven columns, so the method does nothing when
        // fewer exist.
        if (dgPatients.Columns.Count < 7) return;
        dgPatients.Columns[4].IsVisible = cbPrePost.IsChecked;
        dgPatients.Columns[5].IsVisible = cbPrePost.IsChecked;
        dgPatients.Columns[6].IsVisible = cbDays.IsChecked;
    });

    private void UpdateList() => Global.Safe(GetType().Name, async () =>
    {
        // The version is taken before the await, so a later date change makes this load stale.
        int version = ++_loadVersion;
        Patients.Clear();
        DateTime day = (dpDay.Date ?? DateTime.Today).Date;  // strip time
        // Local midnight is converted to UTC and its kind cleared, so at UTC+2 the 1 June report
        // is requested as 31 May 22:00.
        DateTime dayUtc = DateTime.SpecifyKind(day.ToUniversalTime(), DateTimeKind.Unspecified);
        var rows = await API.GetDailyReport(dayUtc);
        // Only the most recent request fills the list.
        if (version != _loadVersion) return;
        foreach (var p in rows)
        {
            Patients.Add(new DailyReportRow
            {
                PatID = p.PatId,
                LName = p.LastName,
                FName = p.FirstName,
                UserID = p.UserId,
                Pre = p.Pre,
                Post = p.Post,
                DaysSince = p.DaysSince,
            });
        }
        // Preview, print and share stay enabled only while the list has rows.
        btnPreview.IsEnabled = btnPrint.IsEnabled = btnShare.IsEnabled = Patients.Count > 0;
    });

    private void OnDateSelected(object sender, DateChangedEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        UpdateList();
    });

    private void OnFilterChanged(object sender, CheckedChangedEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (initDone)
        {
            Global.Settings.DailyPrePost = cbPrePost.IsChecked;
            Global.Settings.DailySincePost = cbDays.IsChecked;
        }
        UpdateColumnVisibility();
    });

    private void OnPatientDoubleTapped(object sender, TappedEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // With no selected row the popup still closes and SelectedPatID stays unchanged.
        if (dgPatients.SelectedItem is DailyReportRow row)
            SelectedPatID = row.PatID;
        // Close popup (await) before leaving a visual context
        if (!_closing)
        {
	        // The flag is set before the await so that a second trigger cannot call CloseAsync
	        // again while the first close is still running.
	        _closing = true;
            await CloseAsync();
        }
    });

    private void OnOkClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (dgPatients.SelectedItem is DailyReportRow row)
            SelectedPatID = row.PatID;
        // Close popup (await) before leaving a visual context
        if (!_closing)
        {
	        _closing = true;
            await CloseAsync();
        }
    });

    private void OnPrintClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        Printing.dailyDay = dpDay.Date ?? DateTime.Today;
        // Printing's shared lists are cleared before they are filled, so an earlier report cannot
        // leak into this one.
        Printing.dailyPatients.Clear();
        foreach (var p in Patients)
        {
            Printing.dailyPatients.Add(new Global.DailyReportItem
            {
                fName = p.FName,
                lName = p.LName,
                userID = p.UserID,
                pre = p.Pre,
                post = p.Post,
                daysSincePost = p.DaysSince,
            });
        }
        Printing.pages.Clear();
        Printing.PagePrintModes.Clear();
        Printing.PagePrintModes.Add(Printing.PrintModes.Daily);
        // The sender decides the action: btnPrint prints, btnShare shares, and every other
        // sender, including btnPreview, previews.
        PrintAction action = (sender == btnPrint) ? PrintAction.Print : (sender == btnShare) ? PrintAction.Share : PrintAction.Preview;
        // The chosen printer is saved only for an actual print, and only when it differs from the
        // stored one.
        if (action == PrintAction.Print && pkPrinter.SelectedItem != null && pkPrinter.SelectedItem.ToString() != Global.Settings.LastPrinter)
            Global.Settings.LastPrinter = (string)pkPrinter.SelectedItem;
        await Global.HandlePrintResult(action, context);
    });

    private async void OnCancelClicked(object sender, EventArgs e)
    {
	    // Cancel closes without touching SelectedPatID, so the caller sees whatever value it
	    // already had.
	    Global.Safe(this.GetType().Name, async () =>
	    {
		    if (!_closing)
		    {
			    _closing = true;
			    await CloseAsync();
		    }
	    });
    }
}
