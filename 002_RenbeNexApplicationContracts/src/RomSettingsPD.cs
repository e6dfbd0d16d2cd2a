/*
 * Identifies a procedure by Guid and carries its name and description.
 */
using System;

namespace RenbeNex.Application.Contracts;

public sealed record RomSettingsPD(
    Guid Id,
    string ProcedureName,
    string ProcedureDescription);
