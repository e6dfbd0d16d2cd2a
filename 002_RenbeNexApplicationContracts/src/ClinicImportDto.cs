/*
 * Flat immutable record for one clinic import, holding clinic details, serials as a single string,
 * and a second V-prefixed contact block.
 */
namespace RenbeNex.Application.Contracts;

public sealed record ClinicImportDto(
    string CreatedBy,
    long ClinicsRef,
    string ClinicName,
    string Address1,
    string Address2,
    string Email,
    string Phone,
    string Notes,
    string Serials,
    short RecoupSuites,
    string VName,
    string VAddress1,
    string VAddress2,
    string VEmail,
    string VPhone,
    string VWeb,
    bool VHidden);
