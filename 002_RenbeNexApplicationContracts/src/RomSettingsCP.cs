/*
 * Immutable record tying a RomPD id to a RomG id with an order number.
 */
namespace RenbeNex.Application.Contracts;
public sealed record RomSettingsCP(
    Guid RomPD,
    Guid RomG,
    int OrderNo
    );
