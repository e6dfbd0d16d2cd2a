/*
 * Lets the user pick a suite number, enter a time and a comment, and hands them back through
 * read-only properties that the caller reads after the popup closes. The constructor fills the
 * picker and the fields. Opened hooks a Mac key handler so Return and Escape act as OK and Cancel,
 * and Closed unhooks it. OK checks the input, stores the values, sets IsOkResult and closes, while
 * Cancel clears IsOkResult and closes.
 */
using CommunityToolkit.Maui.Views;

namespace PelriVan;

public partial class AddRecoupPopup : Popup
{
    public int SelectedSuite { get; private set; }
    public double TimeValue { get; private set; }
    public string CommentText { get; private set; } = string.Empty;
    /// <summary>
    /// Stays false unless OK passes validation, so the caller should check it before trusting the
    /// other three values.
    /// </summary>
    public bool IsOkResult { get; private set; }

    /// <summary>
    /// Set before the first close, so a second OK or Cancel, such as a key press followed by a
    /// click, does not call CloseAsync again.
    /// </summary>
    private bool _closing = false;


    public AddRecoupPopup(List<int> availableSuites, double initialTime, string initialComment, int selectedSuite)
    {
        InitializeComponent();

        foreach (var suite in availableSuites)
            cbSuite.Items.Add(suite.ToString());

        nudTime.Text = initialTime.ToString();
        tbComment.Text = initialComment;

        // If selectedSuite is not in the list, the first item is chosen. With an empty list
        // nothing is selected, and OK then shows the validation alert.
        if (availableSuites.Contains(selectedSuite))
            cbSuite.SelectedIndex = availableSuites.IndexOf(selectedSuite);
        else if (cbSuite.Items.Count > 0)
            cbSuite.SelectedIndex = 0;
    }

    private void Popup_Opened(object? sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Removing before adding keeps a single subscription even if Opened fires more than
            // once.
            AppDelegate.KeyUp -= OnMacKeyUp;
            AppDelegate.KeyUp += OnMacKeyUp;
            nudTime.Focus();
        });
    }

    private void Popup_Closed(object? sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            AppDelegate.KeyUp -= OnMacKeyUp;
        });
    }

    void OnMacKeyUp(object? sender, UIKit.UIKey key)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (key.KeyCode == UIKit.UIKeyboardHidUsage.KeyboardReturnOrEnter)
            {
                OnOkClicked(sender!, EventArgs.Empty); // Trigger OK
            }
            else if (key.KeyCode == UIKit.UIKeyboardHidUsage.KeyboardEscape)
            {
                OnCancelClicked(sender!, EventArgs.Empty); // Trigger Cancel
            }
        });
    }

    private void Entry_Focused(object sender, FocusEventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (sender is Entry entry)
            {
                // Selects the whole text so that typing replaces the current value.
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        });
    }

    private void OnUpClicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Text that does not parse resets to 1. For example, "2.5" becomes "3.5".
            if (double.TryParse(nudTime.Text, out var val))
                nudTime.Text = (val + 1).ToString();
            else
                nudTime.Text = "1";
        });
    }

    private void OnDownClicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Does nothing at 0 or below or on text that does not parse. For example, 3 becomes 2,
            // while 0 stays 0.
            if (double.TryParse(nudTime.Text, out var val) && val > 0)
                nudTime.Text = (val - 1).ToString();
        });
    }

    private void OnOkClicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (cbSuite.SelectedIndex >= 0 && double.TryParse(nudTime.Text, out var time))
            {
                // Items hold each suite's ToString text, so parsing it gives back the original
                // int.
                SelectedSuite = int.Parse(cbSuite.Items[cbSuite.SelectedIndex]);
                TimeValue = time;
                CommentText = tbComment.Text ?? string.Empty;
                IsOkResult = true; // Mark as valid
                if (!_closing)
                {
                    _closing = true;
                    await CloseAsync();
                }
            }
            else
            {
                // The alert goes on the first window's page. With no window, invalid input is
                // ignored and the popup stays open.
                var page = Application.Current?.Windows?.Count> 0 ? Application.Current?.Windows[0].Page : null;
                if (page != null)
                    await page.DisplayAlertAsync("Validation Error", "Please select a suite and enter a valid time.", "OK");
            }


        });
    }
    private void OnCancelClicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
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
