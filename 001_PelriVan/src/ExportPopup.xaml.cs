/*
 * Lets the user pick scans of the current patient and write them as a binary .TCE file through a
 * save dialog, or write every patient into a chosen folder. Both paths go through ExportPat, which
 * writes a fixed layout: the four-character tag, the patient's text fields, the re-evaluation date
 * and frequency, three break lists, a scan count, then one record per scan. Each handler and
 * writer runs its body inside Global.Safe. The _closing flag keeps the popup from closing twice,
 * and the key handler only acts while this popup is topmost.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using Maui.DataGrid;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace PelriVan;

public partial class ExportPopup : Popup
{
	/// <summary>
	/// Set before CloseAsync is awaited, so a key press and a button click arriving together close
	/// the popup only once.
	/// </summary>
	private
	Boolean _closing = false;
	/// <summary>
	/// One item per scan of Global.Patient, in the same order as Patient.Scans, so an index here is
	/// also an index into Scans; GetCheckedIndices and ExportPat rely on this.
	/// </summary>
	readonly List<ScanCheckItem> scanItems = new();

	public ExportPopup(List<ScanClass> selectedScans)
	{
		InitializeComponent();

		// With no current patient, the early return skips binding the list and showing the
		// all-patients button.
		if (Global.Patient == null)
			return;

		for (int i = 0; i < Global.Patient.Scans.Count; ++i)
		{
			// An empty selection checks every scan; otherwise only listed scans start checked,
			// e.g. 5 scans with an empty list gives 5 checked items.
			scanItems.Add(new ScanCheckItem(Global.Patient.Scans[i],
				selectedScans.Count == 0 || selectedScans.Contains(Global.Patient.Scans[i])));
		}

		cvScans.ItemsSource = scanItems;
		btnExportAllPatients.IsVisible = true;
	}

	readonly Plugin.Maui.KeyListener.KeyboardBehavior keyboardBehavior = new Plugin.Maui.KeyListener.KeyboardBehavior();

	private void Popup_Opened(object? sender, EventArgs e)
	{
		// Removing the handler before adding it means a repeated Opened still leaves only one
		// subscription, so one key press triggers one action.
		Global.Safe(GetType().Name, async () =>
		{
			// Subscribe to KeyUp
			keyboardBehavior.KeyUp -= OnKeyUp;
			keyboardBehavior.KeyUp += OnKeyUp;

			Behaviors.Add(keyboardBehavior);
		}, "Popup_Opened");
	}

	private void Popup_Closed(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Undoes what Popup_Opened attached, so the handler does not outlive the popup.
			keyboardBehavior.KeyUp -= OnKeyUp;
			Behaviors.Remove(keyboardBehavior);
		}, "Popup_Closed");
	}

	private void OnKeyUp(object? sender, Plugin.Maui.KeyListener.KeyPressedEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Keys meant for another popup stacked above this one are ignored here.
			if (!Global.IsTopmostPopup(this))
				return;

			// Enter, Y and NumPadEnter export every scan, not just the checked ones.
			if (args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Enter || args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Y
				|| args.Key == Plugin.Maui.KeyListener.KeyboardKeys.NumPadEnter)
			{
				args.Handled = true;
				BtnExportAll_Click(sender, EventArgs.Empty);
			}

			if (args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Escape)
			{
				args.Handled = true;
				BtnCancel_Click(sender, EventArgs.Empty);
			}
		}, "OnKeyUp");
	}

	/// <summary>
	/// Returns positions in scanItems, which equal positions in Patient.Scans, e.g. items 0 and 2
	/// of 3 checked gives [0, 2].
	/// </summary>
	private List<int> GetCheckedIndices()
	{
		List<int> indices = new();

		for (int i = 0; i < scanItems.Count; i++)
		{
			if (scanItems[i].IsChecked)
				indices.Add(i);
		}

		return indices;
	}

	private void BtnSelectAll_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			foreach (var item in scanItems)
				item.IsChecked = true;
		}, "BtnSelectAll_Click");
	}

	private void BtnSelectNone_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			foreach (var item in scanItems)
				item.IsChecked = false;
		}, "BtnSelectNone_Click");
	}

	private async void BtnExportSelected_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			await DoExport(all: false);
		}, "BtnExportSelected_Click");
	}

	private async void BtnExportAll_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			await DoExport(all: true);
		}, "BtnExportAll_Click");
	}

	private async Task DoExport(bool all)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (Global.Patient == null)
				return;

			// The name is LName, then "-" and UserID when that is not empty, then ".TCE"; LName
			// "A" with UserID "7" gives "A-7.TCE".
			string Filename = Global.Patient.LName;

			if (Global.Patient.UserID != "")
				Filename += "-" + Global.Patient.UserID;

			// The whole file is built in memory first, so the save dialog receives a complete
			// stream.
			MemoryStream ms = new MemoryStream();

			try
			{
				var backupWarnings = new List<string>();

				Filename += ".TCE";
				ExportPat(ms, all);

				// ExportPat leaves the position at the end; without rewinding, the saver would
				// read no bytes.
				ms.Seek(0, SeekOrigin.Begin);

				FileSaverResult result = await FileSaver.Default.SaveAsync(Filename, ms);

				if (result.IsSuccessful)
				{
					foreach (string str in backupWarnings)
						await (Global.AlertPage?.DisplayAlertAsync("Warning", str, "OK") ?? Task.CompletedTask);

					await (Global.AlertPage?.DisplayAlertAsync("Saved", "Saved to " + result.FilePath, "OK") ?? Task.CompletedTask);

					// The popup closes only after a successful save, so a cancelled save dialog
					// leaves it open for another try.
					if (!_closing)
					{
						_closing = true;
						await CloseAsync();
					}
				}
			}
			finally
			{
				ms?.Dispose();
			}
		}, "DoExport");
	}

	/// <summary>
	/// Asks for confirmation, asks for a folder, then writes one file per patient returned by
	/// GetPatients(""); a failure on one patient shows an error and the loop moves on to the next.
	/// </summary>
	private async void BtnExportAllPatients_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (!await (Global.AlertPage?.DisplayAlertAsync("Confirmation", "Are you sure you want to export all the patients?", "Yes", "No") ?? Task.FromResult<bool>(false)))
				return;

			FolderPickerResult result = await FolderPicker.Default.PickAsync();

			if (result.IsSuccessful)
			{
				string folderPath = result.Folder.Path;

				var patIDs = await Global.API.GetPatients("");

				for (int i = 0; i < patIDs.Count; i++)
				{
					PatientClass pat = new PatientClass(patIDs[i].PatId);

					try
					{
						string Filename = pat.LName;

						if (pat.UserID != "")
							Filename += "-" + pat.UserID;

						// Removes the characters \ / * : ? " < > | that Windows does not allow in
						// file names.
						Filename = StripSpecialChars(Filename);

						var path = Path.Combine(folderPath, Filename);

						// Existing names get a number appended with no separator: if "A-7.TCE"
						// exists, "A-70.TCE", "A-71.TCE" and so on are tried until one is free.
						if (File.Exists(path + ".TCE"))
						{
							int counter = 0;
							while (File.Exists(path + counter.ToString() + ".TCE"))
								counter++;

							path += counter.ToString();
						}

						path += ".TCE";

						// The path was chosen so that no file exists there, so OpenWrite creates a
						// new file rather than overwriting part of an old one.
						using (FileStream fs = File.OpenWrite(path))
						{
							ExportPat(fs, pat);
						}
					}
					catch (Exception)
					{
						await (Global.AlertPage?.DisplayAlertAsync("Error", "Error exporting " + pat.FName + " " + pat.LName + (pat.UserID != "" ? " - " + pat.UserID : ""), "OK") ?? Task.CompletedTask);
					}
				}

				await (Global.AlertPage?.DisplayAlertAsync("Done", "Done with export.", "OK") ?? Task.CompletedTask);
			}
		}, "BtnExportAllPatients_Click");
	}

	private async void BtnCancel_Click(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (!_closing)
			{
				_closing = true;
				await CloseAsync();
			}
		}, "BtnCancel_Click");
	}

	/// <summary>
	/// Writes one byte per char, the low 8 bits, with no length prefix; it is used for the
	/// four-byte file tag.
	/// </summary>
	static void WriteStream(Stream s, char[] c)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			for (int i = 0; i < c.Length; ++i)
				s.WriteByte((byte)c[i]);
		}, "WriteStream");
	}

	/// <summary>
	/// The numeric writers use BitConverter, which follows the machine's byte order.
	/// </summary>
	static void WriteStream(Stream s, UInt16 i)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(BitConverter.GetBytes(i), 0, 2);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, int i)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(BitConverter.GetBytes(i), 0, 4);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, string str)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			// A missing value is written as an empty string. The length prefix is a UInt16, so
			// longer strings are cut to fit and the field layout stays intact.
			str ??= "";
			if (str.Length > UInt16.MaxValue)
				str = str.Substring(0, UInt16.MaxValue);

			// The bytes are the UInt16 length and then one byte per UTF-16 unit, keeping only its
			// low 8 bits, so "Ab" becomes 02 00 41 62 on a little-endian machine.
			WriteStream(s, (UInt16)str.Length);
			byte[] buf = new byte[str.Length];
			for (int i = 0; i < str.Length; ++i)
				buf[i] = (byte)str[i];
			s.Write(buf, 0, buf.Length);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, DateTime dt)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			// ToBinary packs ticks and Kind into one 64-bit value, written as 8 bytes.
			s.Write(BitConverter.GetBytes(dt.ToBinary()), 0, 8);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, float f)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(BitConverter.GetBytes(f), 0, 4);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, UInt64 i)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(BitConverter.GetBytes(i), 0, 8);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, Guid i)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(i.ToByteArray(), 0, 16);
		}, "WriteStream");
	}

	static void WriteStream(Stream s, UInt32 i)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			s.Write(BitConverter.GetBytes(i), 0, 4);
		}, "WriteStream");
	}

	/// <summary>
	/// Packs three flags into one byte: bit 0 is Pre, bit 1 is Pat and bit 2 is Composite, so Pre
	/// with Composite gives 5.
	/// </summary>
	static void WriteStream(Stream s, bool Pre, bool Pat, bool Composite)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			byte by = 0;
			if (Pre)
				by++;
			if (Pat)
				by += 2;
			if (Composite)
				by += 4;
			s.WriteByte(by);
		}, "WriteStream");		
	}

	/// <summary>
	/// Writes the current patient with either all scans or only the checked ones; its field order
	/// must match the static overload byte for byte.
	/// </summary>
	void ExportPat(Stream s, bool all)
	{
		if (Global.Patient == null)
			return;

		Global.Safe(GetType().Name, async () =>
		{
			List<int> selected = GetCheckedIndices();

			WriteStream(s, new char[] { 'T', 'C', '1', '0' });
			WriteStream(s, Global.Patient.LName);
			WriteStream(s, Global.Patient.FName);
			WriteStream(s, Global.Patient.UserID);
			WriteStream(s, Global.Patient.Email);
			WriteStream(s, Global.Patient.Listing);
			WriteStream(s, Global.Patient.Symptoms);
			WriteStream(s, Global.Patient.Diagnosis);
			WriteStream(s, Global.Patient.CSSP);
			WriteStream(s, Global.Patient.Doctor);
			WriteStream(s, Global.Patient.Tech);
			WriteStream(s, Global.Patient.Frequency);
			WriteStream(s, Global.Patient.ReevalDate);
			WriteStream(s, Global.Patient.ReevalFreq);

			for (int i = 0; i < 3; ++i)
			{
				// Each of the three break lists is written as its count (4 bytes) followed by its
				// entries.
				WriteStream(s, Global.Patient.Breaks[i].Count);
				for (int j = 0; j < Global.Patient.Breaks[i].Count; ++j)
					WriteStream(s, Global.Patient.Breaks[i][j]);
			}

			// With checked indices [1, 3], this writes 2 and then the records for Scans[1] and
			// Scans[3].
			int nScans = (all ? Global.Patient.Scans.Count : selected.Count);
			WriteStream(s, nScans);

			for (int i = 0; i < nScans; i++)
			{
				ScanClass Scan = Global.Patient.Scans[all ? i : selected[i]];

				WriteStream(s, Scan.ScanDateTime);
				WriteStream(s, Scan.Comment);
				WriteStream(s, Scan.Listing);
				WriteStream(s, Scan.Note);
				// Eight zero bytes are always written in this slot of each scan record.
				WriteStream(s, (UInt64)0);
				WriteStream(s, (UInt32)Scan.ScannerSerial);
				WriteStream(s, Scan.Fossa);
				WriteStream(s, Scan.MCT);
				WriteStream(s, Scan.Pre, Scan.Pat, Scan.Composite);
				WriteStream(s, Scan.SegmentalIndex);
				// Data.Length counts both rows of the two-row array, so a 2×100 array writes 200
				// and then 100 interleaved pairs, row 0 first.
				WriteStream(s, Scan.Data.Length);

				for (int j = 0; j < Scan.Data.Length / 2; j++)
				{
					WriteStream(s, Scan.Data[0, j]);
					WriteStream(s, Scan.Data[1, j]);
				}
			}

		}, "ExportPat");
	}

	/// <summary>
	/// Same layout as the instance overload, but for any patient and always with all of its scans.
	/// </summary>
	static void ExportPat(Stream s, PatientClass pat)
	{
		Global.Safe(nameof(ExportPopup), async () =>
		{
			WriteStream(s, new char[] { 'T', 'C', '1', '0' });
			WriteStream(s, pat.LName);
			WriteStream(s, pat.FName);
			WriteStream(s, pat.UserID);
			WriteStream(s, pat.Email);
			WriteStream(s, pat.Listing);
			WriteStream(s, pat.Symptoms);
			WriteStream(s, pat.Diagnosis);
			WriteStream(s, pat.CSSP);
			WriteStream(s, pat.Doctor);
			WriteStream(s, pat.Tech);
			WriteStream(s, pat.Frequency);
			WriteStream(s, pat.ReevalDate);
			WriteStream(s, pat.ReevalFreq);

			for (int i = 0; i < 3; ++i)
			{
				WriteStream(s, pat.Breaks[i].Count);
				for (int j = 0; j < pat.Breaks[i].Count; ++j)
					WriteStream(s, pat.Breaks[i][j]);
			}

			WriteStream(s, pat.Scans.Count);

			for (int i = 0; i < pat.Scans.Count; i++)
			{
				ScanClass Scan = pat.Scans[i];

				WriteStream(s, Scan.ScanDateTime);
				WriteStream(s, Scan.Comment);
				WriteStream(s, Scan.Listing);
				WriteStream(s, Scan.Note);
				WriteStream(s, (UInt64)0);
				WriteStream(s, (UInt32)Scan.ScannerSerial);
				WriteStream(s, Scan.Fossa);
				WriteStream(s, Scan.MCT);
				WriteStream(s, Scan.Pre, Scan.Pat, Scan.Composite);
				WriteStream(s, Scan.SegmentalIndex);
				WriteStream(s, Scan.Data.Length);

				for (int j = 0; j < Scan.Data.Length / 2; j++)
				{
					WriteStream(s, Scan.Data[0, j]);
					WriteStream(s, Scan.Data[1, j]);
				}
			}
		}, "ExportPat");
	}

	static string StripSpecialChars(string s)
	{
		return s.Replace("\\", "").Replace("/", "").Replace("*", "").Replace(":", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");
	}

	class ScanCheckItem : INotifyPropertyChanged
	{
		// INotifyPropertyChanged is required so the CheckBox visual updates
		// when we set IsChecked from Select All / Select None buttons.

		private bool _isChecked;

		public event PropertyChangedEventHandler? PropertyChanged;

		public ScanClass Scan { get; set; }

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				_isChecked = value;
				// Raises the event on every set, even when the value is unchanged, so bound
				// checkboxes refresh after Select All or Select None.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
			}
		}

		/// <summary>
		/// Computed on each read and not announced through PropertyChanged.
		/// </summary>
		public string DisplayText => Scan.GetDetailString();

		public ScanCheckItem(ScanClass scan, bool isChecked)
		{
			Scan = scan;
			IsChecked = isChecked;
		}
	}
}
