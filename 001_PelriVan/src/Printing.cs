/*
 * Builds a multi-page Letter-size PDF report from static state that callers fill in beforehand.
 * PagePrintModes lists one mode per page, and pages, pagesROM, dailyPatients, dailyDay and Comment
 * hold the data those modes read. GeneratePDF resets the counters, finds the longest scan length,
 * and draws each page with SkiaSharp onto an SVG canvas at 300 units per inch; a Daily entry
 * repeats until every patient is placed. Each SVG is then wrapped in a QuestPDF page of matching
 * orientation. Every renderer except PrintInfoReport starts with PrintBackground, which draws the
 * shared header and footer and returns the free area, and builds on shared box, shadow, wrapping
 * and dial helpers.
 */
using SkiaSharp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace PelriVan;

public static class Printing
{
    /// <summary>
    /// Page kinds: RenderPageToSvg dispatches on these to pick a renderer, IsLandscape picks the
    /// orientation, and the DT and Chart variants change which views the renderers request from
    /// DrawScan.
    /// </summary>
    public enum PrintModes
    {
        BarGraph = 0,
        BarGraph2 = 1,
        BarGraphHistory = 2,
        BarGraphDT = 3,
        BarGraph2DT = 4,
        BarGraphHistoryDT = 5,
        LineHistory = 6,
        LineHistoryDT = 7,
        LineOverlay = 8,
        LineOverlayDT = 9,
        Narrative = 10,
        Utilization = 11,
        Info = 12,
        Daily = 13,
        Chart = 14,
        ChartDT = 15,
        ROMSingle = 16,
        ROMMulti = 17,
    }

    /// <summary>
    /// One scan list per page, read as pages[p] where p is the page's position in PagePrintModes,
    /// so its entries must line up with PagePrintModes. GeneratePDF also walks it to find the
    /// longest scan length.
    /// </summary>
    public static List<List<ScanClass>> pages = new();
    /// <summary>
    /// ROM procedure results per page, read as pagesROM[p] with the same page position p. Both ROM
    /// renderers take the first entry's procedure and test definitions for the layout.
    /// </summary>
    public static List<List<ROMProcedureResult>> pagesROM = new();
    /// <summary>
    /// Patients on the Daily report. CalcDailyPages and PrintDailyPage both walk it in list order,
    /// filling columns top to bottom.
    /// </summary>
    public static List<Global.DailyReportItem> dailyPatients = new();
    /// <summary>
    /// Position of the next patient PrintDailyPage will place. It carries over between successive
    /// Daily pages and only GeneratePDF resets it to 0.
    /// </summary>
    static int DailyIndex = 0;
    /// <summary>
    /// Day printed beside the Daily report heading by PrintBackground.
    /// </summary>
    public static DateTime dailyDay;
    /// <summary>
    /// Output order of the pages. Its count is also the total shown in the footers of non-daily
    /// pages and of the info page.
    /// </summary>
    public static List<PrintModes> PagePrintModes = new List<PrintModes>();

    /// <summary>
    /// Mode of the page being drawn, set by GeneratePDF before each page. Renderers and
    /// PrintHistoryScan read it to pick views, panels and captions, so calling them outside
    /// GeneratePDF uses whatever mode was set last.
    /// </summary>
    public static PrintModes CurrentPrintMode
    {
        get;
        set;
    }

    /// <summary>
    /// Free text printed at the bottom of history and line-overlay pages. History pages split it on
    /// line breaks; overlay pages word-wrap it, and when it is empty the overlay page has no
    /// comment box.
    /// </summary>
    public static string Comment
    {
        get;
        set;
    } = "";

    /// <summary>
    /// Top and bottom colours of the vertical gradient used on the header band, graph panels, info
    /// page boxes and ROM bar headers. gradientEnd is also the edge colour of the ROM result bars.
    /// </summary>
    static readonly SKColor gradientStart = new SKColor((byte)203, (byte)216, (byte)231);
    static readonly SKColor gradientEnd = new SKColor((byte)238, (byte)242, (byte)247);
    /// <summary>
    /// Gap between boxes in canvas units. At 300 units per inch, 30 is a tenth of an inch.
    /// </summary>
    static readonly float spacing = 30;
    /// <summary>
    /// DailyNameSpace pads each daily name column and sets how far the built-in logo sits below the
    /// top. rectangleRadius is the corner radius of content boxes. nameDateCurveFactor divides the
    /// band's line height into its corner radius and also serves as the shadow offset for band and
    /// table header text.
    /// </summary>
    const float DailyNameSpace = 20, rectangleRadius = 21, nameDateCurveFactor = 2.5f;

    /// <summary>
    /// Colours for the Normal, Test/Result and Impairment entries in the single ROM report's table
    /// and bars.
    /// </summary>
    static readonly SKColor cROMn = new SKColor(0, 202, 91);
    static readonly SKColor cROMt = new SKColor(40, 85, 135);
    static readonly SKColor cROMi = new SKColor(238, 32, 37);

    /// <summary>
    /// Shared render state reset by GeneratePDF. maxlen is the longest scan length among non-ROM
    /// pages and is passed to DrawScan so all graphs share one scale. currentPage is the running
    /// page number. dailyPages is the daily page total, computed once on first use.
    /// </summary>
    static int maxlen, currentPage, dailyPages;

