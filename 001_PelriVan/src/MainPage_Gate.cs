namespace PelriVan
{
    public partial class MainPage
    {
        #region - WHOLE-PAGE GATE (first things the user sees) -

        // Enable or disable every menu, its items and its submenu items together.
        private void SetMenusEnabled(bool enabled)
        {
            foreach (MenuBarItem menu in MenuBarItems)
            {
                menu.IsEnabled = enabled;
                foreach (IMenuElement item in menu)
                {
                    if (item is MenuFlyoutSubItem sub)
                    {
                        sub.IsEnabled = enabled;
                        foreach (IMenuElement inner in sub)
                            if (inner is MenuFlyoutItem innerItem)
                                innerItem.IsEnabled = enabled;
                    }
                    else if (item is MenuFlyoutItem flyItem)
                        flyItem.IsEnabled = enabled;
                }
            }
        }

        // Screening Mode fallback (five taps on the gate version text) - if the browser
        // door is jarred shut, offer the old username + password form.
        private void OnGateVersion_Tapped(object sender, TappedEventArgs e) =>
            Global.Safe(GetType().Name, async () =>
            {
                if (++_gateVersionTaps < 5) return;
                ((MainPageViewModel)BindingContext).GateFallbackVisible = true;
            });

        /// <summary>Run the whole-page gate before anything else: resolves once sign-in or
        /// screening mode resolves. Returns False only if the user exits (which quits the app);
        /// otherwise the gate UI is dismissed and the rest of startup proceeds.</summary>
        private async Task<bool> Login()
        {
            Global.Screening = false; Global.Demo = false;
            var vm = (MainPageViewModel)BindingContext;

            _gateVersionTaps = 0;
            vm.GateFallbackVisible = false;
            vm.GateFirstRunHintVisible    = DBHelper.FirstRun;

            // Reveal the busy card and switch the menu off while the token is checked.
            vm.GateScreeningVisible = true;
            SetMenusEnabled(false); // the menus stay disabled while the gate is up

            _gateTcs = new TaskCompletionSource<GateResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _startupCts = new CancellationTokenSource();
            SetGate(visible: true, true, "Checking sign-in…", "");

            _ = CheckStoredTokenAsync(_startupCts.Token);

            GateResult result = await _gateTcs.Task;
            _gateTcs = null;
            _startupCts.Dispose();
            _startupCts = null;

            if (result == GateResult.Exit)
            {
                Application.Current?.Quit();
                return false;
            }

            SetGate(visible: false, false, "", "");
            SetMenusEnabled(true); // screening mode too
            return true;
        }

        // Sign-in button: opens the browser sign-in.
        private void OnGateLogIn_Clicked(object sender, EventArgs e) => RunGateBrowserLogin(false);

        /// <summary>Browser sign-in menu: a press opens the menu's sign-in options, a second
        /// press closes them. Ignored while a sign-in attempt is in flight.</summary>
        private void OnGateLogInMenu_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
            {
                if (!((MainPageViewModel)BindingContext).GateButtonsEnabled) return;
                // Same menu, second press closes it
                menuGateLogIn.IsVisible = !menuGateLogIn.IsVisible;
            });

        /// <summary>The menu's "Enter Credentials…" option: close the menu and start a
        /// browser sign-in that forces a fresh login prompt.</summary>
        private void OnGateEnterCredentials_Clicked(object sender, EventArgs e)
        {
            menuGateLogIn.IsVisible = false;
            RunGateBrowserLogin(true);
        }

        // forceLogin = the fresh-prompt path - the door opens regardless of what the browser already shows.
        private void RunGateBrowserLogin(bool forceLogin) => Global.Safe(GetType().Name, async () =>
        {
            var vm = (MainPageViewModel)BindingContext;
            if (!vm.GateButtonsEnabled) return; // a sign-in attempt is already in flight
            vm.GateButtonsEnabled = false;
            vm.GateErrorVisible = false;
            menuGateLogIn.IsVisible = false; // close the menu window too
            SetGate(visible: true, true, "Opening browser to sign in…", "");

            bool ok = await Auth0Session.LoginInteractiveAsync(forceLogin);
            if (ok) ok = await LoginFlow.ApplyUserDetailsAsync();
            if (ok)
            {
                DBHelper.DBSQLite.SetSetting("Email", Global.Settings.UserName);
                _gateTcs?.TrySetResult(GateResult.SignedIn);
            }
            else
                // Cancelled or failed: show the reason, if any, on the gate.
                SetGate(visible: true, false, "",
                    Auth0Session.LastLoginError ?? "Sign-in was cancelled or failed. Please try again.");
        });

        // Work offline: display stuff straight from local data
        private void OnGateScreening_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
        {
            // Screening mode also cancels the background stored-token check. The local details must
            // still be within the screening expiry before they are used.
            if (LoginFlow.IsScreeningAvailable() && LoginFlow.TryEnterScreeningMode())
            {
                _startupCts?.Cancel();
                _gateTcs?.TrySetResult(GateResult.Screening);
            }
            else
                // Nothing to screen with yet, or the local details have expired
                SetGate(visible: true, false, "", "No local clinic data to work from. Sign in once while online first.");
        });

        // The username + password form the Screening Mode fallback opens - its Login and
        // Screening choices resolve the gate too.
        private void OnGateFallback_Clicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
        {
            var vm = (MainPageViewModel)BindingContext;
            if (!vm.GateButtonsEnabled) return;
            vm.GateButtonsEnabled = false;
            var popup = new LoginPopup(null, DBHelper.FirstRun);
            await ShowPopupSafeAsync(popup);
            await Task.Delay(1);
            switch (popup.Action)
            {
                case LoginPopup.LoginAction.Login:
                    _gateTcs?.TrySetResult(GateResult.SignedIn);
                    break;
                case LoginPopup.LoginAction.Screening:
                    Global.Screening = true;
                    _gateTcs?.TrySetResult(GateResult.Screening);
                    break;
                default:
                    SetGate(visible: true, false, "", "");
                    break;
            }
        });

        #endregion GATE

        #region - Info Bar -

        /// <summary>Scale the info bar's labels by the label-scale setting (always from each
        /// label's original size) and grow the bar to fit.</summary>
        private void ApplyInfoBarScale()
        {
            if (pInfoBar == null) return;
            double scale = Global.Settings.LabelScale;
            if (scale <= 0) scale = 1;
            foreach (IVisualTreeElement element in pInfoBar.GetVisualTreeDescendants())
            {
                if (element is not Label label) continue;
                if (!_infoBarBaseFontSizes.TryGetValue(label, out double baseSize))
                {
                    baseSize = label.FontSize;
                    if (baseSize <= 0) continue;
                    _infoBarBaseFontSizes[label] = baseSize;
                }
                label.FontSize = baseSize * scale;
            }
            double barHeight = Math.Ceiling(55 * Math.Max(1, scale));
            if (Math.Abs(pInfoBar.HeightRequest - barHeight) > 0.5) pInfoBar.HeightRequest = barHeight;
        }

        #endregion - Info Bar -

        #region - 8 Week Chart -

        // Keep the strip (and its holder) as tall as the 8-week scale setting needs
        private void Resize8WeekStrip()
        {
            double stripHeight = Math.Ceiling(30 * Math.Max(1, Global.Settings.EightWeekScale));
            if (Math.Abs(s8Week.HeightRequest - stripHeight) > 0.5) s8Week.HeightRequest = stripHeight;
            if (s8Week.Parent is VisualElement holder && Math.Abs(holder.HeightRequest - stripHeight) > 0.5)
                holder.HeightRequest = stripHeight;
        }

        private void S8Week_PaintSurface(object sender, SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs e) => Global.Safe(GetType().Name, async () =>
        {
            SkiaSharp.SKCanvas canvas = e.Surface.Canvas;
            float cw = (float)(pScanDisplay.Width * PageDensity());
            canvas.Clear();
            CF.ApplyMainPageScale(PageDensity());
            Resize8WeekStrip(); // keep the strip's height in step with the scale setting
            float es = (float)Global.Settings.EightWeekScale;
            string[] lString = { "S", "M", "T", "W", "R", "F", "S" };

            using SkiaSharp.SKPaint pText = new SkiaSharp.SKPaint() { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
            using SkiaSharp.SKPaint pInLine = new SkiaSharp.SKPaint() { Color = SkiaSharp.SKColors.Black, StrokeWidth = 1, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke };
            using SkiaSharp.SKPaint bGround = new SkiaSharp.SKPaint() { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };

            float charWidth = CF.MainPage_8Week.MeasureText("W");
            int weeks = Math.Clamp(Global.Settings.HistoryWeeks, Global.Settings.MinHistoryWeeks, Global.Settings.MaxHistoryWeeks);
            // Always the configured number of weeks, ending with the current week.
            int days = weeks * 7;
            charWidth = Math.Min(charWidth, cw / days);
            DateTime earl = DateTime.Today - TimeSpan.FromDays((int)DateTime.Now.DayOfWeek + (weeks - 1) * 7);

            for (int i = 0; i < weeks; i++)
            {
                // Draw Week Divisions
                float centerWeek = cw * i / weeks;
                canvas.DrawLine(centerWeek, 0, centerWeek, (float)(s8Week.Height * PageDensity()), pInLine);

                for (int j = 0; j < 7; j++)
                {
                    // Draw Days
                    float center = cw * (i + 0.5f) / weeks + (j - 3) * charWidth;
                    // color8Week2 runs newest day first: index 0 is the last day drawn, at the far right
                    int day = days - 1 - (i * 7 + j);
                    if (Global.Patient != null && day >= 0 && day < Global.Patient.color8Week2.Count)
                    {
                        if (Global.Patient.color8Week2[day] == 1)
                        {
                            bGround.Color = SkiaSharp.SKColors.Lime;
                            canvas.DrawRect(center - charWidth / 2, 1, charWidth, (float)(13 * PageDensity() * es), bGround);
                        }
                        if (Global.Patient.color8Week2[day] == 2)
                        {
                            bGround.Color = SkiaSharp.SKColors.Red;
                            canvas.DrawRect(center - charWidth / 2, 1, charWidth, (float)(13 * PageDensity() * es), bGround);
                        }
                    }

                    pText.Color = SkiaSharp.SKColors.Black;
                    canvas.DrawText(lString[j], center - CF.MainPage_8Week.MeasureText(lString[j]) / 2, -CF.MainPage_8Week.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, CF.MainPage_8Week, pText);
                }

                // Draw Date
                string sDate = (earl + TimeSpan.FromDays(i * 7)).ToShortDateString();
                float centerDate = CF.MainPage_8Week.MeasureText(sDate);
                float start = cw * (i + 0.5f) / weeks - centerDate / 2;
                canvas.DrawText(sDate, start, (float)(12 * PageDensity() * es) - CF.MainPage_8Week.Metrics.Ascent, SkiaSharp.SKTextAlign.Left, CF.MainPage_8Week, pText);
            }
        });

        #endregion - 8 Week Chart -

        /// <summary>One Pearson level's background colour (SkiaSharp) at the given alpha</summary>
        private static SkiaSharp.SKColor GetBackgroundColorSK(double R, int alpha)
        {
            for (int i = 0; i < Global.Settings.PearsonLevels.Length; i++)
                if (R >= Global.Settings.PearsonLevels[i])
                {
                    var bi = Global.Settings.PearsonColors[i];
                    return new SkiaSharp.SKColor(bi.Red, bi.Green, bi.Blue, (byte)alpha);
                }
            var bb = Global.Settings.PearsonColors[Global.Settings.PearsonColors.Length - 1];
            return new SkiaSharp.SKColor(bb.Red, bb.Green, bb.Blue, (byte)alpha);
        }

        // The scan viewport changed size: keep its bars expanded, redraw the scans and the 8-week strip
        private void PScanDisplay_SizeChanged(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
        {
            KeepScrollBarsExpanded();
            RedrawScans();
            s8Week.InvalidateSurface();
        });

        // The scan viewport scrolled: lay out the cells now in view
        private void PScanDisplay_Scrolled(object sender, ScrolledEventArgs e) => Global.Safe(GetType().Name, async () =>
        {
            LayoutScanCells();
            if (G.Main.TOShow) sTO.InvalidateSurface();
        });

        /// <summary>Hook the scan viewport's platform ScrollViewer once, so its scroll bars are
        /// kept in their expanded state when it loads and whenever its viewport changes.</summary>
        private void KeepScrollBarsExpanded()
        {
            if (_scrollBarsHooked) return; // already wired up - nothing to redo
#if WINDOWS // the ScrollViewer platform view exists only on Windows
            if (pScanDisplay?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
            {
                _scrollBarsHooked = true;
                void spread() { ForceScrollBarExpanded(sv.HorizontalScrollBarVisibility == Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Visible ? FindScrollBar(sv, "HorizontalScrollBar") : null);
                                ForceScrollBarExpanded(sv.VerticalScrollBarVisibility == Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Visible ? FindScrollBar(sv, "VerticalScrollBar") : null); }
                // Already past Loaded: expand now, don't wait on an event that won't fire again
                if (sv.IsLoaded) spread();
                sv.Loaded += (_, __) => spread();
                // The bars' templates may only appear later
                sv.EffectiveViewportChanged += (_, __) => spread();
            }
#endif
        }

        /// <summary>Keep a scroll bar in its expanded visual state. Waits for the bar to load, then
        /// watches its template's visual-state groups once per bar so any state change is followed
        /// by a return to the expanded state. `bar` null does nothing.</summary>
#if WINDOWS
        private void ForceScrollBarExpanded(Microsoft.UI.Xaml.Controls.Primitives.ScrollBar bar)
        {
            if (bar is null) return;
            if (!bar.IsLoaded) { bar.Loaded += (_, __) => ForceScrollBarExpanded(bar); return; }

            // Subscribe ONCE per bar (not on repeated passes)
            if (_hookedBars.Add(bar))
            {
                if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(bar) > 0 &&
                    Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(bar, 0) is Microsoft.UI.Xaml.FrameworkElement sbRoot)
                    foreach (Microsoft.UI.Xaml.VisualStateGroup group in Microsoft.UI.Xaml.VisualStateManager.GetVisualStateGroups(sbRoot))
                        group.CurrentStateChanged += (_, __) => GoExpanded(bar);
            }
            GoExpanded(bar);
        }

        // Move the ScrollBar to its MouseIndicator and then Expanded visual states
        private static void GoExpanded(Microsoft.UI.Xaml.Controls.Primitives.ScrollBar bar)
        {
            Microsoft.UI.Xaml.VisualStateManager.GoToState(bar, "MouseIndicator", true);
            Microsoft.UI.Xaml.VisualStateManager.GoToState(bar, "Expanded", true);
        }

        // Find a ScrollBar called `name` in the visual tree
        private static Microsoft.UI.Xaml.Controls.Primitives.ScrollBar FindScrollBar(Microsoft.UI.Xaml.DependencyObject root, string name)
        {
            for (int i = 0, n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is Microsoft.UI.Xaml.Controls.Primitives.ScrollBar sb && sb.Name == name) return sb;
                if (FindScrollBar(child, name) is { } deeper) return deeper;
            }
            return null;
        }
