/*
 * Shows the current patient's notes in a popup and edits one note's body at a time. The list comes
 * from Global.API.GetNotes, and selecting a note fetches its body into the editor. Typing in the
 * editor sets _changes, while _listChanging is raised around programmatic list and editor updates
 * so they are not mistaken for user edits. AskSave runs before switching notes, creating a note or
 * closing, and in demo mode it never saves and the New and Delete buttons are disabled.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Plugin.Maui.KeyListener;
using System.Threading.Tasks;
using System.Windows.Input;
using RenbeNex.Application.Contracts;
using static PelriVan.Global;

namespace PelriVan;

public partial class NotesPopup : Popup
{
    private bool _changes;
    private NoteItem? _selectedNote = null;
    private readonly List<NoteItem> _notes = [];
    private KeyboardBehavior keyboardBehavior = new();
    private bool _listChanging;

    private bool _closing;

    public NotesPopup()
    {
        InitializeComponent();
        lblTitle.Text = $"Notes for patient {Global.Patient?.FullName}";
        btnDeleteNote.IsEnabled = !Global.Demo;
        btnNewNote.IsEnabled = !Global.Demo;
        RefreshList();
    }
    private void Popup_Opened(object sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            // Removing the handler first keeps it attached only once if Opened fires again.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
        });

    private void Popup_Closed(object sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        });


    private void OnKeyUp(object sender, KeyPressedEventArgs args)
        => Global.Safe(GetType().Name, async () =>
        {
            // With popups stacked, only the topmost one reacts to Escape.
            if (!Global.IsTopmostPopup(this)) return;
            else if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                BtnClose_Clicked(sender, EventArgs.Empty);
            }
        });

    private void RefreshList()
        => Global.Safe(GetType().Name, async () =>
        {
            // Raised so that selection events fired while the list is rebuilt are ignored by
            // CvNotes_SelectionChanged.
            _listChanging = true;
            var notes = await Global.API.GetNotes(Global.Patient?.PatID ?? Guid.Empty);
            _notes.Clear();
            foreach (var item in notes)
                _notes.Add(new NoteItem
                {
                    NoteID = item.NoteId ?? Guid.Empty,
                    Title = item.Title,
                    NoteDateTime = item.NoteDateTime.Ticks % TimeSpan.TicksPerSecond != 0 ? item.NoteDateTime.ToLocalTime() : item.NoteDateTime
                });
            // Clearing the source first makes the view reload, because assigning the same list
            // instance again is not a property change.
            cvNotes.ItemsSource = null; // reset
            cvNotes.ItemsSource = _notes;
            _listChanging = false;
        });

    private async Task AskSave()
    {
        // _changes is cleared whatever the answer, so choosing No, or having no alert page,
        // discards the edit.
        if (!Global.Demo && _selectedNote != null && _changes)
        {
            var page = Global.AlertPage;
            if (page != null)
            {
                var answ = await page.DisplayAlertAsync("Save", "Save changes?", "Yes", "No");
                if (answ)
                    if (Global.Patient != null)
                    {
                        DateTime dt = DateTime.Now;
                        // Adds 10 ticks when the clock is on a whole second, so 10:15:30.0000000
                        // becomes 10:15:30.0000010 and falls on the fractional side of the test in
                        // RefreshList.
                        if (dt.Ticks % TimeSpan.TicksPerSecond == 0) dt = dt.AddMicroseconds(1);
                        var ret = await Global.API.AddUpdateNote(new NoteDto(_selectedNote.NoteID, dt, _selectedNote.Title, edNote.Text ?? ""), Global.Patient.PatID);
                        // DateTime.MinValue is taken as a failed save, and the note keeps its
                        // previous time.
                        if (ret != DateTime.MinValue)
                            _selectedNote.NoteDateTime = ret;
                    }
            }
        }
        _changes = false;
    }

    private void CvNotes_SelectionChanged(object sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
    {
        if (_listChanging) return;
        Global.Safe(GetType().Name, async () =>
        {
            var newSelection = cvNotes.SelectedItem as NoteItem;

            // Avis de non sauvegarde des zones en cours
            if (_changes && _selectedNote != null)
            {
                _listChanging = true;
                // Puts the old note back as the selection while the save prompt is shown, then
                // applies the new selection. The flag stops these assignments from re-entering
                // this handler.
                cvNotes.SelectedItem = _selectedNote;
                _listChanging = false;
                await AskSave();
                _listChanging = true;
                cvNotes.SelectedItem = newSelection;
                _listChanging = false;
            }

            _selectedNote = newSelection;
            if (_selectedNote != null)
            {
                // Assigning the body raises TextChanged and may set _changes, which the reset at
                // the end of this handler clears.
                var res = await Global.API.GetNote(_selectedNote.NoteID);
                edNote.Text = res.Body;
                _listChanging = false;
                edNote.IsEnabled = true;
            }
            else
            {
                _listChanging = true;
                edNote.Text = "";
                _listChanging = false;
                edNote.IsEnabled = false;
            }
            _changes = false;
        });
    }

    private void BtnNewNote_Clicked(object sender, EventArgs e)
    => Global.Safe(GetType().Name, async () =>
    {
        // Avis de non sauvegarde des zones en cours
        if (_changes) await AskSave();

        // add new
        var page = Global.AlertPage;
        if (page == null) return;
        var input = await page.DisplayPromptAsync("New Note",
            "Enter note title:",
            "OK", "Cancel",
            placeholder: null,
            maxLength: -1,
            keyboard: null,
            initialValue: "");

        if (!string.IsNullOrWhiteSpace(input))
        {
            if (Global.Patient == null) return;
            // The note is created with no ID and an empty body. The editor stays disabled until
            // the user selects the new note from the refreshed list.
            await Global.API.AddUpdateNote(new NoteDto(null, DateTime.Now, input, ""), Global.Patient.PatID);
            _selectedNote = null;
            _listChanging = true;
            edNote.Text = "";
            _listChanging = false;
            edNote.IsEnabled = false;
            _changes = false;
            RefreshList();
        }
    });

    private void BtnDeleteNote_Clicked(object sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            if (_selectedNote == null) return;
            var page = Global.AlertPage;
            if (page == null) return;
            var answ = await page.DisplayAlertAsync("Confirmation", "Are you sure you want to delete this note?", "Yes", "No");
            if (answ)
            {
                // Cleared before deleting so the note being removed never triggers a save prompt.
                _changes = false;
                await Global.API.DeleteNote(_selectedNote.NoteID);
                _selectedNote = null;
                _listChanging = true;
                edNote.Text = "";
                _listChanging = false;
                edNote.IsEnabled = false;
                RefreshList();
            }
        });
    private async Task ClosePopupAsync()
    {
        if (_changes)
            await AskSave();
        // Escape and the Close button both lead here, and _closing stops CloseAsync from being
        // called a second time.
        if (!_closing)
        {
            _closing = true;
            await this.CloseAsync();
        }
    }
    private void BtnClose_Clicked(object sender, EventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            await ClosePopupAsync();
        });

    private void EdNote_TextChanged(object sender, TextChangedEventArgs e)
        => Global.Safe(GetType().Name, async () =>
        {
            // TextChanged also fires when the code sets Text, so only changes made while
            // _listChanging is false count as edits.
            if (!_listChanging) _changes = true;
        });

    // Helper class
    private class NoteItem
    {
        /// <summary>
        /// Only the list fields are held here. The body is fetched from the API each time the note
        /// is selected.
        /// </summary>
        public Guid NoteID { get; set; }
        public DateTime NoteDateTime { get; set; }
        public string Title { get; set; } = "";
    }
}
