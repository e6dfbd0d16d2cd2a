using System.Runtime.InteropServices;

namespace PelriVan;

/// <summary>
/// Modal scan window: disables its owner while alive, hides from the task switcher and turns a user
/// close into a go-back.
/// </summary>
public class ScanWindow : PersistentWindow
{
    private readonly Action? _closedSafetyNet;
    private readonly Window? _owner;

    /// <summary>
    /// Set on first activation so later activations do not disable the owner again.
    /// </summary>
    private bool _modalEngaged;
    private const int GWLP_HWNDPARENT = -8;
    private nint _mainHwnd;

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint hWnd, bool bEnable);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
    private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
    private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

    public bool ForceClose { get; set; }

    private static void SetOwner(nint hWnd, nint owner)
    {
        // On 64-bit the owner slot holds a full pointer and needs SetWindowLongPtr; 32-bit only
        // exports SetWindowLong.
        if (IntPtr.Size == 8)
        {
            SetWindowLongPtr64(hWnd, GWLP_HWNDPARENT, owner);
        }
        else
        {
            // ToInt32 is exact here because a 32-bit process has 32-bit handles.
            SetWindowLong32(hWnd, GWLP_HWNDPARENT, owner.ToInt32());
        }
    }

    public ScanWindow(Page root, Action? closedSafetyNet = null, Window? owner = null, string keyPrefix = "ScanWin")
        : base(keyPrefix, null)
    {
        _closedSafetyNet = closedSafetyNet;
        _owner = owner;

        NavigationPage.SetHasNavigationBar(root, false);
        var nav = new NavigationPage(root);
        nav.Pushed += (_, e) => NavigationPage.SetHasBackButton(e.Page, false);

        Page = nav;
        Title = "Ralmetra CloudNext - Scans";
    }

    /// <summary>
    /// Activation fires on every focus change, so modal engagement runs only once.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        if (_modalEngaged) return;
        _modalEngaged = true;
        EngageModal();
    }

    /// <summary>
    /// The owner is re-enabled before the callback runs, so the callback never sees the main window
    /// still disabled.
    /// </summary>
    protected override void OnDestroying()
    {
        DisengageModal();
        _closedSafetyNet?.Invoke();
        base.OnDestroying();
    }

#if WINDOWS
    protected override void OnNativeReady(Microsoft.UI.Xaml.Window native)
    {
        // Hidden from Alt+Tab and not minimizable, so the scan window stays reachable only through
        // its owner.
        native.AppWindow.IsShownInSwitchers = false;

        if (Presenter != null)
            Presenter.IsMinimizable = false;

        nint owner = OwnerNativeWindow();
        // Without a native owner (none given and no app windows yet) the window stays unowned
        // rather than failing.
        if (owner != IntPtr.Zero)
            SetOwner(WinRT.Interop.WindowNative.GetWindowHandle(native), owner);

        // A user close is cancelled and turned into a go-back; only ForceClose lets the native
        // window actually close.
        native.AppWindow.Closing += (_, args) =>
        {
            if (ForceClose) return;
            args.Cancel = true;
            Global.GoBackCallBack?.Invoke();
        };
    }
#endif

    private void EngageModal()
    {
        _mainHwnd = OwnerNativeWindow();
        if (_mainHwnd != IntPtr.Zero)
            EnableWindow(_mainHwnd, false);
    }

    /// <summary>
    /// Clearing the handle makes a second call do nothing.
    /// </summary>
    private void DisengageModal()
    {
        if (_mainHwnd != IntPtr.Zero)
        {
            EnableWindow(_mainHwnd, true);
            _mainHwnd = IntPtr.Zero;
        }
    }

    /// <summary>
    /// An explicit owner wins; otherwise the app's first window is used.
    /// </summary>
    private nint OwnerNativeWindow()
    {
        if (_owner != null)
            return NativeHandleOf(_owner);

        var app = Microsoft.Maui.Controls.Application.Current;
        if (app == null || app.Windows.Count == 0) return IntPtr.Zero;

        return NativeHandleOf(app.Windows[0]);
    }

    private static nint NativeHandleOf(Window window)
    {
        // Before the handler is attached, and off Windows, there is no native window, so zero is
        // returned.
#if WINDOWS
        if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window native)
            return WinRT.Interop.WindowNative.GetWindowHandle(native);
#endif

        return IntPtr.Zero;
    }
}
