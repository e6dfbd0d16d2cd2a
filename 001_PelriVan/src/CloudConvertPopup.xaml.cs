/*
 * Moves one clinic's data out of a CSV export service and into the application's API, driven from
 * a popup with user name and password boxes, two progress bars and a log. OnBtnConvertClicked
 * authenticates with basic auth to obtain a numeric clinic id. It then downloads ten CSV files
 * into a scratch folder and runs the Convert steps in a fixed order on a background thread. Each
 * step parses one file with CsvHelper by column position, builds DTOs and blocks on the matching
 * APIClient call. The steps share state through fields: ConvertPatients fills patIDs for later
 * steps, ConvertClinics keeps clinic details for ConvertSettings, and the constructor fills fixed
 * ROM id tables.
 */
using CommunityToolkit.Maui.Views;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Flurl;
using Flurl.Http;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelriVan;

public partial class CloudConvertPopup : Popup
{
    /// <summary>
    /// Shared by every Convert step. Its async calls are blocked on with GetAwaiter().GetResult()
    /// because the steps run as plain synchronous delegates inside one Task.Run, so each record is
    /// sent before the next one is read.
    /// </summary>
    readonly APIClient API;
    /// <summary>
    /// Scratch folder under the system temp path. It is deleted and recreated before downloading
    /// and removed again after a successful conversion. Each Convert step reads its file from here
    /// under the same name used in the download list.
    /// </summary>
    readonly string tempDir;

    /// <summary>
    /// One configuration for every CsvReader. Invariant culture makes numbers and dates parse the
    /// same whatever the machine's locale. HasHeaderRecord = false means the first line is data, so
    /// every record class binds columns purely by position.
    /// </summary>
    readonly CsvConfiguration config;
    /// <summary>
    /// Set by ConvertClinics and read by ConvertSettings; this works only because ConvertClinics
    /// comes first in the step list, and it stays 0 if clinics.csv has no row.
    /// </summary>
    short ImportedClinicRecoupSuites;

    /// <summary>
    /// Maps each legacy patient id to the Guid the API returned. Only patients whose AddPatient
    /// call succeeded with a non-empty Guid get an entry. Scans and breaks for a missing patient
    /// are skipped, while messages, notes and ROM results use the indexer and throw
    /// KeyNotFoundException, which ends the conversion.
    /// </summary>
    readonly Dictionary<long, Guid> patIDs = [];
    /// <summary>
    /// Looked up with TryGetValue for scan authors and message scan links, so an absent key just
    /// leaves that reference null.
    /// </summary>
    readonly Dictionary<long, Guid> userIDs = [];
    readonly Dictionary<long, Guid> scanIDs = [];
    /// <summary>
    /// Fixed tables from legacy numeric ROM keys to Guids, filled in the constructor and not
    /// changed afterwards. ConvertROMCP and ConvertROMPR index them directly, so a legacy key
    /// outside the filled range throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<long, Guid> romGIDs = [];
    readonly Dictionary<long, Guid> romPDIDs = [];
    readonly Dictionary<long, Guid> romPTIDs = [];
    readonly Dictionary<long, Guid> romTDIDs = [];
    readonly Dictionary<long, Guid> romTNIDs = [];

    /// <summary>
    /// Clinic name and address lines kept from the clinic row so ConvertSettings can send them with
    /// the settings JSON; they stay empty until ConvertClinics has read a row.
    /// </summary>
    string ImportedClinicName = "";
    string ImportedClinicAddress1 = "";
    string ImportedClinicAddress2 = "";

