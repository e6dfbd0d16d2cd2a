/*
 * Lets the user pick a color for whichever Border was last passed to SetTarget, by tapping a
 * palette swatch, moving three RGB sliders or entering a six-digit hex code. The constructor fills
 * the palette grid once. SetTarget copies the target's current color into the sliders, labels, hex
 * box and preview. Every change path ends by writing the chosen color to the target's background,
 * if a target is set. SyncToColor and the slider handler share the _suppressUpdate flag, so slider
 * moves made from code are not treated as user edits.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Globalization;

namespace PelriVan;

public partial class ColorPickerView : ContentView
{
    private Border? _activeTarget;
    /// <summary>
    /// True while the controls are being set from code. OnColorSliderChanged returns early then, so
    /// the three slider assignments in SyncToColor do not each push a half-updated color (new red
    /// with the old green and blue) to the target.
    /// </summary>
    private bool _suppressUpdate;

    private static readonly Color[] Palette =
    {
        Colors.Black, Colors.White, Colors.Red, Colors.Green, Colors.Blue,
        Colors.Yellow, Colors.Cyan, Colors.Magenta, Colors.Orange, Colors.Purple,
        Color.FromRgb(128,0,0), Color.FromRgb(0,128,0), Color.FromRgb(0,0,128),
        Color.FromRgb(128,128,0), Color.FromRgb(0,128,128), Color.FromRgb(128,0,128),
        Color.FromRgb(192,0,0), Color.FromRgb(0,192,0), Color.FromRgb(0,0,192),
        Color.FromRgb(255,128,0), Color.FromRgb(0,255,128), Color.FromRgb(128,0,255),
        Color.FromRgb(255,192,0), Color.FromRgb(192,255,0), Color.FromRgb(0,192,255),
        Color.FromRgb(255,64,64), Color.FromRgb(64,255,64), Color.FromRgb(64,64,255),
        Colors.Gray, Color.FromRgb(64,64,64), Color.FromRgb(128,128,128),
        Color.FromRgb(192,192,192), Color.FromRgb(224,224,224), Color.FromRgb(255,200,200),
        Color.FromRgb(200,255,200), Color.FromRgb(200,200,255), Color.FromRgb(255,230,200),
        Color.FromRgb(200,230,255), Color.FromRgb(100,50,0), Color.FromRgb(50,100,0),
        Color.FromRgb(0,50,100), Colors.Pink, Colors.LightBlue, Colors.LightGreen,
        Colors.LightYellow, Colors.DarkRed, Colors.DarkGreen, Colors.DarkBlue,
        Colors.DarkOrange
    };

    public ColorPickerView()
    {
        InitializeComponent();
        BuildPalette();
    }

    /// <summary>
    /// Passing null detaches the picker: later edits still update the preview but change no border.
    /// </summary>
    public void SetTarget(Border? border)
    {
        Global.Safe(GetType().Name, async () =>
        {
            _activeTarget = border;
            if (border != null)
                SyncToColor(border.BackgroundColor);
        }, nameof(SetTarget));
    }

    private void BuildPalette()
    {
        Global.Safe(GetType().Name, async () =>
        {
            foreach (var col in Palette)
            {
                // Each swatch's command captures this per-iteration copy, so a tap applies that
                // swatch's own color.
                var color = col;
                var swatch = new Border
                {
                    BackgroundColor = color,
                    StrokeThickness = 1,
                    Stroke = Colors.Gray,
                    HeightRequest = 22,
                    WidthRequest = 22,
                    Margin = new Thickness(1),
                };

                swatch.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => ApplyColor(color))
                });

                colorPalette.Children.Add(swatch);
            }
        }, nameof(BuildPalette));
    }

    private void SyncToColor(Color c)
    {
        Global.Safe(GetType().Name, async () =>
        {
            _suppressUpdate = true;
            // Channels are truncated, not rounded: a red of 0.5 gives 127, and only exactly 1.0
            // gives 255.
            int r = (int)(c.Red * 255);
            int g = (int)(c.Green * 255);
            int b = (int)(c.Blue * 255);
            sliderR.Value = r; sliderG.Value = g; sliderB.Value = b;
            lblR.Text = r.ToString(); lblG.Text = g.ToString(); lblB.Text = b.ToString();
            // Two uppercase hex digits per channel, e.g. 255, 128, 0 gives #FF8000.
            tbColorHex.Text = $"#{r:X2}{g:X2}{b:X2}";
            colorPickerPreview.BackgroundColor = c;
            _suppressUpdate = false;
        }, nameof(SyncToColor));
    }

    private void OnColorSliderChanged(object sender, ValueChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (_suppressUpdate) return;
            int r = (int)sliderR.Value;
            int g = (int)sliderG.Value;
            int b = (int)sliderB.Value;
            var color = Color.FromRgb(r, g, b);
            _suppressUpdate = true;
            lblR.Text = r.ToString();
            lblG.Text = g.ToString();
            lblB.Text = b.ToString();
            tbColorHex.Text = $"#{r:X2}{g:X2}{b:X2}";
            colorPickerPreview.BackgroundColor = color;
            _suppressUpdate = false;

            if (_activeTarget != null)
                _activeTarget.BackgroundColor = color;
        }, nameof(OnColorSliderChanged));
    }

    private void OnColorHexCompleted(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Only exactly six hex digits are accepted, after trimming and dropping any leading
            // '#'. For example "#FF8000" parses to 0xFF8000 and splits into red 255, green 128,
            // blue 0. Shorthand or alpha forms are ignored and leave the current color unchanged.
            string hex = tbColorHex.Text?.Trim().TrimStart('#') ?? "";
            if (hex.Length == 6 &&
                int.TryParse(hex, NumberStyles.HexNumber, null, out int rgb))
            {
                ApplyColor(Color.FromRgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255));
            }
        }, nameof(OnColorHexCompleted));
    }

    private void ApplyColor(Color color)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // SyncToColor sets the sliders under suppression, so the target is written once here
            // rather than through the slider handler.
            SyncToColor(color);
            if (_activeTarget != null)
                _activeTarget.BackgroundColor = color;
        }, nameof(ApplyColor));
    }
}
