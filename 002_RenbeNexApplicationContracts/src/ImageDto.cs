/*
 * Immutable record of raw image bytes with a timestamp, name and Guid ids; ImageId may be null.
 */
namespace RenbeNex.Application.Contracts;

public sealed record ImageDto(
    System.Guid? ImageId,
    System.DateTime ImageDateTime,
    byte[] Data,
    System.Guid PatId,
    System.Guid ClinicId,
    string Name
);
