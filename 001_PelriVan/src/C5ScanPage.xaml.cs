namespace PelriVan;

using Microsoft.Maui.Storage;
using Plugin.Maui.KeyListener;

public partial class C5ScanPage : ContentPage, IQueryAttributable
{
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new();

    public enum ScanTypes
    {
        Normal,
        SegmentalPart1,
        SegmentalPart2,
        InfantPart1,
        InfantPart2
    }

    private bool abort = false;
    private DateTime lastData = DateTime.Now;
    private bool scanDone = false;
    private int power = 0;
    private int segmenalBreak = 0;
    ScanTypes scanType = ScanTypes.Normal;
    int scannerIdx = -1;
    readonly List<float> lefts = [];
    readonly List<float> rights = [];
    float radius = 1.0f;
    float previousDistance = -1.0f;
    int beepCount = 0;
    int formatExceptionCount = 0;
    SKBitmap? bg = null;
    readonly SKPaint needlePaint = new()
    {
        Color = SKColors.Black,
        StrokeWidth = 3,
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    public static ScanClass? CompletedScan { get; set; } = null;
    string scanningState = "";
    SKColor messageColor = SKColors.Red;
    bool newData = false;
    IDispatcherTimer? redrawTimer;
    private bool closing { get; set; }
    SKBitmap? pbNCMBitmap;
    SKBitmap? pbDistanceBarBitmap;
    public required IDispatcherTimer tScanners;
    private bool _pendingStart;
    private readonly KeyboardBehavior keyboardBehavior = new();
    void ContentPage_Loaded(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            InitializeLayout();
        });
    }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public C5ScanPage()
    {
        closing = false;

        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        // The background is loaded synchronously, so bg is ready before the first chart paint. If
        // the file cannot be read, a plain white bitmap is used instead.
        Task.Run(LoadBackgroundAsync).GetAwaiter().GetResult();

        tScanners = Dispatcher.CreateTimer();
        tScanners.Interval = TimeSpan.FromMilliseconds(20);
        tScanners.Tick += TScanners_Tick;
    }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public C5ScanPage(ScanTypes scanType, float previousDistance) : this()
    {
        this.scanType = scanType;
        this.previousDistance = previousDistance;
        _pendingStart = true;
    }

    private void TScanners_Tick(object? sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            Scanner.UpdateScanners();

            // The first scanner that reports FoundT is picked. Polling stops as soon as one is
            // found, and scanning starts on it.
            for (int N = 0; N < Global.Scanners.Count && scannerIdx < 0; N++)
                if (Global.Scanners[N].FoundT())
                    scannerIdx = N;

            if (scannerIdx >= 0)
            {
                tScanners.Stop();
                TakeScan();
            }
        });
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Remove keyboard behavior
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);

            Global.ReleaseGoBack(Close);
        });

        tScanners.Stop();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        EnterPage();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        EnterPage();
        StartIfPending();
    }

    private void EnterPage()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Remove any leftover handler from a previous navigation cycle
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            if (!Behaviors.Contains(keyboardBehavior))
                Behaviors.Add(keyboardBehavior);

            // Register GoBack callback for Escape/keyboard
            Global.GoBackCallBack = Close;

            if (Window != null)
                Window.Title = "Scanning...";
        });
    }

    private void StartIfPending()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // This runs only for the constructor that takes a scan type. Because of the flag, a
            // page reappearing later does not create a second timer or restart the wait.
            if (!_pendingStart) return;
            _pendingStart = false;
            redrawTimer = Dispatcher.CreateTimer();
            redrawTimer.Interval = TimeSpan.FromMilliseconds(30);
            redrawTimer.Tick += RedrawTimer_Tick;
            WaitForPower();
        });
    }

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            // Only process when this is the topmost popup
            if (!Global.IsTopmostPopup(this)) return;
            if (args.Key == KeyboardKeys.Escape)
            {
                // Setting abort ends the read loop on its next pass. The result is then reported
                // as false.
                args.Handled = true; abort = true;
                await NavigateBackAsync();
            }
        });
    }

    private async Task LoadBackgroundAsync()
    {

        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("paper2.jpg").ConfigureAwait(false);
            bg = SKBitmap.Decode(stream);
        }
        catch (Exception)
        {
            // Create default background if image fails (works on all platforms)
            bg = new SKBitmap(800, 600);
            using var canvas = new SKCanvas(bg);
            canvas.Clear(SKColors.White);
        }
    }

    private float PageDensity()
    {
#if WINDOWS
        if (mainGrid?.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe && fe.XamlRoot != null && fe.XamlRoot.RasterizationScale > 0d)
            return (float)fe.XamlRoot.RasterizationScale;
#endif
        var d = (float)DeviceDisplay.Current.MainDisplayInfo.Density;
        return d > 0f ? d : 1f;
    }

    private void InitializeLayout()
    {
        Global.Safe(GetType().Name, async () =>
        {
            var density = PageDensity();
            var width = mainGrid.Width / density;  // DIP
            var height = mainGrid.Height / density; // DIP 

            var distanceHeight = Global.Settings.ScanDistanceHeight;
            pbDistanceBar.HeightRequest = distanceHeight;
            pbDistanceBarBitmap = new SKBitmap((int)(width), (int)(distanceHeight));

            using (var canvas = new SKCanvas(pbDistanceBarBitmap))
                canvas.Clear(SKColors.White);

            if (Global.Settings.ScanSideBySide)
            {
                var splitHeight = (height - distanceHeight) / 2;
                splitContainer1.HeightRequest = splitHeight;
                splitContainer1.IsVisible = true;

                pbNCM.IsVisible = false;
                pbNCMSplit.IsVisible = Global.Settings.ScanNCM;
                pChartSplit.IsVisible = Global.Settings.ScanChart;

                pChart.IsVisible = false;

                if (Global.Settings.ScanNCM)
                    await InitializeNCMGauge(width / 2, splitHeight);
            }
            else
            {
                if (Global.Settings.ScanNCM)
                {
                    var ncmHeight = (height - distanceHeight) / 2;
                    pbNCM.HeightRequest = ncmHeight * density;
                    pbNCM.IsVisible = true;
                    await InitializeNCMGauge(width * density, ncmHeight * density * density);
                }

                pChart.IsVisible = Global.Settings.ScanChart;
            }
        });
    }
    private async Task InitializeNCMGauge(double width, double height)
    {
        width = width * PageDensity();
        pbNCMBitmap = new SKBitmap((int)(width), (int)(height));
        using var canvas = new SKCanvas(pbNCMBitmap);

        // Draw background image if available
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("titlebackground.bmp");
            using var backgroundBitmap = SKBitmap.Decode(stream);
            var destRect = new SKRect(0, 0, (float)width, (float)height);
            canvas.DrawBitmap(backgroundBitmap, destRect);
        }
        catch
        {
            using var paint = new SKPaint();
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(0, (float)height),
                new[] { SKColor.Parse("#4A90E2"), SKColor.Parse("#357ABD") },
                null,
                SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, (float)width, (float)height, paint);
        }

        float width2 = CF.C5Scan_DeltaGuage.MeasureText(Global.TempStr(2.0f, true)); // width for two character output
        float height2 = CF.C5Scan_DeltaGuage.Spacing;

        // The gauge radius is limited either by height, for a half-circle sitting on the bottom
        // edge, or by width. In both cases, room is left for a two-character label on each side
        // and a label row above.
        if ((width - 2 * width2) > 2.0 * (height - height2))
            radius = (float)(height - height2);
        else
            radius = (float)(width - 2 * width2) / 2;


        using (SKPathBuilder pathBuilder = new SKPathBuilder())
        {
            pathBuilder.AddArc(new SKRect((float)width / 2 - radius, (float)(height) - radius, (float)width / 2 + radius, (float)(height) + radius), 180, 180);
            using var pathShader = SKShader.CreateRadialGradient(
                                    new SKPoint((float)width / 2, (float)height),
                                    radius,
                                    new SKColor[] { SKColors.Black, SKColors.LightGray },
                                    new float[] { 0f, 1f },
                                    SKShaderTileMode.Clamp);
            using SKPaint gaugeArcPaint = new SKPaint() { Shader = pathShader };
            canvas.DrawPath(pathBuilder.Detach(), gaugeArcPaint);
        }



        // Draw colored zones if enabled
        if (Global.Settings.ColorNCM)
        {
            // Centre => Green
            DrawColoredZone(canvas, width, height, -103.5f, 27, SKColor.Parse("#6400FF00"));

            // Left of centre => Yellow
            DrawColoredZone(canvas, width, height, -112.5f, 9, SKColor.Parse("#64FFFF00"));

            // Right of centre => Yellow
            DrawColoredZone(canvas, width, height, -76.5f, 9, SKColor.Parse("#64FFFF00"));

            // Left => Orange
            DrawColoredZone(canvas, width, height, -126f, 13.5f, SKColor.Parse("#64FF7F00"));

            // Right => Orange
            DrawColoredZone(canvas, width, height, -67.5f, 13.5f, SKColor.Parse("#64FF7F00"));

            // Outer left => Red
            DrawColoredZone(canvas, width, height, -180, 54, SKColor.Parse("#64FF0000"));

            // Outer right => Red
            DrawColoredZone(canvas, width, height, -54, 54, SKColor.Parse("#64FF0000"));

        }

        DrawLabel(canvas, Global.TempStr(0, true), (float)width / 2 - width2 / 2, (float)height - radius - height2);
        DrawLabel(canvas, Global.TempStr(2.0f, true), (float)width / 2 - radius - width2, (float)height - height2);
        DrawLabel(canvas, Global.TempStr(2.0f, true), (float)width / 2 + radius, (float)height - height2);

        // The labels sit at 45 degrees (1.0), at 67.5 degrees from vertical (1.5), and at 22.5
        // degrees (0.5). So 2.0 is horizontal and 0 is at the top, which matches the needle scale
        // of 45 degrees per unit.
        DrawLabel(canvas, Global.TempStr(1f, true), (float)width / 2 - radius * (float)(Math.Sin(Math.PI / 4)) - width2, (float)height - radius * (float)(Math.Sin(Math.PI / 4)) - height2);
        DrawLabel(canvas, Global.TempStr(1f, true), (float)width / 2 + radius * (float)(Math.Sin(Math.PI / 4)), (float)height - radius * (float)(Math.Sin(Math.PI / 4)) - height2);
        DrawLabel(canvas, Global.TempStr(1.5f, true), (float)width / 2 - radius * (float)(Math.Sin(Math.PI * 3 / 8)) - width2, (float)height - radius * (float)(Math.Sin(Math.PI * 7 / 8)) - height2);
        DrawLabel(canvas, Global.TempStr(1.5f, true), (float)width / 2 + radius * (float)(Math.Sin(Math.PI * 3 / 8)), (float)height - radius * (float)(Math.Sin(Math.PI * 7 / 8)) - height2);
        DrawLabel(canvas, Global.TempStr(0.5f, true), (float)width / 2 - radius * (float)(Math.Sin(Math.PI * 7 / 8)) - width2, (float)height - radius * (float)(Math.Sin(Math.PI * 3 / 8)) - height2);
        DrawLabel(canvas, Global.TempStr(0.5f, true), (float)width / 2 + radius * (float)(Math.Sin(Math.PI * 7 / 8)), (float)height - radius * (float)(Math.Sin(Math.PI * 3 / 8)) - height2);

        using var linePaint = new SKPaint()
        {
            Color = SKColors.Black,
            StrokeWidth = 1,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        // There are 15 ticks every 11.25 degrees across the half-circle. Every 4th tick (each 45
        // degrees) is longest, every 2nd is medium, and the rest are shortest.
        for (int N = 1; N <= 15; N++)
            DrawAngleLine(canvas, linePaint, N * 11.25f - 90, radius * (N % 4 == 0 ? 0.90f : (N % 2 == 0 ? 0.925f : 0.95f)), radius, width, height);
    }

    private void DrawColoredZone(SKCanvas canvas, double width, double height, float startAngle, float sweepAngle, SKColor color)
    {
        Global.Safe(GetType().Name, async () =>
        {
            using SKPaint zonePaint = new()
            {
                Color = color,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            var rect = new SKRect((float)width / 2 - radius, (float)(height) - radius, (float)width / 2 + radius, (float)(height) + radius);
            using SKPathBuilder pathBuilder = new SKPathBuilder();
            pathBuilder.AddArc(rect, startAngle, sweepAngle);
            canvas.DrawPath(pathBuilder.Detach(), zonePaint);
        });
    }

    private void DrawLabel(SKCanvas canvas, string text, float x, float y)
    {
        Global.Safe(GetType().Name, async () =>
        {
            using var paint = new SKPaint();
            paint.Color = SKColors.Black;
            canvas.DrawText(text, x, y, SKTextAlign.Left, CF.C5Scan_DeltaGuage, paint);
        });
    }

    protected override void OnDisappearing()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Both flags stop the read loop. The bitmaps and needle paint are disposed, so no
            // paint must run after the page disappears.
            scanDone = true;
            abort = true;
            ResultCompletionSource?.TrySetResult(false);

            needlePaint?.Dispose();

            pbNCMBitmap?.Dispose();
            pbDistanceBarBitmap?.Dispose();
            bg?.Dispose();

        });
    }

    private void WaitForPower()
    {
        Global.Safe(GetType().Name, async () =>
        {
            scannerIdx = -1;

            scanningState = "Waiting for power";
            messageColor = SKColors.Red;
            Redraw();
            tScanners.Start();
        });
    }

    private async void TakeScan()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (Global.Settings.Sound)
            {
                if (Global.Settings.AltSound)
                    await Task.Run(Console.Beep);
                else
                    Global.Sounds.BeepSound2.Play();
            }

            lastData = DateTime.Now;
            scanningState = "Initializing sensors";
            messageColor = SKColor.Parse("#FFFF00");
            Redraw();
            await Task.Delay(1000);

            // Beep after warmup (before the scan readings start)
            if (Global.Settings.Sound && Global.Settings.AltSound)
                await Task.Run(Console.Beep);

            scanningState = "Scanning...";
            messageColor = SKColors.Green;
            Redraw();
            await Task.Delay(1);
            Global.Scanners[scannerIdx].ReadAll();
            Global.Scanners[scannerIdx].Write("G");
            lastData = DateTime.Now;
            bool sentG = false;
            float reference = 0;
            float ambient = 0;
            beepCount = 0;

            // Raw sensor captures. Re-populated on a retry scan so stale samples
            // from a previously discarded pass don't leak in.
            List<int>? rawLefts = null;
            List<int>? rawRights = null;
            if (scanType == ScanTypes.Normal)
            {
                rawLefts = new List<int>();
                rawRights = new List<int>();
            }
            int rawReference = 0;
            int rawAmbient = 0;

            // Ensure redraw timer is running for continuous live updates during scan
            redrawTimer?.Start();

            while (!scanDone & !abort)
            {
                await Task.Delay(1); // yield to UI thread to allow rendering
                var indata = Global.Scanners[scannerIdx].Readln();
                if (indata != "" && indata != null)
                {
                    try
                    {
                        // Look for voltage update
                        if (indata.Trim().StartsWith("Power = "))
                        {
                            // The Power line carries a hex value; 6.6 / 4096 scales the 12-bit
                            // count to volts, so 0x800 (2048) gives 3.3 V.
                            power = Convert.ToUInt16(indata.Substring(8), 16);
                            Global.LastVoltage = power * 6.6f / 4096;
                        }
                        // Look for the reference reading
                        if (indata.StartsWith("Reference = "))
                        {
                            rawReference = Convert.ToUInt16(indata.Substring(12), 16);
                            reference = rawReference;
                        }
                        if (indata.StartsWith("Ambient = "))
                        {
                            // Ambient is from the bridge temperature sensor, which needs to be corrected for
                            rawAmbient = Convert.ToUInt16(indata.Substring(10), 16);
                            // Ambient uses the same reference offset and halving as the sensors,
                            // then is recentred on 204.8 and scaled by 10 before its offset is
                            // added. A sample that arrives before this line is corrected with an
                            // ambient of 0.
                            ambient = (rawAmbient - reference) / 2;
                            ambient = (ambient - 204.8f) * 10 + Global.Scanners[scannerIdx].os[1];
                        }

                        // Look for a comma indicating the result is intact.  I've seen it return formats like this:
                        // xxxxxxxxxxxxxxxx, (not supposed to be complete)
                        // xxxxx, label data reversed, (not supposed to be complete)
                        // xxxxxxxx (F005B9FC) xxxxxxxx (F005C4DA) xxxxxxxxxxx, reversed (not supposed to be complete)
                        // xxxx (F005C221) xxxxxxxxxxx (not supposed to be complete, no reversed)
                        // etc.
                        int commaPos = indata.IndexOf(',');
                        // Only a line whose comma is followed by exactly 10 characters is taken as
                        // a complete reading. The format is ", LLLL RRRR": two 4-digit hex fields
                        // after a space, so the left field starts at comma+2 and the right field
                        // at comma+7. Truncated or garbled lines fail this length test and are
                        // ignored.
                        if (commaPos >= 0 && (indata.Length - commaPos) == 11)
                        {
                            // Get the data from the string
                            UInt16 leftsIN = Convert.ToUInt16(indata.Substring(commaPos + 2, 4), 16);
                            // Each sensor count is taken relative to the reference reading and
                            // halved. reference stays 0 until a "Reference = " line arrives, so
                            // earlier samples are not offset.
                            float leftsf = (leftsIN - reference) / 2;
                            UInt16 rightIN = Convert.ToUInt16(indata.Substring(commaPos + 7, 4), 16);
                            float rightf = (rightIN - reference) / 2;
                            if (scanType == ScanTypes.Normal)
                            {
                                rawLefts?.Add(leftsIN);
                                rawRights?.Add(rightIN);
                            }

                            // Convert to display values
                            leftsf = leftsf * 1000 / Global.Scanners[scannerIdx].sf[0];
                            leftsf = leftsf + 1024 + Global.Scanners[scannerIdx].os[0];
                            rightf = rightf * 1000 / Global.Scanners[scannerIdx].sf[2];
                            rightf = rightf + 1024 + Global.Scanners[scannerIdx].os[2];

                            // Adding the ambient term and 1024, then dividing by 40.96, gives
                            // Fahrenheit, which is then converted to Celsius. For example, a sum
                            // of 4014.08 becomes 98 F, then about 36.7 C.
                            leftsf = ((leftsf + ambient + 1024) / 40.96f - 32) * 5 / 9;
                            rightf = ((rightf + ambient + 1024) / 40.96f - 32) * 5 / 9;

                            switch (scanType)
                            {
                                case ScanTypes.Normal:
                                case ScanTypes.SegmentalPart1:
                                case ScanTypes.SegmentalPart2:
                                    lefts.Add(leftsf);
                                    rights.Add(rightf);
                                    break;

                                // Infant part 1 records only one sensor and stores it on the right
                                // side. The left side gets a NaN placeholder so both lists stay
                                // the same length; the chart skips left traces for NaN entries.
                                case ScanTypes.InfantPart1:
                                    lefts.Add(float.NaN);
                                    rights.Add(leftsf);
                                    break;

                                // Infant part 2 fills the left list against the rights kept from
                                // part 1. The scan ends by itself once the left count reaches the
                                // right count.
                                case ScanTypes.InfantPart2:
                                    lefts.Add(leftsf);
                                    scanDone = lefts.Count >= rights.Count;
                                    break;
                            }
                        }

                        // Any non-empty line, even one with no readings, counts as activity. It
                        // resets the idle timer and clears the pending "G" resend.
                        sentG = false;
                        lastData = DateTime.Now;
                        newData = true;
                    }
                    catch (FormatException)
                    {
                        formatExceptionCount++;
                        // Every tenth bad line triggers one "Data Error" alert and the counter
                        // restarts. Other parse exceptions are dropped silently and the loop
                        // carries on.
                        if (formatExceptionCount >= 10)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlertAsync("Error", "Data Error", "OK");
                            });
                            formatExceptionCount = 0;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                // Idle handling has two steps. After 250 ms with no data another "G" is sent once.
                // If another 500 ms pass after that with still no data, the scan is treated as
                // finished. Both conditions read sentG, so their order decides that at least one
                // resend always happens before the scan ends.
                if ((DateTime.Now - lastData) > TimeSpan.FromMilliseconds(500) && sentG)
                {
                    scanDone = true;
                    redrawTimer?.Stop();
                }

                if ((DateTime.Now - lastData) > TimeSpan.FromMilliseconds(250) && !sentG)
                {
                    sentG = true;
                    Global.Scanners[scannerIdx].Write("G");
                }
            }

            Global.ScannerLog($"End of Scan - Points:{lefts.Count}");

            // Fewer than 7 samples, or an abort, skips all follow-on handling. The page then
            // navigates back with a false result.
            if (!abort && lefts.Count >= 7)
            {
                if (scanType == ScanTypes.InfantPart2)
                {
                    // Due to the sample time difference in the readings, there's often a couple extra left readings
                    // The number of left and right do not need to match, but should not differ by two samples
                    // in this situation
                    while (rights.Count > lefts.Count)
                        rights.RemoveAt(rights.Count - 1);
                }

                switch (scanType)
                {
                    // Segmental part 1 keeps its samples and records where part 2 begins. It then
                    // waits for power again, so both parts build one continuous list with a break
                    // index.
                    case ScanTypes.SegmentalPart1:
                        segmenalBreak = lefts.Count;
                        scanType = ScanTypes.SegmentalPart2;
                        scanDone = false;
                        WaitForPower();

                        break;

                    // Infant part 1 clears only lefts; its rights are reused as the right side for
                    // part 2.
                    case ScanTypes.InfantPart1:
                        lefts.Clear();
                        scanType = ScanTypes.InfantPart2;
                        scanDone = false;
                        WaitForPower();
                        break;

                    default:
                        // Check if area was obstructed
                        while (lefts.Count > rights.Count)
                            lefts.RemoveAt(lefts.Count - 1);

                        bool valid = lefts.Count >= 7;
                        // A segmental scan needs at least 7 samples on each side of the break, not
                        // just 7 in total.
                        if (segmenalBreak > 0)
                            valid = segmenalBreak >= 7 && (lefts.Count - segmenalBreak) >= 7;

                        if (!valid)
                        {
                            Global.ScannerLog($"Discarded scan - incomplete data (L:{lefts.Count} R:{rights.Count} break:{segmenalBreak})");
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlertAsync("Scan Error", "The scan data was incomplete — please check the scanner connection and try again.", "OK");
                            });
                        }
                        else
                        {
                            CompletedScan = new ScanClass(lefts, rights, segmenalBreak)
                            {
                                Pre = true,
                                ScanDateTime = DateTime.Now,
                                Comment = "",
                                Note = "",
                                Fossa = float.NaN,
                                RawAmbient  = rawAmbient,
                                RawReference = rawReference,
                                RawLefts  = rawLefts  ?? new List<int>(),
                                RawRights = rawRights ?? new List<int>(),
                                ScannerSerial = Global.Scanners[scannerIdx].Serial,
                            };
                            Global.ScannerLog(Global.Scanners[scannerIdx].Serial + " - " + Global.Scanners[scannerIdx].sf[0] + " - " + Global.Scanners[scannerIdx].sf[2] + " - " + Global.Scanners[scannerIdx].os[0] + " - " + Global.Scanners[scannerIdx].os[1] + " - " + Global.Scanners[scannerIdx].os[2] + Environment.NewLine + DateTime.Now.ToString() + Environment.NewLine, true);

                            // Mark as pre scan - unless there is already a scan from today that has data
                            if (Global.Patient != null)
                            {
                                CompletedScan.ScannedBy = Global.Settings.UserID;
                                CompletedScan.Listing = Global.Patient.Listing;

                                // The scan stays marked as a pre scan only if the patient has no
                                // other scan from today that already holds data. The loop exits
                                // early once Pre turns false.
                                for (int N = 0; N < Global.Patient.Scans.Count && CompletedScan.Pre; N++)
                                    CompletedScan.Pre &= !(Global.Patient.Scans[N].ScanDateTime.Date == DateTime.Today && Global.Patient.Scans[N].Data.Length > 0);
                            }
                            else
                                CompletedScan.Listing = "";
                        }
                        break;
                }
            }

            // On success the waiting caller gets true. On abort, or on a completed scan that gave
            // no result, CompletedScan is cleared and false is returned. After a segmental or
            // infant part 1 neither branch applies, because scanDone was reset and the page stays
            // open for part 2.
            if (!abort && CompletedScan != null)
            {
                ResultCompletionSource?.TrySetResult(true);
                MainThread.BeginInvokeOnMainThread(async () => await NavigateBackAsync());
            }
            else if (abort || scanDone)
            {
                CompletedScan = null;
                ResultCompletionSource?.TrySetResult(false);
                MainThread.BeginInvokeOnMainThread(async () => await NavigateBackAsync());
            }
        });
    }

    private void BtnRestart_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // A restart discards all samples, including a segmental break or infant part-1 rights
            // already collected, and then waits for power again.
            lefts.Clear();
            rights.Clear();
            if (segmenalBreak > 0)
                scanType = ScanTypes.SegmentalPart1;
            else if (scanType == ScanTypes.InfantPart2)
                scanType = ScanTypes.InfantPart1;
            segmenalBreak = 0;
            scanDone = false;
            WaitForPower();
        });
    }

    private void BtnDone_Click(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Done ends a running scan, so the read loop builds and reports the result. With no
            // scan running there is nothing to report, so false is returned.
            CompletedScan = null;
            scanDone = true;
            if (scannerIdx < 0)
            {
                ResultCompletionSource?.TrySetResult(false);
                await NavigateBackAsync();
            }
        });
    }

    private async Task NavigateBackAsync()
    {
        // The guard makes sure only one pop happens, even when Escape, Done and scan completion
        // all try to close the page.
        if (closing) return;
        closing = true;
        await Navigation.PopAsync(false);
    }

    private void Close()
    {
        Global.Safe(GetType().Name, async () =>
        {
            await NavigateBackAsync();
        });
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (query.TryGetValue("ScanType", out var st))
                scanType = (ScanTypes)st;
            if (query.TryGetValue("Distance", out var dist) && float.TryParse(dist.ToString(), out var d))
                previousDistance = d;

            redrawTimer = Dispatcher.CreateTimer();
            redrawTimer.Interval = TimeSpan.FromMilliseconds(30);
            redrawTimer.Tick += RedrawTimer_Tick;

            WaitForPower();
        });
    }

    private void Redraw()
    {
        Global.Safe(GetType().Name, async () =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                pbDistanceBar.InvalidateSurface();
                if (Global.Settings.ScanNCM)
                {
                    if (Global.Settings.ScanSideBySide)
                    {
                        pbNCMSplit.InvalidateSurface();
                    }
                    else
                    {
                        pbNCM.InvalidateSurface();
                    }
                }
                if (pChart.IsVisible)
                {
                    pChart.InvalidateSurface();
                }
                if (pChartSplit.IsVisible)
                {
                    pChartSplit.InvalidateSurface();
                }
            });
        });
    }

    private void DrawAngleLine(SKCanvas canvas, SKPaint paint, float angle, float startRadius, float endRadius, double width, double height)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Angles are measured from vertical. 0 points straight up from the bottom-centre
            // pivot, and positive angles lean left because of the subtracted sine.
            float startX = (float)width / 2 - (float)(Math.Sin(angle * Math.PI / 180) * startRadius);
            float startY = (float)height - (float)(Math.Cos(angle * Math.PI / 180) * startRadius);
            float endX = (float)width / 2 - (float)(Math.Sin(angle * Math.PI / 180) * endRadius);
            float endY = (float)height - (float)(Math.Cos(angle * Math.PI / 180) * endRadius);

            canvas.DrawLine(startX, startY, endX, endY, paint);
        });
    }

    private void PbNCM_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var canvas = e.Surface.Canvas;

            // Clear the canvas
            canvas.Clear(SKColors.Transparent);

            // Draw the static background bitmap (could be null)
            if (pbNCMBitmap != null)
                canvas.DrawBitmap(pbNCMBitmap, 0, 0);

            // Draw the needle
            if (lefts.Count > 0)
            {
                // Both lists are read at their last index. In infant part 2, lefts can grow faster
                // than rights, and the last entries are still those of each list. If rights is
                // empty while lefts is not, this index throws and the whole paint is skipped.
                var d = lefts[lefts.Count - 1] - rights[rights.Count - 1];

                if (d > -2 && d < 2)
                {
                    float CanvasWidth = e.Info.Width; //width of the PagePbNCM in DP
                    float CanvasHeight = e.Info.Height; // height of the PbNCM in DP
                    // The needle angle is 45 degrees per unit of left minus right difference. A
                    // difference of 1.0 points at 45 degrees, and values at or beyond ±2 are not
                    // drawn because they would fall off the half-circle.
                    var a = d * 45;
                    DrawAngleLine(canvas, needlePaint, a, 0, radius, CanvasWidth, CanvasHeight);
                }
            }
        });
    }

    private void PbDistanceBar_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);

            float width = e.Info.Width;
            float height = e.Info.Height;
            using (SKPaint progressPaint = new SKPaint()
            {
                Color = SKColors.Blue,
                Style = SKPaintStyle.Fill,
            })
            {
                // The bar reaches full width at 640 samples.
                canvas.DrawRect(0, 0, width * lefts.Count / 640, height, progressPaint);
            }

            // Draw Scale
            using (SKPaint scalePaint = new SKPaint()
            {
                Color = SKColors.Black,
                StrokeWidth = 1,
                Style = SKPaintStyle.Stroke,
            })
            {
                for (int N = 1; N < 5; N++)
                {
                    // Scale marks at quarter widths are labelled 25, 50, 75 and 100, in distance
                    // units.
                    var x = N * width / 4;

                    canvas.DrawLine(x, 0, x, height / 8, scalePaint);
                    canvas.DrawLine(x, height * 7 / 8, x, height, scalePaint);

                    var s = Global.DistStr(N * 25, "0", true);
                    var w = CF.C5Scan_Distance.MeasureText(s);

                    using (SKPaint scalePaint2 = new SKPaint() { Color = SKColors.Black })
                        canvas.DrawText(s, x - w, CF.C5Scan_Distance.Size, SKTextAlign.Left, CF.C5Scan_Distance, scalePaint2);
                }
            }

            // Draw State stuff
            var stateString = "Status: ";
            var stateStringWidth = CF.C5Scan_ScanningState.MeasureText(stateString);
            var stateStringHeight = (height - CF.C5Scan_ScanningState.Size) / 2 + CF.C5Scan_ScanningState.Size;

            using (SKPaint paint = new SKPaint() { Color = SKColors.Black, IsAntialias = true })
                canvas.DrawText(stateString, 0, stateStringHeight, SKTextAlign.Left, CF.C5Scan_ScanningState, paint);

            // Draw State
            using (SKPaint paint = new SKPaint() { Color = messageColor, IsAntialias = true })
                canvas.DrawText(scanningState, stateStringWidth, stateStringHeight, SKTextAlign.Left, CF.C5Scan_ScanningState, paint);

            // Draw Distance
            float distance = (lefts.Count - 2.5f) * 5 / 32;
            if (distance < 0)
                distance = 0;

            string distString;
            if (previousDistance > 0 && Global.Settings.DistanceOnScan)
            {

                distString = Global.DistStr(distance, "0.0", true) + " / " + Global.DistStr(previousDistance, "0.0", true);

                // Beeps are spaced as the remaining distance to the previous scan shrinks to 5,
                // then 2.5, then 0. At most three beeps sound per scan, and they fire from inside
                // the paint handler.
                if (beepCount < 3 && (previousDistance - distance) <= (5.0f - beepCount * 2.5))
                {
                    if (Global.Settings.Sound && Global.Settings.ScanDistanceBeep)
                    {
                        if (Global.Settings.AltSound)
                            Task.Run(Console.Beep);
                        else
                            Global.Sounds.BeepSound.Play();
                    }
                    beepCount++;
                }
            }
            else
                distString = Global.DistStr(distance, "0.0", true);

            var distWidth = CF.C5Scan_ScanningState.MeasureText(distString);
            var distRight = (width - distWidth) / 2;
            var distHeight = (height - CF.C5Scan_ScanningState.Size) * 3 / 4 + CF.C5Scan_ScanningState.Size;

            using (SKPaint paint = new SKPaint() { Color = SKColors.Black, IsAntialias = true })
                canvas.DrawText(distString, distRight, distHeight, SKTextAlign.Left, CF.C5Scan_ScanningState, paint);
        });
    }

    private void PChart_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);

            const int lineHeight = 8;
            float x = e.Info.Width;
            float y = e.Info.Height;

            if (lefts.Count > 1 && Global.Settings.ScanChart)
            {
                // The offset wraps by canvas height so the background scrolls by 8 px per sample.
                // A second copy drawn one height above keeps the scroll seamless.
                int yOffset = (-e.Info.Height + (lefts.Count * lineHeight)) % (e.Info.Height);

                if (bg != null && !scanDone)
                {
                    // Draw main background
                    canvas.DrawBitmap(bg, new SKRect(0, 0, bg.Width, bg.Height), new SKRect(0, yOffset, x, yOffset + y));

                    // Draw second copy above the first, for seamless scroll
                    canvas.DrawBitmap(bg, new SKRect(0, 0, bg.Width, bg.Height), new SKRect(0, yOffset - y, x, yOffset));
                }

                if (Global.Settings.DTLines)
                {
                    using var linePaint = new SKPaint { Color = Global.Settings.ColorOtherLinesScanning, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
                    for (int N = 1; N < 8; N++)
                        canvas.DrawLine(x / 24 * N, 0, x / 24 * N, lefts.Count * lineHeight, linePaint);
                    for (int N = 17; N < 24; N++)
                        canvas.DrawLine(x / 24 * N, 0, x / 24 * N, lefts.Count * lineHeight, linePaint);
                }

                using (var rangeLinePaint = new SKPaint { Color = SKColors.White, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
                {
                    canvas.DrawLine(x / 3, 0, x / 3, lefts.Count * lineHeight, rangeLinePaint);
                    canvas.DrawLine(x / 3 * 2, 0, x / 3 * 2, lefts.Count * lineHeight, rangeLinePaint);
                }

                using var linePaint2 = new SKPaint { Color = Global.Settings.ColorOtherLinesScanning, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
                for (int N = 9; N < 16; N++)
                    canvas.DrawLine(x / 24 * N, 0, x / 24 * N, lefts.Count * lineHeight, linePaint2);

                using var centerLinePaint = new SKPaint { Color = Global.Settings.ColorCenterLineScanning, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
                canvas.DrawLine(x / 2, 0, x / 2, lefts.Count * lineHeight, centerLinePaint);

                using var testPaint = new SKPaint() { Color = SKColors.Black, StrokeWidth = 1, Style = SKPaintStyle.Stroke, IsAntialias = true };
                for (int N = 0; N < lefts.Count - 1; N++)
                {
                    if (!float.IsNaN(lefts[N]))
                    {
                        // There are three traces. The first is the right minus left difference,
                        // centred, with ±1 spanning half the width. The other two are left and
                        // right absolutes in the outer thirds, where 30 maps to the third's left
                        // edge and each degree is 1/24 of the width. Newest samples are drawn at
                        // the top.
                        canvas.DrawLine((rights[N + 1] - lefts[N + 1]) * x / 12 + x / 2, (lefts.Count - N - 2) * lineHeight, (rights[N] - lefts[N]) * x / 12 + x / 2, (lefts.Count - N - 1) * lineHeight, testPaint);
                        canvas.DrawLine((lefts[N + 1] - 30) * x / 24, (lefts.Count - N - 2) * lineHeight, (lefts[N] - 30) * x / 24, (lefts.Count - N - 1) * lineHeight, testPaint);
                    }
                    canvas.DrawLine((rights[N + 1] - 30) * x / 24 + x / 3 * 2, (lefts.Count - N - 2) * lineHeight, (rights[N] - 30) * x / 24 + x / 3 * 2, (lefts.Count - N - 1) * lineHeight, testPaint);
                }
            }
        });
    }

    private void RedrawTimer_Tick(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Repaints are batched at the 30 ms tick. Reads only set the flag, so a burst of lines
            // causes one redraw.
            if (newData)
                Redraw();
            newData = false;
        });
    }
}
