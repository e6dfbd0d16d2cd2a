/*
 * A popup that shows date-time, note, listing and comment text plus two checkboxes, and hands the
 * edited values back through read-only properties after it closes. A keyboard behavior is attached
 * when the popup opens and removed when it closes, so key-up events can trigger OK or cancel. OK
 * copies every field into the properties and sets IsOkResult. Cancel only clears IsOkResult, so
 * the other properties keep their empty defaults. Both paths share the _closing flag, so a
 * repeated key press or click cannot close the popup twice.
 */
using Microsoft.Maui.Controls.Xaml;
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;

namespace PelriVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditScanPopup : Popup
{
    public string DateTime { get; private set; } = string.Empty;
    public string Note { get; private set; } = string.Empty;
    public string Listing { get; private set; } = string.Empty;
    public string Comment { get; private set; } = string.Empty;
    public bool Pre { get; private set; }
    public bool Pattern { get; private set; }
    public bool IsOkResult { get; private set; }

    /// <summary>
    /// Set by whichever of OK or cancel runs first, so later calls skip CloseAsync.
    /// </summary>
    bool _closing = false;
    readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
    public EditScanPopup(string dateTime, bool pattern, string note, string listing, bool pre, string comment, bool showCheckboxes = false)
    {
        InitializeComponent();

        tbDateTime.Text = dateTime;
        cbPattern.IsChecked = pattern;
        tbNote.Text = note;
        tbListing.Text = listing;
        cbPre.IsChecked = pre;
        tbComment.Text = comment;

        cbPattern.IsVisible = showCheckboxes;
        cbPre.IsVisible = showCheckboxes;

        // The pattern checkbox stays visible according to showCheckboxes but cannot be changed
        // while Global.Screening is true.
        cbPattern.IsEnabled = !Global.Screening;
    }

    void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Unsubscribing before subscribing keeps a single handler if the popup opens again
            // with the same behavior instance.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
        });
    }

    void Popup_Closed(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        });
    }
    void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Keys are ignored unless this popup is topmost, so stacked popups do not both react
            // to one key press.
            if (!Global.IsTopmostPopup(this))
            {
                return;
            }

            if (args.Key == KeyboardKeys.Ctrl || args.Key == KeyboardKeys.Enter || args.Key == KeyboardKeys.At)
            {
                args.Handled = true;
                OnOkClicked(sender!, EventArgs.Empty);
            }

            // Left cancels; other keys pass through unhandled.
            if (args.Key == KeyboardKeys.Left)
            {
                args.Handled = true;
                OnCancelClicked(sender!, EventArgs.Empty);
            }
        });
    }

    void Entry_Focused(object sender, FocusEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (sender is Entry entry)
            {
                // Selecting all the text on focus lets typing replace the whole value; a null Text
                // selects nothing.
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        });
    }

    void OnOkClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            DateTime = tbDateTime.Text ?? string.Empty;
            Note = tbNote.Text ?? string.Empty;
            Listing = tbListing.Text ?? string.Empty;
            // Carriage returns are removed, so a CRLF line break is stored as LF alone.
            Comment = (tbComment.Text ?? string.Empty).Replace("\r", "");
            Pre = cbPre.IsChecked;
            Pattern = cbPattern.IsChecked;
            IsOkResult = true;

            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }

    void OnCancelClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            IsOkResult = false;

            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }
}
