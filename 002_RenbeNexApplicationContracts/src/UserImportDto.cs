/*
 * Immutable record of a user to import; ClinicsId may be null.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    public sealed record UserImportDto(string CreatedBy, Guid? ClinicsId, string Email, int UserLevel);

}