    /// <summary>
    /// Builds the XAML view, then prepares the API client, the scratch path and the CSV
    /// configuration before any click can start an import.
    /// </summary>
    public CloudConvertPopup()
    {
        InitializeComponent();
        API = new APIClient();
        tempDir = Path.Combine(Path.GetTempPath(), "ralmetra_import");
        config = new(CultureInfo.InvariantCulture) { HasHeaderRecord = false };
        // Key ranges filled below: romGIDs holds only key 1, romPDIDs holds 1 to 16, and romPTIDs,
        // romTDIDs and romTNIDs hold 1 to 38 each. Add throws on a repeated key, so each key may
        // appear only once per table.
        romGIDs.Add(1, new Guid("1e48e607-a9ee-4318-a3f7-e9c0a330cffe"));
        romPDIDs.Add(1, new Guid("37d28967-ca55-4492-bb20-61350ab12907"));
        romPDIDs.Add(2, new Guid("66008ec9-3d08-4634-841f-c880e3fd54c3"));
        romPDIDs.Add(3, new Guid("6dc74bcb-4a3b-4951-968c-701489411665"));
        romPDIDs.Add(4, new Guid("e915ebcf-128f-4aae-8e75-93c1af2a3891"));
        romPDIDs.Add(5, new Guid("aaf57ff2-b5d7-47d7-af7f-378d58a7b714"));
        romPDIDs.Add(6, new Guid("fd171519-2f22-4f4e-8f8a-411d0ea8fd59"));
        romPDIDs.Add(7, new Guid("6e28270e-7b28-4039-a070-4fc7c02473d1"));
        romPDIDs.Add(8, new Guid("04d12416-ab8c-4436-a6fc-31be866890d9"));
        romPDIDs.Add(9, new Guid("783d73d4-fad7-4cf0-a405-5ddfca7f7a10"));
        romPDIDs.Add(10, new Guid("1a253a31-9d35-4817-81c1-351b0e9be259"));
        romPDIDs.Add(11, new Guid("2d9fa48a-b2cb-4846-9f06-a3cc31a2b7d3"));
        romPDIDs.Add(12, new Guid("054b3d6e-89c1-4481-88d3-77e282897939"));
        romPDIDs.Add(13, new Guid("817d7402-d22f-4eaf-97a2-0a8f9e70563c"));
        romPDIDs.Add(14, new Guid("b8c1c6e0-f919-4020-8247-1ad31bc01659"));
        romPDIDs.Add(15, new Guid("7c02254a-5668-42cf-a820-e03b9b51407c"));
        romPDIDs.Add(16, new Guid("1051cbbc-91d5-41d1-bb9c-8f83b8326fa3"));
        romPTIDs.Add(1, new Guid("e128efe6-c628-4b0a-b3d2-c2499381d3cd"));
        romPTIDs.Add(2, new Guid("5bf2bdfc-144e-4903-9cdc-d66797366f81"));
        romPTIDs.Add(3, new Guid("9a8f9ca7-e02f-4a77-be2b-3ed29b85dbe1"));
        romPTIDs.Add(4, new Guid("5ebb20c9-0a06-453e-86c7-10cee12a47fb"));
        romPTIDs.Add(5, new Guid("3dc5ce6e-02d4-49c9-bfd9-190d629e0485"));
        romPTIDs.Add(6, new Guid("61d3ae81-ce56-41b2-9dff-72301b172738"));
        romPTIDs.Add(7, new Guid("f4ac8627-e2bd-4bc0-bcf9-c5cb7f74824e"));
        romPTIDs.Add(8, new Guid("47e44c89-843f-414e-8721-b8024acc3864"));
        romPTIDs.Add(9, new Guid("786aff5a-0596-424c-9cfb-85c2f6424e20"));
        romPTIDs.Add(10, new Guid("50edf3c5-ea8d-42ef-b744-2ce8814275af"));
        romPTIDs.Add(11, new Guid("0a69b4a3-860f-4e2c-93da-f0ca2adcc96c"));
        romPTIDs.Add(12, new Guid("cca363fd-d58b-427c-90d5-2c30fb9dc664"));
        romPTIDs.Add(13, new Guid("51d33b97-dfbb-44a2-9eaa-35c02e0404f6"));
        romPTIDs.Add(14, new Guid("3a4d8c41-139f-4197-8e2f-e366d04130be"));
        romPTIDs.Add(15, new Guid("ab964cc6-46ad-40c5-9b95-f42852f6cda7"));
        romPTIDs.Add(16, new Guid("0f2ebeed-54bb-4c0a-8dc4-cd3d4382277b"));
        romPTIDs.Add(17, new Guid("6f9b880b-5a8d-4efd-b007-b16032948dec"));
        romPTIDs.Add(18, new Guid("c3a28fdb-848d-4233-a395-998996d2e728"));
        romPTIDs.Add(19, new Guid("aa064253-ae44-4e2f-8d8d-64acdd314b84"));
        romPTIDs.Add(20, new Guid("66eb3d8b-3c6a-49de-a7f9-6eeafceadc3b"));
        romPTIDs.Add(21, new Guid("6832628d-63d0-4706-b5a3-344d1fac02e1"));
        romPTIDs.Add(22, new Guid("4afa8d9a-b23c-41f3-aa55-8fb07943ab60"));
        romPTIDs.Add(23, new Guid("346c65ca-ca12-456f-ad95-4aef545492bf"));
        romPTIDs.Add(24, new Guid("db74dd9f-cd43-4d07-9dcb-c84a08490bf7"));
        romPTIDs.Add(25, new Guid("4d27c1aa-08bd-4f90-82b4-9d3538353814"));
        romPTIDs.Add(26, new Guid("295edd4e-b39e-4379-9466-44206e9ed323"));
        romPTIDs.Add(27, new Guid("ea1ef738-45c1-4fc9-9927-e66155b2f0ce"));
        romPTIDs.Add(28, new Guid("fbc014f3-d45e-446d-940c-aee73495ee42"));
        romPTIDs.Add(29, new Guid("5d4860a3-1537-40d7-b1b5-5323ca86fc28"));
        romPTIDs.Add(30, new Guid("3aea3e02-8ce5-4699-8208-18bc30152f6c"));
        romPTIDs.Add(31, new Guid("9403c353-da72-4af0-9f0c-b1168554b9fa"));
        romPTIDs.Add(32, new Guid("ebf55998-bde0-4f7e-b000-87eb033dc084"));
        romPTIDs.Add(33, new Guid("f20ac979-14a5-4092-b09b-7dde74242077"));
        romPTIDs.Add(34, new Guid("7fc2df66-bede-4f78-bffe-c97601cadc1b"));
        romPTIDs.Add(35, new Guid("d0985a11-1412-4eae-8668-ec07943f3023"));
        romPTIDs.Add(36, new Guid("3f0a46a3-eedf-48b6-ac09-bf72e879262c"));
        romPTIDs.Add(37, new Guid("86bcc408-6c4f-4462-986c-a014fa3fd498"));
        romPTIDs.Add(38, new Guid("3135e35b-9893-4255-b60f-7e4b85aaa9fd"));
        romTDIDs.Add(1, new Guid("3fa0e950-b56d-4fd8-a197-96b5be6eaf99"));
        romTDIDs.Add(2, new Guid("029e7685-4988-4086-aade-ce8d2f2ee1bd"));
        romTDIDs.Add(3, new Guid("47949f1b-887c-4f2d-a9db-832b22f5a8d3"));
        romTDIDs.Add(4, new Guid("c1e73db5-baa0-4ff3-9e99-296b81c59a7d"));
        romTDIDs.Add(5, new Guid("5e12664c-9f20-4971-a9d8-dc69b318f77c"));
        romTDIDs.Add(6, new Guid("454e83c7-f8b1-4714-af7a-5eae8b573685"));
        romTDIDs.Add(7, new Guid("8ed6f957-f5f8-4271-af96-c1a53e1d4935"));
        romTDIDs.Add(8, new Guid("1f1701d9-3094-4642-ad96-e2f4560190ea"));
        romTDIDs.Add(9, new Guid("5ed4e724-8a58-4510-a148-f9598ddad3f2"));
        romTDIDs.Add(10, new Guid("f0edb558-56bf-4d91-91ed-767219769639"));
        romTDIDs.Add(11, new Guid("5b4edb32-fdaf-4cd2-86fc-cc424d5fa12a"));
        romTDIDs.Add(12, new Guid("4ddf7f5f-5502-4a90-991b-de8575ca7da4"));
        romTDIDs.Add(13, new Guid("7f5cf33b-2720-40b7-831c-25fff80b1c6b"));
        romTDIDs.Add(14, new Guid("f04bc46a-eb29-4316-a5e2-e256bd20103a"));
        romTDIDs.Add(15, new Guid("483514cc-20ff-4722-8243-561b59a32b0a"));
        romTDIDs.Add(16, new Guid("90ab9fab-18c6-4bf8-8421-495f1c0edf4a"));
        romTDIDs.Add(17, new Guid("4fc104ee-b745-4a7b-b65b-917aaa732dea"));
        romTDIDs.Add(18, new Guid("bac918e8-3b7f-47b0-81a9-73614cfdde4e"));
        romTDIDs.Add(19, new Guid("997e58ef-cd77-4b28-85bb-ae08dfc61906"));
        romTDIDs.Add(20, new Guid("fb6bac34-e4c5-4d48-bb18-3936184eba65"));
        romTDIDs.Add(21, new Guid("b88f7105-2ce1-46c3-88f8-7783c6d8db7f"));
        romTDIDs.Add(22, new Guid("a85379b7-9ce6-4cc0-ba1c-2f1d5caace5f"));
        romTDIDs.Add(23, new Guid("e2288c24-89f0-4d0a-b499-1689fd6afc44"));
        romTDIDs.Add(24, new Guid("971a9769-ed3b-41ad-bb3f-795c51834d6f"));
        romTDIDs.Add(25, new Guid("0a14f74d-98bc-47cd-bafa-6bec0fa8dcdd"));
        romTDIDs.Add(26, new Guid("793e07f8-0670-4771-a07e-571e11c21b3c"));
        romTDIDs.Add(27, new Guid("32617564-130c-4977-a6d6-721d00f37c77"));
        romTDIDs.Add(28, new Guid("65e25382-00b4-46a5-af09-88cbe47cc31a"));
        romTDIDs.Add(29, new Guid("828e5206-a48d-4ec4-b9f8-5877ad651c97"));
        romTDIDs.Add(30, new Guid("5e3c45f1-c90b-4ccc-b240-d2eb765021a4"));
        romTDIDs.Add(31, new Guid("710c2344-064f-48ca-b23a-3a5bcee5a387"));
        romTDIDs.Add(32, new Guid("8563514c-4c62-439d-8b72-1d028727dd91"));
        romTDIDs.Add(33, new Guid("31951226-0f6e-47dc-8b03-5bb3b99c7b63"));
        romTDIDs.Add(34, new Guid("d5e7d3cc-f118-41dd-b3a2-5fa3f09c2dcd"));
        romTDIDs.Add(35, new Guid("cec5b77f-641f-440c-b721-697f329ec7fc"));
        romTDIDs.Add(36, new Guid("560e40b1-8a90-4368-93f9-1da89d709dcc"));
        romTDIDs.Add(37, new Guid("a22022ea-017e-49f7-b9bc-b53fbc7bd053"));
        romTDIDs.Add(38, new Guid("9a4bef03-d7fa-4097-b959-71af718680af"));
        romTNIDs.Add(1, new Guid("41533403-7f49-46e4-ba59-bbf820dfe487"));
        romTNIDs.Add(2, new Guid("641ce4f8-ad6e-4724-8207-76b55887c3b2"));
        romTNIDs.Add(3, new Guid("314cbbd7-ed7e-4ae4-8cd1-dc289d0baf71"));
        romTNIDs.Add(4, new Guid("1e1b7b26-c769-4af6-89b4-39532dd1d30e"));
        romTNIDs.Add(5, new Guid("7278074e-70e5-43a3-a4b7-e15fa699cf88"));
        romTNIDs.Add(6, new Guid("29921816-1531-48e9-adfa-b8fea7b012c3"));
        romTNIDs.Add(7, new Guid("c3d608e7-0a1d-4058-b5dd-7a8dbdabeea8"));
        romTNIDs.Add(8, new Guid("a35c593c-b785-47a8-95e9-28af8de2815d"));
        romTNIDs.Add(9, new Guid("98830e38-ed64-4265-8974-8366bd66568b"));
        romTNIDs.Add(10, new Guid("3900ffaf-ac94-46af-89f6-d9ab92043d61"));
        romTNIDs.Add(11, new Guid("17fc5d26-cbc7-4d0d-bbbc-ffbf48826506"));
        romTNIDs.Add(12, new Guid("d03df08f-282c-4ae7-be63-02dcb8d01d0a"));
        romTNIDs.Add(13, new Guid("8be95ba1-e6b9-4b35-9c03-84fb658afb91"));
        romTNIDs.Add(14, new Guid("78368df5-b1e1-4b6d-b1a6-5dd720005b7b"));
        romTNIDs.Add(15, new Guid("e5e4f8df-d9cc-4e20-a720-9abae576a882"));
        romTNIDs.Add(16, new Guid("be7adccc-6988-4146-9d2b-6c90fc6d4e2b"));
        romTNIDs.Add(17, new Guid("e2e51aa2-db45-480a-9197-c8a532b3fdff"));
        romTNIDs.Add(18, new Guid("52011e1b-88bf-4ec2-8fda-ab50dc2a3d2e"));
        romTNIDs.Add(19, new Guid("b82527b5-bee1-45cb-943f-c371e75f557f"));
        romTNIDs.Add(20, new Guid("cd4b39ed-5f23-411b-8e3c-bb7ac427082a"));
        romTNIDs.Add(21, new Guid("654504be-8080-409f-8021-682468aa1479"));
        romTNIDs.Add(22, new Guid("ad636a5e-57f4-4974-bf90-5013fcf673d5"));
        romTNIDs.Add(23, new Guid("4cbc15f0-e5f8-4abe-8de2-1ec04c2709ea"));
        romTNIDs.Add(24, new Guid("4d6d61a6-a5d3-4be1-b50e-cd0579b28748"));
        romTNIDs.Add(25, new Guid("693b9afb-2777-4726-a8b7-1510d9652baf"));
        romTNIDs.Add(26, new Guid("e8fd6a6f-78b8-43f4-a6d4-f3d1134b8dad"));
        romTNIDs.Add(27, new Guid("b357b151-3492-447f-bfc1-7217c1ed3895"));
        romTNIDs.Add(28, new Guid("724fa3f3-ea22-4c97-b8a5-d8fabfb00da3"));
        romTNIDs.Add(29, new Guid("ea0099be-d2bf-4dda-85c3-ddc11767cf2f"));
        romTNIDs.Add(30, new Guid("22909566-b531-4494-9117-84e166d18587"));
        romTNIDs.Add(31, new Guid("20ff7e67-b1c3-4c3b-b97e-e2e5804e2c02"));
        romTNIDs.Add(32, new Guid("ebb79358-d0bd-405c-9610-2c6a6eeb6017"));
        romTNIDs.Add(33, new Guid("d31c51fa-d8ed-41fc-a86e-e51828a005f9"));
        romTNIDs.Add(34, new Guid("d519f320-0c54-4787-99b5-2c1e90b3a67f"));
        romTNIDs.Add(35, new Guid("0bf17d92-ae4c-438c-835a-c8f0fd135cdb"));
        romTNIDs.Add(36, new Guid("33048ff0-e1d3-42fc-8746-71bc7fe9dff6"));
        romTNIDs.Add(37, new Guid("6416be89-eb5a-4223-b194-19a8c137b3d6"));
        romTNIDs.Add(38, new Guid("bab47573-e40b-437c-a6d9-531efaf39d9a"));
    }

