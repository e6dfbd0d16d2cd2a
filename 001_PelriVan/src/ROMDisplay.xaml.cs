/*
 * Page that lets the user browse the current patient's ROM results by procedure and guideline, and
 * compare the selected result with up to four results after it across three test panels and three
 * Skia dials. Selection cascades: PopulateProcedures fills the procedure picker from
 * Global.Patient.ROMResults, OnProcedureChanged fills the guidelines for that procedure, and
 * OnGuidelineChanged filters the results and loads test definitions and normals.
 * OnResultSelectionChanged then records the selected index, recolors the list rows and calls
 * Redraw. Redraw fills the panel view models and invalidates the canvases, whose paint handlers
 * call PaintDial to draw nested two-part pies. The navigation hooks attach a Backspace handler and
 * register Close as the global go-back callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using PelriVan;

namespace PelriVan;

public partial class ROMDisplay : ContentPage
{
    // Up to 3 test panels
    public ROMDisplayTestPanelVM Panel0 { get; } = new();
    public ROMDisplayTestPanelVM Panel1 { get; } = new();
    public ROMDisplayTestPanelVM Panel2 { get; } = new();

    /// <summary>
    /// Static IDs read by the constructor to pre-select a procedure, guideline and result; when no
    /// entry matches, the first entries chosen by the cascade stay selected.
    /// </summary>
    public static Guid ProcID { get; set; }
    public static Guid GuideID { get; set; }
    public static Guid ProcRID { get; set; }

    /// <summary>
    /// Distinct procedures present in the patient's results, kept in the same order as
    /// cbProcedure's items so a picker index maps straight into this list.
    /// </summary>
    private readonly List<ROM_P_D> _procedures = new();
    private readonly List<ROM_G> _guidelines = new();
    private readonly ObservableCollection<ROMDisplayResultItemVM> _resultItems = new();
    /// <summary>
    /// Test definitions returned by Global.GetROMTests for the current procedure and guideline;
    /// Redraw only uses their count to decide which of the three panels to fill.
    /// </summary>
    private List<ROM_T_D> _tests = [];
    /// <summary>
    /// Normal values per test slot: element [0] is the part-1 angle and [1] the part-2 angle, drawn
    /// as the outer green ring and the "Normal" row.
    /// </summary>
    private List<float[]> _normals = new();
    /// <summary>
    /// Index into _resultItems of the selected result; -1 means none, and Redraw and PaintDial then
    /// draw nothing.
    /// </summary>
    private int _selectedResultIndex = -1;

    // Dial colors (normal + 5 result positions)
    private static readonly SKColor[] _colors1 =
    [
        new(31, 183, 19),   // Green (Normal)
        new(153, 204, 255), // Light Blue
        new(102, 153, 255), // Medium Blue
        new(51, 102, 255),  // Standard Blue
        new(0, 0, 212),     // Dark Blue
        new(0, 0, 144)      // Dark Navy
    ];

    /// <summary>
    /// Lighter partner of each _colors1 entry, used to fill the rest of each ring beyond the
    /// measured two-part wedge.
    /// </summary>
    private static readonly SKColor[] _colors2 =
    [
        new(179, 238, 179), // Lightened Green
        new(227, 241, 255), // Lightened Light Blue
        new(212, 227, 255), // Lightened Medium Blue
        new(198, 213, 255), // Lightened Standard Blue
        new(198, 198, 255), // Lightened Dark Blue
        new(184, 185, 241)  // Lightened Dark Navy
    ];

    /// <summary>
    /// MAUI copies of _colors1 for the list rows and table rows, so each row's color matches its
    /// ring on the dial.
    /// </summary>
    private static readonly Color[] _mauiColors1 =
        _colors1.Select(c =>  Color.FromRgb(c.Red, c.Green, c.Blue)).ToArray();

    /// <summary>
    /// Awaited elsewhere for this page's outcome; closing sets it to false, and TrySetResult keeps
    /// a second completion from throwing.
    /// </summary>
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new();

    public ROMDisplay()
    {
        InitializeComponent();
        // The page is its own binding context, so the XAML can bind to Panel0 through Panel2.
        BindingContext = this;

        lvResults.ItemsSource = _resultItems;

        // Selecting index 0 inside PopulateProcedures starts the cascade that fills _guidelines
        // and _resultItems, so these lists are populated before the ID-matching loops below run.
        PopulateProcedures();
        // Pre-select ID-matched procedure and guideline if applicable
        for (var i = 0; i < _procedures.Count; i++)
        {
            // Changing SelectedIndex here runs the guideline cascade again for the matched
            // procedure, which is why the guideline search comes after it.
            if (_procedures[i].rom_p_dID == ProcID)
            {
                cbProcedure.SelectedIndex = i;
                break;
            }
        }
        for (var i = 0; i < _guidelines.Count; i++)
        {
            if (_guidelines[i].rom_gID == GuideID)
            {
                cbGuideline.SelectedIndex = i;
                break;
            }
        }
        // Pre-select ID-matched result if applicable
        for (var i = 0; i < _resultItems.Count; i++)
        {
            if (_resultItems[i].Result.procedureResultsID == ProcRID)
            {
                lvResults.SelectedItem = _resultItems[i];
                break;
            }
        }
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Remove Keyboard Behaviors
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);

            // Release GoBackCallBack
            Global.ReleaseGoBack(Close);
        });
    }

    /// <summary>
    /// Adding the behavior and setting the title happen on every visit; OnNavigatedFrom undoes the
    /// subscription and the behavior, so each visit attaches exactly one handler.
    /// </summary>
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Pre-emptively remove them just in case they weren't removed before
            keyboardBehavior.KeyUp -= OnKeyUp;

            // Set Keyboard Behavior
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);

            // Change App Title
            Microsoft.Maui.Controls.Application.Current!.Windows[0].Title = "Ralmetra CloudNext - ROM Display";

            // Assign GoBackCallback
            Global.GoBackCallBack = Close;
        });
    }

    /// <summary>
    /// Key listener attached while the page is shown; it routes key releases to OnKeyUp.
    /// </summary>
    readonly KeyboardBehavior keyboardBehavior = new();

    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Ignore key if popup is not Top Most Popup
            if (!Global.IsTopmostPopup(this)) return;

            // Backspace acts as Back only while this page is the topmost popup; it is marked
            // handled so it does not also reach another handler.
            if (args.Key == KeyboardKeys.Backspace)
            {
                args.Handled = true;
                Close();
            }
        });
    }

    // -----------------------------------------------------------------------
    // Selection handlers
    // -----------------------------------------------------------------------

    private void PopulateProcedures()
    {
        Global.Safe(GetType().Name, async () =>
        {
            _procedures.Clear();
            cbProcedure.Items.Clear();

            // With no patient loaded, both lists stay empty and the picker is left without a
            // selection.
            if (Global.Patient == null) return;

            for (var i = 0; i < Global.Patient.ROMResults.Count; i++)
            {
                var rp = Global.Patient.ROMResults[i];
                // Procedure definition looked up by the result's ID; List.Contains below ensures
                // each procedure is added once, however many results share it.
                var proc = Global.Settings.ROM_P_Ds[rp.rom_p_dID];
                if (!_procedures.Contains(proc))
                {
                    // Sort Procedures based on Setting Position
                    // Get the index of the procedure based on settings
                    var idx = -1;
                    // idx is the procedure's position in Global.Settings.ROM_C_Ps, or -1 if it is
                    // not listed there.
                    for (var j = 0; j < Global.Settings.ROM_C_Ps.Count && idx < 0; j++)
                        if (Global.Settings.ROM_C_Ps[j].rom_p_dID == proc.rom_p_dID)
                            idx = j;

                    // Determine where to insert the procedure
                    var addIdx = -1;
                    // Insertion sort: the new procedure goes before the first one already in the
                    // list with a later settings position. Example: with settings order [A, B, C]
                    // and results met as C then A, the list is [C], A has idx 0 and C has compIdx
                    // 2 > 0, so A is inserted at 0, giving [A, C].
                    for (var j = 0; j < _procedures.Count && addIdx < 0; j++)
                    {
                        var compIdx = -1;
                        for (var k = 0; k < Global.Settings.ROM_C_Ps.Count && compIdx < 0; k++)
                            if (Global.Settings.ROM_C_Ps[k].rom_p_dID == _procedures[j].rom_p_dID)
                                compIdx = k;
                        if (compIdx > idx)
                            addIdx = j;
                    }

                    if (addIdx >= 0) _procedures.Insert(addIdx, proc);
                    else _procedures.Add(proc);
                }
            }

            foreach (var p in _procedures) cbProcedure.Items.Add(p.procedureName);

            // The label and picker appear only when there is a real choice; with a single
            // procedure it is still selected, just hidden.
            lblProcedure.IsVisible = cbProcedure.IsVisible = _procedures.Count > 1;

            if (_procedures.Count > 0)
                cbProcedure.SelectedIndex = 0;
        });
    }

    private void OnProcedureChanged(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Guards against events raised while the picker is being cleared or filled, when its
            // index is -1 or not yet valid for _procedures.
            if (cbProcedure.SelectedIndex < 0 || cbProcedure.SelectedIndex >= _procedures.Count) return;

            var proc = _procedures[cbProcedure.SelectedIndex];

            // Populate guidelines relevant to this procedure
            _guidelines.Clear();
            cbGuideline.Items.Clear();

            if (Global.Patient == null) return;

            for (var i = 0; i < Global.Patient.ROMResults.Count; i++)
            {
                if (Global.Patient.ROMResults[i].rom_p_dID != proc.rom_p_dID)
                    continue;

                // Guidelines are gathered in the order their results appear, with no
                // settings-based sort, and duplicates are skipped.
                var guideline = Global.Settings.ROM_Gs[Global.Patient.ROMResults[i].rom_gID];
                if (!_guidelines.Contains(guideline))
                {
                    _guidelines.Add(guideline);
                    cbGuideline.Items.Add(guideline.guidelineName);
                }
            }

            lblGuideline.IsVisible = cbGuideline.IsVisible = _guidelines.Count > 1;

            if (_guidelines.Count > 0)
                cbGuideline.SelectedIndex = 0;
        });
    }

    private void OnGuidelineChanged(object? sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Needs both pickers selected; a guideline event fired while the procedure picker is
            // empty would otherwise index _procedures with -1.
            if (cbProcedure.SelectedIndex < 0 || cbGuideline.SelectedIndex < 0) return;
            if (cbGuideline.SelectedIndex >= _guidelines.Count) return;

            var proc = _procedures[cbProcedure.SelectedIndex];
            var guide = _guidelines[cbGuideline.SelectedIndex];

            // Filter results to this procedure+guideline and repopulate list
            _resultItems.Clear();

            if (Global.Patient == null) return;

            for (var i = 0; i < Global.Patient.ROMResults.Count; i++)
            {
                var rp = Global.Patient.ROMResults[i];
                if (rp.rom_p_dID == proc.rom_p_dID && rp.rom_gID == guide.rom_gID)
                    _resultItems.Add(new ROMDisplayResultItemVM(rp));
            }

            // Resolve test definitions and normals
            Global.GetROMTests(proc.rom_p_dID, guide.rom_gID, out _tests, out _normals);

            // Selecting the first result runs OnResultSelectionChanged, which colors the rows and
            // draws the dials.
            if (_resultItems.Count > 0)
                lvResults.SelectedItem = _resultItems[0];
        });
    }

    private void OnResultSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var selected = lvResults.SelectedItem as ROMDisplayResultItemVM;
            if (selected == null) return;

            // The index, rather than the item, is stored because coloring and drawing work on
            // positions relative to the selection.
            _selectedResultIndex = _resultItems.IndexOf(selected);
            UpdateItemColors();
            Redraw();
        });
    }

    private void UpdateItemColors()
    {
        Global.Safe(GetType().Name, async () =>
        {
            for (var i = 0; i < _resultItems.Count; i++)
            {
                // Example: with the selection at index 2, rows 2 to 6 get colors 1 to 5, and rows
                // 0, 1 and 7 onward become transparent.
                var dist = i - _selectedResultIndex;
                if (dist >= 0 && dist <= 4)
                {
                    _resultItems[i].RowColor = _mauiColors1[dist + 1]; // colors1[1..5] for positions 0..4
                    _resultItems[i].TextColor = Colors.White;
                }
                else
                {
                    _resultItems[i].RowColor = Colors.Transparent;
                    _resultItems[i].TextColor = Colors.White;
                }
            }
        });
    }

    private void Redraw()
    {
        Global.Safe(GetType().Name, async () =>
        {
            // A stale index, for example after _resultItems was cleared for a new guideline,
            // leaves the panels unchanged.
            if (_selectedResultIndex < 0 || _selectedResultIndex >= _resultItems.Count) return;

            var selected = _resultItems[_selectedResultIndex].Result;

            var panels = new[] { Panel0, Panel1, Panel2 };

            for (var t = 0; t < 3; t++)
            {
                // Panels without a matching test result or test definition are blanked so that
                // values from an earlier selection do not linger.
                if (t >= selected.testResults.Count || t >= _tests.Count)
                {
                    panels[t].TestName = "";
                    panels[t].Part1Name = "";
                    panels[t].Part2Name = "";
                    panels[t].Rows.Clear();
                    continue;
                }

                var testResult = selected.testResults[t];
                var testDef = Global.Settings.ROM_T_Ds[testResult.rom_t_dID];

                try
                {
                    // The chart image is downloaded only when it is not already in the media
                    // folder; PaintDial later checks the same path to decide whether to draw it.
                    if (!string.IsNullOrEmpty(testDef.chartImgURL) && !File.Exists(Global.romMediaPath + testDef.chartImgURL))
                        await Global.API.GetROMMedia(testDef.chartImgURL, Global.romMediaPath);
                }
                catch
                {
                    // Media fetch failure is non-fatal — dial will omit the image
                }
                // Another result chosen while the image downloaded (the constructor's cascade of
                // selections) has redrawn the panels; this older redraw stops here.
                if (_resultItems.ElementAtOrDefault(_selectedResultIndex)?.Result != selected) return;

                panels[t].TestName = testDef.testName;
                panels[t].Part1Name = testDef.part1Name;
                panels[t].Part2Name = testDef.part2Name;
                // Rows are rebuilt from scratch: one Normal row, then one row per result, shown in
                // the same colors as the dial rings.
                panels[t].Rows.Clear();

                // Normal row (always first)
                panels[t].Rows.Add(new ROMDisplayDataRowVM
                {
                    Left = _normals[t][0].ToString(),
                    Center = "Normal",
                    Right = _normals[t][1].ToString(),
                    RowColor = _mauiColors1[0]
                });

                // Result rows (up to 5, selected result and the ones after it)
                for (var d = _selectedResultIndex; d < _selectedResultIndex + 5 && d < _resultItems.Count; d++)
                {
                    // The offset from the selection picks both the row color and the matching ring
                    // on the dial.
                    var color = d - _selectedResultIndex; // 0..4
                    var result = _resultItems[d].Result;
                    // Values of zero or below are shown as N/A in the table, while PaintDial still
                    // receives them and a non-positive sweep draws nothing.
                    var r1 = result.testResults[t].Result(0);
                    var r2 = result.testResults[t].Result(1);
                    panels[t].Rows.Add(new ROMDisplayDataRowVM
                    {
                        Left = r1 <= 0f ? "N/A" : r1.ToString(),
                        Center = result.procedureDateTime.ToString("g"),
                        Right = r2 <= 0f ? "N/A" : r2.ToString(),
                        RowColor = _mauiColors1[color + 1] // colors1[1..5] for positions 0..4
                    });
                }
            }

            // Invalidation raises each canvas's paint event, which calls PaintDial with the data
            // set above.
            dial0.InvalidateSurface();
            dial1.InvalidateSurface();
            dial2.InvalidateSurface();
        });
    }

    // -----------------------------------------------------------------------
    // Dial painting
    // -----------------------------------------------------------------------

    /// <summary>
    /// Paints a nested pie chart for a single ROM test slot (0..2).
    /// </summary>
    private void PaintDial(SKPaintSurfaceEventArgs e, int rom_t_dIDx)
    {
        Global.Safe(GetType().Name, async () =>
        {
            var canvas = e.Surface.Canvas;
            // The background is cleared before any early return, so a dial with no data shows as
            // an empty dark square rather than an old drawing.
            canvas.Clear(new SKColor(34, 34, 34));

            // Slots beyond the loaded normals, or beyond the selected result's test results, are
            // left blank.
            if (_selectedResultIndex < 0 || rom_t_dIDx >= _normals.Count) return;

            var selected = _resultItems[_selectedResultIndex].Result;
            if (rom_t_dIDx >= selected.testResults.Count) return;

            var info = e.Info;
            // The dial is the largest centered square that fits, shrunk by 2 pixels so the outer
            // outline is not clipped at the edge.
            var size = Math.Min(info.Width, info.Height) - 2f;
            var left = (info.Width - size) / 2f;
            var top = (info.Height - size) / 2f;
            var area = new SKRect(left, top, left + size, top + size);

            var normal = _normals[rom_t_dIDx];

            // Bullseye: up to 6 rings, scaled when chart image present
            var count = Math.Min(_resultItems.Count - _selectedResultIndex + 1, 6);
            var testDef = Global.Settings.ROM_T_Ds[selected.testResults[rom_t_dIDx].rom_t_dID];
            var imageURL = testDef.chartImgURL ?? "";
            // imageMod shrinks every result ring when a chart image is on disk, leaving the middle
            // of the dial free for the image.
            var imageMod = (!string.IsNullOrEmpty(imageURL) && File.Exists(Global.romMediaPath + imageURL)) ? 30f : 15f;

            // Normal (outermost ring)
            DrawPiePair(canvas, area, normal[0], normal[1], _colors1[0], _colors2[0]);
            DrawOvalOutline(canvas, area);

            // Result rings (up to 5, selected result outermost)
            for (var t = _selectedResultIndex; t < _selectedResultIndex + 5 && t < _resultItems.Count; t++)
            {
                var ring = t - _selectedResultIndex; // 0..4
                // count is the number of results from the selection to the end plus one, capped at
                // 6, and the inset grows with each ring. Example: 10 results, selection 0, no
                // image gives count 6 and imageMod 15, so ring 0 is inset 1/15 of the width on
                // each side and ring 4 is inset 1/3. With only 3 results count is 4, and ring 0 is
                // inset 0.1.
                var scale = (ring + 1) * 6f / count / imageMod;
                var subArea = SubRect(area, scale);

                var r1 = _resultItems[t].Result.testResults[rom_t_dIDx].Result(0);
                var r2 = _resultItems[t].Result.testResults[rom_t_dIDx].Result(1);
                // colors1/colors2 indices 1..5 map to ring 0..4
                DrawPiePair(canvas, subArea, r1, r2, _colors1[ring + 1], _colors2[ring + 1]);
                DrawOvalOutline(canvas, subArea);
            }

            // Vertical reference line through center
            using var linePaint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = 2,
                IsAntialias = true
            };
            // The line runs from the center to the top, the zero angle where part 1 (to the left)
            // meets part 2 (to the right).
            canvas.DrawLine(area.MidX, area.MidY, area.MidX, area.Top, linePaint);

            // Chart image overlay
            if (!string.IsNullOrEmpty(imageURL) &&
                File.Exists(Global.romMediaPath + imageURL))
            {
                // The image inset is 6/30 = 0.2 per side, a little inside the smallest ring when
                // six rings are drawn (inset 1/6).
                var imgArea = SubRect(area, 6f / imageMod);
                using var clipPath = new SKPathBuilder();
                clipPath.AddOval(imgArea);
                // Save and Restore keep the oval clip from reaching anything drawn after the
                // image.
                canvas.Save();
                canvas.ClipPath(clipPath.Detach(), SKClipOperation.Intersect);
                try
                {
                    using var bitmap = SKBitmap.Decode(Global.romMediaPath + imageURL);
                    // A file that fails to decode gives no image, and the dial keeps its rings.
                    if (bitmap != null)
                        canvas.DrawBitmap(bitmap, imgArea);
                }
                catch { }
                canvas.Restore();
            }
        });
    }

    /// <summary>
    /// Insets each side by the fraction amt of the width and height. Example: a 100x100 rect at the
    /// origin with amt 0.2 becomes (20, 20, 80, 80); amt 0.5 collapses it to a point.
    /// </summary>
    private static SKRect SubRect(SKRect area, float amt)
    {
        var w = area.Width * amt;
        var h = area.Height * amt;
        return new SKRect(area.Left + w, area.Top + h, area.Right - w, area.Bottom - h);
    }

    /// <summary>
    /// Draws one ring as a strong wedge for the measurement and a light wedge for the rest of the
    /// circle, with angles in degrees around the top (-90 in Skia).
    /// </summary>
    private static void DrawPiePair(SKCanvas canvas, SKRect rect,
        float part1, float part2, SKColor c1, SKColor c2)
    {
        Global.Safe("ROMDisplay", async () =>
        {
            // Part 1 extends counterclockwise and part 2 clockwise from the top. Example: part1 40
            // and part2 60 start at -130 and sweep 100 degrees, ending at -30.
            DrawFilledPie(canvas, rect, -90 - part1, part1 + part2, c1);
            // The light wedge covers the remaining 360 - (part1 + part2) degrees; when the parts
            // reach 360 it has no sweep and is skipped.
            DrawFilledPie(canvas, rect, -90 + part2, 360 - (part1 + part2), c2);
        });
    }

    private static void DrawFilledPie(SKCanvas canvas, SKRect rect,
        float startAngle, float sweepAngle, SKColor color)
    {
        Global.Safe("ROMDisplay", async () =>
        {
            // Zero or negative sweeps draw nothing, which covers missing values and full circles.
            if (sweepAngle <= 0f) return;

            using var paint = new SKPaint
            {
                Color = color,
                IsAntialias = true
            };

            using var path = new SKPathBuilder();
            // Starting at the center, and using ArcTo without a move, adds the edge from the
            // center to the arc, and Close brings the path back to the center to form a wedge.
            path.MoveTo(rect.MidX, rect.MidY);
            path.ArcTo(rect, startAngle, sweepAngle, false);
            path.Close();

            canvas.DrawPath(path.Detach(), paint);
        });
    }

    /// <summary>
    /// A one-pixel black outline that separates each ring from the next.
    /// </summary>
    private static void DrawOvalOutline(SKCanvas canvas, SKRect rect)
    {
        Global.Safe("ROMDisplay", async () =>
        {
            using var paint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = 1,
                IsStroke = true,
                IsAntialias = true
            };

            canvas.DrawOval(rect, paint);
        });
    }

    // -----------------------------------------------------------------------
    // Dial paint event handlers
    // -----------------------------------------------------------------------

    private void OnDial0Paint(object? sender, SKPaintSurfaceEventArgs e)
    {
        // Each canvas has its own handler that passes its fixed test slot to PaintDial.
        Global.Safe(GetType().Name, async () => PaintDial(e, 0));
    }

    private void OnDial1Paint(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () => PaintDial(e, 1));
    }

    private void OnDial2Paint(object? sender, SKPaintSurfaceEventArgs e)
    {
        Global.Safe(GetType().Name, async () => PaintDial(e, 2));
    }

    // -----------------------------------------------------------------------
    // Close
    // -----------------------------------------------------------------------

    private void Close()
    {
        Global.Safe(GetType().Name, async () =>
        {
            OnCloseClicked(null!, EventArgs.Empty);
        });
    }
    /// <summary>
    /// Set on the first close so that a later Backspace or Back during navigation does not complete
    /// the result again or navigate a second time.
    /// </summary>
    bool _closing = false;

    private void OnCloseClicked(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            if (!_closing)
            {
                // The caller waiting on ResultCompletionSource receives false when this page is
                // closed.
                ResultCompletionSource?.TrySetResult(false);
                _closing = true;
                // Goes back one level in the Shell navigation stack, which raises OnNavigatedFrom
                // and its cleanup.
                await Shell.Current.GoToAsync("..");
            }

        });
    }
}
