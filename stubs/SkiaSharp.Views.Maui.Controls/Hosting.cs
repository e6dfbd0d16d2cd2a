// Stand-in for the SkiaSharp.Views.Maui.Controls package (not served here): the app builder hook.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// SKCanvasView needs no platform handler here, so there is nothing to register.
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
