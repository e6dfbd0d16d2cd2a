/*
 * Pairs a RomTD id with a Tripple flag and six float parts, of which only Part1a is non-nullable.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    public sealed record RomTestDataDto(Guid RomTD, bool Tripple, float Part1a, float? Part2a
       , float? Part1b, float? Part2b
       , float? Part1c, float? Part2c);
}
