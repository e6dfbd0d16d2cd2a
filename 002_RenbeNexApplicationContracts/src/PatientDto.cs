/*
 * Immutable positional record carrying one patient's data; two instances are equal when every
 * field matches.
 */
using System;

namespace RenbeNex.Application.Contracts
{
    /// <summary>
    /// Deleted defaults to false, so callers may leave it out when constructing one.
    /// </summary>
    public sealed record PatientDto(
        Guid PatId ,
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
