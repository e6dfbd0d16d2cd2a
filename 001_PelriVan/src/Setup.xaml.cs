/*
 * Runs a modal settings popup. It copies the shared Global.Settings values and the ROM calibration
 * choices into its controls, lets the user edit them across panels chosen from a small category
 * tree, and writes them back only when OK passes validation. Tree nodes reach their panels through
 * PanelName strings, and selecting a leaf shows its panel and hides the rest. While the popup is
 * open, a 500 ms dispatcher timer polls the scanners and a repeated BLE scan lists matching device
 * names; both stop when it closes. Scanner add, edit, remove and calibration changes take effect
 * at once through Scanner and DBSQLite calls, while ROM procedure picks stay in two observable
 * lists until save, and most handlers hand their work to Safe as an async lambda.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;
using static PelriVan.DBHelper;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Maui.KeyListener;
using RJCP.IO.Ports;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenbeNex.Application.Contracts;
using static PelriVan.Global;

namespace PelriVan;

public partial class Setup : CommunityToolkit.Maui.Views.Popup
{
        /// <summary>
        /// Set before the first CloseAsync, so a second OK, Enter or Escape that arrives while the
        /// close is in progress does not try to close the popup again.
        /// </summary>
        private bool _closing = false;
        private readonly bool _init;
        /// <summary>
        /// Set by each ROM picker action that changes the selected list. SaveSettings rebuilds
        /// Global.Settings.ROM_C_Ps and calls the API only when this is true, so opening and
        /// closing without touching the lists sends nothing.
        /// </summary>
        private bool _romProceduresChanged;


        /// <summary>
        /// Declared with new to hide the base Popup member. Only OnOkClicked sets it to true, after
        /// validation and SaveSettings, so a caller reads it after the popup closes to learn
        /// whether the settings were written.
        /// </summary>
        public new bool Accepted { get; private set; } = false;

        // ------------------------------------------------------------------
        // Tree / panel bookkeeping
        // ------------------------------------------------------------------
        private readonly List<TreeNode> _treeRoots = new();
        /// <summary>
        /// Maps the PanelName strings used by tree nodes to panel views. SelectNode shows the entry
        /// whose key equals the node's PanelName and hides every other entry, so a node whose
        /// PanelName has no matching key shows no panel.
        /// </summary>
        private Dictionary<string, View> _panels = new();
        /// <summary>
        /// Created by StartScannerTimer from the constructor and set back to null by
        /// StopScannerTimer when the popup closes.
        /// </summary>
        private IDispatcherTimer _scannerTimer;

        /// <summary>
        /// Records whether the highlight and DeltaDT min/max entries currently hold Fahrenheit
        /// text. OnEnglishUnitsChanged compares it with the checkbox so the four entries are
        /// converted only when the unit really changes.
        /// </summary>
        private bool _inEnglish = false;
        /// <summary>
        /// Attached to the popup in Popup_Opened and removed in Popup_Closed, so key presses reach
        /// OnKeyUp only while the popup is open.
        /// </summary>
        private KeyboardBehavior keyboardBehavior = new KeyboardBehavior();
        /// <summary>
        /// Procedures that can still be picked. UpdateROMProcedures rebuilds it from the guideline
        /// and procedure dictionaries, leaving out anything already in _selectedROMItems.
        /// </summary>
        ObservableCollection<ROMItem> _availableROMItems = new ObservableCollection<ROMItem>();
        /// <summary>
        /// Working copy of the chosen ROM procedures. Its order becomes the order index sent to the
        /// API on save.
        /// </summary>
        ObservableCollection<ROMItem> _selectedROMItems = new ObservableCollection<ROMItem>();
        /// <summary>
        /// The leaf whose row is highlighted and whose panel is visible. It is kept so the
        /// highlight can be cleared on the next selection and restored after the tree is
        /// re-rendered.
        /// </summary>
        private TreeNode _selectedNode = null;
        // ------------------------------------------------------------------
        // BLE scanning state
        // ------------------------------------------------------------------
        private IAdapter? _bleAdapter;
        /// <summary>
        /// Loop condition for RunBLEScanLoop. StopBLEScan clears it, and the loop then exits after
        /// the scan in progress ends.
        /// </summary>
        private bool _bleScanActive = false;
        /// <summary>
        /// Names shown as BLE checkboxes, without duplicates and limited by AddBLEDeviceName to the
        /// accepted names. It is seeded with the saved device each time scanning starts.
        /// </summary>
        private readonly List<string> _bleDeviceNames = new();
        /// <summary>
        /// The BLE device ticked in the list, or empty for none. It is set from
        /// ROMCalInterface.BLEDevice when scanning starts, and SaveSettings writes it back there,
        /// where a non-empty value replaces the serial port.
        /// </summary>
        private string _selectedBLEDevice = "";

        // ------------------------------------------------------------------
        // DeltaDT hybrid presets (cached from API on first open)
        // ------------------------------------------------------------------
        private class DeltaDTHybridPreset
        {
            /// <summary>
            /// Preset name shown in cbDTPresets after the fixed "Current Colors" entry.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Five cold colors, applied in order to pbColorDeltaDTCold0..4, the same order as
            /// ColorDeltaDT[0, 0..4].
            /// </summary>
            public SKColor Cold0, Cold1, Cold2, Cold3, Cold4;
            /// <summary>
            /// Five hot colors, applied in order to pbColorDeltaDTHot0..4 and matching
            /// ColorDeltaDT[1, 0..4].
            /// </summary>
            public SKColor Hot0, Hot1, Hot2, Hot3, Hot4;
        }
        /// <summary>
        /// Filled once from the API the first time cbDTPresets opens. Entry n here is picker index
        /// n + 1, because index 0 is "Current Colors".
        /// </summary>
        private readonly List<DeltaDTHybridPreset> DeltaDTHybridPresetList = new();

        /// <summary>
        /// Builds the dialog in a fixed order. The panel map and the rendered tree must exist
        /// before SelectNode, which needs a row to highlight and the map to hide the other panels,
        /// and the controls are filled from the settings before the scanner timer starts polling.
        /// </summary>
        public Setup(bool init)
	{
            _init = init;
            InitializeComponent();
            SizeToScreen();
            BuildPanelMap();
            BuildTree();
            RenderTree();
            // Opens on the first leaf under the first root, which is "Clinic Info" in BuildTree.
            SelectNode(_treeRoots[0].Children[0]);

            // In demo mode the clinic name and address fields become read-only, and the email
            // group and display name are disabled.
            tbClinicName.IsReadOnly = Global.Demo;
            tbAddress1.IsReadOnly = Global.Demo;
            tbAddress2.IsReadOnly = Global.Demo;
            gbEmail.IsEnabled = !Global.Demo;
            tbDisplayName.IsEnabled = !Global.Demo;
            if (Global.Settings.Level < 50 && !Global.Demo)
            {
                tbClinicName.IsReadOnly = false;
                tbAddress1.IsReadOnly = false;
                tbAddress2.IsReadOnly = false;
            }
            // ClinicRef is shown as text only; this dialog does not edit or save it.
            lClinicID.Text = $"Clinic ID: {Global.Settings.ClinicRef}";
            // Runs ahead of LoadSettings and UpdateROMSelectedProcedures, which read
            // ROMCalInterface and the ROM entries of Global.Settings.
            Global.LoadROMSettings(true);
            LoadSettings();
            // Opens the serial scanners. UpdateScanners then draws a card for each entry in
            // Global.Scanners, and the timer keeps polling them every 500 ms while the popup is
            // open.
            Scanner.OpenSerialScanners();
            UpdateScanners();
            StartScannerTimer();
            UpdateROMSelectedProcedures();

            btnReSync.IsVisible = false;

            // The presets picker starts with only "Current Colors" at index 0; the API presets are
            // added the first time it is opened.
            cbDTPresets.Items.Clear();
            cbDTPresets.Items.Add("Current Colors");
            cbDTPresets.SelectedIndex = 0;
            // With init true there is no Cancel button, and OnKeyUp checks its visibility. Escape
            // then does nothing, and the dialog can only be left through OK and its validation.
            btnCancel.IsVisible = !init;
        }

        /// <summary>
        /// Sizes the popup to at most 1000 by 675, 24 smaller than the space available. It prefers
        /// the hosting page's size; without a measured page it uses the main display in
        /// device-independent units, less 72 for window chrome, capped by the first application
        /// window. For example, a 1920 by 1080 display at density 1.5 gives 1280 by 720, and 720 -
        /// 72 = 648 available height, so the popup asks for 1000 by 624.
        /// </summary>
        private void SizeToScreen()
        {
            double availWidth, availHeight;

            if (Window?.Page is { Width: > 0, Height: > 0 } page)
            {
                availWidth = page.Width;
                availHeight = page.Height;
            }
            else
            {
                // Fallback: main display size, less app chrome.
                double dispW = 1000, dispH = 675;
                try
                {
                    var display = DeviceDisplay.Current.MainDisplayInfo;
                    // A zero density is treated as 1, so the division below cannot produce
                    // infinity.
                    double density = display.Density > 0 ? display.Density : 1.0;
                    dispW = display.Width / density;
                    dispH = display.Height / density;
                }
                catch { }
                availWidth = dispW;
                availHeight = dispH - 72; // approximate window chrome
                var windows = Application.Current?.Windows;
                var win = windows is { Count: > 0 } ? windows[0] : null;
                if (win != null)
                {
                    // Only positive window sizes are used; an unmeasured window reporting zero is
                    // ignored.
                    if (win.Width > 0) availWidth = Math.Min(availWidth, win.Width);
                    if (win.Height > 0) availHeight = Math.Min(availHeight, win.Height - 72);
                }
            }

            // Match with a small margin inset from the window edges.
            WidthRequest = Math.Min(1000, availWidth - 24);
            // The 24 inset leaves a margin inside the window, while 675 caps the height on large
            // screens.
            HeightRequest = Math.Min(675, availHeight - 24);
        }

        /// <summary>
        /// Sizes the popup again now that it may have a measured page, then attaches the key
        /// behavior. The handler is removed before it is added, so a repeated open never subscribes
        /// OnKeyUp twice. BLE scanning starts here and stops in Popup_Closed.
        /// </summary>
        private void Popup_Opened(object? sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                SizeToScreen();
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                this.Behaviors.Add(keyboardBehavior);
                StartBLEScan();
            });
        }
        /// <summary>
        /// Undoes Popup_Opened and also stops the scanner timer started in the constructor, so
        /// neither polling nor BLE scanning outlives the popup.
        /// </summary>
        private void Popup_Closed(object? sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyUp -= OnKeyUp;
                this.Behaviors.Remove(keyboardBehavior);
                StopScannerTimer();
                StopBLEScan();
            });
        }
        /// <summary>
        /// Handles keys only when this popup is the topmost one, so keys pressed in a popup opened
        /// over it do not trigger OK or Cancel here.
        /// </summary>
        private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        {
            Safe(GetType().Name, async () =>
            {
                if (!IsTopmostPopup(this)) return;
                // Enter accepts the dialog just like the OK button, including validation; letters
                // are typing in its fields, never shortcuts.
                if (args.Key == KeyboardKeys.Enter ||
                    args.Key == KeyboardKeys.NumPadEnter)
                {
                    args.Handled = true;
                    // Goes through OnOkClicked, so Enter gets the same validation, save and single
                    // close as the button.
                    OnOkClicked(sender!, EventArgs.Empty);
                }
                if (args.Key == KeyboardKeys.Escape)
                {
                    args.Handled = true;
                    // Escape cancels only when Cancel is shown. In the init case it is still
                    // marked handled but otherwise has no effect.
                    if (btnCancel.IsVisible)
                        OnCancelClicked(sender!, EventArgs.Empty);
                }
            });
        }
        // ==================================================================
        // Panel map
        // ==================================================================
        private void BuildPanelMap()
        {
            Safe(GetType().Name, async () =>
            {
                // Each key must equal a PanelName used in BuildTree, including the spaces in
                // "DeltaDT Colors" and "Stat Colors". SelectNode never changes the visibility of a
                // panel missing from this map.
                _panels = new Dictionary<string, View>
                {
                    ["ClinicInfo"] = panelClinicInfo,
                    ["Recoup"] = panelRecoup,
                    ["Colors"] = panelColors,
                    ["HomeScreen"] = panelHomeScreen,
                    ["Features"] = panelFeatures,
                    ["Temperature"] = panelTemperature,
                    ["DeltaDT Colors"] = panelDeltaDT,
                    ["Stat Colors"] = panelPearson,
                    ["Scanners"] = panelScanners,
                    ["ROM"] = panelROM
                };
            });
        }

        // ==================================================================
        // Tree ("Categories") rendering
        // ==================================================================
        private class TreeNode
        {
            /// <summary>
            /// Key into _panels. It is null for group nodes, which only expand and collapse.
            /// </summary>
            public string? PanelName { get; set; }
            /// <summary>
            /// The row last built for this node. Every re-render replaces it, which is why the
            /// selected node's highlight has to be applied again afterwards.
            /// </summary>
            public View? RowView { get; set; }
            public string Label { get; set; } = "";
            public List<TreeNode> Children { get; set; } = new();
            /// <summary>
            /// Groups start expanded, and tapping the group row toggles this.
            /// </summary>
            public bool IsExpanded { get; set; } = true;
        }

        /// <summary>
        /// Builds three groups with two, four and two leaves, plus "Scanners" and "ROM" as
        /// top-level nodes with no children. RenderNode treats those two as selectable leaves, not
        /// groups.
        /// </summary>
        private void BuildTree()
        {
            Safe(GetType().Name, async () =>
            {
                // Cleared first, so a second call does not duplicate the roots.
                _treeRoots.Clear();
                _treeRoots.Add(new TreeNode
                {
                    Label = "General",
                    Children = {
                new TreeNode { Label = "Clinic Info", PanelName = "ClinicInfo" },
                new TreeNode { Label = "Recoup Suites",       PanelName = "Recoup"     },
            }
                });
                _treeRoots.Add(new TreeNode
                {
                    Label = "Display",
                    Children = {
                new TreeNode { Label = "Colors",        PanelName = "Colors"       },
                new TreeNode { Label = "Home Screen",   PanelName = "HomeScreen"   },
                new TreeNode { Label = "Delta DT Colors", PanelName = "DeltaDT Colors" },
                new TreeNode { Label = "Stat Colors",   PanelName = "Stat Colors"  },
            }
                });
                _treeRoots.Add(new TreeNode
                {
                    Label = "Scan Options",
                    Children = {
                new TreeNode { Label = "Features",       PanelName = "Features"     },
                new TreeNode { Label = "Temperature Range",PanelName = "Temperature" },
            }
                });
                _treeRoots.Add(new TreeNode { Label = "Scanners", PanelName = "Scanners" });
                _treeRoots.Add(new TreeNode { Label = "ROM", PanelName = "ROM" });
            });
        }

        /// <summary>
        /// Rebuilds every row from scratch, depth-first, so children appear directly under their
        /// group and a collapsed group contributes only its own row.
        /// </summary>
        private void RenderTree()
        {
            Safe(GetType().Name, async () =>
            {
                treePanel.Children.Clear();
                foreach (var root in _treeRoots) RenderNode(root, depth: 0);
            });
        }

        private void RenderNode(TreeNode node, int depth)
        {
            Safe(GetType().Name, async () =>
            {
                // A node counts as a group only when it has children.
                var isGroup = node.Children.Count > 0;

                var row = BuildTreeRow(node, depth, isGroup);
                // Stored so HighlightNode can find this row later.
                node.RowView = row;
                treePanel.Children.Add(row);

                if (isGroup && node.IsExpanded)
                    foreach (var child in node.Children)
                        RenderNode(child, depth + 1);
            });
        }

        /// <summary>
        /// Builds one tappable row whose left padding grows by 14 per level, so depth 0 is indented
        /// 6 and depth 1 is indented 20. Groups get a ▼ or ▶ caret with gray bold text; leaves get
        /// two spaces in place of the caret, so their labels line up, and white text.
        /// </summary>
        private Microsoft.Maui.Controls.Border BuildTreeRow(TreeNode node, int depth, bool isGroup)
        {
            var row = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                StrokeThickness = 0,
                Padding = new Microsoft.Maui.Thickness(depth * 14 + 6, 5, 6, 5),
            };

            // The command captures this node, so each row's tap goes to the node it was built for.
            var tap = new TapGestureRecognizer
            {
                Command = new Command(() => OnTreeNodeTapped(node))
            };
            row.GestureRecognizers.Add(tap);

            var caretArrow = isGroup ? (node.IsExpanded ? "▼ " : "▶ ") : "  ";
            var label = new Label
            {
                Text = caretArrow + node.Label,
                TextColor = isGroup ? Microsoft.Maui.Graphics.Color.FromArgb("#B0B0B0")
                                    : Microsoft.Maui.Graphics.Colors.White,
                FontSize = isGroup ? 13 : 13,
                FontAttributes = isGroup ? FontAttributes.Bold : FontAttributes.None,
                VerticalOptions = LayoutOptions.Center
            };

            row.Content = label;
            return row;
        }

        /// <summary>
        /// Group taps toggle IsExpanded and redraw the whole tree; the redraw creates new rows, so
        /// the current selection is highlighted again. Leaf taps select the node and switch panels.
        /// </summary>
        private void OnTreeNodeTapped(TreeNode node)
        {
            Safe(GetType().Name, async () =>
            {
                if (node.Children.Count > 0)
                {
                    node.IsExpanded = !node.IsExpanded;
                    RenderTree();
                    if (_selectedNode != null) HighlightNode(_selectedNode, true);
                }
                else
                {
                    SelectNode(node);
                }
            });
        }

        /// <summary>
        /// Clears the previous row's highlight, highlights the new row and shows only the panel
        /// whose key equals the node's PanelName. For example, selecting "Temperature Range" shows
        /// panelTemperature and hides the other nine panels in the map.
        /// </summary>
        private void SelectNode(TreeNode node)
        {
            Safe(GetType().Name, async () =>
            {
                if (_selectedNode != null) HighlightNode(_selectedNode, false);
                _selectedNode = node;
                HighlightNode(node, true);

                foreach (var kvp in _panels)
                    kvp.Value.IsVisible = kvp.Key == node.PanelName;
            });
        }

        /// <summary>
        /// Colors the row blue when selected and transparent otherwise; a node that has not been
        /// rendered yet has no RowView and is skipped.
        /// </summary>
        private static void HighlightNode(TreeNode node, bool selected)
        {
            Safe(nameof(Setup), async () =>
            {
                if (node.RowView is Microsoft.Maui.Controls.Border row)
                    row.BackgroundColor = selected
                        ? Microsoft.Maui.Graphics.Color.FromArgb("#0078D4")
                        : Microsoft.Maui.Graphics.Colors.Transparent;
            });
        }

        // ==================================================================
        // Load / Save
        // ==================================================================
        private void LoadSettings()
        {
            // Copies Global.Settings into the controls, panel by panel. Most floats show with one
            // decimal, so 1.26 shows as 1.3. The home screen scales use "0.0#", which shows 1.25
            // as 1.25 and 2 as 2.0.
            Safe(GetType().Name, async () =>
            {
                #region General
                tbClinicName.Text = Global.Settings.ClinicName;
                tbAddress1.Text = Global.Settings.ClinicAddress1;
                tbAddress2.Text = Global.Settings.ClinicAddress2;
                tbDisplayName.Text = Global.Settings.DisplayName;
                #endregion

                #region Display
                // Each border's background holds its color while editing, and SaveSettings reads
                // the colors back from the same borders with GetBorderColor.
                SetBorderColor(pbPatternColor, Global.Settings.ColorPattern);
                SetBorderColor(pbPreColor, Global.Settings.ColorPre);
                SetBorderColor(pbPostColor, Global.Settings.ColorPost);
                SetBorderColor(pbPreWhenPostColor, Global.Settings.ColorPreWhenPost);
                SetBorderColor(pbCompositeColor, Global.Settings.ColorComposite);
                SetBorderColor(pbNormalColor, Global.Settings.ColorNormal);

                SetBorderColor(pbPatternColorPrint, Global.Settings.ColorPatternPrint);
                SetBorderColor(pbPreColorPrint, Global.Settings.ColorPrePrint);
                SetBorderColor(pbPostColorPrint, Global.Settings.ColorPostPrint);
                SetBorderColor(pbPreWhenPostColorPrint, Global.Settings.ColorPreWhenPostPrint);
                SetBorderColor(pbCompositeColorPrint, Global.Settings.ColorCompositePrint);
                SetBorderColor(pbNormalColorPrint, Global.Settings.ColorNormalPrint);

                nudScanWidth.Text = Global.Settings.LineGraphWidth.ToString("0.0");
                nudScanWidthPrint.Text = Global.Settings.LineGraphWidthPrint.ToString("0.0");
                // Pairs the ten screen and ten print overlay borders with indexes 0 to 9 of
                // ColorOverlay and ColorOverlayPrint; SaveSettings uses the same arrays in the
                // same order.
                var overlayBorders = new[] { pbOverlay0, pbOverlay1, pbOverlay2, pbOverlay3, pbOverlay4, pbOverlay5, pbOverlay6, pbOverlay7, pbOverlay8, pbOverlay9 };
                var overlayBordersPrint = new[] { pbOverlay0Print, pbOverlay1Print, pbOverlay2Print, pbOverlay3Print, pbOverlay4Print, pbOverlay5Print, pbOverlay6Print, pbOverlay7Print, pbOverlay8Print, pbOverlay9Print };
                for (int idx = 0; idx < 10; idx++)
                {
                    SetBorderColor(overlayBorders[idx], Global.Settings.ColorOverlay[idx]);
                    SetBorderColor(overlayBordersPrint[idx], Global.Settings.ColorOverlayPrint[idx]);
                }

                // The first index of ColorDeltaDT is 0 for cold and 1 for hot; the second is the
                // step, 0 to 4.
                SetBorderColor(pbColorDeltaDTCold0, Global.Settings.ColorDeltaDT[0, 0]);
                SetBorderColor(pbColorDeltaDTCold1, Global.Settings.ColorDeltaDT[0, 1]);
                SetBorderColor(pbColorDeltaDTCold2, Global.Settings.ColorDeltaDT[0, 2]);
                SetBorderColor(pbColorDeltaDTCold3, Global.Settings.ColorDeltaDT[0, 3]);
                SetBorderColor(pbColorDeltaDTCold4, Global.Settings.ColorDeltaDT[0, 4]);

                SetBorderColor(pbColorDeltaDTHot0, Global.Settings.ColorDeltaDT[1, 0]);
                SetBorderColor(pbColorDeltaDTHot1, Global.Settings.ColorDeltaDT[1, 1]);
                SetBorderColor(pbColorDeltaDTHot2, Global.Settings.ColorDeltaDT[1, 2]);
                SetBorderColor(pbColorDeltaDTHot3, Global.Settings.ColorDeltaDT[1, 3]);
                SetBorderColor(pbColorDeltaDTHot4, Global.Settings.ColorDeltaDT[1, 4]);

                // LevelDeltaDT uses the same [cold or hot, step] layout as ColorDeltaDT.
                nudLevelDeltaDTCold0.Text = Global.Settings.LevelDeltaDT[0, 0].ToString("0.0");
                nudLevelDeltaDTCold1.Text = Global.Settings.LevelDeltaDT[0, 1].ToString("0.0");
                nudLevelDeltaDTCold2.Text = Global.Settings.LevelDeltaDT[0, 2].ToString("0.0");
                nudLevelDeltaDTCold3.Text = Global.Settings.LevelDeltaDT[0, 3].ToString("0.0");
                nudLevelDeltaDTCold4.Text = Global.Settings.LevelDeltaDT[0, 4].ToString("0.0");

                nudLevelDeltaDTHot0.Text = Global.Settings.LevelDeltaDT[1, 0].ToString("0.0");
                nudLevelDeltaDTHot1.Text = Global.Settings.LevelDeltaDT[1, 1].ToString("0.0");
                nudLevelDeltaDTHot2.Text = Global.Settings.LevelDeltaDT[1, 2].ToString("0.0");
                nudLevelDeltaDTHot3.Text = Global.Settings.LevelDeltaDT[1, 3].ToString("0.0");
                nudLevelDeltaDTHot4.Text = Global.Settings.LevelDeltaDT[1, 4].ToString("0.0");

                cbDeltaDTLines.IsChecked = Global.Settings.DeltaDTLines;
                cbDeltaDT.IsChecked = Global.Settings.PermDeltaDT;
                // Enables or disables the ten DeltaDT borders and ten level entries to match
                // cbDeltaDT.
                UpdateDeltaDTEnabled();
                #endregion

                #region Recoup
                // The recoup group is disabled while Screening is set, but its values are still
                // loaded and saved.
                gbRecoup.IsEnabled = !Screening;
                // Only the radio matching SaveMode is checked. SaveSettings turns the case where
                // neither of the first two is checked into AutoSave.
                rbAutoSave.IsChecked = Global.Settings.SaveMode == SaveModes.AutoSave;
                rbSaveAndAskForComment.IsChecked = Global.Settings.SaveMode == SaveModes.SaveAndAskForComment;
                rbSaveOnlyIfComment.IsChecked = Global.Settings.SaveMode == SaveModes.SaveOnlyIfComment;
                nudRecoupSuites.Text = Global.Settings.RecoupSuites.ToString();
                cbRecoupInitials.IsChecked = Global.Settings.RecoupInitials;
                nudRecoupTime1.Text = Global.Settings.RecoupTimes[0].ToString();
                nudRecoupTime2.Text = Global.Settings.RecoupTimes[1].ToString();
                nudRecoupTime3.Text = Global.Settings.RecoupTimes[2].ToString();
                nudRecoupTime4.Text = Global.Settings.RecoupTimes[3].ToString();
                cbRescoupIDs.IsChecked = Global.Settings.RecoupIDs;
                cbShowRecoup.IsChecked = Global.Settings.ShowRecoup;
                nudRecoupIdx.Text = Global.Settings.RecoupIdx.ToString();
                tbCustomRecoupSound.Text = Global.Settings.CustomRecoupSound;
                #endregion

                #region Home Screen
                // The picker index is the integer value of HomeScreenView, so the picker items
                // must stay in the enum's order; SaveSettings casts the index back the same way.
                cbHomeScreen.SelectedIndex = (int)Global.Settings.HomeScreenView;
                nud8WeekScale.Text = Global.Settings.EightWeekScale.ToString("0.0#");
                nudHistoryWeeks.Text = Global.Settings.HistoryWeeks.ToString();
                nudRecoupScale.Text = Global.Settings.RecoupScale.ToString("0.0#");
                nudLabelScale.Text = Global.Settings.LabelScale.ToString("0.0#");
                nudHomeScreenColumns.Text = Global.Settings.HomeScreenColumns.ToString();
                nudHomeScreenRows.Text = Global.Settings.HomeScreenRows.ToString();
                nudPrintHistoryColumns.Text = Global.Settings.PrintHistoryColumns.ToString();
                nudPrintHistoryRows.Text = Global.Settings.PrintHistoryRows.ToString();
                #endregion

                #region Features
                cbSound.IsChecked = Global.Settings.Sound;
                cb00Bars.IsChecked = Global.Settings.Show00Bars;
                cbMultiPat.IsChecked = Global.Settings.PiercePattern;
                cbCenterBarGraph.IsChecked = Global.Settings.CenterBarGraph;
                cbDTLines.IsChecked = Global.Settings.DTLines;
                cbScanNCM.IsChecked = Global.Settings.ScanNCM;
                cbScanChart.IsChecked = Global.Settings.ScanChart;
                cbScanSidebySide.IsChecked = Global.Settings.ScanSideBySide;
                cbDoubleEscape.IsChecked = Global.Settings.DoubleEscape;
                cbDistanceOnScan.IsChecked = Global.Settings.DistanceOnScan;
                // The beep box can only change while distance-on-scan is on;
                // OnDistanceOnScanChanged keeps it in step afterwards.
                cbScanDistanceBeep.IsEnabled = Global.Settings.DistanceOnScan;
                cbScanDistanceBeep.IsChecked = Global.Settings.ScanDistanceBeep;
                cbClipOnOverlay.IsChecked = Global.Settings.ClipOnOverlay;
                cbYoungblood.IsChecked = Global.Settings.PermYoungbloodArea;
                cbScanToolTips.IsChecked = Global.Settings.PermScanToolTips;
                cbScanStats.IsChecked = Global.Settings.ScanStats;
                cbLogging.IsChecked = Global.Settings.Logging;
                cbTraceLogging.IsChecked = Global.Settings.TraceLogging;
                cbShowStats.IsChecked = Global.Settings.ShowStats;
                cbNCMPeakHold.IsChecked = Global.Settings.NCMPeakHold;
                cbNCMTones.IsChecked = Global.Settings.NCMTones;
                cbAutoFossa.IsChecked = Global.Settings.AutoFossa;
                cbFirstNameSearch.IsChecked = Global.Settings.FirstNameSearch;
                // The checkbox shows English units, while the setting stores the opposite as SI.
                cbEnglishUnits.IsChecked = !Global.Settings.SI;

                // Positive colors P1 to P4 map to PearsonColors 0 to 3. The negative colors run
                // backwards, with N1 at index 7 down to N4 at index 4, and SaveSettings writes
                // them with the same mapping.
                SetBorderColor(pbColorPearsonP1, Global.Settings.PearsonColors[0]);
                SetBorderColor(pbColorPearsonP2, Global.Settings.PearsonColors[1]);
                SetBorderColor(pbColorPearsonP3, Global.Settings.PearsonColors[2]);
                SetBorderColor(pbColorPearsonP4, Global.Settings.PearsonColors[3]);
                SetBorderColor(pbColorPearsonN1, Global.Settings.PearsonColors[7]);
                SetBorderColor(pbColorPearsonN2, Global.Settings.PearsonColors[6]);
                SetBorderColor(pbColorPearsonN3, Global.Settings.PearsonColors[5]);
                SetBorderColor(pbColorPearsonN4, Global.Settings.PearsonColors[4]);

                // Levels follow the same pattern with three per side: P1 to P3 at 0 to 2, and N1
                // to N3 at 6 down to 4. This dialog neither shows nor changes indexes 3 and 7 of
                // PearsonLevels.
                nudPearsonP1.Text = Global.Settings.PearsonLevels[0].ToString("0.00");
                nudPearsonP2.Text = Global.Settings.PearsonLevels[1].ToString("0.00");
                nudPearsonP3.Text = Global.Settings.PearsonLevels[2].ToString("0.00");
                nudPearsonN1.Text = Global.Settings.PearsonLevels[6].ToString("0.00");
                nudPearsonN2.Text = Global.Settings.PearsonLevels[5].ToString("0.00");
                nudPearsonN3.Text = Global.Settings.PearsonLevels[4].ToString("0.00");
                nudPearsonAlpha.Text = Global.Settings.PearsonAlpha.ToString();

                tbImageSaveLocation.Text = Global.Settings.ImageSaveLocation;
                // The two radios are set opposite to each other, so exactly one format is checked.
                rbImagePng.IsChecked = Global.Settings.SaveImageAsPng;
                rbImageJpg.IsChecked = !Global.Settings.SaveImageAsPng;

                // Temperatures are stored in Celsius and shown in Fahrenheit when SI is off, using
                // F = C × 9/5 + 32; for example, 37.0 shows as 98.6. _inEnglish is set to match,
                // so a later toggle converts in the right direction.
                _inEnglish = !Global.Settings.SI;
                float lo = Global.Settings.HighlightLow;
                float hi = Global.Settings.HighlightHigh;
                float dtMin = Global.Settings.DTMinSet;
                float dtMax = Global.Settings.DTMaxSet;
                if (_inEnglish)
                {
                    lo = (float)(lo * 9.0 / 5.0 + 32.0);
                    hi = (float)(hi * 9.0 / 5.0 + 32.0);
                    dtMin = (float)(dtMin * 9.0 / 5.0 + 32.0);
                    dtMax = (float)(dtMax * 9.0 / 5.0 + 32.0);
                }
                nudHilightLow.Text = lo.ToString("0.0");
                nudHilightHigh.Text = hi.ToString("0.0");
                nudDTMin.Text = dtMin.ToString("0.0");
                nudDTMax.Text = dtMax.ToString("0.0");
                #endregion

                #region Email
                // In demo mode the email group is disabled and only the Disabled radio is checked,
                // whatever EmailDefault holds.
                bool emailAllowed = !Global.Demo;
                gbEmail.IsEnabled = emailAllowed;
                if (emailAllowed)
                {
                    // EmailDefault codes map to these four radios as 0 to 3. SaveSettings and
                    // OnEmailSettingChanged write the same codes.
                    rbEmailDisabled.IsChecked = Global.Settings.EmailDefault == 0;
                    rbEmailPrintDefault.IsChecked = Global.Settings.EmailDefault == 1;
                    rbEmailifSaved.IsChecked = Global.Settings.EmailDefault == 2;
                    rbEmailDefault.IsChecked = Global.Settings.EmailDefault == 3;
                }
                else
                {
                    rbEmailDisabled.IsChecked = true;
                }
                #endregion

                #region ROM
                // Shows only the saved port name with no description. CbROMPort_Opened builds the
                // full list, and SaveSettings ignores this bare entry because it has no ')'.
                cbROMPort.Items.Clear();
                if (!string.IsNullOrEmpty(ROMCalInterface.SerialPort))
                {
                    cbROMPort.Items.Add(ROMCalInterface.SerialPort);
                    cbROMPort.SelectedIndex = 0;
                }
                // The example label carries the detail font's size and family. OnDetailFontClicked
                // edits the size, and SaveSettings builds a new SKFont from this label.
                lDetailFontExample.FontSize = Global.Settings.DetailFont.Size;
                lDetailFontExample.FontFamily = Global.Settings.DetailFont.Typeface.FamilyName;
                // Side-by-side needs both chart and NCM scanning, the same rule OnScanCheckChanged
                // applies when either box changes.
                cbScanSidebySide.IsEnabled = cbScanChart.IsChecked && cbScanNCM.IsChecked;
                #endregion
            });
        }

        /// <summary>
        /// Writes the controls back into Global.Settings. Text that fails to parse leaves the
        /// stored value unchanged, and some values are clamped, swapped or replaced on the way.
        /// Parsing uses the current culture's number format. ROM procedures go to the API only when
        /// they changed, and the serial port or BLE device chosen here is written to
        /// ROMCalInterface.
        /// </summary>
        private void SaveSettings()
        {
            Safe(GetType().Name, async () =>
            {
                #region General
                Global.Settings.FirstNameSearch = cbFirstNameSearch.IsChecked;
                #endregion

                #region Display
                Global.Settings.ColorPattern = GetBorderColor(pbPatternColor);
                Global.Settings.ColorPre = GetBorderColor(pbPreColor);
                Global.Settings.ColorPost = GetBorderColor(pbPostColor);
                Global.Settings.ColorPreWhenPost = GetBorderColor(pbPreWhenPostColor);
                Global.Settings.ColorComposite = GetBorderColor(pbCompositeColor);
                Global.Settings.ColorNormal = GetBorderColor(pbNormalColor);

                Global.Settings.ColorPatternPrint = GetBorderColor(pbPatternColorPrint);
                Global.Settings.ColorPrePrint = GetBorderColor(pbPreColorPrint);
                Global.Settings.ColorPostPrint = GetBorderColor(pbPostColorPrint);
                Global.Settings.ColorPreWhenPostPrint = GetBorderColor(pbPreWhenPostColorPrint);
                Global.Settings.ColorCompositePrint = GetBorderColor(pbCompositeColorPrint);
                Global.Settings.ColorNormalPrint = GetBorderColor(pbNormalColorPrint);

                if (float.TryParse(nudScanWidth.Text, out float lgw)) Global.Settings.LineGraphWidth = lgw;
                if (float.TryParse(nudScanWidthPrint.Text, out float lgwp)) Global.Settings.LineGraphWidthPrint = lgwp;
                var overlayBorders = new[] { pbOverlay0, pbOverlay1, pbOverlay2, pbOverlay3, pbOverlay4, pbOverlay5, pbOverlay6, pbOverlay7, pbOverlay8, pbOverlay9 };
                var overlayBordersPrint = new[] { pbOverlay0Print, pbOverlay1Print, pbOverlay2Print, pbOverlay3Print, pbOverlay4Print, pbOverlay5Print, pbOverlay6Print, pbOverlay7Print, pbOverlay8Print, pbOverlay9Print };
                for (int idx = 0; idx < 10; idx++)
                {
                    Global.Settings.ColorOverlay[idx] = GetBorderColor(overlayBorders[idx]);
                    Global.Settings.ColorOverlayPrint[idx] = GetBorderColor(overlayBordersPrint[idx]);
                }

                // The clinic name, addresses and display name are written back even when those
                // fields were read-only or disabled; in that case they still hold the values
                // loaded at open.
                Global.Settings.ClinicName = tbClinicName.Text;
                Global.Settings.ClinicAddress1 = tbAddress1.Text;
                Global.Settings.ClinicAddress2 = tbAddress2.Text;
                Global.Settings.DisplayName = tbDisplayName.Text;

                Global.Settings.ColorDeltaDT[0, 0] = GetBorderColor(pbColorDeltaDTCold0);
                Global.Settings.ColorDeltaDT[0, 1] = GetBorderColor(pbColorDeltaDTCold1);
                Global.Settings.ColorDeltaDT[0, 2] = GetBorderColor(pbColorDeltaDTCold2);
                Global.Settings.ColorDeltaDT[0, 3] = GetBorderColor(pbColorDeltaDTCold3);
                Global.Settings.ColorDeltaDT[0, 4] = GetBorderColor(pbColorDeltaDTCold4);

                Global.Settings.ColorDeltaDT[1, 0] = GetBorderColor(pbColorDeltaDTHot0);
                Global.Settings.ColorDeltaDT[1, 1] = GetBorderColor(pbColorDeltaDTHot1);
                Global.Settings.ColorDeltaDT[1, 2] = GetBorderColor(pbColorDeltaDTHot2);
                Global.Settings.ColorDeltaDT[1, 3] = GetBorderColor(pbColorDeltaDTHot3);
                Global.Settings.ColorDeltaDT[1, 4] = GetBorderColor(pbColorDeltaDTHot4);

                // A failed parse keeps the stored level, so text such as "abc" in one cold entry
                // leaves that LevelDeltaDT cell as it was.
                Global.Settings.LevelDeltaDT[0, 0] = float.TryParse(nudLevelDeltaDTCold0.Text, out float ldtc0) ? ldtc0 : Global.Settings.LevelDeltaDT[0, 0];
                Global.Settings.LevelDeltaDT[0, 1] = float.TryParse(nudLevelDeltaDTCold1.Text, out float ldtc1) ? ldtc1 : Global.Settings.LevelDeltaDT[0, 1];
                Global.Settings.LevelDeltaDT[0, 2] = float.TryParse(nudLevelDeltaDTCold2.Text, out float ldtc2) ? ldtc2 : Global.Settings.LevelDeltaDT[0, 2];
                Global.Settings.LevelDeltaDT[0, 3] = float.TryParse(nudLevelDeltaDTCold3.Text, out float ldtc3) ? ldtc3 : Global.Settings.LevelDeltaDT[0, 3];
                Global.Settings.LevelDeltaDT[0, 4] = float.TryParse(nudLevelDeltaDTCold4.Text, out float ldtc4) ? ldtc4 : Global.Settings.LevelDeltaDT[0, 4];

                Global.Settings.LevelDeltaDT[1, 0] = float.TryParse(nudLevelDeltaDTHot0.Text, out float ldth0) ? ldth0 : Global.Settings.LevelDeltaDT[1, 0];
                Global.Settings.LevelDeltaDT[1, 1] = float.TryParse(nudLevelDeltaDTHot1.Text, out float ldth1) ? ldth1 : Global.Settings.LevelDeltaDT[1, 1];
                Global.Settings.LevelDeltaDT[1, 2] = float.TryParse(nudLevelDeltaDTHot2.Text, out float ldth2) ? ldth2 : Global.Settings.LevelDeltaDT[1, 2];
                Global.Settings.LevelDeltaDT[1, 3] = float.TryParse(nudLevelDeltaDTHot3.Text, out float ldth3) ? ldth3 : Global.Settings.LevelDeltaDT[1, 3];
                Global.Settings.LevelDeltaDT[1, 4] = float.TryParse(nudLevelDeltaDTHot4.Text, out float ldth4) ? ldth4 : Global.Settings.LevelDeltaDT[1, 4];
                // One checkbox drives both PermDeltaDT and DeltaDT, so both hold the same value
                // after saving.
                Global.Settings.PermDeltaDT = cbDeltaDT.IsChecked;
                Global.Settings.DeltaDT = cbDeltaDT.IsChecked;
                Global.Settings.DeltaDTLines = cbDeltaDTLines.IsChecked;
                #endregion

                #region Recoup
                // The radios are checked in this order, with AutoSave as the fallback when neither
                // of the first two is checked.
                if (rbSaveOnlyIfComment.IsChecked)
                    Global.Settings.SaveMode = Global.SaveModes.SaveOnlyIfComment;
                else if (rbSaveAndAskForComment.IsChecked)
                    Global.Settings.SaveMode = Global.SaveModes.SaveAndAskForComment;
                else
                    Global.Settings.SaveMode = Global.SaveModes.AutoSave;

                // ushort parsing rejects negatives and values above 65535, which leaves the stored
                // value in place.
                if (ushort.TryParse(nudRecoupSuites.Text, out ushort rs)) Global.Settings.RecoupSuites = rs;
                Global.Settings.RecoupInitials = cbRecoupInitials.IsChecked;
                Global.Settings.RecoupIDs = cbRescoupIDs.IsChecked;

                // Each of the four recoup times is parsed on its own; any that fail keep their
                // previous value.
                if (ushort.TryParse(nudRecoupTime1.Text, out ushort rt1)) Global.Settings.RecoupTimes[0] = rt1;
                if (ushort.TryParse(nudRecoupTime2.Text, out ushort rt2)) Global.Settings.RecoupTimes[1] = rt2;
                if (ushort.TryParse(nudRecoupTime3.Text, out ushort rt3)) Global.Settings.RecoupTimes[2] = rt3;
                if (ushort.TryParse(nudRecoupTime4.Text, out ushort rt4)) Global.Settings.RecoupTimes[3] = rt4;

                Global.Settings.ShowRecoup = cbShowRecoup.IsChecked;
                if (int.TryParse(nudRecoupIdx.Text, out int ri)) Global.Settings.RecoupIdx = ri;
                Global.Settings.CustomRecoupSound = tbCustomRecoupSound.Text;
                #endregion

                #region Features
                Global.Settings.Sound = cbSound.IsChecked;
                Global.Settings.Show00Bars = cb00Bars.IsChecked;
                Global.Settings.PiercePattern = cbMultiPat.IsChecked;
                Global.Settings.CenterBarGraph = cbCenterBarGraph.IsChecked;
                Global.Settings.DTLines = cbDTLines.IsChecked;
                // Stored as SI, the inverse of the English units box.
                Global.Settings.SI = !cbEnglishUnits.IsChecked;
                Global.Settings.ScanNCM = cbScanNCM.IsChecked;
                Global.Settings.ScanChart = cbScanChart.IsChecked;
                Global.Settings.ScanSideBySide = cbScanSidebySide.IsChecked;
                Global.Settings.DoubleEscape = cbDoubleEscape.IsChecked;
                Global.Settings.DistanceOnScan = cbDistanceOnScan.IsChecked;
                // The beep is saved as on only when its box is checked and also enabled. Turning
                // off distance-on-scan therefore saves the beep as off, even if its box is still
                // checked.
                Global.Settings.ScanDistanceBeep = cbScanDistanceBeep.IsChecked && cbScanDistanceBeep.IsEnabled;
                Global.Settings.ClipOnOverlay = cbClipOnOverlay.IsChecked;
                Global.Settings.PermYoungbloodArea = cbYoungblood.IsChecked;
                Global.Settings.PermScanToolTips = cbScanToolTips.IsChecked;
                // Both PermScanToolTips and ScanToolTips take the checkbox value.
                Global.Settings.ScanToolTips = cbScanToolTips.IsChecked;
                Global.Settings.ScanStats = cbScanStats.IsChecked;
                Global.Settings.Logging = cbLogging.IsChecked;
                Global.Settings.TraceLogging = cbTraceLogging.IsChecked;
                Global.Settings.ShowStats = cbShowStats.IsChecked;
                Global.Settings.NCMPeakHold = cbNCMPeakHold.IsChecked;
                Global.Settings.NCMTones = cbNCMTones.IsChecked;
                Global.Settings.AutoFossa = cbAutoFossa.IsChecked;

                // Same index mapping as in LoadSettings: P1 to P4 go to 0 to 3, and N1 to N4 go to
                // 7 down to 4.
                Global.Settings.PearsonColors[0] = GetBorderColor(pbColorPearsonP1);
                Global.Settings.PearsonColors[1] = GetBorderColor(pbColorPearsonP2);
                Global.Settings.PearsonColors[2] = GetBorderColor(pbColorPearsonP3);
                Global.Settings.PearsonColors[3] = GetBorderColor(pbColorPearsonP4);
                Global.Settings.PearsonColors[7] = GetBorderColor(pbColorPearsonN1);
                Global.Settings.PearsonColors[6] = GetBorderColor(pbColorPearsonN2);
                Global.Settings.PearsonColors[5] = GetBorderColor(pbColorPearsonN3);
                Global.Settings.PearsonColors[4] = GetBorderColor(pbColorPearsonN4);

                if (double.TryParse(nudPearsonP1.Text, out double psp1)) Global.Settings.PearsonLevels[0] = psp1;
                if (double.TryParse(nudPearsonP2.Text, out double psp2)) Global.Settings.PearsonLevels[1] = psp2;
                if (double.TryParse(nudPearsonP3.Text, out double psp3)) Global.Settings.PearsonLevels[2] = psp3;
                if (double.TryParse(nudPearsonN1.Text, out double psn1)) Global.Settings.PearsonLevels[6] = psn1;
                if (double.TryParse(nudPearsonN2.Text, out double psn2)) Global.Settings.PearsonLevels[5] = psn2;
                if (double.TryParse(nudPearsonN3.Text, out double psn3)) Global.Settings.PearsonLevels[4] = psn3;
                if (int.TryParse(nudPearsonAlpha.Text, out int psa)) Global.Settings.PearsonAlpha = psa;

                Global.Settings.ImageSaveLocation = tbImageSaveLocation.Text;
                Global.Settings.SaveImageAsPng = rbImagePng.IsChecked;

                // The entries hold Fahrenheit when English units are checked, so they are
                // converted back with C = (F − 32) × 5/9; for example, 98.6 becomes 37.0. A failed
                // parse falls back to the stored Celsius value, which needs no conversion.
                float hiLo, hiHi, dtLo, dtHi;
                if (float.TryParse(nudHilightLow.Text, out hiLo))
                {
                    if (cbEnglishUnits.IsChecked) hiLo = (float)((hiLo - 32.0) * 5.0 / 9.0);
                }
                else hiLo = Global.Settings.HighlightLow;
                if (float.TryParse(nudHilightHigh.Text, out hiHi))
                {
                    if (cbEnglishUnits.IsChecked) hiHi = (float)((hiHi - 32.0) * 5.0 / 9.0);
                }
                else hiHi = Global.Settings.HighlightHigh;
                if (float.TryParse(nudDTMin.Text, out dtLo))
                {
                    if (cbEnglishUnits.IsChecked) dtLo = (float)((dtLo - 32.0) * 5.0 / 9.0);
                }
                else dtLo = Global.Settings.DTMinSet;
                if (float.TryParse(nudDTMax.Text, out dtHi))
                {
                    if (cbEnglishUnits.IsChecked) dtHi = (float)((dtHi - 32.0) * 5.0 / 9.0);
                }
                else dtHi = Global.Settings.DTMaxSet;
                // Reversed bounds are swapped, so a low of 40 and a high of 30 are saved as 30 and
                // 40.
                if (hiLo > hiHi) (hiLo, hiHi) = (hiHi, hiLo);
                if (dtLo > dtHi) (dtLo, dtHi) = (dtHi, dtLo);
                // A DeltaDT range narrower than 0.01 degree is replaced by the stored range, and
                // if that is also too narrow, by 30 to 38. For example, a min and max both entered
                // as 35 fall back to DTMinSet and DTMaxSet.
                if (dtHi - dtLo < 0.01f) { dtLo = Global.Settings.DTMinSet; dtHi = Global.Settings.DTMaxSet; }
                if (dtHi - dtLo < 0.01f) { dtLo = 30.0f; dtHi = 38.0f; }
                Global.Settings.HighlightLow = hiLo;
                Global.Settings.HighlightHigh = hiHi;
                Global.Settings.DTMinSet = dtLo;
                Global.Settings.DTMaxSet = dtHi;
                // The current DTMin and DTMax are reset to the saved range as well.
                Global.Settings.DTMin = dtLo;
                Global.Settings.DTMax = dtHi;
                #endregion

                #region Home Screen
                // Index -1 means nothing is picked and leaves HomeScreenView unchanged.
                if (cbHomeScreen.SelectedIndex >= 0)
                    Global.Settings.HomeScreenView = (ViewType)cbHomeScreen.SelectedIndex;
                // Scales are clamped to ScaleMin..ScaleMax and history weeks to
                // MinHistoryWeeks..MaxHistoryWeeks.
                if (double.TryParse(nud8WeekScale.Text, out double weekScale)) Global.Settings.EightWeekScale = Math.Clamp(weekScale, Global.Settings.ScaleMin, Global.Settings.ScaleMax);
                if (int.TryParse(nudHistoryWeeks.Text, out int histWeeks)) Global.Settings.HistoryWeeks = Math.Clamp(histWeeks, Global.Settings.MinHistoryWeeks, Global.Settings.MaxHistoryWeeks);
                if (double.TryParse(nudRecoupScale.Text, out double recoupScale)) Global.Settings.RecoupScale = Math.Clamp(recoupScale, Global.Settings.ScaleMin, Global.Settings.ScaleMax);
                if (double.TryParse(nudLabelScale.Text, out double labelScale)) Global.Settings.LabelScale = Math.Clamp(labelScale, Global.Settings.ScaleMin, Global.Settings.ScaleMax);
                if (int.TryParse(nudHomeScreenColumns.Text, out int hsCols)) Global.Settings.HomeScreenColumns = Math.Max(1, hsCols);
                // Grid sizes are at least 1. After rows and columns are set, the cap below divides
                // 20 by the row count, so 5 rows with 6 columns become 5 rows with 4 columns, and
                // columns never drop below 1.
                if (int.TryParse(nudHomeScreenRows.Text, out int hsRows)) Global.Settings.HomeScreenRows = Math.Max(1, hsRows);
                // Limit the home screen grid to 20 cells by reducing columns.
                if (Global.Settings.HomeScreenRows * Global.Settings.HomeScreenColumns > 20)
                    Global.Settings.HomeScreenColumns = Math.Max(1, 20 / Global.Settings.HomeScreenRows);
                if (int.TryParse(nudPrintHistoryColumns.Text, out int phCols)) Global.Settings.PrintHistoryColumns = Math.Max(1, phCols);
                if (int.TryParse(nudPrintHistoryRows.Text, out int phRows)) Global.Settings.PrintHistoryRows = Math.Max(1, phRows);
                #endregion

                #region Email
                // If no email radio is checked, EmailDefault is left as it was.
                if (rbEmailDisabled.IsChecked) Global.Settings.EmailDefault = 0;
                else if (rbEmailPrintDefault.IsChecked) Global.Settings.EmailDefault = 1;
                else if (rbEmailifSaved.IsChecked) Global.Settings.EmailDefault = 2;
                else if (rbEmailDefault.IsChecked) Global.Settings.EmailDefault = 3;
                #endregion
                // The detail font is rebuilt from the example label's family name and size, which
                // is where a size picked in OnDetailFontClicked takes effect.
                Global.Settings.DetailFont = new SKFont(
                    SKTypeface.FromFamilyName(lDetailFontExample.FontFamily),
                    (float)lDetailFontExample.FontSize);
                #region ROM
                // The serial port text is parsed only when it looks like "Description (port)"; the
                // bare saved name shown at load has no ')' and leaves the port unchanged.
                if (cbROMPort.SelectedItem != null)
                {
                    if (cbROMPort.SelectedItem.ToString()?.Contains(')') ?? false)
                    {
                        try
                        {
                            string l = cbROMPort.SelectedItem.ToString();
                            // Takes the port name between the last "(" and the last ")". For
                            // example, "USB Serial (COM7)" gives COM7 and "Serial port
                            // (/dev/ttyUSB0)" gives /dev/ttyUSB0. A ")" before the last "(" throws
                            // on the bad range, and the catch below keeps the old port.
                            string port = l[(l.LastIndexOf('(') + 1)..l.LastIndexOf(')')];
                            // An empty name between the brackets, as in "Port ()", leaves both the
                            // serial port and the BLE device unchanged.
                            if (port != "")
                            {
                                // Choosing a port clears the BLE device; the block below puts a
                                // BLE device back only when one is ticked.
                                ROMCalInterface.SerialPort = port;
                                ROMCalInterface.BLEDevice = "";
                            }
                        }
                        catch { }
                    }
                }
                // A selected BLE device takes precedence over the serial port.
                if (!string.IsNullOrEmpty(_selectedBLEDevice))
                {
                    ROMCalInterface.BLEDevice = _selectedBLEDevice;
                    ROMCalInterface.SerialPort = "";
                }

                // Called on every OK, after the port or device has been assigned, whether or not
                // the procedures changed.
                ROMCalInterface.SaveROMCalibrations();
                if (_romProceduresChanged)
                {
                    // The global list is replaced by the picker's items in their current order.
                    Global.Settings.ROM_C_Ps.Clear();
                    foreach (ROMItem i in _selectedROMItems)
                    {
                        Global.Settings.ROM_C_Ps.Add(i.Proc);
                    }
                    // Persist the selected procedures, in order, to the API.
                    var romSettings = new List<RomSettingsCP>();
                    for (int i = 0; i < Global.Settings.ROM_C_Ps.Count; i++)
                    {
                        // Each entry pairs the procedure and guideline IDs with the item's
                        // position, so three procedures go out with order 0, 1 and 2.
                        romSettings.Add(new RomSettingsCP(
                            Global.Settings.ROM_C_Ps[i].rom_p_dID,
                            Global.Settings.ROM_C_Ps[i].rom_gID,
                            i));
                    }
                    // This is the only step of the save that waits on the API, and it runs only
                    // when the procedure lists changed.
                    await Global.API.SaveRomSettings(romSettings);
                }
                #endregion
            });
        }

        /// <summary>
        /// Puts an SKColor, whose components are 0 to 255, onto the border's background as a MAUI
        /// color. The background is where every color setting in this dialog is held while editing.
        /// </summary>
        private static void SetBorderColor(Border border, SKColor c)
        {
            Safe(nameof(Setup), async () =>
            {
                border.BackgroundColor = Color.FromRgba(c.Red, c.Green, c.Blue, c.Alpha);
            });
        }

        /// <summary>
        /// Reads a border's background back as an SKColor. MAUI stores components as 0 to 1 floats,
        /// and multiplying by 255 then casting truncates, so 0.5 becomes 127.
        /// </summary>
        private static SKColor GetBorderColor(Border border)
        {
            var c = border.BackgroundColor;
            return new SKColor((byte)(c.Red * 255),
                               (byte)(c.Green * 255),
                               (byte)(c.Blue * 255),
                               (byte)(c.Alpha * 255));
        }

        // ==================================================================
        // Color picker wiring: a tapped border becomes the picker's target.
        // ==================================================================
        private void OnColorTapped(object? sender, TappedEventArgs e)
        {
            // Each of the three color picker views edits whichever border was last tapped for it.
            // This handler targets the first picker; OnColorTapped2 and OnColorTapped3 target the
            // second and third.
            Safe(GetType().Name, async () =>
            {
                if (sender is not Border b) return;
                colorPickerView.SetTarget(b);
            });
        }

        private void OnColorTapped2(object? sender, TappedEventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                if (sender is not Border b) return;
                colorPickerView2.SetTarget(b);
            });
        }
        private void OnColorTapped3(object? sender, TappedEventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                if (sender is not Border b) return;
                colorPickerView3.SetTarget(b);
            });
        }
        private void OnDeltaDTChanged(object? sender, CheckedChangedEventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                UpdateDeltaDTEnabled();
            });
        }

        /// <summary>
        /// One checkbox gates all ten DeltaDT color borders and all ten level entries together.
        /// </summary>
        private void UpdateDeltaDTEnabled()
        {
            Safe(GetType().Name, async () =>
            {
                bool enable = cbDeltaDT.IsChecked;
                Border[] borders = { pbColorDeltaDTCold0, pbColorDeltaDTCold1, pbColorDeltaDTCold2, pbColorDeltaDTCold3, pbColorDeltaDTCold4,
                              pbColorDeltaDTHot0, pbColorDeltaDTHot1, pbColorDeltaDTHot2, pbColorDeltaDTHot3, pbColorDeltaDTHot4 };
                Entry[] entries = { nudLevelDeltaDTCold0, nudLevelDeltaDTCold1, nudLevelDeltaDTCold2, nudLevelDeltaDTCold3, nudLevelDeltaDTCold4,
                              nudLevelDeltaDTHot0, nudLevelDeltaDTHot1, nudLevelDeltaDTHot2, nudLevelDeltaDTHot3, nudLevelDeltaDTHot4 };
                foreach (var b in borders) b.IsEnabled = enable;
                foreach (var e in entries) e.IsEnabled = enable;
            });
        }

        private void OnScanCheckChanged(object? sender, CheckedChangedEventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Side-by-side is enabled only when both chart and NCM are checked, and it is
                // unchecked whenever it becomes disabled.
                cbScanSidebySide.IsEnabled = cbScanChart.IsChecked && cbScanNCM.IsChecked;
                if (!cbScanSidebySide.IsEnabled) cbScanSidebySide.IsChecked = false;
            });
        }

        /// <summary>
        /// Only enables or disables the beep box and keeps its checked state; SaveSettings saves
        /// the beep as off while the box is disabled.
        /// </summary>
        private void OnDistanceOnScanChanged(object? sender, CheckedChangedEventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                cbScanDistanceBeep.IsEnabled = cbDistanceOnScan.IsChecked;
            });
        }
        // ==================================================================
        // English/Metric conversions (highlight + DeltaDT min/max)
        // ==================================================================
        private void OnEnglishUnitsChanged(object sender, CheckedChangedEventArgs e)
        {
            // Converts the four temperature entries when the box changes. The comparison with
            // _inEnglish skips conversion when the box is set to the unit already shown.
            Safe(GetType().Name, async () =>
            {
                bool toF = cbEnglishUnits.IsChecked;
                if (toF == _inEnglish) return;
                _inEnglish = toF;
                ConvertEntry(nudHilightLow, toF);
                ConvertEntry(nudHilightHigh, toF);
                ConvertEntry(nudDTMin, toF);
                ConvertEntry(nudDTMax, toF);
            });
        }
        private void OnEmailSettingChanged(object? sender, CheckedChangedEventArgs e)
        {
            // Writes EmailDefault straight into Global.Settings on each radio change, before OK is
            // pressed; SaveSettings writes the same codes again.
            Safe(GetType().Name, async () =>
            {
                if (rbEmailDisabled.IsChecked) Global.Settings.EmailDefault = 0;
                if (rbEmailPrintDefault.IsChecked) Global.Settings.EmailDefault = 1;
                if (rbEmailifSaved.IsChecked) Global.Settings.EmailDefault = 2;
                if (rbEmailDefault.IsChecked) Global.Settings.EmailDefault = 3;
            });
        }

        // ==================================================================
        // File-picker / save dialog buttons
        // ==================================================================
        private async void OnEmailServerSettingsClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                await Global.AlertPage.ShowPopupAsync(new EmailSettingsPopup());
            });
        }

        private async void OnUploadLogoClicked(object sender, EventArgs e)
        {
        }

        private void OnReSyncClicked(object sender, EventArgs e)
        {
            // Marks a re-sync and then runs the normal OK path, so validation, save and close all
            // apply. The constructor hides this button.
            Safe(GetType().Name, async () =>
            {
                Global.Settings.DoReSync = true;
                OnOkClicked(sender, e);
            });
        }

        private async void OnBrowseSoundClicked(object sender, EventArgs e)
        {
            // FilePicker returns null when the user cancels, which leaves the current sound path
            // as it is.
            Safe(GetType().Name, async () =>
            {
                var file = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Select Sound File",
                });
                if (file != null) tbCustomRecoupSound.Text = file.FullPath;
            });
        }

        private async void OnImageSaveBrowseClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Starts the folder picker at the current location, and an unsuccessful pick
                // leaves the text unchanged. ValidateRequired later checks that a non-empty folder
                // exists.
                var result = await FolderPicker.PickAsync(tbImageSaveLocation.Text, CancellationToken.None);
                if (result.IsSuccessful) tbImageSaveLocation.Text = result.Folder.Path;
            });
        }

        private async void OnDetailFontClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // With no AlertPage there is no prompt and result is null, which fails the parse.
                // Only sizes strictly between 4 and 100 are taken, so 12 is accepted while 4 or
                // 100 is ignored. The size reaches the settings only when SaveSettings runs.
                string result = await (Global.AlertPage?.DisplayPromptAsync(
                    "Detail Font", "Font size:",
                    initialValue: lDetailFontExample.FontSize.ToString("0"))
                    ?? Task.FromResult<string>(null!));
                if (double.TryParse(result, out double size) && size > 4 && size < 100)
                    lDetailFontExample.FontSize = size;
            });
        }

        private void StartScannerTimer()
        {
            Safe(GetType().Name, async () =>
            {
                // A new dispatcher timer is created each time, and its ticks run on the dispatcher
                // every 500 ms.
                _scannerTimer = Dispatcher.CreateTimer();
                _scannerTimer.Interval = TimeSpan.FromMilliseconds(500);
                _scannerTimer.Tick -= OnScannerTimerTick;
                _scannerTimer.Tick += OnScannerTimerTick;
                _scannerTimer.Start();
            });
        }

        private void StopScannerTimer()
        {
            Safe(GetType().Name, async () =>
            {
                // The null-conditional call lets closing work even if the timer was never created.
                _scannerTimer?.Stop();
                _scannerTimer = null;
            });
        }

        private void OnScannerTimerTick(object? sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // When Scanner.UpdateScanners returns true, the scanner cards are rebuilt. Every
                // tick then calls ReadAll on each scanner in Global.Scanners.
                bool b = Scanner.UpdateScanners();
                if (b) UpdateScanners();
                for (int i = 0; i < Global.Scanners.Count; i++)
                {
                    Global.Scanners[i].ReadAll();
                }
            });
        }
        private void UpdateScanners()
        {
            // Rebuilds one card per scanner with its serial and error state, calibration dates, SF
            // and OS values, and buttons. Every card gets Adjust Calibration; only SerialScanner
            // cards also show the port with Edit and Remove.
            Safe(GetType().Name, async () =>
            {
                pScanners.Children.Clear();
                for (int i = 0; i < Global.Scanners.Count; i++)
                {
                    // Copies the loop index, so each button's handler keeps the index of its own
                    // scanner.
                    int idx = i;
                    var s = Global.Scanners[i];
                    // Only the first card can be hidden: it is hidden when that scanner is an
                    // HIDScanner that is not attached. Every other card is visible.
                    bool isVisible = i == 0 && s is HIDScanner hid ? hid._isAttached : true;
                    var border = new Microsoft.Maui.Controls.Border
                    {
                        IsVisible = isVisible,
                        Stroke = Microsoft.Maui.Graphics.Colors.Gray,
                        StrokeThickness = 1,
                        Padding = 8,
                        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#252525"),
                        Margin = new Microsoft.Maui.Thickness(0, 0, 0, 4)
                    };

                    var grid = new VerticalStackLayout { Spacing = 4 };
                    // The :d format prints the short date of the current culture.
                    string cal = $"Calibrated {s.LastCal:d}";
                    // The second line appears only when AdjustedCal returns true.
                    if (s.AdjustedCal()) cal += $"\nAdjusted Calibration {s.adjTime:d}";
                    grid.Children.Add(new Label
                    {
                        Text = $"Scanner #{s.Serial}{s.ErrorState}",
                        TextColor = Microsoft.Maui.Graphics.Colors.White,
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold
                    });
                    grid.Children.Add(new Label
                    {
                        Text = cal,
                        TextColor = Microsoft.Maui.Graphics.Colors.LightGray,
                        FontSize = 12
                    });
                    grid.Children.Add(new Label
                    {
                        Text = $"SF0: {s.sf[0]}  SF2: {s.sf[2]}  OS0: {s.os[0]}  OS1: {s.os[1]}  OS2: {s.os[2]}",
                        TextColor = Microsoft.Maui.Graphics.Colors.LightGray,
                        FontSize = 11
                    });

                    var buttonRow = new HorizontalStackLayout { Spacing = 8 };

                    var btnAdjust = new Button
                    {
                        Text = "Adjust Calibration",
                        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#2D2D2D"),
                        TextColor = Microsoft.Maui.Graphics.Colors.White
                    };
                    // Passes the list index, so the handler must run while Global.Scanners still
                    // has the order used to draw these cards; every change below redraws them.
                    btnAdjust.Clicked += (s, e) => OnAdjustCalibrationClicked(idx);
                    buttonRow.Children.Add(btnAdjust);

                    // OnSerialScannerEditClicked casts its scanner to SerialScanner, so Edit and
                    // Remove are added only in this branch.
                    if (s is SerialScanner ss)
                    {
                        grid.Children.Add(new Label
                        {
                            Text = ss.PortName,
                            TextColor = Microsoft.Maui.Graphics.Colors.LightGray,
                            FontSize = 11
                        });

                        var btnEdit = new Button
                        {
                            Text = "Edit",
                            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#2D2D2D"),
                            TextColor = Microsoft.Maui.Graphics.Colors.White
                        };
                        btnEdit.Clicked += (s, e) => OnSerialScannerEditClicked(idx);
                        buttonRow.Children.Add(btnEdit);

                        var btnRemove = new Button
                        {
                            Text = "Remove",
                            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#b71c1c"),
                            TextColor = Microsoft.Maui.Graphics.Colors.White
                        };
                        btnRemove.Clicked += (s, e) => OnSerialScannerRemoveClicked(idx);
                        buttonRow.Children.Add(btnRemove);
                    }

                    grid.Children.Add(buttonRow);
                    border.Content = grid;
                    pScanners.Children.Add(border);
                }
            });
        }

        /// <summary>
        /// After a warning, edits SF0, SF2 and OS0 to OS2 in a popup and applies them to the live
        /// scanner. Each value is stored as a difference from its base value, keyed by serial; for
        /// example, a base OS1 of 100 and a new OS1 of 103 stores 3 under the scanner's OS1Adj key.
        /// The adjustment time is saved too, and the cards are rebuilt.
        /// </summary>
        private async void OnAdjustCalibrationClicked(int scannerIdx)
        {
            Safe(GetType().Name, async () =>
            {
                // Without an AlertPage the warning counts as declined, and nothing changes.
                if (!await (Global.AlertPage?.DisplayAlertAsync("Warning",
                    "This may seriously change the way that your scanner processes thermal data.",
                    "OK", "Cancel") ?? Task.FromResult(false))) return;

                var popup = new AdjustCalibrationPopup(
                    $"Adjust Calibration for scanner #{Global.Scanners[scannerIdx].Serial}", scannerIdx);
                await Global.AlertPage.ShowPopupAsync(popup);
                if (!popup.Accepted) return;

                Global.Scanners[scannerIdx].sf[0] = popup.SF0;
                Global.Scanners[scannerIdx].sf[2] = popup.SF2;
                Global.Scanners[scannerIdx].os[0] = popup.OS0;
                Global.Scanners[scannerIdx].os[1] = popup.OS1;
                Global.Scanners[scannerIdx].os[2] = popup.OS2;

                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "SF0Adj",
                    (Global.Scanners[scannerIdx].sf[0] - Global.Scanners[scannerIdx].basesf[0]).ToString());
                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "SF2Adj",
                    (Global.Scanners[scannerIdx].sf[2] - Global.Scanners[scannerIdx].basesf[2]).ToString());
                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "OS0Adj",
                    (Global.Scanners[scannerIdx].os[0] - Global.Scanners[scannerIdx].baseos[0]).ToString());
                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "OS1Adj",
                    (Global.Scanners[scannerIdx].os[1] - Global.Scanners[scannerIdx].baseos[1]).ToString());
                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "OS2Adj",
                    (Global.Scanners[scannerIdx].os[2] - Global.Scanners[scannerIdx].baseos[2]).ToString());
                // Stores the adjustment time as text in the current culture's format. Setting
                // adjTime below lets the card's "Adjusted Calibration" date update in the rebuild.
                DBSQLite.SetSetting(
                    "Scanner" + Global.Scanners[scannerIdx].Serial + "AdjDateTime",
                    System.DateTime.Now.ToString());
                Global.Scanners[scannerIdx].adjTime = System.DateTime.Now;
                UpdateScanners();
            });
        }

        /// <summary>
        /// After confirmation, removes the scanner's record by serial, drops it from
        /// Global.Scanners and rebuilds the cards, so every button's index matches the shorter
        /// list.
        /// </summary>
        private async void OnSerialScannerRemoveClicked(int scannerIdx)
        {
            Safe(GetType().Name, async () =>
            {
                if (!await (Global.AlertPage?.DisplayAlertAsync("Confirmation",
                    "Are you sure you want to remove this scanner?",
                    "Yes", "No") ?? Task.FromResult(false))) return;
                // The serial is read before RemoveAt, which shifts later scanners down by one
                // index.
                Scanner.RemoveSerialScanner(Global.Scanners[scannerIdx].Serial);
                Global.Scanners.RemoveAt(scannerIdx);
                UpdateScanners();
            });
        }

        private async void OnSerialScannerEditClicked(int scannerIdx)
        {
            // Has three outcomes after the popup. A serial used by another scanner is rejected. A
            // new serial replaces this scanner with a freshly loaded one. A new port on the same
            // serial is tried and reverted to the old port if it does not open.
            Safe(GetType().Name, async () =>
            {
                var ss = (SerialScanner)Global.Scanners[scannerIdx];
                var popup = new AddEditSerialScannerPopup("Edit Scanner", scannerIdx,
                    ss.Serial, ss.PortName);
                await Global.AlertPage.ShowPopupAsync(popup);
                if (!popup.Accepted) return;

                // Checks every other scanner and skips this index, so keeping the same serial is
                // not a duplicate.
                bool dup = false;
                for (int i = 0; i < Global.Scanners.Count; i++)
                {
                    if (i == scannerIdx) continue;
                    if (Global.Scanners[i].Serial == (long)popup.Serial) dup = true;
                }
                if (dup)
                {
                    await (Global.AlertPage?.DisplayAlertAsync("Error", "Duplicate Scanner.", "OK") ?? Task.CompletedTask);
                    return;
                }
                if (popup.Serial != ss.Serial)
                {
                    // Another serial is another unit: it takes this one's place as Add adds it, and
                    // this one's record goes.
                    Scanner.AddSerialScanner(popup.Serial, popup.PortName);
                    // Loaded after AddSerialScanner, so the record for the new serial exists. If
                    // it cannot be loaded, the record just added is removed and the old scanner
                    // stays in place.
                    SerialScanner ns = SerialScanner.LoadScanner(popup.Serial);
                    if (ns == null)
                    {
                        await (Global.AlertPage?.DisplayAlertAsync("Error",
                            $"Scanner #{popup.Serial} not found in database.", "OK") ?? Task.CompletedTask);
                        Scanner.RemoveSerialScanner(popup.Serial);
                        return;
                    }
                    // The old scanner is closed and its record removed only after the new one has
                    // loaded. The new one is then opened and takes the same list index.
                    ss.Close();
                    Scanner.RemoveSerialScanner(ss.Serial);
                    ns.Open();
                    Global.Scanners[scannerIdx] = ns;
                    UpdateScanners();
                    return;
                }
                if (popup.PortName != ss.PortName)
                {
                    // Kept so the scanner can go back to its old port if the new one does not
                    // open.
                    string oldPort = ss.PortName;
                    ss.PortName = popup.PortName;
                    ss.Open();
                    if (!ss.IsOpen)
                    {
                        await (Global.AlertPage?.DisplayAlertAsync("Error",
                            "Error opening " + popup.PortName + ". Using old port.", "OK") ?? Task.CompletedTask);
                        ss.PortName = oldPort;
                        // Reopens on the old port; AddSerialScanner is called only in the success
                        // branch below.
                        ss.Open();
                    }
                    else
                    {
                        // Records the serial with the new port through AddSerialScanner, only
                        // after the port has opened.
                        Scanner.AddSerialScanner(ss.Serial, popup.PortName);
                    }
                }
                UpdateScanners();
            });
        }

        private async void OnAddSerialScannerClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Passes -1 as the scanner index, with 30000 and an empty port as the starting
                // serial and port.
                var popup = new AddEditSerialScannerPopup("Add Scanner", -1, 30000, "");
                await Global.AlertPage.ShowPopupAsync(popup);
                if (!popup.Accepted) return;
                if (Global.Scanners.Any(s => s.Serial == (long)popup.Serial))
                {
                    await (Global.AlertPage?.DisplayAlertAsync("Error", "Duplicate Scanner.", "OK") ?? Task.CompletedTask);
                    return;
                }
                // The record is written first because LoadScanner reads the scanner back by
                // serial. Each failure after this removes the record again, so Global.Scanners
                // gains only a scanner that both loads and opens.
                Scanner.AddSerialScanner(popup.Serial, popup.PortName);
                SerialScanner ss = SerialScanner.LoadScanner(popup.Serial);
                if (ss == null)
                {
                    await (Global.AlertPage?.DisplayAlertAsync("Error",
                        $"Scanner #{popup.Serial} not found in database.", "OK") ?? Task.CompletedTask);
                    Scanner.RemoveSerialScanner(popup.Serial);
                    return;
                }
                ss.Open();
                if (!ss.IsOpen)
                {
                    await (Global.AlertPage?.DisplayAlertAsync("Error",
                        "Error opening " + popup.PortName + ".", "OK") ?? Task.CompletedTask);
                    Scanner.RemoveSerialScanner(popup.Serial);
                    return;
                }
                Global.Scanners.Add(ss);
                UpdateScanners();
            });
        }

        public static void RunProcess(string Name)
        {
            // Hands the name to the operating system shell with UseShellExecute, so a program,
            // console file, shell target or web address opens with whatever handles it. The
            // Process object is disposed after Start, which does not end the started process.
            Safe(nameof(Setup), async () =>
            {
                using Process p = new Process();
                p.StartInfo.FileName = Name;
                p.StartInfo.UseShellExecute = true;
                p.Start();
            });
        }

        /// <summary>
        /// This and the two handlers below pass a fixed target to RunProcess and do not wait for
        /// the result.
        /// </summary>
        private void OnDeviceManagerClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                RunProcess("devmgmt.msc");
            });
        }

        private void OnDevicesAndPrintersClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                RunProcess("shell:::{A8A91A66-3A7D-4424-8D24-04E180695C7A}");
            });
        }

        private void OnSupportClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                RunProcess("https://secure.logmeinrescue.com/Customer/Download.aspx?EntryID=YOUR_ENTRY_ID");
            });
        }
        // ==================================================================
        // ROM panel
        // ==================================================================
        // -------- ROM procedure picker (ObservableCollection + CollectionView) --------
        private class ROMItem
        {
            /// <summary>
            /// A guideline and procedure ID pair. The picker lists hold their own ROM_C_P
            /// instances, and SaveSettings puts these instances into Global.Settings.ROM_C_Ps.
            /// </summary>
            public ROM_C_P Proc { get; set; } = new ROM_C_P();
            /// <summary>
            /// Text from ProcedureName, shown by both picker lists.
            /// </summary>
            public string DisplayName { get; set; } = "";
        }

        private void UpdateROMSelectedProcedures()
        {
            // Copies the saved procedures into new ROMItems, so edits in the lists do not change
            // Global.Settings.ROM_C_Ps until save. It then fills the guideline filter with "All
            // Guidelines" plus every guideline name and rebuilds the available list.
            Safe(GetType().Name, async () =>
            {
                _selectedROMItems.Clear();
                foreach (ROM_C_P proc in Global.Settings.ROM_C_Ps)
                {
                    var item = new ROMItem { Proc = new ROM_C_P { rom_gID = proc.rom_gID, rom_p_dID = proc.rom_p_dID } };
                    item.DisplayName = ProcedureName(item.Proc);
                    _selectedROMItems.Add(item);
                }
                // Assigned after filling; because the collection is observable, later adds,
                // removes and moves show without reassigning.
                lbROMSelectedProcedures.ItemsSource = _selectedROMItems;

                cbROMGuidelines.Items.Clear();
                cbROMGuidelines.Items.Add("All Guidelines");
                foreach (ROM_G rom_g in Global.Settings.ROM_Gs.Values)
                {
                    cbROMGuidelines.Items.Add(rom_g.guidelineName);
                }
                // Index 0 is "All Guidelines", which UpdateROMProcedures treats as no filter.
                cbROMGuidelines.SelectedIndex = 0;
                UpdateROMProcedures();
            });
        }

        private void UpdateROMProcedures()
        {
            // Offers every guideline and procedure pair not already selected, limited to the
            // picked guideline name when there is one, and to pairs for which GetROMTests returns
            // true. For example, 2 guidelines and 3 procedures give 6 candidate pairs; with the
            // filter on the first guideline and one of its pairs selected, at most 2 remain.
            Safe(GetType().Name, async () =>
            {
                _availableROMItems.Clear();
                foreach (Guid guide in Global.Settings.ROM_Gs.Keys)
                {
                    foreach (Guid proc in Global.Settings.ROM_P_Ds.Keys)
                    {
                        if (_selectedROMItems.Any(x => x.Proc.rom_gID == guide && x.Proc.rom_p_dID == proc))
                            continue;
                        if (cbROMGuidelines.SelectedIndex > 0)
                        {
                            // The filter compares names, so guidelines that share a name are
                            // listed together.
                            string s = cbROMGuidelines.SelectedItem?.ToString() ?? "";
                            if (Global.Settings.ROM_Gs[guide].guidelineName != s) continue;
                        }
                        if (GetROMTests(proc, guide, out _, out _))
                        {
                            var item = new ROMItem { Proc = new ROM_C_P { rom_gID = guide, rom_p_dID = proc } };
                            item.DisplayName = ProcedureName(item.Proc);
                            _availableROMItems.Add(item);
                        }
                    }
                }
                lbROMProcedures.ItemsSource = _availableROMItems;
            });
        }

        /// <summary>
        /// Builds "guideline procedure" text. Both IDs must be keys in ROM_Gs and ROM_P_Ds, or the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private static string ProcedureName(ROM_C_P proc)
        {
            return Global.Settings.ROM_Gs[proc.rom_gID].guidelineName + " " +
                   Global.Settings.ROM_P_Ds[proc.rom_p_dID].procedureName;
        }

        private void OnROMGuidelinesChanged(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () => UpdateROMProcedures());
        }

        private void OnROMSelectedChanged(object? sender, SelectionChangedEventArgs e)
        {
        }

        private void OnROMProcedureAddClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Moves the highlighted available item to the end of the selected list; with no
                // available item selected nothing happens.
                if (lbROMProcedures.SelectedItem is ROMItem item)
                {
                    _romProceduresChanged = true;
                    _selectedROMItems.Add(item);
                    _availableROMItems.Remove(item);
                }
            });
        }

        private void OnROMProcedureRemoveClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Removes the selected item and rebuilds the available list, so the item comes
                // back in its dictionary position, and only if the current filter admits it.
                if (lbROMSelectedProcedures.SelectedItem is ROMItem item)
                {
                    _romProceduresChanged = true;
                    _selectedROMItems.Remove(item);
                    UpdateROMProcedures();
                }
            });
        }

        private void OnROMProcedureAddAllClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Appends only the items currently listed after the guideline filter; procedures
                // under other guidelines stay unselected.
                _romProceduresChanged = true;
                foreach (ROMItem item in _availableROMItems.ToList())
                    _selectedROMItems.Add(item);
                _availableROMItems.Clear();
            });
        }

        private void OnROMProcedureRemoveAllClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Clears all picks; the rebuild then lists every pair that passes the filter and
                // GetROMTests.
                _romProceduresChanged = true;
                _selectedROMItems.Clear();
                UpdateROMProcedures();
            });
        }

        private void OnROMProcedureMoveUpClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // With no selection the cast gives null and IndexOf returns -1, which the check
                // below rejects, as it does the first item.
                int i = _selectedROMItems.IndexOf((ROMItem)lbROMSelectedProcedures.SelectedItem);
                if (i <= 0) return;
                _romProceduresChanged = true;
                ROMItem item = _selectedROMItems[i];
                _selectedROMItems.RemoveAt(i);
                _selectedROMItems.Insert(i - 1, item);
                // Selecting the moved item again keeps it highlighted, so repeated presses keep
                // moving the same item.
                lbROMSelectedProcedures.SelectedItem = item;
            });
        }

        private void OnROMProcedureMoveDownClicked(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                int i = _selectedROMItems.IndexOf((ROMItem)lbROMSelectedProcedures.SelectedItem);
                // An index of -1 or the last index leaves the list unchanged.
                if (i < 0 || i >= (_selectedROMItems.Count - 1)) return;
                _romProceduresChanged = true;
                ROMItem item = _selectedROMItems[i];
                _selectedROMItems.RemoveAt(i);
                _selectedROMItems.Insert(i + 1, item);
                lbROMSelectedProcedures.SelectedItem = item;
            });
        }
        // ---------------- Port / device picking ----------------
        private void CbROMPort_Opened(object sender, PickerOpenedEventArgs e)
        {
            // Rebuilds the port list each time the picker opens, as "Description (Name)" in the
            // order set by Port's comparison, then reselects the entry that contains the previous
            // text followed by ")". For example, a saved bare "COM7" matches "USB Serial (COM7)".
            // SaveSettings parses the port back out of this text.
            Safe(GetType().Name, async () =>
            {
                string s = cbROMPort.SelectedItem?.ToString() ?? "";
                cbROMPort.Items.Clear();
                using SerialPortStream ss = new SerialPortStream();
                var arr = ss.GetPortDescriptions();
                var ports = new List<Port>();
                for (int i = 0; i < arr.Length; i++)
                    ports.Add(new Port(arr[i].Port, arr[i].Description));
                ports.Sort();
                for (int i = 0; i < ports.Count; i++)
                    cbROMPort.Items.Add(ports[i].Description + " (" + ports[i].Name + ")");
                for (int i = 0; i < cbROMPort.Items.Count; i++)
                    if (cbROMPort.Items[i].Contains(s + ")")) cbROMPort.SelectedIndex = i;
            });
        }

        private void CbROMPort_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Choosing a serial port deselects any BLE device.
            if (cbROMPort.SelectedIndex >= 0)
            {
                // Only indexes of 0 and above clear the BLE choice, so OnBLEDeviceChecked setting
                // the index to -1 does not undo its own selection.
                _selectedBLEDevice = "";
                RenderBLEDevices();
            }
        }

        // ------------------------------------------------------------------
        // BLE scanning (starts on Popup_Opened, stops on Popup_Closed).
        // Only devices named "Ty-tROM" or "RN4678" are listed.
        // ------------------------------------------------------------------
        private void StartBLEScan()
        {
            Safe(GetType().Name, async () =>
            {
                // Always seed the list with the saved device name so the
                // UI shows it even when BLE is off.
                _bleDeviceNames.Clear();
                _selectedBLEDevice = ROMCalInterface.BLEDevice;
                AddBLEDeviceName(ROMCalInterface.BLEDevice);

                // With Bluetooth off only the saved name is listed and no scan starts, so
                // _bleScanActive stays false.
                var ble = CrossBluetoothLE.Current;
                if (ble.State == BluetoothState.On)
                {
                    _bleAdapter = ble.Adapter;
                    foreach (var d in _bleAdapter.ConnectedDevices)
                        AddBLEDeviceName(d.Name);
                    foreach (var d in _bleAdapter.DiscoveredDevices)
                        AddBLEDeviceName(d.Name);

                    // The handler is removed before it is added, so reopening never attaches it
                    // twice.
                    _bleAdapter.DeviceDiscovered -= OnBLEDeviceDiscovered;
                    _bleAdapter.DeviceDiscovered += OnBLEDeviceDiscovered;
                    _bleScanActive = true;
                    // Started without awaiting, so the popup opens at once; the loop runs until
                    // StopBLEScan clears the flag.
                    _ = RunBLEScanLoop();
                }
                RenderBLEDevices();
            });
        }
        /// <summary>
        /// Repeats the adapter's scan with a 300 ms pause between runs while _bleScanActive holds
        /// and an adapter exists. Found devices arrive through OnBLEDeviceDiscovered, not through
        /// this loop.
        /// </summary>
        private async Task RunBLEScanLoop()
        {
            while (_bleScanActive && _bleAdapter != null)
            {
                try
                {
                    await _bleAdapter.StartScanningForDevicesAsync();
                }
                catch
                {
                    // Stop scanning on any error; the scan starts again
                    // the next time the popup opens.
                    break;
                }
                await Task.Delay(300);
            }
        }
        private void StopBLEScan()
        {
            // Clears the loop flag first, so RunBLEScanLoop does not start another scan. It then
            // detaches the handler and stops the running scan, ignoring any error from stopping.
            Safe(GetType().Name, async () =>
            {
                _bleScanActive = false;
                if (_bleAdapter != null)
                {
                    _bleAdapter.DeviceDiscovered -= OnBLEDeviceDiscovered;
                    try { await _bleAdapter.StopScanningForDevicesAsync(); }
                    catch { }
                }
            });
        }
        private void OnBLEDeviceDiscovered(object? sender, DeviceEventArgs e)
        {
            // Runs the update on the dispatcher, so the name list and the panel are changed only
            // on the UI thread. The panel is redrawn only when a new name was added.
            Dispatcher.Dispatch(() =>
            {
                int before = _bleDeviceNames.Count;
                AddBLEDeviceName(e.Device.Name);
                if (_bleDeviceNames.Count != before) RenderBLEDevices();
            });
        }

        private void AddBLEDeviceName(string? name)
        {
            // Accepts a name only if it is not blank, contains one of the two accepted substrings
            // and is not listed yet; the same device found in several scans adds one row.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!name.Contains("Ty-tROM") && !name.Contains("RN4678")) return;
            if (_bleDeviceNames.Contains(name)) return;
            _bleDeviceNames.Add(name);
        }
        private void RenderBLEDevices()
        {
            // Redraws one checkbox per name and checks only the selected device. IsChecked is set
            // before CheckedChanged is attached, so drawing does not call OnBLEDeviceChecked.
            Safe(GetType().Name, async () =>
            {
                pBLEDevices.Children.Clear();
                foreach (var name in _bleDeviceNames)
                {
                    string devName = name;
                    var row = new HorizontalStackLayout { Spacing = 2 };
                    var cb = new CheckBox
                    {
                        Color = Microsoft.Maui.Graphics.Colors.White,
                        IsChecked = devName == _selectedBLEDevice,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    cb.CheckedChanged += (s, ev) => OnBLEDeviceChecked(devName, ev.Value);
                    row.Children.Add(cb);
                    row.Children.Add(new Label
                    {
                        Text = devName,
                        TextColor = Microsoft.Maui.Graphics.Colors.White,
                        VerticalOptions = LayoutOptions.Center,
                    });
                    pBLEDevices.Children.Add(row);
                }
            });
        }

        private void OnBLEDeviceChecked(string name, bool isChecked)
        {
            // Checking a box makes that device the only selection, clears the serial port and
            // redraws, which unchecks the previously checked box. Unchecking clears the choice
            // only when it was the selected device.
            Safe(GetType().Name, async () =>
            {
                if (isChecked)
                {
                    // Returning here avoids a redraw when the already selected device reports
                    // checked again.
                    if (_selectedBLEDevice == name) return;
                    _selectedBLEDevice = name;
                    // Picking a BLE device clears the serial port selection.
                    cbROMPort.SelectedIndex = -1;
                    RenderBLEDevices();
                }
                else
                {
                    if (_selectedBLEDevice == name) _selectedBLEDevice = "";
                }
            });
        }

        /// <summary>
        /// Shows the inline validation message when the clinic name is blank
        /// (outside screening and demo mode) or the image save location does
        /// not exist. Selects the "Clinic Info" panel and focuses the offending
        /// field. Returns true when validation passes.
        /// </summary>
        private bool ValidateRequired()
        {
            // The clinic name is required only outside screening and demo modes.
            bool clinicNameRequired = !Global.Screening && !Global.Demo;
            var missing = new List<string>();
            if (clinicNameRequired && string.IsNullOrWhiteSpace(tbClinicName.Text)) missing.Add("Clinic Name");

            string imageFolder = tbImageSaveLocation.Text ?? "";
            // An empty image location passes; only a non-empty path that is not an existing
            // directory fails.
            bool imageFolderMissing = !string.IsNullOrWhiteSpace(imageFolder) && !Directory.Exists(imageFolder);

            if (missing.Count == 0 && !imageFolderMissing)
            {
                lValidation.IsVisible = false;
                return true;
            }

            SelectNode(_treeRoots[0].Children[0]);
            if (missing.Count > 0)
            {
                // One missing field gives "X is required and cannot be left blank."; more fields
                // are joined with " and " and use "are required".
                lValidation.Text = missing.Count == 1
                    ? missing[0] + " is required and cannot be left blank."
                    : string.Join(" and ", missing) + " are required and cannot be left blank.";
                if (string.IsNullOrWhiteSpace(tbClinicName.Text))
                    tbClinicName.Focus();
                else
                    tbAddress1.Focus();
            }
            else
            {
                lValidation.Text = "That image save location does not exist. Pick a folder with Browse.";
                tbImageSaveLocation.Focus();
            }
            lValidation.IsVisible = true;
            return false;
        }
        private async void OnOkClicked(object sender, EventArgs e)
        {
            // A validation failure keeps the popup open with nothing saved. On success the
            // settings are written, Accepted is set, and _closing makes sure the popup closes only
            // once.
            Safe(GetType().Name, async () =>
            {
                if (!ValidateRequired()) return;
                SaveSettings();
                Accepted = true;
                if (!_closing)
                {
                    _closing = true;
                    await CloseAsync();
                }
            });
        }

        private async void OnCancelClicked(object? sender, EventArgs e)
        {
            // Closes without saving. Changes that were applied directly, such as scanner edits,
            // calibration adjustments and the email default, are not reverted.
            Safe(GetType().Name, async () =>
            {
                if (!_closing)
                {
                    _closing = true;
                    await CloseAsync();
                }
            });
        }
        // ==================================================================
        // DeltaDT presets
        // ==================================================================
        private static SKColor Int2Color(int c)
            => new SKColor((byte)((c >> 16) & 255), (byte)((c >> 8) & 255), (byte)(c & 255), 255);

        private void CbDTPresets_Opened(object sender, PickerOpenedEventArgs e)
        {
            // Fetches presets only while the list is empty, so a successful fetch happens once per
            // popup. Each preset is added to the picker and the list in the same order, keeping
            // picker index = list index + 1. An empty API result leaves the list empty, so the
            // next open asks again.
            Safe(GetType().Name, async () =>
            {
                if (DeltaDTHybridPresetList.Count == 0)
                {
                    var presets = await Global.API.GetDeltaDTHybridPresets();
                    foreach (var preset in presets)
                    {
                        // Int2Color reads each value as 0xRRGGBB, ignores any higher bits and
                        // makes the color opaque; 0x3366FF becomes red 0x33, green 0x66 and blue
                        // 0xFF with alpha 255.
                        var customPreset = new DeltaDTHybridPreset
                        {
                            Name = preset.Name,
                            Cold0 = Int2Color(preset.Cold0),
                            Cold1 = Int2Color(preset.Cold1),
                            Cold2 = Int2Color(preset.Cold2),
                            Cold3 = Int2Color(preset.Cold3),
                            Cold4 = Int2Color(preset.Cold4),
                            Hot0 = Int2Color(preset.Hot0),
                            Hot1 = Int2Color(preset.Hot1),
                            Hot2 = Int2Color(preset.Hot2),
                            Hot3 = Int2Color(preset.Hot3),
                            Hot4 = Int2Color(preset.Hot4),
                        };
                        cbDTPresets.Items.Add(customPreset.Name);
                        DeltaDTHybridPresetList.Add(customPreset);
                    }
                }
            });
        }

        private void CbDTPresets_SelectedIndexChanged(object sender, EventArgs e)
        {
            Safe(GetType().Name, async () =>
            {
                // Index 0 puts the saved colors back on the ten borders, and any other index shows
                // preset index - 1. Only the borders change; the colors become settings only when
                // SaveSettings runs.
                if (cbDTPresets.SelectedIndex == 0)
                {
                    // "Current Colors" — restore from saved settings.
                    SetBorderColor(pbColorDeltaDTCold0, Global.Settings.ColorDeltaDT[0, 0]);
                    SetBorderColor(pbColorDeltaDTCold1, Global.Settings.ColorDeltaDT[0, 1]);
                    SetBorderColor(pbColorDeltaDTCold2, Global.Settings.ColorDeltaDT[0, 2]);
                    SetBorderColor(pbColorDeltaDTCold3, Global.Settings.ColorDeltaDT[0, 3]);
                    SetBorderColor(pbColorDeltaDTCold4, Global.Settings.ColorDeltaDT[0, 4]);

                    SetBorderColor(pbColorDeltaDTHot0, Global.Settings.ColorDeltaDT[1, 0]);
                    SetBorderColor(pbColorDeltaDTHot1, Global.Settings.ColorDeltaDT[1, 1]);
                    SetBorderColor(pbColorDeltaDTHot2, Global.Settings.ColorDeltaDT[1, 2]);
                    SetBorderColor(pbColorDeltaDTHot3, Global.Settings.ColorDeltaDT[1, 3]);
                    SetBorderColor(pbColorDeltaDTHot4, Global.Settings.ColorDeltaDT[1, 4]);
                }
                else
                {
                    SetBorderColor(pbColorDeltaDTCold0, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Cold0);
                    SetBorderColor(pbColorDeltaDTCold1, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Cold1);
                    SetBorderColor(pbColorDeltaDTCold2, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Cold2);
                    SetBorderColor(pbColorDeltaDTCold3, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Cold3);
                    SetBorderColor(pbColorDeltaDTCold4, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Cold4);

                    SetBorderColor(pbColorDeltaDTHot0, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Hot0);
                    SetBorderColor(pbColorDeltaDTHot1, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Hot1);
                    SetBorderColor(pbColorDeltaDTHot2, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Hot2);
                    SetBorderColor(pbColorDeltaDTHot3, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Hot3);
                    SetBorderColor(pbColorDeltaDTHot4, DeltaDTHybridPresetList[cbDTPresets.SelectedIndex - 1].Hot4);
                }
            });
        }

        private void ConvertEntry(Entry entry, bool toF)
        {
            Safe(GetType().Name, async () =>
            {
                // Text that does not parse is left as it is. Each conversion rounds to one
                // decimal, so switching back and forth can drift a little: 36.6 becomes 97.9 and
                // then 36.6 again, since (97.9 − 32) × 5/9 is 36.61.
                if (!float.TryParse(entry.Text, out float v)) return;
                entry.Text = toF
                    ? ((float)(v * 9.0 / 5.0 + 32.0)).ToString("0.0")
                    : ((float)((v - 32.0) * 5.0 / 9.0)).ToString("0.0");
            }, nameof(OnEnglishUnitsChanged));
        }
}
