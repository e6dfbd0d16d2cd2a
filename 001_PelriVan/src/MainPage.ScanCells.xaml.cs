/*
 * Draws and handles the grid of scan cells on the main page, and wires the page up when it is
 * navigated to or away from. DrawScanCell paints one cell of G.Main.viewedScans with SkiaSharp at
 * a given top-left point, using G.Main.selectedScans and many Global.Settings values. GetScanAt
 * maps a point back to a cell index using the same cell size. Pointer moves restart a hover timer
 * for the tool tip, and double taps open the selected scans. ReturnToMain and LeaveMain attach and
 * detach the keyboard handlers, menus and scanner timer as a pair.
 */
using CommunityToolkit.Maui.Storage;
using Flurl;
using Plugin.Maui.KeyListener;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;


namespace PelriVan
{
    public partial class MainPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Records the hovered cell on every move, but restarts the hover timer and hides an open
        /// tool tip only when the pointer moved more than 10 units on either axis since the
        /// previous event. From (100,100) to (105,108) nothing restarts; to (112,100) it does.
        /// Because the previous point is replaced on every event, a slow drift in steps of 10 or
        /// less never restarts the timer.
        /// </summary>
        private void ScanCell_PointerMoved(ScanCellView cell, PointerEventArgs e)
            => Global.SafeNoTrace(GetType().Name, async () =>
            {
                hoveredCellIndex = cell.Index;
                Point oldPointerPage = lastPointerPage;
                UpdatePointerPage(e);
                if (Math.Abs(lastPointerPage.X - oldPointerPage.X) > 10 || Math.Abs(lastPointerPage.Y - oldPointerPage.Y) > 10)
                {
                    // The ?. makes this a no-op when the timer does not exist. The timer is only
                    // started when the ScanToolTips setting is on.
                    if (Global.Settings.ScanToolTips) G.Main.TScansDisplayHover?.Start();
                    if (showsScanDisplayToolTip)
                    {
                        showsScanDisplayToolTip = false;
                        HideScanToolTip();
                    }
                }
            });

        /// <summary>
        /// Invalidates the s8Week surface and re-lays out the scan cells, so both reflect the
        /// current selection and settings.
        /// </summary>
        private void RedrawScans()
        {
            s8Week.InvalidateSurface();
            LayoutScanCells(true);
        }

        /// <summary>
        /// Each cell has a 3-unit border around a ScanWidth by ScanHeight scan area, with a
        /// DetailHeight text band below it. This matches the cell size GetScanAt uses. An index
        /// outside viewedScans draws nothing.
        /// </summary>
        private static void DrawScanCell(SkiaSharp.SKCanvas canvas, int j, float l, float t)
        {
            if (j < 0 || j >= G.Main.viewedScans.Count) return;
            using SkiaSharp.SKPaint paintText = new SkiaSharp.SKPaint { IsAntialias = true };
            using SkiaSharp.SKPaint paintBlackLine = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, StrokeWidth = 1, Style = SkiaSharp.SKPaintStyle.Stroke, IsAntialias = true };
            using SkiaSharp.SKPaint paintBackground = new SkiaSharp.SKPaint { Style = SkiaSharp.SKPaintStyle.Fill, IsAntialias = true };
            // Selected scans get a select-colored border (skipped when HistoryFC is on) and a
            // selected background. Full picks the F color over the C color.
            if (G.Main.selectedScans.Contains(G.Main.viewedScans[j]))
            {
                if (!Global.Settings.HistoryFC)
                {
                    paintBackground.Color = G.Main.viewedScans[j].Full ? Global.Settings.ColorHistorySelectF : Global.Settings.ColorHistorySelectC;
                    canvas.DrawRect(l - 3, t - 3, G.Main.ScanWidth + 6, G.Main.ScanHeight + 6, paintBackground);
                }
                paintBackground.Color = G.Main.viewedScans[j].Full ? Global.Settings.ColorHistorySelectedBackgroundF : Global.Settings.ColorHistorySelectedBackgroundC;
                canvas.DrawRect(l, t, G.Main.ScanWidth, G.Main.ScanHeight, paintBackground);
            }
            else
            {
                // Src makes the border rectangle replace the pixels beneath it, so a Transparent
                // border under HistoryFC really clears the area. SrcOver is set back before the
                // background so that it blends normally.
                paintBackground.BlendMode = SkiaSharp.SKBlendMode.Src;
                if (Global.Settings.HistoryFC) paintBackground.Color = SkiaSharp.SKColors.Transparent;
                else paintBackground.Color = G.Main.viewedScans[j].Full ? Global.Settings.ColorHistoryBorderF : Global.Settings.ColorHistoryBorderC;
                canvas.DrawRect(l - 3, t - 3, G.Main.ScanWidth + 6, G.Main.ScanHeight + 6, paintBackground);
                paintBackground.BlendMode = SkiaSharp.SKBlendMode.SrcOver;
                paintBackground.Color = G.Main.viewedScans[j].Full ? Global.Settings.ColorHistoryBackgroundF : Global.Settings.ColorHistoryBackgroundC;
                canvas.DrawRect(l, t, G.Main.ScanWidth, G.Main.ScanHeight, paintBackground);
            }

