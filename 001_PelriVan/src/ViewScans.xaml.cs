using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using RenbeNex.Application.Contracts;
#if WINDOWS
using Windows.Storage;
using Windows.Storage.Pickers;
#endif
using MauiApp = Microsoft.Maui.Controls.Application;

namespace PelriVan;

public partial class ViewScans : ContentPage, IQueryAttributable
{
    private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
    private KeyboardModifiers KeyboardModifiers;
    private bool _closing;
    private bool ModCtrl => KeyboardModifiers.HasFlag(KeyboardModifiers.Ctrl);
    private bool ModShift => KeyboardModifiers.HasFlag(KeyboardModifiers.Shift);

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        EnterPage();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        EnterPage();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        LeavePage();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        LeavePage();
    }

    /// <summary>
    /// Called from both OnNavigatedTo and OnAppearing. Handlers are removed before being added, and
    /// the behaviour is added only if missing, so repeated calls never double-subscribe.
    /// </summary>
    private void EnterPage()
    {
        Global.Safe(GetType().Name, async () => {
            keyboardBehavior.KeyDown -= OnKeyDown;
            keyboardBehavior.KeyDown += OnKeyDown;
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            if (!Behaviors.Contains(keyboardBehavior))
                Behaviors.Add(keyboardBehavior);
            btnInfant.IsEnabled = btnSegmental.IsEnabled = btnMCT.IsEnabled = btnFossa.IsEnabled = true;
            Global.GoBackCallBack = Close;
            UpdateWindowTitle();
            tScanners.Start();
            if (Global.Settings.ScanToolTips)
                tPbScansHover.Start();
        });
    }

    /// <summary>
    /// Mirrors EnterPage. It also disables the buttons and stops both timers, so no scan can be
    /// launched while the page is hidden.
    /// </summary>
    private void LeavePage()
    {
        Global.Safe(GetType().Name, async () => {
            keyboardBehavior.KeyDown -= OnKeyDown;
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
            Global.ReleaseGoBack(Close);
            btnInfant.IsEnabled = btnSegmental.IsEnabled = btnMCT.IsEnabled = btnFossa.IsEnabled = false;
            tScanners.Stop();
            tPbScansHover.Stop();
        });
    }

    private readonly SKFont StatFont = Global.Settings.DetailFont;
    private void UpdateWindowTitle()
    {
        if (Window == null)
            return;
        Window.Title = Global.IsLines(View) ? "Line Graph: " + Global.Patient?.FullName : "Bar Graph: " + Global.Patient?.FullName;
    }
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new TaskCompletionSource<bool>();
    private List<ScanClass> DisplayedScans = new List<ScanClass>();
    private float Fossa = float.NaN;
    private float MCT = float.NaN;
    private readonly List<SKPoint> ScanOffsets = new List<SKPoint>();
    private bool Normal;
    private int CurrentScan;
    private int PatternCount;
    private int Maxlen;
    private DisplayModes DisplayMode;
    private bool NewScan;
    private bool PlaceBreakLines;
    private float LineHeight;
    private bool Chart;
    private int SelectedScan;
    private float[] LineLocation = new[] { -1f, -1f };
    private SKPoint DragStart = new SKPoint();
    private float LegendHeight;
    private ViewType View;
    private bool ShowDataPoints;
    private float Left2, Left3;
    private ScanClass CmpScan;
    private bool LocalClip = Global.Settings.ClipOnOverlay;
    private readonly bool RelativeChanged;
    private readonly List<ImageData> altImages = new List<ImageData>();
    private bool _altImagesLoading;

    [SetsRequiredMembers]
    public ViewScans()
    {
        InitializeComponent();
        tPbScansHover = Dispatcher.CreateTimer();
        tScanners = Dispatcher.CreateTimer();
        AddPointerTracking();
        SetupTimers();
    }

    public required IDispatcherTimer tPbScansHover;
    public required IDispatcherTimer tScanners;
    private bool EatFirstMove = true;
#if !WINDOWS
    private ButtonsMask? PressedButton;
