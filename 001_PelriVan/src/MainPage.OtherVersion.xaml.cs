/*
 * Turns text lines from the scanners into stored measurements and chart redraws, and drives the
 * page's menus, keyboard shortcuts, patient navigation and setup dialog. A scanner event queues
 * ShowText on the application dispatcher. ShowText logs the raw line, parses lines that start with
 * V or R into CollectedData, and in demo mode swaps in a fixed reading in rotation. Outside
 * screening it stores a statistics row, then adds the reading to the view model's BigSkinList and
 * invalidates the canvases for its test type. Most members read and write the static Global and G
 * state (current patient, settings, flags), so the order of calls decides which patient and
 * settings they see.
 */
using CommunityToolkit.Maui.Views;

using Flurl.Http;

using Microsoft.Maui.Controls;

using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

using System.ComponentModel;
using System.Diagnostics;


using Maui.DataGrid;
using RenbeNex.Application.Contracts;

namespace PelriVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MainPage : ContentPage, INotifyPropertyChanged
{
	#region BLE Events

	/// <summary>
	/// Linear search by exact string equality over the picker's items; a missing color and an empty
	/// list both return 0, which looks the same as a match on the first item.
	/// </summary>
	private int SkinColorSelectedIndex(string skincolor)
	{
		for (int i=0; i < PickerSkinColor.Items.Count; i++)
		{
			if (PickerSkinColor.Items[i] == skincolor) return i;
		}
		return 0;
	}

	/// <summary>
	/// Dispatch queues the async ShowText on the application dispatcher and returns at once, so
	/// several received lines can be waiting and are handled in the order they were queued.
	/// </summary>
	void MainPage_BLEClassicScanner_DataReceived(object sender, ContactTracingStandard.Data_EventArgs e)
	{
		Application.Current.Dispatcher.Dispatch(async () => await ShowText(e.Data));
	}


	/// <summary>
	/// Same path as the classic scanner: the serial scanner's data also ends in ShowText on the
	/// dispatcher.
	/// </summary>
	void MainPage_BLESerialScanner_DataReceived(object sender, ContactTracingStandard.Data_EventArgs e)
	{
		Application.Current.Dispatcher.Dispatch(async () => await ShowText(e.Data));
	}


	/// <summary>
	/// Statistics are reset before the current patient is reloaded, so LoadPat starts from empty
	/// stats; the wait indicator brackets both steps.
	/// </summary>
	async Task UpdateForm()
	{
		await ShowWait(true);
		await ResetStats();
		await LoadPat(Global.Patient.PatID, default);
		await ShowWait(false);
	}

	/// <summary>
	/// Builds one statistics row from the current patient, operator and customer plus the reading's
	/// series, maximum and test type (the enum stored as int), inserts it, then reloads the
	/// patient's statistics so the new row shows.
	/// </summary>
	private async Task FillStats(CollectedData d)
	{
		new StatisticsEntity()
		{
			Patient_ID = Global.Patient.PatID,
			TestSerieItem = d.Measurement_Series,
			ChartItem = d.Measurement_Max,
			ChartValue = (int)d.Test_Type,
			OpperatorID = Global.Settings.UserID,
			Customer_ID = Global.Customer.ID
		}.Insert();

		await LoadStats(Global.Patient.PatID);
	}
	#endregion

