using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace PelriVan;

public partial class EmailSettingsPopup : Popup
{
    /// <summary>
    /// Set once either button starts closing, so Enter, Escape and clicks arriving during the close
    /// don't call CloseAsync a second time.
    /// </summary>
    private bool _closing = false;
    public bool Accepted { get; private set; }

    public EmailSettingsPopup()
    {
        InitializeComponent();

        tbEmailServer.Text = Global.Settings.EmailServer;
        nudEmailPort.Text = Global.Settings.EmailPort.ToString();
        tbEmailUserName.Text = Global.Settings.EmailUserName;
        tbEmailPassword.Text = Global.Settings.EmailPassword;

        // Gmail counts as selected only when both server and port match the preset exactly; any
        // other saved pair opens with Other selected.
        rbGmail.IsChecked = (Global.Settings.EmailServer == "smtp.gmail.com" && Global.Settings.EmailPort == 587);
        rbOther.IsChecked = !rbGmail.IsChecked;

        tbEmailSubject.Text = Global.Settings.EmailSubject;
        tbEmailBody.Text = Global.Settings.EmailBody;

        UpdateServerEnabled();
    }

    #region Mac Events

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing before adding keeps one subscription if the popup is opened again, so one
            // key press never fires OK or Cancel twice.
#if MACCATALYST
            AppDelegate.KeyUp -= OnMacKeyUp;
            AppDelegate.KeyUp += OnMacKeyUp;
#endif
        });    // function Popup_Opened
    }    // sub Popup_Opened

    private void Popup_Closed(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // KeyUp is a static event, so without this the closed popup would stay reachable and
            // keep reacting to Enter and Escape.
#if MACCATALYST
            AppDelegate.KeyUp -= OnMacKeyUp;
#endif
        });    // function Popup_Closed
    }    // sub Popup_Closed

#if MACCATALYST
    private void OnMacKeyUp(object sender, UIKit.UIKey key)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Acts on key release rather than key press, so the same press isn't also seen as a
            // key-down by the control under the popup.
            if (key.KeyCode == UIKit.UIKeyboardHidUsage.KeyboardReturnOrEnter)
            {
                OnOkClicked(sender, EventArgs.Empty);
            }
            else if (key.KeyCode == UIKit.UIKeyboardHidUsage.KeyboardEscape)
            {
                OnCancelClicked(sender, EventArgs.Empty);
            }
        });    // function OnMacKeyUp
    }    // sub OnMacKeyUp
#endif

    #endregion

    #region Controls Events

    private void OnProviderChanged(object sender, CheckedChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Choosing Other keeps whatever is in the fields; only Gmail overwrites server and
            // port.
            if (rbGmail.IsChecked)
            {
                tbEmailServer.Text = "smtp.gmail.com";
                nudEmailPort.Text = "587";
            }

            UpdateServerEnabled();
        });    // function OnProviderChanged
    }    // sub OnProviderChanged

    private void UpdateServerEnabled()
    {
        Global.Safe(GetType().Name, async () =>
        {
            tbEmailServer.IsEnabled = rbOther.IsChecked;
            nudEmailPort.IsEnabled = rbOther.IsChecked;
        });    // function UpdateServerEnabled
    }    // sub UpdateServerEnabled

    private void OnHelpWithGMailClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            Setup.RunProcess("https://support.google.com/accounts/answer/185833?hl=en&ref_topic=7189145");
        });    // function OnHelpWithGMailClicked
    }    // sub OnHelpWithGMailClicked

    private void OnOkClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            Global.Settings.EmailBody = tbEmailBody.Text;
            Global.Settings.EmailSubject = tbEmailSubject.Text;
            Global.Settings.EmailServer = tbEmailServer.Text;
            // A port that doesn't parse as an integer leaves the saved port unchanged while every
            // other field is still saved.
            if (int.TryParse(nudEmailPort.Text, out int port))
            {
                Global.Settings.EmailPort = port;
            }
            Global.Settings.EmailUserName = tbEmailUserName.Text;
            Global.Settings.EmailPassword = tbEmailPassword.Text;

            // Set before closing so the caller sees the result once the popup has closed.
            Accepted = true;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });    // function OnOkClicked
    }    // sub OnOkClicked

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });    // function OnCancelClicked
    }    // sub OnCancelClicked

    #endregion
}    // class EmailSettingsPopUp
