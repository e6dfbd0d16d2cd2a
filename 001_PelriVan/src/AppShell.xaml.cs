/*
 * Maps route strings such as "mainPage" or "romDisplay" to page types when the shell is built, so
 * Shell navigation by those names can create the pages.
 */
namespace PelriVan;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // Navigation calls must use these exact strings, so renaming a route here means changing
        // every call that navigates by that name.
        Routing.RegisterRoute("mainPage", typeof(MainPage));
        Routing.RegisterRoute("viewScans", typeof(ViewScans));
        Routing.RegisterRoute("C5ScanPage", typeof(C5ScanPage));
        Routing.RegisterRoute("ncmPage", typeof(NCMPage));
        Routing.RegisterRoute("scanUtilities", typeof(ScanUtilities));
        Routing.RegisterRoute("tcMessaging", typeof(TCMessaging));
        Routing.RegisterRoute("rom", typeof(ROM));
        Routing.RegisterRoute("romTestPage", typeof(ROMTestPage));
        Routing.RegisterRoute("romDisplay", typeof(ROMDisplay));
        Routing.RegisterRoute("manageImages", typeof(ManageImages));
        Routing.RegisterRoute("xBeeTestPage", typeof(XBeeTestPage));
        InitializeComponent();
    }
}
