/*
 * Immutable user record compared by value; Id may be null, Clinic may not.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    public sealed record UserDetailsDto(Guid? Id, long ClinicRef, string Email, int UserLevel, Guid Clinic);
}
