/*
 * Shows the account popup, lets the user either sign in or create an account, and records the
 * choice in Action before closing itself. The Sign In button and the Enter key check the form
 * first, then hand a login delegate to RunLoginAsync, as the browser sign-in button does.
 * RunLoginAsync disables the controls, runs the attempt, then applies the user details; on success
 * it saves the user name and closes with Action set to Login. Screening and Exit set Action and
 * close. The _closing flag keeps CloseAsync from running twice, and key handling lives only while
 * the popup is open.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;

namespace PelriVan;

/// <summary>
/// Account popup shown at start-up. Offers:
/// <list type="bullet">
/// <item><b>Sign in / Create account</b>: email and password, or the browser-based Auth0 sign-in.</item>
/// <item><b>Screening mode</b>: continue without signing in, when available.</item>
/// <item><b>Exit</b>: close the app.</item>
/// </list>
/// </summary>
public partial class LoginPopup : Popup
{
    /// <summary>What the user chose when the popup closed.</summary>
    public enum LoginAction { Login, Screening, Exit }
    /// <summary>
    /// Starts as Exit, and only the Login, Screening and Exit paths below assign it, so a close
    /// that none of them set reports Exit.
    /// </summary>
    public LoginAction Action { get; private set; } = LoginAction.Exit;

    private readonly KeyboardBehavior keyboardBehavior = new();
    /// <summary>
    /// Set before CloseAsync is awaited, so a second close request made while closing, such as
    /// Escape after a successful login, is ignored.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True for account creation; ApplyMode reads it for the labels and OnLogin_Clicked reads it to
    /// pick sign-up or sign-in.
    /// </summary>
    private bool _registerMode;

    public LoginPopup(string? errorMessage = null, bool startInRegister = false)
    {
        InitializeComponent();
        lVersion.Text = LoginFlow.VersionText();
        btnScreeningMode.IsVisible = LoginFlow.IsScreeningAvailable();
        // Prefills the email that RunLoginAsync saved after the last successful login, or an empty
        // field when none was saved.
        entryUsername.Text = DBHelper.DBSQLite.GetSetting("Email", "");
        if (errorMessage != null)
        {
            lblError.Text = errorMessage;
            lblError.IsVisible = true;
        }
        _registerMode = startInRegister;
        // Must run after _registerMode is set, so the heading, button text and confirm field match
        // the starting mode.
        ApplyMode();
    }

    private void ApplyMode()
    {
        entryConfirmPassword.IsVisible = _registerMode;
        lblHeading.Text = _registerMode ? "Create Account" : "Sign In";
        btnLogin.Text = _registerMode ? "Create Account" : "Sign In";
        btnToggleMode.Text = _registerMode
            ? "Already have an account? Sign in"
            : "Create an account";
    }

    /// <summary>Checks the password policy: at least 8 characters and at least 3 of the 4 character
    /// classes. Returns the message to show, or null when the password is acceptable.</summary>
    private static string? ValidatePasswordComplexity(string password)
    {
        // Counts character classes; for example "abcdefg1" has lower-case and digit, 2 classes,
        // and is rejected, while "Abcdefg1" has 3 classes and 8 characters and passes. Only the
        // eight listed symbols count as special characters.
        int classes = 0;
        if (password.Any(char.IsLower)) classes++;
        if (password.Any(char.IsUpper)) classes++;
        if (password.Any(char.IsDigit)) classes++;
        if (password.Any("!@#$%^&*".Contains)) classes++;
        if (password.Length < 8 || classes < 3)
            return "Password must be at least 8 characters and include 3 of the following: an upper-case letter, a lower-case letter, a number, or a special character (!@#$%^&*).";
        return null;
    }

    private void OnToggleMode_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        _registerMode = !_registerMode;
        // Hides an error left over from the other mode.
        lblError.IsVisible = false;
        ApplyMode();
    });

    private void Popup_Opened(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Unsubscribing first keeps OnKeyUp from being attached twice if Opened fires again.
        keyboardBehavior.KeyUp -= OnKeyUp;
        keyboardBehavior.KeyUp += OnKeyUp;
        Behaviors.Add(keyboardBehavior);
        // With a remembered email the cursor goes straight to the password.
        if (string.IsNullOrEmpty(entryUsername.Text))
            entryUsername.Focus();
        else
            entryPassword.Focus();
    });

    private void Popup_Closed(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        Behaviors.Remove(keyboardBehavior);
    });

    private void OnKeyUp(object? sender, KeyPressedEventArgs args) => Global.Safe(GetType().Name, async () =>
    {
        // Ignores keys while another popup sits on top of this one, so its Enter or Escape doesn't
        // act here.
        if (!Global.IsTopmostPopup(this))
            return;
        // A field always has the focus here, so letter keys are typing, never shortcuts: Enter
        // submits the form the same way as the sign-in button, and Escape exits.
        if (args.Key == KeyboardKeys.Enter)
        {
            args.Handled = true;
            // Goes through the same debounce as a button click, so holding Enter cannot start
            // parallel attempts.
            OnLogin_Clicked(sender!, EventArgs.Empty);
        }
        if (args.Key == KeyboardKeys.Escape)
        {
            args.Handled = true;
            OnExit_Clicked(sender!, EventArgs.Empty);
        }
    });

    /// <summary>
    /// Shared by both login handlers so only one attempt runs at a time; it is cleared once the
    /// awaited attempt has returned.
    /// </summary>
    private bool clickedDebounce = false;

    private async void OnLogin_Clicked(object sender, EventArgs e)
    {
        if (!clickedDebounce)
        {
            clickedDebounce = true;
            await Global.SafeWait(GetType().Name, async () =>
            {
                // The email is trimmed but the password is not, so spaces in the password count.
                string username = entryUsername.Text?.Trim() ?? "";
                string password = entryPassword.Text ?? "";
                if (username.Length == 0 || password.Length == 0)
                {
                    lblError.Text = "Enter your email and password.";
                    lblError.IsVisible = true;
                    return;
                }
                if (_registerMode)
                {
                    string? validation = ValidatePasswordComplexity(password);
                    if (validation != null)
                    {
                        lblError.Text = validation;
                        lblError.IsVisible = true;
                        return;
                    }
                    // The confirmation is checked only after the password passes the complexity
                    // rule.
                    if ((entryConfirmPassword.Text ?? "") != password)
                    {
                        lblError.Text = "Passwords don't match.";
                        lblError.IsVisible = true;
                        return;
                    }
                    await RunLoginAsync(() => Auth0Session.SignUpWithPasswordAsync(username, password), "Creating account…");
                }
                else
                {
                    await RunLoginAsync(() => Auth0Session.LoginWithPasswordAsync(username, password), "Signing in…");
                }
            });
        }
        clickedDebounce = false;
    }

    /// <summary>
    /// Full-browser Auth0 sign-in through the hosted login page.
    /// </summary>
    private async void OnLoginWithAuth0_Clicked(object sender, EventArgs e)
    {
        if (!clickedDebounce)
        {
            clickedDebounce = true;
            await Global.SafeWait(GetType().Name, async () =>
            {
                await RunLoginAsync(() => Auth0Session.LoginInteractiveAsync(false), "Opening browser to sign in…");
            });
        }
        clickedDebounce = false;
    }

    private async Task RunLoginAsync(Func<Task<bool>> attemptLogin, string statusText)
    {
        // Disables every input, Exit and Screening included, so nothing else can act while the
        // attempt is in progress.
        btnToggleMode.IsEnabled = btnLoginWithAuth0.IsEnabled = btnLogin.IsEnabled =
            entryConfirmPassword.IsEnabled = entryUsername.IsEnabled = entryPassword.IsEnabled =
            btnExit.IsEnabled = btnScreeningMode.IsEnabled = false;
        lblError.IsVisible = false;
        lblStatus.Text = statusText;
        lblStatus.IsVisible = true;
        bool loginOK = false;
        try
        {
            loginOK = await attemptLogin();
            // Credentials were accepted but the user details could not be applied; the form is
            // restored here and the method returns without closing.
            if (loginOK && !await LoginFlow.ApplyUserDetailsAsync())
            {
                lblStatus.IsVisible = false;
                lblError.Text = "Error Logging in. Please retry";
                entryPassword.Text = "";
                lblError.IsVisible = true;
                btnLogin.IsEnabled = btnLoginWithAuth0.IsEnabled = btnToggleMode.IsEnabled = btnScreeningMode.IsEnabled = btnExit.IsEnabled =
                    entryUsername.IsEnabled = entryPassword.IsEnabled = entryConfirmPassword.IsEnabled = true;
                return;
            }
        }
        catch (Exception ex)
        {
            // An error after the credentials were accepted still fails the sign-in.
            loginOK = false;
            // The alert is shown only when a window exists, and is skipped if Global.AlertPage is
            // null.
            if (Application.Current?.Windows.Count > 0)
                await (Global.AlertPage?.DisplayAlertAsync("Error", ex.Message + "\r\n" + ex.InnerException?.Message, "OK") ?? Task.CompletedTask);
        }
        lblStatus.IsVisible = false;
        if (loginOK)
        {
            // Stores Global.Settings.UserName, not the typed field, as the email prefilled next
            // time.
            DBHelper.DBSQLite.SetSetting("Email", Global.Settings.UserName);
            Action = LoginAction.Login;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        }
        else
        {
            btnLogin.IsEnabled = btnLoginWithAuth0.IsEnabled = btnToggleMode.IsEnabled = btnScreeningMode.IsEnabled = btnExit.IsEnabled =
                entryUsername.IsEnabled = entryPassword.IsEnabled = entryConfirmPassword.IsEnabled = true;
            entryPassword.Text = "";
            // Shows Auth0Session.LastLoginError when it is set, otherwise a generic message.
            lblError.Text = Auth0Session.LastLoginError ?? "Sign-in was cancelled or failed. Please try again.";
            lblError.IsVisible = true;
        }
    }

    private void OnScreening_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // If screening mode cannot be entered, the popup stays open and Action is unchanged.
        if (LoginFlow.TryEnterScreeningMode())
        {
            Action = LoginAction.Screening;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        }
    });

    private void OnExit_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        Action = LoginAction.Exit;
        if (!_closing)
        {
            _closing = true;
            await CloseAsync();
        }
    });
}
