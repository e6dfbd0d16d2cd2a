using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui;
using static PelriVan.DBHelper;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Threading.Tasks;

namespace PelriVan;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
	#region Background Sync
	/// <summary>
	/// -1 means not known yet. highestSysID is taken from the first progress report. The percentage
	/// display is used only once lowestSysID is above zero.
	/// </summary>
	private int lowestSysID = -1;
	private int highestSysID = -1;

	private void Worker22Upload_DoWork(object? sender, DoWorkEventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (e.Argument == null)
			{
				return;
			}
			OleDbConnection connection = (OleDbConnection)e.Argument;
			connection.Open();
			// The saved marker is the SysID of the last uploaded row. int.MaxValue means nothing
			// has been uploaded yet, so every SysID falls below it and the whole table is sent.
			int last22UplaodSysID = int.Parse(DBSQLite.GetSetting("Last22UploadSysID", int.MaxValue.ToString()));
			using OleDbCommand command = new OleDbCommand("SELECT * FROM Patients ORDER BY SysID DESC", connection);
			using (OleDbDataReader dr = command.ExecuteReader())
			{
				// CancellationPending is checked once per row, so cancelling stops after the
				// current patient, never in the middle of one.
				while (dr.Read() && !G.Main.Worker22Upload.CancellationPending)
				{
					Global.SafeWait(GetType().Name, async () =>
					{
						// Rows arrive highest SysID first. Any row at or above the saved marker
						// was already uploaded in an earlier run and is stepped over, so a resumed
						// upload picks up where it stopped.
						while (last22UplaodSysID <= dr.GetInt32(0) && dr.GetInt32(0) > lowestSysID)
						{
							dr.Read();
						}
						G.Main.Worker22Upload.ReportProgress(dr.GetInt32(0), new Velbevio22ImportReportData(dr.IsDBNull(1) ? "NoName" : dr.GetString(1), dr.IsDBNull(2) ? "NoName" : dr.GetString(2), dr.IsDBNull(8) ? "" : dr.GetString(8)));
						PatientClass patient = new PatientClass(dr, connection);
						if (patient.PatID == Guid.Empty)
						{
							await MainThread.InvokeOnMainThreadAsync(async () =>
							{
								await DisplayAlertAsync("Error", $"Error with {patient.LName}, {patient.FName} {patient.UserID}", "OK");
							});
						}
						else
						{
							Global.UploadLog($"Uploaded\t{patient.LName}, {patient.FName} {patient.UserID}");
						}
						// The marker is written after every row, so a cancel or crash resumes at
						// the next lower SysID instead of starting over.
						DBSQLite.SetSetting("Last22UploadSysID", dr.GetInt32(0).ToString());
						await Task.Delay(1);
					}, "Worker22Upload_DoWork").GetAwaiter().GetResult();
				}
			}
			// The marker is reset only when the reader is exhausted without a cancel, so the next
			// run starts again from the top. A cancelled run keeps its marker and resumes later.
			if (!G.Main.Worker22Upload.CancellationPending)
			{
				DBSQLite.SetSetting("Last22UploadSysID", int.MaxValue.ToString());
				if (Global.T22 != null)
				{
					// Clears the name shown for the last reported patient once the pass completes.
					Global.T22.LName = Global.T22.FName = Global.T22.UserID = "";
				}
			}
			connection.Close();
		}, "Worker22Upload_DoWork");
	}
	private void Worker22Upload_ProgressChanged(object? sender, ProgressChangedEventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Rows are read in descending order, so the first value reported is the highest SysID
			// and sets the top of the range.
			if (highestSysID < 0)
			{
				highestSysID = e.ProgressPercentage;
			}
			if (e.UserState != null)
			{
				Global.T22 = (Velbevio22ImportReportData)e.UserState;
				if (lowestSysID > 0)
				{
					// Progress runs from the highest SysID down toward the lowest. With highest
					// 1000, lowest 200 and current 600, this gives (1000-600)*100/(1000-200) =
					// 50.00%.
					lSyncProgress.Text = (((float)highestSysID - (float)e.ProgressPercentage) * 100.0f / ((float)highestSysID - (float)lowestSysID)).ToString("0.00") + "% " + Global.T22.FullName();
				}
				else
				{
					// Without a known lowest SysID no percentage can be worked out, so the raw
					// SysID is shown instead.
					lSyncProgress.Text = e.ProgressPercentage.ToString() + "-" + Global.T22.FullName();
				}
				lSyncProgress.IsVisible = true;
			}
		}, "Worker22Upload_ProgressChanged");
	}
	/// <summary>
	/// Hides the progress label and clears the upload flag whether the run finished, was cancelled
	/// or failed.
	/// </summary>
	private void Worker22Upload_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			lSyncProgress.Text = "";
			lSyncProgress.IsVisible = false;
			Global.Velbevio22Upload = false;
		}, "Worker22Upload_RunWorkerCompleted");
	}
	#endregion

	/// <summary>
	/// Shows a popup, unless another one is still open
	/// </summary>
	private async Task<bool> ShowPopupSafeAsync(Popup popup) {
		// Only one popup may be open at a time. A second request returns false and is never shown.
		if (_popupOpen) {
			// A popup is already open, ignore this request
			return false;
		}
		_popupOpen = true;
		try {
			await this.ShowPopupAsync(popup);
			return true;
		}
		finally {
			// The flag is cleared in finally, so a popup that throws does not block every later
			// popup.
			_popupOpen = false;
		}
	}

	/// <summary>
	/// Guards against a second setup popup opening while one is already shown. It is cleared in the
	/// finally block so a failing popup does not lock setup out.
	/// </summary>
	bool _popupOpen;
	private async Task ShowSetupAsync(bool Init = false)
	{
		await Dispatcher.DispatchAsync(async () =>
		{
			await ShowWait(true);
			// Settings are reloaded from their source before the dialog opens, except in demo mode
			// or on the first, initial setup.
			if (!Global.Demo && !Init) await Global.LoadSettings(false);
			await Global.SafeWait(GetType().Name, async () =>
			{
				if (_popupOpen) return;
				try 
				{
					Setup PopUp = new(Init);
					_popupOpen = true;

					// Tapping outside the popup counts as cancel: nothing is saved and the views
					// are left as they were.
					if ((await this.ShowPopupAsync(PopUp)).WasDismissedByTappingOutsideOfPopup) return;
					if (PopUp.Accepted)
					{
						Global.SaveSettings();
						UpdateText();
						// Resetting the last update time to MinValue and clearing the list forces
						// the recoup data to be rebuilt from scratch under the new settings.
						G.Main.LastRecoupUpdate = DateTime.MinValue;
						((MainPageViewModel)BindingContext).RecoupList.Clear();
						G.Main.SuppressRecoupOnStart = true;
						UpdateRecoup();
						s8Week.InvalidateSurface();
						ApplyInfoBarScale();
						// Re-applies the home screen view chosen in settings by simulating a click
						// on the matching menu item. Unlisted view types leave the current view
						// unchanged.
						switch (Global.Settings.HomeScreenView)
						{
							case ViewType.Delta: CheckedMenuItem_Clicked(mViewLinesDelta, null); break;
							case ViewType.Left: CheckedMenuItem_Clicked(mViewLinesLeft, null); break;
							case ViewType.Right: CheckedMenuItem_Clicked(mViewLinesRight, null); break;
							case ViewType.DT: CheckedMenuItem_Clicked(mViewLinesDT, null); break;
							case ViewType.BarDelta: CheckedMenuItem_Clicked(mViewBarGraphDelta, null); break;
							case ViewType.BarDT: CheckedMenuItem_Clicked(mViewBarGraphDT, null); break;
							default: break;
						}
						if (Global.Patient != null) LoadPat(Global.Patient.PatID, Global.Patient.LastUpdate);
					}
				}
				finally
				{
					_popupOpen = false;
				}
			}, nameof(ShowSetupAsync));
			lStatType.Text = PelriVanStats.NameOf(Global.Settings.StatType);
			lStatType.IsVisible = btnStatType.IsVisible = Global.Settings.ShowStats;
			// Serial scanners are opened only once a patient with a non-empty ID is loaded.
			if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty) Scanner.OpenSerialScanners();
			UpdateText();
			if (!Global.Screening) GetRecoupData(true);
			await ShowWait(false);
		});
	}

	public static void UpdateText()
    {
        // The title is rebuilt in full on each call, so calling it again never stacks text. The
        // task is registered so it can be tracked.
        var t = Task.Run(async () => 
        {
			Application.Current.Windows[0].Title = "Ralmetra CloudNext";
			if (Global.Settings.UserID != Guid.Empty) //  Add user if defined
				Application.Current.Windows[0].Title += " - " + Global.Settings.ClinicName + " - " + Global.Settings.DisplayName;
			var z = "";
	        for (int i = 0; i < Global.Scanners.Count; i++)
	        {
	        	var y1 = Global.Scanners[i] as HIDScanner;
	        	if (y1 != null)
	        	{
	        		// HID scanners appear in the title only when attached and with a non-zero
	        		// serial. Serial scanners always appear, followed by Open, Closed, or their
	        		// error text.
	        		if (y1._isAttached)
	        			if (y1.Serial != 0)
	        				z += "#" + y1.Serial + " ";
	        	}
	        	else
	        	{
	        		z += "#" + Global.Scanners[i].Serial + " ";
	                var y2 = Global.Scanners[i] as SerialScanner;
	        		if (y2 != null)
	        			if (y2.IsOpen)
	        				z += "Open ";
	        			else if (y2.ErrorState == "")
	        				z += "Closed ";
	        			else
	        				z += (y2.ErrorState) + " ";
	        	}
	        }
	        if (z != "") Application.Current.Windows[0].Title += " Detected " + z;
	        if (Global.Screening) Application.Current.Windows[0].Title += " - Screening (Offline) Mode";
        });
        Global.RegisterTask(t);
    }

	public MainPage()
	{
		G.Main.MainPage = this;
		Global.Safe(GetType().Name, async () =>
		{
			BindingContext = new MainPageViewModel(new Action<int>(RecoupCommand));
			((MainPageViewModel)BindingContext).PropertyChanged += MainPageViewModel_PropertyChanged;
			InitializeComponent();
			DataGridRecoup.Columns[4].CellTemplate = CreateRecoupSecondsCellTemplate();
			await ShowWait(true);
			UpdateText();

			SetupTimers();
			G.Main.WorkerDBSync.WorkerSupportsCancellation = true;
			G.Main.WorkerDBSync.WorkerReportsProgress = true;
			G.Main.WorkerDBSync.ProgressChanged += WorkerDBSync_ProgressChanged;
			G.Main.WorkerDBSync.RunWorkerCompleted += WorkerDBSync_RunWorkerCompleted;
			G.Main.WorkerDBSync.DoWork += WorkerDBSync_DoWork;

			G.Main.Worker22Upload.WorkerSupportsCancellation = true;
			G.Main.Worker22Upload.WorkerReportsProgress = true;
			G.Main.Worker22Upload.ProgressChanged += Worker22Upload_ProgressChanged;
			G.Main.Worker22Upload.RunWorkerCompleted += Worker22Upload_RunWorkerCompleted;
			G.Main.Worker22Upload.DoWork += Worker22Upload_DoWork;

			DeviceDisplay.Current.MainDisplayInfoChanged += Current_MainDisplayInfoChanged;
		}, ".ctor");
	}

	readonly TimeSpan ScreeningTimeout = TimeSpan.FromDays(14);
