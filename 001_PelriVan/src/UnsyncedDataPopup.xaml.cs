/*
 * Popup that lists the locally stored rows of the unsyncedData table, with the newest export
 * first. The constructor loads all rows once through LoadRows. The OK button closes the popup, and
 * _closing stops repeated taps from closing it a second time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PelriVan;

namespace PelriVan
{
    public partial class UnsyncedDataPopup :CommunityToolkit.Maui.Views.Popup
    {
        private bool _closing;

        public UnsyncedDataPopup()
        {
            InitializeComponent();
            LoadRows();
        }

        private void LoadRows()
        {
            var list = new List<UnsyncedRow>();

            // The command, its parameters and the reader are shared DBHelper objects, and they are
            // used inside the scope that NewScope returns.
            using (DBHelper.NewScope())
            {
                DBHelper.SQLite.CommandText =
                    "SELECT id, exportedUtc, category, data " +
                    "FROM unsyncedData ORDER BY exportedUtc DESC";

                // Clearing keeps parameters left from an earlier use of the shared command from
                // being bound to this parameterless query.
                DBHelper.SQLite.ParametersClear();
                DBHelper.SQLite.ExecuteReader();

                while (DBHelper.ReaderSQLite.Read())
                {
                    long id = DBHelper.ReaderSQLite.GetInt64("id");

                    string exportedUtc =
                        DBHelper.ReaderSQLite.GetString("exportedUtc") ?? "";

                    string category =
                        DBHelper.ReaderSQLite.GetString("category") ?? "";

                    string data =
                        DBHelper.ReaderSQLite.GetString("data") ?? "";

                    // Convert ISO UTC → local, formatted for display.
                    string exportedDisplay;
                    // RoundtripKind keeps the stored time's UTC marker, so ToLocalTime converts
                    // it. A value that does not parse is shown as stored instead of being dropped.
                    if (DateTime.TryParse(
                            exportedUtc,
                            null,
                            DateTimeStyles.RoundtripKind,
                            out DateTime dt))
                    {
                        exportedDisplay = dt.ToLocalTime()
                            .ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        exportedDisplay = exportedUtc;
                    }

                    list.Add(new UnsyncedRow(id, category, data, exportedDisplay));
                }

                DBHelper.ReaderSQLite.Close();
            }

            lblTitle.Text = $"Unsynced Data ({list.Count})";
            // Exactly one of the empty label and the list is visible, and the title carries the
            // count, e.g. "Unsynced Data (0)" when the empty label is shown.
            lblEmpty.IsVisible = list.Count == 0;
            rowsView.IsVisible = list.Count > 0;
            rowsView.ItemsSource = list;
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                if (_closing)
                {
                    return;
                }
                _closing = true;
                await CloseAsync();
            });
        }

        // Display-shaped projection of an UNSYNCEDDATA row.
        public sealed record UnsyncedRow(
            long Id,
            string Category,
            string Data,
            string ExportedDisplay);
    }
}
