// Stand-in for the Plugin.Maui.KeyListener package (not served here): the app builder hook.
namespace Plugin.Maui.KeyListener;

public static class KeyListenerExtensions
{
    /// Key presses come from the host stand-in (KeyboardBehavior.SendKey), so there is nothing to register.
    public static MauiAppBuilder UseKeyListener(this MauiAppBuilder builder) => builder;
}