    /// <summary>
    /// Puts keyboard focus in the user name box once the popup is shown, inside Global.Safe with
    /// this class's name.
    /// </summary>
    private void Popup_Opened(object sender, EventArgs e) {
        Global.Safe(GetType().Name, async () => {
            TbUserName.Focus();
        });
    }

    private void Popup_Closed(object sender, EventArgs e) {
    }

    /// <summary>
    /// Shows an OK alert on the first window's page. When there is no current application or page,
    /// the null-conditional chain yields a completed task, so callers can still await or Wait on
    /// the result.
    /// </summary>
    static Task ShowAlertAsync(string title, string message) =>
       Microsoft.Maui.Controls.Application.Current?.Windows[0].Page?.DisplayAlertAsync(title, message, "OK") ?? Task.CompletedTask;

    /// <summary>
    /// Matches a whole field made of a double quote followed by N and optional whitespace, but only
    /// between commas or at a line's start or end; Multiline makes ^ and $ work per line. For the
    /// text 7,"N,Smith the second field matches, giving 7,NULL,Smith. In .NET, $ matches only
    /// before \n, so on CRLF lines the \s* also takes the \r and the field still becomes NULL.
    /// </summary>
    [GeneratedRegex(@"(?<=,|^)""N\s*(?=,|$)", RegexOptions.Multiline)]
    private static partial Regex FixNullsRegex { get; }

    /// <summary>
    /// Reads the whole file into memory, rewrites every marker field to the literal NULL and
    /// returns a reader over the result. Each Convert step then registers NULL as a null value so
    /// those fields come through as null.
    /// </summary>
    static StringReader FixNulls(string FileName) {
        return new(FixNullsRegex.Replace(File.ReadAllText(FileName), "NULL"));
    }

