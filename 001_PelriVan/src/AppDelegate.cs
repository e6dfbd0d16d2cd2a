/*
 * Hosts the MAUI app on Apple platforms: it builds the app through MauiProgram and turns hardware
 * keyboard presses and releases into the static KeyDown and KeyUp events that other code
 * subscribes to. It also declares Objective-C runtime imports and an unmanaged callback that
 * answers an application-termination request.
 */
using Foundation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using System.Runtime.InteropServices;
using static UIKit.UIApplication;
using UIKit;

namespace PelriVan;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_get(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "object_getClass")]
    private static extern IntPtr object_getClass(IntPtr obj);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_replaceMethod")]
    private static extern IntPtr class_replaceMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    /// <summary>
    /// Both events are static and raised with a null sender, so a subscriber stays referenced until
    /// it unsubscribes.
    /// </summary>
    internal static event EventHandler<UIKit.UIKey> KeyDown;
    internal static event EventHandler<UIKit.UIKey> KeyUp;

    /// <summary>
    /// Callable only from native code through a function pointer; its parameters follow an
    /// Objective-C method implementation (receiver, selector, argument).
    /// </summary>
    [UnmanagedCallersOnly]
    private static nuint OnApplicationShouldTerminate(IntPtr self, IntPtr sel, IntPtr app)
    {
        // While a go-back callback is set, a quit request becomes a back step and termination is
        // cancelled.
        if (Global.GoBackCallBack != null)
        {
            Global.GoBackCallBack.Invoke();
            return 0; // NSTerminateCancel
        }
        return 1; // NSTerminateNow
    }    // function OnApplicationShouldTerminate

    /// <summary>
    /// A press set with one key press and one non-key press still counts as handled, so base is
    /// skipped; base runs only when no press carried a key.
    /// </summary>
    public override void PressesBegan(NSSet<UIPress> presses, UIPressesEvent evt)
    {
        var pressHandled = false;

        foreach (var press in presses)
        {
            var key = press.Key;
            if (key is not null)
            {
                KeyDown?.Invoke(null, key);
                pressHandled = true;
            }
        }

        if (!pressHandled)
        {
            base.PressesBegan(presses, evt);
        }
    }

    /// <summary>
    /// Mirrors PressesBegan for releases, raising KeyUp instead.
    /// </summary>
    public override void PressesEnded(NSSet<UIPress> presses, UIPressesEvent evt)
    {
        var pressHandled = false;

        foreach (var press in presses)
        {
            var key = press.Key;
            if (key is not null)
            {
                KeyUp?.Invoke(null, key);
                pressHandled = true;
            }
        }

        if (!pressHandled)
        {
            base.PressesEnded(presses, evt);
        }
    }
}
