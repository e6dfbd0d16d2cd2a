/*
 * Collects patient details in a popup, either blank for a new patient or prefilled from
 * Global.Patient for editing, and hands them back through a PopupResult. OK validates the input,
 * against the local SQLite patients table in screening mode or through Global.API otherwise; it
 * then builds _result and closes. Cancel stores a result that is not OK. Opening and closing
 * attach and detach a key listener, so Enter acts as OK and Escape as Cancel. The re-evaluation
 * controls flag a date that is near or past due and can roll it forward by whole periods of the
 * weekly frequency.
 */
using System.Runtime.CompilerServices;
using RenbeNex.Application.Contracts;

namespace PelriVan;

public partial class AddEditPatientPopup : CommunityToolkit.Maui.Views.Popup
{
	/// <summary>
	/// True only from the parameterless constructor; it picks the validation branch and lets demo
	/// mode block edits but not adds.
	/// </summary>
	private readonly bool add;
	/// <summary>
	/// Stays Guid.Empty in add mode; validation compares lookup results against it so the edited
	/// patient never counts as its own duplicate.
	/// </summary>
	private readonly Guid editID;
	/// <summary>
	/// Gates OnReEvalValueChanged, so change events raised while fields are first filled do not
	/// recompute the warning early.
	/// </summary>
	private bool reEvalLoaded;

	private readonly Plugin.Maui.KeyListener.KeyboardBehavior keyboardBehavior = new();

	/// <summary>
	/// False until OK has passed validation, so a popup dismissed any other way reports not OK.
	/// </summary>
	public bool IsOkResult => _result?.IsOkResult ?? false;
	private PopupResult? _result;
	/// <summary>
	/// Set before the first CloseAsync, so a later Enter, Escape or button press cannot close the
	/// popup a second time.
	/// </summary>
	private bool _closing;

    // Constructor
	public AddEditPatientPopup()
	{
		add = true;

		Global.Safe(GetType().Name, async () =>
		{
			InitializeComponent();

			lblTitle.Text = "Add Patient";
			// In screening mode the CSSP field is hidden and the file number cannot be edited.
			lCSSP.IsVisible = tbCSSP.IsVisible = !Global.Screening;
			dtpReEval.Date = DateTime.Today;
			tbUserID.IsEnabled = !Global.Screening;
		});
	}

