/*
 * Both flags default to true, so a parameterless construction requests both steps.
 */
namespace RenbeNex.Application.Contracts;

public sealed record DatabaseMaintenanceRequest(bool ApplySchemaUpdates = true, bool ImportLegacyData = true)
{
}
