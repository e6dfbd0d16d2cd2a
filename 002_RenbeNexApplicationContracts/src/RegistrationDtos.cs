/*
 * Registration request and response; the response replaces ClinicId with a UserId.
 */
namespace RenbeNex.Application.Contracts;

public sealed record RegistrationRequest(string Username, string Email, Guid ClinicId);

public sealed record RegistrationResponse(Guid UserId, string Username, string Email);