    /// <summary>
    /// Counts non-empty physical lines to size the progress reports. A quoted field that spans
    /// lines adds to the count, so the figure only scales progress and never limits how many
    /// records are read.
    /// </summary>
    static int CountCsvRows(string FileName) {
        int count = 0;
        foreach (var line in File.ReadLines(FileName))
        {
            if (line.Length > 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Streams a download to a file. ResponseHeadersRead returns once the headers arrive, so the
    /// body is copied through a 64 KiB buffer rather than held whole in memory. Progress is the
    /// fraction of Content-Length read and is reported only when that header is present and
    /// positive; for example, 131,072 of 262,144 bytes reports 0.5. A final 1.0 follows every
    /// completed copy, including when the length was unknown.
    /// </summary>
    static async Task DownloadWithProgressAsync(Flurl.Url url, string destinationPath, IProgress<double> progress) {
        using var response = await url.GetAsync(HttpCompletionOption.ResponseHeadersRead);
        var totalBytes = response.ResponseMessage.Content.Headers.ContentLength;

        using var sourceStream = await response.GetStreamAsync();
        // File.Create replaces any existing file of the same name.
        using var destinationStream = File.Create(destinationPath);

        var buffer = new byte[65536];
        long totalRead = 0;
        int bytesRead;

        while ((bytesRead = await sourceStream.ReadAsync(buffer)) > 0)
        {
            await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            totalRead += bytesRead;

            if (totalBytes is > 0)
            {
                progress?.Report((double)totalRead / totalBytes.Value);
            }
        }

        progress?.Report(1.0);
    }

    /// <summary>
    /// Quits the whole application rather than only closing the popup.
    /// </summary>
    void OnBtnExit_Clicked(object sender, EventArgs e) {
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    /// <summary>
    /// Drives the whole import: it checks the input, downloads, calls the service again with del=1,
    /// converts, and then turns the button into Close. The same button serves both roles, so its
    /// caption holds the state: after a success it reads Close, and the next click only closes the
    /// popup. Download and conversion failures re-enable the inputs and show Exit again so the user
    /// can retry.
    /// </summary>
    async void OnBtnConvertClicked(object sender, EventArgs e) {
        if (BtnConvert.Text == "Close")
        {
            await CloseAsync();
            return;
        }
        // LogText returns its message, so one call both logs the step and sets the button caption.
        BtnConvert.Text = LogText("Processing...");
        // The inputs are disabled for the run so a second click cannot start an overlapping
        // import; the failure branches below turn them back on.
        TbUserName.IsEnabled = TbPassword.IsEnabled = BtnConvert.IsEnabled = false;
        OverallProgressBar.Progress = 0;
        CurrentProgressBar.Progress = 0;
        // Progress<T> captures the UI synchronization context when it is created here. Reports
        // made later from inside Task.Run are therefore posted back to the UI thread before the
        // bars are touched.
        IProgress<double> overallProgress = new Progress<double>(v => OverallProgressBar.Progress = v);
        IProgress<double> currentProgress = new Progress<double>(v => CurrentProgressBar.Progress = v);
        if (!String.IsNullOrEmpty(TbUserName.Text))
        {
            string ret = "";
            try
            {
                // The reply body must be the numeric clinic id; the TryParse below treats any
                // other reply as a bad user name or password.
                ret = await "https://legacy-export.example/TC/ExportClinic.PHP".WithBasicAuth(TbUserName.Text.ToLower(), TbPassword.Text).GetStringAsync();
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Error", ex.ToString());
                return;
            }
            if (long.TryParse(ret, out long ClinicsId))
            {
                // Exit is hidden while files download and convert, so the application is not quit
                // partway through.
                BtnExit.IsVisible = false;
                // Clearing the folder first keeps stale files from an earlier run out of this
                // conversion.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, recursive: true);
                }
                Directory.CreateDirectory(tempDir);
                // Each name is fetched from the export path with the clinic id as an extra segment
                // and saved under the same name. The Convert steps open these exact names, so any
                // rename must be made in both places.
                string[] csvFiles = ["clinics.csv", "patients.csv", "scans.csv",
                          "breaks.csv", "messages.csv", "notes.csv",
                          "rom_c_p.csv", "rom_p_r.csv", "rom_t_r.csv", "settings.csv"];
                BtnConvert.Text = LogText("Downloading...");
                try
                {
                    for (int i = 0; i < csvFiles.Length; i++)
                    {
                        LogText($"Downloading {csvFiles[i]}");
                        currentProgress.Report(0);
                        await DownloadWithProgressAsync(
                            "https://legacy-export.example/TC/Export"
                                .AppendPathSegment(ClinicsId)
                                .AppendPathSegment(csvFiles[i]),
                            Path.Combine(tempDir, csvFiles[i]),
                            currentProgress);
                        // Downloads fill the first half of the overall bar. 0.5 * (i + 1) is
                        // computed in double before dividing, so with ten files the third finished
                        // file gives 0.5 * 3 / 10 = 0.15 and the last gives 0.5.
                        overallProgress.Report(0.5 * (i + 1) / csvFiles.Length);
                    }
                }
                catch (Exception ex)
                {
                    BtnConvert.Text = "Convert";
                    TbUserName.IsEnabled = TbPassword.IsEnabled = BtnConvert.IsEnabled = true;
                    BtnExit.IsVisible = true;
                    await ShowAlertAsync("Error", ex.ToString());
                    return;
                }
                try
                {
                    // Sent only after every file has downloaded, with the del query flag set. A
                    // failure here is only reported, and conversion goes on with the files already
                    // on disk.
                    ret = await "https://legacy-export.example/TC/ExportClinic.PHP"
                        .WithBasicAuth(TbUserName.Text, TbPassword.Text)
                        .SetQueryParam("del", "1")
                        .GetStringAsync();
                }
                catch (Exception ex)
                {
                    await ShowAlertAsync("Error", ex.ToString());
                }
                BtnConvert.Text = LogText("Converting...");
                try
                {
                    // The order matters. ConvertClinics must come before ConvertSettings, which
                    // reads the clinic fields it stores. ConvertPatients must come before every
                    // step that resolves patients through patIDs.
                    Action<IProgress<double>>[] steps = [ConvertClinics, ConvertSettings, ConvertPatients, ConvertScans,
                            ConvertBreaks, ConvertROMCP, ConvertROMPR, ConvertMessages, ConvertNotes];
                    // The steps block on network calls, so they run on a thread-pool thread to
                    // keep the UI responsive. An exception from any step stops the remaining steps
                    // and is caught below.
                    await Task.Run(() =>
                    {
                        for (int i = 0; i < steps.Length; i++)
                        {
                            currentProgress.Report(0);
                            steps[i](currentProgress);
                            // Conversion fills the second half of the bar. With nine steps,
                            // finishing the third (patients) gives 0.5 + 0.5 * 3 / 9, about 0.667,
                            // and the last gives 1.0.
                            overallProgress.Report(0.5 + 0.5 * (i + 1) / steps.Length);
                        }
                    });
                    // After the await, execution is back on the UI thread, so the label can be set
                    // directly here.
                    StatusLabel.Text = LogText("Done!");
                    try
                    {
                        // A failed cleanup only changes the status text; the import still counts
                        // as done.
                        Directory.Delete(tempDir, true);
                    }
                    catch (Exception ex)
                    {
                        StatusLabel.Text = "Done! (cleanup failed: " + ex.Message + ")";
                    }
                    // The caption Close is what the check at the top of this handler tests for.
                    BtnConvert.Text = "Close"; BtnConvert.IsEnabled = true;
                    BtnExit.IsVisible = false;
                }
                catch (Exception ex)
                {
                    // Records already sent by earlier steps are not rolled back here; the controls
                    // are restored so the user can run the import again.
                    StatusLabel.Text = "Error: " + ex.Message;
                    BtnConvert.Text = "Convert";
                    TbUserName.IsEnabled = TbPassword.IsEnabled = BtnConvert.IsEnabled = true;
                    BtnExit.IsVisible = true;
                    await ShowAlertAsync("Error", ex.Message);
                }
            }
            else
            {
                // Reached when the service replies with something that is not a number.
                StatusLabel.Text = "Enter a valid Username/Password";
                BtnConvert.Text = "Convert";
                TbUserName.IsEnabled = TbPassword.IsEnabled = BtnConvert.IsEnabled = true;
            }
        }
        else
        {
            StatusLabel.Text = "Enter a valid Username/Password";
            BtnConvert.Text = "Convert";
            TbUserName.IsEnabled = TbPassword.IsEnabled = BtnConvert.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads only the first record of clinics.csv, creates the clinic through the API and stores
    /// the returned id in Global.Settings.ClinicID. The name, address lines and recoup suites are
    /// also kept in fields for ConvertSettings. With a one-line file, rowIndex reaches totalRows
    /// and progress reports 1.0. An empty file sends nothing and leaves the fields unchanged.
    /// </summary>
    void ConvertClinics(IProgress<double>? progress = null) {
        LogText("Converting Clinic...");
        int totalRows = CountCsvRows(Path.Combine(tempDir, "clinics.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "clinics.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            // This is registered on this reader's own options cache, so every Convert step repeats
            // it. Here only string columns accept NULL; value columns of Clinics such as
            // RecoupSuites and VHidden must hold text that parses.
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            if (csv.Read())
            {
                var rec = csv.GetRecord<Clinics>()!;
                // NULL strings come through as null, so each is replaced with an empty string
                // before the DTO is built.
                var clinic = new RenbeNex.Application.Contracts.ClinicImportDto(
                    CreatedBy: "Import",
                    ClinicsRef: rec.ClinicsId,
                    ClinicName: rec.ClinicName ?? "",
                    Address1: rec.Address1 ?? "",
                    Address2: rec.Address2 ?? "",
                    Email: rec.Email ?? "",
                    Phone: rec.Phone ?? "",
                    Notes: rec.Notes ?? "",
                    Serials: rec.Serials ?? "",
                    RecoupSuites: rec.RecoupSuites,
                    VName: rec.VName ?? "",
                    VAddress1: rec.VAddress1 ?? "",
                    VAddress2: rec.VAddress2 ?? "",
                    VEmail: rec.VEmail ?? "",
                    VPhone: rec.VPhone ?? "",
                    VWeb: rec.VWeb ?? "",
                    VHidden: rec.VHidden
                );
                // Blocking here means the clinic exists and its id is set before any later step
                // runs.
                Global.Settings.ClinicID = API.AddClinic(clinic).GetAwaiter().GetResult();
                ImportedClinicName = rec.ClinicName ?? "";
                ImportedClinicAddress1 = rec.Address1 ?? "";
                ImportedClinicAddress2 = rec.Address2 ?? "";
                ImportedClinicRecoupSuites = rec.RecoupSuites;
                rowIndex++;
                if (progress is not null)
                {
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates one patient per row of patients.csv and records the returned Guid in patIDs under
    /// the legacy PatId. The Guid.Empty id in the DTO leaves the new id to the API. A row the API
    /// rejects is reported with its legacy id and skipped, so no later step can resolve that
    /// patient.
    /// </summary>
    void ConvertPatients(IProgress<double>? progress = null) {
        LogText("Converting Patients...");
        int totalRows = CountCsvRows(Path.Combine(tempDir, "patients.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "patients.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var pat = csv.GetRecord<Patients>()!;
                var dto = new RenbeNex.Application.Contracts.PatientDto(
                    Guid.Empty,
                    pat.LName ?? "",
                    pat.FName ?? "",
                    pat.UserId ?? "",
                    pat.Email ?? "",
                    pat.Listing ?? "",
                    pat.Frequency ?? "",
                    pat.Diagnosis ?? "",
                    pat.Symptoms ?? "",
                    pat.ReEvalFrequency,
                    pat.ReEvalDate,
                    pat.Doctor ?? "",
                    pat.Technician ?? "",
                    pat.CervicalScanStart ?? "",
                    pat.LastUpdate,
                    pat.Del);
                Guid apiPatId = Guid.Empty;
                try
                {
                    apiPatId = API.AddPatient(dto).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    ShowAlertAsync(pat.PatId.ToString(), ex.Message).Wait();
                }
                if (apiPatId != Guid.Empty)
                {
                    // Dictionary.Add throws on a repeated PatId, so the file must not list a
                    // patient twice; a throw here ends the whole conversion.
                    patIDs.Add(pat.PatId, apiPatId);
                }
                rowIndex++;
                if (progress is not null)
                {
                    // Reports about a hundred times per file at most. With 2,500 lines, interval
                    // is 25 and reports fall at rows 25, 50 and so on up to 2,500; with 40 lines,
                    // interval is 1 and every row reports. The rowIndex == totalRows test makes
                    // the last row report even when the count is not a multiple of interval.
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Column layout of clinics.csv, bound by position because the files carry no header row. The
    /// properties start as empty strings, but a NULL column still sets them to null.
    /// </summary>
    public class Clinics
    {
        [Index(0)] public long ClinicsId { get; set; }
        [Index(1)] public string ClinicName { get; set; } = string.Empty;
        [Index(2)] public string Address1 { get; set; } = string.Empty;
        [Index(3)] public string Address2 { get; set; } = string.Empty;
        [Index(4)] public string ExpireDate { get; set; } = string.Empty;
        [Index(5)] public string LastRecoupUpdate { get; set; } = string.Empty;
        [Index(6)] public string Email { get; set; } = string.Empty;
        [Index(7)] public string Phone { get; set; } = string.Empty;
        [Index(8)] public string Notes { get; set; } = string.Empty;
        [Index(9)] public string Serials { get; set; } = string.Empty;
        [Index(10)] public short RecoupSuites { get; set; }
        [Index(11)] public string VName { get; set; } = string.Empty;
        [Index(12)] public string VAddress1 { get; set; } = string.Empty;
        [Index(13)] public string VAddress2 { get; set; } = string.Empty;
        [Index(14)] public string VEmail { get; set; } = string.Empty;
        [Index(15)] public string VPhone { get; set; } = string.Empty;
        [Index(16)] public string VWeb { get; set; } = string.Empty;
        [Index(17)] public bool VHidden { get; set; }
    }

    /// <summary>
    /// Column layout of a user row, bound by position.
    /// </summary>
    public class Users
    {
        [Index(0)] public long UserId { get; set; }
        [Index(1)] public string UserName { get; set; } = string.Empty;
        [Index(2)] public int UserLevel { get; set; }
        [Index(3)] public long? ClinicsId { get; set; }
    }

    /// <summary>
    /// Column layout of patients.csv. LastUpdate sits at column 14 and CervicalScanStart at 15, the
    /// reverse of their order in the PatientDto built from them.
    /// </summary>
    public class Patients
    {
        [Index(0)] public long PatId { get; set; }
        [Index(1)] public long ClinicsId { get; set; }
        [Index(2)] public string LName { get; set; } = string.Empty;
        [Index(3)] public string FName { get; set; } = string.Empty;
        [Index(4)] public string UserId { get; set; } = string.Empty;
        [Index(5)] public string Email { get; set; } = string.Empty;
        [Index(6)] public string Listing { get; set; } = string.Empty;
        [Index(7)] public string Frequency { get; set; } = string.Empty;
        [Index(8)] public string Diagnosis { get; set; } = string.Empty;
        [Index(9)] public string Symptoms { get; set; } = string.Empty;
        [Index(10)] public int ReEvalFrequency { get; set; }
        [Index(11)] public DateOnly? ReEvalDate { get; set; }
        [Index(12)] public string Doctor { get; set; } = string.Empty;
        [Index(13)] public string Technician { get; set; } = string.Empty;
        [Index(14)] public DateTime LastUpdate { get; set; } = DateTime.MinValue;
        [Index(15)] public string CervicalScanStart { get; set; } = string.Empty;
        [Index(16)] public bool Del { get; set; }
        [Index(17)] public string CognitoSub { get; set; } = string.Empty;
    }

    /// <summary>
    /// Column layout of scans.csv: seventeen columns at positions 0 to 16, which is the count
    /// ConvertScans checks before reading a row.
    /// </summary>
    public class Scans
    {
        [Index(0)] public long ScanId { get; set; }
        [Index(1)] public long PatId { get; set; }
        [Index(2)] public string Comment { get; set; } = string.Empty;
        [Index(3)] public string UserComment { get; set; } = string.Empty;
        [Index(4)] public DateTime ScanDateTime { get; set; }
        [Index(5)] public float? Fossa { get; set; }
        [Index(6)] public float? BTT { get; set; }
        [Index(7)] public bool Pre { get; set; }
        [Index(8)] public bool Pat { get; set; }
        [Index(9)] public bool Composite { get; set; }
        [Index(10)] public string Listing { get; set; } = string.Empty;
        [Index(11)] public string Note { get; set; } = string.Empty;
        [Index(12)] public string ScanData { get; set; } = string.Empty;
        [Index(13)] public int Segmental { get; set; }
        [Index(14)] public long? ScannedBy { get; set; }
        [Index(15)] public long ScannerSerial { get; set; }
        [Index(16)] public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// A break row: Graph selects one of three lists in ConvertBreaks, and Loc is the value added
    /// to that list.
    /// </summary>
    public class Breaks
    {
        [Index(0)] public long BreakId { get; set; }
        [Index(1)] public long PatId { get; set; }
        [Index(2)] public double Loc { get; set; }
        [Index(3)] public int Graph { get; set; } = 3;
    }

    /// <summary>
    /// Reads all of scans.csv first, grouping DTOs by legacy patient id, then uploads each
    /// patient's scans in one SaveScans call. Progress is reported only in the upload phase and
    /// counts patients rather than rows, so the bar stays at 0 while the file is parsed.
    /// </summary>
    void ConvertScans(IProgress<double>? progress = null) {
        LogText("Converting Scans...");
        var scansByPat = new Dictionary<long, List<RenbeNex.Application.Contracts.ScanDto>>();
        using (var reader = FixNulls(Path.Combine(tempDir, "scans.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            // Unlike the clinic and patient steps, nullable float and long columns also accept
            // NULL here, so missing Fossa, BTT or ScannedBy values read as null.
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                // Rows with any other column count are skipped without notice.
                if (csv.ColumnCount == 17)
                {
                    var scan = csv.GetRecord<Scans>()!;
                    // Dates earlier than 1 January 1900 are raised to that date; later dates pass
                    // through unchanged.
                    if (scan.ScanDateTime < DateTime.Parse("1900-01-01")) scan.ScanDateTime = DateTime.Parse("1900-01-01");
                    var dto = new RenbeNex.Application.Contracts.ScanDto(
                        ScanId: Guid.Empty,
                        Comment: scan.Comment ?? "",
                        ScanDateTime: scan.ScanDateTime,
                        Fossa: scan.Fossa,
                        BTT: scan.BTT,
                        Pre: scan.Pre,
                        Pat: scan.Pat,
                        Composite: scan.Composite,
                        Listing: scan.Listing ?? "",
                        Note: scan.Note ?? "",
                        ScannedBy: userIDs.TryGetValue(scan.ScannedBy ?? 0, out Guid uid) ? uid : null,
                        Data: scan.ScanData,
                        Segmental: scan.Segmental,
                        ScannerSerial: scan.ScannerSerial,
                        UserComment: scan.UserComment ?? "",
                        IsDeleted: scan.IsDeleted);
                    // Lists keep file order, so each patient's scans are saved in the order they
                    // appear in the CSV.
                    if (!scansByPat.TryGetValue(scan.PatId, out var list))
                    {
                        list = new List<RenbeNex.Application.Contracts.ScanDto>();
                        scansByPat.Add(scan.PatId, list);
                    }
                    list.Add(dto);
                }
            }
        }
        int patTotal = scansByPat.Count;
        int patIndex = 0;
        foreach (var (patId, scans) in scansByPat)
        {
            // Scans for a patient with no patIDs entry are dropped.
            if (patIDs.TryGetValue(patId, out Guid apiPatId)) {
                try {
                    API.SaveScans(apiPatId, scans).GetAwaiter().GetResult();
                } catch (Exception ex) {
                    // The alert is not awaited, so a failed patient does not pause the loop and
                    // the next patient is saved at once.
                    _ = ShowAlertAsync(patId.ToString(), ex.Message);
                }
            }
            patIndex++;
            if (progress is not null)
            {
                // Uses the same throttling as the row-based steps, but counted over patients: 250
                // patients give an interval of 2.
                int interval = Math.Max(1, patTotal / 100);
                if (patIndex == patTotal || patIndex % interval == 0)
                {
                    progress.Report(patTotal > 0 ? (double)patIndex / patTotal : 1.0);
                }
            }
        }
    }

    /// <summary>
    /// Groups break locations by legacy patient into three float lists, one per Graph value, then
    /// saves each patient's lists with one SaveBreaks call. For rows (12, 4.5, 1), (12, 7.25, 1)
    /// and (12, 3, 0), patient 12 gets [[3], [4.5, 7.25], []]. Patients without a patIDs entry are
    /// skipped. An API failure is not caught here and ends the conversion.
    /// </summary>
    void ConvertBreaks(IProgress<double>? progress = null) {
        LogText("Converting Breaks...");
        var breaksByPat = new Dictionary<long, List<float>[]>();
        using (var reader = FixNulls(Path.Combine(tempDir, "breaks.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var rec = csv.GetRecord<Breaks>()!;
                // Only Graph values 0 to 2 index the array; rows with any other value are ignored.
                if (rec.Graph is >= 0 and <= 2)
                {
                    if (!breaksByPat.TryGetValue(rec.PatId, out var arr))
                    {
                        arr = [[], [], []];
                        breaksByPat.Add(rec.PatId, arr);
                    }
                    // Loc is read as a double and narrowed to float for the API.
                    arr[rec.Graph].Add((float)rec.Loc);
                }
            }
        }
        int total = breaksByPat.Count;
        int index = 0;
        foreach (var (patId, arr) in breaksByPat)
        {
            if (patIDs.TryGetValue(patId, out Guid apiPatId))
                API.SaveBreaks(apiPatId, arr).GetAwaiter().GetResult();
            index++;
            if (progress is not null)
            {
                int interval = Math.Max(1, total / 100);
                if (index == total || index % interval == 0)
                {
                    progress.Report(total > 0 ? (double)index / total : 1.0);
                }
            }
        }
    }

    public class Message
    {
        [Index(0)] public long MsgId { get; set; }
        [Index(1)] public long PatId { get; set; }
        [Index(2)] public long UserId { get; set; }
        [Index(3)] public bool Dir { get; set; }
        [Index(4)] public DateTime SentDateUtc { get; set; }
        [Index(5)] public string Title { get; set; } = string.Empty;
        [Index(6)] public DateTime? ReadDateUtc { get; set; }
        [Index(7)] public string Body { get; set; } = string.Empty;
        [Index(8)] public long? ScanId { get; set; }
    }

    /// <summary>
    /// Sends one message per row of messages.csv with a blocking SendMessage call. The patient is
    /// resolved through patIDs and an optional linked scan through scanIDs.
    /// </summary>
    void ConvertMessages(IProgress<double>? progress = null) {
        LogText("Converting Messages...");
        int totalRows = CountCsvRows(Path.Combine(tempDir, "messages.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "messages.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            // DateTime? is registered as well, so a NULL read date comes through as null instead
            // of failing to parse.
            csv.Context.TypeConverterOptionsCache.GetOptions<DateTime?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var msg = csv.GetRecord<Message>()!;
                // Backticks become double quotes, and each literal backslash-r-backslash-n
                // character sequence becomes a real CRLF. For example, the stored text Hi
                // `Al`\r\nBye turns into Hi "Al", a line break, then Bye.
                string body = msg.Body != null
                    ? msg.Body.Replace("`", "\"").Replace(@"\r\n", "\r\n")
                    : "";
                var dto = new RenbeNex.Application.Contracts.MessageDto(
                    MessageId: Guid.Empty,
                    PatId: patIDs[msg.PatId],
                    ToDoctor: msg.Dir,
                    SentDateTime: msg.SentDateUtc,
                    ReadDateTime: msg.ReadDateUtc,
                    PatName: "",
                    Subject: msg.Title ?? "",
                    Text: body,
                    ScanId: scanIDs.TryGetValue(msg.ScanId ?? 0, out Guid sid) ? sid : null
                );
                API.SendMessage(dto).GetAwaiter().GetResult();
                rowIndex++;
                if (progress is not null)
                {
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Column layout of notes.csv.
    /// </summary>
    public class Notes
    {
        [Index(0)] public long NoteId { get; set; }
        [Index(1)] public long PatId { get; set; }
        [Index(2)] public string Title { get; set; } = string.Empty;
        [Index(3)] public string Body { get; set; } = string.Empty;
        [Index(4)] public DateTime NoteDateTime { get; set; }
    }

    /// <summary>
    /// Adds one note per row of notes.csv through AddUpdateNote with the patient's API Guid; NoteId
    /// is null in every DTO. The body gets the same backtick and escaped line-break handling as
    /// message bodies. A patient missing from patIDs throws and ends the conversion.
    /// </summary>
    void ConvertNotes(IProgress<double>? progress = null) {
        LogText("Converting Notes...");
        int totalRows = CountCsvRows(Path.Combine(tempDir, "notes.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "notes.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var note = csv.GetRecord<Notes>()!;
                string body = note.Body != null
                    ? note.Body.Replace("`", "\"").Replace(@"\r\n", "\r\n")
                    : "";
                var dto = new RenbeNex.Application.Contracts.NoteDto(
                    NoteId: null,
                    NoteDateTime: note.NoteDateTime,
                    Title: note.Title ?? "",
                    Body: body
                );
                API.AddUpdateNote(dto, patIDs[note.PatId]).GetAwaiter().GetResult();
                rowIndex++;
                if (progress is not null)
                {
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Column layout of rom_c_p.csv; only RomPDId, RomGId and OrderNo reach the API.
    /// </summary>
    public class RomCP
    {
        [Index(0)] public long RomCPId { get; set; }
        [Index(1)] public long ClinicsId { get; set; }
        [Index(2)] public long RomPDId { get; set; }
        [Index(3)] public long RomGId { get; set; }
        [Index(4)] public int OrderNo { get; set; }
        [Index(5)] public DateTime LastUpdate { get; set; }
    }

    /// <summary>
    /// Collects every row of rom_c_p.csv into one list and sends it in a single SaveRomSettings
    /// call after the whole file is read, so a bad row stops the step before anything is sent.
    /// Legacy keys are translated through the constructor's tables, where only RomGId 1 and RomPDId
    /// 1 to 16 resolve. Progress jumps straight to 1.0 after the call.
    /// </summary>
    void ConvertROMCP(IProgress<double>? progress = null) {
        LogText("Converting ROM Settings...");
        var list = new List<RenbeNex.Application.Contracts.RomSettingsCP>();
        using (var reader = FixNulls(Path.Combine(tempDir, "rom_c_p.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var rec = csv.GetRecord<RomCP>()!;
                list.Add(new RenbeNex.Application.Contracts.RomSettingsCP(
                    RomPD: romPDIDs[rec.RomPDId],
                    RomG: romGIDs[rec.RomGId],
                    OrderNo: rec.OrderNo));
            }
        }
        API.SaveRomSettings(list).GetAwaiter().GetResult();
        progress?.Report(1.0);
    }

    /// <summary>
    /// Column layout of rom_p_r.csv: one procedure row per RomPRId, tied to a legacy patient.
    /// </summary>
    public class RomPR
    {
        [Index(0)] public long RomPRId { get; set; }
        [Index(1)] public long PatId { get; set; }
        [Index(2)] public long RomPDId { get; set; }
        [Index(3)] public long RomGId { get; set; }
        [Index(4)] public DateTime ProcedureDateTime { get; set; }
        [Index(5)] public string Comment { get; set; } = string.Empty;
    }

    /// <summary>
    /// Test result row of rom_t_r.csv, linked to its procedure by RomPRId. Part1a is required,
    /// while the other parts are nullable and accept NULL.
    /// </summary>
    public class RomTR
    {
        public long RomTRId { get; set; }
        public long RomTDId { get; set; }
        public long RomPRId { get; set; }
        public bool Tripple { get; set; }
        public float Part1a { get; set; }
        public float? Part2a { get; set; }
        public float? Part1b { get; set; }
        public float? Part2b { get; set; }
        public float? Part1c { get; set; }
        public float? Part2c { get; set; }
    }

    /// <summary>
    /// Works in two passes. The first loads all of rom_t_r.csv into memory, grouped by RomPRId,
    /// with RomTDId translated through romTDIDs (keys 1 to 38). The second reads rom_p_r.csv and
    /// attaches to each procedure the tests with the same RomPRId, then saves them in one
    /// SaveRomResults call under the patient's API Guid. Tests whose RomPRId matches no procedure
    /// row are never sent, and progress is reported only in the second pass.
    /// </summary>
    void ConvertROMPR(IProgress<double>? progress = null) {
        LogText("Converting ROM Data...");
        var _romTDByPR = new Dictionary<long, List<RenbeNex.Application.Contracts.RomTestDataDto>>();
        using (var reader = FixNulls(Path.Combine(tempDir, "rom_t_r.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var rec = csv.GetRecord<RomTR>()!;
                if (!_romTDByPR.TryGetValue(rec.RomPRId, out var list))
                {
                    list = new List<RenbeNex.Application.Contracts.RomTestDataDto>();
                    _romTDByPR.Add(rec.RomPRId, list);
                }
                list.Add(new RenbeNex.Application.Contracts.RomTestDataDto(
                    RomTD: romTDIDs[rec.RomTDId],
                    Tripple: rec.Tripple,
                    Part1a: rec.Part1a,
                    Part2a: rec.Part2a,
                    Part1b: rec.Part1b,
                    Part2b: rec.Part2b,
                    Part1c: rec.Part1c,
                    Part2c: rec.Part2c));
            }
        }
        int totalRows = CountCsvRows(Path.Combine(tempDir, "rom_p_r.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "rom_p_r.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            while (csv.Read())
            {
                var rec = csv.GetRecord<RomPR>()!;
                var pro = new RenbeNex.Application.Contracts.RomProcedureDataDto(
                    RomPD: romPDIDs[rec.RomPDId],
                    RomG: romGIDs[rec.RomGId],
                    ProcedureDateTime: rec.ProcedureDateTime,
                    Comment: rec.Comment ?? "");
                // A procedure with no test rows is still saved, with an empty list.
                var tests = _romTDByPR.TryGetValue(rec.RomPRId, out var testsForPR)
                    ? testsForPR
                    : new List<RenbeNex.Application.Contracts.RomTestDataDto>();
                var dto = new RenbeNex.Application.Contracts.RomSaveResultsDto(pro, tests);
                // Every procedure's patient must be in patIDs; a missing one throws and ends the
                // conversion.
                API.SaveRomResults(dto, patIDs[rec.PatId]).GetAwaiter().GetResult();
                rowIndex++;
                if (progress is not null)
                {
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the first row of settings.csv, serializes the whole record to JSON and saves it
    /// together with the clinic name, address lines and recoup suites that ConvertClinics stored.
    /// Only one row is used; any later rows are ignored.
    /// </summary>
    void ConvertSettings(IProgress<double>? progress = null) {
        LogText("Converting Settings...");
        int totalRows = CountCsvRows(Path.Combine(tempDir, "settings.csv"));
        int rowIndex = 0;
        using (var reader = FixNulls(Path.Combine(tempDir, "settings.csv")))
        using (var csv = new CsvReader(reader, config))
        {
            csv.Context.TypeConverterOptionsCache.GetOptions<string>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<float?>().NullValues.Add("NULL");
            csv.Context.TypeConverterOptionsCache.GetOptions<long?>().NullValues.Add("NULL");
            if (csv.Read())
            {
                var rec = csv.GetRecord<Settings>()!;
                // System.Text.Json with default options writes every public property under its
                // declared name, so adding or renaming a Settings property changes the JSON that
                // is sent.
                var settingsJson = JsonSerializer.Serialize(rec);
                var dto = new RenbeNex.Application.Contracts.SettingsDto(
                    RecoupSuites: ImportedClinicRecoupSuites,
                    ClinicName: ImportedClinicName,
                    Address1: ImportedClinicAddress1,
                    Address2: ImportedClinicAddress2,
                    JSON: settingsJson);
                API.SaveSettingsAsync(dto).GetAwaiter().GetResult();
                rowIndex++;
                if (progress is not null)
                {
                    int interval = Math.Max(1, totalRows / 100);
                    if (rowIndex == totalRows || rowIndex % interval == 0)
                    {
                        progress.Report(totalRows > 0 ? (double)rowIndex / totalRows : 1.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Column layout of settings.csv: 120 columns bound by positions 0 to 119. The initializers
    /// give the values a new object holds before the row's columns are read into it.
    /// </summary>
    public class Settings
    {
        [Index(0)] public long SettingId { get; set; }
        [Index(1)] public long UserId { get; set; }
        [Index(2)] public int ColorPattern { get; set; } = 0xFF0000;
        [Index(3)] public int ColorPre { get; set; } = 0xFFFF00;
        [Index(4)] public int ColorPost { get; set; } = 0x00FF00;
        [Index(5)] public int ColorPreWhenPost { get; set; } = 0x0F8000;
        [Index(6)] public float LineGraphWidth { get; set; } = 3.0f;
        [Index(7)] public float LineGraphWidthPrint { get; set; } = 3.0f;
        [Index(8)] public int ColorOverlay0 { get; set; } = 0x0080C0;
        [Index(9)] public int ColorOverlay1 { get; set; } = 0x008080;
        [Index(10)] public int ColorOverlay2 { get; set; } = 0x00FFFF;
        [Index(11)] public int ColorOverlay3 { get; set; } = 0x00FF00;
        [Index(12)] public int ColorOverlay4 { get; set; } = 0xFF00FF;
        [Index(13)] public int ColorOverlay5 { get; set; } = 0xFF8000;
        [Index(14)] public int ColorOverlay6 { get; set; } = 0x8080FF;
        [Index(15)] public int ColorOverlay7 { get; set; } = 0x0000FF;
        [Index(16)] public int ColorOverlay8 { get; set; } = 0xFF0080;
        [Index(17)] public int ColorOverlay9 { get; set; } = 0x808000;
        [Index(18)] public int ColorOverlay0Print { get; set; } = 0x0080C0;
        [Index(19)] public int ColorOverlay1Print { get; set; } = 0x008080;
        [Index(20)] public int ColorOverlay2Print { get; set; } = 0x00FFFF;
        [Index(21)] public int ColorOverlay3Print { get; set; } = 0x00FF00;
        [Index(22)] public int ColorOverlay4Print { get; set; } = 0xFF00FF;
        [Index(23)] public int ColorOverlay5Print { get; set; } = 0xFF8000;
        [Index(24)] public int ColorOverlay6Print { get; set; } = 0x8080FF;
        [Index(25)] public int ColorOverlay7Print { get; set; } = 0x0000FF;
        [Index(26)] public int ColorOverlay8Print { get; set; } = 0xFF0080;
        [Index(27)] public int ColorOverlay9Print { get; set; } = 0x808000;
        [Index(28)] public bool PiercePattern { get; set; }
        [Index(29)] public bool DTLines { get; set; }
        [Index(30)] public int ScansToShow { get; set; } = 10;
        [Index(31)] public int RecoupCheckInterval { get; set; } = 60;
        [Index(32)] public int ColorDeltaDTCold0 { get; set; } = 0xFF;
        [Index(33)] public int ColorDeltaDTCold1 { get; set; } = 0xFF;
        [Index(34)] public int ColorDeltaDTCold2 { get; set; } = 0xFF;
        [Index(35)] public int ColorDeltaDTCold3 { get; set; } = 0xFF;
        [Index(36)] public int ColorDeltaDTCold4 { get; set; } = 0xFF;
        [Index(37)] public int ColorDeltaDTHot0 { get; set; } = 0xFF0000;
        [Index(38)] public int ColorDeltaDTHot1 { get; set; } = 0xFF0000;
        [Index(39)] public int ColorDeltaDTHot2 { get; set; } = 0xFF0000;
        [Index(40)] public int ColorDeltaDTHot3 { get; set; } = 0xFF0000;
        [Index(41)] public int ColorDeltaDTHot4 { get; set; } = 0xFF0000;
        [Index(42)] public float LevelDeltaDTCold1 { get; set; } = 0.2f;
        [Index(43)] public float LevelDeltaDTCold2 { get; set; } = 0.4f;
        [Index(44)] public float LevelDeltaDTCold3 { get; set; } = 0.6f;
        [Index(45)] public float LevelDeltaDTCold4 { get; set; } = 0.8f;
        [Index(46)] public float LevelDeltaDTHot1 { get; set; } = 0.2f;
        [Index(47)] public float LevelDeltaDTHot2 { get; set; } = 0.4f;
        [Index(48)] public float LevelDeltaDTHot3 { get; set; } = 0.6f;
        [Index(49)] public float LevelDeltaDTHot4 { get; set; } = 0.8f;
        [Index(50)] public bool DeltaDT { get; set; }
        [Index(51)] public bool DeltaDTLines { get; set; }
        [Index(52)] public int ColorBarGraphDeltaNormal { get; set; } = 0x00FF00;
        [Index(53)] public int ColorBarGraphDeltaMild { get; set; } = 0xFFFF00;
        [Index(54)] public int ColorBarGraphDeltaModerate { get; set; } = 0xFF8000;
        [Index(55)] public int ColorBarGraphDeltaSevere { get; set; } = 0xFF0000;
        [Index(56)] public int ColorBarGraphDT { get; set; } = 0x0000FF;
        [Index(57)] public int SaveMode { get; set; }
        [Index(58)] public bool HomeScreenLines { get; set; } = true;
        [Index(59)] public int ColorBreakLines { get; set; } = 0xFFFFFF;
        [Index(60)] public bool Sound { get; set; } = true;
        [Index(61)] public int ColorPatternPrint { get; set; } = 0xFF0000;
        [Index(62)] public int ColorPrePrint { get; set; } = 0xFFFF00;
        [Index(63)] public int ColorPostPrint { get; set; } = 0x00FF00;
        [Index(64)] public int ColorPreWhenPostPrint { get; set; } = 0x0F8000;
        [Index(65)] public string WordBarGraphNormal { get; set; } = "Normal";
        [Index(66)] public string WordBarGraphMild { get; set; } = "Mild";
        [Index(67)] public string WordBarGraphModerate { get; set; } = "Moderate";
        [Index(68)] public string WordBarGraphSevere { get; set; } = "Severe";
        [Index(69)] public string WordBarGraphDelta { get; set; } = "DELTA-T";
        [Index(70)] public string WordBarGraphDT { get; set; } = "DT";
        [Index(71)] public bool RecoupInitials { get; set; }
        [Index(72)] public bool RecoupIds { get; set; }
        [Index(73)] public bool Show00Bars { get; set; }
        [Index(74)] public bool CenterBarGraph { get; set; } = true;
        [Index(75)] public bool EnglishUnits { get; set; }
        [Index(76)] public string DisplayName { get; set; } = string.Empty;
        [Index(77)] public int RecoupTime1 { get; set; } = 15;
        [Index(78)] public int RecoupTime2 { get; set; } = 20;
        [Index(79)] public int RecoupTime3 { get; set; } = 30;
        [Index(80)] public int RecoupTime4 { get; set; } = 45;
        [Index(81)] public bool ScanNCM { get; set; } = true;
        [Index(82)] public bool ScanChart { get; set; } = true;
        [Index(83)] public bool DoubleEscape { get; set; }
        [Index(84)] public string RecoupSortColumn { get; set; } = "recordId";
        [Index(85)] public int RecoupSortOrder { get; set; }
        [Index(86)] public bool FirstNameSearch { get; set; }
        [Index(87)] public bool ScanSideBySide { get; set; }
        [Index(88)] public bool DistanceOnScan { get; set; }
        [Index(89)] public int ColorComposite { get; set; } = 0xFF8000;
        [Index(90)] public int ColorCompositePrint { get; set; } = 0xFF8000;
        [Index(91)] public bool ClipOnOverlay { get; set; } = true;
        [Index(92)] public int ColorNormal { get; set; } = 0xF000F0;
        [Index(93)] public int ColorNormalPrint { get; set; } = 0xF000F0;
        [Index(94)] public bool YoungbloodArea { get; set; }
        [Index(95)] public bool ScanStats { get; set; }
        [Index(96)] public bool ShowStats { get; set; } = true;
        [Index(97)] public int StatType { get; set; }
        [Index(98)] public decimal? Relative1 { get; set; } = 0.01000M;
        [Index(99)] public decimal? Relative0 { get; set; } = 0.10000M;
        [Index(100)] public bool? NCMTones { get; set; } = false;
        [Index(101)] public bool NCMPeakHold { get; set; }
        [Index(102)] public string EmailServer { get; set; } = string.Empty;
        [Index(103)] public int EmailPort { get; set; }
        [Index(104)] public string EmailUserName { get; set; } = string.Empty;
        [Index(105)] public string EmailPassword { get; set; } = string.Empty;
        [Index(106)] public int EmailDefault { get; set; }
        [Index(107)] public string EmailBody { get; set; } = string.Empty;
        [Index(108)] public string EmailSubject { get; set; } = "Ralmetra Report";
        [Index(109)] public bool AutoFossa { get; set; }
        [Index(110)] public long? LogoId { get; set; }
        [Index(111)] public float HighlightLow { get; set; } = 33.0f;
        [Index(112)] public float HighlightHigh { get; set; } = 35.0f;
        [Index(113)] public float DTMin { get; set; } = 30.0f;
        [Index(114)] public float DTMax { get; set; } = 38.0f;
        [Index(115)] public int HomeScreenView { get; set; }
        [Index(116)] public int HomeScreenColumns { get; set; } = 5;
        [Index(117)] public int HomeScreenRows { get; set; } = 2;
        [Index(118)] public int PrintHistoryColumns { get; set; } = 5;
        [Index(119)] public int PrintHistoryRows { get; set; } = 2;
    }

    /// <summary>
    /// Logs a timestamped line and returns the message unchanged, so callers can chain it into a
    /// caption. The UI update is posted with BeginInvokeOnMainThread, which lets the Convert steps
    /// call this from the background thread; the call does not wait for the update to happen.
    /// </summary>
    string LogText(string message) {
        var line = $"{DateTime.Now} - {message}{Environment.NewLine}";
        MainThread.BeginInvokeOnMainThread(() => {
            StatusLabel.Text = message;
            TbStatus.Text += line;
            // Moving the cursor to the end keeps the newest line in view.
            TbStatus.CursorPosition = TbStatus.Text.Length;
        });
        return message;
    }

}
