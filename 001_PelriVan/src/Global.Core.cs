#nullable disable
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using SkiaSharp;

namespace PelriVan;

/// <summary>
/// Global settings, static classes, and persistence for Ralmetra CloudNext.
/// </summary>
public static class Global
{
    #region Data Members

    /// <summary> The one cloud API client. </summary>
    public static readonly APIClient API = new();

    /// <summary>
    /// A separate APIClient instance for background sync operations.
    /// </summary>
    public static readonly APIClient APISync = new();

    /// <summary> Beta suffix. </summary>
    public const string beta = "";

    /// <summary> The ExportPHP URL "suffix". </summary>
    public const string ExportPHP = @"/TC/ExportClinic.php";

    /// <summary> The last voltage reading. </summary>
    public static float LastVoltage { get; set; } = float.NaN;

    /// <summary> Generic error in default server message. </summary>
    public const string ErrorMessageServer = "PelriVan Server";

    public const string sc42 = "REPLACE_WITH_SECRET";

    /// <summary> The 2.2 History import report. </summary>
    public static Velbevio22ImportReportData T22 { get; set; } = null;

    /// <summary> The locally visible to-be-imported scans. </summary>
    public static List<ScanClass> NewScans { get; set; } = [];

    /// <summary> The scanners. </summary>
    public static List<Scanner> Scanners { get; set; } = [];

    /// <summary> Screening mode flag. </summary>
    public static bool Screening { get; set; } = false;

