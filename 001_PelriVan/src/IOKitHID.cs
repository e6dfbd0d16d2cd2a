/*
 * Declares the IOKit HID manager and device functions and the CoreFoundation run-loop and string
 * helpers, loaded by absolute framework path. Callbacks are unmanaged Cdecl function pointers, so
 * callers must pass static methods marked for unmanaged callers. GetRunLoopDefaultMode caches the
 * CoreFoundation default run-loop mode, which scheduling the manager on a run loop needs.
 */
using System.Runtime.InteropServices;

namespace PelriVan;

internal static class IOKitHID
{
    private const string IOKitPath = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CFPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// IOKit's output report type, passed as the type to IOHIDDeviceSetReport.
    /// </summary>
    public const uint kIOHIDReportTypeOutput = 1;
    public const uint kCFStringEncodingUTF8 = 0x08000100;

    [DllImport(IOKitPath)]
    public static extern IntPtr IOHIDManagerCreate(IntPtr allocator, uint options);

    [DllImport(IOKitPath)]
    public static extern void IOHIDManagerSetDeviceMatching(IntPtr manager, IntPtr matching);

    /// <summary>
    /// Pointer arguments are context, IOReturn result, sender and device.
    /// </summary>
    [DllImport(IOKitPath)]
    public static extern unsafe void IOHIDManagerRegisterDeviceMatchingCallback(IntPtr manager, delegate* unmanaged[Cdecl]<IntPtr, uint, IntPtr, IntPtr, void> callback, IntPtr context);

    [DllImport(IOKitPath)]
    public static extern unsafe void IOHIDManagerRegisterDeviceRemovalCallback(IntPtr manager, delegate* unmanaged[Cdecl]<IntPtr, uint, IntPtr, IntPtr, void> callback, IntPtr context);

    [DllImport(IOKitPath)]
    public static extern void IOHIDManagerScheduleWithRunLoop(IntPtr manager, IntPtr runLoop, IntPtr runLoopMode);

    [DllImport(IOKitPath)]
    public static extern uint IOHIDManagerOpen(IntPtr manager, uint options);

    [DllImport(IOKitPath)]
    public static extern uint IOHIDDeviceOpen(IntPtr device, uint options);

    /// <summary>
    /// The report buffer given here is where IOKit writes each input report, so it must stay
    /// allocated and unmoved while the callback is registered.
    /// </summary>
    [DllImport(IOKitPath)]
    public static extern unsafe void IOHIDDeviceRegisterInputReportCallback(IntPtr device, IntPtr report, IntPtr reportLength, delegate* unmanaged[Cdecl]<IntPtr, uint, IntPtr, uint, uint, IntPtr, IntPtr, void> callback, IntPtr context);

    [DllImport(IOKitPath)]
    public static extern uint IOHIDDeviceSetReport(IntPtr device, uint type, IntPtr reportID, IntPtr report, IntPtr reportLength);

    [DllImport(IOKitPath)]
    public static extern void IOHIDDeviceClose(IntPtr device, uint options);

    [DllImport(CFPath)]
    public static extern IntPtr CFRunLoopGetMain();

    /// <summary>
    /// The returned CFString follows the Create rule and must be released with CFRelease.
    /// </summary>
    [DllImport(CFPath)]
    public static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPStr)] string cStr, uint encoding);

    [DllImport(CFPath)]
    public static extern void CFRelease(IntPtr cf);

    /// <summary>
    /// Zero means not yet read or the lookup failed.
    /// </summary>
    private static IntPtr _cfRunLoopDefaultMode;

    public static IntPtr GetRunLoopDefaultMode()
    {
        // kCFRunLoopDefaultMode is an exported variable holding a CFStringRef, so the value stored
        // at the export address is the mode. On a failed load or lookup this returns zero and the
        // next call tries again.
        if (_cfRunLoopDefaultMode == IntPtr.Zero && 
            NativeLibrary.TryLoad(CFPath, out IntPtr cfHandle) && 
            NativeLibrary.TryGetExport(cfHandle, "kCFRunLoopDefaultMode", out IntPtr exportPtr))
        {
            _cfRunLoopDefaultMode = Marshal.ReadIntPtr(exportPtr);
        }
        return _cfRunLoopDefaultMode;
    }
}
