/*
 * Presents a popup whose buttons record one of three choices in Action and then close it, so a
 * caller can read Action once the popup has closed. Opening attaches a key listener and moves
 * focus to the first button, and closing detaches that listener again. The Left arrow key and the
 * close tap both take the same path as the quit button.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;
using KB = Plugin.Maui.KeyListener.KeyboardBehavior;
using Microsoft.Maui.Controls;

namespace PelriVan
{
    public partial class WelcomePopup : Popup
    {
        public enum WelcomeAction
        {
            EnterNewInfo,
            ImportOldCloud,
            Quit
        }

        /// <summary>
        /// A single listener instance is reused across openings, so handlers are detached and
        /// re-attached rather than creating a new behavior each time.
        /// </summary>
        private readonly KB keyboardBehavior = new KB();
        /// <summary>
        /// Set by the first button handler that runs, so CloseAsync is requested only once even if
        /// several clicks or key presses arrive before the popup finishes closing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Starts as Quit, so any close that does not go through a button still reports quitting.
        /// </summary>
        public WelcomeAction Action { get; private set; } = WelcomeAction.Quit;

        public WelcomePopup(string? infoMessage = null)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(infoMessage)) lInfo.Text = infoMessage;
        }

        // ---------- lifecycle ----------
        private void Popup_Opened(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Removing before adding keeps a single OnKeyUp subscription from this code when
                // the same instance is opened more than once.
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);
                ((Microsoft.Maui.Controls.VisualElement)btnEnterInfo).Focus();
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
                // Only the popup reported as topmost reacts, so a key press does not act on a
                // popup hidden beneath another one.
                if (!Global.IsTopmostPopup(this))  return;
                if (args.Key == KeyboardKeys.Left)
                {
                    args.Handled = true;
                    OnQuit_Clicked(sender, EventArgs.Empty);
                }
            });
        }

        // Button handlers
        private async void OnEnterInfo_Clicked(object sender, EventArgs e)
        {
            Action = WelcomeAction.EnterNewInfo;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        }

        private async void OnImportOldCloud_Clicked(object sender, EventArgs e)
        {
            Action = WelcomeAction.ImportOldCloud;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        }

        private async void OnQuit_Clicked(object sender, EventArgs e)
        {
            Action = WelcomeAction.Quit;
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        }

        private void Close_Tapped(object sender, TappedEventArgs e)
        {

            OnQuit_Clicked(sender, EventArgs.Empty);
        }
    }
}
