/*
 * Publishes the app's base directory in an environment variable, then calls
 * NativeMethods.WindowsAppRuntime_EnsureIsLoaded to load the Windows App runtime.
 */
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
