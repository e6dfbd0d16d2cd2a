/*
 * Collects a subject and a message body in a popup and exposes them, with IsOkResult, for reading
 * after it closes. Opening attaches a keyboard behaviour so that Escape acts like Cancel, and
 * closing detaches it. Every handler runs its work through Global.Safe. Send requires a subject
 * that is not blank, while Cancel asks for confirmation only when message text has been typed.
 */
using System.Windows.Input;
using Plugin.Maui.KeyListener;

namespace PelriVan;

public partial class SendMessagePopup : CommunityToolkit.Maui.Views.Popup
{
    private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

    private bool _closing;

    public bool IsOkResult { get; private set; }
    public string Subject { get; private set; } = "";
    public string MessageText { get; private set; } = "";

    public SendMessagePopup()
    {
        InitializeComponent();
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Unsubscribing first keeps a repeated open from attaching the key handler twice.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);

            if (Global.Patient != null)
            {
                tbTo.Text = Global.Patient.FName;
            }

            tbSubject.Focus();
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
            // The key is ignored unless this popup is the topmost popup.
            if (!Global.IsTopmostPopup(this)) return;

            if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                OnCancelClicked(sender, EventArgs.Empty);
            }
        });
    }

    private void Entry_Focused(object sender, FocusEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (sender is Entry entry)
            {
                entry.CursorPosition = 0;
                // Selecting the whole text on focus lets typing replace it; null text gives a
                // selection length of zero.
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        });
    }

    private void OnSendClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (string.IsNullOrWhiteSpace(tbSubject.Text))
            {
                // With no alert page the await completes at once, and focus still returns to the
                // subject.
                await (Global.AlertPage?.DisplayAlertAsync("Validation", "Subject cannot be empty.", "OK") ?? Task.CompletedTask);
                tbSubject.Focus();
                return;
            }

            Subject = tbSubject.Text.Trim();
            MessageText = tbMessage.Text ?? "";
            IsOkResult = true;

            // The flag stops a second close, for example when Send and Cancel both run before the
            // popup is gone.
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!string.IsNullOrEmpty(tbMessage.Text))
            {
                // Without an alert page the answer counts as No, so the popup stays open.
                var confirm = await (Global.AlertPage?.DisplayAlertAsync("Confirmation", "Do you want to discard changes?", "Yes", "No") ?? Task.FromResult(false));
                if (!confirm) return;
            }

            IsOkResult = false;

            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }
}
