/*
 * Pairs a count with a read-only collection of search results; TotalCount is set separately, so it
 * need not equal Items.Count.
 */
using System.Collections.Generic;

namespace RenbeNex.Application.Contracts;

public sealed record PatientSearchPageDto(
    int TotalCount,
    IReadOnlyCollection<PatientSearchResultDto> Items);
