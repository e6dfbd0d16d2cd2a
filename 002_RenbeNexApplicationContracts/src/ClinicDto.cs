/*
 * Immutable record holding a clinic's Guid id, numeric reference and name.
 */
namespace RenbeNex.Application.Contracts;

public sealed record ClinicDto(Guid Id, long ClinicRef, string Name);
