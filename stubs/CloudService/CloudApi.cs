// Stand-in for the cloud service's REST API (/api/v1): one line per call that the program's APIClient makes,
// answered from the Store. Every call needs a bearer token that the sign-in part (Program.cs) issued, else 401.
// Bodies and replies are the contracts' DTOs as System.Text.Json writes them (PascalCase).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenbeNex.Application.Contracts;

namespace CloudService;

/// <summary>One API call: the signed-in user, the query string and the body.</summary>
public sealed class Call(Store db, User user, HttpContext http, string body)
{
    public User User => user;
    public Guid ClinicId => user.Clinic;
    public Clinic? Clinic => db.Clinics.FirstOrDefault(c => c.Id == user.Clinic);

    string? Q(string name) => http.Request.Query.TryGetValue(name, out var v) ? v.ToString() : http.Request.RouteValues[name]?.ToString();
    public string S(string name) => Q(name) ?? "";
    public Guid G(string name) => Guid.TryParse(Q(name), out var g) ? g : Guid.Empty;
    public Guid? GN(string name) => Guid.TryParse(Q(name), out var g) ? g : null;
    public int I(string name) => int.TryParse(Q(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
    public long L(string name) => long.TryParse(Q(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0;
    public decimal M(string name) => decimal.TryParse(Q(name), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : 0;
    public bool B(string name) => bool.TryParse(Q(name), out var b) && b;
    // Times without an offset are UTC, as the program sends them.
    public DateTime D(string name) => DateTime.TryParse(Q(name), CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;

    public T Body<T>() => (body.Length > 0 ? JsonSerializer.Deserialize<T>(body, Store.Json) : default)
        ?? throw new JsonException("A JSON body is required.");
    // A search text sent as a JSON string literal ("" = everything).
    public string Text() => body.Length > 0 ? JsonSerializer.Deserialize<string>(body, Store.Json) ?? "" : "";

    // A clinic sees the patients it owns and those shared with it.
    public bool Sees(Patient p) => p.ClinicId == ClinicId || p.SharedWith.Contains(ClinicId);
    public IEnumerable<Patient> Patients => db.Patients.Where(p => !p.Dto.Deleted && Sees(p));
    public Patient? Patient(Guid id, bool deleted = false) =>
        db.Patients.FirstOrDefault(p => p.Dto.PatId == id && p.Dto.Deleted == deleted && Sees(p));
    public Scan? Scan(Guid id, bool deleted = false) =>
        db.Scans.FirstOrDefault(s => s.Dto.ScanId == id && s.Dto.IsDeleted == deleted && Patient(s.PatId) != null);
}

public static class CloudApi
{
    public static void Map(RouteGroupBuilder api, Store db)
    {
        void Route(string verb, string route, Func<Call, object?> handler) =>
            api.MapMethods(route, [verb], async (HttpContext http) =>
            {
                string body = await new StreamReader(http.Request.Body).ReadToEndAsync();
                lock (db)
                {
                    var user = db.UserForBearer(http.Request.Headers.Authorization);
                    if (user == null)
                        return Results.Text("Missing, unknown or expired bearer token.", statusCode: 401);
                    object? result;
                    try
                    {
                        result = handler(new Call(db, user, http, body));
                    }
                    catch (JsonException ex)
                    {
                        return Results.Text("Bad JSON body: " + ex.Message, statusCode: 400);
                    }
                    // Messages/read is a GET that changes state.
                    if (verb != "GET" || route == "Messages/read")
                        db.Save();
                    return result as IResult ?? Results.Json(result, Store.Json);
                }
            });

        // ---- users, clinics, settings ----
        Route("GET", "Users", c => new UserDetailsDto(c.User.Id, c.Clinic?.ClinicRef ?? 0, c.User.Email, c.User.UserLevel, c.User.Clinic));
        Route("GET", "Clinics", c => db.Clinics.Where(k => k.Id != c.ClinicId).OrderBy(k => k.ClinicRef)
            .Select(k => new ClinicDto(k.Id, k.ClinicRef, k.Name)).ToList());
        Route("GET", "Clinics/name", c => db.Clinics.FirstOrDefault(k => k.Id == c.Patient(c.G("PatId"))?.ClinicId)?.Name ?? "");
        Route("POST", "Admin/clinics", c =>
        {
            var d = c.Body<ClinicImportDto>();
            // A clinic imported again under its old number is the same clinic.
            var clinic = d.ClinicsRef != 0 ? db.Clinics.FirstOrDefault(k => k.ClinicRef == d.ClinicsRef) : null;
            if (clinic == null)
            {
                clinic = new Clinic
                {
                    ClinicRef = d.ClinicsRef != 0 ? d.ClinicsRef : db.Clinics.Select(k => k.ClinicRef).DefaultIfEmpty(1000).Max() + 1,
                    Name = d.ClinicName ?? "", Address1 = d.Address1 ?? "", Address2 = d.Address2 ?? "",
                    RecoupSuites = d.RecoupSuites, Details = d,
                };
                db.Clinics.Add(clinic);
            }
            // A user without a clinic (a new account) joins the one it creates.
            if (c.User.Clinic == Guid.Empty)
                c.User.Clinic = clinic.Id;
            return clinic.Id;
        });
        Route("GET", "Settings", c => c.Clinic is { } k ? new SettingsDto(k.RecoupSuites, k.Name, k.Address1, k.Address2, k.Settings) : null);
        Route("POST", "Settings", c =>
        {
            var s = c.Body<SettingsDto>();
            if (c.Clinic is not { } k) return false;
            (k.RecoupSuites, k.Name, k.Address1, k.Address2, k.Settings) = (s.RecoupSuites, s.ClinicName ?? "", s.Address1 ?? "", s.Address2 ?? "", s.JSON ?? "");
            return true;
        });
        Route("POST", "Settings/relative", c =>
        {
            if (c.Clinic is not { } k) return false;
            var blob = (string.IsNullOrWhiteSpace(k.Settings) ? null : JsonNode.Parse(k.Settings) as JsonObject) ?? [];
            blob["Relative0"] = c.M("R0");
            blob["Relative1"] = c.M("R1");
            k.Settings = blob.ToJsonString();
            return true;
        });
        Route("GET", "Settings/deltaDT", c => db.DeltaDTPresets);
        Route("GET", "Calibration", c => db.Calibrations.Where(k => k.DeviceSerial == c.L("ScannerSerial")).MaxBy(k => k.CalibratedUtc));

        // ---- ROM definitions and results ----
        // Plain text; it changes whenever the clinic saves its procedure list.
        Route("GET", "Settings/romversion", c => Results.Text(c.Clinic is { RomRevision: > 0 } k ? $"{db.RomVersion}.{k.RomRevision}" : db.RomVersion));
        Route("GET", "Settings/romsettings", c => db.Rom with { CP = (c.Clinic?.RomCP ?? db.Rom.CP).OrderBy(p => p.OrderNo).ToList() });
        Route("POST", "Settings/romsettings", c =>
        {
            var list = c.Body<List<RomSettingsCP>>();
            if (c.Clinic is not { } k) return false;
            k.RomCP = list;
            k.RomRevision++;
            return true;
        });

        // Newest first, as the program lists them (its local copy is read in that order; a new result goes first).
        List<RomResultsDto> RomOf(Call c) => c.Patient(c.G("PatId")) is { } p
            ? db.RomResults.Where(r => r.PatId == p.Dto.PatId).OrderByDescending(r => r.Dto.ProcedureData.ProcedureDateTime)
                .SelectMany(r => r.Dto.TestDataList.Select((t, i) => new RomResultsDto(r.PatId, r.Dto.ProcedureData.RomPD,
                    r.Dto.ProcedureData.RomG, r.Dto.ProcedureData.ProcedureDateTime, r.Dto.ProcedureData.Comment, r.TestIds[i], t.RomTD, r.Id,
                    t.Tripple, t.Part1a, t.Part2a, t.Part1b, t.Part2b, t.Part1c, t.Part2c, i))).ToList()
            : [];
        Guid SaveRom(Patient p, RomSaveResultsDto dto)
        {
            dto = dto with { TestDataList = dto.TestDataList ?? [] };
            // A repeated post of the same procedure gets the id it got the first time.
            if (db.RomResults.FirstOrDefault(r => r.PatId == p.Dto.PatId && r.Dto.ProcedureData == dto.ProcedureData) is { } same)
                return same.Id;
            var result = new RomResult { Id = Guid.NewGuid(), PatId = p.Dto.PatId, Dto = dto, TestIds = dto.TestDataList.Select(_ => Guid.NewGuid()).ToList() };
            db.RomResults.Add(result);
            db.Touch(p);
            return result.Id;
        }
        Route("GET", "Rom", RomOf);
        Route("GET", "Sync/rom", RomOf);
        Route("POST", "Rom", c => c.Patient(c.G("PatId")) is { } p ? SaveRom(p, c.Body<RomSaveResultsDto>()) : Guid.Empty);
        // The reply is the bare id text, not a JSON string.
        Route("POST", "Rom/multi", c => c.Patient(c.G("PatId")) is { } p
            ? Results.Text(c.Body<List<RomSaveResultsDto>>().Select(d => SaveRom(p, d)).LastOrDefault().ToString())
            : Results.NotFound("Unknown patient."));

        // ---- patients ----
        PatientSearchResultDto Found(Patient p) => new(p.Dto.PatId, p.Dto.FirstName, p.Dto.LastName, p.Dto.UserId, p.Dto.LastUpdate);
        IEnumerable<Patient> Sorted(IEnumerable<Patient> list) =>
            list.OrderBy(p => p.Dto.LastName, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Dto.FirstName, StringComparer.OrdinalIgnoreCase);
        // Every word of the text must be found in the first name, last name or file number.
        IEnumerable<Patient> Search(Call c, string text)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Sorted(c.Patients.Where(p => words.All(w => $"{p.Dto.FirstName} {p.Dto.LastName} {p.Dto.UserId}".Contains(w, StringComparison.OrdinalIgnoreCase))));
        }
        static bool Same(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        static bool Starts(string? value, string? part) => string.IsNullOrEmpty(part) || (value ?? "").StartsWith(part, StringComparison.OrdinalIgnoreCase);
        Patient AddPatient(Call c, PatientDto dto)
        {
            if (dto.PatId != Guid.Empty && db.Patients.FirstOrDefault(p => p.Dto.PatId == dto.PatId) is { } known)
                return known;
            var patient = new Patient { ClinicId = c.ClinicId, Dto = dto with { PatId = dto.PatId == Guid.Empty ? Guid.NewGuid() : dto.PatId, Deleted = false } };
            db.Patients.Add(patient);
            db.Touch(patient);
            return patient;
        }
        // With no names the file number alone is looked for; otherwise names and file number together,
        // within the user's own clinic.
        Route("GET", "Patients/exists", c =>
        {
            var s = c.Body<PatientSearchDto>();
            bool byFileNumber = string.IsNullOrEmpty(s.FirstName) && string.IsNullOrEmpty(s.LastName);
            return c.Patients.FirstOrDefault(p => p.ClinicId == c.ClinicId && Same(p.Dto.UserId, s.UserId)
                && (byFileNumber || Same(p.Dto.FirstName, s.FirstName) && Same(p.Dto.LastName, s.LastName)))?.Dto.PatId ?? Guid.Empty;
        });
        Route("GET", "Patients", c => Search(c, c.Text()).Select(Found).ToList());
        Route("GET", "Patients/page", c =>
        {
            Guid exclude = c.G("excludePatId");
            var all = Search(c, c.Text()).Where(p => p.Dto.PatId != exclude).ToList();
            return new PatientSearchPageDto(all.Count, all.Skip(Math.Max(0, c.I("skip"))).Take(Math.Max(0, c.I("take"))).Select(Found).ToList());
        });
        Route("GET", "Patients/fullname", c =>
        {
            var s = c.Body<PatientSearchDto>();
            return Sorted(c.Patients.Where(p => Starts(p.Dto.FirstName, s.FirstName) && Starts(p.Dto.LastName, s.LastName) && Starts(p.Dto.UserId, s.UserId)))
                .Select(Found).ToList();
        });
        Route("GET", "Patients/patient", c => c.Patient(c.G("PatId")) is { Dto: var d } p
            ? new PatientLoadDto(p.ClinicId, d.PatId, d.LastName, d.FirstName, d.UserId, d.Email, d.Listing, d.Frequency, d.Diagnosis,
                d.Symptoms, d.ReEvalFreq, d.ReEvalDate, d.Doctor, d.Technician, d.CSSP, d.LastUpdate, d.Deleted)
            : null);
        Route("POST", "Patients", c => AddPatient(c, c.Body<PatientDto>()).Dto.PatId);
        Route("POST", "Patients/import", c =>
        {
            var import = c.Body<PatientImportDto>();
            var p = AddPatient(c, import.Patient);
            foreach (var scan in import.Scans ?? [])
                AddScan(p, scan);
            if (import.Breaks != null)
                db.Breaks[p.Dto.PatId] = Three(import.Breaks);
            return p.Dto.PatId;
        });
        Route("POST", "Patients/update", c =>
        {
            var dto = c.Body<PatientDto>();
            if (c.Patient(dto.PatId) is not { } p) return false;
            p.Dto = dto with { Deleted = false };
            db.Touch(p);
            return true;
        });
        Route("POST", "Patients/email", c =>
        {
            if (c.Patient(c.G("PatId")) is not { } p) return false;
            p.Dto = p.Dto with { Email = c.S("Email") };
            db.Touch(p);
            return true;
        });
        // Only the owning clinic deletes (and restores) a patient; the record stays, marked deleted.
        Route("DELETE", "Patients", c =>
        {
            if (c.Patient(c.G("PatId")) is not { } p || p.ClinicId != c.ClinicId) return false;
            p.Dto = p.Dto with { Deleted = true };
            db.Touch(p);
            return true;
        });
        Route("GET", "Patients/deleted", c => Sorted(db.Patients.Where(p => p.Dto.Deleted && p.ClinicId == c.ClinicId)).Select(Found).ToList());
        Route("POST", "Patients/deleted", c =>
        {
            if (c.Patient(c.G("PatId"), deleted: true) is not { } p || p.ClinicId != c.ClinicId) return false;
            p.Dto = p.Dto with { Deleted = false };
            db.Touch(p);
            return true;
        });
        Route("GET", "Patients/shared", c => c.Patient(c.G("PatId")) is { SharedWith.Count: > 0 });
        Route("POST", "Patients/shared", c =>
        {
            Guid to = c.G("ClinicId");
            if (c.Patient(c.G("PatId")) is not { } p || p.ClinicId != c.ClinicId || to == c.ClinicId || db.Clinics.All(k => k.Id != to))
                return false;
            if (!p.SharedWith.Contains(to))
            {
                p.SharedWith.Add(to);
                db.Touch(p);
            }
            return true;
        });
        // The owner removes one share (ClinicId) or all (none given); another clinic only its own.
        Route("DELETE", "Patients/shared", c =>
        {
            if (c.Patient(c.G("PatId")) is not { } p) return false;
            Guid? from = p.ClinicId == c.ClinicId ? c.GN("ClinicId") : c.ClinicId;
            int removed = p.SharedWith.RemoveAll(k => from == null || k == from);
            if (removed > 0)
                db.Touch(p);
            return removed > 0;
        });
        Route("GET", "Patients/sharedlist", c => (c.Patient(c.G("PatId"))?.SharedWith ?? [])
            .Select(id => db.Clinics.FirstOrDefault(k => k.Id == id)).OfType<Clinic>().Select(k => new ClinicDto(k.Id, k.ClinicRef, k.Name)).ToList());
        // Patients scanned on the day that starts at Date (UTC): pre and post scans that day, and whole days
        // since the last post scan before it (-1 when there is none).
        Route("GET", "Patients/daily", c =>
        {
            DateTime from = c.D("Date"), to = from.AddDays(1);
            var rows = new List<DailyReportDto>();
            foreach (var p in Sorted(c.Patients))
            {
                var scans = db.Scans.Where(s => s.PatId == p.Dto.PatId && !s.Dto.IsDeleted).Select(s => s.Dto).ToList();
                var day = scans.Where(s => s.ScanDateTime >= from && s.ScanDateTime < to).ToList();
                if (day.Count == 0) continue;
                var before = scans.Where(s => !s.Pre && s.ScanDateTime < from).Select(s => s.ScanDateTime).ToList();
                rows.Add(new DailyReportDto(p.Dto.PatId, p.Dto.LastName, p.Dto.FirstName, p.Dto.UserId, day.Count(s => s.Pre), day.Count(s => !s.Pre),
                    before.Count == 0 ? -1 : (int)Math.Ceiling((from - before.Max()).TotalDays)));
            }
            return rows;
        });

        // ---- scans and breaks ----
        static float? Finite(float? v) => v is { } f && float.IsFinite(f) ? f : null;
        Guid AddScan(Patient p, ScanDto dto)
        {
            // A repeated post of the same scan gets the id it got the first time.
            if (db.Scans.FirstOrDefault(s => s.PatId == p.Dto.PatId && (dto.ScanId != Guid.Empty
                ? s.Dto.ScanId == dto.ScanId : s.Dto.ScanDateTime == dto.ScanDateTime && s.Dto.Data == dto.Data)) is { } same)
                return same.Dto.ScanId;
            Guid id = dto.ScanId != Guid.Empty && db.Scans.All(s => s.Dto.ScanId != dto.ScanId) ? dto.ScanId : Guid.NewGuid();
            db.Scans.Add(new Scan { PatId = p.Dto.PatId, Dto = dto with { ScanId = id, Fossa = Finite(dto.Fossa), BTT = Finite(dto.BTT), IsDeleted = false } });
            db.Touch(p);
            return id;
        }
        bool ChangeScan(Call c, Scan? scan, Func<ScanDto, ScanDto> change)
        {
            if (scan == null) return false;
            scan.Dto = change(scan.Dto);
            db.Touch(db.Patients.First(p => p.Dto.PatId == scan.PatId));
            return true;
        }
        // Pattern first, then newest first, as the program lists them (its local query: ORDER BY pat DESC, scanDateTime DESC).
        List<ScanDto> ScansOf(Call c) => c.Patient(c.G("PatId")) is { } p
            ? db.Scans.Where(s => s.PatId == p.Dto.PatId && !s.Dto.IsDeleted).Select(s => s.Dto)
                .OrderByDescending(s => s.Pat).ThenByDescending(s => s.ScanDateTime).ToList()
            : [];
        Route("GET", "Scans", ScansOf);
        Route("GET", "Sync/scans", ScansOf);
        Route("GET", "Scans/get1", c => c.Scan(c.G("ScanId"))?.Dto);
        Route("POST", "Scans", c => c.Patient(c.G("PatId")) is { } p ? AddScan(p, c.Body<ScanDto>()) : Guid.Empty);
        Route("POST", "Scans/multi", c =>
        {
            if (c.Patient(c.G("PatId")) is not { } p) return false;
            foreach (var scan in c.Body<List<ScanDto>>())
                AddScan(p, scan);
            return true;
        });
        Route("DELETE", "Scans", c => ChangeScan(c, c.Scan(c.G("ScanId")), s => s with { IsDeleted = true }));
        Route("GET", "Scans/deleted", c => db.Scans.Where(s => s.PatId == c.G("PatId") && s.Dto.IsDeleted && c.Patient(s.PatId) != null)
            .Select(s => new ScanMetaDto(s.Dto.ScanId, s.Dto.ScanDateTime, s.Dto.Comment, s.Dto.Note)).ToList());
        Route("POST", "Scans/deleted", c => ChangeScan(c, c.Scan(c.G("ScanId"), deleted: true), s => s with { IsDeleted = false }));
        Route("POST", "Scans/update", c =>
        {
            var u = c.Body<ScanUpdateDto>();
            return ChangeScan(c, c.Scan(u.ScanId), s => s with { Comment = u.Comment, Listing = u.Listing, Note = u.Note, Pre = u.Pre });
        });
        // With PatId the pattern moves to this scan (every other scan of the patient loses it).
        Route("POST", "Scans/pattern", c =>
        {
            if (c.Scan(c.G("ScanId")) is not { } scan) return false;
            if (c.GN("PatId") != null)
                foreach (var other in db.Scans.Where(s => s.PatId == scan.PatId && s != scan))
                    other.Dto = other.Dto with { Pat = false };
            return ChangeScan(c, scan, s => s with { Pat = c.B("Pat") });
        });
        Route("POST", "Scans/move", c =>
        {
            if (c.Scan(c.G("ScanId")) is not { } scan || c.Patient(c.G("NewPatId")) is not { } to) return false;
            var from = db.Patients.First(p => p.Dto.PatId == scan.PatId);
            scan.PatId = to.Dto.PatId;
            db.Touch(from);
            return ChangeScan(c, scan, s => s);
        });
        // Without ScanId the patient's latest scan is toggled; the reply names the scan (Guid.Empty: none).
        Route("POST", "Scans/toggleprepost", c =>
        {
            var scan = c.GN("ScanId") is { } id ? c.Scan(id)
                : db.Scans.Where(s => s.PatId == c.G("PatId") && !s.Dto.IsDeleted && c.Patient(s.PatId) != null).MaxBy(s => s.Dto.ScanDateTime);
            return ChangeScan(c, scan, s => s with { Pre = !s.Pre }) ? scan!.Dto.ScanId : Guid.Empty;
        });

        // Break lines: one list per graph, three graphs.
        static List<float>[] Three(List<float>[]? b) => [.. Enumerable.Range(0, 3).Select(i => b != null && i < b.Length && b[i] != null ? b[i] : [])];
        List<float>[] BreaksOf(Call c) => Three(c.Patient(c.G("PatId")) is { } p ? db.Breaks.GetValueOrDefault(p.Dto.PatId) : null);
        Route("GET", "Breaks", BreaksOf);
        Route("GET", "Sync/breaks", BreaksOf);
        Route("POST", "Breaks", c =>
        {
            if (c.Patient(c.G("PatId")) is not { } p) return false;
            db.Breaks[p.Dto.PatId] = Three(c.Body<List<float>[]>());
            db.Touch(p);
            return true;
        });

        // ---- sync and audit ----
        // The clinic's own patients (deleted ones too) changed after LastUpdate, oldest first, 100 at a time:
        // the program keeps them under its own clinic and asks again from the last LastUpdate it got until
        // the list comes back empty. Patients shared with it are loaded from the cloud when opened.
        Route("GET", "Sync/patients", c =>
        {
            DateTime since = c.D("LastUpdate");
            return db.Patients.Where(p => p.ClinicId == c.ClinicId && p.Dto.LastUpdate > since).OrderBy(p => p.Dto.LastUpdate).Take(100).Select(p => p.Dto).ToList();
        });
        // Marks every patient the clinic sees as changed, so the next sync fetches them all again.
        Route("POST", "Sync/patients", c =>
        {
            foreach (var p in db.Patients.Where(c.Sees))
                db.Touch(p);
            return true;
        });
        Route("POST", "Audit/import", c =>
        {
            var known = db.AuditLog.Select(a => a.Id).ToHashSet();
            int added = 0;
            foreach (var a in c.Body<List<AuditLogImportDto>>().Where(a => known.Add(a.Id)))
            {
                db.AuditLog.Add(new AuditLogDto(a.Id, a.OccurredUtc, a.UserEmail ?? c.User.Email, c.ClinicId, a.ClientIp, a.Method, a.Path,
                    a.ResourceType, a.ResourceId, a.StatusCode));
                added++;
            }
            return added;
        });

        // ---- recoup: one board per clinic and suite set, one row per patient ----
        string Board(Call c) => $"{c.ClinicId}/{c.I("SuiteSet")}";
        RecoupDto RecoupOf(Recoup r)
        {
            var p = db.Patients.FirstOrDefault(x => x.Dto.PatId == r.PatId)?.Dto;
            return new RecoupDto(r.PatId, r.Suite, r.CompletedUtc, r.Comment, p?.LastName ?? "", p?.FirstName ?? "", p?.UserId ?? "", r.LastUpdate);
        }
        Route("GET", "Recoup/update", c => db.RecoupUpdates.GetValueOrDefault(Board(c), DateTime.MinValue));
        Route("GET", "Recoup", c => db.Recoups.Where(r => r.ClinicId == c.ClinicId && r.SuiteSet == c.I("SuiteSet")).OrderBy(r => r.Suite).Select(RecoupOf).ToList());
        Route("GET", "Recoup/patient", c => db.Recoups.FirstOrDefault(r => r.ClinicId == c.ClinicId && r.PatId == c.G("PatId")) is { } r ? RecoupOf(r) : null);
        // False when another patient holds the suite.
        Route("POST", "Recoup", c =>
        {
            var dto = c.Body<RecoupDto>();
            int set = c.I("SuiteSet");
            var board = db.Recoups.Where(r => r.ClinicId == c.ClinicId && r.SuiteSet == set).ToList();
            if (c.Patient(dto.PatientId) == null || board.Any(r => r.Suite == dto.Suite && r.PatId != dto.PatientId))
                return false;
            var row = board.FirstOrDefault(r => r.PatId == dto.PatientId);
            if (row == null)
                db.Recoups.Add(row = new Recoup { ClinicId = c.ClinicId, SuiteSet = set, PatId = dto.PatientId });
            (row.Suite, row.CompletedUtc, row.Comment) = (dto.Suite, dto.CompletedUtc, dto.Comment ?? "");
            row.LastUpdate = db.RecoupUpdates[Board(c)] = db.Stamp();
            return true;
        });
        // Without PatId the whole board is cleared.
        Route("POST", "Recoup/clear", c =>
        {
            Guid? patId = c.GN("PatId");
            int removed = db.Recoups.RemoveAll(r => r.ClinicId == c.ClinicId && r.SuiteSet == c.I("SuiteSet") && (patId == null || r.PatId == patId));
            if (removed > 0)
                db.RecoupUpdates[Board(c)] = db.Stamp();
            return removed > 0;
        });

        // ---- images, messages, notes ----
        ImageDto? Image(Call c, Guid id) => db.Images.FirstOrDefault(i => i.ImageId == id && c.Patient(i.PatId) != null);
        // The list carries no picture data; Images/get sends one picture as base64.
        Route("GET", "Images", c => db.Images.Where(i => i.PatId == c.G("PatId") && c.Patient(i.PatId) != null).OrderBy(i => i.ImageDateTime)
            .Select(i => i with { Data = [] }).ToList());
        Route("GET", "Images/get", c => Image(c, c.G("ImageId"))?.Data);
        Route("POST", "Images", c =>
        {
            var image = c.Body<ImageDto>();
            if (c.Patient(image.PatId) == null) return Guid.Empty;
            Guid id = image.ImageId is { } given && given != Guid.Empty ? given : Guid.NewGuid();
            db.Images.RemoveAll(i => i.ImageId == id);
            db.Images.Add(image with { ImageId = id, ClinicId = c.ClinicId, Data = image.Data ?? [] });
            return id;
        });
        Route("DELETE", "Images", c => Image(c, c.G("ImageId")) is { } i && db.Images.Remove(i));

        MessageDto? Message(Call c, Guid id) => db.Messages.FirstOrDefault(m => m.MessageId == id && c.Patient(m.PatId) != null);
        // Headers without their text, newest first; Messages/message sends one whole message.
        Route("GET", "Messages", c => db.Messages.Where(m => c.Patient(m.PatId) != null).OrderByDescending(m => m.SentDateTime)
            .Select(m => m with { Text = "" }).ToList());
        Route("GET", "Messages/message", c => Message(c, c.G("MessageId")));
        Route("GET", "Messages/read", c =>
        {
            if (Message(c, c.G("MessageId")) is not { } m) return Results.NotFound("Unknown message.");
            var read = m with { ReadDateTime = m.ReadDateTime ?? DateTime.UtcNow };
            db.Messages[db.Messages.IndexOf(m)] = read;
            return read.ReadDateTime;
        });
        // Keeps the times it is sent (imported messages carry their own); the reply is the sent time.
        Route("POST", "Messages", c =>
        {
            var m = c.Body<MessageDto>();
            if (c.Patient(m.PatId) is not { } p) return Results.NotFound("Unknown patient.");
            if (!db.Messages.Any(x => x.PatId == m.PatId && x.SentDateTime == m.SentDateTime && x.Subject == m.Subject && x.Text == m.Text))
                db.Messages.Add(m with
                {
                    MessageId = Guid.NewGuid(),
                    PatName = string.IsNullOrEmpty(m.PatName) ? $"{p.Dto.FirstName} {p.Dto.LastName}" : m.PatName,
                });
            return m.SentDateTime;
        });

        Note? NoteOf(Call c, Guid id) => db.Notes.FirstOrDefault(n => n.Dto.NoteId == id && c.Patient(n.PatId) != null);
        Route("GET", "Notes", c => db.Notes.Where(n => n.PatId == c.G("PatId") && c.Patient(n.PatId) != null)
            .Select(n => n.Dto).OrderByDescending(n => n.NoteDateTime).ToList());
        Route("GET", "Notes/note", c => NoteOf(c, c.G("NoteId"))?.Dto);
        // A note without a known NoteId is added; the reply is the note's time.
        Route("POST", "Notes", c =>
        {
            var dto = c.Body<NoteDto>();
            if (c.Patient(c.G("PatId")) is not { } p) return Results.NotFound("Unknown patient.");
            var note = dto.NoteId is { } id ? NoteOf(c, id) : null;
            if (note == null)
                db.Notes.Add(note = new Note { PatId = p.Dto.PatId, Dto = dto with { NoteId = Guid.NewGuid() } });
            else
                note.Dto = dto with { NoteId = note.Dto.NoteId };
            return note.Dto.NoteDateTime;
        });
        Route("DELETE", "Notes", c => NoteOf(c, c.G("NoteId")) is { } n && db.Notes.Remove(n));

        // ---- clinic migration: there is no older database here, so a job only checks the account it
        // is given and finishes at once (Completed with no tables, or Failed) ----
        Route("POST", "Maintenance/database/migrate-clinic", c =>
        {
            var request = c.Body<MigrateClinicRequest>();
            var from = db.FindUser(request.Username);
            var clinic = db.Clinics.FirstOrDefault(k => k.Id == from?.Clinic);
            Guid job = Guid.NewGuid();
            db.Migrations[job] = from != null && from.Password == request.Password && clinic != null
                ? new MigrateClinicStatusResponse("Completed", clinic.Id, clinic.ClinicRef, [], null)
                : new MigrateClinicStatusResponse("Failed", Guid.Empty, 0, [], "Wrong username or password.");
            return new MigrateClinicStartResponse(job);
        });
        Route("GET", "Maintenance/database/migrate-clinic/status/{jobId}", c =>
            db.Migrations.TryGetValue(c.G("jobId"), out var status) ? status : Results.NotFound("Unknown job."));
    }
}
