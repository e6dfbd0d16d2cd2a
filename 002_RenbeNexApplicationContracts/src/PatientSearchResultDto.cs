/*
 * Immutable search result record whose LastUpdate may be null.
 */
using System;

namespace RenbeNex.Application.Contracts;

public sealed record PatientSearchResultDto(Guid PatId, string FirstName, string LastName, string UserId, DateTime? LastUpdate);