    /// <summary>
    /// Landscape is used for the wide layouts: two-scan and history bars, line history, charts and
    /// both ROM reports. BarGraph, BarGraphDT, both line overlays, Narrative, Utilization, Info and
    /// Daily print portrait.
    /// </summary>
    private static bool IsLandscape(PrintModes mode)
    {
        switch (mode)
        {
            case PrintModes.BarGraph2:
            case PrintModes.BarGraphHistory:
            case PrintModes.BarGraph2DT:
            case PrintModes.BarGraphHistoryDT:
            case PrintModes.LineHistory:
            case PrintModes.LineHistoryDT:
            case PrintModes.Chart:
            case PrintModes.ChartDT:
            case PrintModes.ROMSingle:
            case PrintModes.ROMMulti:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Converts a point size into canvas units by multiplying by 4.5, so 12 becomes 54 and 10
    /// becomes 45. Every font in this class is sized through it.
    /// </summary>
    public static float SKFontSizeat300DPI(float fontSize)
    {
        return fontSize * 4.5f;
    }

    /// <summary>
    /// Renders a single page of the current print mode to an SkiaSharp
    /// SVG image, returning the SVG content as a UTF-8 string.
    /// </summary>
    static string RenderPageToSvg(int pageIndex, bool landscape, ref bool moreDailyPages)
    {
        // The canvas is 300 units per inch: portrait is 2550 by 3300 and landscape 3300 by 2550.
        // Any exception is logged through Global.ErrorLog and an empty string is returned, which
        // GeneratePDF still adds as a page.
        try
        {
            float wInch = landscape ? 11 : 8.5f;
            float hInch = landscape ? 8.5f : 11;
            float width = wInch * 300;
            float height = hInch * 300;

            using var stream = new SKDynamicMemoryWStream();
            using (var canvas = SKSvgCanvas.Create(new SKRect(0, 0, width, height), stream))
            {
                canvas.Clear(SKColors.White);

                // The drawable area leaves a half-inch margin on every side: 2250 by 3000
                // portrait, 3000 by 2250 landscape. Translate moves the origin to the margin
                // corner, so renderers draw from (0, 0).
                float marginedWidth = (wInch - 1) * 300;
                float marginedHeight = (hInch - 1) * 300;
                canvas.Translate(150, 150);

                // Only the modes listed here draw content. pageIndex selects from pages or
                // pagesROM, while Info, Utilization and Daily take no per-page data. Only Daily
                // reports whether more pages follow.
                switch (CurrentPrintMode)
                {
                    case PrintModes.Info:
                        PrintInfoReport(canvas, marginedWidth);
                        break;
                    case PrintModes.Utilization:
                        PrintUtilization(canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.Daily:
                        moreDailyPages = PrintDailyPage(canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.BarGraphHistory:
                    case PrintModes.BarGraphHistoryDT:
                    case PrintModes.LineHistory:
                    case PrintModes.LineHistoryDT:
                        // History and line-history modes share one renderer, which reads
                        // CurrentPrintMode to choose bars or lines and the delta or DT view.
                        PrinHistoryPage(pages[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.LineOverlay:
                    case PrintModes.LineOverlayDT:
                        PrintLineOverlayPage(pages[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.BarGraph:
                    case PrintModes.BarGraph2:
                    case PrintModes.BarGraphDT:
                    case PrintModes.BarGraph2DT:
                    case PrintModes.Chart:
                    case PrintModes.ChartDT:
                        // Single, two-scan and chart pages share the bar-graph renderer, which
                        // throws when a page holds more than two scans.
                        PrintBarGraphPage(pages[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.Narrative:
                        PrintNarative(pages[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.ROMSingle:
                        PrintROMSingle(pagesROM[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                    case PrintModes.ROMMulti:
                        PrintROMMulti(pagesROM[pageIndex], canvas, marginedWidth, marginedHeight);
                        break;
                }
            }

            // The stream is detached only after the canvas's using block has disposed the SVG
            // canvas, so the document is complete before its bytes are turned into a string.
            using var data = stream.DetachAsData();
            return System.Text.Encoding.UTF8.GetString(data.ToArray());
        }
        catch (Exception e)
        {
            Global.ErrorLog("Printing - " + Global.GetCurrentMethodName() + " - " + e.ToString(), true);
            return "";
        }
    }

    /// <summary>
    /// Entry point that renders every page listed in PagePrintModes and returns the PDF bytes.
    /// Callers fill pages, pagesROM, dailyPatients and the other statics first. The counters are
    /// reset here, so a second call numbers from page 1 again.
    /// </summary>
    public static byte[] GeneratePDF()
    {
        //set up variables for rendering
        currentPage = 0;
        // DailyIndex and dailyPages must start at zero; otherwise a Daily page would resume
        // mid-list or reuse a page total from an earlier document.
        DailyIndex = 0;
        dailyPages = 0;
        maxlen = 0;
        // maxlen becomes the longest scan Length across all non-ROM page lists. For example, scans
        // of 300 and 420 samples give 420, so every graph in the document shares one length scale.
        for (int y = 0; y < pages.Count; y++)
        {
            for (int s = 0; s < pages[y].Count; s++)
            {
                // Lists for ROM pages are left out of maxlen. PagePrintModes is indexed by the
                // position in pages, so pages must not hold more lists than PagePrintModes has
                // entries.
                if (PagePrintModes[y] != PrintModes.ROMSingle && PagePrintModes[y] != PrintModes.ROMMulti)
                {
                    maxlen = Math.Max(maxlen, pages[y][s].Length);
                }
            }
        }

        List<(string svgContent, bool landscape)> renderedPages = new();

        for (int p = 0; p < PagePrintModes.Count; p++)
        {
            // CurrentPrintMode is set before drawing because every renderer reads it. currentPage
            // is bumped first so the first page prints as Page 1.
            CurrentPrintMode = PagePrintModes[p];
            bool landscape = IsLandscape(CurrentPrintMode);
            currentPage++;

            // A Daily entry can expand into several PDF pages. RenderPageToSvg is called again
            // while PrintDailyPage reports patients left, and each call continues from DailyIndex.
            // For example, 50 patients at 40 per page give two SVG pages from one PagePrintModes
            // entry.
            if (CurrentPrintMode == PrintModes.Daily)
            {
                bool moreDailyPages;
                do
                {
                    moreDailyPages = false;
                    string svg = RenderPageToSvg(p, landscape, ref moreDailyPages);
                    renderedPages.Add((svg, landscape));
                    // Every extra daily page advances currentPage, so pages after the daily report
                    // are numbered past it.
                    if (moreDailyPages)
                        currentPage++;
                } while (moreDailyPages);
            }
            else
            {
                // Non-daily renderers never set the flag, so a throwaway variable satisfies the
                // ref parameter.
                bool dummy = false;
                string svg = RenderPageToSvg(p, landscape, ref dummy);
                renderedPages.Add((svg, landscape));
            }
        }

        // Each rendered SVG becomes one QuestPDF page with zero margin, using Letter size turned
        // to landscape when the SVG was drawn wide. The half-inch margin therefore comes only from
        // the canvas translation.
        return Document.Create(container =>
        {
            foreach (var (svgContent, landscape) in renderedPages)
            {
                container.Page(page =>
                {
                    page.Size(landscape ? PageSizes.Letter.Landscape() : PageSizes.Letter);
                    page.Margin(0);
                    page.Content().Svg(svgContent);
                });
            }
        }).GeneratePdf();
    }

    #region Primitive Shape Drawings
    /// <summary>
    /// Sum of all column widths. The daily layout compares it with the available width each time a
    /// column is added.
    /// </summary>
    private static float ListSum(List<float> list)
    {
        float tot = 0;
        for (int x = 0; x < list.Count; x++)
        {
            tot += list[x];
        }
        return tot;
    }

    /// <summary>
    /// Sum of the first count entries. Applied to column widths it gives the left x of column
    /// count; for example, widths 300, 400 and 350 with count 2 give 700. count must not exceed the
    /// list length.
    /// </summary>
    private static float ListSum(List<float> list, int count)
    {
        float tot = 0;
        for (int x = 0; x < count; x++)
        {
            tot += list[x];
        }
        return tot;
    }

    /// <summary>
    /// Builds a rounded-rectangle path from left, top, width and height with equal corner radii c.
    /// The caller owns the builder and disposes it.
    /// </summary>
    private static SKPathBuilder CurvedRectanglePath(float l, float t, float w, float h, float c)
    {
        SKPathBuilder path = new SKPathBuilder();
        path.AddRoundRect(new SKRect(l, t, l + w, t + h), c, c, SKPathDirection.Clockwise);
        return path;
    }

    /// <summary>
    /// Runs the same code as FillCurvedRectangle, so whether the shape is stroked or filled depends
    /// only on the paint's Style.
    /// </summary>
    private static void DrawCurvedRectangle(SKCanvas canvas, SKPaint paint, float l, float t, float w, float h, float c)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPathBuilder path = CurvedRectanglePath(l, t, w, h, c);
            canvas.DrawPath(path.Detach(), paint);
        }, nameof(DrawCurvedRectangle));
    }

    private static void FillCurvedRectangle(SKCanvas canvas, SKPaint paint, float l, float t, float w, float h, float c)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPathBuilder path = CurvedRectanglePath(l, t, w, h, c);
            canvas.DrawPath(path.Detach(), paint);
        }, nameof(FillCurvedRectangle));
    }

    /// <summary>
    /// Fills first and strokes second, so the outline sits on top of the fill.
    /// </summary>
    private static void DrawFillCurvedRectangle(SKCanvas canvas, SKPaint fillPaint, SKPaint strokePaint, float l, float t, float w, float h, float c)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            FillCurvedRectangle(canvas, fillPaint, l, t, w, h, c);
            DrawCurvedRectangle(canvas, strokePaint, l, t, w, h, c);
        }, nameof(DrawFillCurvedRectangle));
    }

    /// <summary>
    /// Layering order matters. A half-transparent black copy offset ds right and down is filled
    /// first. The box then covers all of it except the offset edge, leaving a shadow on the right
    /// and bottom. The outline is stroked last.
    /// </summary>
    private static void DrawFillCurvedRectangleDropShadow(SKCanvas canvas, SKPaint fillPaint, SKPaint strokePaint, float l, float t, float w, float h, float c, float ds)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPaint drop = new SKPaint() { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 128) };
            FillCurvedRectangle(canvas, drop, l + ds, t + ds, w, h, c);
            FillCurvedRectangle(canvas, fillPaint, l, t, w, h, c);
            DrawCurvedRectangle(canvas, strokePaint, l, t, w, h, c);
        }, nameof(DrawFillCurvedRectangleDropShadow));
    }

    /// <summary>
    /// Works like the shadowed box, but fills with a linear gradient at angle a degrees. With a =
    /// 90, cos is 0 and sin is 1, so the gradient runs from the top centre (l + w/2, t) to the
    /// bottom centre (l + w/2, t + h) with c1 at the top. Clamp keeps the end colours beyond the
    /// ends.
    /// </summary>
    private static void DrawFillGradientCurvedRectangleDropShadow(SKCanvas canvas, SKPaint strokePaint, SKColor c1, SKColor c2, float a, float l, float t, float w, float h, float c, float ds)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPaint drop = new SKPaint() { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 128) };
            FillCurvedRectangle(canvas, drop, l + ds, t + ds, w, h, c);
            float r = a * MathF.PI / 180;
            float drx = MathF.Cos(r), dry = MathF.Sin(r);
            using SKShader shader = SKShader.CreateLinearGradient(
                new SKPoint(l + w / 2 - drx * w / 2, t + h / 2 - dry * h / 2),
                new SKPoint(l + w / 2 + drx * w / 2, t + h / 2 + dry * h / 2),
                new SKColor[] { c1, c2}, 
                null, 
                SKShaderTileMode.Clamp);
            using SKPaint paint = new SKPaint() { Style = SKPaintStyle.Fill, Shader = shader };
            DrawFillCurvedRectangle(canvas, paint, strokePaint, l, t, w, h, c);
        }, nameof(DrawFillGradientCurvedRectangleDropShadow));
    }

    /// <summary>
    /// Centres s between x positions l1 and l2 with its top at t; the baseline is t minus the font
    /// ascent, which is negative in SkiaSharp. For example, l1 0, l2 1000 and a text width of 200
    /// start the text at x 400. The optional underline runs half the descent below the baseline
    /// across the text width.
    /// </summary>
    public static void DrawStringCenter(SKCanvas canvas, SKFont f, SKPaint paint, string s, float l1, float l2, float t, bool underline = false)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            canvas.DrawText(s, ((l2 + l1) - f.MeasureText(s)) / 2, t - f.Metrics.Ascent, f, paint);
            if (underline)
            {
                canvas.DrawLine(((l2 + l1) - f.MeasureText(s)) / 2, t - f.Metrics.Ascent + f.Metrics.Descent / 2, ((l2 + l1) + f.MeasureText(s)) / 2, t - f.Metrics.Ascent + f.Metrics.Descent / 2, paint);
            }
        }, nameof(DrawStringCenter));
    }

    /// <summary>
    /// Right-aligns s so it ends at x = l1 with its top at t. ds draws it with a 3-unit shadow, and
    /// underline adds a line half the descent below the baseline.
    /// </summary>
    public static void DrawStringRight(SKCanvas canvas, SKFont f, SKPaint paint, string s, float l1, float t, bool ds, bool underline = false)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            float x = l1 - f.MeasureText(s);
            if (ds)
            {
                DrawStringDropShadow(canvas, s, f, paint, x, t, 3);
            }
            else
            {
                canvas.DrawText(s, x, t - f.Metrics.Ascent, f, paint);
            }
            if (underline)
            {
                canvas.DrawLine(x, t - f.Metrics.Ascent + f.Metrics.Descent / 2, x + f.MeasureText(s), t - f.Metrics.Ascent + f.Metrics.Descent / 2, paint);
            }
        }, nameof(DrawStringRight));
    }

    /// <summary>
    /// Draws s twice: first a half-transparent black copy offset ds both ways, then the text in
    /// paint on top. y is the top of the text, not the baseline.
    /// </summary>
    private static void DrawStringDropShadow(SKCanvas canvas, string s, SKFont f, SKPaint paint, float x, float y, float ds)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPaint dropShadow = new SKPaint();
            dropShadow.Color = new SKColor(0, 0, 0, 128);
            canvas.DrawText(s, x + ds, y - f.Metrics.Ascent + ds, f, dropShadow);
            canvas.DrawText(s, x, y - f.Metrics.Ascent, f, paint);
        }, nameof(DrawStringDropShadow));
    }

    /// <summary>
    /// Fits img inside rect, keeping its aspect ratio and centring it along the axis with spare
    /// room. For example, a 400 by 100 rect (ratio 4) and a 200 by 100 image (ratio 2): 4 &gt; 2,
    /// so the image is drawn 200 wide and 100 high, starting 100 in from the left.
    /// </summary>
    private static void DrawImageCentered(SKCanvas canvas, SKImage img, SKRect rect)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            SKRect drawRect;
            if (rect.Width / rect.Height > (float)img.Width / img.Height) //image is taller than rect
            {
                float iW = (float)img.Width / img.Height * rect.Height;
                float left = rect.Left + (rect.Width - iW) / 2;
                drawRect = new SKRect(left, rect.Top, left + iW, rect.Bottom);
            }
            else
            {
                // Otherwise width is the limit. For example, a 100 by 400 rect and a 100 by 100
                // image give a drawn height of 100, centred 150 down.
                float iH = (float)img.Height / img.Width * rect.Width;
                float top = rect.Top + (rect.Height - iH) / 2;
                drawRect = new SKRect(rect.Left, top, rect.Right, top + iH);
            }

            canvas.DrawImage(img, drawRect, SKSamplingOptions.Default);
        }, nameof(DrawImageCentered));
    }

    #endregion

    /// <summary>
    /// Greedy word wrap by measured width that breaks only at single spaces; a word wider than
    /// maxWidth stays unbroken on a line of its own. For example, with maxWidth 100, words 40 wide
    /// and a space of 10, 'a b' reaches 90 and adding 'c' would reach 140, so the lines are 'a b'
    /// and 'c'.
    /// </summary>
    static List<string> WrapText(string text, SKFont font, float maxWidth)
    {
        List<string> lines = new List<string>();
        // Null or empty text yields no lines, so callers draw nothing.
        if (string.IsNullOrEmpty(text)) return lines;

        float spaceWidth = font.MeasureText(" ");
        System.Text.StringBuilder currentLine = new System.Text.StringBuilder();
        float currentLineWidth = 0;

        foreach (string word in text.Split(' '))
        {
            // Consecutive spaces produce empty entries. Each adds a space width without adding
            // text, so runs of spaces make the following words break sooner.
            if (word.Length == 0)
            {
                currentLineWidth += spaceWidth;
                continue;
            }
            float wordWidth = font.MeasureText(word);
            // The currentLineWidth > 0 test keeps a word that is too wide on its own line instead
            // of first closing an empty line.
            if (currentLineWidth > 0 && currentLineWidth + spaceWidth + wordWidth > maxWidth)
            {
                lines.Add(currentLine.ToString().TrimEnd());
                currentLine.Clear();
                currentLineWidth = 0;
            }
            if (currentLineWidth > 0)
            {
                currentLine.Append(' ');
                currentLineWidth += spaceWidth;
            }
            currentLine.Append(word);
            currentLineWidth += wordWidth;
        }
        // The last line is added without TrimEnd, unlike lines closed by an overflow.
        if (currentLine.Length > 0) lines.Add(currentLine.ToString());
        return lines;
    }

    /// <summary>
    /// Draws the frame shared by every report except the info page and returns the area left for
    /// content. The footer puts the page label on the bottom text line with a rule above it. The
    /// header has the built-in logo 160 units high at the left with two title lines beside it, the
    /// practice name and address right-aligned, the practice logo between them, and a gradient band
    /// at y 200 holding the patient or daily heading.
    /// </summary>
    static SKRect PrintBackground(SKCanvas canvas, float w, float h, bool daily, string title)
    {
        using SKPaint blackPaint = new SKPaint { Color = SKColors.Black };
        using SKFont f1 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(12));
        using SKFont f2 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.BoldItalic), SKFontSizeat300DPI(12));
        using SKFont f3 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
        using SKFont f4 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
        using SKFont f5 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(15));
        using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
        using SKPaint linePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(40, 85, 135),
            StrokeWidth = 3
        };

        // Line heights for each font, found by subtracting the negative ascent from the descent.
        // They set the footer height, the band height and the title offsets below.
        float yM1 = -f1.Metrics.Ascent + f1.Metrics.Descent;
        float yM5 = -f5.Metrics.Ascent + f5.Metrics.Descent;
        float yM3 = -f3.Metrics.Ascent + f3.Metrics.Descent;
        float yM6 = -f6.Metrics.Ascent + f6.Metrics.Descent;
        float yM4 = -f4.Metrics.Ascent + f4.Metrics.Descent;

        // The daily page total is counted once per document, on the first daily page, because only
        // GeneratePDF resets dailyPages.
        if (daily && dailyPages == 0) dailyPages = CalcDailyPages(w, h);

        // For non-daily pages the total is PagePrintModes.Count, one entry per page of every kind
        // (ROM pages have no entry in pages).
        string page = daily ? ($"Page {currentPage} of {dailyPages}") : ($"Page {currentPage} of {PagePrintModes.Count}");
        // r starts as the page label's width and is later widened to the widest address line, so
        // the address block and the logo divider line up with the wider of the two.
        float r = f3.MeasureText(page);
        float message = yM3;
        // The label sits on the last text line, ending at h, with the rule one line height above
        // it. The short vertical divider stands one 'X' width left of the label.
        canvas.DrawText(page, w - r, h - message - f3.Metrics.Ascent, f3, blackPaint);
        canvas.DrawLine(0, h - message, w, h - message, linePaint);
        canvas.DrawLine(w - r - f3.MeasureText("X"), h - message, w - r - f3.MeasureText("X"), h, linePaint);

        // Without the built-in logo the ratio falls back to 1, so 160 units of width are still
        // reserved and the titles start at the same x. A 600 by 300 logo gives ratio 2, so the
        // titles start at 320.
        float liW = Global.Images.VelbevioLogo?.Width ?? 1;
        float liH = Global.Images.VelbevioLogo?.Height ?? 1;
        float liR = liW / liH;
        float liWl = 160 * liR;

        if (Global.Images.VelbevioLogo != null)
            canvas.DrawImage(Global.Images.VelbevioLogo, new SKRect(0, DailyNameSpace, liWl, DailyNameSpace + 160), SKSamplingOptions.Default);
        // Titles start right of the logo, 0.7 and 1.8 line heights down. The second word is placed
        // just past the measured first, so the two read as one line in two styles.
        DrawStringDropShadow(canvas, "Ralmetra Cloud", f1, blackPaint, liWl, yM1 * 0.7f, 3);
        DrawStringDropShadow(canvas, "Next", f2, blackPaint, liWl + f1.MeasureText("Ralmetra Cloud"), yM1 * 0.7f, 3);
        DrawStringDropShadow(canvas, title, f1, blackPaint, liWl, yM1 * 1.8f, 3);
        // The band spans the width minus 10, leaving room for its 10-unit shadow, starts at y 200
        // and is 1.5 lines of the 15-point bold font high. Its corner radius is that line height
        // divided by 2.5.
        DrawFillGradientCurvedRectangleDropShadow(canvas, linePaint, gradientStart, gradientEnd, 90, 0, 200, w - 10, yM5 * 1.5f, yM5 / nameDateCurveFactor, 10);

        r = Math.Max(r, f3.MeasureText(Global.Settings.ClinicName));
        r = Math.Max(r, f3.MeasureText(Global.Settings.ClinicAddress1));
        r = Math.Max(r, f3.MeasureText(Global.Settings.ClinicAddress2));
        canvas.DrawText(Global.Settings.ClinicName, w - r, -f3.Metrics.Ascent, f3, blackPaint);
        canvas.DrawText(Global.Settings.ClinicAddress1, w - r, message - f3.Metrics.Ascent, f3, blackPaint);
        canvas.DrawText(Global.Settings.ClinicAddress2, w - r, message * 2 - f3.Metrics.Ascent, f3, blackPaint);
        // The practice logo is fitted between the end of the wider title line and 5 units left of
        // the address block, within the top 200 units.
        if (Global.Settings.Logo != null)
        {
            float local = Math.Max(f1.MeasureText("Ralmetra Cloud") + f2.MeasureText("Next"), f1.MeasureText(title)) + liWl;
            DrawImageCentered(
                canvas,
                Global.Settings.Logo,
                new SKRect(
                    local,
                    0,
                    w - r - 5,
                    200
                )
            );
        }
        // Divider between the logo area and the address block, drawn even when no practice logo is
        // set.
        canvas.DrawLine(w - r - 5, 0, w - r - 5, 200, linePaint);

        // Patient pages put the name at the left of the band and the print date at the right.
        // Daily pages print their own heading and day instead.
        if (!daily)
        {
            DrawStringDropShadow(canvas, Global.Patient?.FullName ?? "", f5, blackPaint, 10, 200 + yM5 / 4, nameDateCurveFactor);
            canvas.DrawText("Print Date:", w - f6.MeasureText("Print Date:||"), 200 + yM6 / 4 - f6.Metrics.Ascent, f6, blackPaint);
            string date = DateTime.Today.ToLongDateString();
            canvas.DrawText(date, w - f6.MeasureText(date + "||"), 200 + yM6 * 5 / 4 - f6.Metrics.Ascent, f6, blackPaint);

            // Symptoms and diagnosis go in a strip from just past the patient name to before the
            // date. Each is clipped to a single 10-point line, so long text is cut off rather than
            // wrapped.
            float sl = f5.MeasureText(Global.Patient?.FullName ?? "") + spacing + 10;
            float sl2 = w - f5.MeasureText(date + "|||") - sl;
            float textboxTop = 200 + yM5 / 8;
            // An empty string skips the line. With no patient, null compared with an empty string
            // is unequal, so the label is drawn with nothing after it.
            if (Global.Patient?.Symptoms != "")
            {
                canvas.Save();
                canvas.ClipRect(new SKRect(sl, textboxTop, sl + sl2, textboxTop + yM4), SKClipOperation.Intersect);
                canvas.DrawText("Symptoms: " + Global.Patient?.Symptoms, sl, textboxTop - f4.Metrics.Ascent, f4, blackPaint);
                canvas.Restore();
            }
            // The diagnosis line sits one 10-point line below the symptoms line, whether or not
            // symptoms were printed.
            if (Global.Patient?.Diagnosis != "")
            {
                float diagnosisTop = textboxTop + yM4;
                canvas.Save();
                canvas.ClipRect(new SKRect(sl, diagnosisTop, sl + sl2, diagnosisTop + yM4), SKClipOperation.Intersect);
                canvas.DrawText("Diagnosis: " + Global.Patient?.Diagnosis, sl, diagnosisTop - f4.Metrics.Ascent, f4, blackPaint);
                canvas.Restore();
            }
        }
        else
        {
            // The daily heading goes at the left of the band and the report day is right-aligned,
            // padded by a bar character's width from the edge.
            DrawStringDropShadow(canvas, "Daily Scan Report", f5, blackPaint, 0, 200 + yM5 / 4, nameDateCurveFactor);
            DrawStringDropShadow(canvas, dailyDay.ToLongDateString(), f5, blackPaint, w - f5.MeasureText(dailyDay.ToLongDateString() + "|"), 200 + yM5 / 4, nameDateCurveFactor);
        }

        // Return a rect representing the rest of the page
        return new SKRect(0, 200 + yM5 * 1.5f, w - 10, h - message);
    }

    /// <summary>
    /// Draws one grid cell of a history page: a white shadowed box with a detail strip along the
    /// bottom. A scan with data is drawn as a graph inside the box's stroke. A scan without data
    /// shows its date and any Fossa and MCT readings, centred in large bold text.
    /// </summary>
    private static void PrintHistoryScan(SKCanvas canvas, ScanClass scan, float l, float t, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont f1 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(15));
            using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
            using SKPaint fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            using SKPaint black = new SKPaint { Color = SKColors.Black };
            using SKPaint line = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            using SKPaint pPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorPatternPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint cPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorCompositePrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint nPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorNormalPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint prePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorPrePrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint postPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorPostPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint prePostPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorPreWhenPostPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };

            DrawFillCurvedRectangleDropShadow(canvas, fill, line, l, t, w, h, rectangleRadius, 10);
            // Height of one 10-point line, which is also the height of the bottom strip holding
            // the detail text or date.
            float yM2 = -f6.Metrics.Ascent + f6.Metrics.Descent;
            canvas.DrawLine(l, t + h - yM2, l + w, t + h - yM2, line);

            if (scan.Data.Length > 0)
            {
                string s = scan.GetDetailString();
                canvas.Save();
                canvas.ClipRect(new SKRect(l + 10, t + h - yM2, l + w, t + h), SKClipOperation.Intersect);
                canvas.DrawText(s, l + 10, t + h - yM2 - f6.Metrics.Ascent, f6, black);
                canvas.Restore();

                // The colour comes from the first matching flag: normal, composite, pattern,
                // pre-when-post, pre, otherwise post.
                SKPaint? paint = scan.Normal ? nPaint : scan.Composite ? cPaint : scan.Pat ? pPaint : scan.PreWhenPost ? prePostPaint : scan.Pre ? prePaint : postPaint;

                // In line-DT history with the highlight-area setting on, a translucent band at
                // half the configured alpha marks HighlightLow to HighlightHigh on the DTMin to
                // DTMax axis. For example, DTMin -2, DTMax 2, low -0.5, high 0.5 and an inner
                // width of 997 start the band 373.9 in from the inner left and make it 249.25
                // wide.
                if (CurrentPrintMode == PrintModes.LineHistoryDT && Global.Settings.YoungbloodArea)
                {
                    using SKPaint rec = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = new SKColor(0, 0, 0, (byte)(Global.Settings.HighlightAlpha / 2))
                    };
                    float start = l + line.StrokeWidth / 2 + (Global.Settings.HighlightLow - Global.Settings.DTMin) / (Global.Settings.DTMax - Global.Settings.DTMin) * (w - line.StrokeWidth);
                    float end = (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / (Global.Settings.DTMax - Global.Settings.DTMin) * (w - line.StrokeWidth);
                    canvas.DrawRect(SKRect.Create(start, t + line.StrokeWidth / 2, end, h - yM2 - line.StrokeWidth), rec);
                }
                // History modes map to graph views: LineHistoryDT to DT, LineHistory to Delta,
                // BarGraphHistory to BarDelta, and anything else (BarGraphHistoryDT here) to
                // BarDT.
                ViewType v = CurrentPrintMode == PrintModes.LineHistoryDT ? ViewType.DT : CurrentPrintMode == PrintModes.LineHistory ? ViewType.Delta : CurrentPrintMode == PrintModes.BarGraphHistory ? ViewType.BarDelta : ViewType.BarDT;
                // The graph area is inset by half the border stroke on each side so the plot stays
                // inside the outline. The line flag is always on for LineHistory but needs DTLines
                // for LineHistoryDT, because && binds tighter than ||.
                scan.DrawScan(
                    v,
                    canvas,
                    paint!.Color,
                    maxlen,
                    l + line.StrokeWidth / 2,
                    t + line.StrokeWidth / 2,
                    w - line.StrokeWidth,
                    h - yM2 - line.StrokeWidth,
                    CurrentPrintMode == PrintModes.LineHistory || CurrentPrintMode == PrintModes.LineHistoryDT && Global.Settings.DTLines,
                    Global.Settings.DeltaDT,
                    true,
                    lineGaph: true);

                // Only LineHistory draws the patient's Breaks[2] positions across the cell, scaled
                // against maxlen. With no patient the loop condition is false and no lines are
                // drawn.
                if (CurrentPrintMode == PrintModes.LineHistory)
                {
                    using SKPaint lRed = new SKPaint
                    {
                        Style = SKPaintStyle.Stroke,
                        Color = Global.Settings.ColorBreakLinesPrint
                    };
                    for (int x = 0; x < Global.Patient?.Breaks[2].Count; x++)
                    {
                        float yline = t + Global.Patient.Breaks[2][x] / ((maxlen - 2) / 12.8f) * (h - yM2);
                        canvas.DrawLine(l, yline, l + w, yline, lRed);
                    }
                }
            }
            else
            {
                string date = scan.ScanDateTime.ToShortDateString() + " " + scan.ScanDateTime.ToShortTimeString();
                canvas.Save();
                canvas.ClipRect(new SKRect(l + 10, t + h - yM2, l + w, t + h), SKClipOperation.Intersect);
                canvas.DrawText(date, l + 10, t + h - yM2 - f6.Metrics.Ascent, f6, black);
                canvas.Restore();

                string str = "";
                // Fossa and MCT print only when not NaN, each as an absolute value to two places
                // followed by R when negative and L otherwise. For example, -0.25 becomes 'Fossa:
                // 0.25R'.
                if (!float.IsNaN(scan.Fossa))
                    str = str + "Fossa: " + Math.Abs(scan.Fossa).ToString("0.00") + (scan.Fossa < 0 ? "R" : "L");
                if (!float.IsNaN(scan.Fossa) && !float.IsNaN(scan.MCT))
                    str += Environment.NewLine;
                if (!float.IsNaN(scan.MCT))
                    str = str + "MCT: " + Math.Abs(scan.MCT).ToString("0.00") + (scan.MCT < 0 ? "R" : "L");
                if (str.Length > 0)
                {
                    // The one or two lines are stacked and centred both ways in the cell using the
                    // bold line height.
                    string[] strs = str.Split(Environment.NewLine);
                    float fH = -f1.Metrics.Ascent + f1.Metrics.Descent;
                    float fY = t + (h - strs.Length * fH) / 2;
                    for (int x = 0; x < strs.Length; x++)
                    {
                        float fX = l + (w - f1.MeasureText(strs[x])) / 2;
                        canvas.DrawText(strs[x], fX, fY + x * fH - f1.Metrics.Ascent, f1, black);
                    }
                }
            }
        }, nameof(PrintHistoryScan));
    }

    /// <summary>
    /// Lays out scans row by row in a grid of PrintHistoryColumns by PrintHistoryRows above a
    /// comment box that holds PrintoutComentLines lines. Scans beyond the grid's capacity are not
    /// printed.
    /// </summary>
    private static void PrinHistoryPage(List<ScanClass> scans, SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
            using SKPaint line = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            SKRect mainRect = PrintBackground(canvas, w, h, false, "Spinal Thermography Report");
            // Cell width divides the content width, minus the gaps between columns, by the column
            // count. For example, width 2990 and three columns give (2990 - 60) / 3 = 976.7. Cell
            // height likewise leaves room for the comment box and rows + 2 gaps.
            float wQ = (mainRect.Width - spacing * (Global.Settings.PrintHistoryColumns - 1)) / Global.Settings.PrintHistoryColumns;
            float fY = -f6.Metrics.Ascent + f6.Metrics.Descent;
            float fY2 = fY * Global.Settings.PrintoutComentLines;
            float hQ = (mainRect.Height - fY2 - spacing * (Global.Settings.PrintHistoryRows + 2)) / Global.Settings.PrintHistoryRows;

            for (int x = 0; x < scans.Count && x < Global.Settings.PrintHistoryColumns * Global.Settings.PrintHistoryRows; x++)
            {
                // Scan x goes to column x % columns and row x / columns, and the first row starts
                // one gap below the band.
                PrintHistoryScan(canvas, scans[x], mainRect.Left + x % Global.Settings.PrintHistoryColumns * (wQ + spacing), mainRect.Top + x / Global.Settings.PrintHistoryColumns * (hQ + spacing) + spacing, wQ, hQ);
            }
            using SKPaint fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            using SKPaint black = new SKPaint { Color = SKColors.Black };
            // The comment box sits just above the content bottom. Its text is clipped to the box,
            // so extra or long lines are cut off.
            DrawFillCurvedRectangleDropShadow(canvas, fill, line, mainRect.Left, mainRect.Bottom - fY2 - 30, mainRect.Width, fY2, rectangleRadius, 10);
            canvas.Save();
            canvas.ClipRect(new SKRect(mainRect.Left + 10, mainRect.Bottom - fY2 - spacing, mainRect.Right, mainRect.Bottom - spacing), SKClipOperation.Intersect);
            // Splitting on both CR and LF with empty entries removed keeps CRLF endings from
            // producing blank lines, but it also drops blank lines the user typed.
            string[] lines = Comment.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int x = 0; x < lines.Length && x < Global.Settings.PrintoutComentLines; x++)
            {
                canvas.DrawText(lines[x], mainRect.Left + 10, mainRect.Bottom - fY2 - spacing + x * fY - f6.Metrics.Ascent, f6, black);
            }
            canvas.Restore();
        }, nameof(PrinHistoryPage));

    }

    /// <summary>
    /// Draws several scans overlaid on one graph below a table that lists them. The table box at
    /// the top has a header row plus one row per scan, and the word-wrapped Comment, if any, sits
    /// at the bottom. Between them is a gradient panel. LineOverlay splits it into left, delta and
    /// right thirds; the DT variant gives the DT view two thirds and puts delta in the last third.
    /// </summary>
    private static void PrintLineOverlayPage(List<ScanClass> scans, SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont font = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
            using SKFont fontBold = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
            using SKFont fontTitle = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
            using SKPaint line = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            using SKPaint pPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorPatternPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint cPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorCompositePrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            using SKPaint nPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorNormalPrint,
                StrokeWidth = Global.Settings.LineGraphWidthPrint
            };
            string un = Global.Settings.SI ? "cm" : "in";
            SKRect mainRect = PrintBackground(canvas, w, h, false, "Spinal Thermography Report");

            using SKPaint fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            using SKPaint black = new SKPaint { Color = SKColors.Black };
            float yM2 = -font.Metrics.Ascent + font.Metrics.Descent;
            // Table height is one line per scan plus the header line.
            float fY2 = yM2 * (scans.Count + 1);
            DrawFillCurvedRectangleDropShadow(canvas, fill, line, mainRect.Left, mainRect.Top + spacing, mainRect.Width, fY2, rectangleRadius, 10);
            // Column x positions come from measuring sample strings in the bold font, so each
            // column fits a typical value such as a full date and time.
            float[] xs = new float[6];
            xs[0] = mainRect.Left + 10;
            xs[1] = xs[0] + fontBold.MeasureText("12/12/2022 12:12:12 PM");
            xs[2] = xs[1] + fontBold.MeasureText("PAT - Pre .");
            xs[3] = xs[2] + fontBold.MeasureText("Listing .");
            xs[4] = xs[3] + fontBold.MeasureText("Note .");
            xs[5] = xs[4] + fontBold.MeasureText("Fossa .");
            DrawStringDropShadow(canvas, "Date/Time", fontBold, black, xs[0], mainRect.Top + spacing, nameDateCurveFactor);
            DrawStringDropShadow(canvas, "Type", fontBold, black, xs[1], mainRect.Top + spacing, nameDateCurveFactor);
            DrawStringDropShadow(canvas, "Listing", fontBold, black, xs[2], mainRect.Top + spacing, nameDateCurveFactor);
            DrawStringDropShadow(canvas, "Note", fontBold, black, xs[3], mainRect.Top + spacing, nameDateCurveFactor);
            DrawStringDropShadow(canvas, "Fossa", fontBold, black, xs[4], mainRect.Top + spacing, nameDateCurveFactor);
            DrawStringDropShadow(canvas, "Comment", fontBold, black, xs[5], mainRect.Top + spacing, nameDateCurveFactor);

            float fY = -fontTitle.Metrics.Ascent + fontTitle.Metrics.Descent;
            float commentHeight = 0;
            List<string>? commentLines = null;
            if (Comment != "")
            {
                // The comment wraps to the content width. Its box is exactly as tall as the lines,
                // sits at the content bottom, and leaves one gap above it for the graph's margin.
                commentLines = WrapText(Comment, fontTitle, mainRect.Width);
                commentHeight = commentLines.Count * fY + spacing;
                DrawFillCurvedRectangleDropShadow(canvas, fill, line, mainRect.Left, mainRect.Bottom - commentHeight, mainRect.Width, commentHeight - spacing, rectangleRadius, 10);
                float commentTop = mainRect.Bottom - commentHeight;
                canvas.Save();
                canvas.ClipRect(new SKRect(mainRect.Left, commentTop, mainRect.Right, commentTop + commentHeight - spacing), SKClipOperation.Intersect);
                for (int x = 0; x < commentLines.Count; x++)
                {
                    canvas.DrawText(commentLines[x], mainRect.Left, commentTop + x * fY - fontTitle.Metrics.Ascent, fontTitle, black);
                }
                canvas.Restore();
            }

            // The graph panel fills what is left between the table plus two gaps and the comment
            // plus one gap.
            SKRect graphRect = new SKRect(
                mainRect.Left,
                mainRect.Top + fY2 + spacing * 2,
                mainRect.Right,
                mainRect.Bottom - commentHeight - spacing
            );

            DrawFillGradientCurvedRectangleDropShadow(canvas, line,
            gradientStart, gradientEnd, 90,
            graphRect.Left, graphRect.Top,
            graphRect.Width, graphRect.Height,
            rectangleRadius, 10);

            // Six length labels, each the value (maxlen - 1) * y / 64 passed to Global.DistStr.
            // They are spaced evenly from one line above the bottom to two lines below the top and
            // printed at both edges. For example, maxlen 321 gives 0, 5, 10, 15, 20 and 25 before
            // formatting.
            for (float y = 0; y < 6; y++)
            {
                string scale = Global.DistStr((maxlen - 1) * y / 64, "0.0");
                float yscale = graphRect.Bottom - yM2 - y * (graphRect.Bottom - (graphRect.Top + 2 * yM2)) / 5;

                canvas.DrawText(scale, graphRect.Left, yscale - font.Metrics.Ascent, font, black);
                canvas.DrawText(scale, graphRect.Right - font.MeasureText(scale), yscale - font.Metrics.Ascent, font, black);
            }
            canvas.DrawText(un, graphRect.Left, graphRect.Top - font.Metrics.Ascent, font, black);
            canvas.DrawText(un, graphRect.Right - font.MeasureText(un), graphRect.Top - font.Metrics.Ascent, font, black);
            // The plot area is inset by the width of '10.0' on each side so the length labels stay
            // outside it.
            float f10 = font.MeasureText("10.0");
            graphRect.Left += f10;
            graphRect.Right -= f10;
            canvas.DrawLine(graphRect.Left, graphRect.Top, graphRect.Left, graphRect.Bottom, line);
            canvas.DrawLine(graphRect.Right, graphRect.Top, graphRect.Right, graphRect.Bottom, line);
            canvas.DrawLine(graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top, graphRect.Left + graphRect.Width * 2 / 3, graphRect.Bottom, line);
            // Captions along the top use Global.TempStr. LineOverlay labels 30 and 38 at the ends
            // of each side third and the signed 2 on both sides of the middle third. The DT
            // variant labels 30 and 38 across its two thirds and the signed 2 around the last
            // third.
            if (CurrentPrintMode == PrintModes.LineOverlay)
            {
                canvas.DrawLine(graphRect.Left + graphRect.Width / 3, graphRect.Top, graphRect.Left + graphRect.Width / 3, graphRect.Bottom, line);
                string t38 = Global.TempStr(38);
                string dt2 = Global.TempStr(2, true);
                canvas.DrawText(Global.TempStr(30), graphRect.Left, graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(t38, graphRect.Left + graphRect.Width / 3 - font.MeasureText(t38), graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(dt2, graphRect.Left + graphRect.Width / 3, graphRect.Top - font.Metrics.Ascent, font, black);
                DrawStringCenter(canvas, font, black, "DELTA-T", graphRect.Left, graphRect.Right, graphRect.Top);
                canvas.DrawText(dt2, graphRect.Left + graphRect.Width * 2 / 3 - font.MeasureText(dt2), graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(Global.TempStr(30), graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(t38, graphRect.Right - font.MeasureText(t38), graphRect.Top - font.Metrics.Ascent, font, black);
            }
            else
            {
                string t38 = Global.TempStr(38);
                string dt2 = Global.TempStr(2, true);
                canvas.DrawText(Global.TempStr(30), graphRect.Left, graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(t38, graphRect.Left + graphRect.Width * 2 / 3 - font.MeasureText(t38), graphRect.Top - font.Metrics.Ascent, font, black);
                canvas.DrawText(dt2, graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top - font.Metrics.Ascent, font, black);
                DrawStringCenter(canvas, font, black, "DELTA-T", graphRect.Left + graphRect.Width * 2 / 3, graphRect.Right, graphRect.Top);
                canvas.DrawText(dt2, graphRect.Right - font.MeasureText(dt2), graphRect.Top - font.Metrics.Ascent, font, black);
            }
            // The plot area starts one line down, below the captions. It is filled white, and the
            // highlight and dividers are drawn on top.
            graphRect.Top += yM2;
            canvas.DrawRect(graphRect, fill);
            canvas.DrawRect(graphRect, line);
            if (Global.Settings.YoungbloodArea)
            {
                using SKPaint rec = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = new SKColor(0, 0, 0, (byte)(Global.Settings.HighlightAlpha / 2))
                };
                // The highlight band as fractions of the DTMin to DTMax range: x is where it
                // starts and y is its width. For example, DTMin 0, DTMax 4, low 1 and high 2 give
                // x 0.25 and y 0.25, so in LineOverlay each side third gets a band a quarter of
                // its width, starting a quarter in.
                float y = (Global.Settings.HighlightHigh - Global.Settings.HighlightLow) / (Global.Settings.DTMax - Global.Settings.DTMin);
                float x = (Global.Settings.HighlightLow - Global.Settings.DTMin) / (Global.Settings.DTMax - Global.Settings.DTMin);
                if (CurrentPrintMode == PrintModes.LineOverlay)
                {
                    canvas.DrawRect(SKRect.Create(graphRect.Left + (x * graphRect.Width / 3), graphRect.Top, y * graphRect.Width / 3, graphRect.Height), rec);
                    canvas.DrawRect(SKRect.Create(graphRect.Left + (graphRect.Width * 2 / 3) + (x * graphRect.Width / 3), graphRect.Top, y * graphRect.Width / 3, graphRect.Height), rec);
                }
                else
                {
                    canvas.DrawRect(SKRect.Create(graphRect.Left + (x * graphRect.Width * 2 / 3), graphRect.Top, y * graphRect.Width * 2 / 3, graphRect.Height), rec);
                }
            }
            // The dividers are drawn again because the white fill covered the ones drawn before
            // the captions.
            if (CurrentPrintMode == PrintModes.LineOverlay)
                canvas.DrawLine(graphRect.Left + graphRect.Width / 3, graphRect.Top, graphRect.Left + graphRect.Width / 3, graphRect.Bottom, line);
            canvas.DrawLine(graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top, graphRect.Left + graphRect.Width * 2 / 3, graphRect.Bottom, line);

            // Scans are drawn from last to first, so the first listed scan ends up on top. Normal,
            // composite and pattern scans use their setting colours. Any other scan takes an
            // overlay colour by index, or black from index 10 on, in a paint created for this scan
            // and disposed at the end of the iteration.
            for (int x = scans.Count - 1; x >= 0; x--)
            {
                SKColor color;
                SKPaint? paint;
                SKPaint? dynamic = null;
                if (scans[x].Normal)
                {
                    color = Global.Settings.ColorNormalPrint;
                    paint = nPaint;
                }
                else if (scans[x].Composite)
                {
                    color = Global.Settings.ColorCompositePrint;
                    paint = cPaint;
                }
                else if (scans[x].Pat)
                {
                    color = Global.Settings.ColorPatternPrint;
                    paint = pPaint;
                }
                else
                {
                    color = x < 10 ? Global.Settings.ColorOverlayPrint[x] : SKColors.Black;
                    paint = new SKPaint
                    {
                        Style = SKPaintStyle.Stroke,
                        Color = color,
                        StrokeWidth = Global.Settings.LineGraphWidthPrint
                    };
                    dynamic = paint;
                }
                using SKPaint strong = new SKPaint { Color = color };
                // The table row for scan x sits x + 1 lines below the table top, leaving the first
                // line for the headers. Its text uses the scan's colour so rows match their
                // traces.
                float dY = yM2 * (x + 1) + mainRect.Top + spacing;
                canvas.DrawText(scans[x].ScanDateTime.ToString(), xs[0], dY - font.Metrics.Ascent, font, strong);
                // Type reads 'No Scan' for a scan without data; otherwise it is 'PAT-' for pattern
                // scans followed by Pre or Post.
                canvas.DrawText(scans[x].Data.Length == 0 ? "No Scan" : (scans[x].Pat ? "PAT-" : "") + (scans[x].Pre ? "Pre" : "Post"), xs[1], dY - font.Metrics.Ascent, font, strong);
                canvas.Save();
                canvas.ClipRect(new SKRect(xs[2], dY, xs[3], dY + yM2), SKClipOperation.Intersect);
                canvas.DrawText(scans[x].Listing, xs[2], dY - font.Metrics.Ascent, font, strong);
                canvas.Restore();
                canvas.DrawText(scans[x].Note, xs[3], dY - font.Metrics.Ascent, font, strong);
                if (!float.IsNaN(scans[x].Fossa))
                {
                    // Prints the Fossa magnitude through Global.TempStr to two places, followed by
                    // R when negative and L otherwise.
                    string fossaText = scans[x].Fossa < 0 ? Global.TempStr(-scans[x].Fossa, false, "0.00") + "R" : Global.TempStr(scans[x].Fossa, false, "0.00") + "L";
                    canvas.DrawText(fossaText, xs[4], dY - font.Metrics.Ascent, font, strong);
                }
                canvas.Save();
                canvas.ClipRect(new SKRect(xs[5], dY, mainRect.Right, dY + yM2), SKClipOperation.Intersect);
                canvas.DrawText(scans[x].Comment, xs[5], dY - font.Metrics.Ascent, font, strong);
                canvas.Restore();
                // Only the last-index scan, which is drawn first, requests delta lines. DeltaDT is
                // passed only when the page holds a single scan.
                if (CurrentPrintMode == PrintModes.LineOverlay)
                {
                    scans[x].DrawScan(ViewType.Left, canvas, paint!.Color, maxlen, graphRect.Left, graphRect.Top, graphRect.Width / 3, graphRect.Height, x == scans.Count - 1 && Global.Settings.DTLines, scans.Count == 1 && Global.Settings.DeltaDT, lineGaph: true);
                    scans[x].DrawScan(ViewType.Delta, canvas, paint!.Color, maxlen, graphRect.Left + graphRect.Width / 3, graphRect.Top, graphRect.Width / 3, graphRect.Height, x == scans.Count - 1, scans.Count == 1 && Global.Settings.DeltaDT, lineGaph: true);
                    scans[x].DrawScan(ViewType.Right, canvas, paint!.Color, maxlen, graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top, graphRect.Width / 3, graphRect.Height, x == scans.Count - 1 && Global.Settings.DTLines, scans.Count == 1 && Global.Settings.DeltaDT, lineGaph: true);
                }
                else
                {
                    scans[x].DrawScan(ViewType.Delta, canvas, paint!.Color, maxlen, graphRect.Left + graphRect.Width * 2 / 3, graphRect.Top, graphRect.Width / 3, graphRect.Height, x == scans.Count - 1, scans.Count == 1 && Global.Settings.DeltaDT, lineGaph: true);
                    scans[x].DrawScan(ViewType.DT, canvas, paint!.Color, maxlen, graphRect.Left, graphRect.Top, graphRect.Width * 2 / 3, graphRect.Height, x == scans.Count - 1 && Global.Settings.DTLines, scans.Count == 1 && Global.Settings.DeltaDT, lineGaph: true);
                }
                dynamic?.Dispose();
            }
            using SKPaint rd = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Global.Settings.ColorBreakLinesPrint
            };
            // LineOverlay draws Breaks[0] across the left third, Breaks[1] across the right third
            // and Breaks[2] across the middle delta third. The DT variant draws only Breaks[2], in
            // its delta third at the right.
            if (CurrentPrintMode == PrintModes.LineOverlay)
            {
                for (int y = 0; y < 3; y++)
                {
                    for (int x = 0; x < Global.Patient?.Breaks[y].Count; x++)
                    {
                        float yline = graphRect.Top + Global.Patient.Breaks[y][x] / ((maxlen - 2) / 12.8f) * graphRect.Height;
                        canvas.DrawLine((y == 0 ? 0 : y == 1 ? graphRect.Width * 2 / 3 : graphRect.Width / 3) + graphRect.Left,
                            yline,
                            (y == 0 ? graphRect.Width / 3 : y == 1 ? graphRect.Width : graphRect.Width * 2 / 3) + graphRect.Left,
                            yline,
                            rd);
                    }
                }
            }
            else
            {
                for (int x = 0; x < Global.Patient?.Breaks[2].Count; x++)
                {
                    float yline = graphRect.Top + Global.Patient.Breaks[2][x] / ((maxlen - 2) / 12.8f) * graphRect.Height;
                    canvas.DrawLine(graphRect.Left + graphRect.Width * 2 / 3,
                        yline,
                        graphRect.Left + graphRect.Width,
                        yline,
                        rd);
                }
            }
        }, nameof(PrintLineOverlayPage));
    }

    /// <summary>
    /// Draws one or two scans as bar graphs, or one bar graph beside a chart, above detail boxes.
    /// More than two scans throws once the background has been drawn.
    /// </summary>
    private static void PrintBarGraphPage(List<ScanClass> scans, SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
            using SKPaint linePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            SKRect mainRect = PrintBackground(canvas, w, h, false, "Spinal Thermography Report");
            if (scans.Count > 2) throw new IndexOutOfRangeException();
            using SKPaint fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            using SKPaint black = new SKPaint { Color = SKColors.Black };
            float yM2 = -f6.Metrics.Ascent + f6.Metrics.Descent;
            // Detail boxes hold PrintoutComentLines lines, and graphBottom is where their text
            // starts.
            float fY2 = yM2 * Global.Settings.PrintoutComentLines;
            float graphBottom = mainRect.Bottom - fY2 - spacing / 2;
            // Two scans and the chart modes split the detail area in half. Chart modes fill only
            // the left half, with the first scan's details, because the chart extends down into
            // the right half.
            if (scans.Count > 1 || CurrentPrintMode == PrintModes.Chart || CurrentPrintMode == PrintModes.ChartDT)
            {
                DrawFillCurvedRectangleDropShadow(canvas, fill, linePaint, mainRect.Left, mainRect.Bottom - fY2 - spacing, mainRect.Width / 2 - spacing, fY2, rectangleRadius, 10);
                canvas.Save();
                canvas.ClipRect(new SKRect(mainRect.Left, graphBottom, mainRect.Left + mainRect.Width / 2 - spacing / 2, graphBottom + fY2), SKClipOperation.Intersect);
                List<string> s1Lines = WrapText(scans[0].GetDetailString(), f6, mainRect.Width / 2);
                for (int i = 0; i < s1Lines.Count; i++)
                {
                    canvas.DrawText(s1Lines[i], mainRect.Left, graphBottom + i * yM2 - f6.Metrics.Ascent, f6, black);
                }
                canvas.Restore();
                if (CurrentPrintMode != PrintModes.Chart && CurrentPrintMode != PrintModes.ChartDT)
                {
                    DrawFillCurvedRectangleDropShadow(canvas, fill, linePaint, mainRect.Left + mainRect.Width / 2 + spacing, mainRect.Bottom - fY2 - spacing, mainRect.Width / 2 - spacing, fY2, rectangleRadius, 10);
                    canvas.Save();
                    canvas.ClipRect(new SKRect(mainRect.Left + mainRect.Width / 2 + spacing, graphBottom, mainRect.Right, graphBottom + fY2), SKClipOperation.Intersect);
                    List<string> s2Lines = WrapText(scans[1].GetDetailString(), f6, mainRect.Width / 2);
                    for (int i = 0; i < s2Lines.Count; i++)
                    {
                        canvas.DrawText(s2Lines[i], mainRect.Left + mainRect.Width / 2 + spacing, graphBottom + i * yM2 - f6.Metrics.Ascent, f6, black);
                    }
                    canvas.Restore();
                }
            }
            else
            {
                DrawFillCurvedRectangleDropShadow(canvas, fill, linePaint, mainRect.Left, mainRect.Bottom - fY2 - spacing, mainRect.Width, fY2, rectangleRadius, 10);
                canvas.Save();
                canvas.ClipRect(new SKRect(mainRect.Left, graphBottom, mainRect.Right, graphBottom + fY2), SKClipOperation.Intersect);
                List<string> detailLines = WrapText(scans[0].GetDetailString(), f6, mainRect.Width);
                for (int i = 0; i < detailLines.Count; i++)
                {
                    canvas.DrawText(detailLines[i], mainRect.Left, graphBottom + i * yM2 - f6.Metrics.Ascent, f6, black);
                }
                canvas.Restore();
            }
            // The graphs take what remains above the detail boxes.
            mainRect.Bottom -= fY2 + spacing;
            // Chart modes draw scan 0's bars (delta or DT) in the left half and DrawChart in the
            // right half. The chart is stretched down by the detail height plus gaps to use the
            // space where no right detail box was drawn.
            if (CurrentPrintMode == PrintModes.Chart || CurrentPrintMode == PrintModes.ChartDT)
            {
                if (CurrentPrintMode == PrintModes.ChartDT)
                {
                    scans[0].DrawScan(ViewType.BarDT, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top + spacing / 4, mainRect.Width / 2, mainRect.Height - spacing / 4, false, false, false, mainRect.Left, mainRect.Width / 2, true, true, 1, false);
                }
                else
                {
                    scans[0].DrawScan(ViewType.BarDelta, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top + spacing / 4, mainRect.Width / 2, mainRect.Height - spacing / 4, false, false, false, mainRect.Left, mainRect.Width / 2, true, true, 1, false);
                }
                scans[0].DrawChart(canvas, mainRect.Left + mainRect.Width / 2, mainRect.Top + spacing / 4, mainRect.Width / 2, mainRect.Height + fY2 + spacing * 2 - spacing / 4);
            }
            else if (scans.Count == 2)
            {
                if (CurrentPrintMode == PrintModes.BarGraph2DT)
                    scans[0].DrawScan(ViewType.BarDT, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top, mainRect.Width / 2, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
                else
                    scans[0].DrawScan(ViewType.BarDelta, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top, mainRect.Width / 2, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
                // The value returned by the second DrawScan sets where the divider between the two
                // halves starts.
                float y;
                if (CurrentPrintMode == PrintModes.BarGraph2DT)
                    y = scans[1].DrawScan(ViewType.BarDT, canvas, linePaint.Color, 0, mainRect.Left + mainRect.Width / 2, mainRect.Top, mainRect.Width / 2, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
                else
                    y = scans[1].DrawScan(ViewType.BarDelta, canvas, linePaint.Color, 0, mainRect.Left + mainRect.Width / 2, mainRect.Top, mainRect.Width / 2, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
                canvas.DrawLine(mainRect.Left + mainRect.Width / 2, mainRect.Top + y, mainRect.Left + mainRect.Width / 2, mainRect.Bottom, linePaint);
            }
            else
            {
                // A single bar graph uses the DT view for BarGraphDT, and for BarGraph2DT when
                // only one scan is given; otherwise it uses the delta view.
                if (CurrentPrintMode == PrintModes.BarGraphDT || CurrentPrintMode == PrintModes.BarGraph2DT)
                    scans[0].DrawScan(ViewType.BarDT, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top, mainRect.Width, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
                else
                    scans[0].DrawScan(ViewType.BarDelta, canvas, linePaint.Color, 0, mainRect.Left, mainRect.Top, mainRect.Width, mainRect.Height, false, false, false, mainRect.Left, mainRect.Width, true, true, 1, false);
            }
        }, nameof(PrintBarGraphPage));
    }

    /// <summary>
    /// Counts daily pages by packing columns without drawing, and it must pack like PrintDailyPage
    /// for the footer total to match the pages printed. Rows per column come from the height under
    /// the header lines. Each column is sized to its widest name plus the optional pre, post and
    /// since values. For example, 50 patients, 20 rows and two columns per page give pages of 40
    /// and 10, so 2.
    /// </summary>
    static int CalcDailyPages(float w, float h)
    {
        using SKFont ptpagef = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
        using SKFont ptpagef5 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(15));
        using SKFont f6b = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
        using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));

        float yM5 = -ptpagef5.Metrics.Ascent + ptpagef5.Metrics.Descent;
        float yM = -ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent;

        float width = w - 10;
        // Height available for rows: the page height minus the footer line, the area above the
        // content that PrintBackground reserves, and the gap PrintDailyPage adds.
        float h2 = h - yM - (200 + yM5 * 1.5f + spacing);
        // The header takes three bold lines when days-since-post is shown, for the stacked Days /
        // Since / Post label, and one line otherwise.
        float fY = (-f6b.Metrics.Ascent + f6b.Metrics.Descent) * (Global.Settings.DailySincePost ? 3 : 1);
        float hspace = -f6.Metrics.Ascent + f6.Metrics.Descent;
        int rows = (int)((h2 - fY) / hspace);
        List<float> colParts = new List<float>();
        int ind = 0;
        int pages = 0;
        while (ind < dailyPatients.Count)
        {
            colParts.Clear();
            pages++;
            // Columns are added while the width so far fits and patients remain. The check runs
            // before the new column is measured, so the last column added can overflow; it is
            // removed after the loop.
            while (ListSum(colParts) <= width && colParts.Count * rows + ind < dailyPatients.Count)
            {
                float cW1 = f6b.MeasureText("Patient"),
                    cW2 = 0, cW3 = 0,
                    cW4 = 0;
                if (Global.Settings.DailyPrePost)
                {
                    cW2 = f6b.MeasureText("Pre");
                    cW3 = f6b.MeasureText("Post");
                }
                if (Global.Settings.DailySincePost)
                {
                    cW4 = f6b.MeasureText("Since");
                }
                // Measures the widest entries among the patients this column would hold: up to
                // rows patients following those in the columns already placed.
                for (int y = colParts.Count * rows + ind; ListSum(colParts) <= width && y < (colParts.Count + 1) * rows + ind && y < dailyPatients.Count; y++)
                {
                    cW1 = Math.Max(cW1, f6.MeasureText(dailyPatients[y].Name));
                    if (Global.Settings.DailyPrePost)
                    {
                        cW2 = Math.Max(cW2, f6.MeasureText(dailyPatients[y].pre.ToString()));
                        cW3 = Math.Max(cW3, f6.MeasureText(dailyPatients[y].post.ToString()));
                    }
                    if (Global.Settings.DailySincePost)
                    {
                        cW4 = Math.Max(cW4, f6b.MeasureText(dailyPatients[y].daysSincePost.ToString()));
                    }
                }
                float cW = cW1 + DailyNameSpace;
                if (Global.Settings.DailyPrePost)
                    cW += cW2 + cW3;
                if (Global.Settings.DailySincePost)
                    cW += cW4;
                colParts.Add(cW);
            }
            if (ListSum(colParts) > width)
                colParts.RemoveAt(colParts.Count - 1);
            // Skips past the patients the kept columns hold. On the last page ind may pass the
            // count, which ends the loop.
            ind += colParts.Count * rows;
        }
        // A day without patients still prints its one page.
        return Math.Max(pages, 1);
    }

    /// <summary>
    /// Draws one page of the daily list, starting at DailyIndex and advancing it past every patient
    /// placed. Columns are packed greedily by width, spare width is spread over the gaps, and then
    /// each column gets its headers and its rows from top to bottom.
    /// </summary>
    private static bool PrintDailyPage(SKCanvas canvas, float w, float h)
    {
        using SKFont ptpagef = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
        using SKFont f6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
        using SKPaint linePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(40, 85, 135),
            StrokeWidth = 3
        };
        SKRect mainRect = PrintBackground(canvas, w, h, true, "Daily Report");
        // Leaves one gap below the band before the headers.
        mainRect.Top += spacing;
        using SKPaint black = new SKPaint { Color = SKColors.Black, StrokeWidth = 3 };
        float yM = -ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent;
        float yM2 = -f6.Metrics.Ascent + f6.Metrics.Descent;
        float local = yM * (Global.Settings.DailySincePost ? 3 : 1);
        float fY = yM2;
        int rows = (int)((mainRect.Height - local) / fY);
        float vS = (mainRect.Height - local - fY * rows) / (rows);
        local += vS;
        fY += vS;
        // colW1 to colW4 keep each column's name, pre, post and since widths so the rows can place
        // their fields; colParts holds the full column widths.
        List<float> colParts = new List<float>();
        List<float> colW1 = new List<float>();
        List<float> colW2 = new List<float>();
        List<float> colW3 = new List<float>();
        List<float> colW4 = new List<float>();
        while (ListSum(colParts) <= mainRect.Width && colParts.Count * rows + DailyIndex < dailyPatients.Count)
        {
            float cW1 = ptpagef.MeasureText("Pat ient"),
                cW2 = 0, cW3 = 0,
                cW4 = 0;
            if (Global.Settings.DailyPrePost)
            {
                cW2 = ptpagef.MeasureText("Pr e");
                cW3 = ptpagef.MeasureText("Po st");
            }
            if (Global.Settings.DailySincePost)
            {
                cW4 = ptpagef.MeasureText("Sin ce");
            }
            for (int y = colParts.Count * rows + DailyIndex; ListSum(colParts) <= mainRect.Width && y < (colParts.Count + 1) * rows + DailyIndex && y < dailyPatients.Count; y++)
            {
                cW1 = Math.Max(cW1, f6.MeasureText(dailyPatients[y].Name));
                if (Global.Settings.DailyPrePost)
                {
                    cW2 = Math.Max(cW2, f6.MeasureText(dailyPatients[y].pre.ToString()));
                    cW3 = Math.Max(cW3, f6.MeasureText(dailyPatients[y].post.ToString()));
                }
                if (Global.Settings.DailySincePost)
                {
                    cW4 = Math.Max(cW4, ptpagef.MeasureText(dailyPatients[y].daysSincePost.ToString()));
                }
            }
            colW1.Add(cW1 + DailyNameSpace);
            colW2.Add(cW2);
            colW3.Add(cW3);
            colW4.Add(cW4);
            float cW = cW1 + DailyNameSpace;
            if (Global.Settings.DailyPrePost)
                cW += cW2 + cW3;
            if (Global.Settings.DailySincePost)
                cW += cW4;
            colParts.Add(cW);
        }
        // When the last column overflowed it is dropped, and the spare width is added to every
        // column except the last, widening the gaps. Column x positions are sums of colParts from
        // 0, which matches the content area's left edge of 0.
        if (ListSum(colParts) > mainRect.Width)
        {
            colParts.RemoveAt(colParts.Count - 1);
            float adj = (mainRect.Width - ListSum(colParts)) / (colParts.Count - 1);
            for (int x = 0; x < colParts.Count - 1; x++)
            {
                colParts[x] += adj;
            }
        }
        for (int x = 0; x < colParts.Count; x++) //printing
        {
            // A vertical rule at each column's left edge, except the first.
            if (x > 0)
                canvas.DrawLine(ListSum(colParts, x), mainRect.Top, ListSum(colParts, x), mainRect.Bottom, linePaint);
            float local2 = ListSum(colParts, x);
            // With the three-line Days / Since / Post header, the single-line headers move down
            // two thirds of the header height so they line up with its bottom line.
            float yf = Global.Settings.DailySincePost ? local * 2 / 3 : 0;
            canvas.DrawText("Patient", local2, mainRect.Top + yf - ptpagef.Metrics.Ascent, ptpagef, black);
            canvas.DrawLine(local2, mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Patient"), mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
            local2 += colW1[x];
            if (Global.Settings.DailyPrePost)
            {
                canvas.DrawText("Pre", local2, mainRect.Top + yf - ptpagef.Metrics.Ascent, ptpagef, black);
                canvas.DrawLine(local2, mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Pre"), mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
                local2 += colW2[x];
                canvas.DrawText("Post", local2, mainRect.Top + yf - ptpagef.Metrics.Ascent, ptpagef, black);
                canvas.DrawLine(local2, mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Post"), mainRect.Top + yf - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
                local2 += colW3[x];
            }
            if (Global.Settings.DailySincePost)
            {
                canvas.DrawText("Days", local2, mainRect.Top - ptpagef.Metrics.Ascent, ptpagef, black);
                canvas.DrawLine(local2, mainRect.Top - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Days"), mainRect.Top - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
                canvas.DrawText("Since", local2, mainRect.Top + local / 3 - ptpagef.Metrics.Ascent, ptpagef, black);
                canvas.DrawLine(local2, mainRect.Top + local / 3 - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Since"), mainRect.Top + local / 3 - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
                canvas.DrawText("Post", local2, mainRect.Top + local * 2 / 3 - ptpagef.Metrics.Ascent, ptpagef, black);
                canvas.DrawLine(local2, mainRect.Top + local * 2 / 3 - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, local2 + ptpagef.MeasureText("Post"), mainRect.Top + local * 2 / 3 - ptpagef.Metrics.Ascent + ptpagef.Metrics.Descent / 2, black);
                local2 += colW4[x];
            }
            // Rows fill top to bottom, consuming patients by DailyIndex until the rows or the
            // patients run out. A days-since-post of zero or less prints N/A.
            for (int y = 0; y < rows && DailyIndex < dailyPatients.Count; y++)
            {
                local2 = ListSum(colParts, x);
                float y2 = mainRect.Top + local + y * fY;
                canvas.DrawText(dailyPatients[DailyIndex].Name, local2, y2 - f6.Metrics.Ascent, f6, black);
                local2 += colW1[x];
                if (Global.Settings.DailyPrePost)
                {
                    canvas.DrawText(dailyPatients[DailyIndex].pre.ToString(), local2, y2 - f6.Metrics.Ascent, f6, black);
                    local2 += colW2[x];
                    canvas.DrawText(dailyPatients[DailyIndex].post.ToString(), local2, y2 - f6.Metrics.Ascent, f6, black);
                    local2 += colW3[x];
                }
                if (Global.Settings.DailySincePost)
                {
                    string str = dailyPatients[DailyIndex].daysSincePost > 0 ? dailyPatients[DailyIndex].daysSincePost.ToString() : "N/A";
                    canvas.DrawText(str, local2, y2 - f6.Metrics.Ascent, f6, black);
                    local2 += colW4[x];
                }
                DailyIndex++;
            }
        }
        return DailyIndex < dailyPatients.Count; //more pages if we haven't finished all the rows
    }

    /// <summary>
    /// Wraps s word by word inside the box l, t, w, h, stepping down the font height times sp per
    /// line. The space width is the width of 'W W' minus that of 'WW'. Line breaks in s force a new
    /// line. When the next line would not fit above t + h, drawing stops and '...' goes one space
    /// back from where the last line ended.
    /// </summary>
    private static void DrawWrapString(SKCanvas canvas, SKFont f, SKPaint paint, string s, float l, float t, float w, float h, float sp)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            float yl = (-f.Metrics.Ascent + f.Metrics.Descent) * sp;
            float space = f.MeasureText("W W") - f.MeasureText("WW");
            SKPoint cursor = new SKPoint(l, t);
            SKPoint lastSpace = new SKPoint(l, t);
            // Padding each newline with spaces turns it into a token of its own after the split.
            s = s.Replace(Environment.NewLine, " " + Environment.NewLine + " ");
            string[] strls = s.Split(' ');
            int y = 0;
            while (y < strls.Length && strls[y] == "") //remove empty strings
            {
                cursor.X += space;
                y++;
            }
            while (y < strls.Length && cursor.Y < t + h - yl)
            {
                canvas.DrawText(strls[y], cursor.X, cursor.Y - f.Metrics.Ascent, f, paint);
                cursor.X += f.MeasureText(strls[y]) + space;
                y++;
                while (y < strls.Length && strls[y] == "") //remove empty strings
                {
                    cursor.X += space;
                    y++;
                }
                if (y < strls.Length)
                {
                    // A break comes before a word that would pass the right edge, or at a newline
                    // token. lastSpace keeps the end of the line just finished for the ellipsis.
                    // The non-short-circuit | evaluates both tests.
                    if ((cursor.X + f.MeasureText(strls[y]) > l + w) | (strls[y] == Environment.NewLine))
                    {
                        lastSpace = cursor;
                        cursor.X = l;
                        cursor.Y += yl;
                    }
                    if (strls[y] == Environment.NewLine) y++;
                }
            }
            if (y < strls.Length) //did not finish string
            {
                lastSpace.X -= space;
                canvas.DrawText("...", lastSpace.X, lastSpace.Y - f.Metrics.Ascent, f, paint);
            }
        }, nameof(DrawWrapString));
    }

    /// <summary>
    /// Starts the first line at x ls but wraps later lines to l. It returns the cursor after the
    /// last word, so the next call can continue on the same line in another font or with underline.
    /// For example, the info page prints a run, then an underlined word at the returned x, then the
    /// rest of the sentence.
    /// </summary>
    private static SKPoint DrawWrapString(SKCanvas canvas, SKFont f, SKPaint paint, string s, float ls, float l, float t, float w, float h, float sp, bool underline = false)
    {
        float yl = (-f.Metrics.Ascent + f.Metrics.Descent) * sp;
        float space = f.MeasureText("W W") - f.MeasureText("WW");
        SKPoint cursor = new SKPoint(ls, t);
        SKPoint lastSpace = new SKPoint(ls, t);
        s = s.Replace(Environment.NewLine, " " + Environment.NewLine + " ");
        string[] strls = s.Split(' ');
        int y = 0;
        while (y < strls.Length && strls[y] == "") //remove empty strings
        {
            cursor.X += space;
            y++;
        }
        // If the first word does not fit after ls, or is a newline, the cursor moves to the next
        // line before anything is drawn.
        if (y < strls.Length && (cursor.X + f.MeasureText(strls[y]) > l + w) | (strls[y] == Environment.NewLine))
        {
            lastSpace = cursor;
            cursor.X = l;
            cursor.Y += yl;
        }
        while (y < strls.Length && cursor.Y < t + h - yl)
        {
            canvas.DrawText(strls[y], cursor.X, cursor.Y - f.Metrics.Ascent, f, paint);
            if (underline) canvas.DrawLine(cursor.X, cursor.Y + f.Metrics.Descent / 2 - f.Metrics.Ascent, cursor.X + f.MeasureText(strls[y]), cursor.Y + f.Metrics.Descent / 2 - f.Metrics.Ascent, paint);
            cursor.X += f.MeasureText(strls[y]) + space;
            y++;
            while (y < strls.Length && strls[y] == "") //remove empty strings
            {
                cursor.X += space;
                y++;
            }
            if (y < strls.Length)
            {
                if ((cursor.X + f.MeasureText(strls[y]) > l + w) | (strls[y] == Environment.NewLine))
                {
                    lastSpace = cursor;
                    cursor.X = l;
                    cursor.Y += yl;
                }
                if (strls[y] == Environment.NewLine) y++;
            }
        }
        // When text is cut off, the ellipsis marks it and the cursor moves to a fresh line, so the
        // next run does not overlap.
        if (y < strls.Length) //did not finish string
        {
            lastSpace.X -= space;
            canvas.DrawText("...", lastSpace.X, lastSpace.Y - f.Metrics.Ascent, f, paint);//signify it didn't all print
            cursor.X = l;
            cursor.Y += yl;
        }
        return cursor;
    }

    /// <summary>
    /// Justifies a paragraph. Each line gathers words until their widths plus minimum spaces plus
    /// cursor.X reach w, which is an absolute right x. The word that overflowed goes back to the
    /// queue, and the rest are spread so the line ends at w. The final line is drawn with single
    /// spaces, and after every line the cursor returns to l one line step down.
    /// </summary>
    private static SKPoint DrawWrapStringJustified(SKCanvas canvas, SKFont f, SKPaint paint, string s, float ls, float l, float t, float w, float sp)
    {
        float yl = (-f.Metrics.Ascent + f.Metrics.Descent) * sp;
        float space = f.MeasureText("W W") - f.MeasureText("WW");
        SKPoint cursor = new SKPoint(ls, t);
        // Joins the words with single spaces and drops the trailing space when spaces is true.
        string lineText(List<string> line, bool spaces)
        {
            string str = "";
            for (int x = 0; x < line.Count; x++)
            {
                str += line[x] + (spaces ? " " : "");
            }
            return spaces ? str[..^1] : s;
        }
        float measureLine(List<string> line, float minSpace)
        {
            float x = 0;
            for (int y = 0; y < line.Count; y++)
            {
                x += f.MeasureText(line[y]) + minSpace;
            }
            return x;
        }

        List<string> words = s.Split(' ').ToList();
        while (words.Count > 0)
        {
            //get line
            List<string> line = new List<string>();
            float measure;
            do
            {
                line.Add(words[0]);
                words.RemoveAt(0);
                // The line is measured from cursor.X, so the first line of an indented paragraph
                // holds fewer words.
                measure = measureLine(line, space) + cursor.X;
            } while (measure < w && words.Count > 0);
            // The last line is drawn as gathered, even when its final word carried the measure
            // past w.
            if (words.Count == 0) //last line
            {
                string text = lineText(line, true);
                canvas.DrawText(text, cursor.X, cursor.Y - f.Metrics.Ascent, f, paint);
                cursor.X += f.MeasureText(text);
            }
            else
            {
                words.Insert(0, line[^1]);
                line.RemoveAt(line.Count - 1);
                // The gap between words fills the line exactly. For example, w 2250, cursor 150
                // and four words totalling 1800 give (2250 - 1950) / 3 = 100 per gap.
                float sMin = (w - (measureLine(line, 0) + cursor.X)) / (line.Count - 1);
                for (int x = 0; x < line.Count; x++)
                {
                    canvas.DrawText(line[x], cursor.X, cursor.Y - f.Metrics.Ascent, f, paint);
                    cursor.X += f.MeasureText(line[x]) + sMin;
                }
            }
            cursor.X = l;
            cursor.Y += yl;
        }
        return cursor;
    }

    /// <summary>
    /// Fixed text page: a centred heading and four justified paragraphs. Each paragraph's first
    /// line is indented 150 units, and a blank line separates the paragraphs.
    /// </summary>
    private static void PrintUtilization(SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont f1 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(12));
            using SKFont f4 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(15));

            PrintBackground(canvas, w, h, false, "Velbevio Utilization Report");

            using SKPaint black = new SKPaint { Color = SKColors.Black };
            DrawStringCenter(canvas, f4, black, "Utilization of Clinical Paraspinal Thermography", 0, w, 360);
            // Paragraphs start at y 500, below the heading at 360. The right edge w is passed as
            // the justification limit and later lines wrap back to x 0.
            SKPoint cursor = new SKPoint(150, 500);
            float yscale = 1.1f;
            float yl = (-f1.Metrics.Ascent + f1.Metrics.Descent) * yscale;
            cursor = DrawWrapStringJustified(canvas, f1, black, "Utilization of surface temperature analysis in a clinical setting is germane to the practice of chiropractic whenever a clinician deems it is necessary for an examination of physiology. Just as it is well known that core temperature yields valuable information on the clinical status of the patient, surface temperature has been shown to produce invaluable information on the status of the nervous system as it relates to neuromusculoskeletal conditions.", cursor.X, 0, cursor.Y, w, yscale);
            cursor.Y += yl;
            cursor.X = 150;
            cursor = DrawWrapStringJustified(canvas, f1, black, "The use of thermography is well past the investigational or experimental stage and is approved for clinical use by the FDA. On review of the relevant research at the time, the Department of Health Education and Welfare (HEW) declared thermography non-investigational in 1972. Thomas Tierney, then director of the department of HEW, stated that \"the medical consultants indicate that thermography in its present state of development is beyond the experimental state as a diagnostic procedure in the following four areas: 1.) Pathology of the female breast, 2.) Extra-cranial vessel disease, 3.) Peripheral vascular disease, and 4.) musculoskeletal injury.\" In 1982, the FDA approved the use of thermography and stated that \"….thermography can be a useful adjunct for diagnosis in many areas, including musculoskeletal injuries.\" This classification was published in the Federal Register: Vol 147, No. 20, pp 4419-4420, January 29, 1982.", cursor.X, 0, cursor.Y, w, yscale);
            cursor.Y += yl;
            cursor.X = 150;
            cursor = DrawWrapStringJustified(canvas, f1, black, "The specific thermographic system utilized is the Velbevio. The system is registered with the FDA as a neurological diagnostic device (Code of Federal Regulations 882.1570, FDA 510(K) #K974208). The Velbevio is manufactured by Ralmetra(tm) which is an FDA registered facility following CGMP. The design of the system is specifically intended for paraspinal thermal analysis. As such, the system is well suited to the needs of the chiropractic clinician.", cursor.X, 0, cursor.Y, w, yscale);
            cursor.Y += yl;
            cursor.X = 150;
            cursor = DrawWrapStringJustified(canvas, f1, black, "Since patients presenting for chiropractic care fall into the neuromusculoskeletal category, the use of thermography becomes germane to the practice of chiropractic and a valuable procedure in the analysis of neuromusculoskeletal conditions. Thermography may be used as an additional test during the initial work-up of the patient and as an adjunctive tool to monitor the progress of treatment. Typical uses of thermography in chiropractic practice may include, but are not limited to: evaluation of spinal nerve root/fiber irritation, soft tissue injuries, segmental dysfunction/subluxation, myofascial conditions, strain/sprains, and other neuromusculoskeletal conditions.", cursor.X, 0, cursor.Y, w, yscale);
        }, nameof(PrintUtilization));
    }

    /// <summary>
    /// Fixed-layout information page drawn without PrintBackground. It has its own header with
    /// logos, a shadowed title and the clinic address, its own footer, three gradient boxes, images
    /// at set positions, and paragraph runs whose widths are chosen one by one to flow around the
    /// images. The coordinates are sized for the portrait drawable area of 2250 by 3000.
    /// </summary>
    private static void PrintInfoReport(SKCanvas canvas, float w)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            string title = "Velbevio Thermography", page = $"Page {currentPage} of {PagePrintModes.Count}";
            using SKPaint linePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            using SKPaint border = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 6
            };
            using SKPaint blackPaint = new SKPaint { Color = SKColors.Black, StrokeWidth = 3 };
            using SKPaint gPaint = new SKPaint { Color = SKColors.LightGray };
            using SKFont f1 = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold), SKFontSizeat300DPI(24));
            using SKFont f2 = new SKFont(SKTypeface.FromFamilyName("Arial"), SKFontSizeat300DPI(9));
            using SKFont f3 = new SKFont(SKTypeface.FromFamilyName("Arial"), SKFontSizeat300DPI(10));
            using SKFont f4 = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold), SKFontSizeat300DPI(12));

            if (Global.Images.VelbevioLogo != null)
                canvas.DrawImage(Global.Images.VelbevioLogo, new SKRect(0, 0, 150, 120), SKSamplingOptions.Default);

            // The title is drawn first in light gray, 3 units down and right, then in black,
            // giving a shadow.
            canvas.DrawText(title, 153, 3 - f1.Metrics.Ascent, f1, gPaint);
            canvas.DrawText(title, 150, 0 - f1.Metrics.Ascent, f1, blackPaint);
            float barX;
            // The clinic lines are joined with newlines so DrawWrapString puts each on its own
            // line. b2 is the widest line and b3 the title width.
            string b1 = Global.Settings.ClinicName + Environment.NewLine + Global.Settings.ClinicAddress1 + Environment.NewLine + Global.Settings.ClinicAddress2;
            float b2 = Math.Max(f2.MeasureText(Global.Settings.ClinicName), Math.Max(f2.MeasureText(Global.Settings.ClinicAddress1), f2.MeasureText(Global.Settings.ClinicAddress2)));
            float b3 = f1.MeasureText(title);
            if (b2 + b3 < 2046) //if printed with text, it has to be below 409mm, which is 2046px
            {
                // The address block is right-aligned 30 units from the edge, with a divider 24
                // units to its left.
                DrawWrapString(canvas, f2, blackPaint, b1,
                    w - 30 - b2, 0, 3450, 150, 0.9f);
                canvas.DrawLine(w - 54 - b2, 0, w - 54 - b2, 117, linePaint);
                barX = w - 54 - b2;
            }
            else
            {
                // Otherwise the address starts 180 units past the title's width and the divider
                // 156 past it, so the title does not overlap them.
                DrawWrapString(canvas, f2, blackPaint, b1,
                    b3 + 180, 0, 3450, 150, 0.9f);
                canvas.DrawLine(b3 + 156, 0, b3 + 156, 117, linePaint);
                barX = b3 + 156;
            }
            // The practice logo is fitted between the title's end and the divider.
            if (Global.Settings.Logo != null)
                DrawImageCentered(
                    canvas, Global.Settings.Logo, new SKRect(b3 + 153, 0, barX, 117));
            float yM2 = -f3.Metrics.Ascent + f3.Metrics.Descent;
            // The footer sits at the bottom of the 3000-unit area: the label on the line ending at
            // 2970, a rule at 2910, and a divider one 'X' width left of the label.
            canvas.DrawText(page, w - f3.MeasureText(page), 2970 - yM2 - f3.Metrics.Ascent, f3, blackPaint);
            canvas.DrawLine(0, 2910, w, 2910, linePaint);
            float message = f3.MeasureText(page + "X");
            canvas.DrawLine(w - message, 2910, w - message, 2970, linePaint);

            //cross background boxes
            DrawFillGradientCurvedRectangleDropShadow(canvas, border, gradientStart, gradientEnd, 90, 0, 165, 1074.6f, 1875, 30, 6);
            // Two side-by-side column boxes, each 1074.6 wide and 1875 high, then a full-width box
            // below them for the sample images.
            DrawFillGradientCurvedRectangleDropShadow(canvas, border, gradientStart, gradientEnd, 90, 1147.5f, 165, 1074.6f, 1875, 30, 6);
            DrawFillGradientCurvedRectangleDropShadow(canvas, border, gradientStart, gradientEnd, 90, 0, 2088.75f, w, 768.9f, 30, 6);

            //header text
            canvas.DrawText("What is Thermography?", 15, 180 - f4.Metrics.Ascent, f4, blackPaint);
            canvas.DrawText("Why do Chiropractors use it?", 15 + 1147.5f, 180 - f4.Metrics.Ascent, f4, blackPaint);

            // Each image is drawn only when it is loaded. Its rectangle is fixed and the image is
            // stretched to fill it, unlike DrawImageCentered.
            if (Global.Images.Chart != null) //top right: bar graph
                canvas.DrawImage(Global.Images.Chart, new SKRect(1636.5f, 205.5f, 2202.9f, 1040.1f), SKSamplingOptions.Default);
            if (Global.Images.NervousSystem != null) //top mid: nervous system
                canvas.DrawImage(Global.Images.NervousSystem, new SKRect(735, 255, 1053.9f, 971.4f), SKSamplingOptions.Default);
            if (Global.Images.HernDisk != null)//under nervous system: hern disk
                canvas.DrawImage(Global.Images.HernDisk, new SKRect(1147.5f + 15, 180 + 810, 1147.5f + 15 + 387.6f, 180 + 810 + 375), SKSamplingOptions.Default);
            if (Global.Images.DermatomeChart != null) //mid left: dermatome chart
                canvas.DrawImage(Global.Images.DermatomeChart, new SKRect(15, 1275, 15 + 528.6f, 1275 + 729.9f), SKSamplingOptions.Default);
            if (Global.Images.EnhancedReports != null) //bottom right: EnhancedReports
                canvas.DrawImage(Global.Images.EnhancedReports, new SKRect(1711.5f, 1410, 2200.8f, 2021.7f), SKSamplingOptions.Default);
            if (Global.Images.AbnormalFs != null) //bottom left: abnormal fs
                canvas.DrawImage(Global.Images.AbnormalFs, new SKRect(367.5f, 2139, 1005, 2809.2f), SKSamplingOptions.Default);
            if (Global.Images.NormalFs != null)//bottom right: normal fs
                canvas.DrawImage(Global.Images.NormalFs, new SKRect(1308.9f, 2139, 1946.4f, 2809.2f), SKSamplingOptions.Default);

            // Outlines around the two sample images, drawn after the images so the borders sit on
            // top.
            DrawCurvedRectangle(canvas, border, 352.5f, 2136, 918.6f, 675.9f, 30);//draw boxes around both 
            DrawCurvedRectangle(canvas, border, 1293.9f, 2136, 918.6f, 675.9f, 30);
            //paragraphs
            const float sc = 0.9f;
            float yl = (-f2.Metrics.Ascent + f2.Metrics.Descent) * sc;
            // Paragraph runs: each call gets a width chosen so its lines clear the image beside
            // it. cursor.Y steps one line between runs, or two for a paragraph break.
            SKPoint cursor = new SKPoint(30, 255);
            cursor = DrawWrapString(canvas, f2, blackPaint, "Thermography is a safe, painless, and reliable", 30, cursor.X, cursor.Y, 3000, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "test that measures the infrared heat emitted from the body’s surface; without the use of", 30, cursor.X, cursor.Y, 840, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "radiation. Unlike many other tests, Thermography is unique in that it has the ability to display areas of nerve irritation.", 30, cursor.X, cursor.Y, 780, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "Since the health of the nervous system can determine the health of the body, this examination provides critical information which is vital to your care.", 30, cursor.X, cursor.Y, 720, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "The process is based on a precise analysis of the body’s surface temperature along the spine. Differences in temperature between opposite sides of the spine are compared to established normal values in the same way blood tests are. The significance of these", 30, cursor.X, cursor.Y, 780, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "temperature differences may indicate the presence of abnormal nervous system function.", 30, cursor.X, cursor.Y, 1020, 3000, sc);
            cursor.Y += yl;
            cursor.X = 30;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "In less than 15 seconds the Velbevio can be used to find these areas of asymmetry as well as indicating areas that may be warm due to acute soft tissue damage, joint inflammation, disc protrusion, and other spinal related", 30, cursor.X, cursor.Y, 1044, 3000, sc);
            cursor.Y += yl;
            // This run starts at x 570 and wraps back to 570 with a width of 480, forming a narrow
            // column next to the image.
            cursor.X = 570;
            cursor = DrawWrapString(canvas, f2, blackPaint, "conditions. Colder regions may indicate long term chronic issues. The Velbevio Paraspinal Thermal Scanner utilizes precision sensors, special lenses and unique focusing barrels. The Velbevio takes multiple temperature readings along the spine starting from the low back to the upper neck.", 570, cursor.X, cursor.Y, 480, 3000, sc);
            cursor.Y += yl;
            cursor.X = 270;
            cursor = DrawWrapString(canvas, f2, blackPaint, "The scanner rolls up your spine while performing this painless test. It can be completed on patients ranging from infants to adults.", cursor.X, 270, cursor.Y, 720, 3000, sc);
            // The second column starts again at the top, 30 units inside the right box.
            cursor.Y = 255;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "The focus of chiropractic care is proper nervous system function. Since the nervous system", cursor.X, 1147.5f + 30, cursor.Y, 865, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "controls and coordinates every function in", cursor.X, 1147.5f + 30, cursor.Y, 795, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "the body, normal nervous system function becomes the core reason for good health. These nerves run from the brain, down the spinal", cursor.X, 1147.5f + 30, cursor.Y, 615, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "column, and out to affect various organs throughout the body including your eyes, ears, lungs, kidneys,", cursor.X, 1147.5f + 30, cursor.Y, 420, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "skin and even your heart.", cursor.X, 1147.5f + 30, cursor.Y, 555, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "Chiropractic focuses on a specific condition that robs the body of normal nerve impulses. This", cursor.X, 1147.5f + 30, cursor.Y, 660, 3000, sc);
            cursor.X = 1147.5f + 30;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "condition is called spinal subluxation.", cursor.X, 1147.5f + 30, cursor.Y, 750, 3000, sc);
            cursor.Y += yl;
            // These runs are indented 390 units to clear the image at the left of the box.
            cursor.X = 1147.5f + 30 + 390;
            cursor = DrawWrapString(canvas, f2, blackPaint, "The subluxation is defined", cursor.X, cursor.X, cursor.Y, 630, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30 + 390;
            cursor = DrawWrapString(canvas, f2, blackPaint, "as an abnormal positioning and/or mechanical function of the spine that interferes with the normal functioning of the nervous system.", cursor.X, cursor.X, cursor.Y, 630, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30 + 390;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "By using the Velbevio and comparing spinal temperature differences to established normal values, a", cursor.X, cursor.X, cursor.Y, 630, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor = DrawWrapString(canvas, f2, blackPaint, "chiropractor can make important decisions about the health of your nervous system and what care may be needed. The results of these tests are readily available to discuss and view.", cursor.X, 1147.5f + 30, cursor.Y, 552, 3000, sc);
            cursor.Y += yl;
            cursor.X = 1147.5f + 30;
            cursor.Y += yl;
            cursor = DrawWrapString(canvas, f2, blackPaint, "Neural irritation may also begin without warning as subluxations return. Regular chiropractic care may improve your quality of life by correcting these subluxations.", cursor.X, 1147.5f + 30, cursor.Y, 540, 3000, sc);
            cursor.Y = 2130 + 105;
            cursor.X = 15;
            // The caption beside the sample images uses the void overload, so no cursor comes
            // back.
            DrawWrapString(canvas, f2, blackPaint, "These sample images show how Thermography is used to detect when nervous system irritation exists and when the nervous system has been returned to normal function.", cursor.X, cursor.Y, 330, 3000, sc);
            canvas.DrawText("Abnormal Scan", 870, 2130 + 15 - f4.Metrics.Ascent, f4, blackPaint);
            cursor.X = 930;
            cursor.Y = 2130 + 75;
            // Chained runs: the returned cursor lets the underlined word, and then the rest,
            // continue on the same line.
            cursor = DrawWrapString(canvas, f2, blackPaint, "Thermographic image taken\r\n", cursor.X, 930, cursor.Y, 330, 3000, sc);
            cursor = DrawWrapString(canvas, f2, blackPaint, "before", cursor.X, 930, cursor.Y, 330, 3000, sc, true);
            cursor = DrawWrapString(canvas, f2, blackPaint, "care showing many areas of nervous system irritation.", cursor.X, 930, cursor.Y, 330, 3000, sc);
            canvas.DrawText("Normal Scan", 1860, 2130 + 15 - f4.Metrics.Ascent, f4, blackPaint);
            cursor.X = 1860;
            cursor.Y = 2130 + 75;
            cursor = DrawWrapString(canvas, f2, blackPaint, "Thermographic image taken", cursor.X, 1860, cursor.Y, 330, 3000, sc);
            cursor = DrawWrapString(canvas, f2, blackPaint, "after", cursor.X, 1860, cursor.Y, 330, 3000, sc, true);
            cursor = DrawWrapString(canvas, f2, blackPaint, "care showing normalization of nervous system function.", cursor.X, 1860, cursor.Y, 330, 3000, sc);
        }, nameof(PrintInfoReport));
    }

    /// <summary>
    /// Narrative page for the first scan in the list. A justified paragraph names the scanned
    /// region and the count of asymmetric areas, followed by a left/right findings table, a
    /// one-line conclusion and a numbered reference list.
    /// </summary>
    private static void PrintNarative(List<ScanClass> scans, SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont f1 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
            using SKFont f2 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
            using SKPaint pPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(40, 85, 135),
                StrokeWidth = 3
            };
            ScanClass scan = scans[0];
            SKRect area = PrintBackground(canvas, w, h, false, "Spinal Thermography Report");
            float yl2 = -f2.Metrics.Ascent + f2.Metrics.Descent;
            SKPoint cursor = new SKPoint(150, area.Top + yl2);
            using SKPaint blackPaint = new SKPaint { Color = SKColors.Black, StrokeWidth = 3 };
            string str = "Paraspinal infrared imaging is an extremely sensitive and accepted method of analysis for the presence of abnormal autonomic neurophysiology (1,2,3,4,5). The data presented in the thermal scan is compared to literature based normative values to determine the extent of neuropathophysiology (5,6,7). Any paraspinal thermal asymmetry of 0.5 °C or above is indicative of abnormal nervous system function (5,6,7,8). The higher the asymmetry, the greater the extent of neural dysfunction. In accordance with accepted thermographic protocol (9,10), a high resolution paraspinal scan was performed on this patient in the ";
            // Region wording: a non-zero SegmentalIndex gives cervical and lumbar; otherwise Full
            // gives all three regions; otherwise cervical only.
            if (scan.SegmentalIndex != 0)
                str += "Cervical and Lumbar regions ";
            else if (scan.Full)
                str += "Cervical, Thoracic, and Lumbar regions ";
            else str += "Cervical region ";
            str += $"of the spine. Approximately {scan.Length} infrared samples were taken for analysis. The data was digitally analyzed and found to contain ";
            int c = 0, c2 = 0;
            // CalcBars fills BarsDelta before it is read. Row 0 is printed as Left and row 1 as
            // Right, with one column per level. c counts values at or above 0.3 and c2 those at or
            // above 0.8, over both sides together.
            scan.CalcBars();
            for (int x = 0; x < scan.BarsDelta.GetLength(1); x++)
            {
                if (scan.BarsDelta[0, x] >= 0.3f) c++;
                if (scan.BarsDelta[1, x] >= 0.3f) c++;
                if (scan.BarsDelta[0, x] >= 0.8f) c2++;
                if (scan.BarsDelta[1, x] >= 0.8f) c2++;
            }
            str += c + " area" + (c != 1 ? "s" : "") + " of thermal asymmetry when compared to established normal values.";
            cursor = DrawWrapStringJustified(canvas, f2, blackPaint, str, cursor.X, 0, cursor.Y, w, 0.93f);
            cursor.X = 0;
            DrawWrapStringJustified(canvas, f2, blackPaint, "The findings on this examination are as follows:", cursor.X, 0, cursor.Y, w, 0.93f);
            cursor.Y += yl2;
            float[] lefts = new float[] { cursor.Y + yl2, cursor.Y + yl2 };
            // Box edges: the left box runs from 15 to the middle minus 90 and the right box from
            // the middle plus 90 to w - 15; for example, w 2250 gives 15, 1035, 1215 and 2235.
            // lefts tracks the next row's y in each box.
            float[] subs = new float[] { 15, (w - 150) / 2 - 15, (w + 150) / 2 + 15, w - 15 };
            float subw = w / 15;
            // The findings table is drawn only when some level reaches 0.3.
            if (c > 0)
            {
                for (int x = 0; x < 2; x++) //left/right
                {
                    canvas.DrawText("Abnormal Delta-T", subs[x * 2] + 15, cursor.Y - f2.Metrics.Ascent, f2, blackPaint);
                    canvas.DrawLine(subs[x * 2] + 15, cursor.Y + f2.Metrics.Descent / 2 - f2.Metrics.Ascent, subs[x * 2] + 15 + f2.MeasureText("Abnormal Delta-T"), cursor.Y + f2.Metrics.Descent / 2 - f2.Metrics.Ascent, blackPaint);
                    DrawStringCenter(canvas, f2, blackPaint, "Approx. Vertebra", subs[x * 2] + subw, subs[x * 2 + 1], cursor.Y, true);
                    DrawStringRight(canvas, f2, blackPaint, "Rating", subs[x * 2 + 1] - 15, cursor.Y, false, true);
                    for (int y = 0; y < scan.BarsDelta.GetLength(1); y++)
                    {
                        if (scan.BarsDelta[x, y] >= 0.3f)
                        {
                            canvas.DrawText((x == 0 ? "Left " : "Right ") + Global.TempStr(scan.BarsDelta[x, y], true, "0.00", true), subs[x * 2] + 15, lefts[x] - f2.Metrics.Ascent, f2, blackPaint);
                            // Level index to vertebra label: 0 to 6 are C1 to C7, 7 to 18 are T1
                            // to T12, 19 to 23 are L1 to L5, and anything higher is S1. For
                            // example, index 8 prints T2 and index 19 prints L1.
                            if (y < 7)
                                DrawStringCenter(canvas, f2, blackPaint, $"C{y + 1}", subs[x * 2] + subw, subs[x * 2 + 1], lefts[x]);
                            else if (y < 19)
                                DrawStringCenter(canvas, f2, blackPaint, $"T{y - 6}", subs[x * 2] + subw, subs[x * 2 + 1], lefts[x]);
                            else if (y < 24)
                                DrawStringCenter(canvas, f2, blackPaint, $"L{y - 18}", subs[x * 2] + subw, subs[x * 2 + 1], lefts[x]);
                            else DrawStringCenter(canvas, f2, blackPaint, "S1", subs[x * 2] + subw, subs[x * 2 + 1], lefts[x]);
                            // Rating word by value: below 0.5 mild, below 0.8 moderate, otherwise
                            // severe. It is drawn right-aligned with a shadow, in the colour
                            // ScanClass.DeltaBarColor returns.
                            string str2 = scan.BarsDelta[x, y] < 0.3f ? Global.Settings.WordBarGraphNormal : scan.BarsDelta[x, y] < 0.5f ? Global.Settings.WordBarGraphMild : scan.BarsDelta[x, y] < 0.8f ? Global.Settings.WordBarGraphModerate : Global.Settings.WordBarGraphSevere;
                            using SKPaint paint = new SKPaint();
                            paint.Color = ScanClass.DeltaBarColor(scan.BarsDelta[x, y], 3f);
                            DrawStringRight(canvas, f2, paint, str2, subs[x * 2 + 1] - 15, lefts[x], true);
                            lefts[x] += yl2;
                        }
                    }
                }
                // Both boxes take the height of the longer column so they match.
                DrawCurvedRectangle(canvas, pPaint, subs[0], cursor.Y, subs[1] - subs[0], Math.Max(lefts[0], lefts[1]) - cursor.Y, rectangleRadius);
                DrawCurvedRectangle(canvas, pPaint, subs[2], cursor.Y, subs[3] - subs[2], Math.Max(lefts[0], lefts[1]) - cursor.Y, rectangleRadius);
                cursor.Y = Math.Max(lefts[0], lefts[1]);
            }
            cursor.Y += yl2;
            // Conclusion: any value at 0.8 or more reads highly indicative, any at 0.3 or more
            // mildly indicative, and none reads essentially normal.
            cursor = DrawWrapStringJustified(canvas, f1, blackPaint, "This examination is " + (c2 > 0 ? "highly indicative of autonomic neuropathophysiology." : c > 0 ? "mildly indicative of autonomic neuropathophysiology." : "essentially normal."), 0, 0, cursor.Y, w, 0.93f);
            cursor.X = 0;
            using SKFont fontItalic8 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Italic), SKFontSizeat300DPI(8));
            using SKFont fontNorm8 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(8));
            float normH = -fontNorm8.Metrics.Ascent + fontNorm8.Metrics.Descent;
            // A reference row is three chained runs (normal, italic, normal) linked through the
            // cursor, followed by one 8-point line of spacing.
            void editorRow(string s1, string s2, string s3)
            {
                Global.Safe(nameof(Printing), async () =>
                {
                    cursor = DrawWrapString(canvas, fontNorm8, blackPaint, s1, 0, 150, cursor.Y, w - 150, 1200, 0.93f, false);
                    cursor = DrawWrapString(canvas, fontItalic8, blackPaint, s2, cursor.X, 150, cursor.Y, w - 150, 1200, 0.93f, false);
                    cursor = DrawWrapString(canvas, fontNorm8, blackPaint, s3, cursor.X, 150, cursor.Y, w - 150, 1200, 0.93f, false);
                    cursor.Y += normH;
                    cursor.X = 0;
                }, nameof(PrintNarative));
            }

            editorRow("1.) Hobbins, W.", "Thermography and Pain.", "Biomedical Thermography, Alan R. Liss, Inc., New York. 1982:361-375.");
            editorRow("2.) Uematsu, S.", "Thermographic Imaging of Cutaneous Sensory Segment in Patients with Peripheral Nerve Injury - Skin Temperature Stability Between Sides of the Body.", "J Neurosurg 1985;62:716-720.");
            editorRow("3.) Hubbard, J., Hoyt, C.", "Pain Evaluation in 805 Studies by Infrared Imaging.", "Thermology 1986;1:161-166.");
            editorRow("4.) Joint Council of State Neurological Societies of the American Association of Neurological Surgeons and the Congress of Neurological Surgeons.", "Council Report - Neurosurgical Clinical Procedure Review of Thermography.", "Original Report 1988.");
            editorRow("5.) Feldman, F., Nickoloff, E.", "Normal Thermographic Standards in the Cervical Spine and Upper Extremities.", "Skeletal Radiol 1984;12:235-249.");
            editorRow("6.) Uematsu, S., Edwin, D., et al.", "Quantification of Thermal Asymmetry. Part 1: Normal Values and Reproducibility.", "J Neurosurg 1988;69:552-555.");
            editorRow("7.) Uematsu, S.", "Symmetery of Skin Temperature Comparing One Side of the Body to the Other.", "Thermology 1985;1:4-7.");
            editorRow("8.) Uematsu, S., Edwin, D., et al.", "Quantification of Thermal Asymmetry. Part 2: Application in Low-Back Pain and Sciatica.", "J Neurosurg 1988;69:556-561.");
            editorRow("9.) Thermography Protocols -", "International Thermographic Society", "1997.");
            editorRow("10.) Thermography Protocols -", "International Academy of Clinical Thermology", "2001.");
        }, nameof(PrintNarative));
    }

    /// <summary>
    /// Shrinks a rectangle by amt of its width and height on each side. For example, 600 by 600
    /// with amt 0.1 loses 60 from each edge and becomes 480 by 480.
    /// </summary>
    static SKRect SubRect(SKRect area, float amt)
    {
        return new SKRect(area.Left + area.Width * amt, area.Top + area.Height * amt, 
            area.Right - area.Width * amt, area.Bottom - area.Height * amt);
    }

    /// <summary>
    /// Draws pointer triangles on a dial whose centre is half the area's width below its top. The
    /// angle is value times m2 minus 90 degrees, so zero points straight up; the first value turns
    /// clockwise and the second counter-clockwise. m2 = 120 / m * 1.1, where m is the largest
    /// normal or result. For example, m 60 gives m2 2.2, and a result of 45 points at 9 degrees.
    /// </summary>
    private static void DrawROMSingleDial(SKCanvas canvas, SKRect area, float[] normals, float e1, float e2)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPaint poDarkGrayPaint = new SKPaint() { Style = SKPaintStyle.Fill, Color = SKColors.DarkGray };
            // The second side counts toward m only when a second normal exists.
            float m = Math.Max(MathF.Max(normals[0], e1), normals[1] == 0 ? 0 : MathF.Max(normals[1], e2)),
                m2 = 120 / m * 1.1f;
            float cx = area.MidX, rx = area.Width / 2, cy = area.Top + rx, ry = rx;
            // Each triangle has its base points half degrees either side of the angle at 0.8 of
            // the radius and its tip at innerR. 0.95 puts the tip just inside the rim for results;
            // 1.05 puts it just outside for normals.
            Action<float, float, float> drawRedLine = (fDeg, half, innerR) =>
            {
                Global.Safe(nameof(Printing), async () =>
                {
                    double r_f = fDeg * Math.PI / 180.0;
                    using (SKPathBuilder path = new SKPathBuilder())
                    {
                        path.MoveTo((float)(cx + rx * Math.Cos((fDeg - half) * Math.PI / 180.0) * 0.8), (float)(cy + ry * Math.Sin((fDeg - half) * Math.PI / 180.0) * 0.8));
                        path.LineTo((float)(cx + rx * Math.Cos((fDeg + half) * Math.PI / 180.0) * 0.8), (float)(cy + ry * Math.Sin((fDeg + half) * Math.PI / 180.0) * 0.8));
                        path.LineTo((float)(cx + rx * Math.Cos(r_f) * innerR), (float)(cy + ry * Math.Sin(r_f) * innerR));
                        path.Close();
                        canvas.DrawPath(path.Detach(), poDarkGrayPaint);
                    }
                }, nameof(DrawROMSingleDial));
            };

            //results
            drawRedLine(e1 * m2 - 90, 2, 0.95f);
            if (e2 != 0) drawRedLine(-e2 * m2 - 90, 2, 0.95f);

            //normals
            if (e1 < normals[0]) drawRedLine(normals[0] * m2 - 90, 2, 1.05f);
            // Normal markers are added only where a result falls short of its normal, and a zero
            // second result skips that side.
            if (e2 != 0)
            {
                if (e2 < normals[1]) drawRedLine(-normals[1] * m2 - 90, 2, 1.05f);
            }
        }, nameof(DrawROMSingleDial));
    }

    /// <summary>
    /// Fills area with 12 horizontal strips shading from the edge colour at top and bottom to the
    /// center colour in the middle. It then outlines the area and prints val, in the ROMPrec format
    /// with a degree sign, near the top. For example, strip 0 has its centre at 1/24 and a ratio of
    /// 11/12, almost the edge colour; strip 5 has a ratio of 1/12, almost the centre colour.
    /// </summary>
    private static void DrawROMResultRectangle(SKCanvas canvas, SKRect area, SKColor center, SKColor edge, float val)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont ptpagef6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
            for (int x = 0; x < 12; x++)
            {
                float y1 = x / 12f, y2 = (x + 1) / 12f, yc = (y1 + y2) / 2;
                float rat = 1 - (yc <= 0.5f ? yc * 2 : (1 - yc) * 2);
                byte r = (byte)(center.Red + (edge.Red - center.Red) * rat);
                byte g = (byte)(center.Green + (edge.Green - center.Green) * rat);
                byte b = (byte)(center.Blue + (edge.Blue - center.Blue) * rat);
                using SKPaint paint = new SKPaint() { Style = SKPaintStyle.Fill, Color = new SKColor(r, g, b) };
                canvas.DrawRect(new SKRect(area.Left, area.Top + y1 * area.Height, area.Right, area.Top + y2 * area.Height), paint);
            }
            using SKPaint blackStroke = new SKPaint() { Style = SKPaintStyle.Stroke, Color = SKColors.Black };
            using SKPaint blackFill = new SKPaint() { Color = SKColors.Black };
            canvas.DrawRect(area, blackStroke);
            canvas.DrawRect(area, blackStroke);
            DrawStringCenter(canvas, ptpagef6, blackFill, val.ToString(Global.Settings.ROMPrec) + "°", area.Left, area.Right, area.Top + 5);
        }, nameof(DrawROMResultRectangle));
    }

    /// <summary>
    /// Single-procedure ROM page. Test panels fill a 2 by 2 grid in reading order, the comments
    /// take the bottom-right cell, and a results table sits below. Each panel holds a dial and exam
    /// and normal bars split around a centre line. The table lists, per side, the normal, the three
    /// trials when tripple is set, the result and the impairment.
    /// </summary>
    private static void PrintROMSingle(List<ROMProcedureResult> roms, SKCanvas canvas, float w, float h)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont ptpagef = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
            using SKFont ptpagef6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
            using SKFont ptpagef12 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(12));

            bool tripple = roms[0].tripple;
            // Normals per test come back in testValues, in the same order as testResults. Indexes
            // [0] and [1] are the two sides, and a second value of 0 marks a one-sided test.
            Global.GetROMTests(roms[0].rom_p_dID, roms[0].rom_gID, out List<ROM_T_D> tests, out List<float[]> testValues);

            SKRect mainRect = PrintBackground(canvas, w, h, false, "Range of Motion Report");

            SKPoint cursor = new SKPoint(mainRect.Left + spacing, mainRect.Top + spacing);
            using SKPaint fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            using SKPaint black = new SKPaint { Color = SKColors.Black };
            using SKPaint blackStroke = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1 };
            using SKPaint blackFat = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 5 };
                
            using SKPaint nCyan = new SKPaint { Color = cROMn };
            using SKPaint tBlue = new SKPaint { Color = cROMt };
            using SKPaint iRed = new SKPaint { Color = cROMi };

            using SKPaint grayPaint = new SKPaint { Color = SKColors.LightGray };
            float h1 = ptpagef.Metrics.Ascent * -1 + ptpagef.Metrics.Descent,
                h12 = ptpagef12.Metrics.Ascent * -1 + ptpagef12.Metrics.Descent,
                h6 = ptpagef6.Metrics.Ascent * -1 + ptpagef6.Metrics.Descent;

            // Seven text lines are enough for a header plus two rows per test for three tests.
            mainRect.Bottom -= h1 * 7 + spacing * 2;//space at the bottom for the table

            DrawFillCurvedRectangleDropShadow(canvas, fill, blackStroke, mainRect.Left, mainRect.Top+spacing, mainRect.Width, mainRect.Height-spacing*2, rectangleRadius, 15);
            //top line
            canvas.DrawText(Global.Settings.ROM_P_Ds[roms[0].rom_p_dID].procedureName + " - Performed: " + roms[0].procedureDateTime.ToString(),
            cursor.X, cursor.Y - ptpagef12.Metrics.Ascent, ptpagef12, black);
            cursor.Y += h12;

            float quad = (mainRect.Width - spacing * 3) / 2;
            float hQuad = (mainRect.Height - h12 - spacing * 4) / 2;
            const float cointerval = 1.5f;
            // Each table column is 1.5 times the bold width of 'Impairment'. The table has 4
            // columns, or 7 with the trial columns, and is centred horizontally.
            float cm = ptpagef6.MeasureText("Impairment")* cointerval, cm1 = h1;
            float cx = mainRect.Left + (mainRect.Width - cm * (tripple ? 7 : 4)) / 2;
            float cy = mainRect.Bottom + spacing;
            for (int x = 0; x < 8; x++)
            {
                //horizontal
                canvas.DrawLine(cx, cy + x * cm1, cx + cm * (tripple ? 7 : 4), cy + x * cm1, blackStroke);
                if (x == 0)
                {
                    //header
                    canvas.DrawText("Motion", cx, cy + 5 - ptpagef6.Metrics.Ascent, ptpagef6, black);
                    DrawStringCenter(canvas, ptpagef6, nCyan, "Normal", cx + cm, cx + cm * 2, cy + 5);
                    if (tripple)
                    {
                        DrawStringCenter(canvas, ptpagef6, tBlue, "Test 1", cx + cm * 2, cx + cm * 3, cy + 5);
                        DrawStringCenter(canvas, ptpagef6, tBlue, "Test 2", cx + cm * 3, cx + cm * 4, cy + 5);
                        DrawStringCenter(canvas, ptpagef6, tBlue, "Test 3", cx + cm * 4, cx + cm * 5, cy + 5);
                        DrawStringCenter(canvas, ptpagef6, tBlue, "Result", cx + cm * 5, cx + cm * 6, cy + 5);
                        DrawStringCenter(canvas, ptpagef6, iRed, "Impairment", cx + cm * 6, cx + cm * 7, cy + 5);
                    }
                    else
                    {
                        DrawStringCenter(canvas, ptpagef6, tBlue, "Result", cx + cm * 2, cx + cm * 3, cy + 5);
                        DrawStringCenter(canvas, ptpagef6, iRed, "Impairment", cx + cm * 3, cx + cm * 4, cy + 5);
                    }
                }
            }
            // Vertical rules go at every column edge, one more than the column count.
            for (int x = 0; x < (tripple ? 8 : 5); x++)
            {
                //vertical
                canvas.DrawLine(cx + x * cm, cy, cx + x * cm, cy + 7 * cm1, blackStroke);
            }

            cy += 5;
            float hSub = ptpagef12.MeasureText("Normal");
            // Test x takes grid column x % 2 and row x / 2, so tests 0 to 2 fill every cell except
            // the bottom-right one.
            for (int x = 0; x < roms[0].testResults.Count; x++)
            {
                //ROM results
                SKRect mRect = SKRect.Create(cursor.X + (x % 2) * (quad + spacing), cursor.Y + (x / 2) * (hQuad + spacing), quad, hQuad);
                DrawCurvedRectangle(canvas, blackStroke, mRect.Left, mRect.Top, mRect.Width, mRect.Height, rectangleRadius);

                //dials
                SKRect quadCurve = SKRect.Create(mRect.Right - mRect.Height + spacing, mRect.Top + spacing, mRect.Height - spacing * 2, mRect.Height - spacing * 2);
                // Result(0) and Result(1) are the two sides' results. The dial occupies a square
                // at the panel's right, padded by one gap.
                float r1 = roms[0].testResults[x].Result(0);
                float r2 = roms[0].testResults[x].Result(1);
                DrawROMSingleDial(canvas, quadCurve, testValues[x], r1, r2);

                canvas.DrawText(Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].testName,
                    mRect.Left + spacing, mRect.Top + spacing - ptpagef12.Metrics.Ascent, ptpagef12, black);

                //bars
                float extra = mRect.Height;
                // The bar area is the panel minus the dial square on the right and the title line
                // at the top.
                mRect.Left += spacing;
                mRect.Right -= extra;
                mRect.Top += h12 + spacing;
                mRect.Bottom -= spacing;

                SKRect barRect = new SKRect(mRect.Left + hSub + spacing, mRect.Top + mRect.Height * 0.25f, 
                    mRect.Right, mRect.Bottom);
                canvas.DrawRect(new SKRect(mRect.Left, barRect.Top, mRect.Right, barRect.Bottom), blackStroke);
                canvas.DrawText("Exam", mRect.Left, barRect.Top + h6 * 2 - ptpagef12.Metrics.Ascent, ptpagef12, black);
                canvas.DrawText("Normal", mRect.Left, barRect.Top + h6 * 4 - ptpagef12.Metrics.Ascent, ptpagef12, black);
                //Gradient
                SKRect grad = new SKRect(mRect.Left, barRect.Top, mRect.Right, barRect.Top + h6 * 1.5f);
                using (SKShader shader = SKShader.CreateLinearGradient(
                    new SKPoint(grad.Left, grad.Top),
                    new SKPoint(grad.Left, grad.Bottom),
                    new SKColor[] { gradientStart, gradientEnd }, 
                    null,
                    SKShaderTileMode.Clamp))
                {
                    using SKPaint paint = new SKPaint() { Style = SKPaintStyle.Fill, Shader = shader };
                    canvas.DrawRect(grad, paint);
                }

                canvas.DrawRect(grad, blackStroke);

                //Results
                string t1 = Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].part1Name,
                    t2 = Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].part2Name;
                canvas.DrawText(t1, barRect.Left - 2 * spacing, barRect.Top + spacing / 2 - ptpagef6.Metrics.Ascent, ptpagef6, black);
                if (testValues[x][1] > 0)
                    canvas.DrawText(t2, barRect.Right - ptpagef6.MeasureText(t2), barRect.Top + spacing / 2 - ptpagef6.Metrics.Ascent, ptpagef6, black);

                barRect.Right -= spacing;

                // Bar scale: each side spans the larger of its normal and result, and mCenter
                // splits the width in that ratio. For example, normals 60 and 60, results 45 and
                // 50 and a width of 1000 give mOver 120 and a centre at 500. The exam bars then
                // run 375 left and about 417 right, and the normal bars 500 each way. A one-sided
                // test puts the centre at the right end.
                float mrx = Math.Max(testValues[x][0], r1), mry = testValues[x][1] > 0 ? Math.Max(testValues[x][1], r2) : 0;
                float mOver = mrx + mry;

                float mCenter = mrx / mOver * barRect.Width + barRect.Left;
                float mBarTop = barRect.Top + h6 * 2;
                float mBarH = h6;

                DrawROMResultRectangle(canvas, new SKRect(mCenter - r1 / mOver * barRect.Width, mBarTop, mCenter, mBarTop + mBarH), cROMt, gradientEnd, r1);
                if (testValues[x][1] > 0)
                {
                    DrawROMResultRectangle(canvas, new SKRect(mCenter, mBarTop, mCenter + r2 / mOver * barRect.Width, mBarTop + mBarH), cROMt, gradientEnd, r2);
                }
                float mBarTop2 = barRect.Top + h6 * 4;
                DrawROMResultRectangle(canvas, new SKRect(mCenter - testValues[x][0] / mOver * barRect.Width, mBarTop2, mCenter, mBarTop2 + mBarH), cROMn, gradientEnd, testValues[x][0]);
                if (testValues[x][1] > 0)
                {
                    DrawROMResultRectangle(canvas, new SKRect(mCenter, mBarTop2, mCenter + testValues[x][1] / mOver * barRect.Width, mBarTop2 + mBarH), cROMn, gradientEnd, testValues[x][1]);
                }
                // A thick line across both bar rows marks the centre where the two sides meet.
                canvas.DrawLine(mCenter, barRect.Top + h6 * 1.5f, mCenter, barRect.Top + h6 * 5.5f, blackFat);

                //table
                canvas.DrawText(t1, cx, cy + cm1 * (2 * x + 1) - ptpagef.Metrics.Ascent, ptpagef, black);
                // Each test takes two table rows, 2x+1 and 2x+2. A one-sided test shows None in
                // gray on its second row.
                if (testValues[x][1] > 0)
                    canvas.DrawText(t2, cx, cy + cm1 * (2 * x + 2) - ptpagef.Metrics.Ascent, ptpagef, black);
                else
                    canvas.DrawText("None", cx, cy + cm1 * (2 * x + 2) - ptpagef.Metrics.Ascent, ptpagef, grayPaint);
                for (int y = 0; y < 2; y++)
                {
                    float l = cy + cm1 * (x * 2 + 1 + y);
                    // A side shows numbers only when it has a normal and a non-zero result;
                    // otherwise every column reads N/A.
                    if (testValues[x][y] > 0 && roms[0].testResults[x].Result(y) != 0)
                    {
                        DrawStringCenter(canvas, ptpagef6, nCyan, testValues[x][y].ToString("0") + "°", cx + cm * 1, cx + cm * 2, l);
                        if (tripple)
                        {
                            for (int z = 0; z < 3; z++)
                            {
                                DrawStringCenter(canvas, ptpagef6, tBlue, roms[0].testResults[x].data[y, z].ToString(Global.Settings.ROMPrec) + "°", cx + cm * (2 + z), cx + cm * (3 + z), l);
                            }
                        }
                        float result = roms[0].testResults[x].Result(y);
                        DrawStringCenter(canvas, ptpagef6, tBlue, result.ToString(Global.Settings.ROMPrec) + "°", cx + cm * (tripple ? 5 : 2), cx + cm * (tripple ? 6 : 3), l);
                        // Impairment is the shortfall as a percentage of normal; for example,
                        // normal 60 and result 45 give 25%. Results at or above normal print 0% in
                        // black.
                        if (result < testValues[x][y])
                        {
                            DrawStringCenter(canvas, ptpagef6, iRed, ((testValues[x][y] - result) * 100 / testValues[x][y]).ToString("0") + "%", cx + cm * (tripple ? 6 : 3), cx + cm * (tripple ? 7 : 4), l);
                        }
                        else
                        {
                            DrawStringCenter(canvas, ptpagef, black, "0%", cx + cm * (tripple ? 6 : 3), cx + cm * (tripple ? 7 : 4), l);
                        }
                    }
                    else
                    {
                        DrawStringCenter(canvas, ptpagef, grayPaint, "N/A", cx + cm * 1, cx + cm * 2, l);
                        if (tripple)
                        {
                            for (int z = 0; z < 3; z++)
                            {
                                DrawStringCenter(canvas, ptpagef, grayPaint, "N/A", cx + cm * (2 + z), cx + cm * (3 + z), l);
                            }
                        }
                        DrawStringCenter(canvas, ptpagef, grayPaint, "N/A", cx + cm * (tripple ? 5 : 2), cx + cm * (tripple ? 6 : 3), l);
                        DrawStringCenter(canvas, ptpagef, grayPaint, "N/A", cx + cm * (tripple ? 6 : 3), cx + cm * (tripple ? 7 : 4), l);
                    }
                }
            }
            // The comments fill the bottom-right grid cell as one text line clipped to its
            // padding, so longer text is cut off.
            SKRect cmtR = SKRect.Create(cursor.X + (quad + spacing), cursor.Y + (hQuad + spacing), quad, hQuad);
            DrawCurvedRectangle(canvas, blackStroke, cmtR.Left, cmtR.Top, cmtR.Width, cmtR.Height, rectangleRadius);

            //comments
            canvas.DrawText("Comments: ", cmtR.Left + spacing, cmtR.Top + spacing - ptpagef12.Metrics.Ascent, ptpagef12, black);
            cmtR.Top += h12 + spacing;
            cmtR.Bottom -= spacing;
            cmtR.Left += spacing;
            cmtR.Right -= spacing;

            canvas.Save();
            canvas.ClipRect(cmtR, SKClipOperation.Intersect);
            canvas.DrawText(roms[0].comment, cmtR.Left, cmtR.Top - ptpagef.Metrics.Ascent, ptpagef, black);
            canvas.Restore();
        }, nameof(PrintROMSingle));   
    }

    /// <summary>
    /// Outlines a rounded rectangle with arcs and lines, leaving a gap in the top edge for s. The
    /// text starts two radii in, its top rises half a gap above the edge, and the top line resumes
    /// after the text's measured width.
    /// </summary>
    private static void DrawCurvedRectangleString(SKCanvas canvas, SKPaint strokePaint, float l, float t, float w, float h, float c, string s, SKPaint textPaint, SKFont font)
    {
        Global.Safe(nameof(Printing), async () => 
        { 
            canvas.DrawArc(new SKRect(l, t, l + c * 2, t + c * 2), 180, 90, false, strokePaint);
            canvas.DrawLine(l + c, t, l + c * 2, t, strokePaint);
            canvas.DrawText(s, l + c * 2, t - spacing / 2 - font.Metrics.Ascent, font, textPaint);
            canvas.DrawLine(l + c * 2 + font.MeasureText(s), t, l + w - c, t, strokePaint);
            canvas.DrawArc(new SKRect(l + w - c * 2, t, l + w, t + c * 2), 270, 90, false, strokePaint);

            canvas.DrawLine(l + w, t + c, l + w, t + h - c, strokePaint);
            canvas.DrawArc(new SKRect(l + w - c * 2, t + h - c * 2, l + w, t + h), 0, 90, false, strokePaint);
            canvas.DrawLine(l + w - c, t + h, l + c, t + h, strokePaint);
            canvas.DrawArc(new SKRect(l, t + h - c * 2, l + c * 2, t + h), 90, 90, false, strokePaint);
            canvas.DrawLine(l, t + h - c, l, t + c, strokePaint);

        }, nameof(DrawCurvedRectangleString));
    }

    /// <summary>
    /// Pie wedge showing two angles measured from straight up: r1 degrees anticlockwise and r2
    /// clockwise. The wedge is filled in the result colour and the rest of the circle in the rest
    /// colour, then outlined, with a thick line from the top to the centre. The values are used
    /// directly as degrees; for example, r1 60 and r2 45 start the wedge at -150 and sweep 105 to
    /// -45, and the remainder sweeps 255 from there.
    /// </summary>
    private static void DrawMultiResult(SKCanvas canvas, SKRect area, float r1, float r2, SKColor result, SKColor rest)
    {
        Global.Safe(nameof(Printing), async () =>
        {
            using SKPaint resultP = new SKPaint() { Style = SKPaintStyle.Fill, Color = result };
            using SKPaint restP = new SKPaint() { Style = SKPaintStyle.Fill, Color = rest };
            using SKPaint stroke = new SKPaint() { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1 };
            using SKPaint fatLines = new SKPaint() { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 5 };
            using (SKPathBuilder path = new SKPathBuilder())
            {
                path.MoveTo(area.MidX, area.MidY);
                path.ArcTo(area, -90 - r1, r1 + r2, false);
                path.Close();
                canvas.DrawPath(path.Detach(), resultP);
            }
            using (SKPathBuilder path = new SKPathBuilder())
            {
                path.MoveTo(area.MidX, area.MidY);
                path.ArcTo(area, -90 + r2, 360 - r1 - r2, false);
                path.Close();
                canvas.DrawPath(path.Detach(), restP);
            }
            canvas.DrawOval(area, stroke);
            canvas.DrawLine(area.MidX, area.Top, area.MidX, area.MidY, fatLines);
        }, nameof(DrawMultiResult));

    }

    /// <summary>
    /// Multi-procedure ROM comparison. Each test panel overlays concentric pies for the normals and
    /// for every procedure, beside a table of normal and per-procedure values. The bottom-right
    /// quadrant holds a 6 by 6 percent-of-change grid. Colour index 0 is the normal and index n the
    /// nth procedure, so the colour lists bound how many procedures can be shown.
    /// </summary>
    private static void PrintROMMulti(List<ROMProcedureResult> roms, SKCanvas canvas, float w, float h)
    {
        // Draws text lines as a block centred vertically in rect and clipped to it. Empty lines
        // draw nothing but still take a line of height, so two leading or trailing line breaks
        // push text into the bottom or top of a three-line cell. hAlign 0 starts a line a fifth of
        // its width in from the left, 1 centres it, and any other value starts it 1.2 widths left
        // of the right edge.
        void DrawCellText(string text, SKFont font, SKPaint paint, SKRect rect, int hAlign)
        {
            if (string.IsNullOrEmpty(text)) return;
            Global.Safe(nameof(Printing), async () =>
            {
                string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                float lineHeight = -font.Metrics.Ascent + font.Metrics.Descent;
                float ty = rect.Top + (rect.Height - lines.Length * lineHeight) / 2;
                canvas.Save();
                canvas.ClipRect(rect, SKClipOperation.Intersect);
                foreach (string line in lines)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        float lw = font.MeasureText(line);
                        float tx = hAlign == 0 ? rect.Left + lw / 5 : hAlign == 1 ? rect.Left + (rect.Width - lw) / 2 : rect.Right - lw * 1.2f;
                        canvas.DrawText(line, tx, ty - font.Metrics.Ascent, font, paint);
                    }
                    ty += lineHeight;
                }
                canvas.Restore();
            }, nameof(PrintROMMulti));
        }

        Global.Safe(nameof(Printing), async () =>
        {
            using SKFont ptpagef6 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(10));
            using SKFont ptpagef = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(10));
            using SKFont ptpagef15 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(15));
            using SKFont ptpagef12 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif", SKFontStyle.Bold), SKFontSizeat300DPI(12));
            using SKFont ptpagef8 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(8));
            using SKFont ptpagef7 = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), SKFontSizeat300DPI(7));

            // Series colours: index 0 for the normals and 1 to 5 for procedures in list order.
            // light holds the paler fill for the rest of each pie and follows the same order.
            List<SKColor> colors = new List<SKColor>
            {
                new SKColor(31, 183, 19),
                new SKColor(153, 204, 255),
                new SKColor(102, 153, 255),
                new SKColor(51, 102, 255),
                new SKColor(0, 0, 212),
                new SKColor(0, 0, 144),
            };
            List<SKColor> light = new List<SKColor>
            {
                new SKColor(179, 238, 179),
                new SKColor(227, 241, 255),
                new SKColor(212, 227, 255),
                new SKColor(198, 213, 255),
                new SKColor(198, 198, 255),
                new SKColor(184, 185, 241),
            };

            using SKPaint black = new SKPaint() { Color = SKColors.Black };
            using SKPaint white = new SKPaint() { Color = SKColors.White };
            using SKPaint red = new SKPaint() { Color = SKColors.Red };
            using SKPaint dark = new SKPaint() { Style = SKPaintStyle.Fill, Color = SKColors.LightGray };
            using SKPaint stroke = new SKPaint() { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1 };

            float h5 = ptpagef.Metrics.Ascent * -1 + ptpagef.Metrics.Descent,
                h1 = ptpagef6.Metrics.Ascent * -1 + ptpagef6.Metrics.Descent,
                h12 = ptpagef12.Metrics.Ascent * -1 + ptpagef12.Metrics.Descent;

            Global.GetROMTests(roms[0].rom_p_dID, roms[0].rom_gID, out List<ROM_T_D> tests, out List<float[]> testValues);

            SKRect area = PrintBackground(canvas, w, h, false, "Range of Motion Report");
            SKPoint cursor = new SKPoint(area.Left, area.Top + spacing);
            canvas.DrawText(Global.Settings.ROM_P_Ds[roms[0].rom_p_dID].procedureName, cursor.X, cursor.Y - ptpagef12.Metrics.Ascent, ptpagef12, black);
            cursor.Y += h12;

            // A 2 by 2 grid of test panels below the procedure name. The bottom-right cell is used
            // for the change grid.
            float quadW = (area.Width - spacing * 2) / 2;
            float quadH = (area.Height - h12 - spacing * 3) / 2;

            // Tests fill the grid in reading order, indexed by roms[0]'s results. Every later
            // procedure is read with the same test index x.
            for (int x = 0; x < roms[0].testResults.Count; x++)
            {
                //ROM results
                SKRect mRect = SKRect.Create(cursor.X + spacing + (x % 2) * (quadW + spacing), cursor.Y + (x / 2) * (quadH + spacing), quadW, quadH);
                DrawCurvedRectangleString(canvas, stroke, mRect.Left, mRect.Top, mRect.Width, mRect.Height, rectangleRadius,
                    Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].testName, black, ptpagef);

                //dial
                float quadS = mRect.Height - h5;
                // The square dial is sized to the panel height minus one line and placed at the
                // panel's left. The table fills the rest of the panel width at the same height.
                SKRect quadCurve = SKRect.Create(mRect.Left + spacing / 2, mRect.Top + h5 - spacing / 2, quadS, quadS);
                SKRect tableRect = new SKRect(quadCurve.Right + spacing, quadCurve.Top, mRect.Right - spacing, quadCurve.Bottom);

                // Pass 0 draws the normals at full size. Pass y draws procedure y - 1 shrunk by
                // y/15 on each side, so later procedures sit inside earlier ones; for example, in
                // a 600 dial procedure 1 is inset 40 and 520 across. A one-sided test passes 0 for
                // the second result.
                for (int y = 0; y < roms.Count + 1; y++)
                {
                    if (y == 0)
                    {
                        //normals
                        DrawMultiResult(canvas, quadCurve, testValues[x][0], testValues[x][1], colors[0], light[0]);
                    }
                    else
                    {
                        //result
                        DrawMultiResult(canvas, SubRect(quadCurve, ((float)y / 15)), roms[y - 1].testResults[x].Result(0), testValues[x][1] == 0 ? 0 : roms[y - 1].testResults[x].Result(1), colors[y], light[y]);
                    }
                }

                // Table cells have three columns (a 30% label column, then 35% per side) and these
                // rows: header, normal, then one per procedure. The header and procedure rows are
                // each a sixth of the height left after the normal row; for example, a height of
                // 700 with a normal row of 40 gives 110 per row.
                SKRect[,] cellRectangles = new SKRect[3, roms.Count + 2];

                for (int y = 0; y < 3; y++) //columns
                {
                    for (int z = 0; z < roms.Count + 2; z++) //rows
                    {
                        float hc = z == 1 ? h1 : (tableRect.Height - h1) / 6;
                        if (y == 0)
                        {
                            cellRectangles[y, z].Left = tableRect.Left;
                            cellRectangles[y, z].Right = tableRect.Left + tableRect.Width * 3 / 10;
                        }
                        else
                        {
                            cellRectangles[y, z].Left = cellRectangles[y - 1, z].Right;
                            cellRectangles[y, z].Right = cellRectangles[y, z].Left + (tableRect.Right - cellRectangles[0, z].Right) / 2;
                        }
                        cellRectangles[y, z].Top = (z == 0 ? tableRect.Top : cellRectangles[y, z - 1].Bottom);
                        cellRectangles[y, z].Bottom = cellRectangles[y, z].Top + hc;

                        switch (z)
                        {
                            case 0:
                                if (y == 1)
                                    DrawCellText(Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].part1Name, ptpagef, black, cellRectangles[y, z], 1);
                                if (y == 2)
                                    DrawCellText(testValues[x][1] == 0 ? "None" : Global.Settings.ROM_T_Ds[roms[0].testResults[x].rom_t_dID].part2Name, ptpagef, black, cellRectangles[y, z], 1);
                                break;
                            case 1:
                                if (y == 0)
                                {
                                    using SKPaint p2 = new SKPaint() { Style = SKPaintStyle.Fill, Color = colors[z - 1] };
                                    canvas.DrawRect(cellRectangles[y, z], p2);
                                    DrawCellText("Normal", ptpagef6, white, cellRectangles[y, z], 1);
                                }
                                else
                                {
                                    // Side columns 1 and 2 read normal index y - 1, and a side
                                    // without a normal prints N/A.
                                    DrawCellText(testValues[x][y - 1] > 0 ? testValues[x][y - 1].ToString("0") : "N/A", ptpagef6, black, cellRectangles[y, z], 1);
                                }
                                break;
                            default:
                                if (y == 0)
                                {
                                    using SKPaint p2 = new SKPaint() { Style = SKPaintStyle.Fill, Color = colors[z - 1] };
                                    canvas.DrawRect(cellRectangles[y, z], p2);
                                    // Each procedure row shows its colour swatch and date and time
                                    // in the label column, matching that procedure's pie ring.
                                    DrawCellText(roms[z - 2].procedureDateTime.ToShortDateString() + "\n" + roms[z - 2].procedureDateTime.ToShortTimeString(), ptpagef7, white, cellRectangles[y, z], 1);
                                }
                                else
                                {
                                    DrawCellText(testValues[x][y - 1] > 0 ? roms[z - 2].testResults[x].Result(y - 1).ToString(Global.Settings.ROMPrec) : "N/A", ptpagef6, black, cellRectangles[y, z], 1);
                                }
                                break;

                        }
                        // A horizontal rule goes under every row, redrawn for each column. The
                        // outer rectangle that follows frames the rows from the normal row down.
                        canvas.DrawLine(tableRect.Left, cellRectangles[0, z].Bottom, tableRect.Right, cellRectangles[0, z].Bottom, stroke);
                    }

                }
                canvas.DrawRect(new SKRect(
                    tableRect.Left, cellRectangles[0, 1].Top,
                    tableRect.Right, cellRectangles[0, roms.Count + 1].Bottom
                    ), stroke);
            }

            //bottom right quad
            SKRect cRect = SKRect.Create(cursor.X + spacing + quadW + spacing, cursor.Y + quadH + spacing, quadW, quadH);
            // Change grid: row 0 and column 0 hold headers in the series colours, and cells where
            // x > y are grayed. Column 1 shows each procedure's impairment. Columns from 2 compare
            // an earlier procedure, x - 2, with the row's procedure, y - 1.
            DrawCellText("Percent of Change", ptpagef6, black, new SKRect(cRect.Left, cRect.Top, cRect.Right, cRect.Top + h1), 1);
            cRect.Top += h1;
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 6; y++)
                {
                    SKRect mRect = SKRect.Create(cRect.Left + cRect.Width * x / 6f, cRect.Top + cRect.Height * y / 6f, cRect.Width / 6f, cRect.Height / 6f);
                    // When x > y, column x - 2 is not an earlier procedure than row y - 1; for
                    // example, column 2 against row 1 would compare a procedure with itself.
                    if (y > 0 && x > y)
                    {
                        canvas.DrawRect(mRect, dark);
                    }
                    else if (y == 0)
                    {
                        if (x == 0)
                        {
                            DrawCellText("Δ %", ptpagef15, black, mRect, 1);
                        }
                        else if (x <= roms.Count)
                        {
                            using SKPaint p2 = new SKPaint() { Style = SKPaintStyle.Fill, Color = colors[x - 1] };
                            canvas.DrawRect(mRect, p2);
                            if (x == 1)
                            {
                                DrawCellText("Normal\n\n", ptpagef6, white, mRect, 1);
                                DrawCellText("\n(Impairment)", ptpagef8, white, mRect, 1);
                            }
                            else
                            {
                                DrawCellText(roms[x - 2].procedureDateTime.ToShortDateString() + "\n" + roms[x - 2].procedureDateTime.ToShortTimeString(), ptpagef7, white, mRect, 1);
                            }
                        }
                    }
                    else if (y < roms.Count + 1)
                    {
                        if (x == 0)
                        {
                            using SKPaint p2 = new SKPaint() { Style = SKPaintStyle.Fill, Color = colors[y] };
                            canvas.DrawRect(mRect, p2);
                            SKRect strR = new SKRect(mRect.Left, mRect.Top, mRect.Right - ptpagef7.MeasureText("P2"), mRect.Bottom);
                            DrawCellText(roms[y - 1].procedureDateTime.ToShortDateString() + "\n" + roms[y - 1].procedureDateTime.ToShortTimeString(), ptpagef7, white, strR, 1);
                            DrawCellText("P1\n\nP2", ptpagef8, white, mRect, 2);
                        }
                        else
                        {
                            for (int z = 0; z < roms[y - 1].testResults.Count; z++) //rom test result
                            {
                                // Tests share a cell by alignment: the first is left, the second
                                // centred and any others right. P1 values go on the top line and
                                // P2 values on the bottom line.
                                int pt = z == 0 ? 0 : z == 1 ? 1 : 2; //alignment per test
                                if (x == 1)
                                {
                                    //impairment calc
                                    float r1 = roms[y - 1].testResults[z].Result(0);
                                    // Impairment: a zero result prints N/A, a shortfall prints its
                                    // percentage of normal in red, and anything else prints 0%.
                                    string i1 = r1 == 0 ? "N/A" : r1 < testValues[z][0] ? ((testValues[z][0] - r1) * 100 / testValues[z][0]).ToString(Global.Settings.ROMPrec) + "%" : "0%";
                                    DrawCellText(i1 + "\n\n", ptpagef8, r1 != 0 && r1 < testValues[z][0] ? red : black, mRect, pt);
                                    if (testValues[z][1] != 0)
                                    {
                                        float r2 = roms[y - 1].testResults[z].Result(1);
                                        string i2 = r2 == 0 ? "N/A" : r2 < testValues[z][1] ? ((testValues[z][1] - r2) * 100 / testValues[z][1]).ToString(Global.Settings.ROMPrec) + "%" : "0%";
                                        DrawCellText("\n\n" + i2, ptpagef8, r2 != 0 && r2 < testValues[z][1] ? red : black, mRect, pt);
                                    }
                                    else
                                    {
                                        DrawCellText("\n\nN/A", ptpagef8, black, mRect, pt);
                                    }
                                }
                                else //change calc
                                {
                                    for (int pt2 = 0; pt2 < 2; pt2++)
                                    {
                                        string change;
                                        SKPaint changeC;
                                        // A change needs a normal and non-zero results in both
                                        // procedures. The percentage is the difference over the
                                        // larger value, and it gets a minus sign and red text when
                                        // the later value is larger. For example, before 40 and
                                        // after 50 give 10 * 100 / 50 = 20, printed as -20 in red.
                                        if (testValues[z][pt2] != 0 && roms[x - 2].testResults[z].Result(pt2) != 0 && roms[y - 1].testResults[z].Result(pt2) != 0)
                                        {
                                            float before = roms[x - 2].testResults[z].Result(pt2);
                                            float after = roms[y - 1].testResults[z].Result(pt2);
                                            change = (before < after ? "-" : "") + ((Math.Max(after, before) - Math.Min(after, before)) * 100 / Math.Max(after, before)).ToString(Global.Settings.ROMPrec);
                                            changeC = before < after ? red : black;
                                        }
                                        else
                                        {
                                            change = "N/A";
                                            changeC = black;
                                        }
                                        DrawCellText(pt2 == 0 ? change + "\n\n" : "\n\n" + change, ptpagef8, changeC, mRect, pt);
                                    }
                                }
                            }
                        }
                    }
                    // Every grid cell is outlined, including the empty ones past the last
                    // procedure.
                    canvas.DrawRect(mRect, stroke);
                }
            }
        }, nameof(PrintROMMulti));
    }
}
