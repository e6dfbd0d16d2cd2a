/*
 * Immutable records describing a database maintenance run: the schema action taken, the names of
 * applied migrations, and a legacy data import summary with per-table detail.
 */
namespace RenbeNex.Application.Contracts;

public sealed record DatabaseMaintenanceResponse(
    string SchemaAction,
    IReadOnlyCollection<string> AppliedMigrations,
    LegacyMigrationSummaryDto LegacyMigration);

public sealed record LegacyMigrationSummaryDto(
    bool Enabled,
    int ImportedRows,
    int InsertedRows,
    int UpdatedRows,
    int SkippedTables,
    IReadOnlyCollection<LegacyMigrationTableDto> Tables);

/// <summary>
/// Per-table counterpart of the summary's row counts, mapping a source table to a target with a
/// skip flag and message.
/// </summary>
public sealed record LegacyMigrationTableDto(
    string SourceTable,
    string TargetTable,
    bool Skipped,
    int ImportedRows,
    int InsertedRows,
    int UpdatedRows,
    string Message);
