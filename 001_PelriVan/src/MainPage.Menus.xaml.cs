/*
 * Menu, button, touch and timer handlers of the main page, covering scan viewing, editing,
 * deletion, moving, pattern and pre/post toggles, the transparent overlay, help popups, the scan
 * grid size and sign-out. Most handlers run their body through Global.Safe, check that ScanForMenu
 * or a computed index falls inside G.Main.viewedScans or Global.Patient.Scans, and call Global.API
 * before changing the local scan objects. They then refresh the page through UpdateScans,
 * UpdatePatient or RedrawScans. A menu item's checked state is kept only in its text, as a "✓ " or
 * three-space prefix. Sign-out stops timers and waits up to 15 seconds for the sync and upload
 * workers before logging out.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Maui.DataGrid;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using RenbeNex.Application.Contracts;
using CommunityToolkit.Maui.Core;
using Preferences = Microsoft.Maui.Storage.Preferences;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Xaml;

namespace PelriVan
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class MainPage : ContentPage, INotifyPropertyChanged

    {
        #region Main Page Events


        #region Transparent Overlay Events


        /// <summary>
        /// Opens a congruence popup that compares the overlay scan with the scan under the touch
        /// point, but only while the transparent overlay is shown.
        /// </summary>
        private void STO_Touch(object sender, SKTouchEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Every touch action is marked handled, but only a press goes on to the popup, so
                // moves and releases do nothing.
                if (e.ActionType != SKTouchAction.Pressed)
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = true;

                if ((!G.Main.TOShow) || (G.Main.TOScan == null))
                    return;

                // TOScanUnderIndex gives a position in G.Main.viewedScans; a negative or too-large
                // value means no scan is under the touch.
                int selIndex = TOScanUnderIndex();

                if ((selIndex < 0) || (selIndex >= G.Main.viewedScans.Count))
                    return;

                // A scan with a Length of zero or less has nothing to compare, so no popup opens.
                if (G.Main.viewedScans[selIndex].Length <= 0)
                    return;

                await this.ShowPopupAsync(new CongruencePopup(G.Main.TOScan, G.Main.viewedScans[selIndex]), null, CancellationToken.None);
            });
        }


        #endregion

        #region Scans Menu Items

        #region View Menu
        /// <summary>
        /// With the selection emptied there is nothing to overlay, so the overlay-selected item is
        /// disabled until scans are selected again.
        /// </summary>
        private void MViewClearSelection_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                G.Main.selectedScans.Clear();
                mViewOverlaySelected.IsEnabled = false;
                RedrawScans();
            });
        }

        private void MViewOverlaySelected_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // A missing patient gives Guid.Empty here, so the scan window opens only when a
                // real patient is loaded.
                if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                {
                    // The same handler serves two menu items: the bar-graph item opens the
                    // selection as BarDelta and any other sender opens it as Delta.
                    await ShowViewScans(G.Main.selectedScans, (sender == mScansBarGraphSelected) ? ViewType.BarDelta : ViewType.Delta);
                }
            });

        }

        private void MViewOverlayPatAll_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                {
                    // Each of the four overlay items below opens the scan window in its own
                    // display mode, using the home screen's current view.
                    await ShowViewScans(DisplayModes.PatPlusAll, Global.Settings.HomeScreenView);
                }
            });
        }

        private void MViewOverlayPatPre_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                {
                    await ShowViewScans(DisplayModes.PatPlusPre, Global.Settings.HomeScreenView);
                }
            });
        }

        private void MViewOverlayPatPost_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                {
                    await ShowViewScans(DisplayModes.PatPlusPost, Global.Settings.HomeScreenView);
                }
            });
        }

        private void MViewOverlayPatPreWhenPost_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
                {
                    await ShowViewScans(DisplayModes.PatPlusPreWhenPost, Global.Settings.HomeScreenView);
                }
            });
        }

        /// <summary>
        /// Reads the checked state from the text alone: an item is checked when its text starts
        /// with the check mark; any other object reads as unchecked.
        /// </summary>
        private static bool GetCheckedMenuItem(object Menu)
        {
            return Menu is MenuFlyoutItem menu && menu.Text.StartsWith('✓');
        }

        /// <summary>
        /// Rewrites the text prefix only when the state changes, so setting the current state again
        /// leaves the text as it is.
        /// </summary>
        private static void SetCheckedMenuItem(object Menu, bool isChecked)
        {
            Global.Safe("MainPage", async () =>
            {
                if (Menu is MenuFlyoutItem menu)
                {
                    if (isChecked && !menu.Text.StartsWith('✓'))
                    {
                        // An unchecked text must begin with three padding characters, which are
                        // swapped for the two-character "✓ ", so "   Pre" becomes "✓ Pre".
                        menu.Text = "✓ " + menu.Text[3..];
                    }
                    else if (!isChecked && menu.Text.StartsWith('✓'))
                    {
                        // The two-character "✓ " is swapped for three spaces, so "✓ Pre" becomes "
                        // Pre" and the label stays aligned.
                        menu.Text = "   " + menu.Text[2..];
                    }
                }
            }, "SetCheckedMenuItem");
        }

        /// <summary>
        /// Toggles the clicked item's check mark, then uses its StyleId to choose the refresh;
        /// items with any other StyleId only change their text.
        /// </summary>
        private void CheckedMenuItem_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (sender is MenuFlyoutItem menu)
                {
                    if (menu.Text.StartsWith('✓'))
                    {
                        menu.Text = "   " + menu.Text[2..];
                    }
                    else
                    {
                        menu.Text = "✓ " + menu.Text[3..];
                    }

                    switch (menu.StyleId)
                    {
                        // These items filter which scans are listed, so the scan list is rebuilt.
                        case "mViewPre":
                        case "mViewPost":
                        case "mViewPreWhenPost":
                        case "mViewFullSpine":
                        case "mViewCervicalSpine":
                            UpdateScans(true);
                            break;

                        case "mViewLinesLeft":
                        case "mViewBarGraphDelta":
                        case "mViewLinesDelta":
                        case "mViewLinesRight":
                        case "mViewBarGraphDT":
                        case "mViewLinesDT":
                            // The line and bar graph items act as one radio group: the clicked
                            // item stays checked and the other five are cleared, so SetMenusOnViewChange
                            // finds exactly one graph view checked.
                            SetCheckedMenuItem(mViewLinesDelta, (menu == mViewLinesDelta));
                            SetCheckedMenuItem(mViewLinesLeft, (menu == mViewLinesLeft));
                            SetCheckedMenuItem(mViewLinesRight, (menu == mViewLinesRight));
                            SetCheckedMenuItem(mViewLinesDT, (menu == mViewLinesDT));
                            SetCheckedMenuItem(mViewBarGraphDelta, (menu == mViewBarGraphDelta));
                            SetCheckedMenuItem(mViewBarGraphDT, (menu == mViewBarGraphDT));

                            // The graph items change only how scans are drawn, so the menus are
                            // updated for the new view and the scans redrawn without rebuilding
                            // the list.
                            SetMenusOnViewChange();
                            RedrawScans();
                            break;
                    }
                }
            });
        }
        #endregion
        #endregion



        /// <summary>
        /// Sets or clears the pattern flag on the scan at this index in Global.Patient.Scans; an
        /// index outside the list or a missing patient does nothing.
        /// </summary>
        private async Task TogglePattern(int index)
        {
            await Global.SafeWait(GetType().Name, async () =>
            {
                if ((index >= 0) && (Global.Patient != null) && (index < Global.Patient.Scans.Count))
                {
                    // The flag is flipped at once when PiercePattern is set, when the scan already
                    // has the pattern (turning it off), when it is the first scan, or when the
                    // first scan lacks the pattern. For example, with PiercePattern off, scan 0
                    // flagged and index 2 unflagged, the else branch asks first.
                    if (Global.Settings.PiercePattern || Global.Patient.Scans[index].Pat || (index == 0) || !Global.Patient.Scans[0].Pat)
                    {
                        // The server is updated before the local flag, so if the call throws, the
                        // local state is left unchanged.
                        await Global.API.SetPattern(null, Global.Patient.Scans[index].ScanID, !Global.Patient.Scans[index].Pat);
                        InvalidateRecoupLastUpdate();
                        Global.Patient.Scans[index].Pat = !Global.Patient.Scans[index].Pat;
                        // resort and set styles

                        Global.Patient.ReSortScans();
                        UpdatePatient(true);
                    }
                    else
                    {
                        // This path moves the pattern to this scan: the server call passes the
                        // patient ID with true, and locally every scan is cleared before only this
                        // one is set.
                        if (await DisplayAlertAsync("Confirmation", "Change Pattern?", "Yes", "No"))
                        {
                            await Global.API.SetPattern(Global.Patient.PatID, Global.Patient.Scans[index].ScanID, true);

                            InvalidateRecoupLastUpdate();
                            for (int i = 0; i < Global.Patient.Scans.Count; i++)
                                Global.Patient.Scans[i].Pat = false;

                            Global.Patient.Scans[index].Pat = true;
                            // resort and set styles

                            Global.Patient.ReSortScans();
                            UpdatePatient(true);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Finds the scan by ID in Global.Patient.Scans, edits it in a popup, saves the changes to
        /// the server and copies them into the local scan.
        /// </summary>
        private void EditScan(Guid scanID)
        {
            Global.Safe(GetType().Name, async () =>
            {
                int selIndex = 0;

                if (Global.Patient == null)
                {
                    return;
                }

                // A linear search; when the ID is absent, selIndex ends equal to the scan count
                // and the error alert below is shown.
                while ((selIndex < Global.Patient.Scans.Count) && (Global.Patient.Scans[selIndex].ScanID != scanID))
                {
                    selIndex++;
                }


                if (selIndex < Global.Patient.Scans.Count)
                {
                    // The popup is told the scan has images only when both Data and Length are
                    // non-empty.
                    bool hasImages = Global.Patient.Scans[selIndex].Data.Length > 0 && Global.Patient.Scans[selIndex].Length > 0;

                    var popup = new EditScanPopup(Global.Patient.Scans[selIndex].ScanDateTime.ToString(), Global.Patient.Scans[selIndex].Pat,
                       Global.Patient.Scans[selIndex].Note, Global.Patient.Scans[selIndex].Listing,
                       Global.Patient.Scans[selIndex].Pre, Global.Patient.Scans[selIndex].Comment, hasImages);

                    await ShowPopupSafeAsync(popup);

                    // Nothing is saved when the popup is closed without OK.
                    if (popup.IsOkResult)
                    {
                        // Update scan

                        var scanUpdateDto = new ScanUpdateDto(
                            scanID,
                            popup.Comment, popup.Listing, popup.Note, popup.Pre);

                        // The text fields and Pre go to the server in one update; the pattern is
                        // not part of this update and is handled separately below.
                        await Global.API.ScanUpdate(scanUpdateDto);

                        Global.Patient.Scans[selIndex].Note = popup.Note;
                        Global.Patient.Scans[selIndex].Listing = popup.Listing;
                        Global.Patient.Scans[selIndex].Comment = popup.Comment;
                        Global.Patient.Scans[selIndex].Pre = popup.Pre;
                        
                        
                        // A pattern change goes through TogglePattern, so its confirmation and
                        // single-owner rule apply here too.
                        if(popup.Pattern != Global.Patient.Scans[selIndex].Pat)
                        {                            
                            await TogglePattern(selIndex);
                        }
                        
                        // Update pattern, only one scan can 'have' the pattern

                        UpdatePatient(true);
                    }
                }
                else
                {
                    await DisplayAlertAsync("Error", "Error", "OK");
                }
            });
        }

        /// <summary>
        /// Opens the scan window on a given set of scans and refreshes the page with its result.
        /// </summary>
        private async Task ShowViewScans(List<ScanClass> scans, ViewType view)
        {
            await Global.SafeWait(GetType().Name, async () =>
            {
                var xParam = new Dictionary<string, object>();

                // A copy of the list is passed, so later changes to the caller's list, such as
                // clearing the selection, do not reach the open window.
                xParam.Add("SelectedScans", new List<ScanClass>(scans));
                xParam.Add("View", view);

                // LeaveMain and ReturnToMain bracket the scan window; the bool result tells
                // UpdateScans whether to refresh.
                LeaveMain();

                var result = await Global.ShowScanWindow(xParam);

                ReturnToMain();

                UpdateScans(result);
            }); 
        }

        /// <summary>
        /// Opens the scan window in a display mode instead of a scan list; the body runs through
        /// Global.Safe without being awaited, so the completion source lets callers await the whole
        /// sequence.
        /// </summary>
        private async Task ShowViewScans(DisplayModes displayMode, ViewType view)
        {
            TaskCompletionSource tcs = new TaskCompletionSource();

            // Run on UI thread
            Global.Safe(GetType().Name, async () =>
            {
                var xParam = new Dictionary<string, object>();

                xParam.Add("DM", displayMode);
                xParam.Add("View", view);
                
                LeaveMain();

                var newScan = await Global.ShowScanWindow(xParam);

                ReturnToMain();

                // When the scan window reports a new scan, the cached recoup data for the patient
                // is cleared before the list is rebuilt (the service's; screening mode has none).
                if(newScan && !Global.Screening)
                    await ClearRecoupTolerant(Global.Patient?.PatID);

                UpdateScans(newScan);

                // Completed only after UpdateScans, so an awaiting caller resumes with the page
                // already refreshed.
                tcs.TrySetResult();
            });

            await tcs.Task;
        }

        #endregion
        #region Help menu


        /// <summary>
        /// Shows the hotkey list read from the packaged MainKeys.txt.
        /// </summary>
        private void MHelpKeys_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("MainKeys.txt");
                using var reader = new StreamReader(stream);

                // Splitting on both CR and LF with empty entries removed turns CRLF endings into
                // one entry per line, so "a\r\nb" gives two entries, not a blank one between them.
                var popup = new HotKeysPopup(reader.ReadToEnd().Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries));

                await ShowPopupSafeAsync(popup);
            });
        }


        private void MHelpSupport_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                await ShowPopupSafeAsync(new SupportPopup());
            });
        }

        /// <summary>
        /// Shows the packaged ReleaseNotes.txt as one block of text in the about popup.
        /// </summary>
        private void MHelpAbout_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("ReleaseNotes.txt");
                using var reader = new StreamReader(stream);

                var popup = new AboutBoxPopup(reader.ReadToEnd());

                await ShowPopupSafeAsync(popup);
            });
        }
        #endregion

        #region Scans Grid Layout



        private void RefreshScanGridLabels()
        {
            lblRowCount.Text = Global.Settings.HomeScreenRows.ToString();
            lblColCount.Text = Global.Settings.HomeScreenColumns.ToString();
        }

        /// <summary>
        /// The grid allows at least one row and one column and at most 20 cells; for example, 4
        /// rows by 5 columns fits, but 5 by 5 does not.
        /// </summary>
        private static bool CanFit(int rows, int cols) => rows >= 1 && cols >= 1 && rows * cols <= 20;

        /// <summary>
        /// Brings stored row and column settings back into range before the labels and scans are
        /// redrawn.
        /// </summary>
        private void UpdateScansLayout()
        {
            Global.Settings.HomeScreenRows = Math.Max(1, Global.Settings.HomeScreenRows);
            Global.Settings.HomeScreenColumns = Math.Max(1, Global.Settings.HomeScreenColumns);

            if (Global.Settings.HomeScreenRows * Global.Settings.HomeScreenColumns > 20)
            {
                // Only the column count is lowered: 6 rows by 4 columns (24 cells) becomes 6 by
                // 20/6 = 3, which is 18 cells.
                Global.Settings.HomeScreenColumns = Math.Max(1, 20 / Global.Settings.HomeScreenRows);
            }

            RefreshScanGridLabels();
            RedrawScans();
        }

        private void BtnDecreaseRows_Tapped(object sender, TappedEventArgs e)
        {
            // Row and column counts never go below one through these buttons.
            if (Global.Settings.HomeScreenRows > 1)
            {
                Global.Settings.HomeScreenRows--;
                UpdateScansLayout();
            }
        }

        private void BtnIncreaseRows_Tapped(object sender, TappedEventArgs e)
        {
            // The new size is checked before the increment, so a click that would pass 20 cells
            // leaves the setting unchanged.
            if (CanFit(Global.Settings.HomeScreenRows + 1, Global.Settings.HomeScreenColumns))
            {
                Global.Settings.HomeScreenRows++;
                UpdateScansLayout();
            }
        }

        private void BtnDecreaseCols_Tapped(object sender, TappedEventArgs e)
        {
            if (Global.Settings.HomeScreenColumns > 1)
            {
                Global.Settings.HomeScreenColumns--;
                UpdateScansLayout();
            }
        }

        private void BtnIncreaseCols_Tapped(object sender, TappedEventArgs e)
        {
            if (CanFit(Global.Settings.HomeScreenRows, Global.Settings.HomeScreenColumns + 1))
            {
                Global.Settings.HomeScreenColumns++;
                UpdateScansLayout();
            }
        }


        #endregion

        #region Scans Menu Events

        #region mScansView
        /// <summary>
        /// ScanForMenu is a position in G.Main.viewedScans; the scan window opens with only that
        /// scan.
        /// </summary>
        private void MScansView_Clicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((ScanForMenu >= 0) && (ScanForMenu < G.Main.viewedScans.Count))
                {
                    await ShowViewScans(
                        [G.Main.viewedScans[ScanForMenu]],
                        Global.Settings.HomeScreenView);
                }
            });
        }
        #endregion

        #region mScansEditScan
        private void MScansEditScan_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((ScanForMenu >= 0) && (ScanForMenu < G.Main.viewedScans.Count))
                {
                    // EditScan works by scan ID, so the viewed position is turned into the ID
                    // first.
                    EditScan(G.Main.viewedScans[ScanForMenu].ScanID);
                }
            });
        }
        #endregion

        #region mScansTogglePattern
        /// <summary>
        /// TogglePattern needs a position in Global.Patient.Scans, so the viewed scan is matched
        /// there by ScanID first.
        /// </summary>
        private void MScansTogglePattern_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((ScanForMenu >= 0) && (ScanForMenu < G.Main.viewedScans.Count))
                {
                    int selIndex = 0;

                    // With no patient, the lifted comparison with a null count is false, so the
                    // loop stops and the check below skips the toggle.
                    while ((selIndex < Global.Patient?.Scans.Count) && (G.Main.viewedScans[ScanForMenu].ScanID != Global.Patient.Scans[selIndex].ScanID))
                        selIndex++;

                    if (selIndex < Global.Patient?.Scans.Count)
                    {
                        await TogglePattern(selIndex);
                    }
                }
            });
        }
        #endregion

        #region mScansDeleteScan
        private void MScansDeleteScan_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // If ScanForMenu >= 0 and <Viewed scan count and patient is not null, then we know that the scan selected is valid
                if ((Global.Patient == null) || (ScanForMenu < 0) || (ScanForMenu >= G.Main.viewedScans.Count))
                {
                    return;
                }

                // Confirm first
                if (!await DisplayAlertAsync("Confirmation", "Are you sure you want to delete this scan", "Yes", "No"))
                {
                    return;
                }
                
                // The server delete comes first; the scan is then removed from both the patient's
                // list and the viewed list, so ScanForMenu must still point at the same scan here.
                await Global.API.DeleteScan(Global.Patient.PatID, G.Main.viewedScans[ScanForMenu].ScanID);

                Global.Patient.Scans.Remove(G.Main.viewedScans[ScanForMenu]);
                G.Main.viewedScans.RemoveAt(ScanForMenu);

                InvalidateRecoupLastUpdate();
                // The eight-week values are recalculated from the remaining scans before the list
                // is rebuilt.
                Global.Patient.Calc8Week();
                UpdateScans(true);
            });
        }
        #endregion

        #region mScansTransparentOverlay
        /// <summary>
        /// Turns the transparent overlay on for the scan under the menu, or off again; bar-graph
        /// views do nothing.
        /// </summary>
        private void MScansTransparentOverlay_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((G.Main.View == ViewType.BarDelta) || (G.Main.View == ViewType.BarDT))
                    return;

                // Turning the overlay off needs no valid scan position, but turning it on does,
                // since the scan is read from viewedScans.
                if (((ScanForMenu >= 0) && (ScanForMenu < G.Main.viewedScans.Count)) || G.Main.TOShow)
                {
                    G.Main.TOShow = !G.Main.TOShow;

                    if (G.Main.TOShow)
                    {
                        mScansTransparentOverlay.Text = mTransparentOverlayShow.Text = "Hide Transparent Overlay";
                        // STO_Touch compares against TOScan, so it is set before the overlay is
                        // drawn.
                        G.Main.TOScan = G.Main.viewedScans[ScanForMenu];
                        ShowTransparentOverlay();
                    }
                    else
                    {
                        gTO.IsVisible = false;
                        mTransparentOverlayShow.Text = "Show Pattern";
                        mScansTransparentOverlay.Text = "Transparent Overlay";
                    }
                }
            });
        }
        #endregion

        #region mScansMoveScan
        /// <summary>
        /// Moves the scan under the menu to another patient chosen in the patient popup.
        /// </summary>
        private void MScansMoveScan_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if ((ScanForMenu >= 0) && (ScanForMenu < G.Main.viewedScans.Count)) // should always be true, we only have the container open if it is
                {
                    var lp = new LoadPatient(true);

                    await ShowPopupSafeAsync(lp);

                    LoadPatient.SelectedPatientData? spd = lp.Result;

                    // The move runs only for a chosen, non-empty patient ID that differs from the
                    // current patient.
                    if ((spd != null) && (spd.PatID != Guid.Empty) && (Global.Patient != null) && spd.PatID != Global.Patient.PatID)
                    {
                        await Global.API.MoveScan(spd.PatID, G.Main.viewedScans[ScanForMenu].ScanID);

                        // After the server move, the scan is dropped from the current patient's
                        // list and the eight-week values are recalculated.
                        Global.Patient.Scans.Remove(G.Main.viewedScans[ScanForMenu]);
                        Global.Patient.Calc8Week();
                        UpdateScans(true);
                    }
                }
            });
        }
        #endregion

        #region mScansTogglePrePost
        /// <summary>
        /// Flips the scan's pre/post flag on the server, then locally, and recalculates the
        /// eight-week values, which depend on it.
        /// </summary>
        private void MScansTogglePrePost_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (Global.Patient == null)
                {
                    return;
                }

                await Global.API.TogglePrePost(Global.Patient.PatID, G.Main.viewedScans[ScanForMenu].ScanID);

                InvalidateRecoupLastUpdate();
                G.Main.viewedScans[ScanForMenu].Pre = !G.Main.viewedScans[ScanForMenu].Pre;
                Global.Patient.Calc8Week();
                UpdateScans(true);
            });
        }
        #endregion
        #endregion

        #region File menu
        private async void MFileManageImages_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // The completion source is created before navigating so the page can complete it;
                // awaiting it holds this handler until that happens.
                ManageImages.ResultCompletionSource = new TaskCompletionSource<bool>();

                await Shell.Current.GoToAsync("manageImages");

                await ManageImages.ResultCompletionSource.Task;
            });
        }
        #endregion

        #region Testers
        private void BtnTest_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                await ShowPopupSafeAsync(new UnsyncedDataPopup());
            });
        }

        private void BtnTest2_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Same completion-source handshake as the image manager, used for the test page.
                XBeeTestPage.ResultCompletionSource = new TaskCompletionSource<bool>();

                await Shell.Current.GoToAsync("xBeeTestPage");

                await XBeeTestPage.ResultCompletionSource.Task;
            });
        }
        #endregion

        #region File Menu Items

        /// <summary>
        /// Stops timers and background workers, waits for the workers, then ends the session.
        /// </summary>
        private async Task SignOutAsync()
        {
            // Stop any background work before signing out
            G.Main.TDBSync?.Stop();   
            
            G.Main.TScanners?.Stop(); // scanners heartbeat

            G.Main.TRecoupDraw?.Stop(); // recoup board; UpdateRecoup starts it again after sign-in

            // Cancel the async sync worker if it is running
            if (G.Main.WorkerDBSync.IsBusy || G.Main.Worker22Upload.IsBusy)
            {
                // CancelAsync only requests cancellation; each worker must notice the request and
                // end on its own, so the loop below waits for that.
                G.Main.WorkerDBSync.CancelAsync();
                G.Main.Worker22Upload.CancelAsync();
            }

            // Wait until the worker has finished (up to 15 s)
            var start = DateTime.Now;
            // Polls every 100 ms; after 15 seconds logout goes ahead even if a worker is still
            // busy.
            while ((G.Main.WorkerDBSync.IsBusy || G.Main.Worker22Upload.IsBusy) && (DateTime.Now - start < TimeSpan.FromSeconds(15)))
            {
                await Task.Delay(100);
            }
            // The first sync after the next sign-in checks the local clinic and local rows again.
            G.Main.SyncInit = true;

            await Auth0Session.LogoutAsync();
        }

        /// <summary>
        /// Signs out, clears the loaded patient, user and new-scan state, refreshes the page, and
        /// then offers a fresh login.
        /// </summary>
        private void MFileLogout_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                await SignOutAsync();
                // Guid.Empty with DateTime.MinValue loads no patient, so the page shows an empty
                // state while logged out.
                LoadPat(Guid.Empty, DateTime.MinValue);
                Global.LastPatient = Guid.Empty;
                Global.Settings.UserID = Guid.Empty;
                Global.Patient = null; 
                Global.NewScans.Clear();
                UpdateScans(true);
                UpdateText();

                // Post-login work runs only when the new login succeeds.
                if (await Login()) await RunPostLoginAsync();
            });
        }

        /// <summary>
        /// Signs out fully, including the worker wait, before the page closes.
        /// </summary>
        private void MFileLogoutExit_Clicked(object sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                await SignOutAsync();
                Close();
            });
        }

        /// <summary>
        /// Returns true when the user chooses to upload local data despite the clinic ID mismatch.
        /// </summary>
        private async Task<bool> ConfirmClinicMismatchUpload()
        {
            return await DisplayAlertAsync("Warning", "Clinic ID does not match." + Environment.NewLine + "Do you want to upload local data to this clinic?", "Yes", "No");
        }
        #endregion

        #region Scan Tooltip

        /// <summary>
        /// Acts once per timer start: it shows the tooltip for the hovered scan or hides it, then
        /// stops the timer.
        /// </summary>
        private void TScansDisplayHover_Tick(object? sender, EventArgs e)
        {
            int index = hoveredCellIndex;

            // The tooltip appears only when the hovered position is a viewed scan and both the
            // ScanToolTips setting and showScanTolTips are on; in every other case it is hidden.
            if ((index >= 0) && (index < G.Main.viewedScans.Count) && Global.Settings.ScanToolTips && showScanTolTips)
            {
                showsScanDisplayToolTip = true;
                ShowScanToolTip(index);
            }
            else
            {
                showsScanDisplayToolTip = false;
                HideScanToolTip();
            }

            G.Main.TScansDisplayHover.Stop();
        }

        #endregion

        private sealed partial record OldPatient(long PatId, bool Local, string LName, string FName, string UserId, string Email, string Listing, string Frequency, string Diagnosis, string Symptoms, int ReEvalFreq, DateOnly? ReEvalDate, string Doctor, string Technician, string Cssp, DateTime LastUpdate);
    }
}
