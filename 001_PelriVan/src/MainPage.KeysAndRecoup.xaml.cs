using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Maui.DataGrid;
using Plugin.Maui.Audio;
using Plugin.Maui.KeyListener;
using QuestPDF.Fluent;
using RJCP.IO.Ports;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using System.ComponentModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
#if WINDOWS
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.Windows.Graphics.Printing;
using WinRT;
#endif

namespace PelriVan
{
    public partial class MainPage : ContentPage
    {
        private async Task<bool> HandleKey(string key, bool ctrl)
        {
            bool ret = false;
            await Global.SafeWait(GetType().Name, async () =>
            {
                if (ctrl)
                {
                    switch (key)
                    {
                        case "A":
                            G.Main.selectedScans.Clear();
                            for (int i = 0; i < G.Main.viewedScans.Count; i++)
                            {
                                if (G.Main.viewedScans[i].Length > 0)
                                {
                                    G.Main.selectedScans.Add(G.Main.viewedScans[i]);
                                }
                            }
                            UpdateScans(false);
                            ret = true;
                            break;
                        case "B":
                            if (G.Main.View == ViewType.BarDelta || G.Main.View == ViewType.BarDT)
                            {
                                CheckedMenuItem_Clicked(mViewLinesDelta, null);
                            }
                            else
                            {
                                CheckedMenuItem_Clicked(mViewBarGraphDelta, null);
                            }
                            SetMenusOnViewChange();
                            ret = true;
                            break;
                        case "D":
                            if (GetCheckedMenuItem(mViewBarGraphDelta))
                            {
                                CheckedMenuItem_Clicked(mViewBarGraphDT, EventArgs.Empty);
                            }
                            else if (GetCheckedMenuItem(mViewBarGraphDT))
                            {
                                CheckedMenuItem_Clicked(mViewBarGraphDelta, EventArgs.Empty);
                            }
                            else if (GetCheckedMenuItem(mViewLinesDelta) || GetCheckedMenuItem(mViewLinesLeft) || GetCheckedMenuItem(mViewLinesRight))
                            {
                                CheckedMenuItem_Clicked(mViewLinesDT, EventArgs.Empty);
                            }
                            else
                            {
                                CheckedMenuItem_Clicked(mViewLinesDelta, EventArgs.Empty);
                            }
                            SetMenusOnViewChange();
                            UpdateScans(false);
                            ret = true;
                            break;
                    }
                }
                else
                {
                    if (key.Length == 1 && char.ToUpper(key[0]) >= 'A' && char.ToUpper(key[0]) <= 'E')
                    {
                        for (int i = 0; i < ((MainPageViewModel)BindingContext).RecoupList.Count; i++)
                        {
                            if (((MainPageViewModel)BindingContext).RecoupList[i].Hotkey == char.ToUpper(key[0]))
                            {
                                LoadPat(((MainPageViewModel)BindingContext).RecoupList[i].PatID, DateTime.MaxValue);
                                ret = true;
                            }
                        }
                    }

                    switch (key)
                    {
                        case "Escape":
                            if (!Global.Settings.DoubleEscape || DateTime.Now - EscTime < TimeSpan.FromSeconds(.5))
                            {
                                LoadPat(Guid.Empty, DateTime.MinValue);
                            }
                            else
                            {
                                EscTime = DateTime.Now;
                            }
                            G.Main.TOShow = false;
                            gTO.IsVisible = false;
                            mTransparentOverlayShow.Text = "Show Pattern";
                            mScansTransparentOverlay.Text = "Transparent Overlay";
                            RedrawScans();
                            G.Main.selectedScans.Clear();
                            ret = true;
                            break;
                        case "Left":
                            if (GetCheckedMenuItem(mViewLinesLeft))
                            {
                                CheckedMenuItem_Clicked(mViewLinesDelta, EventArgs.Empty);
                            }
                            else
                            {
                                CheckedMenuItem_Clicked(mViewLinesLeft, EventArgs.Empty);
                            }
                            ret = true;
                            break;
                        case "Right":
                            if (GetCheckedMenuItem(mViewLinesRight))
                            {
                                CheckedMenuItem_Clicked(mViewLinesDelta, EventArgs.Empty);
                            }
                            else
                            {
                                CheckedMenuItem_Clicked(mViewLinesRight, EventArgs.Empty);
                            }
                            ret = true;
                            break;
                        case "Down":
                            await pScanDisplay.ScrollToAsync(0, pScanDisplay.Height / 10 + pScanDisplay.ScrollY, true);
                            break;
                        case "Up":
                            await pScanDisplay.ScrollToAsync(0, pScanDisplay.ScrollY - (pScanDisplay.Height / 10), true);
                            break;
                        case "PageDown":
                            await pScanDisplay.ScrollToAsync(0, pScanDisplay.Height / 2 + pScanDisplay.ScrollY, true);
                            break;
                        case "PageUp":
                            await pScanDisplay.ScrollToAsync(0, pScanDisplay.ScrollY - pScanDisplay.Height / 2, true);
                            break;
                        case "Home":
                            await pScanDisplay.ScrollToAsync(0, 0, true);
                            break;
                        case "End":
                            await pScanDisplay.ScrollToAsync(0, double.MaxValue, true);
                            break;
                        case "F1":
                            OnButtonClicked(btnPatPlusAllFull, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F2":
                            OnButtonClicked(btnPatPlusPostFull, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F3":
                            OnButtonClicked(btnPatPlusPreFull, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F4":
                            OnButtonClicked(btnScanUtilities, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F5":
                            OnButtonClicked(btnPatPlusAll, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F6":
                            OnButtonClicked(btnPatPlusPre, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F7":
                            OnButtonClicked(btnPatPlusPost, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F8":
                            OnButtonClicked(btnPatPlusPreIfPost, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F9":
                            OnButtonClicked(btnTogglePrePost, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F10":
                            OnButtonClicked(btnEditScan, EventArgs.Empty);
                            ret = true;
                            break;
                        case "F11":
                            if (GetCheckedMenuItem(mViewFullSpine) && GetCheckedMenuItem(mViewCervicalSpine))
                            {
                                SetCheckedMenuItem(mViewFullSpine, false);
                            }
                            else if (GetCheckedMenuItem(mViewCervicalSpine))
                            {
                                SetCheckedMenuItem(mViewCervicalSpine, false);
                                SetCheckedMenuItem(mViewFullSpine, true);
                            }
                            else
                            {
                                SetCheckedMenuItem(mViewFullSpine, true);
                                SetCheckedMenuItem(mViewCervicalSpine, true);
                            }
                            UpdateScans(true);
                            ret = true;
                            break;
                        case "F12":
                            MFileReloadLastPatient_Clicked(mFileReloadLastPatient, EventArgs.Empty);
                            ret = true;
                            break;
                        case "1":
                        case "NumPad1":
                        case "Number1":
                            RecoupCommand(1);
                            ret = true;
                            break;
                        case "2":
                        case "NumPad2":
                        case "Number2":
                            RecoupCommand(2);
                            ret = true;
                            break;
                        case "3":
                        case "NumPad3":
                        case "Number3":
                            RecoupCommand(3);
                            ret = true;
                            break;
                        case "4":
                        case "NumPad4":
                        case "Number4":
                            RecoupCommand(4);
                            ret = true;
                            break;
                        case "0":
                        case "NumPad0":
                        case "Number0":
                            RecoupCommand(0);
                            ret = true;
                            break;
                        case "F":
                            OnButtonClicked(btnFossa, EventArgs.Empty);
                            ret = true;
                            break;
                        case "H":
                            Global.Settings.ScanToolTips = !Global.Settings.ScanToolTips;
                            if (!Global.Settings.ScanToolTips)
                            {
                                showsScanDisplayToolTip = false;
                                HideScanToolTip();
                                G.Main.TScansDisplayHover?.Stop();
                            }
                            RedrawScans();
                            ret = true;
                            break;
                        case "I":
                        case "L":
                            MFileLoadPatient_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "J":
                            OnButtonClicked(btnJustShowScans, EventArgs.Empty);
                            ret = true;
                            break;
                        case "K":
                            MHelpKeys_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "M":
                            OnButtonClicked(btnNCM, EventArgs.Empty);
                            ret = true;
                            break;
                        case "N":
                            MFileNewPatient_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "O":
                            MTransparentOverlayShow_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "P":
                            MFileBatchPrint_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "R":
                            OnButtonClicked(btnDailyReport, EventArgs.Empty);
                            break;
                        case "S":
                            OnButtonClicked(btnScan, EventArgs.Empty);
                            ret = true;
                            break;
                        case "T":
                            OnButtonClicked(btnStatType, EventArgs.Empty);
                            break;
                        case "U":
                            MFileSetup_Clicked(null, EventArgs.Empty);
                            ret = true;
                            break;
                        case "V":
                            Global.Settings.YoungbloodArea = !Global.Settings.YoungbloodArea;
                            UpdateScans(false);
                            ret = true;
                            break;
                        case "W":
                            {
                                var filepath = await Global.SaveScreenToImage();
                                if (!string.IsNullOrEmpty(filepath))
                                {
                                    await DisplayAlertAsync("Information", "Saved to " + filepath, "OK");
                                }
                            }
                            ret = true;
                            break;
                        case "Y":
                            Global.Settings.DeltaDT = !Global.Settings.DeltaDT;
                            UpdateScans(false);
                            ret = true;
                            break;
                        case "Z":
                            OnButtonClicked(btnNotes, EventArgs.Empty);
                            ret = true;
                            break;
                    }
                }
            });
            return ret;
        }

        private void OnKeyUp(object sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!Global.IsTopmostPopup(this))
                {
                    return;
                }
                CtrlDown = args.Modifiers.HasFlag(KeyboardModifiers.Ctrl);
                if (args.Key >= KeyboardKeys.A && args.Key <= KeyboardKeys.Z)
                {
                    args.Handled = await HandleKey(args.KeyChar.ToString(), CtrlDown);
                }
                else
                {
                    args.Handled = await HandleKey(args.Key.ToString(), CtrlDown);
                }
            });
        }

        private void OnKeyDown(object sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!Global.IsTopmostPopup(this))
                {
                    return;
                }
                CtrlDown = args.Modifiers.HasFlag(KeyboardModifiers.Ctrl);
            });
        }

        public void InvalidateRecoupLastUpdate()
        {
            Global.Safe(GetType().Name, async () =>
            {
                for (int i = 0; i < ((MainPageViewModel)BindingContext).RecoupList.Count; i++)
                {
                    if (((MainPageViewModel)BindingContext).RecoupList[i].PatID == (Global.Patient?.PatID ?? Guid.Empty))
                    {
                        ((MainPageViewModel)BindingContext).RecoupList[i].LastUpdate = DateTime.MaxValue;
                    }
                }
            });
        }
        
        /// <summary>
        /// Get recoup data if it's changed since we last checked.
        /// </summary>
        /// <param name="force">True to get regardless of change</param>
        private void GetRecoupData(bool force)
        {
            Global.Safe(GetType().Name, async () =>
            {
                G.Main.RecoupCheckCounter = 60; // don't check while we're talking to db
                var d = await Global.API.GetRecoupUpdate(Global.Settings.RecoupIdx);
                if (d > G.Main.LastRecoupUpdate || force)
                {
                    G.Main.LastRecoupUpdate = d;
                    var recoups = await Global.API.GetRecoups(Global.Settings.RecoupIdx);
                    List<MainPageViewModel.RecoupRow> recoupRows = new List<MainPageViewModel.RecoupRow>(recoups.Count);
                    foreach (var recoup in recoups)
                    {
                        var recoupRow = new MainPageViewModel.RecoupRow
                        {
                            PatID = recoup.PatientId,
                            SuiteID = recoup.Suite + 1,
                            DoneTime = recoup.CompletedUtc,
                            UserID = recoup.UserId,
                            Comment = recoup.Comment,
                            LastUpdate = recoup.LastUpdate,
                            Warned = G.Main.SuppressRecoupOnStart && recoup.CompletedUtc < DateTime.UtcNow
                        };
                        if (Global.Settings.RecoupInitials)
                        {
                            recoupRow.Name = $"{recoup.FirstName[..Math.Min(1, recoup.FirstName.Length)]}. {recoup.LastName[..Math.Min(1, recoup.LastName.Length)]}.";
                        }
                        else
                        {
                            recoupRow.Name = $"{recoup.FirstName} {recoup.LastName}";
                        }
                        recoupRow.RefreshTimeLeft();
                        recoupRows.Add(recoupRow);
                    }
                    G.Main.SuppressRecoupOnStart = false;
                    bool sorted = false;
                    int i = 0;
                    while (i < ((MainPageViewModel)BindingContext).RecoupList.Count)
                    {
                        bool contains = false;
                        int j = 0;
                        for (; j < recoupRows.Count && !contains; j++)
                        {
                            contains |= ((MainPageViewModel)BindingContext).RecoupList[i].PatID == recoupRows[j].PatID;
                        }
                        if (!contains)
                        {
                            ((MainPageViewModel)BindingContext).RecoupList.RemoveAt(i);
                            continue;
                        }
                        j--;
                        var oldRecoupRow = ((MainPageViewModel)BindingContext).RecoupList[i];
                        var newRecoupRow = recoupRows[j];
                        if (oldRecoupRow.DoneTime != newRecoupRow.DoneTime)
                        {
                            ((MainPageViewModel)BindingContext).RecoupList[i] = newRecoupRow;
                        }
                        else
                        {
                            if (oldRecoupRow.Name != newRecoupRow.Name)
                            {
                                oldRecoupRow.Name = newRecoupRow.Name;
                                sorted = true;
                            }
                            if (oldRecoupRow.SuiteID != newRecoupRow.SuiteID)
                            {
                                oldRecoupRow.SuiteID = newRecoupRow.SuiteID;
                                sorted = true;
                            }
                            if (oldRecoupRow.UserID != newRecoupRow.UserID)
                            {
                                oldRecoupRow.UserID = newRecoupRow.UserID;
                                sorted = true;
                            }
                            if (oldRecoupRow.Comment != newRecoupRow.Comment)
                            {
                                oldRecoupRow.Comment = newRecoupRow.Comment;
                                sorted = true;
                            }
                        }
                        ((MainPageViewModel)BindingContext).RecoupList[i].LastUpdate = newRecoupRow.LastUpdate;
                        recoupRows.RemoveAt(j);
                        i++;
                    }
                    for (int j = 0; j < recoupRows.Count; j++)
                    {
                        ((MainPageViewModel)BindingContext).RecoupList.Add(recoupRows[j]);
                    }
                    if (G.Main.PendingRecoupSort != null && ((MainPageViewModel)BindingContext).RecoupList.Count > 0)
                    {
                        DataGridRecoup.SortedColumnIndex = G.Main.PendingRecoupSort;
                        G.Main.PendingRecoupSort = null;
                    }
                    else if (sorted)
                    {
                        var ss = DataGridRecoup.SortedColumnIndex;
                        if (ss != null)
                        {
                            DataGridRecoup.SortedColumnIndex = new SortData(ss.Index, ss.Order);
                        }
                    }
                    ReassignRecoupHotkeys();
                }
            });
        }

        private void MainPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName == "RecoupSort")
            {
                Global.Safe(GetType().Name, async () =>
                {
                    ReassignRecoupHotkeys();
                });
            }
        }

        private void ReassignRecoupHotkeys()
        {
            var b = (BindingContext as MainPageViewModel);
            var list = b.RecoupList;
            IEnumerable<MainPageViewModel.RecoupRow> orderedList = list;

            var s = b.RecoupSort;
            if (s != null && s.Order != SortingOrder.None && s.Index >= 0 && s.Index < DataGridRecoup.Columns.Count)
            {
                string sortPropertyName = DataGridRecoup.Columns[s.Index].PropertyName;

                if (!string.IsNullOrEmpty(sortPropertyName) && sortPropertyName != nameof(MainPageViewModel.RecoupRow.Hotkey))
                {
                    var pi = typeof(MainPageViewModel.RecoupRow).GetProperty(sortPropertyName);
                    if (pi != null)
                    {
                        if (s.Order == SortingOrder.Descendant)
                            orderedList = list.OrderByDescending(r => pi.GetValue(r));
                        else
                            orderedList = list.OrderBy(r => pi.GetValue(r));
                    }
                }
            }

            int i = 0;
            foreach (var row in orderedList)
            {
                row.Hotkey = i < 5 ? (char)('A' + i) : '\0';
                i++;
            }
        }

        private void UpdateRecoup()
        {
            Global.Safe(GetType().Name, async () =>
            {
                lbl15Recoup.Text = $"1 {Global.Settings.RecoupTimes[0]} min";
                lbl20Recoup.Text = $"2 {Global.Settings.RecoupTimes[1]} min";
                lbl30Recoup.Text = $"3 {Global.Settings.RecoupTimes[2]} min";
                lbl45Recoup.Text = $"4 {Global.Settings.RecoupTimes[3]} min";
                mRecoupAdd15Min.Text = $"&1 Add {Global.Settings.RecoupTimes[0]} min";
                mRecoupAdd20Min.Text = $"&2 Add {Global.Settings.RecoupTimes[1]} min";
                mRecoupAdd30Min.Text = $"&3 Add {Global.Settings.RecoupTimes[2]} min";
                mRecoupAdd45Min.Text = $"&4 Add {Global.Settings.RecoupTimes[3]} min";
                pRecoup.IsVisible = Global.Settings.RecoupSuites > 0 && Global.Settings.ShowRecoup;
                if (Global.Settings.RecoupSuites > 0 && Global.Settings.ShowRecoup)
                {
                    DataGridRecoup.Columns[3].IsVisible = Global.Settings.RecoupIDs;
                    CF.ApplyMainPageScale(PageDensity());
                    if (Global.Settings.RecoupSuites < 10)
                    {
                        G.Main.SuiteLabel = CF.MainPage_Recoup.MeasureText("9");
                    }
                    else if (Global.Settings.RecoupSuites < 20)
                    {
                        G.Main.SuiteLabel = CF.MainPage_Recoup.MeasureText("19");
                    }
                    else if (Global.Settings.RecoupSuites < 100)
                    {
                        G.Main.SuiteLabel = CF.MainPage_Recoup.MeasureText("99");
                    }
                    else if (Global.Settings.RecoupSuites < 200)
                    {
                        G.Main.SuiteLabel = CF.MainPage_Recoup.MeasureText("199");
                    }
                    else
                    {
                        G.Main.SuiteLabel = CF.MainPage_Recoup.MeasureText("299");
                    }
                    G.Main.SuiteLabel += 2;
                    float f = (float)Global.Settings.RecoupScale;
                    if (Global.Settings.RecoupSuites > 200)
                    {
                        G.Main.SuiteSize = new SKSize((float)(5 * PageDensity() * f), (float)(12 * PageDensity() * f));
                    }
                    else if (Global.Settings.RecoupSuites > 100)
                    {
                        G.Main.SuiteSize = new SKSize((float)(15 * PageDensity() * f), (float)(12 * PageDensity() * f));
                    }
                    else
                    {
                        G.Main.SuiteSize = new SKSize((float)(50 * PageDensity() * f), (float)(12 * PageDensity() * f));
                    }

                    pRecoup.ColumnDefinitions[3].Width = Math.Ceiling(Global.Settings.RecoupSuites / 10.0) * (G.Main.SuiteSize.Width + G.Main.SuiteLabel) / PageDensity();
                    sRecoup.WidthRequest = Math.Ceiling(Global.Settings.RecoupSuites / 10.0) * (G.Main.SuiteSize.Width + G.Main.SuiteLabel) / PageDensity();
                    double h = Math.Ceiling(10 * G.Main.SuiteSize.Height / PageDensity());
                    double r = h / pRecoup.RowDefinitions.Count;
                    foreach (var dr in pRecoup.RowDefinitions)
                    {
                        dr.Height = new GridLength(r);
                    }
                    pRecoup.HeightRequest = h;
                    sRecoup.HeightRequest = h;

                    GetRecoupData(false);
                    G.Main.TRecoupDraw?.Start();
                }
            });
        }

        private void TRecoupDraw_Tick(object sender, EventArgs e)
        {
            G.Main.TRecoupDraw?.Stop();
            Global.SafeNoTrace(GetType().Name, async () =>
            {
                if (!Global.Screening)
                {
                    G.Main.RecoupCheckCounter--;
                    if (G.Main.RecoupCheckCounter <= 0)
                    {
                        GetRecoupData(false);
                        G.Main.MinuteCounter++;
                        if (G.Main.MinuteCounter > 240)
                        {
                            G.Main.MinuteCounter = -240 * 5;
                            await Updater.CheckForUpdatesAsync();
                        }
                    }

                    for (int i = 0; i < ((MainPageViewModel)BindingContext).RecoupList.Count; i++)
                    {
                        ((MainPageViewModel)BindingContext).RecoupList[i].RefreshTimeLeft();
                    }
                    sRecoup.InvalidateSurface();
                    G.Main.TRecoupDraw?.Start();
                }
                else
                {
                    G.Main.TRecoupDraw?.Stop();
                }
            });
        }

        private void Recoup_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            Global.SafeNoTrace(GetType().Name, async () =>
            {
                if (Global.Settings.RecoupSuites > 0 && Global.Settings.ShowRecoup)
                {
                    var canvas = e.Surface.Canvas;
                    var width = e.Info.Width;
                    var height = e.Info.Height;
                    canvas.Clear(new SKColor(240, 240, 240));
                    using (var p1 = new SKPaint { Color = SKColors.Black, StrokeWidth = 1, Style = SKPaintStyle.Stroke, IsAntialias = true })
                    using (var p2 = new SKPaint { Color = SKColors.Black, IsAntialias = true })
                    {
                        for (int i = 1; i < 11; i++)
                        {
                            canvas.DrawLine(0, i * G.Main.SuiteSize.Height, width - 1, i * G.Main.SuiteSize.Height, p1);
                        }
                        for (int i = 0; i < (Global.Settings.RecoupSuites + 9) / 10; i++)
                        {
                            canvas.DrawLine(i * (G.Main.SuiteSize.Width + G.Main.SuiteLabel) + G.Main.SuiteLabel, 0, i * (G.Main.SuiteSize.Width + G.Main.SuiteLabel) + G.Main.SuiteLabel, height - 1, p1);
                            canvas.DrawLine((i + 1) * (G.Main.SuiteSize.Width + G.Main.SuiteLabel), 0, (i + 1) * (G.Main.SuiteSize.Width + G.Main.SuiteLabel), height - 1, p1);
                        }
                        for (int i = 0; i < Global.Settings.RecoupSuites; i++)
                        {
                            canvas.DrawText((i + 1).ToString(), i / 10 * (G.Main.SuiteSize.Width + G.Main.SuiteLabel), i % 10 * G.Main.SuiteSize.Height - 1 + CF.MainPage_Recoup.Size, SKTextAlign.Left, CF.MainPage_Recoup, p2);
                            FillRecoupSpaceSK(canvas, i, Global.Settings.ColorRecoupEmpty);
                        }

                        G.Main.WarnedColor = 1 - G.Main.WarnedColor;
                        var recoupList = ((MainPageViewModel)BindingContext).RecoupList;
                        for (int i = 0; i < recoupList.Count; i++)
                        {
                            if (recoupList[i].DoneTime < DateTime.UtcNow)
                            {
                                if (!recoupList[i].Warned)
                                {
                                    if (Global.Settings.Sound)
                                    {
                                        if (Global.Settings.CustomRecoupSound != "" && File.Exists(Global.Settings.CustomRecoupSound))
                                        {
                                            var player = new AudioManager().CreatePlayer(Global.Settings.CustomRecoupSound);
                                            player.Play();
                                        }
                                        else
                                        {
                                            Global.Sounds.RecoupSound.Play();
                                        }
                                    }
                                    recoupList[i].Warned = true;
                                }
                                FillRecoupSpaceSK(canvas, recoupList[i].SuiteID - 1, Global.Settings.ColorRecoupWarn[G.Main.WarnedColor]);
                            }
                            else
                            {
                                using (var brush = new SKPaint { Color = Global.Settings.ColorRecoupFilled, Style = SKPaintStyle.Fill, IsAntialias = true })
                                {
                                    FillRecoupSpaceSK(canvas, recoupList[i].SuiteID - 1, Global.Settings.ColorRecoupFilled);
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
