/*
 * Immutable record tying a patient to a suite number, completion time, comment, names and update
 * time.
 */
namespace RenbeNex.Application.Contracts;

public sealed record RecoupDto(
    Guid PatientId,
    int Suite,
    DateTime CompletedUtc,
    string Comment,
    string LastName,
    string FirstName,
    string UserId,
    DateTime LastUpdate);
