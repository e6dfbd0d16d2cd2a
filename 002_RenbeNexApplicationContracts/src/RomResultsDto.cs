/*
 * Carries one result as an immutable positional record that is compared by value.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    /// <summary>
    /// Only Part1a is required, and the other five parts may be null.
    /// </summary>
    public sealed record RomResultsDto(
       Guid? PatientsId, Guid RomPD, Guid RomG, DateTime ProcedureDateTime, string? Comment, Guid RomTR, Guid RomTD, Guid RomPR,
      bool Tripple, float Part1a, float? Part2a, float? Part1b, float? Part2b, float? Part1c, float? Part2c,
      int OrderNo
   );
}