#endif

        /// <summary>
        /// Size the scan cells from the home-screen columns and rows, show the scroll bars the grid
        /// needs, and place a cell only for each scan in the visible part of the grid: cells that
        /// scrolled out are hidden and returned to the free stack, cells that stayed are moved if
        /// needed, and new ones are taken from the pool. repaintAll repaints every visible cell.
        /// </summary>
        private void LayoutScanCells(bool repaintAll = false) => Global.Safe(GetType().Name, async () =>
            {
                // No patient: hide every cell and return them all to the free stack
                if (Global.Patient == null || Global.Patient?.PatID == Guid.Empty)
                {
                    foreach (var c in scanCellPool) { c.IsVisible = false; c.Index = -1; }
                    activeScanCells.Clear();
                    freeScanCells.Clear();
                    foreach (var c in scanCellPool) freeScanCells.Push(c);

                    return;
                }

                float density = PageDensity();
                float width     = (float)(pScanDisplay.Width  * density);
                float height    = (float)(pScanDisplay.Height * density);
                if (width <= 0 || height <= 0) return; // Not laid out yet; the next SizeChanged will retry
                int columns = Math.Max(1, Global.Settings.HomeScreenColumns);
                int rows    = Math.Max(1,  Global.Settings.HomeScreenRows);
                int rowCount = Math.Max(1, (int)Math.Ceiling(G.Main.viewedScans.Count / (double)columns));

                G.Main.DetailHeight = Global.Settings.DetailFont.Metrics.Descent - Global.Settings.DetailFont.Metrics.Ascent;
                float minWidth = 150 * density, minHeight = 140 * density, barSize = 20 * density;

                // The cell size depends on which scroll bars show, and the scroll bars on the cell
                // size: settle both in a few passes.
                bool hBar = false, vBar = false;
                for (int pass = 0; pass < 3; pass++)
                {
                    float availWidth  = width  - (vBar ? barSize : 0);
                    float availHeight = height - (hBar ? barSize : 0);
                    G.Main.ScanWidth  = Math.Max(minWidth,  availWidth / columns - 6);
                    G.Main.ScanHeight = Math.Max(minHeight, availHeight / rows - 6 - G.Main.DetailHeight);
                    float totalWidth  = columns  * (G.Main.ScanWidth + 6);
                    float totalHeight = rowCount * (G.Main.ScanHeight + G.Main.DetailHeight + 6);
                    bool needH = totalWidth  > availWidth  + 1;
                    bool needV = totalHeight > availHeight + 1;
                    if (needH == hBar && needV == vBar) break;
                    hBar = needH;
                    vBar = needV;
                }
                ScrollBarVisibility hVisibility = hBar ? ScrollBarVisibility.Always : ScrollBarVisibility.Never;
                ScrollBarVisibility vVisibility = vBar ? ScrollBarVisibility.Always : ScrollBarVisibility.Never;
                if (pScanDisplay.HorizontalScrollBarVisibility != hVisibility) pScanDisplay.HorizontalScrollBarVisibility = hVisibility;
                if (pScanDisplay.VerticalScrollBarVisibility   != vVisibility) pScanDisplay.VerticalScrollBarVisibility   = vVisibility;

                double cellWidth  = (G.Main.ScanWidth + 6) / density;
                double cellHeight = (G.Main.ScanHeight + G.Main.DetailHeight + 6) / density;
                if (cellWidth <= 0 || cellHeight <= 0) return;
                double contentWidth  = columns  * cellWidth;
                double contentHeight = rowCount * cellHeight;
                if (scanContainer.WidthRequest  != contentWidth)  scanContainer.WidthRequest  = contentWidth;
                if (scanContainer.HeightRequest != contentHeight) scanContainer.HeightRequest = contentHeight;

                // The part of the grid in view
                double viewWidth  = pScanDisplay.Width;
                double viewHeight = pScanDisplay.Height;
                double scrollX = pScanDisplay.ScrollX;
                double scrollY = pScanDisplay.ScrollY;
                int firstCol = Math.Max(0, (int)Math.Floor(scrollX / cellWidth));
                int lastCol  = Math.Min(columns - 1, (int)Math.Floor((scrollX + viewWidth) / cellWidth));
                int firstRow = Math.Max(0, (int)Math.Floor(scrollY / cellHeight));
                int lastRow  = Math.Min(rowCount - 1, (int)Math.Floor((scrollY + viewHeight) / cellHeight));

                // Release the cells that left the view or no longer have a scan
                foreach (int index in activeScanCells.Keys.ToList())
                {
                    int row = index / columns;
                    int col = index % columns;
                    bool inView = row >= firstRow && row <= lastRow && col >= firstCol && col <= lastCol && index < G.Main.viewedScans.Count;
                    if (!inView)
                    {
                        MainPage.ScanCellView stale = activeScanCells[index];
                        stale.IsVisible = false;
                        stale.Index = -1;
                        activeScanCells.Remove(index);
                        freeScanCells.Push(stale);
                    }
                }

                // Place a cell for every scan in view
                for (int row = firstRow; row <= lastRow; row++)
                {
                    for (int col = firstCol; col <= lastCol; col++)
                    {
                        int index = row * columns + col;
                        if (index < 0 || index >= G.Main.viewedScans.Count) continue;
                        Rect bounds = new Rect(col * cellWidth, row * cellHeight, cellWidth, cellHeight);
                        if (activeScanCells.TryGetValue(index, out MainPage.ScanCellView cell))
                        {
                            bool moved = AbsoluteLayout.GetLayoutBounds(cell) != bounds;
                            if (moved) AbsoluteLayout.SetLayoutBounds(cell, bounds);
                            if (moved || repaintAll) cell.InvalidateSurface();
                        }
                        else
                        {
                            cell = TakeFreeScanCell();
                            cell.Index = index;
                            AbsoluteLayout.SetLayoutBounds(cell, bounds);
                            cell.IsVisible = true;
                            activeScanCells[index] = cell;
                            cell.InvalidateSurface();
                        }
                    }
                }
            });

        #region - Scan Display cell pool -

        /// Hand out a cell: a free one when there is one; otherwise a new cell, wired up and
        /// added to the scan container and the pool.
        private MainPage.ScanCellView TakeFreeScanCell()
        {
            if (freeScanCells.Count > 0) return freeScanCells.Pop();
            var cell = new MainPage.ScanCellView() { EnableTouchEvents = true };
            cell.PaintSurface += ScanCell_PaintSurface;
            cell.Touch        += ScanCell_Touch;
            TapGestureRecognizer dTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            dTap.Tapped += SsScansGestureRecognizer_DoubleTapped;
            cell.GestureRecognizers.Add(dTap);

            // Hover tooltip tracking
            PointerGestureRecognizer pGesture = new PointerGestureRecognizer();
            ScanCellView capturedCell = cell;
            pGesture.PointerEntered += (s, e) => ScanCell_PointerEntered(capturedCell, e);
            pGesture.PointerExited  += (s, e) => ScanCell_PointerExited(capturedCell);
            pGesture.PointerMoved   += (s, e) => ScanCell_PointerMoved(capturedCell, e);
            cell.GestureRecognizers.Add(pGesture);
            AbsoluteLayout.SetLayoutFlags(cell, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.None);
            scanContainer.Children.Add(cell);
            scanCellPool.Add(cell);
            return cell;
        }

        /// Paint one cell of the grid: the scan at the cell's index in G.Main.viewedScans.
        private void ScanCell_PaintSurface(object sender, SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs e)
        {
            SkiaSharp.SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear();  // Clear the canvas to prevent issues when a cell is reused for another index
            if (!(sender is MainPage.ScanCellView cell)) return;
            // No patient: the cells stay empty
            if (Global.Patient == null || Global.Patient?.PatID == Guid.Empty) return;
            // Not measured yet
            if (G.Main.ScanWidth <= 0 || G.Main.ScanHeight <= 0) return;
            Global.SafeNoTrace(GetType().Name, async () =>
            {
                   DrawScanCell(canvas, cell.Index, 3f, 3f);
            });
        }

        /// A press on a scan cell: left click selects or deselects the scan (Ctrl opens it for
        /// editing), right click configures the scan context menu; a press off any scan disables it.
        private void ScanCell_Touch(object sender, SkiaSharp.Views.Maui.SKTouchEventArgs e) => Global.SafeNoTrace(GetType().Name,
            async () =>
            {
                if (!(sender is MainPage.ScanCellView cell)) return;
                if (e.ActionType != SkiaSharp.Views.Maui.SKTouchAction.Pressed) return;

                scanClicked = cell.Index;
                if (scanClicked < 0 || scanClicked >= G.Main.viewedScans.Count)
                {
                    scanClicked = -1;
                    foreach (MenuFlyoutItem item in mScans.Cast<MenuFlyoutItem>())
                        item.IsEnabled = false;
                }
                else if (e.MouseButton == SkiaSharp.Views.Maui.SKMouseButton.Left)
                {
                    if (CtrlDown)
                    {
                        EditScan(G.Main.viewedScans[scanClicked].ScanID);
                        CtrlDown = false;
                    }
                    else
                    {
                        if (G.Main.selectedScans.Contains(G.Main.viewedScans[scanClicked])) G.Main.selectedScans.Remove(G.Main.viewedScans[scanClicked]);
                        else if (G.Main.viewedScans[scanClicked].Length > 0) G.Main.selectedScans.Add(G.Main.viewedScans[scanClicked]);

                        mViewOverlaySelected.IsEnabled = G.Main.selectedScans.Count > 0;
                        RedrawScans(); // never a relayout: that would move the cell being clicked
                    }

                }
                else if (e.MouseButton == SkiaSharp.Views.Maui.SKMouseButton.Right)
                    ConfigureScanContextMenu();

                e.Handled = true;
            });

        #endregion - Scan Display cell pool -

        #region - Scan Display hover -

        // Where the pointer sits, in page space: the tip is a page window of its own
        private void UpdatePointerPage(PointerEventArgs e)
        {
            // No position: keep the last one
            if (e.GetPosition(pScanDisplay) is not Point local) return;

            (double x, double y) = PageOffset(pScanDisplay);
            lastPointerPage = new Point(x + local.X, y + local.Y);
        }

        // The pointer arrived over a cell: remember which one, and start the tip's clock
        private void ScanCell_PointerEntered(MainPage.ScanCellView cell, PointerEventArgs e) => Global.SafeNoTrace(GetType().Name, async () =>
            {
                hoveredCellIndex = cell.Index;
                UpdatePointerPage(e);
                if (Global.Settings.ScanToolTips) G.Main.TScansDisplayHover?.Start();
            });

        // Pointer left the cell: hide a shown tip, stop its clock and forget the cell
        private void ScanCell_PointerExited(MainPage.ScanCellView cell) => Global.SafeNoTrace(GetType().Name, async () =>
            {
                if (showsScanDisplayToolTip) { showsScanDisplayToolTip = false; HideScanToolTip(); }
                G.Main.TScansDisplayHover?.Stop();
                if (hoveredCellIndex == cell.Index) hoveredCellIndex = -1;
            });

        #endregion - Scan Display hover -
    }
}
