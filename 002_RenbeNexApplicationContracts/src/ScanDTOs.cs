/*
 * Declares positional records that carry scan data: a full scan, a smaller metadata view, a
 * payload of editable fields, and a note; records compare by value, not by reference.
 */
using System;

namespace RenbeNex.Application.Contracts;
public sealed record ScanDto(
    Guid ScanId,
    string? Comment,
    DateTime ScanDateTime,
    float? Fossa,
    float? BTT,
    bool Pre,
    bool Pat,
    bool Composite,
    string? Listing,
    string? Note,
    Guid? ScannedBy,
    string? Data,
    int Segmental,
    long ScannerSerial,
    string? UserComment,
    bool IsDeleted
);

public sealed record ScanMetaDto(
    Guid ScanId,
    DateTime ScanDateTime,
    string? Comment,
    string? Note
);

/// <summary>
/// Holds ScanId plus only four of ScanDto's fields, so no other scan field can travel in an update.
/// </summary>
public sealed record ScanUpdateDto(
    Guid ScanId,
    string? Comment,
    string? Listing,
    string? Note,
    bool Pre
);

public sealed record NoteDto(
    Guid? NoteId,
    DateTime NoteDateTime,
    string? Title,
    string? Body
);
