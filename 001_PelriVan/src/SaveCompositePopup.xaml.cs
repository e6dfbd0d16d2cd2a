/*
 * Asks how a composite should be saved and reports the answer in Result, which stays Cancel unless
 * a button or key sets it. While the popup is open, a keyboard behavior is attached so Enter, Y or
 * G act as Save and Escape acts as Cancel; it is detached again on close. Every choice path sets
 * Result and then closes the popup through a shared guard, so closing starts at most once.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;

namespace PelriVan;

public partial class SaveCompositePopup : Popup
{
    public enum SaveCompositeResult
    {
        SaveAsPattern,
        Save,
        Cancel
    }

    public SaveCompositeResult Result { get; set; } = SaveCompositeResult.Cancel;

    private readonly KeyboardBehavior keyboardBehavior = new();
    private bool _closing;

    public SaveCompositePopup()
    {
        InitializeComponent();
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Unsubscribing first keeps the handler attached only once if Opened fires more than
            // once.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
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

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Keys are ignored while another popup is above this one, so one key press does not
            // answer two popups.
            if (!Global.IsTopmostPopup(this))
                return;

            if (args.Key == KeyboardKeys.Enter ||
                args.Key == KeyboardKeys.Y ||
                args.Key == KeyboardKeys.G)
            {
                args.Handled = true;
                OnSaveClicked(sender!, EventArgs.Empty);
            }

            if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                OnCancelClicked(sender!, EventArgs.Empty);
            }
        });
    }

    private void OnSaveAsPatternClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            Result = SaveCompositeResult.SaveAsPattern;
            // A second click or key press during the await finds _closing set and skips
            // CloseAsync, but the Result assigned just above still replaces the earlier choice.
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }

    private void OnSaveClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            Result = SaveCompositeResult.Save;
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
            Result = SaveCompositeResult.Cancel;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }
}
