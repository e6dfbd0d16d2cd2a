using System.Globalization;
using System.Runtime.InteropServices;
using NAudio.Wave;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace PelriVan;

public partial class NCMPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Static, so every instance of the page shares one completion source. TrySetResult only takes
    /// effect the first time, so later results are dropped until something assigns a fresh source.
    /// </summary>
    public static TaskCompletionSource<NCMReturn>
        ResultCompletionSource { get; set; } = new TaskCompletionSource<NCMReturn>();

    private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
#if WINDOWS
    private readonly WaveOut waveOut = new WaveOut();
#else
    // WaveOut plays through winmm (Windows); elsewhere there is no tone player and no tone.
    private readonly WaveOut? waveOut = null;
#endif
    private readonly SineGenerator sine = new SineGenerator();

    private bool _closing = false;
    private float radius;
    private float leftBuffer, rightBuffer, ambientBuffer;
    private int bufferCount;
    private float peak;
    private FossaPhases fossaPhase = FossaPhases.None;
    private bool fossa = false;
    private bool mct = false;
    private string line = "";
    public float leftC = float.NaN, rightC = float.NaN, ambientC = float.NaN;
    private int formatExceptionCount = 0;
    public long ScannerSerial;
    private readonly List<float> LastReadings = new List<float>();
    private DateTime lastData = DateTime.Now;
    private System.Threading.Timer? scannerTimer;
    private bool isRunning;
    private SKColor deltaBarColor = SKColors.Lime;
    private float deltaBarWidth;
    private bool deltaBarIsLeft = true;

    public float Delta => leftC - rightC;

    public NCMPage()
    {
        InitializeComponent();
    }


    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (query.TryGetValue("mode", out var value))
            {
                var mode = value.ToString() ?? "";
                switch (mode)
                {
                    case "Fossa":
                        fossa = true;
                        fossaPhase = FossaPhases.Start;
                        break;
                    case "MCT":
                        mct = true;
                        fossaPhase = FossaPhases.Start;
                        break;
                    default:
                        break;
                }

            }
        });
    }



    protected override void OnAppearing()
    {
        base.OnAppearing();
        EnterPage();
        Global.Safe(GetType().Name, async () =>
            {
                lLeft30.Text = Global.TempStr(30f, false, "0.0", true);
                lLeft38.Text = Global.TempStr(38f, false, "0.0", true);
                lRight30.Text = Global.TempStr(30f, false, "0.0", true);
                lRight38.Text = Global.TempStr(38f, false, "0.0", true);
                if (Global.Settings.NCMTones && waveOut != null)
                {
                    waveOut.BufferMilliseconds = 50;
                    // The tone output is initialised only when tones are enabled. SetFrequency
                    // calls Play in any case.
                    waveOut.Init(sine);
                }
                isRunning = true;
                // Fires every 20 ms on a pool thread. The work is marshalled to the main thread
                // because it touches the UI and the scanners.
                scannerTimer = new System.Threading.Timer(ScannerTimerCallback, null, 0, 20);
            }
        );
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        LeavePage();
        Global.Safe(GetType().Name, async () =>
            {
                isRunning = false;
                scannerTimer?.Dispose();
                scannerTimer = null;
                waveOut?.Stop();
            }
        );
    }

    private void ScannerTimerCallback(object? state)
    {
        Global.Safe(GetType().Name, async () =>
            {
                if (!isRunning) return;
                MainThread.BeginInvokeOnMainThread(() => { UpdateScanners(); });
            }
        );
    }

    private void UpdateScanners()
    {
        Global.Safe(GetType().Name, async () =>
            {
                // The tone stops once no line has arrived for 0.5 s.
                if (waveOut?.PlaybackState == PlaybackState.Playing && DateTime.Now - lastData > TimeSpan.FromSeconds(0.5))
                    waveOut.Stop();
                Scanner.UpdateScanners();
                for (int counter = 0; counter < Global.Scanners.Count; counter++)
                {
                    bool pressed = Global.Scanners[counter].FoundT();
                    if (pressed)
                    {
                        // Each trigger moves a stepped mode on by one phase. None is never
                        // advanced, so normal mode ignores phases.
                        if (fossaPhase != FossaPhases.None)
                            fossaPhase++;
                        // A new phase starts with an empty stability window and a zero peak, so
                        // peak hold and the steady beep restart for each side.
                        LastReadings.Clear();
                        peak = 0.0f;
                        // The trigger that reaches Done ends the measurement. ReadAll runs before
                        // closing, and the serial of the scanner that triggered is the one
                        // reported.
                        if (fossaPhase == FossaPhases.Done)
                        {
                            Global.Scanners[counter].ReadAll();
                            ScannerSerial = Global.Scanners[counter].Serial;
                            _ = CloseAndReturn(true);
                            return;
                        }
                        else
                        {
                            // This blocks the UI thread for half a second before "F" is written to
                            // the scanner.
                            Thread.Sleep(500);
                            Global.Scanners[counter].Write("F");
                            ScannerSerial = Global.Scanners[counter].Serial;
                        }
                    }

                    // Seeded with a non-empty value so the read loop runs at least once. The loop
                    // drains lines until Readln returns "", or, when no press was handled above, until
                    // a press arrives: its T stays in the buffer for the next tick.
                    line = "-";
                    while (line != "" && (pressed || !Global.Scanners[counter].FoundT()))
                    {
                        try
                        {
                            line = Global.Scanners[counter].Readln();
                            if (line != null && line != "" && fossaPhase != FossaPhases.Done)
                            {
                                lastData = DateTime.Now;
                                if (line.Trim().StartsWith("Power = "))
                                    Global.LastVoltage = Convert.ToUInt16(line.Trim().Substring(8), 16) * 6.6f / 4096f;
                                // A data line is 'D' plus four 4-digit hex fields starting at
                                // offsets 1, 5, 9 and 13. Any other length is ignored.
                                if (line.StartsWith('D') && line.Length == 17)
                                {
                                    ProcessScannerData(line, counter);
                                }
                            }
                        }
                        catch (FormatException)
                        {
                            // Ten format errors in total, not necessarily in a row, raise one
                            // alert, and then the count restarts.
                            formatExceptionCount++;
                            if (formatExceptionCount >= 10)
                            {
                                _ = DisplayAlertAsync("Error", "Data Error", "OK");
                                formatExceptionCount = 0;
                            }
                        }
                        catch (Exception)
                        {
                            line = "";
                        }
                    }
                }
            }
        );
    }

    private void ProcessScannerData(string line, int scannerIndex)
    {
        Global.Safe(GetType().Name, async () =>
            {
                // A bad field counts toward the same ten-error alert as a FormatException in the
                // read loop.
                if (!TryParseHex4(line, 1, out var leftAmb)
                    || !TryParseHex4(line, 5, out var leftObj)
                    || !TryParseHex4(line, 9, out var rightAmb)
                    || !TryParseHex4(line, 13, out var noise))
                {
                    formatExceptionCount++;
                    if (formatExceptionCount >= 10)
                    {
                        _ = DisplayAlertAsync("Error", "Data Error", "OK");
                        formatExceptionCount = 0;
                    }

                    return;
                }

                float leftAm = leftAmb;
                float leftO = leftObj;
                float rightAm = rightAmb;
                float noiseLevel = noise;

                // The noise field is subtracted from each raw channel and the result halved. After
                // that, per-scanner offsets (os) and scale factors (sf) apply.
                leftO = (leftO - noiseLevel) / 2f;
                leftO = (leftO - 204.8f) * 10f + Global.Scanners[scannerIndex].os[1];
                leftAm = (leftAm - noiseLevel) / 2f;
                rightAm = (rightAm - noiseLevel) / 2f;
                leftAm = leftAm * 1000 / Global.Scanners[scannerIndex].sf[0];
                leftAm = leftAm + 1024 + Global.Scanners[scannerIndex].os[0];
                rightAm = rightAm * 1000 / Global.Scanners[scannerIndex].sf[2];
                rightAm = rightAm + 1024 + Global.Scanners[scannerIndex].os[2];

                // Each sum is a value in counts, divided by 40.96 and then converted with (x − 32)
                // × 5/9. For the ambient line, leftO = 0 gives 2048 / 40.96 = 50, and (50 − 32) ×
                // 5/9 = 10.
                leftBuffer += (((leftAm + leftO + 1024) / 40.96f) - 32) * 5f / 9f;
                // Both sides add leftO, so the left and right values differ only through their
                // ambient channels.
                rightBuffer += (((rightAm + leftO + 1024) / 40.96f) - 32) * 5f / 9f;
                ambientBuffer += (((leftO + 2048) / 40.96f) - 32) * (5f / 9f);
                bufferCount++;

                // Results are published as the mean of every 10 parsed lines.
                if (bufferCount > 9)
                    ProcessBufferedData();
            }
        );
    }

    private static bool TryParseHex4(string line, int start, out ushort value)
    {
        return ushort.TryParse(line.AsSpan(start, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }

    private void ProcessBufferedData()
    {
        Global.Safe(GetType().Name, async () =>
            {
                switch (fossaPhase)
                {
                    case FossaPhases.Start:
                    case FossaPhases.Right:
                        if (Global.Settings.NCMPeakHold)
                        {
                            // Stepped modes read only the right-hand channel. Start and Right copy
                            // it into both sides, so the shown delta stays at 0 until the Left
                            // phase.
                            leftC = Math.Max(peak, (fossa || mct ? rightBuffer : leftBuffer) / bufferCount);
                            peak = leftC;
                        }
                        else
                            leftC = (fossa || mct ? rightBuffer : leftBuffer) / bufferCount;
                        // The rightC set here is kept through the Left phase, so the final Delta
                        // is the left reading minus this one.
                        rightC = leftC;
                        if (Global.Settings.Sound)
                        {
                            if (Global.Settings.NCMTones)
                            {
                                SetFrequency(rightC, false);
                            }
                            else if (AddCheckReading(rightC) < 0.1f)
                                Global.Sounds.BeepSound.Play();
                        }

                        break;
                    case FossaPhases.Left:
                        if (Global.Settings.NCMPeakHold)
                        {
                            // Left does not write rightC, so the value captured in the Right phase
                            // stays on screen and in Delta.
                            leftC = Math.Max(peak, rightBuffer / bufferCount);
                            peak = leftC;
                        }
                        else
                            leftC = rightBuffer / bufferCount;
                        if (Global.Settings.Sound)
                        {
                            if (Global.Settings.NCMTones)
                            {
                                SetFrequency(leftC, false);
                            }
                            else if (AddCheckReading(leftC) < 0.1f)
                                Global.Sounds.BeepSound.Play();
                        }
                        break;
                    case FossaPhases.None:
                        leftC = leftBuffer / bufferCount;
                        rightC = rightBuffer / bufferCount;
                        if (Global.Settings.Sound)
                        {
                            if (Global.Settings.NCMTones)
                            {
                                SetFrequency(leftC - rightC, true);
                            }
                            else if (Math.Abs(leftC - rightC) > 0.5)
                                Global.Sounds.BeepSound.Play();
                        }

                        break;
                    default: break;
                }

                // Ambient is averaged in every phase. The sums are reset only here, so every path
                // must pass through this point.
                ambientC = ambientBuffer / bufferCount;
                leftBuffer = 0.0f;
                rightBuffer = 0.0f;
                ambientBuffer = 0.0f;
                bufferCount = 0;
                Redraw();
            }
        );
    }

    /// <summary>
    /// Keeps a sliding window of the last 10 values and returns max − min. Before 10 values exist
    /// it returns MaxValue, so nothing counts as stable.
    /// </summary>
    private float AddCheckReading(float f)
    {
        LastReadings.Add(f);
        while (LastReadings.Count > 10)
            LastReadings.RemoveAt(0);
        if (LastReadings.Count == 10)
        {
            float minReading = float.MaxValue, maxReading = float.MinValue;
            for (int i = 0; i < LastReadings.Count; i++)
            {
                minReading = Math.Min(LastReadings[i], minReading);
                maxReading = Math.Max(LastReadings[i], maxReading);
            }

            return maxReading - minReading;
        }
        else
            return float.MaxValue;
    }

    private void Redraw()
    {
        Global.Safe(GetType().Name, async () =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    {
                        double halfHeight = pLeftDT.Height;
                        // Maps 30–38 onto 0–full height and clamps outside that range. For
                        // example, 34 gives half height.
                        pbLeft.HeightRequest = Math.Min(Math.Max(halfHeight * (leftC - 30.0) / 8.0, 0.0), halfHeight);
                        pbRight.HeightRequest = Math.Min(Math.Max(halfHeight * (rightC - 30.0) / 8.0, 0.0), halfHeight);

                        double barWidth = Width - 200;
                        if (barWidth > 0)
                        {
                            // Half the bar area minus 8 is full scale at a delta of 2. For
                            // example, barWidth 400 and delta 1 give (192 / 2) = 96. The 200
                            // subtracted is the two 100-wide side columns.
                            deltaBarWidth = (float)Math.Min(Math.Abs((leftC - rightC) * (barWidth / 2 - 8) / 2), barWidth / 2 - 8);
                            // A left side that is greater draws in lime toward the left. Equal or
                            // right-greater draws in fuchsia toward the right.
                            if (leftC > rightC)
                            {
                                lDeltaT.TextColor = Colors.Lime;
                                deltaBarColor = SKColors.Lime;
                                deltaBarIsLeft = true;
                            }
                            else
                            {
                                lDeltaT.TextColor = Colors.Fuchsia;
                                deltaBarColor = SKColors.Fuchsia;
                                deltaBarIsLeft = false;
                            }
                        }

                        lAmbient.Text = "Ambient: " + Global.TempStr(ambientC, false, "0.00", true);
                        lDeltaT.Text = Global.TempStr(Math.Abs(leftC - rightC), true, "0.00", true);
                        lLeftDT.Text = Global.TempStr(leftC, false, "0.00", true);
                        lRightDT.Text = Global.TempStr(rightC, false, "0.00", true);
                        skCanvasGauge.InvalidateSurface();
                        skCanvasBarBackground.InvalidateSurface();
                    }
                );
            }
        );
    }

    private void OnGaugePaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
            {
                SKImageInfo info = e.Info;
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.Transparent);
                float width = info.Width;
                float height = info.Height;
                // outline
                using (SKPaint outlinePaint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
                {
                    CF.NCM_Guage.MeasureText("2.0", out var textBounds);
                    float textHeight = textBounds.Height;
                    float textWidth = textBounds.Width;
                    // Picks a radius so the half circle plus a "2.0" label fits on each side and
                    // above the arc.
                    if (width - 2 * textWidth > 2 * (height - textHeight))
                        radius = height - textHeight;
                    else
                        radius = (width - 2 * textWidth) / 2f;
                }

                using (var path = new SKPathBuilder())
                {
                    path.AddArc(new SKRect(width / 2 - radius, height - radius, width / 2 + radius, height + radius),
                        180, 180);
                    using var backgroundPaint = new SKPaint
                    {
                        IsAntialias = true,
                        Shader = SKShader.CreateRadialGradient(new SKPoint(width / 2, height), radius,
                            new[] { SKColors.Black, SKColors.Gray }, new[] { 0f, 1f }, SKShaderTileMode.Clamp)
                    };
                    canvas.DrawPath(path.Detach(), backgroundPaint);
                }

                // Draw the gauge markings
                DrawGaugeMarkings(canvas, width, height);

                // Draw pointer if the gauge is within valid range
                if (leftC - rightC is > -2 and < 2)
                {
                    using var pointerPaint = new SKPaint
                    {
                        Color = SKColors.Black,
                        IsAntialias = true,
                        StrokeWidth = 3,
                        Style = SKPaintStyle.Stroke
                    };

                    // A positive delta (left warmer) swings the pointer left, because
                    // DrawAngleLine subtracts the sine.
                    DrawAngleLine(canvas, pointerPaint, (leftC - rightC) * 45f, 0f, radius, width, height);
                }
            }
        );
    }

    private void DrawGaugeMarkings(SKCanvas canvas, float width, float height)
    {
        Global.Safe(GetType().Name, async () =>
            {
                using var paint = new SKPaint
                {
                    Color = SKColors.Black,
                    IsAntialias = true
                };

                using var linePaint = new SKPaint
                {
                    Color = SKColors.Black,
                    IsAntialias = true,
                    StrokeWidth = 2,
                    Style = SKPaintStyle.Stroke
                };

                DrawGaugeLabel(canvas, paint, "0.0", 0, width, height);
                DrawGaugeLabel(canvas, paint, "2.0", -2, width, height);
                DrawGaugeLabel(canvas, paint, "2.0", 2, width, height);
                DrawGaugeLabel(canvas, paint, "1.0", -1, width, height);
                DrawGaugeLabel(canvas, paint, "1.0", 1, width, height);
                DrawGaugeLabel(canvas, paint, "1.5", -1.5f, width, height);
                DrawGaugeLabel(canvas, paint, "1.5", 1.5f, width, height);
                DrawGaugeLabel(canvas, paint, "0.5", -0.5f, width, height);
                DrawGaugeLabel(canvas, paint, "0.5", 0.5f, width, height);

                // Additional markings
                for (int i = 1; i < 16; i++)
                {
                    // Ticks are spaced every 11.25°, which is 0.25 of a unit. Every 4th tick (a
                    // whole unit) is longest, every 2nd is medium, and the rest are shortest.
                    float angle = i * 11.25f - 90;
                    float startRadius = i % 4 == 0 ? radius * 0.9f : (i % 2 == 0 ? radius * 0.925f : radius * 0.95f);
                    DrawAngleLine(canvas, linePaint, angle, startRadius, radius, width, height);
                }
            }
        );
    }

    private void DrawGaugeLabel(SKCanvas canvas, SKPaint paint, string text, float deltaValue, float width,
        float height)
    {
        Global.Safe(GetType().Name, async () =>
            {
                CF.NCM_GuageMarkings.MeasureText(text, out var textBounds);
                float angle = (float)((deltaValue * 45f) * Math.PI / 180);

                float xPos, yPos;

                // The 0 label sits above the top of the arc, and ±2 sit beside the arc ends. Other
                // labels go 10 px outside the arc, and negative ones are shifted left by their own
                // width.
                if (Math.Abs(deltaValue) < 0.1f) // Major marking case
                {
                    xPos = width / 2 - textBounds.Width / 2;
                    yPos = height - radius - textBounds.Height;
                }
                else if (deltaValue < -1.9f)
                {
                    xPos = width / 2 - radius - textBounds.Width;
                    yPos = height - textBounds.Height;
                }
                else if (deltaValue > 1.9f)
                {
                    xPos = width / 2 + radius;
                    yPos = height - textBounds.Height;
                }
                else
                {
                    float offsetRadius = radius + 10;
                    xPos = width / 2 - (float)Math.Sin(angle) * offsetRadius;
                    yPos = height - (float)Math.Cos(angle) * offsetRadius;
                    if (deltaValue < 0) xPos -= textBounds.Width;
                }


                // Labels show the magnitude only. Side is shown by position.
                canvas.DrawText(Global.TempStr(Math.Abs(deltaValue), true, "0.0", true), xPos, yPos,
                    SKTextAlign.Left, CF.NCM_GuageMarkings, paint);
            }
        );
    }

    private void DrawAngleLine(SKCanvas canvas, SKPaint paint, float angle, float startRadius, float endRadius,
        float width, float height)
    {
        Global.Safe(GetType().Name, async () =>
            {
                float radians = (float)(angle * Math.PI / 180);
                // Angles are measured from straight up around the bottom-centre pivot. Positive
                // angles go to the left.
                float xStart = width / 2 - (float)Math.Sin(radians) * startRadius;
                float yStart = height - (float)Math.Cos(radians) * startRadius;

                float xEnd = width / 2 - (float)Math.Sin(radians) * endRadius;
                float yEnd = height - (float)Math.Cos(radians) * endRadius;

                canvas.DrawLine(xStart, yStart, xEnd, yEnd, paint);
            }
        );
    }

    private void OnBarBackgroundPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
            {
                SKImageInfo info = e.Info;
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.DarkGray);

                // Draw bars
                if (deltaBarWidth > 0)
                {
                    using (var paintRect = new SKPaint
                           {
                               Color = deltaBarColor,
                               IsAntialias = true,
                               Style = SKPaintStyle.Fill
                           })
                    {
                        var centerX = info.Width / 2f;
                        var rect = deltaBarIsLeft
                            ? new SKRect(centerX - deltaBarWidth, 0, centerX, info.Height)
                            : new SKRect(centerX, 0, centerX + deltaBarWidth, info.Height);
                        canvas.DrawRect(rect, paintRect);
                    }
                }


                using var paintLine = new SKPaint
                {
                    Color = SKColors.Black,
                    IsAntialias = true,
                    StrokeWidth = 2,
                    Style = SKPaintStyle.Stroke
                };
                // Seven dividers split the bar into eighths, so each centre half has 4 segments of
                // 0.5.
                for (int i = 1; i < 8; i++)
                {
                    float x = i * info.Width / 8f;
                    canvas.DrawLine(x, 0, x, info.Height, paintLine);
                }
            }
        );
    }

    private void SetFrequency(float temp, bool Delta)
    {
        Global.Safe(GetType().Name, async () =>
            {
                // For a delta below 0.5 the frequency is 0 (silent). Above 3 it holds at 261.63 ×
                // 16 ≈ 4186 Hz. In between it is 261.63 × 2^(|d|·16/12), so 1.5 gives 2^2, about
                // 1046.5 Hz.
                if (Delta)
                {
                    if (Math.Abs(temp) < 0.5)
                        sine.Frequency = 0;
                    else if (Math.Abs(temp) > 3)
                        sine.Frequency = (float)(261.62556530059896 * Math.Pow(2.0, 4.0));
                    else
                        sine.Frequency = (float)(261.62556530059896 * Math.Pow(2.0, (Math.Abs(temp) * 16.0 / 12.0)));
                }
                else
                {
                    // Single-side tone: 261.63 × 2^((t − 30) / 3). For example, 36 gives 2^2,
                    // about 1046.5 Hz, and 30 gives about 261.6 Hz.
                    sine.Frequency = (float)(261.62556530059896 * Math.Pow(2.0, ((temp - 30f) * 4f / 12.0)));
                }

                if (waveOut != null && waveOut.PlaybackState != PlaybackState.Playing)
                    waveOut.Play();
            }
        );
    }

    private void StopAudio()
    {
        Global.Safe(GetType().Name, async () =>
            {
                waveOut?.Stop();
            }
        );
    }

    private void CloseAndReturn()
    {
        Global.Safe(GetType().Name, async () =>
            {
                // Success means both sides produced a reading, since Delta is NaN while either
                // side is still NaN.
                await CloseAndReturn((!float.IsNaN(Delta)));
            }
        );
    }

    private async Task CloseAndReturn(bool success)
    {
        isRunning = false;
        // The result is set before navigation, so an awaiting caller resumes even if closing
        // fails.
        ResultCompletionSource?.TrySetResult(new NCMReturn
        {
            success = success, Delta = Delta, ScannerSerial = ScannerSerial,
        });
        // Guards against a second pop or close when more than one close path fires.
        if (!_closing)
        {
            _closing = true;

            // When pushed onto a stack, the page pops itself. When it is the window's only page,
            // the whole window is closed.
            if (Navigation.NavigationStack.Count > 1)
            {
                await Navigation.PopAsync(false);
            }
            else
            {
                if (Window is ScanWindow sw) sw.ForceClose = true;
                if (Window != null) Application.Current?.CloseWindow(Window);
            }
        }
    }

    private void EnterPage()
    {
        Global.Safe(GetType().Name, async () =>
            {
                // Unsubscribing first keeps the handler single. EnterPage runs from both
                // OnAppearing and OnNavigatedTo.
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                if (!Behaviors.Contains(keyboardBehavior))
                    Behaviors.Add(keyboardBehavior);
                Global.GoBackCallBack = CloseAndReturn;
                var w = Window;
                if (w == null) return;
                if (fossa)
                    w.Title = "Fossa";
                else
                    w.Title = mct ? "MCT" : "NCM";
            }
        );
    }

    private void LeavePage()
    {
        Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
                // Releases the go-back callback registered in EnterPage.
                Global.ReleaseGoBack(CloseAndReturn);
            }
        );
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        EnterPage();
    }


    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        LeavePage();
    }

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
            {
                // Keys are ignored unless this page is the topmost popup.
                if (!Global.IsTopmostPopup(this)) return;

                if (args.Key == KeyboardKeys.Escape)
                {
                    StopAudio();
                    // Success requires at least the Right phase. None sorts after Right, so normal
                    // mode always passes.
                    await CloseAndReturn(fossaPhase >= FossaPhases.Right);
                }
                else if (args.Key == KeyboardKeys.Enter)
                    StopAudio();
                else if (char.ToUpper(args.KeyChar) == 'W')
                {
                    string result = await Global.SaveScreenToImage();
                    if (!string.IsNullOrEmpty(result))
                        await DisplayAlertAsync("Information", "Saved to " + result, "OK");
                }
            }
        );
    }

    /// <summary>
    /// The order of these values matters. FoundT steps Start → Right → Left → Done with ++, and
    /// Escape tests with &gt;=. None is last, so a normal measurement counts as past Right.
    /// </summary>
    private enum FossaPhases
    {
        Start = 0,
        Right = 1,
        Left = 2,
        Done = 3,
        None = 4,
    }

    public class NCMReturn
    {
        public bool success;
        /// <summary>
        /// NaN until a Delta is assigned.
        /// </summary>
        public float Delta = float.NaN;
        public long ScannerSerial;
    }

    private class SineGenerator : IWaveProvider
    {
        public float Frequency { get; set; }

        private int samplesBeforeChange;
        private WaveFormat waveFormat;
        private int sample;
        /// <summary>
        /// The frequency actually being played. Frequency is only the requested value until a
        /// switch point is reached.
        /// </summary>
        public float playFrequency;

        public float Amplitude { get; set; }

        public SineGenerator() : this(44100, 1)
        {
            playFrequency = 1000;
            Frequency = 1000;
            Amplitude = 0.25f;
        }

        public SineGenerator(int sampleRate, int channels)
        {
            this.waveFormat = new WaveFormat();
            SetWaveFormat(sampleRate, channels);
        }

        public void SetWaveFormat(int sampleRate, int channels)
        {
            Global.Safe(GetType().Name, async () =>
                {
                    this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
                }
            );
        }


        public int Read(Span<byte> buffer)
        {
            var floatBuffer = MemoryMarshal.Cast<byte, float>(buffer);
            // Four bytes per IEEE float sample.
            var sampleCount = buffer.Length / 4; // float is 4
            return Read(floatBuffer, sampleCount) * 4;
        }

        public int Read(Span<float> buffer, int sampleCount)
        {
            int sampleRate = WaveFormat.SampleRate;
            int channels = WaveFormat.Channels;
            // The increment is divided by channels while sample advances by channels, so each
            // frame steps the phase by 2π·f / sampleRate.
            var sampleIncrement = (2 * Math.PI) / channels * playFrequency;
            int outIndex = 0;
            while (outIndex < sampleCount)
            {
                var sampleValue = (float)(Amplitude * Math.Sin((sample * sampleIncrement) / sampleRate));
                // Each sample is quantised to a byte around the 0.5 midpoint. The output is that
                // byte divided by 255.
                byte value = Convert.ToByte((sampleValue + 0.5) * 255.0);
                sampleValue = (float)(value / 255.0);
                if (playFrequency != Frequency)
                {
                    samplesBeforeChange++;
                    // A frequency change waits for the midpoint byte (0x80) on a rising slope, so
                    // the wave restarts from phase 0 without a jump. After 10000 samples it
                    // switches anyway.
                    if (value == 0x80 || samplesBeforeChange > 10000)
                        if (Math.Sin(((sample + 1) * sampleIncrement) / sampleRate) >= 0 || samplesBeforeChange > 10000)
                        {
                            samplesBeforeChange = 0;
                            playFrequency = Frequency;
                            sampleIncrement = (2 * Math.PI) / channels * playFrequency;
                            sample = 0;
                        }
                }

                for (int i = 0; i < channels; i++)
                {
                    buffer[outIndex + i] = sampleValue;
                }

                sample += channels;
                // Resets the sample counter at int.MaxValue.
                if (sample == int.MaxValue)
                    sample = 0;
                outIndex += channels;
            }

            return sampleCount;
        }

        public WaveFormat WaveFormat => waveFormat;
    }
}
