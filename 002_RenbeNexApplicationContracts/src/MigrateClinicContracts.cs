/*
 * Records for starting a clinic migration job from credentials and polling its status through the
 * returned job id.
 */
namespace RenbeNex.Application.Contracts;

public sealed record MigrateClinicRequest(
    string Username,
    string Password,
    Guid? UserId = null);

public sealed record MigrateClinicStartResponse(Guid JobId);

public sealed record MigrateClinicStatusResponse(
    string Status,
    Guid ClinicId,
    long ClinicsRef,
    IReadOnlyCollection<LegacyMigrationTableDto> Tables,
    string? Error);
