/*
 * Bundles one validation outcome: a confidence value, issue strings and a review flag.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Classification;

public sealed record CommercialValidationResult(
    decimal Confidence,
    IReadOnlyList<string> Issues,
    bool RequiresReview);
