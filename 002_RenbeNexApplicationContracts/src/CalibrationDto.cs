/*
 * Carries a device serial, UTC calibration time and five integer values.
 */
namespace RenbeNex.Application.Contracts;

public sealed record CalibrationDto(long DeviceSerial, DateTime CalibratedUtc, int SF0, int SF2, int OS0, int OS1, int OS2)
{
}
