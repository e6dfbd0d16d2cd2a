using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Maui.DataGrid;

namespace PelriVan;

/// <summary>
/// What MainPage.xaml binds: the busy indicator, the open patient in the info bar, the recoup list,
/// its sort and the command of the recoup buttons and menu items, and the sign-in gate.
/// </summary>
public partial class MainPageViewModel : ObservableObject
{
    public MainPageViewModel(Action<int> recoupCommand)
    {
        // The buttons and menu items pass their recoup index (0 to 5) as a boxed Int32.
        RecoupCommand = new Command<int>(recoupCommand);
    }

    public ICommand RecoupCommand { get; }

    [ObservableProperty] private bool isBusy;

    public void Busy(bool busy) => IsBusy = busy;

    [ObservableProperty] private string patientName = "";
    [ObservableProperty] private string patientInfo = "";

    /// <summary>Shows the open patient in the info bar; no patient leaves it empty.</summary>
    public void UpdatePatient()
    {
        PatientClass? p = Global.Patient;
        bool open = p != null && p.PatID != Guid.Empty;
        PatientName = open ? p!.FullName : "";
        PatientInfo = open ? $"Listing: {p!.Listing}   Frequency: {p.Frequency}   Diagnosis: {p.Diagnosis}   Doctor: {p.Doctor}" : "";
    }

    public ObservableCollection<RecoupRow> RecoupList { get; } = [];

    /// <summary>
    /// The recoup grid's sort, two-way with DataGridRecoup.SortedColumnIndex. A new sort is saved with
    /// its SortingOrder value, the value RunPostLoginAsync restores it from.
    /// </summary>
    [ObservableProperty] private SortData? recoupSort;

    partial void OnRecoupSortChanged(SortData? value)
    {
        if (value != null) Global.SaveRecoupSort(value.Index, (int)value.Order);
    }

    // The sign-in gate (SetGate sets them together)
    [ObservableProperty] private bool showLoginGate = true;
    [ObservableProperty] private bool gateChecking;
    [ObservableProperty] private bool gateSignedOut;
    [ObservableProperty] private string gateStatus = "";
    [ObservableProperty] private string gateError = "";
    [ObservableProperty] private bool gateErrorVisible;
    [ObservableProperty] private bool gateButtonsEnabled = true;
    [ObservableProperty] private bool gateFallbackVisible;
    [ObservableProperty] private bool gateFirstRunHintVisible;
    [ObservableProperty] private bool gateScreeningVisible;

    /// <summary>One patient in recoup: a row of DataGridRecoup and a filled suite on the suite board.</summary>
    public partial class RecoupRow : ObservableObject
    {
        [ObservableProperty] private Guid patID;
        /// <summary>1-based, as shown.</summary>
        [ObservableProperty] private int suiteID;
        /// <summary>UTC time the recoup ends.</summary>
        [ObservableProperty] private DateTime doneTime;
        [ObservableProperty] private string userID = "";
        [ObservableProperty] private string comment = "";
        [ObservableProperty] private DateTime lastUpdate;
        /// <summary>The alarm has sounded for this row.</summary>
        [ObservableProperty] private bool warned;
        [ObservableProperty] private string name = "";
        /// <summary>The key (A to E) that loads the patient, '\0' for none.</summary>
        [ObservableProperty] private char hotkey;
        /// <summary>Seconds until DoneTime, negative once it has passed (the time column).</summary>
        [ObservableProperty] private int timeLeft;

        public void RefreshTimeLeft() => TimeLeft = (int)(DoneTime - DateTime.UtcNow).TotalSeconds;
    }
}
