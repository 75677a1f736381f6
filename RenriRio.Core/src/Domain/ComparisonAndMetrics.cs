/*
 * Immutable records hold a correction to one piece of cost evidence, one page of cost-search
 * results with its paging values, and counts across the cost database.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// Description and the fields after it default to null, so callers can leave them out.
/// </summary>
public sealed record CostEvidenceCorrection(
    string EvidenceId,
    string CanonicalFamilyId,
    string Material,
    string Size,
    string Capacity,
    string Rating,
    string Voltage,
    string Power,
    string Brand,
    string Model,
    string Unit,
    string Currency,
    DateTimeOffset? PriceDate,
    string CorrectedBy,
    string Reason,
    string? Description = null,
    decimal? Rate = null,
    string? Supplier = null,
    string? ProductCode = null,
    decimal? Quantity = null,
    decimal? LineAmount = null,
    decimal? VatPercentage = null);

public sealed record CostSearchPage(
    IReadOnlyList<CostEvidence> Records,
    long TotalRecords,
    int Page,
    int PageSize);

/// <summary>
/// TenderStudies defaults to 0, so construction with five arguments still compiles.
/// </summary>
public sealed record CostDatabaseSummary(
    long Projects,
    long PriceLists,
    long PaymentOrders,
    long CostRecords,
    long NeedsReview,
    long TenderStudies = 0);
