/*
 * Immutable positional record carrying one audit entry: time, actor, request, affected resource
 * and status code.
 */
namespace PelriVan;

internal sealed record AuditLogRow(
    Guid Id,
    DateTime OccurredUtc,
    Guid? UserId,
    string? UserEmail,
    Guid? ClinicsId,
    string? ClientIp,
    string? Method,
    string? Path,
    string? ResourceType,
    Guid? ResourceId,
    int StatusCode);
