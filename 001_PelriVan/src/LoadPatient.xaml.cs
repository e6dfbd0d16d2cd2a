using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;
using RenbeNex.Application.Contracts;
using System.Collections.ObjectModel;

namespace PelriVan;

/// <summary>
/// Patient search and pick list: File > Load Patient, and the patient a scan is moved to (moveMode,
/// which leaves the open patient out). Online the cloud pages through the matches; in Screening
/// mode, where the cloud cannot be reached, the local patients are listed.
/// </summary>
public partial class LoadPatient : Popup
{
    public sealed record SelectedPatientData(Guid PatID, DateTime lastUpdate);

    /// <summary>The picked patient; null when cancelled or nothing was picked.</summary>
    public SelectedPatientData? Result { get; private set; }
    public ObservableCollection<PatientSearchResultDto> Patients { get; } = new();

    private const int PageSize = 100;
    private readonly Guid excludePatId = Guid.Empty;
    private int totalCount;
    private bool _closing;
    private readonly KeyboardBehavior keyboardBehavior = new();

    public LoadPatient(bool moveMode = false)
    {
        InitializeComponent();
        BindingContext = this;
        if (moveMode)
        {
            lblTitle.Text = "Move Scan to Patient";
            excludePatId = Global.Patient?.PatID ?? Guid.Empty;
        }
        UpdateList(false);
    }

    private void Popup_Opened(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        keyboardBehavior.KeyUp += OnKeyUp;
        this.Behaviors.Add(keyboardBehavior);
        txtSearch.Focus();
    });

    private void Popup_Closed(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        this.Behaviors.Remove(keyboardBehavior);
    });

    private void OnKeyUp(object? sender, KeyPressedEventArgs args) => Global.Safe(GetType().Name, async () =>
    {
        if (!Global.IsTopmostPopup(this)) return;
        if (args.Key == KeyboardKeys.Escape)
        {
            args.Handled = true;
            OnCancelClicked(this, EventArgs.Empty);
        }
    });

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => UpdateList(false);

    private void OnMoreClicked(object sender, EventArgs e) => UpdateList(true);

    /// <summary>
    /// Lists the patients whose name or ID holds the search text; more adds the next page of them.
    /// </summary>
    private void UpdateList(bool more) => Global.Safe(GetType().Name, async () =>
    {
        string search = txtSearch.Text ?? "";
        int skip = more ? Patients.Count : 0;
        if (!more) Patients.Clear();
        if (Global.Screening)
        {
            using (DBHelper.NewScope())
            {
                DBHelper.SQLite.CommandText = "SELECT patID, fName, lName, userID, lastUpdate FROM patients WHERE clinicID=@clinicID AND patID<>@excludePatID AND (fName || ' ' || lName || ' ' || userID) LIKE @search ORDER BY lName, fName";
                DBHelper.SQLite.ParametersClear();
                DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
                DBHelper.SQLite.ParametersAddWithValue("excludePatID", excludePatId.ToString());
                DBHelper.SQLite.ParametersAddWithValue("search", $"%{search}%");
                DBHelper.SQLite.ExecuteReader();
                DBHelper.SQLite.ParametersClear();
                while (DBHelper.ReaderSQLite.Read())
                {
                    Patients.Add(new PatientSearchResultDto(DBHelper.ReaderSQLite.GetGuid("patID"), DBHelper.ReaderSQLite.GetString("fName") ?? "",
                        DBHelper.ReaderSQLite.GetString("lName") ?? "", DBHelper.ReaderSQLite.GetString("userID") ?? "", DBHelper.ReaderSQLite.GetDateTime("lastUpdate")));
                }
                DBHelper.ReaderSQLite.Close();
            }
            totalCount = Patients.Count;
        }
        else
        {
            PatientSearchPageDto page = await Global.API.GetPatientsPage(search, skip, PageSize, excludePatId);
            // A newer search was typed while this one ran: its own answer fills the list.
            if (search != (txtSearch.Text ?? "")) return;
            totalCount = page.TotalCount;
            foreach (PatientSearchResultDto p in page.Items)
                Patients.Add(p);
        }
        btnMore.IsVisible = Patients.Count < totalCount;
    });

    /// <summary>OK, Enter in the search box or a double tap: the selected patient.</summary>
    private void OnOkClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (dgPatients.SelectedItem is not PatientSearchResultDto row) return;
        // The cloud's last change lets PatientClass use the local copy when it is as new.
        Result = new SelectedPatientData(row.PatId, row.LastUpdate ?? DateTime.MaxValue);
        if (!_closing)
        {
            _closing = true;
            await CloseAsync();
        }
    });

    private void OnCancelClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        Result = null;
        if (!_closing)
        {
            _closing = true;
            await CloseAsync();
        }
    });
}
