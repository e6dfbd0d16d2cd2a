/*
 * Shows a popup that aligns two scans and plots how well they match. Compute runs once from the
 * constructor: it takes the best offset from Congruence.MaxR, stores the correlation of each
 * window in the overlap, and collects runs of congruent samples as start/end pairs. It also writes
 * the offset and congruence summary. Display_PaintSurface draws only from those stored fields: a
 * left strip of correlation bars, both scan traces with the second shifted by the offset, shading
 * over congruent runs, and a horizontal line placed by touch. Both tap and Escape close the popup
 * through one guarded Close.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace PelriVan;

public partial class CongruencePopup : Popup
{
    private const ViewType View = ViewType.Delta;

    private readonly ScanClass _scanA;
    private readonly ScanClass _scanB;

    /// <summary>
    /// Width of the correlation strip in logical units; the paint handler scales it to pixels.
    /// </summary>
    private const float DataWidthLogical = 100;
    private int _offset;
    private int _start;
    private int _end;
    private int _length;
    private double[]? _rvals;
    private bool _closing;
    private readonly List<int> _congruentAreas = new();
    /// <summary>
    /// Y position of the touch line; -1 hides it until the first touch.
    /// </summary>
    private float _lineLocation = -1;
    /// <summary>
    /// Exponent for Pow, which spreads out correlations near 1: 0.95 maps to about 0.36 and 0.9 to
    /// about 0.12.
    /// </summary>
    private const double PowValue = 20;

    private readonly Plugin.Maui.KeyListener.KeyboardBehavior keyboardBehavior = new()
    {
    };


    public CongruencePopup(ScanClass scanA, ScanClass scanB)
    {
        InitializeComponent();

        _scanA = scanA;
        _scanB = scanB;

        lScan1.Text = scanA?.GetDetailString() ?? string.Empty;
        lScan2.Text = scanB?.GetDetailString() ?? string.Empty;

        var info = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;
        var density = info.Density > 0 ? info.Density : 1;
        // The popup takes 92% of the screen in device-independent units; a density of zero is
        // treated as 1.
        root.WidthRequest = info.Width / density * 0.92;
        root.HeightRequest = info.Height / density * 0.92;


        Compute();
    }


    private void Compute()
    {
        if (_scanA == null || _scanB == null)
            return;

        // The vertical axis spans the longer scan's sample count, so both traces fit.
        _length = Math.Max(_scanA.Data.Length / 2, _scanB.Data.Length / 2);

        // Only the best offset is used here; the score MaxR returns is discarded.
        Congruence.MaxR(ViewType.Delta, out _offset, _scanA, _scanB);

        // These are the same bounds MaxR uses for this offset, so _rvals covers exactly the
        // windows it scored.
        _start = Math.Max(Congruence.n, _offset + Congruence.n);
        _end = Math.Min(_scanA.Data.Length / 2 - Congruence.n - 1, _scanB.Data.Length / 2 + _offset - Congruence.n - 1);

        // With no overlap _rvals stays null, and the paint handler then draws only the traces.
        if (_end <= _start)
        {
            _rvals = null;
            lDetails.Text = "Not enough overlapping data to compute congruence.";
            return;
        }

        // _rvals[k] holds the correlation for sample _start + k.
        _rvals = new double[_end - _start];
        _congruentAreas.Clear();
        bool inside = false;
        int congruentPoints = 0;

        for (int i = _start; i < _end; i++)
        {
            double r = Congruence.Rval(View, i, _offset, _scanA, _scanB);
            _rvals[i - _start] = r;

            // A run opens at its first sample with r >= 0.95 and closes at the last sample before
            // a drop, so _congruentAreas holds inclusive start/end pairs. For example, values high
            // at 10, 11 and 12 and low at 13 add 10 and then 12.
            if (r >= 0.95)
            {
                congruentPoints += 1; ;
                if (!inside)
                {
                    _congruentAreas.Add(i);
                    inside = true;
                }
            }
            else
            {
                if (inside)
                {
                    _congruentAreas.Add(i - 1);
                    inside = false;
                }
            }
        }
        // A run still open at the end is closed at the last sample, which keeps the list even for
        // the pairwise drawing loop.
        if (_congruentAreas.Count % 2 == 1)
            _congruentAreas.Add(_end - 1);
        var totalPoints = _end - _start;

        // The offset is in samples; it is divided by 6.4 and shown as an absolute value with two
        // decimals, followed by the congruent count and percentage.
        lDetails.Text = $"Offset: {Math.Abs(_offset / 6.4):0.00}cm{Environment.NewLine}Congruence: {congruentPoints} of {totalPoints} data points. {congruentPoints * 100.0 / totalPoints:0.00}%";
    }


    /// <summary>
    /// Math.Pow of a negative base with this even exponent is positive, so Math.Sign restores the
    /// sign of negative correlations.
    /// </summary>
    private static double Pow(double x)
        => Math.Sign(x) * Math.Pow(x, PowValue);

    private float Value(ScanClass scan, int idx)
    {
        // This is the same difference the Delta view uses, but without the halving done in
        // Congruence.
        return scan.Data[1, idx] - scan.Data[0, idx];
    }

    private void Display_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.Black);

            if (_scanA == null ||
                _scanB == null ||
                _length <= 0)
                return;

            int w = e.Info.Width;
            int h = e.Info.Height;

            // Canvas pixels per logical unit, from the surface width over the view's width. It
            // keeps the strip and line widths the same in logical units on dense screens.
            float logicalWidth = Math.Max(1, (float)sDisplay.Width);
            float scale = w / logicalWidth;
            if (scale <= 0) scale = 1; // fallback

            float dataWidth = DataWidthLogical * scale;
            float halfWidth = dataWidth / 2f;

            // hairline stroke ~1 logical px
            float lineWidth = Math.Max(1f, scale);

            using var fillPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            using var linePaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = lineWidth
            };

            float YPosition(float val)
            {
                // Maps a sample index to y with 20 rows of margin above and below. For example,
                // with h = 700 and _length = 100, index 0 lands at 100 and index 100 at 600.
                return h * (val + 20) / (_length + 40);
            }

            float Map(ScanClass scan, int idx)
            {
                // Maps the channel difference into the scan area to the right of the strip: -2
                // lands on its left edge at dataWidth, 0 on the gray middle line, and +2 on the
                // right edge w.
                return (Value(scan, idx) + 2) / 4 * (w - dataWidth) + dataWidth;
            }

            if (_rvals != null)
            {
                // Start line
                linePaint.Color = SKColors.LightGray;
                canvas.DrawLine(
                    0,
                    YPosition(_start),
                    w,
                    YPosition(_start),
                    linePaint);

                // End line
                canvas.DrawLine(
                    0,
                    YPosition(_end - 1),
                    w,
                    YPosition(_end - 1),
                    linePaint);

                // Separation line between r-values and scan data
                canvas.DrawLine(dataWidth, 0, dataWidth, h, linePaint);

                // Threshold r-value line
                linePaint.Color = SKColors.Yellow;
                // Uses the same Pow scaling as the bars, so this line marks where a bar for r =
                // 0.95 ends.
                var maxC = halfWidth + (float)Pow(0.95) * halfWidth;

                canvas.DrawLine(maxC, 0, maxC, h, linePaint);

                // r-value bars
                fillPaint.Color = SKColors.White;
                for (int i = _start; i < _end; i++)
                {
                    // Bars grow right of the strip's center for positive r and left for negative
                    // r. Each bar is one sample tall and centered on its row.
                    float val = (float)Pow(_rvals[i - _start]) * halfWidth;
                    float yStep = YPosition(i - 0.5f);
                    float yStep2 = YPosition(i + 0.5f);

                    if (val >= 0)
                        canvas.DrawRect(new SKRect(halfWidth, yStep, halfWidth + val, yStep2), fillPaint);
                    else
                        canvas.DrawRect(new SKRect(halfWidth + val, yStep, halfWidth, yStep2), fillPaint);
                }

                // Congruent areas shading
                fillPaint.Color = new SKColor(255, 255, 0, 64);
                for (int i = 0; i < _congruentAreas.Count / 2; i++)
                {
                    // Half a row is added on each side so the shading covers the full height of
                    // the bars for its first and last samples.
                    var top = YPosition(_congruentAreas[i * 2] - 0.5f);
                    var bottom = YPosition(_congruentAreas[i * 2 + 1] + 0.5f);

                    canvas.DrawRect(
                        new SKRect(
                            0,
                            top,
                            w,
                            bottom),
                        fillPaint);
                }
            }

            // Zero line of the scan area
            linePaint.Color = SKColors.Gray;
            float middle = (w - dataWidth) / 2 + dataWidth;
            canvas.DrawLine(middle, 0, middle, h, linePaint);

            // ScanA (red)
            linePaint.Color = SKColors.Red;
            for (int i = 1; i < _scanA.Data.Length / 2; i++)
            {
                canvas.DrawLine(
                    Map(_scanA, i - 1),
                    YPosition(i - 1),
                    Map(_scanA, i),
                    YPosition(i),
                    linePaint);
            }

            // ScanB (green)
            linePaint.Color = SKColors.Lime;
            for (int i = 1; i < _scanB.Data.Length / 2; i++)
            {
                // ScanB sample j is drawn at row j + offset, which is the row of the ScanA sample
                // it was correlated with in Rval (A index i against B index i - off).
                canvas.DrawLine(
                    Map(_scanB, i - 1),
                    YPosition(i - 1 + _offset),
                    Map(_scanB, i),
                    YPosition(i + _offset),
                    linePaint);
            }

            // Movable touch line
            if (_lineLocation > 0 && _lineLocation < h)
            {
                linePaint.Color = SKColors.Blue;

                canvas.DrawLine(
                    0,
                    _lineLocation,
                    w,
                    _lineLocation,
                    linePaint);
            }
        }, nameof(Display_PaintSurface));
    }

    private void Display_Touch(object sender, SKTouchEventArgs e)
    {
        // Follows a press and any drag while in contact, repainting the surface on each move.
        if (e.ActionType == SKTouchAction.Pressed ||
           (e.ActionType == SKTouchAction.Moved && e.InContact))
        {
            _lineLocation = e.Location.Y;
            sDisplay.InvalidateSurface();
        }
        e.Handled = true;
    }

    private void Close_Tapped(object sender, TappedEventArgs e)
    {
        Close();
    }
    private void Close()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Prevent double-close
            if (_closing)
                return;
            // Set before awaiting CloseAsync, so an Escape press and a tap that arrive together
            // close the popup only once.
            _closing = true;

            await CloseAsync(CancellationToken.None);
        }, nameof(Close));
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Unsubscribing first keeps a single KeyUp handler if Opened fires again.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
        }, nameof(Popup_Opened));
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        }, nameof(Popup_Closed));
    }

    private void OnKeyUp(object? sender, Plugin.Maui.KeyListener.KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Ignores keys while another popup sits above this one.
            if (!Global.IsTopmostPopup(this)) return;
            if (args.Key == Plugin.Maui.KeyListener.KeyboardKeys.Escape)
            {
                args.Handled = true;
                Close();
            }
        }, nameof(OnKeyUp));
    }
}
