/*
 * Lets the user pick a SQL Server instance found on the network and returns the choice through
 * IsOkResult, SelectedServerName and SelectedInstanceName. Opening the popup attaches a keyboard
 * behavior and starts a search. DoSearch enumerates data sources on a worker thread, filters them,
 * and hands the results back to the main thread to fill the collection bound to cvInstances.
 * Selection, double-tap, Enter and Escape all lead to the OK and Cancel handlers, which share a
 * closing flag so the popup is closed only once.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Data.Sql;
using Plugin.Maui.KeyListener;
using System.Collections.ObjectModel;

namespace PelriVan;

public partial class FindMyoVisionPopup : Popup
{
    /// <summary>
    /// Stays false on Cancel, on Escape, and when OK is pressed with nothing selected; callers
    /// should read the two names only when this is true.
    /// </summary>
    public bool IsOkResult { get; private set; } = false;
    public string SelectedServerName { get; private set; } = "";
    public string SelectedInstanceName { get; private set; } = "";

    private readonly ObservableCollection<SqlServerInstance> instances = [];
    private readonly KeyboardBehavior keyboardBehavior = new();
    /// <summary>
    /// Set by the first close request, so later OK, Cancel, key or double-tap events do not call
    /// CloseAsync a second time.
    /// </summary>
    private bool _closing = false;

    public FindMyoVisionPopup()
    {
        InitializeComponent();
        cvInstances.ItemsSource = instances;
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing the handler before adding it keeps a single subscription if the popup is
            // opened more than once.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
            DoSearch();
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
            // Returns early unless Global.IsTopmostPopup accepts this popup; F12 acts the same as
            // Enter.
            if (!Global.IsTopmostPopup(this)) return;

            if (args.Key is KeyboardKeys.Enter or KeyboardKeys.NumPadEnter or KeyboardKeys.F12)
            {
                args.Handled = true;
                BtnOK_Click(sender, EventArgs.Empty);
            }
            if (args.Key is KeyboardKeys.Escape)
            {
                args.Handled = true;
                BtnCancel_Click(sender, EventArgs.Empty);
            }
        });
    }

    private void BtnSearch_Click(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            DoSearch();
        });
    }

    private void DoSearch()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Clearing the list and disabling OK first means a stale selection cannot be confirmed
            // while the new search runs.
            instances.Clear();
            lSearching.IsVisible = true;
            btnOK.IsEnabled = false;
            // Read here on the main thread, before Task.Run, so the worker below never touches the
            // checkbox.
            bool showAll = cbShowAll.IsChecked;

            await Task.Run(() =>
            {
                try
                {
                    var table = SqlDataSourceEnumerator.Instance.GetDataSources();
                    var results = new List<SqlServerInstance>();
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        // Unless Show All is checked, default instances (null InstanceName) and
                        // any instance not named PBI_MYOVISION are skipped; with it checked every
                        // row is kept, and a null name becomes an empty string.
                        if (!showAll && (row["InstanceName"] is DBNull || (string)row["InstanceName"] != "PBI_MYOVISION"))
                            continue;
                        results.Add(new SqlServerInstance
                        {
                            ServerName = row["ServerName"]?.ToString() ?? "",
                            InstanceName = row["InstanceName"] is DBNull ? "" : (string)row["InstanceName"]
                        });
                    }

                    // Results are gathered off-thread and added in one main-thread pass; the first
                    // item is preselected so OK works at once, and an empty result leaves OK
                    // disabled.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        foreach (var item in results) instances.Add(item);
                        lSearching.IsVisible = false;
                        if (instances.Count > 0)
                        {
                            cvInstances.SelectedItem = instances[0];
                            btnOK.IsEnabled = true;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // On failure the searching label is hidden and the exception message is shown
                    // if Global.AlertPage is set; otherwise nothing is displayed.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        lSearching.IsVisible = false;
                        await (Global.AlertPage?.DisplayAlertAsync("Error", ex.Message, "OK") ?? Task.CompletedTask);
                    });
                }
            });
        });
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            btnOK.IsEnabled = cvInstances.SelectedItem is not null;
        });
    }

    private void OnDoubleTap(object? sender, TappedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (cvInstances.SelectedItem is not null)
                BtnOK_Click(sender, e);
        });
    }

    private void OnShowAllChanged(object? sender, CheckedChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            DoSearch();
        });
    }

    private void BtnOK_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (cvInstances.SelectedItem is SqlServerInstance selected)
            {
                IsOkResult = true;
                SelectedServerName = selected.ServerName;
                SelectedInstanceName = selected.InstanceName;
            }
            // Closes even when nothing is selected, so the caller then sees IsOkResult as false,
            // the same as for Cancel.
            if (!_closing) { _closing = true; await CloseAsync(); }
        });
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!_closing) { _closing = true; await CloseAsync(); }
        });
    }
}
