/*
 * Holds the menu, button and timer setup for the main page. SetupTimers creates and wires four
 * dispatcher timers but does not start them. SetMenusAndButtonsOnPatientChange enables or disables
 * menu items and buttons from whether a patient is loaded and from the screening and demo flags.
 * SetMenusOnViewChange turns the checked view menu item into Main.View and clears
 * transparent-overlay state for bar-graph views. Both menu methods rely on fields in G.Main and
 * Global.
 */
using System.ComponentModel;
using System.Data.Common;
using Flurl;
using Flurl.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using SQLitePCL;
using RenbeNex.Application.Contracts;
using static PelriVan.G;
using SKFilterMode = SkiaSharp.SKFilterMode;
using SKRect = SkiaSharp.SKRect;
using SKShaderTileMode = SkiaSharp.SKShaderTileMode;
using Timer = System.Timers.Timer;

// ReSharper disable AssignmentInConditionalExpression

namespace PelriVan;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Contains no await, so it runs synchronously and returns a completed task. Every call
    /// replaces the four timer references with new timers.
    /// </summary>
    public async Task SetupTimers()
    {
        // Uses the page's own Dispatcher, while the three timers below use Application.Current's
        // dispatcher, so those three stay null when Application.Current is null.
        G.Main.TScansDisplayHover = Dispatcher.CreateTimer();
        G.Main.TScansDisplayHover.Interval = TimeSpan.FromSeconds(0.5);
        G.Main.TScansDisplayHover.Tick += TScansDisplayHover_Tick;

        Main.TRecoupDraw = Application.Current?.Dispatcher.CreateTimer();
        Main.TRecoupDraw?.Interval = TimeSpan.FromSeconds(1);
        Main.TRecoupDraw?.Tick += TRecoupDraw_Tick;

        // At 50 ms this is the fastest of the four, ticking about 20 times a second, against 0.5
        // s, 1 s and 120 s for the others.
        Main.TScanners = Application.Current?.Dispatcher.CreateTimer();
        Main.TScanners?.Interval = TimeSpan.FromMilliseconds(50);
        Main.TScanners?.Tick += TScanners_Tick;

        Main.TDBSync = Application.Current?.Dispatcher.CreateTimer();
        Main.TDBSync?.Interval = TimeSpan.FromSeconds(120);
        Main.TDBSync?.Tick += TDBSync_Tick;
    }

    public async Task SetMenusAndButtonsOnPatientChange()
    {
        // Counts as loaded only when a patient object exists and its PatID is not Guid.Empty.
        bool patientLoaded = Global.Patient != null && Global.Patient?.PatID != Guid.Empty;

        // Set back to true on every patient change, whatever the user chose before.
        Global.Settings.ShowLines = true;

        // Depends only on the remembered last patient, so it can be enabled while no patient is
        // loaded.
        mFileReloadLastPatient.IsEnabled = Global.LastPatient != Guid.Empty;
        mFileEditPatient.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        mFileManageImages.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        mFileExport.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        mFileUndelete.IsEnabled = !Global.Screening && !Global.Demo;
        mFileUndeleteScans.IsEnabled = patientLoaded;
        mFileScanUtilities.IsEnabled = patientLoaded;
        mFileBatchPrint.IsEnabled = patientLoaded;
        // Enabled only for a Level below 50; btnSetup uses the same rule.
        mFileSetup.IsEnabled = Global.Settings.Level < 50ul;

        mViewClearSelection.IsEnabled = patientLoaded;
        mViewOverlay.IsEnabled = patientLoaded;
        // A null Scans list makes Count null, and null > 0 is false, so these items stay disabled.
        mViewOverlayPatAll.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        mViewOverlayPatPre.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        mViewOverlayPatPost.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        mViewOverlayPatPreWhenPost.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        mViewFullSpine.IsEnabled = patientLoaded;
        mViewCervicalSpine.IsEnabled = patientLoaded;
        mViewPre.IsEnabled = patientLoaded;
        mViewPost.IsEnabled = patientLoaded;
        mViewPreWhenPost.IsEnabled = patientLoaded;
        mViewLinesDelta.IsEnabled = patientLoaded;
        mViewLinesLeft.IsEnabled = patientLoaded;
        mViewLinesRight.IsEnabled = patientLoaded;
        mViewLinesDT.IsEnabled = patientLoaded;
        mViewBarGraphDelta.IsEnabled = patientLoaded;
        mViewBarGraphDT.IsEnabled = patientLoaded;

        // Disabled for either bar-graph view or when there are no scans; SetMenusOnViewChange
        // applies the same rule after the view changes. Like the other checks, this guards
        // Patient.Scans against null, so a patient with a null Scans list leaves it disabled.
        mTransparentOverlayShow.IsEnabled = G.Main.View != ViewType.BarDelta && G.Main.View != ViewType.BarDT && Global.Patient != null && Global.Patient.Scans?.Count > 0;

        mRecoup.IsEnabled = !Global.Screening && !Global.Demo;
        mRecoupAdd15Min.IsEnabled = patientLoaded;
        mRecoupAdd20Min.IsEnabled = patientLoaded;
        mRecoupAdd30Min.IsEnabled = patientLoaded;
        mRecoupAdd45Min.IsEnabled = patientLoaded;
        mRecoupRemove.IsEnabled = patientLoaded;

        btnNotes.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btnDailyReport.IsEnabled = !Global.Screening && !Global.Demo;
        btnROM.IsEnabled = patientLoaded;
        btnSetup.IsEnabled = Global.Settings.Level < 50ul;
        // The non-short-circuit & gives the same result as && here, because every operand is a
        // plain bool.
        btnEditPatient.IsEnabled = patientLoaded & !Global.Screening & !Global.Demo;
        btnPatPlusAllFull.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        btnPatPlusPostFull.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        btnPatPlusPreFull.IsEnabled = patientLoaded && Global.Patient?.Scans?.Count > 0;
        btnScanUtilities.IsEnabled = patientLoaded;
        btnPatPlusAll.IsEnabled = patientLoaded;
        btnPatPlusPost.IsEnabled = patientLoaded;
        btnPatPlusPre.IsEnabled = patientLoaded;
        btnPatPlusPreIfPost.IsEnabled = patientLoaded;
        btnTogglePrePost.IsEnabled = patientLoaded && !Global.Demo && !Global.Screening;
        btnEditScan.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btnClearSelection.IsEnabled = patientLoaded;
        // The chained assignment gives btnFossa and btnMCT the same value.
        btnFossa.IsEnabled = btnMCT.IsEnabled = patientLoaded & !Global.Demo;
        btnScan.IsEnabled = patientLoaded;
        btnJustShowScans.IsEnabled = patientLoaded;
        btn0Recoup.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btn15Recoup.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btn20Recoup.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btn30Recoup.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btn45Recoup.IsEnabled = patientLoaded && !Global.Screening && !Global.Demo;
        btnClearRecoup.IsEnabled = !Global.Screening && !Global.Demo;

        // Runs after all enable states are set.
        RefreshScanGridLabels();

        if (patientLoaded)
        {
            // The scan display gets its mScans context menu only while a patient is loaded;
            // otherwise the menu is removed.
            FlyoutBase.SetContextFlyout(pScanDisplay, mScans);
        }
        else
        {
            FlyoutBase.SetContextFlyout(pScanDisplay, null);
        }
    }

    public async Task SetMenusOnViewChange()
    {
        // Each check can overwrite the one before, so if several items are checked the last one
        // wins. For example, with both Left and DT checked, View ends up as DT. If none is
        // checked, View keeps its previous value.
        if (GetCheckedMenuItem(mViewLinesLeft)) Main.View = ViewType.Left;
        if (GetCheckedMenuItem(mViewLinesRight)) Main.View = ViewType.Right;
        if (GetCheckedMenuItem(mViewLinesDelta)) Main.View = ViewType.Delta;
        if (GetCheckedMenuItem(mViewLinesDT)) Main.View = ViewType.DT;
        if (GetCheckedMenuItem(mViewBarGraphDelta)) Main.View = ViewType.BarDelta;
        if (GetCheckedMenuItem(mViewBarGraphDT)) Main.View = ViewType.BarDT;

        bool barView = Main.View == ViewType.BarDelta || Main.View == ViewType.BarDT;

        // Only bar views change the overlay state here, and returning to a line view does not turn
        // it back on.
        if (barView)
        {
            Main.TOShow = false;
            gTO.IsVisible = false;
            mTransparentOverlayShow.Text = "Show Pattern";
            mScansTransparentOverlay.Text = "Transparent Overlay";
        }

        mTransparentOverlayShow.IsEnabled = !barView && Global.Patient != null && Global.Patient.Scans?.Count > 0;
    }

    // #### DB stuff

    private sealed class ScanCellView : SKCanvasView
    {
        /// <summary>
        /// Starts at -1, outside every zero-based position, until a caller assigns an index.
        /// </summary>
        public int Index = -1;
    }
}
