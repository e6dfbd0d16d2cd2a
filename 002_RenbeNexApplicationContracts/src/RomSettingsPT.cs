/*
 * Immutable record tying a RomPD id to a RomTD id with an order number.
 */
namespace RenbeNex.Application.Contracts;
public sealed record RomSettingsPT(
    Guid RomPD,
    Guid RomTD,
    int OrderNo
    );
