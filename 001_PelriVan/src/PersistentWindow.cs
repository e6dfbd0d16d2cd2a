using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Maui.Dispatching;

#if WINDOWS
// WinUI
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;            // WinUI Window
using Windows.Graphics;             // PointInt32
#endif

namespace PelriVan;

/// <summary>
/// The window starts at the size/position previously saved for this page, and remembers it
/// for the next time it is opened. Other windows of the same page share the same saved bounds.
/// The position and maximised state go through the native window on Windows, and through the
/// MAUI window's X/Y elsewhere.
/// </summary>
public abstract class PersistentWindow : Microsoft.Maui.Controls.Window
{
    private const double DefaultW = 1200.0;
    private const double DefaultH = 800.0;

    private readonly string _prefix;

    private string KeyX { get { return _prefix + "X"; } }
    private string KeyY { get { return _prefix + "Y"; } }
    private string KeyW { get { return _prefix + "W"; } }
    private string KeyH { get { return _prefix + "H"; } }
    private string KeyMax { get { return _prefix + "Max"; } }

#if WINDOWS
    protected OverlappedPresenter? Presenter { get; private set; }
#endif

    private bool _nativeInited;
    private readonly bool _defaultMaximized = true;
    private IDispatcherTimer? _saveTimer;   // Microsoft.Maui.Dispatching.IDispatcherTimer

    // --------------------------------------------------------------- construction
    protected PersistentWindow(string keyPrefix, Action? beforeLoad = null)
    {
        _prefix = keyPrefix;

        // Allow a derived class to initialise required backing fields
        // before its constructor body (which creates views) runs.
        beforeLoad?.Invoke();

        ApplySavedBounds();

        // WinUI3 inside MAUI is created lazily — grab it when it exists.
        HandlerChanged += (_, _) => TryInitNative();
#if !WINDOWS
        // A plain MAUI window reports resizes through SizeChanged; a move alone is saved on close.
        SizeChanged += (_, _) =>
        {
            _saveTimer ??= MakeSaveTimer();
            _saveTimer.Stop();
            _saveTimer.Start();
        };
#endif
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        TryInitNative();
    }

    protected override void OnDestroying()
    {
        // Saved on close as well, because a timer still pending at close would never fire.
        SaveBounds();
        base.OnDestroying();
    }

    // --------------------------------------------------------------- native hook
    private void TryInitNative()
    {
#if WINDOWS
        if (_nativeInited) return;
        // The platform window may not exist yet. Both OnCreated and HandlerChanged call this, and
        // the flag makes it run only once.
        if (Handler?.PlatformView is not Microsoft.UI.Xaml.Window native) return;
        _nativeInited = true;

        // Position first (from the non-maximised restore rect), then maximise,
        // so un-maximising drops the window back onto the previous spot.
        ApplyNativePosition(native);

        if (native.AppWindow.Presenter is OverlappedPresenter p)
        {
            Presenter = p;
            // With no saved flag, the window opens maximised.
            if (ReadBool(KeyMax, _defaultMaximized))
                p.Maximize();
        }

        native.AppWindow.Changed += OnAppWindowChanged;
        OnNativeReady(native);
#endif
    }

#if WINDOWS
    private void ApplyNativePosition(Microsoft.UI.Xaml.Window native)
    {
        // NaN marks a missing or unparsable setting, and IsPositionOnScreen rejects it so no move
        // happens.
        double x = ReadD(KeyX, double.NaN);
        double y = ReadD(KeyY, double.NaN);

        // Guard against a window that is stuck off-screen.
        if (IsPositionOnScreen(x, y))
            native.AppWindow.Move(new PointInt32((int)Math.Round(x), (int)Math.Round(y)));
    }

    private void OnAppWindowChanged(Microsoft.UI.Windowing.AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidPositionChange && !args.DidSizeChange && !args.DidPresenterChange)
            return;

        // Window moves and resizes fire in bursts. Each one restarts a single 400 ms one-shot
        // timer, so bounds are written once after the burst ends.
        _saveTimer ??= MakeSaveTimer();
        _saveTimer.Stop();
        _saveTimer.Start();
    }
