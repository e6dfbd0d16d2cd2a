/*
 * Collects print choices in a popup: which of nine report kinds to produce, a target printer and a
 * free-text comment. It records in Result which action ended the popup. The caller reads the bool
 * properties, PrinterName and Result after the popup closes. The button handlers and the keyboard
 * shortcuts all end in the same guarded close. Every action except Cancel first requires at least
 * one checked report and copies the comment into Printing.Comment, and Print also stores the
 * chosen printer in Global.Settings.LastPrinter, which the constructor uses to preselect it next
 * time.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Platform;
using Microsoft.Win32;
using Plugin.Maui.KeyListener;

namespace PelriVan
{
    public partial class PrintOptionsPopup : Popup
    {
        public string PrinterName => pkPrinter.SelectedItem as string ?? "";
        public string Comment => edComment.Text ?? "";
        public bool BarGraphNarrative => cbBarGraphNarrative.IsChecked;
        public bool BarGraph => cbBarGraph.IsChecked;
        public bool BarGraph2 => cb2BarGraph.IsChecked;
        public bool BargraphHistory => cbBargraphHistory.IsChecked;
        public bool LinesNarrative => cbLinesNarrative.IsChecked;
        public bool LineOverlay => cbLineOverlay.IsChecked;
        public bool LineHistory => cbLineHistory.IsChecked;
        public bool Utilization => cbUtilization.IsChecked;
        public bool InfoReport => cbInfoReport.IsChecked;
        /// <summary>
        /// Starts as Cancel, so a popup that closes without any handler setting it still reads as
        /// cancelled.
        /// </summary>
        public PrintAction Result { get; private set; } = PrintAction.Cancel;
        private readonly KeyboardBehavior keyboardBehavior = new();
        /// <summary>
        /// Set before the first CloseAsync, so a second click or key press that arrives while the
        /// close is awaited does not close the popup again.
        /// </summary>
        private bool _closing = false;

        public PrintOptionsPopup()
        {
            InitializeComponent();
            // The label and picker are hidden together when printer selection is unsupported, but
            // the list below is still filled.
            lPrinter.IsVisible = pkPrinter.IsVisible = Global.SupportsPrinterSelection;

            try
            {
                foreach (string printer in Global.ListPrinters())
                    pkPrinter.Items.Add(printer);

                // Preselects the last printer used. With printers ["A", "B"] and LastPrinter "B"
                // the index is 1. An unknown name gives -1, so the first entry is chosen. An empty
                // list leaves SelectedIndex at -1, which PrinterName turns into "".
                int index = pkPrinter.Items.IndexOf(Global.Settings.LastPrinter);
                pkPrinter.SelectedIndex = index >= 0 ? index : (pkPrinter.Items.Count > 0 ? 0 : -1);
            }
            catch { }
        }

        private void Popup_Opened(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Unsubscribing before subscribing keeps a single handler even if Opened fires
                // more than once.
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);
            }, nameof(Popup_Opened));
        }

        private void Popup_Closed(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Detaches both the handler and the behavior so the closed popup stops reacting to
                // key presses.
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
            }, nameof(Popup_Closed));
        }

        private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Keys are acted on only while this popup is the topmost one.
                if (!Global.IsTopmostPopup(this)) return;

                // Enter, NumPadEnter and At all act as Print, and Escape acts as Cancel.
                if (args.Key == KeyboardKeys.Enter || args.Key == KeyboardKeys.NumPadEnter || args.Key == KeyboardKeys.At)
                {
                    args.Handled = true;
                    // Goes through the same handler as the Print button, so the selection and
                    // printer checks apply to keyboard use as well.
                    OnPrintClicked(sender!, EventArgs.Empty);
                }
                if (args.Key == KeyboardKeys.Escape)
                {
                    args.Handled = true;
                    OnCancelClicked(sender!, EventArgs.Empty);
                }
            }, nameof(OnKeyUp));
        }

        /// <summary>
        /// These expose the checkbox and label controls themselves, unlike the read-only bools
        /// above, so code holding the popup can change their state directly.
        /// </summary>
        public CheckBox CbBarGraphNarrative => cbBarGraphNarrative;
        public CheckBox CbBarGraph => cbBarGraph;
        public CheckBox Cb2BarGraph => cb2BarGraph;
        public CheckBox CbBargraphHistory => cbBargraphHistory;
        public CheckBox CbLinesNarrative => cbLinesNarrative;
        public CheckBox CbLineOverlay => cbLineOverlay;
        public CheckBox CbLineHistory => cbLineHistory;
        public CheckBox CbUtilization => cbUtilization;
        public CheckBox CbInfoReport => cbInfoReport;
        public Label L2BarGraph => l2BarGraph;

        private void OnHistoryTypeChanged(object sender, CheckedChangedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // The comment editor is enabled only while a history or overlay report is checked,
                // but Comment still reads its text and passes it on when it is disabled.
                if (cbBargraphHistory.IsChecked || cbLineHistory.IsChecked || cbLineOverlay.IsChecked)
                    edComment.IsEnabled = true;
                else
                    edComment.IsEnabled = false;
            }, nameof(OnHistoryTypeChanged));
        }

        /// <summary>
        /// True when at least one of the nine report checkboxes is checked. When it is false, every
        /// action except Cancel returns without closing.
        /// </summary>
        private bool HasSelection()
        {
            return cbBarGraphNarrative.IsChecked ||
                   cbBarGraph.IsChecked ||
                   cb2BarGraph.IsChecked ||
                   cbBargraphHistory.IsChecked ||
                   cbLinesNarrative.IsChecked ||
                   cbLineOverlay.IsChecked ||
                   cbLineHistory.IsChecked ||
                   cbUtilization.IsChecked ||
                   cbInfoReport.IsChecked;
        }

        private void OnPreviewClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!HasSelection()) return;
                // Stores the comment on Printing before closing, as Print, Share and Save PDF also
                // do.
                Printing.Comment = Comment;
                Result = PrintAction.Preview;
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(OnPreviewClicked));
        }

        private void OnPrintClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!HasSelection()) return;
                // When printer selection is supported, Print does nothing until a printer is
                // chosen. When it is unsupported, Print goes ahead with PrinterName as "".
                if (Global.SupportsPrinterSelection && pkPrinter.SelectedItem == null) return;

                Printing.Comment = this.Comment;

                // LastPrinter is written only when the choice differs from the stored name, and
                // the next popup preselects it.
                if (pkPrinter.SelectedItem != null && pkPrinter.SelectedItem.ToString() != Global.Settings.LastPrinter)
                    Global.Settings.LastPrinter = (string)pkPrinter.SelectedItem;

                Result = PrintAction.Print;
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(OnPrintClicked));
        }

        private void OnShareClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!HasSelection()) return;

                Printing.Comment = this.Comment;

                Result = PrintAction.Share;
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(OnShareClicked));
        }

        private void OnSavePdfClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!HasSelection()) return;

                Printing.Comment = this.Comment;

                Result = PrintAction.SavePDF;
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(OnSavePdfClicked));
        }

        private void OnCancelClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Cancel needs no report selection and leaves Printing.Comment unchanged.
                Result = PrintAction.Cancel;
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(OnCancelClicked));
        }
    }
}
