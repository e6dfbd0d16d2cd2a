/*
 * Wraps the application's REST API in typed async methods, one per endpoint, built on Flurl. Each
 * endpoint call except the media download goes through CreateRequest. CreateRequest blocks calls
 * in Screening mode, gets a bearer token when none is held and joins the path segments onto the
 * base URL. Reads and deletes make a single attempt and turn a FlurlHttpException into a plain
 * Exception carrying the status code and response body. Most writes go through PostWithRetryAsync,
 * which rebuilds and resends the request before wrapping the final failure the same way. The
 * clinic migration calls share one cookie jar, so StartMigrateClinicAsync has to run before a
 * status poll can carry its cookies.
 */
using Flurl;
using Flurl.Http;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenbeNex.Application.Contracts;

namespace PelriVan
{
    /// <summary>
    /// An instance holds two pieces of state: the base URL read when it is built, and the migration
    /// cookie jar. Each other call builds a new request, and no other data is kept between calls.
    /// </summary>
    public class APIClient
    {
        // Lets NaN / ±Infinity doubles be written as named literals, so a
        // single stray non-finite value can never make the serializer abort
        // a scan upload.
        private static readonly Flurl.Http.Configuration.DefaultJsonSerializer _nanTolerantJsonSerializer =
            new Flurl.Http.Configuration.DefaultJsonSerializer(new JsonSerializerOptions
            {
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            });

        /// <summary>
        /// Read once in the constructor, so changing the environment variable later has no effect
        /// on an existing instance.
        /// </summary>
        readonly string _baseUrl;

        /// <summary>
        /// The ?? only replaces a missing variable. If the variable is set but empty, that empty
        /// value is used as the base as it is.
        /// </summary>
        public APIClient()
        {
            // PELRIVAN_API_URL points the client at another server; the default is the service.
            _baseUrl = Environment.GetEnvironmentVariable("PELRIVAN_API_URL") ?? "https://cloud-service.example/api/v1";
        }

        /// <summary>
        /// Shared starting point for every authenticated endpoint. The segments are appended in
        /// order, so ("Maintenance/database/migrate-clinic/status", jobId) puts the job id after
        /// the status path.
        /// </summary>
        private Flurl.Http.IFlurlRequest CreateRequest(params object[] segments)
        {
            // Checked before the token step, so no sign-in refresh runs while Screening mode is
            // on.
            if (Global.Screening)
                throw new Exception("Internet in Screening mode");

            // Refresh the bearer token if the access token is missing.
            if (Auth0Session.AccessToken == null &&
                !System.Threading.Tasks.Task.Run(() => Auth0Session.RefreshAsync()).GetAwaiter().GetResult())
                throw new Exception("Not signed in. Please sign in again.");

            // Reads Auth0Session.AccessToken after the refresh has run, so the header carries the
            // refreshed token. Only a null token triggers a refresh; a non-null token is attached
            // without any check of its expiry.
            return _baseUrl.AppendPathSegments(segments)
                .WithOAuthBearerToken(Auth0Session.AccessToken)
                .WithHeader("Accept", "application/json");
        }

        // Variant for anonymous endpoints (no Authorization header). Same
        // Accept-header shape as CreateRequest.
        private Flurl.Http.IFlurlRequest CreateAnonRequest(params object[] segments)
        {
            // Applies the same Screening guard as CreateRequest but skips the token step entirely,
            // so it works with no signed-in session.
            if (Global.Screening)
                throw new Exception("Internet in Screening mode");

            return _baseUrl.AppendPathSegments(segments)
                .WithHeader("Accept", "application/json");
        }

        /// <summary>
        /// Counts every attempt, including the first. With 3, a request is sent at most three
        /// times, which means at most two retries.
        /// </summary>
        private const int PostRetryAttempts = 3;

