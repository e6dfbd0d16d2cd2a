using Flurl.Http;
using Flurl;
using System.Diagnostics;
using System.IO.Ports;
using RenbeNex;
using System.Text.Json;
using System.Text;
using System.Data.Common;
using PelriVan;
using Microsoft.Maui.Handlers;
using System.Linq;
using SkiaSharp;
using System.IO.Pipes;
#if WINDOWS
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Microsoft.Windows.AppLifecycle;
using System.Runtime.InteropServices;
#endif

namespace PelriVan;

public partial class App : Application
{
    public App()
    {
        // The local database (file, per-install key, error log) must be set before MainWindow opens
        // it; the package images are loaded once, here.
        DBHelper.DbPath = Global.localDBPath;
        DBHelper.KeyProvider = LocalDbKey.GetOrCreate;
        DBHelper.ErrorSink = s => Global.ErrorLog(s);
        Global.Images.Init();
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            string error = e.ExceptionObject is Exception ex
                ? ex.ToString()
                : e.ExceptionObject?.ToString() ?? "Unknown error";
            Global.ErrorLog("[Unhandled] " + error, true);
        };
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            Global.ErrorLog($"[UnobservedTask] {e.Exception}", true);
            e.SetObserved();
        };
#if WINDOWS
        if (Microsoft.UI.Xaml.Application.Current != null)
        {
            Microsoft.UI.Xaml.Application.Current.UnhandledException += (s, e) => {
                Global.ErrorLog($"[WinUI] {e.Exception}", true);
                e.Handled = true;
            };
        }
#endif
        Global.Safe("App", async () => {
            CheckInstance();
            InitializeComponent();
#if WINDOWS
            PropertyMapperExtensions.AppendToMapping(WindowHandler.Mapper, "IWindow", (handler, view) =>
            {
                if (view is ScanWindow)
                    return;
                handler.PlatformView.Activate();
            });
#endif
        });
    }

#if WINDOWS
    const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);
#endif

    const string PipeName = "PelriVanName_Pipe";

    private static void CheckInstance()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
            Global.Settings.CmdLine = string.Join("\r\n", args[1..]);
        }
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(500);
            using var writer = new StreamWriter(client, Encoding.UTF8);
            writer.Write(Global.Settings.CmdLine ?? string.Empty);
            writer.Flush();
            Process.GetCurrentProcess().Kill();
        }
        catch
        {
            _ = Task.Run(() => StartPipeListener());
        }
    }
    private static async Task StartPipeListener()
    {
        while (true)
        {

            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server, Encoding.UTF8);
                string? incomingArgs = await reader.ReadToEndAsync();
                Application.Current?.Dispatcher.Dispatch(() =>
                {
                    if (Application.Current is App app)
                    {
                        if (!string.IsNullOrWhiteSpace(incomingArgs))
                            Global.Settings.CmdLine = incomingArgs;
                        ActivateWindow();
                    }
                });
            }
            catch
            {
                await Task.Delay(1000); // re-create listener
            }
        }
    }

    static void ActivateWindow()
    {
#if WINDOWS
        var process = Process.GetProcessById((int)AppInstance.FindOrRegisterForKey("PelriVan").ProcessId);

        var hWnd = process.MainWindowHandle;

        if (hWnd != IntPtr.Zero)
        {
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }

            SetForegroundWindow(hWnd);
        }
#endif
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new MainWindow();
    }


}
