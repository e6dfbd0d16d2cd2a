/*
 * Immutable records that pair one RomProcedureDataDto with a list of RomTestDataDto entries for
 * saving.
 */
namespace RenbeNex.Application.Contracts;

public sealed record RomProcedureDataDto(
    System.Guid RomPD,
    System.Guid RomG,
    System.DateTime ProcedureDateTime,
    string Comment
);

/// <summary>
/// Record equality compares TestDataList by reference, not by its contents.
/// </summary>
public sealed record RomSaveResultsDto(
    RomProcedureDataDto ProcedureData,
    System.Collections.Generic.List<RomTestDataDto> TestDataList
);
