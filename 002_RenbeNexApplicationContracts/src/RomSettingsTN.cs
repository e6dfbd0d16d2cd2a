/*
 * Immutable record pairing a RomTD id and RomG id with two float values.
 */
namespace RenbeNex.Application.Contracts;
public sealed record RomSettingsTN(
    Guid RomTD,
    Guid RomG,
    float Part1,
    float Part2
    );
