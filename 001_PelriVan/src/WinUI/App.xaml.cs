/*
 * Windows host application: loads its XAML and builds the app through the shared MauiProgram
 * setup.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace PelriVan.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
