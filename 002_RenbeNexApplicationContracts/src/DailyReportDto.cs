/*
 * Immutable record holding one daily report row: PatId, user, names and three integer counts.
 */
namespace RenbeNex.Application.Contracts;

public sealed record DailyReportDto(
    System.Guid PatId,
    string LastName,
    string FirstName,
    string UserId,
    int Pre,
    int Post,
    int DaysSince
);
