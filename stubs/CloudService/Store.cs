// Stand-in for the cloud service's database: everything the program sends is kept here in memory and,
// when a data folder is set, written to <data folder>/cloud.json so a restart keeps it. A store without
// that file starts from the seed file, which has the same shape (any part of it may be left out).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenbeNex.Application.Contracts;

namespace CloudService;

public sealed class User
{
    public Guid Id = Guid.NewGuid();
    public string Email = "";
    public string Password = "";
    public int UserLevel;
    // Guid.Empty until the user creates or joins a clinic.
    public Guid Clinic;
}

public sealed class Clinic
{
    public Guid Id = Guid.NewGuid();
    public long ClinicRef;
    public string Name = "";
    public string Address1 = "";
    public string Address2 = "";
    public int RecoupSuites;
    // The program's settings blob (SettingsDto.JSON), kept verbatim.
    public string Settings = "";
    // The clinic's chosen ROM procedures; null = the seed's list (Rom.CP).
    public List<RomSettingsCP>? RomCP;
    // Counts saves of RomCP, so the ROM version the clinic sees changes with them.
    public int RomRevision;
    public ClinicImportDto? Details;
}

public sealed class Patient
{
    public Guid ClinicId;
    public List<Guid> SharedWith = [];
    public PatientDto Dto = null!;
}

public sealed class Scan
{
    public Guid PatId;
    public ScanDto Dto = null!;
}

public sealed class RomResult
{
    public Guid Id;
    public Guid PatId;
    public RomSaveResultsDto Dto = null!;
    // One id per entry of Dto.TestDataList.
    public List<Guid> TestIds = [];
}

public sealed class Recoup
{
    public Guid ClinicId;
    public int SuiteSet;
    public Guid PatId;
    public int Suite;
    public DateTime CompletedUtc;
    public string Comment = "";
    public DateTime LastUpdate;
}

public sealed class Note
{
    public Guid PatId;
    public NoteDto Dto = null!;
}

public sealed class Session
{
    public string Email = "";
    public DateTime ExpiresUtc;
}

public sealed class Store
{
    public string RomVersion = "1";
    public RomSettingsDto Rom = new([], [], [], [], [], []);
    public List<DeltaDTHybridPresetDto> DeltaDTPresets = [];
    public List<CalibrationDto> Calibrations = [];
    public List<Clinic> Clinics = [];
    public List<User> Users = [];
    public List<Patient> Patients = [];
    public List<Scan> Scans = [];
    public Dictionary<Guid, List<float>[]> Breaks = [];
    public List<RomResult> RomResults = [];
    public List<Recoup> Recoups = [];
    // "<clinic id>/<suite set>" -> time of the last change to that recoup board.
    public Dictionary<string, DateTime> RecoupUpdates = [];
    public List<ImageDto> Images = [];
    public List<MessageDto> Messages = [];
    public List<Note> Notes = [];
    public List<AuditLogDto> AuditLog = [];
    public Dictionary<Guid, MigrateClinicStatusResponse> Migrations = [];
    // Issued tokens: access token -> session, refresh token -> e-mail.
    public Dictionary<string, Session> AccessTokens = [];
    public Dictionary<string, string> RefreshTokens = [];
    public DateTime LastStamp;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new UtcDateTimeConverter() },
    };

    [JsonIgnore] string? _file;

    public static Store Load(string seedFile, string? dataFolder)
    {
        string? file = string.IsNullOrEmpty(dataFolder) ? null : Path.Combine(dataFolder, "cloud.json");
        string from = file != null && File.Exists(file) ? file : seedFile;
        var store = File.Exists(from) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(from), Json)! : new Store();
        store._file = file;
        return store;
    }

    public void Save()
    {
        if (_file == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(_file + ".tmp", _file, true);
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public User? FindUser(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    /// <summary>The user behind an "Authorization: Bearer" header, or null.</summary>
    public User? UserForBearer(string? header)
    {
        if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return AccessTokens.TryGetValue(header[7..].Trim(), out var s) && s.ExpiresUtc > DateTime.UtcNow ? FindUser(s.Email) : null;
    }

    /// <summary>A UTC time later than every one handed out before, so LastUpdate cursors never tie.</summary>
    public DateTime Stamp()
    {
        var now = DateTime.UtcNow;
        LastStamp = now > LastStamp ? now : LastStamp.AddTicks(1);
        return DateTime.SpecifyKind(LastStamp, DateTimeKind.Utc);
    }

    public void Touch(Patient p) => p.Dto = p.Dto with { LastUpdate = Stamp() };
}

/// <summary>
/// Times sent with an offset (the program's local times) are kept as UTC; times sent without one are
/// kept as they came.
/// </summary>
sealed class UtcDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var d = reader.GetDateTime();
        return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