#endif

    private IDispatcherTimer MakeSaveTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(400);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => SaveBounds();
        return timer;
    }

#if WINDOWS
    /// <summary>Implementations can hook properties that need the native window (WinUI tabs, etc.).</summary>
    protected virtual void OnNativeReady(Microsoft.UI.Xaml.Window native) { }
#endif

    // --------------------------------------------------------------- bounds
    private void ApplySavedBounds()
    {
        double w = ReadD(KeyW, DefaultW);
        double h = ReadD(KeyH, DefaultH);

        // Stored sizes under 200 in either dimension fall back to 1200x800, so a collapsed window
        // can't be restored.
        if (w < 200 || h < 200)
        {
            w = DefaultW;
            h = DefaultH;
        }

        Width = w;
        Height = h;
#if !WINDOWS
        // Without a native window the saved position goes straight onto the MAUI window.
        double x = ReadD(KeyX, double.NaN);
        double y = ReadD(KeyY, double.NaN);
        if (IsPositionOnScreen(x, y))
        {
            X = x;
            Y = y;
        }
#endif
    }

    private void SaveBounds()
    {
        bool max = IsMaximized();
        WriteBool(KeyMax, max);

        // Native window position.
#if WINDOWS
        if (!max && Handler?.PlatformView is Microsoft.UI.Xaml.Window native)
        {
            if (Width > 0 && Height > 0)
            {
                PointInt32 pos = native.AppWindow.Position;
                WriteD(KeyX, pos.X);
                WriteD(KeyY, pos.Y);
                WriteD(KeyW, Width);
                WriteD(KeyH, Height);
            }
        }
#else
        if (!max && Width > 0 && Height > 0)
        {
            WriteD(KeyX, X);
            WriteD(KeyY, Y);
            WriteD(KeyW, Width);
            WriteD(KeyH, Height);
        }
#endif
    }

    private bool IsMaximized()
    {
#if WINDOWS
        if (Presenter == null) return false;
        return Presenter.State == OverlappedPresenterState.Maximized;
#else
        return false;
#endif
    }

#if WINDOWS
    #region WinApi

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    #endregion
#endif

    // --------------------------------------------------------------- monitor test
    /// <summary>
    /// True when the top-left corner of a window placed at (x, y) lies within the
    /// virtual screen spanning all monitors.
    /// </summary>
    private static bool IsPositionOnScreen(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y)) return false;

        // Screen dimensions (Windows only).
#if WINDOWS
        double sl = GetSystemMetrics(76);   // SM_XVIRTUALSCREEN
        double st = GetSystemMetrics(77);   // SM_YVIRTUALSCREEN
        double sw = GetSystemMetrics(78);   // SM_CXVIRTUALSCREEN
        double sh = GetSystemMetrics(79);   // SM_CYVIRTUALSCREEN
#else
        double sl = 0, st = 0, sw = 0, sh = 0;
#endif

        // If the virtual-screen size can't be read, any saved position is allowed.
        if (sw <= 0 || sh <= 0)
            return true;   // could not read screen metrics — allow the position

        // Allows the top-left corner up to 50 px left of and 20 px above the virtual screen, and
        // requires at least 100 px horizontally and 40 px vertically to stay inside. This keeps a
        // grab area reachable on a monitor that is no longer there.
        return x >= sl - 50 && y >= st - 20 && x <= sl + sw - 100 && y <= st + sh - 40;
    }

    // --------------------------------------------------------------- storage helpers
    private static double ReadD(string key, double def)
    {
        // Invariant culture matches WriteD, so values read back the same under any locale.
        if (!double.TryParse(DBHelper.DBSQLite.GetSetting(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            return def;
        return v;
    }

    private static void WriteD(string key, double v)
        => DBHelper.DBSQLite.SetSetting(key, v.ToString(CultureInfo.InvariantCulture));

    private static bool ReadBool(string key, bool def)
    {
        if (!bool.TryParse(DBHelper.DBSQLite.GetSetting(key, ""), out bool v))
            return def;
        return v;
    }

    private static void WriteBool(string key, bool v)
        => DBHelper.DBSQLite.SetSetting(key, v ? "true" : "false");
}