        /// <summary>
        /// Runs the action until it succeeds or the attempts run out. The action is a factory, so
        /// each attempt builds and sends a fresh request. Every FlurlHttpException except a timeout
        /// is retried, whatever its status, including 4xx replies. A timeout and any other exception
        /// type escape on the first attempt.
        /// </summary>
        private static async Task<T> PostWithRetryAsync<T>(Func<Task<T>> action)
        {
            // Starts at 1 so the exception filter and the back-off delay can both use it as the
            // number of the attempt that just failed.
            int attempt = 1;

            // Exits only through the return or a throw. The filter stops retrying at the third
            // attempt, so the loop cannot run forever.
            while (true)
            {
                try
                {
                    // The factory is invoked again on each pass. Because of that, CreateRequest
                    // runs each time, so a retry repeats the Screening and token checks. An
                    // exception those checks throw is not a FlurlHttpException, so it escapes
                    // unwrapped.
                    return await action().ConfigureAwait(false);
                }
                catch (FlurlHttpException ex) when (attempt < PostRetryAttempts && ex is not FlurlHttpTimeoutException)
                {
                    // Linear back-off: 250 ms after the first failure and 500 ms after the second.
                    // The catch swallows the exception, and the loop then moves on to attempt++
                    // below.
                    await Task.Delay(250 * attempt).ConfigureAwait(false);
                }
                catch (FlurlHttpException ex)
                {
                    // Reached by the third failure or by a timeout on any attempt, because the
                    // filter above rejects both. If no response arrived, the body comes back empty
                    // and the message shows an empty status.
                    var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                    throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
                }

                // Only runs after a swallowed failure. Trace: attempt 1 fails → wait 250 ms →
                // attempt 2 fails → wait 500 ms → attempt 3 fails → the filter's 3 < 3 is false →
                // wrapped exception.
                attempt++;
            }
        }

