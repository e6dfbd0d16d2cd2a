// Stand-in for the SkiaSharp.Views.Maui.Controls package (not served here): a MAUI view that paints
// into a real SkiaSharp raster surface the size of the view.
namespace SkiaSharp.Views.Maui.Controls;

public class SKCanvasView : View
{
    public static readonly BindableProperty EnableTouchEventsProperty =
        BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

    readonly object paintLock = new();
    bool painting;

    public bool EnableTouchEvents
    {
        get => (bool)GetValue(EnableTouchEventsProperty);
        set => SetValue(EnableTouchEventsProperty, value);
    }

    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    public event EventHandler<SKTouchEventArgs>? Touch;

    /// Paints the view now (a platform paints on its next frame), only while it is shown: on a page in a window.
    public void InvalidateSurface()
    {
        if (Window is null)
            return;
        using SKImage? frame = Snapshot();
    }

    /// A platform paints a view again when it gets a new size (as when it is first shown).
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        InvalidateSurface();
    }

    /// The platform's part: paints the view into a new raster surface of Width x Height pixels
    /// (density 1) by raising PaintSurface, and returns the picture; null while the view has no size.
    /// A repaint asked for by a PaintSurface handler of this view is skipped.
    public SKImage? Snapshot()
    {
        int width = (int)Math.Round(Width), height = (int)Math.Round(Height);
        if (width <= 0 || height <= 0)
            return null;
        lock (paintLock)
        {
            if (painting)
                return null;
            painting = true;
            try
            {
                SKImageInfo info = new(width, height);
                using SKSurface surface = SKSurface.Create(info);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Flush();
                return surface.Snapshot();
            }
            finally
            {
                painting = false;
            }
        }
    }

    /// The platform's part: delivers a touch or mouse event at a point of the view (in view units);
    /// dropped unless EnableTouchEvents is set. Returns whether a handler handled it.
    public bool SendTouch(SKTouchEventArgs e)
    {
        if (!EnableTouchEvents)
            return false;
        Touch?.Invoke(this, e);
        return e.Handled;
    }
}