	public async Task ShowText(string s)
	{
		// The untrimmed line is logged with a timestamp before any filtering, so every received
		// line is recorded, including those that are not parsed below.
		await App.MainContext.AddAsync(new NewTriageManagerContext.AfterAcquireObject { ObjTimeStamp = DateTime.Now, ObjName = s });
		s = s.Trim();

		// The test is case-sensitive and runs on the trimmed text; any other line stops after the
		// log entry.
		if (s.StartsWith("V") || s.StartsWith("R"))
		{
			CollectedData z = new(s);

			// Demo code
			if (Global.Demo)
			{
				// zDemoPhase cycles 1→2→3→4→1, replacing the parsed reading with the matching
				// fixed line; any other value keeps the real reading and leaves the phase
				// unchanged.
				switch (zDemoPhase)
				{
					case 1:
						z = new("(06409;1;146;3174;-5297;-3627;4803;6091;5068;4996;0;0;0;0;102;1454695548;)");
						zDemoPhase = 2;
						break;
					case 2:
						z = new("(06409;1;146;2808;-2300;-1421;0;0;0;0;0;0;0;0;102;1454695553;)");
						zDemoPhase = 3;
						break;
					case 3:
						z = new("(06409;1;146;320;804;6300;5950;2589;0;0;0;0;0;0;102;1454695585;)");
						zDemoPhase = 4;
						break;
					case 4:
						z = new("(06409;1;146;194;806;6280;5894;2544;0;0;0;0;0;0;102;1454695595;)");
						zDemoPhase = 1;
						break;
				}
			}
			
			// In screening mode no statistics row is written, but the reading is still added to
			// the list and the charts are redrawn.
			if (!Global.Screening)
				await FillStats(z);
			
			// Both branches add the reading; the test type only decides which canvases are
			// invalidated. ResponseTime2point redraws DT and DTRaw, every other type redraws the
			// six s-canvases.
			switch ((StatisticsType)z.Test_Type)
			{
				case StatisticsType.ResponseTime2point:
					await ((MainPageViewModel)BindingContext).BigSkinList.AddAsync(z);
					DT.InvalidateSurface();
					DTRaw.InvalidateSurface();
					break;
				default:
					await ((MainPageViewModel)BindingContext).BigSkinList.AddAsync(z);
						s8Week.InvalidateSurface();
						sLeft.InvalidateSurface();
						sRight.InvalidateSurface();
						sDelta.InvalidateSurface();
						sDT.InvalidateSurface();
						sDTRaw.InvalidateSurface();
					break;
			}
		}
	}

	/// <summary>
	/// Copies the configured COM port onto each SerialScanner in Global.Scanners; entries of other
	/// types fail the as-cast and are skipped.
	/// </summary>
	private static void UpdateSerialScanner()
	{
		foreach(var u in Global.Scanners)
		{
			SerialScanner ss = u as SerialScanner;
			if (ss != null)
			{
				ss.Port = Global.Settings.ComPort;
			}
		}
	}

	/// <summary>
	/// The paint arguments and canvas are not used; painting only refreshes the statistic label and
	/// reloads statistics through updateStatik.
	/// </summary>
	private async void OnPaintAll(object sender, SKPaintSurfaceEventArgs e)
	{
		updateStatik();
	}

