using CommunityToolkit.Maui.Extensions;
using Plugin.Maui.KeyListener;
using System.Reflection;

namespace PelriVan;

public partial class AboutBoxPopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// One instance is reused for every open and close, because the Opened and Closed handlers
    /// attach and detach this same object.
    /// </summary>
    private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

    public AboutBoxPopup(string releaseNotes)
    {
        InitializeComponent();

        lVersion.Text = "Version " + Global.GetVersion() + " ";

        var copyright = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        if (copyright.Length > 0)
        {
            lCopyright.Text = ((AssemblyCopyrightAttribute)copyright[0]).Copyright + Environment.NewLine + "All Rights Reserved.";
        }

        lReleaseNotes.Text = releaseNotes;
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Unsubscribing before subscribing keeps a repeated Opened event from wiring OnKeyUp
            // twice, which would close the popup twice per key.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
            btnClose.Focus();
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
            // Key presses are ignored unless this popup is reported as the topmost one.
            if (!Global.IsTopmostPopup(this))
            {
                return;
            }

            if (args.Key == KeyboardKeys.Enter ||
                args.Key == KeyboardKeys.Y ||
                args.Key == KeyboardKeys.At)
            {
                args.Handled = true;
                OnClose_Clicked(sender!, EventArgs.Empty);
            }

            if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                OnClose_Clicked(sender!, EventArgs.Empty);
            }
        });
    }

    private void OnTabLegal_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            pnlLegal.IsVisible = true;
            pnlChangeLog.IsVisible = false;
            // The selected tab gets #0078D4 and the other gets #2D2D2D; the change-log handler
            // mirrors this.
            btnTabLegal.BackgroundColor = Color.FromArgb("#0078D4");
            btnTabChangeLog.BackgroundColor = Color.FromArgb("#2D2D2D");
        });
    }

    private void OnTabChangeLog_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            pnlLegal.IsVisible = false;
            pnlChangeLog.IsVisible = true;
            btnTabLegal.BackgroundColor = Color.FromArgb("#2D2D2D");
            btnTabChangeLog.BackgroundColor = Color.FromArgb("#0078D4");
        });
    }

    /// <summary>
    /// Set once and never cleared, so CloseAsync runs at most once per instance, even if a key
    /// press and a button click both arrive.
    /// </summary>
    bool _closing;
    private async void OnClose_Clicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }
}