            // Scans with data get the full plot. Scans without data show only their date and the
            // Fossa/MCT values.
            if (G.Main.viewedScans[j].Data.Length > 0)
            {
                if (Global.Settings.YoungbloodArea && (G.Main.View == ViewType.Left || G.Main.View == ViewType.Right || G.Main.View == ViewType.DT))
                {
                    paintBackground.Color = new SkiaSharp.SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
                    // Maps HighlightLow..HighlightHigh from the DTMin..DTMax range onto the cell
                    // width. For example, with DTMin 20, DTMax 40, Low 25, High 30 and width 200,
                    // the band starts 50 units in and is 50 wide.
                    canvas.DrawRect(l + (Global.Settings.HighlightLow - Global.Settings.DTMin) / (Global.Settings.DTMax - Global.Settings.DTMin) * G.Main.ScanWidth, t, G.Main.ScanWidth * (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / (Global.Settings.DTMax - Global.Settings.DTMin), G.Main.ScanHeight, paintBackground);
                }
                paintBlackLine.Color = SkiaSharp.SKColors.Black;
                paintText.Color = SkiaSharp.SKColors.Black;
                string s = G.Main.viewedScans[j].GetDetailString();
                canvas.Save();
                // Clips the detail string to the band under the scan area, inset 2 units at each
                // side, so long text is cut off rather than spilling into neighboring cells.
                canvas.ClipRect(new SkiaSharp.SKRect(l + 2, t + G.Main.ScanHeight - 1, l + G.Main.ScanWidth - 2, t + G.Main.ScanHeight + G.Main.DetailHeight), SkiaSharp.SKClipOperation.Intersect, false);
                // Subtracting the (negative) ascent moves the baseline down, so the top of the
                // text sits at the given y.
                canvas.DrawText(s, l + 2, t + G.Main.ScanHeight - 1 - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);
                canvas.Restore();
                SkiaSharp.SKColor color;
                // Color priority is Composite, then Pat, then PreWhenPost, then Pre, otherwise
                // Post.
                if (G.Main.viewedScans[j].Composite) color = Global.Settings.ColorComposite;
                else if (G.Main.viewedScans[j].Pat) color = Global.Settings.ColorPattern;
                else if (G.Main.viewedScans[j].PreWhenPost) color = Global.Settings.ColorPreWhenPost;
                else if (G.Main.viewedScans[j].Pre) color = Global.Settings.ColorPre;
                else color = Global.Settings.ColorPost;
                // The scan is scaled by MaxlenF or MaxlenC, depending on Full. Lines are drawn for
                // the Left view, or always when DTLines is set.
                G.Main.viewedScans[j].DrawScan(G.Main.View, canvas, color, G.Main.viewedScans[j].Full ? G.Main.MaxlenF : G.Main.MaxlenC, l, t, G.Main.ScanWidth, G.Main.ScanHeight, (G.Main.View == ViewType.Left) || Global.Settings.DTLines, Global.Settings.DeltaDT, true);
                canvas.Save();
                // Everything up to the matching Restore (break bands, stats, lines, label) is
                // clipped to the scan area.
                canvas.ClipRect(new SkiaSharp.SKRect(l, t, l + G.Main.ScanWidth, t + G.Main.ScanHeight), SkiaSharp.SKClipOperation.Intersect, false);
                if (Global.IsLines(G.Main.View) && Global.Settings.ShowLines)
                {
                    // Left uses break list 0, Right uses 1, and any other lines view uses 2.
                    int line = G.Main.View == ViewType.Left ? 0 : (G.Main.View == ViewType.Right ? 1 : 2);
                    if (Global.Settings.ShowStats)
                    {
                        // sum collects each segment's statistic weighted by its height in pixels,
                        // and summaxPos collects the total height. Their ratio is the
                        // height-weighted mean drawn at the top right.
                        double sum = 0;
                        double summaxPos = 0;
                        float value1;
                        float value2;
                        if (Global.Patient != null)
                        {
                            // Breaks are read as start/end pairs. With an odd count, the last
                            // value gets a line below but no segment here.
                            for (int i = 0; i < Global.Patient.Breaks[line].Count / 2; i++)
                            {
                                // Converts a break value to y by dividing by (Maxlen - 2) / 12.8
                                // and scaling by ScanHeight. With Maxlen 130 the divisor is 10, so
                                // a break at 5 lands halfway down the cell.
                                value1 = t + Global.Patient.Breaks[line][i * 2] / (((G.Main.viewedScans[j].Full ? G.Main.MaxlenF : G.Main.MaxlenC) - 2) / 12.8f) * G.Main.ScanHeight;
                                value2 = t + Global.Patient.Breaks[line][i * 2 + 1] / (((G.Main.viewedScans[j].Full ? G.Main.MaxlenF : G.Main.MaxlenC) - 2) / 12.8f) * G.Main.ScanHeight;
                                // A statistic is computed only when both patterns exist and this
                                // scan is not itself the pattern of its own kind (Full or not).
                                // Otherwise the segment just gets a plain highlight band.
                                if (G.Main.PatternCS != null && G.Main.PatternFS != null
                                    && (G.Main.viewedScans[j].Full ? G.Main.PatternFS : G.Main.PatternCS) != G.Main.viewedScans[j])
                                {
                                    double pearson;
                                    switch (Global.Settings.StatType)
                                    {
                                        case PelriVanStats.StatType.None: pearson = double.NaN; break;
                                        case PelriVanStats.StatType.RelativeSlope: pearson = PelriVanStats.RelativeSlope((G.Main.viewedScans[j].Full ? G.Main.PatternFS : G.Main.PatternCS).Data, 0, G.Main.viewedScans[j].Data, 0, Global.CmToCount(Global.Patient.Breaks[line][i * 2]), Global.CmToCount(Global.Patient.Breaks[line][i * 2 + 1]), line, out float[] slopePlot); break;
                                        case PelriVanStats.StatType.AbsoluteSlope: pearson = PelriVanStats.AbsoluteSlope((G.Main.viewedScans[j].Full ? G.Main.PatternFS : G.Main.PatternCS).Data, 0, G.Main.viewedScans[j].Data, 0, Global.CmToCount(Global.Patient.Breaks[line][i * 2]), Global.CmToCount(Global.Patient.Breaks[line][i * 2 + 1]), line, out float[] slopePlot2); break;
                                        default: pearson = PelriVanStats.Pearson((G.Main.viewedScans[j].Full ? G.Main.PatternFS : G.Main.PatternCS).Data, 0, G.Main.viewedScans[j].Data, 0, Global.CmToCount(Global.Patient.Breaks[line][i * 2]), Global.CmToCount(Global.Patient.Breaks[line][i * 2 + 1]), line); break;
                                    }
                                    // NaN results (always for StatType.None) skip the segment
                                    // entirely. The segment adds nothing to the totals and gets no
                                    // band or text.
                                    if (double.IsNaN(pearson)) continue;
                                    sum += pearson * (value2 - value1);
                                    summaxPos += value2 - value1;
                                    SkiaSharp.SKColor backColor = GetBackgroundColorSK(pearson, Global.Settings.PearsonAlpha);
                                    string label = G.Main.viewedScans[j].Full ? Global.Settings.LabelF : Global.Settings.LabelC;
                                    float labelWidth = Global.Settings.DetailFont.MeasureText(label);
                                    // The suffix is P for Pearson and R for RelativeSlope. Any
                                    // other type gets A.
                                    string text = pearson.ToString("0.000") + (Global.Settings.StatType == PelriVanStats.StatType.Pearson ? "P" : Global.Settings.StatType == PelriVanStats.StatType.RelativeSlope ? "R" : "A");
                                    float width = Global.Settings.DetailFont.MeasureText(text);
                                    float height = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent;
                                    // A segment starting within one text height of the top shifts
                                    // its band and value right by the label width, so they do not
                                    // overlap the label drawn at the top left.
                                    if (value1 < t + height)
                                    {
                                        paintBackground.Color = backColor;
                                        canvas.DrawRect(l + labelWidth, value1, G.Main.ScanWidth - labelWidth, value2 - value1, paintBackground);
                                        paintText.Color = Global.Settings.ColorBreakLines;
                                        canvas.DrawText(text, l + labelWidth, value1 - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);
                                    }
                                    else
                                    {
                                        paintBackground.Color = backColor;
                                        canvas.DrawRect(l, value1, G.Main.ScanWidth, value2 - value1, paintBackground);
                                        paintText.Color = Global.Settings.ColorBreakLines;
                                        canvas.DrawText(text, l, value1 - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);
                                    }
                                }
                                else
                                {
                                    paintBackground.Color = new SkiaSharp.SKColor(255, 255, 255, (byte)Global.Settings.HighlightAlpha);
                                    canvas.DrawRect(l, value1, G.Main.ScanWidth, value2 - value1, paintBackground);
                                }
                            }
                        }
                        // sum / summaxPos is NaN when no segment contributed (0/0), which
                        // suppresses the total. For example, segments of 40 px at 0.9 and 60 px at
                        // 0.4 give 60 / 100, shown as "60%".
                        if (!double.IsNaN(sum / summaxPos) && G.Main.PatternCS != null)
                        {
                            if ((G.Main.viewedScans[j].Full ? G.Main.PatternFS : G.Main.PatternCS) != G.Main.viewedScans[j] && !double.IsNaN(sum))
                            {
                                SkiaSharp.SKColor newBack = GetBackgroundColorSK(sum / summaxPos, 255);
                                double res = sum * 100 / summaxPos;
                                string text = res.ToString("0") + "%" + (Global.Settings.StatType == PelriVanStats.StatType.Pearson ? "P" : Global.Settings.StatType == PelriVanStats.StatType.RelativeSlope ? "R" : "A");
                                float width = Global.Settings.DetailFont.MeasureText(text);
                                float height = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent;
                                paintBackground.Color = newBack;
                                canvas.DrawRect(l + G.Main.ScanWidth - width, t, width, height, paintBackground);
                                // White text is used when every channel of the background is below
                                // 25, so it stays readable on near-black colors.
                                if (newBack.Red < 25 && newBack.Green < 25 && newBack.Blue < 25) paintText.Color = SkiaSharp.SKColors.White;
                                else paintText.Color = SkiaSharp.SKColors.Black;
                                canvas.DrawText(text, l + G.Main.ScanWidth - width, t - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);
                            }
                        }
                    }
                    if (Global.Patient != null)
                    {
                        // Unlike the stats loop, every break value gets its own line. Lines are
                        // drawn only above the bottom edge of the scan area.
                        for (int i = 0; i < Global.Patient.Breaks[line].Count; i++)
                        {
                            float value = t + Global.Patient.Breaks[line][i] / (((G.Main.viewedScans[j].Full ? G.Main.MaxlenF : G.Main.MaxlenC) - 2) / 12.8f) * G.Main.ScanHeight;
                            if (value < G.Main.ScanHeight + t)
                            {
                                paintBlackLine.Color = Global.Settings.ColorBreakLines;
                                paintBlackLine.StrokeWidth = 1;
                                float height = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent;
                                string label = G.Main.viewedScans[j].Full ? Global.Settings.LabelF : Global.Settings.LabelC;
                                float labelWidth = Global.Settings.DetailFont.MeasureText(label);
                                // The width of "0.000D" reserves room at the right edge. A line
                                // near the top is then drawn only between the label and that
                                // reserve, so it does not strike through the text there.
                                float width3 = Global.Settings.DetailFont.MeasureText("0.000D");
                                if (value < t + height && G.Main.PatternCS != null)
                                    canvas.DrawLine(l + labelWidth, value, l + G.Main.ScanWidth - width3, value, paintBlackLine);
                                else
                                    canvas.DrawLine(l, value, l + G.Main.ScanWidth, value, paintBlackLine);
                            }
                        }
                    }
                }
                // With HistoryFC on, the F or C label is drawn in white at the top left, inside
                // the clip.
                if (Global.Settings.HistoryFC && Global.IsLines(G.Main.View))
                {
                    paintText.Color = SkiaSharp.SKColors.White;
                    string label = G.Main.viewedScans[j].Full ? Global.Settings.LabelF : Global.Settings.LabelC;
                    canvas.DrawText(label, l + 2, t - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);

                }
                // Pairs with the Save made before the scan-area clip.
                canvas.Restore();
            }
            else
            {
                paintText.Color = SkiaSharp.SKColors.Black;
                // For a scan without data, the date and time go just below the scan area.
                string text = $"{G.Main.viewedScans[j].ScanDateTime.ToShortDateString()} {G.Main.viewedScans[j].ScanDateTime.ToShortTimeString()}";
                canvas.DrawText(text, l + 2, t + G.Main.ScanHeight - Global.Settings.DetailFont.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, Global.Settings.DetailFont, paintText);
                string text2 = "";
                // Shows the magnitude with R for negative values and L otherwise; for example,
                // -1.234 becomes "1.23R". A NaN value is left out, and the newline is added only
                // when both values are present.
                if (!float.IsNaN(G.Main.viewedScans[j].Fossa)) text2 += $"Fossa: {Math.Abs(G.Main.viewedScans[j].Fossa).ToString("0.00")}{(G.Main.viewedScans[j].Fossa < 0 ? "R" : "L")}";
                if (!float.IsNaN(G.Main.viewedScans[j].Fossa) && !float.IsNaN(G.Main.viewedScans[j].MCT)) text2 += "\n";
                if (!float.IsNaN(G.Main.viewedScans[j].MCT)) text2 += $"MCT: {Math.Abs(G.Main.viewedScans[j].MCT).ToString("0.00")}{(G.Main.viewedScans[j].MCT < 0 ? "R" : "L")}";
                using SkiaSharp.SKPaint nullText = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true };
                // Despite its name, this is the x coordinate of the horizontal center. Text is
                // left-aligned from there.
                float width = l + G.Main.ScanWidth / 2;
                float height = t + G.Main.ScanHeight / 2 - CF.MainPage_NCM_MCT.Metrics.Ascent / 2;
                if (text2.Contains('\n'))
                {
                    string[] lines = text2.Split('\n');
                    float heightOfText = CF.MainPage_NCM_MCT.Metrics.Descent - CF.MainPage_NCM_MCT.Metrics.Ascent;
                    float heightOfTexts = heightOfText * lines.Length;
                    height = t + (G.Main.ScanHeight - heightOfTexts) / 2 - CF.MainPage_NCM_MCT.Metrics.Ascent;
                    for (int i = 0; i < lines.Length; i++)
                        canvas.DrawText(lines[i], width, height + (i * heightOfText), SkiaSharp.SKTextAlign.Left, CF.MainPage_NCM_MCT, nullText);
                }
                else
                    canvas.DrawText(text2, width, height, SkiaSharp.SKTextAlign.Left, CF.MainPage_NCM_MCT, nullText);
            }
        }

        /// <summary>
        /// The scan index the context menu acts on, taken from the last clicked cell.
        /// </summary>
        private int ScanForMenu => scanClicked;

        /// <summary>
        /// Cell pitch is ScanWidth + 6 by ScanHeight + DetailHeight + 6, matching DrawScanCell.
        /// With a width of 94, a height of 100, a detail height of 14 and 4 columns, the point
        /// (250, 130) gives column 2, row 1 and index 6. The result is not checked against the
        /// number of viewed scans, so callers must range-check it.
        /// </summary>
        private static int GetScanAt(SkiaSharp.SKPoint Location)
        {
            // Guards against a zero or negative column setting, which would otherwise make every
            // column test fail.
            int columns = Math.Max(1, Global.Settings.HomeScreenColumns);
            float cellWidth = G.Main.ScanWidth + 6;
            float cellHeight = G.Main.ScanHeight + G.Main.DetailHeight + 6;
            if (cellWidth <= 0 || cellHeight <= 0) return -1;
            int x = (int)(Location.X / cellWidth);
            int y = (int)(Location.Y / cellHeight);
            if (x < 0 || x >= columns || y < 0) return -1;
            return y * columns + x;
        }

        private void ConfigureScanContextMenu()
        {
            // Items are enabled only when a patient with a non-empty PatID is loaded and the
            // clicked index is a real viewed scan.
            bool isScanActive = (Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty && ScanForMenu >= 0 && ScanForMenu < G.Main.viewedScans.Count;
            foreach (var item in mScans.Cast<MenuFlyoutItem>())
                item.IsEnabled = isScanActive;
            // &= keeps these items disabled if the line above disabled them, and disables them as
            // well when nothing is selected.
            mScansOverlaySelected.IsEnabled &= G.Main.selectedScans.Count > 0;
            mScansBarGraphSelected.IsEnabled &= G.Main.selectedScans.Count > 0;
        }

        /// <summary>
        /// Positions the tool tip 15 units to the right of the pointer.
        /// </summary>
        private void ShowScanToolTip(int idx)
        {
            if (idx < 0 || idx >= G.Main.viewedScans.Count) return;
            lToolTip.Text = G.Main.viewedScans[idx].GetDetailString();
            float density = PageDensity();
            if (density <= 0) density = 1;
            // Font size and maximum width come in drawing units and are divided by the page
            // density for MAUI units. A density of zero or less falls back to 1 to avoid dividing
            // by zero.
            lToolTip.FontSize = Global.Settings.DetailFont.Size / density;
            lToolTip.FontFamily = Global.Settings.DetailFont.Typeface.FamilyName;
            gToolTip.MaximumWidthRequest = G.Main.ScanWidth / density;
            gToolTip.TranslationX = lastPointerPage.X + 15;
            gToolTip.TranslationY = lastPointerPage.Y;
            gToolTip.IsVisible = true;
        }

        private void HideScanToolTip()
        {
            if (gToolTip.IsVisible) gToolTip.IsVisible = false;
        }

        /// <summary>
        /// Acts only on a clicked scan with a non-zero Length. The scan is added to the selection
        /// once (no duplicates), the grid is redrawn to show it, and then all selected scans are
        /// opened in the home screen view.
        /// </summary>
        private void SsScansGestureRecognizer_DoubleTapped(object sender, TappedEventArgs e)
            => Global.Safe(GetType().Name, async () =>
            {
                if (scanClicked >= 0 && scanClicked < G.Main.viewedScans.Count
                    && G.Main.viewedScans[scanClicked].Length > 0)
                {
                    if (!G.Main.selectedScans.Contains(G.Main.viewedScans[scanClicked])) G.Main.selectedScans.Add(G.Main.viewedScans[scanClicked]);
                    RedrawScans();
                    await ShowViewScans(G.Main.selectedScans, Global.Settings.HomeScreenView);
                }
            });

        /// <summary>
        /// Runs on every navigation to the page. Removing each handler before adding it keeps
        /// exactly one subscription per event, and the Behaviors check keeps the behavior from
        /// being added twice.
        /// </summary>
        private void ReturnToMain()
            => Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyDown -= OnKeyDown;
                keyboardBehavior.KeyDown += OnKeyDown;
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                if (!Behaviors.Contains(keyboardBehavior)) Behaviors.Add(keyboardBehavior);
                ApplyInfoBarScale();
                // Both back and shutdown now close this page.
                Global.GoBackCallBack = new Action(Close);
                Global.ShutdownCallBack = new Action(Close);
                foreach (MenuBarItem item in MenuBarItems) item.IsEnabled = true;
                UpdateText();
                SetMenusAndButtonsOnPatientChange();
                // The scanners timer starts only when a clinic ID is set.
                if (Global.Settings.ClinicID != Guid.Empty) G.Main.TScanners?.Start();
                showScanTolTips = true;
            });

        /// <summary>
        /// Re-attaches input, menus and timers each time this page becomes current.
        /// </summary>
        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
            ReturnToMain();
        }

        /// <summary>
        /// Undoes ReturnToMain. It detaches the key handlers and behavior, resets the overlay menu
        /// captions, disables the menu bar, stops the scanners timer and turns scan tool tips off.
        /// </summary>
        private void LeaveMain()
            => Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyDown -= OnKeyDown;
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
                mTransparentOverlayShow.Text = "Show Pattern";
                mScansTransparentOverlay.Text = "Transparent Overlay";
                foreach (MenuBarItem item in MenuBarItems) item.IsEnabled = false;
                G.Main.TScanners?.Stop();
                showScanTolTips = false;
            });

        /// <summary>
        /// Detaches page input and timers whenever another page is shown, so they do not act while
        /// this page is hidden.
        /// </summary>
        protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
        {
            LeaveMain();
        }
    }
}