#endif

    public void SetupTimers()
    {
        Global.Safe(GetType().Name, async () => {
            tPbScansHover.Interval = TimeSpan.FromSeconds(0.5);
            // The hover timer is used as a one-shot. It stops itself after each tick and is
            // restarted by pointer movement, so the tooltip appears 0.5 s after the pointer
            // settles.
            tPbScansHover.Tick += (object? sender, EventArgs e) => {
                string detail = ToolTipTextAt();
                if (detail != "")
                    ShowScanToolTip(detail);
                else
                    HideScanToolTip();
                tPbScansHover.Stop();
            };
            tScanners.Interval = TimeSpan.FromMilliseconds(20);
            tScanners.Tick += TScanners_Tick;
        });
    }

    /// <summary>
    /// DisplayedScans takes the passed list itself, and ScanOffsets is rebuilt with one zero offset
    /// per scan. The query is cleared at the end so that coming back to the page does not apply it
    /// again.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        Global.Safe(GetType().Name, async () => {
            SelectedScan = -1;
            LineLocation = new[] { -1f, -1f };
            if (query.TryGetValue("SelectedScans", out object? value))
            {
                DisplayedScans = (List<ScanClass>)value;
                ScanOffsets.Clear();
                for (int i = 0; i < DisplayedScans.Count; ++i)
                    ScanOffsets.Add(new SKPoint(0f, 0f));
            }
            if (query.TryGetValue("View", out object? value1))
                View = (ViewType)value1;
            DisplayMode = DisplayModes.SingleScan;
            if (query.TryGetValue("DM", out object? value2))
                DisplayMode = (DisplayModes)value2;
            UpdateWindowTitle();
            if (DisplayMode != DisplayModes.SingleScan)
            {
                if (Global.Patient == null)
                    return;
                // Counts the pattern scans, which are expected to sit at the front of the Scans
                // list. Browsing starts just after them.
                while (PatternCount < Global.Patient.Scans.Count && Global.Patient.Scans[PatternCount].Pat)
                    ++PatternCount;
                CurrentScan = PatternCount;
                GetNextScans();
            }
            else
                Maxlen = GetMaxLen();
            query.Clear();
        });
    }

    /// <summary>
    /// Rebuilds the visible set as the leading pattern scans (capped at ScansToShow) plus the next
    /// single scan from CurrentScan onward that fits DisplayMode and has data. CurrentScan is left
    /// past that scan, so calling this again steps through the history one scan at a time. The 'C'
    /// key wraps it back to PatternCount once the end is reached.
    /// </summary>
    private void GetNextScans()
    {
        Global.Safe(GetType().Name, async () => {
            if (Global.Patient == null)
                return;
            DisplayedScans.Clear();
            ScanOffsets.Clear();
            Maxlen = 0;
            for (int i = 0; i < PatternCount; ++i)
                if (DisplayedScans.Count < Global.Settings.ScansToShow)
                {
                    DisplayedScans.Add(Global.Patient.Scans[i]);
                    ScanOffsets.Add(new SKPoint(0f, 0f));
                    if (Global.Patient.Scans[i].Length > Maxlen)
                        Maxlen = Global.Patient.Scans[i].Length;
                }
                else
                    break;
            // The loop stops as soon as one non-pattern scan has been added, because the count
            // then reaches PatternCount + 1. Scans with no data are always skipped, and so are
            // modes not listed in the switch.
            while (CurrentScan < Global.Patient.Scans.Count && DisplayedScans.Count < PatternCount + 1)
            {
                bool add = false;
                switch (DisplayMode)
                {
                    case DisplayModes.PatPlusAll:
                        add = true;
                        break;
                    case DisplayModes.PatPlusPre:
                        add = Global.Patient.Scans[CurrentScan].Pre || Global.Patient.Scans[CurrentScan].Composite;
                        break;
                    case DisplayModes.PatPlusPost:
                        add = !Global.Patient.Scans[CurrentScan].Pre || Global.Patient.Scans[CurrentScan].Composite;
                        break;
                    case DisplayModes.PatPlusPreWhenPost:
                        add = Global.Patient.Scans[CurrentScan].PreWhenPost || Global.Patient.Scans[CurrentScan].Composite;
                        break;
                }
                if (add && Global.Patient.Scans[CurrentScan].Data.Length > 0)
                {
                    DisplayedScans.Add(Global.Patient.Scans[CurrentScan]);
                    ScanOffsets.Add(new SKPoint(0f, 0f));
                    if (Global.Patient.Scans[CurrentScan].Length > Maxlen)
                        Maxlen = Global.Patient.Scans[CurrentScan].Length;
                }
                ++CurrentScan;
            }
        });
    }

    /// <summary>
    /// Saves the composite and places it after the leading pattern scans, or at index 0 when the
    /// composite is itself a pattern. Nothing is saved in demo mode.
    /// </summary>
    private void SaveCompositeScan()
    {
        Global.Safe(GetType().Name, async () => {
            if (!Global.Demo)
            {
                if (Global.Patient == null)
                    return;
                if (CmpScan == null)
                    return;
                CmpScan.Fossa = Fossa;
                CmpScan.ScannedBy = Global.Settings.UserID;
                CmpScan.ScanID = CmpScan.Save();
                PatternCount = 0;
                if (!CmpScan.Pat)
                    while (PatternCount < Global.Patient.Scans.Count && Global.Patient.Scans[PatternCount].Pat)
                        ++PatternCount;
                // Inserts CmpScan and then removes it from NewScans by reference, wherever it
                // sits in that list.
                Global.Patient.Scans.Insert(PatternCount, CmpScan);
                DisplayedScans.Add(CmpScan);
                Global.NewScans.Remove(CmpScan);
                CmpScan = null;
            }
        });
    }

    private long fossaSerial;
    private System.DateTime fossaDateTime = System.DateTime.MinValue;

    /// <summary>
    /// Escape and the back action both come here. When the current view is on a different graph
    /// type from the home screen (line versus bar), the first call only flips the view back and
    /// returns. A second call is needed to actually close. On the real close the order matters:
    /// temporary Normal scans are stripped, then the composite is resolved, then the last new scan
    /// is saved, and only then is the result signalled and the window closed.
    /// </summary>
    private void Close()
    {
        Global.Safe(GetType().Name, async () => {
            if (PlaceBreakLines)
            {
                SaveBreaks();
                PlaceBreakLines = false;
            }
            if (Global.IsLines(View) != Global.IsLines(Global.Settings.HomeScreenView))
            {
                if (Global.IsLines(View))
                    View = ViewType.BarDelta;
                else
                    View = ViewType.Delta;
                HideScanToolTip();
                pControls.IsVisible = View != ViewType.BarDelta && View != ViewType.BarDT;
                DrawScans();
                UpdateWindowTitle();
            }
            else
            {
                Global.Settings.AltSpine = null;
                while (altImages.Count > 0)
                {
                    altImages[0].Dispose();
                    altImages.RemoveAt(0);
                }
                tScanners.Stop();
                // Normal scans are added to the patient's list only for display by the 'N' key.
                // They are removed here so they are never kept in the record.
                if (Normal && Global.Patient != null)
                    for (int i = Global.Patient.Scans.Count - 1; i >= 0; --i)
                        if (Global.Patient.Scans[i].Normal)
                            Global.Patient.Scans.RemoveAt(i);
                Normal = false;
                if (!Global.Screening && PlaceBreakLines)
                    SaveBreaks();
                if (RelativeChanged)
                    Global.SaveRelative();
                if (CmpScan != null)
                {
                    SaveCompositePopup popup = new SaveCompositePopup();
                    if (!Global.Demo)
                        await this.ShowPopupAsync(popup);
                    else
                        popup.Result = SaveCompositePopup.SaveCompositeResult.Cancel;
                    // SaveAsPattern saves the composite as a pattern scan. Any result other than Cancel
                    // saves it. Cancel drops it from NewScans. In demo mode the dialog is skipped
                    // and treated as Cancel.
                    if (popup.Result == SaveCompositePopup.SaveCompositeResult.SaveAsPattern)
                        CmpScan.Pat = true;
                    if (popup.Result != SaveCompositePopup.SaveCompositeResult.Cancel)
                    {
                        SaveCompositeScan();
                        NewScan = true;
                    }
                    else
                    {
                        Global.NewScans.Remove(CmpScan);
                        CmpScan = null;
                    }
                }
                if (Global.NewScans.Count > 0 && Global.Patient != null)
                {
                    Global.NewScans[^1].Pre = IsLastScanPre();
                    Global.NewScans[^1].Listing = Global.Patient.Listing;
                    Global.NewScans[^1].Composite = false;
                    if (Global.Settings.SaveMode != Global.SaveModes.AutoSave && !Global.Demo)
                    {
                        EditScanPopup popup = new EditScanPopup(Global.NewScans[^1].ScanDateTime.ToString(), false, "",
                            Global.Patient.Listing, Global.NewScans[^1].Pre, "");
                        await this.ShowPopupAsync(popup);
                        if (popup.IsOkResult)
                        {
                            Global.NewScans[^1].Note = popup.Note;
                            Global.NewScans[^1].Listing = popup.Listing;
                            Global.NewScans[^1].Pre = popup.Pre;
                            Global.NewScans[^1].Comment = popup.Comment;
                        }
                    }
                    // Under SaveOnlyIfComment, a scan whose comment is still empty is discarded
                    // when NewScans is cleared below.
                    if (Global.Settings.SaveMode != Global.SaveModes.SaveOnlyIfComment || Global.NewScans[^1].Comment != "")
                        SaveLastScan();
                }
                else if (Global.NewScans.Count == 0 && (!float.IsNaN(Fossa) || !float.IsNaN(MCT)))
                {
                    if (Global.Patient != null)
                        if (await DisplayAlert("Confirmation", "Save Fossa/MCT without a scan?", "Yes", "No"))
                        {
                            Global.NewScans.Add(new ScanClass());
                            Global.NewScans[^1].ScannerSerial = fossaSerial;
                            Global.NewScans[^1].ScanDateTime = fossaDateTime;
                            Global.NewScans[^1].Listing = Global.Patient.Listing;
                            Global.NewScans[^1].Composite = false;
                            Global.NewScans[^1].Data = new float[2, 0];
                            Global.NewScans[^1].Comment = "";
                            Global.NewScans[^1].Note = "";
                            Global.NewScans[^1].Pre = true;
                            Global.NewScans[^1].Pat = false;
                            if (Global.Settings.SaveMode != Global.SaveModes.AutoSave && !Global.Demo)
                            {
                                EditScanPopup popup = new EditScanPopup(Global.NewScans[^1].ScanDateTime.ToString(), false, "",
                                    Global.Patient.Listing, Global.NewScans[^1].Pre, "");
                                await this.ShowPopupAsync(popup);
                                if (popup.IsOkResult)
                                {
                                    Global.NewScans[^1].Note = popup.Note;
                                    Global.NewScans[^1].Listing = popup.Listing;
                                    Global.NewScans[^1].Pre = popup.Pre;
                                    Global.NewScans[^1].Comment = popup.Comment;
                                }
                            }
                            SaveLastScan();
                        }
                }
                Global.NewScans.Clear();
                ResultCompletionSource?.TrySetResult(NewScan);
                // _closing prevents a second CloseWindow call while the first is still pending. It
                // is reset if there was no window to close.
                if (!_closing)
                {
                    _closing = true;
                    if (!await CloseHost())
                        _closing = false;
                }
            }
        });
    }

    private async Task<bool> CloseHost()
    {
        await Task.CompletedTask;
        if (Window == null)
            return false;
        // ForceClose is set so the window's own close handling lets this close go through.
        if (Window is ScanWindow sw)
            sw.ForceClose = true;
        MauiApp.Current?.CloseWindow(Window);
        return true;
    }

    /// <summary>
    /// Saves the newest scan together with the page's current Fossa and MCT values. The scan is
    /// inserted after the leading pattern scans, moved from NewScans to DisplayedScans, and the
    /// main page is refreshed. Nothing happens in demo mode.
    /// </summary>
    private void SaveLastScan()
    {
        Global.Safe(GetType().Name, async () => {
            if (!Global.Demo)
            {
                if (Global.Patient == null)
                    return;
                Global.NewScans[^1].Fossa = Fossa;
                Global.NewScans[^1].MCT = MCT;
                Global.NewScans[^1].ScannedBy = Global.Settings.UserID;
                Global.NewScans[^1].ScanID = Global.NewScans[^1].Save();
                PatternCount = 0;
                while (PatternCount < Global.Patient.Scans.Count && Global.Patient.Scans[PatternCount].Pat)
                    ++PatternCount;
                Global.Patient.Scans.Insert(PatternCount, Global.NewScans[^1]);
                Global.Patient.Calc8Week();
                DisplayedScans.Add(Global.NewScans[^1]);
                Global.NewScans.RemoveAt(Global.NewScans.Count - 1);
                G.Main.MainPage?.UpdateScans(true);
                // Recoup is kept by the service only, so screening mode has none to clear.
                if (!Global.Screening)
                    G.Main.MainPage?.RecoupCommand(0);
                NewScan = true;
            }
        });
    }

    /// <summary>
    /// Writes CSV. The header row holds each scan's detail string, joined by ",," so that each scan
    /// occupies two columns. Each following row holds left,right for one sample index. A scan
    /// shorter than the longest gets an empty pair, so the columns stay aligned.
    /// </summary>
    private static string OutputScans(List<ScanClass> scans)
    {
        StringBuilder output = new StringBuilder();
        int Maxlen = 0;
        for (int i = 0; i < scans.Count; ++i)
        {
            output.Append((i > 0 ? ",," : "") + scans[i].GetDetailString());
            Maxlen = Math.Max(scans[i].Data.Length, Maxlen);
        }
        output.Append(Environment.NewLine);
        for (int j = 0; j < Maxlen / 2; ++j)
        {
            for (int i = 0; i < scans.Count; ++i)
            {
                if (i > 0)
                    output.Append(',');
                if (j < scans[i].Data.Length / 2)
                    output.Append(scans[i].Data[0, j].ToString() + "," + scans[i].Data[1, j].ToString());
                else
                    output.Append(',');
            }
            output.Append(Environment.NewLine);
        }
        return output.ToString();
    }

    private void SaveBreaks()
    {
        Global.Safe(GetType().Name, async () => {
            PlaceBreakLines = false;
            Global.SaveBreaks();
        });
    }

    private int GetMaxLen()
    {
        int Maxlen = 0;
        for (int i = 0; i < DisplayedScans.Count; ++i)
            if (DisplayedScans[i].Length > Maxlen)
                Maxlen = DisplayedScans[i].Length;
        for (int i = 0; i < Global.NewScans.Count; ++i)
            if (Global.NewScans[i].Length > Maxlen)
                Maxlen = Global.NewScans[i].Length;
        return Maxlen;
    }

    /// <summary>
    /// Maps a correlation value to a colour band. PearsonLevels are tested from index 0 down, so
    /// they are expected in descending order. The last level uses a strict comparison, so a value
    /// exactly equal to PearsonLevels[6] falls to colour 7. NaN fails every comparison and also
    /// gets colour 7.
    /// </summary>
    private static SKColor GetBackgroundColorSK(double R, int Alpha)
    {
        SKColor color;
        if (R >= Global.Settings.PearsonLevels[0])
            color = Global.Settings.PearsonColors[0];
        else if (R >= Global.Settings.PearsonLevels[1])
            color = Global.Settings.PearsonColors[1];
        else if (R >= Global.Settings.PearsonLevels[2])
            color = Global.Settings.PearsonColors[2];
        else if (R >= Global.Settings.PearsonLevels[3])
            color = Global.Settings.PearsonColors[3];
        else if (R >= Global.Settings.PearsonLevels[4])
            color = Global.Settings.PearsonColors[4];
        else if (R >= Global.Settings.PearsonLevels[5])
            color = Global.Settings.PearsonColors[5];
        else if (R > Global.Settings.PearsonLevels[6])
            color = Global.Settings.PearsonColors[6];
        else
            color = Global.Settings.PearsonColors[7];
        return new SKColor(color.Red, color.Green, color.Blue, (byte)Alpha);
    }

    /// <summary>
    /// A new scan counts as "pre" unless the patient already has a non-composite scan with data
    /// dated today.
    /// </summary>
    private static bool IsLastScanPre()
    {
        if (Global.Patient == null)
            return false;
        for (int i = 0; i < Global.Patient.Scans.Count; ++i)
            if (Global.Patient.Scans[i].ScanDateTime.Date == DateTime.Today && !Global.Patient.Scans[i].Composite && Global.Patient.Scans[i].Data.Length > 0)
                return false;
        return true;
    }

    private bool IsSegmentalScanPresent()
    {
        bool present = false;
        for (int i = 0; i < DisplayedScans.Count && !present; ++i)
            present |= DisplayedScans[i].SegmentalIndex > 0;
        for (int i = 0; i < Global.NewScans.Count && !present; ++i)
            present |= Global.NewScans[i].SegmentalIndex > 0;
        return present;
    }

    /// <summary>
    /// The WinUI rasterization scale is preferred because canvas pixels follow it. Otherwise the
    /// main display density is used, and 1 is used if that is not positive.
    /// </summary>
    private float PageDensity()
    {
#if WINDOWS
        if (sScans?.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement element && element.XamlRoot != null && element.XamlRoot.RasterizationScale > 0d)
            return (float)element.XamlRoot.RasterizationScale;
#endif
        float density = (float)DeviceDisplay.Current.MainDisplayInfo.Density;
        return density > 0f ? density : 1f;
    }

    /// <summary>
    /// Converts a sample count to a canvas Y pixel. The top LineHeight pixels are the header, and
    /// the rest of the height spans Maxlen - 2 half-counts. For example, LineHeight 20, height
    /// times density 820 and Maxlen 402 give 20 + cnt * 2 * 800 / 400, so a count of 100 lands at
    /// pixel 420.
    /// </summary>
    private int CountToPixel(float cnt)
    {
        return (int)(LineHeight + cnt * 2f * ((float)(sScans.Height * PageDensity()) - LineHeight) / (Maxlen - 2));
    }

    /// <summary>
    /// Inverse of CountToPixel, expressed in centimetres at 12.8 half-counts per cm. With the same
    /// numbers, pixel 420 gives (400 / 800) * (400 / 12.8) = 15.625.
    /// </summary>
    private float PixelToCm(float pixel)
    {
        return (pixel - LineHeight) / ((float)(sScans.Height * PageDensity()) - LineHeight) * ((Maxlen - 2) / 12.8f);
    }

    /// <summary>
    /// Converts a vertical drag offset in pixels into a shift in samples, using the same scale as
    /// CountToPixel. With the numbers above, an offset of 80 pixels gives 80 / 800 * 400 / 2 = 20
    /// counts.
    /// </summary>
    private float OffsetToCount(float offset)
    {
        return offset / ((float)(sScans.Height * PageDensity()) - LineHeight) * (Maxlen - 2f) / 2f;
    }

    /// <summary>
    /// Returns +1 or -1 when every scan slopes the same way between Position and Position + 1, and
    /// 0 when they disagree or the first scan is flat. Graph 0 and 1 read a single side. Graph 2
    /// and above read the left-minus-right difference. Each scan's own vertical offset is removed
    /// from Position first, so the caller must keep Position + 1 inside every shifted scan.
    /// </summary>
    private int SameSlope(List<ScanClass> Scans, int Position, int Graph)
    {
        int Slope(int scan)
        {
            int index = Position - (int)OffsetToCount(ScanOffsets[scan].Y);
            if (Graph >= 2)
                return Math.Sign(Scans[scan].Data[0, index] - Scans[scan].Data[1, index] - (Scans[scan].Data[0, index + 1] - Scans[scan].Data[1, index + 1]));
            return Math.Sign(Scans[scan].Data[Graph, index] - Scans[scan].Data[Graph, index + 1]);
        }

        bool same = true;
        int slope = Slope(0);
        if (slope == 0)
            return 0;
        for (int i = 1; i < Scans.Count && same; ++i)
            same = slope == Slope(i);
        return same ? slope : 0;
    }

    /// <summary>
    /// Builds the composite as the point-by-point mean of every non-composite scan, with each scan
    /// shifted by its own offset. The length is the shortest shifted end. Indexes that fall outside
    /// a scan are clamped to its first or last sample rather than skipped, so every scan always
    /// contributes to each point.
    /// </summary>
    private void CalcComposite()
    {
        Global.Safe(GetType().Name, async () => {
            if (CmpScan != null && DisplayedScans.Count + Global.NewScans.Count > 1)
            {
                List<ScanClass> scans = DisplayedScans.ToList();
                List<SKPoint> offsets = ScanOffsets.GetRange(0, DisplayedScans.Count);
                for (int i = 0; i < Global.NewScans.Count; ++i)
                    if (!Global.NewScans[i].Composite)
                    {
                        scans.Add(Global.NewScans[i]);
                        offsets.Add(ScanOffsets[DisplayedScans.Count + i]);
                    }
                int length = int.MaxValue;
                for (int i = 0; i < scans.Count; ++i)
                    length = Math.Min(scans[i].Length / 2 + (int)OffsetToCount(offsets[i].Y), length);
                CmpScan.Data = new float[2, length];
                for (int j = 0; j < length; ++j)
                    for (int side = 0; side < 2; ++side)
                    {
                        CmpScan.Data[side, j] = 0f;
                        for (int i = 0; i < scans.Count; ++i)
                        {
                            int index = j - (int)OffsetToCount(offsets[i].Y);
                            if (index < 0)
                                index = 0;
                            if (index >= scans[i].Length / 2)
                                index = scans[i].Length / 2 - 1;
                            CmpScan.Data[side, j] += scans[i].Data[side, index];
                        }
                        // Divides by the number of contributing scans. The guard above ensures at
                        // least two scans are present.
                        CmpScan.Data[side, j] /= scans.Count;
                    }
            }
        });
    }

    private void UpdateStatLabel()
    {
        Global.Safe(GetType().Name, async () => {
            lStatType.Text = Global.Settings.StatType switch
            {
                PelriVanStats.StatType.RelativeSlope => "Relative Slope",
                PelriVanStats.StatType.AbsoluteSlope => "Absolute Slope",
                PelriVanStats.StatType.Pearson => "Pearson",
                _ => "None"
            };
            lStatType.IsVisible = btnSegmental.IsVisible;
        });
    }

    private void DrawScans()
    {
        Global.Safe(GetType().Name, async () => {
            sScans.InvalidateSurface();
            sScanDetails.InvalidateSurface();
        });
    }

    private void ScanView_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            SKCanvas canvas = e.Surface.Canvas;
            SKImageInfo info = e.Info;
            canvas.Clear();

            void DrawText(string s, float x, float y, SKFont textFont, SKPaint paint)
            {
                using SKTextBlob? blob = SKTextBlob.Create(s, textFont);
                if (blob != null)
                    canvas.DrawText(blob, x, y, paint);
            }

            using SKPaint fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
            using SKPaint textPaint = new SKPaint { IsAntialias = true };
            using SKPaint linePaint = new SKPaint { Style = SKPaintStyle.StrokeAndFill, IsAntialias = true };
            string units = Global.Settings.SI ? "Cm" : "In";
            btnFossa.IsVisible = btnMCT.IsVisible = btnInfant.IsVisible = btnSegmental.IsVisible = Global.IsLines(View) || DisplayedScans.Count + Global.NewScans.Count > 10;
            UpdateStatLabel();
            if (Global.IsLines(View))
                cbImage.IsVisible = false;
            else if (cbImage.ItemsSource == null && !_altImagesLoading)
            {
                if (!Global.Screening && Global.Patient != null)
                {
                    _altImagesLoading = true;
                    // The patient ID is captured before the asynchronous call. The results are
                    // applied on the UI thread, and "Default" is put first only when there is at
                    // least one image.
                    Guid patID = Global.Patient.PatID;
                    Global.Safe(GetType().Name, async () => {
                        List<ImageDto> images = await Global.API.GetImages(patID);
                        Dispatcher.Dispatch(() => {
                            foreach (ImageDto image in images)
                                altImages.Add(new ImageData(image.ImageId ?? Guid.Empty, image.ImageDateTime, image.Name));
                            if (altImages.Count > 0)
                            {
                                altImages.Insert(0, new ImageData(Guid.Empty, DateTime.Now, "Default"));
                                cbImage.SelectedIndex = 0;
                            }
                            cbImage.ItemsSource = altImages;
                            cbImage.IsVisible = altImages.Count > 0;
                            sScans.InvalidateSurface();
                        });
                    });
                }
                else
                    cbImage.ItemsSource = altImages;
            }
            else
                cbImage.IsVisible = altImages.Count > 0;

            if (DisplayedScans.Count + Global.NewScans.Count > 0)
            {
                CalcComposite();
                if (Global.IsLines(View) || DisplayedScans.Count + Global.NewScans.Count > 10)
                {
                    SKFont font = CF.ViewScans_ScanView;
                    // LineHeight is the header band height. The pixel and count conversions depend
                    // on it, and the detail canvas sets it as well.
                    LineHeight = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent - 1f;
                    float left1 = font.MeasureText("99.0");
                    float right = info.Width - font.MeasureText("99.0");
                    // The plot area is split into three equal columns. Delta view shows left,
                    // delta and right columns. DT view uses the first two columns as one wide DT
                    // plot, with the delta column on the right.
                    float width = (right - left1) / 3f;
                    Left2 = width + left1;
                    Left3 = width * 2f + left1;
                    fillPaint.Color = Global.Settings.ColorLineGraphEdges;
                    canvas.DrawRect(0f, 0f, info.Width, LineHeight, fillPaint);
                    canvas.DrawRect(0f, 0f, left1, info.Height, fillPaint);
                    canvas.DrawRect(right, 0f, font.MeasureText("100.0"), info.Height, fillPaint);
                    textPaint.Color = SKColors.Black;
                    float textTop = -font.Metrics.Ascent;
                    DrawText(units, (left1 - font.MeasureText(units)) / 2f, textTop, font, textPaint);
                    DrawText(units, (left1 - font.MeasureText(units)) / 2f + right, textTop, font, textPaint);
                    string minText = Global.TempStr(Global.Settings.DTMin, false, "0.0", true);
                    string maxText = Global.TempStr(Global.Settings.DTMax, false, "0.0", true);
                    string deltaText = Global.TempStr(2f, true, "", true);
                    float range = Global.Settings.DTMax - Global.Settings.DTMin;
                    if (View == ViewType.Delta)
                    {
                        DrawText(minText, left1, textTop, font, textPaint);
                        DrawText(maxText, Left2 - font.MeasureText(maxText), textTop, font, textPaint);
                        DrawText(minText, Left3, textTop, font, textPaint);
                        DrawText(maxText, right - font.MeasureText(maxText), textTop, font, textPaint);
                        DrawText(deltaText, Left2, textTop, font, textPaint);
                        DrawText(deltaText, Left3 - font.MeasureText(deltaText), textTop, font, textPaint);
                        DrawText("DELTA-T", (Left3 - Left2 - font.MeasureText("DELTA-T")) / 2f + Left2, textTop, font, textPaint);
                        linePaint.Color = SKColors.White;
                        linePaint.StrokeWidth = 1f;
                        canvas.DrawLine(Left2, 0f, Left2, info.Height, linePaint);
                        if (Global.Settings.YoungbloodArea)
                        {
                            fillPaint.Color = new SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
                            // The highlight band maps the HighlightLow to HighlightHigh range onto
                            // a column, scaled by the DTMin to DTMax range. For example, DTMin 20,
                            // DTMax 40, a band from 30 to 32 and a width of 300 gives x = 150 and
                            // a width of 30.
                            canvas.DrawRect(left1 + (Global.Settings.HighlightLow - Global.Settings.DTMin) / range * width, LineHeight,
                                (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / range * width, info.Height - LineHeight, fillPaint);
                            canvas.DrawRect(Left3 + (Global.Settings.HighlightLow - Global.Settings.DTMin) / range * width, LineHeight,
                                (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / range * width, info.Height - LineHeight, fillPaint);
                        }
                    }
                    else
                    {
                        DrawText(minText, left1, textTop, font, textPaint);
                        DrawText(maxText, Left3 - font.MeasureText(maxText), textTop, font, textPaint);
                        DrawText(deltaText, Left3, textTop, font, textPaint);
                        DrawText(deltaText, right - font.MeasureText(deltaText), textTop, font, textPaint);
                        DrawText("DELTA-T", (right - Left3 - font.MeasureText("DELTA-T")) / 2f + Left3, textTop, font, textPaint);
                        if (Global.Settings.YoungbloodArea)
                        {
                            fillPaint.Color = new SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
                            canvas.DrawRect(left1 + (Global.Settings.HighlightLow - Global.Settings.DTMin) / range * width * 2f, LineHeight,
                                (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / range * width * 2f, info.Height - LineHeight, fillPaint);
                        }
                    }
                    // Six distance ticks, for t = 0 to 5, are spaced evenly from the bottom up.
                    // Each label is (Maxlen - 1) * t / 64.
                    for (float t = 0f; t < 6f; ++t)
                    {
                        string dist = Global.DistStr((Maxlen - 1) * t / 64f, "0.0", false);
                        float y = info.Height - LineHeight - t * (info.Height - 2f * LineHeight) / 5f - font.Metrics.Ascent;
                        DrawText(dist, 0f, y, font, textPaint);
                        DrawText(dist, info.Width - font.MeasureText(((Maxlen - 2) * t / 64f).ToString("0.0")), y, font, textPaint);
                    }
                    linePaint.Color = SKColors.White;
                    linePaint.StrokeWidth = 1f;
                    canvas.DrawLine(left1, 0f, left1, info.Height, linePaint);
                    canvas.DrawLine(Left3, 0f, Left3, info.Height, linePaint);
                    canvas.DrawLine(right, 0f, right, info.Height, linePaint);
                    canvas.DrawLine(0f, 0f, info.Width, 0f, linePaint);
                    canvas.DrawLine(left1, LineHeight, right, LineHeight, linePaint);
                    try
                    {
                        bool single = Global.Settings.DeltaDT && DisplayedScans.Count + Global.NewScans.Count == 1;
                        // Earlier scans are drawn from last to first, so scan 1 ends up on top.
                        // The first ten scans take overlay colours by position, and the rest are
                        // white.
                        for (int i = DisplayedScans.Count - 1; i >= 0; --i)
                        {
                            SKColor color;
                            if (DisplayedScans[i].Normal)
                                color = Global.Settings.ColorNormal;
                            else if (DisplayedScans[i].Composite)
                                color = Global.Settings.ColorComposite;
                            else if (DisplayedScans[i].Pat)
                                color = Global.Settings.ColorPattern;
                            else if (i < 10)
                                color = Global.Settings.ColorOverlay[i];
                            else
                                color = SKColors.White;
                            bool last = i == DisplayedScans.Count - 1;
                            if (View == ViewType.Delta)
                            {
                                DisplayedScans[i].DrawScan(ViewType.Left, canvas, color, Maxlen, left1, LineHeight, width, info.Height - LineHeight, Global.Settings.DTLines && last, single, false, ScanOffsets[i].X, ScanOffsets[i].Y, LocalClip, true, 1f, true);
                                DisplayedScans[i].DrawScan(ViewType.Delta, canvas, color, Maxlen, Left2, LineHeight, width, info.Height - LineHeight, last, single, false, ScanOffsets[i].X, ScanOffsets[i].Y, LocalClip, true, 1f, true);
                                DisplayedScans[i].DrawScan(ViewType.Right, canvas, color, Maxlen, Left3, LineHeight, width, info.Height - LineHeight, Global.Settings.DTLines && last, single, false, ScanOffsets[i].X, ScanOffsets[i].Y, LocalClip, true, 1f, true);
                            }
                            else
                            {
                                DisplayedScans[i].DrawScan(ViewType.Delta, canvas, color, Maxlen, Left3, LineHeight, width, info.Height - LineHeight, last, single, false, ScanOffsets[i].X, ScanOffsets[i].Y, LocalClip, true, 1f, true);
                                DisplayedScans[i].DrawScan(ViewType.DT, canvas, color, Maxlen, left1, LineHeight, width * 2f, info.Height - LineHeight, Global.Settings.DTLines && last, single, false, ScanOffsets[i].X, ScanOffsets[i].Y, LocalClip, true, 1f, true);
                            }
                        }
                        for (int i = 0; i < Global.NewScans.Count; ++i)
                        {
                            SKColor color;
                            if (Global.NewScans[i].Composite)
                                color = Global.Settings.ColorComposite;
                            else if (i + DisplayedScans.Count < 10)
                                color = Global.Settings.ColorOverlay[i + DisplayedScans.Count];
                            else
                                color = SKColors.White;
                            // The delta-T reference lines belong to the last displayed scan. If
                            // there are no displayed scans, they go to the first new scan instead.
                            bool first = i == 0 && DisplayedScans.Count == 0;
                            SKPoint offset = ScanOffsets[i + DisplayedScans.Count];
                            if (View == ViewType.Delta)
                            {
                                Global.NewScans[i].DrawScan(ViewType.Left, canvas, color, Maxlen, left1, LineHeight, width, info.Height - LineHeight, Global.Settings.DTLines && first, single, false, offset.X, offset.Y, LocalClip, true, 1f, true);
                                Global.NewScans[i].DrawScan(ViewType.Delta, canvas, color, Maxlen, Left2, LineHeight, width, info.Height - LineHeight, first, single, false, offset.X, offset.Y, LocalClip, true, 1f, true);
                                Global.NewScans[i].DrawScan(ViewType.Right, canvas, color, Maxlen, Left3, LineHeight, width, info.Height - LineHeight, Global.Settings.DTLines && first, single, false, offset.X, offset.Y, LocalClip, true, 1f, true);
                            }
                            else
                            {
                                Global.NewScans[i].DrawScan(ViewType.Delta, canvas, color, Maxlen, Left3, LineHeight, width, info.Height - LineHeight, first, single, false, offset.X, offset.Y, LocalClip, true, 1f, true);
                                Global.NewScans[i].DrawScan(ViewType.DT, canvas, color, Maxlen, left1, LineHeight, width * 2f, info.Height - LineHeight, Global.Settings.DTLines && first, single, false, offset.X, offset.Y, LocalClip, true, 1f, true);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (PlaceBreakLines)
                    {
                        string message = "Place Lines - Left Click to Add, Right Click to Remove, 'C' to Clear";
                        textPaint.Color = SKColors.Yellow;
                        DrawText(message, (info.Width - CF.ViewScans_PlaceLine.MeasureText(message)) / 2f, LineHeight - CF.ViewScans_PlaceLine.Metrics.Ascent, CF.ViewScans_PlaceLine, textPaint);
                    }
                    for (int line = 0; line < 2; ++line)
                    {
                        if (LineLocation[line] <= 0f)
                            continue;
                        SKColor color = PlaceBreakLines ? SKColors.Yellow : SKColors.White;
                        // SelectedScan is 1-based, with 0 or below meaning nothing is selected. A
                        // selected line takes the colour of that scan.
                        if (SelectedScan > 0)
                        {
                            if (SelectedScan < DisplayedScans.Count)
                            {
                                if (DisplayedScans[SelectedScan - 1].Composite)
                                    color = Global.Settings.ColorComposite;
                                else if (DisplayedScans[SelectedScan - 1].Pat)
                                    color = Global.Settings.ColorPattern;
                                else if (SelectedScan < 11)
                                    color = Global.Settings.ColorOverlay[SelectedScan - 1];
                            }
                            else if (SelectedScan < 11)
                                color = Global.Settings.ColorOverlay[SelectedScan - 1];
                        }
                        linePaint.Color = color;
                        linePaint.StrokeWidth = 1f;
                        float lineY = CountToPixel(LineLocation[line]);
                        canvas.DrawLine(left1, lineY, right, lineY, linePaint);
                        linePaint.Color = SKColors.White;
                        if (SelectedScan > 0 && SelectedScan <= DisplayedScans.Count)
                        {
                            ScanClass scan = DisplayedScans[SelectedScan - 1];
                            float offsetCount = OffsetToCount(ScanOffsets[SelectedScan - 1].Y);
                            // Converts the line position to a sample index in the scan's own data,
                            // removing its vertical shift. For segmental scans, indexes at or past
                            // SegmentalIndex are wrapped back by the per-side length and then
                            // moved forward by SegmentalIndex. A negative result is left as it is
                            // and is rejected by the range check.
                            int index = (int)Math.Floor(LineLocation[line] - offsetCount);
                            if (scan.SegmentalIndex > 0 && index >= scan.SegmentalIndex)
                            {
                                index -= scan.Data.Length / 2;
                                if (index >= 0)
                                    index += scan.SegmentalIndex;
                            }
                            if (index >= 0 && index < scan.Data.Length / 2)
                            {
                                int index2 = -1;
                                if (line == 0 && LineLocation[1] > 0f)
                                {
                                    index2 = (int)Math.Floor(LineLocation[1] - offsetCount);
                                    if (scan.SegmentalIndex > 0 && index2 >= scan.SegmentalIndex)
                                    {
                                        index2 -= scan.Data.Length / 2;
                                        if (index2 >= 0)
                                            index2 += scan.SegmentalIndex;
                                    }
                                }
                                SKFont detailFont = Global.Settings.DetailFont;
                                float centre = (info.Width - detailFont.MeasureText("40.00°C ")) / 2f;
                                // When both lines are placed, the first line shows the change
                                // between the two positions instead of absolute temperatures. The
                                // centre label names the side whose right-minus-left difference
                                // grew.
                                if (line == 0 && index2 >= 0 && index2 < scan.Data.Length / 2)
                                {
                                    DrawText("Δ" + Global.TempStr(scan.Data[0, index] - scan.Data[0, index2], true, "0.00", true), left1, lineY, detailFont, linePaint);
                                    string rightText = "Δ" + Global.TempStr(scan.Data[1, index] - scan.Data[1, index2], true, "0.00", true);
                                    DrawText(rightText, right - detailFont.MeasureText(rightText), lineY, detailFont, linePaint);
                                    float diff = scan.Data[1, index] - scan.Data[0, index] - (scan.Data[1, index2] - scan.Data[0, index2]);
                                    if (diff >= 0f)
                                        DrawText("ΔR" + Global.TempStr(diff, true, "0.00", true), centre, lineY, detailFont, linePaint);
                                    else
                                        DrawText("ΔL" + Global.TempStr(scan.Data[0, index] - scan.Data[1, index] - (scan.Data[0, index2] - scan.Data[1, index2]), true, "0.00", true), centre, lineY, detailFont, linePaint);
                                }
                                else
                                {
                                    DrawText(Global.TempStr(scan.Data[0, index], false, "00.00", true), left1, lineY, detailFont, linePaint);
                                    string rightText = Global.TempStr(scan.Data[1, index], false, "00.00", true);
                                    DrawText(rightText, right - detailFont.MeasureText(rightText), lineY, detailFont, linePaint);
                                    if (scan.Data[1, index] > scan.Data[0, index])
                                        DrawText("R" + Global.TempStr(scan.Data[1, index] - scan.Data[0, index], true, "0.00", true), centre, lineY, detailFont, linePaint);
                                    else
                                        DrawText("L" + Global.TempStr(scan.Data[0, index] - scan.Data[1, index], true, "0.00", true), centre, lineY, detailFont, linePaint);
                                }
                            }
                        }
                    }
                    if (Global.Settings.ShowLines && Global.Patient != null)
                    {
                        linePaint.Color = Global.Settings.ColorBreakLines;
                        linePaint.StrokeWidth = 1f;
                        for (int column = 0; column < 3; ++column)
                            for (int k = 0; k < Global.Patient.Breaks[column].Count; ++k)
                            {
                                // Break positions are stored in cm and converted through counts to
                                // pixels. Breaks[0] is drawn in the left column, Breaks[1] in the
                                // right column and Breaks[2] in the delta column. In DT view only
                                // Breaks[2] is drawn.
                                float breakY = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][k]));
                                if (View == ViewType.Delta)
                                    canvas.DrawLine(column == 0 ? left1 : column == 1 ? Left3 : Left2, breakY,
                                        column == 0 ? Left2 : column == 1 ? right : Left3, breakY, linePaint);
                                else if (column == 2)
                                    canvas.DrawLine(Left3, breakY, right, breakY, linePaint);
                            }
                    }
                    if (ShowDataPoints)
                    {
                        linePaint.Color = SKColors.LightBlue;
                        linePaint.StrokeWidth = 1f;
                        textPaint.Color = SKColors.White;
                        for (int k = 0; k < Maxlen / 2; ++k)
                        {
                            canvas.DrawLine(0f, CountToPixel(k), info.Width, CountToPixel(k), linePaint);
                            DrawText(k.ToString(), 0f, CountToPixel(k) - font.Metrics.Ascent, font, textPaint);
                        }
                    }
                    if (Global.Settings.ShowStats && Global.Settings.ShowLines && Global.Patient != null)
                    {
                        // Per-region statistics are shown only with exactly two scans, a stat type
                        // selected and no segmental scan. Otherwise the break regions are just
                        // shaded.
                        if (DisplayedScans.Count + Global.NewScans.Count != 2 || Global.Settings.StatType == PelriVanStats.StatType.None || IsSegmentalScanPresent())
                        {
                            fillPaint.Color = new SKColor(255, 255, 0, (byte)Global.Settings.PearsonAlpha);
                            for (int column = 0; column < 3; ++column)
                                for (int k = 0; k < Global.Patient.Breaks[column].Count / 2; ++k)
                                {
                                    int rectTop = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][k * 2]));
                                    int rectBottom = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][k * 2 + 1]));
                                    if (column == 0)
                                    {
                                        if (View == ViewType.Delta)
                                            canvas.DrawRect(SKRect.Create(left1 + 1f, rectTop + 1, Left2 - left1 - 1f, rectBottom - rectTop - 1), fillPaint);
                                    }
                                    else if (column == 1)
                                    {
                                        if (View == ViewType.Delta)
                                            canvas.DrawRect(SKRect.Create(Left3 + 1f, rectTop + 1, right - Left3 - 2f, rectBottom - rectTop - 1), fillPaint);
                                    }
                                    else if (View == ViewType.Delta)
                                        canvas.DrawRect(SKRect.Create(Left2 + 1f, rectTop + 1, Left3 - Left2 - 2f, rectBottom - rectTop - 1), fillPaint);
                                    else
                                        canvas.DrawRect(SKRect.Create(Left3 + 1f, rectTop, right - Left3 - 2f, rectBottom - rectTop), fillPaint);
                                }
                        }
                        else
                        {
                            float statLine = StatFont.Metrics.Descent - StatFont.Metrics.Ascent;
                            for (int stat = 0; stat < 3; ++stat)
                            {
                                string suffix = stat == 0 ? "P" : stat == 1 ? "R" : "A";
                                bool current = Global.Settings.StatType == (PelriVanStats.StatType)stat;
                                for (int column = 0; column < 3; ++column)
                                {
                                    if (Global.Patient.Breaks[column].Count <= 1)
                                        continue;
                                    textPaint.Color = Global.Settings.ColorBreakLines;
                                    double weighted = 0d;
                                    double span = 0d;
                                    for (int k = 0; k < Global.Patient.Breaks[column].Count / 2; ++k)
                                    {
                                        // Region ends are snapped to the nearest half count. For
                                        // example, 12.3 becomes 12.5.
                                        float start = (float)Math.Round(Global.CmToCount(Global.Patient.Breaks[column][k * 2]) * 2f) / 2f;
                                        float end = (float)Math.Round(Global.CmToCount(Global.Patient.Breaks[column][k * 2 + 1]) * 2f) / 2f;
                                        double value = PelriVanStats.Compare(DisplayedScans.ToList(), ScanOffsets, OffsetToCount(1f), start, end, column, (PelriVanStats.StatType)stat, out float[] points);
                                        if (!double.IsNaN(value))
                                        {
                                            // The column total is the mean of region scores
                                            // weighted by region length. If every region is NaN,
                                            // span stays 0, 0 / 0 gives NaN, and the total is not
                                            // drawn.
                                            weighted += value * (end - start);
                                            span += end - start;
                                        }
                                        SKColor background = GetBackgroundColorSK(value, Global.Settings.PearsonAlpha);
                                        if (double.IsNaN(value))
                                            continue;
                                        string label = (value * 100d).ToString("0") + "%" + suffix;
                                        int rectTop = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][k * 2]));
                                        int rectBottom = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][k * 2 + 1]));
                                        float labelY = rectTop + stat * statLine - StatFont.Metrics.Ascent;
                                        if (column == 0)
                                        {
                                            if (View == ViewType.Delta)
                                            {
                                                if (current)
                                                {
                                                    fillPaint.Color = background;
                                                    canvas.DrawRect(SKRect.Create(left1 + 1f, rectTop + 1, Left2 - left1 - 1f, rectBottom - rectTop - 1), fillPaint);
                                                    if (points != null)
                                                        for (int p = 0; p < points.Length; ++p)
                                                        {
                                                            // Each point score is drawn as a grey strip, from 0
                                                            // (black) to 1 (white).
                                                            byte shade = (byte)(int)(points[p] * 255f);
                                                            fillPaint.Color = new SKColor(shade, shade, shade, 255);
                                                            canvas.DrawRect(left1 + 1f, CountToPixel(start + p), 10f, CountToPixel(1f) - CountToPixel(0f), fillPaint);
                                                        }
                                                }
                                                DrawText(label, left1 + 10f, labelY, StatFont, textPaint);
                                            }
                                        }
                                        else if (column == 1)
                                        {
                                            if (View == ViewType.Delta)
                                            {
                                                if (current)
                                                {
                                                    fillPaint.Color = background;
                                                    canvas.DrawRect(SKRect.Create(Left3 + 1f, rectTop + 1, right - Left3 - 2f, rectBottom - rectTop - 1), fillPaint);
                                                    if (points != null)
                                                        for (int p = 0; p < points.Length; ++p)
                                                        {
                                                            byte shade = (byte)(int)(points[p] * 255f);
                                                            fillPaint.Color = new SKColor(shade, shade, shade, 255);
                                                            canvas.DrawRect(Left3 + 1f, CountToPixel(start + p), 10f, CountToPixel(1f) - CountToPixel(0f), fillPaint);
                                                        }
                                                }
                                                float statWidth = StatFont.MeasureText("-0.0000 -0.0000");
                                                DrawText(label, (View == ViewType.Delta ? Left3 : left1 + statWidth) + 10f, labelY, StatFont, textPaint);
                                            }
                                        }
                                        else
                                        {
                                            if (current)
                                            {
                                                fillPaint.Color = background;
                                                if (View == ViewType.Delta)
                                                {
                                                    canvas.DrawRect(SKRect.Create(Left2 + 1f, rectTop + 1, Left3 - Left2 - 2f, rectBottom - rectTop - 1), fillPaint);
                                                    if (points != null)
                                                        for (int p = 0; p < points.Length; ++p)
                                                        {
                                                            byte shade = (byte)(int)(points[p] * 255f);
                                                            fillPaint.Color = new SKColor(shade, shade, shade, 255);
                                                            canvas.DrawRect(Left2 + 1f, CountToPixel(start + p), 10f, CountToPixel(1f) - CountToPixel(0f), fillPaint);
                                                        }
                                                }
                                                else
                                                {
                                                    canvas.DrawRect(SKRect.Create(Left3 + 1f, rectTop, right - Left3 - 2f, rectBottom - rectTop), fillPaint);
                                                    if (points != null)
                                                        for (int p = 0; p < points.Length; ++p)
                                                        {
                                                            byte shade = (byte)(int)(points[p] * 255f);
                                                            fillPaint.Color = new SKColor(shade, shade, shade, 255);
                                                            canvas.DrawRect(Left3 + 1f, CountToPixel(start + p), 10f, CountToPixel(1f) - CountToPixel(0f), fillPaint);
                                                        }
                                                }
                                            }
                                            DrawText(label, (View == ViewType.Delta ? Left2 : Left3) + 10f, labelY, StatFont, textPaint);
                                        }
                                    }
                                    if (!double.IsNaN(weighted / span))
                                    {
                                        SKColor totalColor = GetBackgroundColorSK(weighted / span, 255);
                                        string total = (weighted * 100d / span).ToString("0") + "%" + suffix;
                                        float totalX = 0f;
                                        if (View == ViewType.Delta)
                                            totalX = column == 0 ? Left2 : column == 1 ? right - 1f : Left3 - 1f;
                                        else if (column == 2)
                                            totalX = right - 1f;
                                        if (totalX != 0f)
                                        {
                                            float totalWidth = StatFont.MeasureText(total);
                                            float firstBreak = CountToPixel(Global.CmToCount(Global.Patient.Breaks[column][0]));
                                            // The total goes beside the first break when that
                                            // break is near the top. Otherwise it is stacked one
                                            // text line per stat type from count 0.
                                            float totalY = firstBreak < statLine ? firstBreak : CountToPixel(0f) + stat * statLine;
                                            fillPaint.Color = totalColor;
                                            canvas.DrawRect(totalX - totalWidth, totalY, totalWidth, statLine, fillPaint);
                                            textPaint.Color = SKColors.Black;
                                            DrawText(total, totalX - totalWidth, totalY - StatFont.Metrics.Ascent, StatFont, textPaint);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (DisplayedScans.Count + Global.NewScans.Count > 2)
                {
                    LegendHeight = ScanClass.DrawBarGraphLegend(canvas, 0f, 0f, info.Width, 24f, 16f, View == ViewType.BarDelta, true);
                    LegendHeight *= 0.9f;
                    cbImage.Margin = new Thickness(0d, LegendHeight, 0d, 0d);
                    for (int i = 0; i < Global.NewScans.Count; ++i)
                        Global.NewScans[i].DrawScan(View, canvas, SKColors.White, 0, info.Width * (float)(i % 5) / 5f, LegendHeight + (info.Height - LegendHeight) * (i / 5) / 2f,
                            info.Width / 5f, info.Height / 2f, false, false, false, 0f, info.Width, true, false, 1f, true);
                    for (int i = 0; i < DisplayedScans.Count; ++i)
                        DisplayedScans[i].DrawScan(View, canvas, SKColors.White, 0, info.Width * (float)((i + Global.NewScans.Count) % 5) / 5f, LegendHeight + (info.Height - LegendHeight) * ((i + Global.NewScans.Count) / 5) / 2f,
                            info.Width / 5f, info.Height / 2f, false, false, false, 0f, info.Width, true, false, 1f, true);
                }
                else if (Global.NewScans.Count == 2)
                {
                    // DrawScan returns the height of its header. The image picker is moved below
                    // that header.
                    cbImage.Margin = new Thickness(0d, (int)Global.NewScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true), 0d, 0d);
                    linePaint.Color = SKColors.White;
                    linePaint.StrokeWidth = 1f;
                    float lineTop = Global.NewScans[1].DrawScan(View, canvas, SKColors.White, 0, info.Width / 2f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true);
                    canvas.DrawLine(info.Width / 2f, lineTop, info.Width / 2f, info.Height, linePaint);
                }
                else if (Global.NewScans.Count == 1)
                {
                    if (DisplayedScans.Count == 1)
                    {
                        cbImage.Margin = new Thickness(0d, (int)DisplayedScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true), 0d, 0d);
                        linePaint.Color = SKColors.White;
                        linePaint.StrokeWidth = 1f;
                        float lineTop = Global.NewScans[0].DrawScan(View, canvas, SKColors.White, 0, info.Width / 2f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true);
                        canvas.DrawLine(info.Width / 2f, lineTop, info.Width / 2f, info.Height, linePaint);
                    }
                    else if (Chart)
                    {
                        cbImage.Margin = new Thickness(0d, (int)Global.NewScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width / 2f, true, true, 1f, true), 0d, 0d);
                        Global.NewScans[0].DrawChart(canvas, info.Width / 2f, 0f, info.Width / 2f, info.Height);
                        linePaint.Color = SKColors.White;
                        linePaint.StrokeWidth = 1f;
                        canvas.DrawLine(info.Width / 2f, 0f, info.Width / 2f, info.Height, linePaint);
                    }
                    else
                        cbImage.Margin = new Thickness(0d, (int)Global.NewScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true), 0d, 0d);
                }
                else if (DisplayedScans.Count > 1)
                {
                    cbImage.Margin = new Thickness(0d, (int)DisplayedScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true), 0d, 0d);
                    linePaint.Color = SKColors.White;
                    linePaint.StrokeWidth = 1f;
                    float lineTop = DisplayedScans[1].DrawScan(View, canvas, SKColors.White, 0, info.Width / 2f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true);
                    canvas.DrawLine(info.Width / 2f, lineTop, info.Width / 2f, info.Height, linePaint);
                }
                else if (DisplayedScans.Count > 0)
                {
                    if (Chart)
                    {
                        cbImage.Margin = new Thickness(0d, (int)DisplayedScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width / 2f, info.Height, false, false, false, 0f, info.Width / 2f, true, true, 1f, true), 0d, 0d);
                        DisplayedScans[0].DrawChart(canvas, info.Width / 2f, 0f, info.Width / 2f, info.Height);
                        linePaint.Color = SKColors.White;
                        linePaint.StrokeWidth = 1f;
                        canvas.DrawLine(info.Width / 2f, 0f, info.Width / 2f, info.Height, linePaint);
                    }
                    else
                        cbImage.Margin = new Thickness(0d, DisplayedScans[0].DrawScan(View, canvas, SKColors.White, 0, 0f, 0f, info.Width, info.Height, false, false, false, 0f, info.Width, true, true, 1f, true), 0d, 0d);
                }
            }
            sScanDetails.InvalidateSurface();
        });
    }

    private void ScanDetail_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            e.Surface.Canvas.Clear();
            SKCanvas canvas = e.Surface.Canvas;
            SKImageInfo info = e.Info;

            void DrawText(string s, float x, float y, SKFont textFont, SKPaint paint)
            {
                using SKTextBlob? blob = SKTextBlob.Create(s, textFont);
                if (blob != null)
                    canvas.DrawText(blob, x, y, paint);
            }

            SKFont font = Global.Settings.DetailFont;
            LineHeight = font.Metrics.Descent - font.Metrics.Ascent - 1f;
            // The detail strip grows to one text row per scan, with a minimum of 50
            // device-independent units.
            sScanDetails.HeightRequest = Math.Max(LineHeight / PageDensity() * (DisplayedScans.Count + Global.NewScans.Count), 50f);
            using SKPaint textPaint = new SKPaint { IsAntialias = true };
            using SKPaint fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
            float tempWidth = font.MeasureText("40.00°C ");
            for (int i = DisplayedScans.Count - 1; i >= 0; --i)
            {
                SKColor color;
                if (DisplayedScans[i].Normal)
                    color = Global.Settings.ColorNormal;
                else if (DisplayedScans[i].Composite)
                    color = Global.Settings.ColorComposite;
                else if (DisplayedScans[i].Pat)
                    color = Global.Settings.ColorPattern;
                else if (i < 10)
                    color = Global.Settings.ColorOverlay[i];
                else
                    color = SKColors.White;
                textPaint.Color = color;
                float y = i * LineHeight - font.Metrics.Ascent;
                if (Global.Settings.ScanStats)
                    DrawText(DisplayedScans[i].GetStatString(), (info.Width + tempWidth) / 2f, y, font, textPaint);
                // The temperature readout follows only the first line. It is drawn when a line has
                // been placed (position 0 or above).
                if (LineLocation[0] >= 0f)
                {
                    int index = (int)Math.Floor(LineLocation[0] - OffsetToCount(ScanOffsets[i].Y));
                    if (DisplayedScans[i].SegmentalIndex > 0 && index >= DisplayedScans[i].SegmentalIndex)
                    {
                        index -= DisplayedScans[i].Data.Length / 2;
                        if (index >= 0)
                            index += DisplayedScans[i].SegmentalIndex;
                    }
                    if (index >= 0 && index < DisplayedScans[i].Data.Length / 2)
                    {
                        DrawText(Global.TempStr(DisplayedScans[i].Data[0, index], false, "00.00", true), 0f, y, font, textPaint);
                        DrawText(Global.TempStr(DisplayedScans[i].Data[1, index], false, "00.00", true), info.Width - font.MeasureText("40.00°C"), y, font, textPaint);
                        if (DisplayedScans[i].Data[1, index] > DisplayedScans[i].Data[0, index])
                            DrawText("R" + Global.TempStr(DisplayedScans[i].Data[1, index] - DisplayedScans[i].Data[0, index], true, "0.00", true), (info.Width - tempWidth) / 2f, y, font, textPaint);
                        else
                            DrawText("L" + Global.TempStr(DisplayedScans[i].Data[0, index] - DisplayedScans[i].Data[1, index], true, "0.00", true), (info.Width - tempWidth) / 2f, y, font, textPaint);
                    }
                }
                string detail = (i + 1).ToString() + ": " + DisplayedScans[i].GetDetailString();
                if (SelectedScan == i + 1)
                {
                    fillPaint.Color = Global.Settings.BrushOverlaySelected;
                    canvas.DrawRect(tempWidth, i * LineHeight, font.MeasureText(detail), LineHeight - 1f, fillPaint);
                }
                canvas.Save();
                // Clips the detail text so it does not run into the statistics on the right half
                // of the strip.
                canvas.ClipRect(new SKRect(tempWidth, i * LineHeight, tempWidth + (info.Width - 2.8f * font.MeasureText("40.00°C")) / 2f, i * LineHeight + LineHeight), SKClipOperation.Intersect, false);
                textPaint.Color = color;
                DrawText(detail, tempWidth, y, font, textPaint);
                canvas.Restore();
            }
            for (int i = 0; i < Global.NewScans.Count; ++i)
            {
                SKColor color;
                if (Global.NewScans[i].Composite)
                    color = Global.Settings.ColorComposite;
                else if (i + DisplayedScans.Count < 10)
                    color = Global.Settings.ColorOverlay[i + DisplayedScans.Count];
                else
                    color = SKColors.White;
                int row = i + DisplayedScans.Count;
                float y = row * LineHeight - font.Metrics.Ascent;
                int index = (int)Math.Floor(LineLocation[0] - OffsetToCount(ScanOffsets[row].Y));
                if (Global.NewScans[i].SegmentalIndex > 0 && index >= Global.NewScans[i].SegmentalIndex)
                {
                    index -= Global.NewScans[i].Data.Length / 2;
                    if (index >= 0)
                        index += Global.NewScans[i].SegmentalIndex;
                }
                if (index >= 0 && index < Global.NewScans[i].Length / 2)
                {
                    textPaint.Color = color;
                    DrawText(Global.TempStr(Global.NewScans[i].Data[0, index], false, "00.00", true), 0f, y, font, textPaint);
                    DrawText(Global.TempStr(Global.NewScans[i].Data[1, index], false, "00.00", true), info.Width - font.MeasureText("40.00°C"), y, font, textPaint);
                    if (Global.NewScans[i].Data[1, index] > Global.NewScans[i].Data[0, index])
                        DrawText("R" + Global.TempStr(Global.NewScans[i].Data[1, index] - Global.NewScans[i].Data[0, index], true, "0.00", true), (info.Width - tempWidth) / 2f, y, font, textPaint);
                    else
                        DrawText("L" + Global.TempStr(Global.NewScans[i].Data[0, index] - Global.NewScans[i].Data[1, index], true, "0.00", true), (info.Width - tempWidth) / 2f, y, font, textPaint);
                }
                string detail = (row + 1).ToString() + ": " + Global.NewScans[i].GetDetailString();
                if (SelectedScan == row + 1)
                {
                    fillPaint.Color = Global.Settings.BrushOverlaySelected;
                    canvas.DrawRect(tempWidth, row * LineHeight, font.MeasureText(detail), LineHeight - 1f, fillPaint);
                }
                textPaint.Color = color;
                DrawText(detail, tempWidth, y, font, textPaint);
                if (Global.Settings.ScanStats)
                    DrawText(Global.NewScans[i].GetStatString(), (info.Width + tempWidth) / 2f, LineHeight * row - font.Metrics.Ascent, font, textPaint);
            }
        });
    }

    private void SKCanvasView_SizeChanged(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            DrawScans();
        });
    }

    private async Task<bool> HandleKey(char key)
    {
        bool handled = false;
        await Global.SafeWait(GetType().Name, async () => {
            // Digit keys select scans 1 to 9, and 0 selects scan 10. A key for a scan that does
            // not exist is ignored.
            if (key >= '0' && key <= '9')
            {
                int rtn = key - '0';
                if (rtn == 0)
                    rtn = 10;
                if (rtn <= DisplayedScans.Count + Global.NewScans.Count)
                {
                    SelectedScan = rtn;
                    DrawScans();
                    handled = true;
                }
            }
            else
            {
                switch (key)
                {
                    // Delete clears every break while breaks are being placed. Otherwise it
                    // removes the selected scan and its offset, then recomputes Maxlen.
                    case '\u007F':
                        if (PlaceBreakLines)
                        {
                            if (Global.Patient != null)
                            {
                                Global.Patient.Breaks[0].Clear();
                                Global.Patient.Breaks[1].Clear();
                                Global.Patient.Breaks[2].Clear();
                            }
                        }
                        else if (SelectedScan > 0)
                        {
                            if (SelectedScan - 1 < DisplayedScans.Count)
                            {
                                DisplayedScans.RemoveAt(SelectedScan - 1);
                                ScanOffsets.RemoveAt(SelectedScan - 1);
                            }
                            else if (SelectedScan - 1 < DisplayedScans.Count + Global.NewScans.Count)
                            {
                                Global.NewScans.RemoveAt(SelectedScan - DisplayedScans.Count - 1);
                                ScanOffsets.RemoveAt(SelectedScan - 1);
                            }
                            Maxlen = GetMaxLen();
                            if (SelectedScan > DisplayedScans.Count + Global.NewScans.Count)
                                SelectedScan = 0;
                        }
                        DrawScans();
                        handled = true;
                        break;
                    case '\r':
                    case ' ':
                        if (Global.NewScans.Count > 0)
                        {
                            Global.NewScans[^1].Pre = IsLastScanPre();
                            if (Global.Patient != null)
                                Global.NewScans[^1].Listing = Global.Patient.Listing;
                            SaveLastScan();
                            DrawScans();
                        }
                        handled = true;
                        break;
                    case '\u001B':
                        Close();
                        handled = true;
                        break;
                    case '\b':
                        if (PlaceBreakLines)
                        {
                            if (Global.Patient != null)
                            {
                                Global.Patient.Breaks[0].Clear();
                                Global.Patient.Breaks[1].Clear();
                                Global.Patient.Breaks[2].Clear();
                            }
                        }
                        else
                            for (int i = 0; i < ScanOffsets.Count; ++i)
                                ScanOffsets[i] = new SKPoint(0f, ScanOffsets[i].Y);
                        DrawScans();
                        handled = true;
                        break;
                    case '+':
                    case '=':
                        // Cycling wraps through 0, which means no selection.
                        if (++SelectedScan > DisplayedScans.Count + Global.NewScans.Count)
                            SelectedScan = 0;
                        DrawScans();
                        handled = true;
                        break;
                    case '-':
                        if (--SelectedScan < 0)
                            SelectedScan = DisplayedScans.Count + Global.NewScans.Count;
                        DrawScans();
                        handled = true;
                        break;
                    // In bar view this toggles the chart. In line view it places breaks
                    // automatically where all scans share a slope. The search only covers the
                    // range where every shifted scan has data.
                    case 'A':
                        if (!Global.IsLines(View))
                        {
                            Chart = !Chart;
                            DrawScans();
                        }
                        else if (DisplayedScans.Count + Global.NewScans.Count >= 1)
                        {
                            Global.Settings.ShowLines = true;
                            Chart = false;
                            List<float>[] breaks = new[] { new List<float>(), new List<float>(), new List<float>() };
                            List<ScanClass> scans = DisplayedScans.ToList();
                            for (int i = 0; i < Global.NewScans.Count; ++i)
                                scans.Add(Global.NewScans[i]);
                            int end = int.MaxValue;
                            int start = 0;
                            for (int i = 0; i < scans.Count; ++i)
                            {
                                end = Math.Min(scans[i].Data.Length / 2 + (int)OffsetToCount(ScanOffsets[i].Y), end);
                                start = (int)Math.Max(OffsetToCount(ScanOffsets[i].Y), start);
                            }
                            for (int graph = 0; graph < 3; ++graph)
                            {
                                int last = 0;
                                for (int position = start; position < end - 1; ++position)
                                {
                                    int slope = SameSlope(scans, position, graph);
                                    // A run of shared slope opens when the slope becomes non-zero.
                                    // It closes when the slope drops to 0. When the slope flips
                                    // direction, the run closes and a new one opens at the same
                                    // position.
                                    if (last == 0 && slope != 0)
                                        breaks[graph].Add(position);
                                    if (last != 0 && slope == 0)
                                        breaks[graph].Add(position);
                                    else if (last != 0 && slope != last)
                                    {
                                        breaks[graph].Add(position);
                                        breaks[graph].Add(position);
                                    }
                                    last = slope;
                                }
                                // An unfinished run is closed at the last usable position.
                                if (breaks[graph].Count % 2 == 1)
                                    breaks[graph].Add(end - 1f);
                                // Runs shorter than three counts are removed. The loop walks
                                // backward so the removals do not shift pairs that have not been
                                // checked yet.
                                for (int i = breaks[graph].Count / 2 - 1; i >= 0; --i)
                                    if (breaks[graph][i * 2 + 1] - breaks[graph][i * 2] < 3f)
                                    {
                                        breaks[graph].RemoveAt(i * 2);
                                        breaks[graph].RemoveAt(i * 2);
                                    }
                                if (Global.Patient != null)
                                {
                                    Global.Patient.Breaks[graph].Clear();
                                    for (int i = 0; i < breaks[graph].Count; ++i)
                                        Global.Patient.Breaks[graph].Add(Global.CountToCm(breaks[graph][i]));
                                }
                            }
                            SaveBreaks();
                            DrawScans();
                        }
                        handled = true;
                        break;
                    case 'B':
                        if (PlaceBreakLines)
                        {
                            SaveBreaks();
                            PlaceBreakLines = false;
                        }
                        if (Global.IsLines(View))
                            View = ViewType.BarDelta;
                        else
                            View = ViewType.Delta;
                        HideScanToolTip();
                        pControls.IsVisible = View != ViewType.BarDelta && View != ViewType.BarDT;
                        DrawScans();
                        UpdateWindowTitle();
                        handled = true;
                        break;
                    case 'C':
                        if (PlaceBreakLines)
                        {
                            if (Global.Patient != null)
                            {
                                Global.Patient.Breaks[0].Clear();
                                Global.Patient.Breaks[1].Clear();
                                Global.Patient.Breaks[2].Clear();
                            }
                            DrawScans();
                        }
                        else if (DisplayMode != DisplayModes.SingleScan)
                        {
                            if (Global.Patient != null && CurrentScan >= Global.Patient.Scans.Count)
                                CurrentScan = PatternCount;
                            GetNextScans();
                            DrawScans();
                        }
                        handled = true;
                        break;
                    case 'D':
                        if (PlaceBreakLines)
                        {
                            SaveBreaks();
                            PlaceBreakLines = false;
                        }
                        if (Global.IsLines(View))
                        {
                            if (View == ViewType.DT)
                                View = ViewType.Delta;
                            else
                                View = ViewType.DT;
                        }
                        else if (View == ViewType.BarDT)
                            View = ViewType.BarDelta;
                        else
                            View = ViewType.BarDT;
                        DrawScans();
                        handled = true;
                        break;
                    case 'E':
                        LocalClip = !LocalClip;
                        DrawScans();
                        handled = true;
                        break;
                    case 'F':
                        BtnFossa_Clicked(btnFossa, EventArgs.Empty);
                        handled = true;
                        break;
                    case 'G':
                        ShowDataPoints = !ShowDataPoints;
                        DrawScans();
                        handled = true;
                        break;
                    case 'H':
                        Global.Settings.ScanToolTips = !Global.Settings.ScanToolTips;
                        if (!Global.Settings.ScanToolTips)
                        {
                            tPbScansHover.Stop();
                            HideScanToolTip();
                        }
                        DrawScans();
                        handled = true;
                        break;
                    case 'I':
                        BtnScan_Clicked(btnInfant, EventArgs.Empty);
                        handled = true;
                        break;
                    case 'J':
                        Global.Settings.ShowLines = !Global.Settings.ShowLines;
                        DrawScans();
                        handled = true;
                        break;
                    case 'K':
                        await ShowHotKeys();
                        handled = true;
                        break;
                    case 'L':
                        if (View == ViewType.Delta)
                        {
                            Global.Settings.ShowLines = true;
                            if (!PlaceBreakLines)
                            {
                                PlaceBreakLines = true;
                                DrawScans();
                            }
                            else
                            {
                                SaveBreaks();
                                LineLocation = new[] { -1f, -1f };
                                DrawScans();
                            }
                        }
                        handled = true;
                        break;
                    case 'M':
                        if (CmpScan == null && !IsSegmentalScanPresent())
                        {
                            CmpScan = new ScanClass()
                            {
                                Pre = true,
                                Composite = true,
                                Listing = Global.Patient?.Listing ?? "",
                                ScannerSerial = 0L,
                                ScannedBy = Global.Settings.UserID,
                                ScanDateTime = DateTime.Now,
                                Comment = "",
                                Note = "",
                                Fossa = float.NaN,
                                MCT = float.NaN
                            };
                            Global.NewScans.Add(CmpScan);
                            ScanOffsets.Add(new SKPoint(0f, 0f));
                            btnSegmental.IsEnabled = false;
                        }
                        DrawScans();
                        handled = true;
                        break;
                    case 'N':
                        if (!Normal && Global.Patient != null)
                        {
                            Normal = true;
                            // The normal reference scan is sized to the current Maxlen. Close
                            // removes it again.
                            Global.Patient.Scans.Add(new ScanClass(Maxlen));
                            DisplayedScans.Add(Global.Patient.Scans[^1]);
                            if (Maxlen == 0)
                                Maxlen = Global.Patient.Scans[^1].Length;
                            // Its offset goes after the displayed scans' ones, ahead of the new scans'.
                            ScanOffsets.Insert(DisplayedScans.Count - 1, new SKPoint(0f, 0f));
                            DrawScans();
                        }
                        handled = true;
                        break;
                    case 'O':
#if WINDOWS
                        FileSavePicker picker = new FileSavePicker();
                        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle((Window ?? Microsoft.Maui.Controls.Application.Current.Windows[0]).Handler.PlatformView!));
                        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                        picker.FileTypeChoices.Add("CSV Files", new List<string>() { ".csv" });
                        picker.SuggestedFileName = "scans";
                        StorageFile file = await picker.PickSaveFileAsync();
                        if (file != null)
                        {
                            if (SelectedScan > 0)
                                if (SelectedScan <= DisplayedScans.Count)
                                    File.WriteAllText(file.Path, OutputScans([DisplayedScans[SelectedScan - 1]]));
                                else
                                    File.WriteAllText(file.Path, OutputScans([Global.NewScans[SelectedScan - DisplayedScans.Count - 1]]));
                            else
                                File.WriteAllText(file.Path, OutputScans(DisplayedScans));
                        }
#else
                        // The same export, saved through the toolkit's file saver.
                        List<ScanClass> export = SelectedScan <= 0 ? DisplayedScans : SelectedScan <= DisplayedScans.Count ? [DisplayedScans[SelectedScan - 1]] : [Global.NewScans[SelectedScan - DisplayedScans.Count - 1]];
                        await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync("scans.csv", new MemoryStream(Encoding.UTF8.GetBytes(OutputScans(export))));
#endif
                        handled = true;
                        break;
                    case 'P':
                        if (DisplayedScans.Count + Global.NewScans.Count > 0)
                        {
                            PrintOptionsPopup pop = new PrintOptionsPopup();
                            int scans = DisplayedScans.Count + Global.NewScans.Count;
                            // The single-scan report options are enabled only for one scan, and
                            // the two-scan layout only for up to two. The pre-checked option
                            // follows the current view.
                            pop.CbBarGraph.IsEnabled = pop.CbBarGraphNarrative.IsEnabled = pop.CbLinesNarrative.IsEnabled = scans == 1;
                            pop.Cb2BarGraph.IsEnabled = scans <= 2;
                            if (scans == 1 && Chart)
                            {
                                pop.L2BarGraph.Text = "BarGraph with Chart";
                                pop.Cb2BarGraph.IsChecked = true;
                            }
                            else if (!Global.IsLines(View))
                            {
                                if (scans > 2)
                                    pop.CbBargraphHistory.IsChecked = true;
                                else if (scans == 2)
                                    pop.Cb2BarGraph.IsChecked = true;
                                else
                                    pop.CbBarGraph.IsChecked = true;
                            }
                            else
                                if (scans == 1 && Global.Settings.NarrativeDefault)
                                pop.CbLinesNarrative.IsChecked = true;
                            else
                                pop.CbLineOverlay.IsChecked = true;
                            await this.ShowPopupAsync(pop);

                            if (pop.Result != PrintAction.Cancel)
                            {
                                Printing.pages.Clear();
                                Printing.PagePrintModes.Clear();
                                List<ScanClass> PageScans = new List<ScanClass>(DisplayedScans);
                                for (int i = 0; i < Global.NewScans.Count; ++i)
                                    PageScans.Add(Global.NewScans[i]);
                                int page = Global.Settings.PrintHistoryColumns * Global.Settings.PrintHistoryRows;

                                if (pop.BarGraphNarrative)
                                {
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(View == ViewType.BarDT ? Printing.PrintModes.BarGraphDT : Printing.PrintModes.BarGraph);
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(Printing.PrintModes.Narrative);
                                }
                                if (pop.BarGraph)
                                {
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(View == ViewType.BarDT ? Printing.PrintModes.BarGraphDT : Printing.PrintModes.BarGraph);
                                }
                                if (pop.BarGraph2)
                                {
                                    Printing.pages.Add(PageScans);
                                    if (View == ViewType.BarDT)
                                        Printing.PagePrintModes.Add(scans == 1 && Chart ? Printing.PrintModes.ChartDT : Printing.PrintModes.BarGraph2DT);
                                    else
                                        Printing.PagePrintModes.Add(scans == 1 && Chart ? Printing.PrintModes.Chart : Printing.PrintModes.BarGraph2);
                                }
                                if (pop.BargraphHistory)
                                {
                                    Printing.PrintModes mode = View == ViewType.BarDT ? Printing.PrintModes.BarGraphHistoryDT : Printing.PrintModes.BarGraphHistory;

                                    // History pages are split into groups of rows times columns.
                                    // For example, 23 scans with 6 per page give 4 pages, the last
                                    // holding 5 scans.
                                    for (int i = 0; i < (int)Math.Ceiling((float)PageScans.Count / (float)page); ++i)
                                    {
                                        Printing.pages.Add(PageScans.GetRange(i * page, Math.Min(page, PageScans.Count - i * page)));
                                        Printing.PagePrintModes.Add(mode);
                                    }
                                }
                                if (pop.LinesNarrative)
                                {
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(View == ViewType.DT ? Printing.PrintModes.LineOverlayDT : Printing.PrintModes.LineOverlay);
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(Printing.PrintModes.Narrative);
                                }
                                if (pop.LineOverlay)
                                {
                                    Printing.PrintModes mode = View == ViewType.DT ? Printing.PrintModes.LineOverlayDT : Printing.PrintModes.LineOverlay;
                                    // Line overlay pages hold at most ten scans each, matching the
                                    // ten overlay colours.
                                    for (int i = 0; i < (int)Math.Ceiling((float)PageScans.Count / 10.0); ++i)
                                    {
                                        Printing.pages.Add(PageScans.GetRange(i * 10, Math.Min(10, PageScans.Count - i * 10)));
                                        Printing.PagePrintModes.Add(mode);
                                    }
                                }
                                if (pop.LineHistory)
                                {
                                    Printing.PrintModes mode = View == ViewType.DT ? Printing.PrintModes.LineHistoryDT : Printing.PrintModes.LineHistory;

                                    for (int i = 0; i < (int)Math.Ceiling((float)PageScans.Count / (float)page); ++i)
                                    {
                                        Printing.pages.Add(PageScans.GetRange(i * page, Math.Min(page, PageScans.Count - i * page)));
                                        Printing.PagePrintModes.Add(mode);
                                    }
                                }
                                if (pop.InfoReport)
                                {
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(Printing.PrintModes.Info);
                                }
                                if (pop.Utilization)
                                {
                                    Printing.pages.Add(PageScans);
                                    Printing.PagePrintModes.Add(Printing.PrintModes.Utilization);
                                }
                                if (Printing.pages.Count > 0)
                                    await Global.HandlePrintResult(pop.Result, this);
                            }
                        }
                        handled = true;
                        break;
                    case 'Q':
                        if (Global.NewScans.Count > 0)
                        {
                            int i;
                            // Finds the scanner that took the newest scan. If none matches,
                            // nothing is changed.
                            for (i = 0; i < Global.Scanners.Count && Global.Scanners[i].Serial != Global.NewScans[^1].ScannerSerial; ++i) ;
                            if (i < Global.Scanners.Count)
                            {
                                // Calibration is adjusted on a fixed 20 to 40 display range, and
                                // the configured range is restored afterwards.
                                Global.Settings.DTMin = 20f;
                                Global.Settings.DTMax = 40f;
                                DrawScans();
                                // The offset and scale arrays are copied before the popup, so that
                                // declining restores the scanner exactly. Only the differences
                                // from the base values are stored as settings.
                                int[] os = (int[])Global.Scanners[i].os.Clone();
                                int[] sf = (int[])Global.Scanners[i].sf.Clone();
                                AdjustCalibrationPopup pop = new AdjustCalibrationPopup($"Adjust Calibration for scanner #{Global.NewScans[^1].ScannerSerial}",
                                    i, RecalculateCallback);
                                await this.ShowPopupAsync(pop);
                                if (!pop.Accepted)
                                {
                                    Global.Scanners[i].os = (int[])os.Clone();
                                    Global.Scanners[i].sf = (int[])sf.Clone();
                                    RecalculateCallback();
                                }
                                else
                                {
                                    if (await DisplayAlert("Confirmation", "Do you want to make these adjustments permanent?", "Yes", "No"))
                                    {
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}SF0Adj", (Global.Scanners[i].sf[0] - Global.Scanners[i].basesf[0]).ToString());
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}SF2Adj", (Global.Scanners[i].sf[2] - Global.Scanners[i].basesf[2]).ToString());
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}OS0Adj", (Global.Scanners[i].os[0] - Global.Scanners[i].baseos[0]).ToString());
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}OS1Adj", (Global.Scanners[i].os[1] - Global.Scanners[i].baseos[1]).ToString());
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}OS2Adj", (Global.Scanners[i].os[2] - Global.Scanners[i].baseos[2]).ToString());
                                        DBHelper.DBSQLite.SetSetting($"Scanner{Global.Scanners[i].Serial}AdjDateTime", System.DateTime.Now.ToString());
                                    }
                                    else
                                    {
                                        Global.Scanners[i].os = (int[])os.Clone();
                                        Global.Scanners[i].sf = (int[])sf.Clone();
                                    }
                                }
                                Global.Settings.DTMin = Global.Settings.DTMinSet;
                                Global.Settings.DTMax = Global.Settings.DTMaxSet;
                                DrawScans();
                            }
                        }
                        handled = true;
                        break;
                    case 'R':
                        for (int i = 0; i < ScanOffsets.Count; ++i)
                            ScanOffsets[i] = new SKPoint(0f, 0f);
                        DrawScans();
                        handled = true;
                        break;
                    case 'S':
                        BtnScan_Clicked(btnSegmental, EventArgs.Empty);
                        handled = true;
                        break;
                    case 'T':
                        PelriVanStats.NextStatType();
                        UpdateStatLabel();
                        DrawScans();
                        handled = true;
                        break;
                    case 'V':
                        Global.Settings.YoungbloodArea = !Global.Settings.YoungbloodArea;
                        DrawScans();
                        handled = true;
                        break;
                    case 'W':
                        {
                            string fn = await Global.SaveScreenToImage();
                            if (!string.IsNullOrEmpty(fn))
                                await DisplayAlert("Information", "Saved to " + fn, "OK");
                            handled = true;
                            break;
                        }
                    case 'X':
                        // Truncation applies only to a non-segmental newest scan that is longer
                        // than scan 1. It keeps the first samples of each side.
                        if (DisplayedScans.Count > 0 && Global.NewScans.Count > 0)
                            if (Global.NewScans[^1].SegmentalIndex == 0 && Global.NewScans[^1].Length > DisplayedScans[0].Length)
                                if (await DisplayAlert("Confirmation", "Are you sure you want to truncate the last scan to the length of scan 1?", "Yes", "No"))
                                {
                                    float[,] d = new float[2, DisplayedScans[0].Length / 2];
                                    for (int i = 0; i < 2; ++i)
                                        for (int j = 0; j < DisplayedScans[0].Length / 2; ++j)
                                            d[i, j] = Global.NewScans[^1].Data[i, j];
                                    Global.NewScans[^1].Data = d;
                                    Maxlen = GetMaxLen();
                                    DrawScans();
                                }
                        handled = true;
                        break;
                    case 'Y':
                        Global.Settings.DeltaDT = !Global.Settings.DeltaDT;
                        DrawScans();
                        handled = true;
                        break;
                    case 'Z':
                        if (!Global.Screening && !Global.Demo && (Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                        {
                            NotesPopup pop = new NotesPopup();
                            await this.ShowPopupAsync(pop);
                        }
                        handled = true;
                        break;
                }
            }
        });
        return handled;
    }

    private void OnKeyDown(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () => {
            // Keys are ignored while a popup is on top of this page.
            if (!Global.IsTopmostPopup(this))
                return;
            KeyboardModifiers = args.Modifiers;
        });
    }

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () => {
            if (!Global.IsTopmostPopup(this))
                return;
            KeyboardModifiers = args.Modifiers;
            if (Global.Patient == null)
                return;
            // Keys are handled on release and only without Ctrl, Alt or Command. Letters are
            // upper-cased. Delete has no character, so it is mapped to DEL (U+007F) for HandleKey.
            if (!args.Modifiers.HasFlag(KeyboardModifiers.Ctrl) && !args.Modifiers.HasFlag(KeyboardModifiers.Alt) && !args.Modifiers.HasFlag(KeyboardModifiers.Command))
            {
                char key = char.ToUpper(args.KeyChar);
                if (args.Key == KeyboardKeys.Delete)
                    key = '\u007F';
                if (key > '\0')
                    args.Handled = await HandleKey(key);
            }
        });
    }

    private void RecalculateCallback()
    {
        Global.Safe(GetType().Name, async () => {
            foreach (ScanClass scan in Global.NewScans)
                scan.Recalculate();
            DrawScans();
        });
    }

    private async Task ShowHotKeys()
    {
        Stream stream = await FileSystem.OpenAppPackageFileAsync("ViewScansKeys.txt");
        using (StreamReader reader = new StreamReader(stream))
        {
            string txt = reader.ReadToEnd();
            HotKeysPopup pop = new HotKeysPopup(txt.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            await this.ShowPopupAsync(pop);
        }
    }

    private void AddPointerTracking()
    {
        PointerGestureRecognizer pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += SScans_PointerEntered;
        pointer.PointerExited += SScans_PointerExited;
        pointer.PointerMoved += SScans_PointerMoved;
        pointer.PointerPressed += SScans_PointerPressed;
        pointer.PointerReleased += SScans_PointerReleased;
        sScans.EnableTouchEvents = false;
        sScans.GestureRecognizers.Add(pointer);
        // Right clicks arrive through a secondary-button tap. The pointer recogniser handles left
        // presses, drags and releases.
        TapGestureRecognizer rightTap = new TapGestureRecognizer() { Buttons = ButtonsMask.Secondary };
        rightTap.Tapped += SScans_RightTapped;
        sScans.GestureRecognizers.Add(rightTap);
    }

    private SKPoint ToCanvasPixels(Point deviceIndependent)
    {
        float density = PageDensity();
        if (density <= 0f)
            density = 1f;
        return new SKPoint((float)(deviceIndependent.X * density), (float)(deviceIndependent.Y * density));
    }

    private void SScans_RightTapped(object? sender, TappedEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            if (e.GetPosition(sScans) is not Point point)
                return;
            ScansReleasedLogic(ToCanvasPixels(point), false, true);
        });
    }

    private void SScans_PointerPressed(object? sender, PointerEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
#if WINDOWS
            Microsoft.UI.Xaml.Input.PointerRoutedEventArgs? args = e.PlatformArgs?.PointerRoutedEventArgs;
            if (args == null || e.GetPosition(sScans) is not Point point)
                return;
            Microsoft.UI.Input.PointerPointProperties properties = args.GetCurrentPoint(null).Properties;
            // Capturing the pointer on a left press keeps drag and release events coming to this
            // view after the pointer leaves it.
            if (properties.IsLeftButtonPressed)
                (sScans.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)?.CapturePointer(args.Pointer);
            ScansPressedLogic(ToCanvasPixels(point), properties.IsLeftButtonPressed);
#else
            if (e.GetPosition(sScans) is Point point)
            {
                // The button held down, for the moves that follow until its release.
                PressedButton = e.Button;
                ScansPressedLogic(ToCanvasPixels(point), e.Button == ButtonsMask.Primary);
            }
#endif
        });
    }

    private void SScans_PointerReleased(object? sender, PointerEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
#if WINDOWS
            Microsoft.UI.Xaml.Input.PointerRoutedEventArgs? args = e.PlatformArgs?.PointerRoutedEventArgs;
            if (args == null || e.GetPosition(sScans) is not Point point)
                return;
            if (args.GetCurrentPoint(null).Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased)
                ScansReleasedLogic(ToCanvasPixels(point), true, false);
#else
            PressedButton = null;
            if (e.Button == ButtonsMask.Primary && e.GetPosition(sScans) is Point point)
                ScansReleasedLogic(ToCanvasPixels(point), true, false);
#endif
        });
    }

    private SKPoint? PointerPoint(PointerEventArgs e)
    {
        if (e.GetPosition(sScans) is not Point point)
            return null;
        return new SKPoint((float)point.X, (float)point.Y);
    }

    private void UpdatePointerPage(PointerEventArgs e)
    {
        if (e.GetPosition(rootGrid) is Point point)
            lastPointerPage = point;
    }

    private string ToolTipTextAt()
    {
        int count = DisplayedScans.Count + Global.NewScans.Count;
        if (!Global.Settings.ScanToolTips || Global.IsLines(View) || count > 10 || count <= 0)
            return "";
        if (count == 1)
            return DisplayedScans.Count == 1 ? DisplayedScans[0].GetDetailString() : Global.NewScans[0].GetDetailString();
        if (count == 2)
        {
            if (lastPoint.X < sScans.Width / 2d)
                return DisplayedScans.Count > 0 ? DisplayedScans[0].GetDetailString() : Global.NewScans[0].GetDetailString();
            if (DisplayedScans.Count == 2)
                return DisplayedScans[1].GetDetailString();
            if (Global.NewScans.Count == 2)
                return Global.NewScans[1].GetDetailString();
            return Global.NewScans[0].GetDetailString();
        }
        // Tooltip hit-test for the five-by-two bar grid. New scans occupy the first cells. For
        // example, a point in the fourth column of the second row gives index 3 + 5 = 8.
        int index = (int)(lastPoint.X / (sScans.Width / 5d)) + 5 * (int)(lastPoint.Y / (sScans.Height / 2d));
        if (index < count)
            return index >= Global.NewScans.Count ? DisplayedScans[index - Global.NewScans.Count].GetDetailString() : Global.NewScans[index].GetDetailString();
        return "";
    }

    private void ShowScanToolTip(string text)
    {
        lToolTip.Text = text;
        float density = PageDensity();
        if (density <= 0f)
            density = 1f;
        lToolTip.FontSize = Global.Settings.DetailFont.Size / density;
        lToolTip.FontFamily = Global.Settings.DetailFont.Typeface.FamilyName;
        gToolTip.TranslationX = lastPointerPage.X + 15d;
        gToolTip.TranslationY = lastPointerPage.Y;
        gToolTip.IsVisible = true;
    }

    private void HideScanToolTip()
    {
        if (gToolTip.IsVisible)
            gToolTip.IsVisible = false;
    }

    private void SScans_PointerEntered(object? sender, PointerEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            if (PointerPoint(e) is not SKPoint point)
                return;
            lastPoint = point;
            UpdatePointerPage(e);
            if (Global.Settings.ScanToolTips)
                tPbScansHover.Start();
            pbScansHoverListen = true;
        });
    }

    private void SScans_PointerExited(object? sender, PointerEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            // An exit reported while the pointer is still inside the view, as can happen during
            // capture, is ignored.
            if (e.GetPosition(sScans) is Point point && point.X >= 0d && point.Y >= 0d && point.X < sScans.Width && point.Y < sScans.Height)
                return;
            pbScansHoverListen = false;
            HideScanToolTip();
            tPbScansHover.Stop();
        });
    }

    private void SScans_PointerMoved(object? sender, PointerEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
#if WINDOWS
            Microsoft.UI.Xaml.Input.PointerRoutedEventArgs? args = e.PlatformArgs?.PointerRoutedEventArgs;
            if (args != null)
            {
                Microsoft.UI.Input.PointerPointProperties properties = args.GetCurrentPoint(null).Properties;
                if ((properties.IsLeftButtonPressed || properties.IsRightButtonPressed) && e.GetPosition(sScans) is Point point)
                {
                    ScansDragLogic(ToCanvasPixels(point), properties.IsLeftButtonPressed);
                    return;
                }
            }
#else
            if (PressedButton is ButtonsMask held && e.GetPosition(sScans) is Point point)
            {
                ScansDragLogic(ToCanvasPixels(point), held == ButtonsMask.Primary);
                return;
            }
#endif
            if (PointerPoint(e) is not SKPoint location)
                return;
            UpdatePointerPage(e);
            if (Global.Settings.ScanToolTips && pbScansHoverListen)
                if (Math.Abs(location.X - lastPoint.X) > 10f || Math.Abs(location.Y - lastPoint.Y) > 10f)
                {
                    HideScanToolTip();
                    tPbScansHover.Start();
                }
            lastPoint = location;
        });
    }

    private void SScans_Touch(object? sender, SKTouchEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            bool isLeft = e.MouseButton == SKMouseButton.Left;
            bool isRight = e.MouseButton == SKMouseButton.Right;
            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    ScansPressedLogic(e.Location, isLeft);
                    e.Handled = true;
                    break;
                case SKTouchAction.Moved:
                    ScansDragLogic(e.Location, isLeft);
                    e.Handled = true;
                    break;
                case SKTouchAction.Released:
                    ScansReleasedLogic(e.Location, isLeft, isRight);
                    e.Handled = true;
                    break;
            }
        });
    }

    private void ScansPressedLogic(SKPoint loc, bool isLeft)
    {
        // With Shift or Ctrl held, the drag start is stored relative to the selected scan's
        // current offset.
        if (SelectedScan > 0 && (ModShift || ModCtrl))
            DragStart = new SKPoint(loc.X - ScanOffsets[SelectedScan - 1].X, loc.Y - ScanOffsets[SelectedScan - 1].Y);
        ScansDragLogic(loc, isLeft);
    }

    /// <summary>
    /// With a scan selected, Shift drags it up or down along the spine and Ctrl drags it sideways
    /// (Backspace and 'R' undo these). Otherwise, in the line views and outside break placing,
    /// the left button moves measuring line 1 and the right button line 2 to the pointer depth.
    /// </summary>
    private void ScansDragLogic(SKPoint loc, bool isLeft)
    {
        if (SelectedScan > 0 && SelectedScan <= ScanOffsets.Count && (ModShift || ModCtrl))
            ScanOffsets[SelectedScan - 1] = new SKPoint(ModCtrl ? loc.X - DragStart.X : ScanOffsets[SelectedScan - 1].X,
                ModShift ? loc.Y - DragStart.Y : ScanOffsets[SelectedScan - 1].Y);
        else if (!PlaceBreakLines && (Global.IsLines(View) || DisplayedScans.Count + Global.NewScans.Count > 10) && loc.Y > LineHeight)
            LineLocation[isLeft ? 0 : 1] = OffsetToCount(loc.Y - LineHeight);
        else
            return;
        DrawScans();
    }

    /// <summary>
    /// Acts only while breaks are being placed. A left click inserts a break at the clicked depth,
    /// keeping the column list sorted. A right click removes breaks.
    /// </summary>
    private void ScansReleasedLogic(SKPoint loc, bool isLeft, bool isRight)
    {
        if (Global.Patient == null)
            return;
        if (PlaceBreakLines)
        {
            LineLocation = new[] { -1f, -1f };
            // Round-trips through counts so the stored cm value lands on the same sample grid as
            // the drawn lines.
            float cm = Global.CountToCm(Global.CmToCount(PixelToCm(loc.Y)));
            if (cm > 0f)
            {
                int column;
                // Maps the X position to a column. Left of Left2 is Breaks[0], the middle is
                // Breaks[2] and the right is Breaks[1], matching how the breaks are drawn.
                if (loc.X < Left2)
                    column = 0;
                else if (loc.X < Left3)
                    column = 2;
                else
                    column = 1;
                if (isLeft)
                {
                    int index = Global.Patient.Breaks[column].Count;
                    while (index > 0 && Global.Patient.Breaks[column][index - 1] > cm)
                        --index;
                    Global.Patient.Breaks[column].Insert(index, cm);
                }
                else if (isRight)
                {
                    float distance = float.MaxValue;
                    List<int> remove = new List<int>();
                    int index = 0;
                    while (index < Global.Patient.Breaks[column].Count && Global.Patient.Breaks[column][index] - cm < 0f)
                        ++index;
                    // A click that falls inside a start/end pair removes that whole pair. Distance
                    // is set to -1 so the tolerance check below passes.
                    if (index % 2 == 1 && index < Global.Patient.Breaks[column].Count)
                    {
                        remove.Add(index - 1);
                        remove.Add(index);
                        distance = -1f;
                    }
                    // Otherwise, every break at the nearest distance is removed, but only within
                    // (Maxlen - 1) / 20 counts. Indexes are removed from last to first so earlier
                    // indexes stay valid.
                    if (remove.Count == 0)
                        for (index = 0; index < Global.Patient.Breaks[column].Count; ++index)
                            if (Math.Abs(cm - Global.Patient.Breaks[column][index]) <= distance)
                            {
                                if (Math.Abs(cm - Global.Patient.Breaks[column][index]) < distance)
                                {
                                    distance = Math.Abs(cm - Global.Patient.Breaks[column][index]);
                                    remove.Clear();
                                }
                                remove.Add(index);
                            }
                    if (remove.Count >= 0 && distance < Global.CountToCm((Maxlen - 1) / 20f))
                        for (index = remove.Count - 1; index >= 0; --index)
                            Global.Patient.Breaks[column].RemoveAt(remove[index]);
                }
            }
        }
        DrawScans();
    }

    private void SScanDetails_Touch(object? sender, SKTouchEventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            if (e.ActionType == SKTouchAction.Pressed)
            {
                // Maps the touched row to a 1-based scan number. A row past the displayed scans
                // clears the selection to -1.
                SelectedScan = (int)(e.Location.Y / LineHeight) + 1;
                if (SelectedScan > DisplayedScans.Count)
                    SelectedScan = -1;
                DrawScans();
            }
        });
    }

    private SKPoint lastPoint;
    private Point lastPointerPage;
    private bool pbScansHoverListen;

    private bool _scanLaunching;

    /// <summary>
    /// Starts a new scan on C5ScanPage and adds the result to NewScans. The _scanLaunching flag
    /// blocks a second launch while one is running, whether it comes from a button, a hot key or
    /// the scanner-detect timer. tScanners is stopped first so the timer cannot fire into the page
    /// while it is away. The flag is cleared in the finally block, so a failed launch does not
    /// block later ones.
    /// </summary>
    private void BtnScan_Clicked(object? sender, EventArgs e)
    {
        if (_scanLaunching) return;
        _scanLaunching = true;
        tScanners.Stop();
        Global.Safe(GetType().Name, async () => {
            try
            {
                float v = 0f;
                // v is passed to C5ScanPage and is derived from the first visible scan, or else
                // the first new scan. For example, Length 129 gives (128 * 5) / 64 = 10. With no
                // scans at all it stays 0.
                if (DisplayedScans.Count > 0)
                    v = (DisplayedScans[0].Length - 1) * 5 / 64f;
                else if (Global.NewScans.Count > 0)
                    v = (Global.NewScans[0].Length - 1) * 5 / 64f;
                C5ScanPage.ResultCompletionSource = new TaskCompletionSource<bool>();
                // Infant starts an infant scan and Segmental a segmental one. Any other sender, which
                // includes the null sender used by the scanner-detect timer, starts a normal scan.
                C5ScanPage.ScanTypes st = sender == btnInfant ? C5ScanPage.ScanTypes.InfantPart1 : (sender == btnSegmental ? C5ScanPage.ScanTypes.SegmentalPart1 : C5ScanPage.ScanTypes.Normal);
                await Navigation.PushAsync(new C5ScanPage(st, v));
                // Waits until C5ScanPage completes its TaskCompletionSource. CompletedScan is read
                // only after that, and it is reset to null at the end so a stale result is never
                // added twice.
                await C5ScanPage.ResultCompletionSource.Task;
                if (C5ScanPage.CompletedScan != null)
                {
                    C5ScanPage.CompletedScan.Fossa = Fossa;
                    C5ScanPage.CompletedScan.MCT = MCT;
                    Global.NewScans.Add(C5ScanPage.CompletedScan);
                    // ScanOffsets holds one entry per DisplayedScans item followed by one per
                    // NewScans item, in that order. Every add or remove on either list must be
                    // matched here, or the offset lookups by index go out of step.
                    ScanOffsets.Add(new SKPoint(0f, 0f));
                    Maxlen = GetMaxLen();
                    DrawScans();
                    await Task.Delay(100);
                    if (Global.Settings.AutoFossa)
                        BtnFossa_Clicked(btnFossa, EventArgs.Empty);
                    C5ScanPage.CompletedScan = null;
                }
            }
            finally { _scanLaunching = false; }
        });
    }

    private void BtnFossa_Clicked(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            tScanners.Stop();

            string type = "NCM";
            if (sender == btnFossa)
                type = "Fossa";
            else if (sender == btnMCT)
                type = "MCT";
            NCMPage.NCMReturn result = await Global.ShowNcmWindow(new Dictionary<string, object> { { "mode", type } }, Window);
            if (result.success)
            {
                fossaSerial = result.ScannerSerial;
                fossaDateTime = DateTime.Now;
                if (sender == btnFossa)
                {
                    Fossa = result.Delta;
                    if (Global.NewScans.Count > 0)
                        Global.NewScans[^1].Fossa = Fossa;
                }
                else if (sender == btnMCT)
                {
                    MCT = result.Delta;
                    if (Global.NewScans.Count > 0)
                        Global.NewScans[^1].MCT = MCT;
                }
            }
            DrawScans();
            if (btnFossa.IsEnabled && !_closing)
                tScanners.Start();
        });
    }

    private void TScanners_Tick(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            // Skip if a scan is already launching
            if (_scanLaunching) return;
            Scanner.UpdateScanners();
            for (int i = 0; i < Global.Scanners.Count; ++i)
                if (Global.Scanners[i].FoundT())
                {
                    await Task.Delay(1);
                    BtnScan_Clicked(null, EventArgs.Empty);
                    break;
                }
        });
    }

    private async void CbImage_SelectedIndexChanged(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () => {
            ShowIsBusy.IsVisible = true;
            // Entry 0 is the "Default" item added at the top of the list. It releases any
            // alternate spine image.
            if (cbImage.SelectedIndex == 0)
            {
                Global.Settings.AltSpine?.Dispose();
                Global.Settings.AltSpine = null;
            }
            else
                Global.Settings.AltSpine = ((ImageData)cbImage.SelectedItem).Image;
            DrawScans();
            ShowIsBusy.IsVisible = false;
        });
    }
}
