/*
 * Immutable record that carries a patient's clinic and patient ids, names, contact details and
 * care fields, with value-based equality.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    /// <summary>
    /// Deleted defaults to false when the caller omits it, and ReEvalDate may be null.
    /// </summary>
    public sealed record PatientLoadDto(
        Guid ClinicId, 
        Guid PatId, 
        string LastName, 
        string FirstName, 
        string UserId, 
        string Email, 
        string Listing, 
        string Frequency, 
        string Diagnosis, 
        string Symptoms,
        int ReEvalFreq, 
        DateOnly? ReEvalDate, 
        string Doctor, 
        string Technician, 
        string CSSP, 
        DateTime LastUpdate,
        bool Deleted = false);
}
