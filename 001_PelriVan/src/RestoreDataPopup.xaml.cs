/*
 * Lists either deleted patients or the current patient's deleted scans and restores the one the
 * user picks. The constructor's flag sets the mode. The mode decides which API list fills the
 * items collection and which undelete call Restore makes. Because items is bound to cvDeleted,
 * adding or removing entries updates the visible list directly. PatientDetails and ScanDetails are
 * the row objects and are displayed through their ToString. ScansRestored tells the caller
 * afterwards whether any scan was brought back.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace PelriVan
{
    public partial class RestoreDataPopup : Popup
    {
        /// <summary>
        /// Row for a deleted patient, and patID is the value Restore sends back to the API.
        /// </summary>
        public class PatientDetails
        {
            public Guid patID;
            public String lName;
            public String fName;
            public String userID;

            public PatientDetails(Guid PatID, String LName, String FName, String UserID)
            {
                patID = PatID;
                lName = LName;
                fName = FName;
                userID = UserID;
            }

            public override String ToString()
            {
                // Gives "L, F" when userID is null or empty, and "L, F - U" otherwise.
                if (String.IsNullOrEmpty(userID))
                    return lName + ", " + fName;
                else
                    return lName + ", " + fName + " - " + userID;
            }
        }

        public class ScanDetails
        {
            public Guid scanID;
            public DateTime scanDateTime;
            public string note;
            public string comment;
            public ScanDetails(Guid ScanID, DateTime ScanDateTime, string Note, string Comment)
            {
                scanID = ScanID;
                scanDateTime = ScanDateTime;
                note = Note;
                comment = Comment;
            }

            public override String ToString()
            {
                // Formats the date as year-month-day and the time in 24-hour form to the second,
                // then the comment, then " - " and the note, so an empty note still leaves the
                // trailing " - ".
                return scanDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + comment + " - " + note;
            }
        }

        /// <summary>
        /// Becomes true after an UnDeletedScan call returns and is never reset. Patient restores
        /// leave it false.
        /// </summary>
        public bool ScansRestored = false;

        private bool _closing = false;
        private readonly bool restorePatients = false;
        /// <summary>
        /// Holds only PatientDetails or only ScanDetails, because each load fills it from one
        /// source chosen by the mode.
        /// </summary>
        private ObservableCollection<object> items = new();
        private readonly KeyboardBehavior keyboardBehavior = new();

        public RestoreDataPopup(bool patients)
        {
            restorePatients = patients;
            InitializeComponent();

            // Binding the label text to "." shows each item's ToString, which is why both row
            // classes override it.
            cvDeleted.ItemTemplate = new DataTemplate(() =>
            {
                var label = new Label { TextColor = Colors.White, Padding = new Thickness(5, 3) };
                label.SetBinding(Label.TextProperty, ".");
                return label;
            });

            cvDeleted.ItemsSource = items;

            if (restorePatients)
                LoadPatientData();
            else
                LoadScanData();
        }

        private void Popup_Opened(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Unsubscribing first keeps a single handler if Opened fires more than once.
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);
            }, nameof(Popup_Opened));
        }

        private void Popup_Closed(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
            }, nameof(Popup_Closed));
        }

        private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Keys are acted on only while this popup is topmost. Enter, NumPadEnter and At
                // restore, and Escape closes.
                if (!Global.IsTopmostPopup(this)) return;

                if (args.Key == KeyboardKeys.Enter || args.Key == KeyboardKeys.NumPadEnter || args.Key == KeyboardKeys.At)
                {
                    args.Handled = true;
                    BtnRestore_Click(sender!, EventArgs.Empty);
                }
                if (args.Key == KeyboardKeys.Escape)
                {
                    args.Handled = true;
                    BtnClose_Click(sender!, EventArgs.Empty);
                }
            }, nameof(OnKeyUp));
        }

        private void LoadPatientData()
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Clearing first keeps a repeated load from duplicating rows.
                items.Clear();

                var results = await Global.API.GetDeletedPatients();
                foreach (var pair in results)
                {
                    PatientDetails detail = new PatientDetails(
                        pair.PatId, pair.LastName, pair.FirstName, pair.UserId);
                    items.Add(detail);
                }
            }, nameof(LoadPatientData));
        }
        
        private void LoadScanData()
        {
            Global.Safe(GetType().Name, async () =>
            {
                // With no current patient the method returns before loading anything, so the list
                // stays empty in scan mode.
                if (Global.Patient == null) return;
                items.Clear();

                var results = await Global.API.GetDeletedScans(Global.Patient.PatID);
                foreach (var r in results)
                {
                    // A timestamp with a fractional second is converted with ToLocalTime, while a
                    // whole-second one is shown unchanged. For example, a time ending in .250
                    // seconds is converted and one ending in .000 is not.
                    if (r.ScanDateTime.Ticks % TimeSpan.TicksPerSecond != 0L)
                        items.Add(new ScanDetails(r.ScanId, r.ScanDateTime.ToLocalTime(), r.Note, r.Comment));
                    else
                        items.Add(new ScanDetails(r.ScanId, r.ScanDateTime, r.Note, r.Comment));
                }
            }, nameof(LoadScanData));
        }

        private async void BtnRestore_Click(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // The pattern matches only a non-null selection. With nothing selected, an error
                // alert is shown instead, and it is skipped when Global.AlertPage is null.
                if (cvDeleted.SelectedItem is { } selected)
                {
                    // The cast follows the mode, which matches the row type because items was
                    // loaded in the same mode.
                    if (restorePatients)
                        await Global.API.UnDeletedPatient(((PatientDetails)selected).patID);
                    else
                    {
                        await Global.API.UnDeletedScan(((ScanDetails)selected).scanID);
                        ScansRestored = true;
                    }
                    // Removing the restored row from items takes it off the visible list.
                    items.Remove(selected);
                }
                else
                    await (Global.AlertPage?.DisplayAlertAsync("Error", "Nothing selected", "OK") ?? Task.CompletedTask);
            }, nameof(BtnRestore_Click));
        }

        private async void BtnClose_Click(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Closes only once, so further clicks or Escape presses during the close do
                // nothing.
                if (!_closing) { _closing = true; await this.CloseAsync(); }
            }, nameof(BtnClose_Click));
        }
    }
}
