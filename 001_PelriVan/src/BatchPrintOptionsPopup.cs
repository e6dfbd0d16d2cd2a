/*
 * Lets the user pick which scans to print, the chart style and how many scans go on each page,
 * then splits the checked scans into pages on the static Printing class and closes with a chosen
 * action. The constructor preselects the chart style from the current view and the scope from
 * whether any scans were selected, then GetScanList builds one checkbox row per scan in
 * filteredScans, keeping row order equal to list order. CountPages refreshes the page-count label
 * and the pattern and overlay limits after every change of scope, style, checks or overlay count.
 * Each action button except Cancel calls CommitPrintingPages to fill Printing.pages and
 * Printing.PagePrintModes before closing, and Result reports which action was taken.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Plugin.Maui.KeyListener;

namespace PelriVan;

public partial class BatchPrintOptionsPopup : Popup
{
    /// <summary>
    /// Holds the scans whose rows are on screen, in the same order as the rows in vslScans, so row
    /// i in GetItemChecked always refers to filteredScans[i].
    /// </summary>
    List<ScanClass> filteredScans = new List<ScanClass>();
    List<bool> scanChecked = new List<bool>();
    /// <summary>
    /// The lists passed to the constructor are stored as given, not copied.
    /// </summary>
    List<ScanClass> selectedScans;
    List<ScanClass> viewedScans;
    /// <summary>
    /// Scans per page for the line overlay style; the handlers keep it between 1 and 10, though
    /// CountPages can raise it to fit the patterns.
    /// </summary>
    int overlayScans = 10;
    /// <summary>
    /// Number of checked scans inside the leading run of pattern scans; set by CountPages and read
    /// by OnOverlayDown and CommitPrintingPages, so those depend on CountPages having run after the
    /// last check change.
    /// </summary>
    int selectedPatternsCount;
    /// <summary>
    /// Set by the first closing action so a key press and a click cannot both call CloseAsync.
    /// </summary>
    bool _closing = false;
    readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

    /// <summary>
    /// Starts as Cancel, so a popup dismissed without any button reports Cancel.
    /// </summary>
    public PrintAction Result { get; private set; } = PrintAction.Cancel;
    /// <summary>
    /// Empty string when no printer is selected.
    /// </summary>
    public string PrinterName => pkPrinter.SelectedItem as string ?? "";

    public BatchPrintOptionsPopup(List<ScanClass> SelectedScans, List<ScanClass> ViewedScans, ViewType View)
    {
        InitializeComponent();

        lPrinter.IsVisible = pkPrinter.IsVisible = Global.SupportsPrinterSelection;
        // A failure while listing printers is swallowed, leaving the picker with whatever was
        // added so far.
        try
        {
            foreach (var p in Global.ListPrinters()) pkPrinter.Items.Add(p);
            var idx = pkPrinter.Items.IndexOf(Global.Settings.LastPrinter);
            // Falls back to the first printer when the last used one is not listed, or to -1 when
            // the list is empty.
            pkPrinter.SelectedIndex = idx >= 0 ? idx : (pkPrinter.Items.Count > 0 ? 0 : -1);
        }
        catch { }

        selectedScans = SelectedScans;
        viewedScans = ViewedScans;
        // Line views map to line history and bar views to bar graph; the DT views also tick the
        // DTs box.
        switch (View)
        {
            case ViewType.Left:
            case ViewType.Right:
            case ViewType.Delta:
                rbLineHistory.IsChecked = true;
                break;
            case ViewType.DT:
                rbLineHistory.IsChecked = true;
                cbDTs.IsChecked = true;
                break;
            case ViewType.BarDelta:
                rbBarGraph.IsChecked = true;
                break;
            case ViewType.BarDT:
                rbBarGraph.IsChecked = true;
                cbDTs.IsChecked = true;
                break;
            default:
                rbLineHistory.IsChecked = true;
                break;
        }

        // With nothing selected the Selected option cannot be chosen, so the scope falls back to
        // the viewed scans.
        rbSelected.IsEnabled = selectedScans.Count > 0;
        if (selectedScans.Count > 0) rbSelected.IsChecked = true;
        else rbViewedScans.IsChecked = true;
        nudOverlayScans.IsEnabled = (rbLineOverlay.IsChecked);
        // Builds the rows and page count explicitly once all the options above are set.
        GetScanList();
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing before adding keeps the handler from being attached twice if the popup
            // opens again.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
        }, nameof(Popup_Opened));
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        }, nameof(Popup_Closed));
    }

    private void OnKeyUp(object sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Keys are ignored while another popup is stacked above this one.
            if (!Global.IsTopmostPopup(this)) return;
            if (!edComment.IsFocused && ((args.Key == KeyboardKeys.E) || (args.Key == KeyboardKeys.Y) || (args.Key == KeyboardKeys.I)))
            {
                args.Handled = true;
                OnPrintClicked(sender, EventArgs.Empty);
            }
            if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                OnCancelClicked(sender, EventArgs.Empty);
            }
        }, nameof(OnKeyUp));
    }

    /// <summary>
    /// The CheckBox must stay at Children[0] of each row, because GetItemChecked and SetAllChecked
    /// look for it there; each check change recounts pages.
    /// </summary>
    private void AddScanRow(ScanClass scan, bool isChecked)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var panel = new HorizontalStackLayout
            {
                Spacing = 6,
                Padding = new Thickness(2, 1)
            };

            var cb = new CheckBox
            {
                IsChecked = isChecked,
                Color = Colors.White
            };
            cb.CheckedChanged += (s, e) => CountPages();

            var lb = new Label
            {
                Text = scan.GetDetailString(),
                TextColor = Colors.White,
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            };

            panel.Children.Add(cb);
            panel.Children.Add(lb);

            vslScans.Children.Add(panel);
        }, nameof(AddScanRow));
    }

    private bool GetItemChecked(int index)
    {
        // An index past the last row, or a row of another shape, reads as unchecked.
        if (index < vslScans.Children.Count)
            if (vslScans.Children[index] is HorizontalStackLayout row)
                if (row.Children[0] is CheckBox cb)
                    return cb.IsChecked;

        return false;
    }

    /// <summary>
    /// Each checkbox set here raises its own CountPages through the row handler, and one more
    /// recount follows at the end.
    /// </summary>
    private void SetAllChecked(bool value)
    {
        Global.Safe(GetType().Name, async () =>
        {
            foreach (var child in vslScans.Children)
            {
                if (child is HorizontalStackLayout row)
                {
                    if (row.Children[0] is CheckBox cb)
                        cb.IsChecked = value;
                }
            }
            CountPages();
        }, nameof(SetAllChecked));
    }

    private void GetScanList()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Without a patient the rows and filteredScans are left as they were.
            if (Global.Patient == null) return;
            // Both are cleared together so rows and filteredScans stay aligned; every new row
            // starts checked.
            vslScans.Children.Clear();
            filteredScans.Clear();
            if (rbSelected.IsChecked == true)
            {
                foreach (ScanClass s in selectedScans)
                {
                    filteredScans.Add(s);
                    AddScanRow(s, true);
                }
            }
            else if (rbViewedScans.IsChecked == true)
            {
                foreach (ScanClass s in viewedScans)
                {
                    filteredScans.Add(s);
                    AddScanRow(s, true);
                }
            }
            else if (rbAll.IsChecked == true)
            {
                foreach (ScanClass s in Global.Patient.Scans)
                {
                    filteredScans.Add(s);
                    AddScanRow(s, true);
                }
            }
            // When no scope option is checked, the list stays empty and the label shows zero.
            CountPages();
        }, nameof(GetScanList));
    }

    private void CountPages()
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (filteredScans.Count == 0)
            {
                lPageCount.Text = "Total: 0 scans. 0 pages.";
                return;
            }

            //Count the first n scans that are patterns
            selectedPatternsCount = 0;
            // The loop stops at the first non-pattern scan, so only patterns at the start count:
            // Pat flags T, T, F, T with all rows checked give 2, not 3.
            for (int i = 0; (i < filteredScans.Count) && filteredScans[i].Pat; i++)
                if (GetItemChecked(i)) selectedPatternsCount++;

            //Count the number of checked scans
            int selectedScans = 0;
            for (int i = 0; i < filteredScans.Count; i++)
                if (GetItemChecked(i)) selectedScans++;

            //Enable the print pattern on every page if there are patterns and more than just those patterns to print
            var enablePatternEveryPage = (selectedPatternsCount > 0) && (selectedScans > selectedPatternsCount);
            cbPatternEveryPage.IsEnabled = enablePatternEveryPage;

            //Disable the print pattern every page if it is not enabled
            if (!enablePatternEveryPage) cbPatternEveryPage.IsChecked = false;

            //Make sure the number of scans per page overlaid is at least enough to include the patterns, if any
            int minScans = cbPatternEveryPage.IsChecked ? (selectedPatternsCount + 1) : 1;
            if (overlayScans < minScans) overlayScans = minScans;
            nudOverlayScans.Text = overlayScans.ToString();

            //Count the pages that will be printed
            lPageCount.Text = $"Total: {selectedScans} scans. ";
            if (cbPatternEveryPage.IsChecked)
            {
                // With 8 checked scans, 2 patterns and an overlay of 5, 6 scans remain at 3 per
                // page, giving 2 pages; history styles use columns times rows minus the patterns
                // as the page size.
                int scansRemaining = selectedScans - selectedPatternsCount;
                int pageScans = overlayScans - selectedPatternsCount;
                if (rbLineOverlay.IsChecked)
                    lPageCount.Text += ((int)Math.Ceiling((double)scansRemaining / (double)(pageScans))).ToString();
                else
                    lPageCount.Text += ((int)Math.Ceiling((double)scansRemaining / (Global.Settings.PrintHistoryColumns * Global.Settings.PrintHistoryRows - selectedPatternsCount))).ToString();
            }
            else
            {
                // Without repeated patterns, 7 checked scans at 3 per overlay page give ceil(7/3)
                // = 3 pages.
                if (rbLineOverlay.IsChecked)
                    lPageCount.Text += (Math.Ceiling((double)selectedScans / (double)(overlayScans))).ToString();
                else
                    lPageCount.Text += (Math.Ceiling((double)selectedScans / (Global.Settings.PrintHistoryColumns * Global.Settings.PrintHistoryRows))).ToString();
            }
            lPageCount.Text += " pages.";
        }, nameof(CountPages));
    }

    private void OnScanScopeChanged(object sender, CheckedChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // A radio button being cleared also raises this event; acting only on the one being
            // checked rebuilds the list once per switch.
            if (e.Value == true)
            {
                GetScanList();
            }
        }, nameof(OnScanScopeChanged));
    }

    private void OnPrintTypeChanged(object sender, CheckedChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Only the line overlay style uses the overlay count, so its box is enabled only then.
            nudOverlayScans.IsEnabled = rbLineOverlay.IsChecked;
            CountPages();
        }, nameof(OnPrintTypeChanged));
    }

    private void OnPatternEveryPageChanged(object sender, CheckedChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            CountPages();
        }, nameof(OnPatternEveryPageChanged));
    }

    private void OnOverlayScansChanged(object sender, TextChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Text that is not a number is ignored; numbers are clamped, so 25 becomes 10 and 0
            // becomes 1, though the box text is not rewritten here.
            if (int.TryParse(nudOverlayScans.Text, out int val))
            {
                overlayScans = Math.Max(1, Math.Min(10, val));
                CountPages();
            }
        }, nameof(OnOverlayScansChanged));
    }

    private void OnOverlayUp(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Stepping up stops at 10.
            if (nudOverlayScans.IsEnabled && (overlayScans < 10))
            {
                overlayScans++;
                nudOverlayScans.Text = overlayScans.ToString();
                CountPages();
            }
        }, nameof(OnOverlayUp));
    }

    private void OnOverlayDown(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (nudOverlayScans.IsEnabled)
            {
                // Stepping down stops at one above the checked pattern count when patterns repeat
                // on every page, otherwise at 1.
                int minScans = cbPatternEveryPage.IsChecked ? (selectedPatternsCount + 1) : 1;
                if (overlayScans > minScans)
                {
                    overlayScans--;
                    nudOverlayScans.Text = overlayScans.ToString();
                    CountPages();
                }
            }
        }, nameof(OnOverlayDown));
    }

    private void OnSelectAllClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            SetAllChecked(true);
        }, nameof(OnSelectAllClicked));
    }

    private void OnSelectNoneClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            SetAllChecked(false);
        }, nameof(OnSelectNoneClicked));
    }

    private void CommitPrintingPages()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // The box is read again because its text may hold a value that was never accepted by
            // the handlers.
            if (int.TryParse(nudOverlayScans.Text, out int val))
            {
                overlayScans = Math.Max(1, Math.Min(10, val));
            }

            Printing.Comment = edComment.Text ?? "";

            // Six modes come from the DTs box and the style; if no style option is checked,
            // CurrentPrintMode keeps its previous value.
            if (cbDTs.IsChecked)
            {
                if (rbBarGraph.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.BarGraphHistoryDT;
                }
                else if (rbLineHistory.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.LineHistoryDT;
                }
                else if (rbLineOverlay.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.LineOverlayDT;
                }
            }
            else
            {
                if (rbBarGraph.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.BarGraphHistory;
                }
                else if (rbLineHistory.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.LineHistory;
                }
                else if (rbLineOverlay.IsChecked)
                {
                    Printing.CurrentPrintMode = Printing.PrintModes.LineOverlay;
                }
            }

            var patterns = new List<ScanClass>();
            // Both static collections are cleared so each commit replaces the previous page set
            // instead of adding to it.
            Printing.pages.Clear();
            Printing.PagePrintModes.Clear();

            //Add selected patterns to all pages if enabaled
            int index = 0;
            // Collects the first selectedPatternsCount checked rows, which are the checked leading
            // patterns, then moves past the rest of the leading patterns so none of them is
            // printed again as an ordinary scan.
            if (cbPatternEveryPage.IsChecked)
            {
                for (int selectedPatterns = 0; selectedPatterns < selectedPatternsCount; selectedPatterns++)
                {
                    while (!GetItemChecked(index)) index++;
                    patterns.Add(filteredScans[index++]);
                }
                //skip past any patterns
                while (index < filteredScans.Count && filteredScans[index].Pat) index++;
            }

            // Without repeated patterns index stays at 0 and patterns are paged like any other
            // scan.
            int scansPerPage = (rbLineOverlay.IsChecked) ? overlayScans : (Global.Settings.PrintHistoryColumns * Global.Settings.PrintHistoryRows);
            // Reserves at least one slot beyond the repeated patterns, so every page can add a new
            // scan.
            scansPerPage = Math.Max(scansPerPage, patterns.Count + 1);
            //Add pages until all checked scans have been printed, including the patterns
            while (index < filteredScans.Count)
            {
                // Each page starts with a copy of the patterns and fills with checked scans; with
                // 2 patterns, 5 per page and 6 more checked scans this gives two pages of 2 plus
                // 3.
                var page = new List<ScanClass>(patterns);
                while ((page.Count < scansPerPage) && (index < filteredScans.Count))
                {
                    if (GetItemChecked(index))
                    {
                        page.Add(filteredScans[index]);
                    }
                    index++;
                }

                // A pass over only unchecked rows leaves a page with no new scans, and it is dropped here.
                if (page.Count > patterns.Count)
                {
                    Printing.pages.Add(page);
                    // PagePrintModes runs parallel to pages, one entry per page, all with the mode
                    // chosen above.
                    Printing.PagePrintModes.Add(Printing.CurrentPrintMode);
                }
            }
        }, nameof(CommitPrintingPages));
    }

    private void OnPreviewClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Pages are committed before Result is set and the popup closes.
            CommitPrintingPages();
            Result = PrintAction.Preview;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync(default(CancellationToken));
            }
        }, nameof(OnPreviewClicked));
    }

    private void OnPrintClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            CommitPrintingPages();
            // Only Print remembers the chosen printer, so the constructor preselects it next time.
            if ((pkPrinter.SelectedItem != null) && ((pkPrinter.SelectedItem).ToString() != Global.Settings.LastPrinter))
                Global.Settings.LastPrinter = (string)(pkPrinter.SelectedItem);
            Result = PrintAction.Print;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync(default(CancellationToken));
            }
        }, nameof(OnPrintClicked));
    }

    private void OnShareClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            CommitPrintingPages();
            // Share uses the same committed pages as Print and Preview.
            Result = PrintAction.Share;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync(default(CancellationToken));
            }
        }, nameof(OnShareClicked));
    }

    private void OnSavePdfClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            CommitPrintingPages();
            // Save as PDF also commits the pages before closing.
            Result = PrintAction.SavePDF;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync(default(CancellationToken));
            }
        }, nameof(OnSavePdfClicked));
    }


    private void OnCancelClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Cancel does not commit, so Printing.pages keeps whatever an earlier commit left
            // there.
            Result = PrintAction.Cancel;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync(default(CancellationToken));
            }
        }, nameof(OnCancelClicked));
    }
}
