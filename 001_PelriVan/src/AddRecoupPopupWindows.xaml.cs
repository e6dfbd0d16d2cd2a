using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Plugin.Maui.KeyListener;

namespace PelriVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddRecoupPopupWindows : CommunityToolkit.Maui.Views.Popup
    {
        public int SelectedSuite { get; private set; }
        public double TimeValue { get; private set; }
        public bool IsOkResult { get; private set; } = false;
        public string CommentText { get; private set; } = string.Empty;

        private bool _closing;

        private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
        
        public AddRecoupPopupWindows(List<int> availableSuites, double initialTime, string initialComment, int selectedSuite)
        {
            InitializeComponent();

            foreach (var suite in availableSuites)
            {
                cbSuite.Items.Add(suite.ToString());
            }
            
            nudTime.Text = initialTime.ToString();
            tbComment.Text = initialComment;
            
            if (availableSuites.Contains(selectedSuite))
            {
                cbSuite.SelectedIndex = availableSuites.IndexOf(selectedSuite);
            }
            else if (cbSuite.Items.Count > 0)
            {
                cbSuite.SelectedIndex = 0;
            }
        }

        private void Popup_Opened(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);

                cbSuite.Focus();
              });
        }

        private void Popup_Closed(object? sender, EventArgs e)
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
                if (!Global.IsTopmostPopup(this))
                    return;

                // Letters typed into the comment field must not submit or cancel: F6 and Enter
                // submit and Escape cancels.
                if (args.Key == KeyboardKeys.F6 || args.Key == KeyboardKeys.Enter)
                {
                    args.Handled = true;
                    OnOkClicked(sender, EventArgs.Empty);
                }
                if (args.Key == KeyboardKeys.Escape)
                {
                    args.Handled = true;
                    OnCancelClicked(sender, EventArgs.Empty);
                }
                
                if (nudTime.IsFocused)
                {
                    if (args.Key == KeyboardKeys.R)
                    {
                        args.Handled = true;
                        OnUpClicked(sender, EventArgs.Empty);
                    }
                    if (args.Key == KeyboardKeys.S)
                    {
                        args.Handled = true;
                        OnDownClicked(sender, EventArgs.Empty);
                    }
                }
              });
        }

        private void Entry_Focused(object? sender, FocusEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (sender is Entry entry)
                {
                    entry.CursorPosition = 0;
                    entry.SelectionLength = entry.Text?.Length ?? 0;
                }
              });
        }

        private void SpinnerButton_HandlerChanged(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (sender is Button btn)
                {
                    #if WINDOWS
                    if (btn.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button uwpBtn)
                    {
                        uwpBtn.IsTabStop = false;
                    }
                    #endif
                }
              });
        }
        
        private void OnUpClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (double.TryParse(nudTime.Text, out double val))
                {
                    nudTime.Text = (val + 1).ToString();
                }
                else
                {
                    nudTime.Text = "1";
                }
              });
        }
        
        private void OnDownClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (double.TryParse(nudTime.Text, out double val) && val > 0)
                {
                    nudTime.Text = (val - 1).ToString();
                }
              });
        }

        private void OnOkClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (cbSuite.SelectedIndex >= 0 && double.TryParse(nudTime.Text, out double time))
                {
                    SelectedSuite = int.Parse(cbSuite.Items[cbSuite.SelectedIndex]);
                    TimeValue = time;
                    CommentText = tbComment.Text ?? string.Empty;
                    IsOkResult = true;
                    if (!_closing)
                    {
                        _closing = true;
                        await CloseAsync();
                    }
                }
                else
                {
                    if (Microsoft.Maui.Controls.Application.Current?.Windows?.Count > 0)
                    {
                        var alertPage = Global.AlertPage;
                        if (alertPage != null)
                            await alertPage.DisplayAlertAsync("Validation Error", "Please select a suite and enter a valid time.", "OK");
                    }
                }
              });
        }

        private void OnCancelClicked(object? sender, EventArgs e)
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
}