    /// <summary>
    /// Default instance of IFormatProvider to use English (U.S.) style coding.
    /// </summary>
    public static readonly IFormatProvider USStyle = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Data folder in local app data. 
    /// </summary>
    public static readonly string localDataPath = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create),
        "PelriVan") + Path.DirectorySeparatorChar;

    /// <summary>
    /// Default path for SQLite DB in local app data.
    /// </summary>
    public static readonly string localDBPath = localDataPath + "TC.data";

    /// <summary>
    /// Flag for uploading a 2.2 DB.
    /// </summary>
    public static bool Velbevio22Upload { get; set; } = false;

    /// <summary>
    /// Location of the 2.2 DB to convert.
    /// </summary>
    public static string Velbevio22DBPath { get; set; } = string.Empty;

    /// <summary>
    /// Legacy Velbevio 2.2 database path; used during first-run migration to CloudNext.
    /// </summary>
    public static readonly string oldDBPath = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create),
        "Ralmetra Cloud", "TC.data");

    /// <summary>
    /// Default path for comm.log in local app data.
    /// </summary>
    static readonly string logPath = localDataPath + "comm.log";

    /// <summary>
    /// Default path for Error.log in local app data.
    /// </summary>
    static readonly string ErrorlogPath = localDataPath + "error.log";

    /// <summary>
    /// Default path for recoup.log in local app data.
    /// </summary>
    static readonly string RecouplogPath = localDataPath + "recoup.log";

    /// <summary>
    /// Default path for trace.log in local app data.
    /// </summary>
    static readonly string TracelogPath = localDataPath + "trace.log";

    /// <summary>
    /// Default path for 2.2 Convert.log in local app data.
    /// </summary>
    static readonly string log22convertPath = localDataPath + "22Convert.log";

    /// <summary>
    /// The ROM Media path.
    /// </summary>
    public static readonly string romMediaPath = Path.Combine(localDataPath, "ROMMedia") + Path.DirectorySeparatorChar;

    /// <summary>
    /// Accumulated buffer for batched comm log writes.
    /// </summary>
    private static readonly StringBuilder LogBuffer = new();

    /// <summary>
    /// Accumulated buffer for batched error log writes.
    /// </summary>
    private static readonly StringBuilder ErrorLogBuffer = new();

    /// <summary>
    /// Days unsynced data rows are kept.
    /// </summary>
    private const int UnsyncedRetentionDays = 365;

    #endregion // Data Members

    static Global()
    {
        try
        {
            Directory.CreateDirectory(localDataPath);
        }
        catch (Exception) { }
        try
        {
            Directory.CreateDirectory(romMediaPath);
        }
        catch (Exception) { }
    }

    #region Navigation

    /// <summary>
    /// Back button priority stack. Owning pages register while visible and release when they disappear.
    /// Dead (unparented) entries are popped when the top handler is requested.
    /// </summary>
    static readonly List<Action> _goBackStack = new();

    /// <summary>
    /// The highest-priority live GoBack handler, or null if none registered.
    /// Setting Value = handler appends (or moves) it to the top; null clears the whole stack.
    /// </summary>
    public static Action GoBackCallBack
    {
        get
        {
            while (_goBackStack.Count > 0)
            {
                Action handler = _goBackStack[^1];
                if (handler.Target is Page page && page.Window == null)
                    _goBackStack.RemoveAt(_goBackStack.Count - 1);
                else
                    return handler;
            }
            return null;
        }
        set
        {
            if (value == null)
            {
                _goBackStack.Clear();
                return;
            }
            _goBackStack.Remove(value);
            _goBackStack.Add(value);
        }
    }

    /// <summary>	
    /// Releases the GoBack handler for the specified delegate.
    /// Call when the owning page disappears.
    /// </summary>
    /// <param name="handler">The GoBack callback delegate to be released.</param>
    public static void ReleaseGoBack(Action handler)
    {
        _goBackStack.Remove(handler);
    }

    /// <summary>
    /// Shutdown callback.
    /// </summary>
    public static Action ShutdownCallBack { get; set; }

    /// <summary>
    /// The page of the newest open ScanWindow, or Windows[0]'s page when none is open.
    /// Used as the target to show an alert so the alert presents on the window the
    /// user is actually interacting with.
    /// </summary>
    public static Page AlertPage
    {
        get
        {
            Application app = Application.Current;
            if (app == null || app.Windows.Count == 0) return null;
            for (int i = app.Windows.Count - 1; i >= 0; i--)
                if (app.Windows[i] is ScanWindow && app.Windows[i].Page != null)
                    return app.Windows[i].Page;
            return app.Windows[0].Page;
        }
    }

    #endregion // Nav Stuff

    #region Secondary Windows

    /// <summary>
    /// Opens the Chart scan window and returns the Save flag (false on Close).
    /// </summary>
    /// <param name="queryParams">Optional ApplyQueryAttributes dictionary.</param>
    public static async Task<bool> ShowScanWindow(Dictionary<string, object> queryParams)
    {
        ViewScans.ResultCompletionSource = new TaskCompletionSource<bool>();

        ViewScans chartPage = new();
        chartPage.ApplyQueryAttributes(queryParams);
        ScanWindow window = new(chartPage, () => ViewScans.ResultCompletionSource?.TrySetResult(false), null, "ScanWin");
        Application.Current?.OpenWindow(window);

        return await ViewScans.ResultCompletionSource.Task;
    }

    /// <summary>
    /// Opens the NCM window and returns its result (an empty result on Close).
    /// </summary>
    /// <param name="queryParams">Optional ApplyQueryAttributes dictionary.</param>
    /// <param name="owner">Optional parent Window passed to the scan window.</param>
    public static async Task<NCMPage.NCMReturn> ShowNcmWindow(Dictionary<string, object> queryParams = null, Window owner = null)
    {
        NCMPage.ResultCompletionSource = new TaskCompletionSource<NCMPage.NCMReturn>();

        NCMPage ncmPage = new();
        if (queryParams != null)
            ncmPage.ApplyQueryAttributes(queryParams);
        ScanWindow window = new(ncmPage, () => NCMPage.ResultCompletionSource?.TrySetResult(new NCMPage.NCMReturn()), owner, "NcmWin");
        Application.Current?.OpenWindow(window);

        return await NCMPage.ResultCompletionSource.Task;
    }

    #endregion // Secondary Windows

    /// <summary>
    /// Global ROM Device
    /// </summary>
    public static ROMBLE ROMDevice { get; set; }

    /// <summary>
    /// Returns the version of the executing assembly or "".
    /// </summary>
    public static string GetVersion()
    {
        string version = Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
        if (version == null)
            return "";
        return version;
    }

    /// <summary>
    /// Converts a numeric input into a 6-character hash code string by computing an MD5 hash,
    /// extracting specific hex digits, and concatenating them into a compact identifier.
    /// </summary>
    /// <param name="i">The numeric input to generate the hash from. This can be any valid ulong
    /// value.</param>
    /// <returns>A 6-character string that represents the hash code derived from the input.</returns>
    public static string Hash(ulong i)
    {
        byte[] ba = MD5.HashData(Encoding.ASCII.GetBytes(i.ToString()));
        return ba[2].ToString("X2").Substring(1, 1) + ba[3].ToString("X2")
            + ba[4].ToString("X2").Substring(0, 1);
    }

    /// <summary>
    /// Returns true if the specified View Type is displayed as lines.
    /// </summary>
    ///
    public static bool IsLines(ViewType VT)
    {
        return VT == ViewType.Left || VT == ViewType.Right || VT == ViewType.Delta || VT == ViewType.DT;
    }

    /// <summary>
    /// Asynchronously captures and saves the current screen content to an image file, returning
    /// the file path.
    /// Returns empty string on failure.
    /// </summary>
    public static async Task<string> SaveScreenToImage()
    {
        if (Patient == null)
            return string.Empty;

        try
        {
            bool asPNG = Settings.SaveImageAsPng;

            IScreenshotResult screenshot = await Screenshot.CaptureAsync();
            if (screenshot == null)
                return string.Empty;

            using Stream stream = await screenshot.OpenReadAsync(
                asPNG ? ScreenshotFormat.Png : ScreenshotFormat.Jpeg, 100);

            int idx = 1;
            string loc;
            if (Settings.CmdLineSavePath != "")
            { loc = Path.Combine(Settings.CmdLineSavePath, Patient.FName + " " + Patient.LName + (Patient.UserID != "" ? " - " + Patient.UserID : "") + "_"); }
            else
            { loc = Path.Combine(Settings.ImageSaveLocation, Patient.FName + " " + Patient.LName + (Patient.UserID != "" ? " - " + Patient.UserID : "") + "_"); }
            string ext = asPNG ? ".png" : ".jpg";
            while (File.Exists(loc + idx.ToString() + ext)) idx++;
            using FileStream fileStream = File.Create(loc + idx.ToString() + ext);
            await stream.CopyToAsync(fileStream);
            return loc + idx.ToString() + ext;
        }
        catch (Exception ex)
        {
            ErrorLog($"Global - {GetCurrentMethodName()} - {ex}");
            await ShowErrorAlertAsync("Global", GetCurrentMethodName(), ex);
            return string.Empty;
        }
    }

    public static SKImage FSpineHistory { get; set; } = null;
    public static SKImage CSpineHistory { get; set; } = null;

    /// <summary>
    /// The Global Patient. 
    /// </summary>
    public static PatientClass Patient { get; set; } = null;

    /// <summary>
    /// Last Patient open in Patient Page.
    /// </summary>
    public static Guid LastPatient { get; set; } = Guid.Empty;

    #region Color Methods

    /// <summary>
    /// Returns an opaque SKColor with the specified RGB int.
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    public static SKColor GetColor(int color)
    {
        return new(unchecked((uint)(0xff000000 | (color))));
    }

    #endregion // Color Methods

    /// <summary>Writes to 2.2 upload conversion log. </summary>
    /// <param name="s">The string to write.</param>
    public static void UploadLog(string s)
    {
        Safe("Global", async () => { File.AppendAllText(log22convertPath, s + Environment.NewLine); });
    }


    /// <summary>Writes to the serial port communication log. </summary>
    /// <param name="s">The string to write.</param>
    public static void ScannerLog(string s, bool flush = false)
    {
        Safe("Global", async () =>
        {
            if (Settings.Logging)
            {
                LogBuffer.Append(s);
                if (LogBuffer.Length > 8192 || flush)
                {
                    if (!Directory.Exists(Path.GetDirectoryName(logPath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(logPath) ?? "Invalid Directory");
                    File.AppendAllText(logPath, LogBuffer.ToString());
                    LogBuffer.Clear();
                    if ((new FileInfo(logPath)).Length > 1048576)
                    {
                        File.Delete(logPath + "old");
                        File.Move(logPath, logPath + "old");
                    }
                }
            }
        });
    }

    /// <summary>
    /// Returns the name of the current running method
    /// </summary>
    /// <param name="propertyName">DO NOT INITIALIZE!!!</param>
    /// <returns></returns>
    public static string GetCurrentMethodName([CallerMemberName] string propertyName = "")
    {
        return propertyName;
    }

    /// <summary>
    /// Writes to the Error log.
    /// </summary>
    /// <param name="s"></param>
    public static void ErrorLog(string s, bool flush = true)
    {
        ErrorLogBuffer.AppendLine(DateTime.Now.ToString() + " - " + s);
        if (ErrorLogBuffer.Length > 8192 || flush)
        {
            if (!Directory.Exists(Path.GetDirectoryName(ErrorlogPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(ErrorlogPath) ?? "Invalid Directory");
            File.AppendAllText(ErrorlogPath, ErrorLogBuffer.ToString());
            ErrorLogBuffer.Clear();
            if ((new FileInfo(ErrorlogPath)).Length > 1048576)
            {
                File.Delete(ErrorlogPath + "old");
                File.Move(ErrorlogPath, ErrorlogPath + "old");
            }
        }
    }

    /// <summary>
    /// Exports a data packet to the unsyncedData table for later upstream delivery.
    /// Data is serialized as JSON. Rows older than 365 days are automatically pruned.
    /// </summary>
    public static void ExportUnsyncedData(string category, object data)
    {
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(data);
            using (DBHelper.NewScope())
            {
                DBHelper.SQLite.CommandText = "INSERT INTO unsyncedData (exportedUtc, category, data) VALUES (@utc, @cat, @data)";
                DBHelper.SQLite.ParametersClear();
                DBHelper.SQLite.ParametersAddWithValue("@utc", DateTime.UtcNow.ToString("O"));
                DBHelper.SQLite.ParametersAddWithValue("@cat", category);
                DBHelper.SQLite.ParametersAddWithValue("@data", json);
                DBHelper.SQLite.ExecuteNonQuery();

                DBHelper.SQLite.CommandText = "DELETE FROM unsyncedData WHERE exportedUtc < @cutoff";
                DBHelper.SQLite.ParametersClear();
                DBHelper.SQLite.ParametersAddWithValue("@cutoff", DateTime.UtcNow.AddDays(-UnsyncedRetentionDays).ToString("O"));
                DBHelper.SQLite.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            ErrorLog($"ExportUnsyncedData-{category} - {ex}");
        }
    }

    /// <summary>
    /// Records a local data access in AuditLog.
    /// ResponseCode is 0 for local access.
    /// </summary>
    public static void LogLocalAccess(string resourceType, Guid? resourceId, string action)
    {
        try
        {
            string user = !string.IsNullOrEmpty(Settings.UserName) ? Settings.UserName : Settings.DisplayName;
            DBHelper.AuditLog.Write(
                Guid.NewGuid(),
                DateTime.UtcNow,
                Settings.UserID != Guid.Empty ? Settings.UserID : null,
                user,
                Settings.ClinicID != Guid.Empty ? Settings.ClinicID : null,
                "local:" + Environment.MachineName,
                action,
                $"local:/{resourceType}/{resourceId}",
                resourceType,
                resourceId,
                0);
        }
        catch (Exception ex)
        {
            ErrorLog($"LogLocalAccess-{resourceType} - {ex}");
        }
    }

    /// <summary>
    /// Converts a DataRow into a Dictionary with nulls for DBNull columns and base64 for binary columns,
    /// so it can be serialized with System.Text.Json.
    /// </summary>
    public static Dictionary<string, object> DataRowToDict(DataRow row)
    {
        Dictionary<string, object> dict = new();
        foreach (DataColumn col in row.Table.Columns)
        {
            object val = row[col];
            dict[col.ColumnName] = val is System.DBNull ? null : (val is byte[] bytes ? Convert.ToBase64String(bytes) : val);
        }
        return dict;
    }

    /// <summary> An Error frame guard. </summary>
    static int _errorAlertShowing;

    /// <summary>
    /// Shows alert of current error.
    /// Suppressed while another error alert is already on screen;
    /// suppressions are written to the Error log so nothing is silently lost.
    /// </summary>
    public static Task ShowErrorAlertAsync(string Module, string caller, Exception ex)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Interlocked.CompareExchange(ref _errorAlertShowing, 1, 0) != 0)
            {
                ErrorLog($"{Module}- {caller} - error alert suppressed, one is already on screen");
                return;
            }
            try
            {
                if (Application.Current?.Windows.Count > 0)
                    await (AlertPage?.DisplayAlertAsync("Error", $"{Module}- {caller} - {ex.Message} - {ErrorlogPath}", "OK") ?? Task.CompletedTask);
            }
            catch (Exception ex1)
            {
                ErrorLog($"{Module}- {caller} - failed to show alert - {ex1}");
            }
            finally
            {
                Interlocked.Exchange(ref _errorAlertShowing, 0);
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Awaitable error handler. Runs the method body, logs any exception with the current module and method name,
    /// and shows an error alert to the user.
    /// </summary>
    public static async Task SafeWait(string Module, Func<Task> body, [CallerMemberName] string caller = "")
    {
        try
        {
            await body();
        }
        catch (Exception ex)
        {
            ErrorLog($"{Module}- {caller} - {ex}");
            await ShowErrorAlertAsync(Module, caller, ex);
        }
    }

    /// <summary>
    /// Generic asynchronous error handler that runs the method body, logs any exception with the current module and method name, and shows an error alert to the user.
    /// </summary>
    public static async void Safe(string Module, Func<Task> body, [CallerMemberName] string caller = "")
    {
        try
        {
            await body();
        }
        catch (Exception ex)
        {
            ErrorLog($"{Module}- {caller} - {ex}");
            await ShowErrorAlertAsync(Module, caller, ex);
        }
    }

    /// <summary>
    /// Generic asynchronous error handler without trace logging.
    /// Runs the method body, logs any exception with the current module and method name, and shows an error alert to the user.
    /// </summary>
    public static async void SafeNoTrace(string Module, Func<Task> body, [CallerMemberName] string caller = "")
    {
        try
        {
            await body();
        }
        catch (Exception ex)
        {
            ErrorLog($"{Module}- {caller} - {ex}");
            await ShowErrorAlertAsync(Module, caller, ex);
        }
    }

    /// <summary>
    /// Awaitable variant for code that should wait for completion before proceeding (e.g. "logout then navigate"). 
    /// Runs the method body and logs any exception with the current module and method name, without showing an alert.
    /// </summary>
    public static async Task SafeWaitSilent(string Module, Func<Task> body, [CallerMemberName] string caller = "")
    {
        try
        {
            await body();
        }
        catch (Exception ex)
        {
            ErrorLog($"{Module}- {caller} - {ex}");
        }
    }

    /// <summary>
    /// Fire-and-forget variant that only logs exceptions, without showing an alert.
    /// </summary>
    public static async void SafeSilent(string Module, Func<Task> body, [CallerMemberName] string caller = "")
    {
        try
        {
            await body();
        }
        catch (Exception ex)
        {
            ErrorLog($"{Module}- {caller} - {ex}");
        }
    }

    /// <summary>
    /// Tracks a background task that nothing awaits (MainPage.UpdateText): a failure is logged.
    /// </summary>
    public static void RegisterTask(Task task) =>
        task.ContinueWith(t => ErrorLog($"Global- RegisterTask - {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// True if element is on the topmost modal page (or there is no modal).
    /// Use where several Search pages can be alive but only the front one should react to an event such as a ROM being plugged in.
    /// </summary>
    public static bool IsTopmostPopup(Element element)
    {
        INavigation nav = Application.Current?.Windows.Count > 0
            ? Application.Current.Windows[0].Page?.Navigation
            : null;
        if (nav == null) return true;
        Element e = element;
        while (e != null && e is not Page) e = e.Parent;
        var stack = nav.ModalStack;
        Page top = stack.Count > 0 ? stack[^1] : null;
        return top == null || e == null || ReferenceEquals(e, top);
    }

    /// <summary>
    /// Trace log hook; currently writes nothing.
    /// </summary>
    /// <param name="s">The string to write.</param>
    public static void TraceLog(string s, bool flush = true)
    {
    }

    /// <summary>
    /// Writes the Patient's breaks list to the database.
    /// </summary>
    public static void SaveBreaks()
    {
        Safe("Global", async () => { if (Patient != null) SaveBreaks(Patient); });
    }

    /// <summary>
    /// Writes the specified patient's break locations to the database.
    /// </summary>
    public static void SaveBreaks(PatientClass Pat)
    {
        Safe("Global", async () =>
        {
            if (!Demo)
            {
                if (!Screening)
                {
                    await API.SaveBreaks(Pat.PatID, Pat.Breaks);
                }
                else
                {
                    using var scope = DBHelper.NewScope();

                    // Replace this patient's breaks locally: DELETE then INSERT.
                    DBHelper.SQLite.CommandText = "DELETE FROM breaks WHERE patID=@patID";
                    DBHelper.SQLite.ParametersClear();
                    DBHelper.SQLite.ParametersAddWithValue("patID", Pat.PatID.ToString());
                    DBHelper.SQLite.ExecuteNonQuery();

                    DBHelper.SQLite.CommandText = "INSERT INTO breaks (patID, location, graph, local) VALUES (@patID,@location,@graph,1)";
                    for (int k = 0; k < 3; k++)
                    {
                        for (int j = 0; j < Pat.Breaks[k].Count; j++)
                        {
                            DBHelper.SQLite.ParametersClear();
                            DBHelper.SQLite.ParametersAddWithValue("patID", Pat.PatID.ToString());
                            DBHelper.SQLite.ParametersAddWithValue("location", Pat.Breaks[k][j]);
                            DBHelper.SQLite.ParametersAddWithValue("graph", k);
                            DBHelper.SQLite.ExecuteNonQuery();
                            DBHelper.SQLite.ParametersClear();
                        }
                    }
                }
            }
        });
    }

    /// <summary> Converts temperature to String using Fahrenheit or Celsius units as set in Global.Settings.SI. </summary>
    /// <param name="T">Temperature in Celsius, e.g. data or ambient.</param>
    /// <param name="Relative">If true will not add 32 in Fahrenheit mode.</param>
    /// <param name="Format">Format string.</param>
    /// <returns>A string</returns>
    public static string TempStr(float T, bool Relative = false, string Format = "0.0")
    {

        if (Settings.SI) return T.ToString(Format); // it's already in C
        else return Relative ? ((T * 9 / 5)).ToString(Format) : ((T * 9 / 5) + 32).ToString(Format); // F
    }

    /// <summary> Converts temperature to String using Fahrenheit or Celsius units as set in Global.Settings.SI. 
    /// Adds '°' symbol and optional Units ("C" or "F")/"" symbol.
    /// </summary>
    /// <param name="T">Temperature in Celsius, e.g. data or ambient.</param>
    /// <param name="Relative">If true will not add 32 in Fahrenheit mode.</param>
    /// <param name="Format">Format string.</param>
    /// <param name="Units">If true will add "C" or "F".</param>
    /// <returns>A string</returns>
    public static string TempStr(float T, bool Relative, string Format, bool Units)
    {
        if (float.IsNaN(T))
        {
            if (Units)
            {
                if (Settings.SI) return "°C";
                else return "°F";
            }
            else
                return "";
        }
        if (Units)
        {
            if (Settings.SI) return T.ToString(Format) + "°C"; // it's already in C
            else
                if (Relative) return ((T * 9 / 5)).ToString(Format) + "°F"; // F
            else return ((T * 9 / 5) + 32).ToString(Format) + "°F"; // F
        }
        else
        {
            if (Settings.SI) return T.ToString(Format); // it's already in C
            else
                return Relative ? ((T * 9 / 5)).ToString(Format) : ((T * 9 / 5) + 32).ToString(Format); // F
        }
    }

    /// <summary> Converts distance to String using SI or English units as set in Global.Settings.SI. </summary>
    /// <param name="D">Distance in SI(cm) units.</param>
    /// <param name="Format">Format string.</param>
    /// <param name="Units">If true will add "cm" or "in".</param>
    /// <returns>A string</returns>
    public static string DistStr(float D, string Format, bool Units = false)
    {
        if (Units)
        {
            if (Settings.SI) return D.ToString(Format) + "cm"; // it's already in cm
            else return (D / 2.54).ToString(Format) + "in"; // in
        }
        else
        {
            if (Settings.SI) return D.ToString(Format); // it's already in cm
            else return (D / 2.54).ToString(Format); // in
        }
    }

    /// <summary>
    /// Short labels used in the scan statistics line (with "^" for the maximum).
    /// </summary>
    public static class Strings
    {
        public const string SU_Min = "v";
        public const string SU_Mean = "~";
    }

    /// <summary>
    /// Converts cm to count using 6.4count = 1cm.
    /// </summary>
    /// <param name="cm"></param>
    /// <returns></returns>
    public static float CmToCount(float cm)
    {
        return 6.4f * cm;
    }

    /// <summary>
    /// Converts count to cm using 1cm = 6.4count.
    /// </summary>
    /// <param name="cnt"></param>
    /// <returns></returns>
    public static float CountToCm(float cnt)
    {
        return cnt / 6.4f;
    }

    public static bool Demo { get; set; }

    /// <summary>
    /// Returns the process result for the specified RPRID in the current Patient.
    /// </summary>
    /// <param name="RPRID"></param>
    /// <returns></returns>
    public static ROMProcedureResult GetROMProcedureResult(Guid RPRID)
    {
        if (Patient == null)
            return null;
        for (int i = 0; i < Patient.ROMResults.Count; i++)
            if (Patient.ROMResults[i].procedureResultsID == RPRID)
                return Patient.ROMResults[i];
        return null;
    }

    /// <summary>
    /// Gets all the tests and their associated normals ([0] = Part1, [1] = Part2) for the specified procedure and guideline.
    /// </summary>
    /// <param name="rom_p_dID"></param>
    /// <param name="rom_gID"></param>
    /// <param name="tests"></param>
    /// <param name="normals"></param>
    /// <returns>True if a normal was found for every test.</returns>
    public static bool GetROMTests(Guid rom_p_dID, Guid rom_gID, out List<ROM_T_D> tests, out List<float[]> normals)
    {
        tests = [];
        normals = [];

        bool ok = true;
        for (int i = 0; i < Settings.ROM_P_Ts.Count; i++)
        {
            if (Settings.ROM_P_Ts[i].rom_p_dID == rom_p_dID)
            {
                tests.Add(Settings.ROM_T_Ds[Settings.ROM_P_Ts[i].rom_t_dID]);
                float[] n = [float.NaN, float.NaN];
                bool found = false;
                for (int j = 0; j < Settings.ROM_T_Ns.Count && !found; j++)
                {
                    if (Settings.ROM_T_Ns[j].rom_t_dID == Settings.ROM_P_Ts[i].rom_t_dID && Settings.ROM_T_Ns[j].rom_gID == rom_gID)
                    {
                        n[0] = Settings.ROM_T_Ns[j].part1;
                        n[1] = Settings.ROM_T_Ns[j].part2;
                        found = true;
                    }
                }
                ok &= found;
                normals.Add(n);
            }
        }
        return ok;
    }

    /// <summary>
    /// Converts an SKColor struct to HTML color,
    /// </summary>
    /// <param name="Color">the SKColor struct to convert.</param>
    /// <returns>HTML color string, i.e. #rrggbb.</returns>
    public static string ToHtml(SKColor Color)
    {
        return $"#{Color.Red:X2}{Color.Green:X2}{Color.Blue:X2}";
    }

    /// <summary> Converts an HTML color string to SKColor struct. </summary>
    /// <param name="Html">HTML color string, ie #rrggbb</param>
    /// <returns>The SKColor struct.</returns>
    public static SKColor FromHtml(string Html)
    {
        return SKColor.TryParse(Html, out SKColor color) ? color : new SKColor(0, 0, 0);
    }

    /// <summary>
    /// Writes all local Local DB settings.  
    /// </summary>
    static void SaveReg()
    {
        Safe("Settings", async () =>
        {
            if (!Demo)
            {
                DBHelper.DBSQLite.SetSetting("clinicName", Settings.ClinicName);
                DBHelper.DBSQLite.SetSetting("address1", Settings.ClinicAddress1);
                DBHelper.DBSQLite.SetSetting("address2", Settings.ClinicAddress2);
                DBHelper.DBSQLite.SetSetting("colorPattern", ToHtml(Settings.ColorPattern));
                DBHelper.DBSQLite.SetSetting("colorPre", ToHtml(Settings.ColorPre));
                DBHelper.DBSQLite.SetSetting("colorPreWhenPost", ToHtml(Settings.ColorPreWhenPost));
                DBHelper.DBSQLite.SetSetting("colorPost", ToHtml(Settings.ColorPost));
                DBHelper.DBSQLite.SetSetting("colorComposite", ToHtml(Settings.ColorComposite));
                DBHelper.DBSQLite.SetSetting("colorNormal", ToHtml(Settings.ColorNormal));

                DBHelper.DBSQLite.SetSetting("colorPatternPrint", ToHtml(Settings.ColorPatternPrint));
                DBHelper.DBSQLite.SetSetting("colorPrePrint", ToHtml(Settings.ColorPrePrint));
                DBHelper.DBSQLite.SetSetting("colorPreWhenPostPrint", ToHtml(Settings.ColorPreWhenPostPrint));
                DBHelper.DBSQLite.SetSetting("colorPostPrint", ToHtml(Settings.ColorPostPrint));
                DBHelper.DBSQLite.SetSetting("colorCompositePrint", ToHtml(Settings.ColorCompositePrint));
                DBHelper.DBSQLite.SetSetting("colorNormalPrint", ToHtml(Settings.ColorNormalPrint));

                for (int i = 0; i < 10; i++)
                {
                    DBHelper.DBSQLite.SetSetting($"colorOverlay{i}", ToHtml(Settings.ColorOverlay[i]));
                    DBHelper.DBSQLite.SetSetting($"colorOverlay{i}Print", ToHtml(Settings.ColorOverlayPrint[i]));
                }

                DBHelper.DBSQLite.SetSetting("lineGraphWidth", Settings.LineGraphWidth.ToString());
                DBHelper.DBSQLite.SetSetting("lineGraphWidthPrint", Settings.LineGraphWidthPrint.ToString());

                DBHelper.DBSQLite.SetSetting("piercePattern", Settings.PiercePattern.ToString());
                DBHelper.DBSQLite.SetSetting("dTLines", Settings.DTLines.ToString());
                DBHelper.DBSQLite.SetSetting("scansToShow", Settings.ScansToShow.ToString());
                for (int i = 0; i < 5; i++)
                {
                    DBHelper.DBSQLite.SetSetting($"colorDeltaDTCold{i}", ToHtml(Settings.ColorDeltaDT[0, i]));
                    DBHelper.DBSQLite.SetSetting($"colorDeltaDTHot{i}", ToHtml(Settings.ColorDeltaDT[1, i]));
                    if (i > 0)
                    {
                        DBHelper.DBSQLite.SetSetting($"levelDeltaDTCold{i}", Settings.LevelDeltaDT[0, i].ToString());
                        DBHelper.DBSQLite.SetSetting($"levelDeltaDTHot{i}", Settings.LevelDeltaDT[1, i].ToString());
                    }
                }
                for (int i = 0; i < Settings.PearsonColors.Length; i++)
                    DBHelper.DBSQLite.SetSetting($"pearsonColor{i}", ToHtml(Settings.PearsonColors[i]));
                for (int i = 0; i < Settings.PearsonLevels.Length; i++)
                    DBHelper.DBSQLite.SetSetting($"pearsonLevel{i}", Settings.PearsonLevels[i].ToString());
                DBHelper.DBSQLite.SetSetting("pearsonAlpha", Settings.PearsonAlpha.ToString());
                DBHelper.DBSQLite.SetSetting("deltaDT", Settings.DeltaDT.ToString());
                DBHelper.DBSQLite.SetSetting("deltaDTLines", Settings.DeltaDTLines.ToString());
                DBHelper.DBSQLite.SetSetting("colorBarGraphDeltaNormal", ToHtml(Settings.ColorBarGraphDeltaNormal));
                DBHelper.DBSQLite.SetSetting("colorBarGraphDeltaMild", ToHtml(Settings.ColorBarGraphDeltaMild));
                DBHelper.DBSQLite.SetSetting("colorBarGraphDeltaModerate", ToHtml(Settings.ColorBarGraphDeltaModerate));
                DBHelper.DBSQLite.SetSetting("colorBarGraphDeltaSevere", ToHtml(Settings.ColorBarGraphDeltaSevere));
                DBHelper.DBSQLite.SetSetting("colorBarGraphDT", ToHtml(Settings.ColorBarGraphDT));
                DBHelper.DBSQLite.SetSetting("show00Bars", Settings.Show00Bars.ToString());
                DBHelper.DBSQLite.SetSetting("saveMode", ((byte)Settings.SaveMode).ToString());
                DBHelper.DBSQLite.SetSetting("colorBreakLines", ToHtml(Settings.ColorBreakLines));
                DBHelper.DBSQLite.SetSetting("sound", Settings.Sound.ToString());
                DBHelper.DBSQLite.SetSetting("wordBarGraphNormal", Settings.WordBarGraphNormal);
                DBHelper.DBSQLite.SetSetting("wordBarGraphMild", Settings.WordBarGraphMild);
                DBHelper.DBSQLite.SetSetting("wordBarGraphModerate", Settings.WordBarGraphModerate);
                DBHelper.DBSQLite.SetSetting("wordBarGraphSevere", Settings.WordBarGraphSevere);
                DBHelper.DBSQLite.SetSetting("wordBarGraphDelta", Settings.WordBarGraphDelta);
                DBHelper.DBSQLite.SetSetting("wordBarGraphDT", Settings.WordBarGraphDT);
                DBHelper.DBSQLite.SetSetting("centerBarGraph", Settings.CenterBarGraph.ToString());
                DBHelper.DBSQLite.SetSetting("englishUnits", (!Settings.SI).ToString());
                DBHelper.DBSQLite.SetSetting("scanNCM", Settings.ScanNCM.ToString());
                DBHelper.DBSQLite.SetSetting("scanChart", Settings.ScanChart.ToString());
                DBHelper.DBSQLite.SetSetting("scanSideBySide", Settings.ScanSideBySide.ToString());
                DBHelper.DBSQLite.SetSetting("doubleEscape", Settings.DoubleEscape.ToString());
                DBHelper.DBSQLite.SetSetting("firstNameSearch", Settings.FirstNameSearch.ToString());
                DBHelper.DBSQLite.SetSetting("distanceOnScan", Settings.DistanceOnScan.ToString());
                DBHelper.DBSQLite.SetSetting("clipOnOverlay", Settings.ClipOnOverlay.ToString());
                DBHelper.DBSQLite.SetSetting("youngbloodArea", Settings.YoungbloodArea.ToString());
                DBHelper.DBSQLite.SetSetting("scanToolTips", Settings.ScanToolTips.ToString());
                DBHelper.DBSQLite.SetSetting("highlightLow", Settings.HighlightLow.ToString());
                DBHelper.DBSQLite.SetSetting("highlightHigh", Settings.HighlightHigh.ToString());
                DBHelper.DBSQLite.SetSetting("logging", Settings.Logging.ToString());
                DBHelper.DBSQLite.SetSetting("traceLogging", Settings.TraceLogging.ToString());
                DBHelper.DBSQLite.SetSetting("scanStats", Settings.ScanStats.ToString());
                DBHelper.DBSQLite.SetSetting("showStats", Settings.ShowStats.ToString());
                DBHelper.DBSQLite.SetSetting("relative1", Settings.Relative1.ToString());
                DBHelper.DBSQLite.SetSetting("relative0", Settings.Relative0.ToString());
                DBHelper.DBSQLite.SetSetting("NCMPeakHold", Settings.NCMPeakHold.ToString());
                DBHelper.DBSQLite.SetSetting("NCMTones", Settings.NCMTones.ToString());
                DBHelper.DBSQLite.SetSetting("showRecoup", Settings.ShowRecoup.ToString());


                DBHelper.DBSQLite.SetSetting("8WeekScale", Settings.EightWeekScale.ToString());
                DBHelper.DBSQLite.SetSetting("historyWeeks", Settings.HistoryWeeks.ToString());
                DBHelper.DBSQLite.SetSetting("recoupScale", Settings.RecoupScale.ToString());
                DBHelper.DBSQLite.SetSetting("labelScale", Settings.LabelScale.ToString());
                DBHelper.DBSQLite.SetSetting("recoupIdx", Settings.RecoupIdx.ToString());
                DBHelper.DBSQLite.SetSetting("recoupSortIndex", Settings.RecoupSortIndex.ToString());
                DBHelper.DBSQLite.SetSetting("recoupSortOrder", Settings.RecoupSortOrder.ToString());
                DBHelper.DBSQLite.SetSetting("CustomRecoupSound", Settings.CustomRecoupSound);
                DBHelper.DBSQLite.SetSetting("DTMin", Settings.DTMinSet.ToString());
                DBHelper.DBSQLite.SetSetting("DTMax", Settings.DTMaxSet.ToString());
                DBHelper.DBSQLite.SetSetting("detailFont", Settings.DetailFont.Typeface.FamilyName + ", " + Settings.DetailFont.Size.ToString());
                DBHelper.DBSQLite.SetSetting("ImageSaveLocation", Settings.ImageSaveLocation);
                DBHelper.DBSQLite.SetSetting("SaveImageAsPng", Settings.SaveImageAsPng.ToString());
                DBHelper.DBSQLite.SetSetting("AutoFossa", Settings.AutoFossa.ToString());
                DBHelper.DBSQLite.SetSetting("CalibratePort", Settings.CalibratePort);
                DBHelper.DBSQLite.SetSetting("homeScreenView", ((int)Settings.HomeScreenView).ToString());
                DBHelper.DBSQLite.SetSetting("homeScreenColumns", Settings.HomeScreenColumns.ToString());
                DBHelper.DBSQLite.SetSetting("homeScreenRows", Settings.HomeScreenRows.ToString());
                DBHelper.DBSQLite.SetSetting("printHistoryColumns", Settings.PrintHistoryColumns.ToString());
                DBHelper.DBSQLite.SetSetting("printHistoryRows", Settings.PrintHistoryRows.ToString());
                DBHelper.DBSQLite.SetSetting("emailServer", Settings.EmailServer);
                DBHelper.DBSQLite.SetSetting("emailPort", Settings.EmailPort.ToString());
                DBHelper.DBSQLite.SetSetting("emailUserName", Settings.EmailUserName);
                DBHelper.DBSQLite.SetSetting("emailPassword", Settings.EmailPassword);
                DBHelper.DBSQLite.SetSetting("emailSubject", Settings.EmailSubject);
                DBHelper.DBSQLite.SetSetting("emailBody", Settings.EmailBody);
            }
        });
    }

    /// <summary> Loads ROM settings: from the API into the local database when the schema version changed, otherwise from the local database.
    /// Force skips the schema version check.</summary>
    public static void LoadROMSettings(bool Force = false)
    {
        Safe("Settings", async () =>
        {
            bool downloadNewSchema = false;
            if (!Screening)
            {
                downloadNewSchema = true;
                if (!Force)
                {
                    string ver = await API.GetRomVersion();
                    if (ver != "")
                    {
                        downloadNewSchema = ver != Settings.ROMSchemaVersion;
                        Settings.ROMSchemaVersion = ver;
                    }
                }
            }

            if (downloadNewSchema)
            {
                // Fetch ROM schema settings from the API and write them into the local settings DB.
                var s = await API.GetRomSettings();

                using var scope = DBHelper.NewScope();
                Settings.ROM_P_Ds.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_p_d";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_p_d (rom_p_dID, procedureName, procedureDescription) VALUES (@rom_p_dID, @procedureName, @procedureDescription)";
                foreach (var item in s.PD)
                {
                    ROM_P_D rpd = new()
                    {
                        rom_p_dID = item.Id,
                        procedureName = item.ProcedureName,
                        procedureDescription = item.ProcedureDescription
                    };
                    Settings.ROM_P_Ds.Add(item.Id, rpd);
                    DBHelper.SQLite.ParametersAddWithValue("rom_p_dID", rpd.rom_p_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("procedureName", rpd.procedureName);
                    DBHelper.SQLite.ParametersAddWithValue("procedureDescription", rpd.procedureDescription);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                Settings.ROM_T_Ds.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_t_d";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_t_d (rom_t_dID, testName, testDescription, testAbv, a_Axis, b_Axis, neutralName, neutralText, neutralImgURL, neutralAudioURL, part1Name, part1Text, part1ImgURL, part1AudioURL, part2Name, part2Text, part2ImgURL, part2AudioURL, chartImgURL) VALUES (@rom_t_dID, @testName, @testDescription, @testAbv, @a_Axis, @b_Axis, @neutralName, @neutralText, @neutralImgURL, @neutralAudioURL, @part1Name, @part1Text, @part1ImgURL, @part1AudioURL, @part2Name, @part2Text, @part2ImgURL, @part2AudioURL, @chartImgURL)";
                foreach (var item in s.TD)
                {
                    ROM_T_D rtd = new()
                    {
                        rom_t_dID = item.Id,
                        testName = item.TestName,
                        testDescription = item.TestDescription,
                        testAbv = item.TestAbv,
                        a_Axis = item.A_Axis,
                        b_Axis = item.B_Axis,
                        neutralName = item.NeutralName,
                        neutralText = item.NeutralText,
                        neutralImgURL = item.NeutralImgURL,
                        neutralAudioURL = item.NeutralAudioURL,
                        part1Name = item.Part1Name,
                        part1Text = item.Part1Text,
                        part1ImgURL = item.Part1ImgURL,
                        part1AudioURL = item.Part1AudioURL,
                        part2Name = item.Part2Name,
                        part2Text = item.Part2Text,
                        part2ImgURL = item.Part2ImgURL,
                        part2AudioURL = item.Part2AudioURL,
                        chartImgURL = item.ChartImgURL,
                    };
                    Settings.ROM_T_Ds.Add(rtd.rom_t_dID, rtd);

                    DBHelper.SQLite.ParametersAddWithValue("rom_t_dID", rtd.rom_t_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("testName", rtd.testName);
                    DBHelper.SQLite.ParametersAddWithValue("testDescription", rtd.testDescription);
                    DBHelper.SQLite.ParametersAddWithValue("testAbv", rtd.testAbv);
                    DBHelper.SQLite.ParametersAddWithValue("a_Axis", rtd.a_Axis);
                    DBHelper.SQLite.ParametersAddWithValue("b_Axis", rtd.b_Axis);
                    DBHelper.SQLite.ParametersAddWithValue("neutralName", rtd.neutralName);
                    DBHelper.SQLite.ParametersAddWithValue("neutralText", rtd.neutralText);
                    DBHelper.SQLite.ParametersAddWithValue("neutralImgURL", rtd.neutralImgURL);
                    DBHelper.SQLite.ParametersAddWithValue("neutralAudioURL", rtd.neutralAudioURL);
                    DBHelper.SQLite.ParametersAddWithValue("part1Name", rtd.part1Name);
                    DBHelper.SQLite.ParametersAddWithValue("part1Text", rtd.part1Text);
                    DBHelper.SQLite.ParametersAddWithValue("part1ImgURL", rtd.part1ImgURL);
                    DBHelper.SQLite.ParametersAddWithValue("part1AudioURL", rtd.part1AudioURL);
                    DBHelper.SQLite.ParametersAddWithValue("part2Name", rtd.part2Name);
                    DBHelper.SQLite.ParametersAddWithValue("part2Text", rtd.part2Text);
                    DBHelper.SQLite.ParametersAddWithValue("part2ImgURL", rtd.part2ImgURL);
                    DBHelper.SQLite.ParametersAddWithValue("part2AudioURL", rtd.part2AudioURL);
                    DBHelper.SQLite.ParametersAddWithValue("chartImgURL", rtd.chartImgURL);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                Settings.ROM_P_Ts.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_p_t";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_p_t (rom_p_dID, rom_t_dID, orderNo) VALUES (@rom_p_dID, @rom_t_dID, @orderNo)";
                foreach (var item in s.PT)
                {
                    ROM_P_T rpt = new()
                    {
                        rom_p_dID = item.RomPD,
                        rom_t_dID = item.RomTD,
                        orderNo = item.OrderNo,
                    };
                    Settings.ROM_P_Ts.Add(rpt);
                    DBHelper.SQLite.ParametersAddWithValue("rom_p_dID", rpt.rom_p_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("rom_t_dID", rpt.rom_t_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("orderNo", rpt.orderNo);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                Settings.ROM_Gs.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_g";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_g (rom_gID, guidelineName, details) VALUES (@rom_gID, @guidelineName, @details)";
                foreach (var item in s.G)
                {
                    ROM_G rg = new()
                    {
                        rom_gID = item.Id,
                        guidelineName = item.GuidelineName,
                        details = item.GuidelineDetails
                    };
                    Settings.ROM_Gs.Add(item.Id, rg);
                    DBHelper.SQLite.ParametersAddWithValue("rom_gID", rg.rom_gID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("guidelineName", rg.guidelineName);
                    DBHelper.SQLite.ParametersAddWithValue("details", rg.details);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                Settings.ROM_T_Ns.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_t_n";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_t_n (rom_t_dID, rom_gID, part1, part2) VALUES (@rom_t_dID, @rom_gID, @part1, @part2)";
                foreach (var item in s.TN)
                {
                    ROM_T_N rtn = new()
                    {
                        rom_t_dID = item.RomTD,
                        rom_gID = item.RomG,
                        part1 = item.Part1,
                        part2 = item.Part2
                    };
                    Settings.ROM_T_Ns.Add(rtn);
                    DBHelper.SQLite.ParametersAddWithValue("rom_t_dID", rtn.rom_t_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("rom_gID", rtn.rom_gID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("part1", rtn.part1);
                    DBHelper.SQLite.ParametersAddWithValue("part2", rtn.part2);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                Settings.ROM_C_Ps.Clear();
                DBHelper.SQLite.CommandText = "DELETE FROM rom_c_p";
                DBHelper.SQLite.ExecuteNonQuery();
                DBHelper.SQLite.CommandText = "INSERT INTO rom_c_p (rom_p_dID, rom_gID, orderNo) VALUES (@rom_p_dID, @rom_gID, @orderNo)";
                int order = 0;
                foreach (var item in s.CP)
                {
                    ROM_C_P rcp = new()
                    {
                        rom_p_dID = item.RomPD,
                        rom_gID = item.RomG
                    };
                    Settings.ROM_C_Ps.Add(rcp);
                    DBHelper.SQLite.ParametersAddWithValue("rom_p_dID", rcp.rom_p_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("rom_gID", rcp.rom_gID.ToString()); 
                    DBHelper.SQLite.ParametersAddWithValue("orderNo", order++);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                DBHelper.SQLite.CommandText = "UPDATE localDetails SET ROMSchemaVersion=@RSV";
                DBHelper.SQLite.ParametersAddWithValue("RSV", Settings.ROMSchemaVersion);
                DBHelper.SQLite.ExecuteNonQuery();
            }
            else
            {
                // Schema is current — load ROM definitions from the existing local database.
                using var scope = DBHelper.NewScope();

                Settings.ROM_P_Ds.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_p_d";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_P_D rpd = new()
                    {
                        rom_p_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_p_dID")),
                        procedureName = DBHelper.ReaderSQLite.GetString("procedureName"),
                        procedureDescription = DBHelper.ReaderSQLite.GetString("procedureDescription"),
                    };
                    Settings.ROM_P_Ds.Add(rpd.rom_p_dID, rpd);
                }
                DBHelper.ReaderSQLite.Close();

                Settings.ROM_T_Ds.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_t_d";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_T_D rtd = new()
                    {
                        rom_t_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID")),
                        testName = DBHelper.ReaderSQLite.GetString("testName"),
                        testDescription = DBHelper.ReaderSQLite.GetString("testDescription"),
                        testAbv = DBHelper.ReaderSQLite.GetString("testAbv"),
                        a_Axis = DBHelper.ReaderSQLite.GetByte("a_Axis"),
                        b_Axis = DBHelper.ReaderSQLite.GetByte("b_Axis"),
                        neutralName = DBHelper.ReaderSQLite.GetString("neutralName"),
                        neutralText = DBHelper.ReaderSQLite.GetString("neutralText"),
                        neutralImgURL = DBHelper.ReaderSQLite.GetString("neutralImgURL"),
                        neutralAudioURL = DBHelper.ReaderSQLite.GetString("neutralAudioURL"),
                        part1Name = DBHelper.ReaderSQLite.GetString("part1Name"),
                        part1Text = DBHelper.ReaderSQLite.GetString("part1Text"),
                        part1ImgURL = DBHelper.ReaderSQLite.GetString("part1ImgURL"),
                        part1AudioURL = DBHelper.ReaderSQLite.GetString("part1AudioURL"),
                        part2Name = DBHelper.ReaderSQLite.GetString("part2Name"),
                        part2Text = DBHelper.ReaderSQLite.GetString("part2Text"),
                        part2ImgURL = DBHelper.ReaderSQLite.GetString("part2ImgURL"),
                        part2AudioURL = DBHelper.ReaderSQLite.GetString("part2AudioURL"),
                        chartImgURL = DBHelper.ReaderSQLite.GetString("chartImgURL"),
                    };
                    Settings.ROM_T_Ds.Add(rtd.rom_t_dID, rtd);
                }
                DBHelper.ReaderSQLite.Close();

                Settings.ROM_P_Ts.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_p_t ORDER BY orderNo";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_P_T rpt = new()
                    {
                        rom_p_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_p_dID")),
                        rom_t_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID")),
                        orderNo = DBHelper.ReaderSQLite.GetInt32("orderNo"),
                    };
                    Settings.ROM_P_Ts.Add(rpt);
                }
                DBHelper.ReaderSQLite.Close();

                Settings.ROM_Gs.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_g ORDER BY guidelineName";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_G rg = new()
                    {
                        rom_gID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_gID")),
                        guidelineName = DBHelper.ReaderSQLite.GetString("guidelineName"),
                        details = DBHelper.ReaderSQLite.GetString("details")
                    };
                    Settings.ROM_Gs.Add(rg.rom_gID, rg);
                }
                DBHelper.ReaderSQLite.Close();

                Settings.ROM_T_Ns.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_t_n";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_T_N rtn = new()
                    {
                        rom_t_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID")),
                        rom_gID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_gID")),
                        part1 = DBHelper.ReaderSQLite.GetFloat("part1", 0f),
                        part2 = DBHelper.ReaderSQLite.GetFloat("part2", 0f)
                    };
                    Settings.ROM_T_Ns.Add(rtn);
                }
                DBHelper.ReaderSQLite.Close();

                Settings.ROM_C_Ps.Clear();
                DBHelper.SQLite.CommandText = "SELECT * FROM rom_c_p ORDER BY orderNo";
                DBHelper.SQLite.ExecuteReader();
                while (DBHelper.ReaderSQLite.Read())
                {
                    ROM_C_P rcp = new()
                    {
                        rom_p_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_p_dID")),
                        rom_gID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_gID"))
                    };
                    Settings.ROM_C_Ps.Add(rcp);
                }
                DBHelper.ReaderSQLite.Close();
            }
        });
    }

    /* Json Setting helpers — convert a named setting from the server's settings JsonDocument
     * to its typed value, falling back to a default when the key is absent/null or unparsable.
     */
    /// <summary>Returns the raw setting string value for the specified key, or null if absent or null.</summary>
    static string JsonSetting(JsonDocument doc, string Key)
    {
        if (doc.RootElement.TryGetProperty(Key, out JsonElement prop) && prop.ValueKind != JsonValueKind.Null)
            return prop.ValueKind == JsonValueKind.String ? prop.GetString() : prop.ToString();
        return null;
    }

    /// <summary>Parses a color setting stored as an RGB int; falls back to the HTML default color, or black.</summary>
    static SKColor ColorSetting(JsonDocument doc, string Key, string DefaultColor)
    {
        string s = JsonSetting(doc, Key);
        if (s != null && int.TryParse(s, out int rgb))
            return GetColor(rgb);
        return SKColor.TryParse(DefaultColor, out SKColor color) ? color : SKColors.Black;
    }

    /// <summary>Parses a float setting value.</summary>
    static float FloatSetting(JsonDocument doc, string Key, float Default)
    {
        string s = JsonSetting(doc, Key);
        return s != null && float.TryParse(s, out float v) ? v : Default;
    }

    /// <summary>Parses a double setting value.</summary>
    static double DoubleSetting(JsonDocument doc, string Key, double Default)
    {
        string s = JsonSetting(doc, Key);
        return s != null && double.TryParse(s, out double v) ? v : Default;
    }

    /// <summary>Parses a decimal setting value.</summary>
    static decimal DecimalSetting(JsonDocument doc, string Key, decimal Default = default)
    {
        string s = JsonSetting(doc, Key);
        return s != null && decimal.TryParse(s, out decimal d) ? d : Default;
    }

    /// <summary>Parses a bool setting value, accepting "true"/"false" and "0"/"1".</summary>
    static bool BoolSetting(JsonDocument doc, string Key, bool Default = false)
    {
        string s = JsonSetting(doc, Key);
        if (s != null)
        {
            if (bool.TryParse(s, out bool b)) return b;
            if (s == "1") return true;
            if (s == "0") return false;
        }
        return Default;
    }

    /// <summary>Parses an int setting value.</summary>
    static int IntSetting(JsonDocument doc, string Key, int Default = 0)
    {
        string s = JsonSetting(doc, Key);
        return s != null && int.TryParse(s, out int v) ? v : Default;
    }

    /// <summary>Returns the string setting value, or <paramref name="Default"/> (typically "") if absent.</summary>
    static string StringSetting(JsonDocument doc, string Key, string Default = "")
    {
        return JsonSetting(doc, Key) ?? Default;
    }
    /// <summary> Reads all settings: from the server unless screening or initializing, otherwise from the local database.</summary>
    public static async Task<bool> LoadSettings(bool Init = false)
    {
        bool ok = false;
        await SafeWait("Settings", async () =>
        {
            /* local-machine/reference-data only */
            Settings.LastPrinter = DBHelper.DBSQLite.GetSetting("LastPrinter");
            Settings.Logging = bool.Parse(DBHelper.DBSQLite.GetSetting("logging", "false"));
            Settings.TraceLogging = bool.Parse(DBHelper.DBSQLite.GetSetting("traceLogging", "false"));
            Settings.ShowRecoup = bool.Parse(DBHelper.DBSQLite.GetSetting("showRecoup", "true"));
            string scale = DBHelper.DBSQLite.GetSetting("fontScale", "1"); // legacy global, used as fallback for the per-element scales
            Settings.EightWeekScale = Math.Clamp(double.Parse(DBHelper.DBSQLite.GetSetting("8WeekScale", scale)), Settings.ScaleMin, Settings.ScaleMax);
            Settings.HistoryWeeks = Math.Clamp(int.Parse(DBHelper.DBSQLite.GetSetting("historyWeeks", "8")), Settings.MinHistoryWeeks, Settings.MaxHistoryWeeks);
            Settings.RecoupScale = Math.Clamp(double.Parse(DBHelper.DBSQLite.GetSetting("recoupScale", scale)), Settings.ScaleMin, Settings.ScaleMax);
            Settings.LabelScale = Math.Clamp(double.Parse(DBHelper.DBSQLite.GetSetting("labelScale", scale)), Settings.ScaleMin, Settings.ScaleMax);
            Settings.RecoupIdx = int.Parse(DBHelper.DBSQLite.GetSetting("recoupIdx", "0"));
            Settings.RecoupSortIndex = int.Parse(DBHelper.DBSQLite.GetSetting("recoupSortIndex", "-1"));
            Settings.RecoupSortOrder = int.Parse(DBHelper.DBSQLite.GetSetting("recoupSortOrder", "0"));
            Settings.CustomRecoupSound = DBHelper.DBSQLite.GetSetting("CustomRecoupSound");

            Settings.DetailFont = new SKFont(SKTypeface.FromFamilyName("Microsoft Sans Serif"), 16);
            try
            {
                string[] detailFont = DBHelper.DBSQLite.GetSetting("detailFont", "Microsoft Sans Serif, 16pt").Split(',');
                Settings.DetailFont = new SKFont(SKTypeface.FromFamilyName(detailFont[0].Trim()), float.Parse(detailFont[1].Trim().Replace("pt", "")));
            }
            catch (Exception) { }

            Settings.ImageSaveLocation = DBHelper.DBSQLite.GetSetting("ImageSaveLocation", Settings.ImageSaveLocation);
            Settings.SaveImageAsPng = bool.Parse(DBHelper.DBSQLite.GetSetting("SaveImageAsPng", "false"));
            Settings.CalibratePort = DBHelper.DBSQLite.GetSetting("CalibratePort");

            if (!Screening && !Init)
            {
                RenbeNex.Application.Contracts.SettingsDto remoteSettings = await API.GetSettingsAsync();

                if (remoteSettings != null)
                {
                    Settings.ClinicName = remoteSettings.ClinicName;
                    Settings.ClinicAddress1 = remoteSettings.Address1;
                    Settings.ClinicAddress2 = remoteSettings.Address2;
                    Settings.RecoupSuites = remoteSettings.RecoupSuites;


                    // An empty JSON blob is parsed as {} so the defaults below apply.
                    using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(remoteSettings.JSON) ? "{}" : remoteSettings.JSON);
                                        
                    // JSON stores each color as a 0x00RRGGBB int; GetColor adds an opaque alpha.
                    // A missing key falls back to the given default color.
                    Settings.ColorPattern = ColorSetting(doc, "ColorPattern", "#FF0000");
                    Settings.ColorPre = ColorSetting(doc, "ColorPre", "#FFFF00");
                    Settings.ColorPreWhenPost = ColorSetting(doc, "ColorPreWhenPost", "#0F8000");
                    Settings.ColorPost = ColorSetting(doc, "ColorPost", "#00FF00");
                    Settings.ColorComposite = ColorSetting(doc, "ColorComposite", "#FF8000");
                    Settings.ColorNormal = ColorSetting(doc, "ColorNormal", "#F000F0");

                    Settings.ColorPatternPrint = ColorSetting(doc, "ColorPatternPrint", "#FF0000");
                    Settings.ColorPrePrint = ColorSetting(doc, "ColorPrePrint", "#FFFF00");
                    Settings.ColorPreWhenPostPrint = ColorSetting(doc, "ColorPreWhenPostPrint", "#0F8000");
                    Settings.ColorPostPrint = ColorSetting(doc, "ColorPostPrint", "#00FF00");
                    Settings.ColorCompositePrint = ColorSetting(doc, "ColorCompositePrint", "#FF8000");
                    Settings.ColorNormalPrint = ColorSetting(doc, "ColorNormalPrint", "#F000F0");

                    Settings.ColorBarGraphDeltaNormal = ColorSetting(doc, "ColorBarGraphDeltaNormal", "#00FF00");
                    Settings.ColorBarGraphDeltaMild = ColorSetting(doc, "ColorBarGraphDeltaMild", "#FFFF00");
                    Settings.ColorBarGraphDeltaModerate = ColorSetting(doc, "ColorBarGraphDeltaModerate", "#FF8000");
                    Settings.ColorBarGraphDeltaSevere = ColorSetting(doc, "ColorBarGraphDeltaSevere", "#FF0000");
                    Settings.ColorBarGraphDT = ColorSetting(doc, "ColorBarGraphDT", "#0000FF");

                    Settings.ColorBreakLines = ColorSetting(doc, "ColorBreakLines", "#FFFFFF");

                    // Converting Delta_T colors and levels, simple index loop
                    for (int i = 0; i < 5; i++)
                    {
                        Settings.ColorDeltaDT[0, i] = ColorSetting(doc, $"ColorDeltaDTCold{i}", "#0000FF");
                        Settings.ColorDeltaDT[1, i] = ColorSetting(doc, $"ColorDeltaDTHot{i}", "#FF0000"); // hotspot color
                        if (i > 0)
                        {
                            Settings.LevelDeltaDT[0, i] = FloatSetting(doc, $"LevelDeltaDTCold{i}", i * 0.2f);
                            Settings.LevelDeltaDT[1, i] = FloatSetting(doc, $"LevelDeltaDTHot{i}", i * 0.2f);
                        }
                        else
                        {
                            Settings.LevelDeltaDT[0, i] = 0f;
                            Settings.LevelDeltaDT[1, i] = 0f; // no hot level for the first 0 level!
                        }
                    }

                    // Pearson colors and levels, with per-index defaults
                    string[] pearsonColorDefaults = ["#FFFFFF", "#FF0000", "#FFA500", "#FFFF00", "#008000", "#0000FF", "#800080", "#000000"];
                    double[] pearsonLevelDefaults = [1.0, 0.8, 0.4, 0.0, -0.4, -0.8, -1.0];
                    for (int i = 0; i < Settings.PearsonColors.Length; i++)
                        Settings.PearsonColors[i] = ColorSetting(doc, $"PearsonColor{i}", pearsonColorDefaults[i]);

                    for (int i = 0; i < Settings.PearsonLevels.Length; i++)
                        Settings.PearsonLevels[i] = DoubleSetting(doc, $"PearsonLevel{i}", pearsonLevelDefaults[i]);

                    Settings.PearsonAlpha = IntSetting(doc, "PearsonAlpha", 47);

                    string[] overlayDefaults = ["#FFFF00", "#008080", "#00FFFF", "#00FF00", "#FF00FF", "#FF8000", "#8080FF", "#0000FF", "#FF0080", "#808000"];
                    for (int i = 0; i < 10; i++)
                    {
                        Settings.ColorOverlay[i] = ColorSetting(doc, $"ColorOverlay{i}", overlayDefaults[i]);
                        Settings.ColorOverlayPrint[i] = ColorSetting(doc, $"ColorOverlay{i}Print", overlayDefaults[i]);
                    }

                    Settings.RecoupInitials = BoolSetting(doc, "RecoupInitials");
                    Settings.RecoupTimes[0] = IntSetting(doc, "RecoupTime1", 15);
                    Settings.RecoupTimes[1] = IntSetting(doc, "RecoupTime2", 20);
                    Settings.RecoupTimes[2] = IntSetting(doc, "RecoupTime3", 30);
                    Settings.RecoupTimes[3] = IntSetting(doc, "RecoupTime4", 45);

                    Settings.RecoupIDs = BoolSetting(doc, "RecoupIds");
                    Settings.RecoupCheckInterval = IntSetting(doc, "RecoupCheckInterval", 60); // default 60sec

                    Settings.LineGraphWidth = float.Parse(DBHelper.DBSQLite.GetSetting("lineGraphWidth", "3"));
                    Settings.LineGraphWidthPrint = FloatSetting(doc, "LineGraphWidthPrint", 10);

                    Settings.PiercePattern = BoolSetting(doc, "PiercePattern");
                    Settings.DTLines = BoolSetting(doc, "DTLines");
                    Settings.ScansToShow = IntSetting(doc, "ScansToShow", 10);

                    Settings.PermDeltaDT = BoolSetting(doc, "DeltaDT");
                    Settings.DeltaDT = Settings.PermDeltaDT;
                    Settings.DeltaDTLines = BoolSetting(doc, "DeltaDTLines", true);
                    Settings.Show00Bars = BoolSetting(doc, "Show00Bars");
                    Settings.SaveMode = (Global.SaveModes) IntSetting(doc, "SaveMode");
                    Settings.Sound = BoolSetting(doc, "Sound", true);
                    Settings.WordBarGraphNormal = StringSetting(doc, "WordBarGraphNormal", "Normal");
                    Settings.WordBarGraphMild = StringSetting(doc, "WordBarGraphMild", "Mild");
                    Settings.WordBarGraphModerate = StringSetting(doc, "WordBarGraphModerate", "Moderate");
                    Settings.WordBarGraphSevere = StringSetting(doc, "WordBarGraphSevere", "Severe");
                    Settings.WordBarGraphDelta = StringSetting(doc, "WordBarGraphDelta", "DELTA");
                    Settings.WordBarGraphDT = StringSetting(doc, "WordBarGraphDT", "DT");
                    Settings.CenterBarGraph = BoolSetting(doc, "CenterBarGraph", true);
                    // JSON stores EnglishUnits; SI is its inverse
                    Settings.SI = !BoolSetting(doc, "EnglishUnits");
                    Settings.ScanNCM = BoolSetting(doc, "ScanNCM", true);
                    Settings.ScanChart = BoolSetting(doc, "ScanChart", true);
                    Settings.ScanSideBySide = BoolSetting(doc, "ScanSideBySide");
                    Settings.DoubleEscape = BoolSetting(doc, "DoubleEscape", true);
                    Settings.FirstNameSearch = BoolSetting(doc, "FirstNameSearch", true);
                    Settings.RecoupSortColumn = StringSetting(doc, "RecoupSortColumn");
                    Settings.DistanceOnScan = BoolSetting(doc, "DistanceOnScan");
                    Settings.ClipOnOverlay = BoolSetting(doc, "ClipOnOverlay", true);
                    Settings.PermYoungbloodArea = BoolSetting(doc, "YoungbloodArea");
                    Settings.YoungbloodArea = Settings.PermYoungbloodArea;
                    Settings.PermScanToolTips = BoolSetting(doc, "ScanToolTips", true);
                    Settings.ScanToolTips = Settings.PermScanToolTips;
                    Settings.ScanStats = BoolSetting(doc, "ScanStats");
                    Settings.ShowStats = BoolSetting(doc, "ShowStats", true);

                    Settings.Relative1 = DecimalSetting(doc, "Relative1", .01m);
                    Settings.Relative0 = DecimalSetting(doc, "Relative0", .1m);

                    Settings.NCMPeakHold = BoolSetting(doc, "NCMPeakHold");
                    Settings.NCMTones = BoolSetting(doc, "NCMTones");
                    Settings.AutoFossa = BoolSetting(doc, "AutoFossa");
                    Settings.HighlightLow = FloatSetting(doc, "HighlightLow", 33f);
                    Settings.HighlightHigh = FloatSetting(doc, "HighlightHigh", 35f);
                    Settings.DTMinSet = FloatSetting(doc, "DTMin", 30f);
                    Settings.DTMaxSet = FloatSetting(doc, "DTMax", 38f);
                    Settings.DTMin = Settings.DTMinSet;
                    Settings.DTMax = Settings.DTMaxSet;

                    Settings.HomeScreenView = (ViewType) IntSetting(doc, "HomeScreenView");
                    Settings.HomeScreenColumns = IntSetting(doc, "HomeScreenColumns", 5);
                    Settings.HomeScreenRows = IntSetting(doc, "HomeScreenRows", 2);
                    Settings.PrintHistoryColumns = IntSetting(doc, "PrintHistoryColumns", 5);
                    Settings.PrintHistoryRows = IntSetting(doc, "PrintHistoryRows", 2);

                    Settings.EmailDefault = IntSetting(doc, "EmailDefault");
                    Settings.EmailServer = StringSetting(doc, "EmailServer");
                    Settings.EmailPort = IntSetting(doc, "EmailPort");
                    Settings.EmailUserName = StringSetting(doc, "EmailUserName");
                    Settings.EmailPassword = StringSetting(doc, "EmailPassword");
                    Settings.EmailSubject = StringSetting(doc, "EmailSubject", "Ralmetra Report");
                    Settings.EmailBody = StringSetting(doc, "EmailBody");

                    Settings.LogoID = 0;

                    SaveReg();
                }
            }
            else
            {
                Settings.ClinicName = DBHelper.DBSQLite.GetSetting("clinicName");
                Settings.ClinicAddress1 = DBHelper.DBSQLite.GetSetting("address1");
                Settings.ClinicAddress2 = DBHelper.DBSQLite.GetSetting("address2");
                Settings.ColorPattern = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPattern", "#FF0000"));
                Settings.ColorPre = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPre", "#FFFF00"));
                Settings.ColorPreWhenPost = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPreWhenPost", "#0F8000"));
                Settings.ColorPost = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPost", "#00FF00"));
                Settings.ColorComposite = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorComposite", "#FF8000"));
                Settings.ColorNormal = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorNormal", "#F000F0"));

                Settings.ColorPatternPrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPatternPrint", "#FF0000"));
                Settings.ColorPrePrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPrePrint", "#FFFF00"));
                Settings.ColorPreWhenPostPrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPreWhenPostPrint", "#0F8000"));
                Settings.ColorPostPrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorPostPrint", "#00FF00"));
                Settings.ColorCompositePrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorCompositePrint", "#FF8000"));
                Settings.ColorNormalPrint = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorNormalPrint", "#F000F0"));


                string[] overlayDefaults = ["#FFFF00", "#008080", "#00FFFF", "#00FF00", "#FF00FF", "#FF8000", "#8080FF", "#0000FF", "#FF0080", "#808000"];
                for (int i = 0; i < 10; i++)
                {
                    Settings.ColorOverlay[i] = SKColor.Parse(DBHelper.DBSQLite.GetSetting($"colorOverlay{i}", overlayDefaults[i]));
                    Settings.ColorOverlayPrint[i] = SKColor.Parse(DBHelper.DBSQLite.GetSetting($"colorOverlay{i}Print", overlayDefaults[i]));
                }

                Settings.RecoupSuites = 0;        


                Settings.LineGraphWidth = float.Parse(DBHelper.DBSQLite.GetSetting("lineGraphWidth", "3"));
                Settings.LineGraphWidthPrint = float.Parse(DBHelper.DBSQLite.GetSetting("lineGraphWidthPrint", "10"));

                Settings.PiercePattern = bool.Parse(DBHelper.DBSQLite.GetSetting("piercePattern", "false"));
                Settings.DTLines = bool.Parse(DBHelper.DBSQLite.GetSetting("dTLines", "false"));
                Settings.ScansToShow = ushort.Parse(DBHelper.DBSQLite.GetSetting("scansToShow", "10"));

                // Converting Delta_T colors and levels, simple index loop
                for (int i = 0; i < 5; i++)
                {
                    Settings.ColorDeltaDT[0, i] = SKColor.Parse(DBHelper.DBSQLite.GetSetting($"colorDeltaDTCold{i}", "#0000FF"));
                    Settings.ColorDeltaDT[1, i] = SKColor.Parse(DBHelper.DBSQLite.GetSetting($"colorDeltaDTHot{i}", "#FF0000"));
                    if (i > 0)
                    {
                        Settings.LevelDeltaDT[0, i] = float.Parse(DBHelper.DBSQLite.GetSetting($"levelDeltaDTCold{i}", (i * 0.2f).ToString()));
                        Settings.LevelDeltaDT[1, i] = float.Parse(DBHelper.DBSQLite.GetSetting($"levelDeltaDTHot{i}", (i * 0.2f).ToString()));
                    }
                    else
                    {
                        Settings.LevelDeltaDT[0, i] = 0f;
                        Settings.LevelDeltaDT[1, i] = 0f; // no hot level for the first 0 level!
                    }
                }

                // Pearson colors and levels, with per-index defaults
                string[] pearsonColorDefaults = ["#FFFFFF", "#FF0000", "#FFA500", "#FFFF00", "#008000", "#0000FF", "#800080", "#000000"];
                double[] pearsonLevelDefaults = [1.0, 0.8, 0.4, 0.0, -0.4, -0.8, -1.0];
                for (int i = 0; i < Settings.PearsonColors.Length; i++)
                    Settings.PearsonColors[i] = SKColor.Parse(DBHelper.DBSQLite.GetSetting($"pearsonColor{i}", pearsonColorDefaults[i]));

                for (int i = 0; i < Settings.PearsonLevels.Length; i++)
                    Settings.PearsonLevels[i] = double.Parse(DBHelper.DBSQLite.GetSetting($"pearsonLevel{i}", pearsonLevelDefaults[i].ToString()));

                Settings.PearsonAlpha = int.Parse(DBHelper.DBSQLite.GetSetting("pearsonAlpha", "47"));

                Settings.PermDeltaDT = bool.Parse(DBHelper.DBSQLite.GetSetting("deltaDT", "false"));
                Settings.DeltaDT = Settings.PermDeltaDT;
                Settings.DeltaDTLines = bool.Parse(DBHelper.DBSQLite.GetSetting("deltaDTLines", "true"));
                Settings.ColorBarGraphDeltaNormal = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBarGraphDeltaNormal", "#00FF00"));
                Settings.ColorBarGraphDeltaMild = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBarGraphDeltaMild", "#FFFF00"));
                Settings.ColorBarGraphDeltaModerate = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBarGraphDeltaModerate", "#FF8000"));
                Settings.ColorBarGraphDeltaSevere = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBarGraphDeltaSevere", "#FF0000"));
                Settings.ColorBarGraphDT = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBarGraphDT", "#0000FF"));
                Settings.Show00Bars = bool.Parse(DBHelper.DBSQLite.GetSetting("show00Bars", "false"));
                Settings.SaveMode = (Global.SaveModes) byte.Parse(DBHelper.DBSQLite.GetSetting("saveMode", "0"));

                Settings.ColorBreakLines = SKColor.Parse(DBHelper.DBSQLite.GetSetting("colorBreakLines", "#FFFFFF"));
                Settings.Sound = bool.Parse(DBHelper.DBSQLite.GetSetting("sound", "true"));
                Settings.WordBarGraphNormal = DBHelper.DBSQLite.GetSetting("wordBarGraphNormal", "Normal");
                Settings.WordBarGraphMild = DBHelper.DBSQLite.GetSetting("wordBarGraphMild", "Mild");
                Settings.WordBarGraphModerate = DBHelper.DBSQLite.GetSetting("wordBarGraphModerate", "Moderate");
                Settings.WordBarGraphSevere = DBHelper.DBSQLite.GetSetting("wordBarGraphSevere", "Severe");
                Settings.WordBarGraphDelta = DBHelper.DBSQLite.GetSetting("wordBarGraphDelta", "DELTA");
                Settings.WordBarGraphDT = DBHelper.DBSQLite.GetSetting("wordBarGraphDT", "DT");
                Settings.CenterBarGraph = bool.Parse(DBHelper.DBSQLite.GetSetting("centerBarGraph", "true"));
                Settings.SI = !bool.Parse(DBHelper.DBSQLite.GetSetting("englishUnits", "false"));
                Settings.ScanNCM = bool.Parse(DBHelper.DBSQLite.GetSetting("scanNCM", "true"));
                Settings.ScanChart = bool.Parse(DBHelper.DBSQLite.GetSetting("scanChart", "true"));
                Settings.ScanSideBySide = bool.Parse(DBHelper.DBSQLite.GetSetting("scanSideBySide", "false"));
                Settings.DoubleEscape = bool.Parse(DBHelper.DBSQLite.GetSetting("doubleEscape", "false"));
                Settings.FirstNameSearch = bool.Parse(DBHelper.DBSQLite.GetSetting("firstNameSearch", "false"));
                Settings.DistanceOnScan = bool.Parse(DBHelper.DBSQLite.GetSetting("distanceOnScan", "false"));
                Settings.ClipOnOverlay = bool.Parse(DBHelper.DBSQLite.GetSetting("clipOnOverlay", "true"));
                Settings.PermYoungbloodArea = bool.Parse(DBHelper.DBSQLite.GetSetting("youngbloodArea", "false"));
                Settings.YoungbloodArea = Settings.PermYoungbloodArea;
                Settings.PermScanToolTips = bool.Parse(DBHelper.DBSQLite.GetSetting("scanToolTips", "true"));
                Settings.ScanToolTips = Settings.PermScanToolTips;
                Settings.HighlightLow = float.Parse(DBHelper.DBSQLite.GetSetting("highlightLow", "33"));
                Settings.HighlightHigh = float.Parse(DBHelper.DBSQLite.GetSetting("highlightHigh", "35"));
                Settings.ScanStats = bool.Parse(DBHelper.DBSQLite.GetSetting("scanStats", "false"));
                Settings.ShowStats = bool.Parse(DBHelper.DBSQLite.GetSetting("showStats", "true"));
                Settings.Relative1 = decimal.Parse(DBHelper.DBSQLite.GetSetting("relative1", ".01")); //.01
                Settings.Relative0 = decimal.Parse(DBHelper.DBSQLite.GetSetting("relative0", ".1")); //.1
                Settings.NCMPeakHold = bool.Parse(DBHelper.DBSQLite.GetSetting("NCMPeakHold", "false"));
                Settings.NCMTones = bool.Parse(DBHelper.DBSQLite.GetSetting("NCMTones", "false"));

                Settings.DTMinSet = float.Parse(DBHelper.DBSQLite.GetSetting("DTMin", "30"));
                Settings.DTMaxSet = float.Parse(DBHelper.DBSQLite.GetSetting("DTMax", "38"));
                Settings.DTMin = Settings.DTMinSet;
                Settings.DTMax = Settings.DTMaxSet;


                Settings.AutoFossa = bool.Parse(DBHelper.DBSQLite.GetSetting("AutoFossa", "false"));
                Settings.HomeScreenView = (ViewType)int.Parse(DBHelper.DBSQLite.GetSetting("homeScreenView", "0"));
                Settings.HomeScreenColumns = int.Parse(DBHelper.DBSQLite.GetSetting("homeScreenColumns", "5"));
                Settings.HomeScreenRows = int.Parse(DBHelper.DBSQLite.GetSetting("homeScreenRows", "2"));
                Settings.PrintHistoryColumns = int.Parse(DBHelper.DBSQLite.GetSetting("printHistoryColumns", "5"));
                Settings.PrintHistoryRows = int.Parse(DBHelper.DBSQLite.GetSetting("printHistoryRows", "2"));
                Settings.EmailServer = DBHelper.DBSQLite.GetSetting("emailServer");
                Settings.EmailPort = int.Parse(DBHelper.DBSQLite.GetSetting("emailPort", "0"));
                Settings.EmailUserName = DBHelper.DBSQLite.GetSetting("emailUserName");
                Settings.EmailPassword = DBHelper.DBSQLite.GetSetting("emailPassword");
                Settings.EmailSubject = DBHelper.DBSQLite.GetSetting("emailSubject", "Ralmetra Report");
                Settings.EmailBody = DBHelper.DBSQLite.GetSetting("emailBody");
            }

            if (!Init)
                LoadROMSettings();

            ROMCalInterface.LoadROMCalibrations();
            ok = true;
        });
        return ok;
    }

    /// <summary>
    /// Saves the relative distances Settings.Relative0 and Settings.Relative1 to the server.
    /// </summary>
    public static void SaveRelative()
    {
        Safe("Global", async () =>
        {
            if (!Demo)
                await API.UpdateRelative(Settings.Relative0, Settings.Relative1);
        });
    }

    /// <summary>
    /// Saves the RecoupSort column and direction.
    /// </summary>
    public static void SaveRecoupSort(int index, int order)
    {
        Settings.RecoupSortIndex = index;
        Settings.RecoupSortOrder = order;
        try
        {
            DBHelper.DBSQLite.SetSetting("recoupSortIndex", index.ToString());
            DBHelper.DBSQLite.SetSetting("recoupSortOrder", order.ToString());
        }
        catch { }
    }

    /// <summary>Saves all user Settings to the server and locally.</summary>
    public static void SaveSettings()
    {
        Safe("Settings", async () =>
        {
            if (!Demo)
            {
                if (!Screening)
                {
                    // Save this user's portable settings to the server as a JSON blob, along with the clinic details and RecoupSuites.
                    string json = System.Text.Json.JsonSerializer.Serialize(new SaveSettingsClass
                    {
                        // Colors are stored as RGB ints — strip the alpha byte (0xAARRGGBB & 0xFFFFFF = 0xRRGGBB).
                        ColorOverlay0 = (int)Settings.ColorOverlay[0].ToInt() & 0xFFFFFF,
                        ColorOverlay1 = (int)Settings.ColorOverlay[1].ToInt() & 0xFFFFFF,
                        ColorOverlay2 = (int)Settings.ColorOverlay[2].ToInt() & 0xFFFFFF,
                        ColorOverlay3 = (int)Settings.ColorOverlay[3].ToInt() & 0xFFFFFF,
                        ColorOverlay4 = (int)Settings.ColorOverlay[4].ToInt() & 0xFFFFFF,
                        ColorOverlay5 = (int)Settings.ColorOverlay[5].ToInt() & 0xFFFFFF,
                        ColorOverlay6 = (int)Settings.ColorOverlay[6].ToInt() & 0xFFFFFF,
                        ColorOverlay7 = (int)Settings.ColorOverlay[7].ToInt() & 0xFFFFFF,
                        ColorOverlay8 = (int)Settings.ColorOverlay[8].ToInt() & 0xFFFFFF,
                        ColorOverlay9 = (int)Settings.ColorOverlay[9].ToInt() & 0xFFFFFF,
                        ColorOverlay0Print = (int)Settings.ColorOverlayPrint[0].ToInt() & 0xFFFFFF,
                        ColorOverlay1Print = (int)Settings.ColorOverlayPrint[1].ToInt() & 0xFFFFFF,
                        ColorOverlay2Print = (int)Settings.ColorOverlayPrint[2].ToInt() & 0xFFFFFF,
                        ColorOverlay3Print = (int)Settings.ColorOverlayPrint[3].ToInt() & 0xFFFFFF,
                        ColorOverlay4Print = (int)Settings.ColorOverlayPrint[4].ToInt() & 0xFFFFFF,
                        ColorOverlay5Print = (int)Settings.ColorOverlayPrint[5].ToInt() & 0xFFFFFF,
                        ColorOverlay6Print = (int)Settings.ColorOverlayPrint[6].ToInt() & 0xFFFFFF,
                        ColorOverlay7Print = (int)Settings.ColorOverlayPrint[7].ToInt() & 0xFFFFFF,
                        ColorOverlay8Print = (int)Settings.ColorOverlayPrint[8].ToInt() & 0xFFFFFF,
                        ColorOverlay9Print = (int)Settings.ColorOverlayPrint[9].ToInt() & 0xFFFFFF,
                        RecoupTime1 = Settings.RecoupTimes[0], RecoupTime2 = Settings.RecoupTimes[1], RecoupTime3 = Settings.RecoupTimes[2], RecoupTime4 = Settings.RecoupTimes[3],
                        ColorPattern = (int)Settings.ColorPattern.ToInt() & 0xFFFFFF, ColorPre = (int)Settings.ColorPre.ToInt() & 0xFFFFFF,
                        ColorPreWhenPost = (int)Settings.ColorPreWhenPost.ToInt() & 0xFFFFFF, ColorPost = (int)Settings.ColorPost.ToInt() & 0xFFFFFF,
                        ColorComposite = (int)Settings.ColorComposite.ToInt() & 0xFFFFFF, ColorNormal = (int)Settings.ColorNormal.ToInt() & 0xFFFFFF,
                        ColorPatternPrint = (int)Settings.ColorPatternPrint.ToInt() & 0xFFFFFF, ColorPrePrint = (int)Settings.ColorPrePrint.ToInt() & 0xFFFFFF,
                        ColorPreWhenPostPrint = (int)Settings.ColorPreWhenPostPrint.ToInt() & 0xFFFFFF, ColorPostPrint = (int)Settings.ColorPostPrint.ToInt() & 0xFFFFFF,
                        ColorCompositePrint = (int)Settings.ColorCompositePrint.ToInt() & 0xFFFFFF, ColorNormalPrint = (int)Settings.ColorNormalPrint.ToInt() & 0xFFFFFF,
                        RecoupInitials = Settings.RecoupInitials, RecoupIds = Settings.RecoupIDs, RecoupCheckInterval = Settings.RecoupCheckInterval,
                        LineGraphWidthPrint = Settings.LineGraphWidthPrint, PiercePattern = Settings.PiercePattern, DTLines = Settings.DTLines,
                        Show00Bars = Settings.Show00Bars, CenterBarGraph = Settings.CenterBarGraph,
                        EnglishUnits = !Settings.SI, ScanNCM = Settings.ScanNCM, ScanChart = Settings.ScanChart, ScanSideBySide = Settings.ScanSideBySide,
                        DoubleEscape = Settings.DoubleEscape, FirstNameSearch = Settings.FirstNameSearch, DistanceOnScan = Settings.DistanceOnScan,
                        YoungbloodArea = Settings.YoungbloodArea, ScanToolTips = Settings.ScanToolTips, ScanStats = Settings.ScanStats, ShowStats = Settings.ShowStats,
                        Relative1 = Settings.Relative1, Relative0 = Settings.Relative0, NCMPeakHold = Settings.NCMPeakHold, NCMTones = Settings.NCMTones,
                        EmailDefault = Settings.EmailDefault, ClipOnOverlay = Settings.ClipOnOverlay,
                        ColorDeltaDTCold0 = (int)Settings.ColorDeltaDT[0, 0].ToInt() & 0xFFFFFF, ColorDeltaDTCold1 = (int)Settings.ColorDeltaDT[0, 1].ToInt() & 0xFFFFFF,
                        ColorDeltaDTCold2 = (int)Settings.ColorDeltaDT[0, 2].ToInt() & 0xFFFFFF, ColorDeltaDTCold3 = (int)Settings.ColorDeltaDT[0, 3].ToInt() & 0xFFFFFF,
                        ColorDeltaDTCold4 = (int)Settings.ColorDeltaDT[0, 4].ToInt() & 0xFFFFFF, ColorDeltaDTHot0 = (int)Settings.ColorDeltaDT[1, 0].ToInt() & 0xFFFFFF,
                        ColorDeltaDTHot1 = (int)Settings.ColorDeltaDT[1, 1].ToInt() & 0xFFFFFF, ColorDeltaDTHot2 = (int)Settings.ColorDeltaDT[1, 2].ToInt() & 0xFFFFFF,
                        ColorDeltaDTHot3 = (int)Settings.ColorDeltaDT[1, 3].ToInt() & 0xFFFFFF, ColorDeltaDTHot4 = (int)Settings.ColorDeltaDT[1, 4].ToInt() & 0xFFFFFF,
                        LevelDeltaDTCold1 = Settings.LevelDeltaDT[0, 1], LevelDeltaDTCold2 = Settings.LevelDeltaDT[0, 2], LevelDeltaDTCold3 = Settings.LevelDeltaDT[0, 3], LevelDeltaDTCold4 = Settings.LevelDeltaDT[0, 4],
                        LevelDeltaDTHot1 = Settings.LevelDeltaDT[1, 1], LevelDeltaDTHot2 = Settings.LevelDeltaDT[1, 2], LevelDeltaDTHot3 = Settings.LevelDeltaDT[1, 3], LevelDeltaDTHot4 = Settings.LevelDeltaDT[1, 4],
                        PearsonColor0 = (int)Settings.PearsonColors[0].ToInt() & 0xFFFFFF, PearsonColor1 = (int)Settings.PearsonColors[1].ToInt() & 0xFFFFFF,
                        PearsonColor2 = (int)Settings.PearsonColors[2].ToInt() & 0xFFFFFF, PearsonColor3 = (int)Settings.PearsonColors[3].ToInt() & 0xFFFFFF,
                        PearsonColor4 = (int)Settings.PearsonColors[4].ToInt() & 0xFFFFFF, PearsonColor5 = (int)Settings.PearsonColors[5].ToInt() & 0xFFFFFF,
                        PearsonColor6 = (int)Settings.PearsonColors[6].ToInt() & 0xFFFFFF, PearsonColor7 = (int)Settings.PearsonColors[7].ToInt() & 0xFFFFFF,
                        PearsonLevel0 = Settings.PearsonLevels[0], PearsonLevel1 = Settings.PearsonLevels[1], PearsonLevel2 = Settings.PearsonLevels[2],
                        PearsonLevel3 = Settings.PearsonLevels[3], PearsonLevel4 = Settings.PearsonLevels[4], PearsonLevel5 = Settings.PearsonLevels[5], PearsonLevel6 = Settings.PearsonLevels[6],
                        PearsonAlpha = Settings.PearsonAlpha, DeltaDT = Settings.DeltaDT, DeltaDTLines = Settings.DeltaDTLines, ScansToShow = Settings.ScansToShow,
                        SaveMode = (byte)Settings.SaveMode, Sound = Settings.Sound, DisplayName = Settings.DisplayName, AutoFossa = Settings.AutoFossa,
                        HighlightLow = Settings.HighlightLow, HighlightHigh = Settings.HighlightHigh, DTMin = Settings.DTMinSet, DTMax = Settings.DTMaxSet,
                        HomeScreenView = (int)Settings.HomeScreenView, HomeScreenColumns = Settings.HomeScreenColumns, HomeScreenRows = Settings.HomeScreenRows,
                        PrintHistoryColumns = Settings.PrintHistoryColumns, PrintHistoryRows = Settings.PrintHistoryRows,
                        ColorBarGraphDeltaNormal = (int)Settings.ColorBarGraphDeltaNormal.ToInt() & 0xFFFFFF, ColorBarGraphDeltaMild = (int)Settings.ColorBarGraphDeltaMild.ToInt() & 0xFFFFFF,
                        ColorBarGraphDeltaModerate = (int)Settings.ColorBarGraphDeltaModerate.ToInt() & 0xFFFFFF, ColorBarGraphDeltaSevere = (int)Settings.ColorBarGraphDeltaSevere.ToInt() & 0xFFFFFF,
                        ColorBarGraphDT = (int)Settings.ColorBarGraphDT.ToInt() & 0xFFFFFF, ColorBreakLines = (int)Settings.ColorBreakLines.ToInt() & 0xFFFFFF,
                        WordBarGraphNormal = Settings.WordBarGraphNormal, WordBarGraphMild = Settings.WordBarGraphMild, WordBarGraphModerate = Settings.WordBarGraphModerate,
                        WordBarGraphSevere = Settings.WordBarGraphSevere, WordBarGraphDelta = Settings.WordBarGraphDelta, WordBarGraphDT = Settings.WordBarGraphDT,
                        EmailServer = Settings.EmailServer, EmailPort = Settings.EmailPort, EmailUserName = Settings.EmailUserName,
                        EmailPassword = Settings.EmailPassword, EmailSubject = Settings.EmailSubject, EmailBody = Settings.EmailBody,
                    });

                    RenbeNex.Application.Contracts.SettingsDto s = new(
                        Settings.RecoupSuites,
                        Settings.ClinicName,
                        Settings.ClinicAddress1,
                        Settings.ClinicAddress2,
                        json);

                    await API.SaveSettingsAsync(s);

                    ROMCalInterface.SaveROMCalibrations();
                }

                // local
                SaveReg();
            }
        });
    }

    /// <summary>The subset of settings uploaded to the server as a single JSON blob.</summary>
    class SaveSettingsClass
    {
        public long SettingID { get; set; }
        public long UserId { get; set; }
        public bool PiercePattern { get; set; }
        public bool DTLines { get; set; }
        public int PearsonColor7 { get; set; }
        public double PearsonLevel3 { get; set; }
        public bool DeltaDT { get; set; }
        public bool DeltaDTLines { get; set; }
        public int SaveMode { get; set; }
        public bool RecoupInitials { get; set; }
        public bool RecoupIds { get; set; }
        public bool Show00Bars { get; set; }
        public bool EnglishUnits { get; set; }
        public bool DoubleEscape { get; set; }
        public bool RecoupSortOrder { get; set; }
        public bool FirstNameSearch { get; set; }
        public bool ScanSideBySide { get; set; }
        public bool DistanceOnScan { get; set; }
        public bool YoungbloodArea { get; set; }
        public bool ScanStats { get; set; }
        public int StatType { get; set; }
        public bool NCMPeakHold { get; set; }
        public int EmailPort { get; set; }
        public int EmailDefault { get; set; }
        public bool AutoFossa { get; set; }
        public long? LogoId { get; set; }
        public int HomeScreenView { get; set; }
        public int ColorPattern { get; set; } = 16711680;
        public int ColorPre { get; set; } = 16776960;
        public int ColorPost { get; set; } = 65280;
        public int ColorPreWhenPost { get; set; } = 1015808;
        public float LineGraphWidthPrint { get; set; } = 3;
        public int ColorOverlay0 { get; set; } = 32960;
        public int ColorOverlay1 { get; set; } = 32896;
        public int ColorOverlay2 { get; set; } = 65535;
        public int ColorOverlay3 { get; set; } = 65280;
        public int ColorOverlay4 { get; set; } = 16711935;
        public int ColorOverlay5 { get; set; } = 16744448;
        public int ColorOverlay6 { get; set; } = 8421631;
        public int ColorOverlay7 { get; set; } = 255;
        public int ColorOverlay8 { get; set; } = 16711808;
        public int ColorOverlay9 { get; set; } = 8421376;
        public int ColorOverlay0Print { get; set; } = 32960;
        public int ColorOverlay1Print { get; set; } = 32896;
        public int ColorOverlay2Print { get; set; } = 65535;
        public int ColorOverlay3Print { get; set; } = 65280;
        public int ColorOverlay4Print { get; set; } = 16711935;
        public int ColorOverlay5Print { get; set; } = 16744448;
        public int ColorOverlay6Print { get; set; } = 8421631;
        public int ColorOverlay7Print { get; set; } = 255;
        public int ColorOverlay8Print { get; set; } = 16711808;
        public int ColorOverlay9Print { get; set; } = 8421376;
        public int ScansToShow { get; set; } = 10;
        public int RecoupCheckInterval { get; set; } = 60;
        public int ColorDeltaDTCold0 { get; set; } = 255;
        public int ColorDeltaDTCold1 { get; set; } = 255;
        public int ColorDeltaDTCold2 { get; set; } = 255;
        public int ColorDeltaDTCold3 { get; set; } = 255;
        public int ColorDeltaDTCold4 { get; set; } = 255;
        public int ColorDeltaDTHot0 { get; set; } = 16711680;
        public int ColorDeltaDTHot1 { get; set; } = 16711680;
        public int ColorDeltaDTHot2 { get; set; } = 16711680;
        public int ColorDeltaDTHot3 { get; set; } = 16711680;
        public int ColorDeltaDTHot4 { get; set; } = 16711680;
        public float LevelDeltaDTCold1 { get; set; } = .2f;
        public float LevelDeltaDTCold2 { get; set; } = .4f;
        public float LevelDeltaDTCold3 { get; set; } = .6f;
        public float LevelDeltaDTCold4 { get; set; } = .8f;
        public float LevelDeltaDTHot1 { get; set; } = .2f;
        public float LevelDeltaDTHot2 { get; set; } = .4f;
        public float LevelDeltaDTHot3 { get; set; } = .6f;
        public float LevelDeltaDTHot4 { get; set; } = .8f;
        public int PearsonColor0 { get; set; } = 16777215;
        public int PearsonColor1 { get; set; } = 16711680;
        public int PearsonColor2 { get; set; } = 16753920;
        public int PearsonColor3 { get; set; } = 16776960;
        public int PearsonColor4 { get; set; } = 32768;
        public int PearsonColor5 { get; set; } = 255;
        public int PearsonColor6 { get; set; } = 8388736;
        public double PearsonLevel0 { get; set; } = 1;
        public double PearsonLevel1 { get; set; } = 0.8;
        public double PearsonLevel2 { get; set; } = 0.4;
        public double PearsonLevel4 { get; set; } = -0.4;
        public double PearsonLevel5 { get; set; } = -0.8;
        public double PearsonLevel6 { get; set; } = -1;
        public int PearsonAlpha { get; set; } = 47;
        public int ColorBarGraphDeltaNormal { get; set; } = 65280;
        public int ColorBarGraphDeltaMild { get; set; } = 16776960;
        public int ColorBarGraphDeltaModerate { get; set; } = 16744448;
        public int ColorBarGraphDeltaSevere { get; set; } = 16711680;
        public int ColorBarGraphDT { get; set; } = 255;
        public bool HomeScreenLines { get; set; } = true;
        public int ColorBreakLines { get; set; } = 16777215;
        public bool Sound { get; set; } = true;
        public int ColorPatternPrint { get; set; } = 16711680;
        public int ColorPrePrint { get; set; } = 16776960;
        public int ColorPostPrint { get; set; } = 65280;
        public int ColorPreWhenPostPrint { get; set; } = 1015808;
        public string WordBarGraphNormal { get; set; } = "Normal";
        public string WordBarGraphMild { get; set; } = "Mild";
        public string WordBarGraphModerate { get; set; } = "Moderate";
        public string WordBarGraphSevere { get; set; } = "Severe";
        public string WordBarGraphDelta { get; set; } = "DELTA-T";
        public string WordBarGraphDT { get; set; } = "DT";
        public bool CenterBarGraph { get; set; } = true;
        public string DisplayName { get; set; } = string.Empty;
        public int RecoupTime1 { get; set; } = 15;
        public int RecoupTime2 { get; set; } = 20;
        public int RecoupTime3 { get; set; } = 30;
        public int RecoupTime4 { get; set; } = 45;
        public bool ScanNCM { get; set; } = true;
        public bool ScanChart { get; set; } = true;
        public string RecoupSortColumn { get; set; } = "recordId";
        public int ColorComposite { get; set; } = 16744448;
        public int ColorCompositePrint { get; set; } = 16744448;
        public bool ClipOnOverlay { get; set; } = true;
        public int ColorNormal { get; set; } = 15728880;
        public int ColorNormalPrint { get; set; } = 15728880;
        public bool ScanToolTips { get; set; } = true;
        public bool ShowStats { get; set; } = true;
        public decimal? Relative1 { get; set; } = 0.01000m;
        public decimal? Relative0 { get; set; } = 0.10000m;
        public bool? NCMTones { get; set; } = false;
        public string EmailServer { get; set; } = string.Empty;
        public string EmailUserName { get; set; } = string.Empty;
        public string EmailPassword { get; set; } = string.Empty;
        public string EmailBody { get; set; } = string.Empty;
        public string EmailSubject { get; set; } = "Ralmetra Report";
        public float HighlightLow { get; set; } = 33;
        public float HighlightHigh { get; set; } = 35;
        public float DTMin { get; set; } = 30;
        public float DTMax { get; set; } = 38;
        public int HomeScreenColumns { get; set; } = 5;
        public int HomeScreenRows { get; set; } = 2;
        public int PrintHistoryColumns { get; set; } = 5;
        public int PrintHistoryRows { get; set; } = 2;
    }

    #region interface with platform printing
    public static bool SupportsPrinterSelection => true;

    /// <summary>
    /// Returns the list of printer names known to the platform.
    /// </summary>
    public static System.Collections.Generic.List<string> ListPrinters()
        => PdfPrintCore.PrinterService.ListPrinters();

    /// <summary>
    /// Writes pdfBytes to a time-stamped file in the temp directory and returns the absolute path.
    /// The file name starts with "Ralmetra_".
    /// </summary>
    static string WritePdfToTempFile(byte[] pdfBytes)
    {
        string name = $"Ralmetra_{DateTime.Now:yyyyMMddHHmmss}.pdf";
        string path = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllBytes(path, pdfBytes);
        return path;
    }

    /// <summary>Generates the report PDF and prints, previews, saves or shares it as chosen.</summary>
    public static async Task HandlePrintResult(PrintAction action, ContentPage context)
    {
        // Generate the PDF; nothing to do if that failed.
        byte[] pdfBytes = null;
        Safe("Global", async () => pdfBytes = Printing.GeneratePDF());
        if (pdfBytes == null) return;

        switch (action)
        {
            case PrintAction.Cancel:
                return;

            case PrintAction.Print:
                using (PdfPrintCore.PdfDocument printDoc = new(pdfBytes))
                await new PdfPrintCore.PrintingService(printDoc).PrintAsync(Settings.LastPrinter);
                break;

            case PrintAction.Preview:
                // Write to a temp file and open it with the default viewer.
                string previewPath = WritePdfToTempFile(pdfBytes);
#if WINDOWS
                try { Process.Start(new ProcessStartInfo(previewPath) { UseShellExecute = true }); }
                catch { }
#else
                // Elsewhere no shell opens files for the program: the platform's launcher does.
                try { await Launcher.Default.OpenAsync(new OpenFileRequest("Ralmetra CloudNext Report", new ReadOnlyFile(previewPath))); }
                catch { }
#endif
                break;

            case PrintAction.SavePDF:
                // File-save picker dialog
                using (MemoryStream ms = new(pdfBytes))
                    await FileSaver.Default.SaveAsync("Report.pdf", ms);
                break;

            case PrintAction.Share:
                // Write to a temp file and hand off to the native share sheet.
                string sharePath = WritePdfToTempFile(pdfBytes);
                try
                {
                    await Share.Default.RequestAsync(new ShareFileRequest
                    {
                        Title = "Ralmetra CloudNext Report",
                        File = new ShareFile(sharePath)
                    });
                }
                catch { }
                break;
        }
    }
    #endregion

    /// <summary> 
    /// This is a Class for a record in the daily report summary.
    /// </summary>
    public class DailyReportItem
    {
        public string lName = "", fName = "", userID = "";
        public int pre, post;
        public long daysSincePost;

        public string Name
        {
            get
            {
                if (userID != "") return lName + ", " + fName + " - " + userID;
                return lName + ", " + fName;
            }
        }
    }

    public static class Sounds
    {
        static IAudioPlayer _recoupSound = null;
        static IAudioPlayer _beepSound = null;
        static IAudioPlayer _beepSound2 = null;
        static IAudioPlayer _ROMBeep = null;
        static IAudioPlayer _ROMZero = null;
        static IAudioPlayer _ROMError = null;

        public static IAudioPlayer RecoupSound
        {
            get {
                if (_recoupSound == null)
                {
                    Stream rStream = Task.Run(() => FileSystem.OpenAppPackageFileAsync("recoup.wav")).GetAwaiter().GetResult();
                    _recoupSound = AudioManager.Current.CreatePlayer(rStream); 
                }
                return _recoupSound;
            }
        }
        public static IAudioPlayer BeepSound
        {
            get {
                if (_beepSound == null)
                {
                    Stream bStream = System.Threading.Tasks.Task.Run(() => FileSystem.OpenAppPackageFileAsync("strtscan.wav")).GetAwaiter().GetResult();
                    _beepSound = AudioManager.Current.CreatePlayer(bStream); 
                }
                return _beepSound;
            }
        }
        public static IAudioPlayer BeepSound2
        {
            get {
                if (_beepSound2 == null)
                {
                    Stream bStream = System.Threading.Tasks.Task.Run(() => FileSystem.OpenAppPackageFileAsync("strtscan2.wav")).GetAwaiter().GetResult();
                    _beepSound2 = AudioManager.Current.CreatePlayer(bStream);
                }
                return _beepSound2;
            }
        }
        public static IAudioPlayer ROMBeep
        {
            get {
                if (_ROMBeep == null)
                {
                    Stream bStream = System.Threading.Tasks.Task.Run(() => FileSystem.OpenAppPackageFileAsync("ROMbeep.wav")).GetAwaiter().GetResult();
                    _ROMBeep = AudioManager.Current.CreatePlayer(bStream);
                }
                return _ROMBeep;
            }
        }
        public static IAudioPlayer ROMZero
        {
            get {
                if (_ROMZero == null)
                {
                    Stream bStream = System.Threading.Tasks.Task.Run(() => FileSystem.OpenAppPackageFileAsync("ROMzero.wav")).GetAwaiter().GetResult();
                    _ROMZero = AudioManager.Current.CreatePlayer(bStream); 
                }
                return _ROMZero;
            }
        }
        public static IAudioPlayer ROMError
        {
            get {
                if (_ROMError == null)
                {
                    Stream bStream = System.Threading.Tasks.Task.Run(() => FileSystem.OpenAppPackageFileAsync("ROMerror.wav")).GetAwaiter().GetResult();
                    _ROMError = AudioManager.Current.CreatePlayer(bStream); 
                }
                return _ROMError;
            }
        }
    }

    public class ROMCal
    {
        public string Serial;
        public DateTime CalDate;
        public string Port;

        public ROMCal(string serial)
        {
            Serial = serial;
            string d = DBHelper.DBSQLite.GetSetting("ROMCalDate");
            if (d != "")
            {
                if (!DateTime.TryParse(d, out CalDate)) CalDate = DateTime.MinValue;
            }
            Port = DBHelper.DBSQLite.GetSetting("ROMPort");
        }
    }

    /// <summary>
    /// Global images. Please use SKImage instead of SKBitmap wherever possible.
    /// </summary>
    public static class Images
    {
        /// <summary>
        /// A cached image of a spine.
        /// </summary>
        public static SKImage Spine { get; private set; } = null;
        /// <summary>
        /// The Ralmetra logo.
        /// </summary>
        public static SKImage VelbevioLogo { get; private set; } = null;
        /// <summary>
        /// The chart image.
        /// </summary>
        public static SKImage Chart { get; private set; } = null;
        /// <summary>
        /// Reference image. 
        /// </summary>
        public static SKImage NervousSystem { get; private set; } = null;
        /// <summary>
        /// Reference image. 
        /// </summary>
        public static SKImage HernDisk { get; private set; } = null;
        /// <summary>
        /// Reference image. 
        /// </summary>
        public static SKImage DermatomeChart { get; private set; } = null;
        /// <summary>
        /// Reference image. 
        /// </summary>
        public static SKImage EnhancedReports { get; private set; } = null;
        /// <summary>
        /// Image for home screen button.
        /// </summary>
        public static SKImage AbnormalFs { get; private set; } = null;
        /// <summary>
        /// Image for home screen button.
        /// </summary>
        public static SKImage NormalFs { get; private set; } = null;

#nullable enable
        /// <summary>
        /// Loads an SKImage from the application package resources. 
        /// </summary>
        /// <param name="filename">The package file name, with extension.</param>
        /// <returns>SKImage or null on failure.</returns>
        public static async Task<SKImage?> TryLoadRaw(string filename)
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync(filename);
                return SKImage.FromEncodedData(stream);
            }
            catch (Exception) { }
            return null;
        }
#nullable disable

        /// <summary>
        /// Loads app images.
        /// </summary>
        public static async void Init()
        {
            Safe("Global", async () =>
            {
                Spine = await TryLoadRaw("spine.png");
                VelbevioLogo = await TryLoadRaw("tytronlogo.jpg");
                Chart = await TryLoadRaw("chart.png");
                NervousSystem = await TryLoadRaw("4nervoussystem.png");
                HernDisk = await TryLoadRaw("3herndisk.png");
                DermatomeChart = await TryLoadRaw("1dermatomechart.png");
                EnhancedReports = await TryLoadRaw("2enhancedreports.png");
                AbnormalFs = await TryLoadRaw("0abnormal_fs.png");
                NormalFs = await TryLoadRaw("5normal_fs.png");
            });
        }
    }

    public static class Settings
    {
        // Recoup/History scale slider range and history depth.
        public const double ScaleMin = 0.5, ScaleMax = 5.0;
        public const int MinHistoryWeeks = 4, MaxHistoryWeeks = 26;

        public static bool FirstRun { get; set; } = false;

        // Last printer used.
        static string lastPrinter = "";
        public static string LastPrinter
        {
            get => lastPrinter;
            set { DBHelper.DBSQLite.SetSetting("LastPrinter", value); lastPrinter = value; }
        }

        public static SKImage Logo { get; set; } = null;
        public static SKImage AltSpine { get; set; } = null;
        public static bool DoubleEscape { get; set; }
        public static bool ScanNCM { get; set; }
        public const int MaxScansPerPage = 20;
        public static bool ScanChart { get; set; }
        public static bool ScanSideBySide { get; set; }
        public static Guid ClinicID { get; set; }
        public static long ClinicRef { get; set; }
        public static Guid UserID { get; set; }
        public static ulong Level => (ulong)Math.Max(Level2, 0);
        public static int Level2 { get; set; }
        public static bool ShowRecoup { get; set; }
        public static double EightWeekScale { get; set; } = 1.0;
        public static int HistoryWeeks { get; set; } = 8;
        public static double RecoupScale { get; set; } = 1.0;
        public static double LabelScale { get; set; } = 1.0;

        public static bool RecoupInitials { get; set; }
        public static bool RecoupIDs { get; set; }
        public static int RecoupSuites { get; set; } = 0;
        public static int RecoupIdx { get; set; } = 0;
        public static string CustomRecoupSound { get; set; } = "";

        /// <summary>
        /// Recoup grid header sort: the index into the active caption array and
        /// the DataGridSortDirection. -1 = unsorted (default page order);
        /// </summary>
        public static int RecoupSortIndex { get; set; } = -1;
        public static int RecoupSortOrder { get; set; }// SortingOrder: 0=None, 1=Ascending, 2=Descending
        public static SKColor ColorPattern { get; set; }
        public static SKColor ColorPre { get; set; }
        public static SKColor ColorPost { get; set; }
        public static SKColor ColorPreWhenPost { get; set; }
        public static SKColor ColorComposite { get; set; }
        public static SKColor ColorNormal { get; set; }

        public static SKColor ColorPatternPrint { get; set; }
        public static SKColor ColorPrePrint { get; set; }
        public static SKColor ColorPostPrint { get; set; }
        public static SKColor ColorPreWhenPostPrint { get; set; }
        public static SKColor ColorCompositePrint { get; set; }
        public static SKColor ColorNormalPrint { get; set; }
        public static SKColor ColorOffScale { get; set; } = SKColor.Parse("#FF800080"); // same color for app and print
        public static SKColor ColorOffScalePrint { get; set; } = SKColor.Parse("#FF800080");

        public static readonly SKColor ColorCenterLine = GetColor(0x000000FF); // Blue
        public static readonly SKColor ColorCenterLineScanning = GetColor(0x000000FF);
        public static readonly SKColor ColorOtherLines = GetColor(0x00D3D3D3); // light gray
        public static readonly SKColor ColorOtherDTLines = GetColor(0x003F3F3F); // dark gray
        public static readonly SKColor ColorOtherLinesScanning = GetColor(0x00000000); // forced to black

        /// <summary>
        /// Overlay colors.
        /// </summary>
        public static SKColor[] ColorOverlay { get; set; } = new SKColor[10];
        public static SKColor[] ColorOverlayPrint { get; set; } = new SKColor[10];
        public static SKColor BrushOverlaySelected { get; set; } = new((byte)128, (byte)0, (byte)128, (byte)255);
        /// <summary>
        /// History selection, border and background colors.
        /// </summary>
        public static readonly SKColor ColorHistorySelectF = GetColor(0x00FF00FF), // Magenta
            ColorHistorySelectC = GetColor(0x0000FFFF), // LightBlue/Cyan
            ColorHistoryBorderF = GetColor(0x00FF0000), // Red
            ColorHistoryBorderC = GetColor(0x000000FF), // blue
            ColorHistoryBackgroundF = GetColor(0x00000000), // Black
            ColorHistoryBackgroundC = GetColor(0x00000000), // Same as F, 
            ColorHistorySelectedBackgroundF = GetColor(0x00404040),
            ColorHistorySelectedBackgroundC = GetColor(0x00404040), // Same as F
            ColorLineGraphEdges = GetColor(0x00C0C0C0);

#nullable enable
        public static readonly SKColor[] ColorRecoupWarn = [GetColor(0x00FF0000), GetColor(0x00FFFF00)];
        public static readonly SKColor ColorRecoupEmpty = GetColor(0x0000FF00),
                                       ColorRecoupFilled = GetColor(0x00FF00FF);
        // Delta DT colors and levels.
        public static SKColor[,] ColorDeltaDT { get; set; } = new SKColor[2, 5];
        public static float[,] LevelDeltaDT { get; set; } = new float[2, 5];
#nullable disable
        public static int HomeScreenRows { get; set; } = 2;
        public static int HomeScreenColumns { get; set; } = 5;
        public static int PrintHistoryRows { get; set; } = 2;
        public static int PrintHistoryColumns { get; set; } = 5;
        public static SKColor ColorBreakLines { get; set; } = SKColors.White;
        public static SKColor ColorBreakLinesPrint { get; set; } = SKColors.Black;
        public static float LineGraphWidth { get; set; }
        public static float LineGraphWidthPrint { get; set; }
        public static bool PiercePattern { get; set; }
        public static bool DTLines { get; set; }
        public static bool ColorNCM { get; set; } = false;
        public static int PrintoutComentLines { get; set; } = 6;
        public static float CervicalZoomFactor { get; set; } = 0.21276596f;
        public static int ScansToShow { get; set; }
        public static int RecoupCheckInterval { get; set; }
        public static bool DeltaDT { get; set; }
        public static bool PermDeltaDT { get; set; }
        public static bool DeltaDTLines { get; set; }
        public static SKColor ColorBarGraphDeltaNormal { get; set; }
        public static SKColor ColorBarGraphDeltaMild { get; set; }
        public static SKColor ColorBarGraphDeltaModerate { get; set; }
        public static SKColor ColorBarGraphDeltaSevere { get; set; }
        public static SKColor ColorBarGraphDT { get; set; }
        public static bool Show00Bars { get; set; }
        public static Global.SaveModes SaveMode { get; set; }
        public static bool Sound { get; set; }
        public static bool AltSound { get; set; } = false;
        public static bool NarrativeDefault { get; set; } = false;
        public static bool YoungbloodArea { get; set; }
        public static bool PermYoungbloodArea { get; set; }
        public static ulong LogoID { get; set; } = 0;       
        public static string WordBarGraphNormal { get; set; } = "";
        public static string WordBarGraphMild { get; set; } = "";
        public static string WordBarGraphModerate { get; set; } = "";
        public static string WordBarGraphSevere { get; set; } = "";
        public static string WordBarGraphDelta { get; set; } = "";
        public static string WordBarGraphDT { get; set; } = "";
        public static float DTMin { get; set; } = 30;
        public static float DTMax { get; set; } = 38;
        public static float DTMinSet { get; set; } = 30;
        public static float DTMaxSet { get; set; } = 38;
        public static bool CenterBarGraph { get; set; } = false;
        public static ViewType HomeScreenView { get; set; }
        public static bool SI { get; set; } = false; // default to English units (F and lbs and inches)
        public static int[] RecoupTimes { get; set; } = { 15, 20, 30, 45 };
        public static bool ScanStats { get; set; }
        public static bool Logging { get; set; }
        public static bool ShowStats { get; set; }
        public static bool NCMTones { get; set; }
        public static bool NCMPeakHold { get; set; }
        public static string ClinicName { get; set; } = "";
        public static string ClinicAddress1 { get; set; } = "";
        public static string ClinicAddress2 { get; set; } = "";
        public static string UserName { get; set; } = "";
        public static string DisplayName { get; set; } = "";
        public static bool DistanceOnScan { get; set; } = false;
        public static bool ClipOnOverlay { get; set; } = false;
        public static string CmdLineSavePath { get; set; } = "";
        public static bool ScanDistanceBeep { get; set; } = true;
        public static bool ScanDistance { get; set; } = true;
        public static int ScanDistanceHeight { get; set; } = 50;
        public static bool KeepAllLocalSyncs { get; set; } = false;
        public static bool ScanToolTips { get; set; } = true;
        public static bool PermScanToolTips { get; set; } = true;
        public static bool DailyPrePost { get; set; } = true;
        public static bool DailySincePost { get; set; } = true;
        public static bool FirstNameSearch { get; set; } = false;
        /// <summary>
        /// Temperature highlight thresholds.
        /// </summary>
        public static float HighlightLow { get; set; } = 33;
        public static float HighlightHigh { get; set; } = 35;
        public static int HighlightAlpha { get; set; } = 0x2F;
        /// <summary>
        /// Boolean to display Fs as magenta and Cs as cyan in History.
        /// </summary>
        public static bool HistoryFC { get; set; } = true;
        public static string LabelF { get; set; } = "FS";
        public static string LabelC { get; set; } = "CS";
        public static string RecoupSortColumn { get; set; } = "";

        /// <summary>
        /// Pearson correlation levels.
        /// </summary>
        public static double[] PearsonLevels { get; set; } = {
                1.0,
                0.8,
                0.4,
                0.0,
                -0.4,
                -0.8,
                -1.0
            };
        public static SKColor[] PearsonColors { get; set; } = new SKColor[] {
                SKColors.White,
                SKColors.Red,
                SKColors.Orange,
                SKColors.Yellow,
                SKColors.Green,
                SKColors.Blue,
                SKColors.Purple,
            SKColors.Black };
        public static int PearsonAlpha { get; set; } = 0x2F;

        // These are values from the scan graph.
        public static decimal Relative1 { get; set; } = .01m;
        public static decimal Relative0 { get; set; } = .1m;


        /// <summary>
        /// The statistic type.
        /// </summary>
        public static PelriVanStats.StatType StatType { get; set; } = PelriVanStats.StatType.AbsoluteSlope;
        /// <summary>
        /// Email info
        /// </summary>
        public static int EmailDefault { get; set; } = 0;
        public static string EmailServer { get; set; } = "";
        public static int EmailPort { get; set; }
        public static string EmailUserName { get; set; } = "";
        public static string EmailPassword { get; set; } = "";
        public static string EmailSubject { get; set; } = "Ralmetra Report";
        public static string EmailBody { get; set; } = "";
        /// <summary>
        /// The ROM procedures
        /// </summary>
        public static Dictionary<Guid, ROM_P_D> ROM_P_Ds { get; set; } = new Dictionary<Guid, ROM_P_D>();
        /// <summary>
        /// The ROM tests
        /// </summary>
        public static Dictionary<Guid, ROM_T_D> ROM_T_Ds { get; set; } = new Dictionary<Guid, ROM_T_D>();
        /// <summary>
        /// Tests for procedures in proper order
        /// </summary>
        public static List<ROM_P_T> ROM_P_Ts { get; set; } = new List<ROM_P_T>();
        /// <summary>
        /// The ROM guidelines
        /// </summary>
        public static Dictionary<Guid, ROM_G> ROM_Gs { get; set; } = new Dictionary<Guid, ROM_G>();
        /// <summary>
        /// Tests and their normals for ROM_Gs
        /// </summary>
        public static List<ROM_T_N> ROM_T_Ns { get; set; } = new List<ROM_T_N>();
        /// <summary>
        /// Which ROM_Gs to show for procedures
        /// </summary>
        public static List<ROM_C_P> ROM_C_Ps { get; set; } = new List<ROM_C_P>();
        /// <summary>
        /// Show single or all tests.
        /// </summary>
        public static bool ROMSingleTestDefault { get; set; } = true;
        public static SKFont DetailFont { get; set; } = new SKFont(SKTypeface.FromFamilyName("Sans Serif"), 16.25f);
        /// <summary>
        /// Show all ROM exam tests
        /// </summary>
        public static bool ROMShowAllTests { get; set; } = false;
        /// <summary>
        /// Whether to show light colored lines on the graph or not.
        /// </summary>
        public static bool ShowLines { get; set; } = true;
        /// <summary>
        /// Whether to automatically fossa scan. Default is off.
        /// </summary>
        public static bool AutoFossa { get; set; } = false;
        public static bool DoReSync { get; set; } = false;
        public static string CalibratePort { get; set; } = "";

        /// <summary>
        /// Command line
        /// </summary>
        public static string CmdLine { get; set; } = "";
        public static string ImageSaveLocation { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        public static bool SaveImageAsPng { get; set; } = false;
        public static string ROMSchemaVersion { get; set; } = "";
        public static string ROMPrec { get; set; } = "0";

        /// <summary>
        /// Trace logging. 
        /// </summary>
        public static bool TraceLogging { get; set; } = false;
    }

    public enum SaveModes
    {
        AutoSave = 0,
        SaveAndAskForComment = 1,
        SaveOnlyIfComment = 2,
    }
}
