/*
 * Lists patient portal messages fetched through Global.API and filters them by inbox or sent,
 * unread, and the current patient. When a message is selected it shows the message text, and if
 * the message carries a scan ID it loads that scan and the patient's break lines and draws them
 * with SkiaSharp. Scan and break loading is asynchronous, so a sequence counter drops replies that
 * belong to an earlier selection. Key presses change the view type or toggle shared
 * Global.Settings, then invalidate the surface so the paint handler redraws. Navigating in
 * registers the key handler and go-back callback, navigating away removes them, and closing
 * completes the static completion source before popping the page once.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace PelriVan;

public partial class TCMessaging : ContentPage
{
	/// <summary>
	/// Static, so any waiter shares it. CloseMessaging completes it with true; once it is
	/// completed, later TrySetResult calls return false and change nothing until a caller assigns a
	/// new source.
	/// </summary>
	public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new TaskCompletionSource<bool>();
	/// <summary>
	/// Set on the first close so GoToAsync("..") runs once, even when Escape, the Close button and
	/// the go-back callback all fire.
	/// </summary>
	private bool _closing = false;

	private bool _localClip = true;
	/// <summary>
	/// Stays null when the selected message has no scan or the scan fetch returned null; the paint
	/// handler then only shows lNoScan.
	/// </summary>
	private ScanClass? _msgScan;
	private ViewType _view = ViewType.DT;
	private readonly List<TCMessage> _messages = new();
	/// <summary>
	/// Bound to cvMessages. UpdateMessageList rebuilds it from _messages whenever a filter changes.
	/// </summary>
	private readonly ObservableCollection<TCMessage> _filteredMessages = new();

	private float _lineHeight;       // height of a line of text
	private float _left1;            // left side of "PlotPanel"
	private float _panelWidth;       // Each Panel
	private float _left2;            // left side of Hx180Panel
	private float _left3;            // left side of Hx360Panel
	private float _left4;            // left side of right Stats panel
	private float _topHeight = 0.0f; // height at top (lines, text, buttons, etc.)
	/// <summary>
	/// The paint code reads entries 0, 1 and 2: 0 for the left panel, 1 for the right panel, 2 for
	/// the delta panel. It therefore needs at least three lists once drawing of break lines is
	/// enabled.
	/// </summary>
	private List<float>[] _breaks = Array.Empty<List<float>>();     // Breaks as imported

	/// <summary>
	/// Set from the scan length in each paint pass and used by CountToPixel to scale counts to
	/// pixels.
	/// </summary>
	int _maxlen;    // Length of data to use

	private readonly KeyboardBehavior _keyboardBehavior = new KeyboardBehavior();

	/// <summary>
	/// Incremented on every selection change. An async load that finds a different value after an
	/// await belongs to a stale selection and stops.
	/// </summary>
	private int _selectionSeq;

	public TCMessaging()
	{
		InitializeComponent();
		cvMessages.ItemsSource = _filteredMessages;
	}

	protected override void OnNavigatedTo(NavigatedToEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			if (Microsoft.Maui.Controls.Application.Current is { } app)
			{
				app.Windows[0].Title = "Messages";
			}

			// Go-back is routed to CloseMessaging so it completes ResultCompletionSource like the
			// Close button does.
			Global.GoBackCallBack = CloseMessaging;
			// Removing before adding keeps a single subscription when the page is navigated to
			// again.
			_keyboardBehavior.KeyUp -= OnKeyUp;
			_keyboardBehavior.KeyUp += OnKeyUp;
			Behaviors.Add(_keyboardBehavior);

			LoadMessages();

			if (Global.Patient == null)
			{
				cbThisPatient.IsEnabled = false;
				btnSendMessage.IsEnabled = false;
				lNoSend.Text = "No patient loaded";
				lNoSend.IsVisible = true;
			}
			else
			{
				// The "this patient" filter needs a real patient ID. Sending is allowed only when
				// TCP equals 1.
				cbThisPatient.IsEnabled = Global.Patient.PatID != Guid.Empty;
				btnSendMessage.IsEnabled = Global.Patient.TCP == 1;
				if (Global.Patient.TCP != 1)
				{
					lNoSend.IsVisible = true;
					lNoSend.Text = "This patient has not been signed up for the Patient Portal";
				}
				else
				{
					lNoSend.IsVisible = false;
				}
			}
		});
	}

	protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			_keyboardBehavior.KeyUp -= OnKeyUp;
			Behaviors.Remove(_keyboardBehavior);
			Global.ReleaseGoBack(CloseMessaging);
		});
	}

	private void OnKeyUp(object? sender, KeyPressedEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Keys are ignored while another popup covers this page.
			if (!Global.IsTopmostPopup(this))
			{
				return;
			}
			if (args.Key == KeyboardKeys.Escape)
			{
				CloseMessaging();
			}
			else
			{
				// Upper-casing makes lower-case and upper-case letters act the same.
				switch (Char.ToUpper(args.KeyChar))
				{
					case 'B':
						// From a line view 'B' switches to BarDelta. From any bar view it returns to
						// DT.
						_view = Global.IsLines(_view) ? ViewType.BarDelta : ViewType.DT;
						sScan.InvalidateSurface();
						break;
					case 'D':
						if (Global.IsLines(_view))
						{
							// In a line view 'D' turns DT into Delta and any other line view into
							// DT.
							_view = (_view == ViewType.DT) ? ViewType.Delta : ViewType.DT;
						}
						else
						{
							// In a bar view 'D' turns BarDT into BarDelta and BarDelta into BarDT.
							_view = (_view == ViewType.BarDT) ? ViewType.BarDelta : ViewType.BarDT;
						}
						sScan.InvalidateSurface();
						break;
					case 'J':   // Toggle Break Lines
						// These toggles change shared Global.Settings, so they persist beyond this
						// page.
						Global.Settings.ShowLines = !Global.Settings.ShowLines;
						sScan.InvalidateSurface();
						break;
					case 'V':   // Toggle 25%-50% area background
						Global.Settings.YoungbloodArea = !Global.Settings.YoungbloodArea;
						sScan.InvalidateSurface();
						break;
					case 'Y':   // Toggle DT/Delta T
						Global.Settings.DeltaDT = !Global.Settings.DeltaDT;
						sScan.InvalidateSurface();
						break;
				}
			}
		});
	}

	private void LoadMessages()
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Replaces the whole local list with fresh headers on every call, including after a
			// send.
			List<RenbeNex.Application.Contracts.MessageDto> messages = await Global.API.GetMessageHeaders();
			_messages.Clear();
			foreach (var c in messages)
			{
				TCMessage t = new TCMessage
				{
					MessageID = c.MessageId,
					sentDate = c.SentDateTime,
					PatID = c.PatId,
					PatName = c.PatName,
					Subject = c.Subject,
					dir = c.ToDoctor,
					readDate = c.ReadDateTime ?? DateTime.MinValue,
					scanID = c.ScanId
				};
				// Whole-second times are left as they are. Times with a sub-second part are
				// treated as UTC and converted. BtnSendMessage_Clicked makes sure locally sent
				// times have one. DateTime.MinValue has 0 ticks, so the unread marker is never
				// shifted.
				if (t.sentDate.Ticks % TimeSpan.TicksPerSecond != 0)
				{
					t.sentDate = t.sentDate.ToLocalTime();
				}
				if (t.readDate.Ticks % TimeSpan.TicksPerSecond != 0)
				{
					t.readDate = t.readDate.ToLocalTime();
				}
				_messages.Add(t);
			}

			UpdateMessageList();
		});
	}

	private void UpdateMessageList()
	{
		Global.Safe(GetType().Name, async () =>
		{
			_filteredMessages.Clear();
			foreach (TCMessage c in _messages)
			{
				// With "unread" checked, any message that has a read date is dropped before the
				// direction test.
				if (cbUnread.IsChecked && c.readDate != DateTime.MinValue)
				{
					continue;
				}
				// dir true puts a message in the Inbox, false in Sent. A message passes only when
				// the radio button for its direction is checked.
				var show1 = rbInbox.IsChecked && c.dir;
				var show2 = rbSent.IsChecked && !c.dir;
				// Without a loaded patient this compares against Guid.Empty.
				var show3 = !cbThisPatient.IsChecked || c.PatID == (Global.Patient?.PatID ?? Guid.Empty);
				if ((show1 || show2) && show3)
				{
					_filteredMessages.Add(c);
				}
			}
			// Clearing the selection and calling OnSelectionChanged(null) empties the text,
			// disables Mark Read and drops the scan, because the old selection may no longer be
			// listed.
			cvMessages.SelectedItem = null;
			OnSelectionChanged(null);
		});
	}

	private void Filter_Changed(object sender, CheckedChangedEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			UpdateMessageList();
		});
	}

	private void CvMessages_SelectionChanged(object? sender, SelectionChangedEventArgs args)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Only the first selected item is used.
			var msg = (args.CurrentSelection.Count > 0) ? args.CurrentSelection[0] as TCMessage : null;
			OnSelectionChanged(msg);
		});
	}

	private void OnSelectionChanged(TCMessage? msg)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// seq is captured before any await and compared after each one, so a slow reply for an
			// earlier message cannot overwrite _msgScan or _breaks.
			var seq = ++_selectionSeq;
			if (msg != null)
			{
				lMessage.Text = msg.Text;
				// Mark Read applies only to incoming messages that have not been read yet.
				btnMarkRead.IsEnabled = msg.dir && msg.readDate == DateTime.MinValue;

				_msgScan = null;
				if (msg.scanID != null)
				{
					RenbeNex.Application.Contracts.ScanDto? scanDto = await Global.API.Get1Scan(msg.scanID ?? Guid.Empty);
					if (seq != _selectionSeq)
					{
						return;
					}
					if (scanDto != null)
					{
						_msgScan = new ScanClass
						{
							ScanID = scanDto.ScanId,
							Comment = scanDto.Comment,
							UserComment = scanDto.UserComment,
							Composite = scanDto.Composite,
							ScanDateTime = scanDto.ScanDateTime,
							Fossa = scanDto.Fossa ?? float.NaN,
							MCT = scanDto.BTT ?? float.NaN,
							Pre = scanDto.Pre,
							Pat = scanDto.Pat,
							Listing = scanDto.Listing,
							Note = scanDto.Note,
							SegmentalIndex = scanDto.Segmental,
							ScannedBy = scanDto.ScannedBy ?? Guid.Empty,
							ScannerSerial = scanDto.ScannerSerial,
						};
						// The bytes hold 2×n floats of 4 bytes each, so n = length / 8. BlockCopy
						// fills row 0 first, then row 1. For example, 16 bytes give Data[0,0],
						// Data[0,1], Data[1,0], Data[1,1]. The byte count must be a multiple of 8,
						// otherwise the copy exceeds the array and BlockCopy throws.
						var data = Convert.FromBase64String(scanDto.Data);
						_msgScan.Data = new float[2, data.Length / 8];
						Buffer.BlockCopy(data, 0, _msgScan.Data, 0, data.Length);
						// Starting at index 1, any value of 10 or less is replaced by the previous
						// sample in its row, so a run of low values carries the last good value
						// forward. For example, row 25, 5, 3, 28 becomes 25, 25, 25, 28. Index 0
						// is never replaced.
						for (int i = 1; i < _msgScan.Data.GetLength(1); i++)
						{
							if (_msgScan.Data[0, i] <= 10)
							{
								_msgScan.Data[0, i] = _msgScan.Data[0, i - 1];
							}
							if (_msgScan.Data[1, i] <= 10)
							{
								_msgScan.Data[1, i] = _msgScan.Data[1, i - 1];
							}
						}
						// Breaks are fetched for the message's patient, not for Global.Patient.
						var breaks = await Global.API.GetBreaks(msg.PatID);
						if (seq != _selectionSeq)
						{
							return;
						}
						_breaks = breaks;
					}
				}
			}
			else
			{
				_msgScan = null;
				lMessage.Text = "";
				btnMarkRead.IsEnabled = false;
			}

			// Also reached after the seq checks pass or when there is no scan, so the surface
			// reflects the new _msgScan.
			sScan.InvalidateSurface();
		});
	}

	private void BtnMarkRead_Clicked(object sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			var selected = cvMessages.SelectedItem;
			if (selected is TCMessage msg)
			{
				// readDate takes the value returned by the API, which makes the item count as read
				// for the filters.
				msg.readDate = await Global.API.MarkMessageRead(msg.MessageID);
				var index = _filteredMessages.IndexOf(msg);
				if (index >= 0)
				{
					// Removing and reinserting at the same index raises collection notifications
					// so the list redraws the item. With the unread filter on, the item stays
					// removed.
					_filteredMessages.RemoveAt(index);
					if (!cbUnread.IsChecked)
					{
						_filteredMessages.Insert(index, msg);
					}
				}
				btnMarkRead.IsEnabled = false;
			}
		});
	}

	private void BtnSendMessage_Clicked(object sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Repeats the enable checks from OnNavigatedTo in case the patient state changed.
			if (Global.Patient == null || Global.Patient.TCP != 1)
			{
				return;
			}

			var popup = new SendMessagePopup();
			await this.ShowPopupAsync(popup);
			if (!popup.IsOkResult)
			{
				return;
			}

			var when = DateTime.UtcNow;
			// A send time that falls exactly on a whole second gets one extra microsecond, so
			// LoadMessages later sees a sub-second part and converts it from UTC.
			if (when.Ticks % TimeSpan.TicksPerSecond == 0)
			{
				when = when.AddMicroseconds(1);
			}

			await Global.API.SendMessage(new RenbeNex.Application.Contracts.MessageDto(Guid.Empty, Global.Patient.PatID, false, when, null, "", popup.Subject, popup.MessageText,null));

			// Reloading brings the new message into _messages and rebuilds the filtered list.
			LoadMessages();
		});
	}

	private void BtnClose_Clicked(object? sender, EventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			CloseMessaging();
		});
	}

	private void CloseMessaging()
	{
		Global.Safe(GetType().Name, async () =>
		{
			// Completed before navigating, so a waiter resumes even if this is a repeat call.
			ResultCompletionSource?.TrySetResult(true);
			if (!_closing)
			{
				_closing = true;
				await Shell.Current.GoToAsync("..");
			}
		});
	}

	#region Drawing

	private float CountToPixel(float cnt) // Translate Cnt to a height on the current bitmap
	{
		// Maps a count to a y coordinate: the plot starts at _topHeight + _lineHeight and the
		// remaining height is scaled by 2 / (_maxlen − 2). For example, with height 600,
		// _topHeight 21, _lineHeight 20 and _maxlen 102, each count is 2·559/100 = 11.18 px, so
		// count 10 gives 41 + 111.8 = 152.8. It relies on fields set earlier in the same paint
		// pass.
		return _topHeight + _lineHeight + cnt * 2.0f * ((float)sScan.Height - _topHeight - _lineHeight) / (_maxlen - 2);
	}

	private void SScan_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
	{
		Global.Safe(GetType().Name, async () =>
		{
			SKCanvas can = e.Surface.Canvas;
			can.Clear(SKColors.Black);

			// With no scan, only the black clear and the label remain.
			if (_msgScan == null)
			{
				lNoScan.IsVisible = true;
				return;
			}
			lNoScan.IsVisible = false;

			using var paint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
			using var textPaint = new SKPaint { IsAntialias = true };
			using var linePaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				IsAntialias = true,
				StrokeWidth = 1f
			};

			var unit = Global.Settings.SI ? "Cm" : "In";
			_maxlen = _msgScan.Length;
			if (Global.IsLines(_view))
			{
				// Ascent is negative, so Descent − Ascent is the positive text height.
				_lineHeight = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent - 1;
				_left1 = CF.ViewScans_ScanView.MeasureText("99.0");
				_left4 = (float)sScan.Width - CF.ViewScans_ScanView.MeasureText("99.0");

				// Three equal panels fill the space between the margins. For example, width 900
				// with 30 px margins gives panel width 280, _left2 = 310 and _left3 = 590.
				_panelWidth = (_left4 - _left1) / 3.0f;
				_left2 = _panelWidth + _left1;
				_left3 = _panelWidth * 2.0f + _left1;

				_topHeight = _lineHeight;   // Length of area defined as the "Detail Line"

				paint.Color = Global.Settings.ColorLineGraphEdges;
				// Draws the edge band: a strip one line high under the detail line, plus
				// full-height left and right margin columns.
				can.DrawRect(0.0f, _topHeight, (float)sScan.Width, _lineHeight, paint);
				can.DrawRect(0.0f, _topHeight, _left1, (float)sScan.Height - _topHeight, paint);
				can.DrawRect(_left4, _topHeight, CF.ViewScans_ScanView.MeasureText("100.0"), (float)sScan.Height - _topHeight, paint);

				// Cm/In headers and x10 scale (draw when drawing labels and scale
				textPaint.Color = SKColors.Black;
				can.DrawText(unit, (_left1 - CF.ViewScans_ScanView.MeasureText(unit)) / 2.0f, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
				can.DrawText(unit, (_left1 - CF.ViewScans_ScanView.MeasureText(unit)) / 2.0f + _left4, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);

				// T1 above label for left and right Panels
				SKColor color;
				// Every line view other than DT goes to the else branch, which uses one
				// double-width panel plus a delta panel on the right.
				if (_view == ViewType.DT)
				{
					var lblMax = Global.TempStr(Global.Settings.DTMax, false, "0.0", true);
					var lblMin = Global.TempStr(Global.Settings.DTMin, false, "0.0", true);
					var x10 = Global.TempStr(2.0f, true, "", true);

					can.DrawText(lblMin, _left1, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(lblMax, _left2 - CF.ViewScans_ScanView.MeasureText(lblMax), _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(lblMin, _left3, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(lblMax, _left4 - CF.ViewScans_ScanView.MeasureText(lblMax), _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(x10, _left2, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(x10, _left3 - CF.ViewScans_ScanView.MeasureText(x10), _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);

					can.DrawText("DELTA-T", (_left3 - _left2 - CF.ViewScans_ScanView.MeasureText("DELTA-T")) / 2.0f + _left2, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);

					linePaint.Color = SKColors.White;
					can.DrawLine(_left2, _topHeight, _left2, (float)sScan.Height, linePaint);

					// 25c-50c areas
					if (Global.Settings.YoungbloodArea)
					{
						paint.Color = new SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
						// Offset and width are fractions of the DTMin..DTMax range times the panel
						// width. For example, range 0..4, highlight 1..2 and panel 280 give off =
						// 70 and wid = 70. The band is drawn in both outer panels.
						var off = (Global.Settings.HighlightLow - Global.Settings.DTMin) / (Global.Settings.DTMax - Global.Settings.DTMin) * _panelWidth;
						var wid = (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / (Global.Settings.DTMax - Global.Settings.DTMin) * _panelWidth;
						var height = (float)sScan.Height - _topHeight - _lineHeight;
						can.DrawRect(_left1 + off, _topHeight + _lineHeight, wid, height, paint);
						can.DrawRect(_left3 + off, _topHeight + _lineHeight, wid, height, paint);
					}
				}
				else   // (_view == ViewType.BarDT)
				{
					var lblMax = Global.TempStr(Global.Settings.DTMax, false, "0.0", true);
					var lblMin = Global.TempStr(Global.Settings.DTMin, false, "0.0", true);
					var x10 = Global.TempStr(2.0f, true, "", true);

					can.DrawText(lblMin, _left1, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(lblMax, _left3 - CF.ViewScans_ScanView.MeasureText(lblMax), _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(x10, _left3, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(x10, _left4 - CF.ViewScans_ScanView.MeasureText(x10), _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);

					can.DrawText("DELTA-T", (_left4 - _left3 - CF.ViewScans_ScanView.MeasureText("DELTA-T")) / 2.0f + _left3, _topHeight - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);

					// 25c-50c area
					if (Global.Settings.YoungbloodArea)
					{
						paint.Color = new SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
						// Same fraction as the DT case, but across the double-width panel.
						var off = (Global.Settings.HighlightLow - Global.Settings.DTMin) / (Global.Settings.DTMax - Global.Settings.DTMin) * _panelWidth * 2.0f;
						var wid = (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / (Global.Settings.DTMax - Global.Settings.DTMin) * _panelWidth * 2.0f;
						can.DrawRect(_left1 + off, _topHeight + _lineHeight, wid, (float)sScan.Height - _topHeight - _lineHeight, paint);
					}
				}

				// Labels and Grid time marks
				textPaint.Color = SKColors.Black;
				// Six labels, c = 0..5, stepping from the bottom (Height − _lineHeight) up to
				// _topHeight + _lineHeight when c = 5. Each is drawn in both margins.
				for (float c = 0; c < 6; c++)
				{
					var lblNum = Global.DistStr((_msgScan.Length - 1) * c / 32 / 2, "0.0", false);
					var hgt = (float)sScan.Height - _lineHeight - c * ((float)sScan.Height - (_topHeight + 2.0f * _lineHeight)) / 5;
					can.DrawText(lblNum, 0, hgt - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
					can.DrawText(lblNum, (float)sScan.Width - CF.ViewScans_ScanView.MeasureText(lblNum), hgt - CF.ViewScans_ScanView.Metrics.Ascent, SKTextAlign.Left, CF.ViewScans_ScanView, textPaint);
				}

				// Vertical References
				linePaint.Color = SKColors.White;
				can.DrawLine(_left1, _topHeight, _left1, (float)sScan.Height, linePaint);
				can.DrawLine(_left3, _topHeight, _left3, (float)sScan.Height, linePaint);
				can.DrawLine(_left4, _topHeight, _left4, (float)sScan.Height, linePaint);

				// Horizontal References
				can.DrawLine(0, _topHeight, (float)sScan.Width, _topHeight, linePaint);
				can.DrawLine(_left1, _lineHeight + _topHeight, _left4, _lineHeight + _topHeight, linePaint);

				// Moves the plot top one pixel below the drawn reference line. CountToPixel also
				// picks this up for the break lines that follow.
				_topHeight++;  // Pixel offset from detail line (0-indexed)

				// Colour priority: Normal, then Composite, then Pat, otherwise the first overlay
				// colour.
				color = _msgScan.Normal ? Global.Settings.ColorNormal : _msgScan.Composite ? Global.Settings.ColorComposite : _msgScan.Pat ? Global.Settings.ColorPattern : Global.Settings.ColorOverlay[0];
				textPaint.Color = color;
				var len = Global.Settings.DetailFont.MeasureText("30.00°C ");
				can.DrawText("1: " + _msgScan.GetDetailString(), len, -Global.Settings.DetailFont.Metrics.Ascent, SKTextAlign.Left, Global.Settings.DetailFont, textPaint);
				if (Global.Settings.ScanStats)
				{
					can.DrawText(_msgScan.GetStatString(), ((float)sScan.Width + len) / 2.0f, -Global.Settings.DetailFont.Metrics.Ascent, SKTextAlign.Left, Global.Settings.DetailFont, textPaint);
				}
				// The scan area runs from below the header line to the bottom of the surface.
				var top = _lineHeight + _topHeight;
				var height1 = (float)sScan.Height - top;
				if (_view == ViewType.DT)
				{
					// DT view: left trace, delta trace and right trace, each in its own panel.
					_msgScan.DrawScan(ViewType.Left, can, color, _msgScan.Length, _left1, top, _panelWidth, height1, Global.Settings.DTLines, Global.Settings.DeltaDT, false, 0.0f, 0.0f, _localClip, true, 1.0f, true);
					_msgScan.DrawScan(ViewType.Delta, can, color, _msgScan.Length, _left2, top, _panelWidth, height1, true, Global.Settings.DeltaDT, false, 0.0f, 0.0f, _localClip, true, 1.0f, true);
					_msgScan.DrawScan(ViewType.Right, can, color, _msgScan.Length, _left3, top, _panelWidth, height1, Global.Settings.DTLines, Global.Settings.DeltaDT, false, 0.0f, 0.0f, _localClip, true, 1.0f, true);
				}
				else   // ViewType.BarDT
				{
					// Other line views: delta in the right panel and a combined DT trace over the
					// double-width left area.
					_msgScan.DrawScan(ViewType.Delta, can, color, _msgScan.Length, _left3, top, _panelWidth, height1, true, Global.Settings.DeltaDT, false, 0.0f, 0.0f, _localClip, true, 1.0f, true);
					_msgScan.DrawScan(ViewType.DT, can, color, _msgScan.Length, _left1, top, _panelWidth * 2.0f, height1, Global.Settings.DTLines, Global.Settings.DeltaDT, false, 0.0f, 0.0f, _localClip, true, 1.0f, true);
				}

				// Break Lines
				if (Global.Settings.ShowLines && (_breaks != null))
				{
					linePaint.Color = Global.Settings.ColorBreakLines;
					for (int i = 0; i < 3; i++)
					{
						for (int j = 0; j < _breaks[i].Count; j++)
						{
							float y = CountToPixel(Global.CmToCount(_breaks[i][j]));
							if (_view == ViewType.DT)
							{
								// In DT, list 0 spans the left panel, list 1 the right panel and
								// list 2 the middle delta panel. In other line views only list 2
								// is drawn, across the right panel.
								can.DrawLine(i == 0 ? _left1 : i == 1 ? _left3 : _left2, y, i == 0 ? _left2 : i == 1 ? _left4 : _left3, y, linePaint);
							}
							else if (i == 2)
							{
								can.DrawLine(_left3, y, _left4, y, linePaint);
							}
						}
					}
				}

				// Break stats
				if (Global.Settings.ShowLines && (_breaks != null) && Global.Settings.ShowStats)
				{
					paint.Color = new SKColor(255, 255, 0, (byte)Global.Settings.PearsonAlpha);
					for (int i = 0; i < 3; i++)
					{
						// Consecutive values are taken as start and end pairs, each shading one
						// band. Integer division drops an odd last value, so 5 entries give 2
						// bands.
						for (int j = 0; j < _breaks[i].Count / 2; j++)
						{
							// Assume listed lowest cm to highest in order as stated
							// each pair starts on a new line;
							float y = CountToPixel(Global.CmToCount(_breaks[i][j * 2]));
							float bottom = CountToPixel(Global.CmToCount(_breaks[i][j * 2 + 1]));

							// Bands for lists 0 and 1 appear only in DT. List 2 goes to the delta
							// panel, which sits in the middle for DT and on the right otherwise.
							if ((i == 0) && (_view == ViewType.DT))
							{
								can.DrawRect(new SKRect(_left1 + 1, y + 1, _left2, bottom), paint);
							}
							else if ((i == 1) && (_view == ViewType.DT))
							{
								can.DrawRect(new SKRect(_left3 + 1, y + 1, _left4 - 1, bottom), paint);
							}
							else if (i == 2)
							{
								if (_view == ViewType.DT)
								{
									can.DrawRect(new SKRect(_left2 + 1, y + 1, _left3 - 1, bottom), paint);
								}
								else
								{
									can.DrawRect(new SKRect(_left3 + 1, y, _left4 - 1, bottom), paint);
								}
							}
						}
					}
				}
			}
			else
			{
				// Bar views draw the whole surface in white with a single call and skip all of the
				// line-view layout above.
				_msgScan.DrawScan(_view, can, SKColors.White, 0, 0.0f, 0.0f, (float)sScan.Width, (float)sScan.Height, false, false, false, 0.0f, (float)sScan.Width, true, true, 1.0f, true);
			}
		});
	}
	#endregion
}
