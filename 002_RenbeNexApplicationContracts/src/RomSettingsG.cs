/*
 * Immutable record holding one guideline's id, name and details, compared by value.
 */
namespace RenbeNex.Application.Contracts;
public sealed record RomSettingsG(
    Guid Id,
    string GuidelineName,
    string GuidelineDetails
    );