        /// <summary>
        /// All of the plain read methods follow this pattern: a single GET with no retry, and any
        /// HTTP failure is rethrown as Exception("API Error (status): body") with the Flurl
        /// exception as the inner exception.
        /// </summary>
        public async Task<UserDetailsDto> GetUserAsync()
        {
            try
            {
                return await CreateRequest("Users").GetJsonAsync<UserDetailsDto>().ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<SettingsDto> GetSettingsAsync()
        {
            try
            {
                return await CreateRequest("Settings").GetJsonAsync<SettingsDto>().ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The lambda returns true only once the POST completes. Any failure surfaces as an
        /// exception, so this never returns false.
        /// </summary>
        public async Task<bool> SaveSettingsAsync(SettingsDto Settings)
        {
            return await PostWithRetryAsync(async () =>
            {
                await CreateRequest("Settings")
                    .PostJsonAsync(Settings)
                    .ConfigureAwait(false);

                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the response as raw text rather than JSON, so the server's body is returned
        /// exactly as sent.
        /// </summary>
        public async Task<string> GetRomVersion()
        {
            try
            {
                string romver = await CreateRequest("Settings/romversion")
                    .GetStringAsync()
                    .ConfigureAwait(false);
                // Gives callers an empty string instead of null when no text comes back.
                return romver ?? "";
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<RomSettingsDto> GetRomSettings()
        {
            try
            {
                RomSettingsDto proc = await CreateRequest("Settings/romsettings")
                    .GetJsonAsync<RomSettingsDto>()
                    .ConfigureAwait(false);
                return proc;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Same request shape as GetSyncRomResults below; the two differ only in the endpoint path.
        /// </summary>
        public async Task<List<RomResultsDto>> GetRomResults(Guid PatId)
        {
            try
            {
                List<RomResultsDto> romres = await CreateRequest("Rom")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<RomResultsDto>>()
                    .ConfigureAwait(false);
                return romres;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<RomResultsDto>> GetSyncRomResults(Guid PatId)
        {
            try
            {
                List<RomResultsDto> romres = await CreateRequest("Sync/rom")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<RomResultsDto>>()
                    .ConfigureAwait(false);
                return romres;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// A single result set, posted with PatId in the query string. The server's reply is read
        /// as a JSON Guid.
        /// </summary>
        public async Task<Guid> SaveRomResults(RomSaveResultsDto resultsDto, Guid PatId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Rom")
                .SetQueryParam("PatId", PatId)
                .SendJsonAsync(HttpMethod.Post, resultsDto)
                .ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Overload for several result sets. The reply is read as plain text rather than JSON.
        /// </summary>
        public async Task<bool> SaveRomResults(List<RomSaveResultsDto> resultsDto, Guid PatId)
        {
            return await PostWithRetryAsync(async () =>
            {
                // Guid.Parse checks that the reply is a Guid, and the parsed value is then
                // dropped. If the text is not a valid Guid, a FormatException is thrown; it is not
                // a FlurlHttpException, so it is not retried or wrapped.
                Guid.Parse(await CreateRequest("Rom/multi")
                    .SetQueryParam("PatId", PatId)
                    .SendJsonAsync(HttpMethod.Post, resultsDto)
                    .ReceiveString()
                    .ConfigureAwait(false));

                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the list and returns whatever boolean the server sends back, so false here is the
        /// server's answer, not a transport failure.
        /// </summary>
        public async Task<bool> SaveRomSettings(List<RomSettingsCP> proceduresDto)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Settings/romsettings")
                .PostJsonAsync(proceduresDto)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the search object as a JSON body on a GET request rather than as query parameters.
        /// </summary>
        public async Task<Guid> GetPatientExists(PatientSearchDto search)
        {
            try
            {
                // Returns the Guid the server sends back, read as JSON.
                Guid guid = await CreateRequest("Patients/exists")
                    .SendJsonAsync(HttpMethod.Get, search)
                    .ReceiveJson<Guid>()
                    .ConfigureAwait(false);
                return guid;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The string is serialized as a JSON string literal and sent in the body of a GET. For
        /// example, smith goes out as "smith" with the quotes.
        /// </summary>
        public async Task<List<PatientSearchResultDto>> GetPatients(string search)
        {
            try
            {
                List<PatientSearchResultDto> results = await CreateRequest("Patients")
                    .SendJsonAsync(HttpMethod.Get, search)
                    .ReceiveJson<List<PatientSearchResultDto>>()
                    .ConfigureAwait(false);
                return results;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Paginated patient list using the lightweight PatientSearchPage
        /// DTO. Callers can scroll by increasing 'skip' to fetch the next
        /// page of 'take' rows.
        ///
        /// excludePatId — when set to a non-empty id, it is passed to the
        /// server so that row can be left out of the page.
        /// </summary>
        public async Task<PatientSearchPageDto> GetPatientsPage(string search, int skip, int take, Guid? excludePatId = null)
        {
            // The request is built inside the try, so a FlurlHttpException from sending it is
            // wrapped like in the other read methods.
            try
            {
                // skip and take are sent exactly as passed, with no range check. Negative or zero
                // values are left for the server to handle.
                var req = CreateRequest("Patients/page")
                    .SetQueryParam("skip", skip)
                    .SetQueryParam("take", take);

                // Guid.Empty counts the same as no value. For example, excludePatId = Guid.Empty
                // adds no query parameter.
                if (excludePatId.HasValue && excludePatId.Value != Guid.Empty)
                    req = req.SetQueryParam("excludePatId", excludePatId.Value);

                // Like GetPatients, the search text goes in a JSON body on a GET, while paging
                // values travel in the query string.
                return await req
                    .SendJsonAsync(HttpMethod.Get, search)
                    .ReceiveJson<PatientSearchPageDto>()
                    .ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<PatientSearchResultDto>> GetDeletedPatients()
        {
            try
            {
                List<PatientSearchResultDto> results = await CreateRequest("Patients/deleted")
                    .GetJsonAsync<List<PatientSearchResultDto>>()
                    .ConfigureAwait(false);
                return results;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Posts to the same path that GetDeletedPatients reads from, with the patient id in the
        /// query string.
        /// </summary>
        public async Task<bool> UnDeletedPatient(Guid PatId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients/deleted")
                .SetQueryParam("PatId", PatId)
                .PostAsync()
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// An overload of GetPatients that sends the structured search object to the fullname
        /// endpoint instead of plain text.
        /// </summary>
        public async Task<List<PatientSearchResultDto>> GetPatients(PatientSearchDto search)
        {
            try
            {
                List<PatientSearchResultDto> results = await CreateRequest("Patients/fullname")
                    .SendJsonAsync(HttpMethod.Get, search)
                    .ReceiveJson<List<PatientSearchResultDto>>()
                    .ConfigureAwait(false);
                return results;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<PatientLoadDto> LoadPatient(Guid PatId)
        {
            try
            {
                PatientLoadDto load = await CreateRequest("Patients/patient")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<PatientLoadDto>()
                    .ConfigureAwait(false);
                return load;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Retried as a whole. If a reply is lost after the server has handled the request, the
        /// resend posts the same patient again.
        /// </summary>
        public async Task<Guid> AddPatient(PatientDto patient)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients")
                .SendJsonAsync(HttpMethod.Post, patient)
                .ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Imports a patient from a PatientImportDto. Returns the new
        /// server-owned PatId.
        /// </summary>
        public async Task<Guid> ImportPatient(PatientImportDto import)
        {
            // Same retry behaviour as AddPatient: each attempt posts the full import again and
            // reads back a Guid.
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients/import")
                .SendJsonAsync(HttpMethod.Post, import)
                .ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        public async Task<bool> UpdatePatient(PatientDto patient)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients/update")
                .SendJsonAsync(HttpMethod.Post, patient)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Both values go in the query string, so the email is URL-encoded by Flurl rather than
        /// sent in a body.
        /// </summary>
        public async Task<bool> UpdatePatientEmail(Guid PatId, string Email)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients/email")
                .SetQueryParam("PatId", PatId)
                .SetQueryParam("Email", Email)
                .PostAsync().ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// PatId is nullable and is passed to SetQueryParam unchanged, along with the scan id and
        /// the flag.
        /// </summary>
        public async Task<bool> SetPattern(Guid? PatId, Guid ScanId, bool Pat)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/pattern")
                .SetQueryParam("PatId", PatId)
                .SetQueryParam("ScanId", ScanId)
                .SetQueryParam("Pat", Pat)
                .PostAsync().ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes make a single attempt: unlike the posting methods, a failure is wrapped once and
        /// not retried.
        /// </summary>
        public async Task<bool> DeleteScan(Guid PatId, Guid ScanId)
        {
            try
            {
                bool del = await CreateRequest("Scans")
                    .SetQueryParam("PatId", PatId)
                    .SetQueryParam("ScanId", ScanId)
                    .DeleteAsync()
                    .ReceiveJson<bool>()
                    .ConfigureAwait(false);
                return del;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Only the target patient and the scan are sent, both in the query string.
        /// </summary>
        public async Task<bool> MoveScan(Guid NewPatId, Guid ScanId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/move")
                .SetQueryParam("NewPatId", NewPatId)
                .SetQueryParam("ScanId", ScanId)
                .PostAsync().ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Each array element is its own list of floats, and the whole jagged structure is
        /// serialized as nested JSON arrays.
        /// </summary>
        public async Task<bool> SaveBreaks(Guid PatId, List<float>[] breaks)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Breaks")
                .SetQueryParam("PatId", PatId)
                .SendJsonAsync(HttpMethod.Post, breaks)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads back the same array-of-lists shape that SaveBreaks writes.
        /// </summary>
        public async Task<List<float>[]> GetBreaks(Guid PatId)
        {
            try
            {
                List<float>[] breaks = await CreateRequest("Breaks")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<float>[]>()
                    .ConfigureAwait(false);
                return breaks;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<float>[]> GetSyncBreaks(Guid PatId)
        {
            try
            {
                List<float>[] breaks = await CreateRequest("Sync/breaks")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<float>[]>()
                    .ConfigureAwait(false);
                return breaks;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Each attempt sets the NaN-tolerant serializer on its own new request. Without it, a
        /// non-finite value anywhere in the scans would make serialization fail.
        /// </summary>
        public async Task<bool> SaveScans(Guid PatId, List<ScanDto> scans)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/multi")
                .SetQueryParam("PatId", PatId)
                .WithSettings(s => s.JsonSerializer = _nanTolerantJsonSerializer)
                .SendJsonAsync(HttpMethod.Post, scans)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the integer the server sends back for the posted rows.
        /// </summary>
        public async Task<int> ImportAuditLogs(IReadOnlyCollection<AuditLogImportDto> rows)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Audit/import")
                    .SendJsonAsync(HttpMethod.Post, rows)
                    .ReceiveJson<int>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Same serializer override as SaveScans, for a single scan. The reply is read as the Guid
        /// the server returns.
        /// </summary>
        public async Task<Guid> SaveScan(Guid PatId, ScanDto scan)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans")
                .SetQueryParam("PatId", PatId)
                .WithSettings(s => s.JsonSerializer = _nanTolerantJsonSerializer)
                .SendJsonAsync(HttpMethod.Post, scan)
                .ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// LastUpdate goes in the query string and is formatted by Flurl.
        /// </summary>
        public async Task<List<PatientDto>> GetSyncPatients(DateTime LastUpdate)
        {
            try
            {
                List<PatientDto> patients = await CreateRequest("Sync/patients")
                    .SetQueryParam("LastUpdate", LastUpdate)
                    .GetJsonAsync<List<PatientDto>>()
                    .ConfigureAwait(false);
                return patients;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// A POST with no body; the server's boolean answer is returned as it is.
        /// </summary>
        public async Task<bool> RefreshSyncPatients()
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Sync/patients")
                .PostAsync()
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        public async Task<List<ScanDto>> GetScans(Guid PatId)
        {
            try
            {
                List<ScanDto> scans = await CreateRequest("Scans")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<ScanDto>>()
                    .ConfigureAwait(false);
                return scans;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Same request shape as GetScans; the two differ only in the endpoint path.
        /// </summary>
        public async Task<List<ScanDto>> GetSyncScans(Guid PatId)
        {
            try
            {
                List<ScanDto> scans = await CreateRequest("Sync/scans")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<ScanDto>>()
                    .ConfigureAwait(false);
                return scans;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<ScanMetaDto>> GetDeletedScans(Guid PatId)
        {
            try
            {
                List<ScanMetaDto> scans = await CreateRequest("Scans/deleted")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<ScanMetaDto>>()
                    .ConfigureAwait(false);
                return scans;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Keyed by ScanId alone, unlike GetDeletedScans, which takes the patient id.
        /// </summary>
        public async Task<bool> UnDeletedScan(Guid ScanId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/deleted")
                .SetQueryParam("ScanId", ScanId)
                .PostAsync()
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        public async Task<ScanDto> Get1Scan(Guid ScanId)
        {
            try
            {
                ScanDto scan = await CreateRequest("Scans/get1")
                    .SetQueryParam("ScanId", ScanId)
                    .GetJsonAsync<ScanDto>()
                    .ConfigureAwait(false);
                return scan;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The only read that does not always throw on a failed request: a failure with no HTTP
        /// status is turned into a value instead.
        /// </summary>
        public async Task<DateTime> GetRecoupUpdate(int SuiteSet)
        {
            try
            {
                DateTime update = await CreateRequest("Recoup/update")
                    .SetQueryParam("SuiteSet", SuiteSet)
                    .GetJsonAsync<DateTime>()
                    .ConfigureAwait(false);
                return update;
            }
            catch (FlurlHttpException ex) when (ex.StatusCode is null)
            {
                // A null StatusCode means no HTTP response was received, so default(DateTime),
                // which is DateTime.MinValue, is returned. Failures that do carry a status still
                // go to the catch below and throw.
                return default(DateTime);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<RecoupDto>> GetRecoups(int SuiteSet)
        {
            try
            {
                List<RecoupDto> recoups = await CreateRequest("Recoup")
                    .SetQueryParam("SuiteSet", SuiteSet)
                    .GetJsonAsync<List<RecoupDto>>()
                    .ConfigureAwait(false);
                return recoups;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// RecoupIdx is sent under the query name SuiteSet, next to the nullable PatId.
        /// </summary>
        public async Task<bool> ClearRecoup(Guid? PatId, int RecoupIdx)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Recoup/clear")
                .SetQueryParam("PatId", PatId)
                .SetQueryParam("SuiteSet", RecoupIdx)
                .PostAsync().ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        public async Task<RecoupDto> GetRecoupPatient(Guid PatId)
        {
            try
            {
                return await CreateRequest("Recoup/patient")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<RecoupDto>()
                    .ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The suite set goes in the query string and the recoup record goes in the JSON body.
        /// </summary>
        public async Task<bool> SetRecoup(RecoupDto Recoup, int SuiteSet)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Recoup")
                .SetQueryParam("SuiteSet", SuiteSet)
                .PostJsonAsync(Recoup)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// The reply is parsed as a JSON string, so the server has to return a quoted value.
        /// </summary>
        public async Task<string> GetClinicName(Guid PatId)
        {
            try
            {
                string name = await CreateRequest("Clinics/name")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<string>()
                    .ConfigureAwait(false);
                return name;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<bool> ScanUpdate(ScanUpdateDto scan)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/update")
                .SendJsonAsync(HttpMethod.Post, scan)
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// ScanId defaults to null and is passed to SetQueryParam as it is. The reply is read as a
        /// Guid.
        /// </summary>
        public async Task<Guid> TogglePrePost(Guid PatId, Guid? ScanId = null)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Scans/toggleprepost")
                .SetQueryParam("PatId", PatId)
                .SetQueryParam("ScanId", ScanId)
                .PostAsync().ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// The method's Serial argument is sent under the query name ScannerSerial.
        /// </summary>
        public async Task<CalibrationDto> GetCalibration(long Serial)
        {
            try
            {
                CalibrationDto cals = await CreateRequest("Calibration")
                    .SetQueryParam("ScannerSerial", Serial)
                    .GetJsonAsync<CalibrationDto>()
                    .ConfigureAwait(false);
                return cals;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The whole ImageDto, including its content, is posted again on each retry attempt.
        /// </summary>
        public async Task<Guid> SaveImage(ImageDto Image)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Images")
                .PostJsonAsync(Image)
                .ReceiveJson<Guid>()
            ).ConfigureAwait(false);
        }

        public async Task<bool> DeleteImage(Guid ImageId)
        {
            try
            {
                bool del = await CreateRequest("Images")
                    .SetQueryParam("ImageId", ImageId)
                    .DeleteAsync()
                    .ReceiveJson<bool>()
                    .ConfigureAwait(false);
                return del;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<ImageDto>> GetImages(Guid PatId)
        {
            try
            {
                List<ImageDto> images = await CreateRequest("Images")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<ImageDto>>()
                    .ConfigureAwait(false);
                return images;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Read as JSON. The serializer decodes a base64 JSON string into the byte array.
        /// </summary>
        public async Task<byte[]> GetImage(Guid ImageId)
        {
            try
            {
                byte[] image = await CreateRequest("Images/get")
                    .SetQueryParam("ImageId", ImageId)
                    .GetJsonAsync<byte[]>()
                    .ConfigureAwait(false);
                return image;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The two decimals are sent in the query string, formatted by Flurl.
        /// </summary>
        public async Task<bool> UpdateRelative(decimal R0, decimal R1)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Settings/relative")
                .SetQueryParam("R0", R0)
                .SetQueryParam("R1", R1)
                .PostAsync().ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Date goes in the query string and is formatted by Flurl.
        /// </summary>
        public async Task<List<DailyReportDto>> GetDailyReport(DateTime Date)
        {
            try
            {
                List<DailyReportDto> report = await CreateRequest("Patients/daily")
                    .SetQueryParam("Date", Date)
                    .GetJsonAsync<List<DailyReportDto>>()
                    .ConfigureAwait(false);
                return report;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<MessageDto>> GetMessageHeaders()
        {
            try
            {
                List<MessageDto> messages = await CreateRequest("Messages")
                    .GetJsonAsync<List<MessageDto>>()
                    .ConfigureAwait(false);
                return messages;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<MessageDto> GetMessage(Guid MessageId)
        {
            try
            {
                MessageDto message = await CreateRequest("Messages/message")
                    .SetQueryParam("MessageId", MessageId)
                    .GetJsonAsync<MessageDto>()
                    .ConfigureAwait(false);
                return message;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Uses a GET even though it marks the message. The reply is the DateTime the server
        /// returns.
        /// </summary>
        public async Task<DateTime> MarkMessageRead(Guid MessageId)
        {
            try
            {
                DateTime read = await CreateRequest("Messages/read")
                    .SetQueryParam("MessageId", MessageId)
                    .GetJsonAsync<DateTime>()
                    .ConfigureAwait(false);
                return read;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The reply is read as the DateTime the server returns. Each retry posts the message
        /// again.
        /// </summary>
        public async Task<DateTime> SendMessage(MessageDto Message)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Messages")
                .PostJsonAsync(Message)
                .ReceiveJson<DateTime>()
            ).ConfigureAwait(false);
        }

        public async Task<List<NoteDto>> GetNotes(Guid PatId)
        {
            try
            {
                List<NoteDto> notes = await CreateRequest("Notes")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<NoteDto>>()
                    .ConfigureAwait(false);
                return notes;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<NoteDto> GetNote(Guid NoteId)
        {
            try
            {
                NoteDto note = await CreateRequest("Notes/note")
                    .SetQueryParam("NoteId", NoteId)
                    .GetJsonAsync<NoteDto>()
                    .ConfigureAwait(false);
                return note;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }
        /// <summary>
        /// Single attempt, like the other deletes: a failure is wrapped and not retried.
        /// </summary>
        public async Task<bool> DeleteNote(Guid NoteId)
        {
            try
            {
                bool del = await CreateRequest("Notes")
                    .SetQueryParam("NoteId", NoteId)
                    .DeleteAsync()
                    .ReceiveJson<bool>()
                    .ConfigureAwait(false);
                return del;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }
        /// <summary>
        /// The note goes in the JSON body and the patient id in the query string. The server's
        /// DateTime reply is returned.
        /// </summary>
        public async Task<DateTime> AddUpdateNote(NoteDto Note, Guid PatId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Notes")
                .SetQueryParam("PatId", PatId)
                .PostJsonAsync(Note)
                .ReceiveJson<DateTime>()
            ).ConfigureAwait(false);
        }

        public async Task<List<DeltaDTHybridPresetDto>> GetDeltaDTHybridPresets()
        {
            try
            {
                List<DeltaDTHybridPresetDto> presets = await CreateRequest("Settings/deltaDT")
                    .GetJsonAsync<List<DeltaDTHybridPresetDto>>()
                    .ConfigureAwait(false);
                return presets;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Downloads from the media store's absolute host (PELRIVAN_MEDIA_URL can point it at
        /// another), not through CreateRequest. No bearer token is attached and the Screening guard
        /// is not checked here. The file name is concatenated as is, with no escaping.
        /// </summary>
        public async Task<bool> GetROMMedia(string file, string SavePath)
        {
            try
            {
                // The file name is appended to the base string, so the base has to end with a path
                // separator. Flurl treats SavePath as the target folder and, with no file name
                // given, names the file from the URL.
                await ((Environment.GetEnvironmentVariable("PELRIVAN_MEDIA_URL") ?? "https://media-store.example/content/ROMMedia/") + file)
                    .DownloadFileAsync(SavePath)
                    .ConfigureAwait(false);
                // Reaching this line means the download finished; any failure has thrown before
                // it.
                return true;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Uses the same Patients path as AddPatient, but with DELETE and a PatId query.
        /// </summary>
        public async Task<bool> DeletePatient(Guid PatId)
        {
            try
            {
                bool rec = await CreateRequest("Patients")
                    .SetQueryParam("PatId", PatId)
                    .DeleteAsync()
                    .ReceiveJson<bool>()
                    .ConfigureAwait(false);
                return rec;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// GET on Patients/shared; SharePatient and DeletePatientShare use POST and DELETE on the
        /// same path.
        /// </summary>
        public async Task<bool> CheckPatientShares(Guid PatId)
        {
            try
            {
                bool rec = await CreateRequest("Patients/shared")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<bool>()
                    .ConfigureAwait(false);
                return rec;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<bool> SharePatient(Guid PatId, Guid ClinicId)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Patients/shared")
                .SetQueryParam("PatId", PatId)
                .SetQueryParam("ClinicId", ClinicId)
                .PostAsync()
                .ReceiveJson<bool>()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// ClinicId is nullable and is passed to SetQueryParam as it is.
        /// </summary>
        public async Task<bool> DeletePatientShare(Guid PatId, Guid? ClinicId)
        {
            try
            {
                bool rec = await CreateRequest("Patients/shared")
                    .SetQueryParam("PatId", PatId)
                    .SetQueryParam("ClinicId", ClinicId)
                    .DeleteAsync()
                    .ReceiveJson<bool>()
                    .ConfigureAwait(false);
                return rec;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Returns the list of clinics that the server reports for the patient.
        /// </summary>
        public async Task<List<ClinicDto>> CheckPatientShareList(Guid PatId)
        {
            try
            {
                List<ClinicDto> rec = await CreateRequest("Patients/sharedlist")
                    .SetQueryParam("PatId", PatId)
                    .GetJsonAsync<List<ClinicDto>>()
                    .ConfigureAwait(false);
                return rec;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        public async Task<List<ClinicDto>> GetClinics()
        {
            try
            {
                List<ClinicDto> clinics = await CreateRequest("Clinics")
                    .GetJsonAsync<List<ClinicDto>>()
                    .ConfigureAwait(false);
                return clinics;
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// Posts to the Admin path and returns the Guid from the server's reply.
        /// </summary>
        public async Task<Guid> AddClinic(ClinicImportDto clinic)
        {
            return await PostWithRetryAsync(() =>
                CreateRequest("Admin/clinics")
                .PostJsonAsync(clinic)
                .ReceiveJson<Guid>()).ConfigureAwait(false);
        }

        // Cookies cached across migration calls — the cookies set by the
        // start response are carried on the subsequent status polls.
        private Flurl.Http.CookieJar? _migrationCookies;

        /// <summary>
        /// Not retried: a failure is wrapped once, like the read methods.
        /// </summary>
        public async Task<MigrateClinicStartResponse> StartMigrateClinicAsync(MigrateClinicRequest request)
        {
            try
            {
                // Each start replaces the jar, so polls after a new start carry only cookies from
                // that start's response.
                _migrationCookies = new Flurl.Http.CookieJar();
                // The 2-minute timeout applies only to this request. If it runs out, Flurl's
                // timeout exception is wrapped by the catch below.
                return await CreateRequest("Maintenance/database/migrate-clinic")
                    .WithCookies(_migrationCookies)
                    .WithTimeout(TimeSpan.FromMinutes(2))
                    .PostJsonAsync(request)
                    .ReceiveJson<MigrateClinicStartResponse>()
                    .ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }

        /// <summary>
        /// The job id from the start response is appended as an extra path segment after status.
        /// </summary>
        public async Task<MigrateClinicStatusResponse> GetMigrateClinicStatusAsync(Guid jobId)
        {
            try
            {
                var req = CreateRequest("Maintenance/database/migrate-clinic/status", jobId);
                // If no start has run on this instance, the poll is sent without any cookies.
                if (_migrationCookies is not null) req = req.WithCookies(_migrationCookies);
                return await req.GetJsonAsync<MigrateClinicStatusResponse>().ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                var body = await ex.GetResponseStringAsync().ConfigureAwait(false);
                throw new Exception($"API Error ({ex.StatusCode}): {body}", ex);
            }
        }
    }
}