	/// <summary>
	/// Order: store the new stat type, refresh the label and stats with it, then persist the
	/// settings.
	/// </summary>
	public void UpdateStats(int pStatType, int pItem)
	{
		Global.Settings.StatType = pStatType;
		updateStatik();
		Global.SaveSettings();
	}
	/// <summary>
	/// Sets the label from the stored stat type. LoadStats runs only for a loaded patient with a
	/// non-empty id and is not awaited, so this returns before the statistics finish loading.
	/// </summary>
	public void updateStatik()
	{
		lStatType.Text = PelriVanStats.NameOf(Global.Settings.StatType);
		if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty) LoadStats(Global.Patient.PatID);
	}

	/// <summary>
	/// async void because it is an event handler; the wait indicator is shown for the whole of
	/// ProcessScChart.
	/// </summary>
	private async void scChartOnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
	{
		await ShowWait(true);
		await ProcessScChart(e);
		await ShowWait(false);
	}

	#region About and User manual

	/// <summary>
	/// Each menu handler creates a new popup instance and awaits it, so closing the popup ends the
	/// handler.
	/// </summary>
	private async void MenuItem_About_Clicked(object sender, EventArgs e)
	{
		About zAboutPopup = new();
		await this.ShowPopupAsync(zAboutPopup);
	}

	private async void MenuItem_UserManual_Clicked(object sender, EventArgs e)
	{
		UserManual zUserManual = new();
		await this.ShowPopupAsync(zUserManual);
	}

	private async void MenuItem_KeyboardManual_Clicked(object sender, EventArgs e)
	{
		KeyboardManual KeyboardManual = new();
		await this.ShowPopupAsync(KeyboardManual);
	}

	private async void MenuItem_Newsfeed_Clicked(object sender, EventArgs e)
	{
		Newsfeed zNewsfeed = new();
		await this.ShowPopupAsync(zNewsfeed);
	}

	#endregion

	#region Add Patient
	/// <summary>
	/// Loads a patient only when the popup returns a non-empty Guid; a cancelled popup or any other
	/// result leaves the current patient in place.
	/// </summary>
	public async void PatientRecordsScreen(object sender, EventArgs e)
	{
		PatientRecord xPatRecords = new();
		if ((await this.ShowPopupAsync(xPatRecords)) is Guid id && id != Guid.Empty)
		{
			await ShowWait(true);
			await LoadPat(id);
			await ShowWait(false);
		}
	}


	/// <summary>
	/// The button stays disabled while the popup is open, so a second click cannot open another
	/// one; finally re-enables it even when an exception is thrown.
	/// </summary>
	private async void BtnVeldtest_Clicked(object sender, EventArgs e)
	{
		BtnVeldtest.IsEnabled = false;
		try
		{
			VeldtestPopup ShowBaPopup = new();
			bool Result = false;
			// Dismissing by tapping outside counts as cancel, so Result stays false and nothing is
			// changed.
			bool Cancel = (await this.ShowPopupAsync(ShowBaPopup)).WasDismissedByTappingOutsideOfPopup;
			if (!Cancel)
			{
				if (ShowBaPopup.Accepted)
				{
					// Result records whether the picked skin color differs from the patient's
					// current one. Only the accepted path stores the color and resets the
					// statistics below.
					Result = ShowBaPopup.slSkinColor.SelectedItem.ToString() != Global.Patient.SkinColor;
				}
			}
			ShowBaPopup.Dispose();
			if (Result)
			{
				Global.Patient.SkinColor = ShowBaPopup.slSkinColor.SelectedItem.ToString();
				// ResetStats is not awaited, so the handler re-enables the button while the reset
				// may still be running.
				ResetStats(true);
			}
		}
		finally
		{
			BtnVeldtest.IsEnabled = true;
		}
	}

	private async void BtnStat_Clicked(object sender, EventArgs e)
	{
		// Opens the statistics popup for the patient currently in Global.Patient.
		await ShowStatsPopup(Global.Patient.PatID);
	}
	#endregion

	// Info Screen

	public void CheckedMenuItem_Clicked(object sender, EventArgs e)
	{
		// Menu items share this handler; the sender decides which chart view becomes visible.
		updateMenuChecks(sender);
	}

	/// <summary>
	/// Resets menu text colors, then highlights the sender and sets a fixed visibility set; only
	/// the first matching branch runs because each one returns. An unmatched sender only gets the
	/// first three steps. Bar-graph branches hide hvscroll and leave wsLeft and wsRight as they
	/// were.
	/// </summary>
	public void updateMenuChecks(object sender)
	{
		MenuRef.SetMenuTextColor();
		// The container shows when any of the three panels has children, whichever view is picked.
		s8WeekContainer.IsVisible = (wsResponseTime.ChildElements.Count > 0) || (wsVelocity.ChildElements.Count > 0) || (wsStrength.ChildElements.Count > 0);
		// The response-time panel shows only for the two bar-graph views of Delta and DT.
		wsResponseTime.IsVisible = (sender == mViewBarGraphDelta) | (sender == mViewBarGraphDT);

		if (sender == mViewLinesDelta)
		{
			mViewLinesDelta.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = false;
			wsDelta.IsVisible = true;
			wsLeft.IsVisible = false;
			wsRight.IsVisible = false;
			wsDTRaw.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = true;
			return;
		}
		if (sender == mViewLinesLeft)
		{
			mViewLinesLeft.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = false;
			wsLeft.IsVisible = true;
			wsRight.IsVisible = false;
			wsDelta.IsVisible = false;
			wsDTRaw.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = true;
			return;
		}
		if (sender == mViewLinesRight)
		{
			mViewLinesRight.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = false;
			wsRight.IsVisible = true;
			wsLeft.IsVisible = false;
			wsDelta.IsVisible = false;
			wsDTRaw.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = true;
			return;
		}
		// lijnzichtDTclicht
		if (sender == mViewLinesDT)
		{
			mViewLinesDT.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = true;
			wsDelta.IsVisible = false;
			wsLeft.IsVisible = false;
			wsRight.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = true;
			return;
		}
		if (sender == mViewBarGraphDelta)
		{
			mViewBarGraphDelta.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = false;
			wsDelta.IsVisible = true;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = false;
			return;
		}
		if (sender == mViewBarGraphDT)
		{
			mViewBarGraphDT.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = true;
			wsDelta.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = false;
			return;
		}
		if (sender == mViewBarGraphDTRaw)
		{
			mViewBarGraphDTRaw.BackgroundColor = Colors.WhiteSmoke;
			// DT is invalidated before it is hidden, and the raw DT panel replaces it.
			wsDT.InvalidateSurface();
			wsDT.IsVisible = false;
			wsDTRaw.IsVisible = true;
			wsDelta.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = false;
			hvscroll.IsVisible = false;
			return;
		}
		if (sender == mViewStats)
		{
			mViewStats.BackgroundColor = Colors.WhiteSmoke;
			wsDT.IsVisible = false;
			wsDelta.IsVisible = false;
			wvStatsRecoup.IsVisible = false;
			wvStatsAll.IsVisible = true;
			hvscroll.IsVisible = false;
			return;
		}
	}

	/// <summary>
	/// Navigation starts from scStat's patient id, not Global.Patient; with no scStat or no next
	/// patient nothing happens.
	/// </summary>
	private async void MItm_ShiftNext_Clicked(object sender, EventArgs e)
	{
		if (Global.scStat == null) return;
		Patient patient = await Global.DetermineNext(Global.scStat.Patient_ID, PatientMoveLoc.Next);
		if (patient == null) return;

		await ShowWait(true);
		await LoadPat(patient.PatID, patient.LastUpdate);
		await ShowWait(false);
	}

	/// <summary>
	/// Same as ShiftNext but asks DetermineNext for the previous patient.
	/// </summary>
	private async void MItm_ShiftBack_Clicked(object sender, EventArgs e)
	{
		if (Global.scStat == null) return;
		Patient patient = await Global.DetermineNext(Global.scStat.Patient_ID, PatientMoveLoc.Previous);
		if (patient == null) return;

		await ShowWait(true);
		await LoadPat(patient.PatID, patient.LastUpdate);
		await ShowWait(false);
	}

	/// <summary>
	/// The percentage is computed from Global.SkinColor but labelled with the patient's own
	/// SkinColor. The result is split on ';' with part 0 as relative and part 1 as absolute, so
	/// "12;34" gives "&lt;color&gt; 12% Rel 34% Abs".
	/// </summary>
	private void tapDergedSkinPercent_Tapped(object sender, TappedEventArgs e)
	{
		if (Global.Patient == null || Global.DeRGeD == null) return;
		var zSkinColor = Global.SkinColor;
		var zPercentString = Global.DeRGeD.CalcImpPercentage(zSkinColor);
		if (zPercentString == null) return;
		var z = zPercentString.Split(";");
		tapDergedSkinPercent.ToolTip = $"{Global.Patient.SkinColor} {z[0]}% Rel {z[1]}% Abs";
	}

	#region -code voor keys-

	/// <summary>
	/// Walks the top-level submenus. Function keys F5–F12 find an item by text prefix, attach its
	/// handler, set a MenuArgs parameter and call the handler directly, then set i past the end so
	/// the outer loop stops. Other keys build or trim the submenu's ID and return it through
	/// e.SetResult.
	/// </summary>
	private void OnKeyDown(object? sender, KeyPressEventArgs e)
	{
		try
		{
            Debug.WriteLine($"Key :{e.Key} Control:{e.Control} Shift:{e.Shift} Alt:{e.Alt}");
            AddDebugLog($"Key :{e.Key} Control:{e.Control} Shift:{e.Shift} Alt:{e.Alt}");

            const string BacksSpace = "\b";
			for (int i = 0; i < mnuBar.Children.Count; i++)
			{
				if (!mnuBar.IsEnabled) break;
				MenuFlyoutSubItem? mnu = mnuBar.Children[i] as MenuFlyoutSubItem;
				if (mnu == null) continue;
				try
				{
					Debug.WriteLine($"Menu: {mnu.Text}");
					AddDebugLog($"Menu: {mnu.Text}");
					// The item loop ends only through a break on a function-key match; every other
					// item reaches the final continue.
					foreach (var it in mnu)
					{
						var mnuitem = it as MenuFlyoutItem;
						Debug.WriteLine($"{it.Text}");
						if (e.Key == "F5" && mnuitem != null && mnuitem.Text.StartsWith("Update Customer Recoup"))
						{
							mnuitem.Clicked += UpdateCustomerRecoupHandler;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// run update for data acquisition overview
							UpdateCustomerRecoupHandler(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F12" && mnuitem != null && mnuitem.Text.StartsWith("Load/Send data via PortableMode"))
						{
							mnuitem.Clicked += DataTransportHandler;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// run data send for acquisitions that have not yet been send to the online system
							DataTransportHandler(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F6" && mnuitem != null && mnuitem.Text.StartsWith("Show logfile"))
						{
							mnuitem.Clicked += MnuTest_Logfile_Clicked;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							//open logfile, nb handler removes itself when called
							MnuTest_Logfile_Clicked(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F7" && mnuitem != null && mnuitem.Text.StartsWith("Show account"))
						{
							mnuitem.Clicked += LogInUser;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// open the modal for login
							LogInUser(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F8" && mnuitem != null && mnuitem.Text.StartsWith("Serial monitor"))
						{
							// F8 does not attach a handler; the MenuArgs goes in as the event
							// argument instead.
							mi_TestSend_Clicked(null, new MenuArgs(mnuitem, new object[] { this, e }));// define command locally
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F9" && mnuitem != null && mnuitem.Text.StartsWith("Configure Serial Scanner"))
						{
							mnuitem.Clicked += mi_ManSettings_Clicked;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// configure the serial settings
							mi_ManSettings_Clicked(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F10" && mnuitem != null && mnuitem.Text.StartsWith("Clinic Details"))
						{
							mnuitem.Clicked += mi_Clinicdetails_Clicked;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// open the clinic details
							mi_Clinicdetails_Clicked(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else if (e.Key == "F11" && mnuitem != null && mnuitem.Text.StartsWith("Change Clinic/User"))
						{
							mnuitem.Clicked += mi_Setup_Clicked;
							mnuitem.CommandParameter = new MenuArgs(mnuitem, new object[] { this, e });
							// open the setup modal
							mi_Setup_Clicked(mnuitem, null);
							i = mnuBar.Children.Count;
							break;
						}
						else continue;
					}

					// A plain O shows the current submenu and stops the whole scan.
					if (!e.Control && e.Key == "O") { mnu.IsVisible = true; mnu.Show();  break; }

					if (!e.Control)
					{
						if (e.Key.Length == 1)
						{
							// Finds an item whose text starts with '&' plus the key, ignoring
							// case. For example key "s" matches "&Save", and LookupItem then gets
							// "Save" with the '&' removed.
							string? fe = mnu?.FlyoutItems?.FirstOrDefault(m => m?.Text?.Length > 1 && m.Text.StartsWith("&" + e.Key, StringComparison.CurrentCultureIgnoreCase))?.Text;
							Debug.WriteLine($"defined: {fe} in {mnu?.Text}");
							AddDebugLog($"defined: {fe} in {mnu?.Text}");
							// Because of the || the block runs whenever any item matched.
							if (fe != null || fe?.Length > 1)
							{
								MenuFlyoutItem? mn = mnu?.LookupItem(mnu.Text, fe[1..]);
								if (mn != null)
								{
									mn.IsVisible = true;
									mn.Clicked += isVisibleTimer;
									mn.CommandParameter = new MenuArgs(mnu, new object[] { this, e });
									//command cannot be set on keyaccelerator as it is readonly.
									isVisibleTimer(mn, null);                      // used on  keyaccelerators
								}
							}
						}
						// Backspace without Control returns the submenu ID minus its last
						// character and ends the scan.
						if (e.Key == BacksSpace)
						{
							if (mnu != null && mnu.ID.Length > 0) e.SetResult(mnu.ID[..^1]);
							break;
						}
						// Without Control, continue skips the i reset after the catch, so every
						// submenu is checked in turn.
						continue;
					}

					// rest is with cntrl and shift ,alt , combi

					// shift is always capital
					// establish what the first 3 characters of each menu are?  then link to following characters ;
					// allow for chords and capitals;


					int cnt = e.Key.Length;
					// "S-a" without Shift held gives "S-A", and with Shift gives "A"; a single key
					// with Shift, such as "b", gives "S-B". Execution then falls through to the ID
					// checks below.
					if (cnt > 1 && e.Key.StartsWith("S-")) e.SetResult((e.Shift ? "" : "S-") + e?.Key?.ToUpper()[cnt - 1]);
					else if (e.Shift && cnt == 1) e.SetResult("S-" + e?.Key?.ToUpper());
					else if (e.Key == BacksSpace && mnu != null && mnu.ID.Length == 1) { e.SetResult(""); continue; }
					else if (e.Key == BacksSpace)
					{
						if (mnu != null && mnu.ID.Length > 0)
						{
							e.SetResult(mnu.ID[..^1]);
							break;
						}

						continue;
					}

					// Index 0 is excluded, so this runs only when the key appears past the ID's
					// first character. mfe is the last item's last character when that item starts
					// with the same letter as the submenu, otherwise its first character. The
					// first item ending with mfe adds its whole text; one starting with it adds
					// only that letter.
					if (mnu != null && mnu.ID.LastIndexOf(e.Key) > 0)
					{
						// in case no text was written to the menu , scan menu text and fill id.
						string id = e.Key;
						string mfe = mnu.MenuFlyout.Items.LastOrDefault()?.Text[0]?.ToString() == mnu.Text[0]?.ToString() ?
							mnu.MenuFlyout.Items.LastOrDefault()?.Text[^1]?.ToString() :
								mnu.MenuFlyout.Items.LastOrDefault()?.Text[0]?.ToString();
						foreach (var m in mnu.MenuFlyout.Items)
						{
							if (mfe == m.Text[^1]?.ToString())
							{
								id += m.Text;
								break;
							}
							else if (mfe == m.Text[0]?.ToString())
							{
								id += m.Text[0];
								break;
							}
						}
						if (mnu != null) mnu.ID = id;
						continue;
					}
					// A non-empty ID without the key past position 0 skips this submenu, and
					// continue also skips the i reset.
					if (mnu != null && mnu.ID.Length > 0) continue;
					if (mnu != null && mnu.ID.Length == 0)
					{
						// in case no text was written to the menu , scan menu text and fill id.
						string id = e.Key;
						foreach (var m in mnu.MenuFlyout.Items)
						{
							if (e.Key == m.Text[^1]?.ToString())
							{
								id += m.Text;
								break;
							}else if (e.Key == m.Text[0]?.ToString())
							{
								id += m.Text[0];
								break;
							}
						}
						mnu.ID = id;
					} 
				}
				catch (Exception x)
				{
					Debug.WriteLine($"{x}");
					AddDebugLog($"{x}");
				}
				// Reached after a normal end of the try or a caught exception, and it stops the
				// outer loop; paths that continue never reach it.
				i = mnuBar.Children.Count;

			}
		}
		catch (Exception z)
		{
			Debug.WriteLine($"{z}");
			AddDebugLog($"{z}");
		}
	}

	#endregion

    /// <summary>
    /// Fails at once when the BindingContext is not a MainPageViewModel. Otherwise it converts the
    /// stored start and end settings to dates with the time part dropped and passes them to the
    /// overload with the view model.
    /// </summary>
    public void UpdateRecoup()
    {
        var bindingContext = BindingContext as MainPageViewModel;
        if (bindingContext == null) throw new Exception("BindingContext is niet ingesteld");
		UpdateRecoup(CollectedData.dateTime(Global.Settings.DT_StartDate).Date,
            CollectedData.dateTime(Global.Settings.DT_EndDate).Date,
            bindingContext);
	}

	#region Other-version members moved here from the built MainPage pieces (kept out of the build)

    /// <summary>
    /// Runs inside Global.SafeWait. TMOS is stopped while the setup popup is open and restarted at
    /// the end only if it was enabled before. With Init only the recoup space is initialised.
    /// Otherwise settings are applied, then either the main window is replaced when setup asks for
    /// a restart, or ports are restarted.
    /// </summary>
    async Task ShowSetupAsync(bool Init)
    {
        await Global.SafeWait(GetType().Name, async () =>
        {
            bool tMOS = G.Main.TMOS.Enabled;
            bool res = false;
            if (tMOS) G.Main.TMOS.Stop();
            Setup p = new Setup(Init);
            await ShowPopupSafeAsync(p);
            res = p.RestartResult;
            if (!Init)
            {
                ApplySettings();
                MenuBarVisible();
                UpdatePatient(false);
                if (res)
                {
                    // restart program
                    G.Main.MainWindow.Close();
                    G.Main.MainWindow = CreateWindow();
                }
                else
                {
                    Setup.FirstTimeStart = true;
                    await Port.StartPorts();
                }
            }
            // Runs on both the Init and non-Init paths, after any window replacement, using the
            // current G values.
            Global.InitRecoupSpace(G.Main.SuiteSize, G.Settings.RecoupSuites, G.Main.ScreenDensity, G.Main.SuiteLabel);
            if (tMOS) G.Main.TMOS.Start();
        },"ShowSetupAsync");
    }

        /// <summary>
        /// The first checked view item in this fixed order sets G.Main.View, and Unknown is used
        /// when none is checked. For the spine, full spine wins over cervical. When neither is
        /// checked, ScreenScan and ScanSpineType keep their previous values.
        /// </summary>
        private void UpdateView()
        {

            Global.Safe(GetType().Name, async () =>
            {
                if (GetCheckedMenuItem(mViewPre))
                {
                    G.Main.View = ViewType.Pre;
                }
                else if (GetCheckedMenuItem(mViewPost))
                {
                    G.Main.View = ViewType.Post;
                }
                else if (GetCheckedMenuItem(mViewPreWhenPost))
                {
                    G.Main.View = ViewType.PreWhenPost;
                }
                else if (GetCheckedMenuItem(mViewLinesDelta))
                {
                    G.Main.View = ViewType.LinesDelta;
                }
                else if (GetCheckedMenuItem(mViewLinesLeft))
                {
                    G.Main.View = ViewType.LinesLeft;
                }
                else if (GetCheckedMenuItem(mViewLinesRight))
                {
                    G.Main.View = ViewType.LinesRight;
                }
                else if (GetCheckedMenuItem(mViewLinesDT))
                {
                    G.Main.View = ViewType.LinesDT;
                }
                else if (GetCheckedMenuItem(mViewBarGraphDelta))
                {
                    G.Main.View = ViewType.BarDelta;
                }
                else if (GetCheckedMenuItem(mViewBarGraphDT))
                {
                    G.Main.View = ViewType.BarDT;
                }
                else
                {
                    G.Main.View = ViewType.Unknown;
                }

                if (GetCheckedMenuItem(mViewFullSpine))
                {
                    Global.ScreenScan = "31100003";
                    G.Main.ScanSpineType = SpineType.FullSpine;
                }
                else if (GetCheckedMenuItem(mViewCervicalSpine))
                {
                    Global.ScreenScan = "31100001";
                    G.Main.ScanSpineType = SpineType.Cervical;
                }
            });
        }

        #region Next/Prev patient

        /// <summary>
        /// FindIndex returns -1 when the current patient is not in AllPatients, and the range check
        /// then does nothing. The left arrow (found by reference equality of Source) steps back and
        /// wraps from 0 to the last index: with 3 patients, index 0 goes to 2. The other arrow
        /// steps forward, but on the last patient it calls LoadPatient(true) instead of wrapping.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                int id = Global.AllPatients.FindIndex(x => x.PatId == Global.Patient?.PatID) + 0;
                if ((id >= 0) && (id < Global.AllPatients.Count))
                {
                    if (((Image)sender).Source == Global.LeftArrow)
                    {
                        if (id == 0)
                            id = Global.AllPatients.Count - 1;
                        else
                            id--;
                        LoadPatient(Global.AllPatients[id].PatId, Global.AllPatients[id].LastUpdate);
                    }
                    else if (id == Global.AllPatients.Count - 1)
                    {
                        LoadPatient(true);
                    }
                    else
                    {
                        id++;
                        LoadPatient(Global.AllPatients[id].PatId, Global.AllPatients[id].LastUpdate);
                    }
                }
            });
        }

        #endregion

    /// <summary>
    /// Immutable patient row with init-only properties; the hand-written Deconstruct allows a
    /// tuple-style split into all sixteen values, in declaration order.
    /// </summary>
    private sealed record OldPatient
    {
        public long PatId { get; init; }
        public bool Local { get; init; }
        public string? LName { get; init; }
        public string? FName { get; init; }
        public string? UserId { get; init; }
        public string? Email { get; init; }
        public string? Listing { get; init; }
        public string? Frequency { get; init; }
        public string? Diagnosis { get; init; }
        public string? Symptoms { get; init; }
        public int ReEvalFreq { get; init; }
        public DateOnly? ReEvalDate { get; init; }
        public string? Doctor { get; init; }
        public string? Technician { get; init; }
        public string? Cssp { get; init; }
        public DateTime LastUpdate { get; init; }

        public void Deconstruct(out long PatId, out bool Local, out string? LName, out string? FName, out string? UserId, out string? Email, out string? Listing, out string? Frequency, out string? Diagnosis, out string? Symptoms, out int ReEvalFreq, out DateOnly? ReEvalDate, out string? Doctor, out string? Technician, out string? Cssp, out DateTime LastUpdate)
        {
            PatId = this.PatId;
            Local = this.Local;
            LName = this.LName;
            FName = this.FName;
            UserId = this.UserId;
            Email = this.Email;
            Listing = this.Listing;
            Frequency = this.Frequency;
            Diagnosis = this.Diagnosis;
            Symptoms = this.Symptoms;
            ReEvalFreq = this.ReEvalFreq;
            ReEvalDate = this.ReEvalDate;
            Doctor = this.Doctor;
            Technician = this.Technician;
            Cssp = this.Cssp;
            LastUpdate = this.LastUpdate;
        }
    }

    // WorkerDBSync_DoWork ran this after ConvertOldDatabase: a data store and a download route that
    // exist nowhere here. The current sync is TWorkerDBSync_Elapsed (MainPage.Sync).
    private async Task WorkerDBSync_DoWorkOtherVersion()
    {
            // The start of the download range is 30 days back when no scans are stored, otherwise
            // the newest stored scan time in local time minus one day. It is also saved in UTC as
            // LastScanSync.
            await Dependencies.MainDataStore.SyncWithAPI();

            DateTime sdt2;
            if (Dependencies.MainDataStore.Scans.Count == 0)
                sdt2 = DateTime.Now.AddDays(-30);
            else
                sdt2 = Dependencies.MainDataStore.Scans.Select(x => x.ScanDateTime).Max().ToLocalTime().AddDays(-1);
            Dependencies.SystemSettings.LastScanSync = sdt2.ToUniversalTime();

            DateTime edt2 = DateTime.Now;
            DateTime edt2l = DateTime.Now;
            //Decrement by a minute till no results to gradualize calls
            while ((edt2 - sdt2).TotalMinutes > 0 && edt2 == edt2l)
            {

                // Screening and Velbevio22Upload are checked on every pass and every patient, so an
                // upload start or a screening session halts the sync between requests.
                if (Global.Screening || Global.Velbevio22Upload)
                { return; }
                edt2l = edt2;
                edt2 = edt2.AddMinutes(-1);
                if (edt2 < sdt2)
                    edt2 = sdt2;
                // Asks for scans in the range sdt2 to edt2 for this system; dates are sent in the
                // sortable "s" format, which has no time zone. A null or empty reply leaves the
                // range as it is.
                var patients = await Global.APISync.Url("ManageData/Scans/Download")
                    .SetQueryParam("startDate", sdt2.ToString("s"))
                    .SetQueryParam("startDateOfEndRange", edt2.ToString("s"))
                    .SetQueryParam("systemID", Global.sysID)
                    .GetJsonAsync<FullPatientDataDto[]?>();
                if (patients != null && patients.Length > 0)
                {
                    foreach (var pt in patients)
                    {
                        if (Global.Screening || Global.Velbevio22Upload)
                        { return; }
                        // Patients in the reply that are not in the local store are skipped.
                        var pat = Dependencies.MainDataStore.Patients.FirstOrDefault(x => x.PatId == pt.PatId);
                        if (pat != null)
                        {
                            //patient in system
                            //modify scan list to only include missing scans.
                            var scanids = Dependencies.MainDataStore.Scans.Where(x => x.PatId == pat.PatId &&
                                x.Local == false);
                            foreach (var scan in scanids)
                                pt.Scans.Remove(scan.ScanId);
                            await Dependencies.MainDataStore.DownloadScansFromAPI(pat.PatId, pt.Scans);
                            // After each downloaded patient the start and LastScanSync move to
                            // edt2, so a stop for screening or an upload picks up from there.
                            sdt2 = edt2;
                            Dependencies.SystemSettings.LastScanSync = edt2.ToUniversalTime();
                        }
                    }
                }
                if (edt2 == DateTime.Now)
                    break;
            }
    }

	#endregion
}
