namespace RenbeNex.Application.Contracts;

/// <summary>
/// ReadDateTime and ScanId are nullable, so every consumer must handle null for both.
/// </summary>
public sealed record MessageDto(
    System.Guid MessageId,
    System.Guid PatId,
    bool ToDoctor,
    System.DateTime SentDateTime,
    System.DateTime? ReadDateTime,
    string PatName,
    string Subject,
    string Text,
    System.Guid? ScanId
);
