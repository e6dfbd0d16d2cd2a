#if WINDOWS
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif
using Application = Microsoft.Maui.Controls.Application;

namespace PelriVan
{
    /// <summary>
    /// Main point-of-sale window.
    /// </summary>
    public class MainWindow : PersistentWindow
    {

        /// <summary>
        /// Base keeps size and position under "MainWin" and runs DB initialization before the page
        /// loads.
        /// </summary>
        public MainWindow() : base("MainWin" ,DBHelper.EnsureInitialized)
        {
            Page = new AppShell();

            Title = "Ralmetra CloudNext";
        }
    }
}
