/*
 * Carries clinic name, two address lines, a count and a JSON string.
 */
namespace RenbeNex.Application.Contracts;

public sealed record SettingsDto(
    int RecoupSuites,
    string ClinicName,
    string Address1,
    string Address2,
    string JSON);
