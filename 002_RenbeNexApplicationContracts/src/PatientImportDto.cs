/*
 * Immutable record that bundles a patient, an array of float lists and a list of scans.
 */
using System.Collections.Generic;

namespace RenbeNex.Application.Contracts
{
    public sealed record PatientImportDto(
        PatientDto Patient,
        List<float>[] Breaks,
        List<ScanDto> Scans);
}
