/*
 * Holds shared SkiaSharp fonts that are built once from a sans serif family. Their sizes are
 * multiplied by the main display density. ApplyMainPageScale can later resize the two main-page
 * fonts from user settings. Each field is one shared font instance, so changing its Size changes
 * it for every drawing that uses that field.
 */
using SkiaSharp;
using PelriVan;
using static PelriVan.Global;

namespace PelriVan;

public static class CF
{

    #region Normal Fonts
    /// <summary>
    /// Base size is kept apart from the font, so ApplyMainPageScale recomputes from this value
    /// instead of compounding on the current Size.
    /// </summary>
    public const float MainPage_8WeekBase = 12f;
    public static readonly SKFont MainPage_8Week = NF("sans serif", 12f, true);
    public static readonly SKFont MainPage_NCM_MCT = NF("sans serif", 24, true);
    public const float MainPage_RecoupBase = 10f;
    public static readonly SKFont MainPage_Recoup = NF("sans serif", 10, true);
    public static readonly SKFont ViewScans_PlaceLine = NF("sans serif", 16, true);
    public static readonly SKFont ViewScans_ScanView = NF("sans serif", 12, true);


    /// <summary>
    /// With Screen true, the size is multiplied by display density; for example, 16 on a density
    /// 2.5 display gives 40.
    /// </summary>
    private static SKFont NF(string FamilyName, float Size, bool Screen = true) =>
    new(SKTypeface.FromFamilyName(FamilyName),
    Screen ? (float)(Size * DeviceDisplay.Current.MainDisplayInfo.Density) : Size);
    #endregion

    #region Bold Fonts

    private static SKFont NF(string FamilyName, SKFontStyle Style, float Size, bool Screen = true) =>
    new(SKTypeface.FromFamilyName(FamilyName, Style),
    Screen ? (float)(Size * DeviceDisplay.Current.MainDisplayInfo.Density) : Size);        

    public static readonly SKFont NCM_Guage = NF("sans serif", SKFontStyle.Bold, 24, true);
    public static readonly SKFont NCM_GuageMarkings = NF("sans serif", SKFontStyle.Bold, 20, true);
    public static readonly SKFont C5Scan_Distance = NF("sans serif", SKFontStyle.Bold, 16, true);
    public static readonly SKFont C5Scan_DeltaGuage = NF("sans serif", SKFontStyle.Bold, 12, true);
    public static readonly SKFont C5Scan_ScanningState = NF("sans serif", SKFontStyle.Bold, 36, true);
    public static readonly SKFont ROM_Warn = NF("sans serif", SKFontStyle.Bold, 28);
    #endregion


    public static void ApplyMainPageScale(float density)
    {
        // A non-positive density or scale falls back to 1, so the fonts never get a zero or
        // negative size.
        if (density <= 0f) density = 1f;
        float eightWeekScale = (float)Settings.EightWeekScale;
        float recoupScale = (float)Settings.RecoupScale;
        if (eightWeekScale <= 0f) eightWeekScale = 1f;
        if (recoupScale <= 0f) recoupScale = 1f;
        // Example: base 12, density 2 and scale 1.5 give a size of 36.
        MainPage_8Week.Size = MainPage_8WeekBase * density * eightWeekScale;
        MainPage_Recoup.Size = MainPage_RecoupBase * density * recoupScale;
    }
}
