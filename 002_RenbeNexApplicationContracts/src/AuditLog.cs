/*
 * Immutable records for audited requests, one for reading and one for import.
 */
namespace RenbeNex.Application.Contracts;

public sealed record AuditLogDto(
    Guid Id, DateTime OccurredUtc, string UserEmail, Guid? ClinicsId,
    string ClientIp, string Method, string Path,
    string? ResourceType, Guid? ResourceId, int StatusCode);

/// <summary>
/// Import form: user given by optional id or email, no clinic field.
/// </summary>
public sealed record AuditLogImportDto(
    Guid Id, DateTime OccurredUtc,
    Guid? UserId, string? UserEmail,
    string ClientIp, string Method, string Path,
    string? ResourceType, Guid? ResourceId, int StatusCode);