#if WINDOWS
	private readonly HashSet<Microsoft.UI.Xaml.Controls.Primitives.ScrollBar> _hookedBars = new HashSet<Microsoft.UI.Xaml.Controls.Primitives.ScrollBar>();
#endif
	private readonly Dictionary<Label, double> _infoBarBaseFontSizes = new Dictionary<Label, double>();
	private readonly List<ScanCellView> scanCellPool = new List<ScanCellView>();
	private readonly Dictionary<int, ScanCellView> activeScanCells = new Dictionary<int, ScanCellView>();
	private readonly Stack<ScanCellView> freeScanCells = new Stack<ScanCellView>();
	private int hoveredCellIndex = -1;
	private int scanClicked = -1;
	private DateTime EscTime = DateTime.MinValue;
	private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
	private bool showScanTolTips = true;
	private TaskCompletionSource<GateResult>? _gateTcs;
	private CancellationTokenSource? _startupCts;
	private int _gateVersionTaps;
	private bool _scrollBarsHooked;
	private bool _scanShowing;
	private double _toStartX, _toStartY;
	private bool showsScanDisplayToolTip;
	private Point lastPointerPage;
	private bool CtrlDown;

	private async Task<bool> ProcessCmdLine(string[] args)
	{
		await Global.SafeWait(GetType().Name, async () =>
		{

			// Command line layout: [0] is the command, [1] the first name, [2] the last name, [3]
			// an optional numeric user ID, and [4] a save path, read only for "PIC".
			long Uid = 0;
			// The user ID is used only if it parses and is positive. Otherwise the patient is
			// matched by first and last name.
			bool UseUID = args.Length > 3 && long.TryParse(args[3], out Uid) && Uid > 0;
			Guid patID = Guid.Empty;
			if (Global.Screening)
			{
				using (DBHelper.NewScope())
				{
					DBHelper.SQLite.ParametersClear();
					DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
					if (UseUID)
					{
						DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE userID=@userID AND clinicID=@clinicID";
						DBHelper.SQLite.ParametersAddWithValue("userID", Uid.ToString());
					}
					else
					{
						DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE fName=@fName AND lName=@lName AND clinicID=@clinicID";
						DBHelper.SQLite.ParametersAddWithValue("fName", args[1]);
						DBHelper.SQLite.ParametersAddWithValue("lName", args[2]);
					}
					object? r = DBHelper.SQLite.ExecuteScalar();
					DBHelper.SQLite.ParametersClear();
					if (r != null) {
						// No matching row leaves patID empty, which leads to the insert below.
						patID = Guid.Parse(r.ToString() ?? Guid.Empty.ToString());
					}

					if (patID == Guid.Empty)
					{
						// Rows created here are flagged local=1, and the reevaluation date
						// defaults to today.
						DBHelper.SQLite.CommandText = "INSERT INTO patients (patID, clinicID,lName,fName,userID,email,listing,frequency,diagnosis,symptoms,reevalFrequency,reevalDate,doctor,technician,local) VALUES (@patID,@clinicID,@lName,@fName,@userID,@email,@listing,@frequency,@diagnosis,@symptoms,@reeval,@reevalDate,@doctor,@technician,1)";
						DBHelper.SQLite.ParametersClear();
						patID = Guid.NewGuid();
						DBHelper.SQLite.ParametersAddWithValue("patID", patID.ToString());
						DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Settings.ClinicID.ToString());
						DBHelper.SQLite.ParametersAddWithValue("reeval", 0);
						DBHelper.SQLite.ParametersAddWithValue("@lName", args[2]);
						DBHelper.SQLite.ParametersAddWithValue("@fName", args[1]);
						// A zero user ID is stored as an empty string, not "0".
						DBHelper.SQLite.ParametersAddWithValue("@userID", Uid == 0 ? "" : Uid.ToString());
						DBHelper.SQLite.ParametersAddWithValue("email", "");
						DBHelper.SQLite.ParametersAddWithValue("@listing", "");
						DBHelper.SQLite.ParametersAddWithValue("@frequency", "");
						DBHelper.SQLite.ParametersAddWithValue("@diagnosis", "");
						DBHelper.SQLite.ParametersAddWithValue("@symptoms", "");
						DBHelper.SQLite.ParametersAddWithValue("@reevalDate", DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss"));
						DBHelper.SQLite.ParametersAddWithValue("@doctor", "");
						DBHelper.SQLite.ParametersAddWithValue("@technician", "");
						DBHelper.SQLite.ExecuteNonQuery();
						Global.LogLocalAccess("Patients", patID, "CREATE");
					}
				}
			}
			else
			{
				RenbeNex.Application.Contracts.PatientSearchDto search = (UseUID ? new RenbeNex.Application.Contracts.PatientSearchDto("", "", Uid.ToString()) : new RenbeNex.Application.Contracts.PatientSearchDto(args[1], args[2], ""));
				// Outside screening mode the lookup and the create go through the API rather than
				// the local database.
				patID = await Global.API.GetPatientExists(search);
				if (patID == Guid.Empty)
				{
					RenbeNex.Application.Contracts.PatientDto p = new RenbeNex.Application.Contracts.PatientDto(Guid.Empty, args[2], args[1], Uid == 0 ? "" : Uid.ToString(), "", "", "", "", "", 0, DateOnly.FromDateTime(DateTime.Today), "", "", "", DateTime.MinValue, false);
					patID = await Global.API.AddPatient(p);
				}
			}
			// DateTime.MaxValue is passed as the last-update time when opening the patient named
			// on the command line.
			LoadPat(patID, DateTime.MaxValue);
			// Set once LoadPat has cleared the previous patient's save path.
			if (args[0] == "PIC" && args.Length > 4)
			{
				Global.Settings.CmdLineSavePath = args[4];
			}
			UpdatePatient(true);
		}, "ProcessCmdLine");
		return true;
	}

	private void Current_MainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			UpdateRecoup();
		}, "Current_MainDisplayInfoChanged");
	}

	// Prefer native DPI when available (WinUI XamlRoot.RasterizationScale), fallback to MAUI DeviceDisplay
	private float PageDensity()
	{
#if WINDOWS
		// WinUI path
		if (pScanDisplay?.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe && fe.XamlRoot?.RasterizationScale > 0)
		{
			return (float)fe.XamlRoot.RasterizationScale;
		}
#endif

		// MAUI fallback
		var mdens = (float)DeviceDisplay.Current.MainDisplayInfo.Density;
		// A zero or negative density is replaced by 1, so callers can divide by this value.
		return mdens > 0 ? mdens : 1f;
	}

	private void TScanners_Tick(object? sender, EventArgs e)
	{
		Global.SafeNoTrace(GetType().Name, async () => {
			// A pending command line waits until a user is signed in. It needs at least three
			// CRLF-separated lines: the command plus the first and last name.
			if (Global.Settings.UserID != Guid.Empty && Global.Settings.CmdLine != "")
			{
				string[] cmd = Global.Settings.CmdLine.Split("\r\n");
				if (cmd.Length >= 3)
				{
					// Cleared before processing, so the next tick does not open the same patient
					// again.
					Global.Settings.CmdLine = "";
					await ProcessCmdLine(cmd);
				}
			}
			if (Scanner.UpdateScanners()) {
				UpdateText();
			}
			for (int i = 0; i < Global.Scanners.Count; i++) {
				if (Global.Scanners[i].FoundT()) {
					if (Global.Patient != null) {
						// Guards against re-entry while a scan view is open. The timer is also
						// stopped and is restarted in finally, even if showing the scans throws.
						if (_scanShowing) {
							return;
						}
						_scanShowing = true;
						G.Main.TScanners?.Stop();
						try {
							// First prefer to show the first pre scan from today
							ScanClass? scan = null;
							// Prefers the first non-composite pre scan from today that has data.
							// If there is none, all pattern scans are shown.
							for (int Index = 0; Index < Global.Patient.Scans.Count && scan == null; Index++) {
								if (Global.Patient.Scans[Index].ScanDateTime.Date == DateTime.Today && Global.Patient.Scans[Index].Pre && !Global.Patient.Scans[Index].Composite && Global.Patient.Scans[Index].Data.Length > 0) {
									scan = Global.Patient.Scans[Index];
								}
							}

							List<ScanClass> scans = new List<ScanClass>();
							if (scan == null) {
								for (int len = 0; len < Global.Patient.Scans.Count; len++) {
									if (Global.Patient.Scans[len].Pat) {
										scans.Add(Global.Patient.Scans[len]);
									}
								}
							} else {
								scans.Add(scan);
							}
							await ShowViewScans(scans, ViewType.Delta);
						}
						finally {
							_scanShowing = false;
							G.Main.TScanners?.Start();
						}
					} else {
						// With no patient open, readings from the scanner are read and dropped.
						Global.Scanners[i].ReadAll();
					}
				}
			}
		}, "TScanners_Tick");
	}

	private async Task ShowWait(bool Wait)
	{
		// Safe does not hand back a task, so this completion source lets callers await the busy
		// state change.
		TaskCompletionSource tcs = new TaskCompletionSource();
		Global.Safe(GetType().Name, async () =>
		{
			if (Wait)
			{
				((MainPageViewModel)BindingContext).Busy(true);
				// The short delay yields so the busy indicator can render before the work that
				// follows.
				await Task.Delay(1);
			}
			else
			{
				((MainPageViewModel)BindingContext).Busy(false);
			}
			tcs.TrySetResult();
		}, "ShowWait");
		await tcs.Task;
	}
	private void LoadPat(Guid PatID) => LoadPat(PatID, DateTime.MaxValue);
	private void LoadPat(Guid PatID, DateTime lastUpdate)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (PatID != Guid.Empty)
			{
				// Opening a patient clears any save path set by a "PIC" command line, before the
				// first await, so a caller can set it again once LoadPat returns.
				Global.Settings.CmdLineSavePath = "";
				await ShowWait(true);
			}
			if (PatID != Guid.Empty)
			{
				Global.Patient = new PatientClass(PatID, lastUpdate);
			}
			else
			{
				// An empty ID closes the current patient, clears the scan selections and closes
				// the serial scanners.
				G.Main.viewedScans.Clear();
				G.Main.selectedScans.Clear();
				Global.Patient = null;
				Scanner.CloseSerialScanners();
				UpdateText();
			}
			if (Global.Patient != null)
			{
				// The assignment inside the condition both sets the label's visibility and decides
				// whether the owning clinic's name is fetched.
				if (lSharedPatient.IsVisible = (Global.Patient.ClinicID != Global.Settings.ClinicID))
				{
					lSharedPatient.Text = "Shared from " + await Global.API.GetClinicName(Global.Patient.PatID);
				}
			}
			else
			{
				lSharedPatient.IsVisible = false;
			}
			SetMenusAndButtonsOnPatientChange();

			await Task.Delay(1);
			UpdatePatient(true);
			if (Global.Patient != null && Global.Patient.PatID != Guid.Empty)
			{
				await pScanDisplay.ScrollToAsync(0, 0, false);
			}
			await ShowWait(false);
		}, "LoadPat");
	}

	private void UpdatePatient(bool UpdateScansFilter)
	{
		Global.Safe(GetType().Name, async () => {
			((MainPageViewModel)BindingContext).UpdatePatient();
			if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty) {
				Scanner.OpenSerialScanners();
			}
			UpdateScans(UpdateScansFilter);
			UpdateText();
		}, "UpdatePatient");
	}
	public void UpdateScans(bool updateFilter = true)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (updateFilter && Global.Patient != null && Global.Patient.PatID != Guid.Empty)
			{
				G.Main.viewedScans.Clear();
				G.Main.MaxlenF = G.Main.MaxlenC = 0;
				for (int index = 0; index < Global.Patient.Scans.Count; index++)
				{
					// && binds tighter than ||, so pattern and composite scans are always listed.
					// Other scans must pass both the pre/post menu filter and the full/cervical
					// filter.
					if (Global.Patient.Scans[index].Pat || Global.Patient.Scans[index].Composite ||
						(Global.Patient.Scans[index].Pre && GetCheckedMenuItem(mViewPre) ||
						!Global.Patient.Scans[index].Pre && GetCheckedMenuItem(mViewPost) ||
						 Global.Patient.Scans[index].PreWhenPost && GetCheckedMenuItem(mViewPreWhenPost))
						&& (Global.Patient.Scans[index].Full && GetCheckedMenuItem(mViewFullSpine) ||
						!Global.Patient.Scans[index].Full && GetCheckedMenuItem(mViewCervicalSpine)))
					{
						G.Main.viewedScans.Add(Global.Patient.Scans[index]);
						if (Global.Patient.Scans[index].Full)
						{
							// MaxlenF and MaxlenC hold the longest full-spine and cervical scan
							// among those listed.
							if (Global.Patient.Scans[index].Length > G.Main.MaxlenF)
							{
								G.Main.MaxlenF = Global.Patient.Scans[index].Length;
							}
						}
						else if (Global.Patient.Scans[index].Length > G.Main.MaxlenC)
						{
							G.Main.MaxlenC = Global.Patient.Scans[index].Length;
						}
					}
				}
				// Refiltering drops the selection, since selected scans may no longer be listed.
				G.Main.selectedScans.Clear();
				mViewOverlaySelected.IsEnabled = false;
			}
			G.Main.PatternCS = G.Main.PatternFS = null;
			if (Global.Patient != null && Global.Patient.PatID != Guid.Empty)
			{
				int index = 0;
				// Only the leading run of pattern scans is examined, and the loop stops at the
				// first pattern of either kind.
				while (Global.Patient.Scans?.Count > index && Global.Patient.Scans[index].Pat && G.Main.PatternCS == null && G.Main.PatternFS == null)
				{
					if (Global.Patient.Scans[index].Full && G.Main.PatternFS == null)
					{
						G.Main.PatternFS = Global.Patient.Scans[index];
					}
					if (!Global.Patient.Scans[index].Full && G.Main.PatternCS == null)
					{
						G.Main.PatternCS = Global.Patient.Scans[index];
					}
					index++;
				}
				// Each spine type falls back to the other's pattern, so if any pattern was found
				// both are set.
				if (G.Main.PatternCS == null)
				{
					G.Main.PatternCS = G.Main.PatternFS;
				}
				if (G.Main.PatternFS == null)
				{
					G.Main.PatternFS = G.Main.PatternCS;
				}
			}
			RedrawScans();
		}, "UpdateScans");
	}

	/// <summary>
	/// Fires when the MainPage is loaded, if needed log in.
	/// </summary>
	private void ContentPage_Loaded(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			lGateVersion.Text = LoginFlow.VersionText();

			// These are separate checks, not an else. The second runs only while no user is signed
			// in.
			if (Global.Settings.UserID != Guid.Empty)
			{
				// Already logged in, hide the gate
				SetGate(visible: false, checking: false);
				SetMenusEnabled(true);
			}

			if (Global.Settings.UserID == Guid.Empty)
			{
				using (DBHelper.NewScope())
				{
					DBHelper.SQLite.CommandText = "SELECT ROMSchemaVersion FROM localDetails";
					DBHelper.SQLite.ExecuteReader();
					if (DBHelper.ReaderSQLite.Read()) {
						Global.Settings.ROMSchemaVersion = DBHelper.ReaderSQLite.GetString("ROMSchemaVersion") ?? "";
					}
					DBHelper.ReaderSQLite.Close();
				}
				// If an update is being applied, sign-in is skipped entirely.
				if (await Updater.CheckForUpdatesAsync()) {
					// Don't log in yet; update is being handled
					return;
				}
				if (await Login())
				{
					await RunPostLoginAsync();
				}
			}
		}, "ContentPage_Loaded");
	}

	/// <summary>
	/// Runs after a successful login.
	/// </summary>
	private async Task RunPostLoginAsync()
	{
		await Global.SafeWait(GetType().Name, async () =>
		{
			// A user with no clinic is sent through the welcome choices first. Quit, a failed
			// clinic creation and the old-cloud option all close the app.
			if (Global.Settings.ClinicID == Guid.Empty)
			{
				WelcomePopup wp = new WelcomePopup();
				await ShowPopupSafeAsync(wp);
				await Task.Delay(1);
				if (wp.Action == WelcomePopup.WelcomeAction.Quit)
				{
					Close();
					return;
				}
				else if (wp.Action == WelcomePopup.WelcomeAction.EnterNewInfo)
				{
					// Settings are loaded before the clinic is created, so the new ID and
					// ClinicRef land in the freshly loaded settings.
					await Global.LoadSettings(true);
					Global.Settings.ClinicID = await Global.API.AddClinic(new RenbeNex.Application.Contracts.ClinicImportDto("System", 0, "", "", "", "", "", "", "", 0, "", "", "", "", "", "", false));
					if (Global.Settings.ClinicID != Guid.Empty)
					{
						Global.Settings.ClinicRef = (await Global.API.GetUserAsync()).ClinicRef;
						await ShowSetupAsync(true);
					}
					else
					{
						Close();
						return;
					}
				}
				else if (wp.Action == WelcomePopup.WelcomeAction.ImportOldCloud)
				{
					await DisplayAlertAsync("Information", "Please contact Ralmetra support at (555) 555-0100 to migrate your old cloud data to the new system. The migration process is now handled by our support team.", "OK");
					Close();
					return;
				}
			}
			ReturnToMain();
			await Task.Delay(1);
			await Global.LoadSettings(false);
			// Clinic setup is forced while the clinic name is blank, except in screening and demo
			// modes.
			if (!Global.Screening && !Global.Demo && string.IsNullOrWhiteSpace(Global.Settings.ClinicName))
			{
				await ShowSetupAsync(true);
			}
			// A saved sort is restored only if it names a column and has a direction.
			if (Global.Settings.RecoupSortIndex >= 0 && Global.Settings.RecoupSortOrder != 0)
			{
				G.Main.PendingRecoupSort = new Maui.DataGrid.SortData(Global.Settings.RecoupSortIndex, (Maui.DataGrid.SortingOrder)Global.Settings.RecoupSortOrder);
			}
			switch (Global.Settings.HomeScreenView)
			{
				case ViewType.Delta:
					CheckedMenuItem_Clicked(mViewLinesDelta, null);
					break;
				case ViewType.Left:
					CheckedMenuItem_Clicked(mViewLinesLeft, null);
					break;
				case ViewType.Right:
					CheckedMenuItem_Clicked(mViewLinesRight, null);
					break;
				case ViewType.DT:
					CheckedMenuItem_Clicked(mViewLinesDT, null);
					break;
				case ViewType.BarDelta:
					CheckedMenuItem_Clicked(mViewBarGraphDelta, null);
					break;
				case ViewType.BarDT:
					CheckedMenuItem_Clicked(mViewBarGraphDT, null);
					break;
			}
			UpdateRecoup();
			UpdateText();
			G.Main.TScanners?.Start();

			lStatType.Text = PelriVanStats.NameOf(Global.Settings.StatType);
			btnStatType.IsVisible = lStatType.IsVisible = Global.Settings.ShowStats;

			if (!Global.Demo)
			{
				// A missing setting reads as -1, and then no upload is started.
				if (int.TryParse(DBSQLite.GetSetting("Last22UploadSysID", "-1"), out int last22UplaodSysID) && last22UplaodSysID != -1) {
					Start22Upload();
				}
			}
			// The database sync does not start while the older-database upload is running.
			if (!G.Main.WorkerDBSync.IsBusy && !Global.Velbevio22Upload & !Global.Demo)
			{
				G.Main.WorkerDBSync.RunWorkerAsync();
			}
			if (!Global.Demo && !Global.Screening && G.Main.TDBSync != null)
			{
				G.Main.TDBSync.Start();
				// Runs one sync tick now, without waiting for the first timer interval.
				TDBSync_Tick(null, null);
			}

			await ShowWait(false);

			await Task.Delay(1);
			// Scanner settings are imported from the registry only on first run, before the
			// scanners are initialised.
			if (DBHelper.FirstRun)
			{
				LoadOldScanners();
			}
			Scanner.Init();
		}, "RunPostLoginAsync");
	}

	private static void LoadOldScanners()
	{
		// Load Old Scanner Serial Numbers from Registry
#if WINDOWS
		using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Ralmetra\Scanners"))
		{
			string[] subKeyNames = key.GetSubKeyNames();
			foreach (string subKeyName in subKeyNames)
			{
				// Only subkeys named with a numeric serial are imported. A port of "None" marks a
				// scanner with no port and is skipped.
				if (uint.TryParse(subKeyName, out uint serial))
				{
					string port = (string)key.CreateSubKey($"{serial}").GetValue("Port", "None");
					if (port != "None")
					{
						using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey($"{serial}"))
						{
							bool Exists = false;
							for (int index = 0; index < Global.Scanners.Count && !Exists; index++)
							{
								// A serial already in the scanner list is not added a second time.
								Exists |= Global.Scanners[index].Serial == serial;
							}
							if (!Exists)
							{
								Scanner.AddSerialScanner(serial, port);
								string? adjDateTime = (string?)key.CreateSubKey($"{serial}").GetValue("adjDateTime");
								if (adjDateTime != null)
								{
									try
									{
										// A missing adjustment value throws and the rest are
										// skipped. Values written before the failure stay saved.
										DBSQLite.SetSetting($"Scanner{serial}SF0Adj", subKey.GetValue("SF0adj").ToString());
										DBSQLite.SetSetting($"Scanner{serial}SF2Adj", subKey.GetValue("SF2adj").ToString());
										DBSQLite.SetSetting($"Scanner{serial}OS0Adj", subKey.GetValue("OS0adj").ToString());
										DBSQLite.SetSetting($"Scanner{serial}OS1Adj", subKey.GetValue("OS1adj").ToString());
										DBSQLite.SetSetting($"Scanner{serial}OS2Adj", subKey.GetValue("OS2adj").ToString());
										DBSQLite.SetSetting($"Scanner{serial}AdjDateTime", adjDateTime);
									}
									catch
									{
									}
								}
							}
						}
					}
				}
			}
		}
#endif
	}

	private void SetGate(bool visible, bool checking, string status = "", string error = "")
	{
		MainPageViewModel vm = (MainPageViewModel)BindingContext;
		vm.ShowLoginGate = visible;
		// While the gate is visible it shows either the checking state or the signed-out state,
		// never both. When it is hidden, both are false.
		vm.GateChecking = visible && checking;
		vm.GateSignedOut = visible && !checking;
		vm.GateStatus = status;
		vm.GateError = error;
		vm.GateErrorVisible = error.Length > 0;
		vm.GateButtonsEnabled = true;
	}
}