    private void Popup_Opened(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
			// Re-attach every time the popup opens.
			keyboardBehavior.KeyUp -= OnKeyUp;
			// Removing the handler before adding it keeps a single subscription even if Opened
			// fires twice without a Closed in between.
			keyboardBehavior.KeyUp += OnKeyUp;
			Behaviors.Add(keyboardBehavior);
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

    private void OnKeyUp(object? sender, Plugin.Maui.KeyListener.KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
			// Only respond when this popup is the foreground one.
			if (!Global.IsTopmostPopup(this)) return;

			// Handled stops the key from reaching other handlers.
			if (args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Enter ||
				args.Key == Plugin.Maui.KeyListener.KeyboardKeys.NumPadEnter)
			{
				args.Handled = true;
				OnOkClicked(sender, EventArgs.Empty);
			}

			if (args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Escape)
			{
				args.Handled = true;
				OnCancelClicked(sender, EventArgs.Empty);
			}
		});
    }

    // Edit constructor
    public AddEditPatientPopup(Guid EditID)
	{
		editID = EditID;
		add = false;

		Global.Safe(GetType().Name, async () =>
		{
			InitializeComponent();

			lblTitle.Text = "Edit Patient";

			tbFirstName.Text = Global.Patient?.FName;
			tbLastName.Text = Global.Patient?.LName;
			tbUserID.Text = Global.Patient?.UserID;
			tbEmail.Text = Global.Patient?.Email;

			if (!string.IsNullOrEmpty(Global.Patient?.Frequency))
			{
				// If the stored frequency is not among the picker items, it is assigned to
				// SelectedItem directly.
				int index = cbFrequency.Items.IndexOf(Global.Patient.Frequency);
				if (index >= 0)
					cbFrequency.SelectedIndex = index;
				else
					cbFrequency.SelectedItem = Global.Patient.Frequency;
			}

			tbListing.Text = Global.Patient?.Listing;

			tbDiagnosis.Text = Global.Patient?.Diagnosis;
			tbCSSP.Text = Global.Patient?.CSSP;
			tbSymptoms.Text = Global.Patient?.Symptoms;

			nudReEval.Text = Global.Patient?.ReevalFreq.ToString();
            // Set before the date is assigned, so the date change below can refresh the warning;
            // the explicit call at the end covers the case where no change event fires.
            reEvalLoaded = true;

			// A zero frequency or an unset stored date falls back to the current time rather than
			// showing DateTime.MinValue.
			if (Global.Patient?.ReevalFreq == 0 || Global.Patient?.ReevalDate == DateTime.MinValue)
                dtpReEval.Date = DateTime.Now;
			else
				dtpReEval.Date = Global.Patient?.ReevalDate;

			tbDoctor.Text = Global.Patient?.Doctor;
			tbTechnician.Text = Global.Patient?.Tech;
            UpdateReEvalWarning();
        });
	}

    private void OnReEvalValueChanged(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (reEvalLoaded)
            {
                // In add mode the first date-picker event only sets the flag, so the warning never
                // appears when the constructor assigns today's date.
                UpdateReEvalWarning();
            }
            else if (sender == dtpReEval)
            {
                reEvalLoaded = true;
            }
        });
    }

	private void UpdateReEvalWarning()
	{
        Global.Safe(GetType().Name, async () =>
        {
			if (!int.TryParse(nudReEval.Text, out int reevalFreq))
				reevalFreq = 0;

			// With a frequency of 4, 4 × 7 − 3 = 25, so the warning shows once the date is 25 or
			// more days old. A zero frequency never warns, and a null date gives a null difference
			// that compares false.
			bool showWarning = ((DateTime.Now.Date - dtpReEval.Date) - TimeSpan.FromDays((reevalFreq * 7) - 3)) >= TimeSpan.FromDays(0) && reevalFreq != 0;

			lReEval.IsVisible = showWarning;
			btnReEval.IsVisible = showWarning;
		});
	}

	private void OnReEvalClicked(object? sender, EventArgs e)
	{
        Global.Safe(GetType().Name, async () =>
        {
			if (!int.TryParse(nudReEval.Text, out int reevalFreq))
				reevalFreq = 0;

			// Rough approximation of increments of weeks.
			// 3 days subtracted for tollerance.
			while (reevalFreq > 0 && ((DateTime.Now.Date - dtpReEval.Date) - TimeSpan.FromDays((reevalFreq * 7) - 3)) >= TimeSpan.FromDays(0))
			{
				// A null date is replaced with the current time, which ends the loop on the next
				// check.
				dtpReEval.Date = dtpReEval.Date?.AddDays(reevalFreq * 7) ?? DateTime.Now;
			}

			UpdateReEvalWarning();
		});
	}

	private void OnOkClicked(object? sender, EventArgs e)
	{
        Global.Safe(GetType().Name, async () =>
        {
			if (Global.Demo && !add)
			{
				await ShowErrorAsync("Demo Mode", "Editing is disabled in Demo mode.");
				return;
			}

			// Validate input
			string errorMessage = await ValidateInputAsync();
			
			if (!string.IsNullOrEmpty(errorMessage))
			{
				await ShowErrorAsync("Validation Error", errorMessage);
				return;
			}

			// Text values are trimmed and nulls become empty strings; an unparseable frequency is
			// stored as 0 and a null date as the current time.
			_result = new PopupResult
			{
				IsOkResult = true,
				LastName = tbLastName.Text?.Trim() ?? "",
				FirstName = tbFirstName.Text?.Trim() ?? "",
				UserID = tbUserID.Text?.Trim() ?? "",
				Email = tbEmail.Text?.Trim() ?? "",
				Frequency = cbFrequency.SelectedItem?.ToString() ?? "",
				Listing = tbListing.Text?.Trim() ?? "",
				CSSP = tbCSSP.Text?.Trim() ?? "",
				Symptoms = tbSymptoms.Text?.Trim() ?? "",
				Diagnosis = tbDiagnosis.Text?.Trim() ?? "",

				ReevalFreq = int.TryParse(nudReEval.Text, out int v) ? v : 0,
				ReevalDate = dtpReEval.Date ?? DateTime.Now,

				Doctor = tbDoctor.Text?.Trim() ?? "",
				Technician = tbTechnician.Text?.Trim() ?? ""
			};

			// Both Enter and the buttons can trigger a close. The flag makes sure CloseAsync
			// runs only once per popup.
			if (!_closing)
			{
				_closing = true;
				await CloseAsync();
			}
		});
	}

	private void OnCancelClicked(object? sender, EventArgs e)
	{
        Global.Safe(GetType().Name, async () =>
        {
			// Cancel does no validation and leaves every getter returning its default.
			_result = new PopupResult { IsOkResult = false };
			if (!_closing)
			{
				_closing = true;
				await CloseAsync();
			}
		});
	}

	/// <summary>
	/// Returns an empty string when the input is acceptable, otherwise the message for the first
	/// check that fails. Screening mode checks for duplicates before it checks that both names are
	/// present.
	/// </summary>
	private async Task<string> ValidateInputAsync()
	{
		if (Global.Screening)
		{
			using (DBHelper.NewScope())
			{
				// Check if sample number already exists
				if (!string.IsNullOrWhiteSpace(tbUserID.Text))
				{
					// patID<>@patID excludes the row being edited. In add mode the empty Guid is
					// passed, which excludes only a row whose patID equals that string.
					DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE userID=@userID AND clinicID=@clinicID AND patID<>@patID";
					DBHelper.SQLite.ParametersClear();
					DBHelper.SQLite.ParametersAddWithValue("patID", editID.ToString());
					DBHelper.SQLite.ParametersAddWithValue("userID", tbUserID.Text);
					DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
					var exists = DBHelper.SQLite.ExecuteScalar();
					if (exists != null) return "Duplicate File Number";
				}

				// Check if patient already exists
				DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE fName=@fName AND lName=@lName AND userID=@userID AND clinicID=@clinicID AND patID<>@patID";
				DBHelper.SQLite.ParametersClear();
				DBHelper.SQLite.ParametersAddWithValue("patID", editID.ToString());
				// Unlike the file-number query, this one runs even with an empty user ID, matching
				// rows that store an empty user ID.
				DBHelper.SQLite.ParametersAddWithValue("userID", tbUserID.Text ?? "");
				DBHelper.SQLite.ParametersAddWithValue("fName", tbFirstName.Text);
				DBHelper.SQLite.ParametersAddWithValue("lName", tbLastName.Text);
				DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
				var existsPatient = DBHelper.SQLite.ExecuteScalar();
				if (existsPatient != null) return "Duplicate Name.";

				if (string.IsNullOrWhiteSpace(tbFirstName.Text) || string.IsNullOrWhiteSpace(tbLastName.Text)) return "You must enter a first and last name.";
			}
		}
		else
		{
			if (add)
			{
				if (string.IsNullOrWhiteSpace(tbFirstName.Text) || string.IsNullOrWhiteSpace(tbLastName.Text)) return "You must enter a first and last name.";
				if (!string.IsNullOrWhiteSpace(tbUserID.Text))
				{
					if (await Global.API.GetPatientExists(new PatientSearchDto("", "", tbUserID.Text)) != Guid.Empty) return "Duplicate File Number";
				}
				// In add mode editID is Guid.Empty, so any patient found by name and file number
				// counts as a duplicate.
				if (await Global.API.GetPatientExists(new PatientSearchDto(tbFirstName.Text, tbLastName.Text, tbUserID.Text)) != editID) return "Duplicate Name.";
			}
			else
			{
				if (string.IsNullOrWhiteSpace(tbFirstName.Text) || string.IsNullOrWhiteSpace(tbLastName.Text)) return "You must enter a first and last name.";
				if (!string.IsNullOrWhiteSpace(tbUserID.Text))
				{
					var tempeditID = await Global.API.GetPatientExists(new PatientSearchDto("", "", tbUserID.Text));
					// In edit mode, a match on the patient's own ID is allowed; only a different,
					// non-empty ID is rejected.
					if (tempeditID != editID && tempeditID != Guid.Empty) return "Duplicate File Number.";
				}
				var tempid = await Global.API.GetPatientExists(new PatientSearchDto(tbFirstName.Text, tbLastName.Text, tbUserID.Text));
				if (tempid != editID && tempid != Guid.Empty) return "Duplicate Name.";
			}
		}

		return string.Empty;
	}

	private static async Task ShowErrorAsync(string title, string message)
	{
		// With no AlertPage, the message is dropped and the task completes at once.
		await (Global.AlertPage?.DisplayAlertAsync(title, message, "OK") ?? Task.CompletedTask);
	}

	// Public methods to get values (for compatibility with existing code)
	public string GetLastName() => _result?.LastName ?? "";
	/// <summary>
	/// These getters read _result, so before the popup closes they return empty strings, 0 or
	/// DateTime.MinValue.
	/// </summary>
	public string GetFirstName() => _result?.FirstName ?? "";
	public string GetUserID() => _result?.UserID ?? "";
	public string GetEmail() => _result?.Email ?? "";
	public string GetListing() => _result?.Listing ?? "";
	public string GetFrequency() => _result?.Frequency ?? "";
	public string GetDiagnosis() => _result?.Diagnosis ?? "";
	public string GetSymptoms() => _result?.Symptoms ?? "";
	public int GetReevalFreq() => _result?.ReevalFreq ?? 0;
	public DateTime GetReevalDate() => _result?.ReevalDate ?? DateTime.MinValue;
	public string GetDoctor() => _result?.Doctor ?? "";
	public string GetTechnician() => _result?.Technician ?? "";
	public string GetCSSP() => _result?.CSSP ?? "";

	/// <summary>
	/// Carries the entered values from OK to the getters; after Cancel only IsOkResult is set, as
	/// false.
	/// </summary>
	public class PopupResult
	{
		public bool IsOkResult { get; set; }
		public string LastName { get; set; } = "";
		public string FirstName { get; set; } = "";
		public string UserID { get; set; } = "";
		public string Email { get; set; } = "";
		public string Frequency { get; set; } = "";
		public string Listing { get; set; } = "";
		public string CSSP { get; set; } = "";
		public string Symptoms { get; set; } = "";
		public string Diagnosis { get; set; } = "";
		public int ReevalFreq { get; set; }
		public DateTime ReevalDate { get; set; }
		public string Doctor { get; set; } = "";
		public string Technician { get; set; } = "";
	}
}
