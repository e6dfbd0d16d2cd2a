/*
 * Immutable record holding first name, last name and user id strings.
 */
namespace RenbeNex.Application.Contracts;

public sealed record PatientSearchDto(string FirstName, string LastName, string UserId);
