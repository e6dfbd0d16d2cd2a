// Stand-in for the SkiaSharp.Views.Maui packages (not served here): the event data of SKCanvasView.
namespace SkiaSharp.Views.Maui;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }

    public SKImageInfo Info { get; }
}

/// <summary>
/// There are only three of the library's actions, so the entered, exited, cancelled and wheel touch
/// events never occur here.
/// </summary>
public enum SKTouchAction
{
    Pressed,
    Moved,
    Released,
}

public enum SKMouseButton
{
    Left,
    Right,
}

public class SKTouchEventArgs : EventArgs
{
    public SKTouchEventArgs(SKTouchAction actionType, SKMouseButton mouseButton, SKPoint location, bool inContact)
    {
        ActionType = actionType;
        MouseButton = mouseButton;
        Location = location;
        InContact = inContact;
    }

    public SKTouchAction ActionType { get; }

    public SKMouseButton MouseButton { get; }

    public SKPoint Location { get; }

    public bool InContact { get; }

    public bool Handled { get; set; }
}
